/*
 * Holds the creature's bestiary entry as one string constant: a title, a danger-level line and a
 * description, with a blank line between blocks and two newlines at the end.
 */
namespace RalraTec
{
    using BepInEx.Logging;
    using ObnoTec.Shared;

    internal static class BoiledOneBestiary
    {
        internal const string Text =
            "The Boiled One\n\n" +
            "Danger level: high\n\n" +
            "A tall, scalded figure that fixes on one worker and is never seen by anyone else on the " +
            "crew. It does not walk; it is simply standing somewhere new each time its chosen worker " +
            "looks away. Workers it follows report whispering, sudden exhaustion and images at the edge " +
            "of their vision. Do not let it close the distance.\n\n";
    }
}
