/*
 * Queues Count building buffs of at least MinRarity for the target's team. Each is sent as its own
 * client RPC for the building's house type, and the rarity multiplier is ignored. The card shows
 * only Count.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "RandomArtifactsModifier", menuName = "Valdavex arena/CustomModifiers/RandomArtifactsModifier")]
public class RandomArtifactsModifier : CustomModifier
{
    public int Count;
    public TeamUnitBuffPreset.Rarity MinRarity;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
         var playerBuildingComponent = targetUnit.GetComponent<PlayerBuilding>();

         for (int i = 0; i < Count; i++)
         {
             // One RPC per artifact, each asking for a single buff.
             playerBuildingComponent.EnqueueBuildingBuffClientRpc(targetUnit.Team, playerBuildingComponent.HouseType, 1, MinRarity);
         }
    }

    public override string ValueText(float rarityMultiplier)
    {
        return Count.ToString();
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
