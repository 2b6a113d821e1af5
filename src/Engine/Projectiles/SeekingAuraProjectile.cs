/*
 * Moves a pooled aura toward an enemy and damages every enemy inside a cylinder or an oriented box
 * on a fixed tick. Launch resets all per-life state and sets _launched. Update then runs in a
 * fixed order each frame: fade check, lifetime check, rescan when the target is invalid, movement,
 * optional entry damage, and periodic tick damage. The current target carries a Died subscription,
 * so it is only ever changed through SetCurrentTarget. Each hit pulls _endTime earlier. After the
 * fade, Finish hands the object back to the pool, and ResetState clears references for reuse.
 */
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Самонаводящаяся аура: двигается к ближайшей живой цели в радиусе поиска и наносит урон
/// тиками внутри своего боевого радиуса. Пока целей нет — остаётся на месте.
/// </summary>
[DisallowMultipleComponent]
public class SeekingAuraProjectile : WeaponProjectile
{
    [Header("Зона урона")]
    [SerializeField, Tooltip("Использовать радиус или прямогуольник")]
    bool      isUseRadius     = true;
    [SerializeField, Tooltip("Период тика урона, сек")]
    float     tickPeriod       = 0.5f;
    [SerializeField, Tooltip("Наносить мгновенный урон при входе в зону (до первого тика)")]
    bool      damageOnEnter    = false;
    [SerializeField, Tooltip("Интервал проверки входа новых целей между тиками, сек (используется если damageOnEnter включён)")]
    float     enterCheckInterval = 0.05f;
    [SerializeField, Tooltip("Запас по высоте при поиске целей (чтобы покрыть разницу Y между аурой и пивотом моба)")]
    float     queryHeightPadding = 2f;
    /// <summary>
    /// This is subtracted on every ApplyDamageToTarget call, even when _applyDamage is false. For
    /// example, a 3 s aura whose tick hits 4 enemies at 0.5 s each loses 2 s at once.
    /// </summary>
    [SerializeField, Tooltip("Штраф к оставшемуся времени за каждое попадание, сек")]
    float     durationPenaltyPerHit = 0.5f;

    [Header("Поиск цели")]
    [SerializeField, Tooltip("Дальность поиска цели")]
    float     searchRange      = 10f;
    [SerializeField, Tooltip("Интервал сканирования, сек")]
    float     scanInterval     = 0.2f;
    [SerializeField, Tooltip("Сохранять текущую цель, пока она в расширенном радиусе")]
    bool      stickToCurrentTarget = true;
    [SerializeField, Tooltip("Множитель радиуса удержания текущей цели")]
    float     stickinessMultiplier = 1.25f;
    [SerializeField, Tooltip("Множитель радиуса предварительного захвата")]
    float     preAcquireMultiplier = 1f;

    [Header("Движение")]
    [SerializeField, Tooltip("Скорость перемещения к цели")]
    float     moveSpeed        = 6f;
    [SerializeField, Tooltip("Остановиться, если ближе этой дистанции к цели")]
    float     stopDistance     = 0.35f;
    [SerializeField, Tooltip("Время плавного разгона/замедления, сек")]
    float     speedBlendDuration = 1f;
    [SerializeField, Tooltip("Поворачивать объект в сторону движения по XZ")]
    bool      rotateToMoveDirection = true;
    [SerializeField, Tooltip("Слои поверхности для привязки по высоте (Default + Terrain)")]
    LayerMask surfaceMask;
    [SerializeField, Tooltip("Высота старта луча вниз для привязки к поверхности")]
    float     surfaceRayHeight = 4f;
    [SerializeField, Tooltip("Дальность луча вниз для привязки к поверхности")]
    float     surfaceRayDistance = 16f;

    [Header("VFX остановки")]
    [SerializeField, Tooltip("Время затухания VFX после окончания жизни, сек")]
    float     vfxFadeDuration  = 1f;

    /// <summary>
    /// The elite search radius is searchRange times this value, so the default 10 gives 7.5.
    /// </summary>
    const float ElitePriorityRangeFactor = 0.75f;

    /// <summary>
    /// This buffer is refilled by each spatial query and reused to avoid allocations.
    /// </summary>
    readonly List<IDamageable> _gathered         = new List<IDamageable>(32);
    /// <summary>
    /// Holds the targets that have already taken entry damage. It is only maintained by
    /// CheckNewEntrants.
    /// </summary>
    readonly HashSet<IDamageable> _inside        = new HashSet<IDamageable>();
    /// <summary>
    /// Collects leavers so _inside is not modified while it is being enumerated.
    /// </summary>
    readonly List<IDamageable> _removeBuffer     = new List<IDamageable>(32);

