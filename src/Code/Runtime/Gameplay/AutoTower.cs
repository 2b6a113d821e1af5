/*
 * Listens for the owning unit's death while the component is enabled. When the dead building has
 * no auto-repair and a PlayerBuilding is assigned, it resets and reactivates that building's spot
 * so it can be built on again.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public class AutoTower : MonoBehaviour
{
    public Unit Owner;
    public PlayerBuilding PlayerBuilding;
    
    public bool IsDisableInDemo;
    private float _nextTickTime;
    
    public float TakeDamageRadius = 10f; // The radius within which to damage enemies
    public float TakeDamagePerEnemy = 1f;
    private readonly List<IDamageable> _gathered = new(32);

    void OnEnable()
    {
        Owner.Damageable.Died += OnBuildingDestoyed;
    }
    
    void Update()
    {
        
    }

    private void OnDisable()
    {
        Owner.Damageable.Died -= OnBuildingDestoyed;
    }

    void OnBuildingDestoyed(IDamageable dmg)
    {
        var building = dmg as BuildingDamageable;
        // The spot is restored only for buildings without auto-repair, and only when a
        // PlayerBuilding is assigned.
        if (!building.IsAutoreapir && PlayerBuilding)
        {
            PlayerBuilding.BuildingSpot.ResetSpot();
            PlayerBuilding.BuildingSpot.gameObject.SetActive(true);
        }
    }
}
