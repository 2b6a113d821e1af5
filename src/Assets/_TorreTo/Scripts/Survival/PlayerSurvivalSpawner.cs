/*
 * Runs server-side enemy waves around one player unit in survival mode. Each server instance ticks
 * in Update, builds a fractional spawn credit from SurvivalSpawnService, splits it into staggered
 * coroutine groups, and asks NetworkObjectPool to place each enemy at a point found in a cone in
 * front of the anchor, or else behind it. Static fields shared by every spawner hold the global
 * alive and pending counts, the boss schedule cursor, and a shuffled cycle of player teams that
 * decides which spawner places the next boss in multiplayer. A per-instance stage token, bumped on
 * each stage change, lets pool callbacks from an older stage drop their work. OnNetworkSpawn has
 * to run before any tick, since it fetches the services that every later step reads.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using TorreTo;

/// <summary>
/// Серверный спавнер волн для выживания.
/// </summary>
[DisallowMultipleComponent]
public class PlayerSurvivalSpawner : NetworkBehaviour
{
    /// <summary>
    /// Every server-side spawner between OnNetworkSpawn and OnNetworkDespawn.
    /// DespawnFromLargestSpawners scans this list to pick which spawner to trim, and prunes null
    /// entries as it goes.
    /// </summary>
    private static readonly List<PlayerSurvivalSpawner> s_activeSpawners = new List<PlayerSurvivalSpawner>();
    /// <summary>
    /// Count of regular (non-boss) enemies alive across all spawners. Bosses are tracked per
    /// spawner only and never add to it. Change it only through SetGlobalAliveCount so listeners
    /// are told.
    /// </summary>
    private static int s_globalAliveCount = 0;
    /// <summary>
    /// Spawns handed to the pool whose callback has not run yet. EffectiveGlobalCount adds them to
    /// the alive count, so queued spawns count against the limit before they exist.
    /// </summary>
    private static int s_pendingSpawnCount = 0;
    /// <summary>
    /// Upper bound for the spawn radius as it grows with difficulty, and for the outward search
    /// that escapes a player base.
    /// </summary>
    private const float MaxDynamicSpawnRadiusCap = 50f;
    /// <summary>
    /// Width of each radius band in the base-escape search, and also the step between neighbouring
    /// bands.
    /// </summary>
    private const float BaseEscapeRadiusStep = 1f;
    /// <summary>
    /// Radius of the sphere used to test whether a candidate point touches a PlayerBase collider.
    /// </summary>
    private const float BaseOverlapCheckRadius = 0.75f;
    private const float SpawnWindowSeconds = 30f;
    /// <summary>
    /// Schedule index of the last boss consumed in the current stage; -1 means none yet. It is
    /// shared, so all spawners walk one boss schedule together instead of each spawning its own
    /// copy.
    /// </summary>
    private static int s_globalLastBossSpawnedIndex = -1;
    /// <summary>
    /// False until the first ResetGlobalBossSequenceState call. While false, the first server
    /// spawner to appear resets the shared state.
    /// </summary>
    private static bool s_bossSequenceInitialized = false;
    /// <summary>
    /// Shuffled order of the player teams that take turns receiving a boss in multiplayer.
    /// s_bossTargetCycleIndex points at the team whose spawner places the next one.
    /// </summary>
    private static readonly List<PlayerTeam> s_bossTargetCycle = new List<PlayerTeam>();
    private static int s_bossTargetCycleIndex = 0;

    /// <summary>
    /// Full cone width. TryFindSpawnPosition halves it and compares the cosine of the half with a
    /// dot product, so 90 accepts directions within 45 degrees of forward.
    /// </summary>
    [Tooltip("Ширина фронтального сектора (градусы)")]
    [Range(0f, 180f)] public float frontConeAngleDegrees = 90f;

    [Tooltip("Корень для позиции (обычно объект игрока); если null берем transform")]
    public Transform anchor;
    [Tooltip("Слой для проверки препятствий (опционально)")]
    public LayerMask obstacleMask;
    [Tooltip("Включить лог в консоль сервера")]
    public bool verboseLog = false;

    /// <summary>
    /// Regular enemies this spawner created that CleanupDead has not removed yet, kept in callback
    /// order. DespawnOldestUnits treats the first live entry as the oldest.
    /// </summary>
    private readonly List<Unit> _aliveUnits = new List<Unit>();
    /// <summary>
    /// Bosses this spawner created. They are kept apart so they get retargeted and cleared on stage
    /// change but never counted in s_globalAliveCount.
    /// </summary>
    private readonly List<Unit> _aliveBosses = new List<Unit>();

    /// <summary>
    /// Fractional enemies still owed. Each due tick adds EvaluateSpawnCount, whole units are spent
    /// from it, and the remainder carries over to the next tick.
    /// </summary>
    private float _spawnAccumulator;
    /// <summary>
    /// Session time at which the next wave tick may run.
    /// </summary>
    private float _nextSpawnTime;
    /// <summary>
    /// Layer index of PlayerBase, or -1 when that layer does not exist, in which case base
    /// detection is off.
    /// </summary>
    private int _playerBaseLayer = -1;
    /// <summary>
    /// Set by the trigger callbacks while this object overlaps a PlayerBase collider. When set,
    /// TryFindSpawnPosition switches to the base-escape search.
    /// </summary>
    [SerializeField] private bool _isInsidePlayerBase;
    /// <summary>
    /// Last session time seen by DetectSessionRestartByTimerRollback. A negative value means there
    /// is no reading yet, which skips the rollback check.
    /// </summary>
    private float _lastObservedSessionTime = -1f;
    /// <summary>
    /// Team of the owning player, valid only while _hasOwnerTeam is true. Once set it is never
    /// cleared.
    /// </summary>
    private PlayerTeam _ownerTeam;
    private bool _hasOwnerTeam;

    private bool IsInsidePlayerBase => _isInsidePlayerBase;

    /// <summary>
    /// Raised after a pool callback registers an enemy or a boss. This is a plain delegate field,
    /// so assigning to it replaces every earlier listener.
    /// </summary>
    public static System.Action<Unit> OnSurvivalEnemySpawned;
    public static event System.Action<int> OnGlobalAliveCountChanged;
    public static int GlobalAliveCount => s_globalAliveCount;

    /// <summary>
    /// Alive plus queued enemies. Every limit check uses this sum so a burst of scheduled spawns
    /// cannot overshoot before their callbacks land.
    /// </summary>
    private static int EffectiveGlobalCount => s_globalAliveCount + s_pendingSpawnCount;

    /// <summary>
    /// Clamps the value at zero and raises OnGlobalAliveCountChanged only when the stored value
    /// really changes. Example: 2 minus 5 stores 0, and setting 0 again raises nothing.
    /// </summary>
    private static void SetGlobalAliveCount(int value)
    {
        value = Mathf.Max(0, value);
        if (s_globalAliveCount == value)
        {
            return;
        }

        s_globalAliveCount = value;
        OnGlobalAliveCountChanged?.Invoke(s_globalAliveCount);
    }

    private Unit _owner;
    private SurvivalSpawnService _spawnService;
    private SessionTimerService _sessionTimerService;
    private NetworkObjectPool _networkObjectPool;
    private GameFlowManager _gameFlowManager;
    private bool _isInStageTransitionDelay;
    private float _stageTransitionDelayEndTime;
    private int _stageToken = 0;

    /// <summary>
    /// Reads through _spawnService, which is only assigned in OnNetworkSpawn, so nothing may use
    /// settings before that point.
    /// </summary>
    private SurvivalSpawnSettings settings => _spawnService.Settings;

    /// <summary>
    /// GetComponentInParent checks this object before its parents. The resulting _owner is what the
    /// team lookup and FindAliveTargetPlayer compare against.
    /// </summary>
    private void Awake()
    {
        _owner = GetComponentInParent<Unit>();
        _playerBaseLayer = LayerMask.NameToLayer("PlayerBase");
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // After this fallback, anchor is non-null for the rest of the spawn-position math.
        if (anchor == null)
        {
            anchor = transform;
        }

        _spawnService = SurvivalSpawnService.I;
        _sessionTimerService = SessionTimerService.I;
        _networkObjectPool = NetworkObjectPool.I;
        _gameFlowManager = GameFlowManager.I;
        // Removing the handler before adding it keeps a single subscription if OnNetworkSpawn runs
        // more than once on this component.
        _gameFlowManager.GameplayStartedNV.OnValueChanged -= HandleGameplayStartedChanged;
        _gameFlowManager.GameplayStartedNV.OnValueChanged += HandleGameplayStartedChanged;
        // Seeds the rollback detector with the current time so the first tick does not compare
        // against a stale reading.
        _lastObservedSessionTime = _sessionTimerService != null ? _sessionTimerService.ElapsedTime : -1f;

        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm != null)
        {
            pgdm.OnPlayerUnitRegistered -= HandlePlayerUnitRegistered;
            pgdm.OnPlayerUnitRegistered += HandlePlayerUnitRegistered;
            // Looks up the team now in case the owner registered earlier. Otherwise
            // HandlePlayerUnitRegistered catches the registration when it happens later.
            TryResolveOwnerTeam();
        }

        // Only the server registers the spawner, listens to gameplay events and schedules waves.
        // On clients this component stays idle apart from the handlers above.
        if (IsServer)
        {
            if (!s_activeSpawners.Contains(this))
            {
                s_activeSpawners.Add(this);
            }

            SurvivalSpawnService.OnDifficultyStepChanged += HandleDifficultyStepChanged;
            Unit.playerCharacterDied += HandlePlayerCharacterDied;
            Unit.playerCharacterResurrected += HandlePlayerCharacterResurrected;
            if (GameStageManager.I != null)
            {
                GameStageManager.I.OnStageChanged += HandleStageChanged;
            }

            // Either the first server spawner, or one that appears while the timer is near zero,
            // clears the shared counts and the boss cursor left over from an earlier session.
            if (ShouldResetBossSequenceOnSpawn())
            {
                ResetGlobalBossSequenceState();
            }

            ScheduleFirstSpawn();
        }
    }

    /// <summary>
    /// While a lobby controller exists this returns before any cleanup, so the spawner stays
    /// registered and its counts stay in place. OnDisable still removes the event handlers.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        // Не очищаем глобальное состояние, пока активен контроллер лобби.
        if (UILobbySteamController.I != null)
        {
            return;
        }

        if (IsServer)
        {
            // Removes this spawner's regular enemies from the global count before clearing its
            // lists. When this was the last spawner, queued spawns are dropped as well, so the
            // next session starts with zero pending.
            s_activeSpawners.Remove(this);
            SetGlobalAliveCount(s_globalAliveCount - _aliveUnits.Count);
            _aliveUnits.Clear();
            _aliveBosses.Clear();
            if (s_activeSpawners.Count == 0)
            {
                s_pendingSpawnCount = 0;
            }

            SurvivalSpawnService.OnDifficultyStepChanged -= HandleDifficultyStepChanged;
            Unit.playerCharacterDied -= HandlePlayerCharacterDied;
            Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;
            if (GameStageManager.I != null)
            {
                GameStageManager.I.OnStageChanged -= HandleStageChanged;
            }
        }

        // Runs on every peer, because the gameplay and registration handlers were added on clients
        // too.
        if (_gameFlowManager != null)
        {
            _gameFlowManager.GameplayStartedNV.OnValueChanged -= HandleGameplayStartedChanged;
        }

        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm != null)
        {
            pgdm.OnPlayerUnitRegistered -= HandlePlayerUnitRegistered;
        }

        _spawnAccumulator = 0f;
    }

    /// <summary>
    /// Detaches the same handlers as OnNetworkDespawn but leaves the shared counts alone. This way
    /// handlers are removed even when OnNetworkDespawn returns early because of the lobby
    /// controller.
    /// </summary>
    private void OnDisable()
    {
        if (IsServer)
        {
            SurvivalSpawnService.OnDifficultyStepChanged -= HandleDifficultyStepChanged;
            Unit.playerCharacterDied -= HandlePlayerCharacterDied;
            Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;
            if (GameStageManager.I != null)
            {
                GameStageManager.I.OnStageChanged -= HandleStageChanged;
            }
        }

        if (_gameFlowManager != null)
        {
            _gameFlowManager.GameplayStartedNV.OnValueChanged -= HandleGameplayStartedChanged;
        }

        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm != null)
        {
            pgdm.OnPlayerUnitRegistered -= HandlePlayerUnitRegistered;
        }
    }

    private void ScheduleFirstSpawn()
    {
        // A negative startDelaySeconds counts as zero. The credit is cleared so a wave cannot
        // start with credit left from before.
        _nextSpawnTime = _sessionTimerService.ElapsedTime + Mathf.Max(0f, settings.startDelaySeconds);
        _spawnAccumulator = 0f;
    }

    /// <summary>
    /// Starts a fixed 10-second pause measured on the session timer, after which TickSpawnLogic
    /// reschedules the first wave. Resetting the boss cursor to -1 lets the new stage's schedule
    /// start from its first entry. Bumping _stageToken makes pool callbacks still in flight despawn
    /// what they produce instead of registering it. StopAllCoroutines ends this instance's
    /// staggered groups at once.
    /// </summary>
    private void HandleStageChanged(int previousStage, int newStage)
    {
        s_globalLastBossSpawnedIndex = -1;
        _isInStageTransitionDelay = true;
        _stageTransitionDelayEndTime = _sessionTimerService.ElapsedTime + 10f;
        _spawnAccumulator = 0f;
        _stageToken++;
        StopAllCoroutines();
        // Reset pending to avoid blocking new spawns after async clear
        s_pendingSpawnCount = 0;
        // Clear old alive enemies
        DespawnAllAliveUnits();
    }

    private void Update()
    {
        if (!IsServer)
        {
            return;
        }

        TickSpawnLogic();
    }

    /// <summary>
    /// Order matters here. Rollback detection may reschedule, and CleanupDead frees capacity before
    /// it is measured. The stage pause then gates everything. Bosses are checked every frame before
    /// the wave timer gate, so a due boss does not wait for the next wave tick.
    /// </summary>
    private void TickSpawnLogic()
    {
        // Не спавним при паузе (timeScale == 0)
        if (Time.timeScale <= 0f)
        {
            return;
        }
        DetectSessionRestartByTimerRollback();
        CleanupDead();
        // While the pause runs nothing spawns, bosses included. When it ends, the first wave is
        // scheduled startDelaySeconds later rather than immediately.
        if (_isInStageTransitionDelay)
        {
            if (_sessionTimerService.ElapsedTime >= _stageTransitionDelayEndTime)
            {
                _isInStageTransitionDelay = false;
                ScheduleFirstSpawn();
            }
            else
            {
                return;
            }
        }

        SpawnDifficultyBoss();
        // Read before the time gate so every branch below that sets _nextSpawnTime uses the same
        // interval.
        float currentInterval = _spawnService.EvaluateInterval();

        if (_sessionTimerService.ElapsedTime < _nextSpawnTime)
        {
            return;
        }

        int effectiveLimit;
        int currentAliveCount;
        int localMaxAlive;
        // Global mode compares alive plus queued enemies across all spawners with one fixed cap.
        // Local mode compares only this spawner's own list with a cap that depends on difficulty.
        if (settings.useGlobalAliveLimit)
        {
            currentAliveCount = EffectiveGlobalCount;
            effectiveLimit = settings.globalMaxAliveLimit;
        }
        else
        {
            localMaxAlive = _spawnService.EvaluateMaxAlive();
            // A local cap of zero or less means nothing may spawn now. The credit is dropped and
            // the next check waits a full interval.
            if (localMaxAlive <= 0)
            {
                _spawnAccumulator = 0f;
                _nextSpawnTime = _sessionTimerService.ElapsedTime + currentInterval;
                return;
            }
            currentAliveCount = _aliveUnits.Count;
            effectiveLimit = localMaxAlive;
        }

        _spawnAccumulator += _spawnService.EvaluateSpawnCount();
        // Capping the credit at the limit keeps it from piling up while the cap is full, so a
        // freed slot cannot release more than one limit's worth at once.
        _spawnAccumulator = Mathf.Min(_spawnAccumulator, effectiveLimit);

        // Example: credit 0.6 plus 2 gives 2.6, which is under a limit of 10. The floor gives 2,
        // but with 9 alive only 1 slot is left, so 1 spawns and 1.6 carries over to the next tick.
        int desiredSpawn = Mathf.FloorToInt(_spawnAccumulator);
        int remainingCapacity = Mathf.Max(0, effectiveLimit - currentAliveCount);
        desiredSpawn = Mathf.Min(desiredSpawn, remainingCapacity);

        if (desiredSpawn <= 0)
        {
            _nextSpawnTime = _sessionTimerService.ElapsedTime + currentInterval;
            return;
        }

        _spawnAccumulator = Mathf.Max(0f, _spawnAccumulator - desiredSpawn);

        // A group size of zero or less falls back to 5. Twelve units with size 5 start three
        // coroutines of 5, 5 and 2 units, which run side by side.
        int maxPerGroup = settings.staggerGroupSize > 0 ? settings.staggerGroupSize : 5;
        int remaining = desiredSpawn;
        while (remaining > 0)
        {
            int count = Mathf.Min(remaining, maxPerGroup);
            remaining -= count;
            StartCoroutine(SpawnGroupStaggered(count));
        }

        _nextSpawnTime = _sessionTimerService.ElapsedTime + currentInterval;
    }

    /// <summary>
    /// The first unit of a group spawns on the coroutine's first step. Each later unit waits a
    /// random delay between staggerMinDelay and staggerMaxDelay, and a reversed range collapses to
    /// the minimum. The stage token captured at the start is checked before and after each wait.
    /// </summary>
    private System.Collections.IEnumerator SpawnGroupStaggered(int count)
    {
        int token = _stageToken;
        float minDelay = settings.staggerMinDelay;
        float maxDelay = settings.staggerMaxDelay;
        if (maxDelay < minDelay)
        {
            maxDelay = minDelay;
        }

        for (int i = 0; i < count; i++)
        {
            if (token != _stageToken)
            {
                yield break;
            }

            // This uses globalMaxAliveLimit whatever useGlobalAliveLimit says. It ends the rest of
            // the group instead of waiting, and units cut here are not credited back.
            if (EffectiveGlobalCount >= settings.globalMaxAliveLimit)
            {
                yield break;
            }

            if (i > 0)
            {
                // WaitForSeconds runs on scaled time, so changing timeScale also stretches or
                // shrinks the stagger.
                yield return new WaitForSeconds(Random.Range(minDelay, maxDelay));
            }

            // Checked again after the wait, because server state may have changed while the
            // coroutine was suspended.
            if (!IsServer)
            {
                yield break;
            }
            if (token != _stageToken)
            {
                yield break;
            }

            // A null prefab ends the whole group, while a failed position search below only skips
            // that one unit.
            Unit prefab = _spawnService.PickEnemyPrefab();
            if (prefab == null)
            {
                yield break;
            }

            if (TryFindSpawnPosition(out var spawnPos))
            {
                SpawnUnit(prefab, spawnPos);
            }
        }
    }

    /// <summary>
    /// Uses the stage clock from the spawn service, not the session clock, so the schedule restarts
    /// with each stage. The shared cursor moves only when a boss is handed to the pool or the entry
    /// can never spawn. A failed position search or a full limit therefore retries the same entry
    /// on the next frame.
    /// </summary>
    private void SpawnDifficultyBoss()
    {
        List<SurvivalSpawnSettings.BossSpawnEntry> schedule = settings != null ? settings.bossSpawnSchedule : null;
        if (schedule == null || schedule.Count == 0)
        {
            return;
        }

        float stageTimeSeconds = _spawnService != null ? _spawnService.StageElapsedTime : 0f;
        int dueBossIndex = GetNextDueBossIndexByTime(stageTimeSeconds, schedule, s_globalLastBossSpawnedIndex);
        if (dueBossIndex < 0)
        {
            return;
        }

        bool isSinglePlayer = GameFlowManager.I != null && GameFlowManager.I.IsSinglePlayer;

        // В мультиплеере спавнит только тот спавнер, чей владелец является текущей целью босса
        if (!isSinglePlayer)
        {
            // Until the owner's team is known, this spawner never places bosses in multiplayer.
            if (!_hasOwnerTeam)
            {
                return;
            }

            if (!TryGetCurrentBossTargetTeam(out PlayerTeam currentTargetTeam))
            {
                return;
            }

            if (_ownerTeam != currentTargetTeam)
            {
                return;
            }
        }

        SurvivalSpawnSettings.BossSpawnEntry dueEntry = schedule[dueBossIndex];
        GameObject bossPrefabGO = dueEntry != null ? dueEntry.bossPrefab : null;
        // A missing prefab still consumes the entry, so it cannot block every later boss.
        if (bossPrefabGO == null)
        {
            s_globalLastBossSpawnedIndex = dueBossIndex;
            return;
        }

        Unit bossPrefab = bossPrefabGO.GetComponent<Unit>();
        if (bossPrefab == null)
        {
            if (verboseLog)
            {
                Debug.LogWarning("[SurvivalSpawner] Boss prefab does not contain Unit component. Skipping.");
            }
            s_globalLastBossSpawnedIndex = dueBossIndex;
            return;
        }

        // SpawnUnit returns true once the pool holds the request, before the boss exists. The
        // cursor and the target team therefore advance at scheduling time.
        if (TryFindSpawnPosition(out var spawnPos) && SpawnUnit(bossPrefab, spawnPos))
        {
            s_globalLastBossSpawnedIndex = dueBossIndex;
            if (!isSinglePlayer)
            {
                AdvanceBossTargetTeamCycle();
            }
        }
    }

    /// <summary>
    /// Diagnostic only. With verboseLog on, it prints a snapshot of the spawn-service values at the
    /// moment the difficulty step changes, and it changes no state.
    /// </summary>
    private void HandleDifficultyStepChanged(int step)
    {
        if (!verboseLog || !IsServer)
        {
            return;
        }

        float now = _sessionTimerService != null ? _sessionTimerService.ElapsedTime : 0f;
        float snapshotInterval = _spawnService.EvaluateInterval();
        int snapshotSpawnCount = _spawnService.EvaluateSpawnCount();
        int snapshotMaxAlive = _spawnService.EvaluateMaxAlive();
        bool burstActive = settings.IsBurstActive(now);
        float burstMul = settings.GetBurstMultiplier(now);
        bool useGlobal = settings.useGlobalAliveLimit;
        int effectiveMax = useGlobal ? settings.globalMaxAliveLimit : snapshotMaxAlive;

        Debug.Log($"[SurvivalSpawner] ═══ ВОЛНА {step} ═══ " +
            $"time={now:F1}s | interval={snapshotInterval:F2}s | " +
            $"spawnCount={snapshotSpawnCount} | maxAlive={effectiveMax} (global={useGlobal}) | " +
            $"burst={burstActive} (x{burstMul:F1}) | " +
            $"alive: local={_aliveUnits.Count} global={s_globalAliveCount} | " +
            $"pool={(_spawnService.CurrentPool != null ? _spawnService.CurrentPool.name : "null")}");
    }

    /// <summary>
    /// True for the very first spawner after startup, or for any spawner that appears while the
    /// session timer reads at most 0.25 seconds. A spawner joining mid-session leaves the shared
    /// state alone.
    /// </summary>
    private bool ShouldResetBossSequenceOnSpawn()
    {
        if (!s_bossSequenceInitialized)
        {
            return true;
        }

        if (_sessionTimerService == null)
        {
            return false;
        }

        // First join while timer has not started counting yet.
        return _sessionTimerService.ElapsedTime <= 0.25f;
    }

    /// <summary>
    /// Resets everything shared between spawners except s_activeSpawners. It is called on spawn, on
    /// a false-to-true gameplay start, and on a detected timer rollback.
    /// </summary>
    private static void ResetGlobalBossSequenceState()
    {
        s_globalLastBossSpawnedIndex = -1;
        SetGlobalAliveCount(0);
        s_pendingSpawnCount = 0;
        s_bossTargetCycle.Clear();
        s_bossTargetCycleIndex = 0;
        s_bossSequenceInitialized = true;
    }

    /// <summary>
    /// Checks the cycle against the players present first, so the returned team belongs to a
    /// current player. An out-of-range cursor wraps to 0. Returns false only when no player
    /// qualifies.
    /// </summary>
    private static bool TryGetCurrentBossTargetTeam(out PlayerTeam team)
    {
        team = PlayerTeam.None;
        EnsureBossTargetCycle(PlayerGameDataManager.I);
        if (s_bossTargetCycle.Count == 0)
        {
            return false;
        }

        if (s_bossTargetCycleIndex < 0 || s_bossTargetCycleIndex >= s_bossTargetCycle.Count)
        {
            s_bossTargetCycleIndex = 0;
        }

        team = s_bossTargetCycle[s_bossTargetCycleIndex];
        return true;
    }

    /// <summary>
    /// Moves to the next team. After the last team the cycle is rebuilt with a fresh shuffle, so
    /// each team in the cycle is targeted once before any repeats, unless the set of players
    /// changes.
    /// </summary>
    private static void AdvanceBossTargetTeamCycle()
    {
        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm == null)
        {
            return;
        }

        EnsureBossTargetCycle(pgdm);
        if (s_bossTargetCycle.Count == 0)
        {
            return;
        }

        s_bossTargetCycleIndex++;
        if (s_bossTargetCycleIndex >= s_bossTargetCycle.Count)
        {
            RebuildBossTargetCycle(pgdm);
            s_bossTargetCycleIndex = 0;
        }
    }

    /// <summary>
    /// Rebuilds when the qualifying teams differ from the cycle in count or membership. Example:
    /// cycle [P2, P1] against available [P1, P3] has equal counts but lacks P3, so it is reshuffled
    /// and the cursor restarts at 0. An unchanged set keeps both the order and the cursor.
    /// </summary>
    private static void EnsureBossTargetCycle(PlayerGameDataManager pgdm)
    {
        List<PlayerTeam> available = GetAvailableBossTargetTeams(pgdm);
        if (available.Count == 0)
        {
            s_bossTargetCycle.Clear();
            s_bossTargetCycleIndex = 0;
            return;
        }

        bool needsRebuild = s_bossTargetCycle.Count != available.Count;
        if (!needsRebuild)
        {
            for (int i = 0; i < available.Count; i++)
            {
                if (!s_bossTargetCycle.Contains(available[i]))
                {
                    needsRebuild = true;
                    break;
                }
            }
        }

        if (needsRebuild)
        {
            RebuildBossTargetCycle(pgdm);
            s_bossTargetCycleIndex = 0;
            return;
        }

        if (s_bossTargetCycleIndex >= s_bossTargetCycle.Count)
        {
            s_bossTargetCycleIndex = 0;
        }
    }

    /// <summary>
    /// Queries the teams again instead of reusing the caller's list, then shuffles them and
    /// replaces the cycle contents in place.
    /// </summary>
    private static void RebuildBossTargetCycle(PlayerGameDataManager pgdm)
    {
        List<PlayerTeam> available = GetAvailableBossTargetTeams(pgdm);
        ShuffleTeams(available);
        s_bossTargetCycle.Clear();
        s_bossTargetCycle.AddRange(available);
    }

    /// <summary>
    /// Returns a new list of distinct teams, in player-list order, whose entry has a player unit
    /// and whose team lies between Player1 and Player4 inclusive by enum value. A null manager
    /// gives an empty list.
    /// </summary>
    private static List<PlayerTeam> GetAvailableBossTargetTeams(PlayerGameDataManager pgdm)
    {
        List<PlayerTeam> teams = new List<PlayerTeam>();
        if (pgdm == null)
        {
            return teams;
        }

        for (int i = 0; i < pgdm.playerBases.Count; i++)
        {
            PlayerGameDataManager.PlayerData playerData = pgdm.playerBases[i];
            if (playerData == null || playerData.playerUnit == null)
            {
                continue;
            }

            if (playerData.team < PlayerTeam.Player1 || playerData.team > PlayerTeam.Player4)
            {
                continue;
            }

            if (!teams.Contains(playerData.team))
            {
                teams.Add(playerData.team);
            }
        }

        return teams;
    }

    /// <summary>
    /// Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, hence i + 1, so an
    /// element may stay where it is.
    /// </summary>
    private static void ShuffleTeams(List<PlayerTeam> teams)
    {
        for (int i = teams.Count - 1; i > 0; i--)
        {
            int swapIndex = Random.Range(0, i + 1);
            PlayerTeam tmp = teams[i];
            teams[i] = teams[swapIndex];
            teams[swapIndex] = tmp;
        }
    }

    /// <summary>
    /// Acts only on the server and only on a false-to-true change. The stop transition does nothing
    /// here.
    /// </summary>
    private void HandleGameplayStartedChanged(bool previous, bool current)
    {
        if (!IsServer)
        {
            return;
        }

        // Party leader starts a new session. Reset global boss cursor and reschedule first wave.
        if (!previous && current)
        {
            ResetGlobalBossSequenceState();
            ScheduleFirstSpawn();
            _lastObservedSessionTime = _sessionTimerService != null ? _sessionTimerService.ElapsedTime : -1f;
        }
    }

    /// <summary>
    /// A timer that jumps backward means a new session began without the gameplay flag changing.
    /// The 0.01 margin ignores float jitter. Example: last 300 and now 2 triggers a reset, while
    /// last 5.004 and now 5.0 does not.
    /// </summary>
    private void DetectSessionRestartByTimerRollback()
    {
        if (!IsServer || _sessionTimerService == null)
        {
            return;
        }

        float now = _sessionTimerService.ElapsedTime;
        if (_lastObservedSessionTime >= 0f && now + 0.01f < _lastObservedSessionTime)
        {
            ResetGlobalBossSequenceState();
            ScheduleFirstSpawn();
        }

        _lastObservedSessionTime = now;
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip the next entry. Each dead or destroyed regular
    /// enemy releases one global slot, while dead bosses are only dropped from the local list. A
    /// destroyed Unity object compares equal to null here.
    /// </summary>
    private void CleanupDead()
    {
        for (int i = _aliveUnits.Count - 1; i >= 0; i--)
        {
            var u = _aliveUnits[i];
            if (u == null || u.IsDead)
            {
                _aliveUnits.RemoveAt(i);
                SetGlobalAliveCount(s_globalAliveCount - 1);
            }
        }

        for (int i = _aliveBosses.Count - 1; i >= 0; i--)
        {
            var u = _aliveBosses[i];
            if (u == null || u.IsDead)
            {
                _aliveBosses.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns false when no candidate lands in either cone. In that case position keeps the anchor
    /// position set at the top, and callers do not use it.
    /// </summary>
    private bool TryFindSpawnPosition(out Vector3 position)
    {
        position = anchor ? anchor.position : transform.position;

        // When minSpawnRadius is not positive it becomes 1, and when maxSpawnRadius is not above
        // the minimum it becomes minimum plus 1. The maximum then grows by one per difficulty
        // step, up to 50. Example: min 5, max 15 and step 3 give 5 to 18; at step 40 the range is
        // 5 to 50.
        float minR = (settings.minSpawnRadius > 0f) ? settings.minSpawnRadius : 1f;
        float baseMaxR = (settings.maxSpawnRadius > minR) ? settings.maxSpawnRadius : (minR + 1f);
        int difficultyStep = (_spawnService != null) ? Mathf.Max(0, _spawnService.CurrentDifficultyStep) : 0;
        float dynamicMaxR = Mathf.Min(MaxDynamicSpawnRadiusCap, baseMaxR + difficultyStep);
        if (dynamicMaxR <= minR)
        {
            dynamicMaxR = minR + 1f;
        }

        int attempts = Mathf.Max(1, settings.attemptsPerSpawnPosition);
        Vector3 baseOrigin = anchor ? anchor.position : transform.position;
        Vector3 forward = anchor ? anchor.forward : transform.forward;
        // The cosine of the half-angle is the acceptance threshold. 90 degrees gives about 0.707,
        // 180 gives 0 (a whole half-plane), and 0 gives 1 (exactly forward only).
        float half = Mathf.Clamp(frontConeAngleDegrees, 0f, 180f) * 0.5f * Mathf.Deg2Rad;
        float frontDotThreshold = Mathf.Cos(half);

        // If inside base, try a nested front-arc search with outward expansion.
        if (IsInsidePlayerBase)
        {
            if (TryFindSpawnPositionDescendingWithBaseEscape(
                    baseOrigin,
                    forward,
                    frontDotThreshold,
                    minR,
                    dynamicMaxR,
                    attempts,
                    out position))
            {
                return true;
            }

            return false;
        }

        // Standard rule (used when not inside base).
        for (int i = 0; i < attempts; i++)
        {
            // Tries up to attempts candidates and keeps the first one inside the front cone.
            // Points almost on the origin are skipped because they have no usable direction.
            if (Helper.TryFindSpawnCenter(baseOrigin, minR, dynamicMaxR, 1, out var candidate, true))
            {
                Vector3 dir = (candidate - baseOrigin);
                if (dir.sqrMagnitude > 1e-4f)
                {
                    dir.Normalize();
                    if (Vector3.Dot(forward, dir) >= frontDotThreshold)
                    {
                        position = candidate;
                        return true;
                    }
                }
            }
        }

        // Only after every front attempt fails, the same number of tries look in the mirrored cone
        // behind the anchor.
        for (int i = 0; i < attempts; i++)
        {
            if (Helper.TryFindSpawnCenter(baseOrigin, minR, dynamicMaxR, 1, out var candidate, true))
            {
                Vector3 dirBack = (candidate - baseOrigin);
                if (dirBack.sqrMagnitude > 1e-4f)
                {
                    dirBack.Normalize();
                    if (Vector3.Dot(-forward, dirBack) >= frontDotThreshold)
                    {
                        position = candidate;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Searches from the outside in. It tries the front cone first, in one-unit bands from the
    /// outer radius down to the minimum, then the same bands behind. Each band hit goes to
    /// TryResolveBaseOverlap, which may push it further out. Example: radii 5 to 18 give front
    /// bands ending at 18, 17 and so on down to 5 before any back band is tried.
    /// </summary>
    private bool TryFindSpawnPositionDescendingWithBaseEscape(
        Vector3 baseOrigin,
        Vector3 forward,
        float frontDotThreshold,
        float minRadius,
        float maxRadius,
        int attemptsPerBand,
        out Vector3 position)
    {
        position = baseOrigin;

        // Priority 1: front arc only.
        for (float radiusMax = maxRadius; radiusMax >= minRadius; radiusMax -= BaseEscapeRadiusStep)
        {
            if (TryFindCandidateInBand(radiusMax, minRadius, baseOrigin, forward, frontDotThreshold, attemptsPerBand, useBackSector: false, out Vector3 candidateFront))
            {
                if (TryResolveBaseOverlap(
                        candidateFront,
                        radiusMax,
                        baseOrigin,
                        forward,
                        frontDotThreshold,
                        attemptsPerBand,
                        useBackSector: false,
                        out position))
                {
                    return true;
                }
            }
        }

        // Priority 2: back arc.
        for (float radiusMax = maxRadius; radiusMax >= minRadius; radiusMax -= BaseEscapeRadiusStep)
        {
            if (TryFindCandidateInBand(radiusMax, minRadius, baseOrigin, forward, frontDotThreshold, attemptsPerBand, useBackSector: true, out Vector3 candidateBack))
            {
                if (TryResolveBaseOverlap(
                        candidateBack,
                        radiusMax,
                        baseOrigin,
                        forward,
                        frontDotThreshold,
                        attemptsPerBand,
                        useBackSector: true,
                        out position))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The band runs from radius minus 1 up to radius, clamped below by minRadius. With radius 5
    /// and minRadius 5 it collapses to a ring of exactly 5. Returns the first candidate whose
    /// direction lies in the chosen cone, and leaves candidate at the origin on failure.
    /// </summary>
    private bool TryFindCandidateInBand(
        float radius,
        float minRadius,
        Vector3 baseOrigin,
        Vector3 forward,
        float frontDotThreshold,
        int attemptsPerBand,
        bool useBackSector,
        out Vector3 candidate)
    {
        candidate = baseOrigin;
        float maxR = Mathf.Max(minRadius, radius);
        float minR = Mathf.Max(minRadius, maxR - BaseEscapeRadiusStep);

        Vector3 sectorDir = useBackSector ? (-forward) : forward;
        for (int i = 0; i < attemptsPerBand; i++)
        {
            if (Helper.TryFindSpawnCenter(baseOrigin, minR, maxR, 1, out var bandCandidate, true))
            {
                Vector3 dir = (bandCandidate - baseOrigin);
                if (dir.sqrMagnitude <= 1e-4f)
                {
                    continue;
                }

                dir.Normalize();
                float dot = Vector3.Dot(sectorDir, dir);
                if (dot >= frontDotThreshold)
                {
                    candidate = bandCandidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// If the first candidate touches a base collider, bands move outward one unit at a time from
    /// startRadius plus 1 up to 50. Each band passes minimum 0, so it is just r minus 1 to r, in
    /// the same cone. Example: startRadius 18 tries bands ending at 19 through 50. The first point
    /// clear of base colliders wins.
    /// </summary>
    private bool TryResolveBaseOverlap(
        Vector3 initialCandidate,
        float startRadius,
        Vector3 baseOrigin,
        Vector3 forward,
        float frontDotThreshold,
        int attemptsPerBand,
        bool useBackSector,
        out Vector3 resolvedPosition)
    {
        // If candidate is already free - use it.
        if (!IsPositionInsidePlayerBase(initialCandidate))
        {
            resolvedPosition = initialCandidate;
            return true;
        }

        // Position is blocked by PlayerBase triggers: search larger radii up to the cap.
        for (float radiusMax = startRadius + BaseEscapeRadiusStep;
             radiusMax <= MaxDynamicSpawnRadiusCap;
             radiusMax += BaseEscapeRadiusStep)
        {
            if (!TryFindCandidateInBand(
                    radiusMax,
                    0f,
                    baseOrigin,
                    forward,
                    frontDotThreshold,
                    attemptsPerBand,
                    useBackSector,
                    out Vector3 candidate))
            {
                continue;
            }

            if (!IsPositionInsidePlayerBase(candidate))
            {
                resolvedPosition = candidate;
                return true;
            }
        }

        // No valid position satisfies constraints.
        resolvedPosition = baseOrigin;
        return false;
    }

    /// <summary>
    /// Tests a 0.75 sphere against the PlayerBase layer only. QueryTriggerInteraction.Collide makes
    /// trigger colliders count too. Without that layer the result is always false.
    /// </summary>
    private bool IsPositionInsidePlayerBase(Vector3 position)
    {
        if (_playerBaseLayer < 0)
        {
            return false;
        }

        int playerBaseMask = 1 << _playerBaseLayer;
        return Physics.CheckSphere(position, BaseOverlapCheckRadius, playerBaseMask, QueryTriggerInteraction.Collide);
    }

    /// <summary>
    /// Despawns the live regular enemies and bosses, then subtracts the whole list length from the
    /// global count, dead entries included. Because those entries are cleared here, CleanupDead
    /// will not subtract them a second time. Bosses never touch the count.
    /// </summary>
    private void DespawnAllAliveUnits()
    {
        for (int i = _aliveUnits.Count - 1; i >= 0; i--)
        {
            Unit unit = _aliveUnits[i];
            if (unit != null && !unit.IsDead)
            {
                unit.ServerDespawn();
            }
        }
        SetGlobalAliveCount(s_globalAliveCount - _aliveUnits.Count);
        _aliveUnits.Clear();

        for (int i = _aliveBosses.Count - 1; i >= 0; i--)
        {
            Unit boss = _aliveBosses[i];
            if (boss != null && !boss.IsDead)
            {
                boss.ServerDespawn();
            }
        }
        _aliveBosses.Clear();
    }

    /// <summary>
    /// Despawns the specified number of units from spawners who have the most alive units.
    /// Used as a safety fallback when global limit is reached but desynchronization keeps the counter high.
    /// </summary>
    private static void DespawnFromLargestSpawners(int count)
    {
        for (int i = 0; i < count; i++)
        {
            PlayerSurvivalSpawner target = null;
            int maxAlive = 0;

            // Scans from the end and changes the target only on a strictly larger count, so on a
            // tie the spawner latest in the list is trimmed.
            for (int j = s_activeSpawners.Count - 1; j >= 0; j--)
            {
                PlayerSurvivalSpawner spawner = s_activeSpawners[j];
                if (spawner == null)
                {
                    s_activeSpawners.RemoveAt(j);
                    continue;
                }

                if (spawner._aliveUnits.Count > maxAlive)
                {
                    maxAlive = spawner._aliveUnits.Count;
                    target = spawner;
                }
            }

            // Stops once every spawner's list is empty, even if fewer than count units were
            // removed.
            if (target == null || maxAlive <= 0)
            {
                break;
            }

            target.DespawnOldestUnits(1);
        }
    }

    /// <summary>
    /// The first live entry in spawn order counts as the oldest. Dead or null entries ahead of it
    /// are left for CleanupDead. The unit is removed and its global slot released before
    /// ServerDespawn runs.
    /// </summary>
    private void DespawnOldestUnits(int count)
    {
        for (int i = 0; i < count && _aliveUnits.Count > 0; i++)
        {
            Unit unit = null;
            int index = -1;

            for (int j = 0; j < _aliveUnits.Count; j++)
            {
                Unit candidate = _aliveUnits[j];
                if (candidate != null && !candidate.IsDead)
                {
                    unit = candidate;
                    index = j;
                    break;
                }
            }

            if (unit == null)
            {
                break;
            }

            _aliveUnits.RemoveAt(index);
            SetGlobalAliveCount(s_globalAliveCount - 1);
            unit.ServerDespawn();

            if (verboseLog)
            {
                Debug.Log($"[SurvivalSpawner] Despawned oldest unit '{unit.name}' to make room.");
            }
        }
    }

    /// <summary>
    /// Returns true once the request is queued with the pool, not when the enemy exists. Bosses
    /// pass the same limit check as regular enemies, even though they are never counted in it.
    /// </summary>
    private bool SpawnUnit(Unit prefab, Vector3 position)
    {
        // Безопасный fallback в случае десинхронизации или отсутствия Network-событий
        if (EffectiveGlobalCount >= settings.globalMaxAliveLimit)
        {
            // Если счётчик залип, убираем самого старого юнита
            // у спавнера с наибольшим числом живых врагов.
            DespawnFromLargestSpawners(1);

            if (EffectiveGlobalCount >= settings.globalMaxAliveLimit)
            {
                // Настоящий лимит достигнут.
                return false;
            }
        }

        if (prefab == null)
        {
            return false;
        }

        if (_networkObjectPool == null)
        {
            if (verboseLog)
            {
                Debug.LogWarning("[SurvivalSpawner] NetworkObjectPool is not available; skipping scheduled spawn.");
            }
            return false;
        }

        // Counted as pending until the callback runs, so EffectiveGlobalCount covers the pool's
        // work. The callback decrements it first, clamped at zero, because a stage change may
        // already have reset it.
        s_pendingSpawnCount++;
        // Captured so a callback that arrives after a stage change despawns its object instead of
        // joining the new stage's lists.
        int spawnToken = _stageToken;
        _networkObjectPool.ScheduleSpawn(
            prefab.gameObject,
            position,
            Quaternion.identity,
            (NetworkObject netObj) =>
            {
                s_pendingSpawnCount = Mathf.Max(0, s_pendingSpawnCount - 1);

                if (spawnToken != _stageToken)
                {
                    if (netObj != null && netObj.IsSpawned)
                    {
                        netObj.Despawn();
                    }
                    return;
                }

                GameObject spawnedGo = netObj != null ? netObj.gameObject : null;
                if (spawnedGo == null)
                {
                    if (verboseLog)
                    {
                        Debug.LogWarning("[SurvivalSpawner] Scheduled spawn returned null GameObject.");
                    }
                    return;
                }

                // В survival живые враги должны преследовать игрока, а не PvP-точки защиты.
                // Если живых игроков нет — переключаем на осаду.
                Unit targetPlayer = FindAliveTargetPlayer();

                AICombatStrategyController combatController = spawnedGo.GetComponent<AICombatStrategyController>();
                // A controller that is not in siege mode and has a live target gets that player as
                // its priority. Any other controller, including one already in siege, is set to
                // siege. Objects without a controller are left as spawned.
                if (combatController && !combatController.IsSiegeMode && targetPlayer != null)
                {
                    AICombatPlayerFocusModule focusModule = spawnedGo.GetComponent<AICombatPlayerFocusModule>();
                    if (focusModule != null)
                    {
                        focusModule.SetPriorityPlayerUnit(targetPlayer);
                    }
                }
                else if (combatController != null)
                {
                    combatController.ServerSetStrategy(AICombatStrategyController.CombatStrategy.Siege);
                }

                Unit spawnedUnit = spawnedGo.GetComponent<Unit>();
                if (spawnedUnit != null)
                {
                    // Bosses go to their own list and skip the global count, while regular enemies
                    // raise it by one.
                    if (spawnedUnit.isBoss)
                    {
                        _aliveBosses.Add(spawnedUnit);
                    }
                    else
                    {
                        _aliveUnits.Add(spawnedUnit);
                        SetGlobalAliveCount(s_globalAliveCount + 1);
                    }

                    OnSurvivalEnemySpawned?.Invoke(spawnedUnit);
                }

                if (verboseLog)
                {
                    Debug.Log($"[SurvivalSpawner] Scheduled spawn of '{prefab.name}' at {position} done.");
                }
            });
        return true;
    }

    /// <summary>
    /// Sets the flag on any overlap with a PlayerBase-layer collider. Stay fires on every physics
    /// step, so after OnTriggerExit from one base collider the flag comes back while another still
    /// overlaps. The flag only changes how TryFindSpawnPosition searches.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (!IsServer)
        {
            return;
        }

        if (_playerBaseLayer >= 0 && other.gameObject.layer == _playerBaseLayer)
        {
            if (!_isInsidePlayerBase)
            {
                _isInsidePlayerBase = true;
                if (verboseLog)
                {
                    Debug.Log("[SurvivalSpawner] Entered PlayerBase area. Spawning paused.");
                }
            }
        }
    }

    /// <summary>
    /// Clears the flag as soon as any single PlayerBase-layer collider stops overlapping.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (!IsServer)
        {
            return;
        }

        if (_playerBaseLayer >= 0 && other.gameObject.layer == _playerBaseLayer)
        {
            if (_isInsidePlayerBase)
            {
                _isInsidePlayerBase = false;
                if (verboseLog)
                {
                    Debug.Log("[SurvivalSpawner] Exited PlayerBase area. Spawning resumed.");
                }
            }
        }
    }

    /// <summary>
    /// Among entries after lastBossSpawnedIndex whose time has passed, returns the one with the
    /// earliest time, or -1; on equal times the lower index wins. Example: times [60, 120, 30],
    /// cursor -1 and time 130 pick index 2. The cursor then becomes 2, so entries 0 and 1 are never
    /// picked in that stage.
    /// </summary>
    private int GetNextDueBossIndexByTime(float timeSeconds, List<SurvivalSpawnSettings.BossSpawnEntry> schedule, int lastBossSpawnedIndex)
    {
        int dueIndex = -1;
        float dueTime = float.PositiveInfinity;
        for (int i = 0; i < schedule.Count; i++)
        {
            SurvivalSpawnSettings.BossSpawnEntry entry = schedule[i];
            if (entry == null)
            {
                continue;
            }

            if (i <= lastBossSpawnedIndex)
            {
                continue;
            }

            if (timeSeconds < entry.timeSeconds)
            {
                continue;
            }

            if (entry.timeSeconds < dueTime)
            {
                dueTime = entry.timeSeconds;
                dueIndex = i;
            }
        }

        return dueIndex;
    }

    /// <summary>
    /// Records only the first registration that matches _owner. Once the team is known, later
    /// registrations are ignored.
    /// </summary>
    private void HandlePlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        if (_hasOwnerTeam)
        {
            return;
        }

        if (unit == _owner)
        {
            _ownerTeam = team;
            _hasOwnerTeam = true;
        }
    }

    /// <summary>
    /// Scans the player list for the entry whose unit is _owner. It does nothing when Awake found
    /// no owner.
    /// </summary>
    private void TryResolveOwnerTeam()
    {
        if (_owner == null)
        {
            return;
        }

        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm == null)
        {
            return;
        }

        for (int i = 0; i < pgdm.playerBases.Count; i++)
        {
            PlayerGameDataManager.PlayerData data = pgdm.playerBases[i];
            if (data != null && data.playerUnit == _owner)
            {
                _ownerTeam = data.team;
                _hasOwnerTeam = true;
                return;
            }
        }
    }

    /// <summary>
    /// Death and resurrection both recompute the target of every live enemy this spawner owns,
    /// through FindAliveTargetPlayer.
    /// </summary>
    private void HandlePlayerCharacterDied(Unit deadUnit)
    {
        if (!IsServer) return;
        RetargetAliveUnits();
    }

    private void HandlePlayerCharacterResurrected(Unit resUnit)
    {
        if (!IsServer) return;
        RetargetAliveUnits();
    }

    private void RetargetAliveUnits()
    {
        Unit targetPlayer = FindAliveTargetPlayer();

        RetargetList(_aliveUnits, targetPlayer);
        RetargetList(_aliveBosses, targetPlayer);

        if (verboseLog)
        {
            string reason = targetPlayer != null ? "PlayerFocus → " + targetPlayer.name : "Siege (all players dead)";
            Debug.Log($"[SurvivalSpawner] Retargeted {_aliveUnits.Count + _aliveBosses.Count} mob(s): {reason}");
        }
    }

    /// <summary>
    /// Uses the same rule as the spawn callback. Dead or missing units are skipped, and controllers
    /// already in siege stay in siege even once a living player is found again.
    /// </summary>
    private static void RetargetList(List<Unit> units, Unit targetPlayer)
    {
        for (int i = 0; i < units.Count; i++)
        {
            Unit unit = units[i];
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            AICombatStrategyController combatController = unit.GetComponent<AICombatStrategyController>();
            if (combatController && !combatController.IsSiegeMode && targetPlayer != null)
            {
                AICombatPlayerFocusModule focusModule = unit.GetComponent<AICombatPlayerFocusModule>();
                if (focusModule != null)
                {
                    focusModule.SetPriorityPlayerUnit(targetPlayer);
                }
            }
            else if (combatController != null)
            {
                combatController.ServerSetStrategy(AICombatStrategyController.CombatStrategy.Siege);
            }
        }
    }

    /// <summary>
    /// Возвращает живого игрока для фокуса AI: предпочитаем владельца спавнера, иначе берём
    /// любого другого живого игрока из PlayerGameDataManager. Если живых игроков нет — null (siege fallback).
    /// </summary>
    private Unit FindAliveTargetPlayer()
    {
        if (_owner != null && !_owner.IsDead)
        {
            return _owner;
        }

        PlayerGameDataManager pgdm = PlayerGameDataManager.I;
        if (pgdm == null)
        {
            return null;
        }

        // The first living player other than _owner, in the manager's order, wins. The owner was
        // already checked above.
        List<Unit> all = pgdm.GetAllPlayerUnits();
        for (int i = 0; i < all.Count; i++)
        {
            Unit u = all[i];
            if (u == null || u.IsDead) continue;
            if (u == _owner) continue;
            return u;
        }

        return null;
    }
}
