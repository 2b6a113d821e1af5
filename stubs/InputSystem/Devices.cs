// Stand-in for Unity's Input System: devices (Keyboard, Mouse, Gamepad), InputSystem device list and the per-frame input update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new List<InputControl>();
        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(controls);

        protected InputDevice(string deviceName) { name = deviceName; displayName = deviceName; device = this; }

        internal T Add<T>(T control, string controlName) where T : InputControl
        {
            control.name = controlName;
            control.displayName = Humanize(controlName);
            control.device = this;
            controls.Add(control);
            return control;
        }

        internal InputControl Find(string controlPath) =>
            controls.Find(c => string.Equals(c.name, controlPath, StringComparison.OrdinalIgnoreCase));

        internal override void Flush() { foreach (var c in controls) c.Flush(); }
        /// <summary>
        /// A device becomes current here only when it is added, so pressing a key on an older
        /// keyboard leaves Keyboard.current unchanged, while in Unity a device also becomes current
        /// whenever it receives input.
        /// </summary>
        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    // Stand-in control: Press(Key) / Release(Key), or keyboard[Key].Press().
    public class Keyboard : InputDevice
    {
        static Keyboard s_current;
        public static Keyboard current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        readonly List<KeyControl> keys = new List<KeyControl>();
        public Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                keys.Add(Add(new KeyControl { keyCode = k }, n));
            }
            anyKey = Add(new ButtonControl(), "anyKey");
        }

        public ButtonControl anyKey { get; }
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
        public KeyControl this[Key key] => keys[(int)key - 1];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f1Key => this[Key.F1];

        public void Press(Key key) => this[key].Press();
        public void Release(Key key) => this[key].Release();

        internal override void Flush()
        {
            base.Flush();
            bool held = false, tapped = false;
            foreach (var k in keys) { held |= k.isPressed; tapped |= k.wasPressedThisFrame; }
            if (held || tapped) anyKey.Press();
            if (!held) anyKey.Release();
            anyKey.Flush();
        }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (s_current == this) s_current = InputSystem.Last<Keyboard>(); }
    }

    // Stand-in control: position.Set(v), delta.Set(d) / scroll.Set(s) (shown for one frame; a wheel notch is 120), leftButton.Press()...
    public class Mouse : InputDevice
    {
        static Mouse s_current;
        public static Mouse current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        public Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control { perFrame = true }, "delta");
            scroll = Add(new Vector2Control { perFrame = true }, "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (s_current == this) s_current = InputSystem.Last<Mouse>(); }
    }

    // Stand-in control: leftStick.Set(v), buttonSouth.Press(), dpad.up.Press()...; connect/disconnect with
    // InputSystem.AddDevice<Gamepad>() / InputSystem.RemoveDevice(gamepad). Motor speeds are kept for reading back.
    public class Gamepad : InputDevice
    {
        static Gamepad s_current;
        public static Gamepad current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        public Gamepad() : base("Gamepad")
        {
            leftStick = Add(new StickControl(), "leftStick");
            rightStick = Add(new StickControl(), "rightStick");
            dpad = Add(new DpadControl(), "dpad");
            dpad.up = Add(new ButtonControl(), "dpad/up");
            dpad.down = Add(new ButtonControl(), "dpad/down");
            dpad.left = Add(new ButtonControl(), "dpad/left");
            dpad.right = Add(new ButtonControl(), "dpad/right");
            buttonSouth = Add(new ButtonControl(), "buttonSouth");
            buttonEast = Add(new ButtonControl(), "buttonEast");
            buttonWest = Add(new ButtonControl(), "buttonWest");
            buttonNorth = Add(new ButtonControl(), "buttonNorth");
            leftShoulder = Add(new ButtonControl(), "leftShoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger");
            startButton = Add(new ButtonControl(), "start");
            selectButton = Add(new ButtonControl(), "select");
            leftStickButton = Add(new ButtonControl(), "leftStickPress");
            rightStickButton = Add(new ButtonControl(), "rightStickPress");
        }

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }

        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowFrequencyMotorSpeed = lowFrequency; highFrequencyMotorSpeed = highFrequency; }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (s_current == this) s_current = InputSystem.Last<Gamepad>(); }
    }

    // Stand-in control: AddDevice<T>() / RemoveDevice(d) connect and disconnect devices (raising onDeviceChange).
    // After Engine.Reset there is a keyboard and a mouse and no gamepad. Input is applied at Engine.FrameStarted.
    public static class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        static InputSystem()
        {
            Engine.FrameStarted += Update;
            Engine.Resetting += Reset;
            Reset();
        }

        internal static void EnsureInitialized() { }

        static void Reset()
        {
            onDeviceChange = null;
            devices.Clear();
            enabledActions.Clear();
            Keyboard.current = null; Mouse.current = null; Gamepad.current = null;
            InputState.updateCount = 0;
            Add(new Keyboard());
            Add(new Mouse());
        }

        static void Add(InputDevice d) { devices.Add(d); d.MakeCurrent(); }

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            Add(d);
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            // A null or unknown device is ignored silently here, while Unity throws
            // ArgumentNullException for null.
            if (!devices.Remove(device)) return;
            device.OnRemoved();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        internal static T Last<T>() where T : InputDevice
        {
            for (int i = devices.Count - 1; i >= 0; i--) if (devices[i] is T t) return t;
            return null;
        }

        // "<Gamepad>/buttonSouth" or "/Keyboard/space": that control on every connected device of that kind.
        internal static IEnumerable<InputControl> Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) yield break;
            string p = path.TrimStart('/');
            int slash = p.IndexOf('/');
            if (slash < 0) yield break;
            string layout = p.Substring(0, slash).Trim('<', '>'), control = p.Substring(slash + 1);
            foreach (var d in devices.ToArray())
            {
                // Matching is by device name, with Pointer meaning Mouse, and every device of a
                // kind shares one name here, so "/Keyboard/space" hits all keyboards; Unity gives
                // later devices names such as Keyboard1, matches layouts through inheritance, and
                // supports usages and wildcards, which this ignores.
                bool match = string.Equals(d.name, layout, StringComparison.OrdinalIgnoreCase) || (layout == "Pointer" && d is Mouse);
                var c = match ? d.Find(control) : null;
                if (c != null) yield return c;
            }
        }

        static void Update()
        {
            InputState.updateCount++;
            foreach (var d in devices.ToArray()) d.Flush();
            foreach (var a in enabledActions.ToArray()) a.Evaluate();
        }
    }
}
