using System;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Abstract base for all quest conditions (ScriptableObjects).
/// A condition defines what needs to happen to complete a quest
/// and can calculate a human-readable progress description.
/// </summary>
public abstract class QuestConditionBase : ScriptableObject
{
    [Header("Локализация")]
    [Tooltip("Smart String из таблицы локализации. Переменные подставляются автоматически.")]
    public LocalizedString localizedDescription;

    /// <summary>The target value of progress at which this condition is considered complete.</summary>
    public abstract int RequiredProgress { get; }

    /// <summary>Human-readable description of how much of the condition has been met.</summary>
    public abstract string GetProgressDescription(int currentProgress);

    /// <summary>
    /// Returns true when currentProgress satisfies this condition.
    /// Override when equality or another predicate is needed.
    /// </summary>
    public virtual bool IsComplete(int progress) => progress >= RequiredProgress;

    /// <summary>
    /// Override to populate LocalizedString smart-variables before the description is shown.
    /// </summary>
    public virtual void PopulateDescriptionVariables() { }

    /// <summary>
    /// Возвращает перевод из таблицы lore; если перевода нет — fallback, если значение пусто — сам ключ.
    /// </summary>
    protected static string GetLocalizedLoreOrFallback(string keyOrText, string fallback = "?")
    {
        // Blank or whitespace-only input returns the fallback without a table lookup.
        if (string.IsNullOrWhiteSpace(keyOrText))
            return fallback;

        // Ключом считается только строка из латиницы, цифр, '_', '-' и '.'.
        for (int i = 0; i < keyOrText.Length; i++)
        {
            char c = keyOrText[i];
            // Only a plain identifier is treated as a key. Anything else, such as Cyrillic text or
            // spaces, is returned unchanged as ready-to-show text.
            bool isKeyChar = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                             || c == '_' || c == '-' || c == '.';
            if (!isKeyChar)
                return keyOrText;
        }

        LocalizedString localizedLore = new LocalizedString("Valdavex_lore", keyOrText);
        string localized = localizedLore.GetLocalizedString();
        // A missing entry comes back as a message starting with this text, not as null. Mapping it
        // to the fallback keeps that message out of the UI.
        if (localized.StartsWith("No translation found for", StringComparison.Ordinal))
            return fallback;

        // A result equal to the key means nothing was translated, so the key itself is shown.
        if (!string.IsNullOrEmpty(localized) && !localized.Equals(keyOrText, StringComparison.Ordinal))
            return localized;

        return keyOrText;
    }

    /// <summary>
    /// Null by default. Subclasses return the key their description is filed under.
    /// </summary>
    protected virtual string LocalizedDescriptionKey => null;
}
