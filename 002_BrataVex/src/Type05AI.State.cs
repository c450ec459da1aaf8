/*
 * Holds the robot AI's per-instance working state, the shared static buffers and lookups, and the
 * networked state value that only the server may write. The server changes it through WriteState,
 * which adds the current sense look, updates audio from the old and new values, and then assigns
 * the network variable. OnStateChanged works out which parts changed (clip, sense, lamp) and
 * reapplies them. It also passes the old and new values to the damage, body and blood handlers.
 * OnNetworkSpawnState must run first: it subscribes that handler and applies the current value
 * once with every flag set, and OnNetworkDespawnState removes the subscription. Ambush watching
 * turns the body toward a watch point or aims the look at it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        private readonly Type05ClipAudioCursor _audioCursor = new Type05ClipAudioCursor();
        /// <summary>
        /// These four blood arrays are all sized 2, so any index valid in one is valid in the
        /// others.
        /// </summary>
        private readonly Transform[] _bloodFeet = new Transform[2];
        private int _bloodFrame = -1;
        private readonly bool[] _bloodHasPrint = new bool[2];
        private readonly Vector3[] _bloodPrintAt = new Vector3[2];
        private readonly float[] _bloodPrintTime = new float[2];
        private int _catchSlot = -1;
        private readonly Type05ThrowLane[] _headingLanes = new Type05ThrowLane[16];
        private int _lowSlot = -1;
        private int _lowGaveUpSlot = -1;
        private readonly ObnoTec.Shared.ServerOwnershipGuard _ownership =
            new ObnoTec.Shared.ServerOwnershipGuard();
        /// <summary>
        /// These three arrays are all sized 9 and line up index for index.
        /// </summary>
        private readonly GameObject[] _loosePlates = new GameObject[9];
        private readonly Mesh[] _loosePlateMeshes = new Mesh[9];
        private readonly RenderTexture[] _loosePlateCoats = new RenderTexture[9];
        private ulong _orderClient = ulong.MaxValue;
        private readonly List<BrataVex.World.Type05WeldHold> _weldHolds =
            new List<BrataVex.World.Type05WeldHold>();
        private readonly List<int> _cutsApplied = new List<int>();
        private readonly List<int> _unresolvedWelds = new List<int>();
        private readonly List<BrataVex.World.Type05WeldHold> _sealGuards =
            new List<BrataVex.World.Type05WeldHold>();
        private readonly Type05PressClock _pressClock = new Type05PressClock();
        private readonly double[] _pressRefusalLogAt = new double[33];
        private readonly Type05DoorGrace _sealGrace = new Type05DoorGrace();
        /// <summary>
        /// Starts as NaN, and any ordered comparison with NaN is false, so a check such as "now
        /// &gt;= _doorShutAt" fails until a real time is stored.
        /// </summary>
        private double _doorShutAt = double.NaN;
        private readonly Type05SealRefusals _sealRefusals = new Type05SealRefusals();
        /// <summary>
        /// These four arrays are sized 2, matching _sealCandidates.
        /// </summary>
        private readonly BrataVex.World.Type05DoorGroup[] _sealCandidates =
            new BrataVex.World.Type05DoorGroup[2];
        private readonly ulong[] _sealLoggedGroups = new ulong[2];
        private readonly string[] _sealLoggedOutcomes = new string[2];
        private readonly ulong[] _sealCheckGroups = new ulong[2];
        private readonly string[] _sealCheckOutcomes = new string[2];
        private int _observationLogSlot = -1;
        private double _observationLogAt = double.NegativeInfinity;
        private double _trapLogAt = double.NegativeInfinity;
        private double _routeLogAt = double.NegativeInfinity;
        private int _carriedTargetSlot = -1;
        private double _lastTransferAt = double.NegativeInfinity;
        private double _earlySearchUntil = double.NegativeInfinity;
        private double _workHandoverAt = double.PositiveInfinity;
        private double _depletedAt = double.NegativeInfinity;
        private Type05Clip _legClip = Type05Clip.Walk;
        private int _shownLegClip = -1;
        private ulong _searchTrailOwner = ulong.MaxValue;
        private double _nextAmbushAt = double.NegativeInfinity;
        /// <summary>
        /// Every client can read this value, but only the server may write it, which is why
        /// WriteState returns early when not on the server. It starts as Type05State.Initial.
        /// </summary>
        private readonly NetworkVariable<Type05NetState> _state =
            new NetworkVariable<Type05NetState>(
                new Type05NetState { Value = Type05State.Initial },
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private static readonly string[] MainCues =
        {
            "SFX_Type5_AgressiveWake", "RT_sfx_t5_ChatterRandom", "Type5_TestFootstep",
            "RT_sfx_t5_Thinking", "RT_sfx_t5_looking", "BlowTorch_Cut", "RT_sfx_Type5_5_Shot"
        };
        /// <summary>
        /// The static buffers below are shared by every Type05AI instance rather than allocated per
        /// robot.
        /// </summary>
        private static readonly StringBuilder CueLine = new StringBuilder();
        private static readonly RaycastHit[] BloodHits = new RaycastHit[16];
        private static readonly Collider[] BloodWaterOverlaps = new Collider[16];
        private static readonly List<Type05AI> Live = new List<Type05AI>();
        /// <summary>
        /// These Harmony field references read and write fields on the EnemyAI base class by name.
        /// They are resolved once, when the type is first initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyAI, float> VanillaTargetYaw =
            AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");
        private static readonly AccessTools.FieldRef<EnemyAI, float> VanillaPreviousYaw =
            AccessTools.FieldRefAccess<EnemyAI, float>("previousYRotation");
        private static readonly AccessTools.FieldRef<EnemyAI, float> VanillaInterval =
            AccessTools.FieldRefAccess<EnemyAI, float>("updateDestinationInterval");
        private static readonly RaycastHit[] PressHits = new RaycastHit[16];
        private static readonly Color LampColor = new Color(1f, 0.95f, 0.85f);
        internal static readonly int[] ClipStates = ClipStateHashes();
        private static readonly string[] ScanMoviePaths =
        {
            "Assets/ZENRIRIX/Type05/Source/Video/scan_movie_1.webm",
            "Assets/ZENRIRIX/Type05/Source/Video/scan_movie_2.webm"
        };
        /// <summary>
        /// Color32 converts to Color by dividing each channel by 255; for example, 91 becomes about
        /// 0.357.
        /// </summary>
        private static readonly Color ScanColor = new Color32(255, 0, 91, 255);
        private static readonly Color SearchScanColor = new Color32(255, 138, 189, 255);

        internal Type05State State => _state.Value.Value;

        /// <summary>
        /// Uses the network server clock when a NetworkManager exists, and falls back to local time
        /// otherwise, so logged times line up across peers.
        /// </summary>
        internal double ServerNow =>
            NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

        /// <summary>
        /// Always local time, unlike ServerNow.
        /// </summary>
        private static double RuleNow => Time.timeAsDouble;

        /// <summary>
        /// Returns true when the robot has to turn toward the watch point first, and false once it
        /// only needs to aim its look there.
        /// </summary>
        private bool WatchAmbush(double clipNow)
        {
            Vector3 toWatch = _ambushWatch - transform.position;
            // Atan2(x, z) gives Unity yaw, with 0 along +z and 90 along +x; for example, an offset
            // of (1, 0, 0) gives 90 degrees.
            float watchYaw = Mathf.Atan2(toWatch.x, toWatch.z) * Mathf.Rad2Deg;
            // Horizontal distance only, so height differences do not change the turn decision.
            float flatDistance = Mathf.Sqrt(toWatch.x * toWatch.x + toWatch.z * toWatch.z);
            // DeltaAngle returns the signed shortest difference in the range -180 to 180; for
            // example, a current yaw of 350 and a watch yaw of 10 give 20.
            if (Type05HandoverRules.AmbushTurn(flatDistance,
                    Mathf.DeltaAngle(transform.eulerAngles.y, watchYaw)))
            {
                _wantedYaw = watchYaw;
                _senseMove = SenseMove.Turn;
                ContinueTurn(clipNow);
                return true;
            }
            Vector3 look = _ambushWatch + Vector3.up * 1.2192f;
            Type05State state = State;
            // The look is written only when it is off or any coordinate differs, so an unchanged
            // watch point causes no new state write.
            if (!state.HasLookTarget || state.LookX != look.x ||
                state.LookY != look.y || state.LookZ != look.z)
                WriteLook(Type05ClipPlan.WithLook(state, true, look.x, look.y, look.z));
            return false;
        }

        /// <summary>
        /// Returns at once if no ambush is live, so calling it twice logs "end" only once.
        /// </summary>
        private void EndAmbush(string reason, double ruleNow)
        {
            if (!_ambushLive) return;
            _ambushLive = false;
            LogAmbush("end", reason, ruleNow);
        }

        private void LogAmbush(string what, string reason, double ruleNow)
        {
            // Invariant formatting keeps a '.' decimal separator whatever the machine's culture.
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"[Type05] handover ambush robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: {what}, reason {reason}, watch ({_ambushWatch.x:F2}, {_ambushWatch.y:F2}, {_ambushWatch.z:F2}), until {_ambushUntil:F3}"));
        }

        private void OnNetworkSpawnState()
        {
            // Subscribing before the initial apply means later network updates go through
            // OnStateChanged.
            _state.OnValueChanged += OnStateChanged;
            // All three flags are true so the torch, seal guard, lamp and both logs run once for
            // the starting value.
            ApplyState(State, true, true, true);
            Type05State state = State;
            // Passes the current value as both previous and current with true, whereas
            // OnStateChanged passes the real previous value with false. State is read into a local
            // each time because in-arguments need a variable.
            ApplyDamage(in state, in state, true);
            state = State;
            ApplyBodies(in state, in state, true);
            state = State;
            ApplyBlood(in state, in state, true);
        }

        private void OnNetworkDespawnState()
        {
            // Removes the handler added in OnNetworkSpawnState so it does not stay attached to the
            // network variable.
            _state.OnValueChanged -= OnStateChanged;
        }

        private void WriteState(Type05State state)
        {
            if (!IsServer) return;
            // The sense look is added only while a sense phase is active; otherwise the caller's
            // look fields are kept as given.
            if (state.SensePhase != default(Type05SensePhase))
                state = Type05ClipPlan.WithLook(state, _senseHasLook,
                    _senseLook.x, _senseLook.y, _senseLook.z);
            Type05State previous = State;
            // Audio sees the old and new value before the assignment replaces the old one.
            AudioStateWrite(in previous, in state);
            _state.Value = new Type05NetState { Value = state };
            // Write counts are kept only while a turn trace is open.
            if (_turn.Open) _turn.Writes++;
        }

        private void OnStateChanged(Type05NetState previous, Type05NetState current)
        {
            Type05State before = previous.Value;
            Type05State after = current.Value;
            bool newClip = before.Phase != after.Phase || before.Clip != after.Clip;
            // Equals is used on the doubles and floats because NaN.Equals(NaN) is true, while NaN
            // != NaN is also true and would report a change on every update.
            bool newSense = before.SensePhase != after.SensePhase ||
                before.TargetSlot != after.TargetSlot ||
                !before.VerifyStartTime.Equals(after.VerifyStartTime);
            bool newLamp = before.HeadLampOn != after.HeadLampOn ||
                !before.HeadLampRange.Equals(after.HeadLampRange) ||
                !before.HeadLampBeamWidth.Equals(after.HeadLampBeamWidth);
            ApplyState(after, newClip, newSense, newLamp);
            ApplyDamage(in before, in after, false);
            ApplyBodies(in before, in after, false);
            ApplyBlood(in before, in after, false);
        }

        private void ApplyState(Type05State state, bool newClip, bool newSense, bool newLamp)
        {
            // The torch and seal guard are reapplied on every update, whatever changed; the lamp
            // and logs depend on the flags.
            ApplyTorch(in state);
            ApplySealGuard(in state);
            if (newLamp) ApplyLamp(in state);
            if (newClip) LogState(in state);
            if (newSense || newLamp) LogSense(in state);
        }

        private void LogState(in Type05State state)
        {
            double serverNow = ServerNow;
            // The walk phase is predicted forward to server time; the last argument is false when
            // the clip is a chase start.
            float walkPhase = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime,
                state.WalkRate, serverNow,
                !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip));
            Type05ClipPlan.Pose(in state, serverNow, walkPhase, Plugin.ClipLengths,
                out Type05Clip clip, out float clipTime);
            Vector3 position = transform.position;
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"[Type05] state {state.Phase} {Type05ClipPlan.StateName(clip)} at clip time {clipTime:F3} (server time {serverNow:F3}), pos ({position.x:F2}, {position.y:F2}, {position.z:F2}) yaw {transform.eulerAngles.y:F1}"));
        }

        private void LogSense(in Type05State state)
        {
            double serverNow = ServerNow;
            string verify = "-";
            if (state.SensePhase == Type05SensePhase.Verifying)
            {
                double elapsed = serverNow - state.VerifyStartTime;
                // The log names only the default and Grace phases; every other phase is shown as
                // "ending".
                Type05VerifyPhase phase = Type05Verify.Phase(elapsed, false, false, out bool _);
                string phaseName = phase == default(Type05VerifyPhase) ||
                    phase == Type05VerifyPhase.Grace
                    ? phase.ToString()
                    : "ending";
                verify = System.FormattableString.Invariant($"{phaseName} at {elapsed:F3} s");
            }
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"[Type05] sense state robot {NetworkObjectId} {state.SensePhase} target {state.TargetSlot}, verify {verify} (server time {serverNow:F3}), look {(state.HasLookTarget ? "on" : "off")}, lamp {(state.HeadLampOn ? "on" : "off")} {state.HeadLampRange:F2} m {state.HeadLampBeamWidth:F1} deg"));
        }

        /// <summary>
        /// Byte-sized, and None is first, so default(HandoverReject) means no rejection.
        /// </summary>
        private enum HandoverReject : byte
        {
            None,
            FirstWake,
            RoundClosed,
            Dead,
            Stunned,
            Catch,
            Door,
            Scan,
            Phase,
            Sense,
            Settling,
            RetireSpot,
            CurrentGone,
            Ineligible,
            NoCandidate,
            MinimumChase,
            OutsideRadius,
            NoCompletePath,
            EqualOrLonger
        }

        private struct LegStats
        {
            public int Number;
            public int Stop;
            public int Target;
            public double Start;
            public double WalkStart;
            public double End;
            public float Distance;
            public Vector3 LastPosition;
            public float MaxSpeed;
            public float CornerMinSpeed;
            public float FullSpeedSeconds;
            public int PhaseWrites;
            public int AnchorWrites;
            public int LookWrites;
            public int SenseWrites;
            public int NearestBody;
            public float NearestDistance;
            public bool OffMeshLink;
        }

        /// <summary>
        /// In several of these enums the first member is the default, for example Asleep,
        /// NotTargetable, Lost and Initial. In SearchWalk, None is last, so default(SearchWalk) is
        /// Travel.
        /// </summary>
        private enum MotionStep
        {
            Asleep,
            Retry,
            Glance,
            Turn,
            SmoothTurn,
            HoleWait,
            Walk,
            Settle,
            Hold,
            Work,
            SenseStand,
            Door,
            HandoverWait
        }

        private struct ProximityTrack
        {
            public bool Known;
            public ulong Client;
            public Type05Point Feet;
            public double At;
        }

        private enum ScanStage : byte
        {
            None,
            Preparing,
            Seeking,
            Playing
        }

        private enum SearchAct : byte
        {
            None,
            FocusTurn,
            Inspect,
            FocusHold,
            GlanceTurn,
            WatchTurn,
            WatchHold,
            PauseTurn,
            Pause
        }

        private enum SearchCut : byte
        {
            None,
            Running,
            Retry,
            Failed
        }

        private enum SearchInspect : byte
        {
            Initial,
            Focus,
            Lead
        }

        private enum SearchWalk : byte
        {
            Travel,
            Lead,
            Fallback,
            Watch,
            None
        }

        private enum SenseMove : byte
        {
            None,
            Turn,
            Walk,
            Hunt,
            Search,
            Door
        }

        private enum SenseNext : byte
        {
            None,
            Stand,
            FreshStop,
            Hunt
        }

        private struct SenseTrace
        {
            public SightRead Read;
            public bool Hidden;
            public bool CentreTested;
            public bool LoggedRated;
            public int LoggedBand;
            public bool LightLogged;
            public double LightLoggedAt;
            public float LoggedLit;
            public bool LoggedPlayerLight;
            public bool LoggedPowerOff;
        }

        private enum SightRead : byte
        {
            NotTargetable,
            NonFinite,
            NoPreviousPosition,
            BeyondRange,
            Read
        }

        private enum TargetRead : byte
        {
            Lost,
            Invalid,
            Read
        }

        private struct TargetReadout
        {
            public PlayerControllerB Player;
            public Type05SightSample Sample;
            public Vector3 Feet;
            public Vector3 Eyes;
            public Vector3 Aim;
        }

        /// <summary>
        /// WriteState increments Writes only while Open is true.
        /// </summary>
        private struct TurnTrace
        {
            public bool Open;
            public bool Sense;
            public int Clips;
            public bool Smooth;
            public float StartYaw;
            public float EndYaw;
            public float WantedYaw;
            public int Messages;
            public int Writes;
        }
    }
}
