/*
 * Drives a unit's movement on the server through a NavMeshAgent and shares only a moving flag with
 * clients. The server-only orders MoveTo, Follow, Stop and Teleport set or clear the agent's goal,
 * moving each requested point onto the navmesh within 2 units first. Update then chases a followed
 * transform each frame, turns the unit toward its horizontal velocity, publishes the moving flag
 * and periodically retunes avoidance priority from the remaining distance. An agent that has left
 * the navmesh is snapped back by a throttled reposition step that re-sends the current goal. Speed
 * comes from the stats module, but a coroutine can override it while chasing another agent and
 * then restore the saved value.
 */
using System.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;

[DisallowMultipleComponent]
[RequireComponent(typeof(NavMeshAgent))]
public class NavMeshAgentMovement : NetworkBehaviour, IMovementModule, IUnitModule
{
    [Header("Debug")]
    [SerializeField] private bool logPathRecalcs = false;
    
    /// <summary>
    /// Cached in Awake. Enabled only on the server from OnNetworkSpawn, so agent queries are
    /// meaningful only there.
    /// </summary>
    private NavMeshAgent _agent;
    /// <summary>
    /// Set by Initialize; while null, the death checks are skipped and speed is never taken from
    /// stats.
    /// </summary>
    private Unit _owner;
    private IStatsModule _stats;

    /// <summary>
    /// Used as the Slerp factor per second. At 10 and 60 fps, each frame closes about 1/6 of the
    /// remaining angle.
    /// </summary>
    [SerializeField] private float rotationSpeed = 10f;

    [Header("NavMesh Recovery")]
    [SerializeField] private bool autoRepositionToNavmesh = true;
    /// <summary>
    /// Search radius for the nearest navmesh point when the agent has fallen off the mesh.
    /// </summary>
    [SerializeField] private float repositionSearchRadius = 5f;
    /// <summary>
    /// Minimum seconds between reposition attempts. It also applies after failed attempts, so a
    /// unit far from any navmesh retries at most twice per second at 0.5.
    /// </summary>
    [SerializeField] private float repositionRetryInterval = 0.5f;

    [Header("Auto Avoidance Priority")]
    [SerializeField] private bool autoAvoidancePriority = true;
    /// <summary>
    /// Unity treats lower avoidance priority as more important, so a unit close to its goal pushes
    /// through units that are still far away.
    /// </summary>
    [SerializeField, Range(0, 99)] private int nearPriority = 10;     // приоритетнее когда близко
    [SerializeField, Range(0, 99)] private int farPriority = 80;      // менее приоритетно когда далеко
    /// <summary>
    /// Distance at which the priority reaches farPriority. With 10/80/15, a remaining distance of
    /// 7.5 gives t = 0.5, which maps to 45.
    /// </summary>
    [SerializeField] private float priorityMaxDistance = 15f;          // дистанция, где выбираем farPriority
    [SerializeField] private float priorityUpdateInterval = 0.25f;
    /// <summary>
    /// Compared in squared form (0.04 at 0.2) against how far the follow point moved since the last
    /// destination was sent.
    /// </summary>
    [SerializeField] private float recalcDistanceEpsilon = 0.20f;     // dead-zone, чтобы не дёргало

    private float _nextPriorityUpdateAt;
    /// <summary>
    /// Starts at -1, outside the 0..99 range, so the first computed priority is always applied.
    /// </summary>
    private int _lastAppliedPriority = -1;

