using System;
using UnityEngine;

/// <summary>
/// One reward of a ChestRewardPool. weight is used by the weighted pool, chance (0..1) by the chance pool;
/// the amount is rolled in [amountMin, amountMax]. contentId is needed by ContentShard and WholeItem.
/// </summary>
[Serializable]
public class ChestRewardEntry
{
    public ChestRewardType type;

    [Tooltip("ID контента из ContentUnlockRegistry (для ContentShard и WholeItem)")]
    public string contentId;

    [Min(0)]
    public float weight = 1f;

    [Range(0f, 1f)]
    public float chance = 1f;

    [Min(0)]
    public int amountMin = 1;

    [Min(0)]
    public int amountMax = 1;
}
