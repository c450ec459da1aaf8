/*
 * Holds the bestiary entry for toy zombies as one constant string: a title line, a danger line and
 * a descriptive paragraph, ending in two newlines.
 */
namespace LorriLia
{
    internal static class ToyZombieBestiary
    {
        internal const string Text = "Toy Zombies\n\nDanger level: high\n\nPlush toys that have learned to hunt the facility, in a dozen shapes and no two alike. They cannot see a worker who stands still in the dark; a lit flashlight and any noise draw them in. Some lean out from behind corners to look before they strike, and a toy put down for good may get up again. Stand still, keep the light off and do not let one close the distance.\n\n";
    }
}
