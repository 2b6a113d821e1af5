/*
 * Adds Levels to the target team's hero level. It ignores the rarity multiplier and does nothing
 * when no PlayerGameDataManager exists.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "HeroLevelModifier", menuName = "Valdavex arena/CustomModifiers/HeroLevelModifier")]
public class HeroLevelModifier : CustomModifier
{
    public int Levels;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        PlayerGameDataManager.I?.AddLevel(targetUnit.Team, Levels);
    }

    public override string ValueText(float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(Levels);
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return "";
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return "";
    }
}
