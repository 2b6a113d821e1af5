/*
 * Moves a pooled projectile in a straight line over a fixed range and damages each enemy its
 * sphere overlaps, once per enemy. OnLaunch sets the owner, damage, direction and speed, then arms
 * Update. Each frame, Update advances the projectile, CheckHits queries the spatial grid and
 * TryHit applies damage and effects. FinalImpact ends the flight when the pierce budget runs out
 * or the range is covered; it plays the impact VFX and returns the projectile to the pool.
 * ResetState clears the per-flight state, including the end position override, so the override
 * must be set again before each launch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Пробивающий снаряд: летит по прямой в направлении финальной точки (цель + offset) на дальность выстрела,
/// наносит урон всем линейным врагам, на которых пересекается с его хитбоксом.
/// Взрыв в конце (пока без урона — только VFX/визуал).
///
/// Скорость = расстояние / длительность выстрела.
/// </summary>
public class PiercingProjectile : WeaponProjectile
{
    [Header("Поиск целей")]
    [SerializeField] private LayerMask targetMask = ~0;

    [Header("Коллизия")]
    [SerializeField, Tooltip("Радиус сферы для проверки попадания по врагам")]
    private float hitRadius = 0.4f;

    [Header("Импакт VFX")]
    [SerializeField] protected VFXType impactVfx;

    /// <summary>
    /// Number of extra targets allowed after the first: with 2, the projectile hits three enemies
    /// and ends on the third.
    /// </summary>
    [HideInInspector] public int maxPiercing;

    // ---- внутреннее состояние ----
    private Vector3? _endPositionOverride;
    private Unit _owner;
    private float _damage;
    private Vector3 _startPos;
    private Vector3 _direction;       // нормализованное направление к цели
    private float _speed;             // м/с, вычисляется из maxDistance / duration
    private float _maxDistance;       // дальность полёта
    private float _travelledDistance;
    private bool _applyDamage;
    private Action<IDamageable> _onHit;
    private int _remainingPierces;
    private bool _launched;
    private bool _destroyed;

    /// <summary>
    /// Targets already hit during this flight. The sphere overlaps the same enemy over several
    /// frames, so without this set the enemy would be damaged again each frame.
    /// </summary>
    private readonly HashSet<IDamageable> _hitTargets = new HashSet<IDamageable>();
    private readonly List<SpatialEntity> _gathered = new List<SpatialEntity>(16);

    /// <summary>Задать смещённую точку финала заранее (до вызова Launch/OnLaunch) — например, точку пересечения с коллайдером цели (не аим-центр).</summary>
    public void SetEndPositionOverride(Vector3 pos)
    {
        _endPositionOverride = pos;
    }

    protected override void OnLaunch(Unit owner, IDamageable target, float damage, Vector3 startPos,
        Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit, bool applyDamage,
        float size, float range, float effectDuration)
    {
        _owner = owner;
        _damage = damage;
        _startPos = startPos;
        _onHit = onHit;
        _applyDamage = applyDamage;
        _maxDistance = Mathf.Max(0.1f, range);
        _travelledDistance = 0f;
        _destroyed = false;
        _launched = false;
        _hitTargets.Clear();
        _remainingPierces = Mathf.Max(0, maxPiercing);

        Vector3 endPos;
        // The end point only sets the direction, and the flight length is always the range. Choice
        // order: the override first, then the live target's aim point plus the offset, then
        // straight ahead of the owner.
        if (_endPositionOverride.HasValue)
            endPos = _endPositionOverride.Value;
        else if (target != null && (UnityEngine.Object)target != null && target.IsAlive)
            endPos = DamageableAimPoint.Get(target) + hitOffset;
        else
            endPos = startPos + (owner != null ? owner.transform.forward : Vector3.forward) * _maxDistance;

        Vector3 toTarget = endPos - startPos;
        // An end point within 0.01 m of the start gives no usable direction, so the owner's
        // forward is used, or world forward when there is no owner.
        if (toTarget.sqrMagnitude < 0.0001f)
            toTarget = owner != null ? owner.transform.forward : Vector3.forward;

        _direction = toTarget.normalized;
        // Example: range 20 and duration 0.5 give 40 m/s. A duration of 0.001 s or less falls back
        // to a fixed 40 m/s.
        _speed = duration > 0.001f ? _maxDistance / duration : 40f;

        transform.rotation = Quaternion.LookRotation(_direction);
        if (visual != null)
            visual.rotation = Quaternion.LookRotation(_direction);

        _launched = true;
    }

    private void Update()
    {
        if (!_launched || _destroyed) return;

        float moveStep = _speed * Time.deltaTime;
        transform.position += _direction * moveStep;
        _travelledDistance += moveStep;

        CheckHits();

        // FinalImpact may already have run inside CheckHits this frame; its _destroyed guard keeps
        // it from ending the projectile twice.
        if (_travelledDistance >= _maxDistance)
            FinalImpact();
    }

    private void CheckHits()
    {
        if (!_applyDamage || _owner == null) return;

        SpatialGridQuery.GatherEnemiesWithEntitySizeNonAlloc(transform.position, hitRadius,
            _owner.Team, _gathered, null);

        for (int i = 0; i < _gathered.Count; i++)
        {
            IDamageable target = _gathered[i].Damageable;
            // The cast to UnityEngine.Object uses Unity's equality, which also treats destroyed
            // objects as null. Buildings are never hit.
            if (target == null || (UnityEngine.Object)target == null || !target.IsAlive || target.isBuilding)
                continue;
            if (_hitTargets.Contains(target)) continue;

            _hitTargets.Add(target);
            TryHit(target);

            if (_remainingPierces <= 0)
            {
                FinalImpact();
                return;
            }
            _remainingPierces--;
        }
    }

    private void TryHit(IDamageable target)
    {
        if (target == null || (UnityEngine.Object)target == null || !target.IsAlive)
            return;

        target.Owner.VFXModule.PlayVFX(hitOnEnemyVFX, -1f);
        sourceWeapon.PlayHitSound(DamageableAimPoint.Get(target));

        if (!_applyDamage)
            return;

        if (sourceWeapon is WeaponDefinitionBase wb)
            wb.ApplyDamageFromProjectile(target, _damage);
        else
            target.TakeDamage(_damage, sourceWeapon);

        _onHit?.Invoke(target);
    }

    private void FinalImpact()
    {
        if (_destroyed) return;
        _destroyed = true;
        if (visual != null)
            visual.gameObject.SetActive(false);
        PlayImpactVfx(transform.position);
    }

    protected void PlayImpactVfx(Vector3 vfxPos)
    {
        if (impactVfx != VFXType.None)
            VFXSpawner.I.SpawnVFX(impactVfx, vfxPos, -1f);
        ReturnToPool();
    }

    protected override void ResetState()
    {
        base.ResetState();
        _launched = false;
        _destroyed = false;
        _owner = null;
        _onHit = null;
        _endPositionOverride = null;
        _hitTargets.Clear();
    }
}
