/*
 * Raises the spawner's soldiers per barracks by MaxCount × rarity multiplier, and shows the change
 * and the values before and after. For example, MaxCount 2 at multiplier 1.5 adds 3, so 4 becomes
 * 7.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "MaxUnitsModifier", menuName = "Valdavex arena/CustomModifiers/MaxUnitsModifier")]
public class MaxUnitsModifier : CustomModifier
{
    public int MaxCount;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        // Requires a UnitSpawner on the target.
        targetUnit.GetComponent<UnitSpawner>().soldiersPerBarracks += MaxCount * rarityMultiplier;
    }

    public override string ValueText(float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(MaxCount * rarityMultiplier);
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(targetUnit.GetComponent<UnitSpawner>().soldiersPerBarracks);
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(targetUnit.GetComponent<UnitSpawner>().soldiersPerBarracks + MaxCount * rarityMultiplier);
    }
}
