/*
 * Scales and applies difficulty buffs to enemies as they spawn. On match start it subscribes to
 * three spawner events, clones five authored BuffDefinition assets into runtime copies, and arms
 * timers on networked server time. Update then raises separate counters for base, endless-night,
 * final-wave and final-boss difficulty, and stage changes set a stage counter. Each counter change
 * rewrites the matching clone's modifier values as authored value times counter, and
 * ApplyBuffToEnemy hands the relevant clones to BuffService for each spawned enemy. Counters,
 * timers and buff application run only on the server, and nothing is applied before OnMatchStarted
 * sets isStarted.
 */
using System;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Application service: applies enemy buffs to spawned enemies.
/// Listens to spawner/birth events and applies the configured BuffDefinition.
/// </summary>
public class EnemyBuffService : MatchNetworkObject, IService
{
    /// <summary>
    /// Authored templates. They are only read, and their modifier values are the unscaled base that
    /// every scaling pass multiplies.
    /// </summary>
    [SerializeField] private BuffDefinition enemyBuff;
    [SerializeField] private BuffDefinition endlessNightEnemyBuff;
    [SerializeField] private BuffDefinition finalWaveEnemyBuff;
    [SerializeField] private BuffDefinition finalBossBuff;
    [SerializeField] private BuffDefinition stageBuff;
    /// <summary>
    /// Starting base difficulty from the inspector. IncreaseDifficulty adds to it as a float, and
    /// it is also the base buff multiplier, floored at 1.
    /// </summary>
    [SerializeField] private float difficulty;
    [SerializeField] private float difficultyIncreaseIntervalSeconds = 30f; // Интервал увеличения сложности (сек), 0 = выключено
    [SerializeField] private float endlessNightDifficultyIncreaseIntervalSeconds = 5f; // Интервал увеличения доп. сложности endless night (сек), 0 = выключено
    [SerializeField] private float finalWaveDifficultyIncreaseIntervalSeconds = 60f; // Интервал увеличения сложности final wave (сек), 0 = выключено
    [SerializeField] private float finalBossDifficultyIncreaseIntervalSeconds = 30f; // Интервал увеличения сложности final boss (сек), 0 = выключено
    /// <summary>
    /// When false, Update also freezes the base difficulty timer for the whole endless night
    /// instead of letting it tick.
    /// </summary>
    [SerializeField] private bool applyBaseBuffInEndlessNight = true; // Применять базовый buff в endless night (true = базовый + доп. сложность, false = только доп. сложность)
    
    /// <summary>
    /// Clones of the authored buffs. Their modifier values are overwritten in place on every
    /// counter change, and the same instance is passed to BuffService for every enemy.
    /// </summary>
    private BuffDefinition runtimeBuff;
    private BuffDefinition runtimeEndlessNightBuff;
    private BuffDefinition runtimeFinalWaveBuff;
    private BuffDefinition runtimeFinalBossBuff;
    private BuffDefinition runtimeStageBuff;
    /// <summary>
    /// Makes ApplyBuffToEnemy and Update return early until OnMatchStarted has finished its setup.
    /// </summary>
    private bool isStarted = false;
    /// <summary>
    /// Absolute server times of the next increase. A value of zero or less means the timer is not
    /// armed, and both the while loops in Update and ShiftTimer rely on this.
    /// </summary>
    private double nextDifficultyIncreaseTime = -1;
    private double nextEndlessNightDifficultyIncreaseTime = -1;
    private double nextFinalWaveDifficultyIncreaseTime = -1;
    private double nextFinalBossDifficultyIncreaseTime = -1;
    private int endlessNightAdditionalDifficulty = 0; // Дополнительная сложность для endless night
    private int finalWaveDifficulty = 0; // Дополнительная сложность только для final wave spawn events
    private int finalBossDifficulty = 0; // Дополнительная сложность только для final boss
    private int stageDifficulty = 0; // Дополнительная сложность за стадии (GameStageManager)
    /// <summary>
    /// Server time seen by the previous Update. It starts at -1 so that the first frame measures
    /// zero elapsed time.
    /// </summary>
    private double lastUpdateServerTime = -1;
    /// <summary>
    /// True only while ApplyBuffToFinalWaveEnemy is running, so ApplyBuffToEnemy can tell that the
    /// spawn came from the final wave.
    /// </summary>
    private bool applyingFinalWaveSpawn = false;

