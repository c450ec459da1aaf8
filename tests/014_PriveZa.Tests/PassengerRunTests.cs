/*
 * Runs the plugin end to end inside a shared simulated game session, with one PassengerSession per
 * xUnit collection so every test reuses the loaded plugin and the tests run one after another.
 * Start ends the previous round, notes how long the log already is and starts a fresh one, so
 * Logged only sees the current round's lines. Settings changed through Set are put back in Dispose
 * after each test. A few tests instead change and restore a setting themselves in try/finally.
 * Most tests advance simulated time with RunUntil, which reports whether a condition came true
 * within a time limit, and then assert on the ghost's state, log lines, sounds and player values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using ObnoTec.Shared;
using Parts.Tests;
using PriveZa;
using PriveZa.AI;
using UnityEngine;
using Xunit;

namespace PriveZa.Tests
{
    public sealed class PassengerSession : PartSession
    {
        /// <summary>
        /// Boots the shared session for the Plugin type; xUnit builds it once for the collection.
        /// </summary>
        public PassengerSession() : base(typeof(Plugin)) { }
    }

    /// <summary>
    /// Binds the session fixture to the "passenger" collection, so xUnit shares one instance and
    /// runs the collection's tests one at a time.
    /// </summary>
    [CollectionDefinition("passenger")]
    public sealed class PassengerCollection : ICollectionFixture<PassengerSession> { }

    [Collection("passenger")]
    public class PassengerRunTests : System.IDisposable
    {
        private readonly PassengerSession _s;
        /// <summary>
        /// Holds each changed entry with its earlier boxed value, for restoring when the test ends.
        /// </summary>
        private readonly List<(ConfigEntryBase Entry, object Value)> _settings = new List<(ConfigEntryBase, object)>();
        public PassengerRunTests(PassengerSession s) { _s = s; }

        /// <summary>Changes a setting for this test only.</summary>
        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            // Saves the current value before overwriting it, so Dispose can put it back.
            _settings.Add((entry, entry.BoxedValue));
            entry.Value = value;
        }

        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards, so settings changed
        /// with Set last for one test only.
        /// </summary>
        public void Dispose() { foreach (var (entry, value) in _settings) entry.BoxedValue = value; }

        /// <summary>
        /// Index of the first log line written in the current round.
        /// </summary>
        private int _roundLog;

        /// <summary>Whether this test's round logged the text.</summary>
        private bool Logged(string text) => _s.Log.Lines.Skip(_roundLog).Any(l => l.Contains(text));

        private PoltergeistAI Start(int players = 2, bool walk = true)
        {
            // The ship left after the last test's round; this one starts fresh.
            _s.Session.EndRound();
            // Taken after EndRound and before StartRound, so the new round's start-up lines count
            // as this round's.
            _roundLog = _s.Log.Lines.Length;
            // Every round runs on Experimentation; the player count is passed through.
            _s.Session.StartRound("Experimentation", players: players);
            _s.Session.PlayersWalk = walk;
            // Single throws unless exactly one enemy spawned, which also asserts that the round
            // holds only the ghost.
            return (PoltergeistAI)_s.Session.Enemies.Single();
        }

        /// <summary>
        /// Starts a round on the given moon and interior and reads the Passenger entry's rarity
        /// from that level's spawn list.
        /// </summary>
        private int Weight(string moon, string interior)
        {
            // Does not end the round or reset the log index first.
            _s.Session.StartRound(moon, interior, 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Passenger").rarity;
        }

        [Fact]
        public void LoadsRegistersWritesItsConfigAndWeighsEachMoon()
        {
            // The plugin must be loaded under this GUID.
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.poltergeist"));
            Assert.True(_s.Log.Contains("Registered as 'Passenger'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:passenger");
            string cfg = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.poltergeist.cfg"));
            Assert.Contains("[Spawning]", cfg);
            // Counts setting lines of the form "key = value" that are not comment lines; more than
            // 140 must be written.
            Assert.True(cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")) > 140);
            // The plugin must own a Harmony patch on the player's jump handler.
            Assert.Contains("zenririx.lethalcompany.poltergeist", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Jump_performed")).Owners);

            Assert.Equal(1, Weight("Experimentation", "facility"));
            Assert.Equal(11, Weight("Titan", "facility"));
            Assert.Equal(0, Weight("Company", "facility"));
            // The interior changes the weight on the same moon: the mansion must weigh more than
            // the mineshaft.
            Assert.True(Weight("Titan", "mansion") > Weight("Titan", "mineshaft"));
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "passenger");
            // An override in the form "Moon:weight" replaces the computed weight. It is cleared in
            // finally, not through Set.
            Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:40";
            try { Assert.Equal(40, Weight("Titan", "facility")); }
            finally { Plugin.ModConfig.MoonWeightOverrides.Value = ""; }
        }

        [Fact]
        public void MigratesAnOldNumberedConfig()
        {
            string path = Path.Combine(_s.ConfigDir, "old", "poltergeist.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a config in the old layout, with numbered section headers and the old
            // AttackRange key.
            File.WriteAllText(path, "[10 - Spawning]\nSpawnWeight = 28\n\n[50 - Combat]\nAttackRange = 3\n");
            // The second argument saves the file as soon as it is created, so migration runs while
            // the config is built.
            var config = new PoltergeistConfig(new ConfigFile(path, true));
            Assert.Equal(2f, config.SpawnWeightMultiplier.Value);
            // The old AttackRange value of 3 carries over into StandOff.
            Assert.Equal(3f, config.StandOff.Value);
            string text = File.ReadAllText(path);
            // After migration the file keeps neither the numbered header nor the old key.
            Assert.DoesNotContain("10 - Spawning", text);
            Assert.DoesNotContain("AttackRange", text);
        }

        [Fact]
        public void PhasesHiddenThroughWalls()
        {
            PoltergeistAI ghost = Start();
            Vector3 spawn = ghost.transform.position;
            // Starts hidden in the phasing state, must move more than 3 units from its spawn,
            // switch to stalking and go back to phasing.
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StatePhasing, 3f));
            Assert.True(_s.RunUntil(() => Vector3.Distance(ghost.transform.position, spawn) > 3f, 20f));
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StateStalking, 30f));
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StatePhasing, 10f));
        }

        private PoltergeistAI StartSolid(out PlayerControllerB player)
        {
            // Turns phasing off before the round starts; the caller restores it in finally.
            Plugin.ModConfig.WallPhasingEnabled.Value = false;
            PoltergeistAI ghost = Start();
            player = _s.Session.Players[0];
            return ghost;
        }

        [Fact]
        public void WithoutPhasingItStalksHoversFleesWhenShotAndRoams()
        {
            try
            {
                PoltergeistAI ghost = StartSolid(out _);
                float eyeBase = ghost.eye.localPosition.y;
                // Hovering shows as the eye rising more than 0.3 above where it began.
                Assert.True(_s.RunUntil(() => ghost.eye.localPosition.y > eyeBase + 0.3f, 5f));
                Assert.Equal(PoltergeistAI.StateStalking, ghost.currentBehaviourStateIndex);
                _s.Session.Run(1f);
                // One point of damage from a player must send it into fleeing, and it must later
                // settle into roaming.
                ghost.HitEnemy(1, _s.Session.Players[0], true);
                Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StateFleeing, 2f));
                Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StateRoaming, 30f));
            }
            finally { Plugin.ModConfig.WallPhasingEnabled.Value = true; }
        }

        [Fact]
        public void EscalatesThroughFourPhasesWithLightAndDoorHaunts()
        {
            // The ghost whisper, always at hand, would crowd out the haunts this test watches for.
            Set(Plugin.ModConfig.GhostHauntWeight, 0f);
            PoltergeistAI ghost = Start(walk: false);
            PlayerControllerB player = _s.Session.Players[0];
            var light = new GameObject("Light") { tag = "PoweredLight" };
            light.transform.position = player.transform.position + new Vector3(2f, 2.5f, 0f);
            Animator lamp = light.AddComponent<Animator>();
            lamp.SetBool("on", true);
            // Refreshes the round's light list so the new light can be chosen.
            RoundManager.Instance.RefreshLightsList();
            var door = new GameObject("Door");
            door.transform.position = player.transform.position + new Vector3(-4f, 0f, 3f);
            door.AddComponent<DoorLock>();
            var trigger = door.AddComponent<AnimatedObjectTrigger>();
            // A door with a lock and an animated trigger, standing open with boolValue true.
            trigger.triggerAnimator = door.AddComponent<Animator>();
            trigger.boolValue = true;
            // A flicker haunt either turns the light off or fires its Flicker trigger.
            Assert.True(_s.RunUntil(() => !lamp.GetBool("on") || lamp.IsTriggerSet("Flicker"), 120f));
            // The door haunt shows as the trigger's value turning false.
            Assert.True(_s.RunUntil(() => !trigger.boolValue, 200f));
            // Escalation must reach the last phase, from C to D.
            Assert.True(_s.RunUntil(() => _s.Log.Contains("Director phase C -> D"), 200f));
        }

        [Fact]
        public void WatchesFromTheCorridorEndThenLungesWithItsClaws()
        {
            PoltergeistAI ghost = Start();
            PlayerControllerB player = _s.Session.Players[0];
            // The Watcher reveal comes first, then damage, then a logged lunge swipe, and finally
            // a death by mauling.
            Assert.True(_s.RunUntil(() => _s.Log.Contains("Watcher shown"), 40f));
            Assert.True(_s.RunUntil(() => player.health < 100, 120f));
            Assert.True(_s.Log.Contains("Lunge swipe"));
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 300f));
            Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
        }

        /// <summary>The inside worker meets her in the hall, then steps into the start's room and stands facing east.</summary>
        private (PoltergeistAI Ghost, PlayerControllerB Worker) InRoom(float x, float z)
        {
            PoltergeistAI ghost = Start(walk: false);
            PlayerControllerB worker = _s.Session.Players[0];
            // Gives the round three seconds to settle before the worker is moved.
            _s.Session.Run(3f);
            // Places the worker on the floor at y -200, turned 90 degrees about the vertical axis,
            // which faces along +X.
            worker.transform.SetPositionAndRotation(new Vector3(x, -200f, z), Quaternion.Euler(0f, 90f, 0f));
            return (ghost, worker);
        }

        /// <summary>
        /// Assumes exactly one scrap item in the scene; Single throws otherwise.
        /// </summary>
        private static GrabbableObject Scrap => Object.FindObjectsOfType<GrabbableObject>().Single(i => i.itemProperties.isScrap);

        /// <summary>
        /// Matches any audio source holding the clip, whether or not it is still playing.
        /// </summary>
        private static bool Played(string clip) => Object.FindObjectsOfType<AudioSource>().Any(a => a.clip != null && a.clip.name == clip);

        /// <summary>Only the given haunts stay in the director's table, drawn every 5 s.</summary>
        private void OnlyHaunts(params ConfigEntry<float>[] kept)
        {
            // Zeroes every ambient haunt weight not passed in, so only the kept haunts can be
            // drawn.
            foreach (var weight in new[] { Plugin.ModConfig.LightFlickerWeight, Plugin.ModConfig.DoorCloseWeight, Plugin.ModConfig.LightsOutWeight, Plugin.ModConfig.ItemNudgeWeight, Plugin.ModConfig.PulseWeight, Plugin.ModConfig.GhostHauntWeight })
                if (!kept.Contains(weight)) Set(weight, 0f);
            // Setting the minimum and maximum to the same value makes the draw interval exactly 5
            // s.
            Set(Plugin.ModConfig.AmbientIntervalMinSeconds, 5f);
            Set(Plugin.ModConfig.AmbientIntervalMaxSeconds, 5f);
        }

        [Fact]
        public void WhispersAndScrapesFromWhereSheHides()
        {
            Start(walk: false);
            // Both sounds must come from the hidden ghost with every setting at its default.
            Assert.True(_s.RunUntil(() => Played("plt_ghost_haunt_01"), 120f));
            Assert.True(_s.RunUntil(() => Played("plt_clutter_01"), 120f));
        }

        [Fact]
        public void NudgesTheScrapLyingBehindTheWorker()
        {
            OnlyHaunts(Plugin.ModConfig.ItemNudgeWeight);
            // Scrap throwing is turned off so the only thing that moves the scrap is the nudge.
            Set(Plugin.ModConfig.ScrapThrowEnabled, false);
            InRoom(-2f, 37f);
            Vector3 lying = Scrap.transform.position;
            // Waits for the scrap to move, then for it to settle, and expects the move to be
            // between 0.25 and 0.6 units.
            Assert.True(_s.RunUntil(() => Scrap.transform.position != lying, 200f));
            Assert.True(_s.RunUntil(() => Scrap.reachedFloorTarget, 2f));
            Assert.InRange(Vector3.Distance(Scrap.transform.position, lying), 0.25f, 0.6f);
        }

        [Fact]
        public void FlickersTheWorkersFlashlight()
        {
            OnlyHaunts(Plugin.ModConfig.PulseWeight);
            Start(walk: false);
            PlayerControllerB worker = _s.Session.Players[0];
            // Builds a flashlight that is switched on and held in the worker's first slot, so the
            // pulse haunt has a held light to disturb.
            var light = new GameObject("Flashlight").AddComponent<FlashlightItem>();
            light.playerHeldBy = worker;
            light.isHeld = light.isBeingUsed = true;
            worker.ItemSlots[0] = worker.currentlyHeldObjectServer = light;
            // Any interference level above zero counts as a flicker.
            Assert.True(_s.RunUntil(() => light.flashlightInterferenceLevel > 0, 200f));
        }

        /// <summary>
        /// The director's clock run fast: 5 s escalation phases and hidden windows, a reveal every 5 s;
        /// with contacts a contact every 5 s too, else none of its contacts.
        /// </summary>
        private void Hurried(bool contacts = false)
        {
            // Sets both ends of every phase, window and interval range to 5 s.
            foreach (var seconds in new[] { Plugin.ModConfig.PhaseAMinSeconds, Plugin.ModConfig.PhaseAMaxSeconds, Plugin.ModConfig.PhaseBMinSeconds, Plugin.ModConfig.PhaseBMaxSeconds,
                Plugin.ModConfig.HiddenWindowMinSeconds, Plugin.ModConfig.HiddenWindowMaxSeconds, Plugin.ModConfig.RevealIntervalMinSeconds, Plugin.ModConfig.RevealIntervalMaxSeconds,
                Plugin.ModConfig.ContactIntervalMinSeconds, Plugin.ModConfig.ContactIntervalMaxSeconds })
                Set(seconds, 5f);
            Set(Plugin.ModConfig.VisibleFloorFraction, 0f);
            Set(Plugin.ModConfig.VisibleCeilingFraction, 1f);
            // With contacts the contact settings stay as they are; without them the lunge, lift
            // and throw are all switched off.
            if (contacts) return;
            Set(Plugin.ModConfig.LungeEnabled, false);
            Set(Plugin.ModConfig.LiftEnabled, false);
            Set(Plugin.ModConfig.ScrapThrowEnabled, false);
        }

        [Fact]
        public void SinksIntoTheRoomsFloorAndRisesIntoItsCeiling()
        {
            Hurried();
            // With the wall option zeroed, the ghost can only conceal through the floor or
            // ceiling.
            Set(Plugin.ModConfig.ConcealWallWeight, 0f);
            var (ghost, _) = InRoom(-2f, 37f);
            // In the room past z 35 it must first rise more than 4 units above the -200 floor,
            // then go more than 1 unit below it.
            Assert.True(_s.RunUntil(() => ghost.transform.position.z > 35f && ghost.transform.position.y > -196f, 300f));
            Assert.True(_s.RunUntil(() => ghost.transform.position.z > 35f && ghost.transform.position.y < -201f, 300f));
        }

        [Fact]
        public void EmergesInTheRoomInTheWorkersSight()
        {
            Hurried();
            InRoom(-2f, 37f);
            Assert.True(_s.RunUntil(() => Logged("Director beat Reveal delivered: Emergence shown"), 120f));
        }

        [Fact]
        public void ReachesAnArmOutOfTheWallBesideTheWorker()
        {
            Hurried();
            InRoom(-2f, 36.5f);
            // The worker stands half a unit nearer the wall than in the other room tests.
            Assert.True(_s.RunUntil(() => Logged("Wall arm: target=Player0"), 300f));
        }

        [Fact]
        public void ShowsItsFaceFromTheDoorwayWallWithAScreamThenSinksThroughTheFloor()
        {
            Hurried();
            InRoom(-2f, 36.5f);
            Assert.True(_s.RunUntil(() => Logged("DoorwayFace shown"), 300f));
            // One log line must record the scream and the floor sink together with the doorway
            // face.
            Assert.Contains(_s.Log.Lines.Skip(_roundLog), l => l.Contains("Doorway face:") && l.Contains("scream") && l.Contains("floor sink"));
        }

        [Fact]
        public void AWallDisturbanceShowsItsFrontToTheRoom()
        {
            // Built with +X as the facing direction, so its visible side must point that way.
            var fx = PoltergeistWallDisturbance.Create(new Material(Shader.Find("HDRP/Unlit")), Vector3.zero, Vector3.right, 1f, 0);
            Vector3[] v = fx.GetComponent<MeshFilter>().sharedMesh.vertices;
            // The engine draws the side on which the triangle winds clockwise, the side its cross product points to.
            Vector3 front = fx.transform.rotation * Vector3.Cross(v[1] - v[0], v[2] - v[0]);
            // Destroyed before the assert, so a failure does not leave it in the scene.
            Object.Destroy(fx.gameObject);
            Assert.True(Vector3.Dot(front, Vector3.right) > 0f);
        }

        [Fact]
        public void DrivesAcrossTheHallwayAheadOfTheWorker()
        {
            Hurried();
            // The worker is placed at x 3, z 40, by the doorway, so the crossing happens in the
            // hallway ahead.
            var (ghost, _) = InRoom(3f, 40f);
            Assert.True(_s.RunUntil(() => Logged("HallwayCross shown"), 300f));
            // She came out of one side wall of the hallway beyond the doorway and went into the other.
            Assert.True(ghost.transform.position.x > 10f && Mathf.Abs(ghost.transform.position.z - 40f) > 1.5f);
        }

        [Fact]
        public void LiftsTheWorkerAndLetsThemFallBackToTheFloor()
        {
            Hurried(contacts: true);
            Set(Plugin.ModConfig.LungeEnabled, false);
            Set(Plugin.ModConfig.ScrapThrowEnabled, false);
            var (_, worker) = InRoom(-2f, 37f);
            // A lift shows as the worker rising more than 1.5 units above the -200 floor, then
            // coming back within 0.01 of it inside 10 s.
            Assert.True(_s.RunUntil(() => worker.transform.position.y > -198.5f, 300f));
            Assert.True(_s.RunUntil(() => worker.transform.position.y < -199.99f, 10f));
        }

        [Fact]
        public void ThrowsTheRoomsScrapAtTheWorker()
        {
            // Contacts are kept but the lunge and lift are switched off, so only a throw can do
            // damage.
            Hurried(contacts: true);
            Set(Plugin.ModConfig.LungeEnabled, false);
            Set(Plugin.ModConfig.LiftEnabled, false);
            var (_, worker) = InRoom(-2f, 37f);
            Vector3 lying = Scrap.transform.position;
            Assert.True(_s.RunUntil(() => worker.health < 100, 300f));
            // A hit takes 20 from 100 health, which matches the logged damage.
            Assert.Equal(80, worker.health);
            Assert.True(Logged("[PassengerThrow] hit victim=0 damage=20"));
            // It falls back to the floor where it struck.
            Assert.True(_s.RunUntil(() => Scrap.reachedFloorTarget, 5f));
            // Checked to two decimal places, and it must have moved from where it lay.
            Assert.Equal(-200f, Scrap.transform.position.y, 2);
            Assert.NotEqual(lying, Scrap.transform.position);
        }

        private (PoltergeistAI ghost, PlayerControllerB victim) Possess()
        {
            // Four players give the ghost a victim and teammates to turn the victim against.
            PoltergeistAI ghost = Start(players: 4);
            PlayerControllerB victim = _s.Session.Players[0];
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StatePossessing, 200f));
            // One more second lets the possession set in before the caller starts checking.
            _s.Session.Run(1f);
            return (ghost, victim);
        }

        [Fact]
        public void PossessesAWorkerWhoBeatsATeammateThenLetsGoAndFlees()
        {
            Set(Plugin.ModConfig.PossessionMuffle, 0.4f);
            var (ghost, victim) = Possess();
            PlayerControllerB mate = _s.Session.Players[2];
            // The possession holds the victim's input under its own lock name until the ghost lets
            // go.
            Assert.True(PlayerInputLock.IsHeld(victim, "PriveZa.PossessionLock"));
            // The possessed player's hearing is muffled to the configured level: 0.4 of the way from 20 kHz to 800 Hz.
            AudioLowPassFilter ears = HUDManager.Instance.audioListenerLowPass;
            Assert.True(ears.enabled);
            // 20000 minus 0.4 times 19200 gives 12320 Hz, checked to whole hertz.
            Assert.Equal(12320f, ears.cutoffFrequency, 0);
            Assert.True(_s.RunUntil(() => mate.isPlayerDead, 40f));
            // The killing blow must come from the possessed victim as a bludgeoning death, after
            // which the lock is released and the ghost flees.
            Assert.Equal(CauseOfDeath.Bludgeoning, mate.causeOfDeath);
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StateFleeing, 40f));
            Assert.False(PlayerInputLock.IsHeld(victim, "PriveZa.PossessionLock"));
        }

        [Fact]
        public void ThePossessedVoiceIsAlteredBeforeItIsSent()
        {
            Possess();
            var pipeline = new Dissonance.Audio.Capture.EncoderPipeline();
            // One 960-sample frame of a sine wave at half amplitude, fed in as 48 kHz mono.
            float[] voice = Enumerable.Range(0, 960).Select(i => Mathf.Sin(i * 0.05f) * 0.5f).ToArray();
            pipeline.ReceiveMicrophoneData(new System.ArraySegment<float>(voice), new Dissonance.Audio.Capture.WaveFormat(48000, 1));
            // The frame must keep its length while its samples change, which shows the effect is
            // applied on the sending side.
            Assert.Equal(960, pipeline.LastSamples.Length);
            Assert.NotEqual(voice, pipeline.LastSamples);
        }

        [Fact]
        public void CriesWhenHurtWailsWhenKilledAndARoundResetFreesLockedPlayers()
        {
            try
            {
                PoltergeistAI ghost = StartSolid(out PlayerControllerB player);
                Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StateStalking, 5f));
                _s.Session.Run(1f);
                ghost.HitEnemy(1, player, true);
                // One point of damage takes it to 4 HP and plays a hurt clip.
                Assert.Equal(4, ghost.enemyHP);
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.clip != null && a.clip.name.StartsWith("plt_hurt"));
                // Four more single hits, 1.1 s apart, must kill it and play the death clip.
                for (int i = 0; i < 4; i++) { _s.Session.Run(1.1f); ghost.HitEnemy(1, player, true); }
                Assert.True(ghost.isEnemyDead);
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.clip != null && a.clip.name == "plt_death_01");
            }
            finally { Plugin.ModConfig.WallPhasingEnabled.Value = true; }

            PlayerControllerB locked = _s.Session.Players[1];
            // Locks a second player by hand, outside any ghost action.
            Assert.True(PlayerInputLock.Acquire(locked, "test"));
            // Reviving the dead players must release every input lock, including this one.
            StartOfRound.Instance.ReviveDeadPlayers();
            Assert.False(PlayerInputLock.IsHeld(locked, "test"));
        }
    }
}
