/*
 * Quest-condition asset counting cleared lairs toward lairCount, which it reports as
 * RequiredProgress and as the count variable of the localized description.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Clear Lairs Total", fileName = "Cond_ClearLairsTotal" )]
public class ClearLairsTotalQuestCondition : QuestConditionBase {
    [Tooltip( "Идентификатор карты (заглушка, будет использован при нескольких картах)" )]
    public string mapId = "Mornfall";

    [Tooltip( "Суммарное количество зачищенных логов" )]
    [Min( 1 )]
    public int lairCount = 1;

    public override int RequiredProgress => lairCount;

    protected override string LocalizedDescriptionKey => "clear_lairs_total";

    /// <summary>
    /// Progress is printed unclamped and without localization, so 4 cleared against lairCount 3
    /// reads 4 / 3.
    /// </summary>
    public override string GetProgressDescription( int currentProgress )
        => $"Зачищено логовищ: {currentProgress} / {lairCount}";

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["count"] = new IntVariable { Value = lairCount };
        }
}
