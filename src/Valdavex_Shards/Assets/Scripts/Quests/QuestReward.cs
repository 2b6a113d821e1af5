/// <summary>
/// One reward of a quest. contentId is used by ContentAccess and ContentShards only.
/// </summary>
[System.Serializable]
public class QuestReward
{
    public QuestRewardType type;
    public int amount;
    /// <summary>
    /// Ignored for UniversalShards, ChestXP and MetaCurrency, so it may stay empty there.
    /// </summary>
    public string contentId;
}
