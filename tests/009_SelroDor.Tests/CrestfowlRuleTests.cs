/*
 * Unit tests for the rideable bird's pure logic, all static calls with plain inputs and no scene.
 * They cover noticing and threat display in the wild, calming, anger and the settle clock,
 * creature ranking, the ride, quirk and air simulation, input quantization and keep-out geometry,
 * sounds and asset paths, key labels and the eye. Ride and air tests step a state by reference at
 * 0.1 s and read the state fields afterwards. Tests that check a switch copy a default settings
 * value into a local and change one field.
 */
using System.Collections.Generic;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;

namespace SelroDor.Tests
{
    public class CrestfowlRuleTests
    {
        /// <summary>
        /// Default settings shared by every test.
        /// </summary>
        private static readonly WildSettings Wild = WildSettings.Default;
        private static readonly CalmSettings Calm = CalmSettings.Default;
        private static readonly AngerSettings Anger = AngerSettings.Default;
        private static readonly RideSettings Ride = RideSettings.Default;
        private static readonly AirSettings Air = AirSettings.Default;

        [Fact]
        public void NoticingNeedsTheConeWithSightOrCloseness()
        {
            // The first two calls differ only in the fourth and fifth flags: with both false, 11 m
            // at 60 degrees is not noticed.
            Assert.True(CrestfowlWildLogic.Notices(true, 11f, 60f, true, true, 0f, Wild));
            Assert.False(CrestfowlWildLogic.Notices(true, 11f, 60f, false, false, 0f, Wild));
            // A false first argument prevents noticing even at 1 m and 0 degrees.
            Assert.False(CrestfowlWildLogic.Notices(false, 1f, 0f, true, false, 9f, Wild));
            // At 180 degrees, closeness alone can still lead to noticing, at 2 m and at 4.5 m. The
            // fifth flag together with the last value can also veto it, as at 2 m with 1.
            Assert.True(CrestfowlWildLogic.Notices(true, 4.5f, 180f, false, true, 3.5f, Wild));
            Assert.True(CrestfowlWildLogic.Notices(true, 2f, 180f, false, false, 0f, Wild));
            Assert.False(CrestfowlWildLogic.Notices(true, 2f, 180f, false, true, 1f, Wild));
        }

        [Fact]
        public void ThreatDisplayStandsDownEscalatesFleesOrHolds()
        {
            float warned = 0f;
            // warned carries time from one call to the next through ref.
            Assert.Equal(ThreatVerdict.StandDown, CrestfowlWildLogic.TickThreat(ref warned, false, true, true, false, true, 1f, 0f, 0.1f, Wild));
            Assert.Equal(ThreatVerdict.StandDown, CrestfowlWildLogic.TickThreat(ref warned, false, false, false, false, false, 8f, 4f, 0.1f, Wild));
            Assert.Equal(ThreatVerdict.Escalate, CrestfowlWildLogic.TickThreat(ref warned, false, true, false, false, false, 2f, 0f, 0.1f, Wild));
            Assert.Equal(ThreatVerdict.Flee, CrestfowlWildLogic.TickThreat(ref warned, false, true, false, true, false, 2f, 0f, 0.1f, Wild));
            // Far off at 12 m, a 5 s tick holds and leaves warned at 0.
            Assert.Equal(ThreatVerdict.Hold, CrestfowlWildLogic.TickThreat(ref warned, false, false, false, false, false, 12f, 0f, 5f, Wild));
            Assert.Equal(0f, warned);
            // At 6 m, ticks of 5 s and 1 s hold, and 0.8 s more turns to flight, so the warning
            // builds up across calls until it runs out.
            Assert.Equal(ThreatVerdict.Hold, CrestfowlWildLogic.TickThreat(ref warned, true, false, false, false, false, 6f, 0f, 5f, Wild));
            Assert.Equal(ThreatVerdict.Hold, CrestfowlWildLogic.TickThreat(ref warned, false, false, false, false, false, 6f, 0f, 1f, Wild));
            Assert.Equal(ThreatVerdict.Flee, CrestfowlWildLogic.TickThreat(ref warned, false, false, false, false, false, 6f, 0f, 0.8f, Wild));
        }

