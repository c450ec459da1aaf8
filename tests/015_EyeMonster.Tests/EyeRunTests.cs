/*
 * Play-through tests that spawn the eye monster in a shared simulated round and drive time forward
 * through the session fixture. Each test takes a fresh round from Round, which returns the eye and
 * a player. It then steers the player with Stare, LookAway or direct position changes, and waits
 * with RunUntil for a state, a clip name, a distance or a health change. Config values and the
 * helmet light are changed inside try blocks and put back in finally. This matters because every
 * test in the eye collection shares one session and one plugin config.
 */
using EyeMonster.AI;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace EyeMonster.Tests
{
    [Collection("eye")]
    public class EyeRunTests
    {
        private readonly EyeSession _s;
        public EyeRunTests(EyeSession s) { _s = s; }

        /// <summary>
        /// Straight-line distance, used to check that the eye backs off or closes in.
        /// </summary>
        private static float Apart(EyeMonsterAI eye, PlayerControllerB p) => Vector3.Distance(eye.transform.position, p.transform.position);
        /// <summary>
        /// Name of the clip set on the exclusive source, or null when there is none. The tests use
        /// it to tell which voice line played.
        /// </summary>
        private static string Clip(EyeMonsterAI eye) => eye.exclusiveAudioSource.clip?.name;

        [Fact]
        public void RoamsSearchesANoiseAndWatchesAPlayerInFront()
        {
            var (eye, player) = _s.Round(30f);
            Vector3 start = eye.transform.position;
            // After one second the eye is roaming and has moved more than a unit from its spawn.
            _s.Session.Run(1f);
            Assert.Equal(EyeMonsterAI.StateRoaming, eye.currentBehaviourStateIndex);
            Assert.True(Vector3.Distance(start, eye.transform.position) > 1f);
            Vector3 noise = eye.transform.position + new Vector3(5f, 0f, 0f);
            // A noise five units to the side, with range 20, makes the eye start a search at
            // exactly that spot within a second.
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 1f);
            Assert.True(_s.RunUntil(() => eye.currentSearch.currentSearchStartPosition == noise, 1f));

            // A player eight units in front who looks away puts the eye into Watching, with that
            // player as target.
            player.transform.position = eye.transform.position + eye.transform.forward * 8f;
            EyeSession.LookAway(player, eye);
            Assert.True(_s.RunUntil(() => eye.currentBehaviourStateIndex == EyeMonsterAI.StateWatching, 1f));
            Assert.Same(player, eye.targetPlayer);
            Vector3 pos = eye.transform.position;
            // While watching, a sideways move of 4 leaves the eye's position unchanged. It still
            // turns to keep the player within 10 degrees of its forward.
            player.transform.position += new Vector3(4f, 0f, 0f);
            _s.Session.Run(1f);
            Assert.Equal(pos, eye.transform.position);
            Assert.True(Vector3.Angle(eye.transform.forward, player.transform.position - eye.transform.position) < 10f);
            // Moving the player 40 away lets the eye drop the target and roam again within four
            // seconds.
            player.transform.position += new Vector3(0f, 0f, 40f);
            Assert.True(_s.RunUntil(() => eye.currentBehaviourStateIndex == EyeMonsterAI.StateRoaming, 4f));
        }

        [Fact]
        public void CloseStareFrustratesThenChasesAndBites()
        {
            var (eye, player) = _s.Round(3.5f);
            Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return eye.currentBehaviourStateIndex == EyeMonsterAI.StateWatching; }, 1f));
            // From 3.5 away, the mad clip must not sound in the first 2.3 s and must sound in the
            // next 0.5 s. This brackets the 2.5 s warning.
            Assert.False(_s.RunUntil(() => { EyeSession.Stare(player, eye); return Clip(eye) == "eye_mad_01"; }, 2.3f));
            Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return Clip(eye) == "eye_mad_01"; }, 0.5f));
            // Continued staring turns the warning into a chase with the aggro clip.
            Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return eye.currentBehaviourStateIndex == EyeMonsterAI.StateChasing; }, 3f));
            Assert.Equal("eye_aggro_01", Clip(eye));
            // The attack clip is replayed until the player is hurt. One bite takes 35 of 100
            // health, and the hit clip then replaces it.
            Assert.True(_s.RunUntil(() => { EyeSession.PlayAttackClip(eye); return player.health < 100; }, 3f));
            Assert.Equal(65, player.health);
            Assert.Equal("eyemonster_player_hit_01", Clip(eye));
        }

        [Fact]
        public void FarStareRollsLeaveOrAttack()
        {
            try
            {
                // A leave chance of 1 makes the far stare from 8 away roll leave. The eye
                // retreats, widens the gap by more than two units, then roams with no target.
                Plugin.ModConfig.FarStareLeaveChance.Value = 1f;
                var (eye, player) = _s.Round(8f);
                Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return eye.currentBehaviourStateIndex == EyeMonsterAI.StateRetreating; }, 4f));
                Assert.True(_s.Log.Contains("Far stare by Player0: rolled leave"));
                float before = Apart(eye, player);
                Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return Apart(eye, player) > before + 2f; }, 3f));
                Assert.True(_s.RunUntil(() => eye.currentBehaviourStateIndex == EyeMonsterAI.StateRoaming, 10f));
                Assert.Null(eye.targetPlayer);

                // A chance of 0 makes the same far stare roll attack and start a chase. The
                // finally block restores 0.5 for the other tests.
                Plugin.ModConfig.FarStareLeaveChance.Value = 0f;
                (eye, player) = _s.Round(8f);
                Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return eye.currentBehaviourStateIndex == EyeMonsterAI.StateChasing; }, 4f));
                Assert.True(_s.Log.Contains("Far stare by Player0: rolled attack"));
            }
            finally { Plugin.ModConfig.FarStareLeaveChance.Value = 0.5f; }
        }

        [Fact]
        public void BacksOffAPlayerWhoComesTooCloseWithoutAttacking()
        {
            // A player 2.5 away who looks away is too close, so the eye backs off past 4.5 but
            // stays in Watching.
            var (eye, player) = _s.Round(2.5f);
            EyeSession.LookAway(player, eye);
            Assert.True(_s.RunUntil(() => Apart(eye, player) > 4.5f, 3f));
            Assert.Equal(EyeMonsterAI.StateWatching, eye.currentBehaviourStateIndex);
            // Two more seconds show the eye neither bites nor chases this player.
            _s.Session.Run(2f);
            Assert.Equal(100, player.health);
            Assert.NotEqual(EyeMonsterAI.StateChasing, eye.currentBehaviourStateIndex);
        }

        [Fact]
        public void ALightInTheEyeBlindsItThenItChargesTheHolder()
        {
            var (eye, player) = _s.Round(6f);
            // Uses the player's helmet light, adding one to the camera if there is none, and turns
            // it on. The finally block turns it off so later rounds in the shared session start
            // unlit.
            Light helmet = player.helmetLight ??= player.gameplayCamera.gameObject.AddComponent<Light>();
            helmet.enabled = true;
            try
            {
                // Staring into the lit helmet blinds the eye and plays the light-scare clip. The
                // eye then charges the light holder to within 2.5.
                Assert.True(_s.RunUntil(() => { EyeSession.Stare(player, eye); return eye.currentBehaviourStateIndex == EyeMonsterAI.StateBlinded; }, 2f));
                Assert.Equal("eye_lightscare_01", Clip(eye));
                Assert.True(_s.RunUntil(() => eye.currentBehaviourStateIndex == EyeMonsterAI.StateChasing, 2f));
                Assert.Same(player, eye.targetPlayer);
                Assert.True(_s.RunUntil(() => Apart(eye, player) < 2.5f, 2f));
            }
            finally { helmet.enabled = false; }
        }

        [Fact]
        public void HitsMakeItRetaliateAndKillIt()
        {
            var (eye, player) = _s.Round(8f);
            EyeSession.LookAway(player, eye);
            // Hits go through the child collision detector's IHittable interface, one damage each.
            IHittable body = eye.GetComponentInChildren<EnemyAICollisionDetect>();
            body.Hit(1, Vector3.forward, player, true);
            // The first hit starts a chase of the attacker and sets the doHit animator trigger.
            _s.Session.Run(0.3f);
            Assert.Equal(EyeMonsterAI.StateChasing, eye.currentBehaviourStateIndex);
            Assert.Same(player, eye.targetPlayer);
            Assert.True(eye.creatureAnimator.IsTriggerSet("doHit"));
            // Four more hits, five in all, kill it, and the death clip plays half a second later.
            for (int i = 0; i < 4; i++) body.Hit(1, Vector3.forward, player, true);
            Assert.True(eye.isEnemyDead);
            _s.Session.Run(0.5f);
            Assert.Equal("eye_death_01", Clip(eye));
        }

        [Fact]
        public void AStunHoldsItAndTheHostKeepsOwnership()
        {
            var (eye, player) = _s.Round(30f);
            // A one-second stun stops the agent and holds the position for the next half second.
            // The agent moves again within two seconds.
            eye.SetEnemyStunned(true, 1f);
            _s.Session.Run(0.1f);
            Vector3 held = eye.transform.position;
            Assert.True(eye.agent.isStopped);
            _s.Session.Run(0.5f);
            Assert.Equal(held, eye.transform.position);
            Assert.True(_s.RunUntil(() => !eye.agent.isStopped, 2f));

            // Handing the network object to client 1 is undone within 0.1 s: client 0 owns it
            // again and the change is logged.
            eye.NetworkObject.ChangeOwnership(1);
            _s.Session.Run(0.1f);
            Assert.Equal(0ul, eye.OwnerClientId);
            Assert.True(_s.Log.Contains("owner moved to client 1; restoring server ownership"));
        }

        [Fact]
        public void LooksSquintsLeavesSlimeAndStepsOnTheFloor()
        {
            // The rig supplies the head, eye and lid bones. Players stand still, and a 200 by 200
            // floor on the Room layer is placed at y -200.5.
            EyeSession.GiveRig();
            _s.Session.PlayersWalk = false;
            _s.Session.StartRound("Experimentation", "facility", 1);
            var eye = (EyeMonsterAI)Assert.Single(_s.Session.Enemies);
            // Animator floats are zeroed first, so the later check shows that the eye itself
            // raised MoveForward.
            eye.creatureAnimator.SetFloat("MoveForward", 0f);
            eye.creatureAnimator.SetFloat("MoveStrafe", 0f);
            var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") };
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            floor.transform.position = new Vector3(0f, -200.5f, 0f);
            PlayerControllerB player = _s.Session.Players[0];
            // With the player 40 away the eye walks, raising MoveForward above 0.4 and leaving
            // enabled slime marks.
            player.transform.position = eye.transform.position + new Vector3(0f, 0f, 40f);
            _s.Session.Run(2f);
            Assert.True(eye.creatureAnimator.GetFloat("MoveForward") > 0.4f);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("SlimeMark_") && r.enabled);
            // A run step animation event plays the move clip on the footstep source and drops a
            // slime splat.
            eye.creatureAnimator.SendMessage("Anim_RunStep");
            Assert.Equal("eye_move_01", eye.footstepAudioSource.clip.name);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("SlimeSplat_") && r.enabled);

            Transform bone = eye.transform.Find("Head/eye"), lid = eye.transform.Find("Head/lid_up");
            // Precision 0 rounds both sides, so the resting upper lid must sit between 7.5 and 8.5
            // degrees from identity.
            Assert.Equal(8.4f, Quaternion.Angle(Quaternion.identity, lid.localRotation), 0);
            // While stunned, the eye bone still tracks the camera of a player placed 40 degrees
            // off its forward at 5 units, to within 5 degrees.
            eye.SetEnemyStunned(true, 5f);
            player.transform.position = eye.transform.position + Quaternion.Euler(0f, 40f, 0f) * eye.transform.forward * 5f;
            _s.Session.Run(1f);
            Assert.True(Vector3.Angle(bone.forward, player.gameplayCamera.transform.position - bone.position) < 5f);
            // Once dead, the upper lid closes further, to about 35 degrees.
            eye.KillEnemyOnOwnerClient();
            _s.Session.Run(1f);
            Assert.Equal(35.1f, Quaternion.Angle(Quaternion.identity, lid.localRotation), 0);
        }
    }
}
