/*
 * Turns the level-up increments of an assigned WeaponStats asset into weapon stat modifiers and
 * attaches them to the weapon of a matching unit. BuildAvailableStats collects every stat with a
 * positive increment, and Shuffle reorders that list. The first count entries then become
 * WeaponStatModifier objects using the preset's modType. Modifiers can be applied at random
 * straight away. They can also be rolled ahead with PreGenerateWithRarity, stored as a string by
 * EncodeMods, and restored by DecodeMods so that ApplyToUnit reapplies exactly the same stats. The
 * description methods render either every candidate stat or a given modifier list through the same
 * formatting helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using Random = UnityEngine.Random;

[CreateAssetMenu(menuName = "Torreto/Buffs/Random Weapon Stat Level Preset", fileName = "RandomWeaponStatLevelPreset")]
public class RandomWeaponStatLevelPreset : TeamUnitWeaponStatLevelPreset
{
    /// <summary>
    /// weaponStats must be assigned. GetRuntimeBuff and GetDescription return an empty result
    /// without it, and BuildAvailableStats reads it directly.
    /// </summary>
    [Header("Weapon")]
    [Tooltip("WeaponStats ассет для определения доступных LvlUp значений")]
    public WeaponStats weaponStats;

    /// <summary>Возвращает сырой список случайных модификаторов БЕЗ применения к юниту.</summary>
    public List<WeaponStatModifier> GetRuntimeBuff(int count)
    {
        // Values are the raw level-up increments, with no rarity multiplier. A count of zero or
        // less yields an empty list, and a count above the number of candidates is clamped: count
        // 3 with two positive increments gives two modifiers.
        List<WeaponStatModifier> mods = new List<WeaponStatModifier>();
        if (weaponStats == null)
        {
            Debug.LogWarning("[RandomWeaponStatLevelPreset] weaponStats is not assigned");
            return mods;
        }

        List<StatEntry> available = BuildAvailableStats();
        if (available.Count == 0)
            return mods;

        // Taking a prefix of the shuffled list picks distinct stats, so one call never returns the
        // same stat twice.
        Shuffle(available);

        int applyCount = Mathf.Min(count, available.Count);
        for (int i = 0; i < applyCount; i++)
            mods.Add(new WeaponStatModifier(available[i].stat, modType, available[i].value));

        return mods;
    }

    public void ApplyRandomWeaponStatMods(Unit unit, int count)
    {
        if (unit == null)
        {
            Debug.LogWarning("[RandomWeaponStatLevelPreset] Cannot apply to null unit");
            return;
        }

        if (!Matches(unit))
        {
            Debug.LogWarning($"[RandomWeaponStatLevelPreset] Unit {unit.name} does not match preset criteria");
            return;
        }

        // The as-cast gives null when the found component implements IWeaponControlModule but is
        // not a WeaponControlModule, and the method then quietly does nothing.
        WeaponControlModule weaponControl = unit.GetComponent<IWeaponControlModule>() as WeaponControlModule;

        if (weaponControl == null) return;

        WeaponDefinitionBase weapon = weaponControl.GetWeapon(weaponType);

        if (weapon == null) return;

        WeaponStatsModule statsModule = weapon.GetComponent<WeaponStatsModule>();

        if (statsModule == null) return;

        // Each modifier is added to the weapon's WeaponStatsModule. Nothing here removes earlier
        // ones, so repeated calls accumulate modifiers.
        List<WeaponStatModifier> mods = GetRuntimeBuff(count);

        for (int i = 0; i < mods.Count; i++)
            statsModule.AddStatModifier(mods[i]);
    }

    /// <summary>
    /// The rarity argument is not read here. The count is 1 or 2 with even odds, and the values are
    /// the unscaled level-up increments.
    /// </summary>
    public override void ApplyWeaponStatMod(Unit unit, Rarity rarity)
    {
        // legacy по rarity — используем 1-2 случайных эффекта как раньше
        int count = Random.value < 0.5f ? 1 : 2;
        ApplyRandomWeaponStatMods(unit, count);
    }

    public override void ApplyToUnit(Unit unit, Rarity rarity, string encodedMods = "")
    {
        // Если есть pre-generated — применяем их
        List<WeaponStatModifier> preGenerated = DecodeMods(encodedMods);
        // Any encoded pair that parses takes priority over the random roll. A string whose pairs
        // are all malformed falls through to the random path, just like an empty string.
        if (preGenerated.Count > 0)
        {
            ApplyPreGeneratedMods(unit, preGenerated);
            return;
        }
        // Fallback — random
        int count = Random.value < 0.5f ? 1 : 2;
        ApplyRandomWeaponStatMods(unit, count);
    }

    /// <summary>
    /// Lists every candidate stat rather than a random subset, each scaled by the rarity
    /// multiplier. For example, DamageLvlUp 0.1 at a multiplier of 2 is passed to FormatStatValue
    /// as 0.2.
    /// </summary>
    public override string GetDescription(Rarity rarity)
    {
        if (weaponStats == null)
            return string.Empty;

        float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);

        List<StatEntry> available = BuildAvailableStats();
        if (available.Count == 0)
            return string.Empty;

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < available.Count; i++)
        {
            if (i > 0) sb.AppendLine();
            float adjusted = available[i].value * buffMultiplier;
            sb.Append(GetLocalizedWeaponStatName(available[i].stat));
            sb.Append(": ");
            sb.Append(FormatStatValue(adjusted, available[i].stat, modType));
        }

        // Underscores are replaced across the whole text, so localized names are affected as well
        // as fallback keys.
        return sb.ToString().Replace("_", " ");
    }

    /// <summary>
    /// Looks up the enum name as a key in the Valdavex_lore table. If the lookup is empty or equals
    /// the key, the key itself is returned.
    /// </summary>
    public string GetLocalizedWeaponStatName(WeaponStatType stat)
    {
        string key = stat.ToString();
        LocalizedString localized = new LocalizedString("Valdavex_lore", key);
        string result = localized.GetLocalizedString();

        if (string.IsNullOrEmpty(result) || result == key)
        {
            return key;
        }

        return result;
    }

    /// <summary>
    /// Flat values on stats flagged by IsMultiplierWeaponStat or IsFractionWeaponStat are shown as
    /// percentages, so Flat 0.15 becomes "+15%". PercentMult 0.2 becomes "x1.2", and an unflagged
    /// Flat 3 becomes "+3".
    /// </summary>
    private static string FormatStatValue(float v, WeaponStatType statType, WeaponStatModifierMode mode)
    {
        switch (mode)
        {
            case WeaponStatModifierMode.Flat:
                if (IsMultiplierWeaponStat(statType) || IsFractionWeaponStat(statType))
                    return FormatSigned(v * 100f) + "%";
                return FormatSigned(v);
            case WeaponStatModifierMode.PercentAdd:
                return FormatSigned(v * 100f) + "%";
            case WeaponStatModifierMode.PercentMult:
            case WeaponStatModifierMode.IndependentMultiplicator:
                return "x" + (1f + v).ToString("0.##");
            default:
                return v.ToString("0.##");
        }
    }

    /// <summary>
    /// Rounds to at most two decimals in the current culture, so 0.001 prints "+0" and -1.5 prints
    /// "-1.5".
    /// </summary>
    private static string FormatSigned(float v)
    {
        if (v > 0f) return "+" + v.ToString("0.##");
        if (v < 0f) return "-" + Mathf.Abs(v).ToString("0.##");
        return "0";
    }

    /// <summary>
    /// Candidates come out in a fixed order, and only stats with a strictly positive increment are
    /// included. Cooldown reads CooldownLvlUpSafe rather than a plain cooldown field.
    /// </summary>
    private List<StatEntry> BuildAvailableStats()
    {
        List<StatEntry> entries = new List<StatEntry>();

        if (weaponStats.RangeLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Range, weaponStats.RangeLvlUp));
        if (weaponStats.DamageLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Damage, weaponStats.DamageLvlUp));
        if (weaponStats.CritChanceLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.CritChance, weaponStats.CritChanceLvlUp));
        if (weaponStats.CritDamageLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.CritDamage, weaponStats.CritDamageLvlUp));
        if (weaponStats.ProjectileCountLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.ProjectileCount, weaponStats.ProjectileCountLvlUp));
        if (weaponStats.SizeLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Size, weaponStats.SizeLvlUp));
        if (weaponStats.CooldownLvlUpSafe > 0f) entries.Add(new StatEntry(WeaponStatType.Cooldown, weaponStats.CooldownLvlUpSafe));
        if (weaponStats.ProjectileSpeedLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.ProjectileSpeed, weaponStats.ProjectileSpeedLvlUp));
        if (weaponStats.ElitesDamageLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.ElitesDamage, weaponStats.ElitesDamageLvlUp));
        if (weaponStats.DurationLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Duration, weaponStats.DurationLvlUp));
        if (weaponStats.KnockbackLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Knockback, weaponStats.KnockbackLvlUp));
        if (weaponStats.RicochetsLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Ricochets, weaponStats.RicochetsLvlUp));
        if (weaponStats.EnemyPiercingLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.EnemyPiercing, weaponStats.EnemyPiercingLvlUp));
        if (weaponStats.LifestealLvlUp > 0f) entries.Add(new StatEntry(WeaponStatType.Lifesteal, weaponStats.LifestealLvlUp));

        return entries;
    }

    /// <summary>
    /// Fisher–Yates shuffle done in place. Random.Range with int bounds excludes the upper bound,
    /// so passing i + 1 lets j equal i and keeps every permutation reachable.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
    }

    /// <summary>Генерирует случайные модификаторы с рарностью без применения к юниту.</summary>
    public List<WeaponStatModifier> PreGenerateWithRarity(int count, Rarity rarity)
    {
        // Unlike GetRuntimeBuff, these values already include the rarity multiplier, so
        // GetDescriptionForMods prints them without scaling again.
        float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
        List<StatEntry> available = BuildAvailableStats();
        if (available.Count == 0) return new List<WeaponStatModifier>();

        Shuffle(available);

        int applyCount = Mathf.Min(count, available.Count);
        List<WeaponStatModifier> mods = new List<WeaponStatModifier>(applyCount);
        for (int i = 0; i < applyCount; i++)
            mods.Add(new WeaponStatModifier(available[i].stat, modType, available[i].value * buffMultiplier));

        return mods;
    }

    /// <summary>Кодирует модификаторы в строку вида "stat:value|stat:value".</summary>
    public static string EncodeMods(List<WeaponStatModifier> mods)
    {
        if (mods == null || mods.Count == 0) return "";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < mods.Count; i++)
        {
            if (i > 0) sb.Append('|');
            // Stats are stored as their enum integer, so renumbering WeaponStatType changes what
            // earlier strings decode to. Values use invariant culture with up to four decimals:
            // 0.123456 is written as ":0.1235" after the stat number.
            sb.Append((int)mods[i].StatType);
            sb.Append(':');
            sb.Append(mods[i].Value.ToString("0.####", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Декодирует строку в список модификаторов (modType = this preset's modType).</summary>
    public List<WeaponStatModifier> DecodeMods(string encoded)
    {
        List<WeaponStatModifier> result = new List<WeaponStatModifier>();
        if (string.IsNullOrEmpty(encoded)) return result;
        // Pairs without exactly one colon, or with an unparsable number, are skipped silently. The
        // mode isn't encoded, so decoded entries take this preset's current modType.
        string[] parts = encoded.Split('|');
        for (int i = 0; i < parts.Length; i++)
        {
            string pair = parts[i];
            string[] kv = pair.Split(':');
            if (kv.Length == 2 && int.TryParse(kv[0], out int statId) &&
                float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
            {
                result.Add(new WeaponStatModifier((WeaponStatType)statId, modType, val));
            }
        }
        return result;
    }

    /// <summary>Применяет pre-generated модификаторы к юниту (без Random).</summary>
    public void ApplyPreGeneratedMods(Unit unit, List<WeaponStatModifier> mods)
    {
        // Uses the same lookup chain as ApplyRandomWeaponStatMods, but returns without logging on
        // each failure.
        if (unit == null || mods == null || mods.Count == 0) return;
        if (!Matches(unit)) return;
        WeaponControlModule weaponControl = unit.GetComponent<IWeaponControlModule>() as WeaponControlModule;
        if (weaponControl == null) return;
        WeaponDefinitionBase weapon = weaponControl.GetWeapon(weaponType);
        if (weapon == null) return;
        WeaponStatsModule statsModule = weapon.GetComponent<WeaponStatsModule>();
        if (statsModule == null) return;
        for (int i = 0; i < mods.Count; i++)
            statsModule.AddStatModifier(mods[i]);
    }

    /// <summary>Форматированное описание для конкретных модификаторов.</summary>
    public string GetDescriptionForMods(List<WeaponStatModifier> mods)
    {
        // An empty or null list falls back to the full candidate listing at Common rarity.
        // Otherwise values are printed as stored, since PreGenerateWithRarity has already scaled
        // them.
        if (mods == null || mods.Count == 0) return GetDescription(Rarity.Common);
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < mods.Count; i++)
        {
            if (i > 0) sb.AppendLine();
            sb.Append(GetLocalizedWeaponStatName(mods[i].StatType));
            sb.Append(": ");
            sb.Append(FormatStatValue(mods[i].Value, mods[i].StatType, modType));
        }
        return sb.ToString().Replace("_", " ");
    }

    /// <summary>
    /// Pairs a stat with its per-level increment while candidates are collected and shuffled.
    /// </summary>
    private struct StatEntry
    {
        public WeaponStatType stat;
        public float value;
        public StatEntry(WeaponStatType s, float v) { stat = s; value = v; }
    }
}
