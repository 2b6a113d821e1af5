/*
 * When the game stage changes, the server collects the network object ids of all hero collectors
 * and sends them to every client in one RPC. Each receiver then force-collects every coin toward
 * those collectors. No RPC is sent when there are no collectors.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class StageCoinCollector : NetworkBehaviour
{
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        GameStageManager.I.OnStageChanged += HandleStageChanged;
    }

    public override void OnNetworkDespawn()
    {
        GameStageManager.I.OnStageChanged -= HandleStageChanged;
        base.OnNetworkDespawn();
    }

    private void HandleStageChanged(int previousStage, int newStage)
    {
        if (!IsServer)
        {
            return;
        }
        List<Unit> list = CoinCollectionHelper.ResolveAllHeroCollectors();
        if (list == null || list.Count == 0)
        {
            return;
        }
        ulong[] collectorNetObjIds = CoinCollectionHelper.ToNetworkObjectIds(list);
        CollectAllCoinsClientRpc(collectorNetObjIds);
    }

    [ClientRpc]
    private void CollectAllCoinsClientRpc(ulong[] collectorNetObjIds)
    {
        CoinCollectionHelper.ForceCollectAllCoins(collectorNetObjIds);
    }
}
