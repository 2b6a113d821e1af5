/// <summary>
/// Outcome of BonusService.CheckPurchaseNextLevel / RequestPurchaseNextLevel.
/// </summary>
public enum BonusPurchaseResult
{
    Success,
    NotEnoughCurrency,
    AlreadyMaxLevel
}
