/*
 * Answers one robot's search questions with Unity NavMesh and physics queries. It finds which
 * prebuilt area is nearest, whether a spot can be snapped to and stood on, how long a NavMesh path
 * is, which directions are walled, which nearby colliders could serve as cover, and whether a line
 * is clear. Area data comes from Type05LevelFacts, so area indices mean whatever the current build
 * holds. Reusable buffers live on the instance, and Fits and Covers write into the same collider
 * buffer, so each call overwrites the previous one's results.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

internal sealed class Type05SearchWorld : IType05SearchWorld
{
    const float FitLift = 0.2f;
    const float FitHalfHeight = 1.0254f;
    const float FallbackBakeRadius = 0.35f;
    const int ColliderCapacity = 256;
    const int InitialCornerCapacity = 64;
    const float Diagonal = 0.70710677f;
    /// <summary>
    /// Eight horizontal unit directions, clockwise from +Z in 45-degree steps, where each index is
    /// that direction's bit in HideRays.
    /// </summary>
    static readonly Vector3[] SideRays =
    {
        new(0f, 0f, 1f), new(Diagonal, 0f, Diagonal), new(1f, 0f, 0f), new(Diagonal, 0f, -Diagonal),
        new(0f, 0f, -1f), new(-Diagonal, 0f, -Diagonal), new(-1f, 0f, 0f), new(-Diagonal, 0f, Diagonal),
    };

    readonly NavMeshAgent _agent;
    readonly Transform _root;
    readonly Vector3 _fitExtents;
    readonly int _solid;
    readonly NavMeshPath _path = new();
    /// <summary>
    /// Scratch space shared by Covers and Fits. Non-alloc overlap queries return at most
    /// ColliderCapacity colliders.
    /// </summary>
    readonly Collider[] _colliders = new Collider[ColliderCapacity];
    readonly float[] _coverSqr = new float[ColliderCapacity];
    readonly int[] _coverOrder = new int[ColliderCapacity];
    Vector3[] _corners = new Vector3[InitialCornerCapacity];

    internal Type05SearchWorld(NavMeshAgent agent, ulong robotId)
    {
        _agent = agent;
        _root = agent.transform;
        _solid = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var settings = NavMesh.GetSettingsByID(agent.agentTypeID);
        var settingsMatch = settings.agentTypeID == agent.agentTypeID;
        // settingsMatch tells FitHalfWidth whether the bake radius was really read for this agent
        // type.
        var halfWidth = Type05SearchPlan.FitHalfWidth(settings.agentRadius, settingsMatch);
        // The fit box spans FitLift up to FitLift plus twice FitHalfHeight above the spot, which
        // is 0.2 to 2.2508 m.
        _fitExtents = new Vector3(halfWidth, FitHalfHeight, halfWidth);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search fit robot {robotId}: half width {halfWidth:F3} m (bake {(settingsMatch ? settings.agentRadius : FallbackBakeRadius):F3} m {(settingsMatch ? "read" : "fallback")}), box {FitLift:F3}..{FitLift + FitHalfHeight + FitHalfHeight:F3} m"));
    }

    public int NearestArea(Type05Point point, float radius, float maxRise)
    {
        var at = ToVector(point);
        var reach = radius * radius;
        var best = float.PositiveInfinity;
        var chosen = -1;
        for (var i = 0; i < Type05LevelFacts.AreaCount; i++)
        {
            var area = Type05LevelFacts.AreaPoint(i);
            // The negated test also rejects a rise exactly equal to maxRise and any NaN height.
            if (!(Mathf.Abs(area.y - at.y) < maxRise)) continue;
            var distance = (area - at).sqrMagnitude;
            // Ties keep the earlier index, so node areas, which hold the low indices, win over
            // doorway areas at equal distance.
            if (distance > reach || distance >= best) continue;
            best = distance;
            chosen = i;
        }
        return chosen;
    }

    public Type05Point AreaPoint(int area) => ToPoint(Type05LevelFacts.AreaPoint(area));

    public int Neighbours(int area, int[] into) => Type05LevelFacts.Neighbours(area, into);

    // The controller's system-of-record test: the robot's actual query and reach, the finite
    // measured rise, and a box of the robot's own posture and size standing there.
    public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise,
        out Type05Point snapped)
    {
        snapped = default;
        var from = ToVector(wanted);
        if (!NavMesh.SamplePosition(from, out var hit, radius, _agent.areaMask)) return Type05LeadReject.NoSnap;
        var at = hit.position;
        // A snap that moves too far, or climbs or drops too much, is reported as NoSnap, the same
        // as no snap at all.
        if (Vector3.Distance(from, at) > maxShift || Mathf.Abs(at.y - from.y) > maxRise) return Type05LeadReject.NoSnap;
        if (!Fits(at)) return Type05LeadReject.NoFit;
        snapped = ToPoint(at);
        return Type05LeadReject.None;
    }

    // The controller's measure, verbatim: sample both ends tightly, then CalculatePath with the
    // robot's own mask.
    public bool PathLength(Type05Point from, Type05Point to, out float metres)
    {
        metres = 0f;
        var mask = _agent.areaMask;
        var snap = Type05BodyTuning.Metres(Type05LevelFacts.SnapUnits);
        if (!NavMesh.SamplePosition(ToVector(from), out var a, snap, mask)
            || !NavMesh.SamplePosition(ToVector(to), out var b, snap, mask)
            || !NavMesh.CalculatePath(a.position, b.position, mask, _path)
            || _path.status != NavMeshPathStatus.PathComplete) return false;
        var count = _path.GetCornersNonAlloc(_corners);
        // A full buffer may mean corners were cut off, so the buffer doubles and the query repeats
        // until it comes back short. Example: 64 corners in a 64 slot buffer means a retry with
        // 128.
        while (count == _corners.Length)
        {
            _corners = new Vector3[_corners.Length * 2];
            count = _path.GetCornersNonAlloc(_corners);
        }
        for (var i = 1; i < count; i++) metres += Vector3.Distance(_corners[i - 1], _corners[i]);
        return true;
    }

    public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength)
    {
        var at = ToVector(point);
        var side = at + Vector3.up * sideHeight;
        var blocked = 0;
        for (var i = 0; i < SideRays.Length; i++)
            if (Physics.Raycast(side, SideRays[i], sideLength, _solid, QueryTriggerInteraction.Ignore))
                blocked |= 1 << i;
        if (Physics.Raycast(at + Vector3.up * upStart, Vector3.up, upLength, _solid, QueryTriggerInteraction.Ignore))
            blocked |= 1 << SideRays.Length;
        return blocked;
    }

    public int Covers(Type05Point origin, float radius, Type05Cover[] into)
    {
        var at = ToVector(origin);
        var radius2 = radius * radius;
        var found = Physics.OverlapSphereNonAlloc(at, radius, _colliders, _solid, QueryTriggerInteraction.Ignore);
        var usable = 0;
        for (var i = 0; i < found; i++)
        {
            var collider = _colliders[i];
            var distance = (collider.bounds.center - at).sqrMagnitude;
            // The overlap admits colliders whose bounds only touch the sphere. Only those whose
            // bounds centre lies within radius and that NotCover accepts are kept.
            if (distance > radius2 || NotCover(collider)) continue;
            var at2 = usable++;
            // Insertion sort on squared centre distance puts the nearest cover first, and
            // _coverOrder maps back into _colliders.
            while (at2 > 0 && _coverSqr[at2 - 1] > distance)
            {
                _coverSqr[at2] = _coverSqr[at2 - 1]; _coverOrder[at2] = _coverOrder[at2 - 1]; at2--;
            }
            _coverSqr[at2] = distance; _coverOrder[at2] = i;
        }
        // Extra covers beyond the caller's array are dropped, and the nearest ones are kept.
        var count = Mathf.Min(usable, into.Length);
        for (var i = 0; i < count; i++)
        {
            var collider = _colliders[_coverOrder[i]];
            var bounds = collider.bounds;
            var extents = bounds.extents;
            into[i] = new Type05Cover(collider.GetInstanceID(), ToPoint(bounds.center),
                extents.x, extents.y, extents.z);
        }
        return count;
    }

    public bool Clear(Type05Point from, Type05Point to)
        => !Physics.Linecast(ToVector(from), ToVector(to), _solid, QueryTriggerInteraction.Ignore);

    // The placement pass's standability test: the robot's own box standing on the staged area.
    bool Fits(Vector3 spot)
    {
        // The box centre sits FitLift plus the half height above the spot, so the box starts just
        // above the floor.
        var found = Physics.OverlapBoxNonAlloc(spot + Vector3.up * (FitLift + _fitExtents.y),
            _fitExtents, _colliders, Quaternion.identity, _solid, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i++)
            if (!_colliders[i].transform.IsChildOf(_root)) return false;
        return true;
    }

    /// <summary>
    /// Excludes the robot itself, players, enemies and grabbable items, so only level geometry
    /// counts as cover.
    /// </summary>
    bool NotCover(Collider collider)
        => collider.transform.IsChildOf(_root)
           || collider.GetComponentInParent<PlayerControllerB>() != null
           || collider.GetComponentInParent<EnemyAI>() != null
           || collider.GetComponentInParent<GrabbableObject>() != null;

    static Type05Point ToPoint(Vector3 position) => new(position.x, position.y, position.z);
    static Vector3 ToVector(Type05Point point) => new(point.X, point.Y, point.Z);
}
