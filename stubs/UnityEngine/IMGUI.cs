// Stand-in for the game engine (UnityEngine): the immediate-mode GUI a settings drawer draws with.
// Nothing is drawn; each Toggle and Button is recorded, and the host can press one by its text.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        private static string _press;

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>For the host: each Toggle and Button drawn, with the state it showed (a Button
        /// shows false), until the host clears the list.</summary>
        public static readonly List<(string Text, bool On)> Drawn = new List<(string Text, bool On)>();

        /// <summary>For the host: the next Toggle or Button drawn with this text comes back clicked.</summary>
        public static void Press(string text) => _press = text;

        internal static bool Draw(string text, bool on)
        {
            Drawn.Add((text, on));
            if (text != _press)
                return false;
            _press = null;
            return true;
        }

        internal static void Clear()
        {
            _press = null;
            Drawn.Clear();
        }
    }

    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        /// <summary>Returns the toggle's state after this draw: flipped when clicked.</summary>
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text, value) ? !value : value;

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Draw(text, false);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
