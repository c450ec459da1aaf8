/*
 * Runs the Locust through simulated rounds in the shared LocustSession. The runs check loading,
 * the placing of its TV, the broadcast, emergence, the hunt and the exit through the ship, using
 * logs, transforms and component state. Each test starts a round with the session's helpers,
 * places Player0 with Stand, advances time with Run or RunUntil, then reads state or looks for
 * exact log lines. Timing bounds are often checked in pairs: a RunUntil that must fail up to just
 * before the bound, then one that must succeed just after it. Vector3Comparer compares positions
 * within a distance tolerance.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using HarmonyLib;
using SydeRio.Broadcast;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Modules.Monitor;

namespace SydeRio.Tests
{
    /// <summary>
    /// Shares the locust session fixture with the other classes of this collection.
    /// </summary>
    [Collection("locust")]
    public class LocustRunTests
    {
        private readonly LocustSession _s;
        public LocustRunTests(LocustSession s) { _s = s; }

        [Fact]
        public void LoadsRegistersWritesItsConfigAndWeighsMoonsAndInteriors()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.locust"));
            Assert.True(_s.Log.Contains("Registered as 'zenririx_monsters:locust'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:locust");
            // The config file written on load must carry the ShipDoor section with the 90 s
            // default.
            string cfg = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.locust.cfg"));
            Assert.Contains("[ShipDoor]", cfg);
            Assert.Contains("NobodyNearTvSeconds = 90", cfg);
            // Starts a round on that moon and interior with no players and reads the Locust's
            // rarity, or 0 when it is not listed.
            int Weight(string moon, string interior)
            {
                _s.Session.StartRound(moon, interior, 0);
                return _s.Session.Level.Enemies.FirstOrDefault(e => e.enemyType == Plugin.LocustEnemyType)?.rarity ?? 0;
            }
            // Experimentation with facility gives 4, Rend with mineshaft 6, and the Company moon
            // 0.
            Assert.Equal(4, Weight("Experimentation", "facility"));
            Assert.Equal(6, Weight("Rend", "mineshaft"));
            Assert.Equal(0, Weight("Company", "facility"));
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "tvlocust");
        }

        [Fact]
        public void PlacesItsTvOutOfSightFacingTheDoorwayHiddenInside()
        {
            EnemyAI locust = _s.StartRound();
            Assert.True(_s.RunUntil(() => _s.Tv != null, 1f));
            // The TV lands at a fixed spot in the session's layout, turned to yaw 90, and the
            // hidden Locust sits on it with its collider off.
            Assert.Equal(new Vector3(-2.86f, -200f, 40f), _s.Tv.transform.position, new Vector3Comparer());
            Assert.Equal(90f, _s.Tv.transform.eulerAngles.y, 1f);
            Assert.Equal(_s.Tv.transform.position, locust.transform.position, new Vector3Comparer());
            Assert.False(locust.GetComponent<CapsuleCollider>().enabled);
            Assert.False(((LocustAI)locust).BroadcastUnplaced);
        }

        [Fact]
        public void RelaxesThePlayerDistanceWhenAPlayerIsNear()
        {
            _s.StartRound();
            // With a player 12 units into the room, placement succeeds only on the second ladder
            // step, which the log names.
            _s.Stand(_s.Player, LocustSession.Room + new Vector3(-2.86f, 0f, 12f), Vector3.forward);
            Assert.True(_s.RunUntil(() => _s.Tv != null, 1f));
            Assert.True(_s.Logged("step 2/3 (entrance >= 32 m, players >= 11.5 m)"));
        }

        [Fact]
        public void GivesUpAfter90SecondsWhileWatchedAndLeaves()
        {
            EnemyAI locust = _s.StartRound();
            // A player in view of the room keeps every spot seen; the Locust must still be there
            // at 85 s and gone by 91 s, the 90 s search bound.
            _s.Stand(_s.Player, LocustSession.Room + new Vector3(2f, 0f, 3f), Vector3.left);
            Assert.False(_s.RunUntil(() => locust == null, 85f));
            Assert.True(_s.RunUntil(() => locust == null, 6f));
            Assert.Null(_s.Tv);
            Assert.True(_s.Logged("gave up: the 90 s bound ended the search"));
            // When it leaves, its numberSpawned must have reached MaxCount.
            Assert.True(Plugin.LocustEnemyType.numberSpawned >= Plugin.LocustEnemyType.MaxCount);
        }

        [Fact]
        public void BroadcastsStaticThenThePictureAndTheSlotsSpeech()
        {
            // Fills every speech slot with a silent 20 s mono clip at 44100 Hz, so that voice.clip
            // and voice.time can be checked.
            for (int i = 0; i < Plugin.TvSpeech.Length; i++) Plugin.TvSpeech[i] = AudioClip.Create("line" + i, 44100 * 20, 1, 44100, false);
            _s.StartRound(emerge: 60f);
            Assert.True(_s.RunUntil(() => _s.Tv != null, 1f));
            AudioSource loop = _s.Tv.transform.Find("TvLoop").GetComponent<AudioSource>();
            AudioSource voice = _s.Tv.transform.Find("TvVoice").GetComponent<AudioSource>();
            Transform panels = _s.Tv.transform.Find("VisualRoot/LocustTV");
            // At 0.1 s, Screen2 shows a static noise frame over the hiss loop, and the voice is
            // silent.
            _s.Session.Run(0.1f);
            Assert.True(panels.Find("Screen2").gameObject.activeSelf);
            Assert.False(panels.Find("Screen1").gameObject.activeSelf);
            Assert.Equal("LocustTVHiss", loop.clip.name);
            Assert.Contains(panels.Find("Screen2").GetComponent<Renderer>().sharedMaterial.GetTexture(LocustTvView.UnlitColorMapId), StaticNoise.Frames);
            Assert.False(voice.isPlaying);
            // After 4 s the idle loop plays, and the voice plays the current slot's clip at that
            // slot's offset, within 1 s.
            _s.Session.Run(4f);
            Assert.Same(Plugin.TvIdleLoop, loop.clip);
            long slot = BroadcastRules.SpeechSlot(Time.time);
            Assert.Same(Plugin.TvSpeech[BroadcastRules.SpeechClip(slot, 7)], voice.clip);
            Assert.Equal((float)BroadcastRules.SpeechOffset(Time.time), voice.time, 1f);
        }

        [Fact]
        public void ChargesThreeTimesFasterWhileWatchedThenClimbsOutAndHunts()
        {
            // With emergence at 12 s and the player watching from 1 unit away, it must start
            // between 3.5 and 4.5 s, which is 12 s divided by three.
            EnemyAI locust = _s.StartRound(emerge: 12f);
            Assert.True(_s.RunUntil(() => _s.Tv != null, 1f));
            _s.Stand(_s.Player, LocustSession.Room + new Vector3(1f, 0f, 0f), Vector3.left);
            Assert.False(_s.RunUntil(() => _s.Logged("Locust emergence: start"), 3.5f));
            Assert.True(_s.RunUntil(() => _s.Logged("Locust emergence: start"), 1f));
            // The collider stays off while climbing and is on once it hunts.
            Assert.False(locust.GetComponent<CapsuleCollider>().enabled);
            _s.RunUntilHunting(locust);
            Assert.True(_s.Logged("Locust emergence: shown"));
            Assert.True(locust.GetComponent<CapsuleCollider>().enabled);
            // It ends 0.9 along x from the TV, within 0.1, with Screen3 showing.
            Assert.Equal(_s.Tv.transform.position + new Vector3(0.9f, 0f, 0f), locust.transform.position, new Vector3Comparer(0.1f));
            Assert.True(_s.Tv.transform.Find("VisualRoot/LocustTV/Screen3").gameObject.activeSelf);
        }

        [Fact]
        public void SwitchOffDarkensTheTvForTheScheduleUntilItIsUsedUp()
        {
            // The schedule "2,2" gives two switch-offs of 2 s each.
            EnemyAI locust = _s.StartRound(emerge: 30f, switchOffs: "2,2");
            Assert.True(_s.RunUntil(() => _s.Tv != null, 1f));
            var trigger = _s.Tv.GetComponent<InteractTrigger>();
            GameObject dark = _s.Tv.transform.Find("VisualRoot/LocustTV/Screen1").gameObject;
            _s.Stand(_s.Player, LocustSession.Room + new Vector3(0f, 0f, 3f), Vector3.left);
            for (int i = 0; i < 2; i++)
            {
                // Each round waits for the trigger to become usable, uses it, and then expects
                // Screen1, the dark panel, to show.
                Assert.True(_s.RunUntil(() => trigger.interactable, 3f));
                trigger.Interact(_s.Player.transform);
                _s.Session.Run(0.1f);
                Assert.True(dark.activeSelf);
            }
            // The second dark spell ends within 2.5 s; half a second later the trigger is still
            // unusable because the schedule is used up.
            Assert.True(_s.RunUntil(() => !dark.activeSelf, 2.5f));
            _s.Session.Run(0.5f);
            Assert.False(trigger.interactable);
            // The log line reports the count, the dark time, the charge and who switched it off.
            Assert.True(_s.Logged("On -> Off (switch-offs 2/2, dark 2s, charge 0.0") && _s.Logged("by Player0"));
        }

        [Fact]
        public void LeavesThroughTheShipMonitorWhenEveryoneIsOutside()
        {
            // One player and a 2 s nobody-inside bound.
            EnemyAI locust = _s.StartRound(emerge: 60f, players: 1, nobodyInside: 2f);
            LocustSession.BuildShip();
            // The only player stands outside, by the ship, so the exit through the ship's monitors
            // begins.
            _s.Player.isInsideFactory = false;
            _s.Stand(_s.Player, new Vector3(0f, 0f, -20f), Vector3.forward);
            Assert.True(_s.RunUntil(() => _s.Logged("switching to the ship's monitors"), 3f));
            Assert.True(_s.RunUntil(() => _s.Logged("Locust ship monitors: built"), 1f));
            // The view's own lease leaves the faces on; a higher lease of another owner hides them.
            var map = GameObject.Find("LocustShipMonitors").transform.Find("Map").GetComponent<MeshRenderer>();
            _s.Session.Run(0.1f);
            Assert.True(map.enabled);
            // A High-priority lease from another owner on the same monitor wall hides the map
            // face; it is released before waiting for the crawl-out.
            MonitorLeaseOutcome outcome = default;
            MonitorLease other = MonitorArbiter.Acquire(new MonitorLeaseRequest("other", "monitor.wall",
                MonitorPriority.High, null, 0f, false, "test", null), ref outcome);
            _s.Session.Run(0.1f);
            Assert.False(map.enabled);
            MonitorArbiter.Release(other);
            Assert.True(_s.RunUntil(() => _s.Logged("Locust ship door: crawl-out at"), 8f));
            _s.RunUntilHunting(locust);
            // It must hunt outside at ground height, within 1 of 0. The ship monitors are then
            // removed and the TV shows its dark panel.
            Assert.True(locust.isOutside);
            Assert.InRange(locust.transform.position.y, -1f, 1f);
            Assert.True(_s.RunUntil(() => _s.Logged("Locust ship monitors: removed"), 0.5f));
            Assert.True(_s.Tv.transform.Find("VisualRoot/LocustTV/Screen1").gameObject.activeSelf);
        }

        [Fact]
        public void ChasesCatchesAndKillsWithTheInputLocked()
        {
            EnemyAI locust = _s.StartRound();
            _s.RunUntilHunting(locust);
            var p = _s.Player;
            // The player stands 2 units in front of it, facing it.
            _s.Stand(p, locust.transform.position + locust.transform.forward * 2f, -locust.transform.forward);
            Assert.True(_s.RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Chase, 1f));
            Assert.True(_s.RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Catch, 1f));
            _s.Session.Run(0.1f);
            // During the catch, the player's move input is locked and the player is in an
            // animation with this Locust.
            Assert.True(p.disableMoveInput && p.inSpecialInteractAnimation);
            Assert.Same(locust, p.inAnimationWithEnemy);
            // Death comes between 1.5 and 2 s later; afterwards input is unlocked and it roams
            // again.
            Assert.False(_s.RunUntil(() => p.isPlayerDead, 1.5f));
            Assert.True(_s.RunUntil(() => p.isPlayerDead, 0.5f));
            Assert.False(p.disableMoveInput);
            Assert.True(_s.RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Roam, 1f));
        }

        [Fact]
        public void AStunLetsTheVictimGoAndItCannotDie()
        {
            EnemyAI locust = _s.StartRound();
            _s.RunUntilHunting(locust);
            var p = _s.Player;
            _s.Stand(p, locust.transform.position + locust.transform.forward * 2f, -locust.transform.forward);
            Assert.True(_s.RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Catch, 1f));
            // A 2 s stun during the catch drops it to Roam within 0.5 s and lets the player go
            // alive.
            locust.SetEnemyStunned(true, 2f);
            Assert.True(_s.RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Roam, 0.5f));
            Assert.False(p.isPlayerDead || p.disableMoveInput);
            // The agent stays stopped while stunned, and a 100-damage hit does not kill it; 2.5 s
            // later the agent is moving again.
            Assert.True(locust.agent.isStopped);
            locust.HitEnemy(100);
            // The player is sent far away so that no new catch starts during the wait.
            _s.Stand(p, new Vector3(0f, -200f, 0f), Vector3.forward);
            _s.Session.Run(2.5f);
            Assert.False(locust.isEnemyDead || p.isPlayerDead);
            Assert.False(locust.agent.isStopped);
        }

        [Fact]
        public void AVentPickOfTheLocustSpawnsItAtTheVentFloorWithNoHatch()
        {
            _s.StartRound();
            // A bare vent with only a floor node, at a known point.
            var vent = new GameObject("Vent").AddComponent<EnemyVent>();
            vent.floorNode = new GameObject("VentFloor").transform;
            vent.floorNode.position = new Vector3(10f, -200f, 10f);
            // Assignment succeeds, but the vent is left unoccupied and silent, and the Locust
            // spawns exactly on the floor node.
            Assert.True(RoundManager.Instance.AssignRandomEnemyToVent(vent, 30f));
            Assert.False(vent.occupied || vent.isPlayingAudio);
            Assert.Contains(RoundManager.Instance.SpawnedEnemies, e => e is LocustAI && e.transform.position == vent.floorNode.position);
            Assert.True(_s.Logged("Locust pick intercepted at vent Vent"));
            _s.Session.Run(0.1f);
            // One tick later, the placement log reports no preferred tile at that point.
            Assert.True(_s.Logged("pick at (10.0, -200.0, 10.0): no preferred tile"));
        }

        [Fact]
        public void AnUnplacedLocustShowsNoActivityAtTheEntrance()
        {
            EnemyAI locust = _s.StartRound();
            // While the player watches and the TV is still unplaced, an entrance on top of it must
            // not report an enemy nearby.
            _s.Stand(_s.Player, LocustSession.Room + new Vector3(2f, 0f, 3f), Vector3.left);
            var near = new GameObject("Entrance").AddComponent<EntranceTeleport>();
            near.entranceId = 1;
            near.transform.position = locust.transform.position;
            _s.Session.Run(1.5f);
            Assert.False(near.enemyNearLastCheck);
            // With the player gone, the TV is placed within 6 s, and the same entrance then
            // reports it within 1.5 s.
            _s.Stand(_s.Player, new Vector3(0f, -200f, 0f), Vector3.forward);
            Assert.True(_s.RunUntil(() => _s.Tv != null, 6f));
            near.transform.position = locust.transform.position;
            Assert.True(_s.RunUntil(() => near.enemyNearLastCheck, 1.5f));
            // The plugin's GUID must own a patch on EntranceTeleport.Update.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EntranceTeleport), "Update")).Owners);
        }
    }

    /// <summary>
    /// Two vectors count as equal when they lie within the tolerance of each other, 0.01 unless
    /// another is given.
    /// </summary>
    internal sealed class Vector3Comparer : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        private readonly float _tolerance;
        public Vector3Comparer(float tolerance = 0.01f) { _tolerance = tolerance; }
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= _tolerance;
        /// <summary>
        /// A constant hash keeps vectors that compare equal within tolerance from being separated
        /// by different hashes.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
    }
}
