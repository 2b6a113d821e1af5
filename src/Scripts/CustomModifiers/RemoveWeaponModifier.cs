/*
 * Takes the first weapon-unlock preset among the team's selected buffs, skipping shrine modifiers.
 * It also takes every later weapon-stat preset for that same weapon. It disables that weapon on
 * the target and removes all those presets from the team's selection.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "RemoveWeaponModifier", menuName = "Valdavex arena/CustomModifiers/RemoveWeaponModifier")]
public class RemoveWeaponModifier : CustomModifier
{
    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        var selectedWeapons = TeamUnitBuffPresetService.I.GetTeamSelectedBuffs(targetUnit.Team);
        TeamUnitWeaponUnlockPreset unlockWeaponBuff = null;
        var weaponStats = new System.Collections.Generic.List<TeamUnitWeaponStatLevelPreset>();

        foreach (var selectedWeapon in selectedWeapons)
        {
            if (selectedWeapon.isShrineModifier) continue;
            
            // Stat presets are collected only after the unlock has been found, so any that come
            // earlier in the selection are left in place.
            if (unlockWeaponBuff == null)
            {
                //ищем стат юнлока
                if (selectedWeapon is TeamUnitWeaponUnlockPreset isWeapon)
                {
                    // если это нужное
                    unlockWeaponBuff = isWeapon;
                }
            }
            else
            {
                if (selectedWeapon is TeamUnitWeaponStatLevelPreset isWeaponStat)
                {                    
                     // Only stat presets for the weapon being removed are collected.
                     if (isWeaponStat.weaponType == unlockWeaponBuff.weaponToUnlock)
                        weaponStats.Add(isWeaponStat);
                }
            }
        }

        targetUnit.WeaponControl.DisableWeapon(unlockWeaponBuff.weaponToUnlock);
        
        TeamUnitBuffPresetService.I.RemoveBuff(targetUnit.Team, unlockWeaponBuff);
        foreach (var weaponStat in weaponStats)
        {
            TeamUnitBuffPresetService.I.RemoveBuff(targetUnit.Team, weaponStat);
        }
    }

    public override string ValueText(float rarityMultiplier)
    {
        return "";
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return "";
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return "";
    }
}
