// Stand-in for the Unity engine (Time, Debug, Application, Event, KeyCode, LayerMask, SystemInfo, QualitySettings, XR, SceneManagement, Profiling).
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine
{
    // Simulated time: each frame advances by EngineLoop.frameTime; realtimeSinceStartup is the wall clock.
    public static class Time
    {
        internal static Stopwatch clock = Stopwatch.StartNew();
        internal static double time_d, unscaled_d, fixed_time, fixed_next;
        internal static float delta, unscaled_delta;
        internal static bool in_fixed;
        static int frame_count;

        internal static void BeginFrame(float dt)
        {
            frame_count++;
            if (frame_count > 1)
            {
                unscaled_d += dt;
                time_d += dt * timeScale;
            }
            unscaled_delta = dt;
            delta = dt * timeScale;
        }

        internal static void Reset()
        {
            clock = Stopwatch.StartNew();
            delta = unscaled_delta = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }

        public static float time => (float)time_d;
        public static float deltaTime => in_fixed ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)unscaled_d;
        public static float unscaledDeltaTime => unscaled_delta;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount => frame_count;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        static void Write(string prefix, object message) => Console.WriteLine(prefix + (message ?? "Null"));

        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context object is ignored in this stub and in the overloads below, unlike Unity,
        /// which uses it to select that object when the log entry is clicked in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);
        public static void LogAssertion(object message) => Write("Assertion failed: ", message);
        public static void Assert(bool condition) { if (!condition) Write("Assertion failed", ""); }
        public static void Assert(bool condition, object message) { if (!condition) Write("Assertion failed: ", message); }
        public static void Assert(bool condition, string message) { if (!condition) Write("Assertion failed: ", message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write("Assertion failed: ", message); }
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which pauses the Editor.
        /// </summary>
        public static void Break() { }
    }

    // Paths under $VRSKETCH4_DATA, by default $HOME/.vrsketch4-data.
    public static class Application
    {
        static string Dir(string sub)
        {
            var root = Environment.GetEnvironmentVariable("VRSKETCH4_DATA");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vrsketch4-data");
            var dir = Path.Combine(root, sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string persistentDataPath => Dir("persistent");
        public static event UnityAction onBeforeRender;

        /// <summary>
        /// This only sets EngineLoop.quitRequested, unlike Unity, which shuts down the running
        /// player.
        /// </summary>
        public static void Quit() => EngineLoop.quitRequested = true;
        /// <summary>
        /// The URL is only printed to the console here, unlike Unity, which opens it with the
        /// system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        internal static void BeforeRender()
        {
            var handlers = onBeforeRender;
            if (handlers == null)
                return;
            foreach (UnityAction d in handlers.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Reset() { onBeforeRender = null; }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    // An input event as OnGUI sees it (Event.current); the Player queues them through EngineLoop.QueueEvent.
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public void Use() { type = EventType.Used; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is a fixed string in this stub, unlike Unity, which reports the graphics API and
        /// version actually in use.
        /// </summary>
        public static string graphicsDeviceVersion => "Direct3D 11.0 (stand-in)";
    }

    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
    }
}

namespace UnityEngine.XR
{
    // No headset display: XR rendering is off.
    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static RenderTextureDescriptor eyeTextureDesc { get; set; }
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// BeginSample and EndSample record nothing in this stub, unlike Unity, where they mark
        /// named samples for the Profiler.
        /// </summary>
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
    }
}
