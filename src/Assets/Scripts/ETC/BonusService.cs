/*
 * Reads and upgrades the player's bonus levels, backed by LocalBonusRepository and
 * MetaCurrencyService. The repository is taken in Awake, so it must already be registered with the
 * ServiceLocator by then. A purchase first checks the next level and its cost, then spends the
 * currency, stores the new level, raises OnBonusLevelChanged and finally reports the result
 * through the callback.
 */
using System;
using UnityEngine;

public class BonusService : MonoBehaviour, IService
{
    public static BonusService I => ServiceLocator.I.GetService<BonusService>();

    public event Action<string, int> OnBonusLevelChanged;

    private LocalBonusRepository _repo;


    private void Awake()
    {
        _repo = LocalBonusRepository.I;
    }


    public int GetLevel(BonusDefinition bonus)
    {
        if (bonus == null) return 0;
        return _repo.GetLevel(bonus.BonusId);
    }

    public int GetLevel(string bonusId) => _repo.GetLevel(bonusId);

    public bool IsActive(BonusDefinition bonus) => GetLevel(bonus) > 0;

    public float GetEffectValue(BonusDefinition bonus)
    {
        int currentLevel = GetLevel(bonus);
        // An unbought bonus returns 0, not the next level's value.
        if (currentLevel <= 0) return 0f;
        return bonus.GetLevelData(currentLevel)?.effectValue ?? 0f;
    }

    /// <summary>
    /// Данные текущего (купленного) уровня бонуса.
    /// Возвращает null если бонус не куплен (уровень 0).
    /// </summary>
    public BonusLevelData GetCurrentLevelData(BonusDefinition bonus)
    {
        int level = GetLevel(bonus);
        if (level <= 0) return null;
        return bonus.GetLevelData(level);
    }

    /// <summary>
    /// Данные следующего (ещё не купленного) уровня бонуса.
    /// Возвращает null если достигнут максимум.
    /// </summary>
    public BonusLevelData GetNextLevelData(BonusDefinition bonus)
    {
        if (bonus == null) return null;
        // An unbought bonus (level 0) gives level 1, which is levels[0].
        int nextLevel = GetLevel(bonus) + 1;
        return bonus.GetLevelData(nextLevel);
    }


    public BonusPurchaseResult CheckPurchaseNextLevel(BonusDefinition bonus)
    {
        // A null bonus is reported as AlreadyMaxLevel, since this result type has no separate case
        // for it.
        if (bonus == null)
            return BonusPurchaseResult.AlreadyMaxLevel;

        int nextLevel = GetLevel(bonus) + 1;

        // For example, owning level 3 of a three-level bonus gives nextLevel 4, which is above
        // MaxLevel.
        if (nextLevel > bonus.MaxLevel)
            return BonusPurchaseResult.AlreadyMaxLevel;

        BonusLevelData nextData = bonus.GetLevelData(nextLevel);
        if (nextData == null)
            return BonusPurchaseResult.AlreadyMaxLevel;

        if (!MetaCurrencyService.I.CanAfford(nextData.cost))
            return BonusPurchaseResult.NotEnoughCurrency;

        return BonusPurchaseResult.Success;
    }

    public void RequestPurchaseNextLevel(
        BonusDefinition bonus,
        Action<BonusPurchaseResult> callback = null)
    {
        BonusPurchaseResult check = CheckPurchaseNextLevel(bonus);
        if (check != BonusPurchaseResult.Success)
        {
            callback?.Invoke(check);
            return;
        }

        int nextLevel = GetLevel(bonus) + 1;
        BonusLevelData nextData = bonus.GetLevelData(nextLevel);

        // The currency is spent before the level is saved, so a failed spend leaves the level
        // unchanged.
        if (!MetaCurrencyService.I.TrySpend(nextData.cost))
        {
            callback?.Invoke(BonusPurchaseResult.NotEnoughCurrency);
            return;
        }

        // The repository writes the new level to disk right away.
        _repo.SetLevel(bonus.BonusId, nextLevel);
        OnBonusLevelChanged?.Invoke(bonus.BonusId, nextLevel);
        callback?.Invoke(BonusPurchaseResult.Success);
    }


    public void DevResetAll() => _repo.DevReset();
}
