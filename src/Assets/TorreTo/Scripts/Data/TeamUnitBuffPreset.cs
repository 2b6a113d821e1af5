/*
 * Defines a designer-authored buff as a ScriptableObject holding target prefab names, stat
 * modifiers, custom modifiers and UI metadata. Matches decides whether a unit qualifies.
 * GetRuntimeBuff copies the modifiers into a fresh BuffDefinition, scaling values by the rarity
 * multiplier from Database.I.LuckCalculatorSettings, and ApplyToUnit hands that definition to
 * BuffService.I.ApplyBuff. The description and display-data methods read the same multiplier, so
 * text shown for a rarity agrees with the values applied at it. Names come from the Valdavex_lore
 * and Valdavex_ui localization tables, falling back to the raw key when the lookup misses.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine;


[CreateAssetMenu(menuName = "Torreto/Buffs/Team Unit Buff Preset", fileName = "TeamUnitBuffPreset")]
public class TeamUnitBuffPreset : ScriptableObject
{
    public RandBuffType buffType;

    [Header("ID")]
    [Tooltip("Системный уникальный идентификатор пресета (используется сервисом и сетью). Автогенерация, не редактировать вручную.")]
    [SerializeField] protected string systemId;

    public bool deprecated;

    public bool excludeInDemoMode;

    [Header("Unlock (Tome)")]
    [Tooltip("Если true и buffType == Passive, этот пресет является анлокаемым томом в системе осколков.")]
    public bool isTome;
    [Tooltip("Условие разблокировки через осколки. Используется только если isTome = true.")]
    public ShardUnlockCondition unlockCondition;

    [Header("Ban")]
    [Tooltip("Если true, игрок может отметить этот контент как забаненный, чтобы он не выпадал в игре.")]
    public bool bannable = false;
    [Tooltip("Забанен ли контент игроком.")]
    public bool isBanned = false;

    [Header("UI Meta")]
    [Tooltip("Название модификатора для UI")]
    public string displayName;

    [Tooltip("Иконка модификатора")]
    public Sprite icon;

    [Tooltip("Баффы святилищ игнорируют ограничения по количеству")]
    public bool isShrineModifier;

    [Tooltip("Если true, бафф применяется ко всем инстансам целевых префабов без ограничения по команде")]
    public bool toAllTeams;

    [Tooltip("Уникальный баф возможен только в единственном экземпляре")]
    public bool isUnique;

    public WeaponOnHitEffect[] onHitEffects;

    public PassiveAbilityDefinition[] passiveAbilities;

    /// <summary>
    /// Holds the definition built by the latest GetRuntimeBuff call. It is replaced, not reused, on
    /// every call.
    /// </summary>
    private BuffDefinition _runtimeBuff;

    public BuffDefinition RuntimeBuff => _runtimeBuff;

    /// <summary>
    /// False for deprecated presets. A preset flagged excludeInDemoMode is available only when
    /// ConfigManager reports that demo mode is off.
    /// </summary>
    public bool AvailableInBuild => !deprecated && (!excludeInDemoMode || (excludeInDemoMode && !ConfigManager.I.IsInDemoMode));

    [SerializeField]
    private bool _isHeroicBuff;

    public bool isHeroicBuff => _isHeroicBuff;

    public bool localizeFromDisplayName;

    /// <summary>
    /// With at least one stat modifier and localizeFromDisplayName off, the first modifier's stat
    /// name is the localization key. Otherwise displayName is the key.
    /// </summary>
    public virtual string GetLocalizedName()
    {
        string result = displayName;

        if (modifiers.Count > 0 && !localizeFromDisplayName)
        {
            result = GetLocalizedBuffName(modifiers[0].stat.ToString());
        }
        else
        {
            result = GetLocalizedBuffName(displayName);
        }

        return result;
    }

    public string SystemId => systemId;

    /// <summary>
    /// An empty lookup result, or one equal to the key, counts as a miss and returns the key
    /// unchanged.
    /// </summary>
    protected string GetLocalizedBuffName(string key)
    {
        LocalizedString localized = new LocalizedString("Valdavex_lore", key);
        string result = localized.GetLocalizedString();
        if (string.IsNullOrEmpty(result) || result == key)
        {
            return key;
        }

        return result;
    }

    protected void OnValidate()
    {
    }

    [Header("Target")]
    [Tooltip("Префабы юнитов, на которые действует пресет. Сравнение выполняется по имени префаба (instance name без '(Clone)').")]
    public List<GameObject> targetPrefabs = new List<GameObject>();
    /// <summary>
    /// Matches reads only this name list and never targetPrefabs. A null or empty list makes every
    /// unit fail to match.
    /// </summary>
    [SerializeField] private List<string> _prefabNames = new List<string>();
    /// <summary>
    /// Возвращает true, если данный юнит подходит под критерии пресета.
    /// </summary>
    public bool Matches(Unit unit)
    {
        if (unit == null)
            return false;
        if (_prefabNames == null || _prefabNames.Count == 0)
            return false;
        // Имя префаба без "(Clone)"
        string prefabName = unit.gameObject.name;
        // Only one trailing "(Clone)" is removed, and comparison is ordinal and case-sensitive. So
        // "Archer(Clone)" matches an entry "Archer", but an entry "archer" does not.
        if (prefabName.EndsWith("(Clone)", System.StringComparison.Ordinal))
            prefabName = prefabName.Substring(0, prefabName.Length - "(Clone)".Length);
        for (int i = 0; i < _prefabNames.Count; i++)
        {
            if (string.Equals(_prefabNames[i], prefabName, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    [Header("Stat changes")]
    [Tooltip("Набор модификаторов, которые будут применены как один бафф к целевым юнитам.")]
    public List<StatModifierDefinition> modifiers = new List<StatModifierDefinition>();

    public List<CustomModifier> customModifiers = new List<CustomModifier>();

    /// <summary>
    /// Создаёт runtime BuffDefinition на основе этого пресета.
    /// </summary>
    public virtual BuffDefinition GetRuntimeBuff(Rarity rarity)
    {
        // A new BuffDefinition is created on every call, so each application gets its own instance
        // and RuntimeBuff points at the most recent one.
        _runtimeBuff = ScriptableObject.CreateInstance<BuffDefinition>();

        _runtimeBuff.displayName = name;
        _runtimeBuff.durationSeconds = 0f;
        _runtimeBuff.stackable = true;
        _runtimeBuff.maxStacks = 0;
        _runtimeBuff.modifiers = new List<StatModifierDefinition>();

        if (modifiers != null)
        {
            for (int i = 0; i < modifiers.Count; i++)
            {
                StatModifierDefinition src = modifiers[i];

                // Only value is scaled. With a multiplier of 1.5, a value of 0.1 becomes 0.15,
                // while stat, type and order are copied unchanged.
                var adjusted = new StatModifierDefinition
                {
                    stat = src.stat,
                    type = src.type,
                    value = src.value * Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity),
                    order = src.order
                };

                _runtimeBuff.modifiers.Add(adjusted);
            }
        }

        if (customModifiers != null)
        {
            for (int i = 0; i < customModifiers.Count; i++)
            {
                // Custom modifiers are added as stored, without the rarity multiplier. For text,
                // GetDescription passes the multiplier to ValueText instead.
                _runtimeBuff.customModifiers.Add(customModifiers[i]);
            }
        }

        return _runtimeBuff;
    }

    /// <summary>
    /// Переопределяемый хук: вернует реальную rarity, которой будет применён бафф.
    /// </summary>
    public virtual TeamUnitBuffPreset.Rarity GetEffectiveRarity(TeamUnitBuffPreset.Rarity rolled)
    {
        // The base version keeps the rolled rarity; overrides can return a different one.
        return rolled;
    }

    /// <summary>
    /// Применяет пресет к юниту с заданной редкостью.
    /// </summary>
    public virtual void ApplyToUnit(Unit unit, Rarity rarity, string encodedMods = "")
    {
        // The definition is rebuilt on each application, so the rarity scaling is taken at that
        // moment. encodedMods is not read by this base version.
        BuffDefinition runtimeBuff = GetRuntimeBuff(rarity);

        if (runtimeBuff != null)
            BuffService.I.ApplyBuff(unit, runtimeBuff, this, rarity);
    }

    /// <summary>
    /// Локализованный тип баффа.
    /// </summary>
    public virtual string GetLocalizedBuffType()
    {
        // The key is "BuffType_" plus the enum name, looked up in Valdavex_ui rather than
        // Valdavex_lore.
        string key = $"BuffType_{buffType}";
        LocalizedString localized = new LocalizedString("Valdavex_ui", key);
        string result = localized.GetLocalizedString();
        if (string.IsNullOrEmpty(result) || result == key)
        {
            return key;
        }
        return result;
    }

    /// <summary>
    /// Собирает строку описания для всех модификаторов пресета с учётом множителей по редкости.
    /// </summary>
    public virtual string GetDescription(Rarity rarity)
    {
        // The combined count of both lists sets the layout. Two entries or fewer go on separate
        // lines, and three or more are joined with ", ", for example "A: +1, B: +2, C: x1.5".
        int total = (modifiers != null ? modifiers.Count : 0) + (customModifiers != null ? customModifiers.Count : 0);
        if (total == 0) return string.Empty;

        float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
        StringBuilder sb = new StringBuilder();

        // Пишем обычные статовые модификаторы
        if (modifiers != null)
        {
            for (int i = 0; i < modifiers.Count; i++)
            {
                var mod = modifiers[i];
                float adjustedValue = mod.value * buffMultiplier;

                if (i > 0)
                {
                    // перенос с новой строки только если модификаторов не больше 2, чтобы не раздувать длинные описания
                    if (total <= 2)
                    {
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                }

                sb.Append(GetLocalizedStatName(mod.stat));
                sb.Append(":");
                sb.Append(' ');

                // Отдельная трактовка: множители и проценты
                if (mod.type == StatModType.Flat)
                {
                    // Если стат — множитель, то плюсовое значение смысла не имеет; показываем как процент
                    if (IsMultiplierStat(mod.stat) || IsFractionStat(mod.stat))
                    {
                        // Reached for a Flat value on a multiplier or fraction stat. CritChance
                        // Flat 0.05 at multiplier 2 becomes 0.1 and prints "+10%".
                        AppendValueByType(ref sb, StatModType.PercentAdd, adjustedValue);
                    }
                    else
                    {
                        AppendValueByType(ref sb, mod.type, adjustedValue);
                    }
                }
                else
                {
                    AppendValueByType(ref sb, mod.type, adjustedValue);
                }
            }
        }

        // Пишем кастомные модификаторы (если они есть)
        if (customModifiers != null)
        {
            for (int i = 0; i < customModifiers.Count; i++)
            {
                var cm = customModifiers[i];
                string name = cm.GetLocalizedName();
                string valueText = cm.ValueText(buffMultiplier);
                // The first custom entry still gets a separator when regular modifiers were
                // written before it.
                if (i > 0 || (modifiers != null && modifiers.Count > 0))
                {
                    // тот же лимит на перенос строки
                    if (total <= 2)
                    {
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                }
                sb.Append(name);
                sb.Append(":");
                sb.Append(' ');
                // Кастом уже хранит форматированную строку
                sb.Append(valueText);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// GetDescription shows the Flat values of stats listed here as percentages instead of plain
    /// additions.
    /// </summary>
    public static bool IsMultiplierStat(StatType statType)
    {
        switch (statType)
        {
            case StatType.DamageModifier:
            case StatType.Cooldown:
            case StatType.CritDamage:
            case StatType.Size:
            case StatType.ProjectileSpeed:
            case StatType.ElitesDamage:
            case StatType.Duration:
            case StatType.Knockback:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A second set of stats whose Flat values GetDescription also shows as percentages.
    /// </summary>
    public static bool IsFractionStat(StatType statType)
    {
        switch (statType)
        {
            case StatType.CritChance:
            case StatType.Evasion:
            case StatType.DamageReduction:
            case StatType.Lifesteal:
            case StatType.LifestealChance:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// PercentAdd prints value × 100 with a sign. PercentMult and IndependentMultiplicator print
    /// the resulting factor, so 0.25 gives "x1.25" and -0.2 gives "x0.8".
    /// </summary>
    public static void AppendValueByType(ref StringBuilder sb, StatModType type, float value)
    {
        switch (type)
        {
            case StatModType.Flat:
                sb.Append(FormatSigned(value));
                break;
            case StatModType.PercentAdd:
                sb.Append(FormatSigned(value * 100f));
                sb.Append('%');
                break;
            case StatModType.PercentMult:
                // P' = P * (1 + value)
                float multPct = 1f + value;
                sb.Append('x');
                sb.Append(multPct.ToString("0.##"));
                break;
            case StatModType.IndependentMultiplicator:
                // Аналогично умножению на (1 + value)
                float indMult = 1f + value;
                sb.Append('x');
                sb.Append(indMult.ToString("0.##"));
                break;
            default:
                sb.Append(value.ToString("0.##"));
                break;
        }
    }

    /// <summary>
    /// Uses the current culture, so the decimal separator may be a comma, unlike the invariant
    /// encoding in EncodeMods. Values round to two decimals, so 0.004 prints "+0".
    /// </summary>
    private static string FormatSigned(float v)
    {
        if (v > 0f) return "+" + v.ToString("0.##");
        if (v < 0f) return "-" + System.Math.Abs(v).ToString("0.##");
        return "0";
    }

    /// <summary>
    /// Gives the same text as AppendValueByType, returned as a string instead of appended.
    /// </summary>
    private static string FormatModifierValue(StatModType type, float value)
    {
        switch (type)
        {
            case StatModType.Flat:
                return FormatSigned(value);
            case StatModType.PercentAdd:
                return FormatSigned(value * 100f) + "%";
            case StatModType.PercentMult:
            case StatModType.IndependentMultiplicator:
                return "x" + (1f + value).ToString("0.##");
            default:
                return value.ToString("0.##");
        }
    }

    /// <summary>
    /// Carries the raw modType, so consumers must do the Flat-to-percentage conversion that
    /// GetDescription does.
    /// </summary>
    public struct ModifierDisplayData
    {
        public string statName;
        public StatType statType;
        public StatModType modType;
        public int order;
        public float adjustedValue;
    }

    /// <summary>
    /// Covers only the regular modifiers and leaves customModifiers out. A null or empty list gives
    /// an empty result.
    /// </summary>
    public virtual List<ModifierDisplayData> GetModifierDisplayData(Rarity rarity)
    {
        List<ModifierDisplayData> result = new List<ModifierDisplayData>();
        if (modifiers == null || modifiers.Count == 0)
            return result;

        float buffMultiplier = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);

        for (int i = 0; i < modifiers.Count; i++)
        {
            StatModifierDefinition mod = modifiers[i];
            result.Add(new ModifierDisplayData
            {
                statName = GetLocalizedStatName(mod.stat),
                statType = mod.stat,
                modType = mod.type,
                order = mod.order,
                adjustedValue = mod.value * buffMultiplier
            });
        }

        return result;
    }

    protected string GetLocalizedStatName(StatType statType)
    {
        string key = statType.ToString();
        LocalizedString localized = new LocalizedString("Valdavex_lore", key);
        string result = localized.GetLocalizedString();
        if (string.IsNullOrEmpty(result) || result == key)
        {
            return key;
        }
        return result;
    }

    /// <summary>
    /// Gives a rank that differs from the enum's underlying integers. Rare is declared second but
    /// ranks 2, and Uncommon is declared fourth but ranks 1. Any other value ranks 0, like Common.
    /// </summary>
    public static int RarityToValue(Rarity rarity)
    {
        switch (rarity)
        {
            case Rarity.Common: return 0;
            case Rarity.Uncommon: return 1;
            case Rarity.Rare: return 2;
            case Rarity.Epic: return 3;
            case Rarity.Legendary: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Declaration order is not rank order, so compare rarities through RarityToValue rather than
    /// by casting to int.
    /// </summary>
    public enum Rarity
    {
        Common,
        Rare,
        Epic,
        Uncommon,
        Legendary
    }
}

/// <summary>
/// Plain serializable data edited in the inspector, with type defaulting to Flat. GetRuntimeBuff
/// builds new instances from it rather than sharing these.
/// </summary>
[System.Serializable]
public class StatModifierDefinition
{
    public StatType stat;

    public float value;

    [Tooltip("Порядок применения модификаторов. Обычно 0 достаточно.")]
    public int order;

    public StatModType type = StatModType.Flat;
}
