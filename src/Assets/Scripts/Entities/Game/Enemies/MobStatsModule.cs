using System;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Server-authoritative stat store for a mob. Base values from the inspector seed one UnitStat per
/// StatType, and the final values are cached for reading.
/// </summary>
[DisallowMultipleComponent]
public class MobStatsModule : NetworkBehaviour, IStatsModule, IUnitModule
{
    [Header("Base Stats")]
    [SerializeField] float baseMaxHealth = 100f;
    [SerializeField] float ownDamage = 10f;           // базовый урон
    [SerializeField] float baseMovementSpeed = 4f;    // базовая скорость м/с
    [SerializeField] float baseAttackRange = 10f;     // базовый радиус атаки
    [SerializeField] float baseMaxStamina = 5f;       // базовая выносливость мобa
    [SerializeField, Range(0f, 0.95f)] float baseDamageReduction = 0f;
    [SerializeField] float baseAttackCooldown = 1.2f; // базовый кулдаун атаки
    /// <summary>
    /// With baseMaxHealth 100, a value of 0.02 means 2 health per second.
    /// </summary>
    [SerializeField, Tooltip("Доля от MaxHealth, восстанавливаемая в секунду")] float baseHealthRegeneration = 0.02f;

    [Header("Projectile / Ricochet")]
    [SerializeField] float baseBarrier = 0f;
    [SerializeField] float baseLifestealChance = 0f;   // 0..1
    [SerializeField] float baseLifesteal = 0f;         // доля урона
    [SerializeField] float baseEvasion = 0f;           // 0..1

    [Header("Knockback Resistance")]
    [SerializeField, Tooltip("Масса моба: если отталкивание ≤ массе, нокбэк не происходит")]
    float baseMass = 0f;

    [SerializeField] float critChance = 0f;            // шанс крита
    [SerializeField] float baseMastery = 0f;           // мастерство (увеличивает шанс автоматического использования активной абилки)
    [SerializeField] float baseMagnet = 0f;            // магнит (радиус притяжения lootBonus на карте)
    [SerializeField] float baseLuck = 0f;              // удача (увеличивает шанс выпадения модуля)
    [SerializeField] float baseExperienceBonus = 0f;   // опыт бонус
    [SerializeField] float baseArmor = 0f;             // броня/сопротивление урону
    [SerializeField] float baseExpIncome = 0f;         // доход опыта
    [SerializeField] float baseGoldIncome = 0f;        // доход золота
    [SerializeField, Tooltip("Число дополнительных рикошетов дальнего снаряда (0 = без рикошетов)")]
    int baseRicochetCount = 0;
    [SerializeField, Tooltip("Число дополнительных снарядов (прибавляется к базовому ProjectileCount оружия)")]
    int baseProjectileCount = 0;
    [SerializeField] int baseBuildCostDiscount = 0;    // скидка на стоимость строительства

    [Header("Weapon modifiers")]
    [SerializeField] float damageModifier = 1f;           // множитель исходящего урона (DamageModifier)
    [SerializeField] float critDamageModifier = 1f;       // множитель крит. урона (CritDamage)
    [SerializeField] float projSizeModifier = 1f;         // множитель размера снаряда/зоны (Size)
    [SerializeField] float projSpeedModifier = 1f;        // множитель скорости снаряда (ProjectileSpeed)
    [SerializeField] float elitesDamageModifier = 1f;     // множитель урона по элитным врагам (ElitesDamage)
    [SerializeField] float durationModifier = 1f;         // множитель длительности эффектов (Duration)
    [SerializeField] float knockbackModifier = 1f;        // множитель отталкивания (Knockback)
    [SerializeField] float cooldownModifier = 1f;         // множитель кулдауна (Cooldown)
    [SerializeField] float baseJumpsCount = 1f;        // количество прыжков (BaseJumpsCount)
    [SerializeField] float baseRepairSpeed = 30f;      // скорость починки мобов (BaseRepairSpeed)

