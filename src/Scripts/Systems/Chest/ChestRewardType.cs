/// <summary>
/// What an XP chest reward gives: universal shards, shards of one content, the content itself (access) or meta currency.
/// </summary>
public enum ChestRewardType
{
    UniversalShard,
    ContentShard,
    WholeItem,
    Currency
}
