/*
 * Quest condition whose target is requiredLevel for one weaponType. The weapon's display name is
 * looked up in the lore table by its enum name, both for the progress text and for the localized
 * {weapon} variable.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Quest condition: reach a specific level of a given weapon.
/// Variables available: {weapon} (localized weapon name), {level} and {count} (required level).
/// </summary>
[CreateAssetMenuAttribute(menuName = "Valdavex arena/Quests/Conditions/Weapon Level", fileName = "Cond_WeaponLevel")]
public class WeaponLevelQuestCondition : QuestConditionBase
{
    [Tooltip("Тип оружия")]
    public WeaponType weaponType;

    [Tooltip("Требуемый уровень оружия")]
    [Min(1)]
    public int requiredLevel = 1;

    public override int RequiredProgress => requiredLevel;

    protected override string LocalizedDescriptionKey => "weapon_level";

    public override void PopulateDescriptionVariables()
    {
        if (localizedDescription == null) return;
        // The enum name serves as both the key and the fallback, so a weapon without a lore entry
        // shows its raw enum name.
        string weaponName = GetLocalizedLoreOrFallback(weaponType.ToString(), weaponType.ToString());
        localizedDescription["weapon"] = new StringVariable { Value = weaponName };
        localizedDescription["level"] = new IntVariable { Value = requiredLevel };
        // {level} and {count} carry the same value, so a translation can use either name.
        localizedDescription["count"] = new IntVariable { Value = requiredLevel };
    }

    public override string GetProgressDescription(int currentProgress)
    {
        string weaponName = GetLocalizedLoreOrFallback(weaponType.ToString(), weaponType.ToString());
        return $"{weaponName} — уровень {currentProgress} / {requiredLevel}";
    }
}
