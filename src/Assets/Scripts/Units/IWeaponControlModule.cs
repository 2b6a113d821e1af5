/// <summary>
/// The weapons of a hero (Unit.WeaponControl), addressed by WeaponType.
/// </summary>
public interface IWeaponControlModule
{
    WeaponDefinitionBase[] Weapons { get; }

    void DisableWeapon(WeaponType weaponType);
    bool IsWeaponEnabled(WeaponType weaponType);
    WeaponStatsModule GetWeaponStatsModule(WeaponType weaponType);
}
