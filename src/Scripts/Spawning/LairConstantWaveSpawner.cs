/*
 * Keeps a lair topped up with units on the server. Each Update drops dead entries, compares the
 * live count with a day-scaled limit, and spawns one unit whenever a countdown timer runs out
 * while below that limit. The limit is maxAlive plus perDayIncrease for each day after the first,
 * optionally capped by maxAliveCap. A drop in the live count makes the next spawn wait at least
 * respawnDelayOnDeath, and a new day shortens the timer. OnMatchStarted sets the running flag from
 * autoStart, and StartSpawning and StopSpawning toggle it.
 */
using System;
using Unity.Netcode;
using UnityEngine;

public class LairConstantWaveSpawner : BaseLairSpawner
{
    [Header("Constant Wave Settings")]
    [Tooltip("Максимум одновременно живых юнитов (база для дня 1)")]
    [Min(0)] public int maxAlive = 6;
    
    [Tooltip("Задержка между появлением юнитов при первичном заполнении")]
    [Min(0f)] public float spawnInterval = 0.75f;
    [Tooltip("Задержка респавна после смерти одного из мобов")]
    [Min(0f)] public float respawnDelayOnDeath = 0.25f;
    
    [Tooltip("Автоматически стартовать спавн при начале матча")]
    public bool autoStart = true;

    [Header("Progression")]
    [Tooltip("Включить прогрессию: лимит MaxAlive растёт каждый новый день на указанное значение")]
    public bool progressionEnabled = true;
    [Tooltip("Прирост MaxAlive на каждый новый день")]
    [Min(0)] public int perDayIncrease = 1;
    [Tooltip("Ограничение сверху для MaxAlive (0 — без лимита)")]
    [Min(0)] public int maxAliveCap = 0;

    /// <summary>
    /// The countdown to the next spawn. It only runs while below the limit.
    /// </summary>
    float _timer;
    /// <summary>
    /// The previous frame's live count, used to notice deaths.
    /// </summary>
    int _lastAliveCount;
    bool _running;

    /// <summary>
    /// Subscribed on every peer, and the handler ignores clients.
    /// </summary>
    void OnEnable()
    {
        DayNightController.OnDayStarted += HandleDayStarted;
    }

    void OnDisable()
    {
        DayNightController.OnDayStarted -= HandleDayStarted;
    }

    protected override void OnMatchStarted()
    {
        base.OnNetworkSpawn();
        if (IsServer)
        {
            // Starting with the timer at 0 makes the first spawn happen on the first eligible
            // frame.
            _running = autoStart;
            _timer = 0f;
            _lastAliveCount = 0;
            Debug.Log($"[{nameof(LairConstantWaveSpawner)}] Старт. Целевой MaxAlive = {GetTargetMaxAlive()}");
        }
    }

    void Update()
    {
        if (!IsServer) return;
        if (!_running) return;
        // Unlike the interactable lair, there is no fallback without an anchor: nothing spawns.
        if (spawnAnchor == null) return;

        // Чистим нулл-ссылки
        CleanupDead();

        int alive = _spawnedUnits.Count;
        int targetMaxAlive = GetTargetMaxAlive();

        // Если отряд уменьшился (кто-то умер), ставим короткий кулдаун и продолжаем спавнить до кэпа
        if (alive < _lastAliveCount)
        {
            // Max keeps a longer pending wait. For example, a timer of 0.6 stays 0.6, while a
            // timer of -0.1 becomes 0.25 with the default delay.
            _timer = Mathf.Max(_timer, respawnDelayOnDeath);
        }

        _lastAliveCount = alive;

        // Спавним по одному до лимита
        if (alive < targetMaxAlive)
        {
            // While the lair is full, the timer holds its value instead of counting down.
            _timer -= Time.deltaTime;
            if (_timer <= 0f)
            {
                SpawnOne();
                _timer = spawnInterval;
            }
        }
    }

    void SpawnOne()
    {
        var weighted = BuildWeightedList();
        if (weighted.Count == 0)
        {
            Debug.LogWarning($"[{nameof(LairConstantWaveSpawner)}] Нет доступных префабов для спавна.");
            return;
        }

        // The pick is not random: it cycles by live count. For weighted [A, A, B] with 4 alive,
        // the index is 4 % 3 = 1, which picks A.
        int idx = (_spawnedUnits.Count % weighted.Count);
        var prefab = weighted[idx];

        // Регулируем грид вручную через spawnSpacing/rowSize (поведение как в InteractableLairSpawner)
        var offsets = CalculateGridOffsets(_spawnedUnits.Count + 1, spawnSpacing, rowSize);
        var offset = offsets[offsets.Count - 1];

        SpawnUnit(prefab, spawnAnchor, offset);
    }

    int GetTargetMaxAlive()
    {
        if (!progressionEnabled)
            return Mathf.Max(0, maxAlive);

        int day = 1;
        var dnc = DayNightController.I;
        if (dnc != null)
        {
            day = Mathf.Max(1, dnc.DayNumber);
        }

        // Computed in long, then clamped. For example, maxAlive 6, perDayIncrease 1 and day 4 give
        // 6 + 3 = 9, and a maxAliveCap of 8 lowers that to 8.
        long target = (long)maxAlive + (long)perDayIncrease * (day - 1);
        if (maxAliveCap > 0)
            target = Math.Min(target, maxAliveCap);
        if (target < 0)
            target = 0;

        return (int)Math.Min(target, int.MaxValue);
    }

    void HandleDayStarted(int day)
    {
        if (!IsServer) return;
        // Раз наступил новый день — лимит вырос. Подтолкнём таймер, чтобы спавнер добил до нового лимита.
        int target = GetTargetMaxAlive();
        Debug.Log($"[{nameof(LairConstantWaveSpawner)}] Наступил день {day}. Новый целевой MaxAlive = {target}");
        // Min only ever moves the next spawn earlier, to at most 0.05 s away.
        _timer = Mathf.Min(_timer, 0.05f);
    }

    public void StartSpawning()
    {
        if (!IsServer) return;
        _running = true;
    }

    public void StopSpawning()
    {
        if (!IsServer) return;
        _running = false;
    }
}
