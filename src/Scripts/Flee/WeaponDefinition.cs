/*
 * A bow-style ranged weapon. The base class handles targeting and fire rate and calls DoSingleShot
 * for each shot. Each shot picks a start point, a fixed end point and a travel time, then spawns
 * and configures one projectile. The start point comes from the muzzle or, depending on
 * muzzleType, from gathered enemies that are shuffled once per frame and cycled through across
 * shots. When the target dies after the attack animation starts, the aim point cached at that
 * moment becomes a forced end. ApplyProjectileSettings can swap the prefab and flight values at
 * runtime.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bow-style weapon: finds one enemy target (NetworkObject + IDamageable), then on each attack
/// it spawns exactly ONE projectile toward that target.
/// </summary>
public class WeaponDefinition : WeaponDefinitionBase
{
    [Header("Ranged Attack")]
    [SerializeField]
    [Tooltip("Префаб снаряда")]
    private WeaponProjectile projectilePrefab;

    [SerializeField]
    [Tooltip("Точка спавна стрелы (если null — позиция модуля + 1.2 по Y)")]
    private Transform muzzle;

    [SerializeField]
    [Tooltip("Спавн на владельце, целевом враге или не целевом враге")]
    private MuzzleTypes muzzleType;

    [Header("Targeting")]
    [SerializeField]
    [Tooltip("Интервал пересканирования целей, сек")]
    private float scanInterval = 0.2f;

    [SerializeField]
    [Tooltip("Маска слоёв потенциальных целей (оставьте ~0 для любых)")]
    private LayerMask targetMask = ~0;

    [SerializeField]
    [Tooltip("Учитывать триггеры при поиске целей")]
    private bool includeTriggers = true;

    [SerializeField]
    [Tooltip("Множитель радиуса для 'липкости' цели")]
    private float stickinessMultiplier = 1.05f;

    [SerializeField]
    [Tooltip("Множитель радиуса для предварительного захвата цели")]
    private float preAcquireMultiplier = 1.1f;

    [Header("Projectile Settings")]
    [SerializeField]
    [Tooltip("Ориентировочное время полёта при дистанции = Range")]
    private float projectileFlightTime = 0.6f;

    [SerializeField]
    [Tooltip("Высота дуги стрелы")]
    private float arcHeight = 2.5f;

    [SerializeField]
    [Tooltip("Смещение точки попадания относительно Transform цели (например, к центру тела)")]
    private Vector3 hitOffset = new Vector3(0f, 1f, 0f);

    [Header("Burst Spread")]
    [SerializeField]
    [Tooltip("Включить случайный разброс снарядов в берсте")]
    private bool useBurstSpread = false;

    [SerializeField]
    [Tooltip("Максимальное смещение по X/Z при разбросе")]
    private float burstSpreadAmount = 0.2f;

    [SerializeField]
    [Tooltip("Всегда запускать ровно 1 снаряд, игнорируя ProjectileCount из статов")]
    private bool forceSingleProjectile = false;

    // Cached cast point for shots without a live target
    private Vector3 _cachedCastPoint;
    /// <summary>
    /// Set only when the attack animation started on a live target; TryDoShotWithoutLiveTarget
    /// fires only while it is true.
    /// </summary>
    private bool _hasCachedCastPoint;

    protected override bool ForceSingleProjectile => forceSingleProjectile;

    protected override float ScanInterval => scanInterval;
    protected override LayerMask TargetMask => targetMask;
    protected override bool IncludeTriggers => includeTriggers;
    protected override float StickinessMultiplier => stickinessMultiplier;
    protected override float PreAcquireMultiplier => preAcquireMultiplier;

    public enum MuzzleTypes
    {
        Owner,
        TargetEnemy,
        NotTargetEnemy,
    }

    /// <summary>
    /// A per-frame shuffled list of targets used as spawn points. Its index advances once per shot,
    /// so several shots in one frame start from different enemies.
    /// </summary>
    private List<IDamageable> _enemiesAsMuzzle;
    private int _enemiesAsMuzzleLastFrame = 0;
    private int _enemiesAsMuzzleIndex = 0;

    public Vector3 GetMuzzlePosition(IDamageable target) 
    {
        if (muzzleType != MuzzleTypes.Owner)
        {
            // The list is rebuilt once per frame, so every shot of a burst in that frame shares
            // one shuffle.
            if (Time.frameCount != _enemiesAsMuzzleLastFrame)
            {
                _enemiesAsMuzzleLastFrame = Time.frameCount;
                _enemiesAsMuzzleIndex = 0;
                _enemiesAsMuzzle = GatherAvailableTargets();

                // With no targets gathered, the shot falls back to the muzzle.
                if (_enemiesAsMuzzle.Count == 0)
                    return GetMuzzlePosition();

                // With a single gathered target, NotTargetEnemy replaces it with the owner's
                // damageable so the shot does not start on that enemy.
                if (_enemiesAsMuzzle.Count == 1 && muzzleType == MuzzleTypes.NotTargetEnemy)
                    _enemiesAsMuzzle[0] = Owner.Damageable;
                else
                    for (int i = 0; i < _enemiesAsMuzzle.Count; i++)
                    {
                        // This is a Fisher–Yates shuffle. The integer Random.Range excludes its
                        // maximum, so each slot i swaps with a uniform index in [i, Count), giving
                        // a uniform order.
                        var randomIndex = Random.Range(i, _enemiesAsMuzzle.Count);
                        (_enemiesAsMuzzle[i], _enemiesAsMuzzle[randomIndex]) = (_enemiesAsMuzzle[randomIndex], _enemiesAsMuzzle[i]);
                    }
            }

            // The start point is lifted 1.2 units above the chosen unit's aim point.
            return DamageableAimPoint.Get(_enemiesAsMuzzle[_enemiesAsMuzzleIndex]) + Vector3.up * 1.2f;
        }

        return GetMuzzlePosition();
    }

    public override Vector3 GetMuzzlePosition()
    {
        // Without a muzzle transform, the base class position is used.
        return muzzle != null ? muzzle.position : base.GetMuzzlePosition();
    }

    protected override void Update()
    {
        // Targeting & fire-rate logic live in the base class.
        base.Update();
    }

    protected override void OnAttackAnimationStarted(IDamageable target)
    {
        base.OnAttackAnimationStarted(target);
        
        // The Object cast uses Unity's overloaded null check, so a destroyed component counts as
        // missing.
        if (target != null && (Object)target != null && target.IsAlive)
        {
            _cachedCastPoint = DamageableAimPoint.Get(target);
            _hasCachedCastPoint = true;
        }
        else
        {
            _hasCachedCastPoint = false;
        }
    }

    protected override bool TryDoShotWithoutLiveTarget()
    {
        if (!_hasCachedCastPoint) return false;
        
        // DoSingleShot reads this override, and it is cleared right after, so only this one shot
        // heads to the cached point.
        _shotEndPositionOverride = _cachedCastPoint;
        DoSingleShot(null);
        _shotEndPositionOverride = null;
        return true;
    }

    /// <summary>
    /// Single bow shot: one projectile from the weapon muzzle toward the target.
    /// </summary>
    protected override void DoSingleShot(IDamageable target)
    {
        bool hasTargetNow = target != null && target.IsAlive;
        Vector3 targetPos = hasTargetNow ? DamageableAimPoint.Get(target) : Vector3.zero;

        Vector3 startPos = GetMuzzlePosition(target);

        // The index moves to the next enemy after each shot and wraps around: with 3 enemies it
        // goes 0, 1, 2, 0.
        if (muzzleType != MuzzleTypes.Owner && _enemiesAsMuzzle != null && _enemiesAsMuzzle.Count > 0)
        {
            _enemiesAsMuzzleIndex = (_enemiesAsMuzzleIndex + 1) % _enemiesAsMuzzle.Count;

            // When the chosen enemy sits at the target's X/Z position, the shot would start on its
            // own target. The next enemy in the same frame's list is used instead, and the index
            // advances again.
            if (muzzleType == MuzzleTypes.NotTargetEnemy && 
                hasTargetNow && 
                Mathf.Approximately(startPos.x, targetPos.x) && 
                Mathf.Approximately(startPos.z, targetPos.z))
            {
                startPos = GetMuzzlePosition(target);
                _enemiesAsMuzzleIndex = (_enemiesAsMuzzleIndex + 1) % _enemiesAsMuzzle.Count;
            }
        }

        // Fixed end = target + offset, or muzzle + forward*maxDist if target died between PlayAttackAnimation and prefab
        Vector3 fixedEndPos;
        if (_shotEndPositionOverride.HasValue)
        {
            fixedEndPos = _shotEndPositionOverride.Value + hitOffset;
        }
        else if (hasTargetNow)
        {
            fixedEndPos = targetPos + hitOffset;
        }
        else
        {
            // With no target, the shot flies straight along the weapon's forward for Range, with a
            // floor of 0.1.
            float castDist = Mathf.Max(0.1f, Range);
            fixedEndPos = startPos + transform.forward * castDist;
        }

        float dist = Vector3.Distance(startPos, fixedEndPos);

        // Flight time scales with distance but stays snappy
        float flightTime = Mathf.Lerp(0.25f, projectileFlightTime, Mathf.Clamp01(Range > 0.001f ? dist / Range : 1f));
        float currentSpeed = Mathf.Max(0.01f, weaponStatsModule.ProjectileSpeed);
        // ProjectileSpeed divides the time, so speed 2 turns 0.425 s into 0.2125 s. The speed is
        // floored at 0.01, and the result is floored at 0.05 when passed on.
        float travelDuration = flightTime / currentSpeed;

        float dmg = weaponStatsModule.Damage;

        Vector3 traceEnd = fixedEndPos;
        // Only cached-point shots force the fixed end, so ImpactProjectile keeps to that point.
        bool forceFixedEnd = _shotEndPositionOverride.HasValue;
        SpawnProjectileVisual(target, dmg, startPos, hitOffset, arcHeight, Mathf.Max(0.05f, travelDuration), traceEnd, forceFixedEnd);
    }

    protected virtual Quaternion GetProjectileSpawnRotation()
    {
        return Quaternion.identity;
    }

    /// <summary>
    /// Spawn a visually travelling projectile and let it deliver damage on arrival.
    /// Projectiles always launch with the same configured duration and speed.
    /// </summary>
    protected virtual void SpawnProjectileVisual(IDamageable target, float dmg, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Vector3 fixedEndPos, bool forceFixedEnd)
    {
        if (projectilePrefab == null) return;

        InvokeAttackCast();

        if (useBurstSpread && burstSpreadAmount > 0)
        {
            // The same offset moves both ends, shifting the path in parallel along world X and Y.
            Vector3 randomOffset = new Vector3(Random.Range(-burstSpreadAmount, burstSpreadAmount), Random.Range(-burstSpreadAmount, burstSpreadAmount), 0);
            startPos += randomOffset;
            fixedEndPos += randomOffset;
        }

        GameObject projGO = GameObjectSpawner.I.SpawnObject(projectilePrefab.gameObject, startPos, GetProjectileSpawnRotation(), true);
        // If the spawn fails, the method returns before any setup or sound.
        if (projGO == null) return;

        var proj = projGO.GetComponent<WeaponProjectile>();
        if (proj == null) return;
        
        proj.maxRicochets = Mathf.Max(0, weaponStatsModule.Ricochets);

        // Each subtype check is independent, so a projectile matching several types receives each
        // setup.
        if (proj is ImpactProjectile impact)
        {
            impact.SetFallbackEndPosition(fixedEndPos);
            if (forceFixedEnd) impact.SetForceFixedEnd();
        }
        if (proj is PiercingProjectile pierce)
        {
            // The piercing stat is rounded to the nearest integer.
            pierce.maxPiercing = Mathf.RoundToInt(weaponStatsModule.EnemyPiercing);
            pierce.SetEndPositionOverride(fixedEndPos);
        }
        if (proj is WeaponProjectileMovingZone moveZone)
        {
            moveZone.SetFallbackEndPosition(fixedEndPos);
        }

        PlayAttackSound();

        // Only a damage-authority instance gives the projectile a hit callback that raises
        // InvokeAttackPerformed and lets it apply the end hit.
        bool localCanEndHit = IsDamageAuthority;
        proj.Launch(this, _owner, target, dmg, startPos, hitOffset, arcHeight, duration, localCanEndHit ? delegate(IDamageable hit)
        {
            InvokeAttackPerformed(hit);
        } : null, localCanEndHit, weaponStatsModule.Size, weaponStatsModule.Range, weaponStatsModule.Duration);
    }

    public override void ApplyProjectileSettings(GameObject prefabGO, float flightTime, float arcH)
    {
        if (prefabGO != null)
        {
            // Only a prefab carrying ImpactProjectile replaces the current one; any other prefab
            // is ignored.
            ImpactProjectile impactProj = prefabGO.GetComponent<ImpactProjectile>();
            if (impactProj != null)
            {
                projectilePrefab = impactProj;
            }
        }

        // Values of zero or less keep the current settings.
        if (flightTime > 0)
        {
            projectileFlightTime = flightTime;
        }

        if (arcH > 0)
        {
            arcHeight = arcH;
        }
    }

    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);

        if (weaponStats == null)
        {
            Debug.LogError($"[WeaponDefinition] WeaponStats is null on {owner.name}'s weapon {name}");
        }
        // A null stats asset is logged but initialization continues, and the null-conditional
        // skips the module when it is absent.
        weaponStatsModule?.Initialize(_stats, weaponStats);
    }
}
