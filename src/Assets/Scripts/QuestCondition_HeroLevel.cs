/*
 * Quest-condition asset requiring a faction's hero to reach requiredLevel, with the hero's current
 * level as progress. The two texts name the hero differently. The progress line uses HeroName
 * directly, while the localized description looks up a key built from factionId and falls back to
 * HeroName.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Hero Level", fileName = "Cond_HeroLevel" )]
public class HeroLevelQuestCondition : QuestConditionBase {
    [Tooltip( "Фракция (герой)" )]
    public FactionDefinition heroDefinition;

    [Tooltip( "Требуемый уровень героя" )]
    [Min( 1 )]
    public int requiredLevel = 1;

    public override int RequiredProgress => requiredLevel;

    protected override string LocalizedDescriptionKey => "hero_level";

    public override string GetProgressDescription( int currentProgress ) {
        string heroName = heroDefinition != null ? heroDefinition.HeroName : "Герой";
        return $"{heroName} — уровень {currentProgress} / {requiredLevel}";
    }

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            // An unassigned heroDefinition yields a question mark instead of a lookup, since the
            // key needs its factionId.
            string heroName = heroDefinition != null ? GetLocalizedLoreOrFallback( $"faction_name_{heroDefinition.factionId}", heroDefinition.HeroName ) : "?";
            localizedDescription["hero"] = new StringVariable { Value = heroName };
            localizedDescription["level"] = new IntVariable { Value = requiredLevel };
            localizedDescription["count"] = new IntVariable { Value = requiredLevel };
        }
}
