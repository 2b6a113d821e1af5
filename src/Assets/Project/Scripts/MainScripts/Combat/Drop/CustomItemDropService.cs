using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drops of special collectibles (the builder's building upgrade and the items of the drop table) through GameObjectSpawner.
/// </summary>
public class CustomItemDropService : MonoBehaviour, IService
{
    public static CustomItemDropService I => ServiceLocator.I.GetService<CustomItemDropService>();

    [Serializable]
    public class DropEntry
    {
        public GameObject prefab;
    }

    [Tooltip("Collectible dropped for the killer's team when a building needs an upgrade")]
    [SerializeField] private GameObject buildingUpgradePrefab;
    [Tooltip("Collectibles that can be dropped")]
    [SerializeField] private List<DropEntry> dropTable = new List<DropEntry>();

    public IReadOnlyList<DropEntry> DropTable => dropTable;

    /// <summary>Drops the building upgrade where the unit stands.</summary>
    public void DropBuildingUpgrade(Unit unit)
    {
        SpawnItem(unit.transform.position, buildingUpgradePrefab);
    }

    public void SpawnItem(Vector3 position, GameObject prefab)
    {
        if (prefab == null) return;
        GameObjectSpawner.I.SpawnObject(prefab, position, Quaternion.identity);
    }
}
