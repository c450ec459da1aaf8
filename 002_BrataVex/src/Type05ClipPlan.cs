/*
 * Maps a replicated Type05State to an animation pose and builds each state transition as a
 * modified copy. Begin, With and End methods take a state by value and return a new one through
 * with-expressions, so callers must store the result. Begin sets the phase, clip, start time and
 * blend source together, and its wrappers also clear look, sense, lamp or door fields. Sample
 * calls Pose for the current clip and, during the phase's blend window, pairs it with the previous
 * clip. Clips are addressed by their Type05Clip value, which is used as an index into both the
 * name table and the caller's clip-length list.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace BrataVex;

internal static class Type05ClipPlan
{
  /// <summary>
  /// Matches the number of entries in StateNames. Each Type05Clip value indexes that table and the
  /// lengths lists passed to Sample and Pose.
  /// </summary>
  public const int ClipCount = 39;

  /// <summary>
  /// Cross-fade lengths in seconds, chosen per phase by BlendSeconds. Dormant, Dead and any
  /// unlisted phase get 0, which turns blending off.
  /// </summary>
  public const float WakeBlendSeconds = 0.2f;
  public const float IdleBlendSeconds = 0.25f;
  public const float MoveBlendSeconds = 0.2f;
  public const float WorkBlendSeconds = 0.25f;
  public const float DamageBlendSeconds = 0.2f;
  public const float AttackBlendSeconds = 0.2f;

  /// <summary>
  /// Ordered by Type05Clip value: entry n is the name for clip n. Reordering either the enum or
  /// this list changes what StateName returns.
  /// </summary>
  private static readonly string[] StateNames =
  [
    "sleep_01", "wake_agressive", "idle_01", "walk_01", "walk_deep_01",
    "walk_deep_02", "walk_chase_01", "walk_chase_02", "walk_left",
    "walk_right", "rotate_left_90_01", "rotate_right_90_01", "work_01",
    "work_02", "work_03", "hit_body_center", "hit_body_left",
    "hit_body_right", "hit_head", "hit_leg", "hit_stumble_idle",
    "hit_stumble_walk", "hit_stumble_walk_01", "hit_stumble_walk_02",
    "shutdown_01", "cin_lq_fall_start", "cin_lq_fall_end", "chase_start_01",
    "chase_start_02", "attack_grab_throw", "attack_grab_vent_01",
    "attack_slap_l", "attack_slap_r", "inspect_01", "inspect_02",
    "inspect_03", "attack_kill_grab", "unweld_01", "wake_01",
  ];

  /// <summary>
  /// A value outside 0 to 38, such as NoClip cast to Type05Clip, throws IndexOutOfRangeException.
  /// </summary>
  public static string StateName(Type05Clip clip) => StateNames[(int)clip];

  /// <summary>
  /// Relies on the enum declaring Walk through WalkRight contiguously. Chase starts also count as
  /// walking, so Sample can take their blend-out time from a walk exit.
  /// </summary>
  public static bool IsWalk(Type05Clip clip) =>
    (clip >= Type05Clip.Walk && clip <= Type05Clip.WalkRight) ||
    IsChaseStart(clip);

  public static bool IsChaseStart(Type05Clip clip) =>
    clip is Type05Clip.ChaseStart1 or Type05Clip.ChaseStart2;

  public static bool IsInspect(Type05Clip clip) =>
    clip is >= Type05Clip.Inspect1 and <= Type05Clip.Inspect3;

  /// <summary>
  /// Returns either a single-clip sample or a cross-fade. A fade happens only while a source clip
  /// is set and less than the phase's blend time has passed since ClipStartTime. For example, with
  /// a 0.2 s blend and 0.05 s elapsed, the weight is 0.25. Phases whose blend is 0 never fade,
  /// because Elapsed is never negative.
  /// </summary>
  public static Type05ClipSample Sample(in Type05State state, double now,
    float walkPhase, IReadOnlyList<float> lengths,
    in Type05WalkExit walkExit = default)
  {
    Pose(state, now, walkPhase, lengths, out var current, out var currentTime);
    var elapsed = Elapsed(state, now);
    var blend = BlendSeconds(state.Phase);
    if (state.FromClip != Type05State.NoClip && elapsed < blend)
    {
      // When the caller reports a walk exit for this same walk clip and the same clip start, the
      // source time is rebuilt from that walk phase times the clip's length instead of the stored
      // FromTime. For example, phase 0.5 on a 1.2 s clip gives 0.6 s.
      var fromTime = walkExit.Clip == state.FromClip &&
        IsWalk((Type05Clip)walkExit.Clip) &&
        walkExit.PhaseStart == state.ClipStartTime
        ? walkExit.WalkPhase * lengths[walkExit.Clip]
        : state.FromTime;
      return new Type05ClipSample(
        (Type05Clip)state.FromClip, fromTime,
        current, currentTime, blend, elapsed / blend, true);
    }

    // Without a fade, the current clip fills both slots, the blend length and weight are 0, and
    // the flag is false.
    return new Type05ClipSample(
      current, currentTime, current, currentTime, 0f, 0f, false);
  }

  /// <summary>
  /// Chooses the clip and playback time for the state's phase, measuring time from ClipStartTime
  /// except while walking or welding.
  /// </summary>
  public static void Pose(in Type05State state, double now, float walkPhase,
    IReadOnlyList<float> lengths, out Type05Clip clip, out float time)
  {
    var elapsed = Elapsed(state, now);
    switch (state.Phase)
    {
      case Type05Phase.Waking:
        clip = Type05Clip.Wake;
        // One-shot clips clamp at their length, so they hold the last frame instead of looping.
        time = Math.Min(elapsed, lengths[(int)clip]);
        break;
      case Type05Phase.Idle:
        clip = Type05Clip.Idle;
        var length = lengths[(int)clip];
        // Loops the idle clip, so 2.7 s elapsed on a 1.0 s clip gives about 0.7 s. A zero length
        // would make the float remainder NaN, so frame 0 is used instead.
        time = length > 0f ? elapsed % length : 0f;
        break;
      case Type05Phase.Walking:
        clip = (Type05Clip)state.Clip;
        // Time is the caller's walk phase scaled by the clip length rather than elapsed time, so
        // playback follows whatever advances that phase. For example, 0.25 on a 2 s clip gives 0.5
        // s.
        time = walkPhase * lengths[(int)clip];
        break;
      case Type05Phase.Turning:
      case Type05Phase.Working:
      case Type05Phase.Hurt:
      case Type05Phase.Shutdown:
      case Type05Phase.Dying:
      case Type05Phase.Dead:
      case Type05Phase.Attacking:
      case Type05Phase.Inspecting:
        clip = (Type05Clip)state.Clip;
        time = Math.Min(elapsed, lengths[(int)clip]);
        break;
      case Type05Phase.Welding:
        clip = Type05Clip.Unweld;
        // Delegates to Type05DoorRules with the time since the door operation began; BeginWelding
        // sets that start equal to ClipStartTime.
        time = (float)Type05DoorRules.UnweldClipTime(now - state.DoorOpStartTime,
          state.DoorOpDuration, lengths[(int)clip], state.DoorOpMode);
        break;
      case Type05Phase.Dormant:
      default:
        // Uses Sleep whatever state.Clip holds, so the NoClip of Type05State.Initial or the 0 set
        // by Dormant never indexes lengths here.
        clip = Type05Clip.Sleep;
        time = 0f;
        break;
    }
  }

  /// <summary>
  /// Clamps to zero, so a start time later than now samples at time 0 instead of a negative time.
  /// </summary>
  static float Elapsed(in Type05State state, double now) =>
    (float)Math.Max(0d, now - state.ClipStartTime);

  static float BlendSeconds(Type05Phase phase) => phase switch
  {
    Type05Phase.Waking => WakeBlendSeconds,
    Type05Phase.Idle => IdleBlendSeconds,
    Type05Phase.Walking or Type05Phase.Turning => MoveBlendSeconds,
    Type05Phase.Working or Type05Phase.Inspecting or Type05Phase.Welding =>
      WorkBlendSeconds,
    Type05Phase.Hurt or Type05Phase.Shutdown or Type05Phase.Dying =>
      DamageBlendSeconds,
    Type05Phase.Attacking => AttackBlendSeconds,
    _ => 0f,
  };

  /// <summary>
  /// Shared core of the Begin methods. It replaces only phase, clip, start and blend source; look,
  /// sense, lamp, walk, door and catch fields stay as they were unless a wrapper clears them.
  /// </summary>
  static Type05State Begin(Type05State state, Type05Phase phase,
    Type05Clip clip, double start, Type05Clip fromClip, float fromTime) =>
    state with
    {
      Phase = phase, Clip = (int)clip, ClipStartTime = start,
      FromClip = (int)fromClip, FromTime = fromTime,
    };

  static Type05State ClearLook(Type05State state) =>
    WithLook(state, false, 0f, 0f, 0f);

  /// <summary>
  /// Sets FromClip to NoClip, so Sample never fades out of the previous clip when going dormant.
  /// The look target is also cleared.
  /// </summary>
  public static Type05State Dormant(Type05State state, double now, int body) =>
    ClearLook(state with
    {
      Phase = Type05Phase.Dormant, Clip = 0, ClipStartTime = now,
      FromClip = Type05State.NoClip, FromTime = 0f, BodyIndex = body,
    });

  /// <summary>
  /// Fades in from Sleep at time 0 and records the body index. BeginRebooting reuses the Waking
  /// phase but takes its fade source from the caller.
  /// </summary>
  public static Type05State BeginWaking(Type05State state, double now, int body) =>
    ClearLook(state with
    {
      Phase = Type05Phase.Waking, Clip = (int)Type05Clip.Wake,
      ClipStartTime = now, FromClip = (int)Type05Clip.Sleep, FromTime = 0f,
      BodyIndex = body,
    });

  /// <summary>
  /// True only in the Waking phase and only once at least wakeLength seconds have passed; any other
  /// phase never reports done.
  /// </summary>
  public static bool WakeDone(in Type05State state, double now,
    float wakeLength) =>
    state.Phase == Type05Phase.Waking && now - state.ClipStartTime >= wakeLength;

  public static Type05State BeginIdle(Type05State state, double start,
    Type05Clip fromClip, float fromTime) =>
    Begin(state, Type05Phase.Idle, Type05Clip.Idle, start, fromClip, fromTime)
      with { HasLookTarget = false, LookX = 0f, LookY = 0f, LookZ = 0f };

  /// <summary>
  /// Anchors the walk phase at the clip's start time, so walk timing and fade timing begin
  /// together.
  /// </summary>
  public static Type05State BeginWalking(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime, float phase,
    float rate) =>
    Reanchor(Begin(state, Type05Phase.Walking, clip, start, fromClip, fromTime),
      start, phase, rate);

  public static Type05State Reanchor(Type05State state, double now,
    float phase, float rate) =>
    state with { WalkPhase = phase, WalkAnchorTime = now, WalkRate = rate };

  public static Type05State BeginTurning(Type05State state, double start,
    Type05Clip clip, float yaw, float step,
    Type05Clip fromClip, float fromTime) =>
    Begin(state, Type05Phase.Turning, clip, start, fromClip, fromTime) with
    {
      TurnYaw = yaw, TurnStep = step, HasLookTarget = false,
      LookX = 0f, LookY = 0f, LookZ = 0f,
    };

  public static Type05State BeginWorking(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime) =>
    Begin(state, Type05Phase.Working, clip, start, fromClip, fromTime)
      with { HasLookTarget = false, LookX = 0f, LookY = 0f, LookZ = 0f };

  /// <summary>
  /// Like BeginWalking, leaves the look target and sense state untouched.
  /// </summary>
  public static Type05State BeginInspecting(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime) =>
    Begin(state, Type05Phase.Inspecting, clip, start, fromClip, fromTime);

  public static Type05State BeginWelding(Type05State state, double start,
    Type05DoorMode mode, ulong door, int epoch, float duration,
    Type05Clip fromClip, float fromTime) =>
    ClearLook(WithDoorOp(Begin(state, Type05Phase.Welding, Type05Clip.Unweld,
      start, fromClip, fromTime), mode, door, epoch, start, duration));

  /// <summary>
  /// Hurt, Attacking, Shutdown and Dying all reset sensing through EndSense, which also clears the
  /// look target.
  /// </summary>
  public static Type05State BeginHurt(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime) =>
    EndSense(Begin(state, Type05Phase.Hurt, clip, start, fromClip, fromTime));

  public static Type05State BeginAttacking(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime) =>
    EndSense(Begin(state, Type05Phase.Attacking, clip, start, fromClip, fromTime));

  /// <summary>A reboot plays the same wake clip as the first wake.</summary>
  public static Type05State BeginRebooting(Type05State state, double start,
    Type05Clip fromClip, float fromTime) =>
    ClearLook(Begin(state, Type05Phase.Waking, Type05Clip.Wake, start, fromClip,
      fromTime));

  /// <summary>
  /// Switches the lamp off after EndSense but keeps its range and beam width.
  /// </summary>
  public static Type05State BeginShutdown(Type05State state, double start,
    Type05Clip fromClip, float fromTime) =>
    EndSense(Begin(state, Type05Phase.Shutdown, Type05Clip.Shutdown, start,
      fromClip, fromTime)) with { HeadLampOn = false };

  public static Type05State BeginDying(Type05State state, double start,
    Type05Clip clip, Type05Clip fromClip, float fromTime) =>
    EndSense(Begin(state, Type05Phase.Dying, clip, start, fromClip, fromTime))
      with { HeadLampOn = false };

  /// <summary>
  /// Changes only Phase. Pose then holds the final frame of the clip that was already playing, and
  /// BlendSeconds returns 0, so no fade starts.
  /// </summary>
  public static Type05State Dead(Type05State state) =>
    state with { Phase = Type05Phase.Dead };

  /// <summary>Picks one of the three work clips. Caller draws.</summary>
  public static Type05Clip PickWork(Random random) =>
    Type05Clip.Work1 + random.Next(3);

  /// <summary>Picks one of the three inspect clips. Caller draws.</summary>
  public static Type05Clip PickInspect(Random random) =>
    Type05Clip.Inspect1 + random.Next(3);

  public static Type05State WithPools(Type05State state, float plate,
    float reactor) => state with { PlateHealth = plate, ReactorHealth = reactor };

  public static Type05State WithDamagePolicy(Type05State state,
    bool electricalFault, bool plateDebris) =>
    state with { ElectricalFault = electricalFault, PlateDebris = plateDebris };

  public static Type05State WithLook(Type05State state, bool has, float x,
    float y, float z) =>
    state with { HasLookTarget = has, LookX = x, LookY = y, LookZ = z };

  /// <summary>
  /// Every sense change zeroes the scan movie, brightness and search-scan start. WithScan or
  /// WithSearchScan must therefore run after it, or their values are lost.
  /// </summary>
  public static Type05State WithSense(Type05State state, Type05SensePhase phase,
    int targetSlot, double verifyStartTime) =>
    state with
    {
      SensePhase = phase, TargetSlot = targetSlot,
      VerifyStartTime = verifyStartTime, ScanMovie = 0, ScanBrightness = 0f,
      SearchScanStartTime = 0,
    };

  /// <summary>
  /// Sets phase None, no target and a zero verify time, then clears the look target.
  /// </summary>
  public static Type05State EndSense(Type05State state) =>
    ClearLook(WithSense(state, Type05SensePhase.None, Type05State.NoTarget, 0));

  public static Type05State WithLamp(Type05State state, bool on, float range,
    float beamWidth) =>
    state with { HeadLampOn = on, HeadLampRange = range, HeadLampBeamWidth = beamWidth };

  public static Type05State WithScan(Type05State state, byte movie,
    float brightness) =>
    state with { ScanMovie = movie, ScanBrightness = brightness };

  public static Type05State WithSearchScan(Type05State state, byte movie,
    float brightness, double start) =>
    state with { ScanMovie = movie, ScanBrightness = brightness,
      SearchScanStartTime = start };

  public static Type05State WithCatch(Type05State state, int serial, int slot,
    ulong clientId, Type05CatchStage stage) =>
    state with
    {
      CatchSerial = serial, CatchSlot = slot, CatchClientId = clientId,
      CatchStage = stage,
    };

  /// <summary>Clears the catch slot and keeps the serial.</summary>
  public static Type05State EndCatch(Type05State state) =>
    WithCatch(state, state.CatchSerial, Type05State.NoTarget, 0ul,
      Type05CatchStage.None);

  public static Type05State WithDoorOp(Type05State state, Type05DoorMode mode,
    ulong door, int epoch, double startTime, float duration) =>
    state with
    {
      DoorOpMode = mode, DoorOpDoor = door, DoorOpEpoch = epoch,
      DoorOpStartTime = startTime, DoorOpDuration = duration,
    };

  /// <summary>
  /// Zeroes the door, mode, start and duration but carries DoorOpEpoch over unchanged.
  /// </summary>
  public static Type05State EndDoorOp(Type05State state) =>
    WithDoorOp(state, Type05DoorMode.None, 0ul, state.DoorOpEpoch, 0, 0f);
}
