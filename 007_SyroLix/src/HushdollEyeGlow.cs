using System;

namespace SyroLix;

// Pure policy for the eye-glow effect, engine-free for tests.
internal static class HushdollEyeGlow
{
    // One slot's glow for a requested scale: NaN is a neutral 1, negatives
    // park the glow at zero, and slots other than the dedicated eye slots are
    // capped at 1.
    internal static float SlotScale(float requested, bool dedicatedEyeSlot)
    {
        if (float.IsNaN(requested))
        {
            return 1f;
        }

        if (requested < 0f)
        {
            return 0f;
        }

        return dedicatedEyeSlot ? requested : Math.Min(requested, 1f);
    }

    // Brightness over wall-clock seconds since the notice, so the curve stays
    // frame-rate independent.
    //
    //   0.00s..0.15s   : 0
    //   0.15s..0.55s   : 3
    //   0.55s..1.55s   : 3->1
    //   after that     : 1
    //
    // A negative or NaN secondsSinceNotice is "no notice yet" and reads 1.
    internal static float NoticeScale(float secondsSinceNotice)
    {
        // Written as a negation so NaN reads as no notice, just as negatives do.
        if (!(secondsSinceNotice >= 0f))
        {
            return 1f;
        }

        if (secondsSinceNotice < 0.15f)
        {
            return 0f;
        }

        float dimmed = secondsSinceNotice - 0.15f;
        if (dimmed < 0.4f)
        {
            return 3f;
        }

        // The fade takes one second, running linearly from 3 down to 1.
        float hush = (dimmed - 0.4f) / 1f;
        if (hush < 1f)
        {
            return 3f + ((1f - 3f) * hush);
        }

        return 1f;
    }

    // Matches any material whose name contains "EyeGlow", ignoring case.
    internal static bool IsEyeGlowMaterialName(string? name)
    {
        return !string.IsNullOrEmpty(name) &&
            name.IndexOf("EyeGlow", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
