/*
 * Drives the Crestfowl enemy end to end inside one shared CrestfowlSession. Each test starts a
 * round and advances the simulation with RunUntil or Session.Run, sometimes while holding keys,
 * then checks the bird's State, animator, audio, log lines and the player's controller fields.
 * Private helpers build what the bird reacts to: loose scrap, tagged ground boxes and a minimal
 * player body rig. Every test in the "crestfowl" collection gets the same session through the
 * constructor, and xUnit never runs tests of one collection in parallel. The Harmony patch in the
 * late-dismount test is removed in finally, so later tests see the normal dismount.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SelroDor.Tests
{
    [Collection("crestfowl")]
    public class CrestfowlRunTests
    {
        private readonly CrestfowlSession _s;
        public CrestfowlRunTests(CrestfowlSession s) { _s = s; }

        /// <summary>
        /// Sets the scrap flag, marks the item outside the factory and already landed, then places
        /// it at the point. The bird's scrap tests rely on this object being noticed.
        /// </summary>
        private static GrabbableObject Scrap(Vector3 at)
        {
            var item = new GameObject("Scrap").AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.isScrap = true;
            item.isInFactory = false;
            item.hasHitGround = true;
            item.transform.position = at;
            return item;
        }

        /// <summary>A round with the player standing behind the bird, facing it, who presses Interact.</summary>
        private (CrestfowlAI Bird, PlayerControllerB Player) Mounted()
        {
            // Holding E for only 0.1 s must mount the bird, so the riding tests fail at once if
            // mounting is ever delayed past that.
            var (bird, player) = _s.Round(1, -2.6f);
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Ridden, 0.1f, KeyCode.E));
            return (bird, player);
        }

        [Fact]
        public void LoadsRegistersDaytimeWeightsAndRetiresOldKeys()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.crestfowl"));
            Assert.True(_s.Log.Contains("Registered as 'Crestfowl'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:crestfowl");
            // The bird must appear only in each moon's daytime list, at that moon's weight, and
            // never in the interior Enemies list.
            foreach ((string moon, int weight) in new[] { ("Experimentation", 10), ("Vow", 20), ("Titan", 3) })
            {
                _s.Session.StartRound(moon);
                Assert.Equal(weight, _s.Session.Level.DaytimeEnemies.Single(e => e.enemyType.enemyName == "Crestfowl").rarity);
                Assert.DoesNotContain(_s.Session.Level.Enemies, e => e.enemyType.enemyName == "Crestfowl");
            }
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "crestfowl");

            // The config file is read back after load to check that the section and the gallop
            // default were written and the retired keys were dropped.
            string cfg = File.ReadAllText(_s.ConfigPath);
            Assert.Contains("[Core Stats]", cfg);
            Assert.Contains("RideGallopSpeed = 11.5", cfg);
            Assert.DoesNotContain("CrouchCalmSeconds", cfg);
            Assert.DoesNotContain("CalmDurationSeconds", cfg);
            // Only CrouchCalmSeconds is logged as removed. CalmDurationSeconds appears nowhere in
            // the file, yet it must produce no removal line.
            Assert.True(_s.Log.Contains("Removed retired setting Abilities.CrouchCalmSeconds = 6"));
            Assert.False(_s.Log.Contains("Removed retired setting Abilities.CalmDurationSeconds"));
        }

        [Fact]
        public void NoticesDisplaysFleesAndKicksWhenStruck()
        {
            var (bird, player) = _s.Round();
            // The bird should move from noticing to its display within 1 s, then flee within 2.5 s
            // and calm back to WildRoam within 7 s.
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.ThreatDisplay, 1f));
            Assert.True(bird.creatureAnimator.GetBool("Threat"));
            Assert.StartsWith("cf_threat_scream_", bird.creatureVoice.lastOneShot.name);
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Flee, 2.5f));
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.WildRoam, 7f));

            CrestfowlSession.Place(player, bird, 6f);
            // A single one-point hit turns the bird aggressive on the spot, with no simulation
            // step in between, and leaves it at 6 HP.
            bird.HitEnemy(1, player, true);
            Assert.Equal(CrestfowlState.AggroChase, bird.State);
            Assert.Equal(6, bird.enemyHP);
            // The kick must land within 3 s and take exactly 30 health (100 to 70) while the bird
            // is in Attack.
            Assert.True(_s.RunUntil(() => player.health < 100, 3f));
            Assert.Equal(70, player.health);
            Assert.Equal(CrestfowlState.Attack, bird.State);
        }

        [Fact]
        public void FleesFromAnApexCreature()
        {
            // The player stands 40 back so that only the giant, 9 ahead of the bird, can explain
            // the flight.
            var (bird, player) = _s.Round(1, -40f);
            ForestGiantAI giant = new GameObject("Giant").AddComponent<ForestGiantAI>();
            giant.transform.position = bird.transform.position + bird.transform.forward * 9f;
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Flee, 1f));
            Assert.True(_s.Log.Contains("Flees from ForestGiantAI"));
            // Fleeing has to carry the bird more than 20 from the giant within 4 s.
            Assert.True(_s.RunUntil(() => Vector3.Distance(bird.transform.position, giant.transform.position) > 20f, 4f));
        }

        [Fact]
        public void CrouchStillCalmsAndInteractMounts()
        {
            var (bird, player) = _s.Round(1, 5f);
            player.isCrouching = true;
            // RunUntil returns false here: a crouching player 5 away must leave the bird in
            // WildRoam for the full 2 s.
            Assert.False(_s.RunUntil(() => bird.State != CrestfowlState.WildRoam, 2f));
            _s.Walk(player, bird, 2.6f);
            Assert.Equal(CrestfowlState.WildRoam, bird.State);
            // Holding E mounts the bird: the rider lock names the player, and the player's move
            // input is frozen in a special interact animation.
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Ridden, 0.1f, KeyCode.E));
            Assert.Same(player, bird.rideLock.Rider);
            Assert.True(player.disableMoveInput && player.inSpecialInteractAnimation);

            // A second press of E dismounts. The lock is cleared, input is restored and the player
            // is set down within 0.1 of dismountLeft.
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.PostRideSettle, 0.1f, KeyCode.E));
            Assert.Null(bird.rideLock.Rider);
            Assert.False(player.disableMoveInput);
            Assert.True(Vector3.Distance(player.transform.position, bird.dismountLeft.position) < 0.1f);
        }

        [Fact]
        public void InspectsScrapAndKicksTheThief()
        {
            // The player is 30 behind so that only the scrap, 6 ahead, draws the bird.
            var (bird, player) = _s.Round(1, -30f);
            GrabbableObject scrap = Scrap(bird.transform.position + bird.transform.forward * 6f);
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.InspectOffering, 1f));
            Assert.True(_s.RunUntil(() => Vector3.Distance(bird.transform.position, scrap.transform.position) < 2f, 3f));
            // After reaching the scrap, the bird must still be inspecting it one second later.
            _s.Session.Run(1f);
            Assert.Equal(CrestfowlState.InspectOffering, bird.State);
            CrestfowlSession.Place(player, bird, 3f);
            // Setting the held flags by hand stands for a pickup by a player 3 away. The bird must
            // turn on them within 0.5 s.
            scrap.isHeld = true;
            scrap.playerHeldBy = player;
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.AggroChase, 0.5f));
            Assert.True(_s.Log.Contains("took the scrap it was pecking"));
        }

        [Fact]
        public void LoudVoiceDisplaysThenFleesAndASprintRushes()
        {
            var (bird, player) = _s.Round(1, -6f);
            _s.Session.Run(0.5f);
            Assert.Equal(CrestfowlState.WildRoam, bird.State);
            // Noise reactions happen synchronously inside PlayAudibleNoise: the first loud call
            // gives ThreatDisplay, the second gives Flee.
            RoundManager.Instance.PlayAudibleNoise(player.transform.position, 10f, 0.8f);
            Assert.Equal(CrestfowlState.ThreatDisplay, bird.State);
            RoundManager.Instance.PlayAudibleNoise(player.transform.position, 10f, 0.8f);
            Assert.Equal(CrestfowlState.Flee, bird.State);

            (bird, player) = _s.Round(1, -14f);
            Vector3 toBird = (bird.transform.position - player.transform.position).normalized;
            Assert.True(_s.RunUntil(() =>
            {
                // Each check moves the player 0.14 toward the bird. That is 7 per second if checks
                // come every 0.02 s, the pace at which the log reports a rush.
                player.transform.position += toBird * 7f * 0.02f;
                return bird.State == CrestfowlState.ThreatDisplay;
            }, 2f));
            Assert.True(_s.Log.Contains("Player0 rushes it"));
        }

        [Fact]
        public void RidesTrotGallopsOnStaminaReversesJumpsAndGlides()
        {
            var (bird, player) = Mounted();
            Vector3 start = bird.transform.position;
            // Holding W alone must settle at a trot between 6.3 and 6.7 and carry the bird more
            // than 2 along its facing.
            Assert.True(_s.RunUntil(() => bird.PresentedSpeed > 6.3f, 1.5f, KeyCode.W));
            Assert.True(bird.PresentedSpeed < 6.7f);
            Assert.True(Vector3.Dot(bird.transform.position - start, bird.transform.forward) > 2f);

            // With Shift held the gallop passes 11, then stamina runs out and the speed drops
            // below 7 within 9 s. Holding S reverses below -2.
            Assert.True(_s.RunUntil(() => bird.PresentedSpeed > 11f, 1.5f, KeyCode.W, KeyCode.LeftShift));
            Assert.True(_s.RunUntil(() => bird.PresentedSpeed < 7f, 9f, KeyCode.W, KeyCode.LeftShift));
            Assert.True(_s.RunUntil(() => bird.PresentedSpeed < -2f, 2f, KeyCode.S));

            // A jump rises above y = 1 within 0.3 s. A second Space in the air sets
            // DoubleJumpFlap, and holding Space glides until the bird lands at y = 0 with the
            // rider still seated.
            Assert.True(_s.RunUntil(() => bird.IsAirborne, 0.1f, KeyCode.Space));
            _s.Session.Run(0.3f);
            Assert.True(bird.transform.position.y > 1f);
            Assert.True(_s.RunUntil(() => bird.creatureAnimator.IsTriggerSet("DoubleJumpFlap"), 0.1f, KeyCode.Space));
            Assert.True(_s.RunUntil(() => bird.IsGliding, 1.5f, KeyCode.Space));
            Assert.True(_s.RunUntil(() => !bird.IsAirborne, 6f));
            Assert.Equal(0f, bird.transform.position.y, 3);
            Assert.Same(player, bird.rideLock.Rider);
        }

        [Fact]
        public void ScrapBesideARiddenBirdDrawsItAside()
        {
            var (bird, player) = Mounted();
            float yaw = bird.transform.eulerAngles.y;
            // Scrap 4 to the right should log the DriftRight quirk. Within half a second the yaw
            // must swing more than 3 degrees toward it, a positive DeltaAngle.
            Scrap(bird.transform.position + bird.transform.right * 4f);
            Assert.True(_s.RunUntil(() => _s.Log.Contains("Quirk: DriftRight"), 1f));
            _s.Session.Run(0.5f);
            Assert.True(Mathf.DeltaAngle(yaw, bird.transform.eulerAngles.y) > 3f);
        }

        [Fact]
        public void RiderIsLockedClampedTippedAndPatched()
        {
            var (bird, player) = _s.Round(1, -2.6f);
            // The rig and held item are set up before mounting. CanUseItem must be true beforehand
            // so that its false result while riding shows the ride blocking item use.
            GiveRig(player);
            var item = new GameObject("Held").AddComponent<GrabbableObject>();
            player.currentlyHeldObjectServer = item;
            var canUse = AccessTools.Method(typeof(PlayerControllerB), "CanUseItem");
            Assert.True((bool)canUse.Invoke(player, null));
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Ridden, 0.1f, KeyCode.E));

            // While riding, the HUD shows exactly these three tips in this order, and neither
            // items nor the player's own jump work.
            Assert.Equal(new[] { "Dismount : [E]", "Gallop : [Left Shift]", "Jump / Glide : [Space]" }, HUDManager.Instance.controlTips);
            Assert.False((bool)canUse.Invoke(player, null));
            AccessTools.Method(typeof(PlayerControllerB), "Jump_performed").Invoke(player, null);
            Assert.False(player.isJumping);
            // An oversized look input held for 0.5 s must be clamped to 75 degrees horizontally
            // and -65 degrees of camera pitch.
            player.lookInput = new Vector2(200f, 100f);
            _s.Session.Run(0.5f);
            Assert.Equal(75f, player.ladderCameraHorizontal);
            Assert.Equal(-65f, Mathf.DeltaAngle(0f, player.gameplayCamera.transform.localEulerAngles.x), 3);
            Vector3 seated = player.transform.position;
            // The seat pins the rig's root spine bone to seatAnchor within 0.01.
            Assert.True(Vector3.Distance(player.transform.Find("Metarig/spine").position, bird.seatAnchor.position) < 0.01f);
            // Standing still the bounce is nil: the camera's offset is the rider's head tracking.
            Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), player.cameraContainerTransform.localPosition) > 0.05f);

            // Once the bird is moving, the camera bob takes its height more than 0.03 away from
            // 1.6, and the seated player is carried more than 2.
            Assert.True(_s.RunUntil(() => Mathf.Abs(player.cameraContainerTransform.localPosition.y - 1.6f) > 0.03f, 2f, KeyCode.W));
            Assert.True(Vector3.Distance(player.transform.position, seated) > 2f);

            // A teleport away ends the ride within 0.1 s. Camera offset, HUD tips and item use are
            // all restored, and the player stays exactly at the teleport target (z = -30) instead
            // of being moved to a dismount point.
            player.TeleportPlayer(new Vector3(0f, 0f, -30f));
            _s.Session.Run(0.1f);
            Assert.Null(bird.rideLock.Rider);
            Assert.Equal(CrestfowlState.PostRideSettle, bird.State);
            Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), player.cameraContainerTransform.localPosition) < 1e-4f);
            Assert.Empty(HUDManager.Instance.controlTips);
            Assert.True((bool)canUse.Invoke(player, null));
            Assert.Equal(0f, player.transform.position.z + 30f, 3);
        }

        [Fact]
        public void RoundEndReleasesTheRider()
        {
            var (bird, player) = Mounted();
            // EndRound clears the rider and the animation flag immediately, but the bird only
            // reaches PostRideSettle after the next tick.
            _s.Session.EndRound();
            Assert.Null(bird.rideLock.Rider);
            Assert.False(player.inSpecialInteractAnimation);
            _s.Session.Run(0.1f);
            Assert.Equal(CrestfowlState.PostRideSettle, bird.State);
        }

        [Fact]
        public void AHopIsStoppedByAWall()
        {
            var (bird, _) = Mounted();
            Vector3 start = bird.transform.position;
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            // The wall's near face is 1.9 ahead (2 minus half of 0.2), and it spans heights 0 to
            // 4. A forward hop must therefore land between 1 and 2 along the facing, never past
            // it.
            wall.transform.SetPositionAndRotation(start + bird.transform.forward * 2f + Vector3.up * 2f, bird.transform.rotation);
            wall.size = new Vector3(10f, 4f, 0.2f);
            Assert.True(_s.RunUntil(() => bird.IsAirborne, 0.1f, KeyCode.Space));
            Assert.True(_s.RunUntil(() => !bird.IsAirborne, 5f, KeyCode.W, KeyCode.Space));
            Assert.InRange(Vector3.Dot(bird.transform.position - start, bird.transform.forward), 1f, 2f);
        }

        [Fact]
        public void ASeatWaitsOutItsGraceForALateDismountThenEnds()
        {
            // The dismount's RPC comes after the snapshot that names no rider (here: never).
            var harmony = new Harmony("tests.crestfowl.late-dismount");
            // The prefix suppresses every DismountClientRpc, so the seat has to end by itself. It
            // still holds the rider at 0.9 s and must release them by 1.1 s.
            harmony.Patch(AccessTools.Method(typeof(CrestfowlAI), "DismountClientRpc"), prefix: new HarmonyMethod(typeof(CrestfowlRunTests), nameof(HoldBack)));
            try
            {
                var (bird, player) = Mounted();
                Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.PostRideSettle, 0.1f, KeyCode.E));
                _s.Session.Run(0.9f);
                Assert.Same(player, bird.rideLock.Rider);
                Assert.True(_s.RunUntil(() => bird.rideLock.Rider == null, 0.2f));
                Assert.False(player.disableMoveInput);
            }
            finally
            {
                // Unpatching by this instance's id removes only this test's prefix.
                harmony.UnpatchAll(harmony.Id);
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method.
        /// </summary>
        private static bool HoldBack() => false;

        [Fact]
        public void StepsSoundByGroundTiltsToTheSlopeBlinksAndLooks()
        {
            var (bird, player) = _s.Round(1, 0f);
            // The player is moved 5 to the bird's right so that it is a target for the bird to
            // look at.
            CrestfowlSession.Place(player, bird, 0f);
            player.transform.position = bird.transform.position + bird.transform.right * 5f;
            // The snow floor's top sits at the bird's ground height. The rock's top is 0.3 higher,
            // spanning 0.7 to 1.1 ahead.
            Ground("Snow", bird.transform.position + Vector3.down * 0.5f, new Vector3(20f, 1f, 20f));
            Ground("Rock", bird.transform.position + bird.transform.forward * 0.9f + Vector3.up * 0.15f, new Vector3(0.4f, 0.3f, 0.4f));
            // The footstep event is fired directly through the relay, and the clip must be chosen
            // by the Snow tag under the bird.
            bird.creatureAnimator.GetComponent<CrestfowlAnimationRelay>().CrestfowlEvent(new AnimationEvent { stringParameter = "Footstep" });
            Assert.StartsWith("cf_step_snow_", bird.footstepSource.lastOneShot.name);

            _s.Session.Run(1.5f);
            // The visual root must pitch to -atan2(0.3, 1.8), about -9.46 degrees, within one
            // decimal.
            Assert.Equal(-Mathf.Atan2(0.3f, 1.8f) * Mathf.Rad2Deg, Mathf.DeltaAngle(0f, bird.visualRoot.localEulerAngles.x), 1);
            // A blink must come within 7 s, and by then LookX exceeds 0.9 toward the player
            // standing on the right.
            Assert.True(_s.RunUntil(() => bird.creatureAnimator.GetFloat("Blink") > 0.5f, 7f));
            Assert.True(bird.creatureAnimator.GetFloat("LookX") > 0.9f);
        }

        private static void Ground(string tag, Vector3 at, Vector3 size)
        {
            // Unity throws when a tag is not defined in the project, so Snow and Rock must both be
            // defined tags.
            var go = new GameObject(tag) { tag = tag };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>The player's body rig: a metarig whose spine chain ends at the head, skinned.</summary>
        private static void GiveRig(PlayerControllerB player)
        {
            // Each of the five bones sits 0.3 above its parent, so the chain ends 1.5 above the
            // metarig. Only the root spine bone is given to the renderer.
            Transform at = new GameObject("Metarig").transform;
            at.SetParent(player.transform, false);
            player.playerBodyAnimator = at.gameObject.AddComponent<Animator>();
            foreach (string bone in new[] { "spine", "spine.001", "spine.002", "spine.003", "spine.004" })
            {
                Transform next = new GameObject(bone).transform;
                next.SetParent(at, false);
                next.localPosition = Vector3.up * 0.3f;
                at = next;
            }
            player.thisPlayerModel = player.gameObject.AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModel.bones = new[] { player.transform.Find("Metarig/spine") };
        }
    }
}
