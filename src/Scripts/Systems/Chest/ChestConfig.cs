/*
 * Editable asset that supplies chest progression data. GetTierForLevel picks the level tier, and
 * GetBossXp and GetMapXp look up the chest XP awarded per boss name or map id. Lookups that match
 * no entry fall back to the default values.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Chest/Chest Config", fileName = "ChestConfig")]
public class ChestConfig : ScriptableObject
{
    [Serializable]
    public struct BossXpEntry
    {
        [Tooltip("Имя босса (UnitName)")]
        public string bossName;
        [Tooltip("Количество опыта сундука")]
        [Min(0)]
        public int xpAmount;
    }

    [Serializable]
    public struct MapXpEntry
    {
        [Tooltip("mapId карты")]
        public string mapId;
        [Tooltip("Количество опыта сундука")]
        [Min(0)]
        public int xpAmount;
    }

    [Tooltip("Тиры уровней. Должны покрывать все ожидаемые уровни без пробелов и перекрытий.")]
    [SerializeField] private ChestLevelTierConfig[] _tiers = Array.Empty<ChestLevelTierConfig>();

    [Tooltip("Опыт за убийство конкретного босса по его имени (UnitName)")]
    [SerializeField] private BossXpEntry[] _bossXpValues = Array.Empty<BossXpEntry>();

    [Tooltip("Опыт за прохождение конкретной карты по её mapId")]
    [SerializeField] private MapXpEntry[] _mapXpValues = Array.Empty<MapXpEntry>();

    [Tooltip("Опыт за убийство любого босса, не указанного в списке выше")]
    [Min(0)]
    public int defaultBossXp = 50;

    [Tooltip("Опыт за прохождение любой карты, не указанной в списке выше")]
    [Min(0)]
    public int defaultMapXp = 30;

    /// <summary>
    /// Returns the first non-null tier in array order whose inclusive range contains the level. If
    /// none contains it, returns the last tier in array order whose levelFrom is at or below the
    /// level. For example, with tiers 0–4 and 5–9, level 12 gets 5–9. A level below every
    /// levelFrom, or an empty or null array, gives null.
    /// </summary>
    public ChestLevelTierConfig GetTierForLevel(int level)
    {
        if (_tiers == null || _tiers.Length == 0)
        {
            return null;
        }

        ChestLevelTierConfig fallback = null;
        foreach (var tier in _tiers)
        {
            if (tier == null)
            {
                continue;
            }

            if (level >= tier.levelFrom && level <= tier.levelTo)
            {
                return tier;
            }

            if (level >= tier.levelFrom)
            {
                fallback = tier;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Names are compared ordinal and case-insensitive, and the first matching entry wins. An
    /// unmatched or null name returns defaultBossXp.
    /// </summary>
    public int GetBossXp(string bossName)
    {
        if (_bossXpValues != null)
        {
            foreach (var entry in _bossXpValues)
            {
                if (string.Equals(entry.bossName, bossName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.xpAmount;
                }
            }
        }
        return defaultBossXp;
    }

    /// <summary>
    /// Uses the same lookup rules as GetBossXp, keyed by map id, with defaultMapXp as the fallback.
    /// </summary>
    public int GetMapXp(string mapId)
    {
        if (_mapXpValues != null)
        {
            foreach (var entry in _mapXpValues)
            {
                if (string.Equals(entry.mapId, mapId, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.xpAmount;
                }
            }
        }
        return defaultMapXp;
    }
}
