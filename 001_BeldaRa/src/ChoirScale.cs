/*
 * A single shared scale multiplier, exposed as a public compile-time constant.
 */
namespace BeldaRa;

public static class ChoirScale
{
    public const float Factor = 1.15f;
}
