// Stand-in for UnityEngine's runtime services: logging, time, input, screen and key codes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Stores the message text in Messages instead of writing it to the Unity console.
        /// </summary>
        public static void Log(object message) => Messages.Add(message?.ToString());
        public static void LogWarning(object message) => Messages.Add("Warning: " + message);
    }

    public static partial class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Keys are held through <see cref="SetKey"/>, the host's (or a test's) way to press them.</summary>
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();

        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_downFrame[key] = Time.frameCount;
            if (!held) s_held.Remove(key);
        }
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && s_downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Settable here and starting at 1920 by 1080, while in Unity the screen size is read-only
        /// and follows the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
