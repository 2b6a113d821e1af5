/*
 * Base for data assets whose Apply changes game state for a unit. BuffService.ApplyBuff calls
 * Apply with a rarity multiplier, once per new buff instance. The three text methods supply
 * strings for a buff card: the change itself, the value before, and the value after.
 * GetLocalizedName resolves LocalizationKey for display.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

public abstract class CustomModifier : ScriptableObject
{
    public string LocalizationKey;

    public abstract void Apply(Unit targetUnit, float rarityMultiplier);
    public abstract string ValueText(float rarityMultiplier);
    public abstract string NextValueText(Unit targetUnit, float rarityMultiplier);
    public abstract string PrevValueText(Unit targetUnit);

    public string GetLocalizedName()
    {
        // String table; entry = название описания
        // table name = имя String Table
        var key = new TableEntryReference(LocalizationKey);
        var loc = new LocalizedString("Valdavex_lore", key);
        string name = loc.GetLocalizedString();
        // Falls back to the raw key when the lookup is empty or returns the key unchanged.
        if (string.IsNullOrEmpty(name) || name == LocalizationKey)
            return LocalizationKey;
        return name;
    }
}
