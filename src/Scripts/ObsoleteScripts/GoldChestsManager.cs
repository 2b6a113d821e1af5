/*
 * Assigns gold chest costs and spawns buff chests from a network object pool, both only on the
 * server. Each cost is drawn uniformly between the two configured bounds, in whichever order they
 * are set.
 */
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(NetworkObject))]
public class GoldChestsManager : NetworkBehaviour, IService
{
    [Header("Prefabs")]
    [SerializeField] private GameObject buffChestPrefab;
    [Header("Gold Chest Cost Randomization")]
    [SerializeField] private int minCost = 10;
    [SerializeField] private int maxCost = 300;
    public static GoldChestsManager I => ServiceLocator.I.GetService<GoldChestsManager>();

    /// <summary>
    /// A registering chest gets a random cost on the server; on clients the call does nothing.
    /// </summary>
    public void RegisterChest(BuffChest chest)
    {
        if (chest == null)
        {
            return;
        }

        if (IsServer)
        {
            chest.SetCost(GetRandomCost());
        }
    }

    public void SpawnChestAt(Vector3 position, BuffChest.ChestType type)
    {
        SpawnChestAt(position, Quaternion.identity, type);
    }

    public void SpawnChestAt(Vector3 position, Quaternion rotation, BuffChest.ChestType type)
    {
        if (!IsServer)
        {
            Debug.LogWarning("GoldChestsManager.SpawnChestAt should be called on the server only.");
            return;
        }

        if (buffChestPrefab == null)
        {
            Debug.LogError("GoldChestsManager: buffChestPrefab is not assigned.");
            return;
        }

        var pool = NetworkObjectPool.I;
        if (pool == null)
        {
            Debug.LogError("GoldChestsManager: NetworkObjectPool is not available.");
            return;
        }

        // Snaps the spawn point to the first surface found between 200 above and 800 below it;
        // with no hit, the given position is used.
        if (Physics.Raycast(position + Vector3.up * 200, Vector3.down, out var hit, 1000, GameObjectSpawner.I.SurfaceLayers))
        {
            position = hit.point;
        }

        var netObj = pool.GetNetworkObject(buffChestPrefab, position, rotation, false);
        if (netObj == null)
        {
            Debug.LogError("GoldChestsManager: Failed to get NetworkObject from pool.");
            return;
        }

        // Spawn is called only when the pooled object is not already spawned.
        if (!netObj.IsSpawned)
        {
            netObj.Spawn(true);
        }

        var buffChest = netObj.GetComponent<BuffChest>();
        if (buffChest == null)
        {
            Debug.LogWarning("Spawned object does not contain BuffChest component.");
            return;
        }

        // Type and cost are applied only after the object is spawned.
        buffChest.ChangeChestType(type);
        buffChest.SetCost(GetRandomCost());

    }

    private int GetRandomCost()
    {
        var safeMin = Mathf.Min(minCost, maxCost);
        var safeMax = Mathf.Max(minCost, maxCost);
        // The integer Random.Range excludes its maximum, hence the +1: bounds 10 and 300, in
        // either order, give costs from 10 to 300 inclusive.
        return Random.Range(safeMin, safeMax + 1);
    }
}
