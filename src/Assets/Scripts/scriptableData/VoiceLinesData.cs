using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Класс случайных рассказчиков после ведения ответа (пример: "Great! You asnwered!")
/// </summary>
[CreateAssetMenu(fileName = "VoiceLinesData", menuName = "Torreto/Audio/VoiceLinesData")]
public class VoiceLinesData : ScriptableObject
{
    /// <summary>
    /// Список рассказчиков после выигрыша нового уровня игрока
    /// </summary>
    public List<VoiceLine> VoiceLines;

    public string Locale = "en";

    [System.Serializable]
    public class VoiceLine
    {
        /// <summary>
        /// Each entry pairs one trigger type with its list of paths; Paths carries the
        /// CustomVoiceLine marker.
        /// </summary>
        public VoiceModule.TriggerTypes Trigger;

        [CustomVoiceLine]
        public List<string> Paths;
    }
}
