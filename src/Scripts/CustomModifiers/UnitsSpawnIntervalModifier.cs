/*
 * Multiplies the spawner's training time by (1 + AddSpawnIntervalPercent × multiplier), so a
 * positive percent slows training. For example, 0.1 at multiplier 1 turns 10 into 11.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "UnitsSpawnIntervalModifier", menuName = "Valdavex arena/CustomModifiers/UnitsSpawnIntervalModifier")]
public class UnitsSpawnIntervalModifier : CustomModifier
{
    public float AddSpawnIntervalPercent;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        var unitSpawner = targetUnit.GetComponent<UnitSpawner>();
        // Repeated applies compound: 10 → 11 → 12.1. Targets without a spawner are left unchanged.
        if(unitSpawner) unitSpawner.trainingTime *= (1 + AddSpawnIntervalPercent * rarityMultiplier);
    }

    public override string ValueText(float rarityMultiplier)
    {
        // Shown as a signed percentage: 0.1 × 1 becomes 10%.
        return UIRanBuffCardDescriptionContainer.FormatSigned(AddSpawnIntervalPercent * rarityMultiplier * 100) + "%";
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return targetUnit.GetComponent<UnitSpawner>().trainingTime.ToString();
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return (targetUnit.GetComponent<UnitSpawner>().trainingTime * (1 + AddSpawnIntervalPercent * rarityMultiplier)).ToString();
    }
}
