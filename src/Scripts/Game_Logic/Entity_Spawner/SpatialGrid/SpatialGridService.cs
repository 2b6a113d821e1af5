/*
 * Keeps a registry of SpatialEntity objects and turns it into native arrays for jobs on every
 * rebuild. Each entity's range, group and collision sizes are cached in parallel lists indexed by
 * its Id. Register appends an entity, and Unregister only nulls its slot. ScheduleRebuild then
 * compacts the holes, renumbers Ids and refills the native arrays. It chains a transform-position
 * job, a parallel grid-preparation job and a sort of the grid items. Callers must complete the
 * returned handle before they read GetActiveEntityData or GetActiveGridItems or call
 * SyncWorldPositionsBack. All native memory is persistent and is released by Dispose.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

public class SpatialGridService : System.IDisposable
{
    /// <summary>
    /// entities and the four _cached lists are parallel: index i in each refers to the same entity.
    /// Every add, move and removal below is applied to all five together.
    /// </summary>
    private readonly List<SpatialEntity> entities = new();
    private readonly List<int> _cachedRange = new();
    private readonly List<int> _cachedGroup = new();
    private readonly List<int> _cachedCollisionRadius = new();
    private readonly List<int> _cachedCollisionHeight = new();
    /// <summary>
    /// dirty is set by any Register or Unregister and makes the next rebuild renumber Ids and
    /// rebuild the transform array. _hasRemovedSlots means null holes wait to be compacted.
    /// </summary>
    private bool dirty;
    private bool _hasRemovedSlots;
    private int cellSize = 500;

    /// <summary>
    /// The native arrays share one capacity that can exceed the entity count; only the first
    /// activeCount slots hold data for the current rebuild.
    /// </summary>
    private NativeArray<SpatialEntityData> entityData;
    private NativeArray<GridItem> gridItems;

    private NativeArray<float3> _worldPositions;
    private NativeArray<float> _nativeVerticalOffset;
    private NativeArray<int> _nativeRange;
    private NativeArray<int> _nativeGroup;
    private NativeArray<int> _nativeCollisionRadius;
    private NativeArray<int> _nativeCollisionHeight;
    private TransformAccessArray _transforms;

    private int activeCount;

    public int ActiveCount => activeCount;
    public int CellSize => cellSize;

    public void Register(SpatialEntity entity)
    {
        // The Id is the entity's append position. It stays valid only until a rebuild compacts
        // holes, which can give the entity a lower Id.
        entity.Id = entities.Count;
        entities.Add(entity);
        _cachedRange.Add(entity.Range);
        _cachedGroup.Add(entity.Group);
        _cachedCollisionRadius.Add(entity.CollisionRadius);
        _cachedCollisionHeight.Add(entity.CollisionHeight);
        dirty = true;
    }

    public void Unregister(SpatialEntity entity)
    {
        int id = entity.Id;
        if (id < 0 || id >= entities.Count)
            return;
        // The slot is nulled rather than removed, so other entities' Ids stay valid until the next
        // rebuild. Setting the Id to -1 makes a repeated Unregister return early.
        entities[id] = null;
        entity.Id = -1;
        _hasRemovedSlots = true;
        dirty = true;
    }

    public SpatialEntity GetEntity(int index)
    {
        // The uint cast rejects negative and too-large indices in one comparison. The result can
        // still be null for a slot unregistered since the last rebuild.
        if ((uint)index >= (uint)entities.Count)
            return null;
        return entities[index];
    }

    public void HandleUnitDied(Unit unit)
    {
        // This is a linear scan, and only the first entity owned by the unit is flagged. The
        // entity stays registered and in the grid.
        for (int i = 0; i < entities.Count; i++)
        {
            SpatialEntity entity = entities[i];
            if (entity != null && ReferenceEquals(entity.Owner, unit))
            {
                entity.IsValidTarget = false;
                break;
            }
        }
    }

    /// <summary>
    /// Refreshes cached entity data from the given entity. Call after
    /// modifying Range, Group, CollisionRadius, or CollisionHeight.
    /// </summary>
    public void RefreshEntityData(SpatialEntity entity)
    {
        int id = entity.Id;
        // An unregistered entity's Id of -1 becomes a huge uint and is ignored. Cached values
        // reach the native arrays only in ScheduleRebuild, so changes take effect from the next
        // rebuild.
        if ((uint)id >= (uint)_cachedRange.Count)
            return;

        _cachedRange[id] = entity.Range;
        _cachedGroup[id] = entity.Group;
        _cachedCollisionRadius[id] = entity.CollisionRadius;
        _cachedCollisionHeight[id] = entity.CollisionHeight;
    }

    /// <summary>
    /// Full rebuild: schedules the rebuild jobs, completes them
    /// immediately, and syncs world positions back for non-job consumers.
    /// </summary>
    public void RebuildGrid()
    {
        var handle = ScheduleRebuild();
        handle.Complete();
        SyncWorldPositionsBack();
    }

    /// <summary>
    /// Compacts removed slots, then schedules the position-caching,
    /// grid-preparing and sort jobs. Caller must Complete the returned handle
    /// before accessing native arrays.
    /// </summary>
    public JobHandle ScheduleRebuild()
    {
        // This is captured here because both flags are cleared further down.
        bool transformDirty = dirty || _hasRemovedSlots;

        if (_hasRemovedSlots)
        {
            // Stable in-place compaction. For example, [A, null, B] moves B to index 1, leaves
            // writeIdx at 2, and trims one trailing slot from all five lists.
            int writeIdx = 0;
            for (int readIdx = 0; readIdx < entities.Count; readIdx++)
            {
                if (entities[readIdx] == null)
                    continue;
                if (writeIdx != readIdx)
                {
                    entities [writeIdx] = entities [readIdx];
                    _cachedRange[writeIdx] = _cachedRange[readIdx];
                    _cachedGroup[writeIdx] = _cachedGroup[readIdx];
                    _cachedCollisionRadius[writeIdx] = _cachedCollisionRadius[readIdx];
                    _cachedCollisionHeight[writeIdx] = _cachedCollisionHeight[readIdx];
                }

                writeIdx++;
            }

            int removeCount = entities.Count - writeIdx;
            if (removeCount > 0)
            {
                entities.RemoveRange(writeIdx, removeCount);
                _cachedRange.RemoveRange(writeIdx, removeCount);
                _cachedGroup.RemoveRange(writeIdx, removeCount);
                _cachedCollisionRadius.RemoveRange(writeIdx, removeCount);
                _cachedCollisionHeight.RemoveRange(writeIdx, removeCount);
            }

            _hasRemovedSlots = false;
        }

        // Unregister also sets dirty, so Ids are always renumbered after a compaction; B from the
        // example then gets Id 1.
        if (dirty)
        {
            for (int i = 0; i < entities.Count; i++)
                entities[i].Id = i;
            dirty = false;
        }

        activeCount = entities.Count;
        // With no entities, no jobs run and a default handle is returned. activeCount is 0, so the
        // sync and Get* methods handle nothing.
        if (activeCount == 0)
            return default;

        EnsureCapacity(activeCount);
        // The transform array's order must match entity indices. It is rebuilt only when
        // membership changed and is otherwise reused.
        if (transformDirty || !_transforms.isCreated)
            RebuildTransformAccessArray();

        // Cached values are copied in on every rebuild, but VerticalOffset is read straight from
        // the entity each time.
        for (int i = 0; i < activeCount; i++)
        {
            _nativeVerticalOffset[i] = entities[i].VerticalOffset;
            _nativeRange[i] = _cachedRange[i];
            _nativeGroup[i] = _cachedGroup[i];
            _nativeCollisionRadius[i] = _cachedCollisionRadius[i];
            _nativeCollisionHeight[i] = _cachedCollisionHeight[i];
        }

        // The views restrict the jobs to active slots, since the arrays' capacity can exceed
        // activeCount.
        NativeArray<float3> posView = _worldPositions.GetSubArray(0, activeCount);
        NativeArray<SpatialEntityData> entityDataView = entityData.GetSubArray(0, activeCount);
        NativeArray<GridItem> gridItemsView = gridItems.GetSubArray(0, activeCount);

        CachePositionsJob cachePositionsJob = new() { positions = posView };
        var positionHandle = cachePositionsJob.Schedule(_transforms);

        PrepareGridJob prepareGridJob = new()
        {
            worldPositions = posView,
            verticalOffsets = _nativeVerticalOffset.GetSubArray(0, activeCount),
            ranges = _nativeRange.GetSubArray(0, activeCount),
            groups = _nativeGroup.GetSubArray(0, activeCount),
            collisionRadii = _nativeCollisionRadius.GetSubArray(0, activeCount),
            collisionHeights = _nativeCollisionHeight.GetSubArray(0, activeCount),
            entityData = entityDataView,
            gridItems = gridItemsView,
            cellSize = cellSize
        };
        // Batches of 64 indices. The job depends on positionHandle, so it reads positions only
        // after they have been cached from the transforms.
        var prepareHandle = prepareGridJob.Schedule(activeCount, 64, positionHandle);

        // Only the grid-item view is sorted; entityData keeps entity-index order.
        return gridItemsView.SortJob(new GridComparer()).Schedule(prepareHandle);
    }

    /// <summary>
    /// Copies cached world positions back into SpatialEntity components.
    /// Required for consumers that iterate entity objects directly. Call after
    /// the rebuild handle has been completed.
    /// </summary>
    public void SyncWorldPositionsBack()
    {
        for (int i = 0; i < activeCount; i++)
        {
            float3 pos = _worldPositions[i];
            // Index i matches entity i because positions were gathered from transforms added in
            // entity order.
            entities[i].SyncPositionFromGrid(new Vector3(pos.x, pos.y, pos.z), entityData[i].Position);
        }
    }

    public NativeArray<SpatialEntityData> GetActiveEntityData()
    {
        // These views point into arrays that EnsureCapacity may dispose and reallocate, so they
        // should not be kept across rebuilds.
        return entityData.GetSubArray(0, activeCount);
    }

    public NativeArray<GridItem> GetActiveGridItems()
    {
        return gridItems.GetSubArray(0, activeCount);
    }

    private void RebuildTransformAccessArray()
    {
        if (_transforms.isCreated)
            _transforms.Dispose();
        _transforms = new TransformAccessArray(activeCount);
        for (int i = 0; i < activeCount; i++)
            _transforms.Add(entities[i].transform);
    }

    private void EnsureCapacity(int count)
    {
        if (!entityData.IsCreated || entityData.Length < count)
        {
            DisposeNativeArrays();
            // For example, 20 entities give a capacity of 32, and 5 entities give 16. Reallocating
            // discards old contents, which each rebuild refills anyway.
            int capacity = math.max(NextPowerOfTwo(count), 16);
            entityData = new NativeArray<SpatialEntityData>(capacity, Allocator.Persistent);
            gridItems = new NativeArray<GridItem>(capacity, Allocator.Persistent);
            _worldPositions = new NativeArray<float3>(capacity, Allocator.Persistent);
            _nativeVerticalOffset = new NativeArray<float>(capacity, Allocator.Persistent);
            _nativeRange = new NativeArray<int>(capacity, Allocator.Persistent);
            _nativeGroup = new NativeArray<int>(capacity, Allocator.Persistent);
            _nativeCollisionRadius = new NativeArray<int>(capacity, Allocator.Persistent);
            _nativeCollisionHeight = new NativeArray<int>(capacity, Allocator.Persistent);
        }
    }

    private static int NextPowerOfTwo(int v)
    {
        // Bit smearing rounds up to a power of two. For example, 20 becomes 19 (10011), is smeared
        // to 31 (11111), and ends as 32. An exact power such as 16 stays 16.
        v--;
        v |= v >> 1;
        v |= v >> 2;
        v |= v >> 4;
        v |= v >> 8;
        v |= v >> 16;
        v++;
        return v;
    }

    private void DisposeNativeArrays()
    {
        // The IsCreated checks let this run when arrays were never allocated or were already
        // disposed.
        if (entityData.IsCreated)
            entityData.Dispose();
        if (gridItems.IsCreated)
            gridItems.Dispose();
        if (_worldPositions.IsCreated)
            _worldPositions.Dispose();
        if (_nativeVerticalOffset.IsCreated)
            _nativeVerticalOffset.Dispose();
        if (_nativeRange.IsCreated)
            _nativeRange.Dispose();
        if (_nativeGroup.IsCreated)
            _nativeGroup.Dispose();
        if (_nativeCollisionRadius.IsCreated)
            _nativeCollisionRadius.Dispose();
        if (_nativeCollisionHeight.IsCreated)
            _nativeCollisionHeight.Dispose();
    }

    public void Dispose()
    {
        DisposeNativeArrays();
        if (_transforms.isCreated)
            _transforms.Dispose();
    }
}
