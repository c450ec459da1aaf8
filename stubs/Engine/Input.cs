// Stand-in for the engine's keyboard input (UnityEngine.Input): a key pressed by the host or a
// test is down for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static int s_Frame = -1;

        /// <summary>Presses a key: GetKeyDown and GetKey report it during the next frame.</summary>
        public static void Press(KeyCode key)
        {
            s_Down.Add(key);
            s_Frame = Time.frameCount;
        }

        private static bool Down(KeyCode key)
        {
            if (Time.frameCount > s_Frame + 1) s_Down.Clear();
            return s_Down.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key) => Down(key);
        public static bool GetKey(KeyCode key) => Down(key);
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool anyKeyDown => s_Down.Count > 0 && Time.frameCount <= s_Frame + 1;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A bound input; nothing drives the stand-in's actions, so each reads its resting value.</summary>
    public class InputAction
    {
        public T ReadValue<T>() where T : struct => default;
    }
}
