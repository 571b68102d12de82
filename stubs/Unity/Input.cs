// Stand-in for Unity's input: keys and the mouse wheel are set by the host or a test, and read as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> released = new Dictionary<KeyCode, int>();
        private static float scroll;
        private static int scrollFrame = -1;

        // Host side: a key goes down or up before the next frame.
        public static void Press(KeyCode key) { held[key] = Time.frameCount + 1; }
        public static void Release(KeyCode key) { if (held.Remove(key)) released[key] = Time.frameCount + 1; }
        public static void Scroll(float delta) { scroll = delta; scrollFrame = Time.frameCount + 1; }

        public static bool GetKey(KeyCode key) { return held.ContainsKey(key); }
        public static bool GetKeyDown(KeyCode key) { return held.TryGetValue(key, out int f) && f == Time.frameCount; }
        public static Vector2 mouseScrollDelta { get { return new Vector2(0, scrollFrame == Time.frameCount ? scroll : 0f); } }
    }

    public enum CursorLockMode { None, Locked, Confined }

}
