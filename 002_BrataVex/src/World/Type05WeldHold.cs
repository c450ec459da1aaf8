using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

/// <summary>
/// A weld on a door: a solid blocker, a navmesh carve, weld seams and a break trigger, all built
/// in the door's own network frame and measured from the leaf colliders. Until a weld or seal is
/// applied the component stays disabled and the door behaves as an ordinary door. A doorway with
/// two leaves side by side is measured as one cut.
/// </summary>
internal sealed class Type05WeldHold : MonoBehaviour
{
    private const string PromptOwner = "type05-weld";
    private const string PromptTypeName = "ZENRIRIXCompany.Experience.UITheme.HudCriticalPrompt, ZENRIRIXCore";
    private const string WeldObjectName = "Type05Weld";
    private const string InteractTag = "InteractTrigger";
    private const int InteractableLayer = 9;
    private const int MapRadarLayer = 14;
    private const float BlockerMargin = 0.02f;
    private const float TriggerMargin = 0.05f;
    private const float PairedLeafSpread = 0.4f;

    private static Type05WeldHold _prompted;
    private static bool _promptResolved;
    private static System.Reflection.MethodInfo _promptBegin;
    private static System.Reflection.MethodInfo _promptEnd;

    /// <summary>The target scale of a single weld seam.</summary>
    private static readonly Vector3 SeamScale = new(2.24f, 1.4f, 4.2f);

    /// <summary>The target scale of the centre joint on a paired doorway.</summary>
    private static readonly Vector3 JointScale = new(1f, 1f, 2.5f);

    /// <summary>One scratch box of corners, reused for every collider measured in a scan.</summary>
    private static readonly Vector3[] Corners = new Vector3[8];

    private static readonly int[] Faces = { -1, 1 };
    private static readonly object[] PromptArgs = { PromptOwner };

    /// <summary>The game's private open flag on the door, resolved once.</summary>
    private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpenedRef =
        AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");

    /// <summary>Every hold currently guarding a shut door.</summary>
    private static readonly List<Type05WeldHold> Guarding = new();

    /// <summary>The door this hold guards.</summary>
    internal DoorLock Door { get; private set; }

    /// <summary>The door's animated trigger, or null when it has none.</summary>
    internal AnimatedObjectTrigger Picture { get; private set; }

    /// <summary>The door's own network frame: every weld part is built in its space.</summary>
    internal Transform Frame { get; private set; }

    /// <summary>The leaf colliders' box, in the frame's space: the weld's measured envelope.</summary>
    internal Bounds LeafBox { get; private set; }

    /// <summary>Whether the leaf measurement found a panel at all.</summary>
    internal bool HasLeafBox { get; private set; }

    /// <summary>The leaf's thin axis in the frame's space: 0 (x) or 2 (z).</summary>
    internal int ThicknessAxis { get; private set; }

    /// <summary>How far the door's triggers reach from the leaf's mid-line along the thin axis, in world units.</summary>
    internal float TriggerReach { get; private set; }

    /// <summary>The leaf animator's position, in the frame's space.</summary>
    internal Vector3 Hinge { get; private set; }

    /// <summary>Whether the doorway carries two leaves side by side: the cut is the whole group.</summary>
    internal bool PairedLeaves { get; private set; }

    /// <summary>The weld status currently applied to this door.</summary>
    internal Type05DoorStatus AppliedStatus { get; private set; }

    /// <summary>The applied weld's id, echoed to the key presses that break it.</summary>
    internal int AppliedWeldId { get; private set; }

    /// <summary>The applied weld's integrity, shown in the hover tip.</summary>
    internal int AppliedIntegrity { get; private set; }

    /// <summary>The AI whose door weld this is, or null when only the shared seal holds it shut.</summary>
    internal Type05AI WeldOwner => _weldOwner;

    private Animator _animator;
    private Collider[] _leaf;
    private Type05AI _weldOwner;
    private List<Type05AI> _sealOwners;
    private bool _listed;
    private Type05WeldHold _twin;
    private GameObject _weld;
    private BoxCollider _blocker;
    private InteractTrigger _trigger;
    private int _seams;

    internal int ReconcilePass { get; set; }

