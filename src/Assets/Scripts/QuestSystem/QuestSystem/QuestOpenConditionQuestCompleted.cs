/*
 * Opens a quest only after a chosen quest is completed, asking the given reader by that quest's
 * id. With no required quest set, the quest is always open.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Quests/Open Conditions/Quest Completed", fileName = "OpenCond_QuestCompleted")]
public class QuestCompletedOpenCondition : QuestOpenConditionBase
{
    [Tooltip("Квест, который должен быть выполнен, чтобы открылся текущий")]
    public QuestDefinition requiredQuest;

    public override bool IsOpen(IQuestProgressReader reader)
    {
        if (requiredQuest == null) return true;
        return reader.IsCompleted(requiredQuest.questId);
    }
}
