// Stand-in for Unity Localization: LocalizedString, table references and persistent variables, with a small smart-string formatter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        /// <summary>
        /// Holds only a collection name; Unity's TableReference can also name a table by its GUID,
        /// which this stub cannot.
        /// </summary>
        [SerializeField] string m_TableCollectionName;
        public TableReference(string tableCollectionName) { m_TableCollectionName = tableCollectionName; }
        public string TableCollectionName => m_TableCollectionName;
        public static implicit operator TableReference(string name) => new TableReference(name);
    }

    [Serializable]
    public struct TableEntryReference
    {
        /// <summary>
        /// Holds only a string key; Unity's TableEntryReference can also refer to an entry by its
        /// numeric key id.
        /// </summary>
        [SerializeField] string m_Key;
        public TableEntryReference(string key) { m_Key = key; }
        public string Key => m_Key;
        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);
    }
}

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    public interface IVariable { object GetSourceValue(); }

    public interface IVariableValueChanged : IVariable { event Action<IVariable> ValueChanged; }

    [Serializable]
    public class Variable<T> : IVariableValueChanged
    {
        [SerializeField] T m_Value;
        public event Action<IVariable> ValueChanged;
        public T Value
        {
            get => m_Value;
            set { if (EqualityComparer<T>.Default.Equals(m_Value, value)) return; m_Value = value; ValueChanged?.Invoke(this); }
        }
        public object GetSourceValue() => m_Value;
    }

    [Serializable] public class IntVariable : Variable<int> { }
    [Serializable] public class StringVariable : Variable<string> { }
    [Serializable] public class BoolVariable : Variable<bool> { }
}

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;
        [NonSerialized] Dictionary<string, IVariable> variables;
        [NonSerialized] ChangeHandler handlers;

        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { m_TableReference = tableReference; m_TableEntryReference = entryReference; }

        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName) || string.IsNullOrEmpty(m_TableEntryReference.Key);
        public IList<object> Arguments { get; set; }

        public IVariable this[string name]
        {
            get => variables != null && variables.TryGetValue(name, out var v) ? v : null;
            set
            {
                variables ??= new Dictionary<string, IVariable>();
                if (variables.TryGetValue(name, out var old) && old is IVariableValueChanged o) o.ValueChanged -= OnVariableChanged;
                variables[name] = value;
                if (value is IVariableValueChanged n) n.ValueChanged += OnVariableChanged;
                RefreshString();
            }
        }

        // Fires with the current text when subscribed, on locale change, on variable change and on RefreshString.
        public event ChangeHandler StringChanged
        {
            add
            {
                // The new handler is called synchronously with the current text before add
                // returns. In Unity the first call can come later, once the string table has
                // finished loading asynchronously.
                LocalizationSettings.live.Add(this);
                handlers += value;
                value(GetLocalizedString());
            }
            remove
            {
                handlers -= value;
                if (handlers == null) LocalizationSettings.live.Remove(this);
            }
        }

        void OnVariableChanged(IVariable _) => RefreshString();

        public bool RefreshString()
        {
            if (handlers == null) return false;
            handlers(GetLocalizedString());
            return true;
        }

        public string GetLocalizedString() => Resolve(Arguments);
        public string GetLocalizedString(params object[] arguments) => Resolve(arguments);

        string Resolve(IList<object> args)
        {
            string table = m_TableReference.TableCollectionName, key = m_TableEntryReference.Key;
            string text = LocalizationSettings.Lookup(table, key);
            return text == null ? $"No translation found for '{key}' in {table}" : SmartText.Format(text, variables, args);
        }
    }

    // {0} / {name} / {0.member} placeholders from arguments, persistent variables, or argument members (property, field, dictionary key);
    // {x:fmt} applies a .NET format; {x:plural:one|other} and {x:cond:yes|no} pick an option by value.
    static class SmartText
    {
        public static string Format(string text, IDictionary<string, IVariable> vars, IList<object> args)
        {
            if (text.IndexOf('{') < 0) return text;
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int end = text[i] == '{' ? Matching(text, i) : -1;
                if (end < 0) { sb.Append(text[i]); continue; }
                string token = text.Substring(i + 1, end - i - 1);
                int colon = token.IndexOf(':');
                string sel = (colon < 0 ? token : token.Substring(0, colon)).Trim(), fmt = colon < 0 ? null : token.Substring(colon + 1);
                if (TryResolve(sel, vars, args, out object v)) sb.Append(Apply(v, fmt, vars, args));
                else sb.Append(text, i, end - i + 1);
                i = end;
            }
            return sb.ToString();
        }

        static int Matching(string s, int open)
        {
            for (int i = open + 1, depth = 1; i < s.Length; i++)
                if (s[i] == '{') depth++;
                else if (s[i] == '}' && --depth == 0) return i;
            return -1;
        }

        static string Apply(object v, string fmt, IDictionary<string, IVariable> vars, IList<object> args)
        {
            if (fmt != null && fmt.IndexOf('|') >= 0)
            {
                int c = fmt.IndexOf(':');
                var opts = (c >= 0 && c < fmt.IndexOf('|') ? fmt.Substring(c + 1) : fmt).Split('|');
                // Plural and conditional both choose from at most the first two options. The first
                // is picked when the value is true or converts to exactly 1, and the second
                // otherwise. SmartFormat's plural formatter instead chooses by the locale's plural
                // rules and can use more than two forms.
                int pick = v is bool b ? (b ? 0 : 1) : (IsOne(v) ? 0 : 1);
                return Format(opts[Math.Min(pick, opts.Length - 1)], vars, args);
            }
            // Formatting here always uses the invariant culture, whereas Unity Localization
            // formats values with the selected locale's culture.
            if (fmt != null && v is IFormattable f) return f.ToString(fmt, CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static bool IsOne(object v)
        {
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture) == 1; } catch { return false; }
        }

        static bool TryResolve(string sel, IDictionary<string, IVariable> vars, IList<object> args, out object v)
        {
            var parts = sel.Split('.');
            bool found = false;
            v = null;
            if (int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int idx)) { if (args != null && idx < args.Count) { v = args[idx]; found = true; } }
            else if (vars != null && vars.TryGetValue(parts[0], out var iv)) { v = iv; found = true; }
            else if (args != null) foreach (var a in args) if (TryMember(a, parts[0], out v)) { found = true; break; }
            for (int k = 1; found && k < parts.Length; k++) found = TryMember(v, parts[k], out v);
            if (v is IVariable var) v = var.GetSourceValue();
            return found;
        }

        static bool TryMember(object o, string name, out object v)
        {
            v = null;
            if (o is IVariable iv) o = iv.GetSourceValue();
            if (o == null) return false;
            if (o is IDictionary d) { if (!d.Contains(name)) return false; v = d[name]; return true; }
            if (o is IReadOnlyDictionary<string, object> rd) return rd.TryGetValue(name, out v);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var t = o.GetType();
            var p = t.GetProperty(name, flags);
            if (p != null && p.GetIndexParameters().Length == 0) { v = p.GetValue(o); return true; }
            var fi = t.GetField(name, flags);
            if (fi != null) { v = fi.GetValue(o); return true; }
            return false;
        }
    }
}