    /// <summary>Whether a weld owner or a seal owner holds this door shut.</summary>
    internal bool Guarded => _weldOwner != null || SealGuarded;

    /// <summary>Whether any seal owner holds this door shut.</summary>
    internal bool SealGuarded => _sealOwners != null && _sealOwners.Count > 0;

    /// <summary>Whether the door is held shut while its picture does not show open.</summary>
    private bool RefusingOpen => Guarded && (Picture == null || !Picture.boolValue);

    /// <summary>Whether the weld is built.</summary>
    internal bool WeldShown => _weld != null;

    /// <summary>Welded seams built along the door: one per leaf face (zero for an unmeasurable door).</summary>
    internal int SeamCount => _seams;

    /// <summary>Whether the leaf animator is enabled and any leaf collider is active.</summary>
    internal bool LeafPresent
    {
        get
        {
            if (_animator == null || !_animator.enabled || _leaf == null)
            {
                return false;
            }

            for (int i = 0; i < _leaf.Length; i++)
            {
                Collider leaf = _leaf[i];
                if (leaf != null && leaf.enabled && leaf.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Whether the leaf is mid-swing: its animator is in a transition or its state has not finished.</summary>
    internal bool LeafMoving => _animator != null && _animator.isActiveAndEnabled &&
        _animator.runtimeAnimatorController != null &&
        (_animator.IsInTransition(0) || _animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f);

    /// <summary>Whether the door reads open, by the game's own flag.</summary>
    internal bool DoorOpened => Door != null && DoorOpenedRef(Door);

    /// <summary>Attaches a (disabled) blocker to a door if it has none yet: the door's guard hook.</summary>
    internal static void Attach(DoorLock door)
    {
        if (door != null && !door.TryGetComponent<Type05WeldHold>(out _))
        {
            Add(door);
        }
    }

    /// <summary>The blocker on a door, attaching one on demand: the enemy swing's lookup.</summary>
    internal static Type05WeldHold Of(DoorLock door)
    {
        if (door == null)
        {
            return null;
        }

        return door.TryGetComponent(out Type05WeldHold hold) ? hold : Add(door);
    }

    /// <summary>The door guard's shut test: any hold currently refusing `door`.</summary>
    internal static bool Holds(DoorLock door)
    {
        // An empty guard list answers at once, without a component lookup on every door the guard
        // checks.
        return Guarding.Count != 0 && door != null && door.TryGetComponent(out Type05WeldHold hold) && hold.Guarded;
    }

    /// <summary>The door guard's second read: a hold refusing to let a shut door show open.</summary>
    internal static bool RefusesOpen(DoorLock door)
    {
        return Guarding.Count != 0 && door != null && door.TryGetComponent(out Type05WeldHold hold) && hold.RefusingOpen;
    }

    /// <summary>The picture's second read: a held door's picture refuses to show open.</summary>
    internal static bool RefusesOpen(AnimatedObjectTrigger picture)
    {
        return Guarding.Count != 0 && picture != null && picture.TryGetComponent(out Type05WeldHold hold) &&
            hold.RefusingOpen;
    }

    /// <summary>Resends the picture's state through the AI that holds the door shut: the weld owner, else the first seal owner.</summary>
    internal static void ResyncRefusedOpen(AnimatedObjectTrigger picture)
    {
        if (!picture.TryGetComponent(out Type05WeldHold hold))
        {
            return;
        }

        // The weld owner takes priority; with no weld owner the first seal owner resends the
        // picture; with neither nothing is sent.
        Type05AI authority = hold._weldOwner != null ? hold._weldOwner :
            hold.SealGuarded ? hold._sealOwners[0] : null;
        if (authority != null)
        {
            authority.HostSendDoorPicture(hold.Door, picture.boolValue);
        }
    }

    private static Type05WeldHold Add(DoorLock door)
    {
        Type05WeldHold hold = door.gameObject.AddComponent<Type05WeldHold>();
        // The hold starts disabled, so Update runs nothing until ApplyWeld enables it.
        hold.enabled = false;
        hold.Measure(door);
        return hold;
    }

    /// <summary>The level reset: releases every weld, empties the list and hides any prompt.</summary>
    internal static void ReleaseEvery(string reason)
    {
        var releasedDoors = 0;
        var releasedSeams = 0;
        var prompts = _prompted != null ? 1 : 0;
        // The prompt ends before any hold is released, so the prompt count and the log line read
        // the state as it stood at the reset.
        EndPrompt(reason);
        // Holds are taken from the end of the list and removed before release, because ReleaseWeld
        // and SetWeldOwner call UpdateGuarding, which can remove entries from this same list.
        while (Guarding.Count > 0)
        {
            Type05WeldHold hold = Guarding[Guarding.Count - 1];
            Guarding.RemoveAt(Guarding.Count - 1);
            if (hold == null)
            {
                continue;
            }

            // Clearing the listed flag and the seal owners before the weld is released makes the
            // UpdateGuarding calls inside ReleaseWeld see nothing left to add or remove.
            hold._listed = false;
            hold._sealOwners?.Clear();
            if (hold.AppliedStatus == Type05DoorStatus.Welded)
            {
                releasedSeams += hold._seams;
                hold.ReleaseWeld(reason);
            }

            // A hold that was guarded only by seals never goes through ReleaseWeld, so its weld
            // owner is cleared here as well.
            hold._weldOwner = null;
            releasedDoors++;
        }

        if (releasedDoors > 0 || prompts > 0)
        {
            Plugin.Log.LogInfo(
                $"[Type05] door-reset reason={reason} holds={releasedDoors} seams={releasedSeams} prompts={prompts}");
        }
    }

    /// <summary>Registers `ai`'s seal on this door's guard: the shut test and shut refusal both read it.</summary>
    internal void SetSealOwner(Type05AI ai)
    {
        _sealOwners ??= new List<Type05AI>(2);
        if (!_sealOwners.Contains(ai))
        {
            _sealOwners.Add(ai);
        }

        UpdateGuarding();
    }

    /// <summary>Releases `ai`'s seal on this door's guard.</summary>
    internal void ClearSealOwner(Type05AI ai)
    {
        if (_sealOwners != null && _sealOwners.Remove(ai))
        {
            UpdateGuarding();
        }
    }

    /// <summary>
    /// The weld's measured envelope on this leaf: its own panel box, plus the other leaf of a
    /// doubled doorway measured into this one's space.
    /// </summary>
    internal Bounds GroupBox(Type05WeldHold twin)
    {
        Bounds box = LeafBox;
        if (twin == null || !twin.HasLeafBox || twin.Frame == null || Frame == null)
        {
            return box;
        }

        FillCorners(twin.LeafBox);
        for (int i = 0; i < Corners.Length; i++)
        {
            // The twin's corners go through world space into this frame, so leaves under different
            // frames join into one box.
            box.Encapsulate(Frame.InverseTransformPoint(twin.Frame.TransformPoint(Corners[i])));
        }

        return box;
    }

    /// <summary>The frame's absolute world scale on one axis, kept above a small floor.</summary>
    internal float AxisScale(int axis)
    {
        // The floor stops division by zero when a frame has zero scale on an axis.
        return Frame != null ? Mathf.Max(Mathf.Abs(Frame.lossyScale[axis]), 0.0001f) : 1f;
    }

    /// <summary>The weld blocker's closest surface point to `point`. False while no weld is built.</summary>
    internal bool NearestWeldPoint(Vector3 point, out Vector3 nearest)
    {
        nearest = point;
        if (_blocker == null)
        {
            return false;
        }

        nearest = _blocker.ClosestPoint(point);
        return true;
    }

    /// <summary>Whether `collider` rides with this door's own network frame.</summary>
    internal bool OwnsCollider(Collider collider)
    {
        return collider != null && Frame != null && collider.transform.IsChildOf(Frame);
    }

    /// <summary>Host: shuts the door's picture and the door itself the normal way. Skips whatever is already shut.</summary>
    internal void CloseNetworked()
    {
        if (Door == null || !Door.IsSpawned)
        {
            return;
        }

        // The picture is shut only when it is a bool toggle showing open; the door's close is sent
        // if either the picture or the door's own flag was open.
        bool pictureOpen = Picture != null && Picture.isBool && Picture.boolValue;
        if (pictureOpen)
        {
            Picture.TriggerAnimationNonPlayer(false, false, false);
        }

        if (pictureOpen || DoorOpened)
        {
            Door.CloseDoorNonPlayerServerRpc();
        }
    }

    /// <summary>Host: opens the door's picture and the door itself as an enemy would. Skips whatever is already open.</summary>
    internal void OpenNetworked()
    {
        if (Door == null || !Door.IsSpawned)
        {
            return;
        }

        bool pictureShut = Picture != null && Picture.isBool && !Picture.boolValue;
        if (pictureShut)
        {
            Picture.TriggerAnimationNonPlayer(false, true, false);
        }

        if (pictureShut || !DoorOpened)
        {
            Door.OpenDoorAsEnemyServerRpc();
        }
    }

    /// <summary>Host: unlocks a spawned, locked door through the server.</summary>
    internal void UnlockNetworked()
    {
        if (Door != null && Door.IsSpawned && Door.isLocked)
        {
            Door.UnlockDoorSyncWithServer();
        }
    }

    /// <summary>Unlocks the door locally and shows it open.</summary>
    internal void ApplyCutLocal()
    {
        if (Door == null)
        {
            return;
        }

        if (Door.isLocked)
        {
            Door.UnlockDoor();
        }

        ShowPicture(true);
    }

    /// <summary>Sets the picture's animators and the door's open flag to `open` locally, skipping what already matches.</summary>
    internal void ShowPicture(bool open)
    {
        // A door with no active leaf is left as it stands, neither animated nor flagged.
        if (Door == null || !LeafPresent)
        {
            return;
        }

        bool animate = Picture != null && Picture.isBool && Picture.boolValue != open;
        if (animate)
        {
            Picture.boolValue = open;
            if (Picture.triggerAnimator != null)
            {
                Picture.triggerAnimator.SetBool(Picture.animationString, open);
            }

            if (Picture.triggerAnimatorB != null)
            {
                Picture.triggerAnimatorB.SetBool("on", open);
            }
        }

        if (animate || DoorOpened != open)
        {
            Door.SetDoorAsOpen(open);
        }
    }

    /// <summary>Applies the weld to the door and, for a doubled doorway, marks its twin leaf with the same owner.</summary>
    internal void ApplyWeld(Type05AI owner, Type05WeldHold twin, int weldId, int integrity, Vector3 seamLocal)
    {
        _twin = twin;
        AppliedStatus = Type05DoorStatus.Welded;
        AppliedWeldId = weldId;
        AppliedIntegrity = integrity;
        SetWeldOwner(owner);
        twin?.SetWeldOwner(owner);
        // Without a measured leaf the status and owner are still set, so the door stays held shut,
        // but no barrier, trigger or prompt is built.
        if (HasLeafBox && Frame != null)
        {
            BuildWeld(seamLocal);
        }

        UpdateHoverTip();
        // Enabling the hold starts Update, which manages the trigger's reach and the prompt.
        enabled = true;
    }

    /// <summary>Presents a stream's corrected remaining integrity on a door whose weld is already built.</summary>
    internal void SetIntegrity(int integrity)
    {
        AppliedIntegrity = integrity;
        UpdateHoverTip();
    }

    /// <summary>
    /// Removes the weld: the prompt ends, the barrier and its trigger are destroyed, and the owner
    /// is cleared on this door and on its twin when the twin shares it.
    /// </summary>
    internal void ReleaseWeld(string reason)
    {
        // A door that is only sealed is not released here; its seal owners stay in place.
        if (AppliedStatus != Type05DoorStatus.Welded)
        {
            return;
        }

        if (_prompted == this)
        {
            EndPrompt(reason);
        }

        if (_weld != null)
        {
            // The weld is deactivated first so its colliders and obstacle stop at once; Destroy
            // only takes effect at the end of the frame.
            _weld.SetActive(false);
            Destroy(_weld);
        }

        Type05AI owner = _weldOwner;
        _weld = null;
        _blocker = null;
        _trigger = null;
        _seams = 0;
        AppliedStatus = Type05DoorStatus.None;
        AppliedWeldId = 0;
        AppliedIntegrity = 0;
        SetWeldOwner(null);
        // The twin is cleared only if it still has this weld's owner, so a twin that was welded
        // again by another owner keeps its weld.
        if (_twin != null && _twin._weldOwner == owner)
        {
            _twin.SetWeldOwner(null);
        }

        _twin = null;
        enabled = false;
    }

    private void Update()
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        PlayerControllerB player = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
        var playing = player != null && player.isPlayerControlled && !player.isPlayerDead;

        // The trigger is interactable only within reach of the blocker; aiming at it shows the prompt.
        var inReach = playing && InReach(player);
        if (_trigger != null && _trigger.interactable != inReach)
        {
            _trigger.interactable = inReach;
        }

        if (inReach && _trigger != null && player.hoveringOverTrigger == _trigger)
        {
            if (_prompted != this)
            {
                BeginPrompt(this);
            }
        }
        else if (_prompted == this)
        {
            EndPrompt(!playing ? "death" : !inReach ? "range" : "look-away");
        }
    }

    private bool InReach(PlayerControllerB player)
    {
        if (_blocker == null || player.gameplayCamera == null)
        {
            return false;
        }

        Vector3 eye = player.gameplayCamera.transform.position;
        // 4.6612806 is a squared distance, so the reach test compares squared lengths without a
        // square root; the trigger only turns interactable while the camera sits within that range
        // of the blocker's closest point.
        return (_blocker.ClosestPoint(eye) - eye).sqrMagnitude <= 4.6612806f;
    }

    private void OnDestroy()
    {
        if (_prompted == this)
        {
            EndPrompt("destroy");
        }

        // A destroyed hold leaves the guard list, so the static list keeps no destroyed doors.
        Guarding.Remove(this);
    }

    private void OnPressed(PlayerControllerB player)
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        // Only the local player's press is sent, so each client forwards its own presses once.
        if (player == null || gameNetworkManager == null || player != gameNetworkManager.localPlayerController)
        {
            return;
        }

        if (_weldOwner != null && AppliedStatus == Type05DoorStatus.Welded)
        {
            // The weld id goes with the press, so the receiver can tell which weld the press was
            // meant for.
            _weldOwner.SendWeldPress(Door, AppliedWeldId);
        }
    }

    private void SetWeldOwner(Type05AI ai)
    {
        _weldOwner = ai;
        UpdateGuarding();
    }

    private void UpdateGuarding()
    {
        var guarded = Guarded;
        // The listed flag mirrors membership of Guarding, so a hold is added once and removed once
        // however many owners come and go.
        if (guarded == _listed)
        {
            return;
        }

        _listed = guarded;
        if (guarded)
        {
            Guarding.Add(this);
        }
        else
        {
            Guarding.Remove(this);
        }
    }

    private void Measure(DoorLock door)
    {
        Door = door;
        Picture = door.TryGetComponent(out AnimatedObjectTrigger trigger) ? trigger : null;
        Unity.Netcode.NetworkObject netObject = door.GetComponentInParent<Unity.Netcode.NetworkObject>();
        Frame = netObject != null ? netObject.transform : door.transform;
        _animator = Picture != null ? Picture.triggerAnimator : null;
        _leaf = LeafColliders(_animator);
        HasLeafBox = TryMeasure(_leaf, out Bounds box);
        LeafBox = box;
        if (!HasLeafBox)
        {
            return;
        }

        // The thin axis is whichever of x and z is smaller in world units.
        ThicknessAxis = box.size.x * AxisScale(0) <= box.size.z * AxisScale(2) ? 0 : 2;
        Hinge = Frame.InverseTransformPoint(_animator.transform.position);

        // Leaf colliders whose centres spread far across the doorway's width mark two leaves
        // side by side, measured here as one panel.
        PairedLeaves = LeafSpread(box) > PairedLeafSpread * box.size[2 - ThicknessAxis];
        TriggerReach = MeasureTriggerReach(door, box);
    }

    private static Collider[] LeafColliders(Animator animator)
    {
        if (animator == null)
        {
            return Array.Empty<Collider>();
        }

        Collider[] all = animator.GetComponentsInChildren<Collider>();
        int kept = 0;
        for (int i = 0; i < all.Length; i++)
        {
            if (IsLeafPart(all[i]))
            {
                // Matching colliders are packed to the front of the same array, then the array is
                // cut to that count.
                all[kept++] = all[i];
            }
        }

        Array.Resize(ref all, kept);
        return all;
    }

    private static bool IsLeafPart(Collider collider)
    {
        // Disabled colliders, triggers and map radar colliders are left out, so the measured
        // envelope covers only the solid panel.
        return collider.enabled && !collider.isTrigger && collider.gameObject.layer != 14; // not MapRadar
    }

    private bool TryMeasure(Collider[] colliders, out Bounds box)
    {
        // The first corner seeds the box with zero size; encapsulating into the default box would
        // wrongly stretch it to the frame's origin.
        box = default;
        var any = false;
        for (int i = 0; i < colliders.Length; i++)
        {
            FillCorners(colliders[i]);
            for (int corner = 0; corner < Corners.Length; corner++)
            {
                Vector3 local = Frame.InverseTransformPoint(Corners[corner]);
                if (any)
                {
                    box.Encapsulate(local);
                }
                else
                {
                    box = new Bounds(local, Vector3.zero);
                    any = true;
                }
            }
        }

        return any;
    }

    private float LeafSpread(Bounds box)
    {
        int normal = 2 - ThicknessAxis;
        var low = float.MaxValue;
        var high = float.MinValue;
        for (int i = 0; i < _leaf.Length; i++)
        {
            float depth = Frame.InverseTransformPoint(CentreOf(_leaf[i]))[normal];
            low = Mathf.Min(low, depth);
            high = Mathf.Max(high, depth);
        }

        // A single leaf collider has no spread, and an empty leaf set returns 0 instead of the
        // unset min and max.
        return _leaf.Length > 1 ? high - low : 0f;
    }

    private float MeasureTriggerReach(DoorLock door, Bounds box)
    {
        float reach = box.extents[ThicknessAxis];
        reach = Mathf.Max(reach, TriggerReachOf(door.gameObject, box));
        if (door.doorTrigger != null)
        {
            reach = Mathf.Max(reach, TriggerReachOf(door.doorTrigger.gameObject, box));
        }

        if (door.doorTriggerB != null)
        {
            reach = Mathf.Max(reach, TriggerReachOf(door.doorTriggerB.gameObject, box));
        }

        // Reach is gathered in the frame's local units and turned into world units here, so it can
        // be compared with world margins later.
        return reach * AxisScale(ThicknessAxis);
    }

    private float TriggerReachOf(GameObject owner, Bounds box)
    {
        var reach = 0f;
        Collider[] colliders = owner.GetComponents<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            if (!colliders[i].isTrigger)
            {
                continue;
            }

            FillCorners(colliders[i]);
            for (int corner = 0; corner < Corners.Length; corner++)
            {
                reach = Mathf.Max(reach,
                    Mathf.Abs(Frame.InverseTransformPoint(Corners[corner])[ThicknessAxis] - box.center[ThicknessAxis]));
            }
        }

        return reach;
    }

    private static void FillCorners(Collider collider)
    {
        if (collider is BoxCollider box)
        {
            // A box collider's own eight corners are used to follow its rotation; any other shape
            // falls back on its world bounds, which are axis-aligned.
            Vector3 half = box.size * 0.5f;
            Transform t = box.transform;
            for (int corner = 0; corner < Corners.Length; corner++)
            {
                Corners[corner] = t.TransformPoint(box.center + Corner(half, corner));
            }
        }
        else
        {
            Bounds world = collider.bounds;
            for (int corner = 0; corner < Corners.Length; corner++)
            {
                Corners[corner] = world.center + Corner(world.extents, corner);
            }
        }
    }

    private static void FillCorners(Bounds box)
    {
        for (int corner = 0; corner < Corners.Length; corner++)
        {
            Corners[corner] = box.center + Corner(box.extents, corner);
        }
    }

    private static Vector3 CentreOf(Collider collider)
    {
        return collider is BoxCollider box ? box.transform.TransformPoint(box.center) : collider.bounds.center;
    }

    /// <summary>One corner of an axis-aligned box from its half-size.</summary>
    private static Vector3 Corner(Vector3 half, int index)
    {
        return new Vector3(
            (index & 1) == 0 ? -half.x : half.x,
            (index & 2) == 0 ? -half.y : half.y,
            (index & 4) == 0 ? -half.z : half.z);
    }

    private void BuildWeld(Vector3 seamLocal)
    {
        if (_weld != null)
        {
            _weld.SetActive(false);
            Destroy(_weld);
        }

        Bounds box = GroupBox(_twin);
        int axis = ThicknessAxis;
        int along = 2 - axis;

        // The blocker stands a little proud of the leaf on both faces of its thin axis.
        var blockerSize = box.size;
        // 0.04 world units adds 0.02 on each face, matching BlockerMargin, and it is divided by
        // the frame's scale because the collider's size is in the frame's local space.
        blockerSize[axis] += 0.04f / AxisScale(axis);

        // How far over the sill a player counts as touching: the larger of the door's own
        // trigger reach and the blocker's half-thickness plus a margin, with a margin on top.
        var reach = Mathf.Max(TriggerReach, _twin != null ? _twin.TriggerReach : 0f);
        // For example, with a trigger reach of 0.3, a half-thickness of 0.05 and a scale of 1, the
        // reach is max(0.3, 0.07) + 0.05 = 0.35, so the trigger is 0.7 thick.
        reach = Mathf.Max(reach, box.extents[axis] * AxisScale(axis) + BlockerMargin) + TriggerMargin;
        var triggerSize = box.size;
        triggerSize[axis] = 2f * reach / AxisScale(axis);

        // A little overhang along the doorway and upward.
        triggerSize[along] += 0.1f / AxisScale(along);
        triggerSize.y += 0.1f / AxisScale(1);

        _weld = new GameObject("Type05Weld");
        // The object stays inactive while it is being built, so no collider, obstacle or trigger
        // acts on a half-made weld.
        _weld.SetActive(false);
        _weld.layer = 9; // InteractableObject
        _weld.tag = "InteractTrigger";
        // Parenting without keeping world position puts the weld in the frame's space, where the
        // box values were measured.
        _weld.transform.SetParent(Frame, false);

        // Solid collider that stops bodies.
        _blocker = _weld.AddComponent<BoxCollider>();
        _blocker.center = box.center;
        _blocker.size = blockerSize;

        // Walk-up hold trigger, reaching across the leaf's own thickness.
        var walkOn = _weld.AddComponent<BoxCollider>();
        walkOn.isTrigger = true;
        walkOn.center = box.center;
        walkOn.size = triggerSize;

        // Carves the navmesh so enemies path around the weld.
        var obstacle = _weld.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        obstacle.center = box.center;
        obstacle.size = blockerSize;
        obstacle.carving = true;
        // The obstacle carves only while it is still, so it does not keep re-carving while the
        // door frame moves.
        obstacle.carveOnlyStationary = true;
        // The trigger is added after the colliders and the obstacle, and the seams are added next,
        // under the weld object, so destroying the weld removes all of them together.
        _trigger = AddTrigger(_weld);
        _seams = AddSeams(seamLocal, box);
        _weld.SetActive(true);
    }

    private InteractTrigger AddTrigger(GameObject weld)
    {
        var trigger = weld.AddComponent<InteractTrigger>();
        trigger.hoverIcon = Door.doorTrigger != null ? Door.doorTrigger.hoverIcon : null;
        trigger.disabledHoverTip = "Too far";
        trigger.interactable = false; // Update shows it only inside the blocker's reach
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.interactCooldown = false;
        trigger.disableTriggerMesh = false;

        // Every event is created so the game never invokes a null event on this trigger.
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();

        trigger.onInteract.AddListener(OnPressed);
        return trigger;
    }

    /// <summary>
    /// The welded seams: the seam prefab (or the joint prefab for a paired doorway) placed on each
    /// face of the leaf, turned outward and scaled against the frame. None without a prefab.
    /// </summary>
    private int AddSeams(Vector3 seamLocal, Bounds leaves)
    {
        var jointed = _twin != null || PairedLeaves;
        GameObject prefab = jointed ? Plugin.WeldJointPrefab : Plugin.WeldSeamPrefab;
        if (prefab == null)
        {
            return 0;
        }

        int axis = ThicknessAxis;
        var alongAxis = Vector3.zero;
        alongAxis[axis] = 1f;
        Vector3 targetScale = jointed ? JointScale : SeamScale;
        Vector3 p = prefab.transform.localScale;
        // The prefab's own scale is multiplied by the target scale and divided by the frame's
        // world scale on each axis, so the seam keeps its target size under a scaled frame.
        Vector3 compensated = new(
            p.x * targetScale.x / AxisScale(2 - axis),
            p.y * targetScale.y / AxisScale(1),
            p.z * targetScale.z / AxisScale(axis));

        var built = 0;
        for (int face = 0; face < Faces.Length; face++)
        {
            Vector3 localPos = seamLocal;
            // One seam sits on each face of the thin axis, at the centre plus or minus the
            // half-thickness; the other axes keep the given seam position.
            localPos[axis] = leaves.center[axis] + Faces[face] * leaves.extents[axis];
            var outward = Frame.TransformDirection(alongAxis * Faces[face]);
            // The direction is flattened to the ground; a face whose normal points almost straight
            // up or down after flattening gets no seam.
            outward.y = 0f;
            if (outward.sqrMagnitude < 1e-8f)
            {
                continue;
            }

            GameObject seam = Instantiate(prefab, Frame.TransformPoint(localPos),
                Quaternion.LookRotation(outward.normalized, Vector3.up), _weld.transform);
            seam.transform.localScale = compensated;
            built++;
        }

        return built;
    }

    private void UpdateHoverTip()
    {
        if (_trigger != null)
        {
            _trigger.hoverTip = $"Break weld : [LMB] ({Type05DoorRules.PressesToBreak(AppliedIntegrity)} left)";
        }
    }

    private static void BeginPrompt(Type05WeldHold hold)
    {
        // Only one prompt exists at a time; a prompt shown for another door is ended before this
        // one begins.
        if (_prompted != null)
        {
            EndPrompt("switch");
        }

        _prompted = hold;
        var ui = InvokePrompt(true);
        Plugin.Log.LogInfo(
            $"[Type05] door-prompt owner={PromptOwner} door={DoorId(hold)} weld={hold.AppliedWeldId} action=begin reason=aim ui={ui}");
    }

    private static void EndPrompt(string reason)
    {
        Type05WeldHold hold = _prompted;
        if (hold is null)
        {
            return;
        }

        _prompted = null;
        var ui = InvokePrompt(false);
        Plugin.Log.LogInfo(
            $"[Type05] door-prompt owner={PromptOwner} door={DoorId(hold)} action=end reason={reason} ui={ui}");
    }

    private static ulong DoorId(Type05WeldHold hold)
    {
        return hold != null && hold.Door != null ? hold.Door.NetworkObjectId : 0ul;
    }

    /// <summary>
    /// Shows or hides the Core's critical prompt, resolved once by reflection on the type's FULL
    /// name. When the type or its methods are missing, or a call fails, the weld shows its hover
    /// tip alone.
    /// </summary>
    private static bool InvokePrompt(bool begin)
    {
        // Resolution runs only once, even when it finds nothing; a missing type leaves both
        // methods null and each later call returns false without another lookup.
        if (!_promptResolved)
        {
            _promptResolved = true;
            Type type = Type.GetType(PromptTypeName, throwOnError: false);
            var signature = new[] { typeof(string) };
            _promptBegin = type?.GetMethod("Begin",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, signature, null);
            _promptEnd = type?.GetMethod("End",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, signature, null);
            if (_promptBegin == null || _promptEnd == null)
            {
                Plugin.Log.LogInfo(
                    "[Type05] door-prompt: no HudCriticalPrompt in ZENRIRIX Core; the weld shows its hover tip alone.");
            }
        }

        System.Reflection.MethodInfo method = begin ? _promptBegin : _promptEnd;
        if (method == null)
        {
            return false;
        }

        try
        {
            method.Invoke(null, PromptArgs);
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogError(
                $"[Type05] door-prompt: HudCriticalPrompt.{method.Name} failed; the weld shows its hover tip alone: {error}");
            // Clearing both methods after a failure makes every later call return false at once,
            // so the prompt stays off for the rest of the session and the hover tip carries the
            // weld alone.
            _promptBegin = null; // one failure, stays off for the session
            _promptEnd = null;
            return false;
        }
    }
}
