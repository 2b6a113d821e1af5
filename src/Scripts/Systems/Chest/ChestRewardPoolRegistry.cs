/*
 * Picks the reward pool for a chest level from an ordered list of pools.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Chest/Chest Reward Pool Registry", fileName = "ChestRewardPoolRegistry")]
public class ChestRewardPoolRegistry : ScriptableObject
{
    [Tooltip("Все пулы наград, упорядоченные по диапазонам уровней.")]
    [SerializeField] private ChestRewardPool[] _pools = System.Array.Empty<ChestRewardPool>();

    /// <summary>
    /// Returns the first non-null pool whose inclusive range holds the level. Otherwise it returns
    /// the last pool in array order with levelFrom at or below the level, or null if there is none.
    /// For example, with pools 0–4 and 5–9, level 7 gets 5–9 and level 20 also gets 5–9.
    /// </summary>
    public ChestRewardPool GetPoolForLevel(int level)
    {
        if (_pools == null || _pools.Length == 0)
        {
            return null;
        }

        ChestRewardPool fallback = null;
        foreach (var pool in _pools)
        {
            if (pool == null)
            {
                continue;
            }

            if (level >= pool.levelFrom && level <= pool.levelTo)
            {
                return pool;
            }

            if (level >= pool.levelFrom)
            {
                fallback = pool;
            }
        }

        return fallback;
    }
}
