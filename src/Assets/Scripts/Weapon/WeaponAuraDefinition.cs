/*
 * Keeps an aura projectile attached to the owning unit in one of two modes chosen by the stats
 * module's Duration. In the infinite mode (Duration at or below zero, or no stats module) one
 * instance is kept alive and refreshed when stats change. In the finite mode a new timed aura is
 * spawned every Cooldown seconds. Update drives both modes each frame, and any aura is returned to
 * the pool when the owner dies, the weapon goes inactive or the object despawns.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Weapon that spawns an aura around the owner.
/// </summary>
public class WeaponAuraDefinition : WeaponDefinitionBase
{
    [Header("Aura Projectile")]
    [SerializeField]
    [Tooltip("Префаб ауры (WeaponAuraProjectile)")]
    private WeaponAuraProjectile auraProjectilePrefab;

    /// <summary>
    /// Set once an aura has been spawned; only the destroy paths clear it, so in finite mode it
    /// stays true between timed spawns.
    /// </summary>
    private bool _auraSpawned;
    private float _currentAuraEndTime;
    private float _nextAuraSpawnTime;

    [SerializeField] private Vector3 localAuraOffset = Vector3.zero;
    /// <summary>
    /// The single long-lived aura used in infinite mode; SpawnAuraLocal refuses to create a second
    /// one while this is set.
    /// </summary>
    [SerializeField] private WeaponAuraProjectile _clientAuraInstance;
    /// <summary>
    /// Finite auras still alive; with Duration 5 and Cooldown 2, up to three overlap, so all are
    /// kept for bulk return to the pool.
    /// </summary>
    private readonly List<WeaponAuraProjectile> _clientFiniteAuraInstances = new();

    protected override float ScanInterval => 0.2f;
    protected override LayerMask TargetMask => (LayerMask)~0;
    protected override bool IncludeTriggers => true;
    protected override float StickinessMultiplier => 1.05f;
    protected override float PreAcquireMultiplier => 1.1f;

    // Явно заданный родитель для спавна. Если null — будет WeaponAuraDefinition.transform
    private Transform spawnParentTransform => Owner != null ? Owner.UnitVisual : transform;

    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);
        weaponStatsModule.Initialize(_stats, weaponStats);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Paired with the unsubscribe in OnNetworkDespawn so stat changes stop reaching a
        // despawned weapon.
        if (weaponStatsModule != null) weaponStatsModule.StatsChanged += OnStatsChanged;
        if (IsActive) TryEnsureAuraState();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        if (_auraSpawned)
        {
            DestroyAuraLocal();
            _auraSpawned = false;
        }
        if (weaponStatsModule != null) weaponStatsModule.StatsChanged -= OnStatsChanged;
        
        if (_clientAuraInstance != null)
        {
            _clientAuraInstance.ReturnToPool();
            _clientAuraInstance = null;
        }
    }

    protected override void Update()
    {
        if (_owner != null && _owner.IsDead)
        {
            if (_auraSpawned)
            {
                DestroyAuraLocal();
                _auraSpawned = false;
            }
            // Resetting the next spawn time to now makes a finite aura appear on the first active
            // frame after revival or reactivation, not after a leftover cooldown.
            _nextAuraSpawnTime = Time.time;
            return;
        }

        if (!IsActive)
        {
            if (_auraSpawned)
            {
                DestroyAuraLocal();
                _auraSpawned = false;
            }
            _nextAuraSpawnTime = Time.time;
            return;
        }

        if (IsInfiniteAura())
        {
            TryEnsureAuraState();
            return;
        }
        
        ProcessFiniteAura();
    }

    private void TryEnsureAuraState()
    {
        if (!_auraSpawned) SpawnAura();
    }

    private void OnStatsChanged()
    {
        // Finite auras take new stats from the next spawn, so only the persistent instance needs
        // live updates.
        if (!IsInfiniteAura()) return;

        if (!IsActive || (_owner != null && _owner.IsDead))
        {
            if (_auraSpawned)
            {
                DestroyAuraLocal();
                _auraSpawned = false;
            }
            return;
        }

        if (_auraSpawned)
        {
            // Refreshes the existing instance in place, passing -1 as duration to keep it
            // unbounded instead of respawning it.
            UpdateAura();
        }
        else
        {
            SpawnAura();
        }
    }

    private bool IsInfiniteAura() => weaponStatsModule == null || weaponStatsModule.Duration <= 0f;

    private void ProcessFiniteAura()
    {
        if (Time.time >= _nextAuraSpawnTime)
        {
            SpawnAura();
        }
    }

    private float GetAuraLifetime()
    {
        // The 0.01 floor keeps a tiny positive Duration finite: 0.005 becomes 0.01, which stays
        // above zero, so SpawnAuraLocal still treats it as a timed aura.
        return IsInfiniteAura() ? -1f : Mathf.Max(0.01f, weaponStatsModule.Duration);
    }

    private float GetFiniteAuraCooldown()
    {
        // A negative Cooldown clamps to 0, which lets ProcessFiniteAura spawn a new aura on every
        // frame.
        return Mathf.Max(0f, weaponStatsModule.Cooldown);
    }
    
    private void UpdateAura()
    {
        _clientAuraInstance.UpdateParameters(weaponStatsModule.Size, -1f, weaponStatsModule.Damage, IsDamageAuthority, weaponStatsModule.Cooldown);
    }

    private void SpawnAura()
    {
        Vector3 startPos = GetMuzzlePosition();
        float lifetime = GetAuraLifetime();

        SpawnAuraLocal(startPos, lifetime);
        _auraSpawned = true;

        if (!IsInfiniteAura())
        {
            PlayAttackSound();
            _currentAuraEndTime = Time.time + lifetime;
            // Spawns are timed from spawn start, not from expiry: Duration 3 and Cooldown 5 give a
            // 2-second gap, while Duration 5 and Cooldown 2 overlap.
            _nextAuraSpawnTime = Time.time + GetFiniteAuraCooldown();
        }
    }
    
    private void SpawnAuraLocal(Vector3 startPos, float lifetime)
    {
        bool isInfiniteAura = lifetime <= 0f;
        if (isInfiniteAura && _clientAuraInstance != null) return;

        for (int i = _clientFiniteAuraInstances.Count - 1; i >= 0; i--)
        {
            // Drops entries whose pooled objects were destroyed, so the list does not grow with
            // dead references.
            if (_clientFiniteAuraInstances[i] == null) _clientFiniteAuraInstances.RemoveAt(i);
        }

        InvokeAttackCast();

        GameObject go = GameObjectSpawner.I.SpawnObject(auraProjectilePrefab.gameObject, Vector3.zero, Quaternion.identity, true);
        WeaponAuraProjectile proj = go.GetComponent<WeaponAuraProjectile>();

        Transform parent = spawnParentTransform != null ? spawnParentTransform : transform;
        // Passing false keeps local coordinates, so the offset set next is relative to the owner's
        // visual rather than world space.
        proj.transform.SetParent(parent, false);
        
        proj.transform.localPosition = localAuraOffset;

        proj.LaunchAura(
            source: this,
            ownerUnit: _owner,
            radius: weaponStatsModule.Size,
            duration: lifetime,
            damagePerTick: weaponStatsModule.Damage,
            applyDamage: IsDamageAuthority,
            weaponCooldown: weaponStatsModule.Cooldown
        );

        if (isInfiniteAura)
        {
            _clientAuraInstance = proj;
        }
        else
        {
            _clientFiniteAuraInstances.Add(proj);
        }
    }

    private void DestroyAuraLocal()
    {
        if (_clientAuraInstance != null)
        {
            _clientAuraInstance.ReturnToPool();
            _clientAuraInstance = null;
        }

        // Returns every tracked finite aura to the pool; null entries are skipped, then the list
        // is emptied.
        for (int i = 0; i < _clientFiniteAuraInstances.Count; i++)
        {
            WeaponAuraProjectile projectile = _clientFiniteAuraInstances[i];
            if (projectile != null)
            {
                projectile.ReturnToPool();
            }
        }
        _clientFiniteAuraInstances.Clear();
    }
}
