/*
 * Keeps the asset list of bonus definitions, finds one by its BonusId, and gives editor tools
 * helpers to add, remove and reorder entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Bonuses/Bonus Database", fileName = "BonusDatabase")]
public class BonusDatabase : ScriptableObject
{
    [SerializeField] private List<BonusDefinition> _bonuses = new();

    public IReadOnlyList<BonusDefinition> All => _bonuses;

    public BonusDefinition GetById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // If several entries share an id, the first in list order is returned.
        return _bonuses.FirstOrDefault(b => b != null && b.BonusId == id);
    }

    public void EditorAdd(BonusDefinition bonus)
    {
        if (bonus == null || _bonuses.Contains(bonus)) return;
        _bonuses.Add(bonus);
    }

    public void EditorRemove(BonusDefinition bonus) => _bonuses.Remove(bonus);

    /// <summary>
    /// Null entries sort to the end and the rest follow ascending queueOrder.
    /// </summary>
    public void EditorSort() => _bonuses.Sort((a, b) =>
        a == null && b == null ? 0 :
        a == null || b == null ? (a == null ? 1 : -1) : a.queueOrder.CompareTo(b.queueOrder));
}
