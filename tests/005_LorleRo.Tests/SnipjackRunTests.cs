/*
 * Runs the snipjack inside simulated rounds through the shared PartSession fixture. One class
 * checks plugin loading, registration and the Harmony patch, then a full encounter from windup to
 * falling apart. A second class checks roaming, noise, hits, turning, stall recovery and stuns.
 * Every class in the "snipjack" collection shares one session, so each test starts its own round
 * with StartRound, and the Harmony patches and static spies a test adds persist across tests
 * unless it removes them. RunUntil serves as a bounded wait whose result says whether the
 * condition came true in time.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using LorleRo;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace LorleRo.Tests
{
    /// <summary>
    /// Collection fixture built once for all snipjack test classes; it hands the Plugin type to
    /// PartSession.
    /// </summary>
    public sealed class SnipjackSession : PartSession
    {
        public SnipjackSession() : base(typeof(Plugin)) { }
    }

    /// <summary>
    /// A hittable that only counts Hit calls and reports each one as taken, so the test can tell
    /// whether the rush strikes objects on the map-hazard layer.
    /// </summary>
    public sealed class HitCounter : MonoBehaviour, IHittable
    {
        public int Count;
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { Count++; return true; }
    }

    /// <summary>
    /// Records the force of the last HitEnemy call instead of taking damage, so the test can read
    /// how hard the snipjack struck another enemy.
    /// </summary>
    public sealed class EnemyHitCounter : EnemyAI
    {
        public int Force;
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => Force = force;
    }

    /// <summary>
    /// Ties the "snipjack" collection name to one SnipjackSession, which xUnit creates once and
    /// injects into each class marked with that collection; those classes do not run in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("snipjack")]
    public sealed class SnipjackCollection : ICollectionFixture<SnipjackSession> { }

    [Collection("snipjack")]
    public class SnipjackRunTests
    {
        private readonly SnipjackSession _s;
        public SnipjackRunTests(SnipjackSession s) { _s = s; }

        /// <summary>
        /// Static so the static Heard postfix can reach it; the encounter test clears it before
        /// patching.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> s_Heard = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Postfix on AudioSource.PlayOneShot: records each played clip by name and skips null
        /// clips.
        /// </summary>
        private static void Heard(AudioClip clip) { if (clip != null) s_Heard.Add(clip.name); }

        [Fact]
        public void LoadsRegistersAndPatches()
        {
            // The plugin GUID is its chainloader key, and the same id as a patch owner shows the
            // plugin's Harmony instance patched SwitchToBehaviourStateOnLocalClient.
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.scissorscreature"));
            Assert.True(_s.Log.Contains("Registered as 'Snipjack'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:snipjack");
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourStateOnLocalClient)));
            Assert.Contains("zenririx.lethalcompany.scissorscreature", patched.Owners);

            // The bestiary entry and terminal keyword are checked after a round has started.
            _s.Session.StartRound("Experimentation");
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Snipjack");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "snipjack");
        }

        [Fact]
        public void SeesWindsUpRushesHurtsAndFallsApart()
        {
            _s.Session.StartRound("Experimentation");
            EnemyAI snipjack = Assert.Single(_s.Session.Enemies);
            PlayerControllerB player = _s.Session.Players[0];
            // What the snipjack's sounds play, in order: its snips go on in the frame of the kill.
            s_Heard.Clear();
            // This patch is never removed, so later PlayOneShot calls in the session also land in
            // s_Heard; only this test reads it.
            new Harmony("tests.snipjack.heard").Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) }),
                postfix: new HarmonyMethod(typeof(SnipjackRunTests), nameof(Heard)));
            // The hazard and the bystander share the point (0, -200, 1) and the same 6 by 3 by 2
            // box, so a rush passing there can overlap both.
            GameObject hazard = new GameObject("Hazard") { layer = LayerMask.NameToLayer("MapHazards") };
            hazard.transform.position = new Vector3(0f, -200f, 1f);
            hazard.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 2f);
            HitCounter hits = hazard.AddComponent<HitCounter>();
            GameObject bystander = new GameObject("Bystander") { layer = LayerMask.NameToLayer("Enemies") };
            bystander.transform.position = hazard.transform.position;
            bystander.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 2f);
            EnemyHitCounter enemy = bystander.AddComponent<EnemyHitCounter>();
            // Setting mainScript links the bystander's collider on the Enemies layer to its
            // EnemyHitCounter.
            bystander.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            // Timeline: windup starts within 3 s, no rush comes in the next 11 s, then the rush
            // comes within 2 s more, which puts it 11 to 13 s into the windup, matching
            // WindupDuration = 12.
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            Assert.False(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 11f));
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 2f));
            Assert.True(_s.RunUntil(() => player.health < 100, 8f));
            // One strike takes the player from 100 to 65, which is 35 damage; the kill follows
            // within 3 s, and the "snipkill" clip is heard by then.
            Assert.Equal(65, player.health);
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 3f));
            Assert.Contains("snipkill", s_Heard);
            // The rush is expected to hit the hazard at least once and to hit the bystander enemy
            // with force 2.
            Assert.True(hits.Count > 0);
            Assert.Equal(2, enemy.Force);
            // After the kill it falls apart by itself within 9 s and ends dead in
            // StateFallingApart, with the player's death recorded as CauseOfDeath.Snipping.
            Assert.True(_s.RunUntil(() => snipjack.isEnemyDead, 9f));
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Assert.True(player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Snipping, player.causeOfDeath);
        }
    }
}

namespace LorleRo.Tests
{
    [Collection("snipjack")]
    public class SnipjackBehaviourTests
    {
        private readonly SnipjackSession _s;
        public SnipjackBehaviourTests(SnipjackSession s) { _s = s; }

        /// <summary>
        /// A round with zero players leaves nothing to sight; Assert.Single fails if the round
        /// spawned no enemy or more than one.
        /// </summary>
        private EnemyAI StartAlone()
        {
            _s.Session.StartRound("Experimentation", players: 0);
            return Assert.Single(_s.Session.Enemies);
        }

        [Fact]
        public void RoamsToNodesSlowlyAndWalksToLoudNoise()
        {
            EnemyAI snipjack = StartAlone();
            Vector3 start = snipjack.transform.position;
            _s.Session.Run(6f);
            float moved = Vector3.Distance(start, snipjack.transform.position);
            // Roaming is slow: in 6 s it must cover between 0.3 and 2.4 units, which is at most
            // 0.4 units per second on average.
            Assert.InRange(moved, 0.3f, 6f * 0.4f);
            Assert.Contains(_s.Session.Enemies, e => e.agent.hasPath);

            // A noise 8 units east with radius 20 and loudness 0.9 should move its agent's
            // destination to within 1.5 units of that point within 6 s, while it stays in
            // StateIdleWalk.
            Vector3 noise = snipjack.transform.position + new Vector3(8f, 0f, 0f);
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 0.9f);
            Assert.True(_s.RunUntil(() => Vector3.Distance(snipjack.agent.destination, noise) < 1.5f, 6f));
            Assert.Equal(ScissorsCreatureAI.StateIdleWalk, snipjack.currentBehaviourStateIndex);
        }

        [Fact]
        public void ThreeHitsBreakItApartAndNoStateChangeFollows()
        {
            EnemyAI snipjack = StartAlone();
            _s.Session.Run(0.5f);
            // Three hits in a row are enough to kill it within 2 s.
            for (int i = 0; i < 3; i++) snipjack.HitEnemy(1, null, true);
            Assert.True(_s.RunUntil(() => snipjack.isEnemyDead, 2f));
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Vector3 corpse = snipjack.transform.position;
            // Forcing StateIdleWalk after death must change nothing: the state, the position and
            // the disabled agent all stay as they were.
            snipjack.SwitchToBehaviourStateOnLocalClient(ScissorsCreatureAI.StateIdleWalk);
            _s.Session.Run(1f);
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Assert.Equal(corpse, snipjack.transform.position);
            Assert.False(snipjack.agent.enabled);
        }

        [Fact]
        public void TurnsInPlaceBeforeWalkingOnWhenFacingAway()
        {
            EnemyAI snipjack = StartAlone();
            Assert.True(_s.RunUntil(() => snipjack.agent.velocity.sqrMagnitude > 0.01f, 6f));
            // Once it is walking it is turned to face the other way; the 0.1 s step lets the turn
            // take effect before position and yaw are sampled.
            snipjack.transform.rotation *= Quaternion.Euler(0f, 180f, 0f);
            _s.Session.Run(0.1f);
            Vector3 at = snipjack.transform.position;
            float yaw = snipjack.transform.eulerAngles.y;
            _s.Session.Run(1f);
            // For the next second it must not move while it turns by 85 to 95 degrees, and it must
            // start moving again within 2 s.
            Assert.Equal(at, snipjack.transform.position);
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(yaw, snipjack.transform.eulerAngles.y)), 85f, 95f);
            Assert.True(_s.RunUntil(() => snipjack.transform.position != at, 2f));
        }

        // Where the snipjack sends its agent or itself: the frame, the log lines before it, the point.
        private static readonly System.Collections.Generic.List<(float At, int Lines, Vector3 To)> s_Sent = new System.Collections.Generic.List<(float, int, Vector3)>();
        /// <summary>
        /// Set by the running test so the static Sent postfix ignores calls on other enemies and
        /// agents; s_Log lets each send be tagged with the log line count at that moment.
        /// </summary>
        private static object s_Enemy, s_Agent;
        private static LogCapture s_Log;
        /// <summary>
        /// Harmony binds __instance to the patched object and __0 to the first argument, the
        /// destination, for both patched methods.
        /// </summary>
        private static void Sent(object __instance, Vector3 __0) { if (__instance == s_Enemy || __instance == s_Agent) s_Sent.Add((Time.time, s_Log.Lines.Length, __0)); }

        [Fact]
        public void RepathsThenWarpsAndRepathsToItsTargetWhenHeldInPlace()
        {
            _s.Session.StartRound("Experimentation");
            EnemyAI snipjack = Assert.Single(_s.Session.Enemies);
            PlayerControllerB player = _s.Session.Players[0];
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            (s_Enemy, s_Agent, s_Log) = (snipjack, snipjack.agent, _s.Log);
            s_Sent.Clear();
            Harmony spy = new Harmony("tests.snipjack.sent");
            spy.Patch(AccessTools.Method(typeof(UnityEngine.AI.NavMeshAgent), nameof(UnityEngine.AI.NavMeshAgent.SetDestination)), postfix: new HarmonyMethod(typeof(SnipjackBehaviourTests), nameof(Sent)));
            spy.Patch(AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SetDestinationToPosition)), postfix: new HarmonyMethod(typeof(SnipjackBehaviourTests), nameof(Sent)));
            // Moving the player 4 units along z gives the target a new point, so a fresh send can
            // be told apart from the old path.
            player.transform.position += new Vector3(0f, 0f, 4f);
            // Log searches start from here, so lines from earlier tests in the shared session are
            // not matched.
            int mark = _s.Log.Lines.Length;
            Vector3 held = snipjack.transform.position;
            // Something the nav mesh does not know of holds it where it stands.
            int Logged(string text) { snipjack.transform.position = held; return System.Array.FindIndex(_s.Log.Lines, mark, l => l.Contains(text)); }
            // In the frame of the line, after it, it is sent to where its target has moved.
            void SentToTarget(int line) => Assert.Contains(s_Sent, s => s.At == Time.time && s.Lines > line && Vector3.Distance(s.To, player.transform.position) < 0.5f);
            // Two stages: a 1.2 s stall logs a repath, and a further stall logs a warp and a
            // repath. In both cases there must be a send to the player's new spot in the same
            // frame, made after that log line.
            Assert.True(_s.RunUntil(() => Logged("no progress for 1.2 s in WindupWalk; repathing.") >= 0, 2f));
            SentToTarget(Logged("no progress for 1.2 s in WindupWalk; repathing."));
            Assert.True(_s.RunUntil(() => Logged("still no progress in WindupWalk; warped=True, re-pathing to the target.") >= 0, 2f));
            SentToTarget(Logged("still no progress in WindupWalk; warped=True, re-pathing to the target."));
            // Removes only this spy's patches, so later tests in the session are not recorded.
            spy.UnpatchAll(spy.Id);
        }

        [Fact]
        public void StunHoldsTheAgentAndItResumesAfterwards()
        {
            _s.Session.StartRound("Experimentation");
            EnemyAI snipjack = Assert.Single(_s.Session.Enemies);
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            // Stunned for 2 s: within 0.2 s the agent reports stopped, and for the next second its
            // position stays fixed. Within 3 s more the agent runs again, and the windup state has
            // survived the stun.
            snipjack.SetEnemyStunned(true, 2f);
            _s.Session.Run(0.2f);
            Assert.True(snipjack.agent.isStopped);
            Vector3 held = snipjack.transform.position;
            _s.Session.Run(1f);
            Assert.Equal(held, snipjack.transform.position);
            Assert.True(_s.RunUntil(() => !snipjack.agent.isStopped, 3f));
            Assert.Equal(ScissorsCreatureAI.StateWindupWalk, snipjack.currentBehaviourStateIndex);
        }
    }
}
