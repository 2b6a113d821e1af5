/*
 * Holds one chest level tier: an inclusive level range, the XP needed per level inside it, and the
 * currency price per missing XP point.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Chest/Level Tier Config", fileName = "ChestLevelTierConfig")]
public class ChestLevelTierConfig : ScriptableObject
{
    [Tooltip("Начало диапазона уровней (включительно)")]
    [Min(0)]
    public int levelFrom;

    [Tooltip("Конец диапазона уровней (включительно)")]
    [Min(0)]
    public int levelTo;

    /// <summary>
    /// ChestXPService falls back to 100 when no tier matches the level.
    /// </summary>
    [Tooltip("Количество опыта, необходимого для перехода на следующий уровень")]
    [Min(1)]
    public int xpRequired = 100;

    /// <summary>
    /// Multiplied by the missing XP to price a purchase. For example, 60 missing XP at 2 costs 120.
    /// </summary>
    [Tooltip("Стоимость 1 единицы опыта в метавалюте при покупке до следующего уровня")]
    [Min(1)]
    public int currencyCostPerXp = 1;
}
