using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Jobs;

/// <summary>
/// Copies each registered entity's transform position into <see cref="positions"/>.
/// </summary>
[BurstCompile]
public struct CachePositionsJob : IJobParallelForTransform
{
    public NativeArray<float3> positions;

    public void Execute(int index, TransformAccess transform)
    {
        positions[index] = transform.position;
    }
}