    [SerializeField, Tooltip("Масштаб по X для зоны")] 
    public float boxScaleX = 1f;
    [SerializeField, Tooltip("Масштаб по Z для зоны")] 
    public float boxScaleZ = 1f;
 
    Unit       _owner;
    float      _damage, _radius;
    bool       _applyDamage;
    System.Action<IDamageable> _onHit;

    /// <summary>
    /// Change this only through SetCurrentTarget, so the Died handler is always attached to exactly
    /// the current target.
    /// </summary>
    IDamageable _currentTarget;
    float _endTime;
    float _nextTickTime;
    float _nextEnterCheckTime;
    float _nextScanTime;
    float _currentMoveSpeed;
    bool  _launched;
    bool  _fading;
    float _fadeEndTime;
    /// <summary>
    /// Set when the target dies so the next Update rescans without waiting for _nextScanTime.
    /// </summary>
    bool  _forceScanRequested;

    /// <summary>
    /// The box centre and half extents are in local space and are converted to world space on every
    /// query.
    /// </summary>
    Vector3 _zoneCenter;
    Vector3 _zoneHalfExtents;

    /// <summary>Владелец ауры (для проверки союзников внешним кодом).</summary>
    public Unit Owner => _owner;

    /// <summary>Текущее время окончания жизни. Уменьшается с каждым попаданием.</summary>
    public float EndTime => _endTime;

    /// <summary>
    /// Reinitialises the instance for a new life. Duration comes from the weapon's stats module
    /// when positive, otherwise max(1, duration); with no module and duration 0.4, the aura lives 1
    /// s. The damage radius is size clamped to at least 0.1.
    /// </summary>
    public override void Launch(
        IDamageSource weaponDef,
        Unit owner,
        IDamageable target,
        float damage,
        Vector3 startPos,
        Vector3 hitOffset,
        float arcHeight,
        float duration,
        System.Action<IDamageable> onHit  = null,
        bool  applyDamage = true,
        float size        = 1f,
        float range       = 1f,
        float effectDuration = 1f)
    {
        sourceWeapon = weaponDef;
        transform.position = startPos;
        _owner        = owner;
        _damage       = Mathf.Max(0f, damage);
        _onHit        = onHit;
        _applyDamage  = applyDamage;
        _radius       = Mathf.Max(0.1f, size);

        // The box is built from the boxScale values current at launch; later edits need another
        // InitializeZoneGeometry call.
        if (!isUseRadius)
            InitializeZoneGeometry();

        EnsureSurfaceMask();
        SetupVfxScale();
        PlayMainVfx();

        float dur = GetWeaponDuration();
        if (dur <= 0f) dur = Mathf.Max(1f, duration);

        float now = Time.time;
        _endTime         = now + dur;
        // The first damage tick comes one period after launch, not immediately. Scanning is due on
        // the very first Update.
        _nextTickTime    = now + Mathf.Max(0.01f, tickPeriod);
        _nextEnterCheckTime = now + enterCheckInterval;
        _nextScanTime    = now;
        _currentMoveSpeed= 0f;
        _fading          = false;
        _fadeEndTime     = 0f;
        _forceScanRequested = false;

        // A dead or null initial target is dropped, so the first Update scans instead.
        if (target != null && target.IsAlive)
            SetCurrentTarget(target);
        else
            SetCurrentTarget(null);

        _launched = true;
        // Clearing this stops a reused instance from remembering entrants from its previous life.
        _inside.Clear();
    }

    /// <summary>Запускает VFX зоны при старте жизни.</summary>
    void PlayMainVfx()
    {
        if (mainVFX == null) return;
        for (int i = 0; i < mainVFX.Count; i++)
        {
            var entry = mainVFX[i];
            if (entry == null || !entry.playOnLaunch) continue;
            var player = entry.vfxPlayer;
            if (player == null) continue;
            // Each player is initialised before playing, so a pooled player starts fresh.
            player.Initialization(false);
            player.PlayFeedbacks();
        }
    }

    /// <summary>
    /// Returns -1 when there is no WeaponDefinitionBase or stats module. Launch treats any value ≤
    /// 0, including a module Duration of 0, as absent.
    /// </summary>
    float GetWeaponDuration()
    {
        if (sourceWeapon is WeaponDefinitionBase wd)
        {
            var mod = wd.GetComponent<WeaponStatsModule>();
            if (mod != null) return mod.Duration;
        }
        return -1f;
    }

