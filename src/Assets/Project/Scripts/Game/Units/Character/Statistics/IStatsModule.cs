/*
 * Declares a unit's statistics contract: one read-only value per stat, mostly floats with a few
 * counts as ints, plus StatModifier changes keyed by StatType, batching of such changes, and
 * lookup of a UnitStat.
 */
using System;

/// <summary>
/// Statistics of a unit (Unit.Stats): current values of the stats and their modifiers.
/// </summary>
public interface IStatsModule
{
    /// <summary>
    /// Lets listeners react when stat values change.
    /// </summary>
    event Action StatsChanged;

    Unit owner { get; }

    float MaxHealth { get; }
    float Damage { get; }
    float DamageModifier { get; }
    float MovementSpeed { get; }
    float AttackRange { get; }
    float MaxStamina { get; }
    float DamageReduction { get; }
    float AttackSpeed { get; }
    float HealthRegeneration { get; }
    /// <summary>
    /// Counts such as projectiles and ricochets are ints here, unlike most stats.
    /// </summary>
    int ProjectileCount { get; }
    int RicochetCount { get; }
    float Barrier { get; }
    float Lifesteal { get; }
    float Evasion { get; }
    float CritChance { get; }
    float CritDamage { get; }
    float Size { get; }
    float Cooldown { get; }
    float ProjectileSpeed { get; }
    float ElitesDamage { get; }
    float Duration { get; }
    float Knockback { get; }
    float Weight { get; }
    float Mastery { get; }
    float Magnet { get; }
    float Luck { get; }
    float ExperienceBonus { get; }
    float Armor { get; }
    float LifestealChance { get; }
    float JumpsCount { get; }
    float JumpHeight { get; }
    float RepairSpeed { get; }
    float ExpIncome { get; }
    float GoldIncome { get; }
    int BuildCostDiscount { get; }
    int MaxTowerReserve { get; }
    float TowerCooldown { get; }
    int MaxLevel { get; }
    float GoldByKill { get; }
    float AltarChargeSpeed { get; }
    int MegaCrit { get; }
    float MetaCurrency { get; }
    float ChestChance { get; }
    int WeaponMaxLevel { get; }
    float WeaponUpgradeChance { get; }

    void AddStatModifier(StatType statType, StatModifier modifier);
    /// <summary>
    /// Returns whether the modifier was removed.
    /// </summary>
    bool RemoveStatModifier(StatType statType, StatModifier modifier);
    /// <summary>
    /// Declared as a pair to bracket a group of modifier changes.
    /// </summary>
    void BeginBatchModifiers();
    void EndBatchModifiers();
    UnitStat GetStat(StatType statType);
}
