// Stand-in for Unity's Instantiate: clones a template with its children, components and serialized field values,
// pointing references inside the template at their clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                Engine.AwakeAsset(copy);
                return copy;
            }
            if (!(original is GameObject) && !(original is Component))
            {
                Object plain = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, plain, new Dictionary<Object, Object>());
                plain.name = original.name + "(Clone)";
                return plain;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            SceneData scene = parent != null ? parent.gameObject.sceneData : Engine.ActiveSceneData();
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, null, scene, map);
            clone.name = source.name + "(Clone)";
            if (parent != null)
            {
                clone.transform.SetParentRaw(parent);
                if (worldPositionStays)
                {
                    clone.transform.position = source.transform.position;
                    clone.transform.rotation = source.transform.rotation;
                }
            }
            else scene?.roots.Add(clone);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, SceneData scene, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, (SceneData)null) { tag = source.tag, layer = source.layer };
            go.sceneData = scene;
            go.SetActiveRaw(source.activeSelf);
            map[source] = go;
            Transform st = source.transform;
            if (st.GetType() != typeof(Transform))
            {
                Transform replacement = (Transform)Activator.CreateInstance(st.GetType(), true);
                replacement.gameObjectRef = go;
                go.components[0] = replacement;
                CopyFields(st, replacement, map);
            }
            Transform t = go.transform;
            map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (parent != null) t.SetParentRaw(parent);
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObjectRef = go;
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledRaw(b.enabled);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children) CloneTree(child.gameObject, t, scene, map);
            return go;
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    bool marked = f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
                    if ((f.IsPublic || marked) && Serializable(f.FieldType, f.IsDefined(typeof(SerializeReference), true))) list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        internal static bool Serializable(Type type, bool byReference = false)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            // Only the outer level is checked, so a jagged array or a list of lists counts as
            // serializable here, while Unity serializes neither.
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(type) || (type.Namespace ?? "").StartsWith("System")) return false;
            if (byReference) return true;
            return !type.IsAbstract && !type.IsInterface && type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null array, list or [Serializable] class field stays null in the clone;
                // Unity's serializer fills such a by-value field with an empty collection or a new
                // instance, leaving only [SerializeReference] fields null.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CloneValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CloneValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || !type.IsDefined(typeof(SerializableAttribute), false) || (type.Namespace ?? "").StartsWith("System")) return value;
            // Each occurrence gets its own copy, so two [SerializeReference] fields that shared
            // one object point at two separate copies afterwards; Unity keeps such sharing within
            // one object.
            object copy = type.IsValueType ? value : (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type));
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
