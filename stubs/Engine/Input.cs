// Stand-in for the engine's keyboard input (UnityEngine.Input) and the input system's actions: a
// key pressed by the host or a test is down for the next frame; an action reads its bound keys.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306 }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> s_PressedAt = new Dictionary<KeyCode, int>();

        /// <summary>Presses a key: GetKeyDown and GetKey report it during the next frame.</summary>
        public static void Press(KeyCode key) => s_PressedAt[key] = Time.frameCount;

        private static bool Down(KeyCode key) => s_PressedAt.TryGetValue(key, out int frame) && Time.frameCount == frame;

        public static bool GetKeyDown(KeyCode key) => Down(key);
        public static bool GetKey(KeyCode key) => Down(key);
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool anyKeyDown => s_PressedAt.Values.Any(frame => Time.frameCount == frame);
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>One binding of an action: a control path such as "<Keyboard>/e", or a composite and its named parts.</summary>
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    /// <summary>A bound input: its keyboard bindings read the keys pressed through UnityEngine.Input; an action with none reads its resting value.</summary>
    public class InputAction
    {
        private readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public InputAction(string name = null, string binding = null) { this.name = name; if (binding != null) AddBinding(binding); }
        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public void AddBinding(string path) => m_Bindings.Add(new InputBinding { path = path });
        /// <summary>A composite (e.g. "2DVector") with its parts, each a (name, path) pair.</summary>
        public void AddCompositeBinding(string composite, params (string part, string path)[] parts)
        {
            m_Bindings.Add(new InputBinding { path = composite, isComposite = true });
            foreach (var p in parts) m_Bindings.Add(new InputBinding { name = p.part, path = p.path, isPartOfComposite = true });
        }

        public T ReadValue<T>() where T : struct
        {
            if (typeof(T) == typeof(float)) return (T)(object)(IsPressed() ? 1f : 0f);
            if (typeof(T) != typeof(Vector2)) return default;
            Vector2 v = Vector2.zero;
            foreach (InputBinding b in m_Bindings)
            {
                if (!b.isPartOfComposite || !Input.GetKey(Key(b))) continue;
                if (b.name == "up") v.y += 1f; else if (b.name == "down") v.y -= 1f; else if (b.name == "left") v.x -= 1f; else if (b.name == "right") v.x += 1f;
            }
            return (T)(object)(v.sqrMagnitude > 1f ? v.normalized : v);
        }
        public bool IsPressed() => m_Bindings.Exists(b => !b.isComposite && Input.GetKey(Key(b)));
        public bool WasPressedThisFrame() => m_Bindings.Exists(b => !b.isComposite && Input.GetKeyDown(Key(b)));
        /// <summary>The key's name as the HUD shows it: "<Keyboard>/leftShift" reads "Left Shift".</summary>
        public string GetBindingDisplayString(int bindingIndex)
        {
            string p = m_Bindings[bindingIndex].effectivePath ?? string.Empty;
            string control = p.Substring(p.IndexOf('/') + 1);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                if (i > 0 && char.IsUpper(control[i])) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(control[i]) : control[i]);
            }
            return sb.ToString();
        }

        private static KeyCode Key(InputBinding b)
        {
            string p = b.effectivePath ?? string.Empty;
            return p.StartsWith("<Keyboard>/") && System.Enum.TryParse(p.Substring(11), true, out KeyCode k) ? k : KeyCode.None;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        public List<InputAction> actions = new List<InputAction>();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => actions.Find(a => string.Equals(a.name, actionNameOrId, System.StringComparison.OrdinalIgnoreCase))
               ?? (throwIfNotFound ? throw new System.ArgumentException($"No action '{actionNameOrId}'") : null);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
