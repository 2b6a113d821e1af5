using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

/// <summary>
/// Пресет баффа, повышающий статы конкретного типа оружия у целевых юнитов
/// Создается через Assets → Create → Torreto → Buffs → Team Unit Weapon Stat Level Preset
/// </summary>
[CreateAssetMenu(menuName = "Torreto/Buffs/Team Unit Weapon Stat Level Preset", fileName = "TeamUnitWeaponStatLevelPreset")]
public class TeamUnitWeaponStatLevelPreset : TeamUnitBuffPreset
{
    /// <summary>
    /// Тип информации для отображения в баффе оружия
    /// </summary>
    public struct WeaponModifierDisplayData
    {
        /// <summary>
        /// These are raw values for UI code to format itself. adjustedValue is already scaled by
        /// rarity.
        /// </summary>
        public string statName;
        public WeaponStatType weaponStatType;
        public WeaponType weaponType;
        public WeaponStatModifierMode modMode;
        public float adjustedValue;
    }

    [Header("Weapon Stat Level")]
    [Tooltip("Тип оружия, статы которого будут повышены")]
    public WeaponType weaponType;

    [Tooltip("Тип стата оружия, который будет повышен")]
    public WeaponStatType weaponStatType;

    /// <summary>
    /// This is the base amount before rarity. The applied modifier and the displayed text both
    /// multiply it by the same rarity multiplier, so they stay in agreement.
    /// </summary>
    public float statIncreaseAmount;

    /// <summary>
    /// Как модификатор применяется к статам оружия.
    /// </summary>
    public WeaponStatModifierMode modType;

    /// <summary>
    /// Применяет модификатор статов оружия к целевому юниту
    /// </summary>
    /// <param name="unit">Юнит, которому будет применен модификатор</param>
    /// <param name="rarity">Редкость предмета/взвода</param>
    public virtual void ApplyWeaponStatMod(Unit unit, Rarity rarity)
    {
        // Each failed check returns from this method only. ApplyToUnit still runs the base logic
        // afterwards.
        if (unit == null)
        {
            Debug.LogWarning("[TeamUnitWeaponStatLevelPreset] Cannot apply weapon stat level to null unit");
            return;
        }

        if (!Matches(unit))
        {
            Debug.LogWarning($"[TeamUnitWeaponStatLevelPreset] Unit {unit.name} does not match preset criteria");
            return;
        }

        IWeaponControlModule module = unit.GetComponent<IWeaponControlModule>();
        // Only the concrete WeaponControlModule exposes GetWeapon. Any other IWeaponControlModule
        // implementation is skipped with a warning.
        WeaponControlModule controlModule = module as WeaponControlModule;
        if (controlModule == null)
        {
            Debug.LogWarning($"[TeamUnitWeaponStatLevelPreset] Unit {unit.name} has no WeaponControlModule");
            return;
        }
        WeaponDefinitionBase weaponDef = controlModule.GetWeapon(weaponType);
        if (weaponDef == null)
        {
            Debug.LogWarning($"[TeamUnitWeaponStatLevelPreset] Unit {unit.name} has no weapon of type {weaponType}");
            return;
        }
        WeaponStatsModule statsModule = weaponDef.GetComponent<WeaponStatsModule>();
        // Each call adds a new modifier. Applying the preset twice stacks two modifiers on the
        // weapon.
        float adjustedValue = statIncreaseAmount * Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
        WeaponStatModifier mod = new WeaponStatModifier(weaponStatType, modType, adjustedValue);
        statsModule.AddStatModifier(mod);
    }

    /// <summary>
    /// Применяет модификатор статов оружия к целевому юниту
    /// </summary>
    /// <param name="unit">Юнит, которому будет применен модификатор</param>
    /// <param name="rarity">Редкость предмета/взвода</param>
    /// <param name="encodedMods">Encoded unit health stat modifiers</param>
    public override void ApplyToUnit(Unit unit, Rarity rarity, string encodedMods = "")
    {
        // The weapon modifier is applied before the base buff logic, with the same rarity.
        ApplyWeaponStatMod(unit, rarity);
        base.ApplyToUnit(unit, rarity, encodedMods);
    }

