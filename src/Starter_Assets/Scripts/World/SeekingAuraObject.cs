/*
 * Runs a ground-following damage zone that chases the nearest enemy and damages every damageable
 * unit inside its trigger sphere on a fixed tick. Optionally call Initialize before spawning.
 * OnNetworkSpawn fills in defaults if that call was skipped. The server then publishes the end
 * time, and clients copy it so their visuals can stop in step. Each Update starts the VFX once and
 * stops it two seconds before the end. Only the server then despawns the zone at its end time,
 * rescans for a target, moves, and ticks damage. Trigger callbacks keep the _inside set and its
 * Died subscriptions current.
 */
using System.Collections.Generic;
using DamageNumbersPro;
using FMODUnity;
using MoreMountains.Feedbacks;
using TorreTo;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
public class SeekingAuraObject : NetworkBehaviour, IDamageSource
{
    [Header("Зона урона")]
    [SerializeField, Tooltip("Триггерный SphereCollider зоны урона")] private SphereCollider sphere;
    [SerializeField] private MMF_Player vfx;
    /// <summary>
    /// Initialize clamps this to at least 0.1. It becomes the trigger sphere radius, and the VFX is
    /// scaled to twice this value, which is the diameter.
    /// </summary>
    [SerializeField, Tooltip("Радиус зоны урона")] private float radius = 2f;
    /// <summary>
    /// Used only when the server spawns the zone without a prior Initialize call. A value of zero
    /// or less makes the end time float.MaxValue, so the zone never expires.
    /// </summary>
    [SerializeField, Tooltip("Длительность существования по умолчанию (<=0 = бесконечно)")] private float defaultDuration = -1f;
    [SerializeField, Tooltip("Урон за тик")] private float damagePerTick = 10f;
    [SerializeField, Tooltip("Период тика урона, сек")] private float tickPeriod = 0.5f;
    /// <summary>
    /// TickDamage returns early when this is false. OnTriggerEnter applies its first-contact damage
    /// through ApplyDamageToTarget, which does not read this flag. TakeDamage is further gated by
    /// IsServer.
    /// </summary>
    [SerializeField, Tooltip("Применять ли урон (true только на серверном экземпляре)")] private bool applyDamage = true;
    [SerializeField, Tooltip("Маска слоёв целей")] private LayerMask targetMask = ~0;
    [SerializeField, Tooltip("Учитывать триггеры при поиске")] private bool includeTriggers = false;
    [SerializeField, Tooltip("Слои поверхности для привязки по высоте (Default + Terrain)")] private LayerMask surfaceMask;

    // Пул сущностей в зоне
    private readonly HashSet<IDamageable> _inside = new HashSet<IDamageable>();
    // Буферы, переиспользуемые между тиками, чтобы не выделять мусор каждые tickPeriod сек.
    private static readonly List<IDamageable> SnapshotBuffer = new List<IDamageable>(32);
    /// <summary>
    /// Both buffers are static, so every instance shares them. TickDamage clears them when it
    /// starts, so their contents only have meaning within a single call.
    /// </summary>
    private static readonly List<IDamageable> RemoveBuffer = new List<IDamageable>(32);

    [Header("Источники / Команда")]
    [SerializeField, Tooltip("Владелец объекта (для проверки союзников)")]
    private Unit owner;
    [SerializeField, Tooltip("Источник урона/звука (оружие, абилка и т.п.)")]
    private MonoBehaviour sourceProvider;

    [Header("VFX")]
    [SerializeField]private VFXType hitOnEnemyVFX;
    [SerializeField, Tooltip("Только для редактора: автоматически выделять созданный VFX объект в Inspector во время Play Mode")]
    private bool debugSelectSpawnedVfxInEditor;

