/*
 * Defines a flat state struct with field-by-field value equality, a Netcode wrapper that writes
 * those fields in a fixed order, and a sound cue packet. Type05ClipPlan produces new Type05State
 * values, and Type05NetState carries one across the network, sending enum fields as single bytes.
 * Equals, GetHashCode, NetworkSerialize and Initial each list every field, so a new field must be
 * added to all four to be compared, hashed, sent and initialized.
 */
using System;
using Unity.Netcode;

namespace BrataVex;

/// <summary>
/// Mutable value type: every copy is independent, and Type05ClipPlan changes it only by returning
/// edited copies.
/// </summary>
internal struct Type05State : IEquatable<Type05State>
{
  /// <summary>
  /// Sentinels: NoTarget marks an empty TargetSlot or CatchSlot, NoBody an unset BodyIndex, and
  /// NoClip an unset Clip or FromClip.
  /// </summary>
  public const int NoTarget = -1;
  public const int NoBody = -1;
  public const int NoClip = -1;

  public Type05Phase Phase;
  public int Clip;
  /// <summary>
  /// Start of the current clip. Pose and Sample measure playback and blend time from it, and treat
  /// a value later than now as zero elapsed.
  /// </summary>
  public double ClipStartTime;
  /// <summary>Blend source clip and its sampled elapsed time.</summary>
  public int FromClip;
  public float FromTime;
  /// <summary>
  /// Phase value at WalkAnchorTime; Reanchor sets it together with WalkAnchorTime and WalkRate.
  /// </summary>
  public float WalkPhase;
  public double WalkAnchorTime;
  public float WalkRate;
  public float TurnYaw;
  public float TurnStep;
  public bool HasLookTarget;
  public float LookX, LookY, LookZ;
  public int TargetSlot;
  public int BodyIndex;
  public Type05SensePhase SensePhase;
  public double VerifyStartTime;
  public bool HeadLampOn;
  public float HeadLampRange;
  public float HeadLampBeamWidth;
  /// <summary>
  /// Reset to 0, together with ScanBrightness and SearchScanStartTime, whenever WithSense runs.
  /// </summary>
  public byte ScanMovie;
  public float ScanBrightness;
  public float PlateHealth;
  public float ReactorHealth;
  public bool ElectricalFault;
  public bool PlateDebris;
  /// <summary>
  /// EndCatch keeps this value while it resets the slot, client and stage.
  /// </summary>
  public int CatchSerial;
  public int CatchSlot;
  public ulong CatchClientId;
  public Type05CatchStage CatchStage;
  public double SearchScanStartTime;
  public ulong DoorOpDoor;
  /// <summary>
  /// EndDoorOp keeps this value while it zeroes the other door fields.
  /// </summary>
  public int DoorOpEpoch;
  public Type05DoorMode DoorOpMode;
  public double DoorOpStartTime;
  public float DoorOpDuration;
  public int TransferGeneration;
  public float TransferX, TransferY, TransferZ, TransferYaw;
  public byte BloodLevel;
  public double BloodKillAt;

  /// <summary>
  /// Starts Dormant with Clip and FromClip at NoClip. Pose ignores Clip while Dormant and Sample
  /// finds no source clip, so this state samples Sleep at time 0 without indexing a length by -1.
  /// Each access builds a fresh value.
  /// </summary>
  public static Type05State Initial => new()
  {
    Phase = Type05Phase.Dormant,
    Clip = Type05State.NoClip, ClipStartTime = 0, FromClip = Type05State.NoClip,
    FromTime = 0, WalkPhase = 0, WalkAnchorTime = 0, WalkRate = 0,
    TurnYaw = 0, TurnStep = 0,
    HasLookTarget = false, LookX = 0, LookY = 0, LookZ = 0,
    TargetSlot = Type05State.NoTarget, BodyIndex = Type05State.NoBody,
    SensePhase = Type05SensePhase.None, VerifyStartTime = 0,
    HeadLampOn = false, HeadLampRange = 0, HeadLampBeamWidth = 0,
    ScanMovie = 0, ScanBrightness = 0,
    PlateHealth = 0, ReactorHealth = 0, ElectricalFault = false,
    PlateDebris = false, CatchSerial = 0, CatchSlot = Type05State.NoTarget,
    CatchClientId = 0, CatchStage = Type05CatchStage.None,
    SearchScanStartTime = 0, DoorOpDoor = 0, DoorOpEpoch = 0,
    DoorOpMode = Type05DoorMode.None, DoorOpStartTime = 0, DoorOpDuration = 0,
    TransferGeneration = 0, TransferX = 0, TransferY = 0, TransferZ = 0,
    TransferYaw = 0,
    BloodLevel = 0, BloodKillAt = 0,
  };

