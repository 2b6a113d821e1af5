/// <summary>
/// Saved meta currency balance.
/// </summary>
public interface IMetaCurrencyRepository
{
    int GetBalance();
    void Add(int amount);
    bool TrySpend(int amount);
    void Save();
}
