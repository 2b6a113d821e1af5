/*
 * Turns gameplay events from QuestEventBus into meta-currency grants that are forwarded to
 * MetaCurrencyService. Boss kills pay at once. Ordinary kills and survival time are kept as
 * running session totals, and only the batches or minutes completed since the last payout are
 * paid. Map clears pay on every event, and chests pay by chance. Every payout except bosses is
 * scaled by ShopModifier and DifficultyModifier. Session end clears the counters and both
 * modifiers, then reapplies the stored currency bonus.
 */
using UnityEngine;

/// <summary>
/// Сессионный сервис начисления метавалюты.
///
/// Подписывается на события QuestEventBus, накапливает сессионные счётчики
/// и начисляет монеты порционно.
/// </summary>
public class MetaCurrencyGrantService : MonoBehaviour, IService
{
    /// <summary>
    /// Resolved through ServiceLocator on every access, not cached.
    /// </summary>
    public static MetaCurrencyGrantService I => ServiceLocator.I.GetService<MetaCurrencyGrantService>();

    /// <summary>
    /// Supplies all payout amounts; each handler reads it without a null check.
    /// </summary>
    [SerializeField] private MetaCurrencyConfig _config;

    [Tooltip("BonusDefinition для бонуса к валюте (Bonus_CurrencyMultiplier).")]
    [SerializeField] private BonusDefinition _currencyMultiplierBonus;

    /// <summary>
    /// Running total of non-boss kills this session; only integer-division batches of it are paid.
    /// </summary>
    private int _sessionMobKills;
    /// <summary>
    /// Batches already paid, so a later kill pays only the newly completed batches.
    /// </summary>
    private int _sessionMobBatchesRewarded;
    /// <summary>
    /// Whole minutes already paid, so repeated time events never pay the same minute twice.
    /// </summary>
    private int _sessionMinutesPaid;

    /// <summary>
    /// Множитель валюты. Сбрасывается в 1 по окончании сессии,
    /// после чего бонус CurrencyMultiplier выставляет его заново.
    /// </summary>
    public float ShopModifier { get; set; } = 1f;

    /// <summary>
    /// Множитель сложности. Применяется ко всем начислениям, кроме боссов,
    /// и сбрасывается в 1 по окончании сессии.
    /// </summary>
    public float DifficultyModifier { get; set; } = 1f;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { }

    private void OnEnable()
    {
        // These subscriptions match the removals in OnDisable, so a disabled service stops
        // granting.
        QuestEventBus.OnMobKilled       += HandleMobKilled;
        QuestEventBus.OnMapCleared      += HandleMapCleared;
        QuestEventBus.OnSessionTimeElapsed += HandleSessionTimeElapsed;
        QuestEventBus.OnChestOpened     += HandleChestOpened;
        QuestEventBus.OnSessionEnded    += HandleSessionEnded;
    }

    private void OnDisable()
    {
        QuestEventBus.OnMobKilled       -= HandleMobKilled;
        QuestEventBus.OnMapCleared      -= HandleMapCleared;
        QuestEventBus.OnSessionTimeElapsed -= HandleSessionTimeElapsed;
        QuestEventBus.OnChestOpened     -= HandleChestOpened;
        QuestEventBus.OnSessionEnded    -= HandleSessionEnded;
    }

    /// <summary>
    /// Применяет глобальный бонус CurrencyMultiplier к ShopModifier.
    /// </summary>
    private void Start()
    {
        ApplyCurrencyMultiplierBonus();
    }

    // ── Handlers ──────────────────────────────────────────────────────────────

    private void HandleMobKilled(MobKilledArgs args)
    {
        // Босс — начисление сразу.
        if (args.IsBoss)
        {
            // Boss rewards skip batching and DifficultyModifier and use only ShopModifier.
            int bossReward = Mathf.RoundToInt(_config.GetBossCoins(args.VictimName) * ShopModifier);
            Grant(bossReward);
            return;
        }

        // Обычный моб — порционно.
        _sessionMobKills++;
        // Integer division: with a batch size of 10, 23 kills give 2 completed batches.
        int totalBatches = _sessionMobKills / _config.mobKillBatchSize;
        // If 2 batches were already paid, this is 0 and the kill grants nothing.
        int toReward = totalBatches - _sessionMobBatchesRewarded;
        if (toReward <= 0) return;
        _sessionMobBatchesRewarded = totalBatches;

        // With 5 coins per batch, 1 new batch and ShopModifier 1.2, this rounds 6.0 to 6 coins.
        int coins = Mathf.RoundToInt(_config.coinsPerMobBatch * toReward * ShopModifier * DifficultyModifier);
        Grant(coins);
    }

    private void HandleMapCleared(MapClearedArgs args)
    {
        int coins = Mathf.RoundToInt(_config.GetMapCoins(args.MapId) * ShopModifier * DifficultyModifier);
        Grant(coins);
    }

    private void HandleSessionTimeElapsed(float totalSeconds)
    {
        // Floored, so 185 seconds counts as 3 minutes; with 2 already paid, 1 minute is rewarded.
        int minutesTotal    = Mathf.FloorToInt(totalSeconds / 60f);
        int minutesToReward = minutesTotal - _sessionMinutesPaid;
        if (minutesToReward <= 0) return;
        _sessionMinutesPaid = minutesTotal;

        int coins = Mathf.RoundToInt(_config.coinsPerSurvivalMinute * minutesToReward * ShopModifier * DifficultyModifier);
        Grant(coins);
    }

    private void HandleChestOpened(ChestOpenedArgs args)
    {
        var (chance, coins) = _config.GetArtifactChestEntry(args.MapId);
        // The chest pays only when Random.value, from 0 to 1, is at most chance; a chance of 0.25
        // pays about a quarter of the time.
        if (Random.value > chance) return;
        Grant(Mathf.RoundToInt(coins * ShopModifier * DifficultyModifier));
    }

    private void HandleSessionEnded()
    {
        // Without this reset, the previous session's paid counts would hold back rewards in the
        // next session.
        _sessionMobKills           = 0;
        _sessionMobBatchesRewarded = 0;
        _sessionMinutesPaid        = 0;
        ShopModifier               = 1f;
        DifficultyModifier         = 1f;

        // Перезастосовываем бонусы для новой сессии
        ApplyCurrencyMultiplierBonus();
    }

    /// <summary>
    /// Читает уровень Bonus_CurrencyMultiplier из LocalBonusRepository и устанавливает ShopModifier.
    /// Вызывается при старте и после окончания каждой сессии.
    /// </summary>
    private void ApplyCurrencyMultiplierBonus()
    {
        if (_currencyMultiplierBonus == null)
        {
            return;
        }

        // A level of 0 or less leaves ShopModifier unchanged, which is 1 after a session reset.
        int level = LocalBonusRepository.I.GetLevel(_currencyMultiplierBonus.BonusId);
        if (level <= 0) return;

        var levelData = _currencyMultiplierBonus.GetLevelData(level);
        // Missing level data gives 0, which the check below ignores, so the modifier is not set.
        float multiplier = levelData?.effectValue ?? 0f;
        if (multiplier > 0f)
        {
            ShopModifier = multiplier;
        }
    }

    // ── Вспомогательное ───────────────────────────────────────────────────────

    private static void Grant(int amount) => MetaCurrencyService.I.Grant(amount);
}
