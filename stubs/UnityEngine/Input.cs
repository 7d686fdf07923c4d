// Stand-in for the Unity engine: keyboard and mouse state, fed by the player.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysHeld = new HashSet<KeyCode>(), keysUp = new HashSet<KeyCode>();
        private static Vector3 position;

        // Input queued by the player for the next frame.
        private static readonly List<(int button, bool press)> pendingButtons = new List<(int, bool)>();
        private static readonly List<(KeyCode key, bool press)> pendingKeys = new List<(KeyCode, bool)>();
        private static Vector3? pendingPosition;

        /// <summary>Whether the player has put the pointer on the screen yet.</summary>
        internal static bool PointerPresent;

        internal static void QueueMove(Vector2 screen) { pendingPosition = screen; }
        internal static void QueueButton(int button, bool press) { pendingButtons.Add((button, press)); }
        internal static void QueueKey(KeyCode key, bool press) { pendingKeys.Add((key, press)); }

        internal static void BeginFrame()
        {
            for (int i = 0; i < 3; i++) { down[i] = false; up[i] = false; }
            keysDown.Clear();
            keysUp.Clear();
            if (pendingPosition.HasValue) { position = pendingPosition.Value; pendingPosition = null; PointerPresent = true; }
            foreach (var (b, press) in pendingButtons)
            {
                if (press && !held[b]) { held[b] = true; down[b] = true; }
                else if (!press && held[b]) { held[b] = false; up[b] = true; }
            }
            pendingButtons.Clear();
            foreach (var (k, press) in pendingKeys)
            {
                if (press && keysHeld.Add(k)) keysDown.Add(k);
                else if (!press && keysHeld.Remove(k)) keysUp.Add(k);
            }
            pendingKeys.Clear();
        }

        public static Vector3 mousePosition => position;
        public static bool mousePresent => true;
        public static bool anyKey => keysHeld.Count > 0 || held[0] || held[1] || held[2];
        public static bool anyKeyDown => keysDown.Count > 0 || down[0] || down[1] || down[2];
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static int touchCount => 0;

        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && held[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && down[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && up[button];
        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => keysUp.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Equals = 61, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
