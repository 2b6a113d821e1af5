// Stand-in for Unity's immediate-mode GUI: nothing is drawn; a button returns true once after the host or a test clicks its label.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        private static readonly HashSet<string> clicked = new HashSet<string>();
        /// <summary>Stand-in control: the next GUILayout.Button with this text reports a click.</summary>
        public static void Click(string text) => clicked.Add(text);
        internal static void Clear() => clicked.Clear();

        public static bool Button(string text, params GUILayoutOption[] options) => clicked.Remove(text);
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }

    public class MissingReferenceException : System.Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public readonly struct EntityId
    {
        private readonly int id;
        internal EntityId(int id) { this.id = id; }
        public override string ToString() => id.ToString();
    }
}
