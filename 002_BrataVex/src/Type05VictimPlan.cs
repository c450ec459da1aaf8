namespace BrataVex;

using System;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Times the victim body's clips against the robot's catch: the grab clips while the
/// body is held, the kill clip through an execution, and the flight clip once thrown.
/// </summary>
static class Type05VictimPlan
{
    /// <summary>
    /// The length of grab_start_01 and grab_start_01_low.
    /// </summary>
    public const float GrabStartSeconds = 2.1338384f;

    /// <summary>
    /// The length of t5_kill_01.
    /// </summary>
    public const float KillSeconds = 4.5177727f;

    /// <summary>
    /// The length of grab_end_01.
    /// </summary>
    public const float FlightSeconds = 0.23165467f;

    /// <summary>
    /// Where in t5_kill_01 the hold ends and the squeeze begins.
    /// </summary>
    public const float KillSqueezeSeconds = 3.98627f;

    // The ease-in so a body never jumps when the rig starts carrying it.
    public const float EaseInSeconds = 0.3f;

    /// <summary>
    /// Seconds over which a thrown body blends from its held clip into the flight clip.
    /// </summary>
    public const float LaunchBlendSeconds = 0.2f;

    public const float LandFadeSeconds = 0.2f;

    // The hold is stretched over the kill clip up to the squeeze, then the clip runs on in
    // real time to its end.
    public static float ExecutionTime(float holdSeconds, float holdLength) =>
        holdSeconds <= 0f ? 0f
        : holdLength > 0f && holdSeconds <= holdLength
            ? holdSeconds / holdLength * KillSqueezeSeconds
            : Math.Min(KillSqueezeSeconds + (holdSeconds - Math.Max(holdLength, 0f)), KillSeconds);

    /// <summary>
    /// The clip's weight while a hold begins, full once EaseInSeconds have passed.
    /// </summary>
    public static float EaseIn(float holdSeconds)
    {
        // Quadratic ease-out: at 0.15 s remaining is 0.5, so the weight is 0.75.
        var remaining = 1f - Math.Clamp(holdSeconds / EaseInSeconds, 0f, 1f);
        return 1f - (remaining * remaining);
    }

    /// <summary>
    /// The blend from the held clip into the flight clip after a launch.
    /// </summary>
    public static float LaunchBlend(double sinceLaunch) =>
        Math.Clamp((float)(sinceLaunch / LaunchBlendSeconds), 0f, 1f);

    /// <summary>
    /// The flight clip's weight fading out once the body has landed.
    /// </summary>
    public static float LandFade(double sinceLanding) =>
        1f - Math.Clamp((float)(sinceLanding / LandFadeSeconds), 0f, 1f);

    internal static Type05CatchAction ActionOf(in Type05VictimInput input)
    {
        if (input.Phase != Type05Phase.Attacking)
        {
            return Type05CatchAction.None;
        }
        // Walks the actions from Throw through Execute in enum order; the first held action whose
        // clip matches the robot's wins.
        for (var action = Type05CatchAction.Throw; action <= Type05CatchAction.Execute; action++)
        {
            if (Type05CatchRules.Holds(action) && (int)Type05CatchRules.Clip(action) == input.RobotClip)
            {
                return action;
            }
        }
        return Type05CatchAction.None;
    }

    internal static bool TryLine(in Type05VictimInput input, Type05CatchTimeline[] timelines,
        out Type05CatchAction action, out Type05CatchTimeline line)
    {
        action = ActionOf(input);
        line = action != Type05CatchAction.None && timelines != null
            && (int)action < timelines.Length ? timelines[(int)action] : null;
        return line != null;
    }

