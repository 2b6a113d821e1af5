// Stand-in for Unity's legacy input manager (UnityEngine.Input, KeyCode), read from the Input System stand-in devices.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1,
    }

    public static class Input
    {
        public static Vector3 mousePosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;

        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;
        /// <summary>
        /// Only buttons 0 and 1 map to a control, so 2, the middle button in Unity, and any other
        /// number give false here.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;

        // Only the axis src reads: Mouse ScrollWheel, 0.1 per 120-unit notch of Mouse.current.scroll.
        public static float GetAxis(string axisName)
        {
            if (axisName != "Mouse ScrollWheel") throw new ArgumentException($"Input Axis {axisName} is not setup.");
            return Mouse.current != null ? Mouse.current.scroll.ReadValue().y / 1200f : 0f;
        }

        static ButtonControl MouseButton(int button)
        {
            var m = Mouse.current;
            return m == null ? null : button == 0 ? m.leftButton : button == 1 ? m.rightButton : null;
        }

        // Same key on Keyboard.current (KeyCode names mapped to Key names).
        static ButtonControl Control(KeyCode code)
        {
            if (code == KeyCode.Mouse0 || code == KeyCode.Mouse1) return MouseButton(code - KeyCode.Mouse0);
            var kb = Keyboard.current;
            if (kb == null) return null;
            string n = code.ToString();
            n = n.StartsWith("Alpha") ? "Digit" + n.Substring(5) : n.StartsWith("Keypad") ? "Numpad" + n.Substring(6)
                : n switch { "Return" => "Enter", "BackQuote" => "Backquote", "LeftControl" => "LeftCtrl", "RightControl" => "RightCtrl", _ => n };
            return Enum.TryParse(n, out Key key) && key != Key.None ? kb[key] : null;
        }
    }
}
