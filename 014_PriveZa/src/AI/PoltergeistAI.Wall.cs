/*
 * Plans and runs the enemy's passage through a wall toward a target, drives the networked visual
 * effect of that passage, and declares a large share of the class's fields. TryDirectWall casts
 * from body height toward the target to find an entry face, checks that the body fits on the near
 * side, and checks for a clear landing on the far side; the result is a WallPlan. WallRoutine, a
 * coroutine, reads _wallPlan. It may hide the body for a random pause, then rechecks the exit with
 * WallExitFailure. If the exit is no longer good, it falls back through TryPrepareWallReturn or
 * ends the enemy with DespawnBlockedWall. It then animates the crossing with WallCrossing and
 * finishes the phase. Each crossing is written to the server-only _transit variable, which
 * TickWallPresentation reads to build and advance two disturbance effects keyed by the transit
 * sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Returns true only when every check passes, and fills plan. Each early false leaves plan
        /// at its default and names the failed check in _breachReason. All surface rays run 1.15 m
        /// above foot level, and every stored point is lowered by 1.15 m back to foot level.
        /// </summary>
        private bool TryDirectWall(Vector3 target, out PoltergeistAI.WallPlan plan)
        {
            plan = default(PoltergeistAI.WallPlan);
            // Stays "no-wall" when the first ray finds no phase surface, because that path returns
            // without setting its own reason.
            _breachReason = "no-wall";
            Vector3 delta = target - base.transform.position;
            // Flattening the offset means height difference adds nothing to the distance. A target
            // 10 m away across the floor gives delta.magnitude 10 whatever its height.
            delta.y = 0f;
            if (delta.magnitude < 2f)
            {
                _breachReason = "too-close";
                return false;
            }
            Vector3 normalized = delta.normalized;
            RaycastHit face;
            // The ray stops 1.25 m short of the target. For a target 10 m away it covers 8.75 m,
            // so a surface in the last 1.25 m before the target is not treated as a wall.
            if (!TryFindPhaseSurface(base.transform.position + Vector3.up * 1.15f, normalized, delta.magnitude - 1.25f, out face))
            {
                return false;
            }
            // A vertical wall has a normal with y near 0. A normal.y above 0.35 means the face
            // tilts more than about 20 degrees from vertical, which rejects floors, ceilings and
            // ramps.
            if (Mathf.Abs(face.normal.y) > 0.35f)
            {
                _breachReason = "non-vertical-surface";
                return false;
            }
            Vector3 surfacePoint = face.point - Vector3.up * 1.15f;
            Vector3 approach;
            float approachDepth;
            if (!TryWallApproachPoint(surfacePoint, face.normal, out approach, out approachDepth, false))
            {
                _breachReason = "entry-nav-or-body-clearance";
                return false;
            }
            // The opposite of the face normal, flattened and renormalized, points horizontally
            // into and through the wall.
            Vector3 exitWall = -face.normal;
            exitWall.y = 0f;
            exitWall.Normalize();
            Vector3 landing;
            RaycastHit exitHit;
            // This second cast starts from the approach point and writes into face again. The
            // Entry and EntryNormal stored in the plan therefore come from this hit, not from the
            // first cast. Landing is then searched within 7 m along the same through-wall
            // direction.
            if (!TryFindPhaseSurface(approach + Vector3.up * 1.15f, exitWall, 3f, out face)
                || !TryResolvePhaseLanding(face, exitWall, approach, 7f, out landing, out exitHit))
            {
                _breachReason = "no-far-side-body-clear-landing";
                return false;
            }
            if (exitHit.collider == null)
            {
                _breachReason = "exit-surface-missing";
                return false;
            }
            // Landing must be within 5.5 m of the target and within 0.8 m of its height, which
            // keeps the emergence near the target and on its floor level.
            if (Vector3.Distance(landing, target) > 5.5f || Mathf.Abs(landing.y - target.y) > 0.8f)
            {
                _breachReason = "landing-not-near-target-or-floor";
                return false;
            }
            // A null result means the landing passes. Any other result becomes the reason, with
            // the prefix "exit-".
            string arrivalFailure = ArrivalFailure(landing, 1.25f, false);
            if (arrivalFailure != null)
            {
                _breachReason = "exit-" + arrivalFailure;
                return false;
            }
            Vector3 toTarget = target - landing;
            RaycastHit blocker;
            // A surface found between the landing and the target at body height means a second
            // wall stands in the way, so one plan crosses only one wall.
            if (TryFindPhaseSurface(landing + Vector3.up * 1.15f, toTarget.normalized, toTarget.magnitude, out blocker))
            {
                _breachReason = "another-wall-before-target";
                return false;
            }
            _breachReason = "ready";
            // Target and AmbientHidden are not set here, so they keep their default values from
            // this initializer.
            plan = new PoltergeistAI.WallPlan
            {
                Approach = approach,
                Entry = face.point - Vector3.up * 1.15f,
                EntryNormal = face.normal,
                Landing = landing,
                Exit = exitHit.point - Vector3.up * 1.15f,
                ExitNormal = exitHit.normal
            };
            return true;
        }


        /// <summary>
        /// Rechecks a stored plan just before emergence. Returns null when the landing still passes
        /// ArrivalFailure and, within 3 m of the landing, a surface is found back along -ExitNormal
        /// whose foot-level point lies within 1 m of the stored Exit. Otherwise it returns a reason
        /// string. For example, if the hit has moved 1.2 m from Exit, the result is
        /// "exit-surface-changed".
        /// </summary>
        private string WallExitFailure(PoltergeistAI.WallPlan plan)
        {
            string text = ArrivalFailure(plan.Landing, 1.25f, false);
            if (text != null) return "landing-" + text;
            RaycastHit hit;
            if (!TryFindPhaseSurface(plan.Landing + Vector3.up * 1.15f, -plan.ExitNormal, 3f, out hit)) return "exit-surface-missing";
            if (Vector3.Distance(hit.point - Vector3.up * 1.15f, plan.Exit) >= 1f) return "exit-surface-changed";
            return null;
        }

        /// <summary>
        /// Takes the body out of agent movement, enters StatePhasing, and crosses along _wallPlan.
        /// Every exit path ends in one of two ways. Either the body despawns after clearing
        /// _phaseRoutine, or FinishPhase is called at plan.Landing, which may be the planned
        /// landing or a return landing found near the pre-phase position.
        /// </summary>
        private IEnumerator WallRoutine()
        {
            CheckFlightGate("wall routine");
            AnnouncePhaseAudio();
            // Captured before SuspendAgentForTraversal runs.
            _moveTowardsDestinationBeforePhase = moveTowardsDestination;
            SuspendAgentForTraversal();
            SwitchToBehaviourState(StatePhasing);
            float radius;
            float height;
            GetPhaseBodyDimensions(out radius, out height);
            PoltergeistAI.WallPlan plan = _wallPlan;
            // Concealed variant. The body first sinks radius + 0.10 m past the entry face,
            // opposite its normal, in 0.24 s. It then stays hidden for 1 to 2.4 s. The wait loop
            // stops early if the enemy dies.
            if (plan.AmbientHidden)
            {
                Vector3 approach = plan.Entry - plan.EntryNormal * (radius + .10f);
                yield return WallCrossing(_prePhasePosition, approach, .24f, plan.Entry, plan.EntryNormal,
                    Vector3.zero, Vector3.zero);
                float hidden = UnityEngine.Random.Range(1f, 2.4f);
                PublishTransit(TransitMode.Hidden, plan.Entry, plan.Exit, hidden,
                    Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
                SetTransitHidden(true);
                for (float elapsed = 0f; elapsed < hidden && !isEnemyDead; elapsed += Time.deltaTime)
                    yield return null;
            }
            if (isEnemyDead) yield break;
            // A crossing is intended only when the config allows wall phasing and the exit recheck
            // passes. When the config is off, the log below still evaluates WallExitFailure. It
            // prints that reason if there is one, and "ability-disabled" only when the exit itself
            // is fine.
            bool intended = Cfg.WallPhasingEnabled.Value && WallExitFailure(plan) == null;
            if (!intended)
            {
                _wallRejected++;
                LogPhase("Wall exit rejected: reason=" + (WallExitFailure(plan) ?? "ability-disabled") + ".");
                if (!TryPrepareWallReturn(ref plan))
                {
                    DespawnBlockedWall("exit rejected before reveal and no bounded return");
                    yield break;
                }
            }
            // The concealed variant restarts just behind the exit face, radius + 0.10 m opposite
            // ExitNormal. The visible variant crosses straight from where the body stands, through
            // both faces.
            Vector3 start = plan.AmbientHidden
                ? plan.Exit - plan.ExitNormal * (radius + .10f)
                : transform.position;
            if (plan.AmbientHidden) transform.position = start;
            float distance = Vector3.Distance(start, plan.Landing);
            // The crossing moves at about 18 m/s, clamped to 0.22 to 0.45 s. A 6 m crossing takes
            // 0.33 s, a 2 m crossing is raised to 0.22 s, and a 10 m crossing is capped at 0.45 s.
            float landingDuration = Mathf.Clamp(distance / 18f, .22f, .45f);
            // In the concealed variant, zero vectors are passed for the entry, so only the exit
            // face is presented.
            yield return WallCrossing(start, plan.Landing, landingDuration,
                plan.AmbientHidden ? Vector3.zero : plan.Entry, plan.AmbientHidden ? Vector3.zero : plan.EntryNormal,
                plan.Exit, plan.ExitNormal);
            // The landing may have become occupied during the crossing. In that case the routine
            // switches to a return landing, hides the body, and publishes a 0.10 s hidden transit
            // to that point before revealing it.
            string arrivalFailure = ArrivalFailure(plan.Landing, 1.25f, false);
            if (arrivalFailure != null)
            {
                intended = false;
                _wallRejected++;
                LogPhase("Wall landing changed during crossing: " + arrivalFailure + ".");
                if (!TryPrepareWallReturn(ref plan))
                {
                    DespawnBlockedWall("landing changed during the crossing and no bounded return");
                    yield break;
                }
                SetTransitHidden(true);
                PublishTransit(TransitMode.Hidden, transform.position, plan.Landing, .10f,
                    Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
                yield return new WaitForSeconds(.10f);
            }
            // Final check at the moment of reveal. If it fails, the enemy despawns rather than
            // appear in a blocked spot.
            if (!ArrivalIsSafe(plan.Landing, 1.25f, false))
            {
                DespawnBlockedWall("landing occupied at the reveal");
                yield break;
            }
            // Cleared before FinishPhase so the phase is no longer seen as running when it
            // completes.
            _phaseRoutine = null;
            RestoreWallStoppingDistance();
            FinishPhase(plan.Landing, plan.Landing, PoltergeistAI.PhaseSource.Wall);
            if (intended)
            {
                _wallExits++;
                // Net effect of these assignments: _wallDecisionAt and _wallFollowUntil become now
                // plus WallPressureSeconds(), while _wallReadyAt ends at now + 0.45 s because the
                // second write replaces the first.
                _wallDecisionAt = Time.time + WallPressureSeconds();
                _wallReadyAt = _wallDecisionAt;
                _wallFollowUntil = _wallReadyAt;
                _wallReadyAt = Time.time + .45f;
                // Wall roaming waits a random 10 to 18 s. Exploration heads for plan.Target, with
                // an 8 s window for resuming it.
                _wallRoamReadyAt = Time.time + UnityEngine.Random.Range(10f, 18f);
                _explorationGoal = plan.Target;
                _explorationResumeUntil = Time.time + 8f;
                // Both faces of a successful crossing are recorded in the recent-wall memory.
                RememberGhostWall(plan.Entry, plan.EntryNormal);
                RememberGhostWall(plan.Exit, plan.ExitNormal);
                StopFacilitySearch();
                MoveTo(_explorationGoal);
            }
            else
            {
                // A fallback counts as a return and schedules a retry instead of updating the
                // success timers.
                _wallReturns++;
                ScheduleWallRetry();
            }
            // When the target is still valid, the Direct tactic is committed using the current
            // distance to that player.
            if (TargetIsValid())
            {
                CommitTactic(Tactic.Direct,
                    Vector3.Distance(transform.position, targetPlayer.transform.position));
            }
            LogPhase(string.Format(
                "Wall emergence t={0:F2}: concealed={1}; outcome={2}; next-decision={3:F2}s; successes={4}, returns={5}.",
                Time.time, plan.AmbientHidden, intended ? "intended" : "fallback-return",
                _wallDecisionAt - Time.time, _wallExits, _wallReturns));
        }

        /// <summary>
        /// Replaces the plan's landing with a return point found from _prePhasePosition and
        /// collapses Exit onto Entry, so the body reappears from the face it went into. On false,
        /// plan is left unchanged. Because plan is passed by ref, the caller's copy is updated.
        /// </summary>
        private bool TryPrepareWallReturn(ref PoltergeistAI.WallPlan plan)
        {
            Vector3 landing;
            if (!TryFindVanishReturn(_prePhasePosition, out landing)) return false;
            plan.Landing = landing;
            plan.Exit = plan.Entry;
            plan.ExitNormal = plan.EntryNormal;
            return true;
        }

        /// <summary>
        /// Logs the reason with the pre-phase position and clears _phaseRoutine. The NetworkObject
        /// is despawned, with its GameObject destroyed, only on the server and only while spawned.
        /// Elsewhere only the routine reference is cleared.
        /// </summary>
        private void DespawnBlockedWall(string reason)
        {
            Plugin.Log?.LogWarning($"[PoltergeistAI] Wall action despawned the Passenger: {reason} (entry {_prePhasePosition:F2}). " +
                                    "Nothing clear was left to emerge into, so it leaves rather than go solid inside a player or prop.");
            _phaseRoutine = null;
            if (IsServer && IsSpawned) NetworkObject.Despawn(true);
        }

        /// <summary>
        /// Boolean form of WallExitFailure: true when that method returns null.
        /// </summary>
        private bool WallExitSafe(PoltergeistAI.WallPlan plan)
        {
            return WallExitFailure(plan) == null;
        }

        /// <summary>
        /// Moves the body in a straight line from one point to another over the given time. The
        /// path is shaped by the VerticalProgress curve that the two normals select. A normal
        /// passed as Vector3.zero marks that face as absent. The sqrMagnitude &gt; 0.5 test tells a
        /// unit normal apart from zero.
        /// </summary>
        private IEnumerator WallCrossing(Vector3 from, Vector3 to, float duration,
            Vector3 entry, Vector3 entryNormal, Vector3 exit, Vector3 exitNormal)
        {
            if (exitNormal.sqrMagnitude > .5f)
            {
                Vector3 gaze = Vector3.zero;
                // The body faces the known ghost target as seen from the destination. If that
                // offset is too small against JawClosedOpenness, it faces the travel direction. If
                // both are too small, the rotation is left unchanged.
                if (GhostTargetKnown())
                {
                    gaze = GhostTargetPosition - to;
                    gaze.y = 0f;
                }
                if (gaze.sqrMagnitude <= JawClosedOpenness)
                {
                    gaze = to - from;
                    gaze.y = 0f;
                }
                if (gaze.sqrMagnitude > JawClosedOpenness)
                    transform.rotation = Quaternion.LookRotation(gaze);
            }
            transform.position = from;
            // The transit is published and the body is unhidden before the first step, so
            // observers see the crossing from its first frame.
            PublishTransit(TransitMode.Wall, from, to, duration,
                entry, entryNormal, exit, exitNormal);
            SetTransitHidden(false);
            VerticalMotion motion = GhostCombatPolicy.VerticalMotionOf(entryNormal.y, exitNormal.y);
            float radius;
            float height;
            GetPhaseBodyDimensions(out radius, out height);
            // When the exit normal points mostly up (y above 0.8), the test point is raised by the
            // body height.
            float lead = exitNormal.y > .8f ? height : 0f;
            float elapsed = 0f;
            while (elapsed < duration && !isEnemyDead)
            {
                elapsed += Time.deltaTime;
                transform.position = Vector3.Lerp(from, to,
                    GhostCombatPolicy.VerticalProgress(motion, elapsed, duration));
                // Emergence audio plays once the test point is no more than 0.15 m behind the exit
                // plane. With exit at x = 0 and normal (1,0,0), a point at x = -0.1 gives a dot of
                // -0.1, which triggers it. The _phaseEmergenceAnnounced flag is checked first.
                if (!_phaseEmergenceAnnounced && exitNormal.sqrMagnitude > .5f
                    && Vector3.Dot(transform.position + Vector3.up * lead - exit, exitNormal) >= -.15f)
                {
                    AnnounceEmergenceAudio(exit);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Reads the networked transit and keeps two disturbance effects in step with it. Nothing
        /// is shown when the enemy is dead, the mode is not Wall, or Cfg exists and phase VFX are
        /// off. A null Cfg counts as enabled.
        /// </summary>
        private void TickWallPresentation()
        {
            Transit t = _transit.Value;
            if (isEnemyDead || t.Mode != TransitMode.Wall || (Cfg != null && !Cfg.PhaseVfxEnabled.Value))
            {
                ClearWallPresentation();
                return;
            }
            // A new transit sequence releases the old pair and creates effects at both faces. The
            // second effect gets the integer sequence + 17, so the two never receive the same
            // value.
            if (_wallFxSequence != t.Sequence)
            {
                ClearWallPresentation();
                _wallFxSequence = t.Sequence;
                var shader = Plugin.WallDisturbanceMaterial;
                _wallFxA = PoltergeistWallDisturbance.Create(shader, t.WallA, t.NormalA, t.Duration, (int)t.Sequence);
                _wallFxB = PoltergeistWallDisturbance.Create(shader, t.WallB, t.NormalB, t.Duration, (int)t.Sequence + 17);
            }
            // Elapsed time is measured from the transit's server start time on the NetworkManager
            // server clock, not from when this peer first saw the transit.
            float elapsed = (float)(NetworkManager.ServerTime.Time - t.Started);
            if (_wallFxA != null) _wallFxA.ShowAt(elapsed);
            if (_wallFxB != null) _wallFxB.ShowAt(elapsed);
        }

        /// <summary>
        /// Releases each existing effect and nulls its field. A second call finds both null and
        /// does nothing.
        /// </summary>
        private void ClearWallPresentation()
        {
            if (_wallFxA != null)
            {
                PoltergeistWallDisturbance.Release(_wallFxA.gameObject);
                _wallFxA = null;
            }
            if (_wallFxB != null)
            {
                PoltergeistWallDisturbance.Release(_wallFxB.gameObject);
                _wallFxB = null;
            }
        }

        private int _lastObservedState = -1;
        /// <summary>
        /// Reused arrays of fixed length, held so queries do not allocate new arrays.
        /// </summary>
        private readonly RaycastHit[] _lineOfSightHits = new RaycastHit[24];
        private readonly RaycastHit[] _phaseSurfaceHits = new RaycastHit[48];
        private readonly Collider[] _phaseClearanceHits = new Collider[48];
        private readonly int[] _phaseRejectCounts = new int[15];
        private float _phaseDiagBandMin = float.MaxValue;
		private float _phaseVisualTargetAlpha = .35f;
        private readonly Dictionary<string, PoltergeistAI.CachedAnimatorParam> _animatorParams =
            new Dictionary<string, PoltergeistAI.CachedAnimatorParam>(StringComparer.Ordinal);

        /// <summary>
        /// Every NetworkVariable here is written by the server and readable by all peers. Clients
        /// only observe these values.
        /// </summary>
        private readonly NetworkVariable<PoltergeistAI.ReleasePoint> _releasePoint =
            new NetworkVariable<ReleasePoint>(default, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        // The possessing client's id.
        private readonly NetworkVariable<ulong> _possessedClientId =
            new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        /// <summary>
        /// Possession end and start times are doubles, both starting at 0.0.
        /// </summary>
        private readonly NetworkVariable<double> _possessionEndTime =
            new NetworkVariable<double>(0.0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<double> _possessionStartTime =
            new NetworkVariable<double>(0.0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<Vector3> _puppetWaypoint =
            new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Vector3> _puppetLookPoint =
            new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _puppetGait =
            new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<int> _possessedAttackSwings =
            new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        /// <summary>
        /// Maps a client id to the time from which repossession is allowed.
        /// </summary>
        private readonly Dictionary<ulong, float> _repossessionAllowedAt =
            new Dictionary<ulong, float>();
        private readonly ServerOwnershipGuard _ownershipGuard = new ServerOwnershipGuard();
        private readonly Tactic[] _tacticCandidates = new Tactic[6];
        private readonly int[] _tacticWeights = new int[6];

        private readonly Dictionary<int, ColliderOwner> _colliderOwners =
            new Dictionary<int, ColliderOwner>();
        private readonly NetworkVariable<PassengerDirectorNet> _directorNet =
            new NetworkVariable<PassengerDirectorNet>(default,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly EncounterVisibilityCounter _directorCounter =
            new EncounterVisibilityCounter();
        private readonly RevealLedger _directorClaims = new RevealLedger();
        private readonly float[] _directorWeights = new float[7];
        private readonly HauntEncounterClock _hauntClock = new HauntEncounterClock();
        private readonly HauntCadence _hauntCadence = new HauntCadence();
        private readonly HauntVisibleShare _hauntShare = new HauntVisibleShare();
        private double _hauntWindowStart = double.NegativeInfinity;
        private double _directorLoneCheckAt = double.NegativeInfinity;
        private ulong _diveVictimId = ulong.MaxValue;
        private PassengerDiveSettings _diveSettings = PassengerDiveSettings.Defaults;
        private readonly List<PassengerDiveCandidate> _diveCandidates =
            new List<PassengerDiveCandidate>(4);
        private readonly List<PlayerControllerB> _diveCandidatePlayers =
            new List<PlayerControllerB>(4);

        private readonly NetworkVariable<PoltergeistAI.Transit> _transit =
            new NetworkVariable<PoltergeistAI.Transit>(default,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly Dictionary<ulong, float> _unreachablePuppetTargets =
            new Dictionary<ulong, float>();
        /// <summary>
        /// Start as empty arrays rather than null.
        /// </summary>
        private Turret[] _wallTurrets = new Turret[0];
        private Landmine[] _wallMines = new Landmine[0];

        private readonly NetworkVariable<PoltergeistAI.PassengerFlightNet> _flightNet =
            new NetworkVariable<PoltergeistAI.PassengerFlightNet>(default,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _flightClimbRate =
            new NetworkVariable<float>(0.8f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> _travelPassThrough =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        /// <summary>
        /// These start at infinities, so the first comparison against time or a cap always passes.
        /// </summary>
        private double _flightLastWrite = double.NegativeInfinity;
        private float _flightCap = float.PositiveInfinity;
        private readonly float[] _flightCapSamples = new float[FlightCapSampleCapacity];
        private readonly Vector3[] _flightPathCorners = new Vector3[16];
        /// <summary>
        /// Starts from the fresh latch that PassengerFlightPolicy provides.
        /// </summary>
        private PassengerPassThroughLatch _passThroughLatch = PassengerFlightPolicy.FreshPassThrough();
        private float _passThroughLogAt = float.NegativeInfinity;
        private float _climbClampLogAt = float.NegativeInfinity;
        private readonly Collider[] _passThroughHits = new Collider[16];
        private readonly List<Transform> _flightAnchors = new List<Transform>(4);
        private readonly List<Vector3> _flightAnchorBases = new List<Vector3>(4);
        private readonly List<CapsuleCollider> _flightBodies = new List<CapsuleCollider>(1);
        private readonly List<Vector3> _flightBodyBases = new List<Vector3>(1);

        private readonly List<PoltergeistAI.GhostSurface> _ghostSurfaces =
            new List<PoltergeistAI.GhostSurface>(48);
        private readonly PoltergeistAI.GhostPlan[] _ghostOptions =
            new PoltergeistAI.GhostPlan[16];
        /// <summary>
        /// Three parallel arrays, indexed together, holding each recent ghost wall point, its
        /// normal and its time.
        /// </summary>
        private readonly Vector3[] _ghostRecentWalls = new Vector3[3];
        private readonly Vector3[] _ghostRecentNormals = new Vector3[3];
        private readonly float[] _ghostRecentTimes = new float[3];
        private readonly RaycastHit[] _ghostMoveHits = new RaycastHit[32];
        private readonly PoltergeistAI.GhostPlan[] _ghostExitOptions =
            new PoltergeistAI.GhostPlan[9];
        private readonly Vector3[] _ghostPassMidpoints = new Vector3[9];
        private readonly float[] _ghostPassMidpointOffsets = new float[9];
        private readonly float[] _ghostPassScores = new float[1296];
        private readonly int[] _ghostPassPairings = new int[1296];
        private readonly float[] _hauntEmergenceSeconds = new float[16];
        private readonly PoltergeistAI.HauntEmergenceTiming[] _hauntEmergenceTiming =
            new PoltergeistAI.HauntEmergenceTiming[16];
        private int _lastGhostHauntTake = -1;
        private int _lastClutterTake = -1;
        private readonly List<Animator> _ambientDarkLights = new List<Animator>();
        private readonly List<FlashlightItem> _ambientFlashlights =
            new List<FlashlightItem>(4);
        /// <summary>
        /// The network default marks no victim with slot -1, and _liftVictimSlot starts at the same
        /// value.
        /// </summary>
        private readonly NetworkVariable<PoltergeistAI.PassengerLiftNet> _liftNet =
            new NetworkVariable<PassengerLiftNet>(new PassengerLiftNet { VictimSlot = -1 },
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private int _liftVictimSlot = -1;
        private readonly PassengerRoamMemory _roamMemory = new PassengerRoamMemory();
        private readonly List<int> _roamRanked = new List<int>();
        private RoamPoint[] _roamPoints = new RoamPoint[0];

        /// <summary>
        /// LineY and ClipHold default to NaN, and the local mirrors _lungeLineY and _lungeClipHold
        /// also start at NaN.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<PoltergeistAI.PassengerLungeNet> _lungeNet =
            new Unity.Netcode.NetworkVariable<PoltergeistAI.PassengerLungeNet>(new PoltergeistAI.PassengerLungeNet
                {
                    TargetSlot = -1,
                    LineY = float.NaN,
                    ClipHold = float.NaN
                }, Unity.Netcode.NetworkVariableReadPermission.Everyone,
                Unity.Netcode.NetworkVariableWritePermission.Server);
        private int _lungeTargetSlot = -1;
        private readonly RaycastHit[] _lungeDoorHits = new RaycastHit[32];
        /// <summary>
        /// Holds 8 entries for each reappear radius. Scores are kept at the same length, index for
        /// index.
        /// </summary>
        private readonly Vector3[] _lungeReappearPoints =
            new Vector3[8 * PassengerLungePolicy.ReappearRadii.Length];
        private readonly float[] _lungeReappearScores =
            new float[8 * PassengerLungePolicy.ReappearRadii.Length];
        /// <summary>
        /// Holds one extra entry plus 8 for each ring fraction. With 3 fractions that is 25 start
        /// points, each with a matching score.
        /// </summary>
        private readonly Vector3[] _revealLungeStarts =
            new Vector3[1 + 8 * RevealLungeRingFractions.Length];
        private readonly float[] _revealLungeScores =
            new float[1 + 8 * RevealLungeRingFractions.Length];
        private float _lungeLineY = float.NaN;
        private float _lungeClipHold = float.NaN;
        private double _lungeAfterimageStarted = double.NaN;
        private readonly List<ulong> _screamObservers = new List<ulong>(4);
        /// <summary>
        /// _screamDone starts true and _screamStartedAt at -100, so no scream counts as in progress
        /// at spawn.
        /// </summary>
        private bool _screamDone = true;
        private float _screamStartedAt = -100f;
        private float _ghostEvidenceAt = -100f;
        private ulong _ghostKnownTarget = ulong.MaxValue;
        private string _ghostAwareness = "none";
        private string _ghostOutcome = "none";

        private readonly Unity.Netcode.NetworkVariable<bool> _possessedVoiceSenderProcessed =
            new Unity.Netcode.NetworkVariable<bool>(false,
                Unity.Netcode.NetworkVariableReadPermission.Everyone,
                Unity.Netcode.NetworkVariableWritePermission.Server);
        private float _ghostBlockedSince = -1f;
        private float _ghostObstacleAt = -100f;
        /// <summary>
        /// Six parallel slots that pair each bad landing with the time until which it stays
        /// recorded.
        /// </summary>
        private readonly Vector3[] _ghostBadLandings = new Vector3[6];
        private readonly float[] _ghostBadLandingUntil = new float[6];
        private readonly Dictionary<ulong, int> _ghostUnseenStreaks = new Dictionary<ulong, int>();
        private readonly List<PoltergeistAI.GhostEmergenceWatch> _ghostEmergenceWatches =
            new List<PoltergeistAI.GhostEmergenceWatch>(4);
        private double _afterimageStarted = double.NaN;
        private readonly List<PoltergeistAI.WallPlan> _ghostEntryOptions =
            new List<PoltergeistAI.WallPlan>(12);
        private string[] _ghostChoiceReasons = new string[16];
        private readonly NetworkVariable<ScrapThrowNet> _scrapThrow =
            new NetworkVariable<ScrapThrowNet>(default,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private int _lastWhooshSlot = -1;
        private readonly UnityEngine.Vector3[] _scrapThrowCorners = new UnityEngine.Vector3[16];
        private readonly UnityEngine.Collider[] _scrapThrowPlayerHits = new UnityEngine.Collider[8];
        private readonly UnityEngine.RaycastHit[] _scrapThrowRayHits = new UnityEngine.RaycastHit[16];

        private int _scrapFlightSequence = -1;
        private int _scrapWhooshSequence = -1;
        private float _faceOffsetWeight = 1f;
        private float _ceilingLoweringRate = 5f;
        private readonly RaycastHit[] _ceilingHits = new RaycastHit[8];
        private readonly NetworkVariable<float> _faceHeight =
            new NetworkVariable<float>(2.3f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private float _lastHurtCueAt = float.NegativeInfinity;
        private int _lastHurtVariant = -1;
        private int _mouthLayer = -2;
        private readonly PassengerJawSample[] _jawVoices = new PassengerJawSample[4];
        // The wall machine's stopping-distance save: -1 = not held.

        private float _wallSavedStoppingDistance = -1f;
    }
}
