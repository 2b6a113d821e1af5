/*
 * Turns quest reward data into grants by dispatching each reward on its type to the shard,
 * chest-XP or meta-currency service. The array overload grants rewards in array order. A content
 * reward without a contentId is logged and skipped without stopping the rest. An unknown type is
 * only logged.
 */
using UnityEngine;

public static class QuestRewardGranter
{
    public static void Grant(QuestReward[] rewards)
    {
        foreach (QuestReward reward in rewards)
        {
            Grant(reward);
        }
    }

    public static void Grant(QuestReward reward)
    {
        switch (reward.type)
        {
            case QuestRewardType.UniversalShards:
                ShardService.I.GrantUniversalShards(reward.amount);
                break;
            case QuestRewardType.ContentAccess:
                // The return skips only this reward; when called from the array overload, its loop
                // continues with the next reward.
                if (string.IsNullOrEmpty(reward.contentId)) { Debug.LogWarning("[QuestRewardGranter] ContentAccess: contentId не задан."); return; }
                ShardService.I.GrantAccess(reward.contentId);
                break;
            case QuestRewardType.ContentShards:
                if (string.IsNullOrEmpty(reward.contentId)) { Debug.LogWarning("[QuestRewardGranter] ContentShards: contentId не задан."); return; }
                ShardService.I.GrantContentShards(reward.contentId, reward.amount, int.MaxValue);
                break;
            case QuestRewardType.ChestXP:
                ChestXPService.I.GrantXP(reward.amount);
                break;
            case QuestRewardType.MetaCurrency:
                MetaCurrencyService.I.Grant(reward.amount);
                break;
            default:
                Debug.LogWarning($"[QuestRewardGranter] Неизвестный тип награды: {reward.type}");
                break;
        }
    }
}
