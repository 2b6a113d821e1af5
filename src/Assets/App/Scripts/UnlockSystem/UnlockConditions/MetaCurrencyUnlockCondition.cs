using UnityEngine;

/// <summary>
/// Контент доступен, если он уже разблокирован или пользователь его купил в магазине (метавалюта).
/// Покупка выполняется через <see cref="MetaCurrencyService"/>.
/// </summary>
[CreateAssetMenu(fileName = "Unlock_MetaCurrency", menuName = "Torreto/Unlock Conditions/MetaCurrency")]
public class MetaCurrencyUnlockCondition : UnlockCondition
{
    [Tooltip("Уникальный ID записи в репозитории. Обычно совпадает с FactionSkinDefinition.skinId.")]
    public string unlockId;

    [Tooltip("Стоимость в метавалюте.")]
    [Min(1)]
    public int cost;

    /// <summary>
    /// Having enough currency doesn't satisfy this. Only the repository's unlocked record for
    /// unlockId does.
    /// </summary>
    public override bool IsMet(IUnlockRepository repository) => repository.IsUnlocked(unlockId);
    public override string GetDescription() => $"{cost} монет";

    /// <summary>
    /// Both calls go through the MetaCurrencyService singleton, which must exist when they are
    /// called.
    /// </summary>
    public bool CanAfford() => MetaCurrencyService.I.CanAfford(cost);
    public void Purchase(System.Action<PurchaseResult> callback = null) => MetaCurrencyService.I.RequestPurchase(this, callback);
}
