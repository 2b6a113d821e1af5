/*
 * Builds the stat rows on a buff card. SetupDescriptions clears earlier rows, then picks a path by
 * preset type and by whether the buff targets the local player character. Projected paths show
 * current and after-pick values computed from the unit's stats or weapon stats, while the Old
 * paths show only the signed change. Stat projections rebuild each stat from its base value plus
 * permanent buffs the team already selected, whereas weapon projections start from the weapon
 * module's current value. Every row is spawned from one prefab and tracked in a list so the next
 * call can destroy it.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIRanBuffCardDescriptionContainer : MonoBehaviour
{
    [SerializeField] private UIRanBuffCardDescription cardDescriptionPrefab;
    [SerializeField] private Transform descriptionsParent;

    /// <summary>
    /// Holds the rows created by SpawnDescription and SpawnLegacyDescription; ClearDescriptions
    /// destroys only what is in this list, so every spawned row must be added here.
    /// </summary>
    private readonly List<UIRanBuffCardDescription> _spawnedDescriptions = new List<UIRanBuffCardDescription>();

    public void SetupDescriptions(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods = "")
    {
        // Clearing comes first so a card reused for another offer does not keep the previous rows;
        // it also runs before the early return below, which leaves the container empty.
        ClearDescriptions();

        if (preset == null || cardDescriptionPrefab == null)
        {
            return;
        }

        // When the manager instance is absent, localUnit is null and the delta-only paths are
        // used.
        Unit localUnit = PlayerGameDataManager.I?.GetLocalPlayerUnit();
        // Only project base→next values when the buff actually applies to the local player's
        // character (which is also the player the scaling-unit estimation reads from).
        var projectPotentialValues = IsTargetPlayerCharacter(preset) && localUnit != null;

        // The random weapon check comes first, so a preset of that type never reaches the later
        // type tests; its modifiers come from the encoded string rather than from rarity, and the
        // same decoded list feeds either path.
        if (preset is RandomWeaponStatLevelPreset randPreset)
        {
            var mods = randPreset.DecodeMods(encodedWeaponMods);
            if (projectPotentialValues)
            {
                SetupRandomWeaponDescriptions(randPreset, mods, localUnit);
            }
            else
            {
                SetupRandomWeaponDescriptionsOld(randPreset, mods);
            }
            return;
        }

        if (preset is TeamUnitWeaponStatLevelPreset weaponPreset)
        {
            if (projectPotentialValues)
            {
                SetupWeaponDescription(weaponPreset, rarity, localUnit);
            }
            else
            {
                SetupWeaponDescriptionOld(weaponPreset, rarity);
            }
            return;
        }

        // Any other preset is treated as a list of unit stat modifiers plus optional custom
        // modifiers.
        if (projectPotentialValues)
        {
            SetupStatDescriptions(preset, rarity, localUnit);
        }
        else
        {
            SetupStatDescriptionsOld(preset, rarity);
        }
    }
    
    /// <summary>
    /// For each permanent stat modifier in the preset, shows the player's baseline value for that
    /// stat — accumulated from permanent buffs already selected and persisted from earlier waves —
    /// and the projected value the player would reach if they applied this card.
    /// </summary>
    private void SetupStatDescriptions(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, Unit unit)
    {
        List<TeamUnitBuffPreset.ModifierDisplayData> displayDataList = preset.GetModifierDisplayData(rarity);
        StatsModule stats = unit?.GetComponent<StatsModule>();
        // Built once per card rather than per row, since every row of the card looks up its stat
        // in the same map.
        Dictionary<StatType, List<StatModifier>> existingModifiersByStat = BuildPermanentSelectionModifiersByStat(unit);

        for (int i = 0; i < displayDataList.Count; i++)
        {
            TeamUnitBuffPreset.ModifierDisplayData data = displayDataList[i];

            // Both values stay as a dash when the unit has no StatsModule; Setup then shows the
            // dash unchanged because it does not parse as a number.
            string baseValue = "—";
            string potentialValue = "—";

            if (stats != null)
            {
                // TryGetValue leaves existingModifiers null when no earlier pick touched this
                // stat, which EvaluatePermanentSelectionStat treats as no modifiers.
                existingModifiersByStat.TryGetValue(data.statType, out var existingModifiers);
                // The two evaluations get identical inputs except for the candidate, so the
                // current and potential numbers differ only by this card's own modifier.
                float baseStat = EvaluatePermanentSelectionStat(stats, data.statType, existingModifiers, null);
                float nextStat = EvaluatePermanentSelectionStat(stats, data.statType, existingModifiers, data);

                baseValue = FormatStatCurrentValue(data.statType, baseStat);
                potentialValue = FormatStatCurrentValue(data.statType, nextStat);
            }

            SpawnDescription(data.statName, baseValue, potentialValue);
        }

        if (preset.customModifiers != null)
        {
            // Custom modifiers compute their own before and after text; the rarity's buff
            // multiplier from the luck settings is passed only to the after text.
            float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
            foreach (CustomModifier customModifier in preset.customModifiers)
            {
                string displayName = customModifier.GetLocalizedName();
                string currentText = customModifier.PrevValueText(unit);
                string nextValueText = customModifier.NextValueText(unit, buffMultiplier);
                SpawnDescription(displayName, currentText, nextValueText);
            }
        }
    }
    
    /// <summary>
    /// Collects the player's already-selected permanent stat modifiers, grouped by stat, with the
    /// preset reference saved as the modifier source, so descriptions can show "current"
    /// as baseline + these existing modifiers and project "potential" from baseline + existing +
    /// the one shown on the card. Weapon presets are skipped.
    /// </summary>
    private static Dictionary<StatType, List<StatModifier>> BuildPermanentSelectionModifiersByStat(Unit unit)
    {
        Dictionary<StatType, List<StatModifier>> modifiersByStat = new Dictionary<StatType, List<StatModifier>>();
        // With no unit or no buff service the map is empty, so stat rows project from the plain
        // base value alone.
        if (unit == null || TeamUnitBuffPresetService.I == null)
        {
            return modifiersByStat;
        }

        // The snapshot covers the whole team, so each entry is filtered below by Matches against
        // this unit.
        List<TeamUnitBuffPresetService.SelectedBuffSnapshotEntry> selectedBuffs =
            TeamUnitBuffPresetService.I.GetTeamSelectedBuffsSnapshot(unit.Team);

        for (int i = 0; i < selectedBuffs.Count; i++)
        {
            TeamUnitBuffPresetService.SelectedBuffSnapshotEntry snapshot = selectedBuffs[i];
            TeamUnitBuffPreset preset = snapshot.preset;
            if (preset == null || !preset.Matches(unit))
            {
                continue;
            }

            // Weapon-related presets are left out: this map only feeds the unit stat projection,
            // and weapon stat rows read the weapon module instead.
            if (preset is TeamUnitWeaponUnlockPreset)
            {
                continue;
            }

            if (preset is TeamUnitWeaponStatLevelPreset)
            {
                continue;
            }

            if (preset is RandomWeaponStatLevelPreset)
            {
                continue;
            }

            // Each earlier pick is expanded at the rarity recorded in its snapshot, not at the
            // rarity of the card being shown.
            List<TeamUnitBuffPreset.ModifierDisplayData> modifierDisplayDataList = preset.GetModifierDisplayData(snapshot.rarity);
            for (int j = 0; j < modifierDisplayDataList.Count; j++)
            {
                TeamUnitBuffPreset.ModifierDisplayData data = modifierDisplayDataList[j];
                if (!modifiersByStat.TryGetValue(data.statType, out var modifierList))
                {
                    modifierList = new List<StatModifier>();
                    modifiersByStat[data.statType] = modifierList;
                }

                // The preset is passed as the modifier source here, while the candidate modifier
                // built in EvaluatePermanentSelectionStat gets no source.
                modifierList.Add(new StatModifier(data.adjustedValue, data.modType, data.order, preset));
            }
        }

        return modifiersByStat;
    }

    /// <summary>
    /// Returns one stat as its base plus the given modifiers, computed on a separate UnitStat
    /// seeded with GetStatBaseValue so the unit's own stat object is not touched. A null candidate
    /// gives the current value; a non-null one adds the card's modifier on top to give the
    /// projected value.
    /// </summary>
    private static float EvaluatePermanentSelectionStat(
        StatsModule stats,
        StatType statType,
        List<StatModifier> existingModifiers,
        TeamUnitBuffPreset.ModifierDisplayData? candidateModifier)
    {
        float baseValue = stats.GetStatBaseValue(statType);
        UnitStat simulation = new UnitStat(statType, baseValue);
        if (existingModifiers != null)
        {
            for (int i = 0; i < existingModifiers.Count; i++)
            {
                simulation.AddModifier(existingModifiers[i]);
            }
        }

        if (candidateModifier != null)
        {
            TeamUnitBuffPreset.ModifierDisplayData data = candidateModifier.Value;
            simulation.AddModifier(new StatModifier(data.adjustedValue, data.modType, data.order));
        }

        return simulation.Value;
    }

    /// <summary>
    /// Projects a fixed weapon stat card: the current value comes from the weapon module and the
    /// next from SimulateWeaponStatChange, which also needs the base value for inverted multiplier
    /// stats. Without a weapon module for that weapon type, both values stay as a dash.
    /// </summary>
    private void SetupWeaponDescription(TeamUnitWeaponStatLevelPreset weaponPreset, TeamUnitBuffPreset.Rarity rarity, Unit unit)
    {
        TeamUnitWeaponStatLevelPreset.WeaponModifierDisplayData weaponData = weaponPreset.GetWeaponModifierDisplayData(rarity);
        
        string baseValue = "—";
        string potentialValue = "—";

        WeaponStatsModule weaponStatsModule = GetWeaponStatsModule(unit, weaponData.weaponType);
        if (weaponStatsModule != null)
        {
            float currentStat = weaponStatsModule.GetStatValue(weaponData.weaponStatType);
            float baseStat = weaponStatsModule.GetBaseStatValue(weaponData.weaponStatType);
            
            baseValue = FormatWeaponStatCurrentValue(weaponData.weaponStatType, currentStat);
            float nextStat = SimulateWeaponStatChange(currentStat, baseStat, weaponData.weaponStatType, weaponData.modMode, weaponData.adjustedValue);
            potentialValue = FormatWeaponStatCurrentValue(weaponData.weaponStatType, nextStat);
        }

        SpawnDescription(weaponData.statName, baseValue, potentialValue);
    }

    /// <summary>
    /// Same projection as SetupWeaponDescription but once per decoded modifier, all against the one
    /// weapon module looked up for the preset's weapon type. An empty modifier list spawns no rows.
    /// </summary>
    private void SetupRandomWeaponDescriptions(RandomWeaponStatLevelPreset randPreset, List<WeaponStatModifier> mods, Unit unit)
    {
        WeaponStatsModule weaponStatsModule = GetWeaponStatsModule(unit, randPreset.weaponType);

        for (int i = 0; i < mods.Count; i++)
        {
            var mod = mods[i];
            string displayName = randPreset.GetLocalizedWeaponStatName(mod.StatType);
            string baseValue = "—";
            string potentialValue = "—";

            if (weaponStatsModule != null)
            {
                float currentStat = weaponStatsModule.GetStatValue(mod.StatType);
                float baseStat = weaponStatsModule.GetBaseStatValue(mod.StatType);

                baseValue = FormatWeaponStatCurrentValue(mod.StatType, currentStat);
                float nextStat = SimulateWeaponStatChange(currentStat, baseStat, mod.StatType, mod.Mode, mod.Value);
                potentialValue = FormatWeaponStatCurrentValue(mod.StatType, nextStat);
            }

            SpawnDescription(displayName, baseValue, potentialValue);
        }
    }

    /// <summary>
    /// Returns null when there is no unit, no WeaponControlModule on it, or when
    /// GetWeaponStatsModule returns null for that weapon type.
    /// </summary>
    private static WeaponStatsModule GetWeaponStatsModule(Unit unit, WeaponType weaponType)
    {
        if (unit == null)
        {
            return null;
        }

        WeaponControlModule weaponControlModule = unit.GetComponent<WeaponControlModule>();
        return weaponControlModule?.GetWeaponStatsModule(weaponType);
    }

    /// <summary>
    /// Estimates the weapon stat after applying one additional modifier. Preserves inverted
    /// multiplier-stat semantics when computing the delta.
    /// </summary>
    private static float SimulateWeaponStatChange(
        float current,
        float baseValue,
        WeaponStatType statType,
        WeaponStatModifierMode mode,
        float delta)
    {
        bool isMultiplierStat = TeamUnitWeaponStatLevelPreset.IsMultiplierWeaponStat(statType);

        if (mode == WeaponStatModifierMode.Flat && isMultiplierStat)
        {
            // Inverted multiplier:
            // Stat = Base / (Base / Prev + Add) — projected by folding this buff into the accumulated
            // multiplier derived from prev/base.
            if (baseValue > 0.0001f && current > 0.0001f)
            {
                float ratio = baseValue / current;
                return baseValue / (ratio + delta);
            }

            return current;
        }

        // Other cases apply the delta to the current value: Flat turns 10 into 13 with a delta of
        // 3, and the percentage modes turn 10 into 12 with a delta of 0.2. Both percentage
        // branches use the same growth on the already-modified current value.
        switch (mode)
        {
            case WeaponStatModifierMode.Flat:
                return current + delta;

            case WeaponStatModifierMode.PercentAdd:
                return current * (1f + delta);

            case WeaponStatModifierMode.PercentMult:
            case WeaponStatModifierMode.IndependentMultiplicator:
                return current * (1f + delta);

            default:
                return current + delta;
        }
    }

    /// <summary>
    /// Only the first target prefab decides: the result is true when that prefab carries a Unit
    /// with isPlayerCharacter set. No targets, a null first entry or a missing Unit component all
    /// give false, which selects the delta-only paths.
    /// </summary>
    private static bool IsTargetPlayerCharacter(TeamUnitBuffPreset preset)
    {
        if (preset.targetPrefabs == null || preset.targetPrefabs.Count == 0)
        {
            return false;
        }

        GameObject target = preset.targetPrefabs[0];
        if (target == null)
        {
            return false;
        }

        Unit targetUnit = target.GetComponent<Unit>();
        return targetUnit != null && targetUnit.isPlayerCharacter;
    }

    /// <summary>
    /// Prints up to two decimals with trailing zeros dropped, in the current culture: 3.456 gives
    /// 3.46 and 2.0 gives 2.
    /// </summary>
    private static string FormatValue(float value)
    {
        return value.ToString("0.##");
    }

    /// <summary>
    /// Fraction weapon stats show as whole percents, so 0.25 becomes 25%; other weapon stats go
    /// through FormatValue.
    /// </summary>
    private static string FormatWeaponStatCurrentValue(WeaponStatType statType, float value)
    {
        if (TeamUnitWeaponStatLevelPreset.IsFractionWeaponStat(statType))
        {
            return Mathf.RoundToInt(value * 100f) + "%";
        }

        return FormatValue(value);
    }

    /// <summary>
    /// Multiplier and fraction stats both render as a rounded percent, so 1.2 shows as 120%; any
    /// other stat goes through FormatValue.
    /// </summary>
    private static string FormatStatCurrentValue(StatType statType, float value)
    {
        if (TeamUnitBuffPreset.IsMultiplierStat(statType))
        {
            return Mathf.RoundToInt(value * 100f) + "%";
        }

        if (TeamUnitBuffPreset.IsFractionStat(statType))
        {
            return Mathf.RoundToInt(value * 100f) + "%";
        }

        return FormatValue(value);
    }

    /// <summary>
    /// Formats a single value with an explicit "+"/"-" sign so deltas read cleanly next to each other.
    /// </summary>
    public static string FormatSigned(float v)
    {
        if (v > 0f) return "+" + v.ToString("0.##");
        if (v < 0f) return "-" + Mathf.Abs(v).ToString("0.##");
        // Only exact zero drops the sign; a tiny value such as 0.001 still gets one and prints as
        // +0.
        return "0";
    }

    /// <summary>
    /// Builds the change text for delta-only stat rows. Flat changes on multiplier or fraction
    /// stats show as percents, so 0.1 gives +10%, while other Flat changes print signed, so 5 gives
    /// +5. PercentAdd 0.1 gives +10%, and the multiplicative modes print a factor, so 0.15 gives
    /// x1.15.
    /// </summary>
    private static string FormatStatDelta(StatType statType, StatModType type, float value)
    {
        if (type == StatModType.Flat)
        {
            if (TeamUnitBuffPreset.IsMultiplierStat(statType) || TeamUnitBuffPreset.IsFractionStat(statType))
            {
                return FormatSigned(value * 100f) + "%";
            }
        }

        switch (type)
        {
            case StatModType.Flat:
                return FormatSigned(value);
            case StatModType.PercentAdd:
                return FormatSigned(value * 100f) + "%";
            case StatModType.PercentMult:
            case StatModType.IndependentMultiplicator:
                return "x" + (1f + value).ToString("0.##");
            default:
                return value.ToString("0.##");
        }
    }

    /// <summary>
    /// Weapon counterpart of FormatStatDelta with the same outputs; the multiplier-or-fraction
    /// percent check sits inside the Flat case.
    /// </summary>
    private static string FormatWeaponDelta(WeaponStatType statType, WeaponStatModifierMode mode, float value)
    {
        switch (mode)
        {
            case WeaponStatModifierMode.Flat:
                if (TeamUnitWeaponStatLevelPreset.IsMultiplierWeaponStat(statType) || TeamUnitWeaponStatLevelPreset.IsFractionWeaponStat(statType))
                {
                    return FormatSigned(value * 100f) + "%";
                }
                return FormatSigned(value);
            case WeaponStatModifierMode.PercentAdd:
                return FormatSigned(value * 100f) + "%";
            case WeaponStatModifierMode.PercentMult:
            case WeaponStatModifierMode.IndependentMultiplicator:
                return "x" + (1f + value).ToString("0.##");
            default:
                return value.ToString("0.##");
        }
    }

    /// <summary>
    /// Delta-only stat rows, used when the card does not target the local player character or there
    /// is no local unit; custom modifiers supply their own ValueText given the rarity multiplier.
    /// </summary>
    private void SetupStatDescriptionsOld(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity)
    {
        List<TeamUnitBuffPreset.ModifierDisplayData> displayDataList = preset.GetModifierDisplayData(rarity);
        for (int i = 0; i < displayDataList.Count; i++)
        {
            TeamUnitBuffPreset.ModifierDisplayData data = displayDataList[i];
            SpawnLegacyDescription(data.statName, FormatStatDelta(data.statType, data.modType, data.adjustedValue));
        }

        if (preset.customModifiers != null)
        {
            float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
            foreach (CustomModifier customModifier in preset.customModifiers)
            {
                string displayName = customModifier.GetLocalizedName();
                string text = customModifier.ValueText(buffMultiplier);
                SpawnLegacyDescription(displayName, text);
            }
        }
    }

    private void SetupWeaponDescriptionOld(TeamUnitWeaponStatLevelPreset weaponPreset, TeamUnitBuffPreset.Rarity rarity)
    {
        TeamUnitWeaponStatLevelPreset.WeaponModifierDisplayData weaponData = weaponPreset.GetWeaponModifierDisplayData(rarity);
        SpawnLegacyDescription(weaponData.statName, FormatWeaponDelta(weaponData.weaponStatType, weaponData.modMode, weaponData.adjustedValue));
    }

    /// <summary>
    /// One legacy row per decoded modifier, named from the random preset's localized stat names.
    /// </summary>
    private void SetupRandomWeaponDescriptionsOld(RandomWeaponStatLevelPreset randPreset, List<WeaponStatModifier> mods)
    {
        for (int i = 0; i < mods.Count; i++)
        {
            var mod = mods[i];
            string displayName = randPreset.GetLocalizedWeaponStatName(mod.StatType);
            SpawnLegacyDescription(displayName, FormatWeaponDelta(mod.StatType, mod.Mode, mod.Value));
        }
    }

    /// <summary>
    /// Both spawn helpers instantiate the prefab under descriptionsParent and record the row so
    /// ClearDescriptions can remove it.
    /// </summary>
    private void SpawnLegacyDescription(string statName, string formattedDelta)
    {
        UIRanBuffCardDescription desc = Instantiate(cardDescriptionPrefab, descriptionsParent);
        desc.SetupLegacy(statName, formattedDelta);
        _spawnedDescriptions.Add(desc);
    }

    private void SpawnDescription(string statName, string currentStr, string potentialStr)
    {
        UIRanBuffCardDescription desc = Instantiate(cardDescriptionPrefab, descriptionsParent);
        desc.Setup(statName, currentStr, potentialStr);
        _spawnedDescriptions.Add(desc);
    }

    /// <summary>
    /// Skips entries already destroyed elsewhere, which Unity reports as null, then empties the
    /// list.
    /// </summary>
    private void ClearDescriptions()
    {
        for (int i = 0; i < _spawnedDescriptions.Count; i++)
        {
            if (_spawnedDescriptions[i] != null)
            {
                Destroy(_spawnedDescriptions[i].gameObject);
            }
        }
        _spawnedDescriptions.Clear();
    }
}
