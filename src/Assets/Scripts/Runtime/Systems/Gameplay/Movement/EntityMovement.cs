using UnityEngine;
using Pathfinding;
using Unity.Netcode;

/// <summary>
/// Обёртка над <see cref="FollowerEntity"/> (DOTS A* Pathfinding Pro).
/// Реализует <see cref="IMovementModule"/> — Root может использовать её вместо обычной NavMesh-версии.
///
/// <para><b>Зачем отдельный модуль:</b> путевая навигация юнитов. Скорость берётся из
/// <see cref="IStatsModule.MovementSpeed"/>, чтобы баффы мгновенно применялись
/// через штатную Stats-подписку (CY071 RULE 0071).</para>
///
/// <para><b>Сетевая модель:</b> команды <c>Follow</c>/<c>MoveTo</c>/<c>Stop</c>/<c>Maxspeed</c>
/// выполняются на сервере и рассылаются через RPC на все клиенты, где <c>FollowerEntity</c> существует.
/// Сервер авторитетен: периодическая коррекция позиции остаётся.</para>
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(FollowerEntity))]
public class EntityMovement : NetworkBehaviour, IMovementModule, IUnitModule
{
    private Unit _owner;
    private IStatsModule _stats;
    [Header("Visual / Ground Tilt")]
    // Визуальная модель юнита. Если не назначена, тильт не выполняется.
    public Transform MeshRoot;

    // Smooth tilt of MeshRoot to match terrain normal. Simulation is unaffected.
    public bool TiltMeshToGround = false;

    private FollowerEntity ai;

    public float MeshTiltSharpness = 10f;

    private Transform _followTarget;
    private Vector3   _followOffset;

    private Vector3?  _pendingDestination;
    private float?    _pendingMaxSpeed;

    // Rotation lock: freezes transform.rotation at end of LateUpdate.
    // Used during charge abilities so NPA Spin / Rootmotion cannot rotate the unit.
    private bool      _rotationLocked;
    private Quaternion _lockedRotation;

    // ECS companion component — holds the current combat pursue target as a direct managed reference.
    // READ by CombatFollowControllerSystem.
    // WRITTEN by SetCombatTarget() from main thread.
    // Managed object: zero overhead when target is null (CY080 RULE 0074).
    private CombatFollowTarget _combatFollowTarget;
    private bool _combatFollowAdded;

    // Last transform synced to remote clients via FollowCommandClientRpc.
    // Used by SetCombatTarget() to skip redundant RPCs when the target hasn't changed.
    private Transform _lastSyncedCombatTarget;

    /// <summary>Базовая скорость юнита из <see cref="IStatsModule"/>.</summary>
    public float BaseMoveSpeed   => _stats.MovementSpeed;
    /// <summary>Скорость спринта = базовая × 1.5.</summary>
    public float SprintMoveSpeed => _stats.MovementSpeed * 1.5f;

    /// <summary>Текущая скорость из кэша FollowerEntity.velocity. Без прямых обращений к AI.</summary>
    public float CurrentSpeed => _cachedVelocity.magnitude;

    private void Awake() { ai = GetComponent<FollowerEntity>(); }

    /// <summary>Кэшированное направление движения. Обновляется из FollowerEntity.velocity.</summary>
    private Vector3 _cachedVelocity;

    public bool IsMoving
    {
        get
        {
            var v = _cachedVelocity;
            return v.x * v.x + v.z * v.z > 0.01f;
        }
    }

