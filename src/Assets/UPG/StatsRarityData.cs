/*
 * Holds, for each stat type, a table of float values indexed by buff rarity, editable as an asset.
 * Lookups return 0 for a missing stat or an out-of-range rarity. EnsureAllStatTypes adds an entry
 * for every StatType that lacks one and sorts the entries by enum value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
    fileName = "Stats Rarity Data",
    menuName = "Torreto/Stats/Stats Rarity Data",
    order = 1)]
public class StatsRarityData : ScriptableObject
{
    [Serializable]
    public class StatRarityEntry
    {
        public StatType statType;

        [Tooltip("Values ordered by Rarity enum (Common..Legendary)")]
        public float[] values = new float[Enum.GetValues(typeof(TeamUnitBuffPreset.Rarity)).Length];

        public float GetValue(TeamUnitBuffPreset.Rarity rarity)
        {
            int i = (int)rarity;
            if (values == null || i < 0 || i >= values.Length) return 0f;
            return values[i];
        }

        public void SetValue(TeamUnitBuffPreset.Rarity rarity, float value)
        {
            int i = (int)rarity;
            if (values == null || i < 0) return;
            // A short array is grown to the rarity count, keeping its existing values; a null
            // array makes the whole call do nothing.
            if (i >= values.Length)
            {
                Array.Resize(ref values, Enum.GetValues(typeof(TeamUnitBuffPreset.Rarity)).Length);
            }
            values[i] = value;
        }
    }

    [SerializeField] private List<StatRarityEntry> entries = new List<StatRarityEntry>();

    public IReadOnlyList<StatRarityEntry> Entries => entries;

    public float GetValue(StatType statType, TeamUnitBuffPreset.Rarity rarity)
    {
        // Uses the first entry with this stat type.
        var entry = entries.Find(x => x.statType == statType);
        if (entry == null) return 0f;
        return entry.GetValue(rarity);
    }

    public void EnsureAllStatTypes()
    {
        StatType[] all = (StatType[])Enum.GetValues(typeof(StatType));
        for (int i = 0; i < all.Length; i++)
        {
            StatType st = all[i];
            bool found = entries.Exists(e => e.statType == st);
            if (!found)
            {
                // New entries get a zeroed values array sized by the field initializer.
                entries.Add(new StatRarityEntry { statType = st });
            }
        }

        entries.Sort((a, b) => a.statType.CompareTo(b.statType));
    }
}
