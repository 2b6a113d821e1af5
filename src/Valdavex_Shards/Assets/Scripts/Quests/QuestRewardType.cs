/// <summary>
/// Kind of reward a quest gives when it is claimed (QuestRewardGranter).
/// </summary>
public enum QuestRewardType
{
    /// <summary>
    /// QuestReward serializes this enum by its numeric value, so reordering entries changes saved
    /// rewards.
    /// </summary>
    UniversalShards,
    ContentAccess,
    ContentShards,
    ChestXP,
    MetaCurrency
}