    void EnsureSurfaceMask()
    {
        // An empty inspector mask falls back to Default and Terrain. If neither layer exists, the
        // mask stays 0 and SnapToSurface does nothing.
        if (surfaceMask.value != 0) return;
        surfaceMask = LayerMask.GetMask("Default", "Terrain");
    }

    void SetupVfxScale()
    {
        if (mainVFX == null) return;
        for (int i = 0; i < mainVFX.Count; i++)
        {
            var entry = mainVFX[i];
            // VFX scale is the zone diameter, so a radius of 1.5 sets a scale of 3.
            if (entry != null) entry.SetScale(_radius * 2f);
        }
    }

    void Update()
    {
        if (!_launched) return;

        float now = Time.time;

        // While fading, the aura neither moves nor damages. It finishes on the first frame after
        // _fadeEndTime.
        if (_fading)
        {
            if (now >= _fadeEndTime)
                Finish();
            return;
        }

        // Hit penalties can move _endTime into the past, which starts the fade on the next frame.
        if (now >= _endTime)
        {
            BeginFading();
            return;
        }

        // A scan runs only while the target is invalid. A valid target cancels any pending forced
        // scan.
        if (!IsValidTarget(_currentTarget))
        {
            if (_forceScanRequested || now >= _nextScanTime)
            {
                _forceScanRequested = false;
                ScanForTarget();
                _nextScanTime = now + Mathf.Max(0.02f, scanInterval);
            }
        }
        else
        {
            _forceScanRequested = false;
        }

        MoveTowardsTarget();

        if (damageOnEnter && now >= _nextEnterCheckTime)
        {
            CheckNewEntrants();
            _nextEnterCheckTime = now + enterCheckInterval;
        }

        if (now >= _nextTickTime)
        {
            TickDamage();
            // The next tick is scheduled from the current frame time, so frame overshoot delays
            // later ticks instead of being caught up.
            _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);
        }
    }

    /// <summary>
    /// Drops the target, stops the main VFX and plays the fade player. With vfxFadeDuration ≤ 0,
    /// Finish happens on the next Update.
    /// </summary>
    void BeginFading()
    {
        _fading      = true;
        _fadeEndTime = Time.time + Mathf.Max(0f, vfxFadeDuration);
        SetCurrentTarget(null);
        StopAllMainVfx();
    }

    /// <summary>
    /// Поиск новой цели в расширенном радиусе (с приоритетом элит).
    /// Не сбрасывает текущую цель, если она всё ещё в расширенном радиусе удержания или предварительного захвата.
    /// </summary>
    void ScanForTarget()
    {
        // The acquire radius is searchRange times at least 1; with defaults, 10 × max(1, 1) = 10.
        float preRadius = Mathf.Max(0.1f, searchRange) * Mathf.Max(1f, preAcquireMultiplier);

        // Текущая цель всё ещё рядом — не пересканируем.
        if (stickToCurrentTarget && IsValidTarget(_currentTarget))
        {
            // The hold radius uses the largest multiplier; with defaults, 10 × max(1.25, 1, 1) =
            // 12.5.
            float stickRadius = Mathf.Max(0.1f, searchRange) * Mathf.Max(stickinessMultiplier, preAcquireMultiplier, 1f);
            float stickRadiusSqr = stickRadius * stickRadius;
            if ((DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude <= stickRadiusSqr)
                return;

            // Стикинесс-цель ушла за расширенный радиус — отпускаем.
            SetCurrentTarget(null);
        }

        // With no owner, the team passed to the query is the value cast from -1.
        var ownerTeam = _owner != null ? _owner.Team : (PlayerTeam)(-1);
        float eliteRadius = Mathf.Max(0.1f, searchRange) * ElitePriorityRangeFactor;

        // The query result may be null, which leaves the aura idle until the next scan.
        var newTarget = SpatialGridQuery.FindNearestEnemyWithElitePriority(
            transform.position, preRadius, eliteRadius, ownerTeam);

        SetCurrentTarget(newTarget);
    }

    /// <summary>Установить текущую цель с подпиской на её гибель.</summary>
    void SetCurrentTarget(IDamageable newTarget)
    {
        // The early return prevents a second Died subscription to the same target.
        if (_currentTarget == newTarget) return;

        if (_currentTarget != null)
            _currentTarget.Died -= OnCurrentTargetDied;

        _currentTarget = newTarget;

        if (_currentTarget != null)
        {
            _currentTarget.Died += OnCurrentTargetDied;
            // Resetting speed makes the aura accelerate again from rest toward each new target.
            _currentMoveSpeed = 0f;
        }
    }

    void OnCurrentTargetDied(IDamageable deadTarget)
    {
        // Events from a target that has already been replaced are ignored.
        if (_currentTarget != deadTarget) return;
        SetCurrentTarget(null);
        _forceScanRequested = true;
    }

    bool IsValidTarget(IDamageable dmg)
    {
        // The cast uses Unity's overloaded null check, so destroyed objects fail here.
        // Implementations that are not UnityEngine.Object also fail, because the cast yields null.
        if (dmg == null || dmg as UnityEngine.Object == null) return false;
        if (!dmg.IsAlive) return false;

        // Targets whose owner object is inactive in the hierarchy are rejected.
        var owner = dmg.Owner;
        if (owner == null) return false;
        var go = owner.gameObject;
        if (go == null || !go.activeInHierarchy) return false;
        return true;
    }

    /// <summary>
    /// Плавное движение к цели по XZ. Высота привязывается к поверхности (Default + Terrain) лучом вниз,
    /// чтобы не становиться выше пола (иначе урон мобам оказывается выше их пивота и getter их не видит).
    /// </summary>
    void MoveTowardsTarget()
    {
        // Desired speed is moveSpeed while a valid target lies outside _radius (3D distance),
        // otherwise 0. Speed changes by moveSpeed/speedBlendDuration per second, so defaults of 6
        // and 1 reach full speed, or stop, within 1 s.
        float maxSpeed = Mathf.Max(0f, moveSpeed);
        float blend    = Mathf.Max(0.01f, speedBlendDuration);

        bool valid = IsValidTarget(_currentTarget);
        bool alreadyInRange = valid && (DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude <= _radius * _radius;
        float desired = (valid && !alreadyInRange) ? maxSpeed : 0f;

        float changePerSec = maxSpeed / blend;
        _currentMoveSpeed = Mathf.MoveTowards(_currentMoveSpeed, desired, changePerSec * Time.deltaTime);

        if (!valid || _currentMoveSpeed <= 0.001f) return;

        var targetPos = DamageableAimPoint.Get(_currentTarget);
        var pos       = transform.position;

        Vector3 toTarget = new Vector3(targetPos.x - pos.x, 0f, targetPos.z - pos.z);
        // This stop check is flat (XZ only), unlike the 3D in-range check above.
        if (toTarget.sqrMagnitude <= stopDistance * stopDistance) return;

        Vector3 dir = toTarget.normalized;
        Vector3 next = pos + dir * _currentMoveSpeed * Time.deltaTime;

        // Привязка высоты к поверхности — без неё аура может стать выше пола,
        // и урон мобов окажется выше их пивота → getter их не найдёт на следующем тике.
        next = SnapToSurface(next);
        transform.position = next;

        if (rotateToMoveDirection)
        {
            Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
            if (flatDir.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(flatDir);
        }
    }

    /// <summary>Привязка позиции к поверхности лучом вниз. Без маски — возвращает позицию как есть.</summary>
    Vector3 SnapToSurface(Vector3 worldPosition)
    {
        int mask = surfaceMask.value;
        if (mask == 0) return worldPosition;

        // The ray starts surfaceRayHeight above the point and spans that height plus
        // surfaceRayDistance. Defaults cast from 4 above down to 16 below. With no hit, Y is
        // unchanged.
        Vector3 origin = worldPosition + Vector3.up * Mathf.Max(0.1f, surfaceRayHeight);
        float distance = Mathf.Max(0.5f, surfaceRayHeight + surfaceRayDistance);

        // Trigger colliders are ignored, so only solid surfaces set the height.
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, distance, mask, QueryTriggerInteraction.Ignore))
            worldPosition.y = hit.point.y;

        return worldPosition;
    }

    /// <summary>
    /// Наносит урон новым вошедшим в зону и забывает вышедших из неё (используется при включённом damageOnEnter).
    /// </summary>
    void CheckNewEntrants()
    {
        // Without an owner there is no team to filter by, so no entry damage happens.
        if (_owner == null) return;

        if (isUseRadius)
            SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
                transform.position, _radius, queryHeightPadding, _owner.Team, _gathered);
        else
        {
            // The local box centre and half extents are converted with the transform's position,
            // rotation and lossy scale.
            Vector3 center = transform.TransformPoint(_zoneCenter);
            Vector3 he = Vector3.Scale(_zoneHalfExtents, transform.lossyScale);
            SpatialGridQuery.GatherEnemiesInBoxNonAlloc(
                center, he, transform.rotation, _owner.Team, _gathered);
        }

        for (int i = 0; i < _gathered.Count; i++)
        {
            var t = _gathered[i];
            // HashSet.Add returns true only for a target not already inside, so each entry deals
            // damage exactly once.
            if (_inside.Add(t))
                ApplyDamageToTarget(t);
        }

        // Targets missing from this gather are forgotten, so re-entering later deals entry damage
        // again.
        _removeBuffer.Clear();
        foreach (var t in _inside)
            if (!_gathered.Contains(t)) _removeBuffer.Add(t);
        for (int i = 0; i < _removeBuffer.Count; i++)
            _inside.Remove(_removeBuffer[i]);
    }

    /// <summary>
    /// Every gathered enemy is damaged on each tick, whether or not it already took entry damage.
    /// </summary>
    void TickDamage()
    {
        if (_owner == null) return;

        if (isUseRadius)
            SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
                transform.position, _radius, queryHeightPadding, _owner.Team, _gathered);
        else
        {
            Vector3 center = transform.TransformPoint(_zoneCenter);
            Vector3 he = Vector3.Scale(_zoneHalfExtents, transform.lossyScale);
            SpatialGridQuery.GatherEnemiesInBoxNonAlloc(
                center, he, transform.rotation, _owner.Team, _gathered);
        }

        for (int i = 0; i < _gathered.Count; i++)
            ApplyDamageToTarget(_gathered[i]);
    }

    void ApplyDamageToTarget(IDamageable target)
    {
        if (target == null || target as UnityEngine.Object == null) return;
        if (!target.IsAlive) return;

        // Никогда не бьём владельца и его союзников.
        if (_owner != null && GameManager.isAlly(target.Team, _owner.Team)) return;

        // With _applyDamage false, no damage or onHit happens, but the duration penalty, hit sound
        // and hit VFX still apply.
        if (_applyDamage)
        {
            if (sourceWeapon is WeaponDefinitionBase weaponDef)
            {
                weaponDef.ApplyDamageFromProjectile(target, _damage);
                weaponDef.ReportAttackPerformed(target);
            }

            _onHit?.Invoke(target);
        }

        _endTime -= durationPenaltyPerHit;
        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
        PlayHitOnEnemyVfx(target);
    }

    public void InitializeZoneGeometry()
    {
        // With boxScaleX 2 and boxScaleZ 4, half extents are (1, 0.5, 2) and the centre is (0, 0,
        // 2). The box spans local z 0 to 4, in front of the aura, and is 1 unit tall.
        float halfX = Mathf.Max(0.1f, boxScaleX);
        float halfZ = Mathf.Max(0.1f, boxScaleZ);
        _zoneHalfExtents = new Vector3(halfX * 0.5f, 0.5f, halfZ * 0.5f);
        Vector3 center = new Vector3(0f, 0f, halfZ * 0.5f);
        _zoneCenter = center;
    }

    void StopAllMainVfx()
    {
        if (mainVFX == null) return;
        for (int i = 0; i < mainVFX.Count; i++)
        {
            var entry = mainVFX[i];
            if (entry?.vfxPlayer != null) entry.vfxPlayer.StopFeedbacks();
        }

        // The fade player is started at the same moment the main VFX are stopped.
        if (fadeVfxPlayer)
            fadeVfxPlayer.PlayFeedbacks();
    }

    /// <summary>
    /// Clearing _launched stops Update before the object goes back to the pool. The visual is
    /// hidden first.
    /// </summary>
    void Finish()
    {
        _launched = false;
        SetCurrentTarget(null);
        _inside.Clear();
        if (visual != null) visual.gameObject.SetActive(false);
        ReturnToPool();
    }

    /// <summary>
    /// Unsubscribing here keeps a disabled aura from receiving its target's Died event.
    /// </summary>
    void OnDisable()
    {
        SetCurrentTarget(null);
        _inside.Clear();
    }

    void OnDestroy()
    {
        SetCurrentTarget(null);
        _inside.Clear();
    }

    /// <summary>
    /// Clears owner, callback, target subscription and entry set so a reused instance carries
    /// nothing over. Timing fields are set anew by Launch.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        _launched      = false;
        _fading        = false;
        _fadeEndTime   = 0f;
        _owner         = null;
        _onHit         = null;
        SetCurrentTarget(null);
        _inside.Clear();
        _forceScanRequested = false;
        _currentMoveSpeed   = 0f;
    }
}
