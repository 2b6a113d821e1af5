/*
 * Pools plain GameObjects by prefab, with one UnityEngine.Pool ObjectPool for each prefab. Prefabs
 * in the serialized list are registered and prewarmed in Awake; any other prefab gets a pool the
 * first time GetObject sees it. ScheduleSpawn only queues a request, and Update hands out at most
 * maxSpawnsPerFrame queued objects per frame. Instances are tracked back to their prefab, so the
 * single-argument ReturnObject works without the caller knowing the prefab. Released instances are
 * deactivated, and instances the pool does not know are destroyed.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;
using UnityEngine.Pool;

public class GameObjectPool : MonoBehaviour, IService
{
    /// <summary>
    /// Entries with a null Prefab are skipped in Awake; PrewarmCount is both the pool's initial
    /// capacity and the number of instances created up front.
    /// </summary>
    [SerializeField]
    List<PoolConfigObject> PooledPrefabsList = new List<PoolConfigObject>();
    
    [Header("Distributed Spawning")]
    [Tooltip("Максимум спавнов за один кадр")]
    [SerializeField] private int maxSpawnsPerFrame = 50;

    private struct SpawnRequest
    {
        public GameObject Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public Action<GameObject> OnSpawned;
    }

    /// <summary>
    /// FIFO, so queued spawns come out in the order ScheduleSpawn was called.
    /// </summary>
    private readonly Queue<SpawnRequest> m_SpawnQueue = new Queue<SpawnRequest>();
    private readonly HashSet<GameObject> m_Prefabs = new HashSet<GameObject>();
    private readonly Dictionary<GameObject, ObjectPool<GameObject>> m_PooledObjects = new Dictionary<GameObject, ObjectPool<GameObject>>();
    /// <summary>
    /// Set on each GetObject and removed on return or pool destruction, so only instances currently
    /// handed out resolve to a prefab.
    /// </summary>
    private readonly Dictionary<GameObject, GameObject> m_InstanceToPrefab = new Dictionary<GameObject, GameObject>();
    /// <summary>
    /// Stores the GetComponent result even when it is null, so instances without a FollowerEntity
    /// are not searched again.
    /// </summary>
    private readonly Dictionary<GameObject, FollowerEntity> m_MotorCache = new Dictionary<GameObject, FollowerEntity>();

    [SerializeField] private bool debugLog;

    /// <summary>
    /// Resolved through ServiceLocator on every access, not cached here.
    /// </summary>
    public static GameObjectPool I => ServiceLocator.I.GetService<GameObjectPool>();

    private void Awake()
    {
        foreach (var pooledPrefab in PooledPrefabsList)
        {
            if (pooledPrefab.Prefab == null)
            {
                continue;
            }
            
            RegisterPrefabInternal(pooledPrefab.Prefab, pooledPrefab.PrewarmCount);
        }
    }

    private void OnDestroy()
    {
        foreach (var prefab in m_Prefabs)
        {
            // Clear passes each inactive pooled instance to actionOnDestroy, which destroys it;
            // instances currently handed out are not in the pool and are left alone.
            if (m_PooledObjects.TryGetValue(prefab, out var pool))
                pool.Clear();
        }
        m_PooledObjects.Clear();
        m_Prefabs.Clear();
        m_SpawnQueue.Clear();
        m_InstanceToPrefab.Clear();
        m_MotorCache.Clear();
    }

    private void Update()
    {
        if (m_SpawnQueue.Count == 0) return;

        // Max(1, …) keeps the queue moving even if maxSpawnsPerFrame is 0 or negative. Example:
        // 120 queued with a limit of 50 drains as 50, 50, 20 over three frames. The count is fixed
        // before the loop, so spawns queued from callbacks wait for a later frame.
        int count = Mathf.Min(m_SpawnQueue.Count, Mathf.Max(1, maxSpawnsPerFrame));
        for (int i = 0; i < count; i++)
        {
            var req = m_SpawnQueue.Dequeue();
            var obj = GetObject(req.Prefab, req.Position, req.Rotation);
            if (obj == null)
            {
                if (debugLog)
                    Debug.LogWarning("[GameObjectPool] Failed to get pooled object for '" + req.Prefab?.name + "'", this);
                // A failed request is dropped, and its callback is not invoked.
                continue;
            }
            req.OnSpawned?.Invoke(obj);
        }
    }

    public void OnValidate()
    {
        for (int i = 0; i < PooledPrefabsList.Count; i++)
        {
            _ = PooledPrefabsList[i].Prefab == null;
        }
    }

    /// <summary>
    /// Возвращает объект из пула или создаёт новый.
    /// </summary>
    public GameObject GetObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null)
        {
            if (debugLog)
                Debug.LogWarning("[GameObjectPool] GetObject called with null prefab", this);
            return null;
        }

        // Lazy registration prewarms one instance, which the Get below then reuses.
        if (!m_PooledObjects.ContainsKey(prefab))
            RegisterPrefabInternal(prefab, 1);

        // ActionOnGet does nothing, so activation and placement happen below.
        var instance = m_PooledObjects[prefab].Get();
        m_InstanceToPrefab[instance] = prefab;

        var transform = instance.transform;
        transform.position = position;
        transform.rotation = rotation;
        // Activated only after the transform is set, so OnEnable sees the new position and
        // rotation.
        instance.SetActive(true);
        var motor = GetCachedMotor(instance);
        // Instances with a FollowerEntity are also teleported to the spawn position after
        // activation.
        if (motor != null)
            motor.Teleport(position);

        if (debugLog)
        {
            Debug.Log($"[GameObjectPool] Get -> prefab='{prefab.name}', instanceId={instance.GetInstanceID()}, position={position}, rotation={rotation.eulerAngles}", this);
        }

        return instance;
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
    /// Планирует спавн объекта из пула с назначенными позицией и ротацией.
    /// </summary>
    public void ScheduleSpawn(GameObject prefab, Vector3 position, Quaternion rotation, Action<GameObject> onSpawned = null)
    {
        if (prefab == null)
        {
            if (debugLog)
                Debug.LogWarning("[GameObjectPool] ScheduleSpawn called with null prefab", this);
            return;
        }

        var request = new SpawnRequest
        {
            Prefab = prefab,
            Position = position,
            Rotation = rotation,
            OnSpawned = onSpawned
        };

        m_SpawnQueue.Enqueue(request);
    }

    /// <summary>
    /// Возвращает GameObject обратно в пул.
    /// </summary>
    public void ReturnObject(GameObject instance, GameObject prefab)
    {
        // Null arguments are ignored silently.
        if (instance == null || prefab == null)
            return;

        if (debugLog)
        {
            Debug.Log($"[GameObjectPool] Return <- prefab='{prefab.name}', instanceId={instance.GetInstanceID()}", this);
        }

        // A prefab without a pool gets its instance destroyed, not pooled.
        if (!m_PooledObjects.TryGetValue(prefab, out var pool))
        {
            Destroy(instance);
            return;
        }

        m_InstanceToPrefab.Remove(instance);
        // Release deactivates the object through ActionOnRelease; past the pool's 10000-object
        // limit, ObjectPool calls actionOnDestroy instead.
        pool.Release(instance);
    }

    /// <summary>
    /// Возвращает GameObject обратно в пул, если префаб известен.
    /// </summary>
    public void ReturnObject(GameObject instance)
    {
        if (instance == null)
            return;

        // Only instances handed out by GetObject and not yet returned are found here.
        if (m_InstanceToPrefab.TryGetValue(instance, out var prefab))
        {
            ReturnObject(instance, prefab);
            return;
        }

        if (debugLog)
            Debug.LogWarning("[GameObjectPool] ReturnObject: unknown instance '" + instance.name + "', destroying", this);
        
        Destroy(instance);
    }

    private void RegisterPrefabInternal(GameObject prefab, int prewarmCount)
    {
        m_Prefabs.Add(prefab);
        
        // Instantiate keeps the prefab's active state, so a new instance may be active until it is
        // first released.
        var pool = new ObjectPool<GameObject>(
            createFunc: () => Instantiate(prefab),
            actionOnGet: ActionOnGet,
            actionOnRelease: ActionOnRelease,
            actionOnDestroy: (go) =>
            {
                m_InstanceToPrefab.Remove(go);
                m_MotorCache.Remove(go);
                Destroy(go);
            },
            defaultCapacity: prewarmCount,
            maxSize: 10000
        );
        
        void ActionOnGet(GameObject go)
        {
        }

        void ActionOnRelease(GameObject go)
        {
            go.SetActive(false);
        }

        m_PooledObjects[prefab] = pool;
        
        // All instances are taken before any is released, so the pool creates prewarmCount
        // distinct objects. Releasing each one right after Get would make the pool reuse a single
        // object. Example: prewarmCount 3 gives three Instantiate calls and three inactive
        // instances.
        var prewarmed = new List<GameObject>();
        for (int i = 0; i < prewarmCount; i++)
            prewarmed.Add(pool.Get());
        foreach (var go in prewarmed)
            pool.Release(go);
    }
    
}
