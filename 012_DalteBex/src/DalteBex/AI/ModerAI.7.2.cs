/*
 * Wires ModerAI into Unity Netcode's RPC dispatch and adds three small components that feed it
 * events. __initializeRpcs ties fifteen ids to static handlers. Each handler checks the network
 * manager, reads its arguments from the buffer in a fixed order, sets the execution stage, calls
 * the matching ModerAI method and then resets the stage to None. ModerAnimEvents forwards
 * keyframed animation events to the AI. ModerAntlerTrigger reports a player who enters it,
 * together with its side. ModerHitGate keeps the Animator's Hit trigger cleared.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    #region Rpc dispatch

    /// <summary>
    /// Each id has to match the id the sending side writes for that method, or the message reaches
    /// no handler or the wrong one.
    /// </summary>
    protected override void __initializeRpcs()
    {
        __registerRpc(588868421u, __rpc_handler_588868421, "RequestGrabServerRpc");
        __registerRpc(3645515045u, __rpc_handler_3645515045, "ReleaseHeldServerRpc");
        __registerRpc(4149200445u, __rpc_handler_4149200445, "CrushVictimClientRpc");
        __registerRpc(375480040u, __rpc_handler_375480040, "ThrowVictimClientRpc");
        __registerRpc(756574841u, __rpc_handler_756574841, "RequestAntlerPinServerRpc");
        __registerRpc(3080373461u, __rpc_handler_3080373461, "KillPinnedVictimClientRpc");
        __registerRpc(25103527u, __rpc_handler_25103527, "PlayActionClientRpc");
        __registerRpc(37618437u, __rpc_handler_37618437, "CancelActionClientRpc");
        __registerRpc(3232676501u, __rpc_handler_3232676501, "StareClientRpc");
        __registerRpc(3688805038u, __rpc_handler_3688805038, "EndStareHoldClientRpc");
        __registerRpc(2784632488u, __rpc_handler_2784632488, "CallDistantClientRpc");
        __registerRpc(2621235828u, __rpc_handler_2621235828, "DoorRipClientRpc");
        __registerRpc(1508612232u, __rpc_handler_1508612232, "DoorRipEndClientRpc");
        __registerRpc(1353920833u, __rpc_handler_1353920833, "AntlerRetaliationClientRpc");
        __registerRpc(3157182045u, __rpc_handler_3157182045, "TurnClientRpc");
        // Chains to EnemyAI after these fifteen, so the base class's own RPCs stay registered
        // alongside them.
        base.__initializeRpcs();
    }

    /// <summary>
    /// Reads one bit-packed int and passes it to RequestGrabServerRpc together with the server
    /// params, which carry the sending client's id.
    /// </summary>
    private static void __rpc_handler_588868421(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        // Drops the message when there is no network manager or it is not listening, before any
        // byte is read from the buffer.
        if (networkManager == null || !networkManager.IsListening)
            return;

        // Reads must follow the exact order and encoding the sender used. A bit-packed int takes a
        // variable number of bytes, so reading it as a plain int would misalign every later field.
        ByteUnpacker.ReadValueBitPacked(reader, out int handleRaw);
        var serverRpcParams = rpcParams.Server;
        // The stage is set only for the duration of the call and is reset to None right after it.
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).RequestGrabServerRpc(handleRaw, serverRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Same shape as the grab handler: one bit-packed int, named unused here, passed on unchanged
    /// with the server params.
    /// </summary>
    private static void __rpc_handler_3645515045(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out int unused);
        var serverRpcParams = rpcParams.Server;
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).ReleaseHeldServerRpc(unused, serverRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads one bit-packed ulong network id and hands it to CrushVictimClientRpc with the client
    /// params.
    /// </summary>
    private static void __rpc_handler_4149200445(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out ulong victimNetId);
        var clientRpcParams = rpcParams.Client;
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).CrushVictimClientRpc(victimNetId, clientRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads the victim id bit-packed, then a Vector3 destination through ReadValueSafe, which
    /// checks that enough bytes remain before reading.
    /// </summary>
    private static void __rpc_handler_375480040(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out ulong victimNetId);
        reader.ReadValueSafe(out Vector3 dest);
        var clientRpcParams = rpcParams.Client;
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).ThrowVictimClientRpc(victimNetId, dest, clientRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Two bit-packed ints, side first and then unused. Swapping the two reads would swap the
    /// values the method receives.
    /// </summary>
    private static void __rpc_handler_756574841(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out int side);
        ByteUnpacker.ReadValueBitPacked(reader, out int unused);
        var serverRpcParams = rpcParams.Server;
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).RequestAntlerPinServerRpc(side, unused, serverRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads one bit-packed ulong id for KillPinnedVictimClientRpc, laid out the same way as the
    /// crush message.
    /// </summary>
    private static void __rpc_handler_3080373461(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out ulong victimNetId);
        var clientRpcParams = rpcParams.Client;
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).KillPinnedVictimClientRpc(victimNetId, clientRpcParams);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Only the raw action int is read, and PlayActionClientRpc receives no RPC params.
    /// </summary>
    private static void __rpc_handler_25103527(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out int actionRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).PlayActionClientRpc(actionRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// No payload: the reader is left untouched and the method takes no arguments.
    /// </summary>
    private static void __rpc_handler_37618437(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).CancelActionClientRpc();
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads one bit-packed int, the stare handle, and passes it on without params.
    /// </summary>
    private static void __rpc_handler_3232676501(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        ByteUnpacker.ReadValueBitPacked(reader, out int handleRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).StareClientRpc(handleRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// No payload is read before calling EndStareHoldClientRpc.
    /// </summary>
    private static void __rpc_handler_3688805038(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).EndStareHoldClientRpc();
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// No payload is read before calling CallDistantClientRpc.
    /// </summary>
    private static void __rpc_handler_2784632488(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).CallDistantClientRpc();
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads three fields in order: a Vector3, a fixed-size float and then a bit-packed int. The
    /// float is not bit-packed, so it always takes four bytes.
    /// </summary>
    private static void __rpc_handler_2621235828(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        reader.ReadValueSafe(out Vector3 doorFront);
        reader.ReadValueSafe(out float yawInv, default(FastBufferWriter.ForPrimitives));
        ByteUnpacker.ReadValueBitPacked(reader, out int staggerRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).DoorRipClientRpc(doorFront, yawInv, staggerRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads a fixed-size bool and then a bit-packed int, in that order.
    /// </summary>
    private static void __rpc_handler_1508612232(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        reader.ReadValueSafe(out bool playerWasIn, default(FastBufferWriter.ForPrimitives));
        ByteUnpacker.ReadValueBitPacked(reader, out int staggerRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).DoorRipEndClientRpc(playerWasIn, staggerRaw);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// No payload is read before calling AntlerRetaliationClientRpc.
    /// </summary>
    private static void __rpc_handler_1353920833(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).AntlerRetaliationClientRpc();
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }

    /// <summary>
    /// Reads two single-byte values at fixed size, a signed sbyte and then an unsigned byte, so the
    /// pair takes two bytes. Their ranges are -128 to 127 and 0 to 255.
    /// </summary>
    private static void __rpc_handler_3157182045(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening)
            return;

        reader.ReadValueSafe(out sbyte ty, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out byte tp, default(FastBufferWriter.ForPrimitives));
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Server;
        ((ModerAI)target).TurnClientRpc(ty, tp);
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
    }
#endregion

    /// <summary>
    /// Returns the class name as a constant string.
    /// </summary>
    protected internal override string __getTypeName() => nameof(ModerAI);
}

// ---------------------------------------------------------------------------
// Animation-event relay: keyframed animation events land here and are
// forwarded to the AI. Clips without them do nothing.
// ---------------------------------------------------------------------------
[DisallowMultipleComponent]
public sealed class ModerAnimEvents : MonoBehaviour
{
    /// <summary>
    /// While this is unset, every forwarder below does nothing instead of throwing.
    /// </summary>
    [SerializeField] private ModerAI? ai;

    /// <summary>
    /// Unity animation events call these public methods by name on the Animator's GameObject, so
    /// renaming one leaves its keyframed events without a receiver. OnStep passes the event's
    /// string through unchanged.
    /// </summary>
    public void OnStep(string kind) { if (ai != null) ai.OnAnimStep(kind); }
    public void OnGrabContact() { if (ai != null) ai.OnAnimGrabContact(); }
    public void OnPinReach() { if (ai != null) ai.OnAnimPinReach(); }
    public void OnCrush() { if (ai != null) ai.OnAnimCrush(); }
    public void OnDrop() { if (ai != null) ai.OnAnimDrop(); }
    public void OnThrowPickup() { if (ai != null) ai.OnAnimThrowPickup(); }
    public void OnThrowRelease() { if (ai != null) ai.OnAnimThrowRelease(); }
    public void OnAntlerPin() { if (ai != null) ai.OnAnimAntlerPin(); }
    public void OnDoorStart() { if (ai != null) ai.OnAnimDoorStart(); }
    public void OnDoorStrain() { if (ai != null) ai.OnAnimDoorStrain(); }
    public void OnDoorOpen() { if (ai != null) ai.OnAnimDoorOpen(); }
    public void OnStareUp() { if (ai != null) ai.OnAnimStareUp(); }
}

// ---------------------------------------------------------------------------
// Antler trigger: a player entering it is reported to the AI together with
// this trigger's side.
// ---------------------------------------------------------------------------
[DisallowMultipleComponent]
public sealed class ModerAntlerTrigger : MonoBehaviour
{
    /// <summary>
    /// While this is unset, entries are ignored.
    /// </summary>
    [SerializeField] private ModerAI? ai;
    /// <summary>
    /// Passed to the AI unchanged with no range check, and each trigger instance holds its own
    /// value.
    /// </summary>
    [SerializeField] private int side;

    /// <summary>
    /// Runs once per collider that enters; staying inside or leaving reports nothing.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (ai == null || other == null)
            return;

        // Searches only the entering collider's own GameObject, so a collider whose
        // PlayerControllerB sits on a parent object is ignored.
        PlayerControllerB? pcb = other.GetComponent<PlayerControllerB>();
        if (pcb != null)
            ai.OnAntlerTouch(pcb, side);
    }
}

// ---------------------------------------------------------------------------
// State machine behaviour: keeps the Hit trigger reset while the state
// updates and when it exits.
// ---------------------------------------------------------------------------
public sealed class ModerHitGate : StateMachineBehaviour
{
    /// <summary>
    /// Resetting on every update discards a Hit trigger set while this state plays, instead of
    /// letting it fire a transition later.
    /// </summary>
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        => animator.ResetTrigger(HitHash);

    /// <summary>
    /// Resets on exit as well, so a Hit set during the state's last frame does not carry into the
    /// next state.
    /// </summary>
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        => animator.ResetTrigger(HitHash);

    /// <summary>
    /// Hashed once when the class is initialised, before either override can run.
    /// </summary>
    private static readonly int HitHash = Animator.StringToHash("Hit");
}
