/// <summary>
/// Outcome of MetaCurrencyService.CheckCanPurchase / RequestPurchase.
/// </summary>
public enum PurchaseResult
{
    /// <summary>
    /// Success is the zero value, so a default PurchaseResult reads as Success.
    /// </summary>
    Success,
    NotEnoughCurrency,
    AlreadyOwned
}