    // унифицированное хранилище параметров
    private readonly UnitStat[] _statArray = new UnitStat[StatCount];
    /// <summary>
    /// Static fields are initialised before any instance field initialiser runs, so _statArray gets
    /// the right length even though it is declared above. There is one slot per StatType value,
    /// indexed by (int)type, so the enum values must run from 0 to N-1 without gaps.
    /// </summary>
    private static readonly int StatCount = Enum.GetValues(typeof(StatType)).Length;

    // кэшированные значения (каждый раз при изменении модификаторов)
    float _damage;                // итоговый урон за удар
    float _damageModifier;        // итоговый множитель урона
    float _movementSpeed;         // итоговая скорость
    float _attackRange;           // итоговый радиус атаки
    float _maxStamina;            // итоговая выносливость
    float _damageReduction;       // итоговое снижение урона
    float _attackSpeed;           // итоговый кулдаун

    float _healthRegeneration;    // итоговая регенерация здоровья
    float _projectileCount;       // итоговое число доп. снарядов
    float _ricochetCount;         // итоговое число рикошетов
    float _barrier;               // итоговый барьер
    float _lifesteal;             // итоговый лайфстил (доля урона)
    float _evasion;               // итоговый шанс уклонения

    float _critChance;            // итоговый шанс крита
    float _critDamage;            // итоговый множитель крит. урона
    float _size;                  // итоговый размер снаряда/зоны
    float _cooldown;              // итоговый множитель кулдауна
    float _projectileSpeed;       // итоговая скорость снаряда
    float _elitesDamage;          // итоговый множитель урона по элитным
    float _duration;              // итоговый множитель длительности
    float _knockback;             // итоговый множитель отталкивания

    float _mastery;               // итоговый мастерство
    float _magnet;                // итоговый магнит
    float _luck;                  // итоговый удача
    float _experienceBonus;       // итоговый опыт бонус
    float _armor;                 // итоговая броня
    float _lifestealChance;       // итоговый шанс лайфстила
    float _jumpsCount;            // итоговые прыжки
    float _repairSpeed;           // итоговая скорость починки

    float _expIncome;             // итоговый доход опыта
    float _goldIncome;            // итоговый доход золота
    float _buildCostDiscount;     // итоговая скидка на стоимость строительства

    // Макс. здоровье: NetworkVariable чтобы клиенты имели корректные данные
    NetworkVariable<float> _netMaxHealth = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    // Масса моба — NetworkVariable для репликации на клиентов (используется при knockback проверке)
    NetworkVariable<float> _netWeight = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Глубина вложенности пакетного изменения модификаторов (пересчет в EndBatchModifiers)
    int _batchDepth = 0;

    private Unit _owner;
    /// <summary>
    /// Never reset, so the stats and their modifiers carry over when the same instance despawns and
    /// spawns again.
    /// </summary>
    private bool statsInitialized = false;

    public event System.Action StatsChanged;

