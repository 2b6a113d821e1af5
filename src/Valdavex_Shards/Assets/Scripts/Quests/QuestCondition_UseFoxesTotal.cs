/*
 * Quest condition whose target is foxCount. Completion uses the base rule progress >= foxCount,
 * and the same count is passed to the localized description as {count}.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Quest condition: interact with the Greed Shrine (fox) a total number of times.
/// Variables available: {count}
/// </summary>
[CreateAssetMenuAttribute(menuName = "Valdavex arena/Quests/Conditions/Use Foxes Total", fileName = "Cond_UseFoxesTotal")]
public class UseFoxesTotalQuestCondition : QuestConditionBase
{
    [Tooltip("Идентификатор карты (заглушка, будет использован при нескольких картах)")]
    public string mapId = "Mornfall";

    [Tooltip("Суммарное количество успешных взаимодействий с лисой (святилищем жадности)")]
    [Min(1)]
    public int foxCount = 1;

    public override int RequiredProgress => foxCount;

    protected override string LocalizedDescriptionKey => "use_foxes_total";

    /// <summary>
    /// Progress is not clamped here, so a value past the target is shown as it is, e.g. "2 / 1".
    /// </summary>
    public override string GetProgressDescription(int currentProgress)
        => $"Использовано лис: {currentProgress} / {foxCount}";

    public override void PopulateDescriptionVariables()
    {
        // Nothing is set when no localized description is assigned, so the method does nothing for
        // such assets.
        if (localizedDescription == null) return;
        localizedDescription["count"] = new IntVariable { Value = foxCount };
    }
}
