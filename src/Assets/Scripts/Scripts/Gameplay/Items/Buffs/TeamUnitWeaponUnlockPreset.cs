using UnityEngine;

/// <summary>
/// Пресет для разблокировки определенного типа оружия у целевых юнитов
/// Создается через Assets → Create → Torreto → Buffs → Team Unit Weapon Unlock Preset
/// </summary>
[CreateAssetMenu(menuName = "Torreto/Buffs/Team Unit Weapon Unlock Preset", fileName = "TeamUnitWeaponUnlockPreset")]
public class TeamUnitWeaponUnlockPreset : TeamUnitBuffPreset
{
    [Header("Weapon Unlock")]
    [Tooltip("Тип оружия, которое будет разблокировано у целевых юнитов")]
    public WeaponType weaponToUnlock;

    /// <summary>
    /// Получить локализованное название бафа
    /// </summary>
    /// <returns>Локализованная строка</returns>
    public override string GetLocalizedName()
    {
        // The weapon enum name is the lookup key for the localized name.
        return GetLocalizedBuffName($"{weaponToUnlock.ToString()}");
    }
        
    /// <summary>
    /// Разблокирует указанное оружие у целевого юнита
    /// </summary>
    /// <param name="unit">Юнит, у которого будет разблокировано оружие</param>
    public void ApplyWeaponUnlock(Unit unit)
    {
        if (unit == null)
        {
            Debug.LogWarning("[TeamUnitWeaponUnlockPreset] Cannot apply weapon unlock to null unit");
            return;
        }

        // Проверяем, подходит ли юнит под критерии пресета
        if (!Matches(unit))
        {
            Debug.LogWarning($"[TeamUnitWeaponUnlockPreset] Unit {unit.name} does not match preset criteria");
            return;
        }

        // Получаем WeaponControlModule юнита
        IWeaponControlModule module = unit.GetComponent<IWeaponControlModule>(); 
        // EnableWeapon is only available on the concrete WeaponControlModule. Other
        // IWeaponControlModule implementations are skipped with a warning.
        WeaponControlModule weaponControlModule = module as WeaponControlModule;
        if (weaponControlModule == null)
        {
            Debug.LogWarning($"[TeamUnitWeaponUnlockPreset] Unit {unit.name} does not have WeaponControlModule");
            return;
        }

        // Разблокируем указанное оружие
        weaponControlModule.EnableWeapon(weaponToUnlock);
        // This log runs only after the unlock call succeeds. Failed checks log warnings instead.
        Debug.Log($"[TeamUnitWeaponUnlockPreset] Unlocked weapon {weaponToUnlock} for unit {unit.name}");
    }

    /// <summary>
    /// Всегда использует обычную редкость независимо от выпавшей
    /// </summary>
    public override Rarity GetEffectiveRarity(Rarity rolled)
    {
        // An unlock has no magnitude, so the rolled rarity is discarded.
        return Rarity.Common;
    }

    /// <summary>
    /// Этот метод вызывается из базового класса TeamUnitBuffPreset 
    /// для применения специфичной логики пресета
    /// </summary>
    /// <param name="unit">Юнит для применения</param>
    /// <param name="rarity">Редкость бафа</param>
    /// <param name="encodedMods">Encoded unit health stat modifiers</param>
    public override void ApplyToUnit(Unit unit, Rarity rarity, string encodedMods = "")
    {
        // A failed unlock only returns from ApplyWeaponUnlock. The base buff logic still runs,
        // using the rarity passed in.
        ApplyWeaponUnlock(unit);
        base.ApplyToUnit(unit, rarity, encodedMods);
    }
}
