/*
 * Wraps balance changes in LocalMetaCurrencyRepository and unlock state in LocalUnlockRepository.
 * It raises OnBalanceChanged after grants, successful spends, purchases and dev resets. A purchase
 * checks ownership first, then spends, then unlocks, so a failed spend unlocks nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class MetaCurrencyService : MonoBehaviour, IService
{
    public static MetaCurrencyService I => ServiceLocator.I.GetService<MetaCurrencyService>();

    [SerializeField] LocalMetaCurrencyRepository _repo;
    [SerializeField] LocalUnlockRepository _unlockRepo;

    public event Action OnBalanceChanged;
    public event Action<int> OnCoinGranted;
    public event Action<string> OnContentPurchased;

    /// <summary>
    /// Replaces any inspector-assigned repositories with the shared instances.
    /// </summary>
    void Awake()
    {
        _repo       = LocalMetaCurrencyRepository.I;
        _unlockRepo = LocalUnlockRepository.I;
    }

    public int GetBalance() => _repo.GetBalance();

    public bool CanAfford(int cost) => _repo.GetBalance() >= cost;

    public PurchaseResult CheckCanPurchase(MetaCurrencyUnlockCondition condition)
    {
        // Ownership is checked first, so an owned item reports AlreadyOwned even when the balance
        // is too low.
        if (_unlockRepo.IsUnlocked(condition.unlockId)) return PurchaseResult.AlreadyOwned;
        if (!CanAfford(condition.cost)) return PurchaseResult.NotEnoughCurrency;
        return PurchaseResult.Success;
    }

    public void Grant(int amount)
    {
        // Zero or negative amounts are dropped without touching the repository or raising events.
        if (amount <= 0) return;
        _repo.Add(amount);
        OnBalanceChanged?.Invoke();
        OnCoinGranted?.Invoke(amount);
    }

    public void RequestPurchase(MetaCurrencyUnlockCondition condition, Action<PurchaseResult> callback = null)
    {
        if (_unlockRepo.IsUnlocked(condition.unlockId))
        {
            callback?.Invoke(PurchaseResult.AlreadyOwned);
            return;
        }

        // The repository decides affordability when it spends; a failure returns before any unlock
        // or event.
        if (!_repo.TrySpend(condition.cost))
        {
            callback?.Invoke(PurchaseResult.NotEnoughCurrency);
            return;
        }

        // The unlock happens only after a successful spend; then balance listeners run, then
        // purchase listeners, then the callback.
        _unlockRepo.Unlock(condition.unlockId);
        OnBalanceChanged?.Invoke();
        OnContentPurchased?.Invoke(condition.unlockId);
        callback?.Invoke(PurchaseResult.Success);
    }

    public bool TrySpend(int amount)
    {
        // A non-positive amount counts as success, with no spend and no event.
        if (amount <= 0) return true;
        bool ok = _repo.TrySpend(amount);
        if (ok) OnBalanceChanged?.Invoke();
        return ok;
    }

    public void DevResetBalance()
    {
        // Listeners are notified after the reset so that displays refresh to the new balance.
        _repo.DevReset();
        OnBalanceChanged?.Invoke();
    }
}
