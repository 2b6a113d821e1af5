/*
 * Keeps one clock projectile following the owner's visual while the weapon is active and the owner
 * is alive. Update spawns it when it is missing and returns it to the pool on death or
 * deactivation. Stat changes refresh the live clock's size, duration, damage and rotation cooldown
 * in place instead of respawning it. The clock is not parented; it is told what to follow and,
 * when the owner has a kinematic controller, which mesh root to tilt. _clockSpawned and
 * _clientClockInstance together record whether a clock exists.
 */
using UnityEngine;

/// <summary>
/// Weapon that spawns a clock projectile that follows the owner.
/// </summary>
public class WeaponClockDefinition : WeaponDefinitionBase
{
    [Header("Clock Projectile")]
    [SerializeField]
    [Tooltip("Префаб снаряда-часов (WeaponClockProjectile)")]
    private WeaponClockProjectile clockProjectilePrefab;

    /// <summary>
    /// Only its MeshRoot is used, and only to pass to the clock for tilting.
    /// </summary>
    private FreeLookKinematicController _controller;
    private bool _clockSpawned;
    [Tooltip("Смещение от владельца в мировых единицах")]
    [SerializeField] private Vector3 localSpawnOffset = Vector3.zero;
    private WeaponClockProjectile _clientClockInstance;

    protected override float ScanInterval => 0.2f;
    protected override LayerMask TargetMask => (LayerMask)~0;
    protected override bool IncludeTriggers => true;
    protected override float StickinessMultiplier => 1.05f;
    protected override float PreAcquireMultiplier => 1.1f;

    private Transform FollowTarget => _owner != null ? _owner.UnitVisual : transform;

    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);
        weaponStatsModule.Initialize(_stats, weaponStats);
        // GetComponent returns null when the owner has no controller, and then the clock gets no
        // tilt root.
        _controller = owner.GetComponent<FreeLookKinematicController>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (weaponStatsModule != null)
            weaponStatsModule.StatsChanged += OnStatsChanged;
            
        if (IsActive) TryEnsureClockState();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        // Runs unconditionally, since DestroyClockLocal does nothing when no instance exists.
        DestroyClockLocal();
        _clockSpawned = false;
        if (weaponStatsModule != null)
            weaponStatsModule.StatsChanged -= OnStatsChanged;
            
        if (_clientClockInstance != null)
        {
            _clientClockInstance.ReturnToPool();
            _clientClockInstance = null;
        }
    }

    protected override void Update()
    {
        if (_owner != null && _owner.IsDead)
        {
            if (_clockSpawned)
            {
                DestroyClockLocal();
                _clockSpawned = false;
            }
            return;
        }

        if (!IsActive)
        {
            if (_clockSpawned)
            {
                DestroyClockLocal();
                _clockSpawned = false;
            }
            return;
        }

        // When a clock already exists, the per-frame call only checks the flag.
        TryEnsureClockState();
    }

    private void TryEnsureClockState()
    {
        if (!_clockSpawned)
        {
            SpawnClock();
        }
    }

    private void OnStatsChanged()
    {
        if (!IsActive || (_owner != null && _owner.IsDead))
        {
            if (_clockSpawned)
            {
                DestroyClockLocal();
                _clockSpawned = false;
            }
            return;
        }

        // Both the flag and the instance are required; if the instance is gone, control falls
        // through to SpawnClock and a new clock is created.
        if (_clockSpawned && _clientClockInstance != null)
        {
            UpdateClock();
        }
        else
        {
            SpawnClock();
        }
    }

    private void SpawnClock()
    {
        // This guard keeps at most one clock even if the flag and the instance disagree.
        if (_clientClockInstance != null) return;

        InvokeAttackCast();

        GameObject clockGO = GameObjectSpawner.I.SpawnObject(
            clockProjectilePrefab.gameObject, Vector3.zero, Quaternion.identity, true);
        WeaponClockProjectile clock = clockGO.GetComponent<WeaponClockProjectile>();
        // Detached into world space, so the clock follows FollowTarget itself rather than through
        // its parent.
        clock.transform.SetParent(null, false);

        clock.LaunchClock(
            source: this,
            owner: _owner,
            size: weaponStatsModule.Size,
            duration: GetClockDuration(),
            damagePerTick: weaponStatsModule.Damage,
            applyDamage: IsDamageAuthority,
            rotationCooldown: weaponStatsModule.Cooldown,
            followTarget: FollowTarget,
            meshRootForTilt: _controller != null ? _controller.MeshRoot : null,
            followOffset: localSpawnOffset
        );

        _clientClockInstance = clock;
        _clockSpawned = true;
        // The sound plays once per spawn and never on parameter updates.
        PlayAttackSound();
    }

    private void UpdateClock()
    {
        _clientClockInstance.UpdateClockParameters(
            weaponStatsModule.Size,
            GetClockDuration(),
            weaponStatsModule.Damage,
            IsDamageAuthority,
            weaponStatsModule.Cooldown
        );
    }

    private void DestroyClockLocal()
    {
        if (_clientClockInstance != null)
        {
            _clientClockInstance.ReturnToPool();
            _clientClockInstance = null;
        }
    }

    private float GetClockDuration()
    {
        // A Duration of zero or less, or no module, gives -1, meaning an unlimited clock; a
        // Duration of 4 gives 4.
        return weaponStatsModule == null || weaponStatsModule.Duration <= 0f
            ? -1f
            : weaponStatsModule.Duration;
    }
}
