/*
 * Holds meta-currency reward amounts as a designer-edited asset. There are tables per boss, per
 * map, and per map for artifact chests, and each table has a default used when no row matches. The
 * three lookup methods scan their table in order, compare ids without regard to case and return
 * the first match, so a duplicate row after the first is never reached. According to the tooltips,
 * later shop and difficulty modifiers apply to most amounts. This class only returns the base
 * numbers.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Meta/MetaCurrency Config", fileName = "MetaCurrencyConfig")]
public class MetaCurrencyConfig : ScriptableObject
{
    /// <summary>
    /// One row of the boss table; bossName is compared with the name given to GetBossCoins ignoring
    /// case.
    /// </summary>
    [Serializable]
    public struct BossCoinEntry
    {
        [Tooltip("UnitName босса")]
        public string bossName;
        [Tooltip("Количество монет (до модификаторов)")]
        [Min(0f)]
        public int coins;
    }

    [Serializable]
    public struct MapCoinEntry
    {
        [Tooltip("mapId карты")]
        public string mapId;
        [Tooltip("Количество монет (до модификаторов)")]
        [Min(0f)]
        public int coins;
    }

    /// <summary>
    /// chance is a probability from 0 to 1, and coins is the amount when that chance succeeds. No
    /// roll is made here; the pair is only returned.
    /// </summary>
    [Serializable]
    public struct ArtifactChestCoinEntry
    {
        [Tooltip("mapId карты")]
        public string mapId;
        [Tooltip("Вероятность выпадения монет (0..1)")]
        [Range(0f, 1f)]
        public float chance;
        [Tooltip("Количество монет при выпадении (до модификаторов)")]
        [Min(0f)]
        public int coins;
    }

    #region Config data

    [Tooltip("Монеты за убийство конкретного босса (по UnitName). Не умножается на сложность.")]
    [SerializeField] private BossCoinEntry[] _bossCoins = Array.Empty<BossCoinEntry>();

    [Tooltip("Монеты за убийство любого босса, не указанного выше.")]
    [Min(0f)]
    public int defaultBossCoins = 20;

    [Tooltip("Каждые N убитых мобов (не боссов) за сессию — начисляется пакет монет.")]
    [Min(1f)]
    public int mobKillBatchSize = 1000;

    [Tooltip("Монеты за один пакет убитых мобов. × шоп × сложность.")]
    [Min(0f)]
    public int coinsPerMobBatch = 10;

    [Tooltip("Монеты за каждую полную минуту выживания в забеге. × шоп × сложность.")]
    [Min(0f)]
    public int coinsPerSurvivalMinute = 5;

    [Tooltip("Монеты за прохождение конкретной карты (по mapId). × шоп × сложность.")]
    [SerializeField] private MapCoinEntry[] _mapCoins = Array.Empty<MapCoinEntry>();

    [Tooltip("Монеты за прохождение любой карты, не указанной выше.")]
    [Min(0f)]
    public int defaultMapCoins = 50;

    [Tooltip("Шанс и количество монет за открытие сундука с артефактом, привязанные к mapId.")]
    [SerializeField] private ArtifactChestCoinEntry[] _artifactChestCoins = Array.Empty<ArtifactChestCoinEntry>();

    [Tooltip("Шанс выпадения монет из сундука с артефактом, если карта не указана выше.")]
    [Range(0f, 1f)]
    public float defaultArtifactChestChance = 0.3f;

    [Tooltip("Монеты при выпадении из сундука с артефактом, если карта не указана выше.")]
    [Min(0f)]
    public int defaultArtifactChestCoins = 30;

    #endregion

    #region Lookup helpers

    /// <summary>
    /// Returns coins from the first row whose bossName equals bossName ignoring case, so "Golem"
    /// finds a row named "golem". A null table or no match gives defaultBossCoins, 20 unless
    /// changed in the asset. A null bossName matches only a row whose name is also null.
    /// </summary>
    public int GetBossCoins(string bossName)
    {
        if (_bossCoins != null)
        {
            foreach (BossCoinEntry entry in _bossCoins)
            {
                if (string.Equals(entry.bossName, bossName, StringComparison.OrdinalIgnoreCase))
                    return entry.coins;
            }
        }
        return defaultBossCoins;
    }

    /// <summary>
    /// Same first-match, case-insensitive scan as GetBossCoins, falling back to defaultMapCoins,
    /// which is 50 unless changed in the asset.
    /// </summary>
    public int GetMapCoins(string mapId)
    {
        if (_mapCoins != null)
        {
            foreach (MapCoinEntry entry in _mapCoins)
            {
                if (string.Equals(entry.mapId, mapId, StringComparison.OrdinalIgnoreCase))
                    return entry.coins;
            }
        }
        return defaultMapCoins;
    }

    /// <summary>
    /// Chance and coins come from the same row, so they are never mixed across rows. With no match,
    /// the two defaults are returned together: 0.3 and 30 unless changed in the asset.
    /// </summary>
    public (float chance, int coins) GetArtifactChestEntry(string mapId)
    {
        if (_artifactChestCoins != null)
        {
            foreach (ArtifactChestCoinEntry entry in _artifactChestCoins)
            {
                if (string.Equals(entry.mapId, mapId, StringComparison.OrdinalIgnoreCase))
                    return (entry.chance, entry.coins);
            }
        }
        return (defaultArtifactChestChance, defaultArtifactChestCoins);
    }

    #endregion
}
