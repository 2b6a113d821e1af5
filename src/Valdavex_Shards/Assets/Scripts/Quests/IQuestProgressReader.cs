/// <summary>
/// Read-only view of quest state used by open-conditions (QuestOpenConditionBase).
/// </summary>
public interface IQuestProgressReader
{
    bool IsCompleted(string questId);
    /// <summary>
    /// Tracked apart from IsCompleted, so a completed quest can still be unrewarded.
    /// </summary>
    bool IsRewarded(string questId);
}
