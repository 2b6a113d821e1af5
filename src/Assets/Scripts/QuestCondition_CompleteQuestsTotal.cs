/*
 * Quest-condition asset whose target is a total number of completed quests, questCount. It exposes
 * that target as RequiredProgress and as the count variable for the localized description, and the
 * progress line prints the raw value unclamped.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Complete Quests Total", fileName = "Cond_CompleteQuestsTotal" )]
public class CompleteQuestsTotalQuestCondition : QuestConditionBase {
    [Tooltip( "Суммарное количество выполненных квестов" )]
    [Min( 1 )]
    public int questCount = 1;

    public override int RequiredProgress => questCount;

    protected override string LocalizedDescriptionKey => "complete_quests_total";

    /// <summary>
    /// For example, progress 7 with questCount 5 reads 7 / 5.
    /// </summary>
    public override string GetProgressDescription( int currentProgress )
        => $"Выполнено квестов: {currentProgress} / {questCount}";

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["count"] = new IntVariable { Value = questCount };
        }
}
