using Unity.Netcode;

namespace BeldaRa.AI;

public sealed partial class CrookedChoirAI
{
    /// <summary>
    /// The victim's owner tells the host whether its kill took. Any client may call it; the host
    /// checks the sender against the victim's slot in HandleCaptureStatus.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReportCaptureStatusServerRpc(ulong victimSlot, uint capture, ChoirCaptureStatus status,
        ServerRpcParams rpcParams = default) =>
        HandleCaptureStatus(victimSlot, capture, status, rpcParams.Receive.SenderClientId);
}
