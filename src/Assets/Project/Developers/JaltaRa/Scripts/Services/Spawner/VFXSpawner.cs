/*
 * Spawns pooled visual effects by VFXType. Awake builds lookup maps from the inspector list.
 * SpawnVFX looks up the prefab, enforces a per-type cap on concurrently active instances,
 * positions and optionally parents the pooled object, and plays its MMF_Player feedbacks; for a
 * positive lifetime it also schedules a coroutine that returns the object. Every spawned instance
 * is tracked in activeInstancesByType and instanceToTypeMap, so the cap can be checked and
 * DespawnVFX can find the prefab to hand back. Returns go through ReturnToPool, which stops a
 * pending lifetime coroutine first, so an early despawn cancels the timer. Awake has to run before
 * any spawn, since it fetches the pool and fills the maps.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Сервис для спавна VFX-префабов с использованием пула объектов.
/// Работает только с enum'ом VFXType (привязка префабов настраивается в инспекторе).
/// </summary>
public class VFXSpawner : MonoBehaviour, IService
{
    /// <summary>
    /// One inspector row that binds a VFXType to its prefab, its default lifetime in seconds and
    /// its concurrent-instance cap.
    /// </summary>
    [System.Serializable]
    public struct VFXEntry
    {
        public VFXType type;
        public GameObject prefab;
        public float defaultLifeTime;
        /// <summary>
        /// Awake turns 0 into -1, and IsAtOrOverMaxActiveLimit treats any negative value as no cap,
        /// so 0 and negatives both mean unlimited; a value of 3 lets at most three instances of
        /// this type be active at once.
        /// </summary>
        [Tooltip("Максимальное число одновременно активных эффектов этого типа. -1 = без ограничений.")]
        public int maxActiveCount;

    }

    /// <summary>
    /// Resolved through ServiceLocator on every access rather than stored.
    /// </summary>
    public static VFXSpawner I => ServiceLocator.I.GetService<VFXSpawner>();

    [Header("VFX Entries")]
    [Tooltip("Сопоставление enum VFXType с конкретными префабами.")]
    [SerializeField] private List<VFXEntry> vfxEntries = new List<VFXEntry>();

    /// <summary>
    /// Filled once in Awake; only the first row for a given type is kept.
    /// </summary>
    private readonly Dictionary<VFXType, GameObject> vfxMap = new Dictionary<VFXType, GameObject>();
    private readonly Dictionary<VFXType, float> vfxDefaultLifeTimeMap = new Dictionary<VFXType, float>();
    private readonly Dictionary<VFXType, int> vfxMaxActiveCountMap = new Dictionary<VFXType, int>();
    // Кэш MMF_Player по инстансам, чтобы не делать GetComponent часто.
    private readonly Dictionary<GameObject, MMF_Player> mmfPlayerCache = new Dictionary<GameObject, MMF_Player>();
    /// <summary>
    /// Per-type set of instances counted against the cap; entries that were destroyed or
    /// deactivated are pruned lazily, only when the cap is checked.
    /// </summary>
    private readonly Dictionary<VFXType, HashSet<GameObject>> activeInstancesByType = new Dictionary<VFXType, HashSet<GameObject>>();
    /// <summary>
    /// Reverse map from an instance to the type it was last spawned as; DespawnVFX uses it to find
    /// the prefab, and RegisterActiveInstance uses it to move an instance between types.
    /// </summary>
    private readonly Dictionary<GameObject, VFXType> instanceToTypeMap = new Dictionary<GameObject, VFXType>();
    /// <summary>
    /// Pending lifetime coroutine per instance, kept so an early despawn can stop it before the
    /// timer returns the object a second time.
    /// </summary>
    private readonly Dictionary<GameObject, Coroutine> lifeTimeRoutines = new Dictionary<GameObject, Coroutine>();

    private GameObjectPool gameObjectPool;

    /// <summary>
    /// Rows with type None or no prefab are skipped, and a repeated type keeps only its earliest
    /// row. The maps are cleared first, so running this again rebuilds them from the list.
    /// </summary>
    private void Awake()
    {
        gameObjectPool = ServiceLocator.I.GetService<GameObjectPool>();

        vfxMap.Clear();
        vfxDefaultLifeTimeMap.Clear();
        vfxMaxActiveCountMap.Clear();

        for (int i = 0; i < vfxEntries.Count; i++)
        {
            var entry = vfxEntries[i];
            if (entry.type == VFXType.None || entry.prefab == null)
                continue;

            if (!vfxMap.ContainsKey(entry.type))
            {
                vfxMap.Add(entry.type, entry.prefab);
                vfxDefaultLifeTimeMap.Add(entry.type, entry.defaultLifeTime);
                // Example: maxActiveCount 0 is stored as -1 (unlimited), while 4 is stored as 4.
                int max = entry.maxActiveCount == 0 ? -1 : entry.maxActiveCount;
                vfxMaxActiveCountMap.Add(entry.type, max);
            }
        }
    }

    /// <summary>
    /// Заспавнить VFX по типу.
    /// </summary>
    public GameObject SpawnVFX(VFXType type, Vector3 position, float lifeTimeOverride = -1f, Vector3? overrideScale = null)
    {
        return SpawnVfxInternal(type, null, position, false, lifeTimeOverride, overrideScale);
    }

    /// <summary>
    /// Заспавнить VFX по типу с привязкой к родительскому трансформу.
    /// </summary>
    public GameObject SpawnVFX(VFXType type, Transform parent, Vector3 localPosition, float lifeTimeOverride = -1f, Vector3? overrideScale = null)
    {
        return SpawnVfxInternal(type, parent, localPosition, true, lifeTimeOverride, overrideScale);
    }

    /// <summary>
    /// Быстрый деспавн VFX-инстанса, если абилка сама решает, когда закончить эффект.
    /// </summary>
    public void DespawnVFX(GameObject vfxGo)
    {
        // A null or untracked object gets a null prefab, which sends ReturnToPool to the Destroy
        // branch instead of the pool.
        ReturnToPool(vfxGo, vfxGo != null && instanceToTypeMap.TryGetValue(vfxGo, out var type) ? vfxMap[type] : null);
    }

    /// <summary>
    /// Returns null, without spawning, when the type is None, has no prefab, is at its cap, or the
    /// pool yields nothing. The first overload passes a null parent, so its position is in world
    /// space; the second passes a parent, so its position is local.
    /// </summary>
    private GameObject SpawnVfxInternal(VFXType type, Transform parent, Vector3 position, bool positionIsLocal, float lifeTimeOverride, Vector3? overrideScale)
    {
        if (type == VFXType.None)
        {
            Debug.LogWarning("[VFXSpawner] Попытка заспавнить VFX с типом None");
            return null;
        }

        if (!vfxMap.TryGetValue(type, out var prefab) || prefab == null)
        {
            Debug.LogWarning($"[VFXSpawner] Не найден префаб для типа VFX '{type}'");
            return null;
        }

        // The cap case returns null without logging, so callers must handle a null result.
        if (IsAtOrOverMaxActiveLimit(type))
        {
            return null;
        }

        // Если нужно заспавнить с учётом локальных координат, считаем мировую позицию:
        Vector3 worldPos = positionIsLocal && parent != null
            ? parent.TransformPoint(position)
            : position;

        // worldPos is already converted from local space, so the pooled object appears in the
        // right place before it is reparented.
        GameObject instance = gameObjectPool.GetObject(prefab.gameObject, worldPos, Quaternion.identity);
        if (instance == null)
        {
            Debug.LogError($"[VFXSpawner] Не удалось получить объект из пула для VFX '{type}'");
            return null;
        }

        // Сначала "отвязываем" от предыдущего родителя (если пул хранит)
        if (instance.transform.parent != null)
        {
            // The object is detached while keeping its world position, so it carries no stale
            // parent into the next step.
            instance.transform.SetParent(null, true);
        }

        // Устанавливаем нового родителя (или нет), если needed:
        if (parent != null)
        {
            // With worldPositionStays false, the following localPosition assignment places the
            // object at the given local offset under the new parent.
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = position;
        }
        else
        {
            instance.transform.position = worldPos;
        }

        // Если нужно заоверрайдить размер:
        if (overrideScale.HasValue)
        {
            // Sets local scale, so under a parent the result is relative to the parent's scale;
            // without an override the object keeps whatever scale it came out of the pool with.
            instance.transform.localScale = overrideScale.Value;
        }

        // The instance is registered before its lifetime is scheduled, so it counts against the
        // cap from the moment it is spawned.
        RegisterActiveInstance(type, instance);

        // Определяем время жизни:
        float lifeTime = lifeTimeOverride;
        // A negative override, -1 by default, means the type's default lifetime is used. For
        // example, -1 with a default of 2 gives 2 s. A lifetime of 0 starts no timer, so the
        // object stays until DespawnVFX is called.
        if (lifeTime < 0f)
        {
            if (vfxDefaultLifeTimeMap.TryGetValue(type, out float defaultLife))
                lifeTime = defaultLife;
        }

        // MMF_Player берём из кэша (ищем только при первом обращении)
        MMF_Player player = GetOrCacheMmfPlayer(instance);
        if (player != null)
        {
            // Feedbacks are replayed on every spawn, including on reused pooled objects.
            player.PlayFeedbacks();
        }

        // Запускаем корутину для деспавна через lifeTime:
        if (lifeTime > 0f)
        {
            // The coroutine handle is stored so that ReturnToPool can stop it if the effect is
            // despawned early.
            lifeTimeRoutines[instance] = StartCoroutine(ReturnToPoolAfterDelay(instance, prefab, lifeTime));
        }

        return instance;
    }

    /// <summary>
    /// Корутина, возвращающая инстанс в пул, когда пора умирать.
    /// </summary>
    private IEnumerator ReturnToPoolAfterDelay(GameObject instance, GameObject prefab, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The entry is removed before ReturnToPool runs, so ReturnToPool does not try to stop the
        // coroutine that is currently executing.
        lifeTimeRoutines.Remove(instance);
        if (instance == null)
            yield break;

        ReturnToPool(instance, prefab);
    }

    /// <summary>
    /// With a pool and a prefab, the instance is unregistered and handed back, and its MMF_Player
    /// cache entry is kept for reuse. Otherwise it is unregistered, its cache entry is dropped and
    /// it is destroyed.
    /// </summary>
    private void ReturnToPool(GameObject instance, GameObject prefab)
    {
        if (instance != null && lifeTimeRoutines.TryGetValue(instance, out var routine))
        {
            if (routine != null)
                StopCoroutine(routine);
            lifeTimeRoutines.Remove(instance);
        }
        // Если пул существует и есть ссылка на prefab, возвращаем туда,
        if (gameObjectPool != null && prefab != null)
        {
            UnregisterActiveInstance(instance);
            gameObjectPool.ReturnObject(instance, prefab.gameObject);
        }
        else
        {
            // Иначе, если просто хотим уничтожить:
            UnregisterActiveInstance(instance);
            mmfPlayerCache.Remove(instance);
            Destroy(instance);
        }
    }

    /// <summary>
    /// Types without a cap, or never spawned, report false. Stale entries are pruned before
    /// counting. Example: with max 2, the set holds two objects, one has been deactivated by the
    /// pool, it is pruned, the count becomes 1, and the spawn is allowed.
    /// </summary>
    private bool IsAtOrOverMaxActiveLimit(VFXType type)
    {
        if (!vfxMaxActiveCountMap.TryGetValue(type, out int max) || max < 0)
            return false;

        if (!activeInstancesByType.TryGetValue(type, out var activeSet))
            return false;

        CleanupInactiveInstances(type, activeSet);
        return activeSet.Count >= max;
    }

    private void RegisterActiveInstance(VFXType type, GameObject instance)
    {
        if (instance == null)
            return;

        if (!activeInstancesByType.TryGetValue(type, out var activeSet))
        {
            activeSet = new HashSet<GameObject>();
            activeInstancesByType[type] = activeSet;
        }

        // Если префаб был получен из пула для другого типа ранее, "переносим" его.
        if (instanceToTypeMap.TryGetValue(instance, out var previousType) && previousType != type)
        {
            if (activeInstancesByType.TryGetValue(previousType, out var previousSet))
                previousSet.Remove(instance);
        }

        activeSet.Add(instance);
        instanceToTypeMap[instance] = type;
    }

    private void UnregisterActiveInstance(GameObject instance)
    {
        if (instance == null)
            return;

        if (!instanceToTypeMap.TryGetValue(instance, out var type))
            return;

        if (activeInstancesByType.TryGetValue(type, out var activeSet))
            activeSet.Remove(instance);

        instanceToTypeMap.Remove(instance);
    }

    /// <summary>
    /// Keeps the two tracking maps consistent: first it drops null or inactive objects from the
    /// set, then it removes every reverse-map entry of this type that is no longer in the set. This
    /// step walks the whole reverse map.
    /// </summary>
    private void CleanupInactiveInstances(VFXType type, HashSet<GameObject> activeSet)
    {
        if (activeSet == null || activeSet.Count == 0)
            return;

        activeSet.RemoveWhere(instance => instance == null || !instance.activeInHierarchy);

        // На случай, если что-то осталось в мапе вне активного set.
        List<GameObject> toRemove = new List<GameObject>();
        foreach (var pair in instanceToTypeMap)
        {
            if (pair.Value != type)
                continue;

            if (pair.Key == null || !activeSet.Contains(pair.Key))
                toRemove.Add(pair.Key);
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            instanceToTypeMap.Remove(toRemove[i]);
        }
    }

    /// <summary>
    /// Looks on the object itself first and then in its children.
    /// </summary>
    private MMF_Player GetOrCacheMmfPlayer(GameObject go)
    {
        if (go == null)
            return null;

        // Если уже есть в словаре (и не null) - возвращаем
        if (mmfPlayerCache.TryGetValue(go, out var cached) && cached != null)
        {
            return cached;
        }

        // Иначе ищем
        MMF_Player found = go.GetComponent<MMF_Player>();
        if (found == null)
        {
            found = go.GetComponentInChildren<MMF_Player>();
        }

        // A null result is stored too, but the non-null check above means objects without a player
        // are searched again on every spawn.
        mmfPlayerCache[go] = found;
        return found;
    }
}
