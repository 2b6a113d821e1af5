/*
 * Quest condition asset whose target is requiredCount. RequiredProgress and IsComplete both
 * compare against it, the progress text shows a clamped count, and PopulateDescriptionVariables
 * passes the same number to the localized description.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Quest condition: activate the level-up shrine the required number of times during a run.
/// </summary>
[CreateAssetMenu(menuName = "Valdavex arena/Quests/Conditions/Shrine Activate (run)", fileName = "Cond_ShrineActivate")]
public class ShrineActivateQuestCondition : QuestConditionBase
{
    [Tooltip("Идентификатор карты (заглушка, будет использован при нескольких картах)")]
    public string mapId = "Mornfall";

    [Tooltip("Сколько раз нужно активировать алтарь лвл-апа за один забег")]
    [Min(1)]
    public int requiredCount = 5;

    public override int RequiredProgress => requiredCount;

    protected override string LocalizedDescriptionKey => "shrine_activate";

    /// <summary>
    /// The shown count is clamped to 0..requiredCount, so progress 7 with a target of 5 reads "5 /
    /// 5", and -1 reads "0 / 5".
    /// </summary>
    public override string GetProgressDescription(int currentProgress)
        => $"Алтарей активировано: {Mathf.Clamp(currentProgress, 0, requiredCount)} / {requiredCount}";

    public override bool IsComplete(int progress) => progress >= requiredCount;

    public override void PopulateDescriptionVariables()
    {
        if (localizedDescription == null) return;
        localizedDescription["count"] = new IntVariable { Value = requiredCount };
    }
}
