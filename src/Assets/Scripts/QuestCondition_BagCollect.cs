/*
 * Quest-condition asset that tracks experience bags picked up in a single run and completes when
 * progress reaches requiredCount. It exposes that target as RequiredProgress, shows a clamped
 * progress line, and writes a single count variable for the localized description.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenuAttribute( menuName="Torreto/Quests/Conditions/Bag Collect (run)", fileName = "Cond_BagCollect" )]
public class BagCollectQuestCondition : QuestConditionBase {
    [Tooltip( "Идентификатор карты (заглушка, будет использован при нескольких картах)" )]
    public string mapId = "Mornfall";

    [Tooltip( "Сколько мешков с опытом нужно подобрать за один забег" )]
    [Min( 1 )]
    public int requiredCount = 10;

    public override int RequiredProgress => requiredCount;

    protected override string LocalizedDescriptionKey => "bag_collect";

    public override string GetProgressDescription( int currentProgress ) {
        // Clamped so overshoot never shows: 14 picked against requiredCount 10 displays 10 / 10.
        int progress = Mathf.Clamp( currentProgress, 0, requiredCount );
        return $"Мешков подобрано: {progress} / {requiredCount}";
    }

    public override bool IsComplete( int progress ) {
        return progress >= requiredCount;
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["count"] = new IntVariable { Value = requiredCount };
        }
}
