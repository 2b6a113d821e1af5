/// <summary>
/// Weapon statistics that WeaponStatsModule scales and that modifiers target; saved as int.
/// </summary>
public enum WeaponStatType
{
    Range,
    Damage,
    CritChance,
    CritDamage,
    ProjectileCount,
    Size,
    Cooldown,
    ProjectileSpeed,
    ElitesDamage,
    Duration,
    Knockback,
    Ricochets,
    EnemyPiercing,
    Lifesteal
}
