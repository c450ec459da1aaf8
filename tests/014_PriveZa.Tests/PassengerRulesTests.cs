/*
 * Checks the ghost's pure decision rules without a running game. It covers reveal-beat picking,
 * the possession end order, the lift exit, the scrap-throw gate, vertical motion and its easing,
 * the nudge clamp and voice routing. Each test calls one static policy with hand-built inputs and
 * asserts the choice it returns. Where a rule checks its conditions in order, the cases set more
 * than one blocking condition, so the assert shows which condition wins.
 */
using PriveZa.AI;
using PriveZa.AI.Voice;
using Xunit;

namespace PriveZa.Tests
{
    public class PassengerRulesTests
    {
        [Fact]
        public void RevealBeatsArePickedByWeightAndTheLungeIsNeverPicked()
        {
            uint all = 0u;
            // Walks the enum from Hallway to Lunge and ORs each beat's mask, so every beat in that
            // range is offered at once.
            for (RevealBeat b = RevealBeat.Hallway; b <= RevealBeat.Lunge; b++) all |= HauntDirectorPolicy.MaskOf(b);
            // Hallway 40, Watcher 30, Emergence 60, Stare 20, Roll 20: 0.3 of 170 lands in Watcher.
            Assert.Equal(RevealBeat.Watcher, HauntDirectorPolicy.PickRevealBeat(all, 0.3f));
            // A roll of zero lands at the start of the first bucket, so the first weighted beat is
            // picked.
            Assert.Equal(RevealBeat.Hallway, HauntDirectorPolicy.PickRevealBeat(all, 0f));
            // A mask holding only the Lunge yields None rather than the Lunge, so the Lunge has no
            // weight of its own here.
            Assert.Equal(RevealBeat.None, HauntDirectorPolicy.PickRevealBeat(HauntDirectorPolicy.MaskOf(RevealBeat.Lunge), 0.5f));
            // None contributes no bit, so including it in a mask changes nothing.
            Assert.Equal(0u, HauntDirectorPolicy.MaskOf(RevealBeat.None));
        }

        [Fact]
        public void APossessionEndsOnTheFirstNaturalReasonInOrder()
        {
            // Builds the server facts with everything healthy and in place; each argument switches
            // one condition so a case can combine several.
            static PossessionServerFacts Facts(bool dead = false, int health = 80, float left = 5f, bool held = false, bool outside = false, bool ship = false, float moved = 0f)
                => new PossessionServerFacts(true, dead, true, health, 20, left, held, !outside, false, ship, moved, 8f);
            Assert.False(PoltergeistPossessionRelease.TryServerEnd(Facts(), out _));
            // Both death and expiry apply here, and death wins, so the victim-lost check comes
            // before the timer.
            Assert.True(PoltergeistPossessionRelease.TryServerEnd(Facts(dead: true, left: 0f), out var reason));
            Assert.Equal(PossessionEndReason.VictimLost, reason);
            // Health 10 with the timer at zero reports the health floor, not expiry, so the health
            // check also precedes the timer.
            PoltergeistPossessionRelease.TryServerEnd(Facts(health: 10, left: 0f), out reason);
            Assert.Equal(PossessionEndReason.VictimHealthFloor, reason);
            // Setting the held flag does not stop the expiry reason once no time is left.
            PoltergeistPossessionRelease.TryServerEnd(Facts(left: 0f, held: true), out reason);
            Assert.Equal(PossessionEndReason.Expired, reason);
            PoltergeistPossessionRelease.TryServerEnd(Facts(outside: true, ship: true), out reason);
            Assert.Equal(PossessionEndReason.VictimLeftFacility, reason);
            // A jump of 65 units between ticks counts as a teleport even though every other fact
            // is normal.
            PoltergeistPossessionRelease.TryServerEnd(Facts(moved: 65f), out reason);
            Assert.Equal(PossessionEndReason.VictimTeleported, reason);
        }

        [Fact]
        public void ALiftEndsByDissolvingUnlessTheBodyMustLandAtOnce()
        {
            // A finished lift and one the victim refused both fade out and hide; the other reasons
            // drop the body straight down.
            Assert.Equal(PassengerLiftExit.DissolveAndConceal, PassengerLiftPolicy.ExitFor(PassengerLiftEndReason.Completed));
            Assert.Equal(PassengerLiftExit.DissolveAndConceal, PassengerLiftPolicy.ExitFor(PassengerLiftEndReason.VictimRefused));
            Assert.Equal(PassengerLiftExit.GroundNow, PassengerLiftPolicy.ExitFor(PassengerLiftEndReason.Stunned));
            Assert.Equal(PassengerLiftExit.GroundNow, PassengerLiftPolicy.ExitFor(PassengerLiftEndReason.Concealed));
            Assert.Equal(PassengerLiftExit.GroundNow, PassengerLiftPolicy.ExitFor(PassengerLiftEndReason.Possession));
        }

