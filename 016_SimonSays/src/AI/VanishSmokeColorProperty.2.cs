/*
 * Chooses which material colour property to tint, preferring _BaseColor, then _UnlitColor, then
 * _Color, and returns null when none exists.
 */
using UnityEngine;

namespace SimonSays.AI;

internal static class VanishSmokeColorProperty
{
    internal const string BaseColor = "_BaseColor";

    internal const string UnlitColor = "_UnlitColor";

    internal const string LegacyColor = "_Color";

    internal const string PreserveSpecular = "_EnableBlendModePreserveSpecularLighting";

    internal static string Resolve(bool hasBaseColor, bool hasUnlitColor, bool hasLegacyColor)
    {
        if (hasBaseColor)
        {
            return "_BaseColor";
        }

        if (hasUnlitColor)
        {
            return "_UnlitColor";
        }

        if (hasLegacyColor)
        {
            return "_Color";
        }

        return null;
    }

    /// <summary>
    /// True only when the preserve-specular property exists and holds a non-zero value.
    /// </summary>
    internal static bool ShouldForcePreserveSpecularOff(bool hasProperty, float value)
    {
        if (hasProperty)
        {
            return value != 0f;
        }

        return false;
    }
}
