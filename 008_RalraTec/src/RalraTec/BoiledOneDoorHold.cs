using UnityEngine;

namespace RalraTec;

/// <summary>Holds one door closed while the haunt has selected it.</summary>
/// <remarks>Regular and big doors share the animator trigger, but only regular doors expose DoorLock
/// and its interact triggers.</remarks>
internal sealed class BoiledOneDoorHold : MonoBehaviour
{
    /// <summary>
    /// Holder count is kept per door, so overlapping holds on the same door release only when the
    /// last one ends.
    /// </summary>
    private readonly BoiledOneDoorHoldState _state = new();
    private DoorLock _door;
    private AnimatedObjectTrigger _picture;
    private bool _writing;

    internal static BoiledOneDoorHold For(Unity.Netcode.NetworkBehaviour door)
    {
        if (door == null) return null;
        if (door.TryGetComponent(out BoiledOneDoorHold existing)) return existing;

        var regular = door as DoorLock;
        // Only regular DoorLock doors and big terminal doors qualify; any other networked object
        // yields null and is never held.
        if (regular == null && (door as TerminalAccessibleObject) is not { isBigDoor: true }) return null;
        if (!door.TryGetComponent(out AnimatedObjectTrigger picture)) return null;

        // The component is attached once per door and reused by later calls; it starts disabled so
        // Update does not run until Acquire.
        var hold = door.gameObject.AddComponent<BoiledOneDoorHold>();
        hold._door = regular;
        hold._picture = picture;
        hold.enabled = false;
        return hold;
    }

    internal static bool IsHeld(Component door)
    {
        return door.TryGetComponent(out BoiledOneDoorHold hold) && hold._state.Held;
    }

    /// <summary>Defers an outside write to the animator while the door is held.</summary>
    internal static bool BlocksPicture(AnimatedObjectTrigger picture, bool setTo)
    {
        // Writes made by Write itself pass through because _writing is set; outside writes during
        // a hold are recorded as the state to restore instead of shown.
        return picture.TryGetComponent(out BoiledOneDoorHold hold) &&
               !hold._writing && hold._state.Intercept(setTo);
    }

    /// <summary>Called on every client when the door enters the held set.</summary>
    internal void Acquire()
    {
        // The shown state is captured only by the first holder; nested acquires change nothing
        // visible.
        if (!_state.Acquire(_picture.boolValue)) return;
        // The triggers stay refused until the hold is released.
        if (_door != null)
        {
            Refuse(_door.doorTrigger);
            Refuse(_door.doorTriggerB);
        }

        enabled = true;
        // Shutting immediately avoids one frame of an open door before Update runs.
        Shut();
    }

    internal void Release()
    {
        // Only the last release restores the door; earlier releases just decrement the count.
        if (!_state.Release()) return;
        enabled = false;
        if (_door != null)
        {
            // Regular doors get interactability back from their current lock state rather than
            // what it was before the hold.
            var interactable = BoiledOneDoorHoldState.RegularDoorUsable(_door.isLocked);
            SetUsable(_door.doorTrigger, interactable);
            SetUsable(_door.doorTriggerB, interactable);
            return;
        }

        // Presentation only. If an Open toggle arrived during the hold, restore its final state.
        if (_picture.boolValue != _state.ShownOpenAtRelease) Write(_state.ShownOpenAtRelease);
    }

    /// <summary>
    /// Runs every frame while held, so any open that slips past the interceptor is undone the next
    /// frame.
    /// </summary>
    private void Update() => Shut();

    private void Shut()
    {
        if (!_picture.boolValue) return;
        Write(false);
        // Regular doors also clear their own open flag so it matches the shut animation.
        if (_door != null) _door.SetDoorAsOpen(false);
    }

    /// <summary>Avoids recursion through the Harmony interceptor.</summary>
    private void Write(bool open)
    {
        _writing = true;
        try { _picture.SetBoolOnClientOnly(open); }
        finally { _writing = false; }
    }

    private static void Refuse(InteractTrigger trigger)
    {
        if (trigger == null) return;
        trigger.interactable = false;
        trigger.disabledHoverTip = "Locked";
    }

    private static void SetUsable(InteractTrigger trigger, bool usable)
    {
        if (trigger != null) trigger.interactable = usable;
    }
}