    /// <summary>
    /// Resolved through ServiceLocator on every access rather than cached.
    /// </summary>
    public static EnemyBuffService I => ServiceLocator.I.GetService<EnemyBuffService>();
    
    /// <summary>
    /// Текущий общий множитель сложности врагов (базовый + endless night + final wave)
    /// </summary>
    public int DifficultyModifier => TotalDifficultyModifier;
    
    /// <summary>
    /// Общая базовая сложность + дополнительная сложность endless night + final wave
    /// </summary>
    public int TotalDifficultyModifier => (int)difficulty + endlessNightAdditionalDifficulty + finalWaveDifficulty;
    
    /// <summary>
    /// Дополнительная сложность в endless night
    /// </summary>
    public int EndlessNightAdditionalDifficulty => endlessNightAdditionalDifficulty;

    /// <summary>
    /// Дополнительная сложность только для final wave spawn events
    /// </summary>
    public int FinalWaveDifficulty => finalWaveDifficulty;

    /// <summary>
    /// Дополнительная сложность только для final boss
    /// </summary>
    public int FinalBossDifficulty => finalBossDifficulty;

    /// <summary>
    /// Дополнительная сложность за стадии
    /// </summary>
    public int StageDifficulty => stageDifficulty;

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        // Subscribe to spawner and birth events
        BaseLairSpawner.OnLairUnitSpawned += ApplyBuffToEnemy;
        PlayerSurvivalSpawner.OnSurvivalEnemySpawned += ApplyBuffToEnemy;
        // Final-wave spawns go through a wrapper that sets applyingFinalWaveSpawn before taking
        // the shared ApplyBuffToEnemy path.
        FinalWaveSpawner.OnFinalWaveEnemySpawned += ApplyBuffToFinalWaveEnemy;

        // Initialize runtime versions from the authored assets
        if (runtimeBuff == null)
        {
            // The null checks keep an existing clone, along with its scaled values, if this runs
            // again. Clones are created on every peer, but only the server applies them.
            runtimeBuff = CreateRuntimeBuffFromBase();
        }

        if (runtimeEndlessNightBuff == null)
        {
            runtimeEndlessNightBuff = CreateRuntimeEndlessNightBuffFromBase();
        }

        if (runtimeFinalWaveBuff == null)
        {
            runtimeFinalWaveBuff = CreateRuntimeFinalWaveBuffFromBase();
        }

        if (runtimeFinalBossBuff == null)
        {
            runtimeFinalBossBuff = CreateRuntimeFinalBossBuffFromBase();
        }

        if (runtimeStageBuff == null)
        {
            runtimeStageBuff = CreateRuntimeStageBuffFromBase();
        }

        // Инициализируем таймер для увеличения сложности (только на сервере)
        if (IsServer && difficultyIncreaseIntervalSeconds > 0f)
        {
            // The first base increase lands one full interval after match start. For example,
            // interval 30 at server time 100 arms the timer for 130.
            double now = NetworkManager.ServerTime.Time;
            nextDifficultyIncreaseTime = now + difficultyIncreaseIntervalSeconds;
        }
        // Инициализируем таймер для увеличения сложности final boss (только на сервере)
        if (IsServer && finalBossDifficultyIncreaseIntervalSeconds > 0f)
        {
            double now = NetworkManager.ServerTime.Time;
            // The final-boss timer is armed only here, counting from match start, whether or not a
            // final boss exists yet.
            nextFinalBossDifficultyIncreaseTime = now + finalBossDifficultyIncreaseIntervalSeconds;
        }

        // Subscribe to stage changes
        if (GameStageManager.I != null)
        {
            // Removing the handler before adding it keeps a single stage handler if OnMatchStarted
            // runs more than once.
            GameStageManager.I.OnStageChanged -= HandleStageChanged;
            GameStageManager.I.OnStageChanged += HandleStageChanged;
        }

