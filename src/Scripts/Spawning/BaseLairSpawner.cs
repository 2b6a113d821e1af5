/*
 * Spawns neutral networked units for lair spawners on the server, using a weighted prefab list,
 * pooled or instantiated spawning near an anchor, a list of spawned units, and grid offsets for
 * formations. Subclasses pick a prefab from BuildWeightedList and an offset from
 * CalculateGridOffsets, then call SpawnUnit or ScheduleSpawnUnit. Both spawn methods set the team
 * to Neutral, record the unit in _spawnedUnits and raise OnLairUnitSpawned. CleanupDead drops null
 * or dead entries from that list, and DespawnAll removes everything recorded in it. Both spawn
 * methods return early when not running on the server.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public abstract class BaseLairSpawner : MatchNetworkObject
{
    /// <summary>
    /// The weight is how many copies of the prefab go into the weighted list, so a prefab's chance
    /// of being picked is its weight divided by the total weight.
    /// </summary>
    [Serializable]
    public class SpawnEntry
    {
        [Tooltip("Префаб юнита (должен иметь компонент Unit)")]
        public Unit prefab;
        [Min(1)]
        public int weight = 1;
    }

    [Header("Units")]
    [Tooltip("Типы юнитов для спавна (по весам)")]
    public List<SpawnEntry> units = new List<SpawnEntry>();

    [Header("Anchor & Grid")]
    [Tooltip("Опорная точка спауна (обязательна, без фоллбэка)")]
    public Transform spawnAnchor;
    [Tooltip("Шаг сетки при спауне / построении")]
    public float spawnSpacing = 1.5f;
    [Tooltip("Количество в ряд при построении")]
    public int rowSize = 5;

    /// <summary>
    /// Units spawned by this lair through either spawn path. Entries may be null or dead until
    /// CleanupDead runs.
    /// </summary>
    [SerializeField] protected List<Unit> _spawnedUnits = new List<Unit>();
    protected SquadController _squad;

    /// <summary>
    /// Static, so one subscription hears every lair spawner. It is raised on the server only after
    /// a unit has its team and is recorded.
    /// </summary>
    public static Action<Unit> OnLairUnitSpawned;

    /// <summary>
    /// Expands each entry weight times. For example, A with weight 2 and B with weight 1 give [A,
    /// A, B], so a uniform index picks A two times in three. Null entries, null prefabs and
    /// non-positive weights are skipped, and if no entry is valid the list is empty.
    /// </summary>
    protected List<Unit> BuildWeightedList()
    {
        var result = new List<Unit>();
        foreach (var entry in units)
        {
            if (entry == null || entry.prefab == null || entry.weight <= 0) continue;
            for (int i = 0; i < entry.weight; i++) result.Add(entry.prefab);
        }
        return result;
    }

    /// <summary>
    /// Returns null on clients, when the prefab or anchor is missing, or when the instance has no
    /// Unit. localOffset is added in world space and is not rotated by the anchor.
    /// </summary>
    protected Unit SpawnUnit(Unit prefab, Transform anchor, Vector3 localOffset)
    {
        if (!IsServer) return null;
        if (prefab == null || anchor == null) return null;

        var worldPos = anchor.position + localOffset;

        // Используем пул для переиспользования NetworkObject
        var pool = NetworkObjectPool.I;
        NetworkObject netObj = null;
        GameObject instance = null;

        if (pool != null)
        {
            // The pool is tried first. A null result falls through to plain Instantiate below.
            netObj = pool.GetNetworkObject(prefab.gameObject, worldPos, anchor.rotation);
            instance = netObj != null ? netObj.gameObject : null;
        }

        // Fallback: создаем напрямую, если пул недоступен или вернул null
        if (instance == null || netObj == null)
        {
            var unit = UnityEngine.Object.Instantiate(prefab, worldPos, anchor.rotation);
            if (!unit) return null;
            netObj = unit.GetComponent<NetworkObject>();
            instance = unit.gameObject;
        }

        var unitComponent = instance.GetComponent<Unit>();
        if (!unitComponent) return null;
        
        // Устанавливаем команду ДО Spawn, чтобы не было race condition
        unitComponent.SetTeam(PlayerTeam.Neutral);
        
        // The team is already set at this point. Spawn(true) marks the object to be destroyed with
        // the scene, and the unit is recorded only after it is spawned.
        netObj.Spawn(true);
        _spawnedUnits.Add(unitComponent);
        OnLairUnitSpawned?.Invoke(unitComponent);
        return unitComponent;
    }

    /// <summary>
    /// Планирует спавн юнита с задержкой (для плавного спавна волн).
    /// </summary>
    protected void ScheduleSpawnUnit(Unit prefab, Transform anchor, Vector3 localOffset, Action<Unit> onSpawned = null)
    {
        // With a pool, the method returns at once and the pool's callback does the work later.
        // Without a pool, it spawns immediately and calls onSpawned synchronously, but only if
        // SpawnUnit returned a unit.
        if (!IsServer) return;
        if (prefab == null || anchor == null) return;

        var worldPos = anchor.position + localOffset;
        var rotation = anchor.rotation;

        // Если пул недоступен, используем прямой спавн
        var pool = NetworkObjectPool.I;
        if (pool == null)
        {
            var immediateUnit = SpawnUnit(prefab, anchor, localOffset);
            if (immediateUnit != null)
            {
                onSpawned?.Invoke(immediateUnit);
            }
            return;
        }

        // Планируем отложенный спавн через пул
        pool.ScheduleSpawn(prefab.gameObject, worldPos, rotation, (netObj) =>
        {
            // This path does not call Spawn. It takes the pool's object, sets its team and records
            // it. onSpawned runs only when the pool delivered an object that has a Unit.
            var instance = netObj != null ? netObj.gameObject : null;
            var unitComponent = instance != null ? instance.GetComponent<Unit>() : null;
            if (unitComponent == null) return;

            unitComponent.SetTeam(PlayerTeam.Neutral);
            _spawnedUnits.Add(unitComponent);
            OnLairUnitSpawned?.Invoke(unitComponent);
            onSpawned?.Invoke(unitComponent);
        });
    }

    protected void DespawnAll()
    {
        // Кладем в пул вместо уничтожения
        for (int i = _spawnedUnits.Count - 1; i >= 0; i--)
        {
            var u = _spawnedUnits[i];
            if (u == null) continue;
            var netObj = u.GetComponent<NetworkObject>();
            if (netObj != null && netObj.IsSpawned)
            {
                netObj.Despawn(true);
            }
            else
            {
                UnityEngine.Object.Destroy(u.gameObject);
            }
        }
        // Cleared after the loop, so null entries are dropped as well.
        _spawnedUnits.Clear();
    }

    protected void CleanupDead()
    {
        // Iterating backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (int i = _spawnedUnits.Count - 1; i >= 0; i--)
        {
            if (_spawnedUnits[i] == null || _spawnedUnits[i].IsDead)   // pooled units are not destroyed when they die
                _spawnedUnits.RemoveAt(i);
        }
    }

    /// <summary>
    /// Reuses the first SquadController found on this object or its children. spacing and rowSize
    /// are copied only when a new child squad is created.
    /// </summary>
    protected void EnsureSquad()
    {
        if (_squad != null) return;
        _squad = GetComponentInChildren<SquadController>();
        if (_squad == null)
        {
            var go = new GameObject($"Lair Squad [{gameObject.name}]");
            go.transform.SetParent(transform, false);
            _squad = go.AddComponent<SquadController>();
            _squad.spacing = spawnSpacing;
            _squad.rowSize = rowSize;
        }
    }

    /// <summary>
    /// Builds rows of `width` slots centred on x, with each new row further along -z. For count 7,
    /// width 5 and spacing 1.5: slots 0 to 4 are at x -3, -1.5, 0, 1.5, 3 with z 0, and slots 5 and
    /// 6 are at x -3 and -1.5 with z -1.5. A width of 0 or less becomes one column, and a count of
    /// 0 gives an empty list.
    /// </summary>
    protected static List<Vector3> CalculateGridOffsets(int count, float spacing, int width)
    {
        var list = new List<Vector3>(count);
        if (width <= 0) width = 1;
        for (int i = 0; i < count; i++)
        {
            int row = i / width;
            int col = i % width;
            float x = (col - (width - 1) * 0.5f) * spacing;
            float z = -(row * spacing);
            list.Add(new Vector3(x, 0f, z));
        }
        return list;
    }
}
