/*
 * Runs the Beetle Bull plug-in in simulated rounds. One BeetleBullSession is shared by the
 * "beetlebull" collection, so config changes are restored in finally blocks. The session patches
 * the bull's server start so that its random rolls read a fixed clock, which makes every round
 * play the same. It also gives the prefab a controller, body material and jaw bone before any
 * spawn. Round marks where the log stands, spawns extra bulls beside the first, and makes the
 * outside player host-owned and local. Logged then matches only this round's lines, and Net reads
 * the bull's private network variables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using Host;
using Parts.Tests;
using TeldeTra.AI;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TeldeTra.Tests
{
    public sealed class BeetleBullSession : PartSession
    {
        public BeetleBullSession() : base(typeof(Plugin))
        {
            // Debug logs are turned on, because several tests assert on messages that Logged
            // finds.
            Plugin.ModConfig.DebugLogs.Value = true;
            // The transpiler swaps every read of Environment.TickCount inside StartServer for a
            // call to Clock.
            new Harmony("tests.beetlebull.clock").Patch(AccessTools.Method(typeof(BeetleBullAI), "StartServer"), transpiler: new HarmonyMethod(typeof(BeetleBullSession), nameof(FixedClock)));
            // The art the blank bundle lacks: a controller, a body mesh with its authored material, a jaw bone.
            GameObject prefab = Plugin.EnemyType.enemyPrefab;
            // The prefab is changed before any round, so every bull spawned later carries these
            // parts.
            prefab.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
            var body = new GameObject("BeetleBull_Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(prefab.transform, false);
            // The authored material's name is "BB_Body_Authored". A null shader is enough for a
            // headless run.
            body.sharedMaterials = new[] { new Material((Shader)null) { name = "BB_Body_Authored" } };
            prefab.GetComponent<BeetleBullAI>().bodyRenderer = body;
            // The "Jaw" child is what the jaw test finds with transform.Find.
            new GameObject("Jaw").transform.SetParent(prefab.transform, false);
        }

        public PlayerControllerB Outside => Session.Players[1];

        /// <summary>Each bull's behaviour rolls are seeded with its ids and the clock (Environment.TickCount);
        /// the clock it reads is fixed here, so a round plays the same on every run.</summary>
        private static IEnumerable<CodeInstruction> FixedClock(IEnumerable<CodeInstruction> code)
            => code.MethodReplacer(AccessTools.PropertyGetter(typeof(System.Environment), nameof(System.Environment.TickCount)), AccessTools.Method(typeof(BeetleBullSession), nameof(Clock)));
        /// <summary>
        /// The fixed clock value that replaces TickCount in the seed.
        /// </summary>
        private static int Clock() => 0;
        /// <summary>
        /// Log line index at the start of the current round, set by Round.
        /// </summary>
        private int _roundLog;

        /// <summary>Whether the plug-in logged the text since this round started (the log holds earlier tests' rounds too).</summary>
        public bool Logged(string text) => Log.Lines.Skip(_roundLog).Any(l => l.Contains(text));

        /// <summary>A round with the bull the game spawns and, as a group spawn would, more beside it. The
        /// outside player is this machine's own player (rams land on the victim's client) and stands where put.</summary>
        public BeetleBullAI[] Round(int bulls = 1, string moon = "Experimentation")
        {
            // Recorded before StartRound so that this round's own start-up messages count.
            _roundLog = Log.Lines.Length;
            Session.StartRound(moon, "facility", 2);
            Session.PlayersWalk = false;
            // Ownership goes to client 0, the host, and this player becomes the local one, so rams
            // on it are handled here.
            Outside.NetworkObject.ChangeOwnership(0);
            GameNetworkManager.Instance.localPlayerController = Outside;
            var all = Session.Enemies.OfType<BeetleBullAI>().ToList();
            for (int i = 1; i < bulls; i++)
            {
                // Extra bulls spawn 3 m apart along x and 2 m ahead in z from the first bull.
                RoundManager.Instance.SpawnEnemyGameObject(all[0].transform.position + new Vector3(3f * i, 0f, 2f), 0f, 10 + i, Plugin.EnemyType);
                // The newest bull in SpawnedEnemies is the one just spawned.
                all.Add(RoundManager.Instance.SpawnedEnemies.OfType<BeetleBullAI>().Last());
            }
            // The outside player starts at (0, 0, −150).
            Place(new Vector3(0f, 0f, -150f));
            return all.ToArray();
        }

        public void Place(Vector3 at) => Outside.transform.position = at;

        /// <summary>
        /// The field name and T must match the private NetworkVariable exactly, or the cast fails.
        /// </summary>
        public static T Net<T>(BeetleBullAI ai, string field)
            => ((NetworkVariable<T>)typeof(BeetleBullAI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai)).Value;

        public int Weight(string moon)
        {
            Session.StartRound(moon, "facility", 2);
            // The bull is listed among the level's daytime enemies, and its rarity row is read
            // there.
            return Session.Level.DaytimeEnemies.Single(e => e.enemyType == Plugin.EnemyType).rarity;
        }
    }

    [CollectionDefinition("beetlebull")]
    public sealed class BeetleBullCollection : ICollectionFixture<BeetleBullSession> { }

    [Collection("beetlebull")]
    public class BeetleBullRunTests
    {
        private readonly BeetleBullSession _s;
        public BeetleBullRunTests(BeetleBullSession s) { _s = s; }

        [Fact]
        public void LoadsRegistersAndPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.beetlebull"));
            Assert.True(_s.Log.Contains("Registered as 'Beetle Bull'"));
            DawnEnemyInfo info = DawnLib.Enemies.Values.Single(e => e.Key.ToString() == "zenririx_monsters:beetle_bull");
            Assert.True(info.HasTag(Tags.Passive) && info.HasTag(Tags.Large));
            Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(Plugin.EnemyType.enemyPrefab));
            // All three game methods must carry a Harmony patch owned by the plug-in's id.
            foreach (MethodBase m in new MethodBase[] { AccessTools.Method(typeof(ShotgunItem), "ShootGun"), AccessTools.Method(typeof(Landmine), "SpawnExplosion"), AccessTools.Method(typeof(StartOfRound), "ReviveDeadPlayers") })
                Assert.Contains("zenririx.lethalcompany.beetlebull", Harmony.GetPatchInfo(m).Owners);

            _s.Round();
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Beetle Bull");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "beetlebull");
        }

        [Fact]
        public void ConfigFileHoldsEverySectionAndHostileEnemiesIsRereadWhenEdited()
        {
            string path = Plugin.ModConfig.HostileEnemies.ConfigFile.ConfigFilePath;
            string[] lines = File.ReadAllLines(path);
            // The file holds 11 section headers and 75 uncommented key lines.
            Assert.Equal(11, lines.Count(l => l.StartsWith("[")));
            Assert.Equal(75, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            BeetleBullAI bull = _s.Round(2)[0];
            EnemyType hawkType = ScriptableObject.CreateInstance<EnemyType>();
            hawkType.enemyName = "Baboon hawk";
            hawkType.isDaytimeEnemy = true;
            EnemyAI hawk = new GameObject("Hawk").AddComponent<EnemyAI>();
            hawk.enemyType = hawkType;
            // The hawk keeps 10 m beside the bull, which may be trotting off on its first trip.
            bool Flees() { hawk.transform.position = bull.transform.position + new Vector3(10f, 0f, 0f); return bull.currentBehaviourStateIndex == BeetleBullAI.StateFlee; }
            // With HostileEnemies empty, the hawk causes no flight.
            Assert.False(_s.RunUntil(Flees, 3f));

            // The names are written in mixed case, and after Reload the hawk does scare the herd.
            File.WriteAllText(path, File.ReadAllText(path).Replace("HostileEnemies = ", "HostileEnemies = Manticoil, baboon HAWK"));
            Plugin.ModConfig.HostileEnemies.ConfigFile.Reload();
            try { Assert.True(_s.RunUntil(Flees, 3f)); }
            finally { Plugin.ModConfig.HostileEnemies.Value = string.Empty; }
        }

        [Fact]
        public void SpawnWeightFollowsMoonMultiplierOverridesAndEnabled()
        {
            // The base weights per moon, with 0 on the Company moon.
            Assert.Equal(new[] { 12, 25, 4, 3, 0 }, new[] { "Experimentation", "Assurance", "Rend", "Titan", "Company" }.Select(_s.Weight));
            // The last round, on the Company moon at weight 0, spawned nothing.
            Assert.Empty(_s.Session.Enemies);
            try
            {
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 2f;
                Plugin.ModConfig.MoonWeightOverrides.Value = "Vow:40";
                // 12 × 2 = 24, and the Vow override of 40 is doubled as well, giving 80.
                Assert.Equal(new[] { 24, 80 }, new[] { "Experimentation", "Vow" }.Select(_s.Weight));
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, _s.Weight("Experimentation"));
                Assert.Empty(_s.Session.Enemies);
            }
            finally
            {
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.MoonWeightOverrides.Value = string.Empty;
                Plugin.ModConfig.Enabled.Value = true;
            }
        }

        [Fact]
        public void HerdFormsGrazesMigratesAndHuddlesAtNight()
        {
            // As a user may set it: a herd moves on after 1 minute of calm (3 to 6 by default, which a
            // day's midday rests can push past nightfall, and a herd never migrates at night).
            Plugin.ModConfig.MigrationMinutesMin.Value = Plugin.ModConfig.MigrationMinutesMax.Value = 1f;
            try
            {
                BeetleBullAI[] bulls = _s.Round(3);
                Vector3 start = bulls[0].transform.position;
                // Within 2 s all three bulls share one herd id, and that id is not 0.
                Assert.True(_s.RunUntil(() => bulls.All(b => BeetleBullSession.Net<int>(b, "_herdId") == BeetleBullSession.Net<int>(bulls[0], "_herdId") && BeetleBullSession.Net<int>(b, "_herdId") != 0), 2f));
                ulong leader = BeetleBullSession.Net<ulong>(bulls[0], "_herdLeaderId");
                // The leader id must belong to one of the three bulls.
                Assert.Contains(bulls, b => b.NetworkObjectId == leader);
                Assert.True(_s.Logged("joined herd"));
                _s.Session.Run(30f);
                // After 30 s the herd has grazed more than 10 m from its start, and every bull is
                // within 15 m of the first.
                Assert.True(Vector3.Distance(start, bulls[0].transform.position) > 10f);
                Assert.True(bulls.All(b => Vector3.Distance(b.transform.position, bulls[0].transform.position) < 15f));

                Assert.True(_s.RunUntil(() => _s.Logged("migrat"), 480f));
                // Moves the clock to 60 % of the day so that the night huddle comes within the 90
                // s budget.
                TimeOfDay.Instance.currentDayTime = 0.6f * TimeOfDay.Instance.totalTime;
                Assert.True(_s.RunUntil(() => _s.Logged("settles for the night"), 90f));
                Assert.True(_s.Logged("evening moo"));
            }
            finally
            {
                Plugin.ModConfig.MigrationMinutesMin.Value = 3f;
                Plugin.ModConfig.MigrationMinutesMax.Value = 6f;
            }
        }

        [Fact]
        public void RetaliatesWhenHitRamsLaunchesAndKeepsAGrudge()
        {
            BeetleBullAI bull = _s.Round()[0];
            PlayerControllerB p = _s.Outside;
            // The player stands 8 m in front of the bull.
            _s.Place(bull.transform.position + bull.transform.forward * 8f);
            // A hit puts the bull into Alert at once, and a charge follows within 2 s.
            bull.HitEnemyOnLocalClient(1, Vector3.forward, p, true);
            Assert.Equal(BeetleBullAI.StateAlert, bull.currentBehaviourStateIndex);
            Assert.True(_s.RunUntil(() => bull.currentBehaviourStateIndex == BeetleBullAI.StateCharge, 2f));
            Assert.True(_s.RunUntil(() => p.health < 100, 6f));
            // The first ram costs 35 HP, the bull then recovers, and the player is thrown upward
            // by more than 20.
            Assert.Equal(65, p.health);
            Assert.Equal(BeetleBullAI.StateRecover, bull.currentBehaviourStateIndex);
            Assert.True(p.externalForceAutoFade.y > 20f);
            Assert.True(_s.RunUntil(() => p.health < 65, 20f));
            // The grudge brings a second ram, which takes the player from 65 to 55.
            Assert.Equal(55, p.health);
        }

        [Theory]
        [InlineData("gunshot")]
        [InlineData("explosion")]
        [InlineData("noise")]
        [InlineData("predator")]
        [InlineData("sprinter")]
        public void HerdFleesTogether(string cause)
        {
            BeetleBullAI[] bulls = _s.Round(2);
            // One second of settling before the disturbance.
            _s.Session.Run(1f);
            // Every cause happens at this point, 10 m east of the first bull.
            Vector3 near = bulls[0].transform.position + new Vector3(10f, 0f, 0f);
            PlayerControllerB p = _s.Outside;
            switch (cause)
            {
                case "gunshot": new GameObject("Gun").AddComponent<ShotgunItem>().ShootGun(near, Vector3.forward); break;
                case "explosion": Landmine.SpawnExplosion(near); break;
                case "noise": RoundManager.Instance.PlayAudibleNoise(near, 30f, 1f); break;
                case "predator": new GameObject("Giant").AddComponent<ForestGiantAI>().transform.position = near; break;
                case "sprinter":
                    _s.Place(near);
                    p.isSprinting = true;
                    Assert.True(_s.RunUntil(() =>
                    {
                        // The player sprints toward the bull at 6 m/s, moved by one frame's worth
                        // each frame.
                        p.transform.position = Vector3.MoveTowards(p.transform.position, bulls[0].transform.position, 6f * GameSession.FrameSeconds);
                        return bulls[0].currentBehaviourStateIndex == BeetleBullAI.StateFlee;
                    }, 2f));
                    // The sprinting player's velocity is being tracked, and ReviveDeadPlayers
                    // clears that tracking.
                    Assert.True(BeetleBullPlayerMotion.TryGetVelocity(p, out _));
                    StartOfRound.Instance.ReviveDeadPlayers();
                    Assert.False(BeetleBullPlayerMotion.TryGetVelocity(p, out _));
                    break;
            }
            // Both bulls must be fleeing within 2.5 s, whichever one noticed first.
            Assert.True(_s.RunUntil(() => bulls.All(b => b.currentBehaviourStateIndex == BeetleBullAI.StateFlee), 2.5f));
            float[] before = bulls.Select(b => Vector3.Distance(b.transform.position, near)).ToArray();
            _s.Session.Run(5f);
            // In 5 s each bull gains more than 5 m of distance from the disturbance.
            Assert.All(bulls, (b, i) => Assert.True(Vector3.Distance(b.transform.position, near) > before[i] + 5f));
        }

        [Fact]
        public void ListensToEmotesAndMusicAndReactsToPlayers()
        {
            BeetleBullAI bull = _s.Round(2)[0];
            PlayerControllerB p = _s.Outside;
            // Twenty seconds of play before the player is placed 8 m beside the bull.
            _s.Session.Run(20f);
            _s.Place(bull.transform.position + new Vector3(8f, 0f, 0f));
            p.performingEmote = true;
            // An emote sets _listenKind to 1.
            Assert.True(_s.RunUntil(() => BeetleBullSession.Net<byte>(bull, "_listenKind") == 1, 3f));
            p.performingEmote = false;
            // Once the emote stops, the bull must show curiosity, then either step back or raise
            // its head.
            Assert.True(_s.RunUntil(() => _s.Logged("curious about player 1") && (_s.Logged("stepping back") || _s.Logged("head up at player 1")), 20f));
            Vector3 music = bull.transform.position + new Vector3(-8f, 0f, 0f);
            Assert.True(_s.RunUntil(() =>
            {
                // The noise is played every frame, 8 m on the bull's other side, and music sets
                // _listenKind to 2.
                RoundManager.Instance.PlayAudibleNoise(music, 30f, 0.6f, 0, false, 5);
                return BeetleBullSession.Net<byte>(bull, "_listenKind") == 2;
            }, 50f)); // a lying bull listens once up: lie-down 2 s, LieSecondsMax 45 s, stand-up 2 s
            Assert.True(_s.RunUntil(() => _s.Logged("ambient "), 60f));
        }

        [Fact]
        public void ShowsItsVariantStepsPerSurfaceAndMovesItsJaw()
        {
            BeetleBullAI[] bulls = _s.Round(3);
            foreach (BeetleBullAI b in bulls)
                Assert.Same(Plugin.BodyVariantMaterials[BeetleBullSession.Net<byte>(b, "_variant")], b.bodyRenderer.sharedMaterial);
            // With the fixed clock, three bulls do not all roll the same variant.
            Assert.True(bulls.Select(b => BeetleBullSession.Net<byte>(b, "_variant")).Distinct().Count() > 1);

            BeetleBullAI bull = bulls[0];
            StartOfRound.Instance.footstepSurfaces = new[] { new FootstepSurface { surfaceTag = "Grass" }, new FootstepSurface { surfaceTag = "Metal" } };
            // A listener on the outside player's camera gives the footstep code somewhere to hear
            // from.
            StartOfRound.Instance.audioListener = _s.Outside.gameplayCamera.gameObject.AddComponent<AudioListener>();
            _s.Place(bull.transform.position + new Vector3(5f, 0f, 0f));
            GameObject ground = new GameObject("Catwalk") { tag = "Metal" };
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            // A 400 × 400 m floor tagged "Metal" lies just under the bull.
            ground.transform.position = bull.transform.position + Vector3.down * 0.5f;
            bull.GetComponentInChildren<BeetleBullAnimationRelay>().Footstep();
            AudioSource steps = bull.transform.Find("BeetleBullFootsteps").GetComponent<AudioSource>();
            // The one-shot clip's name shows the Metal step set was chosen.
            Assert.StartsWith("BB_Step_Metal_", steps.lastOneShot.name);

            Transform jaw = bull.transform.Find("Jaw");
            _s.Session.Run(0.1f);
            // Death moves the jaw within 0.3 s, and it settles back to identity within 1 s.
            bull.KillEnemyOnOwnerClient();
            Assert.True(_s.RunUntil(() => jaw.localRotation != Quaternion.identity, 0.3f));
            Assert.True(_s.RunUntil(() => jaw.localRotation == Quaternion.identity, 1f));
        }

        [Fact]
        public void IsAForestGiantSizedThreatToTheGamesAIsUntilDead()
        {
            IVisibleThreat threat = _s.Round()[0];
            Assert.Equal(ThreatType.ForestGiant, threat.type);
            // A live bull reports a ForestGiant threat at level 3. After death the level is 0 and
            // IsThreatDead is true.
            Assert.Equal(3, threat.GetThreatLevel(Vector3.zero));
            Assert.False(threat.IsThreatDead());
            ((EnemyAI)threat).KillEnemyOnOwnerClient();
            Assert.Equal(0, threat.GetThreatLevel(Vector3.zero));
            Assert.True(threat.IsThreatDead());
        }
    }
}
