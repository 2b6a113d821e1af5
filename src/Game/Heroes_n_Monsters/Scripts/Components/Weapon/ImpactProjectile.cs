/*
 * Flies a pooled projectile from a start point to a target along a quadratic Bezier arc; melee
 * projectiles only wait out the flight time. It then resolves the hit in one of three modes: an
 * area explosion, spawning an aura projectile, or a single-target hit. The end point follows a
 * live target each frame unless a fixed end is forced, and falls back to a preset point or the
 * start position when there is no target. After a hit the projectile may ricochet to a random
 * unhit enemy nearby with reduced damage, before it plays its impact VFX and returns to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ImpactProjectile : WeaponProjectile
{
    /// <summary>
    /// Ricochet legs ignore the launch duration: a 12 unit hop takes 12 / 40 = 0.3 s.
    /// </summary>
    private const float RicochetFlightSpeed = 40f;

    [Header("Поиск целей")]
    [Tooltip("Маска слоёв, по которым ищутся цели (OverlapSphere)")]
    [SerializeField] private LayerMask targetMask = ~0;
    /// <summary>
    /// Serves as the explosion and aura radius; it is replaced by the launch size only when
    /// explosion or _isAura is set.
    /// </summary>
    private float _size = 2;
    [Header("Импакт VFX")]
    [Tooltip("MMF Player эффекта попадания")]
    [SerializeField] protected VFXType impactVfx;
    [SerializeField] private bool explosion;
    /// <summary>
    /// _hitTargets keeps single-hit targets out of ricochet searches; affectedUnits keeps one
    /// explosion from hitting a unit twice through several of its spatial entities.
    /// </summary>
    private readonly HashSet<IDamageable> _hitTargets = new();
    private readonly List<SpatialEntity> _ricochetCandidates = new(64);
    [SerializeField] private HashSet<Unit> affectedUnits = new();
    private readonly List<SpatialEntity> _explosionResults = new(32);
    [SerializeField] private bool _isAura;

    private IDamageable _target;
    private Unit _owner;
    private float _damage;
    private Vector3 _startPos;
    private Vector3 _lastEndPos;
    private Vector3 _fallbackEndPos;
    private bool _hasFallbackEndPos;
    private bool _forceFixedEnd;
    private Vector3 _hitOffset;
    private float _arcHeight;
    private float _duration;
    private float _effectDuration;
    private float _t;
    private bool _applyDamage;
    private bool _impacted;
    private Action<IDamageable> _onHit;
    private float _straightSpeed;
    private bool _launched;
    public bool meleeProjectile;
    public WeaponAuraProjectile AuraProjectile;
    private int _remainingRicochets;

    public void Launch(
        WeaponDefinition source,
        Unit owner,
        IDamageable target,
        float damage,
        Vector3 startPos,
        Vector3 hitOffset,
        float arcHeight,
        float duration,
        Action<IDamageable> onHit = null,
        bool applyDamage = true,
        float size = 1f,
        float range = 1f,
        float effectDuration = 1f)
    {
        base.Launch(source, owner, target, damage, startPos,
            hitOffset: hitOffset,
            arcHeight: arcHeight,
            duration: duration,
            onHit: onHit,
            applyDamage: applyDamage,
            size: size,
            range: range,
            effectDuration: effectDuration);
    }
    
    /// <summary>
    /// Used only if the target is missing or dead at launch, and consumed by that launch.
    /// </summary>
    public void SetFallbackEndPosition(Vector3 fallbackEndPos)
    {
        _fallbackEndPos = fallbackEndPos;
        _hasFallbackEndPos = true;
    }

    /// <summary>
    /// Makes GetCurrentEnd stop following the target, so the projectile lands where the end was
    /// last computed.
    /// </summary>
    public void SetForceFixedEnd()
    {
        _forceFixedEnd = true;
    }
    
    protected override void OnLaunch(Unit owner, IDamageable target, float damage,
        Vector3 startPos, Vector3 hitOffset,
        float arcHeight, float duration, Action<IDamageable> onHit, bool applyDamage,
        float size, float range, float effectDuration)
    {
        _owner = owner;
        _target = target;
        _damage = damage;
        _startPos = startPos;
        _hitOffset = hitOffset;
        _arcHeight = Mathf.Max(0f, arcHeight);
        // The minimum is 0.05 s and 0 to 0.06 s of random time is added, so 0.3 s becomes 0.3 to
        // 0.36 s.
        _duration = Mathf.Max(0.05f, duration) + UnityEngine.Random.Range(0f, 0.06f);
        _onHit = onHit;
        _applyDamage = applyDamage;
        _t = 0f;
        _impacted = false;
        _remainingRicochets = Mathf.Max(0, maxRicochets);
        _hitTargets.Clear();
        affectedUnits.Clear();

        // End point priority: the live target's aim point plus offset, then the one-time fallback,
        // which is consumed, then the start position.
        if (_target != null && (UnityEngine.Object)_target != null && _target.IsAlive)
            _lastEndPos = DamageableAimPoint.Get(_target) + _hitOffset;
        else if (_hasFallbackEndPos)
        {
            _lastEndPos = _fallbackEndPos;
            _hasFallbackEndPos = false;
        }
        else
            _lastEndPos = startPos;

        float dist = Vector3.Distance(_startPos, _lastEndPos);
        _straightSpeed = _duration > 0.0001f ? dist / _duration : 0f;
        _launched = true;

        if (explosion == true)
            _size = size;
        if (_isAura)
        {
            _size = size;
            _effectDuration = effectDuration;
        }

        // Update does not move melee projectiles along the arc, so they are only turned
        // horizontally here, facing along the direction from the end point, lifted to the
        // projectile's height, toward the projectile.
        if (meleeProjectile)
        {
            // Поворот относительно цели в горизонтальной плоскости на старте
            Vector3 flatDir = new Vector3(_lastEndPos.x, transform.position.y, _lastEndPos.z);
            Vector3 dir = transform.position - flatDir;
            if (dir.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(dir);
        }
    }

    private void Update()
    {
        if (!_launched)
            return;

        // _t rises by frame time over duration; for example, a 0.5 s duration at 60 fps takes 30
        // frames to reach 1.
        _t += Time.deltaTime / _duration;
        float clamped = Mathf.Clamp01(_t);
        // Re-evaluated each frame so the arc bends toward a moving target.
        _lastEndPos = GetCurrentEnd();
        
        if (!meleeProjectile)
        {
            // The control point sits arcHeight above the midpoint, so the curve peaks at half
            // that: start (0,0,0), end (10,0,0) and arcHeight 4 give (5,2,0) at t = 0.5.
            Vector3 control = (_startPos + _lastEndPos) * 0.5f + Vector3.up * _arcHeight;
            Vector3 pos = EvaluateQuadraticBezier(_startPos, control, _lastEndPos, clamped);
            Vector3 tangent = EvaluateQuadraticBezierDerivative(_startPos, control, _lastEndPos, clamped);

            transform.position = pos;

            if (visual != null)
            {
                Vector3 forward = tangent.sqrMagnitude > 0.0001f ? tangent.normalized : visual.forward;
                if (forward.sqrMagnitude > 0.001f)
                    visual.rotation = Quaternion.LookRotation(forward);
            }
        }
        // Impact ignores repeat calls once _impacted is set; a ricochet instead resets _t so the
        // flight continues.
        if (_t >= 1f)
            Impact(_target);
    }

    private Vector3 GetCurrentEnd()
    {
        if (_forceFixedEnd == false && _target != null && (UnityEngine.Object)_target != null && _target.IsAlive)
            return DamageableAimPoint.Get(_target) + _hitOffset;
        // Without a followed target the last computed end is kept; a zero vector is treated as
        // unset and the current position is used.
        if (_lastEndPos != Vector3.zero)
            return _lastEndPos;
        return transform.position;
    }

    private void TryHit(IDamageable target, bool single = true, bool skipVfxAndSound = false)
    {
        if (target == null || (UnityEngine.Object)target == null || !target.IsAlive)
            return;
        // Targets whose GameObject is inactive in the hierarchy are skipped.
        if (target.Transform != null && !target.Transform.gameObject.activeInHierarchy)
            return;
        
        if(skipVfxAndSound == false)
        {
            // Hit VFX and sound need the target's owning Unit with a VFX module; otherwise only
            // the damage applies.
            Unit hitVfxTarget = target.Owner;
            if (hitVfxTarget != null && hitVfxTarget.VFXModule != null)
            {
                hitVfxTarget.VFXModule.PlayVFX(hitOnEnemyVFX);
                sourceWeapon.PlayHitSound(DamageableAimPoint.Get(target));
            }
        }
        
        if (!_applyDamage)
            return;

        // Weapon-definition sources route damage through the weapon; any other source damages the
        // target directly.
        if (sourceWeapon is WeaponDefinitionBase wpn)
            wpn.ApplyDamageFromProjectile(target, _damage);
        else
            target.TakeDamage(_damage, sourceWeapon);

        _onHit?.Invoke(target);

        // Only single hits are recorded for ricochet exclusion; explosion hits pass single =
        // false.
        if (single == true)
            _hitTargets.Add(target);
    }

    private void TryExplode()
    {
        if (!_applyDamage)
            return;

        float radius = Mathf.Max(0.01f, _size);
        Vector3 center = transform.position;
        if (_owner == null)
            return;

        SpatialGridQuery.GatherEnemiesWithEntitySizeNonAlloc(center, radius, _owner.Team, _explosionResults);
        for (int i = 0; i < _explosionResults.Count; i++)
        {
            SpatialEntity entity = _explosionResults[i];
            Unit unit = entity.Owner;
            // A unit may own several spatial entities, so affectedUnits makes each unit take
            // explosion damage once; buildings are skipped.
            if (unit == null || affectedUnits.Contains(unit))
                continue;
            IDamageable t = entity.Damageable;
            if (t == null || t.isBuilding)
                continue;
            affectedUnits.Add(unit);
            TryHit(t, false, skipVfxAndSound: true);
        }
    }

    private void TryAura(IDamageable damageable)
    {
        // Аура спавнится в текущей позиции попадания (на поверхности цели), а не в «будущей» точке прицела.
        Vector3 auraPos;
        // Spawns at the target's aim point raised by 0.3. With no target it spawns at the current
        // position, unless start and end coincide, in which case no aura is spawned.
        if (damageable != null && damageable.Transform != null)
            auraPos = DamageableAimPoint.Get(damageable) + Vector3.up * 0.3f;
        else if (_startPos != _lastEndPos)
            auraPos = transform.position;
        else
            return;
        // The aura is parented to the projectile during LaunchAura and then detached with its
        // world pose kept, so it does not move with this projectile afterwards.
        WeaponAuraProjectile proj = GameObjectSpawner.I.SpawnObject(AuraProjectile.gameObject, auraPos, Quaternion.identity).GetComponent<WeaponAuraProjectile>();
        proj.transform.SetParent(transform, true);
        proj.LaunchAura(sourceWeapon, _owner, _size, _effectDuration, _damage, _applyDamage);
        proj.transform.SetParent(null, true);
    }
    
    private void Impact(IDamageable damageable)
    {
        if (_impacted)
            return;

        // Exactly one mode runs: explosion when enabled with a size above 0.01, else aura, else a
        // single hit.
        if (explosion && _size > 0.01f)
        {
            TryExplode();
        }
        else if(_isAura)
        {
            TryAura(damageable);
        }
        else
        {
            TryHit(damageable, true);
        }

        if (_remainingRicochets > 0)
        {
            IDamageable nextTarget = FindNextRicochetTarget();
            if (nextTarget != null)
            {
                _remainingRicochets--;
                _target = nextTarget;
                _startPos = transform.position;
                _lastEndPos = DamageableAimPoint.Get(_target) + _hitOffset;
                // A new leg starts from the current position toward the new target, with damage
                // scaled by RICOCHET_DAMAGE_PERCENT_LEFT and duration taken from
                // RicochetFlightSpeed, without the launch jitter.
                _damage = _damage * RICOCHET_DAMAGE_PERCENT_LEFT;

                float ricochetDistance = Vector3.Distance(_startPos, _lastEndPos);
                _duration = Mathf.Max(0.05f, ricochetDistance / RicochetFlightSpeed);
                _t = 0f;
                if (meleeProjectile)
                {
                    Vector3 flatDir = new Vector3(_lastEndPos.x, transform.position.y, _lastEndPos.z);
                    Vector3 dir = transform.position - flatDir;
                    if (dir.sqrMagnitude > 0.0001f)
                        transform.rotation = Quaternion.LookRotation(dir);
                }
                // Returns before setting _impacted so Update keeps flying toward the new target.
                return;
            }
        }

        _impacted = true;

        if (visual != null)
            visual.gameObject.SetActive(false);
        // Melee projectiles stay where they started, so their VFX is placed at the end point
        // instead.
        Vector3 vfxPos = meleeProjectile ? GetCurrentEnd() : transform.position;
        PlayImpactVfx(vfxPos);
    }

    protected void PlayImpactVfx(Vector3 vfxPos)
    {
        if (impactVfx != VFXType.None)
        {
            Vector3? scale = null;
            if (explosion)
                scale = new Vector3(_size, _size, _size);
            
            VFXSpawner.I.SpawnVFX(impactVfx, vfxPos, -1f, scale);
        }

        // Returns to the pool even when no impact VFX type is set.
        ReturnToPool();
    }

    private static Vector3 EvaluateQuadraticBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        float u = 1f - t;
        return u * u * p0 + 2f * u * t * p1 + t * t * p2;
    }

    private static Vector3 EvaluateQuadraticBezierDerivative(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        return 2f * (1f - t) * (p1 - p0) + 2f * t * (p2 - p1);
    }

    private IDamageable FindNextRicochetTarget()
    {
        if (_owner == null)
            return null;

        float scanRadius = GetRicochetSearchRadius();
        SpatialGridQuery.GatherEnemiesWithEntitySizeNonAlloc(transform.position, scanRadius, _owner.Team, _ricochetCandidates);
        // Backward swap-remove: the element moved into slot i comes from the end and has already
        // been examined, so filtering stays correct without shifting the list.
        for (int i = _ricochetCandidates.Count - 1; i >= 0; i--)
        {
            IDamageable candidate = _ricochetCandidates[i].Damageable;
            if (candidate == null || candidate.isBuilding || _hitTargets.Contains(candidate))
            {
                int last = _ricochetCandidates.Count - 1;
                _ricochetCandidates[i] = _ricochetCandidates[last];
                _ricochetCandidates.RemoveAt(last);
            }
        }

        if (_ricochetCandidates.Count <= 0)
            return null;

        // A random survivor is chosen, not the nearest one.
        return _ricochetCandidates[UnityEngine.Random.Range(0, _ricochetCandidates.Count)].Damageable;
    }

    private float GetRicochetSearchRadius()
    {
        // The ricochet search radius is fixed at 8 units.
        return 8;
    }

    /// <summary>
    /// Measures the horizontal distance, with Y flattened, from the projectile to the nearest point
    /// on any enabled collider under the target. It falls back to the target's pivot when no
    /// collider qualifies and returns float.MaxValue for a missing target.
    /// </summary>
    private float GetSurfaceDistance(IDamageable target)
    {
        if (target == null || (UnityEngine.Object)target == null)
            return float.MaxValue;

        Vector3 sourcePos = transform.position;
        Transform targetTransform = target.Transform;
        if (targetTransform == null)
            return float.MaxValue;

        Collider[] colliders = targetTransform.GetComponentsInChildren<Collider>();
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider == null || !collider.enabled)
                continue;

            Vector3 closestPoint = collider.ClosestPoint(sourcePos);
            closestPoint.y = sourcePos.y;
            float distance = (closestPoint - sourcePos).magnitude;
            if (distance < bestDistance)
                bestDistance = distance;
        }

        if (float.IsInfinity(bestDistance))
        {
            Vector3 fallback = targetTransform.position;
            fallback.y = sourcePos.y;
            bestDistance = (fallback - sourcePos).magnitude;
        }
        return bestDistance;
    }

    protected override void ResetState()
    {
        // Clears per-launch and hit-tracking state so a reused instance starts fresh.
        base.ResetState();
        _launched = false;
        _impacted = false;
        _forceFixedEnd = false;
        _hasFallbackEndPos = false;
        _t = 0f;
        _target = null;
        _owner = null;
        _onHit = null;
        _hitTargets.Clear();
        affectedUnits.Clear();
    }
}
