/*
 * Boomerang projectile. OnLaunch fixes a direction and speed. Update moves the projectile outward
 * until it has travelled the range, then steers it toward the owner every frame, and returns it to
 * the pool once it is inside returnRadius or the owner's transform is gone. Hits come from
 * cylinder queries around the current position. In ticking mode, all gathered enemies are hit on
 * each tick, with optional once-per-target enter hits in between. Otherwise each target is hit
 * once per leg. Separate hit sets for the outward and return legs let one enemy be hit on both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WeaponProjectileBoomerang : WeaponProjectile
{
    [Header("Зона")]
    [SerializeField, Tooltip("Запас по высоте при поиске целей")]
    private float queryHeightPadding = 2.0f;

    [Header("Тикающий урон")]
    [SerializeField, Tooltip("Периодический урон вместо однократного")]
    private bool useTicking = true;

    [SerializeField, Tooltip("Период тика урона, сек")]
    private float tickPeriod = 0.5f;

    [Header("Настройки тика")]
    [SerializeField, Tooltip("Наносить мгновенный урон при входе в зону (до первого тика)")]
    private bool damageOnEnter = true;

    [SerializeField, Tooltip("Интервал проверки входа новых целей между тиками, сек")]
    private float enterCheckInterval = 0.05f;

    [Header("Бумеранг")]
    [SerializeField, Tooltip("Наносить урон целям на обратном пути")]
    private bool hitOnReturn = true;

    /// <summary>
    /// Squared into _returnRadiusSqr at launch so the per-frame arrival check can compare squared
    /// distances.
    /// </summary>
    [SerializeField, Tooltip("Расстояние до владельца, при котором снаряд считается вернувшимся и уничтожается")]
    private float returnRadius = 1.50f;

    // Состояние
    private Unit _owner;
    private Transform _ownerTransform;
    private float _damage;
    private float _size;
    private float _range;
    /// <summary>
    /// World units per second, used for both legs.
    /// </summary>
    private float _speed;

    private Vector3 _direction;
    private float _travelledDistance;

    /// <summary>
    /// Targets already hit once on the outward leg; the next set covers the return leg and is
    /// cleared at the turn.
    /// </summary>
    private readonly HashSet<IDamageable> _hitTargets = new HashSet<IDamageable>();
    private readonly HashSet<IDamageable> _hitTargetsReturn = new HashSet<IDamageable>();
    /// <summary>
    /// Reused buffer filled by the spatial query on each check.
    /// </summary>
    private readonly List<IDamageable> _gathered = new List<IDamageable>(32);

    private bool _applyDamage;
    private bool _launched;
    /// <summary>
    /// Set once the fade player has started on the current leg, and reset at the turn so the fade
    /// can play again on the way back.
    /// </summary>
    private bool _fading;
    private bool _returning;
    /// <summary>
    /// Next time a ticking damage pass may run, compared against Time.time.
    /// </summary>
    private float _nextTickTime;
    private float _nextEnterCheckTime;
    private float _returnRadiusSqr;

    // Кеш: есть ли вообще fadeVfxPlayer (не пересчитывать TotalDuration каждый кадр)
    private bool _hasFadeVfx;

    protected override void OnLaunch(Unit owner, IDamageable target, float damage, Vector3 startPos,
        Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit,
        bool applyDamage, float size, float range, float effectDuration)
    {
        _owner = owner;
        _ownerTransform = owner != null ? owner.transform : null;
        _damage = Mathf.Max(0f, damage);
        _applyDamage = applyDamage;

        // When the weapon's stats module has UseSizeAsRange set, the size argument is ignored and
        // _size is fixed at 1.
        bool useSizeAsRange = sourceWeapon is WeaponDefinitionBase def
            && def.GetComponent<WeaponStatsModule>() is { UseSizeAsRange: true };

        // Range and size are floored at 0.1 and damage at 0, so bad input cannot produce a
        // zero-length flight or negative damage.
        _range = Mathf.Max(0.1f, range);
        _size = useSizeAsRange ? 1f : Mathf.Max(0.1f, size);
        _returnRadiusSqr = returnRadius * returnRadius;
        _hasFadeVfx = fadeVfxPlayer != null;

        _travelledDistance = 0f;
        _launched = false;
        _fading = false;
        _returning = false;

        _hitTargets.Clear();
        _hitTargetsReturn.Clear();

        // Направление полёта фиксируем один раз при Launch. Цель может умереть или сменить позицию по ходу полёта.
        Vector3 targetPos;
        // The cast to UnityEngine.Object sends the comparison through Unity's overloaded equality,
        // which also reports a destroyed object as null. A dead or missing target falls back to a
        // point range units along the owner's forward, or world forward if there is no owner.
        if (target != null && (UnityEngine.Object)(object)target != null && target.IsAlive)
        {
            targetPos = DamageableAimPoint.Get(target) + hitOffset;
        }
        else
        {
            targetPos = startPos + (owner != null ? owner.transform.forward : Vector3.forward) * _range;
        }

        Vector3 rawToTarget = targetPos - startPos;
        // Near-zero offsets fall back to a forward vector, because LookRotation needs a non-zero
        // direction.
        _direction = rawToTarget.sqrMagnitude > 0.0001f
            ? rawToTarget.normalized
            : (owner != null ? owner.transform.forward : Vector3.forward);

        // Default speed when the source is not a WeaponDefinitionBase or has no stats module.
        _speed = 10f;
        if (sourceWeapon is WeaponDefinitionBase weaponDef)
        {
            WeaponStatsModule stats = weaponDef.GetComponent<WeaponStatsModule>();
            if (stats != null)
            {
                _speed = Mathf.Max(0.1f, stats.ProjectileSpeed);
            }
        }

        transform.rotation = Quaternion.LookRotation(_direction);

        if (visual != null)
        {
            visual.rotation = Quaternion.LookRotation(_direction);
        }

        if (mainVFX != null)
        {
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                // VFX get twice _size, the same value that the cylinder queries receive.
                entry?.SetScale(_size * 2.0f);
            }
        }

        _launched = true;

        // The first tick lands a random 0 to tickPeriod seconds after launch, not exactly one
        // period later. Example: tickPeriod 0.5 puts it somewhere in the first half second.
        _nextTickTime = Time.time + UnityEngine.Random.Range(0f, Mathf.Max(0.01f, tickPeriod));
        _nextEnterCheckTime = Time.time + enterCheckInterval;
    }

    private void Update()
    {
        if (!_launched) return;

        float dt = Time.deltaTime;
        float now = Time.time;
        float moveDist = _speed * dt;

        if (!_returning)
        {
            // Полёт наружу до предельной дистанции
            transform.position += _direction * moveDist;
            _travelledDistance += moveDist;

            CheckHits(now, isReturn: false);

            // The fade starts when the remaining time of flight, (range - travelled) / speed,
            // drops to the fade duration. Example: range 10, speed 10 and a 0.3 s fade start it
            // once 7 units are covered.
            if (!_fading && _hasFadeVfx)
            {
                float ttd = _range - _travelledDistance;
                if (ttd / _speed <= fadeVfxPlayer.TotalDuration)
                {
                    _fading = true;
                    fadeVfxPlayer.PlayFeedbacks();
                }
            }

            // The outward leg can overshoot range by up to one frame's step. The turn clears the
            // return hit set and reseeds both timers, and returns before any enter check this
            // frame.
            if (_travelledDistance >= _range)
            {
                // Переход на обратный путь
                _returning = true;
                _fading = false;
                _hitTargetsReturn.Clear();
                _nextTickTime = now + UnityEngine.Random.Range(0f, Mathf.Max(0.01f, tickPeriod));
                _nextEnterCheckTime = now + enterCheckInterval;
                return;
            }

            // Enter checks run only in ticking mode, because without ticking CheckHits already
            // hits each target once.
            if (damageOnEnter && useTicking && now >= _nextEnterCheckTime)
            {
                TryHitOnce(_hitTargets);
                _nextEnterCheckTime = now + enterCheckInterval;
            }
        }
        else
        {
            // Возврат к владельцу
            if (_ownerTransform == null)
            {
                ReturnToPool();
                return;
            }

            Vector3 toOwner = _ownerTransform.position - transform.position;
            float distSqr = toOwner.sqrMagnitude;

            // Arrival is measured against the owner's current position, so the projectile is
            // pooled only when it is within returnRadius of the owner.
            if (distSqr <= _returnRadiusSqr)
            {
                if (visual != null) visual.gameObject.SetActive(false);
                ReturnToPool();
                return;
            }

            // distSqr exceeds _returnRadiusSqr here, so dist is positive and the division is
            // defined. The direction is recomputed every frame, so the projectile follows a moving
            // owner.
            float dist = Mathf.Sqrt(distSqr);
            _direction = toOwner / dist;
            Quaternion rot = Quaternion.LookRotation(_direction);
            transform.rotation = rot;
            if (visual != null) visual.rotation = rot;
            transform.position += _direction * moveDist;

            if (!_fading && _hasFadeVfx)
            {
                // Uses the distance left after this frame's step, so the fade can start one frame
                // earlier than a pre-step check would.
                float ttd = dist - moveDist;
                if (ttd / _speed <= fadeVfxPlayer.TotalDuration)
                {
                    _fading = true;
                    fadeVfxPlayer.PlayFeedbacks();
                }
            }

            // With hitOnReturn off, the return leg does neither tick hits nor enter hits.
            if (hitOnReturn)
            {
                CheckHits(now, isReturn: true);

                if (damageOnEnter && useTicking && now >= _nextEnterCheckTime)
                {
                    TryHitOnce(_hitTargetsReturn);
                    _nextEnterCheckTime = now + enterCheckInterval;
                }
            }
        }
    }

    /// <summary>
    /// Without an owner there is no team to filter by, so nothing is hit. In ticking mode, every
    /// live non-building enemy in the cylinder is hit on each tick, whatever the hit sets hold, and
    /// the period is floored at 0.01 s.
    /// </summary>
    private void CheckHits(float now, bool isReturn)
    {
        if (_owner == null) return;

        if (useTicking)
        {
            if (now < _nextTickTime) return;
            _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);

            SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
                transform.position, _size, queryHeightPadding, _owner.Team, _gathered);

            for (int i = 0; i < _gathered.Count; i++)
            {
                IDamageable d = _gathered[i];
                if (d == null || (UnityEngine.Object)(object)d == null || !d.IsAlive || d.isBuilding) continue;
                ApplyHit(d);
            }
        }
        else
        {
            // Однократный урон при пересечении - тикания нет
            TryHitOnce(isReturn ? _hitTargetsReturn : _hitTargets);
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a target already in the set, so each target is hit at most
    /// once per set until the set is cleared.
    /// </summary>
    private void TryHitOnce(HashSet<IDamageable> hitSet)
    {
        if (_owner == null) return;

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position, _size, queryHeightPadding, _owner.Team, _gathered);

        for (int i = 0; i < _gathered.Count; i++)
        {
            IDamageable d = _gathered[i];
            if (d == null || (UnityEngine.Object)(object)d == null || !d.IsAlive || d.isBuilding) continue;
            if (!hitSet.Add(d)) continue;

            ApplyHit(d);
        }
    }

    /// <summary>
    /// The hit VFX and sound always play. Damage and attack reporting need _applyDamage and a
    /// WeaponDefinitionBase source.
    /// </summary>
    private void ApplyHit(IDamageable target)
    {
        PlayHitOnEnemyVfx(target);
        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
        if (!_applyDamage) return;

        if (sourceWeapon is WeaponDefinitionBase wepDef)
        {
            wepDef.ApplyDamageFromProjectile(target, _damage);
            wepDef.ReportAttackPerformed(target);
        }
    }

    /// <summary>
    /// Clearing _launched stops Update at once, and clearing the owner references keeps a pooled
    /// instance from holding a unit.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        _launched = false;
        _fading = false;
        _returning = false;
        _owner = null;
        _ownerTransform = null;
        _hasFadeVfx = false;

        _hitTargets.Clear();
        _hitTargetsReturn.Clear();
    }
}
