/*
 * Runs soldier production for a building on the server. After network spawn it waits for an owner
 * unit with a team, may spawn one soldier right away, and then polls every half second. Whenever
 * fewer living tracked soldiers exist than the limit, it starts a timed training run. The run's
 * end is measured on the session timer and mirrored to clients through two server-written network
 * variables, so Progress01 works on both sides. Each finished run asks the network object pool to
 * spawn a soldier near the team's squad or at the anchor; the pool callback sets its team, tracks
 * it and sends it to the squad or the rally point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TorreTo;

public class UnitSpawner : NetworkBehaviour, IUnitModule, IProductionProgress
{
    [Tooltip("Префаб солдата, которого строит казарма")]
    public Unit soldierPrefab;

    [Tooltip("Длительность найма одного солдата (сек)")]
    public float trainingTime = 30f;

    [Tooltip("Лимит солдат на одну казарму")]
    public float soldiersPerBarracks = 4f;

    [Tooltip("Точка спауна (если не задана — transform казармы)")]
    public Transform spawnAnchor;

    [Tooltip("Авто старт после появления на сервере")]
    public bool autoStart = true;

    public bool sendToRallyPoint = true;
    [Tooltip("Смещение к точке ралли")]
    public Vector3 rallyOffset;

    /// <summary>
    /// Assigned only once, in ServerInitRoutine, to the team hero's transform; it stays null if no
    /// hero existed at that moment.
    /// </summary>
    private Transform rallyTarget;
    [Tooltip("Если true, новые юниты сразу добавляются в отряд PlayerSquadCommander своей команды вместо отправки к ралли-пойнту")]
    public bool assignToPlayerSquadInsteadOfRally = false;
    [Tooltip("Спавнить одного юнита сразу при старте")]
    public bool spawnOneOnStart = true;

    [Tooltip("Минимальный радиус поиска валидной позиции спавна возле героя")]
    public float heroSpawnMinRadius = 0.5f;
    [Tooltip("Максимальный радиус поиска валидной позиции спавна возле героя")]
    public float heroSpawnMaxRadius = 3f;
    [Tooltip("Количество попыток подбора валидной позиции спавна возле героя")]
    public int heroSpawnPositionAttempts = 8;
    [Tooltip("Минимальная дистанция от transform здания до найденной точки спавна")]
    public float minDistanceFromBuildingOnSearch = 6f;

    // sync production state
    private readonly NetworkVariable<bool> _isTrainingNV = new NetworkVariable<bool>(false, readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Server);
    /// <summary>
    /// Session-timer time at which the current run ends, or 0 when idle; clients compare it with
    /// their own session time.
    /// </summary>
    private readonly NetworkVariable<double> _trainingEndServerTimeNV = new NetworkVariable<double>(0d, readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server-side copies of the training state; clients never set these and read the network
    /// variables instead.
    /// </summary>
    private bool _isTraining;
    private float _trainingFinishTime;
    /// <summary>
    /// Holds only the polling TrainingLoop, not the per-run TrainingCoroutine, so TryActivate can
    /// tell whether polling already runs.
    /// </summary>
    private Coroutine _trainingRoutine;
    private Unit _owner;
    /// <summary>
    /// Soldiers spawned by this component; entries are pruned lazily by GetAliveSoldierCount rather
    /// than on death.
    /// </summary>
    private readonly HashSet<Unit> _mySoldiers = new HashSet<Unit>();
    public bool overrideRally = false;
    /// <summary>
    /// Read by SendUnitToRally only when overrideRally is also true.
    /// </summary>
    public Vector3? _overrideRallyPoint = null;
    /// <summary>
    /// Makes the initial spawn happen once, whether ServerInitRoutine or OnHouseVisualReady
    /// triggers it.
    /// </summary>
    private bool _initialSpawnDone = false;

    public Unit Owner => _owner;
    public HashSet<Unit> MySoldiers => _mySoldiers;

    PlayerTeam IProductionProgress.Team => _owner != null ? _owner.Team : PlayerTeam.Neutral;

    public bool IsProducing => IsServer ? _isTraining : _isTrainingNV.Value;

    public float Progress01
    {
        get
        {
            if (IsServer)
            {
                if (!_isTraining) return 0f;
                // Example: trainingTime 30, finish at 130, session time 115 gives remaining 15 and
                // progress 0.5; the 0.0001 floor avoids division by zero when trainingTime is 0.
                float remainingTime = Mathf.Max(0f, _trainingFinishTime - GetSessionTime());
                return Mathf.Clamp01(1f - remainingTime / Mathf.Max(0.0001f, trainingTime));
            }

            if (!_isTrainingNV.Value) return 0f;
            // Clients use their own session time, so the value is only as close as their timer is
            // to the server's.
            double now = GetSessionTime();
            double remaining = Math.Max(0d, _trainingEndServerTimeNV.Value - now);
            return Mathf.Clamp01(1f - (float)(remaining / Math.Max(0.0001d, trainingTime)));
        }
    }

    public Transform WorldTransform => transform;
    public float TotalDurationSeconds => trainingTime;

    private int GetAliveSoldierCount()
    {
        // Drops destroyed, inactive, despawned or dead units, so the returned count covers only
        // living soldiers; it is called before every limit check.
        _mySoldiers.RemoveWhere(u =>
            u == null ||
            !u.gameObject.activeInHierarchy ||
            u.NetworkObject == null ||
            !u.IsSpawned ||
            u.IsDead
        );
        return _mySoldiers.Count;
    }

    public void Initialize(Unit unit)
    {
        _owner = unit;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Clients never resolve the owner or produce; they only read the network variables.
        if (!IsServer)
            return;
        // Falls back to a Unit on this object, then on a parent, when Initialize was not called
        // before spawn.
        if (_owner == null) _owner = GetComponent<Unit>();
        if (_owner == null) _owner = GetComponentInParent<Unit>();

        StartCoroutine(ServerInitRoutine());
    }

    private IEnumerator ServerInitRoutine()
    {
        float start = Time.time;
        // Waits every frame while the owner is missing, and for at most 2 seconds of game time
        // while its team is neutral. After that it continues even with a neutral team, in which
        // case both the initial spawn and CanStartTraining refuse to act.
        while (!IsServer || _owner == null || (_owner.Team == PlayerTeam.Neutral && Time.time - start < 2f))
            yield return null;

        if (_owner == null) yield break;

        rallyTarget = PlayerGameDataManager.I.GetTeamHeroUnit(_owner.Team)?.transform;

        // If this barracks has a HouseVisualHandler, it controls initial spawn
        // via OnHouseVisualReady(soldierOverride). Spawning here would create
        // a duplicate soldier from the pre-visual (generic) prefab.
        bool hasVisualHandler = GetComponent<HouseVisualHandler>() != null;

        if (spawnOneOnStart && !hasVisualHandler)
        {
            SpawnInitialSoldierIfPossible();
        }

        if (autoStart)
        {
            TryActivate();
        }
    }
    /// <summary>
    /// Starts at most one polling loop; repeated calls do nothing while _trainingRoutine is set.
    /// </summary>
    public void TryActivate()
    {
        if (!IsServer) return;
        if (_trainingRoutine == null)
            _trainingRoutine = StartCoroutine(TrainingLoop());
    }
    private IEnumerator TrainingLoop()
    {
        var wait = new WaitForSeconds(0.5f);

        // Unity's overloaded null check ends the loop once the component is destroyed. With the
        // half-second wait, a new run starts up to 0.5 s after a soldier dies or the previous run
        // ends.
        while (this != null)
        {
            if (!_isTraining && CanStartTraining())
            {
                StartTraining();
            }
            yield return wait;
        }
    }

    private bool CanStartTraining()
    {
        if (!IsServer) return false;
        if (soldierPrefab == null) return false;

        if (_owner == null || _owner.Team == PlayerTeam.Neutral) return false;
        if (_owner.IsDead) return false;

        if (_isTraining) return false;
        if (!gameObject.activeInHierarchy) return false;
        var timer = SessionTimerService.I;
        // Production does not start until the session timer exists, is spawned and running.
        if (timer == null || !timer.IsSpawned || !timer.IsRunning) return false;

        int soldiersAlive = GetAliveSoldierCount();
        // The float limit is compared with an int count: with 4 the counts 0 to 3 pass, allowing
        // four soldiers; a limit of 4.5 would also let count 4 pass, allowing five.
        return soldiersAlive < soldiersPerBarracks;
    }

    private void StartTraining()
    {
        if (!IsServer || _isTraining) return;

        _isTraining = true;

        // The duration has a floor of 0.1 s. The end time is kept as a float for the server and as
        // a double for clients.
        float duration = Mathf.Max(0.1f, trainingTime);
        float now = GetSessionTime();

        _trainingFinishTime = (float)(now + duration);
        _isTrainingNV.Value = true;
        _trainingEndServerTimeNV.Value = now + duration;

        StartCoroutine(TrainingCoroutine());
    }

    private IEnumerator TrainingCoroutine()
    {
        // Checks every frame against session time. An abort clears the synced state without
        // spawning.
        while (GetSessionTime() < _trainingFinishTime)
        {
            if (!gameObject.activeInHierarchy || (_owner != null && _owner.IsDead))
            {
                _isTraining = false;
                _isTrainingNV.Value = false;
                _trainingEndServerTimeNV.Value = 0d;
                yield break;
            }

            yield return null;
        }

        if (this != null && IsServer)
        {
            if (_owner == null || !_owner.IsDead)
            {
                // The limit is checked again at the end because the initial spawn may have added a
                // soldier during the run.
                int soldiersAlive = GetAliveSoldierCount();
                if (soldiersAlive < soldiersPerBarracks)
                {
                    TrySpawnOne();
                }
            }
        }

        // The spawn is only scheduled, and the soldier enters _mySoldiers inside the pool
        // callback; until then the limit checks do not count it.
        _isTraining = false;
        _isTrainingNV.Value = false;
        _trainingEndServerTimeNV.Value = 0d;
    }

    private void SpawnInitialSoldierIfPossible()
    {
        if (!IsServer) return;
        if (_initialSpawnDone) return;
        // Returning here leaves _initialSpawnDone false, so a later call can still try.
        if (soldierPrefab == null || _owner == null || _owner.Team == PlayerTeam.Neutral) return;

        int soldiersAlive = GetAliveSoldierCount();
        if (soldiersAlive >= soldiersPerBarracks) return;

        TrySpawnOne();
        // Set even when TrySpawnOne returned false for a missing pool or prefab, so that case is
        // not retried.
        _initialSpawnDone = true;
    }

    /// <summary>
    /// Called by HouseVisualHandler after spawning the per-prefab visual.
    /// Receives the per-prefab soldier override (or null if not configured).
    /// On clients, just updates soldierPrefab.
    /// </summary>
    public void OnHouseVisualReady(Unit soldierOverride)
    {
        // Clients only swap the prefab, keeping the reference in line with the server's.
        if (!IsServer)
        {
            if (soldierOverride != null)
                soldierPrefab = soldierOverride;
            return;
        }

        // Unlike OnNetworkSpawn, this fallback looks only on this object, not on parents.
        if (_owner == null)
            _owner = GetComponent<Unit>();

        if (soldierOverride != null && soldierOverride != soldierPrefab)
            soldierPrefab = soldierOverride;

        if (spawnOneOnStart)
            SpawnInitialSoldierIfPossible();
    }

    /// <summary>
    /// Returns true once a spawn is scheduled, not when a soldier actually exists.
    /// </summary>
    private bool TrySpawnOne()
    {
        if (soldierPrefab == null) return false;

        var pool = NetworkObjectPool.I;
        if (pool == null)
        {
            return false;
        }

        Transform anchor = spawnAnchor != null ? spawnAnchor : transform;
        Vector3 spawnPos = anchor.position;
        Quaternion spawnRot = anchor.rotation;

        // For a non-neutral owner whose team has a valid commander with a squad, the position is
        // moved near the squad instead of the anchor.
        if (_owner != null && _owner.Team != PlayerTeam.Neutral)
        {
            PlayerSquadCommander commander = GetCommanderForTeam(_owner.Team);
            if (IsCommanderForTeam(commander, _owner.Team) && commander.squad != null)
            {
                Vector3 squadCenter;
                Transform formationTarget = commander.squad.followTarget;
                if (formationTarget != null)
                {
                    // The center is the follow target plus followOffset, taking its rotation;
                    // without a follow target it is the commander's position plus
                    // formationCenterOffset.
                    squadCenter = formationTarget.position + commander.squad.followOffset;
                    spawnRot = formationTarget.rotation;
                }
                else
                {
                    squadCenter = commander.transform.position + commander.formationCenterOffset;
                    spawnRot = commander.transform.rotation;
                }

                float minRadius = Mathf.Max(0f, heroSpawnMinRadius);
                // Sanitised radii: min 0.5 and max 3 stay as they are, but min 0.5 with max 0.2
                // makes max 0.6. A failed search spawns at the center itself.
                float maxRadius = Mathf.Max(minRadius + 0.1f, heroSpawnMaxRadius);
                int attempts = Mathf.Max(1, heroSpawnPositionAttempts);
                if (!Helper.TryFindSpawnCenter(squadCenter, minRadius, maxRadius, attempts, out spawnPos))
                    spawnPos = squadCenter;

                float minDistanceFromBuilding = Mathf.Max(0f, minDistanceFromBuildingOnSearch);
                if (minDistanceFromBuilding > 0f)
                {
                    // Example: building at the origin, min distance 6, candidate (2,0,0) gives a
                    // length of 2, so the soldier moves to (6,0,0), keeping its own y. A candidate
                    // on the building itself is pushed along transform.forward.
                    Vector3 fromBuilding = spawnPos - transform.position;
                    float pushSqr = minDistanceFromBuilding * minDistanceFromBuilding;
                    if (fromBuilding.sqrMagnitude < pushSqr)
                    {
                        Vector3 pushDir = fromBuilding.sqrMagnitude > 0.0001f ? fromBuilding.normalized : transform.forward;
                        Vector3 pushed = transform.position + pushDir * minDistanceFromBuilding;
                        pushed.y = spawnPos.y;
                        spawnPos = pushed;
                    }
                }
            }
        }
        pool.ScheduleSpawn(
            soldierPrefab.gameObject,
            spawnPos,
            spawnRot,
            (NetworkObject netObj) =>
            {
                // The callback may get a null object or one without a Unit; then nothing is
                // tracked.
                GameObject newUnitGo = netObj != null ? netObj.gameObject : null;
                Unit unit = newUnitGo != null ? newUnitGo.GetComponent<Unit>() : null;
                if (unit == null) return;

                // смена команды
                if (_owner != null) unit.SetTeam(_owner.Team);
                _mySoldiers.Add(unit);
                // Squad assignment takes priority over the rally point; with both flags off the
                // soldier stays where it spawned.
                if (assignToPlayerSquadInsteadOfRally)
                {
                    AssignUnitToPlayerSquad(unit);
                }
                else if (sendToRallyPoint)
                {
                    SendUnitToRally(unit);
                }
            }
        );
        return true;
    }

    private void SendUnitToRally(Unit unit)
    {
        if (unit == null) return;

        Vector3 dest;
        Transform anchor = spawnAnchor != null ? spawnAnchor : transform;
        // Destination order: override point, then the hero's position plus rallyOffset, then 8
        // units ahead of the anchor plus rallyOffset.
        if (overrideRally && _overrideRallyPoint.HasValue)
        {
            dest = _overrideRallyPoint.Value;
        }
        else if (rallyTarget != null)
        {
            dest = rallyTarget.position + rallyOffset;
        }
        else
        {
            dest = anchor.position + anchor.forward * 8f + rallyOffset;
        }

        unit.ClearFollowMemory();
        unit.OrderMoveTo(dest);
    }

    /// <summary>
    /// Returns null for a neutral team, a missing manager or playable unit, or a commander whose
    /// own Unit belongs to another team.
    /// </summary>
    private static PlayerSquadCommander GetCommanderForTeam(PlayerTeam team)
    {
        if (team == PlayerTeam.Neutral) return null;

        var pgdm = PlayerGameDataManager.I;
        if (pgdm == null) return null;

        Unit hero = pgdm.GetPLayableUnitForTeam(team);
        if (hero == null) return null;

        var commander = hero.GetComponent<PlayerSquadCommander>();
        return IsCommanderForTeam(commander, team) ? commander : null;
    }

    private static bool IsCommanderForTeam(PlayerSquadCommander commander, PlayerTeam team)
    {
        if (commander == null || team == PlayerTeam.Neutral) return false;
        Unit commanderUnit = commander.GetComponent<Unit>();
        return commanderUnit != null && commanderUnit.Team == team;
    }


    /// <summary>
    /// If no valid commander or squad exists, the soldier is neither added to a squad nor sent to
    /// the rally point.
    /// </summary>
    private void AssignUnitToPlayerSquad(Unit unit)
    {
        if (unit == null) return;

        PlayerSquadCommander commander = GetCommanderForTeam(unit.Team);
        if (!IsCommanderForTeam(commander, unit.Team)) return;

        if (commander.squad != null)
        {
            // Просто добавляем юнит в отряд (без отправки к ралли)
            commander.TryAddUnitToSquad(unit);

            // And immediately pull to formation target.
            commander.ForceFollow();
        }
    }



    /// <summary>
    /// All timing here uses the session timer's ElapsedTime rather than Time.time; it returns 0
    /// when the timer is missing or not spawned.
    /// </summary>
    private float GetSessionTime()
    {
        var timer = SessionTimerService.I;
        return timer != null && timer.IsSpawned ? timer.ElapsedTime : 0f;
    }

    private void OnDisable()
    {
        // Clearing the handle lets a later TryActivate start a fresh polling loop. The network
        // variables are written only while the object is still spawned on the server.
        _trainingRoutine = null;
        if (_isTraining)
        {
            _isTraining = false;
            if (IsServer && IsSpawned)
            {
                _isTrainingNV.Value = false;
                _trainingEndServerTimeNV.Value = 0d;
            }
        }
    }

    public override void OnDestroy()
    {
        // Stops the polling loop if one is still referenced before the network base cleanup.
        if (_trainingRoutine != null) StopCoroutine(_trainingRoutine);
        base.OnDestroy();
    }
}
