using Unity.Mathematics;

/// <summary>
/// Per-entity data written by <see cref="PrepareGridJob"/> on each grid rebuild.
/// </summary>
public struct SpatialEntityData
{
    /// <summary>World position of the entity, vertical offset included.</summary>
    public float3 Position;
}
