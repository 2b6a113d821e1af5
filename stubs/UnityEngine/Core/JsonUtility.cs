// Stand-in for UnityEngine.JsonUtility: the fields Unity serializes (public and [SerializeField]) to and from JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            StringBuilder sb = new StringBuilder();
            WriteObject(sb, obj);
            return prettyPrint ? JsonSerializer.Serialize(JsonDocument.Parse(sb.ToString()).RootElement, new JsonSerializerOptions { WriteIndented = true }) : sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // This stub creates any type here, including MonoBehaviour and ScriptableObject types,
            // which Unity's FromJson refuses with an ArgumentException, leaving them to
            // FromJsonOverwrite.
            object obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        private static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Cloner.SerializedFields(obj.GetType()))
            {
                // Fields holding a UnityEngine.Object are left out of the JSON here and are also
                // skipped when reading, while Unity writes such a reference as an object holding
                // its instance ID.
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonSerializer.Serialize(f.Name)).Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type)
        {
            if (type == typeof(string)) sb.Append(JsonSerializer.Serialize((string)value ?? ""));
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is IList list)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteValue(sb, list[i], element);
                }
                sb.Append(']');
            }
            else if (value == null) sb.Append(type.IsArray || type.IsGenericType ? "[]" : "{}");
            else WriteObject(sb, value);
        }

        private static void ReadInto(JsonElement element, object target)
        {
            if (element.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in Cloner.SerializedFields(target.GetType()))
                if (element.TryGetProperty(f.Name, out JsonElement value) && !typeof(Object).IsAssignableFrom(f.FieldType))
                    f.SetValue(target, ReadValue(value, f.FieldType, f.GetValue(target)));
        }

        private static object ReadValue(JsonElement e, Type type, object existing)
        {
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0);
            if (type.IsPrimitive) return Convert.ChangeType(e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0, type, CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                List<object> items = new List<object>();
                if (e.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in e.EnumerateArray()) items.Add(ReadValue(item, elementType, null));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object obj = existing ?? Activator.CreateInstance(type, true);
            ReadInto(e, obj);
            return obj;
        }
    }
}