    /// <summary>
    /// Получить локализованное название бафа
    /// </summary>
    /// <returns>Локализованная строка</returns>
    public override string GetLocalizedName()
    {
        // The weapon type's enum name is the lookup key.
        return GetLocalizedBuffName($"{weaponType.ToString()}");
    }
    
    /// <summary>
    /// Получает описание бафа с значениями скорректированными по редкости
    /// </summary>
    public override string GetDescription(Rarity rarity)
    {
        float multiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
        float adjustedValue = statIncreaseAmount * multiplier;

        string statName = GetLocalizedWeaponStatName();
        string prefix = $"{statName}: ";

        switch (modType)
        {
            case WeaponStatModifierMode.Flat:
                // Fraction and multiplier stats store raw fractions, so a Flat value is shown as a
                // percentage. For example, 0.05 on CritChance reads "+5%".
                if (IsMultiplierWeaponStat(weaponStatType) || IsFractionWeaponStat(weaponStatType))
                    return $"{prefix}{FormatSigned(adjustedValue * 100f)}%";
                return $"{prefix}{FormatSigned(adjustedValue)}";
            case WeaponStatModifierMode.PercentAdd:
                // A value of 0.1 reads "+10%".
                return $"{prefix}{FormatSigned(adjustedValue * 100f)}%";
            case WeaponStatModifierMode.PercentMult:
            case WeaponStatModifierMode.IndependentMultiplicator:
                // The value is shown as a total factor. For example, 0.25 becomes "x1.25".
                float mult = 1f + adjustedValue;
                return $"{prefix}x{mult:0.##}";
            default:
                return $"{prefix}{adjustedValue:0.##}";
        }
    }

    /// <summary>
    /// Получает локализованное название статистики оружия из таблицы локализации
    /// </summary>
    /// <returns>Локализованное название статистики</returns>
    protected string GetLocalizedWeaponStatName()
    {
        // The enum name is the table key. The key itself is returned when the table gives an empty
        // string or echoes the key back.
        string key = $"{weaponStatType}";
        LocalizedString localizedString = new LocalizedString(new TableReference("Valdavex_lore"), new TableEntryReference(key));
        string localized = localizedString.GetLocalizedString();
        
        if (string.IsNullOrEmpty(localized) || localized == key)
            return key;
        
        return localized;
    }

    /// <summary>
    /// Получает данные для отображения модификатора оружия
    /// </summary>
    public virtual WeaponModifierDisplayData GetWeaponModifierDisplayData(Rarity rarity)
    {
        float multiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);

        return new WeaponModifierDisplayData
        {
            statName = GetLocalizedWeaponStatName(),
            weaponStatType = weaponStatType,
            weaponType = weaponType,
            modMode = modType,
            adjustedValue = statIncreaseAmount * multiplier
        };
    }

    private static string FormatSigned(float v)
    {
        // Positive values get an explicit "+", so 2.5 reads "+2.5". Zero is printed as "0" with no
        // sign.
        if (v > 0) return $"+{v:0.##}";
        if (v < 0) return $"-{Mathf.Abs(v):0.##}";
        return "0";
    }

    /// <summary>
    /// Returns true for weapon stats stored as 0..1 fractions (e.g. CritChance),
    /// so flat display should be formatted as a percentage.
    /// </summary>
    public static bool IsFractionWeaponStat(WeaponStatType stat)
    {
        switch (stat)
        {
            case WeaponStatType.CritChance:
            case WeaponStatType.Lifesteal:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns true for weapon stats where <c>1.0</c> is no change with range <c>0..2</c>
    /// (bipolar around 1.0). Display per-line buffs as percentage delta like character stats.
    /// </summary>
    public static bool IsMultiplierWeaponStat(WeaponStatType stat)
    {
        // Cooldown is the only stat treated as a multiplier.
        return stat == WeaponStatType.Cooldown;
    }
}