        [Fact]
        public void FleeChaseAndAttackLimits()
        {
            // At 5.5 the flight ends outright. With the third argument true, the second value ends
            // it at 24 but not at 20.
            Assert.True(CrestfowlWildLogic.EndsFlee(5.5f, 1f, false, Wild));
            Assert.False(CrestfowlWildLogic.EndsFlee(1f, 20f, true, Wild));
            Assert.True(CrestfowlWildLogic.EndsFlee(1f, 24f, true, Wild));
            // Only the first set of values allows an attack; lowering the fourth to 0.5, or
            // raising the second to 2, refuses it.
            Assert.True(CrestfowlWildLogic.CanAttack(2.6f, -1.8f, true, 0.9f, Wild));
            Assert.False(CrestfowlWildLogic.CanAttack(2f, 0f, true, 0.5f, Wild));
            Assert.False(CrestfowlWildLogic.CanAttack(2f, 2f, true, 1f, Wild));
            // The chase is dropped at 33, or at 5 with 6 in the fourth slot, but kept at 25 with
            // 5.
            Assert.False(CrestfowlWildLogic.DropsChase(true, false, 25f, 5f, Wild));
            Assert.True(CrestfowlWildLogic.DropsChase(true, false, 33f, 0f, Wild));
            Assert.True(CrestfowlWildLogic.DropsChase(true, false, 5f, 6f, Wild));
            Assert.False(CrestfowlWildLogic.ChasesAfterAttack(true, false, 25f, Wild));
            Assert.False(CrestfowlWildLogic.ChasesAfterAttack(true, true, 2f, Wild));
        }

        [Fact]
        public void CalmingAcceptsStillCrouchOrScrapAndRefusesHostility()
        {
            // The wary hold passes at 1.2 and 2.4 but fails when the third value is 0 or the
            // fourth is 5.
            Assert.True(CrestfowlCalmLogic.IsWaryHold(true, false, 1.2f, 2.4f, Calm));
            Assert.False(CrestfowlCalmLogic.IsWaryHold(true, false, 0f, 2f, Calm));
            Assert.False(CrestfowlCalmLogic.IsWaryHold(true, false, 2f, 5f, Calm));
            // The scrap case holds only while scrap offering is enabled; noScrap turns the same
            // inputs false.
            Assert.True(CrestfowlCalmLogic.IsWaryHold(false, true, 0f, 5f, Calm));
            CalmSettings noScrap = Calm;
            noScrap.ScrapOfferingEnabled = false;
            Assert.False(CrestfowlCalmLogic.IsWaryHold(false, true, 0f, 5f, noScrap));
            // Offering also needs scrap offering enabled. With it on, the result depends on the
            // last value and on the fourth flag.
            Assert.False(CrestfowlCalmLogic.IsOffering(true, false, false, false, false, true, false, 5f, noScrap));
            Assert.True(CrestfowlCalmLogic.IsOffering(true, false, false, false, false, true, false, 10f, Calm));
            Assert.False(CrestfowlCalmLogic.IsOffering(true, false, false, true, false, true, false, 5f, Calm));

            // Three of the four input sets count as a disruption. Only false, false, true at 1 is
            // calm.
            Assert.True(CrestfowlCalmLogic.IsDisruption(true, false, true, 50f, Calm));
            Assert.True(CrestfowlCalmLogic.IsDisruption(false, true, true, 7f, Calm));
            Assert.False(CrestfowlCalmLogic.IsDisruption(false, false, true, 1f, Calm));
            Assert.True(CrestfowlCalmLogic.IsDisruption(false, false, false, 1f, Calm));

            // Mounting is allowed from ThreatDisplay but not from Flee or Ridden.
            Assert.True(CrestfowlCalmLogic.CanMountState(CrestfowlState.ThreatDisplay));
            Assert.False(CrestfowlCalmLogic.CanMountState(CrestfowlState.Flee));
            Assert.False(CrestfowlCalmLogic.CanMountState(CrestfowlState.Ridden));
        }

