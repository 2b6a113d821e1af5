// Stand-in for Unity's Input System: InputAction with bindings evaluated against the device state each frame, maps, assets and references.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    internal enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        // "<Keyboard>/space" -> "Space [Keyboard]" ("Space" with OmitDevice).
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string p = path.TrimStart('/');
            int slash = p.IndexOf('/');
            if (slash < 0) return p;
            string device = p.Substring(0, slash).Trim('<', '>'), name = InputSystem.Resolve(path).FirstOrDefault()?.displayName ?? InputControl.Humanize(p.Substring(slash + 1).Replace("/", " "));
            return (options & HumanReadableStringOptions.OmitDevice) != 0 ? name : $"{name} [{device}]";
        }
    }

    public class InputAction
    {
        readonly List<InputBinding> list = new List<InputBinding>();
        object value;
        bool pressed;
        int pressFrame = -1;

        /// <summary>
        /// The interactions and processors arguments are ignored here, as in AddBinding and
        /// AddCompositeBinding.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(list);
        public bool enabled { get; private set; }
        InputActionPhase phase;
        public InputControl activeControl { get; private set; }

        public event Action<CallbackContext> started, performed, canceled;

        public bool WasPressedThisFrame() => enabled && pressFrame == Time.frameCount;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;

        /// <summary>
        /// Interactions and processors are dropped and the returned BindingSyntax has no members,
        /// so a binding always behaves as the default interaction with raw values; Unity applies
        /// both to the binding.
        /// </summary>
        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            list.Add(new InputBinding { path = path, groups = groups });
            return new BindingSyntax();
        }

        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            list.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var b = list[bindingIndex];
            b.overridePath = path;
            list[bindingIndex] = b;
        }

        public void RemoveBindingOverride(int bindingIndex) => ApplyBindingOverride(bindingIndex, null);

        public string GetBindingDisplayString(int bindingIndex)
        {
            if (!list[bindingIndex].isComposite)
                return InputControlPath.ToHumanReadableString(list[bindingIndex].effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < list.Count && list[i].isPartOfComposite; i++) parts.Add(GetBindingDisplayString(i));
            return string.Join("/", parts);
        }

        public void Enable()
        {
            if (enabled) return;
            InputSystem.EnsureInitialized();
            enabled = true;
            phase = InputActionPhase.Waiting;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            bool active = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            InputSystem.enabledActions.Remove(this);
            value = null;
            pressed = false;
            if (active) Fire(canceled, InputActionPhase.Canceled);
            enabled = false;
            phase = InputActionPhase.Disabled;
            activeControl = null;
        }

        // The binding (or composite) with the largest actuation drives the action, as in Unity's conflict resolution.
        internal void Evaluate()
        {
            float best = 0f;
            object bestValue = null;
            InputControl bestControl = null;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isPartOfComposite) continue;
                if (b.isComposite)
                {
                    Vector2 v = Vector2.zero;
                    InputControl first = null;
                    for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++)
                        foreach (var c in InputSystem.Resolve(list[j].effectivePath))
                        {
                            float a = c.Magnitude;
                            if (a <= 0f) continue;
                            first ??= c;
                            switch (list[j].name?.ToLowerInvariant())
                            {
                                case "up": v.y += a; break;
                                case "down": v.y -= a; break;
                                case "left": case "negative": v.x -= a; break;
                                case "right": case "positive": v.x += a; break;
                            }
                        }
                    bool axis = string.Equals(b.path, "1DAxis", StringComparison.OrdinalIgnoreCase) || string.Equals(b.path, "Axis", StringComparison.OrdinalIgnoreCase);
                    float mag = axis ? Math.Abs(v.x) : v.magnitude;
                    if (first != null && mag > best) { best = mag; bestControl = first; bestValue = axis ? (object)v.x : v.normalized; }
                    continue;
                }
                foreach (var c in InputSystem.Resolve(b.effectivePath))
                {
                    float a = c.Magnitude;
                    if (a > best) { best = a; bestControl = c; bestValue = c.Value; }
                }
            }

            int frame = Time.frameCount;
            bool nowPressed = best >= 0.5f;
            if (nowPressed && !pressed) pressFrame = frame;
            pressed = nowPressed;
            bool active = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;

            if (type == InputActionType.Button)
            {
                if (nowPressed && !active)
                {
                    value = best; activeControl = bestControl;
                    Fire(started, InputActionPhase.Started);
                    Fire(performed, InputActionPhase.Performed);
                }
                else if (!nowPressed && active) { value = null; Fire(canceled, InputActionPhase.Canceled); phase = InputActionPhase.Waiting; }
                else if (active) value = best;
                return;
            }

            // PassThrough actions here go through the same largest-actuation pick as Value
            // actions, whereas Unity's pass-through actions skip conflict resolution and perform
            // for each change of any bound control.
            if (best > 0f)
            {
                bool changed = !active || !Equals(bestValue, value);
                value = bestValue; activeControl = bestControl;
                if (!active && type == InputActionType.Value) Fire(started, InputActionPhase.Started);
                if (changed) Fire(performed, InputActionPhase.Performed);
            }
            else if (active)
            {
                value = null;
                Fire(canceled, InputActionPhase.Canceled);
                phase = InputActionPhase.Waiting;
            }
        }

        void Fire(Action<CallbackContext> handlers, InputActionPhase newPhase)
        {
            phase = newPhase;
            if (handlers == null) return;
            var ctx = new CallbackContext(this, activeControl);
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(ctx); }
                catch (Exception e) { Engine.Exceptions.Add(e); Debug.LogException(e); }
            }
        }

        public readonly struct CallbackContext
        {
            readonly InputAction action;
            internal CallbackContext(InputAction action, InputControl control) { this.action = action; this.control = control; }
            public InputControl control { get; }
            public TValue ReadValue<TValue>() where TValue : struct => action != null ? action.ReadValue<TValue>() : default;
        }

        public readonly struct BindingSyntax { }

        public readonly struct CompositeSyntax
        {
            readonly InputAction action;
            internal CompositeSyntax(InputAction action) { this.action = action; }
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                action.list.Add(new InputBinding { name = name, path = binding, groups = groups, isPartOfComposite = true });
                return this;
            }
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> list = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputAction FindAction(string actionName) => list.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
        public InputAction AddAction(string actionName, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(actionName, type, binding);
            list.Add(a);
            return a;
        }
    }

    // Stand-in control (as in Unity's setup API): asset.AddActionMap(name).AddAction(name, type, binding).
    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();
        public InputActionMap AddActionMap(string mapName) { var m = new InputActionMap(mapName); maps.Add(m); return m; }
        // "Map/Action" or just "Action" (first map that has it).
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are matched, whereas Unity's FindAction also accepts an action's ID.
            int slash = actionNameOrId.IndexOf('/');
            InputAction found = slash >= 0
                ? maps.Find(m => string.Equals(m.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase))?.FindAction(actionNameOrId.Substring(slash + 1))
                : maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            return found ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}'") : null);
        }
    }

    // Stand-in control: InputActionReference.Create(action).
    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.action = action;
            r.name = action?.name;
            return r;
        }
    }
}
