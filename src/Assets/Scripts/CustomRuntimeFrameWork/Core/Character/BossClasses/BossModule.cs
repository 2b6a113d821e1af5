/*
 * Runs a boss's attack patterns on the server, timed by the session timer rather than by frame
 * time. While the boss is alive and the timer runs, each server frame samples the horizontal
 * velocity of every player unit for aim prediction. The same frame holds the boss still during a
 * pattern animation and lets each BossAttackPattern decide whether to fire. Patterns call back
 * into GetPredictedTargetPosition and StartPatternAnimation, and the animation is mirrored on
 * clients through ClientRpcs. Static events announce spawn and, when the owner is dead at despawn,
 * defeat and final-boss defeat.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class BossModule : NetworkBehaviour, IUnitModule
{
    [SerializeField] private string bossName = "Boss";
    [SerializeField] private bool isFinalBoss;
    [SerializeField] private BossAttackPattern[] attackPatterns;
    private List<Unit> playerCharacters = new List<Unit>();
    private Unit _owner;
    /// <summary>
    /// Last sampled position, time and velocity for each player, keyed by Unity instance id.
    /// </summary>
    private readonly Dictionary<int, MotionSample> _targetMotionSamples = new Dictionary<int, MotionSample>();
    private bool _patternAnimationActive;
    private float _patternAnimationEndTime;
    private int _patternAnimationIndex = -1;
    /// <summary>
    /// Stays -1 until the boss spawns on the network.
    /// </summary>
    private float _spawnSessionTime = -1f;
    public static System.Action<Unit> OnBossSpawned;
    public static System.Action<Unit> OnBossDefeated;
    public static System.Action<Unit> OnFinalBossDefeated;

    public string BossName => bossName;
    public bool IsFinalBoss => isFinalBoss;
    public float SpawnSessionTime => _spawnSessionTime;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        // Initialize() sets each pattern's first use to firstUseDelay as an absolute time;
        // OnNetworkSpawn and OnEnable later re-base it on the current session time.
        playerCharacters = PlayerGameDataManager.I.GetAllPlayerUnits();
        foreach (var pattern in attackPatterns)
        {
            pattern.Initialize();
        }
    }

    // =======================
    // Spawn / Despawn
    // =======================

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // обновляем список игроков при спавне (на случай если менялся состав)
        playerCharacters = PlayerGameDataManager.I.GetAllPlayerUnits();
        _targetMotionSamples.Clear();

        // Session time falls back to 0 when no SessionTimerService exists.
        float currentTime = TorreTo.SessionTimerService.I != null
            ? TorreTo.SessionTimerService.I.ElapsedTime
            : 0f;

        _spawnSessionTime = currentTime;

        // инициализируем кулдауны паттернов на фиксированное время сессии в момент спавна
        foreach (var pattern in attackPatterns)
        {
            pattern.Initialize(currentTime);
        }

        OnBossSpawned?.Invoke(_owner);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _targetMotionSamples.Clear();
        // Despawn counts as a defeat only when the owner is dead, so despawning a living boss
        // raises no events.
        if (_owner == null || !_owner.IsDead)
            return;

        OnBossDefeated?.Invoke(_owner);

        if (isFinalBoss)
            OnFinalBossDefeated?.Invoke(_owner);
    }

    void OnEnable()
    {
        playerCharacters = PlayerGameDataManager.I.GetAllPlayerUnits();
        _targetMotionSamples.Clear();

        float currentTime = TorreTo.SessionTimerService.I != null
            ? TorreTo.SessionTimerService.I.ElapsedTime
            : 0f;

        foreach (var pattern in attackPatterns)
        {
            pattern.Initialize(currentTime);
        }
    }

    void Update()
    {
        // Only the server runs patterns; clients get the animation through the ClientRpcs.
        if (!IsServer) return;

        if (_owner == null) return;
        if (_owner.IsDead) return;

        // While the session timer is absent or not running, patterns do not advance, since their
        // cooldowns are compared against its elapsed time.
        if (TorreTo.SessionTimerService.I == null ||
            !TorreTo.SessionTimerService.I.IsRunning)
            return;

        float currentTime = TorreTo.SessionTimerService.I.ElapsedTime;
        UpdateTargetMotionSamples(currentTime);

        if (_patternAnimationActive)
        {
            if (currentTime >= _patternAnimationEndTime)
                StopPatternAnimation();
            else if (_owner != null && _owner.Movement != null)
                _owner.Movement.Stop();
        }

        foreach (var pattern in attackPatterns)
        {
            pattern.UpdateMe(_owner, playerCharacters, currentTime, this);
        }
    }

    private void UpdateTargetMotionSamples(float currentTime)
    {
        if (playerCharacters == null) return;

        for (int i = 0; i < playerCharacters.Count; i++)
        {
            Unit targetUnit = playerCharacters[i];
            if (targetUnit == null) continue;

            int instanceId = targetUnit.GetInstanceID();
            Vector3 currentPosition = targetUnit.transform.position;

            if (_targetMotionSamples.TryGetValue(instanceId, out MotionSample sample)
                && sample.IsInitialized)
            {
                // Velocity is the displacement since the last sample divided by elapsed session
                // time, with the vertical part dropped: 3 units along x over 0.5 seconds gives
                // (6,0,0). Under 0.0001 seconds only the position is updated, which keeps the
                // previous velocity and avoids dividing by a near-zero interval.
                float dt = currentTime - sample.Time;
                if (dt > 0.0001f)
                {
                    Vector3 velocity = (currentPosition - sample.Position) / dt;
                    velocity.y = 0f;
                    sample.Velocity = velocity;
                    sample.Time = currentTime;
                    sample.Position = currentPosition;
                    _targetMotionSamples[instanceId] = sample;
                }
                else
                {
                    sample.Position = currentPosition;
                    _targetMotionSamples[instanceId] = sample;
                }
            }
            else
            {
                sample = new MotionSample
                {
                    Position = currentPosition,
                    Velocity = Vector3.zero,
                    Time = currentTime,
                    IsInitialized = true
                };
                _targetMotionSamples[instanceId] = sample;
            }
        }
    }

    internal Vector3 GetPredictedTargetPosition(Unit owner, Unit target, float predictionTime)
    {
        if (target == null) return Vector3.zero;

        Vector3 currentPosition = target.transform.position;
        // Linear extrapolation: velocity (6,0,0) with predictionTime 2 gives a point 12 units
        // ahead along x. Non-positive prediction times, unsampled targets and near-zero velocities
        // return the current position, and a null target returns Vector3.zero.
        float clampedPrediction = Mathf.Max(0f, predictionTime);
        if (clampedPrediction <= 0f) return currentPosition;

        if (_targetMotionSamples.TryGetValue(target.GetInstanceID(), out MotionSample sample))
        {
            Vector3 velocity = sample.Velocity;
            if (velocity.sqrMagnitude > 0.0001f)
            {
                return currentPosition + velocity * clampedPrediction;
            }
        }

        return currentPosition;
    }

    internal void StartPatternAnimation(int abilityIndex, float duration, float currentTime)
    {
        // A non-positive duration starts nothing, so no animation state or rotation lock is set.
        if (duration <= 0f) return;

        _patternAnimationActive = true;
        _patternAnimationEndTime = currentTime + duration;
        _patternAnimationIndex = abilityIndex;

        // Rotation is held at the current facing until StopPatternAnimation unlocks it.
        if (_owner != null && _owner.Movement != null)
            _owner.Movement.LockRotation(_owner.transform.rotation);

        var legacy = _owner.GetComponent<LegacyAnimationUnitModule>();
        legacy?.TriggerAbility(false, true);

        TriggerPatternAnimationClientRpc(abilityIndex, false);
    }

    private void StopPatternAnimation()
    {
        if (!_patternAnimationActive) return;

        _patternAnimationActive = false;

        if (_owner != null && _owner.Movement != null)
            _owner.Movement.UnlockRotation();

        var legacy = _owner.GetComponent<LegacyAnimationUnitModule>();
        // An index of -1 means no pattern animation was recorded, so nothing is reset.
        if (_patternAnimationIndex >= 0)
        {
            legacy?.ResetAbility(_patternAnimationIndex);
            ResetPatternAnimationClientRpc(_patternAnimationIndex);
        }

        _patternAnimationIndex = -1;
    }

    [ClientRpc]
    private void TriggerPatternAnimationClientRpc(int abilityIndex, bool persistent)
    {
        // The server already triggered the animation locally in StartPatternAnimation, so it
        // returns here to avoid triggering twice.
        if (IsServer) return;
        if (_owner == null) return;
        var legacy = _owner.GetComponent<LegacyAnimationUnitModule>();
        legacy?.TriggerAbility(false, true);
    }

    [ClientRpc]
    private void ResetPatternAnimationClientRpc(int abilityIndex)
    {
        // Clients reset both the legacy module and the animator module, while the server resets
        // only the legacy one.
        if (IsServer) return;
        if (_owner == null) return;
        var legacy = _owner.GetComponent<LegacyAnimationUnitModule>();
        var animator = _owner.animatorUnitModule;
        if (legacy != null) legacy.ResetAbility(abilityIndex);
        if (animator != null) animator.ResetAbility(abilityIndex);
    }

    private struct MotionSample
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Time;
        public bool IsInitialized;
    }
}
