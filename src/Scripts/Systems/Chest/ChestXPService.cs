/*
 * Runs the chest XP and level flow on top of ChestXPRepository, which stores and saves level, XP
 * and attempts. XP from grants or purchases goes through AddXPInternal. That method crosses level
 * thresholds taken from the current tier, and each level-up adds an attempt. Subscribers are told
 * about XP, level, attempt and availability changes.
 */
using System;
using UnityEngine;

public class ChestXPService : MonoBehaviour, IService
{
    public static ChestXPService I => ServiceLocator.I.GetService<ChestXPService>();

    [SerializeField] private ChestConfig _config;
    [SerializeField] private ChestRewardPoolRegistry _poolRegistry;
    /// <summary>
    /// Fetched once in Awake. Every property reads through it, so the repository must be registered
    /// with the locator by then.
    /// </summary>
    private ChestXPRepository _repo;

    public event Action<int, int> OnXPChanged;
    public event Action<int> OnLevelUp;
    public event Action<int> OnAttemptConsumed;
    public event Action<bool> OnAvailabilityChanged;

    public int Level => _repo.Level;
    public int XpCurrentInLevel => _repo.XpCurrentInLevel;
    public int XpRequiredForNextLevel
    {
        get
        {
            var tier = _config != null ? _config.GetTierForLevel(_repo.Level) : null;
            // Uses 100 when there is no config or no tier for the level.
            return tier != null ? tier.xpRequired : 100;
        }
    }
    public int Attempts => _repo.Attempts;
    public bool IsAvailable => _repo.Attempts > 0;
    public int CurrencyCostPerXp
    {
        get
        {
            var tier = _config != null ? _config.GetTierForLevel(_repo.Level) : null;
            return tier != null ? tier.currencyCostPerXp : 1;
        }
    }
    public int BuyXpTotalCost
    {
        get
        {
            int xpMissing = XpRequiredForNextLevel - _repo.XpCurrentInLevel;
            // Clamped so a level already full costs nothing. For example, 100 required, 40 current
            // and 2 per XP gives 120.
            return Math.Max(0, xpMissing) * CurrencyCostPerXp;
        }
    }
    public ChestRewardPoolRegistry PoolRegistry => _poolRegistry;

    private void Awake()
    {
        _repo = ChestXPRepository.I;
    }

    public void GrantXP(int amount)
    {
        if (amount <= 0) return;
        AddXPInternal(amount);
    }

    /// <summary>
    /// Buys exactly the missing XP, which always completes the current level. It fails without
    /// spending anything if nothing is missing or the currency check or spend fails.
    /// </summary>
    public bool TryBuyXP()
    {
        int xpMissing = XpRequiredForNextLevel - _repo.XpCurrentInLevel;
        if (xpMissing <= 0) return false;

        int totalCost = xpMissing * CurrencyCostPerXp;
        if (!MetaCurrencyService.I.CanAfford(totalCost)) return false;

        if (!MetaCurrencyService.I.TrySpend(totalCost)) return false;

        AddXPInternal(xpMissing);
        return true;
    }

    public bool TryConsumeAttempt()
    {
        // The availability event fires only when this consumption uses up the last attempt.
        bool wasAvailable = _repo.Attempts > 0;
        if (!_repo.TryConsumeAttempt())
        {
            return false;
        }
        OnAttemptConsumed?.Invoke(_repo.Attempts);
        bool nowAvailable = _repo.Attempts > 0;
        if (wasAvailable != nowAvailable)
        {
            OnAvailabilityChanged?.Invoke(nowAvailable);
        }
        return true;
    }

    /// <summary>
    /// Fills levels one at a time until the amount is used up, and any excess carries into the next
    /// level's requirement. For example, with 80/100 and a grant of 150: 20 completes the level,
    /// the next tier needs 100 and takes another 100, and the remaining 30 is stored. OnXPChanged
    /// fires once at the end.
    /// </summary>
    private void AddXPInternal(int amount)
    {
        int remaining = amount;
        while (remaining > 0)
        {
            int needed = XpRequiredForNextLevel - _repo.XpCurrentInLevel;
            if (remaining < needed)
            {
                _repo.SetXpInLevel(_repo.XpCurrentInLevel + remaining);
                remaining = 0;
            }
            else
            {
                bool wasAvailable = _repo.Attempts > 0;
                remaining -= needed;
                // The carry-over is 0 because the remainder is applied on the next loop pass,
                // using the new level's requirement.
                _repo.ApplyLevelUp(carryOver: 0);
                OnLevelUp?.Invoke(_repo.Level);
                bool nowAvailable = _repo.Attempts > 0;
                // Availability is announced only on the change from no attempts to some attempts.
                if (!wasAvailable && nowAvailable)
                {
                    OnAvailabilityChanged?.Invoke(true);
                }
            }
        }
        OnXPChanged?.Invoke(_repo.XpCurrentInLevel, XpRequiredForNextLevel);
    }

    /// <summary>
    /// Clears all progress and reports zero XP against the requirement for the reset level. It
    /// reports lost availability only if attempts existed before.
    /// </summary>
    public void DevReset()
    {
        bool wasAvailable = IsAvailable;
        _repo.DevReset();
        OnXPChanged?.Invoke(0, XpRequiredForNextLevel);
        if (wasAvailable)
        {
            OnAvailabilityChanged?.Invoke(false);
        }
    }
}
