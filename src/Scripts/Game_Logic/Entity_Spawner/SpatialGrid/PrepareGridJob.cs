using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

/// <summary>
/// Fills each entity's <see cref="SpatialEntityData"/> (world position with the vertical offset) and its
/// <see cref="GridItem"/>: the cell of the position in centimetres (cellSize cm per cell, XZ plane), hashed
/// as SpatialGridQuery reads it.
/// </summary>
[BurstCompile]
public struct PrepareGridJob : IJobParallelFor
{
    public NativeArray<float3> worldPositions;
    public NativeArray<float> verticalOffsets;
    public NativeArray<int> ranges;
    public NativeArray<int> groups;
    public NativeArray<int> collisionRadii;
    public NativeArray<int> collisionHeights;   // ranges, groups and sizes come with the positions; the grid keys on position only

    public NativeArray<SpatialEntityData> entityData;
    public NativeArray<GridItem> gridItems;
    public int cellSize;

    public void Execute(int index)
    {
        float3 world = worldPositions[index];
        float3 position = new float3(world.x, world.y + verticalOffsets[index], world.z);
        entityData[index] = new SpatialEntityData { Position = position };

        int cellX = FloorDiv((int)math.floor(position.x * 100f), cellSize);
        int cellZ = FloorDiv((int)math.floor(position.z * 100f), cellSize);
        gridItems[index] = new GridItem
        {
            Hash = cellX * 73856093 + cellZ * 19349663,
            UnitIndex = index
        };
    }

    private static int FloorDiv(int a, int b)
        => (a >= 0 ? a : a - b + 1) / b;
}
