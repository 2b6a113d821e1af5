using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// ScriptableObject that fully defines a single quest:
/// category, icon, condition, open-conditions, rewards and Steam achievement binding.
/// Create: Assets → Create → Valdavex arena → Quests → Quest Definition
/// </summary>
[CreateAssetMenu(menuName = "Valdavex arena/Quests/Quest Definition", fileName = "Quest_New")]
public class QuestDefinition : ScriptableObject
{
    // ─── Metadata ─────────────────────────────────────────────────────────────

    [Header("Метаданные")]
    [Tooltip("Уникальный ID квеста. Заполняется автоматически из имени SO-файла — не редактировать вручную.")]
    public string questId;

    [Tooltip("Иконка квеста в меню квестов")]
    public Sprite icon;

    [Tooltip("Локализованное описание квеста. Если не задано — описание берётся из condition.localizedDescription.")]
    public LocalizedString localizedDescription;

    /// <summary>
    /// GetByCategory filters on this value.
    /// </summary>
    [Tooltip("Категория в интерфейсе квестов")]
    public QuestCategory category;

    /// <summary>
    /// Sort key within a category in GetByCategory. Equal values have no defined relative order.
    /// </summary>
    [Tooltip("Порядок в категории")]
    public int queueOrder;

    // ─── Condition ────────────────────────────────────────────────────────────

    [Header("Логика")]
    [Tooltip("Условие выполнения квеста")]
    public QuestConditionBase condition;

    /// <summary>
    /// Conditions that must ALL be true for the quest to appear in the window
    /// and for the player to track/complete it.
    /// Empty array = always open.
    /// </summary>
    [Tooltip("Все условия должны вернуть true, чтобы квест отображался и мог выполняться. Пустой массив = квест всегда открыт.")]
    public QuestOpenConditionBase[] openConditions;

    /// <summary>
    /// If true, progress is kept in the persistent store and survives session restarts.
    /// If false, progress belongs to the current run (session-only quest).
    /// </summary>
    [Tooltip("Если true — прогресс сохраняется между забегами (PlayerPrefs). Если false — прогресс сбрасывается при завершении/выходе из сессии.")]
    public bool persistProgress = false;

    // ─── Rewards ──────────────────────────────────────────────────────────────

    [Header("Награда")]
    [Tooltip("Список наград. Выдаются все сразу при получении квеста.")]
    public QuestReward[] rewards;

    // ─── Steam ────────────────────────────────────────────────────────────────

    [Header("Steam")]
    [Tooltip("API-имя ачивки в Steam (из Steamworks Developer Portal). Пусто = квест не привязан к Steam-ачивке.")]
    public string steamAchievementId;

    // ─── Localization Helper ──────────────────────────────────────────────────

    /// <summary>
    /// Returns the active LocalizedString for display,
    /// preferring the definition-level description and falling back to the condition.
    /// </summary>
    public LocalizedString GetActiveLocalizedDescription()
    {
        // A definition-level description wins even if the condition has one.
        // PopulateDescriptionVariables is not called on this path.
        if (localizedDescription != null && !localizedDescription.IsEmpty)
            return localizedDescription;

        // A quest without a condition and without its own description has no text.
        if (condition != null)
        {
            var ls = condition.localizedDescription;
            if (ls != null && !ls.IsEmpty)
            {
                // Smart variables are written into the condition's shared LocalizedString right
                // before it is returned, so they reflect current field values.
                condition.PopulateDescriptionVariables();
                return condition.localizedDescription;
            }
        }

        // Callers must handle null when neither description is set.
        return null;
    }
}
