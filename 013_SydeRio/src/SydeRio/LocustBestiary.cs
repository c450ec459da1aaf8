/*
 * Holds one compile-time constant string; because it is const, its value is embedded in each place
 * that reads it.
 */
namespace SydeRio
{
    // The bestiary text for this creature.
    internal static class LocustBestiary
    {
        /// <summary>
        /// The literals are joined into one string at compile time, ending with a blank line.
        /// </summary>
        internal const string Text =

            "TV Locust\n\n" +
            "Danger level: high\n\n" +
            "A tall black figure has been seen on television sets left running inside the " +
            "facility, speaking in a child's voice to anyone who stops to watch. Staff who " +
            "watched for too long report that the screen did not hold it. Turn the set off " +
            "and leave the room.\n\n";
    }
}
