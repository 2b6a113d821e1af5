/*
 * Forwards animation event calls from this object to script components on a target transform,
 * which is the explicit target field if set or else the nearest parent Unit, by finding methods
 * whose name matches the event string through reflection. OnAnimEvent invokes matching methods
 * that take no parameters. OnAnimEventData parses a "Name:number" string, invokes matching methods
 * that take one int, and falls back to OnAnimEvent when the string has no usable number. Method
 * lookups are cached by component type and name in a static dictionary shared by every router
 * instance.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Маршрутизатор событий анимаций.
/// <para>
/// Назначается на дочерний объект (обычно с Animator) и пересылает события,
/// вызванные через Animation Events, компонентам цели: объекта из поля
/// <c>target</c> или ближайшего родительского <c>Unit</c>.
/// </para>
/// </summary>
/// <remarks>
/// 1. Для событий без параметров используйте `OnAnimEvent` со строкой — именем метода.
/// 2. Для событий с целым параметром используйте `OnAnimEventData` в формате «Имя:число».
/// </remarks>
public class AnimationEventRouter : MonoBehaviour
{
    [Tooltip("Необязательная явная цель. Если не задано – берётся родительский объект.")]
    public Component target;

    /// <summary>
    /// Two-level cache from component type, then method name, to every instance method of that
    /// name, overloads included; empty lists are stored too, so a name that matches nothing is not
    /// scanned again.
    /// </summary>
    private static readonly Dictionary<System.Type, Dictionary<string, List<MethodInfo>>> methodCache
        = new();

    private static List<MethodInfo> GetCandidateMethods(System.Type type, string methodName)
    {
        if (!methodCache.TryGetValue(type, out var byMethodName))
        {
            byMethodName = new Dictionary<string, List<MethodInfo>>();
            methodCache[type] = byMethodName;
        }

        if (!byMethodName.TryGetValue(methodName, out var candidates))
        {
            // The scan runs once per type and name pair; callers then filter the list by parameter
            // shape.
            var allMethods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            candidates = new List<MethodInfo>(4);
            for (int i = 0; i < allMethods.Length; i++)
            {
                var method = allMethods[i];
                if (method.Name == methodName)
                    candidates.Add(method);
            }

            byMethodName[methodName] = candidates;
        }

        return candidates;
    }

    private Transform ResolveTarget()
    {
        // An assigned target takes priority; Unity's bool check also treats a destroyed component
        // as unset.
        if (target) return target.transform;

        // Otherwise search upward from this object; with no Unit found the result is null and both
        // handlers return without doing anything.
        var unit = GetComponentInParent<Unit>();
        return unit != null ? unit.transform : null;
    }

    /* ----------------------------------------------------------
     *  Метод, который будет вызываться из Animation Event
     * ---------------------------------------------------------*/
    public void OnAnimEvent(string eventName)
    {
        if (string.IsNullOrEmpty(eventName)) return;

        // ------------------------------------------------------------------
        // Пересылка через рефлексию: ищем у компонентов цели методы
        // с именем из параметра события и вызываем те, что без параметров.
        // ------------------------------------------------------------------
        var targetTransform = ResolveTarget();
        if (!targetTransform) return;

        // Every MonoBehaviour on the target is checked, so the same method name on two components
        // fires on both.
        var components = targetTransform.GetComponents<MonoBehaviour>();
        foreach (var comp in components)
        {
            var candidateMethods = GetCandidateMethods(comp.GetType(), eventName);
            if (candidateMethods.Count == 0) continue;

            for (int index = 0; index < candidateMethods.Count; index++)
            {
                var method = candidateMethods[index];
                if (method.GetParameters().Length == 0)
                    method.Invoke(comp, null);
            }
        }
    }

    public void OnAnimEventData(string data)
    {
        if (string.IsNullOrEmpty(data)) return;

        // LastIndexOf takes the number after the final colon: "Hit:2" gives "Hit" and 2, and
        // "A:B:3" gives "A:B" and 3.
        int splitIndex = data.LastIndexOf(':');
        // No colon (-1), a colon at index 0 (empty name) or a colon as the last character (empty
        // number) sends the whole string to OnAnimEvent, so "Hit:" looks for methods named "Hit:".
        if (splitIndex <= 0 || splitIndex >= data.Length - 1)
        {
            // Fallback: поддержка обычных событий и совместимости.
            OnAnimEvent(data);
            return;
        }

        string eventName = data.Substring(0, splitIndex);
        // A non-numeric suffix is dropped: "Hit:x" calls the parameterless Hit methods.
        if (!int.TryParse(data.Substring(splitIndex + 1), out int intValue))
        {
            OnAnimEvent(eventName);
            return;
        }

        var targetTransform = ResolveTarget();
        if (!targetTransform) return;

        var components = targetTransform.GetComponents<MonoBehaviour>();
        foreach (var comp in components)
        {
            var type = comp.GetType();
            var candidateMethods = GetCandidateMethods(type, eventName);
            if (candidateMethods.Count == 0) continue;

            for (int i = 0; i < candidateMethods.Count; i++)
            {
                var method = candidateMethods[i];
                var parameters = method.GetParameters();
                try
                {
                    // An int overload receives the parsed value, and continue skips the
                    // parameterless check for that method.
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(int))
                    {
                        method.Invoke(comp, new object[] { intValue });
                        continue;
                    }

                    // A parameterless method of the same name runs only when the value is 0, so
                    // "Hit:0" calls both Hit() and Hit(0), while "Hit:5" calls only Hit(5).
                    if (parameters.Length == 0 && intValue == 0)
                    {
                        method.Invoke(comp, null);
                    }
                }
                catch (System.Exception ex)
                {
                    // The failure is logged and the loop moves on to the next method and
                    // component.
                    Debug.LogWarning($"[AnimationEventRouter] {type.Name}.{eventName} invocation error: {ex.Message}");
                }
            }
        }
    }
}
