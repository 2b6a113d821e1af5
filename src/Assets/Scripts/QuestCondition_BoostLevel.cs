/*
 * Quest-condition asset whose progress is the stack level of one team-unit buff preset, with
 * requiredLevel as the target. IsComplete is not overridden here, so completion follows the base
 * class.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Boost Level", fileName = "Cond_BoostLevel" )]
public class BoostLevelQuestCondition : QuestConditionBase {
    [Tooltip( "Пресет буста (оружейный апгрейд или пассивный бафф)" )]
    public TeamUnitBuffPreset boostPreset;

    [Tooltip( "Требуемое количество стаков/уровней буста" )]
    [Min( 1 )]
    public int requiredLevel = 1;

    public override int RequiredProgress => requiredLevel;

    protected override string LocalizedDescriptionKey => "boost_level";

    public override string GetProgressDescription( int currentProgress ) {
        string boostName = boostPreset != null ? boostPreset.GetLocalizedName() : "Буст";
        // No clamping here, so a stack of 5 against requiredLevel 3 prints 5 / 3.
        return $"{boostName} — стак {currentProgress} / {requiredLevel}";
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["boost"] = new StringVariable {
                Value = boostPreset != null ? boostPreset.GetLocalizedName(): "?"
            };
            // The same target is written under both level and count, so localized strings may use
            // either placeholder name.
            localizedDescription["level"] = new IntVariable { Value = requiredLevel };
            localizedDescription["count"] = new IntVariable { Value = requiredLevel };
        }
}
