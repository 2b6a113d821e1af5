/*
 * Collects the team's unlocked weapons in selection order, skipping shrine modifiers. It picks the
 * first, the last or all of them and adds a flat damage modifier of FlatDamage to each weapon's
 * stats module. The rarity multiplier is not applied.
 */
using System.Linq;
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "WeaponDamageSlotModifier", menuName = "Valdavex arena/CustomModifiers/WeaponDamageSlotModifier")]
public class WeaponDamageSlotModifier : CustomModifier
{
    public enum TargetSlotTypes
    {
        First,
        Last,
        All
    }

    public float FlatDamage;
    public TargetSlotTypes TargetSlotType;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        var targetWeaponTypes = new System.Collections.Generic.List<WeaponType>();
        var selectedWeapons = TeamUnitBuffPresetService.I.GetTeamSelectedBuffs(targetUnit.Team);

        var weapons = new System.Collections.Generic.List<WeaponType>();
        foreach (var selectedWeapon in selectedWeapons)
        {
            if (selectedWeapon.isShrineModifier) continue;
            
            if (selectedWeapon is TeamUnitWeaponUnlockPreset isWeapon)
            {
                // если это новое оружие
                weapons.Add(isWeapon.weaponToUnlock);
            }
        }
        
        switch (TargetSlotType)
        {
            case TargetSlotTypes.First:
                // Picks the first weapon unlocked in selection order.
                targetWeaponTypes.Add(weapons.FirstOrDefault());
                break;
            case TargetSlotTypes.Last:
                // Picks the most recently listed unlock.
                targetWeaponTypes.Add(weapons.LastOrDefault());
                break;
            case TargetSlotTypes.All:
                // Reuses the collected list directly rather than copying it.
                targetWeaponTypes = weapons;
                break;
        }

        for (int i = 0; i < targetWeaponTypes.Count; i++)
        {
            var weaponType = targetWeaponTypes[i];
            var weaponControlModule = targetUnit.WeaponControl.GetWeaponStatsModule(weaponType);
            // A new modifier is created for each weapon, so every weapon gets its own instance.
            var buff = new WeaponStatModifier(WeaponStatType.Damage, WeaponStatModifierMode.Flat, FlatDamage);
            weaponControlModule.AddStatModifier(buff);
        }
    }

    public override string ValueText(float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(FlatDamage);
    }

    public override string PrevValueText(Unit targetUnit)
    {
        // The card always shows 0 as the previous value.
        return "0";
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(FlatDamage);
    }
}