  /// <summary>
  /// Floats and doubles are compared with Equals rather than ==, which treats two NaN values as
  /// equal and keeps equality reflexive. A difference in any single field makes the states unequal.
  /// </summary>
  public readonly bool Equals(Type05State other) =>
    Phase == other.Phase && Clip == other.Clip &&
    ClipStartTime.Equals(other.ClipStartTime) && FromClip == other.FromClip &&
    FromTime.Equals(other.FromTime) && WalkPhase.Equals(other.WalkPhase) &&
    WalkAnchorTime.Equals(other.WalkAnchorTime) &&
    WalkRate.Equals(other.WalkRate) && TurnYaw.Equals(other.TurnYaw) &&
    TurnStep.Equals(other.TurnStep) && HasLookTarget == other.HasLookTarget &&
    LookX.Equals(other.LookX) && LookY.Equals(other.LookY) &&
    LookZ.Equals(other.LookZ) && TargetSlot == other.TargetSlot &&
    BodyIndex == other.BodyIndex && SensePhase == other.SensePhase &&
    VerifyStartTime.Equals(other.VerifyStartTime) &&
    HeadLampOn == other.HeadLampOn &&
    HeadLampRange.Equals(other.HeadLampRange) &&
    HeadLampBeamWidth.Equals(other.HeadLampBeamWidth) &&
    ScanMovie == other.ScanMovie && ScanBrightness.Equals(other.ScanBrightness) &&
    PlateHealth.Equals(other.PlateHealth) &&
    ReactorHealth.Equals(other.ReactorHealth) &&
    ElectricalFault == other.ElectricalFault &&
    PlateDebris == other.PlateDebris && CatchSerial == other.CatchSerial &&
    CatchSlot == other.CatchSlot && CatchClientId == other.CatchClientId &&
    CatchStage == other.CatchStage &&
    SearchScanStartTime.Equals(other.SearchScanStartTime) &&
    DoorOpDoor == other.DoorOpDoor && DoorOpEpoch == other.DoorOpEpoch &&
    DoorOpMode == other.DoorOpMode &&
    DoorOpStartTime.Equals(other.DoorOpStartTime) &&
    DoorOpDuration.Equals(other.DoorOpDuration) &&
    TransferGeneration == other.TransferGeneration &&
    TransferX.Equals(other.TransferX) && TransferY.Equals(other.TransferY) &&
    TransferZ.Equals(other.TransferZ) &&
    TransferYaw.Equals(other.TransferYaw) &&
    BloodLevel == other.BloodLevel && BloodKillAt.Equals(other.BloodKillAt);

  public override readonly bool Equals(object obj) =>
    obj is Type05State other && Equals(other);

