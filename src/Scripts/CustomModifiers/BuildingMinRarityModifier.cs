/*
 * Sets the target's PlayerBuilding minimum rarity to the configured value, ignoring the rarity
 * multiplier. All of its UI texts are empty.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BuildingMinRarityModifier", menuName = "Valdavex arena/CustomModifiers/BuildingMinRarityModifier")]
public class BuildingMinRarityModifier : CustomModifier
{
    public TeamUnitBuffPreset.Rarity MinRarity;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        // Requires a PlayerBuilding on the target.
        targetUnit.GetComponent<PlayerBuilding>().MinRarity.Value = MinRarity;
    }

    public override string ValueText(float rarityMultiplier)
    {
        return "";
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
