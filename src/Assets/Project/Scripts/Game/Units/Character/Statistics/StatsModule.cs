/*
 * Holds a unit's gameplay statistics on the server and mirrors their computed values to every
 * peer. EnsureStatsInitialized clamps the inspector base values and turns them into UnitStat
 * entries. On the server, AddStatModifier and RemoveStatModifier change those entries, and
 * RecalculateAndSync copies each stat's Value into a NetworkVariable. The read-only accessors
 * expose those variables, rounding or clamping some of them on read. The handlers attached in
 * OnNetworkSpawn raise StatsChanged when a synced value changes, and
 * BeginBatchModifiers/EndBatchModifiers nest around several modifier changes so the copy to the
 * network runs once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Only one instance is allowed per GameObject, so a unit has a single stat list and a single set
/// of synced values.
/// </summary>
[DisallowMultipleComponent]
public class StatsModule : NetworkBehaviour, IStatsModule, IUnitModule
{
    /// <summary>
    /// These base values are read once, inside EnsureStatsInitialized, and clamped there; because
    /// of the statsInitialized guard, editing them after the stats exist has no effect on those
    /// stats.
    /// </summary>
    [Header("Base Stats (Server authority)")]
    [SerializeField] private float baseMaxHealth = 100f;
    [SerializeField] private float ownDamage = 10f;
    [SerializeField] private float baseMovementSpeed = 4f;
    [SerializeField] private float baseAttackRange = 10f;
    [SerializeField] private float baseMaxStamina = 5f;
    /// <summary>
    /// The Range attribute only limits the inspector slider; EnsureStatsInitialized applies the
    /// same 0 to 0.95 clamp in code.
    /// </summary>
    [SerializeField, Range(0f, 0.95f)] private float baseDamageReduction = 0f;
    [SerializeField] private float baseAttackSpeed = 1f;

    [Tooltip("Доля от MaxHealth, восстанавливаемая в секунду")]
    [SerializeField] private float baseHealthRegeneration = 0.02f;

    /// <summary>
    /// Int fields like this one are widened to float when passed to InitializeStat; the
    /// ProjectileCount accessor rounds the synced float back to an int.
    /// </summary>
    [Tooltip("Число дополнительных снарядов (прибавляется к базовому ProjectileCount оружия)")]
    [SerializeField] private int baseProjectileCount = 0;

    [Tooltip("Число дополнительных рикошетов дальнего снаряда (0 = без рикошетов)")]
    [SerializeField] private int baseRicochetCount = 0;
    [Header("Projectile / Ricochet")]
    [SerializeField] private float baseBarrier = 0f;
    [SerializeField] private float baseLifestealChance = 0f;
    [SerializeField] private float baseLifesteal = 0f;
    [SerializeField] private float baseEvasion = 0f;

    /// <summary>
    /// Passed to InitializeStat without any clamp, unlike Lifesteal and Evasion, which are clamped
    /// into 0..1.
    /// </summary>
    [SerializeField] private float critChance = 0f;

    /// <summary>
    /// Becomes the base of the Weight stat, which is synced through _netWeight.
    /// </summary>
    [SerializeField] private float baseMass = 1f;
    [SerializeField] private float baseMastery = 0f;
    [SerializeField] private float baseMagnet = 0f;
    [SerializeField] private float baseLuck = 0f;
    [SerializeField] private float baseArmor = 0f;
    [SerializeField] private float baseExpIncome = 0f;
    [SerializeField] private float baseGoldIncome = 0f;
    [SerializeField] private float baseExperienceBonus = 1f;
    /// <summary>
    /// EnsureStatsInitialized raises this to at least 1, so a configured 0 becomes a base of 1.
    /// </summary>
    [SerializeField] private float baseJumpsCount = 1f;
    [SerializeField] private float baseRepairSpeed = 30f;
    [SerializeField] private int baseBuildCostDiscount = 0;
    [SerializeField] private int baseMaxTowerReserve = 0;
    [SerializeField] private int baseTowerCooldown = 0;
    [SerializeField] private int baseMaxLevel = 0;
    [SerializeField] private int baseJumpHeight = 0;

    /// <summary>
    /// These three fields default to 0 while their NetworkVariables start at 1, so a reader sees 1
    /// until the server's first sync writes the stat value (0 when no modifiers apply).
    /// </summary>
    [SerializeField] private int baseGoldByKill = 0;
    [SerializeField] private int baseAltarChargeSpeed = 0;
    [SerializeField] private int baseMegaCrit = 0;

    [SerializeField] private float baseMetaCurrency = 0f;
    [SerializeField] private float baseChestChance = 0f;
    /// <summary>
    /// These defaults match the initial values of _netWeaponMaxLevel (20) and
    /// _netWeaponUpgradeChance (0.5), so the value read before the first sync agrees with the
    /// configured base.
    /// </summary>
    [SerializeField] private int baseWeaponMaxLevel = 20;
    [SerializeField] private float baseWeaponUpgradeChance = 0.5f;

    /// <summary>
    /// Multipliers that default to 1. Their stat mapping is critDamageModifier to CritDamage,
    /// projSizeModifier to Size (floored at 0.01), projSpeedModifier to ProjectileSpeed and
    /// cooldownModifier to Cooldown; the rest map to the stat of the same name.
    /// </summary>
    [Header("Weapon modifiers")]
    [SerializeField] private float damageModifier = 1f;
    [SerializeField] private float critDamageModifier = 1f;
    [SerializeField] private float projSizeModifier = 1f;
    [SerializeField] private float projSpeedModifier = 1f;
    [SerializeField] private float elitesDamageModifier = 1f;
    [SerializeField] private float durationModifier = 1f;
    [SerializeField] private float knockbackModifier = 1f;
    [SerializeField] private float cooldownModifier = 1f;

    // === Net sync (public values) ===
    private NetworkVariable<float> _netMaxHealth = new(0f);
    private NetworkVariable<float> _netDamage = new(0f);
    private NetworkVariable<float> _netDamageModifier = new(1f);
    private NetworkVariable<float> _netMovementSpeed = new(0f);
    private NetworkVariable<float> _netAttackRange = new(0f);
    private NetworkVariable<float> _netMaxStamina = new(0f);
    private NetworkVariable<float> _netDamageReduction = new(0f);
    private NetworkVariable<float> _netAttackSpeed = new(0f);
    private NetworkVariable<float> _netHealthRegeneration = new(0f);
    private NetworkVariable<float> _netProjectileCount = new(0f);
    private NetworkVariable<float> _netRicochetCount = new(0f);
    private NetworkVariable<float> _netBarrier = new(0f);
    private NetworkVariable<float> _netLifesteal = new(0f);
    private NetworkVariable<float> _netEvasion = new(0f);
    private NetworkVariable<float> _netCritChance = new(0f);
    private NetworkVariable<float> _netCritDamage = new(0f);
    private NetworkVariable<float> _netSize = new(1f);
    private NetworkVariable<float> _netCooldown = new(0f);
    private NetworkVariable<float> _netProjectileSpeed = new(0f);
    private NetworkVariable<float> _netElitesDamage = new(0f);
    private NetworkVariable<float> _netDuration = new(0f);
    private NetworkVariable<float> _netKnockback = new(0f);
    private NetworkVariable<float> _netWeight = new(0f);
    private NetworkVariable<float> _netMastery = new(0f);
    private NetworkVariable<float> _netMagnet = new(0f);
    private NetworkVariable<float> _netLuck = new(0f);
    private NetworkVariable<float> _netExperienceBonus = new(0f);
    private NetworkVariable<float> _netArmor = new(0f);
    private NetworkVariable<float> _netLifestealChance = new(0f);
    private NetworkVariable<float> _netJumpsCount = new(0f);
    private NetworkVariable<float> _netRepairSpeed = new(0f);
    private NetworkVariable<float> _netExpIncome = new(0f);
    private NetworkVariable<float> _netGoldIncome = new(0f);
    private NetworkVariable<float> _netBuildCostDiscount = new(0f);
    private NetworkVariable<float> _netMaxTowerReserve = new(0f);
    private NetworkVariable<float> _netTowerCooldown = new(0f);
    private NetworkVariable<float> _netMaxLevel = new(0f);
    private NetworkVariable<float> _netJumpHeight = new(0f);
    private NetworkVariable<float> _netGoldByKill = new(1f);
    private NetworkVariable<float> _netAltarChargeSpeed = new(1f);
    private NetworkVariable<float> _netMegaCrit = new(1f);
    private NetworkVariable<float> _netMetaCurrency = new(0f);
    private NetworkVariable<float> _netChestChance = new(0f);
    private NetworkVariable<float> _netWeaponMaxLevel = new(20f);
    private NetworkVariable<float> _netWeaponUpgradeChance = new(0.5f);

    // === Accessors ===
    public float MaxHealth => _netMaxHealth.Value;
    public float Damage => _netDamage.Value;
    public float DamageModifier => _netDamageModifier.Value;
    public float MovementSpeed => _netMovementSpeed.Value;
    public float AttackRange => _netAttackRange.Value;
    public float MaxStamina => _netMaxStamina.Value;
    /// <summary>
    /// Clamped on read because only the base value was limited to 0..0.95 and modifiers can move
    /// the stat outside 0..1; a synced 1.3 reads as 1 and -0.2 as 0.
    /// </summary>
    public float DamageReduction => Mathf.Clamp01(_netDamageReduction.Value);
    public float AttackSpeed => _netAttackSpeed.Value;
    public float HealthRegeneration => _netHealthRegeneration.Value;
    /// <summary>
    /// Rounded to the nearest int, then floored at zero: a synced 2.6 reads as 3 and -0.4 as 0.
    /// RicochetCount below works the same way.
    /// </summary>
    public int ProjectileCount => Mathf.Max(0, Mathf.RoundToInt(_netProjectileCount.Value));
    public int RicochetCount => Mathf.Max(0, Mathf.RoundToInt(_netRicochetCount.Value));
    public float Barrier => _netBarrier.Value;
    public float Lifesteal => _netLifesteal.Value;
    public float Evasion => _netEvasion.Value;
    public float CritChance => _netCritChance.Value;
    public float CritDamage => _netCritDamage.Value;
    public float Size => _netSize.Value;
    public float Cooldown => _netCooldown.Value;
    public float ProjectileSpeed => _netProjectileSpeed.Value;
    public float ElitesDamage => _netElitesDamage.Value;
    public float Duration => _netDuration.Value;
    public float Knockback => _netKnockback.Value;
    public float Weight => _netWeight.Value;
    public float Mastery => _netMastery.Value;
    public float Magnet => _netMagnet.Value;
    public float Luck => _netLuck.Value;
    public float ExperienceBonus => _netExperienceBonus.Value;
    public float Armor => _netArmor.Value;
    public float LifestealChance => _netLifestealChance.Value;
    public float JumpsCount => _netJumpsCount.Value;
    public float RepairSpeed => _netRepairSpeed.Value;
    public float ExpIncome => _netExpIncome.Value;
    public float GoldIncome => _netGoldIncome.Value;
    /// <summary>
    /// These int accessors round without a lower bound, so a negative synced value yields a
    /// negative int, unlike ProjectileCount and RicochetCount.
    /// </summary>
    public int BuildCostDiscount => Mathf.RoundToInt(_netBuildCostDiscount.Value);
    public int MaxTowerReserve => Mathf.RoundToInt(_netMaxTowerReserve.Value);
    public float TowerCooldown => _netTowerCooldown.Value;
    public int MaxLevel => Mathf.RoundToInt(_netMaxLevel.Value);
    public float JumpHeight => _netJumpHeight.Value;
    public float GoldByKill => _netGoldByKill.Value;
    public float AltarChargeSpeed => _netAltarChargeSpeed.Value;
    public int MegaCrit => Mathf.RoundToInt(_netMegaCrit.Value);
    public float MetaCurrency => _netMetaCurrency.Value;
    public float ChestChance => _netChestChance.Value;
    public int WeaponMaxLevel => Mathf.RoundToInt(_netWeaponMaxLevel.Value);
    public float WeaponUpgradeChance => _netWeaponUpgradeChance.Value;

    // Internal
    private UnitStat _maxHealthStat;
    private Unit _owner;
    /// <summary>
    /// Raised with no arguments by the OnValueChanged handlers, so subscribers must re-read the
    /// accessors they need.
    /// </summary>
    public event Action StatsChanged;
    public Unit owner => _owner;
    /// <summary>
    /// One UnitStat per StatType, filled by EnsureStatsInitialized; GetStat scans it linearly, so
    /// entry order does not matter.
    /// </summary>
    private readonly List<UnitStat> _stats = new List<UnitStat>();

    /// <summary>
    /// Lets EnsureStatsInitialized build the list only once, although spawn, AddStatModifier and
    /// GetStatBaseValue all call it.
    /// </summary>
    private bool statsInitialized;
    /// <summary>
    /// Nesting depth of open modifier batches; while it is above zero, AddStatModifier and
    /// RemoveStatModifier skip RecalculateAndSync.
    /// </summary>
    private int _batchDepth = 0;

    /// <summary>
    /// Only stores the owning Unit for the owner property; it does not touch any stat.
    /// </summary>
    public void Initialize(Unit owner) => _owner = owner;

    /// <summary>
    /// Order matters here. The stat list is built first so RecalculateAndSync finds an entry for
    /// every type. Handlers are attached next. Full health is restored only after the server has
    /// written _netMaxHealth.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        EnsureStatsInitialized();
        // Server computes initial values, syncs via NV automatically.

        _netMaxHealth.OnValueChanged += OnMaxHealthChanged;
        _netDamage.OnValueChanged += OnOtherStatChanged;
        _netDamageModifier.OnValueChanged += OnOtherStatChanged;
        _netMovementSpeed.OnValueChanged += OnOtherStatChanged;
        _netAttackRange.OnValueChanged += OnOtherStatChanged;
        _netMaxStamina.OnValueChanged += OnOtherStatChanged;
        _netDamageReduction.OnValueChanged += OnOtherStatChanged;
        _netAttackSpeed.OnValueChanged += OnOtherStatChanged;
        _netHealthRegeneration.OnValueChanged += OnOtherStatChanged;
        _netProjectileCount.OnValueChanged += OnOtherStatChanged;
        _netRicochetCount.OnValueChanged += OnOtherStatChanged;
        _netBarrier.OnValueChanged += OnOtherStatChanged;
        _netLifesteal.OnValueChanged += OnOtherStatChanged;
        _netEvasion.OnValueChanged += OnOtherStatChanged;
        _netCritChance.OnValueChanged += OnOtherStatChanged;
        _netCritDamage.OnValueChanged += OnOtherStatChanged;
        _netSize.OnValueChanged += OnOtherStatChanged;
        _netCooldown.OnValueChanged += OnOtherStatChanged;
        _netProjectileSpeed.OnValueChanged += OnOtherStatChanged;
        _netElitesDamage.OnValueChanged += OnOtherStatChanged;
        _netDuration.OnValueChanged += OnOtherStatChanged;
        _netKnockback.OnValueChanged += OnOtherStatChanged;
        _netMastery.OnValueChanged += OnOtherStatChanged;
        _netMagnet.OnValueChanged += OnOtherStatChanged;
        _netLuck.OnValueChanged += OnOtherStatChanged;
        _netExperienceBonus.OnValueChanged += OnOtherStatChanged;
        _netArmor.OnValueChanged += OnOtherStatChanged;
        _netLifestealChance.OnValueChanged += OnOtherStatChanged;
        _netJumpsCount.OnValueChanged += OnOtherStatChanged;
        _netRepairSpeed.OnValueChanged += OnOtherStatChanged;
        _netExpIncome.OnValueChanged += OnOtherStatChanged;
        _netGoldIncome.OnValueChanged += OnOtherStatChanged;
        _netBuildCostDiscount.OnValueChanged += OnOtherStatChanged;
        _netMaxTowerReserve.OnValueChanged += OnOtherStatChanged;
        _netTowerCooldown.OnValueChanged += OnOtherStatChanged;
        _netMaxLevel.OnValueChanged += OnOtherStatChanged;
        _netJumpHeight.OnValueChanged += OnOtherStatChanged;
        _netGoldByKill.OnValueChanged += OnOtherStatChanged;
        _netAltarChargeSpeed.OnValueChanged += OnOtherStatChanged;
        _netMegaCrit.OnValueChanged += OnOtherStatChanged;
        _netMetaCurrency.OnValueChanged += OnOtherStatChanged;
        _netChestChance.OnValueChanged += OnOtherStatChanged;
        _netWeaponMaxLevel.OnValueChanged += OnOtherStatChanged;
        _netWeaponUpgradeChance.OnValueChanged += OnOtherStatChanged;

        // On clients this returns at once; their values come from the server through the
        // NetworkVariables.
        RecalculateAndSync();

        if (IsServer)
        {
            // Searches only this GameObject's components for IDamageable; each non-null one is
            // reset to full health once the synced max health holds the computed value.
            var damageables = GetComponents<IDamageable>();
            foreach (var m in damageables)
            {
                if (m != null)
                    m.RestoreFullHealth();
            }
        }
    }

    /// <summary>
    /// Detaches the same handlers that OnNetworkSpawn attached, so a despawned object stops raising
    /// StatsChanged from variable changes.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
            _netMaxHealth.OnValueChanged -= OnMaxHealthChanged;
            _netDamage.OnValueChanged -= OnOtherStatChanged;
            _netDamageModifier.OnValueChanged -= OnOtherStatChanged;
            _netMovementSpeed.OnValueChanged -= OnOtherStatChanged;
            _netAttackRange.OnValueChanged -= OnOtherStatChanged;
            _netMaxStamina.OnValueChanged -= OnOtherStatChanged;
            _netDamageReduction.OnValueChanged -= OnOtherStatChanged;
            _netAttackSpeed.OnValueChanged -= OnOtherStatChanged;
            _netHealthRegeneration.OnValueChanged -= OnOtherStatChanged;
            _netProjectileCount.OnValueChanged -= OnOtherStatChanged;
            _netRicochetCount.OnValueChanged -= OnOtherStatChanged;
            _netBarrier.OnValueChanged -= OnOtherStatChanged;
            _netLifesteal.OnValueChanged -= OnOtherStatChanged;
            _netEvasion.OnValueChanged -= OnOtherStatChanged;
            _netCritChance.OnValueChanged -= OnOtherStatChanged;
            _netCritDamage.OnValueChanged -= OnOtherStatChanged;
            _netSize.OnValueChanged -= OnOtherStatChanged;
            _netCooldown.OnValueChanged -= OnOtherStatChanged;
            _netProjectileSpeed.OnValueChanged -= OnOtherStatChanged;
            _netElitesDamage.OnValueChanged -= OnOtherStatChanged;
            _netDuration.OnValueChanged -= OnOtherStatChanged;
            _netKnockback.OnValueChanged -= OnOtherStatChanged;
            _netMastery.OnValueChanged -= OnOtherStatChanged;
            _netMagnet.OnValueChanged -= OnOtherStatChanged;
            _netLuck.OnValueChanged -= OnOtherStatChanged;
            _netExperienceBonus.OnValueChanged -= OnOtherStatChanged;
            _netArmor.OnValueChanged -= OnOtherStatChanged;
            _netLifestealChance.OnValueChanged -= OnOtherStatChanged;
            _netJumpsCount.OnValueChanged -= OnOtherStatChanged;
            _netRepairSpeed.OnValueChanged -= OnOtherStatChanged;
            _netExpIncome.OnValueChanged -= OnOtherStatChanged;
            _netGoldIncome.OnValueChanged -= OnOtherStatChanged;
            _netBuildCostDiscount.OnValueChanged -= OnOtherStatChanged;
            _netMaxTowerReserve.OnValueChanged -= OnOtherStatChanged;
            _netTowerCooldown.OnValueChanged -= OnOtherStatChanged;
            _netMaxLevel.OnValueChanged -= OnOtherStatChanged;
            _netJumpHeight.OnValueChanged -= OnOtherStatChanged;
            _netGoldByKill.OnValueChanged -= OnOtherStatChanged;
            _netAltarChargeSpeed.OnValueChanged -= OnOtherStatChanged;
            _netMegaCrit.OnValueChanged -= OnOtherStatChanged;
            _netMetaCurrency.OnValueChanged -= OnOtherStatChanged;
            _netChestChance.OnValueChanged -= OnOtherStatChanged;
            _netWeaponMaxLevel.OnValueChanged -= OnOtherStatChanged;
            _netWeaponUpgradeChance.OnValueChanged -= OnOtherStatChanged;
    }

    /// <summary>
    /// Both handlers ignore the previous and new values and only raise StatsChanged; max health has
    /// its own method so its subscription is separate from the shared one.
    /// </summary>
    private void OnMaxHealthChanged(float previousValue, float newValue) => StatsChanged?.Invoke();
    private void OnOtherStatChanged(float previousValue, float newValue) => StatsChanged?.Invoke();

    /// <summary>
    /// Each call must be paired with EndBatchModifiers; nested pairs postpone the network copy
    /// until the outermost End.
    /// </summary>
    public void BeginBatchModifiers()
    {
        _batchDepth++;
    }

    public void EndBatchModifiers()
    {
        // Example: Begin, Begin, Add, Add, End leaves depth 1, so nothing is synced; the next End
        // reaches 0 and runs one RecalculateAndSync covering both modifiers. An extra End at depth
        // 0 drops to -1, is reset to 0, and still recalculates.
        _batchDepth--;
        if (_batchDepth <= 0)
        {
            _batchDepth = 0;
            RecalculateAndSync();
        }
    }

    /// <summary>
    /// Server-only: on a client it logs a warning and changes nothing. The modifier goes to the
    /// UnitStat of the given type, and UnitStat decides how it affects Value.
    /// </summary>
    public void AddStatModifier(StatType statType, StatModifier modifier)
    {
        if (!IsServer)
        {
            Debug.LogWarning("AddStatModifier called on client. Ignored.");
            return;
        }

        // Builds the stat list if spawn has not done so yet, so GetStat can find an entry for the
        // type.
        EnsureStatsInitialized();

        var stat = GetStat(statType);
        stat.AddModifier(modifier);

        // Inside a batch the sync is deferred to the final EndBatchModifiers call.
        if (_batchDepth == 0)
        {
            RecalculateAndSync();
        }
    }

    /// <summary>
    /// Returns false on a client or when the UnitStat reports the modifier was not removed. Only a
    /// successful removal outside a batch triggers a sync; inside a batch the sync waits for the
    /// outermost End.
    /// </summary>
    public bool RemoveStatModifier(StatType statType, StatModifier modifier)
    {
        if (!IsServer)
        {
            Debug.LogWarning("RemoveStatModifier called on client. Ignored.");
            return false;
        }

        var stat = GetStat(statType);
        bool removed = stat.RemoveModifier(modifier);

        if (removed && _batchDepth == 0)
        {
            RecalculateAndSync();
        }

        return removed;
    }

    /// <summary>
    /// Each base value is clamped to a lower bound before it becomes a UnitStat, for example
    /// baseMaxHealth 0 becomes 1, baseMovementSpeed -2 becomes 0.1, and baseAttackSpeed 0 becomes
    /// 0.05. Only the base is limited, so modifiers can still push Value past these bounds, which
    /// is why MaxHealth is floored again when synced.
    /// </summary>
    private void EnsureStatsInitialized()
    {
        if (statsInitialized) return;

        InitializeStat(StatType.Health, Mathf.Max(1f, baseMaxHealth));
        InitializeStat(StatType.DamageModifier, Mathf.Max(0f, damageModifier));
        InitializeStat(StatType.OwnDamage, Mathf.Max(0f, ownDamage));
        InitializeStat(StatType.MovementSpeed, Mathf.Max(0.1f, baseMovementSpeed));
        InitializeStat(StatType.AttackRange, Mathf.Max(0.1f, baseAttackRange));
        InitializeStat(StatType.Stamina, Mathf.Max(0.1f, baseMaxStamina));
        InitializeStat(StatType.DamageReduction, Mathf.Clamp(baseDamageReduction, 0f, 0.95f));
        InitializeStat(StatType.AttackSpeed, Mathf.Max(0.05f, baseAttackSpeed));
        InitializeStat(StatType.HealthRegeneration, Mathf.Max(0f, baseHealthRegeneration));
        InitializeStat(StatType.ProjectileCount, Mathf.Max(0, baseProjectileCount));
        InitializeStat(StatType.RicochetCount, Mathf.Max(0, baseRicochetCount));
        InitializeStat(StatType.Barrier, Mathf.Max(0f, baseBarrier));
        // Lifesteal and Evasion are clamped into 0..1, while LifestealChance and ChestChance
        // further down are only floored at 0.
        InitializeStat(StatType.Lifesteal, Mathf.Clamp01(baseLifesteal));
        InitializeStat(StatType.Evasion, Mathf.Clamp01(baseEvasion));
        InitializeStat(StatType.CritChance, critChance);
        InitializeStat(StatType.CritDamage, Mathf.Max(0f, critDamageModifier));
        InitializeStat(StatType.Size, Mathf.Max(0.01f, projSizeModifier));
        InitializeStat(StatType.Cooldown, Mathf.Max(0f, cooldownModifier));
        InitializeStat(StatType.ProjectileSpeed, Mathf.Max(0f, projSpeedModifier));
        InitializeStat(StatType.ElitesDamage, Mathf.Max(0f, elitesDamageModifier));
        InitializeStat(StatType.Duration, Mathf.Max(0f, durationModifier));
        InitializeStat(StatType.Knockback, Mathf.Max(0f, knockbackModifier));
        InitializeStat(StatType.Weight, Mathf.Max(0f, baseMass));
        InitializeStat(StatType.Mastery, Mathf.Max(0f, baseMastery));
        InitializeStat(StatType.Magnet, Mathf.Max(0f, baseMagnet));
        InitializeStat(StatType.Luck, Mathf.Max(0f, baseLuck));
        InitializeStat(StatType.ExperienceBonus, Mathf.Max(0f, baseExperienceBonus));
        InitializeStat(StatType.Armor, Mathf.Max(0f, baseArmor));
        InitializeStat(StatType.LifestealChance, Mathf.Max(0f, baseLifestealChance));
        InitializeStat(StatType.JumpsCount, Mathf.Max(1f, baseJumpsCount));
        InitializeStat(StatType.RepairSpeed, Mathf.Max(0f, baseRepairSpeed));
        InitializeStat(StatType.ExpIncome, Mathf.Max(0f, baseExpIncome));
        InitializeStat(StatType.GoldIncome, Mathf.Max(0f, baseGoldIncome));
        InitializeStat(StatType.BuildCostDiscount, Mathf.Max(0, baseBuildCostDiscount));
        InitializeStat(StatType.MaxTowerReserve, Mathf.Max(0, baseMaxTowerReserve));
        InitializeStat(StatType.TowerCooldown, Mathf.Max(0, baseTowerCooldown));
        InitializeStat(StatType.MaxLevel, Mathf.Max(0, baseMaxLevel));
        InitializeStat(StatType.JumpHeight, Mathf.Max(0, baseJumpHeight));
        InitializeStat(StatType.GoldByKill, Mathf.Max(0, baseGoldByKill));
        InitializeStat(StatType.AltarChargeSpeed, Mathf.Max(0, baseAltarChargeSpeed));
        InitializeStat(StatType.MegaCrit, Mathf.Max(0, baseMegaCrit));
        InitializeStat(StatType.MetaCurrency, Mathf.Max(0f, baseMetaCurrency));
        InitializeStat(StatType.ChestChance, Mathf.Max(0f, baseChestChance));
        InitializeStat(StatType.WeaponMaxLevel, Mathf.Max(0, baseWeaponMaxLevel));
        InitializeStat(StatType.WeaponUpgradeChance, Mathf.Max(0f, baseWeaponUpgradeChance));

        statsInitialized = true;
    }

    /// <summary>
    /// Adds an entry only when none of this type exists yet, so if a type is registered twice, the
    /// first base value is kept.
    /// </summary>
    private void InitializeStat(StatType type, float baseValue)
    {
        if (!_stats.Any(t => t.statType == type))
        {
            _stats.Add(new UnitStat(type, baseValue));
        }
    }

    /// <summary>
    /// Returns the first entry whose statType matches; when none matches, it returns the
    /// _maxHealthStat field instead.
    /// </summary>
    public UnitStat GetStat(StatType statType)
    {
        foreach (var stat in _stats)
        {
            if (stat.statType == statType)
                return stat;
        }

        return _maxHealthStat; // fallback
    }

    /// <summary>
    /// Builds the list first, so this works even before spawn. It returns the stat's BaseValue, or
    /// 0 when GetStat gives null.
    /// </summary>
    public float GetStatBaseValue(StatType statType)
    {
        EnsureStatsInitialized();
        var stat = GetStat(statType);
        return stat == null ? 0f : stat.BaseValue;
    }

    /// <summary>
    /// Server-only: copies every stat's current Value into its NetworkVariable on each call, and
    /// Netcode replicates the values to clients. The accessors then read those synced values.
    /// </summary>
    private void RecalculateAndSync()
    {
        if (!IsServer) return;

        // Floored at 1 after modifiers, so a stat Value of -20 or 0.4 is synced as 1.
        _netMaxHealth.Value = Mathf.Max(1f, GetStat(StatType.Health).Value);
        _netDamage.Value = GetStat(StatType.OwnDamage).Value;
        _netDamageModifier.Value = GetStat(StatType.DamageModifier).Value;
        _netMovementSpeed.Value = GetStat(StatType.MovementSpeed).Value;
        _netAttackRange.Value = GetStat(StatType.AttackRange).Value;
        _netMaxStamina.Value = GetStat(StatType.Stamina).Value;
        _netDamageReduction.Value = GetStat(StatType.DamageReduction).Value;
        _netAttackSpeed.Value = GetStat(StatType.AttackSpeed).Value;
        _netHealthRegeneration.Value = GetStat(StatType.HealthRegeneration).Value;
        _netProjectileCount.Value = GetStat(StatType.ProjectileCount).Value;
        _netRicochetCount.Value = GetStat(StatType.RicochetCount).Value;
        _netBarrier.Value = GetStat(StatType.Barrier).Value;
        _netLifesteal.Value = GetStat(StatType.Lifesteal).Value;
        _netEvasion.Value = GetStat(StatType.Evasion).Value;
        _netCritChance.Value = GetStat(StatType.CritChance).Value;
        _netCritDamage.Value = GetStat(StatType.CritDamage).Value;
        _netSize.Value = GetStat(StatType.Size).Value;
        _netCooldown.Value = GetStat(StatType.Cooldown).Value;
        _netProjectileSpeed.Value = GetStat(StatType.ProjectileSpeed).Value;
        _netElitesDamage.Value = GetStat(StatType.ElitesDamage).Value;
        _netDuration.Value = GetStat(StatType.Duration).Value;
        _netKnockback.Value = GetStat(StatType.Knockback).Value;
        _netWeight.Value = GetStat(StatType.Weight).Value;
        _netMastery.Value = GetStat(StatType.Mastery).Value;
        _netMagnet.Value = GetStat(StatType.Magnet).Value;
        _netLuck.Value = GetStat(StatType.Luck).Value;
        _netExperienceBonus.Value = GetStat(StatType.ExperienceBonus).Value;
        _netArmor.Value = GetStat(StatType.Armor).Value;
        _netLifestealChance.Value = GetStat(StatType.LifestealChance).Value;
        _netJumpsCount.Value = GetStat(StatType.JumpsCount).Value;
        _netRepairSpeed.Value = GetStat(StatType.RepairSpeed).Value;
        _netExpIncome.Value = GetStat(StatType.ExpIncome).Value;
        _netGoldIncome.Value = GetStat(StatType.GoldIncome).Value;
        _netBuildCostDiscount.Value = GetStat(StatType.BuildCostDiscount).Value;
        _netMaxTowerReserve.Value = GetStat(StatType.MaxTowerReserve).Value;
        _netTowerCooldown.Value = GetStat(StatType.TowerCooldown).Value;
        _netMaxLevel.Value = GetStat(StatType.MaxLevel).Value;
        _netJumpHeight.Value = GetStat(StatType.JumpHeight).Value;
        _netGoldByKill.Value = GetStat(StatType.GoldByKill).Value;
        _netAltarChargeSpeed.Value = GetStat(StatType.AltarChargeSpeed).Value;
        _netMegaCrit.Value = GetStat(StatType.MegaCrit).Value;
        _netMetaCurrency.Value = GetStat(StatType.MetaCurrency).Value;
        _netChestChance.Value = GetStat(StatType.ChestChance).Value;
        // WeaponMaxLevel is synced as a float and rounded back to an int by its accessor.
        _netWeaponMaxLevel.Value = GetStat(StatType.WeaponMaxLevel).Value;
        _netWeaponUpgradeChance.Value = GetStat(StatType.WeaponUpgradeChance).Value;
    }
}