  /// <summary>
  /// Adds exactly the fields Equals compares, so equal states always produce equal hashes. A field
  /// added to one method must be added to the other.
  /// </summary>
  public override readonly int GetHashCode()
  {
    var hash = default(HashCode);
    hash.Add(Phase);
    hash.Add(Clip);
    hash.Add(ClipStartTime);
    hash.Add(FromClip);
    hash.Add(FromTime);
    hash.Add(WalkPhase);
    hash.Add(WalkAnchorTime);
    hash.Add(WalkRate);
    hash.Add(TurnYaw);
    hash.Add(TurnStep);
    hash.Add(HasLookTarget);
    hash.Add(LookX);
    hash.Add(LookY);
    hash.Add(LookZ);
    hash.Add(TargetSlot);
    hash.Add(BodyIndex);
    hash.Add(SensePhase);
    hash.Add(VerifyStartTime);
    hash.Add(HeadLampOn);
    hash.Add(HeadLampRange);
    hash.Add(HeadLampBeamWidth);
    hash.Add(ScanMovie);
    hash.Add(ScanBrightness);
    hash.Add(PlateHealth);
    hash.Add(ReactorHealth);
    hash.Add(ElectricalFault);
    hash.Add(PlateDebris);
    hash.Add(CatchSerial);
    hash.Add(CatchSlot);
    hash.Add(CatchClientId);
    hash.Add(CatchStage);
    hash.Add(SearchScanStartTime);
    hash.Add(DoorOpDoor);
    hash.Add(DoorOpEpoch);
    hash.Add(DoorOpMode);
    hash.Add(DoorOpStartTime);
    hash.Add(DoorOpDuration);
    hash.Add(TransferGeneration);
    hash.Add(TransferX);
    hash.Add(TransferY);
    hash.Add(TransferZ);
    hash.Add(TransferYaw);
    hash.Add(BloodLevel);
    hash.Add(BloodKillAt);
    return hash.ToHashCode();
  }
}

/// <summary>
/// Wraps Type05State for Netcode serialization; equality and hashing delegate to the wrapped value.
/// </summary>
internal struct Type05NetState : INetworkSerializable, IEquatable<Type05NetState>
{
  internal Type05State Value;

  /// <summary>
  /// One method both writes and reads, so the order of calls here is the wire layout. Both ends
  /// must run the same order, or every later field is misread.
  /// </summary>
  public void NetworkSerialize<T>(BufferSerializer<T> serializer)
    where T : IReaderWriter
  {
    // Enums travel as one byte. The local copy is filled from the field and sent, and the decoded
    // byte is cast back into the field only when reading. An enum value above 255 would be
    // truncated by the byte cast when writing.
    var phase = (byte)Value.Phase;
    serializer.SerializeValue(ref phase);
    if (serializer.IsReader)
    {
      Value.Phase = (Type05Phase)phase;
    }

    serializer.SerializeValue(ref Value.Clip);
    serializer.SerializeValue(ref Value.ClipStartTime);
    serializer.SerializeValue(ref Value.FromClip);
    serializer.SerializeValue(ref Value.FromTime);
    serializer.SerializeValue(ref Value.WalkPhase);
    serializer.SerializeValue(ref Value.WalkAnchorTime);
    serializer.SerializeValue(ref Value.WalkRate);
    serializer.SerializeValue(ref Value.TurnYaw);
    serializer.SerializeValue(ref Value.TurnStep);
    serializer.SerializeValue(ref Value.HasLookTarget);
    serializer.SerializeValue(ref Value.LookX);
    serializer.SerializeValue(ref Value.LookY);
    serializer.SerializeValue(ref Value.LookZ);
    serializer.SerializeValue(ref Value.TargetSlot);
    serializer.SerializeValue(ref Value.BodyIndex);
    var sensePhase = (byte)Value.SensePhase;
    serializer.SerializeValue(ref sensePhase);
    if (serializer.IsReader)
    {
      Value.SensePhase = (Type05SensePhase)sensePhase;
    }

    serializer.SerializeValue(ref Value.VerifyStartTime);
    serializer.SerializeValue(ref Value.HeadLampOn);
    serializer.SerializeValue(ref Value.HeadLampRange);
    serializer.SerializeValue(ref Value.HeadLampBeamWidth);
    serializer.SerializeValue(ref Value.ScanMovie);
    serializer.SerializeValue(ref Value.ScanBrightness);
    serializer.SerializeValue(ref Value.PlateHealth);
    serializer.SerializeValue(ref Value.ReactorHealth);
    serializer.SerializeValue(ref Value.ElectricalFault);
    serializer.SerializeValue(ref Value.PlateDebris);
    serializer.SerializeValue(ref Value.CatchSerial);
    serializer.SerializeValue(ref Value.CatchSlot);
    serializer.SerializeValue(ref Value.CatchClientId);
    var stage = (byte)Value.CatchStage;
    serializer.SerializeValue(ref stage);
    if (serializer.IsReader)
    {
      Value.CatchStage = (Type05CatchStage)stage;
    }

    serializer.SerializeValue(ref Value.SearchScanStartTime);
    serializer.SerializeValue(ref Value.DoorOpDoor);
    serializer.SerializeValue(ref Value.DoorOpEpoch);
    var doorMode = (byte)Value.DoorOpMode;
    serializer.SerializeValue(ref doorMode);
    if (serializer.IsReader)
    {
      Value.DoorOpMode = (Type05DoorMode)doorMode;
    }

    serializer.SerializeValue(ref Value.DoorOpStartTime);
    serializer.SerializeValue(ref Value.DoorOpDuration);
    serializer.SerializeValue(ref Value.TransferGeneration);
    serializer.SerializeValue(ref Value.TransferX);
    serializer.SerializeValue(ref Value.TransferY);
    serializer.SerializeValue(ref Value.TransferZ);
    serializer.SerializeValue(ref Value.TransferYaw);
    serializer.SerializeValue(ref Value.BloodLevel);
    serializer.SerializeValue(ref Value.BloodKillAt);
  }

