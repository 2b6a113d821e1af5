/// <summary>
/// Saved unlock state of content, by id.
/// </summary>
public interface IUnlockRepository
{
    bool IsUnlocked(string id);
}
