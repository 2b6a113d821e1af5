/*
 * Turns a collected pickup into an area blast that runs on the server. When a living unit collects
 * it, ApplyCollectReward records that unit as the damage source and tells every client to hide the
 * pickup and play an explosion effect sized to the blast. It then gathers the units within
 * explosionRadius and deals each valid neutral target a share of that target's own maximum health.
 * The recorded collector backs the IDamageSource members until the object despawns.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class CollectableItemBomb : CollectibleItemBase, IDamageSource
{
    [SerializeField]
    private VFXType vfxType = VFXType.Bomb;
    [SerializeField]
    private string damageSourceName = "Bomb";
    [Header("Bomb")]
    [SerializeField]
    [Min(0.1f)]
    private float explosionRadius = 8f;

    /// <summary>
    /// Damage is a fraction of the target's MaxHealth, not a flat amount: a normal unit takes its
    /// full MaxHealth, an elite half and a boss a tenth, so a boss with 5000 max health loses 500.
    /// </summary>
    private const float NormalUnitDamagePercent = 1f;
    private const float EliteUnitDamagePercent = 0.5f;
    private const float BossDamagePercent = 0.1f;

    /// <summary>
    /// Set on the server at collection and cleared on despawn; SourceUnit and Team read it, so Team
    /// reports None before collection and after despawn.
    /// </summary>
    private Unit _currentCollector;
    /// <summary>
    /// Reused buffer that the spatial query fills on each explosion.
    /// </summary>
    private readonly HashSet<Unit> _gatheredUnits = new HashSet<Unit>();

    public string SourceName => damageSourceName;

    public Unit SourceUnit => _currentCollector;

    public PlayerTeam Team => _currentCollector != null ? _currentCollector.Team : PlayerTeam.None;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        spawnFeedback?.Initialization();
        spawnFeedback?.PlayFeedbacks();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _currentCollector = null;
    }

    protected override void ApplyCollectReward(Unit collectorUnit)
    {
        if (!IsServer || collectorUnit == null || collectorUnit.IsDead)
        {
            return;
        }

        // Must be set before any damage is dealt so that hits are attributed to the collector and
        // its team.
        _currentCollector = collectorUnit;
        Vector3 explosionCenter = transform.position;
        Vector3 explosionScale = GetExplosionScale();

        StartExplosionVfxClientRpc(explosionCenter, explosionScale);
        GatherAndDamageTargets(explosionCenter);
    }
    protected override void OnCollectCompletedClient()
    {
        base.OnCollectCompletedClient();

        if (coinVisuals != null)
        {
            coinVisuals.SetActive(false);
        }
    }

    [ClientRpc]
    private void StartExplosionVfxClientRpc(Vector3 explosionCenter, Vector3 explosionScale)
    {
        if (coinVisuals != null)
        {
            coinVisuals.SetActive(false);
        }

        SpawnExplosionVfx(explosionCenter, explosionScale);
    }

    private void GatherAndDamageTargets(Vector3 explosionCenter)
    {
        // Passing no required team gathers units of every team; IsValidBombTarget does the
        // filtering.
        SpatialGridQuery.GatherNearbyUnitsNonAlloc(explosionCenter, explosionRadius, /* requiredTeam */ null, _gatheredUnits);

        foreach (var unit in _gatheredUnits)
        {
            if (!IsValidBombTarget(unit))
            {
                continue;
            }

            IDamageable damageable = unit.Damageable;
            // Clamping to zero and skipping non-positive amounts leaves units with zero max health
            // untouched.
            float damageAmount = Mathf.Max(0f, damageable.MaxHealth * GetDamagePercent(unit));
            if (damageAmount <= 0f)
            {
                continue;
            }

            damageable.TakeDirectDamage(damageAmount, this, false);
        }
    }

    private bool IsValidBombTarget(Unit unit)
    {
        if (unit == null || unit.IsDead || unit.Team != PlayerTeam.Neutral)
        {
            return false;
        }

        if (unit.isBuilding || unit.Damageable == null)
        {
            return false;
        }

        return true;
    }

    private float GetDamagePercent(Unit unit)
    {
        // Boss is checked first, so a unit flagged as both boss and elite takes the boss share.
        if (unit.isBoss)
        {
            return BossDamagePercent;
        }

        if (unit.isEliteUnit)
        {
            return EliteUnitDamagePercent;
        }

        return NormalUnitDamagePercent;
    }

    private Vector3 GetExplosionScale()
    {
        // explosionScale is treated as (diameter, diameter, diameter).
        float diameter = Mathf.Max(BossDamagePercent, explosionRadius * 2f);
        return new Vector3(diameter, diameter, diameter);
    }

    private void SpawnExplosionVfx(Vector3 explosionCenter, Vector3 explosionScale)
    {
        VFXSpawner.I.SpawnVFX(vfxType, explosionCenter, -1f, explosionScale);
    }

    public void PlayAttackSound() { }
    public void PlayHitSound(Vector3? position = null) { }
}
