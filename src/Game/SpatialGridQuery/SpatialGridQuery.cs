/*
 * Finds enemies or units near a world point using a shared spatial hash grid instead of physics
 * overlap queries. Every query follows the same path. It converts the point to integer centimetres
 * and floor-divides by the grid's cell size to get a cell. It then scans a square of neighbouring
 * cells, binary-searches the active grid items for each cell's hash and walks the contiguous run
 * of matching items. Each item goes through entity-validity, team and exclusion filters before a
 * shape test. The binary search only works if GetActiveGridItems returns items sorted ascending by
 * Hash. The two static candidate lists are scratch buffers shared by both random-pick queries.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

public static class SpatialGridQuery
{
    /// <summary>
    /// 敵を探す（HashGrid）
    /// </summary>
    public static IDamageable FindNearestEnemy(Vector3 position, float range,
        PlayerTeam allyTeam, IDamageable exclude = null)
    {
        // Returns null early when the manager singleton, its grid, or any active entry is absent,
        // so callers must handle a null target.
        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return null;

        // The items must be sorted by Hash so that all entries of one cell sit next to each other;
        // LowerBound and the break below depend on that.
        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        // 検索範囲を計算（cm単位の整数演算）
        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        // FloorDiv rather than "/" so cells stay uniform across zero: with cellSize 500, px = -1
        // lands in cell -1 instead of sharing cell 0 with px = 1.
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        // Cells to scan on each side, for example range 12 m with cellSize 500 gives 1200/500 = 2,
        // plus 1, so a 7x7 block. The cap of 20 limits the scan to at most 41x41 cells whatever
        // the range.
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        // Distances are compared squared to avoid square roots; this is a full 3D distance to the
        // entity's position, with no collider size added.
        float maxRangeSqr = range * range;
        IDamageable closest = null;
        float closestDistSqr = float.MaxValue;

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                // The cell hash multiplies each coordinate by a large constant and adds them with
                // wrapping int arithmetic. It must match the hash used when the grid was built, or
                // no items will be found. Different cells can share a hash, so the distance test
                // below is what actually bounds the result.
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                // Index of the first item whose Hash is not less than this hash; when every item
                // is smaller it equals Length and the loop body never runs.
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    // Because items are sorted, the first differing hash ends this cell's run.
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    // Entities that are missing or flagged as not targetable are skipped before
                    // any team logic.
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    IDamageable damageable = entity.Damageable;
                    // The exclude check is by reference; isAlly removes same-side units so only
                    // opponents of allyTeam remain.
                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    Vector3 diff = entity.WorldPosition - position;
                    float distSqr = diff.sqrMagnitude;
                    // Range is inclusive, but the strict "<" against the best so far keeps the
                    // first entity found on a tie, in scan order of x outer, z inner from
                    // -cellDiff.
                    if (distSqr <= maxRangeSqr && distSqr < closestDistSqr)
                    {
                        closest    = damageable;
                        closestDistSqr = distSqr;
                    }
                }
            }
        }

        // Null when no enemy passed every filter within range.
        return closest;
    }

    /// <summary>
    /// 敵を指定リストに収集
    /// </summary>
    public static int GatherEnemiesNonAlloc(Vector3 position, float range,
        PlayerTeam allyTeam, List<IDamageable> results, IDamageable exclude = null)
    {
        // Clearing before the early return means the caller's list is empty, not stale, when no
        // grid exists.
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return 0;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        float maxRangeSqr = range * range;

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    // Membership uses the entity's centre only; collider size is not added here,
                    // unlike the box and cylinder queries.
                    if ((entity.WorldPosition - position).sqrMagnitude <= maxRangeSqr)
                        results.Add(damageable);
                }
            }
        }

        // The return value always equals results.Count after this call.
        return results.Count;
    }

    /// <summary>
    /// 範囲内のユニットを HashSet に収集
    /// </summary>
    public static void GatherNearbyUnitsNonAlloc(Vector3 position, float range,
        Unit exclude, HashSet<Unit> results)
    {
        // Cleared up front so an absent grid yields an empty set.
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        float maxRangeSqr = range * range;

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    // No team filter is applied, so allies and enemies alike are collected. The
                    // HashSet keeps one entry per Unit even when several entities report the same
                    // owner.
                    Unit owner = entity.Owner;
                    if (owner == null || owner == exclude)
                        continue;

                    if ((entity.WorldPosition - position).sqrMagnitude <= maxRangeSqr)
                        results.Add(owner);
                }
            }
        }
    }

    /// <summary>
    /// 矩形範囲で敵を検索（特殊攻撃用）
    /// </summary>
    public static int GatherEnemiesInBoxNonAlloc(Vector3 center, Vector3 halfExtents,
        Quaternion rotation, PlayerTeam allyTeam, List<IDamageable> results, IDamageable exclude = null)
    {
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return 0;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        // 矩形の対角線長 + 敵の最大コライダー半径を検索半径とする
        float halfDiag = halfExtents.magnitude + 3f; // 3f = 最大想定コライダー半径

        // The scan radius comes from halfDiag (half extents length plus a 3 m collider margin), so
        // entities whose centre lies just outside the box but whose collider reaches in still fall
        // inside scanned cells.
        int px = (int)math.floor(center.x * 100f);
        int pz = (int)math.floor(center.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        // For example halfExtents (2, 1, 4) has length about 4.58; adding 3 gives 7.58 m, so
        // 758/500 = 1, plus 1, scans 2 cells each side.
        int cellDiff = math.min((int)(halfDiag * 100) / cellSize + 1, 20);

        // 矩形のローカル座標系での変換用クォータニオンの逆
        Quaternion invRotation = Quaternion.Inverse(rotation);

        // The grid scan is axis-aligned around the centre; the rotated box test happens per entity
        // below.
        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    // 敵のコライダーを考慮した簡易AABB判定
                    Vector3 localPos = invRotation * (entity.WorldPosition - center);
                    // localPos is the entity offset rotated by the inverse box rotation, so the
                    // box becomes axis-aligned. The extents are then inflated by the collider
                    // radius on x and z and by the collider height on y, which approximates
                    // overlap rather than testing the exact collider shape.
                    float entityRadius  = entity.CollisionRadiusFloat;
                    float entityHeight  = entity.CollisionHeightFloat;

                    // All three axes must pass, inclusive on each bound.
                    if (Mathf.Abs(localPos.x) <= halfExtents.x + entityRadius &&
                        Mathf.Abs(localPos.y) <= halfExtents.y + entityHeight &&
                        Mathf.Abs(localPos.z) <= halfExtents.z + entityRadius)
                    {
                        results.Add(damageable);
                    }
                }
            }
        }

        return results.Count;
    }

    /// <summary>
    /// 円柱範囲で敵を検索（フィールド系攻撃用／上下制限あり）
    /// Y座標は position の高さを基準に heightPadding で制限する
    /// </summary>
    public static int GatherEnemiesInCylinderNonAlloc(Vector3 position, float range,
        float heightPadding, PlayerTeam allyTeam, List<IDamageable> results, IDamageable exclude = null)
    {
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return 0;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        // The extra 3 m widens the cell scan so that entities with large colliders whose centres
        // lie outside range are still visited.
        int cellDiff = math.min((int)((range + 3f) * 100) / cellSize + 1, 20);

        // A negative padding is treated as zero, so the vertical tolerance is never smaller than
        // the collider height.
        float safeHeightPadding = Mathf.Max(0f, heightPadding);

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    Vector3 wp = entity.WorldPosition;
                    float dx = wp.x - position.x;
                    float dz = wp.z - position.z;
                    // Only the horizontal plane counts for the radius; height is checked
                    // separately below.
                    float distSqrXZ = dx * dx + dz * dz;

                    // Collider radius is added so touching counts, for example range 5 and radius
                    // 0.5 accept a centre up to 5.5 m away horizontally.
                    float totalRadius = range + entity.CollisionRadiusFloat;
                    if (distSqrXZ > totalRadius * totalRadius) continue;

                    // The vertical comparison uses the collider centre, not the entity's pivot.
                    float entityCenterY = wp.y + entity.CollisionCenterYFloat;
                    // For example position.y 0, pivot y 0, centre offset 1, height 1 and padding
                    // 0.5 give |1 - 0| = 1 against 1.5, so the entity passes.
                    if (Mathf.Abs(entityCenterY - position.y) > safeHeightPadding + entity.CollisionHeightFloat) continue;

                    results.Add(damageable);
                }
            }
        }

        return results.Count;
    }

    /// <summary>
    /// エリート優先で敵を検索
    /// </summary>
    public static IDamageable FindNearestEnemyWithElitePriority(Vector3 position, float range,
        float elitePriorityRange, PlayerTeam allyTeam, IDamageable exclude = null)
    {
        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return null;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        float maxRangeSqr        = range * range;
        float elitePriorityRangeSqr = elitePriorityRange * elitePriorityRange;

        IDamageable nearestEnemy        = null;
        IDamageable nearestEnemyElite   = null;
        float nearestDistSqr            = float.MaxValue;
        float nearestEliteDistSqr       = float.MaxValue;

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    // A null owner is treated as non-elite below.
                    Unit     unit       = entity.Owner;
                    IDamageable damageable = entity.Damageable;

                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    float distSqr = (entity.WorldPosition - position).sqrMagnitude;
                    if (distSqr > maxRangeSqr) continue;

                    // An elite counts as the preferred target only within the usually smaller
                    // elitePriorityRange; beyond it, it competes as an ordinary enemy.
                    if (unit != null && unit.isEliteUnit)
                    {
                        if (distSqr <= elitePriorityRangeSqr && distSqr < nearestEliteDistSqr)
                        {
                            nearestEnemyElite    = damageable;
                            nearestEliteDistSqr  = distSqr;
                        }
                    }

                    // Every enemy in range, elites included, also competes for plain nearest.
                    if (distSqr < nearestDistSqr)
                    {
                        nearestEnemy        = damageable;
                        nearestDistSqr      = distSqr;
                    }
                }
            }
        }

        // Any elite found within priority range wins even if a non-elite is closer; otherwise the
        // overall nearest is returned, or null.
        return nearestEnemyElite ?? nearestEnemy;
    }

    /// <summary>
    /// 範囲内の敵候補リスト（非アロケーション用）
    /// </summary>
    private static readonly List<IDamageable> _tempCandidates      = new List<IDamageable>(64);
    /// <summary>
    /// Both lists are static scratch buffers reused by the two random-pick queries and cleared at
    /// the start of each; the capacities only presize them and they grow as needed.
    /// </summary>
    private static readonly List<IDamageable> _tempEliteCandidates = new List<IDamageable>(16);

    /// <summary>
    /// 範囲内のランダムな敵を検索
    /// </summary>
    public static IDamageable FindRandomEnemy(Vector3 position, float range,
        PlayerTeam allyTeam, IDamageable exclude = null)
    {
        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return null;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        float maxRangeSqr = range * range;
        // Leftover candidates from an earlier call are discarded before collecting.
        _tempCandidates.Clear();

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || damageable == exclude || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    if ((entity.WorldPosition - position).sqrMagnitude <= maxRangeSqr)
                        _tempCandidates.Add(damageable);
                }
            }
        }

        if (_tempCandidates.Count <= 0) return null;
        // The integer overload of Random.Range excludes its maximum, so this picks a uniformly
        // random valid index.
        return _tempCandidates[UnityEngine.Random.Range(0, _tempCandidates.Count)];
    }

    /// <summary>
    /// エリート優先でランダムな敵を検索
    /// </summary>
    public static IDamageable FindRandomEnemyWithElitePriority(Vector3 position,
        float range, float elitePriorityRange, PlayerTeam allyTeam)
    {
        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return null;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        int cellDiff = math.min((int)(range * 100) / cellSize + 1, 20);

        float maxRangeSqr         = range * range;
        float elitePriorityRangeSqr = elitePriorityRange * elitePriorityRange;

        _tempCandidates.Clear();
        _tempEliteCandidates.Clear();

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    Unit     unit       = entity.Owner;
                    IDamageable damageable = entity.Damageable;

                    // This variant has no exclude parameter, so every valid enemy in range is
                    // eligible.
                    if (damageable == null || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    float distSqr = (entity.WorldPosition - position).sqrMagnitude;
                    if (distSqr > maxRangeSqr) continue;

                    // An elite beyond elitePriorityRange, or one with a null owner, goes into the
                    // ordinary pool; each enemy lands in exactly one list.
                    if (unit != null && unit.isEliteUnit && distSqr <= elitePriorityRangeSqr)
                        _tempEliteCandidates.Add(damageable);
                    else
                        _tempCandidates.Add(damageable);
                }
            }
        }

        // Elites take strict precedence: a random elite is returned whenever one qualifies, and
        // the ordinary pool is used only otherwise.
        if (_tempEliteCandidates.Count > 0)
            return _tempEliteCandidates[UnityEngine.Random.Range(0, _tempEliteCandidates.Count)];
        if (_tempCandidates.Count > 0)
            return _tempCandidates[UnityEngine.Random.Range(0, _tempCandidates.Count)];

        return null;
    }

    /// <summary>
    /// 円柱範囲で SpatialEntity を収集
    /// position は基準座標で、centerY は円柱中心へのオフセット
    /// </summary>
    public static int GatherCylinderOverlapsNonAlloc(Vector3 position, float radius, float halfHeight,
        float centerY, PlayerTeam allyTeam, float scanRangeBuffer,
        List<SpatialEntity> results, SpatialEntity exclude = null)
    {
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return 0;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        // The caller supplies the margin for collider size through scanRangeBuffer instead of the
        // fixed 3 m the other cylinder query uses.
        int cellDiff = math.min((int)((radius + scanRangeBuffer) * 100) / cellSize + 1, 20);

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    // Exclusion here compares SpatialEntity references, not IDamageable.
                    if (entity == exclude) continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    Vector3 ePos    = entity.WorldPosition;
                    float   dx      = position.x - ePos.x;
                    float   dz      = position.z - ePos.z;
                    float   distSqrXZ = dx * dx + dz * dz;

                    float totalRadius = radius + entity.CollisionRadiusFloat;
                    // The horizontal test adds the entity's collider radius to the cylinder
                    // radius, so touching colliders count.
                    if (distSqrXZ > totalRadius * totalRadius) continue;

                    float entityCenterY = ePos.y + entity.CollisionCenterYFloat;
                    // The cylinder's centre sits at position.y + centerY. An entity passes when
                    // the vertical gap between centres is within halfHeight plus its collider
                    // height.
                    if (Mathf.Abs(position.y + centerY - entityCenterY) > halfHeight + entity.CollisionHeightFloat) continue;

                    // The entity itself is collected, giving callers access to its position and
                    // collider data.
                    results.Add(entity);
                }
            }
        }

        return results.Count;
    }

    /// <summary>
    /// 球範囲で SpatialEntity を収集（OverlapSphere 代替）
    /// </summary>
    public static int GatherEnemiesWithEntitySizeNonAlloc(Vector3 position, float radius,
        PlayerTeam allyTeam, List<SpatialEntity> results, SpatialEntity exclude = null)
    {
        results.Clear();

        var spatialGrid = UnitSpatialManager.I?.SpatialGrid;
        if (spatialGrid == null || spatialGrid.ActiveCount == 0)
            return 0;

        NativeArray<GridItem> gridItems = spatialGrid.GetActiveGridItems();
        int cellSize = spatialGrid.CellSize;

        int px = (int)math.floor(position.x * 100f);
        int pz = (int)math.floor(position.z * 100f);
        int cellX = FloorDiv(px, cellSize);
        int cellZ = FloorDiv(pz, cellSize);
        // A fixed 3 m margin widens the cell scan for collider size, as in the enemy cylinder
        // query.
        int cellDiff = math.min((int)((radius + 3f) * 100) / cellSize + 1, 20);

        for (int x = -cellDiff; x <= cellDiff; x++)
        {
            for (int z = -cellDiff; z <= cellDiff; z++)
            {
                int hash = (cellX + x) * 73856093 + (cellZ + z) * 19349663;
                int lower = LowerBound(gridItems, hash);

                for (int i = lower; i < gridItems.Length; i++)
                {
                    GridItem item = gridItems[i];
                    if (item.Hash != hash) break;

                    var entity = spatialGrid.GetEntity(item.UnitIndex);
                    if (entity == null || !entity.IsValidTarget)
                        continue;

                    if (entity == exclude) continue;

                    IDamageable damageable = entity.Damageable;
                    if (damageable == null || GameManager.isAlly(damageable.Team, allyTeam))
                        continue;

                    Vector3 ePos    = entity.WorldPosition;
                    float   dx      = position.x - ePos.x;
                    float   dz      = position.z - ePos.z;
                    float   distSqrXZ = dx * dx + dz * dz;

                    float totalRadius = radius + entity.CollisionRadiusFloat;
                    // Horizontally this matches a sphere whose radius is grown by the collider
                    // radius.
                    if (distSqrXZ > totalRadius * totalRadius) continue;

                    float entityCenterY = ePos.y + entity.CollisionCenterYFloat;
                    // Vertically the same radius bounds a slab, so the accepted region is a
                    // cylinder of half-height radius plus collider height, not a true sphere.
                    if (Mathf.Abs(position.y - entityCenterY) > radius + entity.CollisionHeightFloat) continue;

                    results.Add(entity);
                }
            }
        }

        return results.Count;
    }

    /// <summary>
    /// インデックス取得
    /// </summary>
    private static int LowerBound(NativeArray<GridItem> arr, int hash)
    {
        // Standard lower bound over the half-open range [left, right); an empty array returns 0.
        int left = 0, right = arr.Length;
        while (left < right)
        {
            // Written as left + (right - left) / 2 so the midpoint cannot overflow int.
            int mid = left + (right - left) / 2;
            if (arr[mid].Hash < hash) left = mid + 1;
            else right = mid;
        }
        // left is the first index whose Hash is at least the target, or Length when every Hash is
        // smaller.
        return left;
    }

    /// <summary>
    /// Integer division rounding toward negative infinity, assuming b &gt; 0. For negative a,
    /// subtracting b - 1 first compensates for C# truncation: a = -1 or -500 with b = 500 gives -1,
    /// and a = -501 gives -1000/500 = -2.
    /// </summary>
    private static int FloorDiv(int a, int b)
        => (a >= 0 ? a : a - b + 1) / b;
}
