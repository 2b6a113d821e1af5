/*
 * Maintains a stationary damage zone that hits targets of teams other than the owner's inside a
 * vertical cylinder of the configured radius. LaunchAura can detach and ground-snap the zone, then
 * plays launch effects, then runs Activate, which clears occupancy, scales the VFX, sets timers
 * and takes a first target snapshot. Each Update runs, in order, an expiry check, an enter-check
 * that hits targets newly added to the _inside set, the pre-tick effect, the periodic tick that
 * queues every gathered target, and a drain that hits a bounded number of queued targets. The tick
 * copies its snapshot into _pendingDamage, so later enter-checks that reuse _gathered do not
 * change the queue.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Пассивная аура-проджектайл: статичная зона возле родителя, которая периодически
/// наносит урон всем врагам в радиусе. В отличие от обычного Projectile не летит и не
/// возвращается в пул при попадании: урон наносится по таймеру тика и при входе цели в зону.
///
/// Спавнится один раз; параметры (Damage/AttackCooldown/AttackRange/ApplyDamage)
/// обновляются через UpdateParameters, без повторного спавна/деспавна.
/// </summary>
[DisallowMultipleComponent]
public class WeaponAuraProjectile : WeaponProjectile
{
    [Header("Зона ауры")]
    [Tooltip("Радиус зоны урона")]
    [SerializeField] private float radius = 2f;

    [Tooltip("Длительность существования зоны, сек (<=0 = бесконечно)")]
    [SerializeField] private float duration = -1f;

    [Tooltip("Урон за тик")]
    [SerializeField] private float damagePerTick = 10f;

    [Tooltip("Применять ли урон (true только на серверном экземпляре)")]
    [SerializeField] private bool applyDamage = true;

    [Header("Источники / Команда")]
    [Tooltip("Владелец зоны (используется как источник урона и для проверки союзников)")]
    [SerializeField] private Unit owner;

    [Header("Настройки тика")]
    [Tooltip("Наносить мгновенный урон при входе в зону (до первого тика)")]
    [SerializeField] private bool damageOnEnter = true;

    [Tooltip("Интервал проверки входа новых целей между тиками, сек (используется если damageOnEnter включён)")]
    [SerializeField] private float enterCheckInterval = 0.05f;

    [Tooltip("Запас по высоте при поиске целей (чтобы покрыть разницу Y между аурой и пивотом моба)")]
    [SerializeField] private float queryHeightPadding = 2f;

    [Tooltip("Если включено, период тика берётся из кулдауна оружия вместо TickPeriod")]
    [SerializeField] private bool useWeaponCooldownAsTickPeriod;

    [Tooltip("Период тика урона, сек")]
    [SerializeField]private float TickPeriod = 0.5f;

    [Tooltip("Максимальное число целей, получающих урон за один кадр (распределяет нагрузку тика по кадрам)")]
    [SerializeField] private int maxDamagePerFrame = 50;

    [Header("VFX перед тиком")]
    [Tooltip("Дополнительные VFX, проигрываемые перед каждым тиком урона")]
    [SerializeField] private MoreMountains.Feedbacks.MMF_Player preTickVFX;

    [Tooltip("За сколько секунд до тика запускать preTickVFX")]
    [SerializeField] private float preTickVfxLeadTime = 0.1f;

    [Header("Ограничения вращения")]
    [Tooltip("Если включено, фиксирует глобальный поворот по Y, чтобы аура не вращалась вместе с родителем")]
    [SerializeField] private bool LockGlobalYRotation = true;

    [Header("Привязка к владельцу")]
    [Tooltip("Если включено, после получения позиции/поворота от владельца аура отцепляется и остаётся на месте")]
    [SerializeField] private bool DetachFromOwner;

    [Tooltip("Если включено, после отцепления аура проецируется на землю; если выключено — остаётся на уровне создания с сохранением оффсета")]
    [SerializeField] private bool snapToTerrain = true;

    [Tooltip("Маска слоёв террейна для проекции ауры (используется при DetachFromOwner)")]
    [SerializeField] private LayerMask terrainSnapMask;

    [Tooltip("Высота начала луча для проекции на террейн (используется при DetachFromOwner)")]
    [SerializeField] private float terrainRayHeight = 100f;

    /// <summary>
    /// Targets found by the latest query; enter damage fires only when a target is newly added
    /// here, and a target that leaves and re-enters is hit again.
    /// </summary>
    private readonly HashSet<IDamageable> _inside = new HashSet<IDamageable>();
    private readonly List<IDamageable> _gathered = new List<IDamageable>(32);
    private readonly List<IDamageable> _removeBuffer = new List<IDamageable>(32);
    /// <summary>
    /// Tick queue: filled by TickDamage and consumed from _pendingIndex by DrainPendingDamage; an
    /// index equal to Count means the queue is drained.
    /// </summary>
    private readonly List<IDamageable> _pendingDamage = new List<IDamageable>(32);

    private int _pendingIndex;

    private float _nextTickTime;
    private float _nextEnterCheckTime;
    private float _endTime;
    private bool _initialized;
    private float _lockedGlobalYRotation;
    private Vector3 _initialLocalEuler;
    /// <summary>
    /// Ensures the pre-tick effect plays once per tick cycle; cleared when the tick fires.
    /// </summary>
    private bool _preTickVfxFired;

    /// <summary>
    /// Radius is clamped to at least 0.1 and damage to zero or more.
    /// </summary>
    private void Activate(Unit ownerUnit, float radius, float duration, float damagePerTick, bool applyDamage, float weaponCooldown = -1f)
    {
        this.owner          = ownerUnit;
        this.radius         = Mathf.Max(0.1f, radius);
        this.duration       = duration;
        this.damagePerTick  = Mathf.Max(0f, damagePerTick);
        this.applyDamage    = applyDamage;

        // Only a positive cooldown overrides the period, so the default -1 keeps the current
        // TickPeriod.
        if (useWeaponCooldownAsTickPeriod && weaponCooldown > 0f)
        {
            TickPeriod = weaponCooldown;
        }

        // Occupancy is cleared first so the refresh below treats every target already in range as
        // a new entrant and, with damageOnEnter, hits it at once; SetupTimers must follow the
        // TickPeriod override because it schedules the first tick from it.
        ClearInsideTargets();
        SetupVfxScale();
        SetupTimers();
        _initialized = true;

        // Первый слепок целей — чтобы можно было сразу наносить урон или замерить занятость.
        RefreshTargets();
    }

    /// <summary>
    /// Запуск ауры.
    /// weaponCooldown > 0 используется как период тика, если useWeaponCooldownAsTickPeriod включён;
    /// иначе TickPeriod остаётся из Inspector.
    /// </summary>
    public void LaunchAura(IDamageSource source, Unit ownerUnit, float radius, float duration, float damagePerTick,
        bool applyDamage, float weaponCooldown = -1f)
    {
        // The source is stored before Activate because Activate's first refresh can already call
        // ApplyDamageToTarget, which uses sourceWeapon.
        sourceWeapon = source;
        DetachFromOwnerIfNeeded();
        // Runs after detaching so the launch effect uses the final, possibly ground-snapped,
        // position.
        PlayLaunchVfx(transform.position, duration);
        Activate(ownerUnit, radius, duration, damagePerTick, applyDamage, weaponCooldown);
    }

    /// <summary>
    /// Обновить параметры ауры в runtime (радиус, урон и т.д.).
    /// weaponCooldown используется как период тика, если useWeaponCooldownAsTickPeriod включён;
    /// иначе TickPeriod остаётся из Inspector. VFX масштабируется под новый радиус.
    /// </summary>
    public void UpdateParameters(float radius, float duration, float damagePerTick, bool applyDamage,
        float weaponCooldown = -1f)
    {
        // Same clamps as Activate; timers and occupancy are left untouched, so a new TickPeriod
        // takes effect only once the next tick reschedules itself.
        this.radius = Mathf.Max(0.1f, radius);
        this.duration = duration;
        this.damagePerTick = Mathf.Max(0f, damagePerTick);
        this.applyDamage = applyDamage;

        if (useWeaponCooldownAsTickPeriod && weaponCooldown > 0f)
        {
            TickPeriod = weaponCooldown;
        }
        SetupVfxScale();
    }

    private void Awake()
    {
        // Caches the spawn pose so LateUpdate's rotation lock has values even before launch.
        SetupVfxScale();
        CacheRotationLocks();
    }

    private void DetachFromOwnerIfNeeded()
    {
        // Only acts while the aura still has a parent, so a second launch on an already detached
        // instance skips this.
        if (!DetachFromOwner || transform.parent == null)
        {
            return;
        }
        Vector3 storedScale = transform.localScale;
        transform.SetParent(null, worldPositionStays: true);
        // SetParent with worldPositionStays folds the parent's scale into localScale; restoring it
        // keeps the aura's own numbers, e.g. local 1 under a parent of scale 2 would otherwise
        // become 2.
        transform.localScale = storedScale;

        if (snapToTerrain)
            SnapToTerrain();
        // Re-cached after detaching and snapping so the Y lock holds the new pose, not the
        // parented one.
        CacheRotationLocks();
    }

    private void SnapToTerrain()
    {
        if (terrainSnapMask.value == 0)
        {
            return;
        }
        // The ray starts terrainRayHeight above the aura and runs twice that far, covering ground
        // from that height above down to the same depth below; with 100 it spans y+100 to y-100.
        // Triggers are ignored.
        if (Physics.Raycast(transform.position + Vector3.up * terrainRayHeight, Vector3.down,
            out RaycastHit hit, terrainRayHeight * 2f, terrainSnapMask, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point;
            // The cross product of right and the surface normal gives a forward direction lying on
            // the slope; when right is nearly parallel to the normal the product vanishes, so
            // world right is used instead.
            Vector3 projectedForward = Vector3.Cross(transform.right, hit.normal);
            if (projectedForward.sqrMagnitude < 0.001f)
            {
                projectedForward = Vector3.Cross(Vector3.right, hit.normal);
            }
            transform.rotation = Quaternion.LookRotation(projectedForward, hit.normal);
        }
    }

    private void CacheRotationLocks()
    {
        _initialLocalEuler = transform.localEulerAngles;
        _lockedGlobalYRotation = transform.rotation.eulerAngles.y;
    }

    private void SetupTimers()
    {
        // A non-positive duration makes the aura endless. Otherwise, at time 10 with duration 5 it
        // ends at 15, and with TickPeriod 0.5 the first tick lands at 10.5.
        if (duration <= 0f)
        {
            _endTime = float.MaxValue;
        }
        else
        {
            _endTime = Time.time + duration;
        }

        _nextTickTime = Time.time + TickPeriod;
        _nextEnterCheckTime = Time.time + enterCheckInterval;
    }

    private void Update()
    {
        if (!_initialized)
        {
            return;
        }

        // Expiry is checked first, so no damage or effects happen on or after the end time.
        if (Time.time >= _endTime)
        {
            ReturnToPool();
            return;
        }

        // Между тиками опрашиваем сетку на предмет входа новых целей.
        if (damageOnEnter && Time.time >= _nextEnterCheckTime)
        {
            CheckNewEntrants();
            _nextEnterCheckTime = Time.time + enterCheckInterval;
        }

        // Fires on the first frame at or after lead seconds before the tick: next tick 12.0 with
        // lead 0.1 fires from 11.9 onward; a lead of 0 fires on the tick frame itself.
        if (!_preTickVfxFired && Time.time >= _nextTickTime - preTickVfxLeadTime)
        {
            PlayPreTickVfx();
            _preTickVfxFired = true;
        }

        if (Time.time >= _nextTickTime)
        {
            TickDamage();
            // Rescheduled from the current frame time, so a late frame shifts the schedule instead
            // of producing catch-up ticks.
            _nextTickTime = Time.time + TickPeriod;
            _preTickVfxFired = false;
        }

        // Runs every frame, including the tick frame, so the first batch of a tick lands
        // immediately.
        DrainPendingDamage();
    }

    private void LateUpdate()
    {
        // Runs in LateUpdate, after every Update, so it overrides rotation that parent movement
        // applied this frame.
        if (!LockGlobalYRotation)
        {
            return;
        }

        Vector3 localEuler = transform.localEulerAngles;
        // Local X/Z tilt is reset to the cached values first; global yaw is then forced to the
        // cached angle in world space.
        localEuler.x = _initialLocalEuler.x;
        localEuler.z = _initialLocalEuler.z;
        transform.localEulerAngles = localEuler;

        Vector3 globalEuler = transform.rotation.eulerAngles;
        globalEuler.y = _lockedGlobalYRotation;
        transform.rotation = Quaternion.Euler(globalEuler);
    }

    /// <summary>
    /// VFX ауры параметризован "диаметром", поэтому Size = radius*2.
    /// </summary>
    private void SetupVfxScale()
    {
        if (mainVFX != null)
        {
            // Called from Awake, Activate and UpdateParameters so effects track the radius; a
            // radius of 2 gives a scale of 4.
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                if (entry != null)
                {
                    entry.SetScale(radius * 2f);
                }
            }
        }
    }

    private void PlayPreTickVfx()
    {
        if (preTickVFX == null)
        {
            return;
        }
        preTickVFX.PlayFeedbacks();
    }

    private void CheckNewEntrants()
    {
        // The owner's team drives the enemy query, so without an owner nothing is tracked or hit.
        if (owner == null)
        {
            return;
        }

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position, radius, queryHeightPadding, owner.Team, _gathered);

        for (int i = 0; i < _gathered.Count; i++)
        {
            IDamageable target = _gathered[i];
            // Only a target newly added to _inside takes enter damage; one already inside waits
            // for the tick.
            if (_inside.Add(target))
            {
                ApplyDamageToTarget(target);
            }
        }

        // Те кто был, но больше не в радиусе — вычищаем.
        _removeBuffer.Clear();
        // List.Contains is linear, so this pass costs roughly the occupancy size times the
        // gathered count.
        foreach (IDamageable existing in _inside)
        {
            if (!_gathered.Contains(existing))
            {
                _removeBuffer.Add(existing);
            }
        }
        for (int i = 0; i < _removeBuffer.Count; i++)
        {
            _inside.Remove(_removeBuffer[i]);
        }
    }

    private void TickDamage()
    {
        // Refreshes occupancy even when applyDamage is false, so enter hits with their sound and
        // VFX still occur; a target first seen here receives its enter hit and then a queued tick
        // hit.
        RefreshTargets();

        if (!applyDamage)
        {
            return;
        }

        _pendingDamage.Clear();
        _pendingDamage.AddRange(_gathered);
        // Restarting at index 0 drops any targets the previous tick had not yet drained.
        _pendingIndex = 0;
    }

    /// <summary>
    /// Раздаёт урон выбранным целям порционно: не больше maxDamagePerFrame за кадр.
    /// Если за тик набралось больше, остаток доигрывает последующими кадрами.
    /// </summary>
    private void DrainPendingDamage()
    {
        if (_pendingIndex >= _pendingDamage.Count)
        {
            return;
        }

        int end = Mathf.Min(_pendingIndex + maxDamagePerFrame, _pendingDamage.Count);
        for (int i = _pendingIndex; i < end; i++)
        {
            ApplyDamageToTarget(_pendingDamage[i]);
        }
        _pendingIndex = end;
    }

    private void RefreshTargets()
    {
        // Cleared before the owner check so a missing owner leaves an empty list and the tick
        // queues nothing.
        _gathered.Clear();
        if (owner == null)
        {
            return;
        }

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position, radius, queryHeightPadding, owner.Team, _gathered);

        if (damageOnEnter)
        {
            for (int i = 0; i < _gathered.Count; i++)
            {
                IDamageable target = _gathered[i];
                if (_inside.Add(target))
                {
                    ApplyDamageToTarget(target);
                }
            }
        }
        else
        {
            // без урона при входе — просто кэшируем занятость зоны.
            for (int i = 0; i < _gathered.Count; i++)
            {
                _inside.Add(_gathered[i]);
            }
        }

        _removeBuffer.Clear();
        foreach (IDamageable existing in _inside)
        {
            if (!_gathered.Contains(existing))
            {
                _removeBuffer.Add(existing);
            }
        }
        for (int i = 0; i < _removeBuffer.Count; i++)
        {
            _inside.Remove(_removeBuffer[i]);
        }
    }

    private void ApplyDamageToTarget(IDamageable target)
    {
        // The cast to UnityEngine.Object uses Unity's overloaded equality, so destroyed objects
        // are rejected, and so is any damageable that is not a Unity object.
        if (target == null || target as Object == null || !target.IsAlive)
        {
            return;
        }
        // The ally check is skipped when there is no owner.
        if (owner != null && GameManager.isAlly(target.Team, owner.Team))
        {
            return;
        }
        if (applyDamage)
        {
            // Урон и AttackReported ставятся только на серверном экземпляре.
            if (sourceWeapon is WeaponDefinitionBase weaponDef)
            {
                weaponDef.ApplyDamageFromProjectile(target, damagePerTick);
                weaponDef.ReportAttackPerformed(target);
            }
        }
        // Хит-звук и VFX попадания проигрываются независимо от applyDamage.
        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
        PlayHitOnEnemyVfx(target);
    }

    private void OnDisable()
    {
        // Clearing occupancy on disable means a reused instance treats everything in range as a
        // new entrant.
        ClearInsideTargets();
    }

    private void OnDestroy()
    {
        ClearInsideTargets();
    }

    private void ClearInsideTargets()
    {
        _inside.Clear();
    }

    protected override void ResetState()
    {
        base.ResetState();
        _initialized        = false;
        _preTickVfxFired    = false;
        owner               = null;
        // Scale is reset because detaching preserves localScale, which could otherwise carry into
        // the next spawn.
        transform.localScale = Vector3.one;
        ClearInsideTargets();
        // Pending hits are dropped so a returned aura applies no leftover damage after reuse.
        _pendingDamage.Clear();
        _pendingIndex = 0;
    }
}
