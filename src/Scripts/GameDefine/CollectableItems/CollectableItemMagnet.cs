/*
 * On collection the server resolves every hero collector and broadcasts their network object ids,
 * and every client uses these ids to pull in all coins. The pickup also has a static minimap icon,
 * which the collecting caller removes and the RPC removes again on each client.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class CollectableItemMagnet : CollectibleItemBase, IMiniMapEntry
{
    [SerializeField]
    private Color iconColor = Color.blue;
    [SerializeField]
    private float iconSize = 2f;
    
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        spawnFeedback?.Initialization();
        spawnFeedback?.PlayFeedbacks();
    }

    protected override void ApplyCollectReward(Unit collectorUnit)
    {
        // Runs before the server check, so the icon is removed wherever this is called, not only
        // on the server.
        RemoveIcon();
        
        if (!IsServer)
        {
            return;
        }

        List<Unit> collectors = CoinCollectionHelper.ResolveAllHeroCollectors(collectorUnit);
        if (collectors == null || collectors.Count == 0)
        {
            return;
        }

        // Units are sent as network object ids because the RPC carries plain values rather than
        // unit references.
        ulong[] collectorNetObjIds = CoinCollectionHelper.ToNetworkObjectIds(collectors);
        ActivateMagnetClientRpc(collectorNetObjIds);
    }

    [ClientRpc]
    private void ActivateMagnetClientRpc(ulong[] collectorNetObjIds)
    {
        RemoveIcon();
        CoinCollectionHelper.ForceCollectAllCoins(collectorNetObjIds);
    }

    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(
            this,
            worldPosition,
            iconColor,
            size);
    }
    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }
}