    /// <summary>
    /// Серверная телепортация: позиция → FollowerEntity.position + RPC на все клиенты.
    /// Всегда использовать вместо прямого transform.position = ... когда объект спавнен в сети.
    /// Путь при телепортации не сбрасывается.
    /// </summary>
    public void Teleport(Vector3 position)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.IsDead) return;

        ai.Teleport(position, false);
        TeleportClientRpc(position);
    }

    [Rpc(SendTo.NotServer)]
    private void TeleportClientRpc(Vector3 position)
    {
        if (ai.entityExists)
            ai.Teleport(position, false);
        _correctionOffset = Vector3.zero; // cancel lerp: entity was snapped
    }

    // -------------------- NetworkBehaviour lifecycle --------------------

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // AI stays enabled on all machines.
        ai.enabled = true;

        // Sync entity transform to current logical position on spawn.
        if (ai.entityExists)
            ai.Teleport(transform.position, false);

        // Reset pending state on spawn (respawn / pool reuse).
        _pendingDestination = null;
        _pendingMaxSpeed    = null;
        _correctionOffset   = Vector3.zero;
        _knockbackVelocity  = Vector3.zero;
        _isKnockedBack      = false;
        _knockbackSimResumeTime = 0f;
        _pullForce          = 0f;
        _isPulled           = false;
        _pullExpireTime     = 0f;
        if (ai.entityExists) ai.isStopped = false;

        _combatFollowTarget = null;
        _combatFollowAdded  = false;
        _lastSyncedCombatTarget = null;

        _needsInitialSync   = false;

        if (IsServer)
        {
            ApplySpeedFromStats();
            // Stagger correction timer across units to avoid all firing on the same frame.
            _nextCorrectionTime = Time.time + GetCorrectionInterval() + Random.Range(0f, GetCorrectionInterval());
            _needsInitialSync = true;
        }

        if (!IsServer)
            MobSyncManager.I?.RegisterCorrectable(NetworkObjectId, ApplyPositionCorrection);
    }

    private void Update()
    {
        if (ai.entityExists) _cachedVelocity = ai.velocity;

        if (_owner != null && _owner.IsDead)
        {
            // Freeze follower.
            if (ai.enabled) ai.enabled = false;
            return;
        }

        // MaxSpeed/Move use _pending* because the entity may not exist yet when they are requested.
        if (ai.entityExists)
        {
            if (IsServer && _needsInitialSync)
            {
                _needsInitialSync = false;
                // Always send initial position on server spawn — joining clients need it to place
                // the FollowerEntity at the unit's spawn position before the mob starts moving.
                TeleportClientRpc(ai.position);
            }
            if (_pendingMaxSpeed.HasValue)
            {
                ai.maxSpeed = _pendingMaxSpeed.Value;
                _pendingMaxSpeed = null;
            }
            if (_pendingDestination.HasValue)
            {
                ai.destination = _pendingDestination.Value;
                _pendingDestination = null;
            }

            // ECS companion — added once after entity is spawned.
            // Main thread writes .target on SetCombatTarget/ClearCombatTarget;
            // CombatFollowControllerSystem reads it.
            if (IsServer && !_combatFollowAdded)
            {
                _combatFollowTarget = new CombatFollowTarget();
                ai.world.EntityManager.AddComponentObject(ai.entity, _combatFollowTarget);
                _combatFollowAdded = true;
            }
        }

        // Следование за целью: обновляем destination, если цель сместилась
        if (_followTarget != null)
        {
            Vector3 dest = _followTarget.position + _followOffset;
            if (Vector3.Distance(ai.position, dest) > 0.2f)
            {
                if (ai.entityExists) ai.destination = dest;
                else _pendingDestination = dest;
            }
        }

        // Периодическая коррекция позиции (только сервер, раз в CorrectionInterval секунд)
        if (IsServer && Time.time >= _nextCorrectionTime && ai.entityExists)
        {
            _nextCorrectionTime = Time.time + GetCorrectionInterval();
            MobSyncManager.I?.QueueCorrection(NetworkObjectId, ai.position);
        }

        // Клиент: плавная интерполяция correction offset → CorrectionSharpness
        // Exponential decay: frame-rate independent, symmetric approach from both sides.
        // After 1/CorrectionSharpness seconds ~37% of error remains, after 5/sharpness ~0.7%.
        if (!IsServer && _correctionOffset.sqrMagnitude > 0.0001f && ai.entityExists)
        {
            float sharpness = GetCorrectionSharpness();
            float t = 1f - Mathf.Exp(-sharpness * Time.deltaTime);
            Vector3 step = _correctionOffset * t;
            ai.Teleport(ai.position + step, false);
            _correctionOffset -= step;
            if (_correctionOffset.sqrMagnitude < 0.001f) // ~3cm remaining — snap out
                _correctionOffset = Vector3.zero;
        }

        // The follower is stopped (isStopped = true) for KnockbackSimFreezeDuration seconds after
        // each ApplyKnockback call; afterwards it resumes unless a pull is still active.
        if (_isKnockedBack && Time.time >= _knockbackSimResumeTime)
        {
            _isKnockedBack = false;
            if (!_isPulled)
            {
                if (ai.entityExists) ai.isStopped = false;
            }
        }

        // Apply knockback — runs every frame
        if (_knockbackVelocity.sqrMagnitude > KnockbackStopThreshold * KnockbackStopThreshold && ai.entityExists)
        {
            ai.Move(_knockbackVelocity * Time.deltaTime);
            float _decay = Mathf.Exp(-KnockbackDecayRate * Time.deltaTime);
            _knockbackVelocity *= _decay;
        }
        else if (_knockbackVelocity.sqrMagnitude > 0f)
        {
            _knockbackVelocity = Vector3.zero;
        }

        // Pull — horizontal movement toward the pull center
        if (_isPulled && ai.entityExists)
        {
            if (Time.time < _pullExpireTime)
            {
                Vector3 _toCenter = _pullCenter - ai.position;
                _toCenter.y = 0f;
                if (_toCenter.sqrMagnitude > 0.01f)
                    ai.Move(_toCenter.normalized * _pullForce * Time.deltaTime);
            }
            else
            {
                _isPulled   = false;
                _pullForce  = 0f;
                if (!_isKnockedBack) ai.isStopped = false;
            }
        }
    }

    // -------------------- IUnitModule --------------------

    /// <summary>Подключается в Unit.AddModule. Подписывается на <see cref="IStatsModule.StatsChanged"/>
    /// для реактивного обновления скорости от баффов.</summary>
    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = owner.Stats;
        if (_stats != null)
            _stats.StatsChanged += OnStatsChanged;
    }

    // -------------------- IMovementModule --------------------

    /// <summary>
    /// Следовать за Transform (например, лидером отряда). <paramref name="offset"/> — добавляется
    /// к позиции цели. Замена <c>UnitMoveControl.Follow(transform, offset)</c> как
    /// способа вызова из командного слоя.
    /// </summary>
    public void Follow(Transform target, Vector3 offset)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.IsDead) return;
        _followTarget = target;
        _followOffset = offset;
        ClearCombatTarget();

        // Server follows via _followTarget in Update(); clients receive the command by RPC.
        var targetNetObj = target != null ? target.GetComponentInParent<NetworkObject>() : null;
        if (targetNetObj != null && targetNetObj.IsSpawned)
        {
            FollowCommandClientRpc(targetNetObj.NetworkObjectId, offset);
        }
        else if (target != null)
        {
            // Fallback: target has no NetworkObject — send world position instead.
            // Great enough for cases where we follow a non-networked decoration or marker.
            MoveCommandClientRpc(target.position + offset);
        }

    }

    /// <summary>
    /// Двигаться к точке. Сбрасывает <see cref="Follow"/> — обычный move-команд
    /// отменяет следование (соответствует семантике старого кода).
    /// </summary>
    public void MoveTo(Vector3 destination)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.IsDead) return;
        _followTarget = null;
        ClearCombatTarget();

        // Server applies to its own entity immediately (or queues until the entity exists),
        // AND sends the RPC so all other clients apply it.
        if (ai.entityExists) ai.destination = destination;
        else _pendingDestination = destination;

        MoveCommandClientRpc(destination);
    }

    /// <inheritdoc />
    public void Stop()
    {
        if (!IsServer) return;
        if (ai.isStopped && !_isKnockedBack && !_isPulled) return;

        _followTarget = null;
        ClearCombatTarget();

        if (ai.entityExists) ai.SetPath(null);
        StopCommandClientRpc();
    }

    /// <summary>
    /// Follow the target transform each frame without overriding <see cref="MoveTo"/> destinations.
    ///
    /// <para>Writes directly to <see cref="CombatFollowTarget.target"/>, the ECS companion component
    /// read by <see cref="CombatFollowControllerSystem"/>.</para>
    ///
    /// <para>Also sends a <see cref="FollowCommandClientRpc"/> on target change so remote clients
    /// (which lack a <see cref="CombatFollowTarget"/> component) can follow the same target.</para>
    /// </summary>
    public void SetCombatTarget(Transform target)
    {
        // Zero per-frame managed work: just update the direct transform reference.
        if (_combatFollowTarget != null)
            _combatFollowTarget.target = target;

        // Network-sync only when target changes — clients have no CombatFollowTarget and would
        // otherwise sit idle while the server already follows the new target.
        if (target != _lastSyncedCombatTarget)
        {
            _lastSyncedCombatTarget = target;
            if (target != null)
            {
                var targetNetObj = target.GetComponentInParent<NetworkObject>();
                if (targetNetObj != null && targetNetObj.IsSpawned)
                    FollowCommandClientRpc(targetNetObj.NetworkObjectId, Vector3.zero);
            }
            else
            {
                StopCommandClientRpc();
            }
        }
    }

    /// <summary>Clears the combat pursue target.</summary>
    public void ClearCombatTarget()
    {
        if (_combatFollowTarget != null)
            _combatFollowTarget.target = null;

        if (IsServer && _lastSyncedCombatTarget != null)
            StopCommandClientRpc();
        _lastSyncedCombatTarget = null;
    }

    // -------------------- Command RPCs --------------------

    [Rpc(SendTo.NotServer)]
    private void MoveCommandClientRpc(Vector3 destination)
    {
        _followTarget = null;
        if (ai.entityExists) ai.destination = destination;
        else _pendingDestination = destination;
    }

    [Rpc(SendTo.NotServer)]
    private void FollowCommandClientRpc(ulong targetNetObjId, Vector3 offset)
    {
        // maintainOffset is intentionally not written here; the client follows via _followTarget in Update().

        var spawnManager = NetworkManager.SpawnManager;
        NetworkObject targetObject;
        if (spawnManager.SpawnedObjects.TryGetValue(targetNetObjId, out targetObject))
        {
            _followTarget = targetObject.transform;
            _followOffset = offset;
        }
    }

    [Rpc(SendTo.NotServer)]
    private void StopCommandClientRpc()
    {
        _followTarget = null;
        if (ai.entityExists) ai.SetPath(null);
    }

    [Rpc(SendTo.NotServer)]
    private void SpeedCommandClientRpc(float speed)
    {
        if (ai.entityExists) ai.maxSpeed = speed;
        else _pendingMaxSpeed = speed;
    }

    // -------------------- Position correction --------------------

    /// <summary>
    /// Smooth correction toward server position.
    ///
    /// SERVER: never called on the server — correctable events go through MobSyncManager to remote clients.
    ///
    /// CLIENT: large errors are fixed by an instant teleport; smaller ones set a correction offset
    /// that Update() removes with exponential smoothing (CorrectionSharpness).
    /// </summary>
    public void ApplyPositionCorrection(Vector3 serverPos)
    {
        if (!ai.entityExists) return;
        Vector3 diff = serverPos - ai.position;
        float dist = diff.magnitude;

        if (dist > GetTeleportThreshold())
        {
            // Correction via ai.Teleport only — transform-based corrections would be
            // overwritten by the follower entity's own position sync.
            ai.Teleport(serverPos, false);
            _correctionOffset = Vector3.zero;
        }
        else if (dist > 0.05f)
        {
            _correctionOffset = diff;
        }
        // else: already close enough — skip
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        if (!IsServer)
            MobSyncManager.I?.UnregisterCorrectable(NetworkObjectId);

        if (IsServer && ai != null && ai.entityExists)
        {
            _followTarget = null;
            ai.SetPath(null);
            ai.isStopped = true;
        }

        ai.enabled = false;
        _pendingDestination = null;
        _pendingMaxSpeed    = null;
        _correctionOffset   = Vector3.zero;
        _knockbackVelocity  = Vector3.zero;
        _pullForce          = 0f;
        _isPulled           = false;
        _pullExpireTime     = 0f;
        _combatFollowTarget = null;
        _combatFollowAdded  = false;
        _lastSyncedCombatTarget = null;
        _needsInitialSync   = false;
    }

    // -------------------- Internals --------------------

    /// <summary>Подписан на <see cref="IStatsModule.StatsChanged"/>. Обновляет скорость, если базовое
    /// значение изменилось (бафф / дебафф).</summary>
    private void OnStatsChanged()
    {
        if (!IsServer) return; // Clients receive speed via SpeedCommandClientRpc.
        ApplySpeedFromStats();
    }

    private void ApplySpeedFromStats()
    {
        // Floor: never set maxSpeed to 0 — FollowerEntity can get stuck if maxSpeed=0
        // after a depleted knockback or broken stat sync.
        float speed = Mathf.Max(0.1f, _stats.MovementSpeed);
        if (ai.entityExists) ai.maxSpeed = speed;
        else _pendingMaxSpeed = speed;
        if (IsSpawned) SpeedCommandClientRpc(speed);
    }
    private bool _needsInitialSync;
    private float _nextCorrectionTime;

    // Network correction smoothing — client presentation layer only
    private Vector3 _correctionOffset;

    public void LockRotation(Quaternion rotation)
    {
        _rotationLocked = true;
        _lockedRotation = rotation;
        transform.rotation = rotation;
    }

    public void UnlockRotation()
    {
        _rotationLocked = false;
    }

    // -------------------- Knockback --------------------

    // Velocity vector consumed in Update().
    private Vector3 _knockbackVelocity;
    private bool _isKnockedBack;

    // Simulation freeze: after a knockback the follower is stopped for KnockbackSimFreezeDuration
    // so its own steering doesn't fight the knockback Move series.
    private float _knockbackSimResumeTime;
    private const float KnockbackSimFreezeDuration = 0.5f;

    // Knockback velocity decays exponentially at KnockbackDecayRate and is dropped below KnockbackStopThreshold.
    // KnockbackOverMassMultiplier is kept for callers that pre-divide by mass.
    private const float KnockbackDecayRate = 2f;
    private const float KnockbackStopThreshold = 0.1f;
    public const float KnockbackOverMassMultiplier = 0.2f;

    /// <summary>
    /// Apply knockback velocity to entity.
    /// Force decays exponentially after application — total travel bounded by
    /// force/KnockbackDecayRate × (1 − exp(−KnockbackDecayRate × duration)).
    /// </summary>
    public void ApplyKnockback(Vector3 direction, float force)
    {
        _knockbackVelocity = direction * force;
        _knockbackSimResumeTime = Time.time + KnockbackSimFreezeDuration;

        if (!_isKnockedBack)
        {
            _isKnockedBack = true;
            if (ai.entityExists) ai.isStopped = true;
        }
    }

    // -------------------- Pull --------------------

    // Pull — moves the unit horizontally toward a fixed center for a limited time.
    private Vector3 _pullCenter;
    private float _pullForce;
    private float _pullExpireTime;
    private bool _isPulled;

    public void ApplyPull(Vector3 center, float force, float duration)
    {
        _pullCenter = center;
        _pullForce = Mathf.Max(0f, force);
        _pullExpireTime = Time.time + Mathf.Max(0f, duration);

        if (!_isPulled)
        {
            _isPulled = true;
            if (ai.entityExists) ai.isStopped = true;
        }
    }

    private void LateUpdate()
    {
        if (_owner != null && _owner.IsDead) return;

        UpdateMeshGroundTilt();

        if (!IsServer) return;
        if (_rotationLocked)
        {
            transform.rotation = _lockedRotation;
        }
    }

    private void UpdateMeshGroundTilt()
    {
        if (!TiltMeshToGround || MeshRoot == null)
            return;

        const float kRayUp = 0.5f;
        const float kRayDist = 3.0f;
        Vector3 rayOrigin = transform.position + Vector3.up * kRayUp;

        if (!Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, kRayDist, ~0, QueryTriggerInteraction.Ignore))
            return; // skip frame — keep previous tilt, no snap to identity

        Vector3 n = hit.normal;

        var vel = _cachedVelocity;
        Vector3 travelDir = vel.sqrMagnitude > 0.0001f
            ? new Vector3(vel.x, 0f, vel.z).normalized
            : transform.forward;

        Vector3 forwardOnPlane = Vector3.ProjectOnPlane(travelDir, n).normalized;
        if (forwardOnPlane.sqrMagnitude < 0.0001f)
        {
            forwardOnPlane = Vector3.ProjectOnPlane(transform.forward, n).normalized;
        }

        Quaternion targetRot = Quaternion.LookRotation(forwardOnPlane, n);

        // Frame-rate-independent exponential approach
        float t = 1f - Mathf.Exp(-MeshTiltSharpness * Time.deltaTime);
        MeshRoot.rotation = Quaternion.Slerp(MeshRoot.rotation, targetRot, t);
    }

    private float GetCorrectionInterval()
    {
        var s = MobSyncManager.I?.Settings;
        return s != null ? s.CorrectionInterval : 1.0f;
    }

    private float GetCorrectionSharpness()
    {
        var s = MobSyncManager.I?.Settings;
        return s != null ? s.CorrectionSharpness : 8f;
    }

    private float GetTeleportThreshold()
    {
        var s = MobSyncManager.I?.Settings;
        return s != null ? s.TeleportCorrectionThreshold : 5.0f;
    }

}