        [Fact]
        public void VoiceAndRushEscalateDisplayToFlight()
        {
            // A loud voice turns post-ride settling into a threat display and a display into
            // flight.
            Assert.Equal(AngerReaction.ThreatDisplay, CrestfowlCalmLogic.OnLoudVoice(CrestfowlState.PostRideSettle, 0.75f, 10f, Anger));
            Assert.Equal(AngerReaction.Flee, CrestfowlCalmLogic.OnLoudVoice(CrestfowlState.ThreatDisplay, 0.8f, 5f, Anger));
            Assert.Equal(AngerReaction.Ignore, CrestfowlCalmLogic.OnLoudVoice(CrestfowlState.Ridden, 0.9f, 1f, Anger));
            // Ignored while ridden and in WildRoam at 0.7. At 0.9 in WildRoam it is also ignored
            // once VoiceAngersIt is off.
            Assert.Equal(AngerReaction.Ignore, CrestfowlCalmLogic.OnLoudVoice(CrestfowlState.WildRoam, 0.7f, 1f, Anger));
            AngerSettings quiet = Anger;
            quiet.VoiceAngersIt = false;
            Assert.Equal(AngerReaction.Ignore, CrestfowlCalmLogic.OnLoudVoice(CrestfowlState.WildRoam, 0.9f, 1f, quiet));

            // In WildRoam the pair 5 and 5.75 counts as a rush and 8 and 12 does not.
            // InspectOffering and Flee refuse a rush, while ThreatDisplay accepts one even with
            // both flags false.
            Assert.True(CrestfowlCalmLogic.IsRush(true, false, 5f, 5.75f, CrestfowlState.WildRoam, Anger));
            Assert.False(CrestfowlCalmLogic.IsRush(true, false, 8f, 12f, CrestfowlState.WildRoam, Anger));
            Assert.False(CrestfowlCalmLogic.IsRush(true, false, 5f, 4f, CrestfowlState.InspectOffering, Anger));
            Assert.True(CrestfowlCalmLogic.IsRush(false, false, 2f, 2f, CrestfowlState.ThreatDisplay, Anger));
            Assert.False(CrestfowlCalmLogic.IsRush(true, false, 2f, 9f, CrestfowlState.Flee, Anger));
            // A rush during a threat display causes flight, and during AggroChase it is ignored.
            Assert.Equal(AngerReaction.Flee, CrestfowlCalmLogic.OnRush(CrestfowlState.ThreatDisplay));
            Assert.Equal(AngerReaction.Ignore, CrestfowlCalmLogic.OnRush(CrestfowlState.AggroChase));
        }

        [Fact]
        public void SettleClockAndCalmByte()
        {
            // A negative settle time is already expired when it starts.
            CalmSettings negative = Calm;
            negative.PostRideSettleSeconds = -3f;
            Assert.True(CrestfowlCalmLogic.SettleExpired(CrestfowlCalmLogic.StartSettle(negative)));
            // A NaN delta leaves the clock at 12 instead of poisoning it, and subtracting 0.02
            // from 0.01 expires it.
            Assert.Equal(12f, CrestfowlCalmLogic.TickSettle(12f, float.NaN));
            Assert.True(CrestfowlCalmLogic.SettleExpired(CrestfowlCalmLogic.TickSettle(0.01f, 0.02f)));
            // 0.5 × 255 = 127.5, which rounds to 128; 3 clamps to 255, and 255 maps back to 1.
            Assert.Equal(128, CrestfowlCalmLogic.ToCalmByte(0.5f));
            Assert.Equal(255, CrestfowlCalmLogic.ToCalmByte(3f));
            Assert.Equal(1f, CrestfowlCalmLogic.FromCalmByte(255));
        }

