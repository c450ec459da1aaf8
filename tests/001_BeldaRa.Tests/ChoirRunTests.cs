/*
 * Runs the enemy end to end inside one shared game session. Each test starts a round, takes the
 * single enemy it spawns, and steps simulated time until the enemy's behaviour state reaches an
 * expected phase within a time limit. The phase comes from the base AI's state index. The
 * networked snapshot is read from a private field by reflection, so the tests see the same values
 * a client receives. Tests that change shared config or player walking put it back in a finally
 * block, because the session lives on after each test.
 */
using System.Linq;
using System.Reflection;
using BeldaRa.AI;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using Host;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BeldaRa.Tests
{
    /// <summary>
    /// xUnit runs the tests of a collection one after another and passes each of them the same
    /// ChoirSession through the constructor, so whatever one test leaves in the session is what the
    /// next one starts from.
    /// </summary>
    [Collection("choir")]
    public class ChoirRunTests
    {
        private readonly ChoirSession _s;
        public ChoirRunTests(ChoirSession s) { _s = s; }

        /// <summary>
        /// Assert.Single fails unless exactly one enemy spawned, and the cast then throws if that
        /// enemy is not a CrookedChoirAI.
        /// </summary>
        private CrookedChoirAI Land()
        {
            _s.Session.StartRound("Experimentation");
            return (CrookedChoirAI)Assert.Single(_s.Session.Enemies);
        }

        /// <summary>
        /// Reads the base AI's state index as a ChoirPhase, so the enum's values have to match the
        /// order of the behaviour states.
        /// </summary>
        private static ChoirPhase Phase(CrookedChoirAI choir) => (ChoirPhase)choir.currentBehaviourStateIndex;
        /// <summary>
        /// Looks the field up by name; if it is renamed, GetField returns null and the GetValue
        /// call throws.
        /// </summary>
        private static NetworkVariable<ChoirSnapshot> Synced(CrookedChoirAI choir) => (NetworkVariable<ChoirSnapshot>)typeof(CrookedChoirAI).GetField("_snapshot", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(choir);
        /// <summary>
        /// Callers assert the result, so a false return means the phase was not reached within the
        /// given seconds.
        /// </summary>
        private bool Reaches(CrookedChoirAI choir, ChoirPhase phase, float seconds) => _s.RunUntil(() => Phase(choir) == phase, seconds);

        [Fact]
        public void LoadsAndRegistersWithDawn()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.crookedchoir"));
            Assert.True(_s.Log.Contains("Registered as 'Crooked Choir'"));
            DawnEnemyInfo info = DawnLib.Enemies.Single(e => e.Key.ToString() == "zenririx_monsters:crooked_choir").Value;
            Assert.True(info.HasTag(Tags.Hostile) && info.HasTag(Tags.Organic) && info.HasTag(Tags.Medium));
            // The enemy prefab must be in the network prefab list, or it could not be spawned over
            // the network.
            Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(Plugin.EnemyType.enemyPrefab));
            _s.Session.StartRound("Experimentation");
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Crooked Choir" && n.displayText.Contains("Danger level: high"));
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "crooked_choir");
        }

        [Fact]
        public void StalksAtAWalkAndRunsWhenClose()
        {
            CrookedChoirAI choir = Land();
            Assert.True(Reaches(choir, ChoirPhase.Stalk, 1f));
            _s.Session.Run(0.5f);
            // Half a second into stalking, the enemy still moves at the walking speed of 2.
            Assert.Equal(2f, choir.agent.speed);
            // Speed 9 is the run; on the frame it switches, the enemy must be within 6.5 units of
            // the first player.
            Assert.True(_s.RunUntil(() => choir.agent.speed == 9f, 6f));
            Assert.True(Vector3.Distance(choir.transform.position, _s.Session.Players[0].transform.position) < 6.5f);
        }

        [Fact]
        public void DevoursTheVictimAndSneezesOutItsMimic()
        {
            // A chance of 1 makes the mimic spawn certain; the finally block sets it back to 0.25
            // for the shared session.
            Plugin.ModConfig.MaskedSpawnChance.Value = 1f;
            try
            {
                CrookedChoirAI choir = Land();
                PlayerControllerB player = _s.Session.Players[0];
                // ulong.MaxValue is a marker value, so seeing 0 later proves AfterConsume fired
                // and reported player slot 0.
                ulong eaten = ulong.MaxValue;
                choir.AfterConsume += (slot, capture) => eaten = slot;
                // The starting enemy power is recorded so the test can check that the mimic adds
                // its power level and that killing it takes that power away again.
                float power = RoundManager.Instance.currentEnemyPower;
                Assert.True(Reaches(choir, ChoirPhase.Devour, 8f));
                // A tenth of a second into Devour is long enough for the kill to land.
                _s.Session.Run(0.1f);
                Assert.True(player.isPlayerDead);
                Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
                Assert.NotNull(player.deadBody.attachedTo);
                Assert.True(Reaches(choir, ChoirPhase.Recover, 2f));
                Assert.Equal("choir_blood_chute_04", choir.creatureSFX.lastOneShot.name);
                Assert.True(player.deadBody.deactivated);
                // Slot 0 is the first player, the one who was eaten.
                Assert.Equal(0ul, eaten);

                Assert.True(Reaches(choir, ChoirPhase.Sneeze, 4f));
                Assert.True(Reaches(choir, ChoirPhase.Roam, 4f));
                MaskedPlayerEnemy masked = Assert.Single(RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>());
                Assert.Same(player, masked.mimickingPlayer);
                Assert.Same(masked, player.redirectToEnemy);
                Assert.Equal(power + _s.Masked.PowerLevel, RoundManager.Instance.currentEnemyPower);
                masked.KillEnemy();
                Assert.Equal(power, RoundManager.Instance.currentEnemyPower);

                // The round end stops the choir and lets go of the mimic while the dead are still dead.
                bool clearedBeforeRevive = false;
                // The handler is attached before EndRound, and the flag is OR-ed, so a single
                // snapshot update that shows Dormant while the player is still dead and no longer
                // redirected is enough.
                Synced(choir).OnValueChanged += (_, now) => clearedBeforeRevive |= now.State.Phase == ChoirPhase.Dormant && player.isPlayerDead && player.redirectToEnemy == null;
                _s.Session.EndRound();
                Assert.True(clearedBeforeRevive);
            }
            finally { Plugin.ModConfig.MaskedSpawnChance.Value = 0.25f; }
        }

        [Fact]
        public void AMissStumblesAndAWallHitRetreats()
        {
            // Standing players let the test place the target exactly and make the strike miss on
            // purpose.
            _s.Session.PlayersWalk = false;
            try
            {
                CrookedChoirAI choir = Land();
                Assert.True(Reaches(choir, ChoirPhase.Strike, 8f));
                // Moving the player 3 units aside after the Strike begins makes the attack miss.
                _s.Session.Players[0].transform.position += Vector3.right * 3f;
                Assert.True(Reaches(choir, ChoirPhase.Stumble, 1f));
                Assert.False(_s.Session.Players[0].isPlayerDead);

                // A second round gives a fresh enemy for the wall case.
                choir = Land();
                Assert.True(Reaches(choir, ChoirPhase.Strike, 8f));
                Vector3 forward = choir.transform.forward;
                // The wall sits 1.2 units ahead of the enemy and one unit up, faces the same way,
                // and measures 4 by 3 by 0.2 on the Room layer, so the charge runs into it.
                var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
                wall.transform.position = choir.transform.position + forward * 1.2f + Vector3.up;
                wall.transform.rotation = choir.transform.rotation;
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
                _s.Session.Players[0].transform.position += Vector3.right * 3f;
                Assert.True(Reaches(choir, ChoirPhase.RunWall, 1f));
                Vector3 landed = choir.transform.position;
                Assert.True(Reaches(choir, ChoirPhase.RunRecover, 4f));
                // After hitting the wall, the enemy ends 0.25 units behind the point where it
                // landed, measured along its old forward direction and checked to two decimal
                // places.
                Assert.Equal(-0.25f, Vector3.Dot(choir.transform.position - landed, forward), 2);
                Assert.False(_s.Session.Players[0].isPlayerDead);
            }
            finally { _s.Session.PlayersWalk = true; }
        }

        [Fact]
        public void IsStunnedHurtAndKilled()
        {
            CrookedChoirAI choir = Land();
            Assert.True(Reaches(choir, ChoirPhase.Stalk, 1f));
            choir.SetEnemyStunned(true, 1f, _s.Session.Players[0]);
            Assert.Equal(ChoirPhase.Roam, Phase(choir));
            // A stun requested at 1 leaves a normalized timer of 3, so this enemy's stun lasts
            // three times as long.
            Assert.Equal(3f, choir.stunNormalizedTimer);
            choir.HitEnemy(1, _s.Session.Players[0], true);
            // One point of damage leaves 7 HP, so a hit of 7 then brings it exactly to zero.
            Assert.Equal(7, choir.enemyHP);
            Assert.Equal("choir_hit", choir.creatureSFX.lastOneShot.name);
            choir.HitEnemy(7, _s.Session.Players[0]);
            Assert.True(choir.isEnemyDead);
            Assert.Equal(ChoirPhase.Dead, Phase(choir));
            _s.Session.Run(1f);
            // A second after death, the object still exists and is still dead.
            Assert.True(choir != null && choir.isEnemyDead);
        }

        [Fact]
        public void PatchesTheRoundResetPointsAndTheMaskedKill()
        {
            // The plugin must own a patch on each of these StartOfRound methods.
            foreach (string method in new[] { "Start", "ReviveDeadPlayers", "OnDestroy" })
                Assert.Contains("zenririx.lethalcompany.crookedchoir", Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), method)).Owners);
            // For KillEnemy, only a prefix owned by the plugin counts.
            Assert.Contains("zenririx.lethalcompany.crookedchoir", Harmony.GetPatchInfo(AccessTools.Method(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.KillEnemy))).Prefixes.Select(p => p.owner));
        }

        [Fact]
        public void ALateJoinerOpensTheDevourPastTheSnapsAlreadyDone()
        {
            CrookedChoirAI choir = Land();
            Assert.True(Reaches(choir, ChoirPhase.Devour, 8f));
            // 0.65 s into Devour falls after the second snap at 0.57 s.
            _s.Session.Run(0.65f);
            // The snapshot is written to a temporary 128-byte buffer and read back, giving a copy
            // as a joining client would receive it; using disposes the writer.
            using var writer = new FastBufferWriter(128, Allocator.Temp);
            writer.WriteNetworkSerializable(Synced(choir).Value);
            new FastBufferReader(writer, Allocator.Temp).ReadNetworkSerializable(out ChoirSnapshot joined);
            // A late joiner's Choir spawns holding the synced state. On the one-host stand-in a
            // Choir spawned before its Start dispatches its own Spawn, so this one starts first.
            var joiner = Object.Instantiate(Plugin.EnemyType.enemyPrefab).GetComponent<CrookedChoirAI>();
            // One frame passes before the value is set and Spawn is called.
            _s.Session.Run(GameSession.FrameSeconds);
            Synced(joiner).Value = joined;
            joiner.NetworkObject.Spawn();
            // The second snap (0.57 s) is past: its sting is not replayed, and the third is heard.
            Assert.Equal(ChoirPhase.Devour, Phase(joiner));
            // The snap that has already passed must not play again at spawn.
            Assert.Null(joiner.creatureSFX.lastOneShot);
            // The third snap must be heard within 0.3 s.
            Assert.True(_s.RunUntil(() => joiner.creatureSFX.lastOneShot != null, 0.3f));
            Assert.Equal("choir_blood_chute_03", joiner.creatureSFX.lastOneShot.name);
            Object.Destroy(joiner.gameObject);
        }

        [Fact]
        public void AMimicLetsGoOfItsPlayerOnceItsMaskedDies()
        {
            Land();
            // The second player is used, and killed directly, so the enemy itself takes no part.
            PlayerControllerB player = _s.Session.Players[1];
            player.KillPlayer(Vector3.zero);
            // The masked enemy spawns at the dead player's position through the round manager.
            RoundManager.Instance.SpawnEnemyGameObject(player.transform.position, 0f, -1, _s.Masked).TryGet(out NetworkObject spawned);
            var masked = spawned.GetComponent<MaskedPlayerEnemy>();
            // Publish links the masked enemy and the player in both directions, which the next
            // assert checks.
            ChoirMaskedIdentity.Publish(masked, player, 0, false);
            Assert.Same(masked, player.redirectToEnemy);
            masked.KillEnemy();
            // The link is released a short run after KillEnemy.
            _s.Session.Run(0.1f);
            Assert.Null(player.redirectToEnemy);
            Assert.Null(masked.mimickingPlayer);
        }
    }
}
