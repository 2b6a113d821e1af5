/*
 * Exposes QuestProgressRepository's by-id completed and rewarded checks through
 * IQuestProgressReader as one shared instance; the private constructor prevents others.
 */
using UnityEngine;

public sealed class QuestProgressReaderAdapter : IQuestProgressReader
{
    private QuestProgressReaderAdapter() { }

    public static readonly QuestProgressReaderAdapter Instance = new QuestProgressReaderAdapter();

    public bool IsCompleted(string questId) => QuestProgressRepository.IsCompletedById(questId);
    public bool IsRewarded(string questId) => QuestProgressRepository.IsRewardedById(questId);
}
