/*
 * Asset of tuning values for luck and rarity: per-rarity drop weights and luck coefficients that
 * LuckCalculator reads, the decay constant K, the dynamic luck range, the Legendary penalty
 * fraction, and per-rarity buff value multipliers. Lookups over these lists scan linearly and take
 * the first matching rarity.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Settings/Luck Calculator Settings", fileName = "LuckCalculatorSettings")]
public class LuckCalculatorSettings : ScriptableObject
{
    #region Rarity Drop Weights

    /// <summary>
    /// Weights are relative, not percentages; the defaults total 100. LuckCalculator scales each
    /// weight by 1 + t·luckCoefficient.
    /// </summary>
    [System.Serializable]
    public struct BuffDropSetting
    {
        public TeamUnitBuffPreset.Rarity rarity;
        [Min(0f)] public float weight;
        [Tooltip("Коэффициент влияния удачи на вес редкости. Положительный — увеличивает шанс, отрицательный — уменьшает.")]
        public float luckCoefficient;
    }

    /// <summary>
    /// If one rarity has several entries, LuckCalculator uses only the first.
    /// </summary>
    [Header("Drop Settings")]
    [Tooltip("Настройка вероятностей выпадения пресетов по редкости. Common не включается — он присваивается автоматически для анлоков оружия и первого получения пассивки.")]
    [SerializeField] private List<BuffDropSetting> rarityDropSettings = new List<BuffDropSetting>
    {
        new BuffDropSetting { rarity = TeamUnitBuffPreset.Rarity.Uncommon, weight = 80f, luckCoefficient = -0.7f },
        new BuffDropSetting { rarity = TeamUnitBuffPreset.Rarity.Rare, weight = 12f, luckCoefficient = -0.2f },
        new BuffDropSetting { rarity = TeamUnitBuffPreset.Rarity.Epic, weight = 6f, luckCoefficient = 1f },
        new BuffDropSetting { rarity = TeamUnitBuffPreset.Rarity.Legendary, weight = 2f, luckCoefficient = 2f },
    };

    public IReadOnlyList<BuffDropSetting> RarityDropSettings => rarityDropSettings;

    #endregion

    #region Luck

    [System.Serializable]
    public struct RarityMultiplierEntry
    {
        public TeamUnitBuffPreset.Rarity rarity;
        [Min(0f)] public float multiplier;
    }

    [Header("Luck Settings")]
    [SerializeField, Min(0.01f)] [Tooltip("Коэффициент затухания удачи K. Чем больше значение — тем медленнее растёт влияние удачи (EffectLuck = Luck / (Luck + K)).")]
    private float luckDecayK = 10f;
    /// <summary>
    /// K is the luck at which t = luck / (luck + K) reaches 0.5; the 0.01 minimum keeps the divisor
    /// positive for positive luck.
    /// </summary>
    public float LuckDecayK => luckDecayK;

    [Header("Dynamic Luck")]
    [SerializeField, Tooltip("Минимальное значение динамической удачи, роллящейся на старте матча.")]
    private float dynamicLuckMin = 0;

    [SerializeField, Tooltip("Максимальное значение динамической удачи, роллящейся на старте матча.")]
    private float dynamicLuckMax = 5f;

    [SerializeField, Range(0, 1), Tooltip("На сколько % от текущей суммарной удачи снижается динамическая удача при выпадении Legendary редкости.")]
    private float legendaryLuckPenaltyPercent = 0.1f;

    /// <summary>
    /// LuckCalculator draws dynamic luck with Random.Range between these two values, both ends
    /// included.
    /// </summary>
    public float DynamicLuckMin => dynamicLuckMin;
    public float DynamicLuckMax => dynamicLuckMax;
    /// <summary>
    /// A 0..1 fraction of the luck passed into RollRarity, added to the penalty on each Legendary
    /// result.
    /// </summary>
    public float LegendaryLuckPenaltyPercent => legendaryLuckPenaltyPercent;

    [Header("Rarity Buff Multipliers")]
    [Tooltip("Множитель значений модификаторов баффа для каждой редкости.")]
    [SerializeField] private List<RarityMultiplierEntry> rarityMultipliers = new List<RarityMultiplierEntry>
    {
        new RarityMultiplierEntry { rarity = TeamUnitBuffPreset.Rarity.Common, multiplier = 1.0f },
        new RarityMultiplierEntry { rarity = TeamUnitBuffPreset.Rarity.Uncommon, multiplier = 1.2f },
        new RarityMultiplierEntry { rarity = TeamUnitBuffPreset.Rarity.Rare, multiplier = 1.4f },
        new RarityMultiplierEntry { rarity = TeamUnitBuffPreset.Rarity.Epic, multiplier = 1.6f },
        new RarityMultiplierEntry { rarity = TeamUnitBuffPreset.Rarity.Legendary, multiplier = 2.0f },
    };

    public IReadOnlyList<RarityMultiplierEntry> RarityMultipliers => rarityMultipliers;

    /// <summary>
    /// Returns the first matching multiplier, e.g. 1.6 for Epic with the defaults; a missing rarity
    /// or a null list gives 1.
    /// </summary>
    public float GetBuffMultiplier(TeamUnitBuffPreset.Rarity rarity)
    {
        if (rarityMultipliers != null)
        {
            for (int i = 0; i < rarityMultipliers.Count; i++)
            {
                if (rarityMultipliers[i].rarity == rarity)
                    return rarityMultipliers[i].multiplier;
            }
        }
        return 1f;
    }

    #endregion
}