        [Fact]
        public void TheScrapThrowGateReportsTheFirstBlockingRule()
        {
            var open = new ScrapThrowGateInput
            {
                Enabled = true, Alive = true, Revealed = true, HasTarget = true, TargetInside = true, HasLineOfSight = true,
                Now = 10, ReadyAt = 0, TargetDistance = 8f, MaxRange = 20f,
            };
            // With every flag true, the clock past ReadyAt and the target at 8 of a 20 range, the
            // gate lets the throw through.
            Assert.Equal(ScrapThrowGate.Permitted, PassengerThrowPolicy.Evaluate(open));
            var blocked = open;
            blocked.Revealed = false;
            // Two blocks at once: hidden and a NaN distance. Visibility is checked first, so
            // Hidden is reported.
            blocked.TargetDistance = float.NaN;
            Assert.Equal(ScrapThrowGate.Hidden, PassengerThrowPolicy.Evaluate(blocked));
            blocked.Revealed = true;
            // Once revealed, the NaN distance fails the range check as too close instead of
            // passing it.
            Assert.Equal(ScrapThrowGate.TooClose, PassengerThrowPolicy.Evaluate(blocked));
        }

        [Fact]
        public void VerticalMotionIsReadFromTheSurfacesAndEasedByDirection()
        {
            // The two inputs decide the motion: (1,1) rises from the floor, (0,-1) drops from the
            // ceiling, (1,0) sinks into the floor, and (0,0) means no vertical move.
            Assert.Equal(VerticalMotion.FloorRise, GhostCombatPolicy.VerticalMotionOf(1f, 1f));
            Assert.Equal(VerticalMotion.CeilingDrop, GhostCombatPolicy.VerticalMotionOf(0f, -1f));
            Assert.Equal(VerticalMotion.FloorSink, GhostCombatPolicy.VerticalMotionOf(1f, 0f));
            Assert.Equal(VerticalMotion.None, GhostCombatPolicy.VerticalMotionOf(0f, 0f));
            // At half time a rise is already past halfway and a drop is not yet halfway, so the
            // easing curve depends on direction.
            Assert.True(GhostCombatPolicy.VerticalProgress(VerticalMotion.FloorRise, 0.5f, 1f) > 0.5f);
            Assert.True(GhostCombatPolicy.VerticalProgress(VerticalMotion.CeilingDrop, 0.5f, 1f) < 0.5f);
        }

        [Fact]
        public void ANudgeKeepsOffTheWallAndNeverFallsUnderTheMinimum()
        {
            // No wall in reach: the probe's bound is the request plus the margin.
            Assert.Equal(HauntPolicy.NudgeMinMeters, HauntPolicy.ClampNudgeDistance(HauntPolicy.NudgeMinMeters, HauntPolicy.NudgeMinMeters + HauntPolicy.NudgeWallMargin), 4);
            // Per the first assert, the result is the probe bound less the wall margin, so a 0.5
            // bound cuts a 0.6 request down to 0.42.
            Assert.Equal(0.42f, HauntPolicy.ClampNudgeDistance(0.6f, 0.5f), 4);
            // When the bound less the margin would fall below the minimum, the nudge is cancelled
            // to zero rather than shortened.
            Assert.Equal(0f, HauntPolicy.ClampNudgeDistance(0.6f, 0.3f));
            // An unusable probe result cancels the nudge.
            Assert.Equal(0f, HauntPolicy.ClampNudgeDistance(0.4f, float.NaN));
        }

        [Fact]
        public void TheListenerAppliesTheVoiceEffectOnlyWhenTheSenderDidNot()
        {
            // When both flags are set, the listener only places the voice in space; when the
            // second is false, it applies the fallback effect itself.
            Assert.Equal(PossessedVoiceRoute.SpatialOnly, PossessedVoiceRouting.Choose(true, true));
            Assert.Equal(PossessedVoiceRoute.FallbackDsp, PossessedVoiceRouting.Choose(true, false));
            Assert.Equal(PossessedVoiceRoute.None, PossessedVoiceRouting.Choose(false, false));
            Assert.True(PossessedVoiceRouting.UsesReceiverDsp(PossessedVoiceRoute.FallbackDsp));
        }
    }
}
