using UnityEngine;

namespace BeldaRa.AI;

/// <summary>
/// Keeps the masked identity table bound and pruned every frame, from the plug-in's kept-alive
/// host, so it runs whether or not a Choir is alive.
/// </summary>
internal sealed class ChoirMaskedIdentityUpkeep : MonoBehaviour
{
    private void Update() => ChoirMaskedIdentity.Update();
}
