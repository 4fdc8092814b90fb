using UnityEngine;

/// <summary>Озвучивает появление листка при каждой активации.</summary>
[DisallowMultipleComponent]
public sealed class WorkshopPaperSoundUI : MonoBehaviour
{
    /// <summary>Звук мастерской, озвучивающий появление этого листка.</summary>
    [Tooltip("Звук мастерской, озвучивающий появление этого листка.")]
    [SerializeField] private WorkshopAudioUI _audio;

    /// <summary>
    /// Runs on every enable, so each reshow replays the sound. _audio must be assigned.
    /// </summary>
    private void OnEnable() => _audio.PlayPaper();
}
