/*
 * Declares a skill that adds nothing to the ToyZombieSkill it inherits.
 */
namespace LorriLia
{
    internal sealed class BoBiGoSkill : ToyZombieSkill
    {
    }
}
