/*
 * Quest-condition asset counting total kills of a boss identified by bossName, toward killCount.
 * Both texts resolve the boss's display name through GetLocalizedLoreOrFallback, passing the same
 * string as key and fallback.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Kill Boss Total", fileName = "Cond_KillBossTotal" )]
public class KillBossTotalQuestCondition : QuestConditionBase {
    [Tooltip( "Имя босса (Unit.unitName в инспекторе префаба)" )]
    public string bossName;

    [Tooltip( "Количество убийств босса" )]
    [Min( 1 )]
    public int killCount = 1;

    public override int RequiredProgress => killCount;

    protected override string LocalizedDescriptionKey => "kill_boss_total";

    public override string GetProgressDescription( int currentProgress ) {
        // An empty or null bossName switches to a generic label for the progress line, whereas the
        // description variable uses a question mark in that case.
        string key = string.IsNullOrEmpty( bossName ) ? "Босс" : bossName;
        string name = GetLocalizedLoreOrFallback( key, key );
        return $"{name} убит: {currentProgress} / {killCount}";
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            string key = string.IsNullOrEmpty( bossName ) ? "?" : bossName;
            localizedDescription["boss"] = new StringVariable { Value = GetLocalizedLoreOrFallback( key, key ) };
            localizedDescription["count"] = new IntVariable { Value = killCount };
        }
}