  public bool Equals(Type05NetState other) => Value.Equals(other.Value);

  public override bool Equals(object obj) =>
    obj is Type05NetState other && Equals(other);

  public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>A sound cue event with its chosen leaves, so every client
/// replays the same leaves.</summary>
internal struct Type05CuePacket : INetworkSerializable
{
  public ulong EventId;
  public ushort Cue;
  public ushort Seed;
  public double StartedAt;
  public float Volume;
  public float Pitch;
  public byte Group;
  public byte Side;
  /// <summary>
  /// Number of leaves sent. As a byte it is at most 255, which is the size of the receive buffer.
  /// </summary>
  public byte Count;
  public Type05CueLeafChoice[] Leaves;

  /// <summary>
  /// Shared by every packet that is read. Deserializing points Leaves at this array, so a received
  /// packet's leaves are overwritten by the next read, and only the first Count entries belong to
  /// it.
  /// </summary>
  private static readonly Type05CueLeafChoice[] Received =
    new Type05CueLeafChoice[255];

  /// <summary>
  /// When writing, Leaves must hold at least Count entries, or indexing throws. When reading, the
  /// decoded leaves land in the shared Received array.
  /// </summary>
  public void NetworkSerialize<T>(BufferSerializer<T> serializer)
    where T : IReaderWriter
  {
    serializer.SerializeValue(ref EventId);
    serializer.SerializeValue(ref Cue);
    serializer.SerializeValue(ref Seed);
    serializer.SerializeValue(ref StartedAt);
    serializer.SerializeValue(ref Volume);
    serializer.SerializeValue(ref Pitch);
    serializer.SerializeValue(ref Group);
    serializer.SerializeValue(ref Side);
    serializer.SerializeValue(ref Count);
    if (serializer.IsReader)
    {
      Leaves = Received;
    }

    for (var i = 0; i < Count; i++)
    {
      serializer.SerializeValue(ref Leaves[i].Path);
      serializer.SerializeValue(ref Leaves[i].File);
      serializer.SerializeValue(ref Leaves[i].Delay);
      serializer.SerializeValue(ref Leaves[i].Volume);
      serializer.SerializeValue(ref Leaves[i].Pitch);
    }
  }
}
