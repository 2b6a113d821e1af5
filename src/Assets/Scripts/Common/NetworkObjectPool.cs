/*
 * Pools NetworkObjects by prefab and registers each pool with Netcode's PrefabHandler through a
 * PooledPrefabInstanceHandler. Once registered, Netcode's own instantiate and destroy for that
 * prefab go through GetNetworkObject and ReturnNetworkObject. Pools and handlers are created in
 * OnNetworkSpawn and removed in OnNetworkDespawn. GetNetworkObject places and activates an
 * instance but does not spawn it; the server-only Update drains ScheduleSpawn's queue, capped per
 * frame, and spawns each object between two optional callbacks. Per-prefab active and peak counts
 * are kept along the way.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;
using UnityEngine.Pool;
using Unity.Netcode;

public class NetworkObjectPool : NetworkBehaviour, IService
{
    [SerializeField]
    List<PoolConfigObject> PooledPrefabsList = new List<PoolConfigObject>();

    [Header("Distributed Spawning")]
    [Tooltip("Максимум спавнов за один кадр на сервере")]
    [SerializeField] private int maxSpawnsPerFrame = 50;

    private readonly Queue<SpawnRequest> m_SpawnQueue = new Queue<SpawnRequest>();
    /// <summary>
    /// Every registered prefab; OnNetworkDespawn walks this set to remove handlers and clear pools.
    /// </summary>
    private HashSet<GameObject> m_Prefabs = new HashSet<GameObject>();
    private Dictionary<GameObject, ObjectPool<NetworkObject>> m_PooledObjects = new Dictionary<GameObject, ObjectPool<NetworkObject>>();
    private Dictionary<GameObject, FollowerEntity> m_MotorCache = new Dictionary<GameObject, FollowerEntity>();
    /// <summary>
    /// Incremented on each Get and decremented on each return, never below 0.
    /// </summary>
    private Dictionary<GameObject, int> m_ActiveCounts = new Dictionary<GameObject, int>();
    /// <summary>
    /// Highest active count seen per prefab; OnNetworkDespawn and UnregisterPrefab do not reset it.
    /// </summary>
    private Dictionary<GameObject, int> m_PeakCounts = new Dictionary<GameObject, int>();

    [SerializeField] private bool debugLog;

    public static NetworkObjectPool I => ServiceLocator.I.GetService<NetworkObjectPool>();

    /// <summary>
    /// Registration waits for this object's network spawn, and each registration adds a handler
    /// through NetworkManager.Singleton, so a NetworkManager must exist by then.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        foreach (var pooledPrefab in PooledPrefabsList)
        {
            if (pooledPrefab.Prefab == null)
            {
                Debug.LogWarning($"[NetworkObjectPool] Skipping null prefab in PooledPrefabsList. Check the list for missing references.", this);
                continue;
            }

            RegisterPrefabInternal(pooledPrefab.Prefab, pooledPrefab.PrewarmCount);
        }
    }

    public override void OnNetworkDespawn()
    {
        foreach (var prefab in m_Prefabs)
        {
            // The handler is removed before the pool is cleared, so Netcode stops routing this
            // prefab through a pool that is being emptied.
            NetworkManager.Singleton.PrefabHandler.RemoveHandler(prefab);
            m_PooledObjects[prefab].Clear();
        }

        m_PooledObjects.Clear();
        m_Prefabs.Clear();
        m_SpawnQueue.Clear();
        m_MotorCache.Clear();
        m_ActiveCounts.Clear();
    }

    public void OnValidate()
    {
        for (int i = 0; i < PooledPrefabsList.Count; i++)
        {
            _ = PooledPrefabsList[i].Prefab != null;
        }
    }

    /// <summary>
    /// Does nothing for a null or unregistered prefab. Otherwise it removes the handler, destroys
    /// the pooled inactive instances and forgets the prefab's active count.
    /// </summary>
    public void UnregisterPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }

        if (!m_Prefabs.Contains(prefab))
        {
            return;
        }

        NetworkManager.Singleton.PrefabHandler.RemoveHandler(prefab);

        if (m_PooledObjects.TryGetValue(prefab, out var pool))
        {
            pool.Clear();
            m_PooledObjects.Remove(prefab);
        }

        m_Prefabs.Remove(prefab);
        m_ActiveCounts.Remove(prefab);
    }

    private struct SpawnRequest
    {
        public GameObject Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool SnapToNavmeshOnSpawn;
        public Action<NetworkObject> OnBeforeSpawn;
        public Action<NetworkObject> OnSpawned;
    }

    /// <summary>
    /// Registers unknown prefabs lazily with one prewarmed instance. Spawning is left to the
    /// caller, so it also serves Netcode's instantiate on clients.
    /// </summary>
    public NetworkObject GetNetworkObject(GameObject prefab, Vector3 position, Quaternion rotation, bool snapToNavmeshOnSpawn = true)
    {
        if (!m_PooledObjects.ContainsKey(prefab))
        {
            RegisterPrefabInternal(prefab, 1);
        }

        var networkObject = m_PooledObjects[prefab].Get();

        if (!m_ActiveCounts.ContainsKey(prefab))
        {
            m_ActiveCounts[prefab] = 0;
        }
        m_ActiveCounts[prefab]++;

        // Example: two Gets set active to 2 and peak to 2; after one return, a third Get brings
        // active back to 2, which is not above 2, so peak stays 2.
        if (!m_PeakCounts.TryGetValue(prefab, out int peak) || m_ActiveCounts[prefab] > peak)
            m_PeakCounts[prefab] = m_ActiveCounts[prefab];

        if (debugLog)
        {
            Debug.Log($"[Pool:GetNetObj] Got object from pool: prefab='{prefab.name}', instanceId={networkObject.GetInstanceID()}", this);
        }
        
        var rawTargetPosition = position;
        // Snaps only when asked and an A* instance is active; if no walkable node is found, the
        // original position is kept.
        if (snapToNavmeshOnSpawn && AstarPath.active != null)
        {
            var nn = AstarPath.active.GetNearest(position, NearestNodeConstraint.Walkable);
            if (nn.node != null)
            {
                position = nn.position;
            }
        }

        // Recorded only for the debug log, before the transform is overwritten.
        var stalePosition = networkObject.transform.position;
        var t = networkObject.transform;
        t.position = position;
        t.rotation = rotation;

        var go = networkObject.gameObject;

        var motor = GetCachedMotor(go);
        // A FollowerEntity on the instance is disabled before activation, so it does not run at
        // the new position until something enables it.
        if (motor != null && motor.enabled)
        {
            motor.enabled = false;
        }

        // SetActive AFTER position is set — OnEnable reads correct position and syncs physics.
        if (!go.activeSelf)
            go.SetActive(true);

        if (debugLog)
        {
            var isServer = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
            Debug.Log($"[Pool:GetNetObj] {(isServer ? "SRV" : "CLI")} prefab='{prefab.name}' id={networkObject.GetInstanceID()} " +
                      $"raw={rawTargetPosition:F3} snapped={position:F3} stale={stalePosition:F3} " +
                      $"finalTransform={t.position:F3} active={go.activeSelf}");
        }

        return networkObject;
    }

    private FollowerEntity GetCachedMotor(GameObject go)
    {
        if (go == null) return null;

        if (!m_MotorCache.TryGetValue(go, out var motor))
        {
            motor = go.GetComponent<FollowerEntity>();
            m_MotorCache[go] = motor;
        }
        return motor;
    }

    /// <summary>
    /// Can be called anywhere, but only the server's Update drains the queue, so on a client the
    /// requests stay queued.
    /// </summary>
    public void ScheduleSpawn(GameObject prefab, Vector3 position, Quaternion rotation, Action<NetworkObject> onSpawned = null, bool snapToNavmeshOnSpawn = true, Action<NetworkObject> onBeforeSpawn = null)
    {
        if (prefab == null)
        {
            if (debugLog)
                Debug.LogWarning("[NetworkObjectPool] ScheduleSpawn called with null prefab", this);
            return;
        }

        var request = new SpawnRequest
        {
            Prefab = prefab,
            Position = position,
            Rotation = rotation,
            SnapToNavmeshOnSpawn = snapToNavmeshOnSpawn,
            OnBeforeSpawn = onBeforeSpawn,
            OnSpawned = onSpawned
        };

        m_SpawnQueue.Enqueue(request);
    }

    private void Update()
    {
        if (!IsServer)
            return;

        if (m_SpawnQueue.Count == 0)
            return;

        // Same cap as GameObjectPool: at least one per frame, and 120 requests with a limit of 50
        // take three frames.
        int count = Mathf.Min(m_SpawnQueue.Count, Mathf.Max(1, maxSpawnsPerFrame));
        for (int i = 0; i < count; i++)
        {
            var req = m_SpawnQueue.Dequeue();
            var networkObject = GetNetworkObject(req.Prefab, req.Position, req.Rotation, req.SnapToNavmeshOnSpawn);
            if (networkObject == null)
            {
                if (debugLog)
                    Debug.LogWarning("[NetworkObjectPool] Failed to get pooled object for '" + req.Prefab?.name + "'", this);
                continue;
            }

            // Runs before Spawn, so any state it sets is already in place when the object is
            // network-spawned.
            req.OnBeforeSpawn?.Invoke(networkObject);

            // Passes true for destroyWithScene.
            networkObject.Spawn(true);

            req.OnSpawned?.Invoke(networkObject);
        }
    }

    /// <summary>
    /// Called through the handler when Netcode destroys a pooled instance, as well as directly.
    /// </summary>
    public void ReturnNetworkObject(NetworkObject networkObject, GameObject prefab)
    {
        if (debugLog)
        {
            Debug.Log($"[NetworkObjectPool] Return <- prefab='{prefab.name}', instanceId={networkObject.GetInstanceID()}, spawned={networkObject.IsSpawned}", this);
        }

        if (m_ActiveCounts.ContainsKey(prefab))
        {
            m_ActiveCounts[prefab] = Mathf.Max(0, m_ActiveCounts[prefab] - 1);
        }

        // Release deactivates the instance through ActionOnRelease; instead of being destroyed, it
        // waits in the pool for the next Get.
        m_PooledObjects[prefab].Release(networkObject);
    }


    private void RegisterPrefabInternal(GameObject prefab, int prewarmCount)
    {
        // Exceptions are logged, not rethrown, so a failure partway can leave the prefab in
        // m_Prefabs or with a pool but no handler.
        try
        {
            m_Prefabs.Add(prefab);
            m_PooledObjects[prefab] = new ObjectPool<NetworkObject>(
                createFunc: () =>
                {
                    var go = Instantiate(prefab);
                    // Every created instance is deactivated right away and stays inactive in the
                    // pool until GetNetworkObject activates it.
                    go.SetActive(false);
                    return go.GetComponent<NetworkObject>();
                },
                actionOnGet: ActionOnGet,
                actionOnRelease: ActionOnRelease,
                actionOnDestroy: (networkObject) =>
                {
                    m_MotorCache.Remove(networkObject.gameObject);
                    Destroy(networkObject.gameObject);
                },
                defaultCapacity: prewarmCount,
                maxSize: 10000
            );
            
            // Taking all instances before releasing any makes prewarmCount distinct objects;
            // releasing each right after Get would reuse one object.
            var prewarmed = new List<NetworkObject>();
            for (int i = 0; i < prewarmCount; i++)
                prewarmed.Add(m_PooledObjects[prefab].Get());
            foreach (var obj in prewarmed)
                m_PooledObjects[prefab].Release(obj);

            var handler = new PooledPrefabInstanceHandler(prefab, this);

            // From here on, Netcode creates and destroys this prefab's instances through the pool
            // on this peer.
            NetworkManager.Singleton.PrefabHandler.AddHandler(prefab, handler);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        void ActionOnGet(NetworkObject networkObject) { }

        void ActionOnRelease(NetworkObject networkObject)
        {
            networkObject.gameObject.SetActive(false);
        }
    }
    
}

/// <summary>
/// Adapter registered per prefab that sends Netcode's instantiate and destroy calls for that prefab
/// to NetworkObjectPool.
/// </summary>
class PooledPrefabInstanceHandler : INetworkPrefabInstanceHandler
{

    GameObject        m_Prefab;
    NetworkObjectPool m_Pool;

    public PooledPrefabInstanceHandler(GameObject prefab, NetworkObjectPool pool)
    {
        m_Prefab = prefab;
        m_Pool   = pool;
    }

    NetworkObject INetworkPrefabInstanceHandler.Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
    {
        
        // The position comes from Netcode and is used as given, without navmesh snapping;
        // ownerClientId is not used.
        return m_Pool.GetNetworkObject(m_Prefab,position, rotation, snapToNavmeshOnSpawn: false);
    }

    void INetworkPrefabInstanceHandler.Destroy(NetworkObject networkObject)
    {
        m_Pool.ReturnNetworkObject(networkObject, m_Prefab);
    }
}
