/*
 * Plays looping music and looping candle ambience on their own sources, and one-shot effects on a
 * third source, while wiring a click sound to the configured buttons during the component's
 * enabled time. Music starts in Start, and BeginOrder and EndOrder bracket the candle loop.
 * Disabling removes the listeners and stops all three sources. Any clip may be empty: the matching
 * loop then stays stopped and the matching effect is skipped.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class WorkshopAudioUI : MonoBehaviour {
    [SerializeField, Tooltip("Зацикленная музыка, подключённая к каналу музыки микшера.")] private AudioSource _musicSource;
    [SerializeField, Tooltip("Зацикленное шипение свечей, подключённое к каналу звуков.")] private AudioSource _candleSource;
    [SerializeField, Tooltip("Однократные эффекты, подключённые к каналу звуков.")] private AudioSource _effectsSource;
    [SerializeField, Tooltip("Играет по кругу во время игры. Можно оставить пустым до добавления клипа.")] private AudioClip _music;
    [SerializeField, Tooltip("Играет от принятия заказа до результата. Можно оставить пустым.")] private AudioClip _candles;
    [SerializeField, Tooltip("Звук успешного отпускания предмета на стол, в гнездо или чашу. Можно оставить пустым.")] private AudioClip _placement;
    [SerializeField, Tooltip("Звук появления записки, задания, отзыва или первого совета обучения. Можно оставить пустым.")] private AudioClip _paper;
    [SerializeField, Tooltip("Звук успешного нажатия кнопки оживления. Можно оставить пустым.")] private AudioClip _revive;
    [SerializeField, Tooltip("Звук навигации, пропуска и меню. Можно оставить пустым.")] private AudioClip _click;
    [SerializeField, Tooltip("Подготовленные кнопки со звуком нажатия. Оживление использует отдельный эффект.")] private Button[] _clickButtons = System.Array.Empty<Button>();
    /// <summary>
    /// Listeners are added on every enable and removed in OnDisable, so toggling the component does
    /// not stack duplicate click sounds.
    /// </summary>
    private void OnEnable() {
        foreach (Button button in _clickButtons)
            button.onClick.AddListener(PlayClick);
    }
    /// <summary>
    /// Start runs only once, so music stopped by OnDisable is not restarted on re-enable unless
    /// PlayMusic is called again.
    /// </summary>
    private void Start() => PlayMusic();
    private void OnDisable() {
        foreach (Button button in _clickButtons)
            button.onClick.RemoveListener(PlayClick);
        _musicSource.Stop();
        _candleSource.Stop();
        _effectsSource.Stop();
    }
    public void PlayMusic() => PlayLoop(_musicSource, _music);
    public void BeginOrder() => PlayLoop(_candleSource, _candles);
    public void EndOrder() => _candleSource.Stop();
    public void PlayPlacement() => PlayEffect(_placement);
    public void PlayPaper() => PlayEffect(_paper);
    public void PlayRevive() => PlayEffect(_revive);
    public void PlayClick() => PlayEffect(_click);
    /// <summary>
    /// PlayOneShot lets effects overlap on one source without replacing its assigned clip.
    /// </summary>
    private void PlayEffect(AudioClip clip) {
        if (clip)
            _effectsSource.PlayOneShot(clip);
    }
    /// <summary>
    /// Stopping first makes a repeated call restart from the beginning with the new clip. A null
    /// clip leaves the source stopped with its clip cleared.
    /// </summary>
    private static void PlayLoop(AudioSource source, AudioClip clip) {
        source.Stop();
        source.clip = clip;
        source.loop = true;
        if (clip)
            source.Play();
    }
}
