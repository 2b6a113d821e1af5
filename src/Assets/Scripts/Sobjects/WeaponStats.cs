using UnityEngine;

/// <summary>
/// Base values of a weapon and how much each stat grows per level-up; WeaponStatsModule scales them by the owner's stats.
/// </summary>
[CreateAssetMenu(menuName = "Torreto/Weapons/Weapon Stats", fileName = "WeaponStats")]
public class WeaponStats : ScriptableObject
{
    [Header("Weapon")]
    public WeaponType DisplayName;
    [Tooltip("Range follows Size (area weapons)")]
    public bool useSizeAsRange;

    [Header("Base values")]
    public float Range;
    public float Damage;
    public float CritChance;
    public float CritDamage;
    public float ProjectileCount = 1f;
    public float Size = 1f;
    public float Cooldown;
    public float ProjectileSpeed;
    public float ElitesDamage;
    public float Duration;
    public float Knockback;
    public float Ricochets;
    public float EnemyPiercing;
    public float Lifesteal;

    [Header("Per level-up")]
    public float RangeLvlUp;
    public float DamageLvlUp;
    public float CritChanceLvlUp;
    public float CritDamageLvlUp;
    public float ProjectileCountLvlUp;
    public float SizeLvlUp;
    [Tooltip("Cooldown reduction per level-up; may be entered as a negative number")]
    public float CooldownLvlUp;
    public float ProjectileSpeedLvlUp;
    public float ElitesDamageLvlUp;
    public float DurationLvlUp;
    public float KnockbackLvlUp;
    public float RicochetsLvlUp;
    public float EnemyPiercingLvlUp;
    public float LifestealLvlUp;

    /// <summary>Cooldown reduction per level-up as a positive fraction (WeaponStatsModule divides the cooldown by 1 + reduction).</summary>
    public float CooldownLvlUpSafe => Mathf.Abs(CooldownLvlUp);
}
