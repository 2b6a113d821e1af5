/*
 * Editor-built list of quest definitions with lookups by category and by id. GetByCategory builds
 * a new list on each call, so callers may reorder it without touching the stored list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Central catalog of all QuestDefinition ScriptableObjects.
/// Create: Assets → Create → Valdavex arena → Quests → Quest Database
/// </summary>
[CreateAssetMenu(menuName = "Valdavex arena/Quests/Quest Database", fileName = "QuestDatabase")]
public class QuestDatabase : ScriptableObject
{
    [SerializeField]
    [Tooltip("Все квесты игры. Порядок не важен — сортировка происходит в рантайме по queueOrder.")]
    private List<QuestDefinition> quests = new List<QuestDefinition>();

    public IReadOnlyList<QuestDefinition> Quests => quests;

    public List<QuestDefinition> GetByCategory(QuestCategory category)
    {
        var result = new List<QuestDefinition>();
        for (int i = 0; i < quests.Count; i++)
        {
            if (quests[i] != null && quests[i].category == category)
                result.Add(quests[i]);
        }
        // List.Sort is not stable, so quests with equal queueOrder may come back in any order
        // relative to each other.
        result.Sort((a, b) => a.queueOrder.CompareTo(b.queueOrder));
        return result;
    }

    public QuestDefinition GetById(string id)
    {
        for (int i = 0; i < quests.Count; i++)
        {
            // Returns the first match in list order, so with duplicate ids the earlier entry wins.
            if (quests[i] != null && quests[i].questId == id)
                return quests[i];
        }
        return null;
    }

    public void Add(QuestDefinition quest)
    {
        // Null is ignored, and the same asset reference is never listed twice.
        if (quest != null && !quests.Contains(quest))
            quests.Add(quest);
    }

    public void Remove(QuestDefinition quest)
        => quests.Remove(quest);
}
