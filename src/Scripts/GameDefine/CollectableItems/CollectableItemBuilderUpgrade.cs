/*
 * The server answers a collection by sending an RPC to the client that owns the collecting unit,
 * and that client works from its own local player unit and team. It asks the server to upgrade a
 * random building, preferring buildings whose unique level needs an upgrade. If no building can be
 * upgraded, it builds on a free large building spot instead.
 */
using System.Collections.Generic;
using Unity.Netcode;
using MoreMountains.Tools;

/// <summary>
/// Collectable that upgrades one random building of the collector player's team.
/// </summary>
public class CollectableItemBuilderUpgrade : CollectibleItemBase
{
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        spawnFeedback?.Initialization();
        spawnFeedback?.PlayFeedbacks();
    }

    protected override void ApplyCollectReward(Unit collectorUnit)
    {
        if (!IsServer)
        {
            return;
        }
        
        // Targets only the owner of the collector's network object, so the rest of the work runs
        // on exactly one client.
        RpcParams rpcParams = RpcTarget.Single(collectorUnit.NetworkObject.OwnerClientId, RpcTargetUse.Temp);
        OnCollectClientRpc(rpcParams);
    }

    [Rpc(SendTo.SpecifiedInParams)]
    void OnCollectClientRpc(RpcParams rpcParams = default)
    {
        Unit localPlayerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
        var buildings = PlayerBaseManager.I.GetPlayerBuildings(localPlayerUnit.Team);
        // find upgradeable buildings
        var upgradeableBuildings = new List<PlayerBuilding>();
        var uniqueUpgradeableBuildings = new List<PlayerBuilding>();
        foreach (var building in buildings)
        {
            if (building.LevelModule == null || building.LevelModule.IsMaxLevel)
            {
                continue;
            }
            upgradeableBuildings.Add(building);
            if (building.LevelModule.IsUniqueLevelNeedUpgrade())
            {
                uniqueUpgradeableBuildings.Add(building);
            }
        }
        
        // If any building needs its unique level upgraded, the random pick is limited to those;
        // with three upgradeable buildings of which one needs it, that one is always chosen.
        if (uniqueUpgradeableBuildings.Count > 0)
        {
            upgradeableBuildings = uniqueUpgradeableBuildings;
        }
        if (upgradeableBuildings.Count > 0)
        {
            var randomBuilding = upgradeableBuildings.MMRandom();
            // Returns after the request so that an upgrade and a new building are never both
            // triggered by one pickup.
            randomBuilding.RequestPaidBuildingUpgradeServerRpc(localPlayerUnit.Team, useBaseValue: true);
            return;
        }
  
        // spawn large building if no upgradeable buildings found
        var buildingSpots = PlayerBaseManager.I.GetBuildingSpots(localPlayerUnit.Team);
        BuildingSpot selectedSpot = null;

        foreach (var buildingSpot in buildingSpots)
        {
            if (buildingSpot.BuildingSize != BuildingSize.Large_building)
            {
                continue;
            }

            if (buildingSpot.Interactable == null || !buildingSpot.Interactable.isEnabled || buildingSpot.IsBuilt)
            {
                continue;
            }
            
            // The loop keeps overwriting the choice, so the last qualifying spot in list order is
            // used.
            selectedSpot = buildingSpot;
        }

        if (selectedSpot) // has free large building spot
        {
            selectedSpot.Interact(localPlayerUnit.Team);
            selectedSpot.Interactable.ManualDisable(localPlayerUnit.PlayerInteract);
        }
    }
}
