/// <summary>
/// Outcome of ShardService.CheckCanUnlock / RequestUnlock.
/// </summary>
public enum UnlockResult
{
    Success,
    ContentLocked,
    NotEnoughShards,
    AlreadyUnlocked
}
