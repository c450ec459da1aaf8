/*
 * Integration tests that boot the plugin in a simulated session and play whole rounds against the
 * enemy. They cover registration and config, spawn weights, target choice and rest, teleport
 * placement and who sees it, the whisper and flash effects on the HUD, door holding and the kill
 * itself. All tests share one BoiledOneSession through the "boiledone" collection. Dispose
 * therefore puts every config entry back to its default and turns walking on again, so each test
 * starts alike. Tests set config values before Round, then drive time with RunUntil and assert on
 * the enemy and player state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using Parts.Tests;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace RalraTec.Tests
{
    public sealed class BoiledOneSession : PartSession
    {
        public BoiledOneSession() : base(typeof(Plugin)) { }
    }

    [CollectionDefinition("boiledone")]
    public sealed class BoiledOneCollection : ICollectionFixture<BoiledOneSession> { }

    [Collection("boiledone")]
    public class BoiledOneRunTests : IDisposable
    {
        /// <summary>
        /// Key of the loaded plugin in Chainloader, and the base name of its .cfg file.
        /// </summary>
        private const string Guid = "zenririx.lethalcompany.boiledone";
        private readonly BoiledOneSession _s;
        public BoiledOneRunTests(BoiledOneSession s) { _s = s; }

        /// <summary>Each test edits the config as a user would; the next one starts from the defaults.</summary>
        public void Dispose()
        {
            // xUnit disposes the test class after every test, so each edit made through
            // Plugin.ModConfig lasts only for that test.
            foreach (var entry in Chainloader.PluginInfos[Guid].Instance.Config) entry.Value.BoxedValue = entry.Value.DefaultValue;
            _s.Session.PlayersWalk = true;
        }

        private BoiledOneAI Round(int players = 1, string moon = "Experimentation", bool walk = false)
        {
            // walk defaults to false, so players stay where a test puts them.
            _s.Session.PlayersWalk = walk;
            _s.Session.StartRound(moon, "facility", players);
            // Fails unless exactly one enemy spawned and it is a BoiledOneAI.
            return (BoiledOneAI)Assert.Single(_s.Session.Enemies);
        }

        private PlayerControllerB Player0 => _s.Session.Players[0];

        [Fact]
        public void LoadsRegistersAndWritesItsConfig()
        {
            // Registration is checked both through the load log and through DawnLib's enemy
            // registry key.
            Assert.True(_s.Log.Contains("Registered as 'zenririx_monsters:boiled_one'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:boiled_one");
            // The config file is already written on load, so its section and default countdown can
            // be read before any round.
            string cfg = File.ReadAllText(Path.Combine(_s.ConfigDir, Guid + ".cfg"));
            Assert.Contains("[Abilities]", cfg);
            Assert.Contains("CountdownSeconds = 100", cfg);

            // The bestiary entry and the "boiled" keyword are checked only after a round has
            // started.
            _s.Session.StartRound("Experimentation");
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "The Boiled One");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "boiled");
        }

        [Fact]
        public void SpawnWeightsFollowMoonInteriorAndOverrides()
        {
            // Reads the enemy's rarity in the started level, or 0 when the level does not list it;
            // Single fails if it is listed twice.
            int Weight(string moon, string interior)
            {
                _s.Session.StartRound(moon, interior);
                return _s.Session.Level.Enemies.Where(e => e.enemyType.enemyName == "The Boiled One").Select(e => e.rarity).DefaultIfEmpty(0).Single();
            }
            // Weight 1 on the first moon and 11 on Titan's facility; the mansion raises it and the
            // mineshaft lowers it.
            Assert.Equal(1, Weight("Experimentation", "facility"));
            Assert.Equal(11, Weight("Titan", "facility"));
            Assert.True(Weight("Titan", "mansion") > 11);
            Assert.True(Weight("Titan", "mineshaft") < 11);
            // This moon lists the enemy at weight 0, and its round spawns no enemy at all.
            Assert.Equal(0, Weight("Company", "facility"));
            Assert.Empty(_s.Session.Enemies);
            // An override of the form moon:weight replaces the computed weight, turning 1 into 8.
            Plugin.ModConfig.MoonWeightOverrides.Value = "Experimentation:8";
            Assert.Equal(8, Weight("Experimentation", "facility"));
        }

        [Fact]
        public void HauntsOnePlayerPausesInTheShipRestsAndPicksAgain()
        {
            // A 10 s countdown and a 3 s rest keep the whole cycle within the waits below.
            Plugin.ModConfig.CountdownSeconds.Value = 10f;
            Plugin.ModConfig.RestSeconds.Value = 3f;
            BoiledOneAI ai = Round();
            // No target in the first 1.5 s, then Haunting within another second, aimed at the only
            // player.
            Assert.False(_s.RunUntil(() => ai.Phase != BoiledOnePhase.Dormant, 1.5f));
            Assert.True(_s.RunUntil(() => ai.Phase == BoiledOnePhase.Haunting, 1f));
            Assert.Same(Player0, ai.Target);

            // In the ship the enemy keeps its target but is not present.
            Player0.isInHangarShipRoom = true;
            Assert.True(_s.RunUntil(() => ai.TargetInShip, 1f));
            Assert.False(ai.IsPresent);
            // Fifteen seconds, longer than the 10 s countdown, pass without the phase changing, so
            // the countdown does not run out while the target is in the ship.
            Assert.False(_s.RunUntil(() => ai.Phase != BoiledOnePhase.Haunting, 15f));
            Player0.isInHangarShipRoom = false;
            // Out of the ship the countdown ends in Resting with no target, and after the 3 s rest
            // the player is picked again.
            Assert.True(_s.RunUntil(() => ai.Phase == BoiledOnePhase.Resting, 11f));
            Assert.Null(ai.Target);
            Assert.True(_s.RunUntil(() => ai.Phase == BoiledOnePhase.Haunting, 3.5f));
            Assert.Same(Player0, ai.Target);
        }

        [Fact]
        public void TeleportsOutOfViewShownOnlyToItsTargetAndCannotBeHurt()
        {
            // A fixed 5 s interval makes each move land inside the 6 s wait below.
            Plugin.ModConfig.TeleportIntervalMinSeconds.Value = 5f;
            Plugin.ModConfig.TeleportIntervalMaxSeconds.Value = 5f;
            BoiledOneAI ai = Round(2);
            // The second player sits in the ship, which leaves Player0 as the target.
            _s.Session.Players[1].isInHangarShipRoom = true;
            Collider scan = ai.transform.Find("ScanNode").GetComponent<Collider>();
            for (int jump = 0; jump < 2; jump++)
            {
                Vector3 before = ai.transform.position;
                // A move counts only once the position has changed and the enemy is present again.
                Assert.True(_s.RunUntil(() => ai.transform.position != before && ai.IsPresent, 6f));
                Vector3 offset = ai.transform.position - Player0.transform.position;
                // Each new spot is more than 2.286 m from the player, within 11.43 m on X and on
                // Z, and over 50 degrees from the player's facing on the ground plane.
                Assert.True(offset.magnitude > 2.286f && Mathf.Abs(offset.x) <= 11.43f && Mathf.Abs(offset.z) <= 11.43f);
                Assert.True(Vector3.Angle(Player0.transform.forward, new Vector3(offset.x, 0f, offset.z)) > 50f);
            }
            Assert.Same(Player0, ai.Target);
            // For its target the scan node is enabled and none of its audio sources is muted.
            Assert.True(_s.RunUntil(() => scan.enabled, 0.2f));
            Assert.All(ai.GetComponentsInChildren<AudioSource>(true), a => Assert.False(a.mute));

            // Seen from the other player's machine it is neither shown nor heard.
            GameNetworkManager.Instance.localPlayerController = _s.Session.Players[1];
            Assert.True(_s.RunUntil(() => !scan.enabled, 0.1f));
            Assert.True(_s.RunUntil(() => ai.creatureSFX.mute, 6f));

            // A hit, an explosion, a stun and KillEnemy are all tried. It stays alive at its
            // prefab's HP and unstunned.
            IHittable body = ai.transform.Find("Collision").GetComponent<EnemyAICollisionDetect>();
            body.Hit(5, Vector3.zero, Player0, true);
            ai.HitFromExplosion(1f);
            ai.SetEnemyStunned(true, 5f);
            ai.KillEnemy(true);
            _s.Session.Run(0.1f);
            Assert.False(ai.isEnemyDead);
            Assert.Equal(ai.enemyType.enemyPrefab.GetComponent<EnemyAI>().enemyHP, ai.enemyHP);
            Assert.True(ai.stunNormalizedTimer <= 0f);
        }

        [Fact]
        public void WearsItsTargetDownWithWhispersAndScareFlashesOnTheirScreen()
        {
            // Whispers first, then flashes; no countdown or exhaustion kill cuts the haunt short, and
            // no move (first one 120 s after it appears) takes it away from the player standing by it.
            Plugin.ModConfig.ScareFlashEnabled.Value = false;
            // Countdown and exhaustion are off, and the first move is 120 s out.
            Plugin.ModConfig.CountdownEnabled.Value = false;
            Plugin.ModConfig.ExhaustionEnabled.Value = false;
            Plugin.ModConfig.TeleportIntervalMinSeconds.Value = 120f;
            Plugin.ModConfig.TeleportIntervalMaxSeconds.Value = 120f;
            BoiledOneAI ai = Round();
            // A bare HUD canvas with a player screen image. The flash overlay is later found under
            // it as BoiledOneScreen/ScareFlash.
            var canvas = new GameObject("HUD").AddComponent<Canvas>();
            RawImage screen = new GameObject("PlayerScreen", typeof(RectTransform)).AddComponent<RawImage>();
            screen.transform.SetParent(canvas.transform, false);
            HUDManager.Instance.playerScreenTexture = screen;
            // Base speed, kept to measure the slowdown and its end against.
            float speed = Player0.movementSpeed;

            // The first effect sets fear to 0.6 while flashes are off.
            Assert.True(_s.RunUntil(() => StartOfRound.Instance.fearLevel > 0f, 90f));
            Assert.Equal(0.6f, StartOfRound.Instance.fearLevel);
            // It also cuts speed to 40% and empties the sprint meter, and full speed returns
            // within 5.1 s.
            Assert.Equal(speed * 0.4f, Player0.movementSpeed, 3);
            Assert.Equal(0f, Player0.sprintMeter);
            Assert.True(_s.RunUntil(() => Player0.movementSpeed == speed, 5.1f));

            Plugin.ModConfig.ScareFlashEnabled.Value = true;
            // 4 m from the enemy lies inside the 5 m where the curve test expects full colour
            // loss, matching the Volume weight of 1 checked below.
            Player0.transform.position = ai.transform.position + new Vector3(4f, 0f, 0f);
            // With flashes on again, fear rises above 0.6.
            Assert.True(_s.RunUntil(() => StartOfRound.Instance.fearLevel > 0.6f, 90f));
            _s.Session.Run(0.1f);
            RawImage flash = canvas.transform.Find("BoiledOneScreen/ScareFlash").GetComponent<RawImage>();
            Assert.True(flash.gameObject.activeInHierarchy);
            Assert.NotNull(flash.texture);
            // Exactly one Volume should exist, and its weight carries the colour-loss strength.
            Volume colourLoss = UnityEngine.Object.FindObjectsOfType<Volume>().Single();
            Assert.Equal(1f, colourLoss.weight);
        }

        [Fact]
        public void HoldsNearbyDoorsShutAndLetsThemGo()
        {
            // Picks every 1 s with 3 s holds, so a hold starts and ends within the waits below.
            Plugin.ModConfig.DoorIntervalMinSeconds.Value = 1f;
            Plugin.ModConfig.DoorIntervalMaxSeconds.Value = 1f;
            Plugin.ModConfig.DoorHoldSeconds.Value = 3f;
            Round();
            // A minimal networked door 3 m from the player, set open before the enemy acts.
            var go = new GameObject("Door");
            go.transform.position = Player0.transform.position + new Vector3(3f, 0f, 0f);
            var net = go.AddComponent<Unity.Netcode.NetworkObject>();
            DoorLock door = go.AddComponent<DoorLock>();
            AnimatedObjectTrigger picture = go.AddComponent<AnimatedObjectTrigger>();
            door.doorTrigger = go.AddComponent<InteractTrigger>();
            net.Spawn();
            door.SetDoorAsOpen(true);

            // A held door stops being interactable, shows as shut, and its hover tip reads
            // "Locked".
            Assert.True(_s.RunUntil(() => !door.doorTrigger.interactable, 5f));
            Assert.False(door.isDoorOpened || picture.boolValue);
            Assert.Equal("Locked", door.doorTrigger.disabledHoverTip);
            // While the door is held, a haunt attempt and a full enemy door meter do not open it.
            door.TryDoorHaunt();
            door.enemyDoorMeter = 1f;
            // OnTriggerStay is private and is reached through reflection, with a collider on an
            // object carrying EnemyAICollisionDetect.
            AccessTools.Method(typeof(DoorLock), "OnTriggerStay").Invoke(door, new object[] { new GameObject("Enemy").AddComponent<EnemyAICollisionDetect>().gameObject.AddComponent<BoxCollider>() });
            picture.SetBoolOnClientOnly(true);
            Assert.False(door.isDoorOpened || picture.boolValue);

            // Switching doors off releases the hold within 4 s, after which opening both the door
            // and its animation works again.
            Plugin.ModConfig.DoorsEnabled.Value = false;
            Assert.True(_s.RunUntil(() => door.doorTrigger.interactable, 4f));
            door.OpenOrCloseDoor(Player0);
            picture.SetBoolOnClientOnly(true);
            _s.Session.Run(0.1f);
            Assert.True(door.isDoorOpened && picture.boolValue);
        }

        [Fact]
        public void KillsFromItsOwnViewWithInputLockedAndTheRoundResetClearsIt()
        {
            // The kill moves the player's camera onto this camera bone under VisualRoot.
            BoiledOneAI ai = Round();
            Transform bone = ai.transform.Find("VisualRoot/camera");
            Assert.True(_s.RunUntil(() => ai.IsPresent, 4f));
            // Standing 1 m away starts the kill within 0.1 s.
            Player0.transform.position = ai.transform.position + new Vector3(1f, 0f, 0f);
            Assert.True(_s.RunUntil(() => ai.Phase == BoiledOnePhase.Killing, 0.1f));
            _s.Session.Run(0.1f);
            // During the kill, move and look input are locked and the gameplay camera sits within
            // 1 cm of the bone.
            Assert.True(Player0.disableMoveInput && Player0.disableLookInput);
            Assert.True(Vector3.Distance(Player0.gameplayCamera.transform.position, bone.position) < 0.01f);
            // Harmony lists this plugin among the owners of a patch on
            // PlayerControllerB.Jump_performed.
            Assert.Contains(Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Jump_performed")).Owners);
            // Death comes between 4.1 s and 4.6 s into the kill, and input unlocks within a second
            // after.
            Assert.False(_s.RunUntil(() => Player0.isPlayerDead, 4.1f));
            Assert.True(_s.RunUntil(() => Player0.isPlayerDead, 0.5f));
            Assert.True(_s.RunUntil(() => !Player0.disableMoveInput, 1f));

            // The second kill is cut off by EndRound instead of finishing.
            ai = Round();
            Assert.True(_s.RunUntil(() => ai.IsPresent, 4f));
            Player0.transform.position = ai.transform.position + new Vector3(1f, 0f, 0f);
            Assert.True(_s.RunUntil(() => Player0.disableMoveInput, 0.2f));
            // Ending the round must unlock input and put the camera container back at its 1.6 m
            // local height.
            _s.Session.EndRound();
            Assert.False(Player0.disableMoveInput || Player0.disableLookInput);
            Assert.Equal(new Vector3(0f, 1.6f, 0f), Player0.cameraContainerTransform.localPosition);
        }
    }
}
