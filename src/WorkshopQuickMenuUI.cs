/*
 * Shows a service panel that the edge button, a click on the backdrop or the Escape key toggles,
 * and routes two sliders to the sound and music groups of an AudioMixer. Slider positions from 0
 * to 1 persist in PlayerPrefs. Start restores them, and each change writes them. Closing the
 * panel, disabling the component, pausing the app or quitting saves them to disk. Opened fires
 * each time the panel opens.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Полоска у края экрана не мешает работе: нажатие по остальному столу
/// открывает и закрывает сервисную панель.
/// </summary>
public sealed class WorkshopQuickMenuUI : MonoBehaviour
{
    private const string SOUNDS_KEY = "Workshop.SoundsVolume";
    private const string MUSIC_KEY = "Workshop.MusicVolume";
    // Имена настраиваемых в AudioMixer слоёв.
    private const string SOUNDS_PARAMETER = "SoundsVolume";
    private const string MUSIC_PARAMETER = "MusicVolume";
    [Tooltip("Кнопка у края экрана.")]
    [SerializeField] private Button _menu;
    [Tooltip("Область вне меню, закрывающая его по нажатию.")]
    [SerializeField] private Button _backdrop;
    [Tooltip("Выход из игры.")]
    [SerializeField] private Button _exit;
    [Tooltip("Открываемая панель вместе с областью блокировки стола.")]
    [SerializeField] private GameObject _panel;
    [Tooltip("Громкость канала звуков.")]
    [SerializeField] private Slider _sounds;
    [Tooltip("Громкость музыкального канала.")]
    [SerializeField] private Slider _music;
    [Tooltip("Раздельные каналы звуков и музыки.")]
    [SerializeField] private AudioMixer _mixer;

    public event Action Opened;

    public bool IsOpen => _isOpen;
    private bool _isOpen;

    /// <summary>
    /// Matches _isOpen starting as false, so the first toggle opens the panel.
    /// </summary>
    private void Awake() => _panel.SetActive(false);

    private void OnEnable()
    {
        // These are paired with the removals in OnDisable, so re-enabling the object never adds a
        // second listener.
        _menu.onClick.AddListener(ToggleMenu);
        _backdrop.onClick.AddListener(ToggleMenu);
        _exit.onClick.AddListener(QuitGame);
        _sounds.onValueChanged.AddListener(SetSoundsVolume);
        _music.onValueChanged.AddListener(SetMusicVolume);
    }

    private void Start()
    {
        // Missing keys default to full volume, and stored values are clamped into 0..1.
        float sounds = Mathf.Clamp01(PlayerPrefs.GetFloat(SOUNDS_KEY, 1f));
        float music = Mathf.Clamp01(PlayerPrefs.GetFloat(MUSIC_KEY, 1f));
        // The sliders are set silently and the volumes applied by direct calls, so the mixer gets
        // the stored levels even when a slider already holds that value.
        _sounds.SetValueWithoutNotify(sounds);
        _music.SetValueWithoutNotify(music);
        SetSoundsVolume(sounds);
        SetMusicVolume(music);
    }

    private void Update()
    {
        // Keyboard.current is null when no keyboard is connected.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            ToggleMenu();
    }

    private void OnDisable()
    {
        _menu.onClick.RemoveListener(ToggleMenu);
        _backdrop.onClick.RemoveListener(ToggleMenu);
        _exit.onClick.RemoveListener(QuitGame);
        _sounds.onValueChanged.RemoveListener(SetSoundsVolume);
        _music.onValueChanged.RemoveListener(SetMusicVolume);
        PlayerPrefs.Save();
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused) PlayerPrefs.Save();
    }

    public void ToggleMenu()
    {
        _isOpen = !_isOpen;
        _panel.SetActive(_isOpen);
        // Closing the panel saves any slider changes to disk.
        if (_isOpen)
            Opened?.Invoke();
        else
            PlayerPrefs.Save();
    }

    private void SetSoundsVolume(float value)
    {
        // Converts the slider value to decibels: 1 gives 0 dB and 0.5 about -6 dB. A value of 0 is
        // raised to 0.0001, which gives -80 dB instead of the log of zero.
        _mixer.SetFloat(SOUNDS_PARAMETER, Mathf.Log10(Mathf.Max(value, 0.0001f)) * 20f);
        PlayerPrefs.SetFloat(SOUNDS_KEY, value);
    }

    private void SetMusicVolume(float value)
    {
        _mixer.SetFloat(MUSIC_PARAMETER, Mathf.Log10(Mathf.Max(value, 0.0001f)) * 20f);
        PlayerPrefs.SetFloat(MUSIC_KEY, value);
    }

    private void QuitGame()
    {
        PlayerPrefs.Save();
        Application.Quit();
    }
}
