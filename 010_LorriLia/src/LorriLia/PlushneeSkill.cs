/*
 * The Plushnee sees players only by their speed. For any non-null player, IgnoresPlayer and
 * ForcesNotice give opposite answers, and ChooseGait picks Run or Walk through PlushneeRules.
 */
using GameNetcodeStuff;

namespace LorriLia
{
    internal sealed class PlushneeSkill : ToyZombieSkill
    {
        // Ignores players whose speed PlushneeRules.IsBlindTo rejects.
        public override bool IgnoresPlayer(PlayerControllerB player)
        {
            return player != null && PlushneeRules.IsBlindTo(PlayerMotion.Speed(player));
        }

        // Anyone it is not blind to is noticed at once.
        public override bool ForcesNotice(PlayerControllerB player)
        {
            return player != null && !PlushneeRules.IsBlindTo(PlayerMotion.Speed(player));
        }

        public override ToyGait ChooseGait(ToyGait proposed, PlayerControllerB target)
        {
            // The proposed gait is kept when there is no target or the toy is stunned or fleeing.
            if (target == null || Toy.State == ToyState.Stunned || Toy.State == ToyState.Fleeing)
                return proposed;
            ToyZombieConfig c = Plugin.ModConfig;
            float distance = UnityEngine.Vector3.Distance(Toy.transform.position, target.transform.position);
            // The run decision weighs the skill switch, health against Row.Hits, distance, target
            // speed and difficulty.
            bool run = PlushneeRules.Runs(c.PlushneeSkillEnabled.Value, Toy.enemyHP, Row.Hits,
                distance, PlayerMotion.Speed(target), c.PlushneeDifficulty.Value);
            return run ? ToyGait.Run : ToyGait.Walk;
        }
    }
}