        [Fact]
        public void CreaturesAreRankedAndEarnTheirReaction()
        {
            // Known type names are ranked by name. MouthDogAI is apex with 2 in the third argument
            // and mid-tier with 1. SandWormAI is ignored, and the bird's own type is ignored too.
            Assert.Equal(CreatureTier.ApexPredator, CrestfowlEcosystemLogic.Classify("MouthDogAI", false, 2, false, false));
            Assert.Equal(CreatureTier.MidTier, CrestfowlEcosystemLogic.Classify("MouthDogAI", false, 1, false, false));
            Assert.Equal(CreatureTier.Ignore, CrestfowlEcosystemLogic.Classify("SandWormAI", false, 0, false, false));
            Assert.Equal(CreatureTier.MidTier, CrestfowlEcosystemLogic.Classify("ForestGiantAI", false, 0, true, false));
            Assert.Equal(CreatureTier.Ignore, CrestfowlEcosystemLogic.Classify("CrestfowlAI", true, 0, true, true));
            // An unlisted name is Benign when the second argument is true and MidTier when it is
            // false.
            Assert.Equal(CreatureTier.Benign, CrestfowlEcosystemLogic.Classify("NewDayThing", true, 0, false, false));
            Assert.Equal(CreatureTier.MidTier, CrestfowlEcosystemLogic.Classify("NewNightThing", false, 0, false, false));

            // An apex creature at 9 causes flight but not at 15, and nothing happens during
            // AggroChase. A mid-tier creature draws a glance while roaming and a display during
            // the post-ride settle.
            Assert.Equal(EcosystemReaction.Flee, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.ApexPredator, false, 9f, false, CrestfowlState.WildRoam));
            Assert.Equal(EcosystemReaction.None, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.ApexPredator, false, 15f, false, CrestfowlState.WildRoam));
            Assert.Equal(EcosystemReaction.None, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.ApexPredator, false, 1f, true, CrestfowlState.AggroChase));
            Assert.Equal(EcosystemReaction.Glance, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.MidTier, true, 8f, true, CrestfowlState.WildRoam));
            Assert.Equal(EcosystemReaction.Display, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.MidTier, false, 8f, true, CrestfowlState.PostRideSettle));
            Assert.Equal(EcosystemReaction.None, CrestfowlEcosystemLogic.EvaluateWild(CreatureTier.Benign, false, 15f, true, CrestfowlState.WildRoam));
            // While ridden, an apex creature makes the bird skittish up to and including 20, and a
            // mid-tier one not even at 1.
            Assert.True(CrestfowlEcosystemLogic.IsRiddenSkittish(CreatureTier.ApexPredator, 20f, true));
            Assert.False(CrestfowlEcosystemLogic.IsRiddenSkittish(CreatureTier.ApexPredator, 21f, true));
            Assert.False(CrestfowlEcosystemLogic.IsRiddenSkittish(CreatureTier.MidTier, 1f, true));
        }

        /// <summary>
        /// A ride that starts at yaw -90 with seed 7.
        /// </summary>
        private static RideSimState Fresh() => CrestfowlRideLogic.CreateInitial(-90f, 7u, Ride);

        [Fact]
        public void GallopRunsOnStaminaAndExhaustionHoldsUntilAQuarterBack()
        {
            // The yaw is stored normalised into 0 to 360, so -90 reads as 270.
            RideSimState s = Fresh();
            Assert.Equal(270f, s.YawDegrees);
            var gallop = new RiderInput(0f, 1f, true);
            RideStepResult r = default;
            int steps = 0;
            // At 0.1 s per step, exhaustion after 80 or 81 steps means a full bar lasts about 8 s
            // of galloping at speed 11.5.
            while (!s.Exhausted && steps < 100) { r = CrestfowlRideLogic.Step(ref s, gallop, Ride, 0.1f, false, false); steps++; }
            Assert.InRange(steps, 80, 81);
            Assert.Equal(11.5f, s.Speed, 3);
            Assert.Equal(0f, s.Stamina, 3);
            // Nine more steps with sprint held leave the bird exhausted, not galloping and back at
            // speed 6.5.
            for (int i = 0; i < 9; i++) r = CrestfowlRideLogic.Step(ref s, gallop, Ride, 0.1f, false, false);
            Assert.False(r.IsGalloping);
            Assert.True(s.Exhausted);
            Assert.Equal(6.5f, s.Speed, 3);
            // Three more steps, 1.2 s after exhaustion in all, lift it and galloping resumes.
            for (int i = 0; i < 3; i++) r = CrestfowlRideLogic.Step(ref s, gallop, Ride, 0.1f, false, false);
            Assert.False(s.Exhausted);
            Assert.True(r.IsGalloping);

            // Reversing with sprint held tops out at -2.2 and spends no stamina.
            RideSimState back = Fresh();
            for (int i = 0; i < 20; i++) CrestfowlRideLogic.Step(ref back, new RiderInput(0f, -1f, true), Ride, 0.1f, false, false);
            Assert.Equal(-2.2f, back.Speed, 3);
            Assert.Equal(1f, back.Stamina);
        }

        [Fact]
        public void QuirksHesitateDriftAndBreakOnCounterSteer()
        {
            RideSimState s = Fresh();
            // A forced hesitation holds forward speed at 30% of 6.5, or 1.95, through five 0.1 s
            // steps.
            Assert.True(CrestfowlRideLogic.ForceHesitate(ref s, Ride));
            for (int i = 0; i < 5; i++) CrestfowlRideLogic.Step(ref s, new RiderInput(0f, 1f, false), Ride, 0.1f, false, false);
            Assert.Equal(6.5f * 0.3f, s.Speed, 3);
            // With QuirkFrequency at 0, hesitation can no longer be forced.
            RideSettings off = Ride;
            off.QuirkFrequency = 0f;
            Assert.False(CrestfowlRideLogic.ForceHesitate(ref s, off));
            // With 1 in the fourth argument the drift is refused; with 2 below it is accepted.
            Assert.False(CrestfowlRideLogic.TriggerContextQuirk(ref s, BirdQuirk.DriftLeft, 1f, Ride, false, false));

            s = Fresh();
            // Only one quirk runs at a time, so a second drift is refused while DriftRight is
            // active.
            Assert.True(CrestfowlRideLogic.TriggerContextQuirk(ref s, BirdQuirk.DriftRight, 2f, Ride, false, false));
            Assert.False(CrestfowlRideLogic.TriggerContextQuirk(ref s, BirdQuirk.DriftLeft, 2f, Ride, false, false));
            float yaw = s.YawDegrees;
            // One idle 0.1 s step turns the yaw by 1.8 degrees, that is 18 degrees per second.
            CrestfowlRideLogic.Step(ref s, new RiderInput(0f, 0f, false), Ride, 0.1f, false, false);
            Assert.Equal(yaw + 1.8f, s.YawDegrees, 3);
            // Five steps of counter-steer at -0.5 strafe break the drift.
            for (int i = 0; i < 5; i++) CrestfowlRideLogic.Step(ref s, new RiderInput(-0.5f, 0f, false), Ride, 0.1f, false, false);
            Assert.Equal(BirdQuirk.None, s.ActiveQuirk);
            // The cooldown reads 5.4, which matches 6 s ticked down over the six 0.1 s steps since
            // the trigger.
            Assert.Equal(6f, s.ContextQuirkCooldown + 0.6f, 3);

            // A drift that the next Step is expected to end.
            s = Fresh();
            CrestfowlRideLogic.TriggerContextQuirk(ref s, BirdQuirk.DriftLeft, 2f, Ride, false, false);
            // A true first trailing flag on Step ends a drift at once.
            CrestfowlRideLogic.Step(ref s, new RiderInput(0f, 0f, false), Ride, 0.1f, true, false);
            Assert.Equal(BirdQuirk.None, s.ActiveQuirk);
        }

        [Fact]
        public void DriftsAreRedirectedAwayFromLedges()
        {
            // The two flags behave as unsafe left and right sides. A drift toward the unsafe side
            // flips to the other side, a drift away is kept, and with both sides unsafe it becomes
            // a hesitation.
            Assert.Equal(BirdQuirk.DriftRight, CrestfowlRideLogic.ResolveSafeQuirk(BirdQuirk.DriftLeft, true, false));
            Assert.Equal(BirdQuirk.Hesitate, CrestfowlRideLogic.ResolveSafeQuirk(BirdQuirk.DriftRight, true, true));
            Assert.Equal(BirdQuirk.DriftRight, CrestfowlRideLogic.ResolveSafeQuirk(BirdQuirk.DriftRight, true, false));
            RideSimState s = Fresh();
            // TriggerContextQuirk applies the same redirect, turning DriftRight into DriftLeft
            // when the right side is flagged.
            CrestfowlRideLogic.TriggerContextQuirk(ref s, BirdQuirk.DriftRight, 1f, Ride, false, true);
            Assert.Equal(BirdQuirk.DriftLeft, s.ActiveQuirk);
        }

        [Fact]
        public void RiderInputCrossesTheWireAndStepsKeepOut()
        {
            // 0.456 is sent as 46 hundredths, and -3 clamps to -100.
            CrestfowlRideLogic.QuantizeInput(0.456f, -3f, true, out sbyte strafe, out sbyte forward, out byte flags, true);
            Assert.Equal(46, strafe);
            Assert.Equal(-100, forward);
            // 127 decodes clamped to 1, 46 comes back as 0.46, and OR-ing 4 into the flags sets
            // JumpHeld.
            RiderInput input = CrestfowlRideLogic.DequantizeInput(strafe, 127, (byte)(flags | 4));
            Assert.Equal(0.46f, input.Strafe, 3);
            Assert.Equal(1f, input.Forward);
            Assert.True(input.Sprint && input.JumpHeld);

            // Each keep-out call edits x and z in place and returns whether it moved them: (-2, 0)
            // is moved to x 0, and (2, 0) is left alone.
            float x = -2f, z = 0f;
            Assert.True(CrestfowlRideLogic.KeepOutOfCircle(3f, 0f, ref x, ref z, 0f, 0f, 2f));
            Assert.Equal(0f, x, 3);
            x = 2f;
            Assert.False(CrestfowlRideLogic.KeepOutOfCircle(3f, 0f, ref x, ref z, 0f, 0f, 2f));
            x = -2f; z = 3f;
            // The box case moves only x, keeping z at 3; with 5 in the second argument, nothing is
            // moved.
            Assert.True(CrestfowlRideLogic.KeepOutOfBox(1.5f, 0f, ref x, ref z, -1f, -1f, 1f, 1f));
            Assert.Equal(0f, x, 3);
            Assert.Equal(3f, z, 3);
            x = -2f; z = 0f;
            Assert.False(CrestfowlRideLogic.KeepOutOfBox(1.5f, 5f, ref x, ref z, -1f, -1f, 1f, 1f));
            Assert.NotEqual(0u, CrestfowlRideLogic.CombineSeed(0, 0, 0));
            // Bits above the low 32 of the second argument still change the seed.
            Assert.NotEqual(CrestfowlRideLogic.CombineSeed(1, 1UL << 32, 0), CrestfowlRideLogic.CombineSeed(1, 0, 0));
        }

        [Fact]
        public void JumpsHopsDoubleJumpsAndGlides()
        {
            // Only 0.1 stamina, and a default air state on the ground.
            var air = default(AirSimState);
            float stamina = 0.1f;
            bool exhausted = false;
            // The jump becomes the exhausted hop with no planar speed and costs 0.075, leaving
            // 0.025; a second jump right after is refused.
            Assert.True(CrestfowlAirLogic.TryConsumeJump(ref air, ref stamina, ref exhausted, -3f, Air, out bool dbl));
            Assert.Equal(Air.ExhaustedHopVelocity, air.VerticalVelocity);
            Assert.Equal(0f, air.PlanarSpeed);
            Assert.Equal(0.025f, stamina, 4);
            Assert.False(CrestfowlAirLogic.TryConsumeJump(ref air, ref stamina, ref exhausted, 0f, Air, out dbl));

            // From full stamina, a jump and then a double jump.
            air = default;
            stamina = 1f;
            CrestfowlAirLogic.TryConsumeJump(ref air, ref stamina, ref exhausted, 6f, Air, out dbl);
            // The first jump and the double jump together cost 0.3, leaving 0.7, and a third is
            // refused.
            Assert.True(CrestfowlAirLogic.TryConsumeJump(ref air, ref stamina, ref exhausted, 6f, Air, out dbl));
            Assert.True(dbl);
            Assert.Equal(0.7f, stamina, 4);
            Assert.False(CrestfowlAirLogic.TryConsumeJump(ref air, ref stamina, ref exhausted, 6f, Air, out dbl));

            // Falling at -10 with glide held for 1 s is expected to slow to -2.6 and spend 0.12
            // stamina, from 0.7 to 0.58.
            air.VerticalVelocity = -10f;
            AirStepResult step = CrestfowlAirLogic.StepRidden(ref air, ref stamina, ref exhausted, 1f, 0f, true, 0f, Air, 1f);
            Assert.True(step.IsGliding);
            Assert.Equal(-2.6f, air.VerticalVelocity, 3);
            Assert.Equal(0.58f, stamina, 4);
            // 0.01 stamina cannot pay for 0.5 s of gliding, so the glide stops and exhausted is
            // set.
            stamina = 0.01f;
            step = CrestfowlAirLogic.StepRidden(ref air, ref stamina, ref exhausted, 1f, 0f, true, 0f, Air, 0.5f);
            Assert.False(step.IsGliding);
            Assert.True(exhausted);

            // Landing at -20 with the flag true gives an impact of 0.2, and at -10.5 with it false
            // gives 0.625.
            Assert.Equal(0.2f, CrestfowlAirLogic.ComputeLandingImpact(-20f, true));
            Assert.Equal(0.625f, CrestfowlAirLogic.ComputeLandingImpact(-10.5f, false), 4);
            // Landing clears airborne, gliding and the jump count, so the next jump starts fresh.
            CrestfowlAirLogic.ResetOnLand(ref air);
            Assert.False(air.Airborne || air.Gliding);
            Assert.Equal(0, air.JumpsUsed);
        }

        [Fact]
        public void WildHopGlidesOnlyWhenAllowed()
        {
            // A wild hop at 9 planar speed with gliding not allowed keeps that speed and never
            // glides, even with glide held for 1 s.
            var air = default(AirSimState);
            CrestfowlAirLogic.StartWildHop(ref air, 9f, false, Air);
            for (int i = 0; i < 10; i++) CrestfowlAirLogic.StepWild(ref air, 0f, true, Air, 0.1f);
            Assert.False(air.Gliding);
            Assert.Equal(9f, air.PlanarSpeed);
            // The same hop with gliding allowed is gliding at -3 vertical after 1 s.
            CrestfowlAirLogic.StartWildHop(ref air, 9f, true, Air);
            for (int i = 0; i < 10; i++) CrestfowlAirLogic.StepWild(ref air, 0f, true, Air, 0.1f);
            Assert.True(air.Gliding);
            Assert.Equal(-3f, air.VerticalVelocity, 3);
        }

        [Fact]
        public void SurfacesAndClipPicks()
        {
            // Tags map to surfaces: Tree to Grass and Untagged to Hard, while "snow" and null both
            // fall to Dirt.
            Assert.Equal(CrestfowlSurface.Grass, CrestfowlSounds.SurfaceFromTag("Tree"));
            Assert.Equal(CrestfowlSurface.Hard, CrestfowlSounds.SurfaceFromTag("Untagged"));
            Assert.Equal(CrestfowlSurface.Dirt, CrestfowlSounds.SurfaceFromTag("snow"));
            Assert.Equal(CrestfowlSurface.Dirt, CrestfowlSounds.SurfaceFromTag(null));
            // With two clips, PickRandom never returns the previous pick again, so the picks
            // alternate; previous is updated in place.
            var clips = new[] { new AudioClip(), new AudioClip() };
            AudioClip previous = null;
            for (int i = 0; i < 10; i++)
            {
                AudioClip last = previous;
                Assert.NotSame(last, CrestfowlSounds.PickRandom(clips, ref previous));
            }
            // An empty array returns null and leaves previous as it was.
            Assert.Null(CrestfowlSounds.PickRandom(new AudioClip[0], ref previous));
            Assert.NotNull(previous);
            // Index 1 becomes the _01 file of the hiss set.
            Assert.Equal("Assets/ZENRIRIX/Crestfowl/Audio/cf_hiss_01.wav", CrestfowlBundleNames.ClipPath(CrestfowlBundleNames.HissSet, 1));
        }

        [Fact]
        public void KeyLabelsPickTheDevicesFirstPlainBinding()
        {
            // A composite entry, a gamepad button, a keyboard key with an empty label, and a
            // keyboard key labelled J.
            var bindings = new List<ActionBindingLabel.Binding>
            {
                new ActionBindingLabel.Binding("2DVector", "W/A/S/D", true),
                new ActionBindingLabel.Binding("<Gamepad>/buttonSouth", "A", false),
                new ActionBindingLabel.Binding("<Keyboard>/space", "", false),
                new ActionBindingLabel.Binding("<Keyboard>/j", "J", false),
            };
            // Composite and unlabelled bindings are skipped, and the first plain binding for the
            // asked device wins: J for keyboard, A for gamepad.
            Assert.Equal("J", ActionBindingLabel.Pick(bindings, false));
            Assert.Equal("A", ActionBindingLabel.Pick(bindings, true));
            // A path naming no device gives Unbound.
            Assert.Equal(ActionBindingLabel.Unbound, ActionBindingLabel.Pick(new[] { new ActionBindingLabel.Binding("<>/x", "X", false) }, false));
        }

        [Fact]
        public void BlinkCurveAndPupilAxes()
        {
            // The blink is open at 0.25 s, half shut at 0.035 s, fully shut at 0.1 s and half open
            // again at 0.185 s.
            Assert.Equal(0f, CrestfowlEyeLogic.BlinkClosure(0.25f));
            Assert.Equal(0.5f, CrestfowlEyeLogic.BlinkClosure(0.035f), 4);
            Assert.Equal(1f, CrestfowlEyeLogic.BlinkClosure(0.1f));
            Assert.Equal(0.5f, CrestfowlEyeLogic.BlinkClosure(0.185f), 4);
            // (1, 0, √3) lies 30 degrees off forward, half of the 60 degree limit, so x is 0.5 and
            // y stays 0.
            CrestfowlEyeLogic.Look(1f, 0f, Mathf.Sqrt(3f), 60f, 35f, out float x, out float y);
            Assert.Equal(0.5f, x, 4);
            Assert.Equal(0f, y);
            // Looking straight down saturates y at -1.
            CrestfowlEyeLogic.Look(0f, -1f, 0f, 60f, 35f, out x, out y);
            Assert.Equal(-1f, y);
        }
    }
}
