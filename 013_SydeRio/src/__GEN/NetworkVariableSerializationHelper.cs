/*
 * Registers Netcode for GameObjects serializers and equality checkers for four snapshot structs so
 * network variables of those types can be synchronised. The RuntimeInitializeOnLoadMethod
 * attribute makes Unity call InitializeSerialization once at startup without any explicit caller.
 * Each type gets a serializer built on its INetworkSerializable implementation and an equality
 * checker built on IEquatable, both in their unmanaged-type forms.
 */
#pragma warning disable CS0109 // Disable warning about redundant 'new' keyword
#pragma warning disable IDE1006 // Disable warning about names that don't start with an uppercase letter
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Scripting;

namespace __GEN {
internal class NetworkVariableSerializationHelper
{
    [global::UnityEngine.RuntimeInitializeOnLoadMethod]
    internal static void InitializeSerialization() {
        // Each type is registered as a pair; the equality checker lets a network variable tell
        // whether a new value differs before it is sent.
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<SydeRio.Broadcast.BroadcastSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<SydeRio.Broadcast.BroadcastSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<SydeRio.Emergence.EmergenceSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<SydeRio.Emergence.EmergenceSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<SydeRio.HuntSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<SydeRio.HuntSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<SydeRio.ShipDoor.ShipDoorSnapshot>();
        Unity.Netcode.NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<SydeRio.ShipDoor.ShipDoorSnapshot>();
    }
}
}
