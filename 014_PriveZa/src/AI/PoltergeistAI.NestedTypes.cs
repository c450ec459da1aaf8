/*
 * Defines the nested data types of the PoltergeistAI partial class, plus two top-level helpers: an
 * immutable impact record and a self-destroying light-fade component. The INetworkSerializable
 * structs carry replicated snapshots of a release point, the director, a transit, a flight curve,
 * a lift, a lunge and a scrap throw. For each, one NetworkSerialize method both writes and reads,
 * and its Equals decides which differences count as a change; several compare only Sequence and
 * Phase. The remaining structs and enums are plain planning and bookkeeping values copied by
 * value, and the lease classes are shared mutable records.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using PriveZa;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Replicated position and yaw tagged with a Sequence. Equals compares all three fields, so
        /// a new Sequence alone, or any moved position, makes two values unequal.
        /// </summary>
        private struct ReleasePoint : INetworkSerializable, IEquatable<ReleasePoint>
        {
            public uint Sequence;
            public Vector3 Position;
            public float Yaw;

            /// <summary>
            /// BufferSerializer runs this one method in both directions, so reads always mirror
            /// writes in the listed order. A field left off this list is not sent and keeps its
            /// default on the receiving side.
            /// </summary>
            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref Position);
                serializer.SerializeValue(ref Yaw);
            }

            /// <summary>
            /// Exact float comparison with no tolerance: Yaw 90 against 90.0001, or a Position off
            /// by any rounding, counts as different.
            /// </summary>
            public bool Equals(ReleasePoint other)
            {
                return Sequence == other.Sequence && Position == other.Position && Yaw == other.Yaw;
            }
        }
        /// <summary>
        /// Four compact fields for the director's replicated state. Equals compares all four, so a
        /// change to any one byte or to Sequence makes the value unequal.
        /// </summary>
        internal struct PassengerDirectorNet : INetworkSerializable, IEquatable<PassengerDirectorNet>
        {
            public byte Phase;
            public int Sequence;
            public byte Flags;
            public byte Escalation;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Phase);
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref Flags);
                serializer.SerializeValue(ref Escalation);
            }

            public bool Equals(PassengerDirectorNet other)
            {
                return Sequence == other.Sequence &&
                       Phase == other.Phase &&
                       Flags == other.Flags &&
                       Escalation == other.Escalation;
            }
        }
        /// <summary>
        /// Replicated snapshot with two start/end points, two wall points with their normals, and
        /// timing. Every field takes part in Equals, so any change to a single vector or float
        /// makes two snapshots unequal.
        /// </summary>
        private struct Transit : INetworkSerializable, IEquatable<Transit>
        {
            public byte Mode;
            public uint GhostId;
            public byte Pattern;
            public byte Stage;
            public uint Sequence;
            public Vector3 From;
            public Vector3 To;
            public Vector3 WallA;
            public Vector3 NormalA;
            public Vector3 WallB;
            public Vector3 NormalB;
            public float Yaw;
            public float Duration;
            public double Started;

            /// <summary>
            /// The wire order differs from the declaration order: Sequence goes before GhostId, and
            /// the four wall vectors go last. Both directions read this same list, so they stay in
            /// step. When adding a field, append it here as well as declaring it.
            /// </summary>
            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Mode);
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref GhostId);
                serializer.SerializeValue(ref Pattern);
                serializer.SerializeValue(ref Stage);
                serializer.SerializeValue(ref From);
                serializer.SerializeValue(ref To);
                serializer.SerializeValue(ref Yaw);
                serializer.SerializeValue(ref Duration);
                serializer.SerializeValue(ref Started);
                serializer.SerializeValue(ref WallA);
                serializer.SerializeValue(ref NormalA);
                serializer.SerializeValue(ref WallB);
                serializer.SerializeValue(ref NormalB);
            }

            /// <summary>
            /// Compares every field, all fourteen that NetworkSerialize sends, using exact float
            /// and vector equality.
            /// </summary>
            public bool Equals(Transit other)
            {
                return Mode == other.Mode &&
                       Sequence == other.Sequence &&
                       GhostId == other.GhostId &&
                       Pattern == other.Pattern &&
                       Stage == other.Stage &&
                       From == other.From &&
                       To == other.To &&
                       Yaw == other.Yaw &&
                       Duration == other.Duration &&
                       Started == other.Started &&
                       WallA == other.WallA &&
                       NormalA == other.NormalA &&
                       WallB == other.WallB &&
                       NormalB == other.NormalB;
            }
        }
        /// <summary>
        /// Carries the parameters of a flight curve plus a start time. Sequence is a ushort, so it
        /// wraps from 65535 back to 0.
        /// </summary>
        internal struct PassengerFlightNet : INetworkSerializable, IEquatable<PassengerFlightNet>
        {
            public ushort Sequence;
            public float From;
            public float Target;
            public float SwellLow;
            public float SwellHigh;
            public float SwellPeriod;
            public float EaseSeconds;
            public double StartTime;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref From);
                serializer.SerializeValue(ref Target);
                serializer.SerializeValue(ref SwellLow);
                serializer.SerializeValue(ref SwellHigh);
                serializer.SerializeValue(ref SwellPeriod);
                serializer.SerializeValue(ref EaseSeconds);
                serializer.SerializeValue(ref StartTime);
            }

            /// <summary>
            /// Only Sequence is compared. Two values with different From, Target, swell or timing
            /// fields but the same Sequence are equal, so a changed curve must carry a new Sequence
            /// to be seen as different.
            /// </summary>
            public bool Equals(PassengerFlightNet other)
            {
                return Sequence == other.Sequence;
            }

            /// <summary>
            /// Copies the eight fields one for one into a PassengerFlightCurve; FromCurve is the
            /// exact inverse.
            /// </summary>
            public PassengerFlightCurve ToCurve()
            {
                return new PassengerFlightCurve
                {
                    Sequence = Sequence,
                    From = From,
                    Target = Target,
                    SwellLow = SwellLow,
                    SwellHigh = SwellHigh,
                    SwellPeriod = SwellPeriod,
                    EaseSeconds = EaseSeconds,
                    StartTime = StartTime
                };
            }

            /// <summary>
            /// The in modifier passes the curve by read-only reference, so the argument is not
            /// copied on the call.
            /// </summary>
            public static PassengerFlightNet FromCurve(in PassengerFlightCurve curve)
            {
                return new PassengerFlightNet
                {
                    Sequence = curve.Sequence,
                    From = curve.From,
                    Target = curve.Target,
                    SwellLow = curve.SwellLow,
                    SwellHigh = curve.SwellHigh,
                    SwellPeriod = curve.SwellPeriod,
                    EaseSeconds = curve.EaseSeconds,
                    StartTime = curve.StartTime
                };
            }
        }
        /// <summary>
        /// A reference type, so every holder of the same instance sees the same Users count and
        /// Restore flag. Restore starts true when an instance is created.
        /// </summary>
        private sealed class LightHauntLease
        {
            internal int Users;
            internal bool Restore = true;
        }

        /// <summary>
        /// Shared mutable record holding a user count, the previous level and intensity, and the
        /// applied level. Any code holding the same instance reads and writes these fields
        /// directly.
        /// </summary>
        private sealed class FlashlightHauntLease
        {
            internal int Users;
            internal int PreviousLevel;
            internal int AppliedLevel;
            internal float PreviousIntensity;
        }

        /// <summary>
        /// Same shape as the flashlight lease but with only a user count and one saved intensity.
        /// </summary>
        private sealed class HelmetHauntLease
        {
            internal int Users;
            internal float PreviousIntensity;
        }

        /// <summary>
        /// Large replicated lift snapshot, serialized in declaration order. Equals looks only at
        /// Sequence and Phase, so changing StandPosition, timings or attach and land points while
        /// keeping both unchanged still compares equal.
        /// </summary>
        internal struct PassengerLiftNet : INetworkSerializable, IEquatable<PassengerLiftNet>
        {
            public byte Phase;
            public int Sequence;
            public int LiftId;
            public int VictimSlot;
            public Vector3 StandPosition;
            public float Peak;
            public float HoldSeconds;
            public double StartTime;
            public byte EndReason;
            public double EntryStart;
            public Vector3 EntryFrom;
            public Vector3 EntryPoint;
            public float EntryYaw;
            public float EntryHover;
            public float VanishSeconds;
            public float MaterializeSeconds;
            public float Behind;
            public float Side;
            public float PelvisBelowChest;
            public float ChestRise;
            public float PelvisRise;
            public Vector3 AttachFrom;
            public float AttachFromYaw;
            public double DropTime;
            public bool Attached;
            public float ReleaseFadeStart;
            /// <summary>
            /// Inside this struct, ReleasePoint names this Vector3 field and hides the nested
            /// ReleasePoint struct type. Code here that needs the struct must qualify it.
            /// </summary>
            public Vector3 ReleasePoint;
            public float ReleaseYaw;
            public byte Settle;
            public Vector3 LandPoint;
            public float LandYaw;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Phase);
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref LiftId);
                serializer.SerializeValue(ref VictimSlot);
                serializer.SerializeValue(ref StandPosition);
                serializer.SerializeValue(ref Peak);
                serializer.SerializeValue(ref HoldSeconds);
                serializer.SerializeValue(ref StartTime);
                serializer.SerializeValue(ref EndReason);
                serializer.SerializeValue(ref EntryStart);
                serializer.SerializeValue(ref EntryFrom);
                serializer.SerializeValue(ref EntryPoint);
                serializer.SerializeValue(ref EntryYaw);
                serializer.SerializeValue(ref EntryHover);
                serializer.SerializeValue(ref VanishSeconds);
                serializer.SerializeValue(ref MaterializeSeconds);
                serializer.SerializeValue(ref Behind);
                serializer.SerializeValue(ref Side);
                serializer.SerializeValue(ref PelvisBelowChest);
                serializer.SerializeValue(ref ChestRise);
                serializer.SerializeValue(ref PelvisRise);
                serializer.SerializeValue(ref AttachFrom);
                serializer.SerializeValue(ref AttachFromYaw);
                serializer.SerializeValue(ref DropTime);
                serializer.SerializeValue(ref Attached);
                serializer.SerializeValue(ref ReleaseFadeStart);
                serializer.SerializeValue(ref ReleasePoint);
                serializer.SerializeValue(ref ReleaseYaw);
                serializer.SerializeValue(ref Settle);
                serializer.SerializeValue(ref LandPoint);
                serializer.SerializeValue(ref LandYaw);
            }

            public bool Equals(PassengerLiftNet other)
            {
                // Only Sequence and Phase decide equality; the other fields are ignored here.
                return Sequence == other.Sequence && Phase == other.Phase;
            }
        }
        /// <summary>
        /// Replicated lunge snapshot. Like the lift, its Equals compares only Sequence and Phase,
        /// so path, timing, LineY or ClipHold changes need a new Sequence or Phase to register as
        /// different.
        /// </summary>
        internal struct PassengerLungeNet : INetworkSerializable, IEquatable<PassengerLungeNet>
        {
            public byte Phase;
            public byte EndReason;
            public int Sequence;
            public int LungeId;
            public int TargetSlot;
            public Vector3 From;
            public Vector3 To;
            public float Yaw;
            public float Duration;
            public double StartTime;
            public float LineY;
            public float ClipHold;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Phase);
                serializer.SerializeValue(ref EndReason);
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref LungeId);
                serializer.SerializeValue(ref TargetSlot);
                serializer.SerializeValue(ref From);
                serializer.SerializeValue(ref To);
                serializer.SerializeValue(ref Yaw);
                serializer.SerializeValue(ref Duration);
                serializer.SerializeValue(ref StartTime);
                serializer.SerializeValue(ref LineY);
                serializer.SerializeValue(ref ClipHold);
            }

            public bool Equals(PassengerLungeNet other)
            {
                return Sequence == other.Sequence && Phase == other.Phase;
            }
        }
        /// <summary>
        /// Replicated scrap-throw snapshot. Sequence is a ushort and wraps from 65535 to 0; Equals
        /// compares only Sequence and Phase.
        /// </summary>
        private struct ScrapThrowNet : INetworkSerializable, IEquatable<ScrapThrowNet>
        {
            public byte Phase;
            public ushort Sequence;
            /// <summary>
            /// A NetworkObjectReference sends an identifier for a spawned NetworkObject, not the
            /// object itself. The receiver has to resolve it and can fail if that object is not
            /// spawned there.
            /// </summary>
            public NetworkObjectReference Item;
            public Vector3 PickupFrom;
            public double PickupStarted;
            public Vector3 Origin;
            public Vector3 Velocity;
            public double LaunchTime;
            public Vector3 EndPoint;
            public double ShimmerUntil;
            /// <summary>
            /// Signed byte, so the field can hold negative values as well as 0 to 127.
            /// </summary>
            public sbyte WhooshVariant;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Phase);
                serializer.SerializeValue(ref Sequence);
                serializer.SerializeValue(ref Item);
                serializer.SerializeValue(ref PickupFrom);
                serializer.SerializeValue(ref PickupStarted);
                serializer.SerializeValue(ref Origin);
                serializer.SerializeValue(ref Velocity);
                serializer.SerializeValue(ref LaunchTime);
                serializer.SerializeValue(ref EndPoint);
                serializer.SerializeValue(ref ShimmerUntil);
                serializer.SerializeValue(ref WhooshVariant);
            }

            public bool Equals(ScrapThrowNet other)
            {
                return Sequence == other.Sequence && Phase == other.Phase;
            }
        }

        /// <summary>
        /// Pairs an animator parameter hash with its declared type, so both can be stored together
        /// and read without looking them up by name.
        /// </summary>
        private struct CachedAnimatorParam
        {
            public int Hash;
            public AnimatorControllerParameterType Type;
        }
        /// <summary>
        /// A byte-backed enum with explicit values. Reordering the entries does not change their
        /// numbers, and every value fits a single byte.
        /// </summary>
        private enum ClawStage : byte
        {
            None = 0,
            Windup = 1,
            Contact = 2,
            Recovery = 3
        }
        /// <summary>
        /// The values are powers of two, so they combine: Player | Grabbable is 5, and
        /// HasFlag(Enemy) on that value is false.
        /// </summary>
        [Flags]
        private enum ColliderOwner : byte
        {
            None = 0,
            Player = 1,
            Enemy = 2,
            Grabbable = 4
        }
        private enum DiveStep : byte
        {
            Clear = 0,
            Victim = 1,
            Blocked = 2
        }
        /// <summary>
        /// Holds a live PlayerControllerB reference next to a numeric Slot and a start time.
        /// Copying the struct copies the reference, not the player.
        /// </summary>
        private struct GhostEmergenceWatch
        {
            public PlayerControllerB Target;
            public ulong Slot;
            public double Started;
        }
        /// <summary>
        /// Nests two WallPlan values and a GhostSurface by value. Assigning a GhostPlan copies all
        /// of them, and editing the copy leaves the source unchanged.
        /// </summary>
        private struct GhostPlan
        {
            public GhostPattern Pattern;
            public WallPlan Wall;
            public WallPlan ReturnWall;
            public bool HasReturn;
            public GhostSurface Departure;
            public Vector3 PassPoint;
            public bool OpenVanish;
            public bool Rear;
            public FaceTier PlannedTier;
            public bool Reveal;
        }
        private struct GhostSurface
        {
            public Vector3 Point;
            public Vector3 Normal;
            public Vector3 Landing;
            public float ViewAngle;
            public float Score;
            public bool Rear;
        }
        private struct HallwayCrossLine
        {
            public Vector3 Start;
            public Vector3 End;
            public Vector3 EntryWall;
            public Vector3 EntryNormal;
            public Vector3 ExitWall;
            public Vector3 ExitNormal;
            public float Line;
            public float Width;
            public bool EntryLeft;
        }
        private enum HauntBeatKind : byte
        {
            None = 0,
            Watcher = 1,
            OverShoulder = 2,
            WallArm = 3,
            Emergence = 4,
            FloorEmergence = 5,
            DoorwayFace = 6,
            HallwayCross = 7
        }
        /// <summary>
        /// Embeds a whole GhostPlan, a HallwayCrossLine and the timing struct by value. It is a
        /// large struct, and each assignment or pass by value copies all of it.
        /// </summary>
        private struct HauntBeatPlan
        {
            public HauntBeatKind Kind;
            public RevealBeat Beat;
            public float Need;
            public Vector3 Stand;
            public Vector3 ArmWall;
            public Vector3 ArmNormal;
            public GhostPlan Ghost;
            public HauntEmergenceTiming Timing;
            public HallwayCrossLine Line;
            public float CrossHop;
            public float CrossSeconds;
        }
        private struct HauntEmergenceTiming
        {
            public bool LandsSolid;
            public float Hop;
            public float Legs;
        }
        /// <summary>
        /// Byte-backed with fixed numbers from 0 to 4, so values stored as a byte map back to these
        /// entries.
        /// </summary>
        private enum LiftSettle : byte
        {
            None = 0,
            Grounded = 1,
            Handed = 2,
            Concealed = 3,
            // Read by LiftBodyFade's case for a thrown landing; no lift end here writes it.
            Throw = 4
        }
        private struct PhasePlan
        {
            public Vector3 Destination;
            public Vector3 ResumeDestination;
            public Vector3 EntryPoint;
            public Vector3 EntryNormal;
            public Vector3 ExitPoint;
            public Vector3 ExitNormal;
            public float Duration;
        }
        /// <summary>
        /// Count equals the number of reasons before it, 0 through 14. It can size a table indexed
        /// by a reason cast to int, so a new reason goes before Count and Count moves up by one.
        /// </summary>
        private enum PhaseReject : int
        {
            Throttled = 0,
            Disabled = 1,
            Busy = 2,
            Cooldown = 3,
            NoAnchor = 4,
            NoAgent = 5,
            NoTarget = 6,
            OutOfBand = 7,
            NoNavPoint = 8,
            DestinationTooFar = 9,
            TravelTooShort = 10,
            NoWall = 11,
            NoClearLanding = 12,
            PathNotWorse = 13,
            Started = 14,
            Count = 15
        }
        /// <summary>
        /// Int-backed with fixed values 0 to 4.
        /// </summary>
        private enum PhaseSource : int
        {
            Opportunistic = 0,
            Reposition = 1,
            Roam = 2,
            Flee = 3,
            Wall = 4
        }
        /// <summary>
        /// Holds a PlayerControllerB reference along with a launch point, distance and a
        /// PassengerDiveSettings copy, all carried together as one value.
        /// </summary>
        private struct PossessionDivePlan
        {
            public PlayerControllerB Victim;
            public Vector3 Launch;
            public bool Relocate;
            public float Distance;
            public PassengerDiveSettings Settings;
        }
        /// <summary>
        /// Like the dive plan, holds a target player reference plus copied settings and two
        /// durations in seconds.
        /// </summary>
        private struct RevealLungePlan
        {
            public PlayerControllerB Target;
            public Vector3 Start;
            public float HopSeconds;
            public float PlannedSeconds;
            public PassengerLungeSettings Settings;
        }
        /// <summary>
        /// Byte-backed with None as 0, so a default-initialized field reads as None.
        /// </summary>
        private enum ScrapPendingWork : byte
        {
            None = 0,
            Attach = 1,
            Settle = 2
        }
        private enum ScrapThrowMiss : byte
        {
            None = 0,
            Gate = 1,
            SearchNotDue = 2,
            NoItem = 3
        }
        /// <summary>
        /// None is 0, so a freshly defaulted stage is None; the other stages follow as 1 to 3.
        /// </summary>
        private enum ScrapThrowStage : byte
        {
            None = 0,
            Approach = 1,
            Holding = 2,
            Flight = 3
        }
        private enum Tactic : int
        {
            Direct = 0,
            Flank = 1,
            Stalk = 2,
            Ambush = 3,
            Withdraw = 4
        }
        /// <summary>
        /// Groups approach, entry, landing, exit and target points with the entry and exit normals,
        /// plus a ulong target id and a hidden flag.
        /// </summary>
        private struct WallPlan
        {
            public bool AmbientHidden;
            public Vector3 Approach;
            public Vector3 Entry;
            public Vector3 EntryNormal;
            public Vector3 Landing;
            public Vector3 Exit;
            public Vector3 ExitNormal;
            public Vector3 Target;
            public ulong TargetId;
        }
        /// <summary>
        /// One candidate stand point with its cost, distance, source and an on-screen flag, kept
        /// together as a single value.
        /// </summary>
        private struct WatcherPick
        {
            public Vector3 Stand;
            public float Cost;
            public float Distance;
            public WatcherStandSource Source;
            public bool OnScreen;
        }
    }
    /// <summary>
    /// Readonly struct: the constructor sets all four fields once, and nothing can change them
    /// afterwards.
    /// </summary>
    internal readonly struct PassengerPossessionImpact
    {
        public readonly ulong VictimClientId;
        public readonly Vector3 Origin;
        public readonly Vector3 Point;
        public readonly double ImpactTime;

        public PassengerPossessionImpact(ulong victimClientId, Vector3 origin, Vector3 point, double impactTime)
        {
            VictimClientId = victimClientId;
            Origin = origin;
            Point = point;
            ImpactTime = impactTime;
        }
    }
    /// <summary>
    /// Fades a Light quadratically from a peak to zero over a lifetime, then destroys the whole
    /// GameObject it sits on, not just this component.
    /// </summary>
    internal sealed class PoltergeistPhaseEffect : MonoBehaviour
    {
        private Light _light;
        private float _peakIntensity;
        private float _elapsed;
        /// <summary>
        /// Defaults to one second, so a component added without Attach still fades and
        /// self-destructs.
        /// </summary>
        private float _lifetime = 1f;

        /// <summary>
        /// A null effect returns without doing anything. Calling Attach again on the same object
        /// resets _elapsed, which restarts the fade from the new peak.
        /// </summary>
        internal static void Attach(GameObject effect, Light light, float peakIntensity, float lifetime)
        {
            if (effect == null)
            {
                return;
            }
            // Reuses a component already on the object rather than stacking a second one whose
            // Update would also run.
            PoltergeistPhaseEffect component = effect.GetComponent<PoltergeistPhaseEffect>() ?? effect.AddComponent<PoltergeistPhaseEffect>();
            component._light = light;
            component._peakIntensity = Mathf.Max(0f, peakIntensity);
            // Negative peaks become 0. Lifetimes below 0.05 seconds are raised to 0.05, which
            // keeps the division in Update away from zero.
            component._lifetime = Mathf.Max(0.05f, lifetime);
            component._elapsed = 0f;
            // Sets the light at once so it shows at peak on this frame, before the first Update. A
            // peak of 0 leaves the light disabled.
            if (light != null)
            {
                light.intensity = component._peakIntensity;
                light.enabled = component._peakIntensity > 0f;
            }
        }
        /// <summary>
        /// Advances the timer even when _light is null, so the object is still destroyed on
        /// schedule.
        /// </summary>
        private void Update()
        {
            _elapsed += Time.deltaTime;
            if (_light != null)
            {
                // Worked example: peak 4, lifetime 1, elapsed 0.5 gives progress 0.5, falloff 0.5
                // and intensity 4 × 0.25 = 1. Clamp01 stops progress at 1, so overshooting the
                // lifetime gives 0 and never a negative intensity.
                float progress = Mathf.Clamp01(_elapsed / _lifetime);
                float falloff = 1f - progress;
                _light.intensity = _peakIntensity * falloff * falloff;
                // Below 0.01 the light is switched off rather than left on at a near-zero
                // intensity.
                _light.enabled = _light.intensity > 0.01f;
            }
            // Destroy takes effect at the end of this frame. The light set above therefore holds
            // its final, near-zero value until the object is removed.
            if (_elapsed >= _lifetime)
            {
                UnityEngine.Object.Destroy(base.gameObject);
            }
        }
    }
}
