/*
 * Quest-condition asset whose target is a total number of mob kills, killCount (default 10),
 * exposed as RequiredProgress and as the count variable of the localized description.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Kill Mobs Total", fileName = "Cond_KillMobsTotal" )]
public class KillMobsTotalQuestCondition : QuestConditionBase {
    [Tooltip( "Суммарное количество мобов для убийства" )]
    [Min( 1 )]
    public int killCount = 10;

    public override int RequiredProgress => killCount;

    protected override string LocalizedDescriptionKey => "kill_mobs_total";

    public override string GetProgressDescription( int currentProgress ) {
        // Unclamped, so 12 kills against 10 prints 12 / 10.
        return $"Убито мобов: {currentProgress} / {killCount}";
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["count"] = new IntVariable { Value = killCount };
        }
}
