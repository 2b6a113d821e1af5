using UnityEngine;

/// <summary>
/// Abstract base for all quest open-conditions (ScriptableObjects).
/// An open-condition determines whether a quest is visible / allowed to progress
/// right now, based on external game state read via IQuestProgressReader.
/// </summary>
public abstract class QuestOpenConditionBase : ScriptableObject
{
    /// <summary>
    /// Returns true when the quest should be shown and counted as active.
    /// </summary>
    public abstract bool IsOpen(IQuestProgressReader reader);
}
