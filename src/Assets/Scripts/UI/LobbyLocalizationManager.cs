/*
 * Keeps a TextMeshPro dropdown and the Unity Localization selected locale in step, and remembers
 * the player's choice in PlayerPrefs. On enable it waits for localization to initialise, then
 * builds an index-aligned list of locale codes for the dropdown, either by rebuilding the options
 * from a fixed supported order or by mapping the existing option labels to locales. The startup
 * locale comes from the saved code if there is one; otherwise English is applied at once and a
 * Steam-derived language is tried, possibly after a coroutine waits up to five seconds. Dropdown
 * picks set and save the locale, and every locale change pushes back into the dropdown without
 * re-firing its event and refreshes fonts by locale code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class LobbyLocalizationManager : MonoBehaviour
{
    /// <summary>
    /// When true, the dropdown options are replaced at startup from SupportedLocaleCodesInOrder;
    /// when false, the options set in the scene are kept and only mapped to locale codes.
    /// </summary>
    [SerializeField] private TMP_Dropdown localeDropdown;
    [SerializeField] private bool rebuildDropdownOptionsAtRuntime = false;

    /// <summary>
    /// Despite the key name, the stored value is the full normalized locale code such as "pt-br",
    /// not just the language part.
    /// </summary>
    private const string LocalePrefKey = "Lobby.LocalePrefix";
    /// <summary>
    /// Fixes the option order when options are rebuilt, and is the positional fallback when a scene
    /// option's label matches no locale (option 3 is tried as "en").
    /// </summary>
    private static readonly string[] SupportedLocaleCodesInOrder =
    {
        "zh-cn",
        "zh-tw",
        "cs",
        "en",
        "fr",
        "de",
        "it",
        "ja",
        "ko",
        "pl",
        "pt-br",
        "pt-pt",
        "ru",
        "es-bo",
        "es-es",
        "tr"
    };
    private const float SteamInitializationTimeoutSeconds = 5f;

    /// <summary>
    /// Holds one normalized locale code per dropdown option at the same index; an entry can be an
    /// empty string when an option could not be mapped.
    /// </summary>
    private readonly List<string> dropdownLocaleCodes = new List<string>();
    private bool isLocalizationReady;
    /// <summary>
    /// Handle to the Steam wait coroutine, kept so OnDisable can stop it; cleared when the wait
    /// ends.
    /// </summary>
    private Coroutine waitForSteamLocaleCoroutine;

    private void OnEnable()
    {
        // Removing before adding keeps a single subscription when the component is enabled more
        // than once.
        localeDropdown.onValueChanged.RemoveListener(OnLocaleDropdownChanged);
        localeDropdown.onValueChanged.AddListener(OnLocaleDropdownChanged);

        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;

        StartCoroutine(InitializeAndSync());
    }

    private void OnDisable()
    {
        if (localeDropdown == null)
        {
            return;
        }

        if (waitForSteamLocaleCoroutine != null)
        {
            StopCoroutine(waitForSteamLocaleCoroutine);
            waitForSteamLocaleCoroutine = null;
        }

        localeDropdown.onValueChanged.RemoveListener(OnLocaleDropdownChanged);
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private IEnumerator InitializeAndSync()
    {
        if (localeDropdown == null)
        {
            yield break;
        }

        // Locales are not available until this operation completes, so everything below depends on
        // this wait.
        yield return LocalizationSettings.InitializationOperation;

        isLocalizationReady = true;

        if (rebuildDropdownOptionsAtRuntime)
        {
            RebuildLocaleDropdownOptions();
        }
        else
        {
            BuildLocaleCodeCacheFromCurrentDropdownOptions();
        }

        // Clearing the selection makes the next assignment differ from the current locale, so the
        // != checks in TrySetLocaleByPrefix always assign it.
        LocalizationSettings.SelectedLocale = null;

        bool appliedSavedLocale = TryApplySavedLocale();
        if (appliedSavedLocale)
        {
            SyncLocaleDropdownWithCurrentLocale(LocalizationSettings.SelectedLocale);
            yield break;
        }

        // English is applied without saving so the lobby has a locale while the Steam language is
        // still unknown; only the Steam result below is persisted.
        TrySetLocaleByPrefix("en", saveSelection: false);

        if (IsSteamInitialized())
        {
            TryApplySteamLocaleWithEnglishFallback(saveSelection: true);
        }
        else
        {
            // The wait coroutine applies the locale later; the sync below reflects the English
            // choice meanwhile.
            waitForSteamLocaleCoroutine = StartCoroutine(WaitForSteamInitializationAndApplyLocale());
        }

        SyncLocaleDropdownWithCurrentLocale(LocalizationSettings.SelectedLocale);
    }

    private void OnSelectedLocaleChanged(Locale locale)
    {
        SyncLocaleDropdownWithCurrentLocale(locale);
        // The locale code, or null when the locale was cleared, is handed to
        // CJKFontLoader.RefreshFontsByLocaleCode.
        CJKFontLoader.RefreshFontsByLocaleCode(locale == null ? null : locale.Identifier.Code);
    }

    private void SyncLocaleDropdownWithCurrentLocale(Locale currentLocale)
    {
        if (localeDropdown == null || currentLocale == null)
        {
            return;
        }

        string code = NormalizeLocaleCode(currentLocale.Identifier.Code);
        if (string.IsNullOrWhiteSpace(code) || dropdownLocaleCodes.Count == 0)
        {
            return;
        }

        // Exact code match first; if none, the language part is matched, so a locale "fr-ca"
        // selects a "fr" entry, and "zh-hk" selects the first entry starting with "zh".
        int matchedIndex = dropdownLocaleCodes.FindIndex(savedCode => savedCode.Equals(code, System.StringComparison.OrdinalIgnoreCase));
        if (matchedIndex < 0)
        {
            string codePrefix = ExtractLocalePrefix(code);
            matchedIndex = dropdownLocaleCodes.FindIndex(savedCode =>
                savedCode.StartsWith(codePrefix, System.StringComparison.OrdinalIgnoreCase));
        }

        if (matchedIndex >= 0)
        {
            // Sets the shown option without raising onValueChanged, so OnLocaleDropdownChanged
            // does not run and nothing is saved again.
            localeDropdown.SetValueWithoutNotify(matchedIndex);
        }
    }

    /// <summary>
    /// Public so it can also be wired from the inspector; the work runs as a coroutine because
    /// localization may not be initialised yet.
    /// </summary>
    public void OnLocaleDropdownChanged(int index)
    {
        StartCoroutine(SetLocaleByDropdownIndex(index));
    }

    private IEnumerator SetLocaleByDropdownIndex(int index)
    {
        if (!isLocalizationReady)
        {
            yield return LocalizationSettings.InitializationOperation;
        }

        isLocalizationReady = true;

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider == null || localesProvider.Locales == null || localesProvider.Locales.Count == 0)
        {
            yield break;
        }

        // The index is checked against the code cache, not the options list, since that cache is
        // what maps an option to a locale.
        if (index < 0 || index >= dropdownLocaleCodes.Count)
        {
            yield break;
        }

        string targetLocaleCode = dropdownLocaleCodes[index];

        // An empty cache entry normalizes to null, finds no locale and ends here, so unmappable
        // options do nothing.
        Locale targetLocale = FindLocaleByPrefix(localesProvider.Locales, targetLocaleCode);
        if (targetLocale == null)
        {
            yield break;
        }

        if (LocalizationSettings.SelectedLocale != targetLocale)
        {
            LocalizationSettings.SelectedLocale = targetLocale;
        }

        // Saves the resolved locale's own code, so picking "pt-br" when only "pt-pt" exists stores
        // "pt-pt".
        SaveLocalePrefix(NormalizeLocaleCode(targetLocale.Identifier.Code));
    }

    /// <summary>
    /// Returns true when the saved code, or English as its fallback, was applied; a saved code of
    /// English is reported as handled without a second attempt. A true result makes
    /// InitializeAndSync skip the Steam path.
    /// </summary>
    private bool TryApplySavedLocale()
    {
        if (!PlayerPrefs.HasKey(LocalePrefKey))
        {
            return false;
        }

        // A present but blank value is treated as English.
        string savedCode = PlayerPrefs.GetString(LocalePrefKey, "en");
        if (string.IsNullOrWhiteSpace(savedCode))
        {
            savedCode = "en";
        }

        if (TrySetLocaleByPrefix(savedCode, saveSelection: false))
        {
            return true;
        }

        return savedCode.Equals("en", System.StringComparison.OrdinalIgnoreCase) ||
               TrySetLocaleByPrefix("en", saveSelection: false);
    }

    private void TryApplySteamLocaleWithEnglishFallback(bool saveSelection)
    {
        string resolvedSteamPrefix = ResolveLocalePrefixFromSteamLanguage();
        if (TrySetLocaleByPrefix(resolvedSteamPrefix, saveSelection))
        {
            return;
        }

        // Skips retrying English when English is what already failed.
        if (!resolvedSteamPrefix.Equals("en", System.StringComparison.OrdinalIgnoreCase))
        {
            TrySetLocaleByPrefix("en", saveSelection);
        }
    }

    private IEnumerator WaitForSteamInitializationAndApplyLocale()
    {
        float elapsed = 0f;

        // Unscaled time keeps the timeout running when Time.timeScale is 0; the loop yields once
        // per frame for at most about five seconds.
        while (!IsSteamInitialized() && elapsed < SteamInitializationTimeoutSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        waitForSteamLocaleCoroutine = null;

        // A saved code means the player picked from the dropdown during the wait (or a save
        // happened elsewhere), and that choice wins over the Steam language.
        if (PlayerPrefs.HasKey(LocalePrefKey))
        {
            yield break;
        }

        if (IsSteamInitialized())
        {
            TryApplySteamLocaleWithEnglishFallback(saveSelection: true);
        }
        else
        {
            // Saving English on timeout means the next launch takes the saved-locale path instead
            // of waiting again.
            SaveLocalePrefix("en");
        }

        SyncLocaleDropdownWithCurrentLocale(LocalizationSettings.SelectedLocale);
    }

    /// <summary>
    /// Returns false for a blank prefix, no available locales or no match; the selected locale is
    /// left untouched in those cases.
    /// </summary>
    private bool TrySetLocaleByPrefix(string prefix, bool saveSelection)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider == null || localesProvider.Locales == null || localesProvider.Locales.Count == 0)
        {
            return false;
        }

        Locale resolvedLocale = FindLocaleByPrefix(localesProvider.Locales, prefix);
        if (resolvedLocale == null)
        {
            return false;
        }

        if (LocalizationSettings.SelectedLocale != resolvedLocale)
        {
            LocalizationSettings.SelectedLocale = resolvedLocale;
        }

        if (saveSelection)
        {
            SaveLocalePrefix(NormalizeLocaleCode(resolvedLocale.Identifier.Code));
        }

        return true;
    }

    /// <summary>
    /// Builds one option per supported code that resolves to an available locale, in the fixed
    /// order, and fills the code cache in parallel so indices stay aligned.
    /// </summary>
    private void RebuildLocaleDropdownOptions()
    {
        if (localeDropdown == null)
        {
            return;
        }

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider == null || localesProvider.Locales == null)
        {
            return;
        }

        dropdownLocaleCodes.Clear();

        List<TMP_Dropdown.OptionData> optionDataList = new List<TMP_Dropdown.OptionData>();
        for (int i = 0; i < SupportedLocaleCodesInOrder.Length; i++)
        {
            string expectedCode = SupportedLocaleCodesInOrder[i];
            Locale locale = FindLocaleByPrefix(localesProvider.Locales, expectedCode);

            if (locale == null)
            {
                continue;
            }

            string normalizedCode = NormalizeLocaleCode(locale.Identifier.Code);

            // Prefix fallback can resolve two codes to one locale, for example "pt-br" and "pt-pt"
            // both to "pt-br" when only that exists, so the second is dropped.
            bool alreadyExists = dropdownLocaleCodes.Any(savedCode =>
                savedCode.Equals(normalizedCode, System.StringComparison.OrdinalIgnoreCase));
            if (alreadyExists)
            {
                continue;
            }

            dropdownLocaleCodes.Add(normalizedCode);
            optionDataList.Add(new TMP_Dropdown.OptionData(GetLanguageDisplayLabel(normalizedCode, locale.LocaleName)));
        }

        // With no supported code available, a single option for English, or else the first locale
        // that has a code, keeps the dropdown non-empty.
        if (optionDataList.Count == 0)
        {
            Locale fallbackLocale = FindLocaleByPrefix(localesProvider.Locales, "en") ?? localesProvider.Locales.FirstOrDefault(locale =>
                locale != null && !string.IsNullOrWhiteSpace(locale.Identifier.Code));

            if (fallbackLocale != null)
            {
                string fallbackCode = NormalizeLocaleCode(fallbackLocale.Identifier.Code);
                dropdownLocaleCodes.Add(fallbackCode);
                optionDataList.Add(new TMP_Dropdown.OptionData(GetLanguageDisplayLabel(fallbackCode, fallbackLocale.LocaleName)));
            }
        }

        localeDropdown.options = optionDataList;
        // Needed so the caption text matches the new options list.
        localeDropdown.RefreshShownValue();
    }

    /// <summary>
    /// Maps each existing option to a code at the same index; falls back to the supported order
    /// only when the dropdown or locales are missing or the dropdown has no options.
    /// </summary>
    private void BuildLocaleCodeCacheFromCurrentDropdownOptions()
    {
        dropdownLocaleCodes.Clear();

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localeDropdown == null || localeDropdown.options == null || localesProvider == null || localesProvider.Locales == null)
        {
            BuildLocaleCodeCacheFromSupportedOrder();
            return;
        }

        for (int i = 0; i < localeDropdown.options.Count; i++)
        {
            string optionLabel = localeDropdown.options[i] == null ? null : localeDropdown.options[i].text;
            string resolvedCode = ResolveLocaleCodeForDropdownIndex(localesProvider.Locales, optionLabel, i);
            dropdownLocaleCodes.Add(resolvedCode);
        }

        if (dropdownLocaleCodes.Count == 0)
        {
            BuildLocaleCodeCacheFromSupportedOrder();
        }
    }

    /// <summary>
    /// Tries the label first, then the supported code at the same position, then English; an empty
    /// string is returned when none resolve, keeping the cache aligned with the options.
    /// </summary>
    private static string ResolveLocaleCodeForDropdownIndex(IList<Locale> locales, string optionLabel, int optionIndex)
    {
        string matchedByLabel = FindLocaleCodeByOptionLabel(locales, optionLabel);
        if (!string.IsNullOrWhiteSpace(matchedByLabel))
        {
            return matchedByLabel;
        }

        if (optionIndex >= 0 && optionIndex < SupportedLocaleCodesInOrder.Length)
        {
            Locale matchedByOrder = FindLocaleByPrefix(locales, SupportedLocaleCodesInOrder[optionIndex]);
            if (matchedByOrder != null)
            {
                return NormalizeLocaleCode(matchedByOrder.Identifier.Code);
            }
        }

        Locale englishFallback = FindLocaleByPrefix(locales, "en");
        if (englishFallback != null)
        {
            return NormalizeLocaleCode(englishFallback.Identifier.Code);
        }

        return string.Empty;
    }

    private void BuildLocaleCodeCacheFromSupportedOrder()
    {
        dropdownLocaleCodes.Clear();

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider == null || localesProvider.Locales == null)
        {
            return;
        }

        for (int i = 0; i < SupportedLocaleCodesInOrder.Length; i++)
        {
            Locale locale = FindLocaleByPrefix(localesProvider.Locales, SupportedLocaleCodesInOrder[i]);
            if (locale == null)
            {
                continue;
            }

            string normalizedCode = NormalizeLocaleCode(locale.Identifier.Code);
            if (dropdownLocaleCodes.Any(savedCode => savedCode.Equals(normalizedCode, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            dropdownLocaleCodes.Add(normalizedCode);
        }
    }

    /// <summary>
    /// The first locale, in provider order, that passes any of four tests wins: its display label,
    /// its LocaleName, its code, or a known alias, all compared after NormalizeLabel.
    /// </summary>
    private static string FindLocaleCodeByOptionLabel(IList<Locale> locales, string optionLabel)
    {
        if (locales == null || string.IsNullOrWhiteSpace(optionLabel))
        {
            return null;
        }

        string normalizedOptionLabel = NormalizeLabel(optionLabel);

        for (int i = 0; i < locales.Count; i++)
        {
            Locale locale = locales[i];
            if (locale == null || string.IsNullOrWhiteSpace(locale.Identifier.Code))
            {
                continue;
            }

            string normalizedCode = NormalizeLocaleCode(locale.Identifier.Code);

            string displayLabel = GetLanguageDisplayLabel(normalizedCode, locale.LocaleName);

            if (NormalizeLabel(displayLabel) == normalizedOptionLabel)
            {
                return normalizedCode;
            }

            if (!string.IsNullOrWhiteSpace(locale.LocaleName) &&
                NormalizeLabel(locale.LocaleName) == normalizedOptionLabel)
            {
                return normalizedCode;
            }

            if (NormalizeLabel(normalizedCode) == normalizedOptionLabel)
            {
                return normalizedCode;
            }

            if (MatchesKnownAlias(normalizedCode, normalizedOptionLabel))
            {
                return normalizedCode;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts extra label spellings for five codes only; every other code returns false.
    /// </summary>
    private static bool MatchesKnownAlias(string code, string normalizedLabel)
    {
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(normalizedLabel))
        {
            return false;
        }

        if (code.Equals("zh-cn", System.StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLabel == NormalizeLabel("简体中文");
        }

        if (code.Equals("zh-tw", System.StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLabel == NormalizeLabel("繁體中文");
        }

        if (code.Equals("ru", System.StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLabel == NormalizeLabel("русский");
        }

        if (code.Equals("es-bo", System.StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLabel == NormalizeLabel("Spanish - Latin America") ||
                   normalizedLabel == NormalizeLabel("Español (Latinoamérica)");
        }

        if (code.Equals("es-es", System.StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLabel == NormalizeLabel("Español (España)");
        }

        return false;
    }

    /// <summary>
    /// Lower-cases and drops whitespace, hyphens, underscores, parentheses and dots, so "Portuguese
    /// (Brazil)" and "portuguese-brazil" both become "portuguesebrazil".
    /// </summary>
    private static string NormalizeLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string lowered = value.Trim().ToLowerInvariant();
        char[] chars = lowered.ToCharArray();
        List<char> normalized = new List<char>(chars.Length);

        for (int i = 0; i < chars.Length; i++)
        {
            char current = chars[i];
            if (char.IsWhiteSpace(current) || current == '-' || current == '_' || current == '(' || current == ')' || current == '.')
            {
                continue;
            }

            normalized.Add(current);
        }

        return new string(normalized.ToArray());
    }

    /// <summary>
    /// Exact code match first, then the first locale whose code starts with the language part; for
    /// "es-mx" with no exact locale, "es" matches whichever "es-" locale comes first in the list.
    /// </summary>
    private static Locale FindLocaleByPrefix(IList<Locale> locales, string prefix)
    {
        if (locales == null)
        {
            return null;
        }

        string normalizedPrefix = NormalizeLocaleCode(prefix);
        if (string.IsNullOrWhiteSpace(normalizedPrefix))
        {
            return null;
        }

        Locale exactMatch = locales.FirstOrDefault(locale =>
            locale != null && !string.IsNullOrWhiteSpace(locale.Identifier.Code) &&
            NormalizeLocaleCode(locale.Identifier.Code).Equals(normalizedPrefix, System.StringComparison.OrdinalIgnoreCase));
        if (exactMatch != null)
        {
            return exactMatch;
        }

        string fallbackPrefix = ExtractLocalePrefix(normalizedPrefix);
        if (string.IsNullOrWhiteSpace(fallbackPrefix))
        {
            return null;
        }

        return locales.FirstOrDefault(locale =>
            locale != null && !string.IsNullOrWhiteSpace(locale.Identifier.Code) &&
            NormalizeLocaleCode(locale.Identifier.Code).StartsWith(fallbackPrefix, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null for blank input, which callers treat as no match.
    /// </summary>
    private static string NormalizeLocaleCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        return code.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns the text before the first hyphen, "zh-tw" giving "zh"; a code with no hyphen, or one
    /// starting with a hyphen, is returned whole.
    /// </summary>
    private static string ExtractLocalePrefix(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        string normalized = NormalizeLocaleCode(code);
        int hyphenIndex = normalized.IndexOf('-');
        if (hyphenIndex <= 0)
        {
            return normalized;
        }

        return normalized.Substring(0, hyphenIndex);
    }

    /// <summary>
    /// The 16 supported codes get fixed labels; any other code shows the locale's LocaleName, or
    /// the upper-cased code when that is blank, "nl" giving "NL".
    /// </summary>
    private static string GetLanguageDisplayLabel(string code, string localeName)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.IsNullOrWhiteSpace(localeName) ? "English" : localeName;
        }

        string normalizedCode = NormalizeLocaleCode(code);

        if (normalizedCode.Equals("zh-cn", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Chinese (Simplified)";
        }

        if (normalizedCode.Equals("zh-tw", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Chinese (Traditional)";
        }

        if (normalizedCode.Equals("cs", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Czech";
        }

        if (normalizedCode.Equals("en", System.StringComparison.OrdinalIgnoreCase))
        {
            return "English";
        }

        if (normalizedCode.Equals("fr", System.StringComparison.OrdinalIgnoreCase))
        {
            return "French";
        }

        if (normalizedCode.Equals("de", System.StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        if (normalizedCode.Equals("it", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Italian";
        }

        if (normalizedCode.Equals("ja", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Japanese";
        }

        if (normalizedCode.Equals("ko", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Korean";
        }

        if (normalizedCode.Equals("pl", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Polish";
        }

        if (normalizedCode.Equals("pt-br", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Portuguese (Brazil)";
        }

        if (normalizedCode.Equals("pt-pt", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Portuguese (Portugal)";
        }

        if (normalizedCode.Equals("ru", System.StringComparison.OrdinalIgnoreCase))
        {
            return "русский";
        }

        if (normalizedCode.Equals("es-bo", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Spanish - Latin America";
        }

        if (normalizedCode.Equals("es-es", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Spanish (Spain)";
        }

        if (normalizedCode.Equals("tr", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Turkish";
        }

        return string.IsNullOrWhiteSpace(localeName) ? normalizedCode.ToUpperInvariant() : localeName;
    }

    /// <summary>
    /// Blank values are ignored; PlayerPrefs.Save writes the value to disk at once rather than
    /// waiting for application quit.
    /// </summary>
    private void SaveLocalePrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return;
        }

        PlayerPrefs.SetString(LocalePrefKey, prefix);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Always returns "en" as written, so the Steam path resolves to English.
    /// </summary>
    private string ResolveLocalePrefixFromSteamLanguage()
    {
        return "en";
    }

    /// <summary>
    /// Always returns false as written; InitializeAndSync and the wait loop branch on this result.
    /// </summary>
    private bool IsSteamInitialized()
    {
        return false;
    }
}
