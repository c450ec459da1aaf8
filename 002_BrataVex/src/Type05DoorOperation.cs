/*
 * Holds one robot door action as a small stage machine. Begin stores mode, cause, door and epoch,
 * then enters Approach. Each Enter sets a stage deadline that Expired checks: Approach 12 s, Close
 * 7, Position 8, Work for Duration plus 1, Retreat 8. During Work, WorkDone and a one-shot CueDue
 * report progress. Callers advance stages themselves; Complete returns to None, and Cancel resets
 * every field.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace BrataVex;

internal struct Type05DoorOperation
{
    public Type05DoorMode Mode;
    public Type05DoorCause Cause;
    public Type05DoorStage Stage;
    public int Epoch;
    public ulong Door;
    public double StageDeadline, WorkStart, Duration;
    public bool CueSent;

    public readonly bool Active => Stage != Type05DoorStage.None;

    public void Begin(Type05DoorMode mode, Type05DoorCause cause, ulong door, int epoch, double workSeconds, double now)
    {
        Mode = mode;
        Cause = cause;
        Epoch = epoch;
        Door = door;
        // The work duration is clamped by the rules helper before the Work deadline uses it.
        Duration = Type05DoorRules.ClampWorkSeconds(workSeconds);
        WorkStart = 0;
        CueSent = false;
        Enter(Type05DoorStage.Approach, now);
    }

    public void Enter(Type05DoorStage stage, double now)
    {
        Stage = stage;
        switch (stage)
        {
            case Type05DoorStage.Approach:
                StageDeadline = now + 12;
                break;
            case Type05DoorStage.Close:
                StageDeadline = now + 7;
                break;
            case Type05DoorStage.Position:
                StageDeadline = now + 8;
                break;
            case Type05DoorStage.Work:
                WorkStart = now;
                CueSent = false;
                // The extra second lets WorkDone become true before Expired does.
                StageDeadline = now + Duration + 1;
                break;
            case Type05DoorStage.Retreat:
                StageDeadline = now + 8;
                break;
            default:
                StageDeadline = 0;
                break;
        }
    }

    /// <summary>
    /// Only ever extends the Approach deadline for a long walk; it never shortens it.
    /// </summary>
    public void AllowApproachWalk(double walkSeconds, double now)
    {
        if (Stage == Type05DoorStage.Approach && now + walkSeconds > StageDeadline)
        {
            StageDeadline = now + walkSeconds;
        }
    }

    public readonly bool Expired(double now) => Stage != Type05DoorStage.None && now > StageDeadline;
    public readonly bool WorkDone(double now) => Stage == Type05DoorStage.Work && now >= WorkStart + Duration;

    /// <summary>
    /// Returns true at most once per Work stage, since entering Work clears CueSent.
    /// </summary>
    public bool CueDue(double now)
    {
        if (Stage != Type05DoorStage.Work || CueSent || now < Type05DoorRules.WeldCueAt(WorkStart, Duration))
        {
            return false;
        }

        CueSent = true;
        return true;
    }

    /// <summary>
    /// Returns false when no stage was active.
    /// </summary>
    public bool Complete()
    {
        if (Stage == Type05DoorStage.None)
        {
            return false;
        }

        Stage = Type05DoorStage.None;
        return true;
    }

    public void Cancel() => this = default;
}
