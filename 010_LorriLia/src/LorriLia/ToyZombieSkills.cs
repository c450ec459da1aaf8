/*
 * Maps each ToyKind to a new instance of its skill class, so every call yields a separate object
 * and no skill is shared between toys.
 */
using System;

namespace LorriLia
{
    internal static class ToyZombieSkills
    {
        internal static IToyZombieSkill Create(ToyKind kind)
        {
            switch (kind)
            {
                case ToyKind.Mono: return new MonoSkill();
                case ToyKind.BoBiGo: return new BoBiGoSkill();
                case ToyKind.Plushnee: return new PlushneeSkill();
                case ToyKind.Toplush: return new ToplushSkill();
                case ToyKind.Bear: return new BearSkill();
                case ToyKind.Mike: return new MikeSkill();
                case ToyKind.Mosci: return new MosciSkill();
                case ToyKind.MouseMask: return new MouseMaskSkill();
                case ToyKind.Lionmion: return new LionmionSkill();
                case ToyKind.Spiderplush: return new SpiderplushSkill();
                case ToyKind.Mannequin: return new MannequinSkill();
                case ToyKind.Pulp: return new PulpSkill();
                // A kind without a case here throws ArgumentOutOfRangeException, so each new
                // ToyKind member needs its own case.
                default: throw new ArgumentOutOfRangeException("kind", kind, "Unknown toy kind.");
            }
        }
    }
}
