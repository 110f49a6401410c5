// Stand-in for the Unity player loop, with the stand-in API a host uses to drive frames: Step runs
// Start and Update on the active behaviours, then OnGUI for each queued input event and for
// Layout and Repaint, advancing Time; keys and the mouse are set here; Dump reads the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Unity.InputSystem")]

namespace UnityEngine
{
    public static class Host
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static readonly List<Event> Queued = new List<Event>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> PressedNow = new HashSet<KeyCode>();
        internal static Vector2 Mouse = new Vector2(-1f, -1f);
        internal static bool MouseDown;

        /// <summary>Off, UnityEngine.Input throws as it does with "Input System Only" handling.</summary>
        public static bool LegacyInput = true;

        // ---- frames ----

        /// <summary>Runs one frame of <paramref name="seconds"/>.</summary>
        public static void Step(float seconds = 1f / 60f)
        {
            Time.Advance(seconds);
            PressedNow.Clear();
            PressedNow.UnionWith(Pressed);
            Pressed.Clear();

            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.isActiveAndEnabled || mb.Started) continue;
                mb.Started = true;
                Send(mb, "Start");
            }
            // Only Start, Update and OnGUI are sent here; FixedUpdate and LateUpdate, which Unity
            // also calls each frame, never run.
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.isActiveAndEnabled) Send(mb, "Update");
            Flush();

            List<Event> events = new List<Event>(Queued);
            Queued.Clear();
            foreach (Event e in events)
            {
                Mouse = e.ScreenMouse;
                Gui(new Event(EventType.Layout, Mouse));
                Gui(e);
                if (e.rawType == EventType.MouseDown) MouseDown = true;
                if (e.rawType == EventType.MouseUp) MouseDown = false;
            }
            Gui(new Event(EventType.Layout, Mouse));
            GUI.Drawn.Clear();
            Gui(new Event(EventType.Repaint, Mouse));
            Flush();
        }

        /// <summary>Runs frames for the given time.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame) Step(frame);
        }

        private static void Gui(Event e)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.isActiveAndEnabled || mb.Message("OnGUI") == null) continue;
                Event.current = e;
                GUI.Begin(mb);
                Send(mb, "OnGUI");
                GUI.End();
            }
            Event.current = null;
        }

        private static List<MonoBehaviour> Behaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(m => !m.Destroyed && !m.Asset && m.Awoken).ToList();

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return Messages[(type, name)] = found;
        }

        /// <summary>Calls a message as Unity does: an exception is logged and the frame goes on.</summary>
        internal static void Send(MonoBehaviour mb, string name)
        {
            MethodInfo m = mb.Message(name);
            if (m == null) return;
            try
            {
                // A Start or other message written as an IEnumerator is invoked but its result
                // dropped, so none of its body runs, whereas Unity would start it as a coroutine.
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.Awoken || mb.Asset) return;
            mb.Awoken = true;
            Send(mb, "Awake");
        }

        internal static void WakeTree(GameObject go)
        {
            foreach (Transform t in go.transform.Tree(false))
                foreach (MonoBehaviour mb in t.gameObject.Components.OfType<MonoBehaviour>().ToArray())
                    Wake(mb);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object o)
        {
            if (o is null || o.Destroyed || Doomed.Contains(o)) return;
            Doomed.Add(o);
        }

        /// <summary>Destroys what Object.Destroy queued; Unity does this after the frame's updates.</summary>
        public static void Flush()
        {
            while (Doomed.Count > 0)
            {
                Object o = Doomed[0];
                Doomed.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.Destroyed || o.Dying) return;
            if (o is Transform tr && !tr.gameObject.Dying) o = tr.gameObject;
            o.Dying = true;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToArray().Reverse()) DestroyNow(c);
                go.transform.Parent?.Children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                // Only OnDestroy is sent here; Unity sends OnDisable first to a behaviour that is
                // still enabled.
                if (c is MonoBehaviour mb && mb.Awoken) Send(mb, "OnDestroy");
                c.Owner?.Components.Remove(c);
            }
            o.Destroyed = true;
            Object.Live.Remove(o);
        }

        /// <summary>Destroys every object, as leaving the game does, and clears input and time.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && go.transform.parent is null) DestroyNow(go);
            foreach (Object o in Object.Live.ToArray()) DestroyNow(o);
            Doomed.Clear();
            Queued.Clear();
            Held.Clear();
            Pressed.Clear();
            PressedNow.Clear();
            MouseDown = false;
            LegacyInput = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Screen.SetResolution(1920, 1080, true);
            GUIUtility.hotControl = 0;
        }

        /// <summary>Sends the game's quit message to every behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours()) Send(mb, "OnApplicationQuit");
        }

        // ---- input ----

        /// <summary>The key goes down in the next frame and is up again after it.</summary>
        public static void Press(KeyCode key)
        {
            Pressed.Add(key);
            Queued.Add(new Event(EventType.KeyDown, Mouse) { keyCode = key });
        }

        public static void Hold(KeyCode key, bool down)
        {
            if (down) Held.Add(key); else Held.Remove(key);
        }

        /// <summary>The pointer, in screen pixels from the top left as OnGUI counts them.</summary>
        public static void MoveMouse(Vector2 at) => Mouse = at;

        public static void Click(Vector2 at)
        {
            Queued.Add(new Event(EventType.MouseDown, at) { button = 0 });
            Queued.Add(new Event(EventType.MouseUp, at) { button = 0 });
        }

        /// <summary>One mouse wheel step at <paramref name="at"/>; a positive delta scrolls down.</summary>
        public static void Scroll(Vector2 at, float delta) =>
            Queued.Add(new Event(EventType.ScrollWheel, at) { delta = new Vector2(0f, delta) });

        public static void Drag(Vector2 from, Vector2 to)
        {
            Queued.Add(new Event(EventType.MouseDown, from) { button = 0 });
            Queued.Add(new Event(EventType.MouseDrag, to) { button = 0 });
            Queued.Add(new Event(EventType.MouseUp, to) { button = 0 });
        }

        // ---- the screen ----

        /// <summary>The labels of the last Repaint with their rects, then every active TextMeshPro text.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach ((Rect r, string text) in GUI.Drawn)
                sb.Append("label ").Append(r).Append(' ').AppendLine(text.Replace("\n", "\\n"));
            foreach (Object o in Object.Live.ToArray())
            {
                if (o.Destroyed || !(o is TMPro.TMP_Text t) || !t.isActiveAndEnabled) continue;
                sb.Append("text ").Append(Path(t.transform)).Append(" [").Append(t.font != null ? t.font.name : "no font")
                    .Append(t.color.a < 1f ? ", alpha " + t.color.a.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : string.Empty)
                    .Append("] ").AppendLine((t.text ?? string.Empty).Replace("\n", "\\n"));
            }
            return sb.ToString();
        }

        public static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale = 1f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            // Unity also caps deltaTime at Time.maximumDeltaTime; here a long step is passed on
            // whole, times timeScale.
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            // In Unity this follows the real clock; here it moves only by the seconds given to
            // Step.
            realtimeSinceStartup += seconds;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// fullscreen is ignored and the size changes at once, whereas Unity applies a new
        /// resolution when the current frame finishes.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class Input
    {
        private static void Check()
        {
            if (!Host.LegacyInput)
                throw new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
        }

        public static bool GetKeyDown(KeyCode key) { Check(); return Host.PressedNow.Contains(key); }
        public static bool GetKey(KeyCode key) { Check(); return Host.Held.Contains(key) || Host.PressedNow.Contains(key); }
        /// <summary>
        /// Only button 0 is tracked here; the right and middle buttons always read as up, unlike
        /// Unity.
        /// </summary>
        public static bool GetMouseButton(int button) { Check(); return button == 0 && Host.MouseDown; }
        public static Vector3 mousePosition { get { Check(); return new Vector3(Host.Mouse.x, Screen.height - Host.Mouse.y, 0f); } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Unity starts with the cursor unlocked and visible; this stub starts, and Host.Reset
        /// returns, to locked and hidden.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception e)
        {
            Console.WriteLine("[Exception: Unity] " + e);
            Application.Raise(e.GetType().Name + ": " + e.Message, e.StackTrace ?? string.Empty, LogType.Exception);
        }

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + type + ": Unity] " + text);
            Application.Raise(text, string.Empty, type);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.Where(o => !o.Destroyed).OfType<T>().ToArray();
    }

    /// <summary>
    /// Only these keys exist here, numbered from zero in this order rather than with Unity's
    /// KeyCode values (there Backspace is 8), so casting a key to or from int gives other numbers
    /// than in Unity.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, BackQuote, Minus, Equals, Comma, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2,
    }
}
