// Stand-in for the Unity engine's clock, screen, log and keyboard (Time, Screen, Debug, Input, KeyCode, CursorLockMode).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Settable here; in Unity deltaTime and the other clocks, apart from timeScale, are
        /// read-only.
        /// </summary>
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
        public static bool inFixedTimeStep { get; set; }

        // The host's frame: advances the clocks by dt real seconds, then runs the behaviours' invokes, Start and Update.
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // Not clamped here; Unity caps deltaTime at Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
            frameCount++;
            // Only invokes, Start and Update run in a frame; Unity also runs FixedUpdate,
            // LateUpdate and coroutines.
            MonoBehaviour.RunFrame();
            Input.NextFrame();
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    }

    public enum CursorLockMode { None, Locked, Confined }

    // Keys held by the host; a press counts as "down" during the next frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        internal static void NextFrame() { down.Clear(); up.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }
}
