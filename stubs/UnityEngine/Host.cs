// Stand-in for the game engine (UnityEngine): the frame loop and the state the host drives: time,
// screen, input, opened addresses.
//
// Host-facing surface (the example and the tests play the engine's host through it):
//   Host.Frame()       one frame of 1/60 s (scaled and unscaled time alike): input edges, time,
//                      layout, pointer events (see EventSystem), Start then Update of each active
//                      enabled behaviour that existed when the frame began (in the order added),
//                      coroutine steps, LateUpdate, layout again, and the wheel cleared.
//   Host.Type(text)    types into the focused text field (appends, fires onValueChanged).
//   Host.Reset()       destroys every object; clears input, time, the GUI record and the URLs.
//   Host.Errors        exceptions thrown by behaviours, handlers and coroutines, each also printed;
//                      as in the engine, the frame goes on past them.
//   Input.mousePosition, Input.mouseScrollDelta, Input.SetKey(key, held), the mouse buttons being
//                      KeyCode.Mouse0 to Mouse2: raw input. GetKeyDown and the like see a change in
//                      the next Frame, so a click is a press in one frame and a release in a later one.
//   Application.OpenedURLs: every address OpenURL was given.
//   GUI.Press(text), GUI.Drawn: see IMGUI.cs.
// Unlike the engine, Object.Destroy acts at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Frame()
        {
            Input.Edges();
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            Layout();
            MonoBehaviour[] all = MonoBehaviour.Live.ToArray();
            EventSystem.current.Process();
            foreach (MonoBehaviour b in all)
                if (!b._started && b.isActiveAndEnabled)
                {
                    b._started = true;
                    b.Call("Start");
                }
            foreach (MonoBehaviour b in all)
                if (b._started && b.isActiveAndEnabled)
                    b.Call("Update");
            foreach (MonoBehaviour b in all)
                if (!b._dead)
                    b.StepRoutines();
            foreach (MonoBehaviour b in all)
                if (b._started && b.isActiveAndEnabled)
                    b.Call("LateUpdate");
            Layout();
            Input.mouseScrollDelta = Vector2.zero;
            GameObject.All.RemoveAll(g => g._dead);
            MonoBehaviour.Live.RemoveAll(b => b._dead);
        }

        /// <summary>False when no text field has the focus.</summary>
        public static bool Type(string text)
        {
            GameObject go = EventSystem.current.currentSelectedGameObject;
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() : null;
            if (field == null || !field.isFocused)
                return false;
            field.text += text;
            return true;
        }

        public static void Reset()
        {
            foreach (Transform root in Transform.Roots.ToArray())
                Object.Destroy(root.gameObject);
            Transform.Roots.Clear();
            GameObject.All.Clear();
            MonoBehaviour.Live.Clear();
            Input.Clear();
            Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            GUI.Clear();
            Application.OpenedURLs.Clear();
            Errors.Clear();
        }

        private static void Layout()
        {
            foreach (Transform root in Transform.Roots.ToArray())
                UI.LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)root);
        }

        internal static void Guard(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException t && t.InnerException != null)
                    e = t.InnerException;
                Errors.Add(e);
                Console.Error.WriteLine(e);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>For the host: every address opened, oldest first.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();

        public static void OpenURL(string url) => OpenedURLs.Add(url);
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Was = new HashSet<KeyCode>(),
            Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();

        /// <summary>Set by the host: the pointer in screen pixels, from the bottom left.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>Set by the host: the wheel this frame (y, notches); cleared at the frame's end.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>For the host: holds a key down or lets it go.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
                Held.Add(key);
            else
                Held.Remove(key);
        }

        // Down and up are the changes since the last frame.
        internal static void Edges()
        {
            Down.Clear();
            Down.UnionWith(Held.Except(Was));
            Up.Clear();
            Up.UnionWith(Was.Except(Held));
            Was.Clear();
            Was.UnionWith(Held);
        }

        internal static void Clear()
        {
            foreach (HashSet<KeyCode> keys in new[] { Held, Was, Down, Up })
                keys.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
