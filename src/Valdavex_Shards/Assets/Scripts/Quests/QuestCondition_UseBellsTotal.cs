/*
 * Quest condition whose target is bellCount. Completion uses the base rule progress >= bellCount,
 * and the same count is passed to the localized description as {count}.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Quest condition: ring bells a total number of times.
/// Variables available: {count}
/// </summary>
[CreateAssetMenu(menuName = "Valdavex arena/Quests/Conditions/Use Bells Total", fileName = "Cond_UseBellsTotal")]
public class UseBellsTotalQuestCondition : QuestConditionBase
{
    [Tooltip("Идентификатор карты (заглушка, будет использован при нескольких картах)")]
    public string mapId = "Mornfall";

    [Tooltip("Суммарное количество использованных колоколов")]
    [Min(1)]
    public int bellCount = 1;

    public override int RequiredProgress => bellCount;

    protected override string LocalizedDescriptionKey => "use_bells_total";

    /// <summary>
    /// Progress is not clamped here, so a value past the target is shown as it is, e.g. "3 / 1".
    /// </summary>
    public override string GetProgressDescription(int currentProgress)
        => $"Использовано колоколов: {currentProgress} / {bellCount}";

    public override void PopulateDescriptionVariables()
    {
        // Nothing is set when no localized description is assigned.
        if (localizedDescription == null) return;
        localizedDescription["count"] = new IntVariable { Value = bellCount };
    }
}
