/*
 * Periodically asks the collectable spatial manager to collect items within a fixed radius around
 * a living player character. Initialize must run first, because Update skips scanning while no
 * owner is set.
 */
using UnityEngine;
using Unity.Netcode;

public class CollectablePickupModule : NetworkBehaviour, IUnitModule
{
    [SerializeField, Tooltip("Фиксированный радиус подбора коллектаблов")]
    private float pickupRadius = 1.5f;

    [SerializeField, Tooltip("Периодичность сканирования, сек")]
    private float scanPeriod = 0.15f;

    private Unit _owner;
    private float _nextScanTime;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        // Случайная фаза, чтобы юниты не сканировали синхронно
        _nextScanTime = Time.time + Random.Range(0f, scanPeriod);
    }

    private void Update()
    {
        if (Time.time < _nextScanTime) return;
        // Rescheduling before the owner checks means a dead or non-player owner still waits
        // scanPeriod (default 0.15 s) between tries.
        _nextScanTime = Time.time + scanPeriod;

        if (_owner == null || _owner.IsDead || !_owner.isPlayerCharacter) return;

        var mgr = CollectableSpatialManager.I;
        if (mgr == null) return;

        mgr.CollectInRange(transform.position, pickupRadius, _owner);
    }
}
