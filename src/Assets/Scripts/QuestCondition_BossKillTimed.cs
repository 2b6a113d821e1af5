/*
 * Quest-condition asset for killing a named boss within timeLimitSeconds, treated as a single
 * pass-or-fail step. RequiredProgress is fixed at 1, and any progress of 1 or more reads as done.
 * The boss name serves as both lookup key and fallback for GetLocalizedLoreOrFallback.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Boss Kill Timed (run)", fileName = "Cond_BossKillTimed" )]
public class BossKillTimedQuestCondition : QuestConditionBase {
    [Tooltip( "Заглушка ID карты. Единственная карта: Mornfall" )]
    public string mapId = "Mornfall";

    [Tooltip( "Имя босса (Unit.unitName в инспекторе префаба)" )]
    public string bossName;

    [Tooltip( "Лимит времени в секундах с момента старта карты" )]
    [Min( 1f )]
    public float timeLimitSeconds = 120f;

    public override int RequiredProgress => 1;

    protected override string LocalizedDescriptionKey => "boss_kill_timed";

    public override string GetProgressDescription( int currentProgress ) {
        string status = currentProgress >= 1 ? "Выполнено" : "Не выполнено";
        // An empty or null bossName falls back to a generic label, which is then looked up like
        // any other key; the description variables use a question mark instead.
        string key2 = string.IsNullOrEmpty( bossName ) ? "Босс" : bossName;
        string name = GetLocalizedLoreOrFallback( key2, key2 );
        return $"{name} за {timeLimitSeconds}с — {status}";
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            string key2 = string.IsNullOrEmpty( bossName ) ? "?" : bossName;
            localizedDescription["boss"] = new StringVariable { Value = GetLocalizedLoreOrFallback( key2, key2 ) };
            // Rounded for the integer variable, so 90.6 seconds becomes 91, while the progress
            // line prints the raw float.
            localizedDescription["timeLimit"] = new IntVariable { Value = Mathf.RoundToInt( timeLimitSeconds ) };
        }
}
