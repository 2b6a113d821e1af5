/*
 * A damage zone projectile that moves in a straight line at constant speed until it has travelled
 * its range, hitting enemies inside a cylinder around its current position, then returns to the
 * pool. OnLaunch sets the direction (live target, a one-shot fallback end position from
 * SetFallbackEndPosition, or the owner's forward), the speed from the weapon's stats module, the
 * visuals and the tick timers. Update moves the zone, runs CheckHits, starts the fade feedback
 * once the remaining travel time fits within the fade's duration, and ends the zone at full range.
 * In ticking mode every gathered enemy is hit each period. TryHitOnce hits each target at most
 * once per launch. ResetState clears per-launch state for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using TorreTo.Audio;

[DisallowMultipleComponent]
public class WeaponProjectileMovingZone : WeaponProjectile
{
    [Header("Зона")]
    [SerializeField]
    [Tooltip("Запас по высоте при поиске целей")]
    float queryHeightPadding = 2f;

    [Header("Тикающий урон")]
    [SerializeField]
    [Tooltip("Периодический урон вместо однократного")]
    bool useTicking = true;
    [SerializeField]
    [Tooltip("Период тика урона, сек")]
    float tickPeriod = 0.5f;

    [Header("Настройки тика")]
    [SerializeField]
    [Tooltip("Наносить мгновенный урон при входе в зону (до первого тика)")]
    bool damageOnEnter = true;
    [SerializeField]
    [Tooltip("Интервал проверки входа новых целей между тиками, сек (используется если damageOnEnter включён)")]
    float enterCheckInterval = 0.05f;

    Unit _owner;
    float _damage;
    float _size;
    float _range;
    float _speed;
    Vector3 _direction;
    float _travelledDistance;
    bool _applyDamage;
    bool _launched;
    bool _fading;
    float _nextTickTime;
    float _nextEnterCheckTime;
    /// <summary>
    /// Only TryHitOnce adds to this set. A target hit by a tick can still receive one enter hit.
    /// </summary>
    readonly HashSet<IDamageable> _hitTargets = new HashSet<IDamageable>();
    /// <summary>
    /// A reusable buffer that the non-allocating query fills on each gather.
    /// </summary>
    readonly List<IDamageable> _gathered = new List<IDamageable>(32);

    // Fallback позиция конца для цефалоса (зона останавливается в указанной позиции)
    Vector3 _fallbackEndPos;
    /// <summary>
    /// Consumed by the next launch, and only when that launch has no living target.
    /// </summary>
    bool _hasFallbackEndPos = false;

    protected override void OnLaunch(Unit owner, IDamageable target, float damage,
        Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration,
        System.Action<IDamageable> onHit, bool applyDamage, float size, float range, float effectDuration)
    {
        _owner = owner;
        _damage = Mathf.Max(0f, damage);
        _applyDamage = applyDamage;
        // Sizes are clamped to at least 0.1, so the query and the travel distance are never zero.
        _size = Mathf.Max(0.1f, size);
        _range = Mathf.Max(0.1f, range);
        _travelledDistance = 0f;
        _launched = false;
        _fading = false;
        _hitTargets.Clear();

        // Направление: к цели или фоллбэк цепалоса
        Vector3 endPos;
        // The cast to Object uses Unity's null check, which catches destroyed components behind
        // the interface that a plain null test misses.
        if (target != null && (Object)target != null && target.IsAlive)
        {
            endPos = DamageableAimPoint.Get(target) + hitOffset;
        }
        else if (_hasFallbackEndPos)
        {
            // Используем фоллбэк позицию цепалоса
            endPos = _fallbackEndPos;
            _hasFallbackEndPos = false; // Сбрасываем после использования
        }
        else
        {
            // With no target and no fallback, the direction is the owner's forward, or world
            // forward if there is no owner.
            endPos = startPos + (owner != null ? owner.transform.forward : Vector3.forward) * _range;
        }

        // Only the direction to endPos is kept. The zone always travels _range, whatever the
        // distance to endPos.
        Vector3 dir = endPos - startPos;
        // A vector shorter than 0.01 would normalize badly, so the forward fallback is used.
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = owner != null ? owner.transform.forward : Vector3.forward;
        }

        _direction = dir.normalized;

        // Скорость из WeaponSO (если есть)
        _speed = 10f;
        // The speed defaults to 10 and is replaced by the stats module's ProjectileSpeed, clamped
        // to at least 0.1.
        var weaponDef = sourceWeapon as WeaponDefinitionBase;
        if (weaponDef != null)
        {
            var statsModule = weaponDef.GetComponent<WeaponStatsModule>();
            if (statsModule != null)
            {
                _speed = Mathf.Max(0.1f, statsModule.ProjectileSpeed);
            }
        }

        // Ориентация: вдоль пути (визуал уже есть под visual; при необходимости сюда можно добавить префаб по тегу)
        transform.rotation = Quaternion.LookRotation(_direction);
        if (visual) visual.rotation = Quaternion.LookRotation(_direction);

        // Визуальный размер
        if (mainVFX != null)
        {
            for (int i = 0; i < mainVFX.Count; i++)
            {
                var vfx = mainVFX[i];
                if (vfx != null)
                {
                    // VFX scale is twice _size, so a size of 1.5 gives a scale of 3.
                    vfx.SetScale(_size * 2f);
                }
            }
        }

        _launched = true;

        // The first tick lands at a random moment within one tick period, not at launch. The enter
        // check starts one interval after launch.
        _nextTickTime = Time.time + Random.Range(0f, Mathf.Max(0.01f, tickPeriod));
        _nextEnterCheckTime = Time.time + enterCheckInterval;
    }

    void Update()
    {
        if (!_launched) return;

        float dt = Time.deltaTime;
        float now = Time.time;

        float step = _speed * dt;

        // Movement uses deltaTime at constant speed. The distance travelled is tracked to compare
        // against range.
        transform.position += _direction * step;
        _travelledDistance += step;

        // Урон по зоне: либо по тикам, либо один раз при входе
        CheckHits(now);

        // Fade VFX до фактического уничтожения: по оставшемуся пути / скорости
        if (!_fading && fadeVfxPlayer != null)
        {
            float remainingDistance = (_range - _travelledDistance);
            // Remaining travel time. For example, range 10, travelled 7 and speed 5 leave 0.6 s,
            // and the fade starts once that is no more than the fade duration.
            float timeToFade = remainingDistance / Mathf.Max(0.01f, _speed); // Время до конца пути
            float fadeDuration = fadeVfxPlayer.TotalDuration;
            
            if (timeToFade <= fadeDuration)
            {
                _fading = true;
                // Запускаем fade visual эффекта за несколько секунд до уничтожения
                fadeVfxPlayer.PlayFeedbacks();
            }
        }

        // The zone can overshoot by up to one frame's step before it is pooled.
        if (_travelledDistance >= _range)
        {
            // Деактивируем visual при уничтожении
            if (visual)
            {
                visual.gameObject.SetActive(false);
            }

            ReturnToPool();
        }
        else if (damageOnEnter && Time.time >= _nextEnterCheckTime)
        {
            // Дополнительная проверка входа новых целей между тиками (если включено)
            TryHitOnce();
            // In non-ticking mode this repeats the per-frame check, and _hitTargets prevents
            // double hits.
            _nextEnterCheckTime = Time.time + enterCheckInterval;
        }
    }

    void CheckHits(float now)
    {
        // Without an owner there is no team to filter enemies by, so nothing is hit.
        if (_owner == null)
            return;

        if (useTicking)
        {
            // Режим тиков: периодический урон
            if (now < _nextTickTime)
                return;

            // The next tick is scheduled from now, not from the previous due time, so a long frame
            // pushes later ticks back.
            _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);

            // Собираем вражеские цели в цилиндре вокруг текущей позиции
            SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
                transform.position,
                _size,
                queryHeightPadding,
                _owner.Team,
                _gathered,
                null
            );

            for (int i = 0; i < _gathered.Count; i++)
            {
                var target = _gathered[i];
                if (target == null || (Object)target == null || !target.IsAlive)
                    continue;
                // Buildings are skipped in both modes.
                if (target.isBuilding)
                    continue;

                ApplyHit(target);
            }
        }
        else
        {
            // Режим однократного удара: каждая цель получает урон только один раз при входе в зону
            TryHitOnce();
        }
    }

    /// <summary>
    /// Однократная проверка входа целей в зону (каждая цель получает урон только один раз).
    /// </summary>
    void TryHitOnce()
    {
        if (_owner == null)
            return;

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position,
            _size,
            queryHeightPadding,
            _owner.Team,
            _gathered,
            null
        );

        for (int i = 0; i < _gathered.Count; i++)
        {
            var target = _gathered[i];
            if (target == null || (Object)target == null || !target.IsAlive)
                continue;
            if (target.isBuilding)
                continue;

            // HashSet.Add returns false for a target already hit in this launch.
            if (_hitTargets.Add(target))
            {
                ApplyHit(target);
            }
        }
    }

    /// <summary>
    /// The hit VFX and sound always play. Damage and the attack report need both _applyDamage and a
    /// WeaponDefinitionBase source.
    /// </summary>
    void ApplyHit(IDamageable target)
    {
        PlayHitOnEnemyVfx(target);
        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));

        if (!_applyDamage)
            return;

        var weaponDef = sourceWeapon as WeaponDefinitionBase;
        if (weaponDef != null)
        {
            weaponDef.ApplyDamageFromProjectile(target, _damage);
            weaponDef.ReportAttackPerformed(target);
        }
    }

    /// <summary>
    /// Also clears the fallback flag and hit set, so a reused zone carries no targets or end
    /// position from its last flight.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        _launched = false;
        _fading = false;
        _hasFallbackEndPos = false;
        _owner = null;
        _hitTargets.Clear();
    }

    /// <summary>
    /// Устанавливает позицию, в которой зона должна остановиться (для цепалоса).
    /// </summary>
    public void SetFallbackEndPosition(Vector3 fallbackEndPos)
    {
        // It must be set before OnLaunch to take effect, and one launch consumes it.
        _fallbackEndPos = fallbackEndPos;
        _hasFallbackEndPos = true;
    }
}
