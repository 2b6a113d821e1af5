// Stand-in for Unity Localization: LocalizationSettings, locales and string tables loaded from one JSON file.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale
    {
        public Locale(string code, string name) { Identifier = new LocaleIdentifier(code); LocaleName = name ?? code; }
        public LocaleIdentifier Identifier { get; }
        public string LocaleName { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
    }

    public sealed class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    // Stand-in control: LoadTables(json) adds the locales and entries of {"locales":["en",{"code":"ru","name":"Russian"}],"tables":{"Table":{"en":{"Key":"Text {0}"}}}}.
    // Cleared on Engine.Reset like the core's resources. The first locale is the project locale: the initial selection and the fallback for entries missing in the selected one.
    public sealed class LocalizationSettings
    {
        static Locale selected;
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        static LocalesProvider available = new LocalesProvider();
        internal static readonly HashSet<LocalizedString> live = new HashSet<LocalizedString>();

        static LocalizationSettings() { UnityEngine.StandIn.Engine.Resetting += () => { Clear(); SelectedLocaleChanged = null; live.Clear(); }; }
        LocalizationSettings() { }

        public static event Action<Locale> SelectedLocaleChanged;
        public static ILocalesProvider AvailableLocales => available;
        static Locale ProjectLocale => available.Locales.Count > 0 ? available.Locales[0] : null;
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation => AsyncOperationHandle<LocalizationSettings>.Done(null);

        public static Locale SelectedLocale
        {
            // With nothing selected this returns the first loaded locale, while Unity runs its
            // startup locale selectors, such as the system language.
            get => selected ?? ProjectLocale;
            set
            {
                if (value == SelectedLocale) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
                foreach (var s in new List<LocalizedString>(live)) s.RefreshString();
            }
        }

        public static void LoadTables(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("locales", out var locs))
                foreach (var l in locs.EnumerateArray())
                {
                    string code = l.ValueKind == JsonValueKind.String ? l.GetString() : l.GetProperty("code").GetString();
                    if (available.Locales.Exists(x => x.Identifier.Code == code)) continue;
                    available.Locales.Add(new Locale(code, l.ValueKind == JsonValueKind.Object && l.TryGetProperty("name", out var n) ? n.GetString() : null));
                }
            if (root.TryGetProperty("tables", out var tabs))
                foreach (var t in tabs.EnumerateObject())
                {
                    if (!tables.TryGetValue(t.Name, out var byLocale)) byLocale = tables[t.Name] = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in t.Value.EnumerateObject())
                    {
                        if (!byLocale.TryGetValue(l.Name, out var entries)) entries = byLocale[l.Name] = new Dictionary<string, string>();
                        foreach (var e in l.Value.EnumerateObject()) entries[e.Name] = e.Value.GetString();
                    }
                }
        }

        static void Clear() { selected = null; tables.Clear(); available = new LocalesProvider(); }

        internal static string Lookup(string table, string key)
        {
            if (table != null && key != null && tables.TryGetValue(table, out var byLocale))
                foreach (var loc in new[] { SelectedLocale, ProjectLocale })
                    if (loc != null && byLocale.TryGetValue(loc.Identifier.Code, out var entries) && entries.TryGetValue(key, out var text))
                        return text;
            return null;
        }
    }
}
