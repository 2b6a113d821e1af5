using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generic spatial grid for static objects (barriers, posts, etc.).
/// Provides O(k) queries where k = objects in nearby cells instead of O(n) linear scan.
/// 
/// Usage:
///   public class SpatialBarrierBlock : StaticSpatialGrid<SpatialBarrierBlock> { ... }
///   
/// Features:
/// - No lambda allocations in queries (uses contextual callback pattern)
/// - Lazy rebuild on dirty flag
/// - Reuses List objects via pooling
/// </summary>
public abstract class StaticSpatialGrid<T> : MonoBehaviour where T : Component
{
    /// <summary>
    /// A query of radius r scans (2·ceil(r/5)+1)² cells. For example, radius 12 scans 7×7.
    /// </summary>
    private const float CellSize = 5f;

    private readonly List<T> allItems = new();
    /// <summary>
    /// Different cells can hash to the same key, so a list may mix cells. The distance test in
    /// QueryRange filters those items out.
    /// </summary>
    private readonly Dictionary<long, List<T>> grid = new();
    private readonly List<List<T>> listPool = new();

    /// <summary>
    /// Positions are read only at rebuild. An item that moves without re-registering stays in its
    /// old cell.
    /// </summary>
    private bool dirty = true;

    protected IReadOnlyList<T> AllItems => allItems;

    public void Register(T item)
    {
        allItems.Add(item);
        dirty = true;
    }

    public void Unregister(T item)
    {
        if (allItems.Remove(item))
            dirty = true;
    }

    public bool IsExistBuilderUpgrade(){
        return allItems.Exists(v => v is CollectableItemBuilderUpgrade);
    }

    /// <summary>
    /// Query objects within radius.
    /// Uses contextual callback to avoid lambda allocations.
    /// </summary>
    protected void QueryRange<TCtx>(
        Vector3 center,
        float radius,
        TCtx ctx,
        System.Action<T, TCtx> onFound)
    {
        EnsureGrid();

        float r2 = radius * radius;
        int range = Mathf.CeilToInt(radius / CellSize);

        int cx = Mathf.FloorToInt(center.x / CellSize);
        int cz = Mathf.FloorToInt(center.z / CellSize);

        for (int x = -range; x <= range; x++)
        for (int z = -range; z <= range; z++)
        {
            long key = HashCell(cx + x, cz + z);
            if (!grid.TryGetValue(key, out var list)) continue;

            for (int i = 0; i < list.Count; i++)
            {
                T item = list[i];
                // Destroyed items can linger here until the next rebuild prunes them.
                if (item == null) continue;
                if (!IsActive(item)) continue;

                // The distance is full 3D, including y, while cells use x and z only.
                if ((item.transform.position - center).sqrMagnitude <= r2)
                {
                    onFound(item, ctx);
                }
            }
        }
    }

    /// <summary>
    /// Override to filter active items.
    /// </summary>
    protected virtual bool IsActive(T item) => true;

    private void EnsureGrid()
    {
        if (!dirty) return;

        // Return all lists to pool
        foreach (var kv in grid)
        {
            kv.Value.Clear();
            listPool.Add(kv.Value);
        }
        grid.Clear();

        // Rebuild
        for (int i = allItems.Count - 1; i >= 0; i--)
        {
            T item = allItems[i];
            if (item == null)
            {
                allItems.RemoveAt(i);
                continue;
            }

            long key = Hash(item.transform.position);

            if (!grid.TryGetValue(key, out var list))
            {
                // Reuse pooled list or create new
                if (listPool.Count > 0)
                {
                    list = listPool[^1];
                    listPool.RemoveAt(listPool.Count - 1);
                }
                else
                {
                    list = new List<T>();
                }

                grid[key] = list;
            }

            list.Add(item);
        }

        dirty = false;
    }

    private static long HashCell(int cx, int cz) =>
        cx * 73856093L + cz * 19349663L;

    private static long Hash(Vector3 pos)
    {
        int x = Mathf.FloorToInt(pos.x / CellSize);
        int z = Mathf.FloorToInt(pos.z / CellSize);
        return HashCell(x, z);
    }
}
