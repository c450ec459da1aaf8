/*
 * Exercises the Moder enemy in one shared simulated game session and its pure rule classes on
 * their own. The run tests write Plugin.ModerConfig entries, start a round, advance time with Run
 * and RunUntil, and then check behaviour state indices, health, positions and causes of death. The
 * config object is static and one fixture is shared by every class in the "moder" collection. So
 * each test either sets every weight it relies on through Start or restores what it changed in a
 * finally block. The rule tests need no session and call the mood, hypnosis, siege and turn logic
 * directly with chosen numbers.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using DalteBex;
using DalteBex.AI;
using DalteBex.World;
using GameNetcodeStuff;
using HarmonyLib;
using Parts.Tests;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DalteBex.Tests
{
    /// <summary>
    /// Fixture built once and handed to every test class in the "moder" collection; its base is
    /// given the plugin type.
    /// </summary>
    public sealed class ModerSession : PartSession
    {
        public ModerSession() : base(typeof(Plugin)) { }
    }

    /// <summary>
    /// Binds the collection name to ModerSession; xUnit runs the classes of one collection one
    /// after another, so they never use the session at the same time.
    /// </summary>
    [CollectionDefinition("moder")]
    public sealed class ModerCollection : ICollectionFixture<ModerSession> { }

    [Collection("moder")]
    public class ModerRunTests
    {
        private readonly ModerSession _s;
        public ModerRunTests(ModerSession s) { _s = s; }

        /// <summary>One mood only, no bluffs, the director only when asked, Player0 (the local player) outside and standing still.</summary>
        private EnemyAI Start(int hunt, int stalk, int stare, bool director = false)
        {
            // Every call writes all four weights, the director and bluffing, so nothing left in
            // the shared config by an earlier test carries over; SiegeWeight is always 0 here.
            ModerConfig c = Plugin.ModerConfig;
            c.HuntWeight.Value = hunt; c.StalkWeight.Value = stalk; c.StareWeight.Value = stare; c.SiegeWeight.Value = 0;
            c.DynamicDirectorEnabled.Value = director;
            c.BluffChargeEnabled.Value = false;
            // The config writes above take effect because the round starts after them;
            // outsideFirst puts the player on the surface, where this outside enemy spawns.
            _s.Session.StartRound("Experimentation", players: 1, outsideFirst: true);
            _s.Session.PlayersWalk = false;
            // The round must hold exactly one enemy and it must be a ModerAI, otherwise Single or
            // IsType fails.
            return Assert.IsType<ModerAI>(_s.Session.Enemies.Single());
        }

        [Fact]
        public void RegistersOutsideWithItsWeightsAndPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.moder"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:moder");
            // This is the look-input patch that the stare test depends on to damp a mouse turn.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "CalculateNormalLookingInput")));
            _s.Session.StartRound("Titan", players: 0);
            // Titan gives rarity 20 and the Company moon gives 0.
            Assert.Equal(20, _s.Session.Level.OutsideEnemies.Single(e => e.enemyType.enemyName == "Moder").rarity);
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "moder");
            _s.Session.StartRound("Company", players: 0);
            Assert.Equal(0, _s.Session.Level.OutsideEnemies.Single(e => e.enemyType.enemyName == "Moder").rarity);
            try
            {
                // Worked value: the override sets Titan to 30 and the multiplier 1.5 scales it to
                // 45.
                Plugin.ModerConfig.MoonOverrides.Value = "Titan:30";
                Plugin.ModerConfig.SpawnWeightMultiplier.Value = 1.5f;
                _s.Session.StartRound("Titan", players: 0);
                Assert.Equal(45, _s.Session.Level.OutsideEnemies.Single(e => e.enemyType.enemyName == "Moder").rarity);
            }
            finally
            {
                // Restored even on failure, because later tests read the same config.
                Plugin.ModerConfig.MoonOverrides.Value = "";
                Plugin.ModerConfig.SpawnWeightMultiplier.Value = 1f;
            }
        }

        [Fact]
        public void StalkMoodKeepsItsDistance()
        {
            EnemyAI moder = Start(0, 100, 0);
            // Waits up to 3 s for the stalk state, then watches for 10 s: it must stay more than
            // 10 m away and leave health at 100.
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Stalk, 3f));
            _s.Session.Run(10f);
            Assert.True(Vector3.Distance(moder.transform.position, _s.Session.Players[0].transform.position) > 10f);
            Assert.Equal(100, _s.Session.Players[0].health);
        }

        /// <summary>A hunt that charges, then grabs Player0, who stands in front of the hand as the grab closes.</summary>
        private PlayerControllerB GrabbedInAHunt(float crushChance)
        {
            // Written before Start so that the grab in this round uses it.
            Plugin.ModerConfig.CrushChance.Value = crushChance;
            EnemyAI moder = Start(100, 0, 0);
            PlayerControllerB player = _s.Session.Players[0];
            // A charge must begin within 5 s and turn into a grab within 10 s more.
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Charge, 5f));
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Grab, 10f));
            // Three metres along its forward axis puts the player in front of the hand as the grab
            // closes.
            player.transform.position = moder.transform.position + moder.transform.forward * 3f;
            return player;
        }

        [Fact]
        public void HuntChargesGrabsAndCrushes()
        {
            // With a crush chance of 1 the player must die by Crushing within 10 s.
            PlayerControllerB player = GrabbedInAHunt(1f);
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 10f));
            Assert.Equal(CauseOfDeath.Crushing, player.causeOfDeath);
        }

        [Fact]
        public void AGrabThatDoesNotCrushThrowsThePlayerOutOfTheHand()
        {
            // With a crush chance of 0 the player is first held in a special interact animation,
            // then thrown.
            PlayerControllerB player = GrabbedInAHunt(0f);
            Assert.True(_s.RunUntil(() => player.inSpecialInteractAnimation, 5f));
            // The throw shows up as a nonzero externalForceAutoFade; its length must match
            // ThrowSpeed to one decimal place.
            Assert.True(_s.RunUntil(() => player.externalForceAutoFade != Vector3.zero, 10f));
            // Launched at ThrowSpeed, 35 degrees up, out of the hand and alive until it lands.
            Assert.Equal(Plugin.ModerConfig.ThrowSpeed.Value, player.externalForceAutoFade.magnitude, 1);
            // Fifty-five degrees from straight up is 35 degrees above the horizon; afterwards the
            // player is out of the animation and alive.
            Assert.Equal(55f, Vector3.Angle(Vector3.up, player.externalForceAutoFade), 0);
            Assert.False(player.inSpecialInteractAnimation);
            Assert.False(player.isPlayerDead);
        }

        [Fact]
        public void AnAntlerTouchInARealChargeStabsThePlayerAndStopsTheCharge()
        {
            ModerAI moder = (ModerAI)Start(100, 0, 0);
            PlayerControllerB player = _s.Session.Players[0];
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Charge, 5f));
            // The player meets an antler: the prefab's antler trigger reports the touch.
            player.transform.position = moder.transform.position + moder.transform.forward * 3f;
            // Calls the touch handler directly, as the antler trigger would, with index 0.
            moder.OnAntlerTouch(player, 0);
            Assert.True(player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Stabbing, player.causeOfDeath);
            // The position is recorded and then 0.5 s is run, to check that the charge stopped:
            // the enemy may move less than 0.1 m.
            Vector3 at = moder.transform.position;
            _s.Session.Run(0.5f);
            Assert.True(Vector3.Distance(at, moder.transform.position) < 0.1f);
        }

        [Fact]
        public void AfterACalmStareThatEndsInFleeingItWalksBackFacingThePlayer()
        {
            // A flee chance of 1 makes the calm stare end in Flee; the director is switched on for
            // this run.
            Plugin.ModerConfig.StareFleeChance.Value = 1f;
            EnemyAI moder = Start(0, 0, 100, director: true);
            Transform player = _s.Session.Players[0].transform;
            // The player looks away, so its eyes never hold him.
            player.rotation = Quaternion.LookRotation(Vector3.back);
            // Allows up to 30 s for the stare to turn into Flee.
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Flee, 30f));
            float before = Vector3.Distance(moder.transform.position, player.position);
            _s.Session.Run(2f);
            // Over the next 2 s the gap must grow by more than 2 m while its forward stays within
            // 15 degrees of the flat direction to the player, so it moves away facing him.
            Assert.True(Vector3.Distance(moder.transform.position, player.position) > before + 2f);
            Assert.True(Vector3.Angle(moder.transform.forward, Vector3.ProjectOnPlane(player.position - moder.transform.position, Vector3.up)) < 15f);
        }

        [Fact]
        public void ScrapDroppedNearItBuysATruceFromItsCloseAttack()
        {
            ModerConfig c = Plugin.ModerConfig;
            // Agitation starts at 100 and never decays, so it stays at its highest for the whole
            // run.
            c.InitialAgitation.Value = 100f;
            c.AgitationDecayPerSecond.Value = 0f;
            try
            {
                EnemyAI moder = Start(0, 100, 0, director: true);
                PlayerControllerB player = _s.Session.Players[0];
                // The scrap starts in the player's first slot and is marked held, as if carried.
                GrabbableObject scrap = Scrap(player.transform.position);
                scrap.isHeld = true;
                player.ItemSlots[0] = scrap;
                Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Stalk, 3f));
                _s.Session.Run(1f);
                // The player walks up to it and drops the scrap at his feet, then steps right up to it.
                player.transform.position = scrap.transform.position = moder.transform.position + moder.transform.forward * 8f;
                // Emptying the slot and clearing isHeld drops the scrap at the spot 8 m in front
                // of the enemy.
                player.ItemSlots[0] = null;
                scrap.isHeld = false;
                // Half a second passes with the scrap on the ground before the player closes to 3
                // m.
                _s.Session.Run(0.5f);
                player.transform.position = moder.transform.position + moder.transform.forward * 3f;
                // No chase may start within 3 s, so RunUntil must return false, and health stays
                // full.
                Assert.False(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Chase, 3f));
                Assert.Equal(100, player.health);
            }
            finally
            {
                // Written back to 15 and 1.8 for the tests that follow.
                c.InitialAgitation.Value = 15f;
                c.AgitationDecayPerSecond.Value = 1.8f;
            }
        }

        [Fact]
        public void UnattendedScrapOutsideIsInspectedAndFlickedAway()
        {
            EnemyAI moder = Start(0, 100, 0, director: true);
            // Nobody is outside to stalk, and the surface has its floor.
            _s.Session.Players[0].isInsideFactory = true;
            // A 200 by 200 m thin box on the Room layer serves as the surface floor.
            new GameObject("Ground") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>().size = new Vector3(200f, 0.02f, 200f);
            // Its first look for scrap comes 20 s after it spawns.
            _s.Session.Run(20f);
            // The scrap appears 6 m to its right.
            GrabbableObject scrap = Scrap(moder.transform.position + moder.transform.right * 6f);
            Vector3 at = scrap.transform.position;
            // It walks up, looks the scrap over, then flicks it: the scrap falls again.
            Assert.True(_s.RunUntil(() => !scrap.hasHitGround, 15f));
            // hasHitGround turning false marks the flick; by then it must stand within 3.5 m of
            // where the scrap lay. The scrap must land again within 2 s, 1.2 to 2.3 m from its
            // start.
            Assert.True(Vector3.Distance(moder.transform.position, at) < 3.5f);
            Assert.True(_s.RunUntil(() => scrap.hasHitGround, 2f));
            Assert.InRange(Vector3.Distance(at, scrap.transform.position), 1.2f, 2.3f);
        }

        /// <summary>A piece of scrap on the surface, as the level's scrap spawn leaves it.</summary>
        private static GrabbableObject Scrap(Vector3 at)
        {
            // A Props layer, a small box collider and a NetworkObject make it like level scrap.
            var scrap = new GameObject("Scrap") { layer = LayerMask.NameToLayer("Props") };
            scrap.transform.position = at;
            scrap.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.3f, 0.4f);
            NetworkObject network = scrap.AddComponent<NetworkObject>();
            var item = scrap.AddComponent<GrabbableObject>();
            // A fresh Item flagged as scrap; isInFactory false and hasHitGround true describe
            // scrap lying on the surface.
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.isScrap = true;
            item.isInFactory = false;
            item.hasHitGround = true;
            // Spawned only after every component and field is set.
            network.Spawn();
            return item;
        }

        [Fact]
        public void StareHypnotisesTheViewerAndResistsTheirMouse()
        {
            ModerAI moder = (ModerAI)Start(0, 0, 100);
            PlayerControllerB player = _s.Session.Players[0];
            Transform camera = player.gameplayCamera.transform;
            bool resisted = false;
            // Up to 1000 steps of 0.02 s, about 20 s of game time, stopping as soon as one mouse
            // turn is resisted.
            for (int i = 0; i < 1000 && !resisted; i++)
            {
                // The player keeps looking at its eyes; once it holds them, a mouse turn is damped.
                Vector3 toEyes = moder.HypnosisEyePosition - camera.position;
                player.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(toEyes, Vector3.up));
                // Pitch is the negative elevation angle to the eyes, because a positive x rotation
                // in Unity tilts the view down; with the body yaw above, this aims the camera
                // straight at the eyes.
                camera.localEulerAngles = new Vector3(-Mathf.Atan2(toEyes.y, new Vector2(toEyes.x, toEyes.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
                _s.Session.Run(0.02f);
                // The mouse is only tried once the enemy is in its stare state.
                if (moder.currentBehaviourStateIndex != (int)ModerState.Stare) continue;
                float before = player.transform.eulerAngles.y;
                // A lookInput of 10 turns a free player 10 degrees, as the check after EndRound
                // shows; a turn under 9 degrees counts as resisted.
                player.lookInput = new Vector2(10f, 0f);
                _s.Session.Run(0.02f);
                resisted = Mathf.Abs(Mathf.DeltaAngle(before, player.transform.eulerAngles.y)) < 9f;
            }
            Assert.True(resisted);

            // The round's end clears hypnosis through the part's round-reset registration.
            _s.Session.EndRound();
            // After the round ends, the same input must turn the full 10 degrees, to one decimal
            // place.
            float yaw = player.transform.eulerAngles.y;
            player.lookInput = new Vector2(10f, 0f);
            _s.Session.Run(0.02f);
            Assert.Equal(10f, Mathf.DeltaAngle(yaw, player.transform.eulerAngles.y), 1);
        }

        [Fact]
        public void AHitProvokesAChaseOfTheAttackerButDoesNotHurtIt()
        {
            EnemyAI moder = Start(0, 100, 0);
            // These are changed after Start, so the round is started again below to apply the
            // director and agitation 70; Start resets the director for later tests, so only
            // agitation is restored.
            Plugin.ModerConfig.DynamicDirectorEnabled.Value = true;
            Plugin.ModerConfig.InitialAgitation.Value = 70f;
            try
            {
                _s.Session.StartRound("Experimentation", players: 1, outsideFirst: true);
                moder = _s.Session.Enemies.Single();
                Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Stalk, 3f));
                // A 5-damage hit from Player0 must turn stalking into Chase within 1 s and leave
                // it alive.
                moder.HitEnemy(5, _s.Session.Players[0], true);
                Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Chase, 1f));
                Assert.False(moder.isEnemyDead);
            }
            finally
            {
                Plugin.ModerConfig.InitialAgitation.Value = 15f;
            }
        }
    }

    [Collection("moder")]
    public class ModerSiegeTests
    {
        private readonly ModerSession _s;
        public ModerSiegeTests(ModerSession s) { _s = s; }

        [Fact]
        public void APlayerWhoShutsHimselfInTheShipIsBesiegedThroughTheRippedDoor()
        {
            ModerConfig c = Plugin.ModerConfig;
            // Hunt and siege both at 100, with no director, no bluff and no pre-siege harassment,
            // so shutting the player in leads straight to a siege.
            c.HuntWeight.Value = 100; c.StalkWeight.Value = 0; c.StareWeight.Value = 0; c.SiegeWeight.Value = 100;
            c.DynamicDirectorEnabled.Value = false;
            c.BluffChargeEnabled.Value = false;
            c.PreSiegeHarassmentEnabled.Value = false;
            _s.Session.StartRound("Experimentation", players: 1, outsideFirst: true);
            _s.Session.PlayersWalk = false;
            PlayerControllerB player = _s.Session.Players[0];
            EnemyAI moder = _s.Session.Enemies.Single();
            // Either a chase or a charge counts as the hunt having begun.
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Chase || moder.currentBehaviourStateIndex == (int)ModerState.Charge, 5f));
            // The player is moved, flagged as in the ship room and shut in; Siege must follow
            // within 3 s.
            player.transform.position = new Vector3(0f, 0f, -30f);
            player.isInHangarShipRoom = true;
            StartOfRound.Instance.SetShipDoorsClosed(true);
            Assert.True(_s.RunUntil(() => moder.currentBehaviourStateIndex == (int)ModerState.Siege, 3f));
            // The doors must be forced open within 40 s, and then it must stand inside the ship's
            // inner room bounds within 30 s.
            Assert.True(_s.RunUntil(() => !StartOfRound.Instance.hangarDoorsClosed, 40f));
            Assert.True(_s.RunUntil(() => StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(moder.transform.position), 30f));
        }
    }

    [Collection("moder")]
    public class ModerConfigTests
    {
        private readonly ModerSession _s;
        public ModerConfigTests(ModerSession s) { _s = s; }

        [Fact]
        public void UntouchedOldDefaultsTakeTheNewOnesAndCustomValuesStay()
        {
            string path = Path.Combine(_s.ConfigDir, "old.cfg");
            // The old file lists each key beside the default it was written under.
            File.WriteAllText(path, "[Movement]\n\n# Default value: 7\nRunSpeed = 7\n\n# Default value: 8\nChargeSpeed = 9.5\n\n[Moods]\n\n# Default value: 60\nHuntWeight = 60\n");
            // The false argument stops the file being saved when the ConfigFile is built.
            var config = new ModerConfig(new ConfigFile(path, false));
            // RunSpeed, still at its old default 7, is replaced; ChargeSpeed 9.5 differs from its
            // old default 8 and is kept; HuntWeight, at its old default 60, becomes the new 25.
            Assert.NotEqual(7f, config.RunSpeed.Value);
            Assert.Equal(9.5f, config.ChargeSpeed.Value);
            Assert.Equal(25, config.HuntWeight.Value);
        }
    }

    public class ModerRulesTests
    {
        [Fact]
        public void AgitationBandsAndGrabOutcomes()
        {
            // Agitation 10, 45 and 80 fall in the curious, mischievous and hostile bands.
            Assert.Equal(ModerDisposition.Curious, ModerMoodLogic.DispositionOf(10f));
            Assert.Equal(ModerDisposition.Mischievous, ModerMoodLogic.DispositionOf(45f));
            Assert.Equal(ModerDisposition.Hostile, ModerMoodLogic.DispositionOf(80f));
            // At agitation 90 the result follows the third argument: 1 with roll 0.1 gives Crush,
            // and 0 with roll 0.9 gives LethalThrow. At agitation 5 with the last flag set, it is
            // one of the two gentle outcomes.
            Assert.Equal(ModerGrabOutcome.Crush, ModerMoodLogic.ChooseGrabOutcome(90f, 0.1, 1f, false));
            Assert.Equal(ModerGrabOutcome.LethalThrow, ModerMoodLogic.ChooseGrabOutcome(90f, 0.9, 0f, false));
            Assert.Contains(ModerMoodLogic.ChooseGrabOutcome(5f, 0.1, 1f, true), new[] { ModerGrabOutcome.StareAndDrop, ModerGrabOutcome.SurvivableToss });
        }

        [Fact]
        public void HypnosisEngagesAfterOnsetAndBreaksOnAFightWithImmunity()
        {
            var tuning = ModerHypnosisLogic.DefaultTuning;
            var state = new ModerHypnosisState();
            var sample = new ModerHypnosisSample { Offered = true, PlayerValid = true, HasLineOfSight = true, Now = 10f, Distance = 5f, AngleToEyesDegrees = 1f };
            // Looking 1 degree off the eyes from 5 with line of sight: a 0.1 s step is short of
            // onset, and a further 1 s step acquires hypnosis.
            Assert.Equal(ModerHypnosisTransition.None, ModerHypnosisLogic.StepState(ref state, in sample, in tuning, 0.1f));
            Assert.Equal(ModerHypnosisTransition.Acquired, ModerHypnosisLogic.StepState(ref state, in sample, in tuning, 1f));
            // Looking almost directly away while hypnotised breaks it as a fight.
            sample.AngleToEyesDegrees = 179f;
            Assert.Equal(ModerHypnosisTransition.BrokenByFight, ModerHypnosisLogic.StepState(ref state, in sample, in tuning, 0.1f));
            sample.AngleToEyesDegrees = 1f;
            // A 5 s look at the same Now afterwards brings no transition, and ImmuneUntil lies
            // beyond Now.
            Assert.Equal(ModerHypnosisTransition.None, ModerHypnosisLogic.StepState(ref state, in sample, in tuning, 5f));
            Assert.True(state.ImmuneUntil > sample.Now);
        }

        [Fact]
        public void SiegeApproachRestartsItsStallClockOnlyOnRealProgress()
        {
            var progress = new ModerSiegeProgress();
            // Worked trace: distance 10 at time 0, 9 at 11 and 8 at 11.5 each count as progress
            // and keep walking. Still 8 at 30, 18.5 s after the last progress, aborts. At 0.5 it
            // reports Ready.
            Assert.Equal(ModerDoorApproach.Walk, ModerMoodLogic.ApproachDoorWithProgress(ref progress, 10f, 0f, false, 0f, false));
            Assert.Equal(ModerDoorApproach.Walk, ModerMoodLogic.ApproachDoorWithProgress(ref progress, 9f, 0f, false, 11f, false));
            Assert.Equal(ModerDoorApproach.Walk, ModerMoodLogic.ApproachDoorWithProgress(ref progress, 8f, 0f, false, 11.5f, false));
            Assert.Equal(ModerDoorApproach.Abort, ModerMoodLogic.ApproachDoorWithProgress(ref progress, 8f, 0f, false, 30f, false));
            Assert.Equal(ModerDoorApproach.Ready, ModerMoodLogic.ApproachDoorWithProgress(ref progress, 0.5f, 5f, false, 31f, false));
        }

        [Fact]
        public void TurnPresenterTakesTheLongerClipForHalfTurns()
        {
            var turn = new ModerTurnPresenter();
            // A first turn with the last flag true starts as a half turn; a second Begin one
            // second later with the flag false is refused.
            Assert.True(turn.Begin(1, 1, 0f, 0f, true));
            Assert.True(turn.Is180);
            Assert.False(turn.Begin(1, 1, 0f, 1f, false));
            // A turn the other way at time 2 starts as a quarter turn.
            Assert.True(turn.Begin(-1, 2, 0f, 2f));
            Assert.False(turn.Is180);
            // At 1.6 the half-turn clip has reached 180 degrees and the quarter-turn clip 90.
            Assert.Equal(180f, ModerTurnLogic.ReachedYaw(1.6f, true));
            Assert.Equal(90f, ModerTurnLogic.ReachedYaw(1.6f, false));
        }
    }
}
