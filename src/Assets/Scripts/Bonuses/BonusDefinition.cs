/*
 * Describes one shop bonus as an asset. It has an id taken from the asset name, localized name and
 * description entries keyed by that id, and an array of per-level cost and effect data. Level
 * numbers are 1-based and map onto the array. Descriptions format the effect value of a given
 * level into the localized template.
 */
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// ScriptableObject, описывающий один бонус (или ветку бонусов).
///
/// Один ассет = один идентификатор в магазине.
/// Многоуровневые бонусы задаются массивом <see cref="levels"/>:
///   levels[0] = уровень 1, levels[1] = уровень 2 ... levels[N-1] = последний уровень.
///   Минимум 1 элемент.
/// </summary>
[CreateAssetMenu(menuName = "Torreto/Bonuses/Bonus Definition", fileName = "Bonus_")]
public class BonusDefinition : ScriptableObject
{
    [Tooltip("Уникальный ID бонуса. Совпадает с именем ассета (синхронизируется автоматически).")]
    [SerializeField] private string _bonusId;

    [Tooltip("Локализованное название бонуса для магазина.")]
    [SerializeField] private LocalizedString _displayName;

    [Tooltip("Локализованный шаблон описания. Используйте {n} в строке таблицы.")]
    [SerializeField] private LocalizedString _description;

    [Tooltip("Если включено, effectValue отображается как прирост-множитель в процентах: 1.1 → +10%, 0.9 → −10%.")]
    [SerializeField] private bool _descriptionAsPercent;

    [Tooltip("Иконка бонуса для магазина.")]
    public Sprite icon;

    [Tooltip("Порядок отображения в магазине (меньше = выше в списке).")]
    public int queueOrder;

    [Tooltip("Данные уровней бонуса. Минимум 1 элемент. Индекс 0 = уровень 1, индекс 1 = уровень 2 и т.д.")]
    public BonusLevelData[] levels = { new BonusLevelData() };


    public string BonusId => _bonusId;

    public string DisplayName => _displayName.GetLocalizedString();

    public string GetDescription(int level)
    {
        float? val = GetLevelData(level)?.effectValue;
        // In percent mode the value is shown as a signed change from 1. For 1.1, (1.1 − 1) × 100
        // gives "+10%", and for 0.9 it gives "-10%". An out-of-range level leaves the value null.
        object displayValue = _descriptionAsPercent && val.HasValue
            ? (object)((val.Value - 1f) * 100f).ToString("+0;-0") + "%"
            : val;
        // The anonymous object supplies the {n} placeholder used by the description template.
        return _description.GetLocalizedString(new { n = displayValue });
    }

    public bool IsMultiLevel => levels != null && levels.Length > 1;

    public int MaxLevel => levels?.Length ?? 0;

    public BonusLevelData GetLevelData(int level)
    {
        // Level 0, negative levels and levels beyond the array length all return null.
        if (levels == null || level <= 0 || level > levels.Length) return null;
        return levels[level - 1];
    }

    private void OnValidate()
    {
        // Each inspector change overwrites the id with the asset name and rebuilds both
        // localization keys from it, so renaming the asset changes the id.
        _bonusId = name;

        _displayName = new LocalizedString("Valdavex_lore", $"bonus_name_{_bonusId}");
        _description = new LocalizedString("Valdavex_lore", $"bonus_description_{_bonusId}");

        // Restores the one-entry minimum if the array was emptied.
        if (levels == null || levels.Length == 0)
            levels = new[] { new BonusLevelData() };
    }
}


[System.Serializable]
public class BonusLevelData
{
    [Tooltip("Стоимость покупки этого уровня в метавалюте.")]
    [Min(1)]
    public int cost = 100;

    [Tooltip("Числовое значение эффекта. Семантика определяется конкретным типом бонуса.")]
    public float effectValue = 1f;
}
