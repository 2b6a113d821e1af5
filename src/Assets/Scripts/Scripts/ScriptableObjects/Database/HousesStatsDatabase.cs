/*
 * Asset holding one stats row per house type (size, icon, cost, building definition and buffs),
 * with lookups by type and by building size that skip null and deprecated rows. A row's display
 * name and description are looked up in a localization table under a key built from its house
 * type, and fall back to serialized text. Editor validation refreshes each row's inspector label
 * and normalizes its building definition's probabilities.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "HousesStatsDatabase", menuName = "Torreto/Database/House Stats")]
public class HousesStatsDatabase : ScriptableObject
{
    public List<HouseStatsEntry> entries;

    /// <summary>
    /// Returns the first row with that type, deprecated rows included. Returns null when nothing
    /// matches or the list is null.
    /// </summary>
    public HouseStatsEntry GetStats(HouseType type)
    {
        return entries?.Find(e => e.prefabType == type);
    }

    /// <summary>
    /// Always returns a new list, which is empty when the asset has no list.
    /// </summary>
    public List<HouseStatsEntry> GetEntries() => entries == null ? new List<HouseStatsEntry>() : entries.FindAll(e => e != null && !e.deprecated);

    public List<HouseStatsEntry> GetEntries(BuildingSize size)
    {
        if (entries == null) return new List<HouseStatsEntry>();
        return entries.FindAll(e => e != null && e.buildingSize == size && !e.deprecated);
    }

    /// <summary>
    /// Runs in the editor when the asset changes.
    /// </summary>
    private void OnValidate()
    {
        if (entries == null) return;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry == null) continue;
            entry.OnValidate();

            var definition = entry.buildingDefinition;
            if (definition == null) continue;
            definition.NormalizeProbabilities();
        }
    }
}
[System.Serializable]
public class HouseStatsEntry
{
    /// <summary>
    /// Unity shows a serializable element's first string field as its list label, so this hidden
    /// copy of the type name labels each row.
    /// </summary>
    [SerializeField, HideInInspector]
    private string inspectorName;
    public HouseType prefabType;
    public BuildingSize buildingSize;
    public Sprite icon;
    /// <summary>
    /// FormerlySerializedAs keeps data that was saved under the old field name.
    /// </summary>
    [SerializeField, FormerlySerializedAs("displayName")]
    private string displayNameFallback;
    [SerializeField, FormerlySerializedAs("description")]
    private string descriptionFallback;
    [Min(0)] public int cost;

    public BuildingDefinition buildingDefinition;

    public bool deprecated;

    public string displayName
    {
        get
        {
            // The key is the enum name plus a suffix; a type named X gives "X_name".
            var key = $"{prefabType}_name";
            return GetLocalizedOrFallback(key, displayNameFallback);
        }
        // The setter writes only the fallback; a localized string still takes priority when one is
        // found.
        set => displayNameFallback = value;
    }

    public string description
    {
        get
        {
            var key = $"{prefabType}_description";
            return GetLocalizedOrFallback(key, descriptionFallback);
        }
        set => descriptionFallback = value;
    }
    public void OnValidate()
    {
        inspectorName = prefabType.ToString();
    }

    private string GetLocalizedOrFallback(string key, string fallback)
    {
        // Creates a LocalizedString on every call and resolves it synchronously. Empty text, or
        // text equal to the key itself, counts as missing and returns the fallback.
        var localized = new LocalizedString("Valdavex_lore", key).GetLocalizedString();
        if (string.IsNullOrEmpty(localized) || localized == key)
        {
            return fallback;
        }
        return localized;
    }

    [Tooltip("Уникальные бафы")]
    public List<PresetsByLevel> uniqueBuffPresetsByLevels = new List<PresetsByLevel>();

    public List<BuildingBuffType> buffTypes = new List<BuildingBuffType>();

    /// <summary>
    /// Buff presets grouped by the building level they belong to.
    /// </summary>
    [System.Serializable]
    public class PresetsByLevel
    {
        public int Level;
        public List<TeamUnitBuffPreset> Presets = new List<TeamUnitBuffPreset>();
    }
}
