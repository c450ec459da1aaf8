using System;
using System.Collections.Generic;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Picks the label of an action from its bindings in order: the first non-composite binding
    /// with a display string whose effective path targets the requested device class. Composite
    /// bindings are skipped; their parts are considered instead. The effective path, not the
    /// display string, decides the device. With `controller` set, gamepad and controller devices
    /// match; otherwise keyboard and mouse.
    /// </summary>
    internal static class ActionBindingLabel
    {
        // No binding on the device class: returned so a caller can tell an unbound action from a
        // bound one.
        internal const string Unbound = "unbound";

        // The device layout an effective path begins with, in angle brackets.
        private const char ControlSchemePrefix = '<';
        private const char ControlSchemeSuffix = '>';

        // The device names the two classes match.
        private const string KeyboardAndMouseVariant = "Keyboard";
        private const string MouseVariant = "Mouse";
        private const string GamepadVariant = "Gamepad";
        private const string ControllerVariant = "Controller";

        internal static string Pick(IReadOnlyList<Binding> bindings, bool controller)
        {
            for (int bindingIndex = 0; bindingIndex < bindings.Count; bindingIndex++)
            {
                Binding binding = bindings[bindingIndex];
                // Bindings are tried in list order and the first match wins, so an earlier binding
                // hides later ones.
                if (!binding.IsComposite
                        && !string.IsNullOrEmpty(binding.DisplayString)
                        && UsesDevice(binding.EffectivePath, controller))
                {
                    return binding.DisplayString;
                }
            }
            // This is also returned for an empty list.
            return Unbound;
        }

        // '<Gamepad>/select' and '<Gamepad>/leftStickPress' are controller paths;
        // '<Mouse>/leftButton' and '<Keyboard>/q' are keyboard and mouse paths.
        private static bool UsesDevice(string effectivePath, bool controller)
        {
            if (string.IsNullOrEmpty(effectivePath) || effectivePath[0] != ControlSchemePrefix)
            {
                return false;
            }
            int schemeEnd = effectivePath.IndexOf(ControlSchemeSuffix);
            // -1 (no '>') and 1 ('<>', an empty layout) both fail here.
            if (schemeEnd < 2)
            {
                return false;
            }
            // For example, '<Gamepad>/select' has '>' at 8, giving "Gamepad".
            string scheme = effectivePath.Substring(1, schemeEnd - 1);
            if (controller)
            {
                // Controller layouts match by substring, so "XInputController" or
                // "DualShockGamepad" count. Keyboard and mouse need an exact name.
                return scheme.IndexOf(GamepadVariant, StringComparison.OrdinalIgnoreCase) >= 0
                        || scheme.IndexOf(ControllerVariant, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return string.Equals(scheme, KeyboardAndMouseVariant, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(scheme, MouseVariant, StringComparison.OrdinalIgnoreCase);
        }

        internal readonly struct Binding
        {
            internal Binding(string effectivePath, string displayString, bool isComposite)
            {
                EffectivePath = effectivePath;
                DisplayString = displayString;
                IsComposite = isComposite;
            }

            internal string EffectivePath { get; }
            internal string DisplayString { get; }
            internal bool IsComposite { get; }
        }
    }
}
