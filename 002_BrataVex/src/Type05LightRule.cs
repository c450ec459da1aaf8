/*
 * Gives the light level 0..1 that sight sees. It is full when the light rule is off or the
 * player's light is on; otherwise it is ambient light, which is zero when power is off. A lamp
 * within range and half the beam width, with a clear line, raises it, fading from 1 at the lamp to
 * 0.2 at its range.
 */
using System;

namespace BrataVex;

internal static class Type05LightRule
{
    public static float Lit(
        in Type05SensesSettings settings,
        bool playerLightOn,
        float ambient,
        bool powerOff,
        float lampDistance,
        float lampGazeAngle,
        bool lampLineClear)
    {
        if (!settings.SightLight || playerLightOn)
        {
            return 1f;
        }

        float lit = powerOff ? 0f : Math.Clamp(ambient, 0f, 1f);
        if (lit < 1f && lampDistance < settings.LampRange &&
            lampGazeAngle <= settings.LampBeamWidth / 2f && lampLineClear)
        {
            float lampLit = Type05Sight.Lerp(1f, 0.2f, lampDistance / settings.LampRange);
            lit = Math.Max(lit, lampLit);
        }

        return lit;
    }
}
