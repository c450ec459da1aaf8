/*
 * Models a player's body as a capsule for Unity physics queries, and uses that capsule to plan the
 * arc of a throw. Type05PlayerCapsule takes its radius from the player's CharacterController, its
 * height from the live controller for the local player or from fixed standing or crouching sizes
 * for others, and its layer mask from the collision matrix, cached per layer. Type05ThrowLane.Plan
 * first frees the start point, sets it onto a step and caps the lift under a roof. It then sizes a
 * launch through Type05ThrowRules, simulates the arc with capsule sweeps, and shortens once if the
 * landing leaves too little room. Planned tells the caller whether the lane is usable.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace BrataVex;

internal readonly struct Type05PlayerCapsule
{
    const float CrouchHeight = 1.5f;
    const float CrouchCentre = 0.72f;
    const float StandHeight = 2.5f;
    const float StandCentre = 1.28f;
    const float MinSweep = 0.0001f;

    public readonly float Radius;
    public readonly int Mask;
    public readonly float Bottom;
    public readonly float Top;

    Type05PlayerCapsule(float radius, float height, float centre, int mask)
    {
        Radius = radius;
        // Bottom and Top are the heights of the end-sphere centres above the root. Standing with
        // radius 0.4 gives Bottom 1.28 - 1.25 + 0.4 = 0.43 and Top 1.28 + 1.25 - 0.4 = 2.13.
        // Clamping Top to Bottom turns a body shorter than its diameter into a sphere.
        Bottom = centre - height * 0.5f + radius;
        Top = Mathf.Max(Bottom, centre + height * 0.5f - radius);
        Mask = mask;
    }

    public static Type05PlayerCapsule Of(PlayerControllerB player)
    {
        CharacterController controller = player.thisController;
        int mask = MaskOf(player);
        // The local player's live controller height and centre are used; other players get the
        // fixed stand or crouch sizes, chosen by isCrouching.
        if (Type05VictimHold.IsLocal(player))
            return new Type05PlayerCapsule(
                controller.radius, controller.height, controller.center.y, mask);
        if (!player.isCrouching)
            return new Type05PlayerCapsule(controller.radius, StandHeight, StandCentre, mask);
        return new Type05PlayerCapsule(controller.radius, CrouchHeight, CrouchCentre, mask);
    }

    // The playing capsule above, standing.
    public static Type05PlayerCapsule Standing(PlayerControllerB player) =>
        new(player.thisController.radius, StandHeight, StandCentre, MaskOf(player));

    public bool Blocked(Vector3 root)
    {
        Vector3 up = Vector3.up;
        // Trigger colliders are ignored; any overlap with a collider on a masked layer counts as
        // blocked.
        return Physics.CheckCapsule(
            root + up * Bottom,
            root + up * Top,
            Radius,
            Mask,
            QueryTriggerInteraction.Ignore);
    }

    public bool Sweep(Vector3 from, Vector3 to, out RaycastHit hit)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        // Very short moves report no hit, which also keeps the division by distance below away
        // from zero.
        if (distance < MinSweep)
        {
            hit = default;
            return false;
        }
        return Cast(from, delta / distance, distance, out hit);
    }

    public bool Cast(Vector3 root, Vector3 direction, float distance, out RaycastHit hit)
    {
        Vector3 up = Vector3.up;
        return Physics.CapsuleCast(
            root + up * Bottom,
            root + up * Top,
            Radius,
            direction,
            out hit,
            distance,
            Mask,
            QueryTriggerInteraction.Ignore);
    }

    public static int MaskOf(PlayerControllerB player)
    {
        // The mask holds every layer that this body's layer is not set to ignore in the Physics
        // collision matrix. Each layer's row is built once, and its bit in _rowsRead marks it as
        // cached.
        int layer = player.thisController.gameObject.layer;
        uint bit = 1u << layer;
        if ((_rowsRead & bit) == 0)
        {
            int mask = 0;
            for (int i = 0; i < 32; i++)
                if (!Physics.GetIgnoreLayerCollision(layer, i)) mask |= 1 << i;
            Rows[layer] = mask;
            _rowsRead |= bit;
        }
        return Rows[layer];
    }

    // A mask is a property of a body's layer: one read per layer, until the
    // rows are forgotten.
    static uint _rowsRead;
    static readonly int[] Rows = new int[32];

    /// <summary>
    /// Only the flags are cleared; each row is rebuilt on its next read. Rows cached before a
    /// change to the collision matrix stay in use until this is called.
    /// </summary>
    public static void ForgetRows() => _rowsRead = 0;
}

internal struct Type05ThrowLane
{
    const float SettleClearance = 0.0127f;
    const float StepProbe = 0.4064f;
    const float StepClearance = 0.0508f;
    const float EscapeRise = 0.0508f;

    /// <summary>
    /// The start point after unsticking, stepping inward and stepping up, kept even when planning
    /// fails.
    /// </summary>
    public Vector3 Origin;
    public float Speed;
    public float Lift;
    /// <summary>
    /// The simulated forward progress along the throw direction.
    /// </summary>
    public float Distance;
    public bool Landing;
    public bool Planned;
    /// <summary>
    /// Set only when the first attempt was accepted and FullFlight agrees.
    /// </summary>
    public bool Full;

    public static Type05ThrowLane Plan(
        Vector3 root,
        Vector3 axis,
        float yaw,
        in Type05PlayerCapsule capsule,
        float range,
        float speedCap,
        float lift)
    {
        Type05ThrowLane lane = new() { Origin = root };
        // Unstick is tried first; StepInward runs only when Unstick fails. If both fail, the lane
        // returns with Planned false.
        if (!Unstick(ref lane.Origin, capsule)
            && !StepInward(ref lane.Origin, axis, capsule)) return lane;
        StepUp(ref lane.Origin, capsule);
        Vector3 origin = lane.Origin;

        float radians = yaw * Mathf.Deg2Rad;
        Vector3 direction = new(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
        // A roof within HeadroomMetres above the start makes CapLift reduce the lift before any
        // attempt.
        if (capsule.Cast(origin, Vector3.up, Type05CatchTuning.HeadroomMetres, out RaycastHit roof))
            lift = Type05ThrowRules.CapLift(lift, roof.distance);
        float distance = range;

        // The first attempt uses the full range. If its landing spot overshoots the room available
        // there, the second uses the smaller of range and reach. A second overshoot abandons the
        // plan.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            float airtime = Type05ThrowRules.Airtime(lift, Fall(origin, direction, distance, capsule));
            float speed = Type05ThrowRules.LaunchSpeed(distance, airtime, speedCap);
            float travel = Type05ThrowRules.Travel(speed, airtime);
            float simulated = Simulate(
                origin, direction, speed, lift, capsule, out bool landing, out Vector3 landingRoot);
            float available = 0f;
            if (landing)
            {
                available = capsule.Cast(
                    landingRoot + Vector3.up * EscapeRise, direction, Type05CatchTuning.EscapeProbeMetres, out RaycastHit clear)
                    ? clear.distance
                    : Type05CatchTuning.EscapeProbeMetres;
                float reach = Type05ThrowRules.AvailableRange(simulated, available);
                if (Type05ThrowRules.Overshoots(travel, reach))
                {
                    if (attempt == 0) { distance = Mathf.Min(range, reach); continue; }
                    return lane;
                }
            }
            lane.Speed = speed;
            lane.Lift = lift;
            lane.Distance = simulated;
            lane.Landing = landing;
            lane.Planned = true;
            lane.Full = attempt == 0 && Type05ThrowRules.FullFlight(landing, simulated, travel);
            return lane;
        }
        return lane;
    }

    static readonly float[] UnstickRaises = { 0.0508f, 0.1016f, 0.2032f, 0.4064f };

    /// <summary>
    /// Raises are tried in ascending order, and the first free one decides. The cast down the same
    /// distance must find a surface with normal y above FloorNormalY, or planning fails without
    /// trying higher raises. The origin then rests SettleClearance above that floor: raise 0.1016
    /// with a hit at 0.09 lifts it by 0.0243.
    /// </summary>
    static bool Unstick(ref Vector3 origin, in Type05PlayerCapsule capsule)
    {
        if (!capsule.Blocked(origin)) return true;
        foreach (float raise in UnstickRaises)
        {
            Vector3 candidate = origin + Vector3.up * raise;
            if (capsule.Blocked(candidate)) continue;
            if (!capsule.Cast(candidate, Vector3.down, raise, out RaycastHit hit)
                || hit.normal.y <= Type05CatchTuning.FloorNormalY) return false;
            origin = candidate + Vector3.up * (SettleClearance - hit.distance);
            return true;
        }
        return false;
    }

    static bool StepInward(ref Vector3 origin, Vector3 axis, in Type05PlayerCapsule capsule)
    {
        // The flat direction toward the axis; candidates step along it by InwardOffset, and the
        // first free one is taken.
        Vector3 toward = new(axis.x - origin.x, 0f, axis.z - origin.z);
        float magnitude = toward.magnitude;
        float reach = Type05ThrowRules.InwardReach(magnitude, Plugin.RobotAgentRadius);
        int steps = Type05ThrowRules.InwardSteps(reach);
        for (int index = 1; index <= steps; index++)
        {
            Vector3 candidate = origin + toward * (Type05ThrowRules.InwardOffset(index, reach) / magnitude);
            if (!capsule.Blocked(candidate)) { origin = candidate; return true; }
        }
        return false;
    }

    // An origin already inside solid is never rewritten.
    static void StepUp(ref Vector3 origin, in Type05PlayerCapsule capsule)
    {
        // Probes down from StepProbe above the origin for a floor. The origin is lifted to
        // StepClearance above that floor only when it sits lower than that and the raised spot is
        // free.
        Vector3 above = origin + Vector3.up * StepProbe;
        if (capsule.Blocked(above)
            || !capsule.Cast(above, Vector3.down, Type05CatchTuning.LandingProbeRiseMetres, out RaycastHit hit)
            || hit.normal.y <= Type05CatchTuning.FloorNormalY) return;
        float floor = above.y - hit.distance;
        if (origin.y >= floor + StepClearance) return;
        Vector3 candidate = new(origin.x, floor + StepClearance, origin.z);
        if (!capsule.Blocked(candidate)) origin = candidate;
    }

    static float Fall(Vector3 origin, Vector3 direction, float range, in Type05PlayerCapsule capsule)
    {
        // Measures how far below the start the floor lies at the target distance. The result is 0
        // when the probe point is blocked, no floor is found, or the surface is too steep; it is
        // never negative, so landing higher also counts as 0.
        Vector3 ahead = origin + direction * range
            + Vector3.up * Type05CatchTuning.LandingProbeRiseMetres;
        if (capsule.Blocked(ahead)
            || !capsule.Cast(ahead, Vector3.down, 13.8176f, out RaycastHit hit)
            || hit.normal.y <= Type05CatchTuning.FloorNormalY) return 0f;
        return Mathf.Max(0f, origin.y - (ahead.y - hit.distance));
    }

    static float Simulate(
        Vector3 origin,
        Vector3 direction,
        float speed,
        float lift,
        in Type05PlayerCapsule capsule,
        out bool landing,
        out Vector3 landingRoot)
    {
        landing = false;
        landingRoot = origin;
        float duration = Type05ThrowRules.SimDuration(lift);
        int samples = Type05ThrowRules.SampleCount(duration);
        const float gravity = Type05CatchTuning.Gravity;
        Vector3 previous = origin;
        float furthest = 0f;
        for (int index = 1; index <= samples; index++)
        {
            float time = duration * index / samples;
            // The root follows origin + direction × speed × t + up × (lift × t - ½ g t²). With
            // lift 4.064 and gravity 15.24, the apex comes at about 0.267 s, 0.54 above the start.
            Vector3 root = origin + direction * (speed * time)
                + Vector3.up * (lift * time - 0.5f * gravity * time * time);
            // The first sweep hit ends the flight; progress is measured to the contact point. It
            // counts as a landing only on a floor-like surface after LandingMinSeconds. Walls,
            // ceilings and early hits end it without one.
            if (capsule.Sweep(previous, root, out RaycastHit hit))
            {
                Vector3 reached = previous + (root - previous).normalized * hit.distance;
                furthest = Mathf.Max(0f, Vector3.Dot(reached - origin, direction));
                if (hit.normal.y > Type05CatchTuning.FloorNormalY && time > Type05CatchTuning.LandingMinSeconds)
                {
                    landing = true;
                    landingRoot = reached;
                }
                return furthest;
            }
            furthest = Mathf.Max(0f, Vector3.Dot(root - origin, direction));
            previous = root;
        }
        return furthest;
    }
}