    /// <summary>
    /// Written only by the server and readable by everyone; clients answer IsMoving from this
    /// value.
    /// </summary>
    private readonly NetworkVariable<bool> _isMovingNet =
        new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone);
    
    private Transform _followTarget;
    private Vector3 _followOffset;
    /// <summary>
    /// Remembers which transform the last follow destination was built from, so a switch of target
    /// can be detected.
    /// </summary>
    private Transform _lastFollowTargetRef;
    /// <summary>
    /// The requested point before navmesh projection. TryRepositionToNavMesh re-sends it after
    /// snapping the agent back.
    /// </summary>
    private Vector3 _lastSetDesired;
    private bool _hasLastSetDesired;
    /// <summary>
    /// The hasPath value from the previous frame, used to notice the engine dropping a path between
    /// frames.
    /// </summary>
    private bool _prevHasPath;

    private Coroutine _speedOverrideRoutine;
    /// <summary>
    /// Nullable so that the base speed is captured only once, even when speed overrides are
    /// restarted.
    /// </summary>
    private float? _savedSpeedOriginal;

    
    // -------- API --------

    public float BaseMoveSpeed => _stats.MovementSpeed;
    /// <summary>
    /// Derived from the stat each time it is read, with no upper clamp. For example, a stat of 4
    /// gives 6.
    /// </summary>
    public float SprintMoveSpeed => _stats.MovementSpeed * 1.5f;
    public float CurrentSpeed => _agent.velocity.magnitude;
    public bool IsMoving
    {
        // The server uses the same test that Update publishes: a path exists and is longer than
        // the stopping distance. Clients see that result only after it replicates.
        get
        {
            // На сервере — истина из агента
            if (IsServer)
                return _agent != null && _agent.hasPath && _agent.remainingDistance > _agent.stoppingDistance;

            // На клиентах — из NetworkVariable
            return _isMovingNet.Value;
        }
    }


    /// <summary>
    /// Subscribes to stat changes so speed follows buffs on the server. OnDestroy removes the
    /// handler.
    /// </summary>
    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = owner.Stats;

        if (_stats != null)
        {
            _stats.StatsChanged += OnStatsChanged;
        }
    }

    private bool _rotationLocked;
    private Quaternion _lockedRotation;
    /// <summary>
    /// Working values for the follow loop: the raw follow point, its navmesh projection and the
    /// facing computed from velocity.
    /// </summary>
    private Vector3 _cachedTarget;
    private Vector3 _cachedNavTarget;
    private Quaternion _cachedTargetRot;
    /// <summary>
    /// Time before which TryRepositionToNavMesh returns immediately.
    /// </summary>
    private float _nextRepositionTryAt;

    /// <summary>
    /// Server-only and ignored for dead units. When a spawned NetworkTransform may commit, its
    /// Teleport is used so that clients jump to the new point and the method returns.
    /// </summary>
    public void Teleport(Vector3 position)
    {
        if (!IsServer || (_owner != null && _owner.IsDead))
        {
            return;
        }

        var netTransform = GetComponent<NetworkTransform>();
        if (netTransform != null && netTransform.IsSpawned && netTransform.CanCommitToTransform)
        {
            netTransform.Teleport(position, transform.rotation, transform.localScale);
            return;
        }

        // Otherwise the agent is disabled during the move, so it re-attaches at the new position
        // instead of holding on to the old one.
        _agent.enabled = false;
        transform.position = position;
        _agent.enabled = true;
    }

    private void Awake()
    {
        _agent = GetComponent<NavMeshAgent>();
        // Facing is handled by Update's velocity slerp and by the rotation lock, not by the agent.
        _agent.updateRotation = false;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (_agent != null)
        {
            // Clients keep the agent disabled, so only the server path-finds and moves the
            // transform.
            _agent.enabled = IsServer;
        }

        if (IsServer)
        {
            // Применяем текущее состояние стат-модуля (скорость, и т.п.)
            ApplySpeedFromStats();
            UpdateAutoAvoidancePriority();
            // The first periodic priority refresh is scheduled one interval after spawn.
            _nextPriorityUpdateAt = Time.time + priorityUpdateInterval;
        }
    }

    private void Update()
    {
        if (!IsServer)
        {
            return;
        }

        // Recovery runs before anything else, so the follow and move logic below usually sees an
        // agent that is back on the mesh.
        if (_agent != null && !_agent.isOnNavMesh)
        {
            TryRepositionToNavMesh("network-spawn");
        }

        // Speed is re-read from stats every frame, as well as on StatsChanged.
        ApplySpeedFromStats();

        // A dead unit drops its path, reports not moving and skips following, facing and priority
        // updates.
        if (_owner != null && _owner.IsDead)
        {
            if (_agent != null && _agent.isOnNavMesh && _agent.hasPath)
            {
                if (_agent != null && !_agent.isOnNavMesh)
                {
                    TryRepositionToNavMesh("update");
                }

                DebugPath("ResetPath: owner-dead");
                _agent.ResetPath();
            }

            if (_isMovingNet.Value)
            {
                _isMovingNet.Value = false;
            }

            return;
        }

        // The destination is re-sent only when the agent's stored destination differs from the
        // current follow point.
        if (_followTarget)
        {
            _cachedTarget = _followTarget.position + _followOffset;
            if (_agent.destination != _cachedTarget)
            {
                _cachedNavTarget = _cachedTarget;
                // Projects the follow point onto the navmesh within 2 units. If nothing is found,
                // the raw point is used.
                if (NavMesh.SamplePosition(_cachedTarget, out var hit, 2f, NavMesh.AllAreas))
                {
                    _cachedNavTarget = hit.position;
                }

                if (_agent.isOnNavMesh)
                {
                    // These values only build the debug message. SetDestination below runs
                    // whenever this branch is reached.
                    float destinationDelta = Vector3.Distance(_agent.destination, _cachedTarget);
                    float projectionDelta = Vector3.Distance(_cachedNavTarget, _cachedTarget);
                    bool targetChanged = _followTarget != _lastFollowTargetRef;
                    bool lostPath = !_agent.hasPath;
                    bool notOnNavMesh = !_agent.isOnNavMesh;
                    bool movedEnough = !_hasLastSetDesired || (_cachedTarget - _lastSetDesired).sqrMagnitude > (recalcDistanceEpsilon * recalcDistanceEpsilon);

                    var reason = $"SetDestination(Follow): targetChanged={targetChanged}, movedEnough={movedEnough}, lostPath={lostPath}, notOnNavMesh={notOnNavMesh}, destDelta={destinationDelta:F3}, projDelta={projectionDelta:F3}";
                    _agent.SetDestination(_cachedNavTarget);
                    DebugPath(reason + $", desired={_cachedTarget}, nav={_cachedNavTarget}");
                    _lastFollowTargetRef = _followTarget;
                    _lastSetDesired = _cachedTarget;
                    _hasLastSetDesired = true;
                }
                else
                {
                    TryRepositionToNavMesh("follow-loop");
                }
            }
        }

        // Faces the horizontal velocity only while the unit moves faster than about 0.03 units per
        // second (squared threshold 0.001), so a stopped unit keeps its last heading.
        if (!_rotationLocked)
        {
            Vector3 v = _agent.velocity;
            v.y = 0f;
            if (v.sqrMagnitude > 0.001f)
            {
                _cachedTargetRot = Quaternion.LookRotation(v.normalized);
                transform.rotation = Quaternion.Slerp(transform.rotation, _cachedTargetRot, rotationSpeed * Time.deltaTime);
            }
        }

        // Written only when the value changes, so the NetworkVariable is not marked dirty every
        // frame.
        bool moving = _agent != null && _agent.hasPath && _agent.remainingDistance > _agent.stoppingDistance;
        if (_isMovingNet.Value != moving)
        {
            _isMovingNet.Value = moving;
        }

        // Logs the frame on which the agent loses a path while a follow target is still set.
        if (_agent != null && _agent.enabled && _prevHasPath && !_agent.hasPath && _followTarget)
        {
            DebugPath("lost-path (engine): path became invalid while following");
        }
        _prevHasPath = _agent != null && _agent.hasPath;

        if (Time.time >= _nextPriorityUpdateAt)
        {
            _nextPriorityUpdateAt = Time.time + priorityUpdateInterval;
            UpdateAutoAvoidancePriority();
        }
    }


    /// <summary>
    /// Undoes Initialize's subscription and any running speed override, restoring the saved speed
    /// if the agent is still enabled.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();

        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }

        if (_speedOverrideRoutine != null)
        {
            StopCoroutine(_speedOverrideRoutine);
            _speedOverrideRoutine = null;
        }

        if (_agent != null && _agent.enabled && _savedSpeedOriginal.HasValue)
        {
            _agent.speed = _savedSpeedOriginal.Value;
        }
        _savedSpeedOriginal = null;
    }

    private void OnStatsChanged()
    {
        if (!IsServer)
            return;

        ApplySpeedFromStats();
    }

    /// <summary>
    /// Does nothing while the agent is disabled, including on clients and during a reposition.
    /// </summary>
    private void ApplySpeedFromStats()
    {
        if (_agent == null || !_agent.enabled)
            return;

        if (_stats != null)
        {
            // скорость из характеристик, клампим на небольшую, но не нулевую
            float logical = Mathf.Max(0.1f, _stats.MovementSpeed);

            _agent.speed = logical;
        }
    }
    
    /// <summary>
    /// Runs after every Update, so the locked rotation overrides any rotation set earlier in the
    /// frame, including the velocity slerp.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsServer)
        {
            return;
        }

        if (_rotationLocked)
        {
            transform.rotation = _lockedRotation;
        }
    }

    /// <summary>
    /// Applies the rotation at once. LateUpdate then keeps it until UnlockRotation is called.
    /// </summary>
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

    public void ApplyKnockback(Vector3 direction, float force)
    {
        // Пока отключено по требованию
    }

    public void ApplyPull(Vector3 center, float force, float duration)
    {
        // Пока отключено по требованию
    }

    /// <summary>
    /// Maps the distance left to the goal onto nearPriority..farPriority. It is skipped when
    /// avoidance is off for this agent.
    /// </summary>
    private void UpdateAutoAvoidancePriority()
    {
        if (!autoAvoidancePriority)
            return;

        if (_agent.obstacleAvoidanceType == ObstacleAvoidanceType.NoObstacleAvoidance)
            return;
        if (_agent == null || !_agent.enabled)
            return;

        // With no path and no follow target, the distance defaults to the maximum, which gives
        // farPriority.
        float dist = priorityMaxDistance;

        // Дистанция до цели:
        if (_agent.hasPath)
        {
            // remainingDistance can be Infinity or otherwise invalid while a path is still
            // pending, so such values fall back to the maximum.
            dist = _agent.remainingDistance; // путь уже считается агентом
            if (float.IsNaN(dist) || float.IsInfinity(dist) || dist < 0f)
                dist = priorityMaxDistance;
        }
        else if (_followTarget)
        {
            // Фоллбек, если path временно не задан/считается
            dist = Vector3.Distance(transform.position, _followTarget.position + _followOffset);
        }

        // Keeps the division finite if priorityMaxDistance is 0 or negative.
        float denom = Mathf.Max(0.01f, priorityMaxDistance);
        float t = Mathf.Clamp01(dist / denom);

        // Ближе: nearPriority (например 0 или 10), дальше: farPriority (например 60/80)
        int desired = Mathf.RoundToInt(Mathf.Lerp(nearPriority, farPriority, t));
        // Keeps the value in the 0..99 range that Unity accepts, even if the inspector ends are
        // set outside it.
        desired = Mathf.Clamp(desired, 0, 99);

        // Меняем только если значение реально изменилось
        if (desired != _lastAppliedPriority)
        {
            _agent.avoidancePriority = desired;
            _lastAppliedPriority = desired;
        }
    }


    /// <summary> Сервер приказывает агенту идти к точке. </summary>
    public void MoveTo(Vector3 destination)
    {
        if (!IsServer || (_owner != null && _owner.IsDead))
        {
            return;
        }

        _followTarget = null; // прямой приказ — следование выключаем
        if (_agent.isOnNavMesh)
        {

            Vector3 navDestination = destination;
            if (NavMesh.SamplePosition(destination, out var hit, 2f, NavMesh.AllAreas))
            {
                navDestination = hit.position;
            }

            _agent.SetDestination(navDestination);
            DebugPath($"SetDestination(MoveTo): direct-order, destDelta={Vector3.Distance(_agent.destination, destination):F3}, projDelta={Vector3.Distance(navDestination, destination):F3}, desired={destination}, nav={navDestination}");
            _lastFollowTargetRef = null;
            _lastSetDesired = destination;
            _hasLastSetDesired = true;
        }
        else
        {
            // When the agent is off the navmesh, it first tries to snap back. If that is throttled
            // or fails, the new destination is neither sent nor stored.
            TryRepositionToNavMesh("move-to");
            if (_agent.isOnNavMesh)
            {
                Vector3 navDestination = destination;
                if (NavMesh.SamplePosition(destination, out var hit, 2f, NavMesh.AllAreas))
                {
                    navDestination = hit.position;
                }

                _agent.SetDestination(navDestination);
                DebugPath($"SetDestination(MoveTo-after-repos): desired={destination}, nav={navDestination}");
                _lastFollowTargetRef = null;
                _lastSetDesired = destination;
                _hasLastSetDesired = true;
            }
        }

        // Refreshes the priority at once instead of waiting for the next interval.
        UpdateAutoAvoidancePriority();
    }

    /// <summary> Сервер приказывает агенту следовать за трансформом с фиксированным offset. </summary>
    public void Follow(Transform target, Vector3 offset)
    {
        if (!IsServer || (_owner != null && _owner.IsDead))
        {
            return;
        }

        _followTarget = target;
        _followOffset = offset;

        if (_agent.isOnNavMesh)
        {
            Vector3 desiredFollow = target.position + offset;
            Vector3 navDestination = desiredFollow;
            if (NavMesh.SamplePosition(desiredFollow, out var hit, 2f, NavMesh.AllAreas))
            {
                navDestination = hit.position;
            }

            _agent.SetDestination(navDestination);
            DebugPath($"SetDestination(Follow-call): new-follow, desired={desiredFollow}, nav={navDestination}");
            _lastFollowTargetRef = target;
            _lastSetDesired = desiredFollow;
            _hasLastSetDesired = true;
        }
        else
        {
            TryRepositionToNavMesh("follow-call");
            if (_agent.isOnNavMesh)
            {
                Vector3 desiredFollow = target.position + offset;
                Vector3 navDestination = desiredFollow;
                if (NavMesh.SamplePosition(desiredFollow, out var hit, 2f, NavMesh.AllAreas))
                {
                    navDestination = hit.position;
                }

                _agent.SetDestination(navDestination);
                DebugPath($"SetDestination(Follow-after-repos): desired={desiredFollow}, nav={navDestination}");
                _lastFollowTargetRef = target;
                _lastSetDesired = desiredFollow;
                _hasLastSetDesired = true;
            }
        }

        UpdateAutoAvoidancePriority();
    }

    /// <summary>
    /// Cancels following and clears the path. Unlike MoveTo and Follow, this also runs for dead
    /// units.
    /// </summary>
    public void Stop()
    {
        if (!IsServer)
            return;

        _followTarget = null;
        if (_agent.isOnNavMesh)
        {
            DebugPath("ResetPath: stop-call");
            _agent.ResetPath();
        }
        else
        {
            TryRepositionToNavMesh("stop-call");
            if (_agent.isOnNavMesh)
            {
                DebugPath("ResetPath: stop-after-repos");
                _agent.ResetPath();
            }
        }

        UpdateAutoAvoidancePriority();
    }

    /// <summary>
    /// Replaces any running override. The saved speed is kept when an override is restarted, so the
    /// eventual restore still returns to the speed from before the first override.
    /// </summary>
    public void BeginMatchSpeedTo(Transform target, float restoreDistance = 18f)
    {
        if (!IsServer)
        {
            return;
        }

        if (target == null)
        {
            return;
        }

        if (_agent == null || !_agent.enabled)
        {
            return;
        }

        if (_speedOverrideRoutine != null)
        {
            StopCoroutine(_speedOverrideRoutine);
            _speedOverrideRoutine = null;
        }

        _speedOverrideRoutine = StartCoroutine(SpeedOverrideRoutine(target, restoreDistance));
    }

    public void CancelSpeedOverride()
    {
        if (!IsServer)
        {
            return;
        }

        if (_speedOverrideRoutine != null)
        {
            StopCoroutine(_speedOverrideRoutine);
            _speedOverrideRoutine = null;
        }

        if (_agent != null && _agent.enabled && _savedSpeedOriginal.HasValue)
        {
            _agent.speed = _savedSpeedOriginal.Value;
        }
        _savedSpeedOriginal = null;
    }

    /// <summary>
    /// Each frame, sets this agent's speed to the target agent's speed plus 1 (at least 0.1). It
    /// ends on death, when the agent is disabled, when the target is destroyed, or when the
    /// horizontal distance drops to restoreDistance. For example, from (0,0,0) to a target at
    /// (10,5,15), the height is ignored and the distance is sqrt(325) ≈ 18.03, which is still above
    /// 18, so the loop continues.
    /// </summary>
    private IEnumerator SpeedOverrideRoutine(Transform target, float restoreDistance)
    {
        if (_agent == null || !_agent.enabled)
        {
            yield break;
        }

        if (!_savedSpeedOriginal.HasValue)
        {
            _savedSpeedOriginal = _agent.speed;
        }

        // Looked up once. If the target has no agent, only the distance check runs and the speed
        // is left unchanged.
        var targetAgent = target.GetComponentInParent<NavMeshAgent>();

        while (true)
        {
            if (!IsServer || (_owner != null && _owner.IsDead) || _agent == null || !_agent.enabled)
            {
                break;
            }

            if (target == null)
            {
                break;
            }

            if (targetAgent != null && targetAgent.enabled)
            {
                float targetSpeed = Mathf.Max(0.1f, targetAgent.speed + 1f);
                if (!Mathf.Approximately(_agent.speed, targetSpeed))
                {
                    _agent.speed = targetSpeed;
                }
            }

            Vector3 mine = _agent.transform.position;
            mine.y = 0f;
            Vector3 goalPos = target.position;
            goalPos.y = 0f;

            if (Vector3.Distance(mine, goalPos) <= restoreDistance)
            {
                break;
            }

            yield return null;
        }

        // Reached on every exit from the loop: restores the saved speed and clears both the saved
        // value and the coroutine handle.
        if (_agent != null && _agent.enabled && _savedSpeedOriginal.HasValue)
        {
            _agent.speed = _savedSpeedOriginal.Value;
        }
        _savedSpeedOriginal = null;
        _speedOverrideRoutine = null;
    }

    /// <summary>
    /// Snaps the unit to the nearest navmesh point within repositionSearchRadius, then re-sends the
    /// follow goal or, if there is none, the last stored move point.
    /// </summary>
    private void TryRepositionToNavMesh(string reason)
    {
        if (!autoRepositionToNavmesh || _agent == null)
        {
            return;
        }

        if (Time.time < _nextRepositionTryAt)
        {
            return;
        }

        // The timestamp is moved before sampling, so failed attempts are throttled as well.
        _nextRepositionTryAt = Time.time + repositionRetryInterval;

        if (!NavMesh.SamplePosition(transform.position, out var hit, repositionSearchRadius, NavMesh.AllAreas))
        {
            DebugPath($"Reposition failed ({reason}): no NavMesh within {repositionSearchRadius:F1}m");
            return;
        }

        if (_agent.enabled)
        {
            DebugPath($"Agent disabled: reposition-to-navmesh ({reason})");
            _agent.enabled = false;
        }

        // The transform is moved while the agent is disabled, and re-enabling the agent makes it
        // attach at the new point.
        transform.position = hit.position;
        _agent.enabled = true;
        DebugPath($"Agent re-enabled after reposition ({reason})");

        // Speed and priority are applied again after the agent is re-enabled.
        ApplySpeedFromStats();
        UpdateAutoAvoidancePriority();

        // Following takes precedence over the stored move point and refreshes the follow
        // bookkeeping.
        if (_followTarget)
        {
            Vector3 desiredFollow = _followTarget.position + _followOffset;
            Vector3 navDestination = desiredFollow;
            if (NavMesh.SamplePosition(desiredFollow, out var follow, 2f, NavMesh.AllAreas))
            {
                navDestination = follow.position;
            }

            _agent.SetDestination(navDestination);
            DebugPath($"SetDestination(after-reposition-follow): desired={desiredFollow}, nav={navDestination}");
            _lastFollowTargetRef = _followTarget;
            _lastSetDesired = desiredFollow;
            _hasLastSetDesired = true;
            return;
        }

        if (_hasLastSetDesired)
        {
            Vector3 desiredMove = _lastSetDesired;
            Vector3 navDestination = desiredMove;
            if (NavMesh.SamplePosition(desiredMove, out var move, 2f, NavMesh.AllAreas))
            {
                navDestination = move.position;
            }

            _agent.SetDestination(navDestination);
            DebugPath($"SetDestination(after-reposition-move): desired={desiredMove}, nav={navDestination}");
        }
    }

    private void DebugPath(string message)
    {
        // Prints only when logPathRecalcs is set and only on the server, tagged with the time and
        // the object name.
        if (!logPathRecalcs || !IsServer)
            return;

        Debug.LogError($"[{Time.time:F2}] NavMeshAgentMovement '{name}': {message}");
    }
}