    /// <summary>
    /// Holds the lifetime in seconds. Only the server may write it. Everyone may read it, and the
    /// spawned VFX takes its lifetime from this value.
    /// </summary>
    private readonly NetworkVariable<float> duration = new NetworkVariable<float>(
        -1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Starts at float.MaxValue, which means the zone never ends, until the server writes a real
    /// end time in SetupTimers.
    /// </summary>
    private readonly NetworkVariable<float> _serverEndTimeNet = new NetworkVariable<float>(
        float.MaxValue,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    [Header("Поиск цели")]
    [SerializeField, Tooltip("Дальность поиска цели")] private float searchRange = 10f;
    [SerializeField, Tooltip("Интервал сканирования, сек")] private float scanInterval = 0.2f;
    [SerializeField, Tooltip("Сохранять текущую цель, пока она в расширенном радиусе")] private bool stickToCurrentTarget = true;
    [SerializeField, Tooltip("Множитель радиуса удержания текущей цели")] private float stickinessMultiplier = 1.25f;
    [SerializeField, Tooltip("Множитель радиуса предварительного захвата")] private float preAcquireMultiplier = 1.0f;
    /// <summary>
    /// With searchRange 10, elite units get priority within 7.5, while plain targets are accepted
    /// out to the full pre-capture radius.
    /// </summary>
    private const float ElitePriorityRangeFactor = 0.75f;

    [Header("Движение")]
    [SerializeField, Tooltip("Скорость перемещения к цели")] private float moveSpeed = 6f;
    [SerializeField, Tooltip("Остановиться, если ближе этой дистанции к цели")] private float stopDistance = 0.35f;
    [SerializeField, Tooltip("Время плавного разгона/замедления, сек")] private float speedBlendDuration = 1.0f;
    [SerializeField, Tooltip("Поворачивать объект в сторону движения по XZ")] private bool rotateToMoveDirection = true;
    [SerializeField, Tooltip("Высота старта луча вниз для привязки к поверхности")] private float surfaceRayHeight = 4f;
    [SerializeField, Tooltip("Дальность луча вниз для привязки к поверхности")] private float surfaceRayDistance = 16f;

    // Внутреннее состояние
    private IDamageable _currentTarget;
    /// <summary>
    /// These times are on the session clock from GetSessionElapsedTime, not raw frame time.
    /// </summary>
    private float _nextTickTime;
    private float _nextScanTime;
    private float _endTime;
    private float _currentMoveSpeed;
    private bool _initialized;
    private bool _stopVfxTriggered;
    /// <summary>
    /// Set when the current target dies, so the next server Update rescans at once instead of
    /// waiting for _nextScanTime.
    /// </summary>
    private bool _forceScanRequested;
    /// <summary>
    /// Cleared on spawn, on timer setup and on disable, so the tornado VFX is spawned again the
    /// next time Update runs.
    /// </summary>
    private bool vfxPlayed;

    public string SourceName => "Tornado";
    public Unit SourceUnit => owner;
    /// <summary>
    /// A zone without an owner reports PlayerTeam.None.
    /// </summary>
    public PlayerTeam Team => owner != null ? owner.Team : PlayerTeam.None;

    void Awake()
    {
        EnsureSurfaceMask();
        InitializeCollider();
    }

    /// <summary>
    /// Clamps radius to at least 0.1 and damage to at least 0. It drops any old target and the
    /// inside set, resizes the collider, and restarts the timers. Setting _initialized stops
    /// OnNetworkSpawn from overwriting duration with defaultDuration.
    /// </summary>
    public void Initialize(Unit ownerUnit, float radius, float duration, float damagePerTick)
    {
        owner = ownerUnit;
        this.radius = Mathf.Max(0.1f, radius);
        this.duration.Value = duration;
        this.damagePerTick = Mathf.Max(0f, damagePerTick);

        SetCurrentTarget(null);
        ClearInsideTargets();
        InitializeCollider();
        SetupTimers();
        _initialized = true;
    }

    private void EnsureSurfaceMask()
    {
        // Если маска не настроена в инспекторе, ставим дефолт.
        if (surfaceMask.value != 0) return;
        surfaceMask = LayerMask.GetMask("Default", "Terrain");
    }

    private void InitializeCollider()
    {
        // Uses the assigned collider first, then one already on the object, and only adds a new
        // one when neither exists.
        if (sphere == null)
            sphere = GetComponent<SphereCollider>();

        if (sphere == null)
            sphere = gameObject.AddComponent<SphereCollider>();

        // Must be a trigger, because targets are tracked through OnTriggerEnter and OnTriggerExit
        // rather than through collisions.
        sphere.isTrigger = true;
        sphere.radius = radius;
    }

    private void SetupTimers()
    {
        float now = GetSessionElapsedTime();
        float dur = duration.Value;
        // For example, a duration of 5 at now = 100 gives an end time of 105. A duration of 0 or
        // less gives float.MaxValue.
        _endTime = dur <= 0f ? float.MaxValue : now + dur;
        // The first tick is one period after setup, not immediate. The 0.01 floor keeps a zero
        // period from firing a tick every frame.
        _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);
        _nextScanTime = now;
        _currentMoveSpeed = 0f;
        _stopVfxTriggered = false;
        _forceScanRequested = false;
        vfxPlayed = false;

        // Сервер публикует время смерти, чтобы локальные клиенты тоже могли дожигать VFX.
        if (IsServer)
            _serverEndTimeNet.Value = _endTime;
    }

    private void PrepareVfxForReuse()
    {
        // The lifetime matches the zone duration, and the scale vector is the diameter. For
        // example, radius 2 gives a scale of (4, 4, 4).
        vfx = VFXSpawner.I.SpawnVFX(
            VFXType.HelmaTornadoVFX,
            transform,
            Vector3.zero,
            duration.Value,
            new Vector3(radius, radius, radius) * 2
        ).GetComponent<MMF_Player>();

        vfx.gameObject.SetActive(true);
    }

    // ===== NetworkBehaviour lifecycle =====
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Keeps the local _endTime in step whenever the server changes the published end time.
        _serverEndTimeNet.OnValueChanged += OnServerEndTimeChanged;

        // Сервер уже может иметь проставленные поля до спавна (если использовался Initialize).
        if (IsServer)
        {
            // Only reached when Initialize was not called before spawning.
            if (!_initialized)
            {
                duration.Value = defaultDuration;
                SetupTimers();
                _initialized = true;
            }
        }

        // Подтягиваем состояние и запускаем локальные визуалы/таймеры на клиентах.
        if (!IsServer)
        {
            // Clients never run SetupTimers. Their end time comes from the server, and after that
            // from OnServerEndTimeChanged.
            _endTime = _serverEndTimeNet.Value;
            _initialized = true;
            vfxPlayed = false;
        }
    }