        // Set only after the runtime buffs and timers exist. ApplyBuffToEnemy and Update ignore
        // calls until this point.
        isStarted = true;
    }

    /// <summary>
    /// Undoes every subscription and disarms every timer. Counters and runtime clones are kept, and
    /// isStarted stays true.
    /// </summary>
    private void OnDisable()
    {
        if (GameStageManager.I != null)
        {
            GameStageManager.I.OnStageChanged -= HandleStageChanged;
        }

        BaseLairSpawner.OnLairUnitSpawned -= ApplyBuffToEnemy;
        PlayerSurvivalSpawner.OnSurvivalEnemySpawned -= ApplyBuffToEnemy;
        FinalWaveSpawner.OnFinalWaveEnemySpawned -= ApplyBuffToFinalWaveEnemy;

        nextDifficultyIncreaseTime = -1;
        nextEndlessNightDifficultyIncreaseTime = -1;
        nextFinalWaveDifficultyIncreaseTime = -1;
        nextFinalBossDifficultyIncreaseTime = -1;
    }

    private void HandleStageChanged(int previousStage, int newStage)
    {
        // Reset final-wave-specific difficulty when a new stage starts
        ResetFinalWaveDifficulty();
        // Disarming the final-wave timer makes Update re-arm it a full interval from now, if
        // endless night is active.
        nextFinalWaveDifficultyIncreaseTime = -1;

        // Update stage difficulty based on the new stage
        SetStageDifficulty(newStage);
    }

    private void Update()
    {
        if (!IsServer || !isStarted)
            return;

        // elapsed is the server-time gap since the previous Update. It is used only to push timers
        // forward while the game is paused or a timer is frozen.
        double now = NetworkManager.ServerTime.Time;
        double elapsed = lastUpdateServerTime >= 0 ? now - lastUpdateServerTime : 0;
        lastUpdateServerTime = now;

        // Не увеличиваем сложность при паузе
        if (Time.timeScale <= 0f)
        {
            // Server time keeps advancing while Time.timeScale is zero, so each armed deadline is
            // pushed forward by this frame's gap. This keeps the same time remaining, and disarmed
            // timers stay at -1.
            nextDifficultyIncreaseTime = ShiftTimer(nextDifficultyIncreaseTime, elapsed);
            nextEndlessNightDifficultyIncreaseTime = ShiftTimer(nextEndlessNightDifficultyIncreaseTime, elapsed);
            nextFinalWaveDifficultyIncreaseTime = ShiftTimer(nextFinalWaveDifficultyIncreaseTime, elapsed);
            nextFinalBossDifficultyIncreaseTime = ShiftTimer(nextFinalBossDifficultyIncreaseTime, elapsed);
            return;
        }

        bool endlessNightActive = IsEndlessNightActive();
        // False only during endless night when applyBaseBuffInEndlessNight is off.
        bool applyBaseDifficultyThisNight = !endlessNightActive || applyBaseBuffInEndlessNight;

        // Автоматическое увеличение сложности врагов
        if (difficultyIncreaseIntervalSeconds > 0f && applyBaseDifficultyThisNight)
        {
            // Проверяем, нужно ли увеличить сложность (используем while для пропущенных тиков)
            while (nextDifficultyIncreaseTime > 0 && now >= nextDifficultyIncreaseTime)
            {
                // The while loop catches up after a long frame. With interval 30, next at 130 and
                // now at 191, it runs three increases (130, 160, 190) and leaves next at 220.
                IncreaseDifficulty(1f);
                nextDifficultyIncreaseTime += difficultyIncreaseIntervalSeconds;
            }
        }
        else
        {
            // Freezes the base timer while base difficulty is off for endless night, so the
            // remaining time resumes when the night ends. A timer that was never armed is left
            // unchanged.
            nextDifficultyIncreaseTime = ShiftTimer(nextDifficultyIncreaseTime, elapsed);
        }

        // Автоматическое увеличение дополнительной сложности в endless night
        if (endlessNightDifficultyIncreaseIntervalSeconds > 0f)
        {
            if (endlessNightActive)
            {
                if (nextEndlessNightDifficultyIncreaseTime <= 0)
                {
                    // Armed on the first frame of endless night, so the first extra point comes
                    // one interval later.
                    nextEndlessNightDifficultyIncreaseTime = now + endlessNightDifficultyIncreaseIntervalSeconds;
                }

                while (nextEndlessNightDifficultyIncreaseTime > 0 && now >= nextEndlessNightDifficultyIncreaseTime)
                {
                    IncreaseEndlessNightAdditionalDifficulty();
                    nextEndlessNightDifficultyIncreaseTime += endlessNightDifficultyIncreaseIntervalSeconds;
                }
            }
            else
            {
                // Disarmed when the night ends, so the next night starts a fresh interval. The
                // counter itself is left as is and still counts in TotalDifficultyModifier.
                nextEndlessNightDifficultyIncreaseTime = -1;
            }
        }

        // Автоматическое увеличение дополнительной сложности для final wave spawn events
        if (finalWaveDifficultyIncreaseIntervalSeconds > 0f)
        {
            if (endlessNightActive)
            {
                if (nextFinalWaveDifficultyIncreaseTime <= 0)
                {
                    // Final-wave difficulty also grows only during endless night, on its own
                    // interval.
                    nextFinalWaveDifficultyIncreaseTime = now + finalWaveDifficultyIncreaseIntervalSeconds;
                }

                while (nextFinalWaveDifficultyIncreaseTime > 0 && now >= nextFinalWaveDifficultyIncreaseTime)
                {
                    IncreaseFinalWaveDifficulty();
                    nextFinalWaveDifficultyIncreaseTime += finalWaveDifficultyIncreaseIntervalSeconds;
                }
            }
            else
            {
                // Disarmed outside endless night. The counter is cleared only by
                // ResetFinalWaveDifficulty, which runs on stage changes.
                nextFinalWaveDifficultyIncreaseTime = -1;
            }
        }

        // Автоматическое увеличение дополнительной сложности только для final boss
        if (finalBossDifficultyIncreaseIntervalSeconds > 0f && nextFinalBossDifficultyIncreaseTime > 0)
        {
            // This timer is never re-armed or disarmed in Update, so it keeps counting from match
            // start. Each interval passed adds one point.
            while (now >= nextFinalBossDifficultyIncreaseTime)
            {
                IncreaseFinalBossDifficulty();
                nextFinalBossDifficultyIncreaseTime += finalBossDifficultyIncreaseIntervalSeconds;
            }
        }
    }

    /// <summary>
    /// Moves an armed deadline later by delta and returns non-positive (unarmed) values unchanged.
    /// For example, (130, 0.5) gives 130.5 and (-1, 0.5) gives -1.
    /// </summary>
    private static double ShiftTimer(double time, double delta)
    {
        return time > 0 ? time + delta : time;
    }

    private void ApplyBuffToFinalWaveEnemy(Unit enemyUnit)
    {
        applyingFinalWaveSpawn = true;
        try
        {
            ApplyBuffToEnemy(enemyUnit);
        }
        finally
        {
            // The finally block clears the flag even if applying throws, so later spawns from
            // other spawners never count as final-wave spawns.
            applyingFinalWaveSpawn = false;
        }
    }

    /// <summary>
    /// Увеличивает сложность врагов (множитель баффа)
    /// </summary>
    /// <param name="value">Значение для добавления к множителю (по умолчанию 1)</param>
    public void IncreaseDifficulty(float value = 1f)
    {
        // Counters change only on the server. Clients keep their initial values.
        if (!IsServer)
            return;

        // This is a float add, while TotalDifficultyModifier truncates, so difficulty 2.5 is
        // reported as 2.
        difficulty += value;
        UpdateRuntimeBuffScaling();
    }

    /// <summary>
    /// Увеличивает дополнительную сложность в endless night
    /// </summary>
    public void IncreaseEndlessNightAdditionalDifficulty()
    {
        if (!IsServer)
            return;

        endlessNightAdditionalDifficulty++;
        UpdateRuntimeEndlessNightBuffScaling();
    }

    /// <summary>
    /// Увеличивает дополнительную сложность только для final wave spawn events
    /// </summary>
    public void IncreaseFinalWaveDifficulty()
    {
        if (!IsServer)
            return;

        finalWaveDifficulty++;
        UpdateRuntimeFinalWaveBuffScaling();
    }

    /// <summary>
    /// Увеличивает дополнительную сложность только для final boss
    /// </summary>
    public void IncreaseFinalBossDifficulty()
    {
        if (!IsServer)
            return;

        finalBossDifficulty++;
        UpdateRuntimeFinalBossBuffScaling();
    }

    /// <summary>
    /// Устанавливает дополнительную сложность за стадии
    /// </summary>
    /// <param name="stage">Текущая стадия (1-based)</param>
    public void SetStageDifficulty(int stage)
    {
        if (!IsServer)
            return;

        // The stage number is used directly as the multiplier. Stage 3 triples each stage buff
        // modifier, while stage 0 gives factor 0, which ApplyBuffToEnemy then skips.
        stageDifficulty = stage;
        UpdateRuntimeStageBuffScaling();
    }

    /// <summary>
    /// Сбрасывает дополнительную сложность только final wave
    /// </summary>
    public void ResetFinalWaveDifficulty()
    {
        if (!IsServer)
            return;

        // Skips the rescale and the log when the counter is already zero.
        if (finalWaveDifficulty == 0)
            return;

        finalWaveDifficulty = 0;
        UpdateRuntimeFinalWaveBuffScaling();
    }

    /// <summary>
    /// Сбрасывает дополнительную сложность endless night
    /// </summary>
    public void ResetEndlessNightAdditionalDifficulty()
    {
        if (!IsServer)
            return;

        if (endlessNightAdditionalDifficulty == 0)
            return;

        endlessNightAdditionalDifficulty = 0;
        UpdateRuntimeEndlessNightBuffScaling();
    }

    public void ApplyBuffToEnemy(Unit enemyUnit)
    {
        if (!isStarted)
        {
            // Silently skip if service not started yet
            return;
        }

        // Dead or missing units are skipped before the server check, on every peer.
        if (enemyUnit == null || enemyUnit.IsDead)
        {
            return;
        }

        // Apply the buff (server only)
        if (!IsServer)
            return;

        // Endless night is read at spawn time, so the set of buffs an enemy gets depends on the
        // phase it appears in.
        bool endlessNightActive = IsEndlessNightActive();
        bool applyBaseDifficultyThisNight = !endlessNightActive || applyBaseBuffInEndlessNight;
        
        // Initialize runtime buff if needed
        if (runtimeBuff == null)
        {
            // Lazy creation covers a clone that is still null here. If the authored asset is null,
            // the Create call returns null and that buff is skipped below.
            runtimeBuff = CreateRuntimeBuffFromBase();
        }

        if (runtimeEndlessNightBuff == null)
        {
            runtimeEndlessNightBuff = CreateRuntimeEndlessNightBuffFromBase();
        }

        if (runtimeFinalWaveBuff == null)
        {
            runtimeFinalWaveBuff = CreateRuntimeFinalWaveBuffFromBase();
        }

        // The base buff goes on every enemy from all three spawners, unless endless night has it
        // switched off.
        if (applyBaseDifficultyThisNight && runtimeBuff != null)
        {
            // Apply the runtime buff which has its multipliers updated over time
            BuffService.I.ApplyBuff(enemyUnit, runtimeBuff, null, TeamUnitBuffPreset.Rarity.Common);
        }

        // Requiring a counter above zero keeps a zero-scaled clone from being applied.
        if (endlessNightActive && endlessNightAdditionalDifficulty > 0 && runtimeEndlessNightBuff != null)
        {
            BuffService.I.ApplyBuff(enemyUnit, runtimeEndlessNightBuff, null, TeamUnitBuffPreset.Rarity.Common);
        }

        // Only final-wave spawns, and only during endless night, get this extra buff.
        if (applyingFinalWaveSpawn && endlessNightActive && finalWaveDifficulty > 0 && runtimeFinalWaveBuff != null)
        {
            BuffService.I.ApplyBuff(enemyUnit, runtimeFinalWaveBuff, null, TeamUnitBuffPreset.Rarity.Common);
        }

        if (runtimeFinalBossBuff == null)
        {
            runtimeFinalBossBuff = CreateRuntimeFinalBossBuffFromBase();
        }

        // Final boss-only difficulty buff
        if (runtimeFinalBossBuff != null && finalBossDifficulty > 0)
        {
            // The final-boss extra is decided per unit through its BossModule component. Other
            // enemies never receive it.
            var bossModule = enemyUnit.GetComponent<BossModule>();
            if (bossModule != null && bossModule.IsFinalBoss)
            {
                BuffService.I.ApplyBuff(enemyUnit, runtimeFinalBossBuff, null, TeamUnitBuffPreset.Rarity.Common);
            }
        }

        if (runtimeStageBuff == null)
        {
            runtimeStageBuff = CreateRuntimeStageBuffFromBase();
        }

        // Stage-based difficulty buff
        if (runtimeStageBuff != null && stageDifficulty > 0)
        {
            // The stage buff applies to every enemy once the stage number is above zero.
            BuffService.I.ApplyBuff(enemyUnit, runtimeStageBuff, null, TeamUnitBuffPreset.Rarity.Common);
        }
    }

    /// <summary>
    /// Clones enemyBuff so scaling never writes into the authored asset. The clone is stored in its
    /// field before scaling because UpdateRuntimeBuffScaling reads that field and returns early
    /// while it is null. The same pattern repeats for the other four buffs.
    /// </summary>
    private BuffDefinition CreateRuntimeBuffFromBase()
    {
        if (enemyBuff == null)
        {
            return null;
        }

        // Create a runtime clone to avoid mutating the authored asset
        var runtime = Instantiate(enemyBuff);
        if (runtime == null)
        {
            return null;
        }

        runtimeBuff = runtime;

        // Immediately apply current scaling to the runtime clone
        UpdateRuntimeBuffScaling();
        return runtimeBuff;
    }

    private BuffDefinition CreateRuntimeEndlessNightBuffFromBase()
    {
        if (endlessNightEnemyBuff == null)
        {
            return null;
        }

        var runtime = Instantiate(endlessNightEnemyBuff);
        if (runtime == null)
        {
            return null;
        }

        runtimeEndlessNightBuff = runtime;

        // Apply scaling immediately using current endlessNightAdditionalDifficulty.
        UpdateRuntimeEndlessNightBuffScaling();
        return runtimeEndlessNightBuff;
    }

    private BuffDefinition CreateRuntimeFinalWaveBuffFromBase()
    {
        if (finalWaveEnemyBuff == null)
        {
            return null;
        }

        var runtime = Instantiate(finalWaveEnemyBuff);
        if (runtime == null)
        {
            return null;
        }

        runtimeFinalWaveBuff = runtime;
        UpdateRuntimeFinalWaveBuffScaling();
        return runtimeFinalWaveBuff;
    }

    private BuffDefinition CreateRuntimeFinalBossBuffFromBase()
    {
        if (finalBossBuff == null)
        {
            return null;
        }

        var runtime = Instantiate(finalBossBuff);
        if (runtime == null)
        {
            return null;
        }

        runtimeFinalBossBuff = runtime;
        UpdateRuntimeFinalBossBuffScaling();
        return runtimeFinalBossBuff;
    }

    private BuffDefinition CreateRuntimeStageBuffFromBase()
    {
        if (stageBuff == null)
        {
            return null;
        }

        var runtime = Instantiate(stageBuff);
        if (runtime == null)
        {
            return null;
        }

        runtimeStageBuff = runtime;
        UpdateRuntimeStageBuffScaling();
        return runtimeStageBuff;
    }

    /// <summary>
    /// Recomputes every modifier from its authored value, so repeated calls never compound. An
    /// authored 5 with difficulty 3 gives 15, and with difficulty 0 or 0.5 the floor of 1 gives 5.
    /// </summary>
    private void UpdateRuntimeBuffScaling()
    {
        if (enemyBuff == null || runtimeBuff == null)
        {
            return;
        }

        // Use current difficulty multiplier so base enemies become progressively harder over time.
        float factor = Mathf.Max(1f, difficulty);

        if (enemyBuff.modifiers != null && runtimeBuff.modifiers != null)
        {
            // Only indices present in both lists are scaled, and null entries are skipped. Any
            // other entry keeps its cloned value.
            int count = Mathf.Min(enemyBuff.modifiers.Count, runtimeBuff.modifiers.Count);
            for (int i = 0; i < count; i++)
            {
                var baseMod = enemyBuff.modifiers[i];
                var runtimeMod = runtimeBuff.modifiers[i];
                if (baseMod == null || runtimeMod == null)
                    continue;

                // Reset to base value each time, then apply scaled multiplier once
                runtimeMod.value = baseMod.value * factor;
            }
        }

        Debug.Log($"[EnemyBuffService] Updated base runtime buff scaling: baseDifficulty={difficulty}, factor={factor}");
    }

    private void UpdateRuntimeEndlessNightBuffScaling()
    {
        if (endlessNightEnemyBuff == null || runtimeEndlessNightBuff == null)
        {
            return;
        }

        // Unlike the base buff, the floor here is 0. With no extra difficulty every modifier
        // becomes 0, and with 2 an authored 4 becomes 8.
        int factor = Mathf.Max(0, endlessNightAdditionalDifficulty);

        if (endlessNightEnemyBuff.modifiers != null && runtimeEndlessNightBuff.modifiers != null)
        {
            int count = Mathf.Min(endlessNightEnemyBuff.modifiers.Count, runtimeEndlessNightBuff.modifiers.Count);
            for (int i = 0; i < count; i++)
            {
                var baseMod = endlessNightEnemyBuff.modifiers[i];
                var runtimeMod = runtimeEndlessNightBuff.modifiers[i];
                if (baseMod == null || runtimeMod == null)
                    continue;

                runtimeMod.value = baseMod.value * factor;
            }
        }

        Debug.Log($"[EnemyBuffService] Updated endless-night runtime buff scaling: extraDifficulty={endlessNightAdditionalDifficulty}, factor={factor}");
    }

    private void UpdateRuntimeFinalWaveBuffScaling()
    {
        if (finalWaveEnemyBuff == null || runtimeFinalWaveBuff == null)
        {
            return;
        }

        // Same scheme as endless night: an authored value times finalWaveDifficulty, which is 0
        // right after a stage change.
        int factor = Mathf.Max(0, finalWaveDifficulty);

        if (finalWaveEnemyBuff.modifiers != null && runtimeFinalWaveBuff.modifiers != null)
        {
            int count = Mathf.Min(finalWaveEnemyBuff.modifiers.Count, runtimeFinalWaveBuff.modifiers.Count);
            for (int i = 0; i < count; i++)
            {
                var baseMod = finalWaveEnemyBuff.modifiers[i];
                var runtimeMod = runtimeFinalWaveBuff.modifiers[i];
                if (baseMod == null || runtimeMod == null)
                    continue;

                runtimeMod.value = baseMod.value * factor;
            }
        }

        Debug.Log($"[EnemyBuffService] Updated final-wave runtime buff scaling: finalWaveDifficulty={finalWaveDifficulty}, factor={factor}");
    }

    private void UpdateRuntimeFinalBossBuffScaling()
    {
        if (finalBossBuff == null || runtimeFinalBossBuff == null)
        {
            return;
        }

        // An authored value times finalBossDifficulty, so the boss extra grows by one authored
        // step per interval.
        int factor = Mathf.Max(0, finalBossDifficulty);

        if (finalBossBuff.modifiers != null && runtimeFinalBossBuff.modifiers != null)
        {
            int count = Mathf.Min(finalBossBuff.modifiers.Count, runtimeFinalBossBuff.modifiers.Count);
            for (int i = 0; i < count; i++)
            {
                var baseMod = finalBossBuff.modifiers[i];
                var runtimeMod = runtimeFinalBossBuff.modifiers[i];
                if (baseMod == null || runtimeMod == null)
                    continue;

                runtimeMod.value = baseMod.value * factor;
            }
        }

        Debug.Log($"[EnemyBuffService] Updated final-boss runtime buff scaling: finalBossDifficulty={finalBossDifficulty}, factor={factor}");
    }

    private void UpdateRuntimeStageBuffScaling()
    {
        if (stageBuff == null || runtimeStageBuff == null)
        {
            return;
        }

        // An authored value times the stage number.
        int factor = Mathf.Max(0, stageDifficulty);

        if (stageBuff.modifiers != null && runtimeStageBuff.modifiers != null)
        {
            int count = Mathf.Min(stageBuff.modifiers.Count, runtimeStageBuff.modifiers.Count);
            for (int i = 0; i < count; i++)
            {
                var baseMod = stageBuff.modifiers[i];
                var runtimeMod = runtimeStageBuff.modifiers[i];
                if (baseMod == null || runtimeMod == null)
                    continue;

                runtimeMod.value = baseMod.value * factor;
            }
        }

        Debug.Log($"[EnemyBuffService] Updated stage runtime buff scaling: stageDifficulty={stageDifficulty}, factor={factor}");
    }

    /// <summary>
    /// Returns false when DayNightController.I is null. Without a controller no endless-night logic
    /// runs, and the base buff always applies.
    /// </summary>
    private bool IsEndlessNightActive()
    {
        return DayNightController.I != null && DayNightController.I.IsEndlessNight;
    }
}
