/*
 * Drives one small runner that a PulpSkill spawns. Create instantiates the prefab and hands it to
 * its ToyZombieAI, and Init builds a disabled trigger hit box, a kinematic rigidbody and four
 * audio sources. Run and Stand put the mini in the Running phase, Attach pins it to a player's
 * torso, and Vanish hides it and later destroys it; hits count only while IsOut. StartAgent adds a
 * NavMeshAgent that SetDestination steers, while SyncTo records reported positions that Frame
 * moves toward. In both cases Frame picks the run or idle clip from the measured speed.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace LorriLia
{
    /// The mini pulps Pulp Buildup spawns. The host owns the nav agent; clients
    /// interpolate toward the host's position.
    internal sealed class MiniPulp : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Keys looked up through ToyZombieSounds.Pick for each clip and through
        /// ToySoundScripts.LevelOf for each source's level.
        /// </summary>
        private const string BreathSound = "tz.minipulpbreath";
        private const string StepSound = "tz.step";
        private const string HurtSound = "tz.minipulphurt";
        private const string WhisperSound = "tz.plushneewhisper";
        private const int EnemiesLayer = 19;
        /// <summary>
        /// World-space edge length of the hit box when the prefab has no BodyBounds box; Init turns
        /// it into local units.
        /// </summary>
        private const float FallbackBoxMetres = 0.5f;
        private const float ClipFadeSeconds = 0.1f;

        // Faster than the host's own runner speed, so a client mid-move always closes on the
        // host's position rather than falling further behind.
        private const float CatchUpSpeedFactor = 1.25f;
        /// <summary>
        /// SyncTo teleports the mini when it is more than 6 m from a reported position; the check
        /// compares squared lengths against 36.
        /// </summary>
        private const float SnapMetres = 6f;
        /// <summary>
        /// Serves as both the agent's angularSpeed and the per-second turn cap in Frame; at dt
        /// 0.016 that is about 11.5 degrees a frame.
        /// </summary>
        private const float TurnDegreesPerSecond = 720f;
        private const float AgentAcceleration = 100f;
        private const float AgentRadius = 0.25f;
        private const string RunState = "run";
        private const string IdleState = "idle";

        /// <summary>
        /// Hashed once; Play compares them with _clipHash so the same state is not requested again.
        /// </summary>
        private static readonly int RunHash = Animator.StringToHash(RunState);
        private static readonly int IdleHash = Animator.StringToHash(IdleState);

        private PulpSkill _skill;
        private Animator _animator;
        private Renderer[] _renderers;
        private BoxCollider _box;
        private AudioSource _step;
        private AudioSource _breath;
        private AudioSource _voice;
        private AudioSource _whisper;
        private NavMeshAgent _agent;
        /// <summary>
        /// Last state hash Play accepted; it starts at 0, so the first request for any real state
        /// goes through.
        /// </summary>
        private int _clipHash;
        /// <summary>
        /// Latest moment a hurt sound is still audible; Vanish delays destruction until then.
        /// </summary>
        private float _soundEndsAt;
        /// <summary>
        /// Last reported position, its arrival time and the horizontal speed between the last two
        /// reports; Frame reads them only on the non-host branch.
        /// </summary>
        private Vector3 _synced;
        private float _syncedAt;
        private float _syncedSpeed;
        /// <summary>
        /// Tracks the requested whisper state so SetWhisper acts only on a change.
        /// </summary>
        private bool _whispering;
        /// <summary>
        /// Set once by Vanish; Run, Attach, Frame, PlayHurt and the other phase calls return early
        /// afterwards.
        /// </summary>
        private bool _gone;

        internal int Slot { get; private set; }
        internal MiniPulpPhase Phase { get; private set; }
        internal PlayerControllerB Player { get; private set; }
        internal Vector3 AttachDirection { get; private set; }

        internal bool IsOut
        {
            // Any phase other than Carried counts, so Running and Attached minis can be hit.
            get { return !_gone && Phase != MiniPulpPhase.Carried; }
        }

        internal Vector3 Centre
        {
            get
            {
                // Without the box, the point sits one agent radius above the pivot.
                return _box != null ? transform.TransformPoint(_box.center) : transform.position + AgentRadius * Vector3.up;
            }
        }

        /// <summary>
        /// Returns null when the prefab is not loaded, so callers must handle a missing mini.
        /// </summary>
        internal static MiniPulp Create(PulpSkill skill, ToyZombieAI toy, int slot, Vector3 position, Quaternion rotation)
        {
            GameObject body = ToyZombieAssets.MiniPulpPrefab;
            if (body == null)
            {
                return null;
            }
            GameObject go = Object.Instantiate(body, position, rotation);
            // Instantiate appends "(Clone)" to the name; this restores the prefab's name.
            go.name = body.name;
            go.layer = EnemiesLayer;
            toy.TrackChild(go);
            MiniPulp mini = go.AddComponent<MiniPulp>();
            mini.Init(skill, toy, slot);
            return mini;
        }

        /// <summary>
        /// The box is created before the audio sources because CreateSource places each source at
        /// the box centre.
        /// </summary>
        private void Init(PulpSkill skill, ToyZombieAI toy, int slot)
        {
            _skill = skill;
            Slot = slot;
            // Seeding the synced position with the spawn point means the first SyncTo measures
            // speed from there.
            _synced = transform.position;
            _syncedAt = Time.time;
            _animator = GetComponent<Animator>();
            if (_animator == null)
            {
                Plugin.ErrorOnce("minipulp-animator", "[Toy Zombie] The mini pulp visual has no Animator on its root; minis show no clips.");
            }
            // Includes inactive renderers so Vanish can hide those too.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _box = gameObject.AddComponent<BoxCollider>();
            _box.isTrigger = true;
            // The hit box takes the size of the prefab's 'BodyBounds' box when it has one.
            Transform boundsChild = transform.Find("BodyBounds");
            BoxCollider bounds = boundsChild != null ? boundsChild.GetComponent<BoxCollider>() : null;
            if (bounds != null)
            {
                Transform source = bounds.transform;
                // Corners go from the child's local space into the root's local space. Example: a
                // child at the root origin with scale 2, centre (0,0.3,0) and size (0.4,0.6,0.4)
                // maps to (-0.4,0,-0.4) and (0.4,1.2,0.4), giving centre (0,0.6,0) and size
                // (0.8,1.2,0.8).
                Vector3 low = transform.InverseTransformPoint(source.TransformPoint(bounds.center - 0.5f * bounds.size));
                Vector3 high = transform.InverseTransformPoint(source.TransformPoint(bounds.center + 0.5f * bounds.size));
                _box.center = 0.5f * (low + high);
                // Abs keeps the size positive when a negative scale swaps which corner is lower.
                _box.size = new Vector3(Mathf.Abs(high.x - low.x), Mathf.Abs(high.y - low.y), Mathf.Abs(high.z - low.z));
            }
            else
            {
                // Dividing by the lossy scale turns half a metre in the world into local units, so a
                // scaled prefab still gets a 0.5 m box.
                Vector3 fallback = transform.lossyScale;
                // Example: a lossy scale of 0.25 gives a local size of 2, which is 0.5 m in the
                // world.
                _box.size = new Vector3(FallbackBoxMetres / Mathf.Abs(fallback.x), FallbackBoxMetres / Mathf.Abs(fallback.y), FallbackBoxMetres / Mathf.Abs(fallback.z));
                // Lifts the box by half its height so it rests on the pivot instead of straddling
                // it.
                _box.center = 0.5f * _box.size.y * Vector3.up;
            }
            // Stays off until Run or Attach enables it, so a carried mini cannot be hit.
            _box.enabled = false;
            // Unity raises trigger events only when a Rigidbody is involved; kinematic and
            // gravity-free, it never lets physics move the mini.
            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            _breath = CreateSource(toy, "MiniPulpBreath", BreathSound);
            _voice = CreateSource(toy, "MiniPulpVoice", HurtSound);
            _whisper = CreateSource(toy, "MiniPulpWhisper", WhisperSound);
            _step = CreateSource(toy, "MiniPulpStep", StepSound);
        }

        private AudioSource CreateSource(ToyZombieAI toy, string name, string sound)
        {
            AudioSource source = ToyZombieSounds.CreateSource(name, transform, _box.center, ToySoundScripts.LevelOf(sound));
            toy.RouteSource(source, ToySourceKind.MiniPulp);
            return source;
        }

        private void SetHitBox(bool on)
        {
            if (_box != null)
            {
                _box.enabled = on;
            }
        }

        // MARK: Phases

        internal void Run(PlayerControllerB target)
        {
            if (_gone)
            {
                return;
            }
            if (Phase != MiniPulpPhase.Running)
            {
                Phase = MiniPulpPhase.Running;
                SetHitBox(true);
                StartBreath();
            }
            Player = target;
            // A runner without a target whispers.
            SetWhisper(target == null);
        }

        /// <summary>
        /// Adds at most one agent; a second call while one exists is ignored. Warp places the agent
        /// at the current transform position.
        /// </summary>
        internal void StartAgent(int agentTypeID)
        {
            if (_agent != null || _gone)
            {
                return;
            }
            _agent = gameObject.AddComponent<NavMeshAgent>();
            _agent.agentTypeID = agentTypeID;
            _agent.speed = PulpRules.RunnerRunSpeed;
            _agent.acceleration = AgentAcceleration;
            _agent.angularSpeed = TurnDegreesPerSecond;
            // Avoidance stays off.
            _agent.radius = AgentRadius;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            // Without braking the agent keeps full speed right up to its destination.
            _agent.autoBraking = false;
            _agent.Warp(transform.position);
        }

        internal void SetDestination(Vector3 point)
        {
            // Calls are dropped until the agent exists, is enabled and stands on a NavMesh;
            // isStopped is cleared because Stand sets it.
            if (AgentReady())
            {
                _agent.isStopped = false;
                _agent.SetDestination(point);
            }
        }

        internal void Stand()
        {
            // Enters Running if needed and starts the whisper, then halts the agent and drops its
            // path.
            Run(null);
            if (AgentReady())
            {
                _agent.isStopped = true;
                _agent.ResetPath();
            }
        }

        /// Records the host's position and speed; snaps there only when too far behind.
        internal void SyncTo(Vector3 position)
        {
            float now = Time.time;
            Vector3 delta = position - _synced;
            delta.y = 0f;
            // Frames arrive at the chase tick's 0.1 s cadence; a zero-interval delta
            // keeps the speed the last real sample had measured.
            _syncedSpeed = now > _syncedAt ? delta.magnitude / Mathf.Max(now - _syncedAt, 0.1f) : _syncedSpeed;
            _synced = position;
            _syncedAt = now;
            // Unlike the speed measurement, the snap distance includes height.
            if ((position - transform.position).sqrMagnitude > SnapMetres * SnapMetres)
            {
                transform.position = position;
            }
        }

        /// Dive done: the mini clings to the victim's body on the given side.
        internal void Attach(PlayerControllerB victim, Vector3 localDirection, bool playHurt)
        {
            if (_gone || victim == null)
            {
                return;
            }
            // The agent is removed before reparenting so nothing keeps driving the transform while
            // the mini clings.
            RemoveAgent();
            StopBreath();
            SetWhisper(false);
            Phase = MiniPulpPhase.Attached;
            Player = victim;
            AttachDirection = localDirection;
            SetHitBox(true);
            Transform player = victim.transform;
            Transform torso = victim.lowerSpine != null ? victim.lowerSpine : player;
            Vector3 worldDirection = player.TransformDirection(localDirection);
            worldDirection.y = 0f;
            // A direction that flattens to nearly zero, such as straight up (0,1,0), falls back to
            // behind the player.
            worldDirection = worldDirection.sqrMagnitude > 1e-6f ? worldDirection.normalized : -player.forward;
            // Parented to the torso for the whole grip, so the mini moves with the player.
            transform.SetParent(torso, true);
            // Sits 0.35 m out from the torso, facing back toward it.
            transform.SetPositionAndRotation(
                torso.position + worldDirection * 0.35f,
                Quaternion.LookRotation(-worldDirection, Vector3.up));
            Play(RunHash, RunState);
            if (playHurt)
            {
                PlayHurt();
            }
        }

        /// <summary>
        /// The hurt sound also goes out through walkie-talkies and pushes _soundEndsAt out by the
        /// clip's length divided by its pitch. Example: a 2 s clip at pitch 0.8 lasts 2.5 s.
        /// </summary>
        internal void PlayHurt()
        {
            if (_voice == null || _gone)
            {
                return;
            }
            AudioClip clip = ToyZombieSounds.Pick(HurtSound, out float volume, out float pitch);
            if (clip == null)
            {
                return;
            }
            _voice.pitch = pitch;
            _voice.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(_voice, clip, volume);
            _soundEndsAt = Mathf.Max(_soundEndsAt, Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        /// Hides the mini at once and destroys it once its last sound has played.
        internal void Vanish()
        {
            if (_gone)
            {
                return;
            }
            _gone = true;
            SetHitBox(false);
            StopBreath();
            SetWhisper(false);
            RemoveAgent();
            // Renderers are switched off instead of deactivating the object, so the audio sources
            // stay alive until the delayed Destroy.
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                {
                    _renderers[i].forceRenderingOff = true;
                }
            }
            // The delay is zero when no hurt sound is pending.
            Destroy(gameObject, Mathf.Max(0f, _soundEndsAt - Time.time));
        }

        /// Called by PulpSkill.Frame every frame on both sides.
        internal void Frame(float dt, bool host)
        {
            // Only runners animate here; Attach sets the run clip itself.
            if (_gone || Phase != MiniPulpPhase.Running)
            {
                return;
            }
            float speed;
            if (host)
            {
                speed = _agent != null && _agent.isActiveAndEnabled ? _agent.velocity.magnitude : 0f;
            }
            else
            {
                Vector3 current = transform.position;
                // The step is capped at 1.25 times the runner speed per second. For example, a
                // runner speed of 4 m/s allows 0.1 m at dt 0.02.
                Vector3 next = Vector3.MoveTowards(current, _synced, CatchUpSpeedFactor * PulpRules.RunnerRunSpeed * dt);
                Vector3 step = next - current;
                // Flattening keeps the facing level when the mini moves vertically.
                step.y = 0f;
                transform.position = next;
                // Skips LookRotation for steps under 0.0001 m, where no heading can be formed.
                if (step.sqrMagnitude > 1e-8f)
                {
                    transform.rotation = Quaternion.RotateTowards(
                        transform.rotation,
                        Quaternion.LookRotation(step, Vector3.up),
                        TurnDegreesPerSecond * dt);
                }
                // Uses the host-measured speed so the clip choice follows the host, not the local
                // catch-up motion.
                speed = _syncedSpeed;
            }
            if (PulpRules.UsesRunClip(speed))
            {
                Play(RunHash, RunState);
            }
            else
            {
                Play(IdleHash, IdleState);
            }
        }

        // MARK: Hit detection

        // A mini is killable only once it is out: a diving one is the one about to strike.
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Only force is passed on; the other arguments are ignored. Returning true means the
            // skill took the hit.
            if (!IsOut || _skill == null)
            {
                return false;
            }
            _skill.LocalHit(this, force);
            return true;
        }

        // MARK: Animation events / clips

        public void ToyEvent(string name)
        {
            // Animation event handler: only "Footstep" while Running plays a step, and unlike the
            // hurt sound it is not sent to walkie-talkies.
            if (_step == null || _gone || Phase != MiniPulpPhase.Running || name != "Footstep")
            {
                return;
            }
            AudioClip clip = ToyZombieSounds.Pick(StepSound, out float volume, out float pitch);
            if (clip == null)
            {
                return;
            }
            _step.pitch = pitch;
            _step.PlayOneShot(clip, volume);
        }

        private void StartBreath()
        {
            if (_breath == null)
            {
                return;
            }
            // Each start picks a new clip and loops it at fixed volume and pitch until StopBreath.
            AudioClip clip = ToyZombieSounds.Pick(BreathSound, out float volume, out float pitch);
            if (clip == null)
            {
                return;
            }
            _breath.clip = clip;
            _breath.loop = true;
            _breath.volume = volume;
            _breath.pitch = pitch;
            _breath.Play();
        }

        private void StopBreath()
        {
            if (_breath != null)
            {
                _breath.Stop();
                // A stopped source that is reused would otherwise restart the stale clip.
                _breath.clip = null;
            }
        }

        // Whispering is a continuous looping voice.
        private void SetWhisper(bool on)
        {
            // Repeated Run(null) calls do not restart the loop. A missing clip still leaves the
            // state on, so later requests are not retried until whispering is turned off.
            if (_whisper == null || on == _whispering)
            {
                return;
            }
            _whispering = on;
            if (!on)
            {
                _whisper.Stop();
                return;
            }
            AudioClip clip = ToyZombieSounds.Pick(WhisperSound, out float volume, out float pitch);
            if (clip == null)
            {
                Plugin.ErrorOnce("minipulp-whisper", "[Toy Zombie] The mini pulp has no 'tz.plushneewhisper' clip; a standing runner does not whisper.");
                return;
            }
            _whisper.clip = clip;
            _whisper.loop = true;
            _whisper.volume = volume;
            _whisper.pitch = pitch;
            _whisper.Play();
        }

        private bool AgentReady()
        {
            // Unity's path calls fail on an agent that is disabled or off the NavMesh, so
            // SetDestination and Stand check here first.
            return _agent != null && _agent.isActiveAndEnabled && _agent.isOnNavMesh;
        }

        private void RemoveAgent()
        {
            if (_agent == null)
            {
                return;
            }
            // Disabling takes effect at once, while Destroy waits until the end of the frame;
            // clearing the field lets StartAgent add a new agent.
            _agent.enabled = false;
            Destroy(_agent);
            _agent = null;
        }

        private void Play(int stateHash, string state)
        {
            if (stateHash == _clipHash || _animator == null || !_animator.isActiveAndEnabled)
            {
                return;
            }
            // The hash is stored before the state check, so a missing state is not looked up again
            // each frame.
            _clipHash = stateHash;
            if (!_animator.HasState(0, stateHash))
            {
                Plugin.ErrorOnce("minipulp-state:" + state, "[Toy Zombie] The mini pulp controller has no state '" + state + "'; that clip does not play.");
                return;
            }
            // Cross-fades on layer 0 over 0.1 s, starting the target clip from its beginning.
            _animator.CrossFadeInFixedTime(stateHash, ClipFadeSeconds, 0, 0f);
        }
    }
}
