/*
 * Quest condition whose target is a survival time. The float seconds setting is rounded to whole
 * seconds for RequiredProgress, and both the progress text and the localized variables split that
 * integer into minutes and seconds.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Quest condition: survive for a minimum amount of time during a run.
/// </summary>
[CreateAssetMenuAttribute(menuName = "Valdavex arena/Quests/Conditions/Survive Time (run)", fileName = "Cond_SurviveTimeRun")]
public class SurviveTimeQuestCondition : QuestConditionBase
{
    [Tooltip("Сколько секунд нужно выжить в одном забеге")]
    [Min(1f)]
    public float survivalSeconds = 60f;

    public override int RequiredProgress => Mathf.RoundToInt(survivalSeconds);

    protected override string LocalizedDescriptionKey => "survive_time";

    public override string GetProgressDescription(int currentProgress)
    {
        int required = RequiredProgress;
        return $"Выжить: {FormatTime(currentProgress)} / {FormatTime(required)}";
    }

    public override void PopulateDescriptionVariables()
    {
        if (localizedDescription == null) return;
        int total = RequiredProgress;
        // Integer division and remainder split the total, e.g. 150 seconds becomes minutes 2 and
        // seconds 30.
        localizedDescription["minutes"]    = new IntVariable { Value = total / 60 };
        localizedDescription["seconds"]    = new IntVariable { Value = total % 60 };
        localizedDescription["totalSeconds"] = new IntVariable { Value = total };
    }

    private static string FormatTime(int totalSeconds)
    {
        int m = totalSeconds / 60;
        int s = totalSeconds % 60;
        // Under a minute only seconds are shown, e.g. 45 gives "45с"; from a minute up the seconds
        // are zero-padded, e.g. 125 gives "2м 05с".
        return m > 0 ? $"{m}м {s:D2}с" : $"{s}с";
    }
}
