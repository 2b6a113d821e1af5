/*
 * Quest-condition asset counting kills made while playing a given faction's hero, toward
 * killCount. The count covers either one run or all runs combined, depending on perRun. That flag
 * changes the wording of the progress line and is also passed to the localized description as a
 * boolean variable, so the text can pick its own wording.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu(menuName = "Torreto/Quests/Conditions/Kill With Hero", fileName = "Cond_KillWithHero")]
public class KillWithHeroTotalQuestCondition : QuestConditionBase
{
    [Tooltip("Фракция (герой), которым нужно играть")]
    public FactionDefinition heroDefinition;
    
    [Tooltip("Количество убийств")]
    [Min(1)]
    public int killCount = 10;
    
    [Tooltip("true — за один забег; false — суммарно за все забеги")]
    public bool perRun = false;
    
    public override int RequiredProgress => killCount;

    public override string GetProgressDescription(int currentProgress)
    {
        string heroName = heroDefinition != null ? heroDefinition.HeroName : "Герой";
        string runText = perRun ? "убито за забег" : "убито всего";
        return $"{heroName} — {runText}: {currentProgress} / {killCount}";
    }
    
    public override void PopulateDescriptionVariables() {
        if( localizedDescription == null ) {
            return;
        }
        // Same naming rule as the hero-level condition: a key built from factionId with HeroName
        // as fallback, or a question mark when no hero is assigned.
        string heroName = heroDefinition != null ? GetLocalizedLoreOrFallback( $"faction_name_{heroDefinition.factionId}", heroDefinition.HeroName ) : "?";
        localizedDescription["hero"] = new StringVariable { Value = heroName };
        localizedDescription["count"] = new IntVariable { Value = killCount };
        localizedDescription["perRun"] = new BoolVariable { Value = perRun };
    }
}
