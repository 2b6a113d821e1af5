/*
 * Asset listing random weapon stat level presets. GetByWeaponType scans them in order, skips null
 * entries, and returns the first one whose weaponType matches, or null.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Database/Random Weapon Preset Database", fileName = "RandomWeaponPresetDatabase")]
public class RandomWeaponPresetDatabase : ScriptableObject
{
    public List<RandomWeaponStatLevelPreset> presets = new List<RandomWeaponStatLevelPreset>();

    public RandomWeaponStatLevelPreset GetByWeaponType(WeaponType type)
    {
        for (int i = 0; i < presets.Count; i++)
        {
            if (presets[i] != null && presets[i].weaponType == type)
            {
                return presets[i];
            }
        }
        return null;
    }
}
