/*
 * Holds one chest reward pool for an inclusive range of chest levels. Only the chance pool is
 * meant to be used: a number of roll iterations over entries that are each checked on their own
 * chance.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Chest/Chest Reward Pool", fileName = "ChestRewardPool")]
public class ChestRewardPool : ScriptableObject
{
    /// <summary>
    /// The registry matches this range against a level using the same rules as
    /// ChestConfig.GetTierForLevel.
    /// </summary>
    [Tooltip("Начало диапазона уровней сундука (включительно)")]
    [Min(0)]
    public int levelFrom;

    [Tooltip("Конец диапазона уровней сундука (включительно)")]
    [Min(0)]
    public int levelTo;

    [Obsolete("Weighted pool is deprecated. Use Chance pool only.")]
    [Min(0)]
    [HideInInspector]
    public int weightedRolls = 1;

    [Obsolete("Weighted pool is deprecated. Use Chance pool only.")]
    [HideInInspector]
    public ChestRewardEntry[] weightedEntries = Array.Empty<ChestRewardEntry>();

    [Header("Chance Pool")]
    [Tooltip("Сколько итераций chance-проверок за одно открытие сундука")]
    [Min(0)]
    public int chanceRolls = 1;

    [Tooltip("Предметы chance-пула. Каждый проверяется независимо по полю chance.")]
    public ChestRewardEntry[] chanceEntries = Array.Empty<ChestRewardEntry>();
}
