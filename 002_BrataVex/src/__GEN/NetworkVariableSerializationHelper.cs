/*
 * Registers Unity Netcode network-variable support for three BrataVex value types.
 * Type05DoorRecord is serialized by raw memory copy. Type05NetState and Type05BodyNetState go
 * through their INetworkSerializable implementations. All three are compared for change through
 * IEquatable.
 */
using Unity.Netcode;
using BrataVex;

namespace __GEN
{
    internal class NetworkVariableSerializationHelper
    {
		/// <summary>
		/// Unity calls this method on its own at load, so it needs no caller.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethod]
		internal static void InitializeSerialization()
		{
			NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<global::BrataVex.Type05DoorRecord>();
			NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<global::BrataVex.Type05DoorRecord>();
			NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<global::BrataVex.Type05NetState>();
			NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<global::BrataVex.Type05NetState>();
			NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<global::BrataVex.Type05BodyNetState>();
			NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<global::BrataVex.Type05BodyNetState>();
		}
    }
}
