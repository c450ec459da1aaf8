/*
 * Holds the enemy's server-written network state, its per-instance scratch buffers, cached
 * animator hashes and its sound presentation. Animation events play one-shot sounds. A per-tick
 * routine reads the animator to choose a looping sound, fades it in or out, schedules chewing
 * while grazing and turns alive, dead and stun changes into jaw cues. Nested types keep shared
 * herd data, including a ring buffer of the leader's recent path, and pick and tally graze
 * candidates. The static herd list and herd id counter are shared by every instance in the
 * process.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace TeldeTra.AI
{
    public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// The network variables here are written only by the server and readable by every client,
        /// so clients follow the server's state through them rather than deciding it themselves.
        /// </summary>
        private readonly NetworkVariable<bool> _lying = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _sleeping = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _sparring = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _curious = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private float _mooEchoTime = -1f;
        /// <summary>
        /// Holds animator parameter hashes; TickPresentationAudio checks HasAnimatorParameter
        /// before reading Sleeping, so a controller without that parameter is not read for it.
        /// </summary>
        private readonly HashSet<int> _animatorParameters = new HashSet<int>();
        private float _lastMooVoiceTime = float.NegativeInfinity;
        /// <summary>
        /// A negative value means no dust bath is running; OnDustShakeEvent ignores shake events
        /// while this stays below zero.
        /// </summary>
        private float _dustBathLocalStart = -1f;
        /// <summary>
        /// Fixed-length arrays allocated once per instance: 32 path corners, 8 probe hits, 5 stuck
        /// samples, 16 ram colliders.
        /// </summary>
        private readonly Vector3[] _pathCorners = new Vector3[32];
        private readonly RaycastHit[] _probeHits = new RaycastHit[8];
        private int _clearanceMask = 1107298561;
        private int _footprintMask = 1107298561;
        private readonly Vector3[] _stuckSamples = new Vector3[5];
        private readonly NetworkVariable<int> _herdId = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Starts at ulong.MaxValue instead of 0, so the unset value is not the zero id;
        /// _listenPlayer, _headUpPlayer and _slotHoldPlayer use the same starting value.
        /// </summary>
        private readonly NetworkVariable<ulong> _herdLeaderId = new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<byte> _variant = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _grazing = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<byte> _networkState = new NetworkVariable<byte>((byte)0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<byte> _motionTier = new NetworkVariable<byte>((byte)0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
        private readonly Collider[] _ramHits = new Collider[16];
        private readonly HashSet<EnemyAI> _ramHitEnemies = new HashSet<EnemyAI>();
        private int _slotIndex = -1;
        private readonly int[] _triedGrazeNodes = new int[4];
        /// <summary>
        /// Starts at -1, which no byte value of _variant can equal, so the first comparison with
        /// the network variant always differs.
        /// </summary>
        private int _appliedVariant = -1;
        private int _previousFootstepClip = -1;
        private int _terrainFootstepGrass = -1;
        private readonly NetworkVariable<byte> _listenKind = new NetworkVariable<byte>((byte)0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<ulong> _listenPlayer = new NetworkVariable<ulong>(ulong.MaxValue,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<Vector3> _listenPoint = new NetworkVariable<Vector3>(Vector3.zero,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private float _boomboxHeardTime = float.NegativeInfinity;
        private ulong _headUpPlayer = ulong.MaxValue;
        private ulong _slotHoldPlayer = ulong.MaxValue;
        /// <summary>
        /// The 14 ambient parameter names as strings; each also has a precomputed hash field below
        /// under the same name.
        /// </summary>
        private static readonly string[] AmbientParameterNames =
        {
            "Listening", "Lying", "IdleKick", "Moo", "HeadShake", "Sniff", "Scratch", "Flutter",
            "LieDown", "StandUp", "Trotting", "Speed", "Turn", "Sleeping"
        };
        /// <summary>
        /// Hashes are computed once per type with Animator.StringToHash rather than on each
        /// animator call.
        /// </summary>
        private static readonly int SparringHash = Animator.StringToHash("Sparring");
        private static readonly int DustBathHash = Animator.StringToHash("DustBath");
        private static readonly int CuriousHash = Animator.StringToHash("Curious");
        private static readonly int CuriousSniffHash = Animator.StringToHash("CuriousSniff");
        private static readonly int BackOffHash = Animator.StringToHash("BackOff");

        /// <summary>
        /// Ordered straight ahead first, then alternating sides in 15 degree steps out to 45, so a
        /// search that walks the array in order tries the smaller turns first.
        /// </summary>
        private static readonly float[] RingSearchBearings = { 0f, 15f, -15f, 30f, -30f, 45f, -45f };
        private static readonly int WalkingHash = Animator.StringToHash("Walking");
        private static readonly int GrazingHash = Animator.StringToHash("Grazing");
        private static readonly int ChargingHash = Animator.StringToHash("Charging");
        private static readonly int StunnedHash = Animator.StringToHash("Stunned");
        private static readonly int HeadDuckHash = Animator.StringToHash("HeadDuck");
        private static readonly int RamHitHash = Animator.StringToHash("RamHit");
        private static readonly int HitHash = Animator.StringToHash("Hit");
        private static readonly int DeathHash = Animator.StringToHash("Death");
        private static readonly int IdleStateHash = Animator.StringToHash("Idle");
        private static readonly int ChargeStateHash = Animator.StringToHash("Charge");
        /// <summary>
        /// Same string as RamHitHash and RumbleRamHitState, so all three hold equal values;
        /// ChargeStateHash and RumbleChargeState are likewise equal.
        /// </summary>
        private static readonly int RamHitStateHash = Animator.StringToHash("RamHit");
        private static readonly int DeadIdleStateHash = Animator.StringToHash("DeadIdle");
        private static readonly int ListeningHash = Animator.StringToHash("Listening");
        private static readonly int LyingHash = Animator.StringToHash("Lying");
        private static readonly int IdleKickHash = Animator.StringToHash("IdleKick");
        private static readonly int MooHash = Animator.StringToHash("Moo");
        private static readonly int HeadShakeHash = Animator.StringToHash("HeadShake");
        private static readonly int SniffHash = Animator.StringToHash("Sniff");
        private static readonly int ScratchHash = Animator.StringToHash("Scratch");
        private static readonly int FlutterHash = Animator.StringToHash("Flutter");
        private static readonly int LieDownHash = Animator.StringToHash("LieDown");
        private static readonly int StandUpHash = Animator.StringToHash("StandUp");
        private static readonly int LieIdleStateHash = Animator.StringToHash("LieIdle");
        private static readonly int TrottingHash = Animator.StringToHash("Trotting");
        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        private static readonly int WalkStateHash = Animator.StringToHash("Walk");
        private static readonly int TrotStateHash = Animator.StringToHash("Trot");
        private static readonly int TurnHash = Animator.StringToHash("Turn");
        private static readonly int SleepingHash = Animator.StringToHash("Sleeping");
        private static readonly int TurnLStateHash = Animator.StringToHash("TurnL");
        private static readonly int TurnRStateHash = Animator.StringToHash("TurnR");
        /// <summary>
        /// Static, so one list of herds is shared by every instance. _nextHerdId starts at 1, so
        /// handed-out ids differ from the default _herdId of 0.
        /// </summary>
        private static readonly List<Herd> Herds = new List<Herd>();
        private static int _nextHerdId = 1;
        private static readonly int SleepStateHash = Animator.StringToHash("Sleep");
        private static readonly int SparPushStateHash = Animator.StringToHash("SparPush");
        private static readonly int SparBreakStateHash = Animator.StringToHash("SparBreak");
        private static readonly int DustBathStateHash = Animator.StringToHash("DustBath");
        private static readonly int CuriousSniffStateHash = Animator.StringToHash("CuriousSniff");
        private static readonly int PlayerSprintingTagHash = Animator.StringToHash("Sprinting");
        private static readonly int RumbleChargeState = Animator.StringToHash("Charge");
        private static readonly int RumbleRamHitState = Animator.StringToHash("RamHit");

        /// <summary>
        /// Plays a clack only while the enemy is alive, the sparring flag is set, it is not stunned
        /// and behaviour state is 0. PickRandom gets the last clip by reference so it can update
        /// it.
        /// </summary>
        internal void OnSparClackEvent()
        {
            if (isEnemyDead || !_sparring.Value || EnemyStun.IsStunned(this)
                || currentBehaviourStateIndex != 0)
            {
                return;
            }

            AudioClip clip = BeetleBullSounds.PickRandom(BeetleBullSounds.SparClack,
                ref _previousSparClackClip);

            if (clip != null && creatureSFX != null)
            {
                CreatureAudioSetup.TransmitOneShot(creatureSFX, clip, 1f);
            }
        }

        /// <summary>
        /// Uses the same gate as the spar clack, except a running dust bath (a non-negative local
        /// start time) takes the place of the sparring flag.
        /// </summary>
        internal void OnDustShakeEvent()
        {
            if (isEnemyDead || _dustBathLocalStart < 0f || EnemyStun.IsStunned(this)
                || currentBehaviourStateIndex != 0)
            {
                return;
            }

            AudioClip clip = BeetleBullSounds.PickRandom(BeetleBullSounds.DustShake, ref _previousDustShakeClip);

            if (clip != null && creatureSFX != null)
            {
                CreatureAudioSetup.TransmitOneShot(creatureSFX, clip, 1f);
            }
        }

        /// <summary>
        /// Chooses at most one loop. The charge rumble at 0.8 plays in the Charge or RamHit state,
        /// else sleep breathing at 0.5 when Sleeping exists and is true. A dead enemy or a missing
        /// animator gives no loop and no grazing, so the loop fades out and chewing stops. Voice
        /// routing runs before the jaw cues and sounds that may use the voice source.
        /// </summary>
        internal void TickPresentationAudio(float deltaTime, int animatorState)
        {
            Animator animator = creatureAnimator;
            AudioClip wanted = null;
            float gain = 0f;
            bool grazing = false;

            if (!isEnemyDead && animator != null)
            {
                // Charging is checked first, so it wins over sleeping if both apply.
                if (animatorState == RumbleChargeState || animatorState == RumbleRamHitState)
                {
                    wanted = BeetleBullSounds.ChargeRumble;
                    gain = 0.8f;
                }
                else if (HasAnimatorParameter(SleepingHash) && animator.GetBool(SleepingHash))
                {
                    wanted = BeetleBullSounds.SleepBreath;
                    gain = 0.5f;
                }

                // Read whatever loop was chosen; unlike Sleeping, this read is not guarded by
                // HasAnimatorParameter.
                grazing = animator.GetBool(GrazingHash);
            }

            EnsureVoiceRouted();
            TickJawCues();
            TickLoop(wanted, gain, deltaTime);
            TickGrazeChew(grazing);
        }

        /// <summary>
        /// Creates the loop source lazily. A new clip restarts playback at volume 0 and fades in
        /// over 0.25 s, because the step is deltaTime / 0.25. At 60 fps each frame adds about
        /// 0.067, so the fade is full after 15 frames. Volume is fade times gain, so charge at half
        /// fade gives 0.4.
        /// </summary>
        private void TickLoop(AudioClip wanted, float gain, float deltaTime)
        {
            if (wanted != null)
            {
                if (_loopSource == null)
                {
                    _loopSource = CreateSiblingSource("BeetleBullLoop", true, 1.9f);
                    _loopSourceRouted = false;
                }

                // If creation failed, nothing more is done this tick and the next tick with a
                // wanted clip tries again.
                if (_loopSource == null)
                {
                    return;
                }

                if (!_loopSourceRouted)
                {
                    // Routing is retried on each tick until ConfigureSpatial reports success.
                    _loopSourceRouted = CreatureAudioSetup.ConfigureSpatial(_loopSource, true);
                }

                if (_loopClip != wanted)
                {
                    _loopSource.Stop();
                    _loopSource.clip = wanted;
                    _loopSource.volume = 0f;
                    _loopSource.Play();
                    _loopClip = wanted;
                    _loopFade = 0f;
                }

                // Gain is refreshed every tick, not only when the clip changes.
                _loopGain = gain;
            }
            else if (_loopClip == null)
            {
                return;
            }

            _loopFade = Mathf.MoveTowards(_loopFade, wanted != null ? 1f : 0f, deltaTime / 0.25f);
            _loopSource.volume = _loopFade * _loopGain;

            // Once fully faded out, the source is stopped and the clip cleared, so a later request
            // starts again from the clip-change branch.
            if (wanted == null && _loopFade <= 0f)
            {
                _loopSource.Stop();
                _loopSource.clip = null;
                _loopClip = null;
            }
        }

        /// <summary>
        /// When grazing starts, the first chew waits a random first delay. After that each chew
        /// sets a random gap before the next one. Leaving grazing resets the flag, so a new grazing
        /// spell waits the first delay again.
        /// </summary>
        private void TickGrazeChew(bool grazing)
        {
            if (!grazing)
            {
                _chewing = false;

                return;
            }

            float now = Time.time;

            if (!_chewing)
            {
                _chewing = true;
                _nextChewTime = now + UnityEngine.Random.Range(GrazeChewFirstSecondsMin, GrazeChewFirstSecondsMax);

                return;
            }

            if (now < _nextChewTime)
            {
                return;
            }

            _nextChewTime = now + UnityEngine.Random.Range(GrazeChewGapSecondsMin, GrazeChewGapSecondsMax);
            PlayVoiceWithJaw(BeetleBullSounds.PickRandom(BeetleBullSounds.Graze, ref _previousChewClip),
                GrazeChewVolume, JawCue.Chatter);
        }

        /// <summary>
        /// Applies the plugin's audio distance and then spatial setup. Until ConfigureSpatial
        /// returns true, both run again on every call.
        /// </summary>
        private void EnsureVoiceRouted()
        {
            if (_voiceRouted || creatureVoice == null)
            {
                return;
            }

            Plugin.ApplyAudioDistance(creatureVoice);
            _voiceRouted = CreatureAudioSetup.ConfigureSpatial(creatureVoice, true);
        }

        /// <summary>
        /// Does nothing without a voice source or clip. It routes the voice first, so even the
        /// first one-shot goes out spatialised if that setup succeeds.
        /// </summary>
        internal void PlayVoice(AudioClip clip, float volume = 1f)
        {
            if (creatureVoice == null || clip == null)
            {
                return;
            }

            EnsureVoiceRouted();
            CreatureAudioSetup.TransmitOneShot(creatureVoice, clip, volume);
        }

        /// <summary>
        /// Checks the same conditions as PlayVoice first, so the jaw is not animated when no sound
        /// can play.
        /// </summary>
        internal void PlayVoiceWithJaw(AudioClip clip, float volume, JawCue cue)
        {
            if (creatureVoice == null || clip == null)
            {
                return;
            }

            PlayVoice(clip, volume);
            PlayJaw(cue, clip);
        }

        /// <summary>
        /// Passes the clip to the jaw driver; the overload below passes a length in seconds
        /// instead.
        /// </summary>
        internal void PlayJaw(JawCue cue, AudioClip clip)
        {
            ResolveJawDriver();

            if (_jawDriver != null)
            {
                _jawDriver.Play(cue, clip);
            }
        }

        internal void PlayJaw(JawCue cue, float seconds)
        {
            ResolveJawDriver();

            if (_jawDriver != null)
            {
                _jawDriver.Play(cue, seconds);
            }
        }

        /// <summary>
        /// Searches the children once, including inactive ones. The result is cached even when it
        /// is null, so a driver added later is not found.
        /// </summary>
        private void ResolveJawDriver()
        {
            if (_jawDriverResolved)
            {
                return;
            }

            _jawDriver = GetComponentInChildren<BeetleBullJawDriver>(true);

            _jawDriverResolved = true;
        }

        /// <summary>
        /// Detects changes between ticks. The first dead tick after being alive plays one 0.6 s
        /// Call cue. A change from not stunned to stunned while alive plays a 1 s Chatter cue, but
        /// not on the first tick, so an enemy already stunned when first ticked does not chatter.
        /// </summary>
        private void TickJawCues()
        {
            if (!isEnemyDead)
            {
                _jawSeenAlive = true;
            }
            else if (_jawSeenAlive)
            {
                _jawSeenAlive = false;
                PlayJaw(JawCue.Call, 0.6f);
            }

            bool stunned = EnemyStun.IsStunned(this);

            if (_jawStunSeeded && stunned && !_jawWasStunned && !isEnemyDead)
            {
                PlayJaw(JawCue.Chatter, 1f);
            }

            _jawStunSeeded = true;
            _jawWasStunned = stunned;
        }

        private AudioClip PickMooClip()
            => BeetleBullSounds.PickRandom(BeetleBullSounds.Moo, ref _previousMooClip);

        private void PlayFleeBellowVoice()
        {
            PlayVoiceWithJaw(BeetleBullSounds.PickRandom(BeetleBullSounds.FleeBellow, ref _previousFleeBellowClip),
                1f, JawCue.Call);
        }

        /// <summary>
        /// Shared herd record: members, leader, slot count and random slot angle, calm and
        /// migration timers, and the leader's trail ring buffer.
        /// </summary>
        private sealed class Herd
        {
            public readonly int Id;
            public readonly List<BeetleBullAI> Members = new List<BeetleBullAI>();
            public BeetleBullAI Leader;
            public int SlotCount;
            public float SlotOffset;
            public float CalmSeconds;
            public float MigrationDueSeconds;
            public bool Migrating;
            public Vector3 MigrationTarget;
            public float MigrationEndTime;
            // The leader's recent path, newest first by index counting back from the head.
            public readonly Vector3[] Trail = new Vector3[64];
            public int TrailCount;
            public int TrailHead;
            public float NextCuriousTime;

            public Herd(int id)
            {
                Id = id;
                SlotCount = 1;
                // A random starting angle in degrees; the slot count starts at 1.
                SlotOffset = UnityEngine.Random.Range(0f, 360f);
            }

            /// <summary>
            /// Empties the trail, then seeds it with one point so NewestTrailPoint and
            /// TryGetTrailPoint have a sample to start from.
            /// </summary>
            public void ClearTrail(Vector3 start)
            {
                TrailCount = 0;
                TrailHead = 0;
                PushTrail(start);
            }

            /// <summary>
            /// A 64-entry ring buffer that overwrites the oldest sample once full. After 70 pushes,
            /// TrailCount is 64, TrailHead is 6, and slots 0 to 5 hold pushes 65 to 70.
            /// </summary>
            public void PushTrail(Vector3 point)
            {
                Trail[TrailHead] = point;
                TrailHead = (TrailHead + 1) % Trail.Length;

                if (TrailCount < Trail.Length)
                {
                    TrailCount++;
                }
            }

            /// <summary>
            /// Reads the slot just before the head, wrapping; with TrailHead 0 that is slot 63.
            /// </summary>
            public Vector3 NewestTrailPoint => Trail[(TrailHead - 1 + Trail.Length) % Trail.Length];

            // The point `back` metres behind the leader along its recent path, walking segment by segment from the
            // newest sample. Returns false while the trail is shorter than `back` and not yet full.
            public bool TryGetTrailPoint(Vector3 leaderPosition, float back, out Vector3 point)
            {
                // Example: the newest sample is 2 m from the leader and the next is 3 m further.
                // For back = 4, the first segment uses 2, leaving 2; the second segment of 3 is
                // enough, so the point lies 2/3 of the way along it.
                int length = Trail.Length;
                float remaining = back;
                Vector3 walker = leaderPosition;

                for (int i = 0; i < TrailCount; i++)
                {
                    Vector3 sample = Trail[(TrailHead - 1 - i + length) % length];
                    float segment = PlanarDistance(walker, sample);

                    // Segments of length 0.0001 or less are never used for the lerp, which avoids
                    // dividing by near zero; their length is still subtracted.
                    if (segment >= remaining && segment > 0.0001f)
                    {
                        point = Vector3.Lerp(walker, sample, remaining / segment);

                        return true;
                    }

                    remaining -= segment;
                    walker = sample;
                }

                point = walker;

                // If the samples run out, the point is the oldest sample. It counts as success
                // only when the buffer is full, since older path has then been overwritten and the
                // oldest point is the best that remains.
                return TrailCount == length;
            }
        }

        // Best graze fallback seen so far. Prefers, in order: complete paths, accepted points, then higher clearance
        // among accepted points or higher score among the rest.
        private struct GrazeFallback
        {
            public bool Has;
            public Vector3 Point;
            public bool Complete;
            public bool Accepted;
            public float Clearance;
            public float Score;

            /// <summary>
            /// Completeness is compared first, then acceptance, then clearance (accepted) or score
            /// (others). A complete but not accepted point replaces an incomplete accepted one.
            /// Equal clearance or score keeps the earlier offer.
            /// </summary>
            public void Offer(Vector3 point, bool complete, bool accepted, float clearance, float score)
            {
                if (Has)
                {
                    if (complete != Complete)
                    {
                        if (!complete)
                        {
                            return;
                        }
                    }
                    else if (accepted != Accepted)
                    {
                        if (!accepted)
                        {
                            return;
                        }
                    }
                    else if (accepted ? clearance <= Clearance : score <= Score)
                    {
                        return;
                    }
                }

                Has = true;
                Point = point;
                Complete = complete;
                Accepted = accepted;
                Clearance = clearance;
                Score = score;
            }
        }

        // What did not pass on this graze pick, kept by category.
        private struct GrazeTally
        {
            /// <summary>
            /// Tries is not part of Rejected; only Path, Edge, Probe and Other are summed.
            /// </summary>
            public int Tries;
            public int Path;
            public int Edge;
            public int Probe;
            public int Other;
            public string Note;

            public int Rejected => Path + Edge + Probe + Other;

            /// <summary>
            /// Lists only non-zero categories. Path 2 and Probe 1 with wander false gives "3 node
            /// tries rejected (path 2, probe 1)". All zeros give "0 node tries rejected ()". Note
            /// is not included in the text.
            /// </summary>
            public string Describe(bool wander)
            {
                string text = wander
                    ? $"wander {Rejected} tries rejected ("
                    : $"{Rejected} node tries rejected (";
                bool first = true;
                Append(ref text, ref first, "path", Path);
                Append(ref text, ref first, "edge", Edge);
                Append(ref text, ref first, "probe", Probe);
                Append(ref text, ref first, "other", Other);

                return text + ")";
            }

            private static void Append(ref string text, ref bool first, string name, int count)
            {
                if (count == 0)
                {
                    return;
                }

                text = text + (first ? string.Empty : ", ") + name + " " + count;
                first = false;
            }
        }

        private readonly partial struct GrazeAvoid
        {
            public readonly GrazeAvoidKind Kind;
            public readonly Vector3 Point;
            public readonly Vector3 Origin;

            public GrazeAvoid(GrazeAvoidKind kind, Vector3 point, Vector3 origin)
            {
                Kind = kind;
                Point = point;
                Origin = origin;
            }

            public bool IsActive => Kind != GrazeAvoidKind.None;
            /// <summary>
            /// Only the FromThreat kind requires a complete path; other active kinds do not.
            /// </summary>
            public bool NeedsCompletePath => Kind == GrazeAvoidKind.FromThreat;
        }
    }
}
