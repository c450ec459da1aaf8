namespace SimonSays.AI
{
    /// <summary>
    /// Material property names and decisions used to tint the vanish smoke.
    /// </summary>
    internal static class VanishSmokeColorProperty
    {
        /// <summary>
        /// Shader property names must match exactly, or the tint is silently not applied.
        /// </summary>
        internal const string BaseColor = "_BaseColor";
        internal const string UnlitColor = "_UnlitColor";
        internal const string LegacyColor = "_Color";
        internal const string PreserveSpecular = "_EnableBlendModePreserveSpecularLighting";

        /// <summary>
        /// The colour property for a particle-system material:
        /// <c>_BaseColor</c>, else <c>_UnlitColor</c>, else <c>_Color</c>.
        /// <c>null</c> means the material exposes no colour property at
        /// all and is left alone.
        /// </summary>
        internal static string? Resolve(bool hasBaseColor, bool hasUnlitColor, bool hasLegacyColor)
        {
            // Order matters: a material exposing several of these gets _BaseColor first.
            if (hasBaseColor)
                return BaseColor;
            if (hasUnlitColor)
                return UnlitColor;
            if (hasLegacyColor)
                return LegacyColor;

            return null;
        }

        /// <summary>
        /// True only when the property exists and is non-zero. A material without the property is
        /// never touched.
        /// </summary>
        internal static bool ShouldForcePreserveSpecularOff(bool hasProperty, float value)
            => hasProperty && value != 0f;
    }
}
