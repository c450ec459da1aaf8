/*
 * Full-round tests for Simon Says in the simulated game, together with the session fixture they
 * share. SimonSession boots the plugin once with debug logging on. The simon collection hands that
 * one session to every test class, so rounds, logs and config persist between tests. Start begins
 * a two-player round and returns the only Simon, and Meet waits for it to reach the still Player0
 * and enter ZONING_IN. The tests then follow the encounter through its states, read spoken
 * commands from the log, and check spotlights, the darkness effect, audio and teardown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using ObnoTec.Shared;
using Parts.Tests;
using SimonSays.AI;
using UnityEngine;
using Xunit;

namespace SimonSays.Tests
{
    public sealed class SimonSession : PartSession
    {
        /// <summary>
        /// Debug logs are on because the tests read log lines, including the spoken commands.
        /// </summary>
        public SimonSession() : base(typeof(Plugin)) { Plugin.ModConfig.DebugLogs.Value = true; }
    }

    [CollectionDefinition("simon")]
    public sealed class SimonCollection : ICollectionFixture<SimonSession> { }

    [Collection("simon")]
    public class SimonSaysRunTests
    {
        private readonly SimonSession _s;
        public SimonSaysRunTests(SimonSession s) { _s = s; }

        private SimonSaysAI Start(bool walk = false)
        {
            // Walking is set after the round starts. With walking off the players stay put, which
            // Meet relies on.
            _s.Session.StartRound("Experimentation", players: 2);
            _s.Session.PlayersWalk = walk;
            // Fails the test unless exactly one enemy spawned.
            return (SimonSaysAI)Assert.Single(_s.Session.Enemies);
        }

        /// <summary>
        /// Compares the behaviour index with the state's integer value.
        /// </summary>
        private bool Reached(SimonSaysAI simon, SimonState state, float seconds)
            => _s.RunUntil(() => simon.currentBehaviourStateIndex == (int)state, seconds);

        /// <summary>Simon rolls up to Player0, who stands still, and the game starts.</summary>
        private PlayerControllerB Meet(SimonSaysAI simon)
        {
            // Allows up to 15 s for Simon to reach Player0 and begin the game.
            Assert.True(Reached(simon, SimonState.ZONING_IN, 15f));
            return _s.Session.Players[0];
        }

        [Fact]
        public void LoadsAndRegistersOneUnkillableSimon()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.PluginGuid));
            DawnEnemyInfo info = DawnLib.Enemies[NamespacedKey.From("zenririx_monsters", "simon_says")];
            // Simon must carry every listed tag, be capped at one, and be unable to die.
            Assert.All(new[] { Tags.Hostile, Tags.Mechanical, Tags.Medium, AnomalyTags.AlarmImmune }, t => Assert.True(info.HasTag(t)));
            Assert.Equal(1, info.EnemyType.MaxCount);
            Assert.False(info.EnemyType.canDie);
            GameObject prefab = info.EnemyType.enemyPrefab;
            // Reads the prefab's private network hash by reflection and requires it to be
            // non-zero.
            Assert.NotEqual(0u, (uint)typeof(Unity.Netcode.NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(prefab.GetComponent<Unity.Netcode.NetworkObject>()));
            Assert.Equal(15, prefab.GetComponentInChildren<ScanNodeProperties>().maxRange);
            Assert.NotNull(prefab.transform.Find("MapDot"));

            _s.Session.StartRound("Experimentation");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "simon");
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Simon Says");
        }

        [Fact]
        public void MissingCommandClipRefusesRegistration()
        {
            AssetBundle kept = Plugin.ModAssets;
            string path = Path.Combine(_s.ConfigDir, "broken.bundle");
            // The bundle read here is line-based text. Copying it without the lines that start
            // with ss_jump produces a bundle lacking that command clip.
            File.WriteAllLines(path, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "simonsays.bundle")).Where(l => !l.StartsWith("ss_jump")));
            // The loader is private and static and is called by reflection, so its exceptions
            // arrive wrapped in TargetInvocationException.
            MethodInfo load = typeof(Plugin).GetMethod("LoadAudioFromBundle", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                Plugin.ModAssets = AssetBundle.LoadFromFile(path);
                // The loader must refuse with InvalidDataException and log which clip is absent.
                var ex = Assert.Throws<TargetInvocationException>(() => load.Invoke(null, null));
                Assert.IsType<InvalidDataException>(ex.InnerException);
                Assert.True(_s.Log.Contains("Required command clip 'ss_jump' not found"));
            }
            finally
            {
                // Unloads the broken bundle, puts the real one back and reloads audio, so later
                // tests have every clip.
                Plugin.ModAssets.Unload(true);
                Plugin.ModAssets = kept;
                load.Invoke(null, null);
            }
        }

        [Fact]
        public void ConfigFileHasSixSectionsAndSixteenKeys()
        {
            string[] lines = File.ReadAllLines(Path.Combine(_s.ConfigDir, Plugin.PluginGuid + ".cfg"));
            // Section headers are compared after sorting, so their order in the file does not
            // matter.
            Assert.Equal(new[] { "[Abilities]", "[Audio and Presentation]", "[Diagnostics]", "[General]", "[Movement]", "[Spawning]" }, lines.Where(l => l.StartsWith("[")).OrderBy(l => l));
            Assert.Equal(16, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        }

        [Fact]
        public void SeesApproachesAndKillsAStillPlayerWhoIgnoresSimonSays()
        {
            SimonSaysAI simon = Start();
            PlayerControllerB player = _s.Session.Players[0];
            // Simon picks Player0 as target and approaches within 3 s.
            Assert.True(Reached(simon, SimonState.APPROACHING, 3f));
            Assert.Same(player, simon.targetPlayer);
            Meet(simon);
            // Standing still through the commands fails the game. The player dies from gravity, a
            // FAIL line is logged, and Simon is destroyed within 8 s while Player1 stays alive.
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 60f));
            Assert.Equal(CauseOfDeath.Gravity, player.causeOfDeath);
            Assert.True(_s.Log.Contains("FAIL"));
            Assert.True(_s.RunUntil(() => simon == null, 8f));
            Assert.False(_s.Session.Players[1].isPlayerDead);
        }

        [Fact]
        public void FailingTurnsTheTargetsSpotlightsRedThenBlacksOut()
        {
            SimonSaysAI simon = Start();
            Meet(simon);
            // After failure, two spotlights turn red and go dark within 2 s. The darkness volume
            // sits at post exposure -4.8 and vignette 0.9.
            Assert.True(Reached(simon, SimonState.FAILURE, 60f));
            Light[] lights = UnityEngine.Object.FindObjectsOfType<SpotlightController>().Select(c => c.GetComponent<Light>()).ToArray();
            Assert.Equal(2, lights.Length);
            Assert.All(lights, l => Assert.Equal(new Color(1f, 0.06f, 0.04f), l.color));
            Assert.True(_s.RunUntil(() => lights.All(l => !l.enabled), 2f));
            var profile = GameObject.Find("SimonSays_FocusDarknessVolume").GetComponent<UnityEngine.Rendering.Volume>().sharedProfile;
            Assert.Equal(-4.8f, profile.components.OfType<UnityEngine.Rendering.HighDefinition.ColorAdjustments>().Single().postExposure.value);
            Assert.Equal(0.9f, profile.components.OfType<UnityEngine.Rendering.HighDefinition.Vignette>().Single().intensity.value);
        }

        [Fact]
        public void APassedRoundPlaysThePassChimeAndPulsesBothSpotlights()
        {
            // With traps alone, a player who stands still passes every round.
            float chance = Plugin.ModConfig.SimonSaysChance.Value;
            // A chance of 0 makes every command a trap. The finally block restores the previous
            // value.
            Plugin.ModConfig.SimonSaysChance.Value = 0f;
            try
            {
                SimonSaysAI simon = Start();
                Meet(simon);
                // The pass chime must be the voice source's last one-shot. Both spotlights then
                // show a red channel between 0.68 and 0.75.
                Assert.True(_s.RunUntil(() => simon.VoiceSource.lastOneShot == Plugin.PassChimeClip, 20f));
                Light[] lights = UnityEngine.Object.FindObjectsOfType<SpotlightController>().Select(c => c.GetComponent<Light>()).ToArray();
                Assert.Equal(2, lights.Length);
                Assert.All(lights, l => Assert.InRange(l.color.r, 0.68f, 0.75f));
            }
            finally { Plugin.ModConfig.SimonSaysChance.Value = chance; }
        }

        [Fact]
        public void BystandersSeeAnObserverSpotlightOverTheTargetUntilTheEncounterEnds()
        {
            SimonSaysAI simon = Start();
            // Player1 is made the local player before the meeting, so the encounter is seen from a
            // bystander's side: no focus effect and a single spotlight.
            StartOfRound.Instance.localPlayerController = _s.Session.Players[1];
            PlayerControllerB target = Meet(simon);
            Assert.Null(UnityEngine.Object.FindObjectOfType<SimonSaysFocusEffect>());
            SpotlightController spot = Assert.Single(UnityEngine.Object.FindObjectsOfType<SpotlightController>());
            Assert.True(spot.GetComponent<Light>().enabled);
            // The spotlight sits over the target in x and z, more than 2 units above, and is
            // destroyed by the end of the encounter.
            Assert.Equal(new Vector2(target.transform.position.x, target.transform.position.z), new Vector2(spot.transform.position.x, spot.transform.position.z));
            Assert.True(spot.transform.position.y > target.transform.position.y + 2f);
            Assert.True(_s.RunUntil(() => spot == null, 60f));
        }

        [Fact]
        public void RoamsWithoutPlayersAndSearchesFromALoudNoise()
        {
            _s.Session.StartRound("Experimentation", players: 0);
            SimonSaysAI simon = (SimonSaysAI)Assert.Single(_s.Session.Enemies);
            _s.Session.Run(1f);
            Assert.True(simon.agent.hasPath);
            // Picks the inside node nearest Simon that is over 3 units from its current
            // destination, so a change of destination can only come from the noise.
            Vector3 noise = RoundManager.Instance.insideAINodes.Select(n => n.transform.position)
                .Where(n => Vector3.Distance(n, simon.agent.destination) > 3f)
                .OrderBy(n => Vector3.Distance(n, simon.transform.position)).First();
            // A loudness of 0.4 does not redirect Simon within 0.6 s, but 0.9 does, and Simon
            // stays in ROAMING while it heads there.
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 0.4f);
            Assert.False(_s.RunUntil(() => Vector3.Distance(simon.agent.destination, noise) < 1f, 0.6f));
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 0.9f);
            Assert.True(_s.RunUntil(() => Vector3.Distance(simon.agent.destination, noise) < 1f, 0.6f));
            Assert.Equal((int)SimonState.ROAMING, simon.currentBehaviourStateIndex);
        }

        [Fact]
        public void ObeyingOnlySimonSaysPassesAndSimonVanishes()
        {
            SimonSaysAI simon = Start();
            PlayerControllerB player = Meet(simon);
            // Counts the "/3: " command lines logged before the game, so only new ones are
            // answered.
            int before = _s.Log.Lines.Count(l => l.Contains("/3: ")), heard = before;
            void Obey()
            {
                string[] said = _s.Log.Lines.Where(l => l.Contains("/3: ")).ToArray();
                // Answers each new command once, and only while Simon is judging.
                if (said.Length == heard || simon.currentBehaviourStateIndex != (int)SimonState.JUDGING_RESPONSE) return;
                heard = said.Length;
                // The command text follows "/3: ", which is four characters long.
                string command = said[^1].Substring(said[^1].IndexOf("/3: ") + 4);
                // All actions are released first, so each new one rises from rest and a trap is
                // answered by doing nothing.
                player.isCrouching = player.performingEmote = player.isFallingFromJump = false;
                if (!command.StartsWith("simon says")) return;
                // One action at a time, in the order spoken; a turn is 10 degrees a frame.
                foreach (string word in command.Substring(11).Split(new[] { " and ", " then " }, StringSplitOptions.None))
                {
                    _s.Session.Run(0.04f);
                    if (word == "crouch") player.isCrouching = true;
                    if (word == "dance") player.performingEmote = true;
                    if (word == "jump") player.isFallingFromJump = true;
                    // Eighteen turns of 10 degrees make the 180 degrees of a turn around.
                    for (int i = 0; word == "turn around" && i < 18; i++) { player.transform.Rotate(0f, 10f, 0f); _s.Session.Run(0.02f); }
                }
            }
            // Answering three rounds reaches SUCCESS. Simon then departs within 6 s and vanishes
            // in smoke within 10 s, and the player lives.
            Assert.True(_s.RunUntil(() => { Obey(); return simon.currentBehaviourStateIndex == (int)SimonState.SUCCESS; }, 60f));
            Assert.Equal(3, heard - before);
            Assert.True(Reached(simon, SimonState.DEPARTING, 6f));
            Assert.True(_s.RunUntil(() => simon == null, 10f));
            Assert.False(player.isPlayerDead);
            Assert.True(_s.Log.Contains("Vanish: smoke"));
        }

        [Fact]
        public void RoundResetsRunAtEachPointPastAThrowingOneAndEndTheFocusEffect()
        {
            var seen = new System.Collections.Generic.List<string>();
            foreach (RoundPoint point in Enum.GetValues(typeof(RoundPoint)))
            {
                // At every round point, a reset that throws is registered before one that records
                // the point. This shows a failure does not stop the resets after it.
                RoundReset.Register(point, "a throwing test reset", () => throw new InvalidOperationException("boom"));
                RoundReset.Register(point, "a test reset", () => seen.Add(point.ToString()));
            }
            try
            {
                // Meeting Simon creates the focus effect, and ending the round must remove it.
                Meet(Start());
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<SimonSaysFocusEffect>());
                _s.Session.EndRound();
                Assert.Null(UnityEngine.Object.FindObjectOfType<SimonSaysFocusEffect>());
                _s.Session.StartRound();
                _s.Session.Run(0.1f);
                // The last four points recorded are the session start, the round end, the session
                // end, and the next session start.
                Assert.Equal(new[] { "SessionStarted", "RoundEnded", "SessionEnding", "SessionStarted" }, seen.Skip(seen.Count - 4));
                // The throwing reset's failure is logged with its name and point, and the round
                // still ends.
                Assert.True(_s.Log.Contains("[RoundReset] 'a throwing test reset' failed at RoundEnded"));
            }
            finally
            {
                // Re-registers the throwing reset's name with an empty action at every point, for
                // the rounds that other tests start in this session.
                foreach (RoundPoint point in Enum.GetValues(typeof(RoundPoint))) RoundReset.Register(point, "a throwing test reset", () => { });
            }
        }
    }
}
