/*
 * Moves a projectile along a horizontal circle around the owner's visual transform and hits nearby
 * enemies, each at most once per cooldown. LaunchOrbit stores the owner, source and clamped
 * parameters, places the projectile and arms it. UpdateParams and SetRotationSpeed retune an orbit
 * that is already running. Each armed frame places the projectile from the current time, gathers
 * enemies in a cylinder through the spatial grid, hits those not on cooldown, and then drops
 * expired or dead entries. ResetState disarms the projectile and clears the owner, the callback
 * and the cooldowns.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Projectile that orbits around a target center and deals damage on contact.
/// </summary>
public class OrbitProjectile : WeaponProjectile
{
    [Header("Orbit Hit")]
    [SerializeField, Tooltip("Радиус проверки попадания")]
    private float hitRadius = 0.4f;

    /// <summary>
    /// Vertical extent of the hit cylinder, so targets above or below the orbit plane can still be
    /// found.
    /// </summary>
    [SerializeField, Tooltip("Запас по высоте при поиске целей")]
    private float queryHeightPadding = 2f;

    private Transform _orbitCenter;
    private Unit _owner;
    private float _damage;
    private bool _applyDamage;
    private System.Action<IDamageable> _onHit;

    private float _orbitRadius;
    private float _rotationSpeed;
    private float _damageCooldown;
    private float _angleOffset;
    private Vector3 _centerOffset;

    /// <summary>
    /// Maps each target to the time when it may be hit again.
    /// </summary>
    private readonly Dictionary<IDamageable, float> _hitCooldowns = new Dictionary<IDamageable, float>();
    /// <summary>
    /// Filled during enumeration and emptied afterwards, because a dictionary cannot be modified
    /// inside its own foreach.
    /// </summary>
    private readonly List<IDamageable> _expiredKeys = new List<IDamageable>(8);
    private readonly List<IDamageable> _gatherBuffer = new List<IDamageable>(16);
    private bool _launched;

    public void LaunchOrbit(
        IDamageSource source,
        Unit owner,
        float angleOffset,
        float orbitRadius,
        float rotationSpeed,
        float damage,
        float damageCooldown,
        Vector3 centerOffset,
        bool applyDamage,
        System.Action<IDamageable> onHit = null)
    {
        sourceWeapon = source;
        _owner = owner;
        _orbitCenter = owner != null ? owner.UnitVisual : null;

        _angleOffset = angleOffset;
        // The radius and cooldown have a floor of 0.1 and damage a floor of 0, so one enemy takes
        // at most 10 hits per second.
        _orbitRadius = Mathf.Max(0.1f, orbitRadius);
        _rotationSpeed = rotationSpeed;
        _damage = Mathf.Max(0f, damage);
        _damageCooldown = Mathf.Max(0.1f, damageCooldown);
        _centerOffset = centerOffset;
        _applyDamage = applyDamage;
        _onHit = onHit;

        // Prevents cooldowns from a previous launch carrying over.
        _hitCooldowns.Clear();
        
        // Places the projectile on its orbit before the launch effect plays, so the effect appears
        // at the orbit point.
        UpdatePosition(0f);
        PlayLaunchVfx(transform.position);
        
        _launched = true;
    }

    public void UpdateParams(
        float angleOffset,
        float orbitRadius,
        float rotationSpeed,
        float damage,
        float damageCooldown,
        Vector3 centerOffset)
    {
        _angleOffset = angleOffset;
        _orbitRadius = Mathf.Max(0.1f, orbitRadius);
        _rotationSpeed = rotationSpeed;
        _damage = Mathf.Max(0f, damage);
        _damageCooldown = Mathf.Max(0.1f, damageCooldown);
        _centerOffset = centerOffset;
    }

    /// <summary>
    /// Changes the speed without a jump in position. For example, at time 10 with speed 90 and
    /// offset 0 the angle is 900 % 360 = 180. A new speed of 45 gives 450 % 360 = 90, so the offset
    /// becomes 90 and the angle stays at 180.
    /// </summary>
    public void SetRotationSpeed(float rotationSpeed)
    {
        float currentAngle = (Time.time * _rotationSpeed) % 360f;
        float currentTotalAngle = _angleOffset + currentAngle;

        float newAngle = (Time.time * rotationSpeed) % 360f;
        _angleOffset = currentTotalAngle - newAngle;
        _rotationSpeed = rotationSpeed;
    }

    private void Update()
    {
        if (!_launched)
        {
            return;
        }
        
        if (_orbitCenter == null)
        {
            return;
        }

        UpdatePosition(Time.deltaTime);
        CheckHits();
        CleanupExpiredCooldowns();
    }

    private void UpdatePosition(float dt)
    {
        // The angle comes from absolute time plus an offset in degrees, not from accumulated dt,
        // so projectiles launched with different offsets stay evenly spaced.
        float angle = (_angleOffset + (Time.time * _rotationSpeed) % 360f) * Mathf.Deg2Rad;

        Vector3 center = _orbitCenter.position + _centerOffset;
        Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _orbitRadius;
        transform.position = center + offset;

        if (visual != null)
        {
            // The derivative of the circle, pointing along the travel direction for positive
            // speed. It is flipped for negative speed.
            Vector3 tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            if (_rotationSpeed < 0f)
            {
                tangent = -tangent;
            }

            if (tangent.sqrMagnitude > 0.001f)
            {
                visual.rotation = Quaternion.LookRotation(tangent);
            }
        }
    }

    private void CheckHits()
    {
        if (_owner == null)
        {
            return;
        }

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position,
            hitRadius,
            queryHeightPadding,
            _owner.Team,
            _gatherBuffer);

        int count = _gatherBuffer.Count;
        for (int i = 0; i < count; i++)
        {
            IDamageable target = _gatherBuffer[i];

            // Buildings are never hit by this projectile.
            if (target.isBuilding)
            {
                continue;
            }

            if (_hitCooldowns.TryGetValue(target, out float cooldown) && Time.time < cooldown)
            {
                continue;
            }

            ApplyHit(target);
        }
    }

    private void ApplyHit(IDamageable target)
    {
        // The cooldown is set before the effects and the damage check, so visuals and sound are
        // rate-limited even when applyDamage is false.
        _hitCooldowns[target] = Time.time + _damageCooldown;
        PlayHitOnEnemyVfx(target);
        
        if (sourceWeapon != null)
        {
            sourceWeapon.PlayHitSound(DamageableAimPoint.Get(target));
        }

        // With applyDamage off, there is no damage and no onHit callback, only the effects.
        if (!_applyDamage)
        {
            return;
        }
        
        // Try to apply damage directly
        WeaponDefinitionBase weaponDef = sourceWeapon as WeaponDefinitionBase;
        // Damage is dealt only when the source is a WeaponDefinitionBase. The onHit callback runs
        // in either case.
        if (weaponDef != null)
        {
            weaponDef.ApplyDamageFromProjectile(target, _damage);
        }
        
        _onHit?.Invoke(target);
    }

    private void CleanupExpiredCooldowns()
    {
        _expiredKeys.Clear();

        foreach (var kvp in _hitCooldowns)
        {
            // The cast catches Unity objects that have been destroyed but are not plain null. Dead
            // targets and elapsed cooldowns are removed as well.
            bool removeEntry = kvp.Key == null
                            || (UnityEngine.Object)kvp.Key == null
                            || !kvp.Key.IsAlive
                            || Time.time >= kvp.Value;

            if (removeEntry)
            {
                _expiredKeys.Add(kvp.Key);
            }
        }

        int count = _expiredKeys.Count;
        for (int i = 0; i < count; i++)
        {
            _hitCooldowns.Remove(_expiredKeys[i]);
        }
    }

    /// <summary>
    /// Leaves the projectile idle until the next LaunchOrbit and drops the references to the owner
    /// and the callback.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        _launched = false;
        _owner = null;
        _onHit = null;
        _hitCooldowns.Clear();
    }
}
