/*
 * Turns each frame's sightings into Roam/Chase decisions. Tick takes the current state and returns
 * the next one, and any other state passes through unchanged. The target, the unseen time and the
 * noticing time persist between calls and are cleared by Reset.
 */
namespace SydeRio;

/// <summary>
/// Pairs a player slot with its distance from the monster.
/// </summary>
internal struct HuntSighting
{
    internal int Slot;
    internal float Distance;

    internal HuntSighting(int slot, float distance)
    {
        Slot = slot;
        Distance = distance;
    }
}

internal sealed class HuntBrain
{
    // How long a player in view has to be there before Roam becomes Chase.
    internal const float AcquireSeconds = 0.2f;
    // Chase keeps its target with any sighted player, and only hands over when another is clearly
    // closer — so the choice does not flicker between two players walking together.
    internal const float RetargetBuffer = 1.5f;

    /// <summary>
    /// Marks whether a sighting has already started, so the first frame's deltaTime is not counted.
    /// </summary>
    private bool _noticing;

    /// <summary>
    /// -1 means no target.
    /// </summary>
    internal int TargetSlot { get; private set; } = -1;
    internal float SecondsUnseen { get; private set; }
    internal float SecondsNoticing { get; private set; }

    internal void Reset()
    {
        TargetSlot = -1;
        SecondsUnseen = 0f;
        SecondsNoticing = 0f;
        _noticing = false;
    }

    internal LocustState Tick(
        LocustState state, bool stunned, HuntSighting[] visible, int visibleCount,
        bool targetTargetable, float deltaTime, float loseSeconds)
    {
        // While stunned, the state and every timer are frozen.
        if (stunned) return state;
        if (state == LocustState.Roam) return TickRoam(visible, visibleCount, deltaTime);
        if (state == LocustState.Chase) return TickChase(visible, visibleCount, targetTargetable, deltaTime, loseSeconds);
        return state;
    }

    private LocustState TickRoam(HuntSighting[] visible, int visibleCount, float deltaTime)
    {
        var slot = Closest(visible, visibleCount);
        if (slot < 0)
        {
            SecondsNoticing = 0f;
            _noticing = false;
            return LocustState.Roam;
        }
        // The count starts at 0 on the first frame and then grows. With 0.1 s frames it reads 0,
        // 0.1, 0.2, so Chase begins on the third straight frame. A single frame with nobody in
        // view resets it.
        if (!_noticing)
        {
            _noticing = true;
            SecondsNoticing = 0f;
        }
        else
        {
            SecondsNoticing += deltaTime;
        }
        if (SecondsNoticing < AcquireSeconds) return LocustState.Roam;

        // Acquisition takes the closest player at that moment.
        TargetSlot = visible[slot].Slot;
        SecondsUnseen = 0f;
        SecondsNoticing = 0f;
        _noticing = false;
        return LocustState.Chase;
    }

    private LocustState TickChase(
        HuntSighting[] visible, int visibleCount, bool targetTargetable, float deltaTime, float loseSeconds)
    {
        // A target that can no longer be targeted drops the brain straight to Roam.
        if (TargetSlot < 0 || !targetTargetable)
        {
            Reset();
            return LocustState.Roam;
        }

        var nearest = Closest(visible, visibleCount);
        if (nearest >= 0)
        {
            SecondsUnseen = 0f;
            var current = IndexOf(visible, visibleCount, TargetSlot);
            // Suppose the target is at 10. Another player at 9 leaves it unchanged, while one at 8
            // takes over (8 < 10 - 1.5). If the target is not sighted, the nearest player wins.
            if (current < 0 || (visible[nearest].Slot != TargetSlot &&
                                visible[nearest].Distance < visible[current].Distance - RetargetBuffer))
                TargetSlot = visible[nearest].Slot;
            return LocustState.Chase;
        }

        // Sighting any player, not only the target, resets this count.
        SecondsUnseen += deltaTime;
        if (SecondsUnseen < loseSeconds) return LocustState.Chase;
        Reset();
        return LocustState.Roam;
    }

    // Only a sighted player is ever chosen: no sighting, no selection.
    private static int Closest(HuntSighting[] visible, int visibleCount)
    {
        // Because the comparison is strict, ties keep the earlier entry.
        var best = -1;
        for (var i = 0; i < visibleCount; i++)
            if (best < 0 || visible[i].Distance < visible[best].Distance) best = i;
        return best;
    }

    private static int IndexOf(HuntSighting[] visible, int visibleCount, int slot)
    {
        for (var i = 0; i < visibleCount; i++)
            if (visible[i].Slot == slot) return i;
        return -1;
    }
}
