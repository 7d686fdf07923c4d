// Stand-in for the Unity engine: keyboard and mouse state, fed by the player.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static Vector3 position;

        // Input queued by the player for the next frame.
        private static readonly List<(int button, bool press)> pendingButtons = new List<(int, bool)>();
        private static readonly List<KeyCode> pendingKeys = new List<KeyCode>();
        private static Vector3? pendingPosition;

        /// <summary>Whether the player has put the pointer on the screen yet.</summary>
        internal static bool PointerPresent;

        internal static void QueueMove(Vector2 screen) { pendingPosition = screen; }
        internal static void QueueButton(int button, bool press) { pendingButtons.Add((button, press)); }
        /// <summary>The key goes down in the next frame (and up after it).</summary>
        internal static void QueueKey(KeyCode key) { pendingKeys.Add(key); }

        internal static void BeginFrame()
        {
            for (int i = 0; i < 3; i++) { down[i] = false; up[i] = false; }
            keysDown.Clear();
            if (pendingPosition.HasValue) { position = pendingPosition.Value; pendingPosition = null; PointerPresent = true; }
            foreach (var (b, press) in pendingButtons)
            {
                if (press && !held[b]) { held[b] = true; down[b] = true; }
                else if (!press && held[b]) { held[b] = false; up[b] = true; }
            }
            pendingButtons.Clear();
            foreach (var k in pendingKeys) keysDown.Add(k);
            pendingKeys.Clear();
        }

        public static Vector3 mousePosition => position;
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && held[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && down[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && up[button];
        /// <summary>
        /// Keys are only reported in the frame they go down, and there is no GetKey or GetKeyUp as
        /// Unity has.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    /// <summary>
    /// Only a few of Unity's key codes exist here, with the same numbers Unity gives them; Unity's
    /// KeyCode has many more members.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    }
}
