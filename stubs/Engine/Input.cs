// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Keys and mouse: a caller presses a key for one frame or holds it; the mod reads it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Pressed now and through the next HostLoop.Step: GetKeyDown and GetKey are true until that step ends.</summary>
        public static void Press(KeyCode key) => s_down.Add(key);

        /// <summary>Holds (GetKey true every frame; GetKeyDown true until the next step ends) or releases a key.</summary>
        public static void Hold(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_down.Add(key);
            if (!held) s_held.Remove(key);
        }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);

        /// <summary>The pointer in screen pixels (origin bottom-left); set by the caller.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>The wheel's movement this frame; set by the caller, back to zero after the next step.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        internal static void EndFrame()
        {
            s_down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }
}