    // Свойства доступа к параметрам (геттеры для итоговых значений)
    public float MaxHealth => _netMaxHealth.Value;
    public float Damage => _damage;
    public float DamageModifier => _damageModifier;
    public float MovementSpeed => _movementSpeed;
    public float AttackRange => _attackRange;
    public float MaxStamina => _maxStamina;
    /// <summary>
    /// Clamped on read to 0..1 only. Modifiers can push the stat past the 0.95 cap applied to the
    /// base, so 0.97 reads as 0.97 and 1.3 reads as 1.
    /// </summary>
    public float DamageReduction => Mathf.Clamp01(_damageReduction);
    public float AttackSpeed => _attackSpeed;
    public float HealthRegeneration => _healthRegeneration;
    /// <summary>
    /// Rounded to the nearest int, with halves going to even, then floored at 0: 2.5 gives 2, 3.5
    /// gives 4, -0.4 gives 0.
    /// </summary>
    public int ProjectileCount => Mathf.Max(0, Mathf.RoundToInt(_projectileCount));
    public int RicochetCount => Mathf.Max(0, Mathf.RoundToInt(_ricochetCount));
    public float Barrier => _barrier;
    public float Lifesteal => _lifesteal;
    public float Evasion => _evasion;
    public float CritChance => _critChance;
    public float CritDamage => _critDamage;
    public float Size => _size;
    public float Cooldown => _cooldown;
    public float ProjectileSpeed => _projectileSpeed;
    public float ElitesDamage => _elitesDamage;
    public float Duration => _duration;
    public float Knockback => _knockback;
    public float Weight => _netWeight.Value;
    public float Mastery => _mastery;
    public float Magnet => _magnet;
    public float Luck => _luck;
    public float ExperienceBonus => _experienceBonus;
    public float Armor => _armor;
    public float LifestealChance => _lifestealChance;
    public float JumpsCount => _jumpsCount;
    public float RepairSpeed => _repairSpeed;

    public float ExpIncome => _expIncome;
    public float GoldIncome => _goldIncome;
    /// <summary>
    /// Mobs have no stats behind these interface members, so they always read 0.
    /// </summary>
    public float MetaCurrency => 0f;
    public float ChestChance => 0f;
    /// <summary>
    /// Rounded like ProjectileCount but with no lower bound.
    /// </summary>
    public int BuildCostDiscount => Mathf.RoundToInt(_buildCostDiscount);
    public int MaxTowerReserve => 0;
    public float TowerCooldown => 0f;
    public int MaxLevel => 0;

    public float JumpHeight => 0f;

    public float GoldByKill => 0f;
    public float AltarChargeSpeed => 0f;
    public int MegaCrit => 0;
    public int WeaponMaxLevel => 0;
    public float WeaponUpgradeChance => 0f;

    public Unit owner => _owner;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Seed and compute before the health restore, so _netMaxHealth already holds the computed
        // maximum when the holders are refilled.
        EnsureStatsInitialized();
        Recalculate();

        // Восстанавливаем только серверную сторону здоровья.
        if (IsServer)
        {
            // Every IDamageable on this GameObject is refilled, not only the first one found.
            var health = GetComponents<IDamageable>();
            foreach (var holder in health)
            {
                holder?.RestoreFullHealth();
            }
        }

