// Stand-in for Unity's Input System: controls (buttons, keys, sticks) whose state the host sets; edges are per engine frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly IList<TValue> list;
        public ReadOnlyArray(IList<TValue> list) { this.list = list; }
        public int Count => list?.Count ?? 0;
        public TValue this[int index] => list[index];
        public IEnumerator<TValue> GetEnumerator() => (list ?? Array.Empty<TValue>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        // Number of input updates run (one per engine frame).
        public static uint updateCount { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + name;
        internal virtual float Magnitude => 0f;
        internal virtual object Value => null;
        internal virtual void Flush() { }
        public override string ToString() => path;

        internal static string Humanize(string n)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (i == 0) c = char.ToUpperInvariant(c);
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(n[i - 1]) && n.Length > 3)) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        internal override object Value => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Stand-in control: Press()/Release() take effect at the start of the next engine frame (as Unity queues input events),
    // so wasPressedThisFrame/wasReleasedThisFrame are true during that frame.
    public class ButtonControl : InputControl<float>
    {
        bool target, state, pendingPress, pendingRelease;
        int pressFrame = -1, releaseFrame = -1;
        public bool isPressed => state;
        /// <summary>
        /// Edges are matched to Time.frameCount and are set only in Flush; Unity compares against
        /// its input update count, which matches the frame only when input updates once per frame.
        /// </summary>
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;
        public override float ReadValue() => state ? 1f : 0f;
        internal override float Magnitude => ReadValue();

        public void Press() { if (!target) pendingPress = true; target = true; }
        public void Release() { if (target) pendingRelease = true; target = false; }
        internal override void Flush()
        {
            if (pendingPress) pressFrame = Time.frameCount;
            if (pendingRelease) releaseFrame = Time.frameCount;
            state = target;
            pendingPress = pendingRelease = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    // Stand-in control: Set(v). Sticks and position hold the value; delta and scroll add up what is set and show it for one frame.
    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 value, pending;
        internal bool perFrame;
        public override Vector2 ReadValue() => value;
        internal override float Magnitude => ReadValue().magnitude;
        public void Set(Vector2 v) { if (perFrame) pending += v; else value = v; }
        internal override void Flush() { if (perFrame) { value = pending; pending = Vector2.zero; } }
    }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        /// <summary>
        /// Diagonals read as (±1, ±1) here, while Unity's dpad normalizes them to unit length,
        /// about (0.707, 0.707).
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
