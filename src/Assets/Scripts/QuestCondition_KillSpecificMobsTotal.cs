/*
 * Quest-condition asset counting total kills toward killCount for a list of mob names. Only the
 * first entry of mobNames is shown to the player, resolved through GetLocalizedLoreOrFallback with
 * the name as both key and fallback. A null or empty list falls back to a generic label in the
 * progress line and to a question mark in the description variables.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu(menuName = "Torreto/Quests/Conditions/Kill Specific Mobs Total", fileName = "Cond_KillSpecificMobsTotal")]
public class KillSpecificMobsTotalQuestCondition : QuestConditionBase
{
    [Tooltip("Имена мобов (Unit.unitName). Все перечисленные считаются одним типом врага.")]
    public string[] mobNames = new string[0];

    [Tooltip("Суммарное количество убийств")]
    [Min(1)]
    public int killCount = 10;

    public override int RequiredProgress => killCount;

    protected override string LocalizedDescriptionKey => "kill_specific_mobs_total";

    public override string GetProgressDescription(int currentProgress)
    {
        string mobName;
        if (mobNames == null || mobNames.Length == 0)
            mobName = GetLocalizedLoreOrFallback("Моб", "Моб");
        else
            mobName = GetLocalizedLoreOrFallback(mobNames[0], mobNames[0]);

        return $"Убито {mobName}: {currentProgress} / {killCount}";
    }

    public override void PopulateDescriptionVariables() {
        if( localizedDescription == null ) {
            return;
        }
        string mobName;
        if( mobNames == null || mobNames.Length == 0 ) {
            mobName = GetLocalizedLoreOrFallback( "?", "?" );
        }
        else {
            mobName = GetLocalizedLoreOrFallback( mobNames[0], mobNames[0] );
        }
        localizedDescription["mob"] = new StringVariable { Value = mobName };
        localizedDescription["count"] = new IntVariable { Value = killCount };
    }
}
