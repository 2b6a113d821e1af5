using System;
using UnityEngine;

/// <summary>
/// Grid of the spawned collectibles (they register while spawned); heroes collect what lies within their pickup radius.
/// </summary>
public class CollectableSpatialManager : StaticSpatialGrid<CollectibleItemBase>, IService
{
    public static CollectableSpatialManager I => ServiceLocator.I.GetService<CollectableSpatialManager>();

    private static readonly Action<CollectibleItemBase, Unit> Collect = (item, collector) => item.TryCollectByUnit(collector);

    public void CollectInRange(Vector3 center, float radius, Unit collector)
    {
        QueryRange(center, radius, collector, Collect);
    }
}
