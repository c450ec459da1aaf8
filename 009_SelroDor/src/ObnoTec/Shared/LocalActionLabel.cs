using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The local player's key label for one of the game's input actions ("Interact", "Sprint",
    /// "Jump"), picked from the action's bindings for the device the player is using.
    /// </summary>
    internal static class LocalActionLabel
    {
        internal static string Of(string actionName)
        {
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            InputActionAsset actions = settings != null && settings.playerInput != null ? settings.playerInput.actions : null;
            InputAction action = actions != null ? actions.FindAction(actionName, false) : null;
            if (action == null)
            {
                return ActionBindingLabel.Unbound;
            }

            var bindings = new List<ActionBindingLabel.Binding>(action.bindings.Count);
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding binding = action.bindings[i];
                bindings.Add(new ActionBindingLabel.Binding(binding.effectivePath, action.GetBindingDisplayString(i), binding.isComposite));
            }

            bool controller = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
            return ActionBindingLabel.Pick(bindings, controller);
        }
    }
}
