/*
 * Drives the Dreadweaver plug-in through whole simulated rounds and asserts on its state,
 * networking, config and logs. Every test in the "dreadweaver" collection shares one
 * DreadweaverSession, so a round's players, terminal and config carry over. A test that changes
 * config restores it in a finally block. Each test lands a fresh round through Land, then advances
 * frames with RunUntil or Run until a condition holds or a time budget in seconds runs out. Watch
 * keeps player 0 facing the creature, because the sighting and attack logic reacts to being looked
 * at.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenmeVex.AI;

namespace ZenmeVex.Tests
{
    /// <summary>
    /// xUnit builds one DreadweaverSession for this collection and runs its tests one after
    /// another, never in parallel.
    /// </summary>
    [CollectionDefinition("dreadweaver")]
    public sealed class DreadweaverCollection : ICollectionFixture<DreadweaverSession> { }

    [Collection("dreadweaver")]
    public class DreadweaverRunTests
    {
        private readonly DreadweaverSession _s;
        public DreadweaverRunTests(DreadweaverSession s) { _s = s; }

        /// <summary>
        /// Player 0 is the one the creature fixes on, and Watch turns this player.
        /// </summary>
        private PlayerControllerB Player => _s.Session.Players[0];

        /// <summary>Lands with players standing still (two inside: 0 and 2) and returns the Dreadweaver.</summary>
        private DreadweaverAI Land(string moon = "Experimentation", string interior = "facility")
        {
            // Set before StartRound so that players stand still from the first frame of the round.
            _s.Session.PlayersWalk = false;
            // Starts the round with three players.
            _s.Session.StartRound(moon, interior, 3);
            // Assert.Single fails unless exactly one enemy spawned, so a round with no Dreadweaver
            // or with two fails here.
            return (DreadweaverAI)Assert.Single(_s.Session.Enemies);
        }

        /// <summary>Runs with player 0 turning to look at the creature whenever it shows itself.</summary>
        private bool Watch(DreadweaverAI ai, System.Func<bool> until, float seconds) => _s.RunUntil(() =>
        {
            // Flattened to the horizontal plane so that the player only turns about the vertical
            // axis.
            Vector3 to = ai.transform.position - Player.transform.position;
            to.y = 0f;
            // The player turns only while the body renderer is enabled. The 0.01 squared-length
            // check (0.1 m) skips a zero look vector.
            if (ai.skinnedMeshRenderers[0].enabled && to.sqrMagnitude > 0.01f) Player.transform.rotation = Quaternion.LookRotation(to);
            return until();
        }, seconds);

        /// <summary>
        /// The Vector3 arguments are struct copies, so zeroing their heights here leaves the
        /// caller's positions untouched.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        [Fact]
        public void LoadsAndRegistersWithDawn()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.dreadweaver"));
            Assert.True(_s.Log.Contains("Registered as 'dreadweaver'"));
            // Dawn keys the enemy by namespace and name, and the test looks that full key up by
            // its string form.
            DawnEnemyInfo info = DawnLib.Enemies.Single(e => e.Key.ToString() == "zenririx_monsters:dreadweaver").Value;
            // The tag list is compared in order.
            Assert.Equal(new[] { Tags.Hostile, Tags.Organic, Tags.Killable, Tags.Biped, Tags.Medium }, info.AllTags());

            Land();
            // The terminal only holds the creature's file after a round has been started.
            TerminalNode file = Assert.Single(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Dreadweaver");
            Assert.StartsWith("Dreadweaver\n\nDanger level: high", file.displayText);
            // Typing the keyword "dreadweaver" must lead to the same node as the bestiary file.
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "dreadweaver" && k.specialKeywordResult == file);
        }

        [Fact]
        public void MigratesTheOldConfigOnceKeepingABackup()
        {
            // The backup must hold the legacy text exactly as it was before migration.
            Assert.Equal(DreadweaverSession.LegacyConfig, File.ReadAllText(_s.ConfigPath + ".pre-dawn.bak"));
            string migrated = File.ReadAllText(_s.ConfigPath);
            // The old "[Stats]" section and the numbered headers are gone after migration, and
            // "[Combat]" is present.
            Assert.Contains("[Combat]", migrated);
            Assert.DoesNotContain("[Stats]", migrated);
            Assert.DoesNotContain("[00 - General]", migrated);
            // The legacy multiplier, damage and moon override come through, while the
            // Stats.ModelScale key is dropped with a logged note.
            Assert.Equal(2f, Plugin.ModConfig.SpawnWeightMultiplier.Value);
            Assert.Equal(30, Plugin.ModConfig.AttackDamage.Value);
            Assert.Equal("Vow:0", Plugin.ModConfig.MoonWeightOverrides.Value);
            Assert.True(_s.Log.Contains("were not carried forward: Stats.ModelScale"));

            // A current-layout file with numbered headers only has its headers renamed.
            string path = Path.Combine(_s.ConfigDir, "numbered.cfg");
            // This file already uses current keys and only its section headers carry numbers.
            File.WriteAllText(path, "[10 - Spawning]\nSpawnWeightMultiplier = 3\n\n[50 - Combat]\nAttackDamage = 55\n");
            // Constructing the config is what triggers the header rename on disk, before its
            // values are read.
            var config = new DreadweaverConfig(new BepInEx.Configuration.ConfigFile(path, false));
            Assert.Equal(3f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(55, config.AttackDamage.Value);
            Assert.DoesNotContain("- Spawning]", File.ReadAllText(path));
            // A header-only rename leaves a ".pre-section-names.bak" backup and never a
            // ".pre-dawn.bak" one.
            Assert.True(File.Exists(path + ".pre-section-names.bak"));
            Assert.False(File.Exists(path + ".pre-dawn.bak"));
        }

        [Fact]
        public void SpawnsByMoonAndInteriorWeightTimesMultiplierWithOverrides()
        {
            // Starts a two-player round and returns the Dreadweaver's rarity row for that moon and
            // interior.
            int Weight(string moon, string interior)
            {
                _s.Session.StartRound(moon, interior, 2);
                SpawnableEnemyWithRarity row = _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Dreadweaver");
                // The creature spawns exactly when its weight is positive, so this checks the
                // spawn against the table.
                Assert.Equal(row.rarity > 0, _s.Session.Enemies.Count == 1);
                return row.rarity;
            }
            // These weights run with the migrated multiplier of 2 and the "Vow:0" override from
            // the shared config.
            Assert.Equal(25, Weight("Experimentation", "facility"));
            Assert.Equal(30, Weight("Titan", "mansion"));
            Assert.Equal(16, Weight("Adamance", "mineshaft"));
            Assert.Equal(0, Weight("Vow", "facility"));
            // The Company moon gets weight 0.
            Assert.Equal(0, Weight("Company", "facility"));
            // Disabling the plug-in zeroes the weight. The finally block re-enables it because
            // later tests share the session.
            Plugin.ModConfig.Enabled.Value = false;
            try { Assert.Equal(0, Weight("Experimentation", "facility")); }
            finally { Plugin.ModConfig.Enabled.Value = true; }
        }

        [Fact]
        public void FixesOnOnePlayerAndStagesCloserSightingsWithCamouflage()
        {
            DreadweaverAI ai = Land();
            Renderer body = ai.skinnedMeshRenderers[0];
            // Upper bound for the first sighting. After that, each sighting must come no farther
            // than the one before.
            float last = 60f;
            for (int sighting = 0; sighting < 3; sighting++)
            {
                // A sighting counts once the state is StateSightingVisible and the body is shown.
                Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StateSightingVisible && body.enabled, 80f));
                Assert.Same(Player, ai.targetPlayer);
                float distance = Flat(ai.transform.position, Player.transform.position);
                // Sighting 0 must lie 18 to 60 m away, later ones at least 2.6 m away, and
                // sighting 2 at most 13 m away.
                Assert.InRange(distance, sighting == 0 ? 18f : 2.6f, sighting == 2 ? 13f : last);
                last = distance;
                DreadweaverSpotlight spot = Object.FindObjectOfType<DreadweaverSpotlight>();
                Assert.NotNull(spot);
                // The spotlight hangs more than 4 m above the creature.
                Assert.True(spot.transform.position.y > ai.transform.position.y + 4f);
                // The body hides within 10 s, and the spotlight object is destroyed within 2 s
                // after that.
                Assert.True(Watch(ai, () => !body.enabled, 10f));
                Assert.True(Watch(ai, () => Object.FindObjectOfType<DreadweaverSpotlight>() == null, 2f));
            }
            // After the third sighting, the creature moves into its hidden pre-attack delay.
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StateHiddenPreAttackDelay, 3f));
        }

        [Fact]
        public void StalkingFlickersLightsSlamsADoorAndGlitchesTheFlashlight()
        {
            DreadweaverAI ai = Land();
            // The "PoweredLight" tag, together with its spot near the inside players, is what lets
            // the stalking logic pick this lamp.
            GameObject lamp = new GameObject("Lamp") { tag = "PoweredLight" };
            lamp.transform.position = new Vector3(0f, -197f, 6f);
            Light bulb = lamp.AddComponent<Light>();
            Animator lampAnimator = lamp.AddComponent<Animator>();
            GameObject doorway = new GameObject("Door");
            doorway.transform.position = new Vector3(-5f, -200f, 4f);
            AnimatedObjectTrigger gate = doorway.AddComponent<AnimatedObjectTrigger>();
            DoorLock door = doorway.AddComponent<DoorLock>();
            // Player 0 gets a helmet light so that the flashlight glitch has a Light to change.
            Player.helmetLight = new GameObject("Helmet").AddComponent<Light>();

            Assert.True(Watch(ai, () => lampAnimator.IsTriggerSet("Flicker"), 40f));
            // The flicker lowers the bulb's intensity within 1 s and restores it to 1 within 4 s.
            Assert.True(Watch(ai, () => bulb.intensity != 1f, 1f));
            Assert.True(Watch(ai, () => bulb.intensity == 1f, 4f));
            // The door must open, with the DoorLock and the trigger's boolValue agreeing, and then
            // slam shut within a second.
            Assert.True(Watch(ai, () => door.isDoorOpened && gate.boolValue, 60f));
            Assert.True(Watch(ai, () => !door.isDoorOpened && !gate.boolValue, 1f));
            Assert.True(Watch(ai, () => Player.helmetLight.intensity != 1f, 150f));
            // The glitch happens while the state index is between 1 and 4.
            Assert.True(ai.currentBehaviourStateIndex is >= 1 and <= 4);
            Assert.True(Watch(ai, () => Player.helmetLight.intensity == 1f, 2f));
        }

        [Fact]
        public void AFlickerOverASwitchedOffLampDoesNotBlockTheNext()
        {
            DreadweaverAI ai = Land();
            GameObject lamp = new GameObject("Lamp") { tag = "PoweredLight" };
            lamp.transform.position = new Vector3(0f, -197f, 6f);
            Light bulb = lamp.AddComponent<Light>();
            Animator lampAnimator = lamp.AddComponent<Animator>();
            // The lamp is switched off before the first flicker reaches it.
            bulb.enabled = false;

            Assert.True(Watch(ai, () => lampAnimator.IsTriggerSet("Flicker"), 40f));
            // Once the bulb is back on, a later flicker must still dim it, so the first flicker
            // over the dark lamp did not leave it blocked.
            bulb.enabled = true;
            Assert.True(Watch(ai, () => bulb.intensity != 1f, 80f));
        }

        [Fact]
        public void RevealsPursuesStrikesAndChainsToTheNearestPlayer()
        {
            DreadweaverAI ai = Land();
            // Up to 250 s are allowed for the sightings to finish before the attack set-up.
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StateAttackSetup, 250f));
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StatePursuit, 10f));
            Assert.True(Watch(ai, () => ai.visualAnimator.currentStateName == "Run", 5f));
            Assert.True(Watch(ai, () => Player.health < 100, 20f));
            // 100 − 70 is one strike of 30, the AttackDamage carried over from the legacy config.
            Assert.Equal(70, Player.health);
            Assert.Matches("^Attack[1-9]$", ai.visualAnimator.currentStateName);
            Assert.True(Watch(ai, () => Player.isPlayerDead, 30f));
            Assert.Equal(CauseOfDeath.Mauling, Player.causeOfDeath);
            // After player 0 dies, the creature switches to player 2, the other player inside, and
            // keeps pursuing.
            Assert.True(Watch(ai, () => ai.targetPlayer == _s.Session.Players[2], 5f));
            Assert.Equal(DreadweaverAI.StatePursuit, ai.currentBehaviourStateIndex);
        }

        [Fact]
        public void PublishesItsGaitAndFacingToClients()
        {
            DreadweaverAI ai = Land();
            // Reads a private NetworkVariable<float> by reflection, so the field name must match
            // exactly or the lookup fails.
            float Synced(string field) => ((NetworkVariable<float>)typeof(DreadweaverAI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai)).Value;
            Assert.True(Watch(ai, () => ai.visualAnimator.currentStateName == "Run", 250f));
            // Moving the player 6 m to the creature's right makes it move and turn, so speed and
            // facing have something to publish.
            Player.transform.position += ai.transform.right * 6f;
            _s.Session.Run(0.5f);
            Assert.InRange(ai.agent.velocity.magnitude, 1f, 20f);
            // The synced speed must stay within 0.05 of the agent's actual speed.
            Assert.Equal(ai.agent.velocity.magnitude, Synced("_networkMovementSpeed"), 0.05f);
            // DeltaAngle wraps across 0/360, so a yaw of 359.5 against 0.5 counts as 1 degree
            // apart.
            Assert.InRange(Mathf.DeltaAngle(Synced("_networkFacingYaw"), ai.transform.eulerAngles.y), -1.25f, 1.25f);
        }

        [Fact]
        public void HitsStaggerItAStunFreezesItAndTheFifthHitLeavesABody()
        {
            DreadweaverAI ai = Land();
            IHittable hitbox = ai.GetComponentInChildren<EnemyAICollisionDetect>();
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StatePursuit, 250f));
            // One point of damage leaves 4 HP, so the creature started with 5.
            hitbox.Hit(1, Vector3.forward, Player);
            Assert.Equal(4, ai.enemyHP);
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex == DreadweaverAI.StateHit, 1f));
            // The hit state is entered within 1 s and left within 5 s.
            Assert.True(Watch(ai, () => ai.currentBehaviourStateIndex != DreadweaverAI.StateHit, 5f));

            ai.SetEnemyStunned(true, 2f, Player);
            // The 0.1 s run lets the stun take hold before the frozen position is recorded.
            _s.Session.Run(0.1f);
            Vector3 frozenAt = ai.transform.position;
            _s.Session.Run(1f);
            // A stun holds the creature in place and sets its animator speed to 0.
            Assert.Equal(frozenAt, ai.transform.position);
            Assert.Equal(0f, ai.visualAnimator.speed);
            Assert.True(Watch(ai, () => ai.visualAnimator.speed > 0f, 3f));

            // Four more hits, given force 0 here, still bring HP from 4 to death.
            for (int i = 0; i < 4; i++) hitbox.Hit(0, Vector3.forward, Player);
            Assert.True(ai.isEnemyDead);
            Assert.Equal(DreadweaverAI.StateDead, ai.currentBehaviourStateIndex);
            _s.Session.Run(5f);
            // Five seconds later the creature still exists with its body visible, playing Death1
            // or Death2, and its spotlight is gone.
            Assert.True(ai != null && ai.skinnedMeshRenderers[0].enabled);
            Assert.Matches("^Death[12]$", ai.visualAnimator.currentStateName);
            Assert.Null(Object.FindObjectOfType<DreadweaverSpotlight>());
        }

        [Fact]
        public void StaysHostOwned()
        {
            DreadweaverAI ai = Land();
            _s.Session.Run(1f);
            // Hands the enemy to client 2. Within 0.1 s ownership must be back on the server,
            // client 0, with a logged message.
            ai.ChangeOwnershipOfEnemy(2);
            _s.Session.Run(0.1f);
            Assert.Equal(0ul, ai.OwnerClientId);
            Assert.True(_s.Log.Contains("NetworkObject owner moved to client 2; restoring server ownership."));
        }

        [Fact]
        public void PushesOpenAnUnlockedDoorAfterASecondOfContact()
        {
            DreadweaverAI ai = Land();
            GameObject doorway = new GameObject("Door");
            AnimatedObjectTrigger gate = doorway.AddComponent<AnimatedObjectTrigger>();
            DoorLock door = doorway.AddComponent<DoorLock>();
            doorway.AddComponent<BoxCollider>();
            // The door's frame stands where the creature's door trigger is, so the two touch.
            doorway.transform.position = ai.GetComponentInChildren<DreadweaverDoorTrigger>().transform.position;
            bool Opened() => gate.boolValue;
            // No push happens before 0.9 s of contact, and the door is open by 1.2 s.
            Assert.False(_s.RunUntil(Opened, 0.9f));
            Assert.True(_s.RunUntil(Opened, 0.3f));
            Assert.True(door.isDoorOpened);

            // The door is shut and then locked, and a locked door must stay closed for 2 s of
            // contact.
            door.SetDoorAsOpen(false);
            door.isLocked = true;
            Assert.False(_s.RunUntil(Opened, 2f));
        }
    }
}