    /// <summary>
    /// The time and weight one victim clip wants for the robot's current attack. Only a
    /// clip that belongs to that attack has a line.
    /// </summary>
    internal static bool TryTime(Type05VictimClip clip, in Type05VictimInput input,
        Type05CatchTimeline[] timelines, out float time, out float weight)
    {
        time = 0f;
        weight = 1f;
        if (!TryLine(input, timelines, out var action, out var line))
        {
            return false;
        }

        var pickup = line.TimeOf(Type05CatchEffect.Pickup);
        var launch = line.TimeOf(Type05CatchEffect.Launch);
        var squeeze = line.TimeOf(Type05CatchEffect.Kill);
        // Seconds since pickup; negative before the pickup mark, which EaseIn clamps to weight
        // zero.
        var inAttack = (float)(input.Elapsed - pickup);
        switch (clip)
        {
            case Type05VictimClip.GrabStart when action == Type05CatchAction.Throw && pickup >= 0f:
            case Type05VictimClip.GrabStartLow when action == Type05CatchAction.LowThrow && pickup >= 0f:
                time = Math.Clamp(inAttack, 0f, GrabStartSeconds);
                weight = EaseIn(inAttack);
                return true;
            case Type05VictimClip.Kill when action == Type05CatchAction.Execute && pickup >= 0f && squeeze >= 0f:
                time = ExecutionTime(inAttack, squeeze - pickup);
                weight = EaseIn(inAttack);
                return true;
            // The flight clip has no ease-in; its weight stays 1 and the caller blends it in.
            case Type05VictimClip.GrabEnd when Type05CatchRules.Throws(action) && launch >= 0f:
                time = Math.Clamp((float)(input.Elapsed - launch), 0f, FlightSeconds);
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// One body's play of the victim clips, timed against the robot's attack and blended out
/// as it lands.
/// </summary>
internal struct Type05VictimPlay
{
    public int Serial;
    /// <summary>
    /// The highest attack serial this body has finished with; a held attack at or below it never
    /// restarts a play.
    /// </summary>
    public int Closed;
    public Type05VictimClip Clip;
    public float Time;

    // The clip blended out of after a launch and its time; From is None while held, with
    // Blend 1 and Weight the ease-in weight.
    public Type05VictimClip From;
    public float FromTime;
    public float Blend;
    public float Weight;

    // Whether the body is carried at the robot's socket, and how strongly.
    public bool Socket;
    public float SocketWeight;

    /// <summary>
    /// Advances the play against the latest input. Returns whether the body should show a
    /// clip this frame.
    /// </summary>
    public bool Step(in Type05VictimInput input, Type05CatchTimeline[] timelines)
    {
        // Checked before the dying case so a dying body never keeps a clip from an earlier attack.
        if (Serial != 0 && input.Serial != Serial)
        {
            // A different attack: this one is over.
            End();
        }
        if (Serial != 0 && input.Dying)
        {
            // The body is dying: keep the current clip, updating its time where it still
            // has one.
            if (Type05VictimPlan.TryTime(Clip, in input, timelines, out var frozenTime, out _))
            {
                Time = frozenTime;
            }
            return true;
        }
        if (Serial == 0)
        {
            // Only a Held stage can start a play; a thrown body is never picked up mid-flight.
            if (!input.Valid || input.Stage != Type05CatchStage.Held || input.Serial <= Closed)
            {
                return false;
            }
            if (!SampleHeld(in input, timelines))
            {
                return false;
            }
            Serial = input.Serial;
            return true;
        }
        if (input.Valid)
        {
            switch (input.Stage)
            {
                case Type05CatchStage.Held when SampleHeld(in input, timelines):
                    return true;
                case Type05CatchStage.Thrown when SampleThrown(in input, timelines):
                    return true;
            }
        }
        End();
        return false;
    }

    /// <summary>
    /// Closes an attack's serial to this body, so its later input is ignored.
    /// </summary>
    public void Close(int serial)
    {
        Closed = Math.Max(Closed, serial);
        End();
    }

    private void End()
    {
        Closed = Math.Max(Closed, Serial);
        Serial = 0;
        Clip = Type05VictimClip.None;
        Time = 0f;
        From = Type05VictimClip.None;
        FromTime = 0f;
        Blend = 0f;
        Weight = 0f;
        Socket = false;
        SocketWeight = 0f;
    }

    private bool SampleHeld(in Type05VictimInput input, Type05CatchTimeline[] timelines)
    {
        var clip = HeldClip(Type05VictimPlan.ActionOf(input));
        if (!Type05VictimPlan.TryTime(clip, in input, timelines, out var time, out var weight))
        {
            return false;
        }
        Clip = clip;
        Time = time;
        From = Type05VictimClip.None;
        FromTime = 0f;
        Blend = 1f;
        Weight = weight;
        Socket = true;
        SocketWeight = weight;
        return true;
    }

    private bool SampleThrown(in Type05VictimInput input, Type05CatchTimeline[] timelines)
    {
        if (!Type05VictimPlan.TryLine(input, timelines, out var action, out var line)
            || !Type05CatchRules.Throws(action))
        {
            return false;
        }

        var pickup = line.TimeOf(Type05CatchEffect.Pickup);
        var launch = line.TimeOf(Type05CatchEffect.Launch);
        var landed = input.LandedElapsed >= 0d;
        // A flight past 8 s since launch, or past the land fade, ends the play.
        if (pickup < 0f || launch < 0f
            || input.Elapsed > launch + 8d
            || landed && input.Elapsed > input.LandedElapsed + Type05VictimPlan.LandFadeSeconds)
        {
            return false;
        }

        var since = input.Elapsed - launch;
        var blend = Type05VictimPlan.LaunchBlend(since);
        var blending = blend < 1f;
        Clip = Type05VictimClip.GrabEnd;
        Time = Math.Clamp((float)since, 0f, Type05VictimPlan.FlightSeconds);
        From = blending ? HeldClip(action) : Type05VictimClip.None;
        // The held clip stays frozen at the launch instant while it blends out.
        FromTime = blending ? Math.Clamp(launch - pickup, 0f, Type05VictimPlan.GrabStartSeconds) : 0f;
        Blend = blend;
        Weight = landed ? Type05VictimPlan.LandFade(input.Elapsed - input.LandedElapsed) : 1f;
        Socket = false;
        // The socket hold fades out with the launch blend and the landing fade together.
        SocketWeight = (1f - blend) * Weight;
        return true;
    }

    private static Type05VictimClip HeldClip(Type05CatchAction action) =>
        action == Type05CatchAction.Execute ? Type05VictimClip.Kill
        : action == Type05CatchAction.LowThrow ? Type05VictimClip.GrabStartLow
        : Type05VictimClip.GrabStart;
}
