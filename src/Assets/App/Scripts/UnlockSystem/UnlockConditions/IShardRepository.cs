/// <summary>
/// Saved shard counts: universal shards and shards of each content, by content id.
/// </summary>
public interface IShardRepository
{
    int GetUniversalShardCount();
    int GetContentShardCount(string contentId);
    void AddUniversalShards(int amount);
    void AddContentShards(string contentId, int amount);

    /// <summary>Pays requiredShards for the content, its own shards first and universal ones for the rest.</summary>
    bool ConsumeForUnlock(string contentId, int requiredShards);
}