    public override void OnNetworkDespawn()
    {
        _serverEndTimeNet.OnValueChanged -= OnServerEndTimeChanged;
        SetCurrentTarget(null);
        base.OnNetworkDespawn();
    }

    private void OnServerEndTimeChanged(float previousValue, float newValue)
    {
        _endTime = newValue;
    }

    // ===== Update loop =====
    void Update()
    {
        if (!_initialized)
            return;

        // Runs on every instance, so clients also spawn the tornado VFX and the ability VFX on the
        // owner.
        if (!vfxPlayed)
        {
            PrepareVfxForReuse();
            if (owner != null)
                VFXSpawner.I.SpawnVFX(VFXType.HelmaAbilityVFX, owner.transform, Vector3.zero);

            vfxPlayed = true;
        }

        float now = GetSessionElapsedTime();

        // Stops feedbacks two seconds before the end. With an end time of 105, they stop at 103.
        // Endless zones skip this check.
        if (!_stopVfxTriggered && _endTime < float.MaxValue && now >= _endTime - 2f)
        {
            vfx?.StopFeedbacks();
            _stopVfxTriggered = true;
        }

        // Everything below is authoritative: despawn, targeting, movement and damage happen only
        // on the server.
        if (!IsServer)
            return;

        // Таймаут жизни: на сервере гасим объект.
        if (now >= _endTime)
        {
            // Passing true destroys the object after despawn. The return skips the rest of the
            // frame on an object that is going away.
            NetworkObject.Despawn( /* destroy after despawn */ true);
            return;
        }

        // Сканирование с интервалом
        if (_forceScanRequested || now >= _nextScanTime)
        {
            // Clears the flag first, so a forced scan also resets the normal interval. The 0.02
            // floor limits how often scans can run.
            _forceScanRequested = false;
            ScanForTarget();
            _nextScanTime = now + Mathf.Max(0.02f, scanInterval);
        }

        // Движение к цели (сервер — источник истины, клиенты видят позицию через NetworkObject)
        MoveTowardsTarget();

        // Тик урона по времени
        if (now >= _nextTickTime)
        {
            TickDamage();
            _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);
        }
    }

    private float GetSessionElapsedTime()
    {
        SessionTimerService session = SessionTimerService.I;
        if (session != null)
            return session.ElapsedTime;
        // Falls back to Unity time when no session timer exists. Times stored from one clock are
        // then compared against that same clock.
        return Time.time;
    }

    // ===== Target search & movement =====
    private void MoveTowardsTarget()
    {
        // Плавно меняем скорость у цели/без цели
        float targetSpeed = Mathf.Max(0f, moveSpeed);
        // The floor of 0.01 keeps the division below from blowing up when the blend duration is 0.
        float blend = Mathf.Max(0.01f, speedBlendDuration);
        bool hasValidTarget = IsValidTarget(_currentTarget);
        bool targetIsInside = hasValidTarget && _inside.Contains(_currentTarget);
        // Wants full speed only while the target is valid and not yet inside the trigger. A target
        // inside the zone, or no target, brings the speed down to 0.
        float desiredSpeed = (hasValidTarget && !targetIsInside) ? targetSpeed : 0f;

        // The same rate is used to speed up and to slow down. With speed 6 and blend 1, the change
        // is 6 units per second squared, so full speed is reached in 1 second.
        float accel = (targetSpeed / blend);
        _currentMoveSpeed = Mathf.MoveTowards(_currentMoveSpeed, desiredSpeed, accel * Time.deltaTime);

        // While a target is inside, the speed is still above 0 and shrinking, so the zone keeps
        // coasting toward it until the speed falls below 0.001.
        if (!hasValidTarget || _currentMoveSpeed <= 0.001f)
            return; // остаёмся на месте (без цели/цель внутри радиуса или скорость на нуле)

        Vector3 targetPos = DamageableAimPoint.Get(_currentTarget);
        Vector3 pos = transform.position;
        // Height is ignored, so the chase happens on the XZ plane and the height comes from
        // SnapToSurface.
        Vector3 toTarget = new Vector3(targetPos.x - pos.x, 0f, targetPos.z - pos.z);

        // Если почти на месте — стоим
        if (toTarget.sqrMagnitude <= stopDistance * stopDistance)
            return;

        // The step is speed times frame time. At speed 6 and 60 fps, that is 0.1 units per frame.
        Vector3 dir = toTarget.normalized;
        Vector3 next = pos + dir * _currentMoveSpeed * Time.deltaTime;

        // Привязка к поверхности
        next = SnapToSurface(next);
        transform.position = next;

        // Поворот по направлению движения
        if (rotateToMoveDirection)
        {
            Vector3 faceDir = new Vector3(dir.x, 0f, dir.z);
            if (faceDir.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.LookRotation(faceDir);
        }
    }

    private Vector3 SnapToSurface(Vector3 worldPosition)
    {
        int mask = surfaceMask.value;
        if (mask == 0) return worldPosition;

        // Лучом вниз ищем точку на зоне Default/Terrain (провалы: дом, подземелье).
        Vector3 origin = worldPosition + Vector3.up * Mathf.Max(0.1f, surfaceRayHeight);
        // With the defaults, the ray starts 4 above the point and runs 20 down, so it finds ground
        // up to 16 below the point. The 0.5 floor keeps the ray from being too short.
        float maxDist = Mathf.Max(0.5f, surfaceRayHeight + surfaceRayDistance);

        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, maxDist, mask, QueryTriggerInteraction.Ignore))
        {
            worldPosition.y = hit.point.y;
        }
        // Если луч никуда не попал — оставляем прежний Y (не трогаем).

        return worldPosition;
    }

    private void ScanForTarget()
    {

        // Предварительный захват до входа во внутреннюю дистанцию атаки
        float preCaptureRadius = Mathf.Max(0.1f, searchRange) * Mathf.Max(1f, preAcquireMultiplier);

        // 1) Если текущая цель валидна и “удерживается” — оставляем её
        if (stickToCurrentTarget && IsValidTarget(_currentTarget))
        {
            // Including preAcquireMultiplier keeps the hold radius at least as large as the
            // capture radius. With searchRange 10 and multipliers 1.25 and 1.0, a target is held
            // out to 12.5 but only captured within 10.
            float keepRadius = Mathf.Max(0.1f, searchRange) * Mathf.Max(1f, stickinessMultiplier, preAcquireMultiplier);
            float keepSqr = keepRadius * keepRadius;
            // This distance is measured in 3D, including height, while movement measures only on
            // XZ.
            float distSqr = (DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude;
            if (distSqr <= keepSqr)
                return;

            // Цель ушла за предварительный радиус — отпускаем
            SetCurrentTarget(null);
        }

        // 2) Ищем новую цель в радиусе предварительного захвата
        PlayerTeam ownerTeam = owner != null ? owner.Team : PlayerTeam.None;
        float eliteRange = Mathf.Max(0.1f, searchRange) * ElitePriorityRangeFactor;
        // May return null. SetCurrentTarget then leaves the zone without a target, and it slows to
        // a stop.
        SetCurrentTarget(SpatialGridQuery.FindNearestEnemyWithElitePriority(
            transform.position, preCaptureRadius, eliteRange, ownerTeam));
    }

    // ===== Damage tick =====
    private void SetCurrentTarget(IDamageable newTarget)
    {
        // Skips the work when the target is unchanged, so the Died handler is never subscribed
        // twice.
        if (ReferenceEquals(_currentTarget, newTarget))
            return;

        if (_currentTarget != null)
            _currentTarget.Died -= OnCurrentTargetDied;

        _currentTarget = newTarget;

        if (_currentTarget != null)
            _currentTarget.Died += OnCurrentTargetDied;
    }

    private void OnCurrentTargetDied(IDamageable deadTarget)
    {
        // Ignores a late Died event from a target that has already been replaced.
        if (!ReferenceEquals(_currentTarget, deadTarget))
            return;

        SetCurrentTarget(null);
        _forceScanRequested = true;
    }

    private bool IsValidTarget(IDamageable dmg)
    {
        // The cast to UnityEngine.Object lets Unity's overloaded equality treat a destroyed
        // component as null, which a plain null check would miss.
        if (dmg == null || (Object)dmg == null) return false;

        if (!dmg.IsAlive)
            return false;

        Unit owner = dmg.Owner;
        if (owner == null)
            return false;
        GameObject targetObject = owner.gameObject;
        if (targetObject == null || !targetObject.activeInHierarchy)
            return false;
        return true;
    }

    private void TickDamage()
    {
        if (!applyDamage)
            return;

        if (_inside.Count == 0)
            return;

        // Invalid entries are gathered first and removed after the loop, because a HashSet cannot
        // be changed while it is being enumerated.
        var snapshot = SnapshotBuffer;
        var toRemove = RemoveBuffer;
        snapshot.Clear();
        toRemove.Clear();

        foreach (var dmg in _inside)
        {
            if (!IsValidInsideTarget(dmg))
                toRemove.Add(dmg);
            else
                snapshot.Add(dmg);
        }

        for (int i = 0; i < toRemove.Count; i++)
            RemoveDamageable(toRemove[i]);

        // Damage is applied from the copy. A Died handler that edits _inside during TakeDamage
        // therefore cannot disturb the enumeration.
        for (int i = 0; i < snapshot.Count; i++)
            ApplyDamageToTarget(snapshot[i]);

        toRemove.Clear();
    }

    private bool IsValidInsideTarget(IDamageable dmg)
    {
        if (dmg == null || (Object)dmg == null) return false;
        if (!dmg.IsAlive) return false;
        Unit owner = dmg.Owner;
        if (owner == null) return false;
        GameObject ownerObject = owner.gameObject;
        if (ownerObject == null || !ownerObject.activeInHierarchy) return false;
        return true;
    }

    private void ApplyDamageToTarget(IDamageable target)
    {
        if (target == null || (Object)target == null || !target.IsAlive)
            return;

        // Allies are filtered only when an owner exists. An ownerless zone damages every team.
        if (owner != null && GameManager.isAlly(target.Team, owner.Team))
            return;

        // Hit sound and hit VFX run on every instance that gets this far, but health changes only
        // on the server.
        if (IsServer)
            target.TakeDamage(damagePerTick, this);

        PlayHitSound(DamageableAimPoint.Get(target));
        PlayHitOnEnemyVfx(target);
    }

    private void PlayHitOnEnemyVfx(IDamageable damageable)
    {
        if (hitOnEnemyVFX == VFXType.None)
            return;

        if (damageable == null)
            return;

        Unit owner = damageable.Owner;
        if (owner == null)
            return;

        UnitVFXModule vfxModule = owner.VFXModule;
        if (vfxModule == null)
            return;

        try
        {
            // Passes -1 for both trailing arguments. A MissingReferenceException from a unit being
            // torn down is swallowed, so the damage tick carries on.
            vfxModule.PlayVFX(hitOnEnemyVFX, -1f, -1f);
        }
        catch (MissingReferenceException) { }
    }

    // ===== Trigger tracking =====
    void OnTriggerEnter(Collider other)
    {
        // Checks the layer bit first, so colliders outside targetMask never reach the unit lookup.
        if (!IsTargetLayer(other.gameObject.layer)) return;

        Unit owner = UnitManager.GetUnitByCollider(other);
        if (owner == null) return;

        IDamageable dmg = owner.Damageable;
        if (dmg == null)
            return;

        // Add returns false when the damageable is already tracked, for example when a second
        // collider of the same unit enters. This prevents double first-contact damage.
        if (!_inside.Add(dmg))
            return;

        // Подписка гарантирует удаление даже если коллайдер не успел сигнализировать OnTriggerExit.
        dmg.Died -= RemoveDamageable;
        // Removing before adding keeps at most one RemoveDamageable subscription per target.
        dmg.Died += RemoveDamageable;

        // Первый контакт — сразу наносим урон
        ApplyDamageToTarget(dmg);
    }

    void OnTriggerExit(Collider other)
    {
        if (!IsTargetLayer(other.gameObject.layer)) return;

        // The null-conditional operator handles a collider that maps to no unit.
        IDamageable dmg = UnitManager.GetUnitByCollider(other)?.Damageable;
        if (dmg == null)
            return;

        dmg.Died -= RemoveDamageable;
        // Unsubscribing together with removal means a later death of that unit no longer reaches
        // this zone.
        _inside.Remove(dmg);
    }

    private void RemoveDamageable(IDamageable dmg)
    {
        if (dmg != null)
            dmg.Died -= RemoveDamageable;
        _inside.Remove(dmg);      // HashSet.Remove безопасен при повторных вызовах.
    }

    private bool IsTargetLayer(int layer)
    {
        // Tests one bit of the mask. For example, layer 8 checks the bit with value 256.
        return (targetMask.value & (1 << layer)) != 0;
    }

    void OnDisable()
    {
        vfx?.StopFeedbacks();
        // Reset so that enabling the object again spawns a fresh tornado VFX in Update.
        vfxPlayed = false;
        SetCurrentTarget(null);
        ClearInsideTargets();
    }

    public override void OnDestroy()
    {
        // Clears the target and the inside set, so the targets' Died events keep no handlers that
        // point at this destroyed object.
        SetCurrentTarget(null);
        ClearInsideTargets();
        base.OnDestroy();   // NetworkBehaviour -> MonoBehaviour
    }

    private void ClearInsideTargets()
    {
        if (_inside.Count == 0)
            return;

        // Each tracked target is unsubscribed before the set is emptied. Otherwise the handlers
        // would stay attached with no entry left to reach them.
        foreach (var dmg in _inside)
            if (dmg != null)
                dmg.Died -= RemoveDamageable;

        _inside.Clear();
    }

    public void PlayAttackSound()
    {
    }

    public void PlayHitSound(Vector3? position = null)
    {
    }
}