        // Подписаться на изменение NetworkVariable (клиенты получают обновления)
        // Подписываемся на обновления значений макс. здоровья и массы, чтобы UI/логика могли реагировать
        _netMaxHealth.OnValueChanged += OnMaxHealthChanged;
        // Weight changes reuse the max-health handler, which ignores both values and only raises
        // StatsChanged.
        _netWeight.OnValueChanged += OnMaxHealthChanged;
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        // Both handlers are removed here, so a later spawn of the same object subscribes once
        // instead of invoking StatsChanged twice per change.
        _netMaxHealth.OnValueChanged -= OnMaxHealthChanged;
        _netWeight.OnValueChanged -= OnMaxHealthChanged;
    }

    private void OnMaxHealthChanged(float previousValue, float newValue)
    {
        StatsChanged?.Invoke();
    }

    // ---------------------------
    // Batch modifiers / Recalc
    // ---------------------------
    public void BeginBatchModifiers()
    {
        _batchDepth++;
    }

    public void EndBatchModifiers()
    {
        // Only the outermost End recalculates: Begin, Begin, End leaves depth 1 with no recalc,
        // and the next End recalculates. The clamp keeps an unmatched End from driving depth below
        // 0, and such a call still recalculates.
        _batchDepth = Math.Max(0, _batchDepth - 1);
        if (_batchDepth == 0)
        {
            Recalculate();
        }
    }

    public void AddStatModifier(StatType statType, StatModifier modifier)
    {
        // Modifiers exist only on the server. A client call changes nothing and returns before
        // touching the stats.
        if (!IsServer)
        {
            Debug.LogWarning("MobStatsModule.AddStatModifier called on client. Ignored.");
            return;
        }

        // Seed the configured bases first, or the modifier would land on a zero-base stat from
        // GetStat that EnsureStatsInitialized would then keep.
        EnsureStatsInitialized();
        UnitStat stat = GetStat(statType);
        stat.AddModifier(modifier);
        if (_batchDepth == 0)
        {
            Recalculate();
        }
    }

    public bool RemoveStatModifier(StatType statType, StatModifier modifier)
    {
        if (!IsServer)
        {
            Debug.LogWarning("MobStatsModule.RemoveStatModifier called on client. Ignored.");
            return false;
        }

        UnitStat stat = GetStat(statType);
        bool removed = stat.RemoveModifier(modifier);
        // Nothing changed if no modifier was removed, so the recalculation is skipped.
        if (removed && _batchDepth == 0)
        {
            Recalculate();
        }

        return removed;
    }

    /// <summary>
    /// Инициализирует все UnitStat, если это еще не сделано.
    /// </summary>
    private void EnsureStatsInitialized()
    {
        if (statsInitialized) return;

        // Minimums keep later maths meaningful: health of at least 1, speed, range and stamina of
        // at least 0.1. For example, baseMaxHealth 0 seeds 1.
        InitializeStat(StatType.Health, Mathf.Max(1f, baseMaxHealth));
        InitializeStat(StatType.DamageModifier, Mathf.Max(0f, damageModifier));
        InitializeStat(StatType.OwnDamage, Mathf.Max(0f, ownDamage));
        InitializeStat(StatType.MovementSpeed, Mathf.Max(0.1f, baseMovementSpeed));
        InitializeStat(StatType.AttackRange, Mathf.Max(0.1f, baseAttackRange));
        InitializeStat(StatType.Stamina, Mathf.Max(0.1f, baseMaxStamina));
        InitializeStat(StatType.DamageReduction, Mathf.Clamp(baseDamageReduction, 0f, 0.95f));
        // The AttackSpeed stat is seeded from the attack cooldown in seconds, with a floor of
        // 0.05.
        InitializeStat(StatType.AttackSpeed, Mathf.Max(0.05f, baseAttackCooldown));

        InitializeStat(StatType.HealthRegeneration, Mathf.Max(0f, baseHealthRegeneration));
        // The int is floored at 0 and widened to float for the stat. The getters round it back.
        InitializeStat(StatType.ProjectileCount, Mathf.Max(0, baseProjectileCount));
        InitializeStat(StatType.RicochetCount, Mathf.Max(0, baseRicochetCount));
        InitializeStat(StatType.Barrier, Mathf.Max(0f, baseBarrier));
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

        InitializeStat(StatType.Mastery, Mathf.Max(0f, baseMastery));
        InitializeStat(StatType.Magnet, Mathf.Max(0f, baseMagnet));
        InitializeStat(StatType.Luck, Mathf.Max(0f, baseLuck));
        InitializeStat(StatType.ExperienceBonus, Mathf.Max(0f, baseExperienceBonus));
        InitializeStat(StatType.Armor, Mathf.Max(0f, baseArmor));
        InitializeStat(StatType.LifestealChance, Mathf.Max(0f, baseLifestealChance));
        // At least one jump.
        InitializeStat(StatType.JumpsCount, Mathf.Max(1f, baseJumpsCount));
        InitializeStat(StatType.RepairSpeed, Mathf.Max(0f, baseRepairSpeed));
        
        InitializeStat(StatType.ExpIncome, Mathf.Max(0f, baseExpIncome));
        InitializeStat(StatType.GoldIncome, Mathf.Max(0f, baseGoldIncome));
        InitializeStat(StatType.BuildCostDiscount, Mathf.Max(0, baseBuildCostDiscount));
        
        // The Weight stat comes from baseMass and reaches clients through _netWeight.
        InitializeStat(StatType.Weight, Mathf.Max(0f, baseMass));

        statsInitialized = true;
    }

    /// <summary>
    /// Инициализирует конкретный UnitStat.
    /// </summary>
    private void InitializeStat(StatType type, float baseValue)
    {
        int index = (int)type;
        // Only empty slots are filled. A stat already created by GetStat keeps its existing base
        // value and modifiers.
        if (_statArray[index] == null)
        {
            _statArray[index] = new UnitStat(type, baseValue);
        }
    }

    /// <summary>
    /// Получает ссылку на UnitStat по его типу. Хелпер для update-метода.
    /// </summary>
    public UnitStat GetStat(StatType statType)
    {
        // Creates a stat with base 0 for an empty slot, so GetStat never returns null.
        return _statArray[(int)statType] ??= new UnitStat(statType, 0f);
    }

    /// <summary>
    /// Пересчитывает кэшированные значения (_damage, _movementSpeed и т.д.) на основе UnitStat значений.
    /// </summary>
    void Recalculate()
    {
        // Only the server keeps modifiers and computes values. On clients, every cached field
        // except MaxHealth and Weight, which come through NetworkVariables, keeps its default of
        // 0.
        if (!IsServer)
            return;

        // Пересчитываем значения из UnitStat и синхронизируем макс. здоровье через NetworkVariable
        _netMaxHealth.Value = GetStat(StatType.Health).Value;
        _damage = GetStat(StatType.OwnDamage).Value;
        _damageModifier = GetStat(StatType.DamageModifier).Value;
        _movementSpeed = GetStat(StatType.MovementSpeed).Value;
        _attackRange = GetStat(StatType.AttackRange).Value;
        _maxStamina = GetStat(StatType.Stamina).Value;
        _damageReduction = GetStat(StatType.DamageReduction).Value;
        _attackSpeed = GetStat(StatType.AttackSpeed).Value;
        _healthRegeneration = GetStat(StatType.HealthRegeneration).Value;
        _projectileCount = GetStat(StatType.ProjectileCount).Value;
        _ricochetCount = GetStat(StatType.RicochetCount).Value;
        _barrier = GetStat(StatType.Barrier).Value;
        _lifesteal = GetStat(StatType.Lifesteal).Value;
        _evasion = GetStat(StatType.Evasion).Value;
        _critChance = GetStat(StatType.CritChance).Value;
        _critDamage = GetStat(StatType.CritDamage).Value;
        _size = GetStat(StatType.Size).Value;
        _cooldown = GetStat(StatType.Cooldown).Value;
        _projectileSpeed = GetStat(StatType.ProjectileSpeed).Value;
        _elitesDamage = GetStat(StatType.ElitesDamage).Value;
        _duration = GetStat(StatType.Duration).Value;
        _knockback = GetStat(StatType.Knockback).Value;
        _mastery = GetStat(StatType.Mastery).Value;
        _magnet = GetStat(StatType.Magnet).Value;
        _luck = GetStat(StatType.Luck).Value;
        _experienceBonus = GetStat(StatType.ExperienceBonus).Value;
        _armor = GetStat(StatType.Armor).Value;
        _lifestealChance = GetStat(StatType.LifestealChance).Value;
        _jumpsCount = GetStat(StatType.JumpsCount).Value;
        _repairSpeed = GetStat(StatType.RepairSpeed).Value;
        _expIncome = GetStat(StatType.ExpIncome).Value;
        _goldIncome = GetStat(StatType.GoldIncome).Value;
        _buildCostDiscount = GetStat(StatType.BuildCostDiscount).Value;
        _netWeight.Value = GetStat(StatType.Weight).Value;

        // Raised after every cache and NetworkVariable is written, so listeners see a consistent
        // set of values.
        StatsChanged?.Invoke();
    }

}
