/*
 * Stage tuning asset for survival spawning. Its helpers map a difficulty step to a batch count, an
 * alive limit and a spawn interval through animation curves. When a curve has no keys, they use
 * fixed fallback values. When the given seconds fall inside a burst window, they apply a burst
 * multiplier. SurvivalSpawnService passes its current step and stage-relative seconds to these
 * helpers. The same burst list also drives the advance warnings in SurvivalNotificationService.
 * The asset also holds positioning, timing, boss, alive-limit and stagger values.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Valdavex arena/Survival Spawn Settings", fileName = "SurvivalSpawnSettings")]
public class SurvivalSpawnSettings : ScriptableObject
{
    [Header("Difficulty Progression")]
    [Tooltip("Интервал роста сложности в секундах. По умолчанию сложность увеличивается каждые 30 сек. Если <=0, используется 30 сек.")]
    public float difficultyGrowthSeconds = 30f;

    
    [Header("Spawn Curves (difficulty -> value)")]
    [Tooltip("Интервал спавна в секундах по сложности")]
    public AnimationCurve spawnIntervalByDifficulty = AnimationCurve.Linear(0f, 3f, 25f, 0.75f);

    [Tooltip("Количество мобов в одной порции")]
    public AnimationCurve spawnCountByDifficulty = AnimationCurve.Linear(0f, 2f, 25f, 12f);

    [Tooltip("Максимальное число живых мобов вокруг игрока")]
    public AnimationCurve maxAliveByDifficulty = AnimationCurve.Linear(0f, 12f, 25f, 80f);

    [Header("Positioning")]
    [Tooltip("Минимальный радиус спавна (если <=0 берётся 1f)")]
    public float minSpawnRadius = 0f;

    [Header("Enemy Pools Database")]
    [Tooltip("База пулов для режима выживания")]
    public SurvivalSpawningPoolsDatabase poolsDatabase;

    [Tooltip("Пул, который гарантированно используется первым без рандома")]
    public SurvivalSpawningPool firstPool;

    [Header("Timing")]
    [Tooltip("Стартовая задержка перед первым спавном")]
    public float startDelaySeconds = 2f;

    [Tooltip("Минимальный интервал между волн, статика для страховки")]
    public float minIntervalClamp = 0.2f;

    [Tooltip("Максимальный радиус спавна")]
    public float maxSpawnRadius = 45f;

    [Tooltip("Число попыток подобрать корректную точку спавна")]
    public int attemptsPerSpawnPosition = 6;

   

    [Header("Boss Spawns")]
    [Tooltip("Таблица спавна боссов: время (в секундах) → префаб босса")]
    public List<BossSpawnEntry> bossSpawnSchedule = new List<BossSpawnEntry>();

    [System.Serializable]
    public class BossSpawnEntry
    {
        [Min(0f)]
        public float timeSeconds;

        [Tooltip("Префаб босса, который будет заспавнен в указанное время")]
        public GameObject bossPrefab;
    }

    [Header("Burst Schedule")]
    [Tooltip("Список секунд, когда начинается 'берст' повышенной интенсивности")]
    public List<float> burstStartTimesSeconds = new List<float>();

    [Tooltip("Длительность одного берста в секундах")]
    public float burstDurationSeconds = 30f;

    [Tooltip("Множитель для значений во время берста (спавн-кол-во и MaxAlive)")]
    public float burstMultiplier = 10f;

    [Header("Global Alive Limit")]
    [Tooltip("Использовать глобальный лимит живых врагов вместо maxAliveByDifficulty")]
    public bool useGlobalAliveLimit;

    [Tooltip("Максимальное суммарное количество живых врагов от всех спавнеров")]
    [Min(1)]
    public int globalMaxAliveLimit = 200;

    [Header("Staggered Group Spawning")]
    [Tooltip("Количество мобов в одной подгруппе для последовательного спавна")]
    [Min(1)]
    public int staggerGroupSize = 5;

    [Tooltip("Минимальная задержка между спавнами мобов внутри группы (сек)")]
    [Min(0f)]
    public float staggerMinDelay = 0.2f;

    [Tooltip("Максимальная задержка между спавнами мобов внутри группы (сек)")]
    [Min(0f)]
    public float staggerMaxDelay = 1.5f;

    [Header("Final Wave")]
    [Tooltip("Пул, который гарантированно используется при финальной волне")]
    public SurvivalSpawningPool finalWavePool;

    // -------- Helpers --------
    public float EvaluateDifficulty(float seconds)
    {
        // Example: growth 30 and 95 s give step 3. Negative seconds clamp to step 0.
        float growth = difficultyGrowthSeconds > 0f ? difficultyGrowthSeconds : 30f;
        int step = Mathf.FloorToInt(seconds / growth);
        return Mathf.Max(0, step);
    }

    int EvaluateSpawnCount(float difficulty)
    {
        // A curve with no keys yields 1 per batch.
        float v = spawnCountByDifficulty != null && spawnCountByDifficulty.keys.Length > 0
            ? spawnCountByDifficulty.Evaluate(difficulty)
            : 1f;
        return Mathf.Max(0, Mathf.RoundToInt(v));
    }

    public int EvaluateSpawnCount(float difficulty, float seconds)
    {
        int baseCount = EvaluateSpawnCount(difficulty);
        // Adds one extra enemy for every 5 steps. Example with the default curve at step 10: 6 + 2
        // = 8, or 80 during a burst with multiplier 10.
        int difficultyStepBonus = Mathf.FloorToInt(difficulty/5);
        float mult = GetBurstMultiplier(seconds);
        return Mathf.Max(0, Mathf.RoundToInt((baseCount + difficultyStepBonus) * mult));
    }

    int EvaluateMaxAlive(float difficulty)
    {
        float v = maxAliveByDifficulty != null && maxAliveByDifficulty.keys.Length > 0
            ? maxAliveByDifficulty.Evaluate(difficulty)
            : 20f;
        return Mathf.Max(0, Mathf.RoundToInt(v));
    }

    public int EvaluateMaxAlive(float difficulty, float seconds)
    {
        int baseMax = EvaluateMaxAlive(difficulty);
        float mult = GetBurstMultiplier(seconds);
        // Example with the default curve at step 10: round(39.2) = 39, or 390 during a 10× burst.
        return Mathf.Max(0, Mathf.RoundToInt(baseMax * mult));
    }

    public float EvaluateInterval(float difficulty)
    {
        float v = spawnIntervalByDifficulty != null && spawnIntervalByDifficulty.keys.Length > 0
            ? spawnIntervalByDifficulty.Evaluate(difficulty)
            : 3f;
        // minIntervalClamp is a floor, so any curve value below it is raised to it.
        return Mathf.Max(minIntervalClamp, v);
    }

    // -------- Burst helpers --------
    /// <summary>
    /// Возвращает true, если в момент `seconds` происходит берст (любой из списка burstStartTimesSeconds).
    /// </summary>
    public bool IsBurstActive(float seconds)
    {
        if (burstStartTimesSeconds == null || burstStartTimesSeconds.Count == 0) return false;
        // A duration of 0 makes every window empty, so no burst is ever active.
        float dur = Mathf.Max(0f, burstDurationSeconds);

        for (int i = 0; i < burstStartTimesSeconds.Count; i++)
        {
            float start = Mathf.Max(0f, burstStartTimesSeconds[i]);
            // The window is [start, start + duration). A start of 120 with a duration of 30 is
            // active from 120 up to 150, not including 150. Overlapping bursts do not stack; the
            // first match returns.
            if (seconds >= start && seconds < start + dur)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Возвращает множитель: если идет берст — burstMultiplier, иначе 1.
    /// </summary>
    public float GetBurstMultiplier(float seconds)
    {
        if (!IsBurstActive(seconds))
            return 1f;

        return Mathf.Max(1f, burstMultiplier);
    }
}
