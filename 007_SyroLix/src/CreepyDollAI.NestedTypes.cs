/*
 * Defines the doll enemy's nested helper types. The network value structs (shared settings, look
 * target, peek state, execution state, locomotion) each pair a fixed-order NetworkSerialize with a
 * field-by-field Equals. WatchedProbe answers range, frustum and line-of-sight questions about a
 * player's head, chest and hips from camera data that the caller fills in.
 * ServerExecutionAnchorProbe runs NavMesh and physics queries into reused buffers, using the
 * victim and layer mask stored by Bind. Shared settings are built from the local config, then
 * clamped by Sanitized, so every tuning value is finite and each speed maximum is at least its
 * minimum.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        private struct HushdollSharedSettings : INetworkSerializable, IEquatable<HushdollSharedSettings>
        {
            private const float DefaultCatchBackAngle = 90f;
            private const float DefaultContactRange = 2.15f;
            private const float DefaultAttackCooldown = 2.4f;

            /// <summary>
            /// FromLocalConfig never sets this, so it stays false there. It is still serialized and
            /// compared like the tuning values.
            /// </summary>
            public bool Published;
            public float WalkSpeedMin;
            public float WalkSpeedMax;
            public float WalkRampSeconds;
            public float CrawlSpeedMin;
            public float CrawlSpeedMax;
            public float CrawlRampSeconds;
            public float CatchBackAngle;
            public float ContactRange;
            public float AttackCooldown;

            /// <summary>
            /// Builds a new HushdollSpeedRamps from the six speed fields on every read, passing
            /// walk min, max and ramp, then crawl min, max and ramp.
            /// </summary>
            public HushdollSpeedRamps SpeedRamps => new(
                WalkSpeedMin,
                WalkSpeedMax,
                WalkRampSeconds,
                CrawlSpeedMin,
                CrawlSpeedMax,
                CrawlRampSeconds);

            /// <summary>
            /// A missing config, or a missing entry in it, falls back to the literal default, and
            /// Sanitized then clamps the result. With no config at all, walk speed ramps 0.6 to 3
            /// and crawl speed 2.5 to 6.5 over 8 seconds.
            /// </summary>
            public static HushdollSharedSettings FromLocalConfig()
            {
                CreepyDollConfig config = Plugin.ModConfig;
                return new HushdollSharedSettings
                {
                    WalkSpeedMin = config?.WalkSpeedMin?.Value ?? 0.6f,
                    WalkSpeedMax = config?.WalkSpeedMax?.Value ?? 3f,
                    WalkRampSeconds = config?.WalkRampSeconds?.Value ?? CreepyDollConfig.DefaultWalkRampSeconds,
                    CrawlSpeedMin = config?.CrawlSpeedMin?.Value ?? 2.5f,
                    CrawlSpeedMax = config?.CrawlSpeedMax?.Value ?? 6.5f,
                    CrawlRampSeconds = config?.CrawlRampSeconds?.Value ?? 8f,
                    CatchBackAngle = config?.CatchBackAngle?.Value ?? DefaultCatchBackAngle,
                    ContactRange = config?.ContactRange?.Value ?? DefaultContactRange,
                    AttackCooldown = config?.AttackCooldown?.Value ?? DefaultAttackCooldown,
                }.Sanitized();
            }

            /// <summary>
            /// Works on a copy because the struct is a value type, so the instance it is called on
            /// is left unchanged and Published carries over untouched. The result keeps each value
            /// finite and inside its range, with each maximum at least its minimum.
            /// </summary>
            public HushdollSharedSettings Sanitized()
            {
                HushdollSharedSettings settings = this;
                // The fallback equals the floor here, so a non-finite walk minimum becomes 0.6,
                // the slowest allowed walk.
                settings.WalkSpeedMin = Sanitize(WalkSpeedMin, 0.6f,
                    0.6f, 3f);
                // Reads the already sanitized minimum, so min 2.8 with max 1.0 gives Max(2.8,
                // Clamp(1.0, 0.6, 3)) = 2.8 rather than an inverted range.
                settings.WalkSpeedMax = Mathf.Max(settings.WalkSpeedMin, Sanitize(WalkSpeedMax,
                    3f, 0.6f, 3f));
                settings.WalkRampSeconds = Sanitize(WalkRampSeconds, CreepyDollConfig.DefaultWalkRampSeconds,
                    CreepyDollConfig.RampSecondsFloor, CreepyDollConfig.WalkRampSecondsCeiling);
                settings.CrawlSpeedMin = Sanitize(CrawlSpeedMin, 2.5f,
                    2.5f, 6.5f);
                // Same ordering rule as the walk speeds: a crawl minimum of 5 with a configured
                // maximum of 3 ends with both at 5.
                settings.CrawlSpeedMax = Mathf.Max(settings.CrawlSpeedMin, Sanitize(CrawlSpeedMax,
                    6.5f, 2.5f, 6.5f));
                // Crawl ramp shares the floor constant with the walk ramp but has its own literal
                // ceiling of 60.
                settings.CrawlRampSeconds = Sanitize(CrawlRampSeconds, 8f,
                    CreepyDollConfig.RampSecondsFloor, 60f);
                settings.CatchBackAngle = Sanitize(CatchBackAngle, DefaultCatchBackAngle,
                    0f, 180f);
                settings.ContactRange = Sanitize(ContactRange, DefaultContactRange,
                    0.5f, 5f);
                settings.AttackCooldown = Sanitize(AttackCooldown, DefaultAttackCooldown,
                    0.1f, 30f);
                return settings;
            }

            /// <summary>
            /// Replaces any value that HushdollPerception.IsFinite rejects with the fallback before
            /// clamping. A NaN contact range becomes 2.15, while a finite 10 is clamped to 5.
            /// </summary>
            private static float Sanitize(float value, float fallback, float minimum, float maximum)
            {
                return Mathf.Clamp(HushdollPerception.IsFinite(value) ? value : fallback, minimum, maximum);
            }

            /// <summary>
            /// Netcode calls this same method to both write and read, so the field order is the
            /// wire format. A new field has to be added here and in Equals, in the same position on
            /// every peer.
            /// </summary>
            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Published);
                serializer.SerializeValue(ref WalkSpeedMin);
                serializer.SerializeValue(ref WalkSpeedMax);
                serializer.SerializeValue(ref WalkRampSeconds);
                serializer.SerializeValue(ref CrawlSpeedMin);
                serializer.SerializeValue(ref CrawlSpeedMax);
                serializer.SerializeValue(ref CrawlRampSeconds);
                serializer.SerializeValue(ref CatchBackAngle);
                serializer.SerializeValue(ref ContactRange);
                serializer.SerializeValue(ref AttackCooldown);
            }

            /// <summary>
            /// Floats are compared with exact ==, so any change in value counts as a difference.
            /// </summary>
            public bool Equals(HushdollSharedSettings other)
            {
                return Published == other.Published
                    && WalkSpeedMin == other.WalkSpeedMin
                    && WalkSpeedMax == other.WalkSpeedMax
                    && WalkRampSeconds == other.WalkRampSeconds
                    && CrawlSpeedMin == other.CrawlSpeedMin
                    && CrawlSpeedMax == other.CrawlSpeedMax
                    && CrawlRampSeconds == other.CrawlRampSeconds
                    && CatchBackAngle == other.CatchBackAngle
                    && ContactRange == other.ContactRange
                    && AttackCooldown == other.AttackCooldown;
            }
        }

        /// <summary>Visual gaze target.</summary>
        private struct HushdollLookTarget : INetworkSerializable, IEquatable<HushdollLookTarget>
        {
            /// <summary>
            /// Kind and ClientId are copied and compared as raw numbers; their meaning is decided
            /// by the code that fills them in.
            /// </summary>
            public byte Kind;
            public ulong ClientId;
            public Vector3 Point;
            /// <summary>
            /// Because SnapEpoch takes part in Equals, changing only this counter makes an
            /// otherwise identical target compare unequal.
            /// </summary>
            public int SnapEpoch;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Kind);
                serializer.SerializeValue(ref ClientId);
                serializer.SerializeValue(ref Point);
                serializer.SerializeValue(ref SnapEpoch);
            }

            public bool Equals(HushdollLookTarget other)
            {
                return Kind == other.Kind && ClientId == other.ClientId
                    && Point == other.Point && SnapEpoch == other.SnapEpoch;
            }
        }

        /// <summary>Narrow-crawl phase plus the chosen wall edge point and body lean.</summary>
        private struct HushdollPeekState : INetworkSerializable, IEquatable<HushdollPeekState>
        {
            /// <summary>
            /// Phase is a raw byte; Equals and serialization treat it like the other fields, with
            /// no range check.
            /// </summary>
            public byte Phase;
            public Vector3 Point;
            public float LeanPitchDegrees;
            public float LeanRollDegrees;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Phase);
                serializer.SerializeValue(ref Point);
                serializer.SerializeValue(ref LeanPitchDegrees);
                serializer.SerializeValue(ref LeanRollDegrees);
            }

            /// <summary>
            /// Exact float equality, so any change in lean or point yields a new value.
            /// </summary>
            public bool Equals(HushdollPeekState other)
            {
                return Phase == other.Phase && Point == other.Point
                    && LeanPitchDegrees == other.LeanPitchDegrees
                    && LeanRollDegrees == other.LeanRollDegrees;
            }
        }

        /// <summary>Structured frustum/range/LOS queries for the player-watch observation table.</summary>
        private struct WatchedProbe : IWatchedPointProbe
        {
            /// <summary>
            /// Used for line-of-sight queries. The remaining fields are filled in by the caller for
            /// one player and camera before the probe is queried.
            /// </summary>
            public CreepyDollAI Doll;
            public Vector3 Head;
            public Vector3 Chest;
            public Vector3 Hips;
            /// <summary>
            /// Squared, so OnScreen can compare against sqrMagnitude without a square root.
            /// </summary>
            public float RangeSqr;
            public Vector3 CameraPosition;
            public Quaternion WorldToCamera;
            public ViewFrustum Frustum;
            public Transform PlayerRoot;

            /// <summary>
            /// Any value other than Head or Chest maps to Hips.
            /// </summary>
            public Vector3 Point(WatchedPoint point)
            {
                return point switch
                {
                    WatchedPoint.Head => Head,
                    WatchedPoint.Chest => Chest,
                    _ => Hips,
                };
            }

            /// <summary>
            /// Rejects by distance first, which is the cheaper test. For example, RangeSqr 400 with
            /// a point 25 units away gives 625 &gt; 400, so it returns false. Otherwise the
            /// camera-relative offset is rotated by WorldToCamera into view space before the
            /// frustum test, so WorldToCamera must hold only the rotation; the translation was
            /// already removed by subtracting CameraPosition.
            /// </summary>
            public bool OnScreen(WatchedPoint point)
            {
                Vector3 world = Point(point) - CameraPosition;
                if (world.sqrMagnitude > RangeSqr)
                {
                    return false;
                }
                Vector3 view = WorldToCamera * world;
                return Frustum.Contains(view.x, view.y, view.z);
            }

            /// <summary>
            /// A point within 0.05 of the camera counts as visible. This also avoids normalizing by
            /// a near-zero distance. Otherwise the unit direction, the distance and PlayerRoot are
            /// passed to the doll's HasClearLineOfSight.
            /// </summary>
            public bool LineOfSightClear(WatchedPoint point)
            {
                Vector3 direction = Point(point) - CameraPosition;
                float distance = direction.magnitude;
                return distance <= 0.05f || Doll.HasClearLineOfSight(
                    CameraPosition, direction / distance, distance, PlayerRoot);
            }
        }

        /// <summary>
        /// Ascending order for raycast hits by distance, as a shared stateless singleton so sorting allocates
        /// no closure.
        /// </summary>
        private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
        {
            /// <summary>
            /// Stateless, so one shared instance serves every sort.
            /// </summary>
            internal static readonly RaycastHitDistanceComparer Instance = new();

            /// <summary>
            /// Hits at equal distance return 0, so this comparer leaves their relative order
            /// undefined.
            /// </summary>
            public int Compare(RaycastHit x, RaycastHit y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }

        /// <summary>Shared stamped execution attempt.</summary>
        private struct HushdollExecutionState : INetworkSerializable, IEquatable<HushdollExecutionState>
        {
            public byte Kind;
            /// <summary>
            /// Stored as a byte, so it only holds 0 to 255.
            /// </summary>
            public byte Serial;
            public ulong VictimClientId;
            public Vector3 Anchor;
            public float AnchorYaw;
            public float Distance;
            /// <summary>
            /// A double, like Netcode server time, so a long session does not lose the precision a
            /// float would.
            /// </summary>
            public double StartServerTime;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Kind);
                serializer.SerializeValue(ref Serial);
                serializer.SerializeValue(ref VictimClientId);
                serializer.SerializeValue(ref Anchor);
                serializer.SerializeValue(ref AnchorYaw);
                serializer.SerializeValue(ref Distance);
                serializer.SerializeValue(ref StartServerTime);
            }

            public bool Equals(HushdollExecutionState other)
            {
                return Kind == other.Kind && Serial == other.Serial
                    && VictimClientId == other.VictimClientId && Anchor == other.Anchor
                    && AnchorYaw == other.AnchorYaw && Distance == other.Distance
                    && StartServerTime == other.StartServerTime;
            }
        }

        /// <summary>
        /// Server-side placement gate for the execution anchor: NavMesh projection plus bounded collider
        /// clearance and sight queries.
        /// </summary>
        private sealed class ServerExecutionAnchorProbe : IExecutionAnchorProbe
        {
            /// <summary>
            /// Queries are limited by the fixed buffers of 32 overlaps and 16 hits. A full buffer
            /// is treated as blocked, because the results may have been cut off.
            /// </summary>
            private readonly CreepyDollAI _doll;
            private readonly Collider[] _overlaps = new Collider[32];
            private readonly RaycastHit[] _hits = new RaycastHit[16];
            private PlayerControllerB _victim;
            private int _mask;

            internal ServerExecutionAnchorProbe(CreepyDollAI doll)
            {
                _doll = doll;
            }

            /// <summary>
            /// True only when the last TryProjectAnchor had its NavMesh raycast stopped at an edge.
            /// Bind also resets it.
            /// </summary>
            internal bool Clamped { get; private set; }

            /// <summary>
            /// Call this before any query: every physics call filters by this mask, and Blocks
            /// ignores colliders under this victim.
            /// </summary>
            internal void Bind(PlayerControllerB victim, int mask)
            {
                _victim = victim;
                _mask = mask;
                Clamped = false;
            }

            /// <summary>
            /// Clears only the victim; the mask and Clamped keep their values. Until the next Bind,
            /// VictimClear returns false and the victim's colliders count as blockers.
            /// </summary>
            internal void Release()
            {
                _victim = null;
            }

            /// <summary>
            /// Builds a capsule from the victim's CharacterController scaled by lossyScale, with
            /// the radius shrunk by 0.05 and the bottom raised 0.3 above the feet. For radius 0.4,
            /// height 2 and unit scale: radius 0.35, halfHeight 1, and sphere centres at -0.35 and
            /// +0.6 from the centre, so the capsule spans -0.7 to +0.95.
            /// </summary>
            public bool VictimClear()
            {
                CharacterController controller = _victim != null ? _victim.thisController : null;
                if (controller == null)
                {
                    return false;
                }

                Transform victim = controller.transform;
                Vector3 scale = victim.lossyScale;
                float baseRadius = controller.radius
                    * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float halfHeight = Mathf.Max(baseRadius, controller.height
                    * Mathf.Abs(scale.y) * 0.5f);
                float radius = Mathf.Max(0.01f, baseRadius - 0.05f);
                Vector3 up = victim.up;
                Vector3 center = victim.TransformPoint(controller.center);
                Vector3 start = center + up * (0.3f + radius - halfHeight);
                Vector3 end = center + up * (halfHeight - 0.05f - radius);
                // For a very short controller the shrunk ends would cross, so the capsule
                // collapses to a single sphere at start.
                if (Vector3.Dot(end - start, up) < 0f)
                {
                    end = start;
                }
                int count = Physics.OverlapCapsuleNonAlloc(
                    start, end, radius, _overlaps, _mask, QueryTriggerInteraction.Ignore);
                return OverlapsClear(count);
            }

            /// <summary>
            /// Only x and z are used. The point is sampled within 2 units at the agent's height and
            /// fails if no NavMesh is near. A NavMesh raycast from the agent's nextPosition then
            /// pulls the anchor back to the first edge it hits.
            /// </summary>
            public bool TryProjectAnchor(float x, float z, out float anchorX, out float anchorY, out float anchorZ)
            {
                anchorX = anchorY = anchorZ = 0f;
                Clamped = false;

                NavMeshAgent agent = _doll.agent;
                Vector3 origin = agent.nextPosition;
                Vector3 desired = new(x, origin.y, z);
                if (!NavMesh.SamplePosition(desired, out NavMeshHit sample, 2f, agent.areaMask))
                {
                    return false;
                }

                // Keeps the requested x and z and takes only the height from the sample, so the
                // raycast target is the requested column at NavMesh height.
                desired.y = sample.position.y;
                Clamped = NavMesh.Raycast(origin, desired, out NavMeshHit bound, agent.areaMask);
                Vector3 anchor = Clamped ? bound.position : desired;
                anchorX = anchor.x;
                anchorY = anchor.y;
                anchorZ = anchor.z;
                return true;
            }

            /// <summary>
            /// The capsule's sphere centres sit 0.75 and 2.3 above the point with radius 0.3. It
            /// covers 0.45 to 2.6 above the anchor, so the floor directly beneath is outside the
            /// test.
            /// </summary>
            public bool BodyClear(float x, float y, float z)
            {
                Vector3 center = new(x, y, z);
                int count = Physics.OverlapCapsuleNonAlloc(
                    center + (Vector3.up * 0.75f), center + (Vector3.up * 2.3f),
                    0.3f, _overlaps, _mask, QueryTriggerInteraction.Ignore);
                return OverlapsClear(count);
            }

            public bool LensClear(float x, float y, float z)
            {
                // A tiny sphere of radius 0.07 at the point, checking that the point itself is not
                // inside geometry.
                int count = Physics.OverlapSphereNonAlloc(
                    new Vector3(x, y, z), 0.07f, _overlaps, _mask, QueryTriggerInteraction.Ignore);
                return OverlapsClear(count);
            }

            /// <summary>
            /// Sphere-casts with radius 0.07 but stops 0.3 short of the target, so colliders at the
            /// target end are not hit. From (0,1,0) to (0,1,5) the cast covers 4.7. Targets 0.3 or
            /// closer return false, which also avoids a zero-length direction.
            /// </summary>
            public bool SightClear(float fromX, float fromY, float fromZ, float toX, float toY, float toZ)
            {
                Vector3 origin = new(fromX, fromY, fromZ);
                Vector3 deltaTotal = new(toX - fromX, toY - fromY, toZ - fromZ);
                float total = deltaTotal.magnitude;
                float distance = total - 0.3f;
                if (distance <= 0f)
                {
                    return false;
                }

                int count = Physics.SphereCastNonAlloc(origin, 0.07f, deltaTotal / total,
                    _hits, distance, _mask, QueryTriggerInteraction.Ignore);
                // A full hit buffer may hide further hits, so it counts as blocked.
                if (count >= _hits.Length)
                {
                    return false;
                }

                for (int index = 0; index < count; index++)
                {
                    if (Blocks(_hits[index].collider))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Only the first count entries are valid; older entries further along the shared
            /// buffer are left over from earlier queries.
            /// </summary>
            private bool OverlapsClear(int count)
            {
                if (count >= _overlaps.Length)
                {
                    return false;
                }

                for (int index = 0; index < count; index++)
                {
                    if (Blocks(_overlaps[index]))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Null entries never block. Colliders in the doll's hierarchy, or in the bound
            /// victim's, are ignored, so only other geometry counts.
            /// </summary>
            private bool Blocks(Collider collider)
            {
                if (collider == null)
                {
                    return false;
                }

                Transform transform = collider.transform;
                return !transform.IsChildOf(_doll.transform)
                    && (_victim == null || !transform.IsChildOf(_victim.transform));
            }
        }

        /// <summary>Networked locomotion snapshot.</summary>
        private struct HushdollLocomotionState : INetworkSerializable,
            IEquatable<HushdollLocomotionState>
        {
            /// <summary>
            /// Fields mirror LocomotionSnapshot one for one. FromSnapshot and ToSnapshot copy all
            /// five, so a new field needs adding in both and in serialization and equality.
            /// </summary>
            public byte SpeedSteps;
            public bool Low;
            public byte TurnSerial;
            public bool TurnClockwise;
            public bool Dark;

            public static HushdollLocomotionState FromSnapshot(LocomotionSnapshot snapshot)
            {
                return new HushdollLocomotionState
                {
                    SpeedSteps = snapshot.SpeedSteps,
                    Low = snapshot.Low,
                    TurnSerial = snapshot.TurnSerial,
                    TurnClockwise = snapshot.TurnClockwise,
                    Dark = snapshot.Dark,
                };
            }

            public LocomotionSnapshot ToSnapshot()
            {
                return new LocomotionSnapshot
                {
                    SpeedSteps = SpeedSteps,
                    Low = Low,
                    TurnSerial = TurnSerial,
                    TurnClockwise = TurnClockwise,
                    Dark = Dark,
                };
            }

            /// <summary>
            /// Field order here is the wire format and must stay the same on every peer.
            /// </summary>
            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref SpeedSteps);
                serializer.SerializeValue(ref Low);
                serializer.SerializeValue(ref TurnSerial);
                serializer.SerializeValue(ref TurnClockwise);
                serializer.SerializeValue(ref Dark);
            }

            public bool Equals(HushdollLocomotionState other)
            {
                return SpeedSteps == other.SpeedSteps && Low == other.Low
                    && TurnSerial == other.TurnSerial && TurnClockwise == other.TurnClockwise
                    && Dark == other.Dark;
            }
        }
    }
}
