/*
 * Supplies the raycast, navmesh and occupancy queries the peek kernel needs through a read-only
 * adapter over Unity, and holds the static receive handlers for this enemy's network messages.
 * Each handler stops when there is no listening NetworkManager. Otherwise it reads the arguments
 * from the buffer in a fixed order, sets the execution stage so the matching RPC method runs its
 * local body, then resets the stage to None. Client-bound handlers pass the ClientRpcParams along,
 * and server-bound ones pass ServerRpcParams, which carry the sender's identity. A small phase
 * enum and an immutable pending-event record are declared here as well.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia
{
    public partial class ToyZombieAI : EnemyAI
    {
        /// <summary>
        /// Read-only raycast surface handed to the pure peek kernel.
        /// </summary>
        private readonly struct PeekWorld : IPeekWorld
        {
            /// <summary>
            /// Used only to read the NavMeshAgent's area mask and to skip this enemy in the
            /// occupancy check.
            /// </summary>
            private readonly ToyZombieAI _toy;
            /// <summary>
            /// Physics layer mask applied to every linecast.
            /// </summary>
            private readonly int _mask;

            internal PeekWorld(ToyZombieAI toy, int mask)
            {
                _toy = toy;
                _mask = mask;
            }

            /// <summary>
            /// Linecasts from one point to the other against the stored mask and ignores trigger
            /// colliders. On a hit only the point and surface normal are copied out; on a miss hit
            /// is default and false is returned.
            /// </summary>
            public bool Raycast(PeekVec3 from, PeekVec3 to, out PeekRayHit hit)
            {
                Vector3 a = ToVector(from);
                Vector3 b = ToVector(to);
                if (Physics.Linecast(a, b, out RaycastHit raycast, _mask, QueryTriggerInteraction.Ignore))
                {
                    hit = new PeekRayHit
                    {
                        Point = ToPeek(raycast.point),
                        Normal = ToPeek(raycast.normal),
                    };
                    return true;
                }

                hit = default;
                return false;
            }

            public bool SampleNavMesh(PeekVec3 point, float maxDistance, out PeekVec3 onMesh)
            {
                // Sampling with the agent's own area mask keeps the result on areas the agent can
                // walk. With no agent it falls back to every area.
                int mask = _toy.agent != null ? _toy.agent.areaMask : NavMesh.AllAreas;
                if (NavMesh.SamplePosition(ToVector(point), out NavMeshHit hit, maxDistance, mask))
                {
                    onMesh = ToPeek(hit.position);
                    return true;
                }

                onMesh = default;
                return false;
            }

            /// <summary>
            /// Reports whether any living player, or any other live spawned enemy, stands within
            /// radius of the point, with players checked first. The test is flat, so a body on a
            /// different floor directly above still counts.
            /// </summary>
            public bool Occupied(PeekVec3 point, float radius)
            {
                Vector3 at = ToVector(point);
                StartOfRound round = StartOfRound.Instance;
                // A missing StartOfRound or RoundManager instance is treated as an empty list
                // rather than an error.
                PlayerControllerB[]? players = round != null ? round.allPlayerScripts : null;
                if (players != null)
                {
                    for (int i = 0; i < players.Length; i++)
                    {
                        PlayerControllerB player = players[i];
                        if (!IsLivingPlayer(player))
                        {
                            continue;
                        }

                        if (WithinFlat(player.transform.position, at, radius))
                        {
                            return true;
                        }
                    }
                }

                RoundManager spawned = RoundManager.Instance;
                System.Collections.Generic.List<EnemyAI>? enemies = spawned != null ? spawned.SpawnedEnemies : null;
                if (enemies != null)
                {
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        EnemyAI it = enemies[i];
                        // Null slots, this enemy itself and dead enemies are skipped, so the toy
                        // never blocks its own candidate point.
                        if (it == null || it == _toy || it.isEnemyDead)
                        {
                            continue;
                        }

                        if (WithinFlat(it.transform.position, at, radius))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Horizontal test on X and Z only, inclusive at the edge. With a = (0, 5, 0), b = (3,
            /// 0, 4) and radius 5, dx² + dz² = 9 + 16 = 25 ≤ 25, so it returns true despite the
            /// 5-unit height gap. Comparing squares avoids a square root.
            /// </summary>
            private static bool WithinFlat(Vector3 a, Vector3 b, float radius)
            {
                float dx = a.x - b.x;
                float dz = a.z - b.z;
                return dx * dx + dz * dz <= radius * radius;
            }
        }

        /// <summary>
        /// Byte-backed phase values, where None is the default zero value.
        /// </summary>
        private enum PeekPhase : byte
        {
            None,
            Arming,
            Leaning,
            Retreating,
            Leaving,
        }

        /// <summary>
        /// Immutable record of an id, an integer value and a position, all fixed at construction.
        /// </summary>
        private readonly struct PendingSkillEvent
        {
            internal readonly byte Id;
            internal readonly int Value;
            internal readonly Vector3 Vector;

            internal PendingSkillEvent(byte id, int value, Vector3 vector)
            {
                Id = id;
                Value = value;
                Vector = vector;
            }
        }

#pragma warning disable 0618
        /// <summary>
        /// Receives StartViewLockClientRpc by reading a bit-packed ulong, then a float duration.
        /// Execute is set so the method runs its body locally instead of sending again.
        /// </summary>
        private static void __rpc_handler_4166427570(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // Without a listening NetworkManager the message is dropped before anything is read.
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong miniPulp);
            reader.ReadValueSafe(out float duration, default);
            ClientRpcParams targetClientRpcParams = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).StartViewLockClientRpc(miniPulp, duration, targetClientRpcParams);
            // Resetting to None means a later direct call of the method goes back to sending
            // rather than executing.
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives EndViewLockClientRpc with a single bit-packed ulong.
        /// </summary>
        private static void __rpc_handler_3829919972(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong miniPulp);
            ClientRpcParams targetClientRpcParams = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).EndViewLockClientRpc(miniPulp, targetClientRpcParams);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives ScreenFadeClientRpc: the ulong is followed by three floats, read as duration,
        /// fade time and maximum alpha. These reads must stay in the order the sender wrote them,
        /// or each value lands in the wrong parameter.
        /// </summary>
        private static void __rpc_handler_2196181152(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong miniPulp);
            reader.ReadValueSafe(out float duration, default);
            reader.ReadValueSafe(out float fadeTime, default);
            reader.ReadValueSafe(out float maxAlpha, default);
            ClientRpcParams targetClientRpcParams = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).ScreenFadeClientRpc(miniPulp, duration, fadeTime, maxAlpha, targetClientRpcParams);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives ScreenShakeClientRpc. The distance arrives as one unpacked byte, so it is
        /// limited to 0 through 255.
        /// </summary>
        private static void __rpc_handler_2062217113(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong targetEnemy);
            reader.ReadValueSafe(out byte distance, default(FastBufferWriter.ForPrimitives));
            ClientRpcParams targetClientRpcParams = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).ScreenShakeClientRpc(targetEnemy, distance, targetClientRpcParams);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives ForceFlashlightClientRpc with a single bit-packed ulong.
        /// </summary>
        private static void __rpc_handler_2628560811(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong miniPulp);
            ClientRpcParams targetClientRpcParams = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).ForceFlashlightClientRpc(miniPulp, targetClientRpcParams);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives DamagePlayerClientRpc as a bit-packed ulong followed by a bit-packed int.
        /// </summary>
        private static void __rpc_handler_332930612(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out ulong value);
            ByteUnpacker.ReadValueBitPacked(reader, out int id);
            ClientRpcParams value2 = rpcParams.Client;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((ToyZombieAI)target).DamagePlayerClientRpc(value, id, value2);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives ContactServerRpc. The Server stage lets the server-side body run, and the
        /// ServerRpcParams passed along identify the sending client.
        /// </summary>
        private static void __rpc_handler_3162102000(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out int toyId);
            ServerRpcParams server = rpcParams.Server;
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((ToyZombieAI)target).ContactServerRpc(toyId, server);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives FlashlightReportServerRpc as a bit-packed int followed by a bool.
        /// </summary>
        private static void __rpc_handler_1409248505(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out int toyId);
            reader.ReadValueSafe(out bool startedOn, default(FastBufferWriter.ForPrimitives));
            ServerRpcParams server = rpcParams.Server;
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((ToyZombieAI)target).FlashlightReportServerRpc(toyId, startedOn, server);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Receives SkillReportServerRpc. Unlike the other handlers, it reads an unpacked byte id
        /// first and then a bit-packed int.
        /// </summary>
        private static void __rpc_handler_4083614620(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            reader.ReadValueSafe(out byte id, default(FastBufferWriter.ForPrimitives));
            ByteUnpacker.ReadValueBitPacked(reader, out int value);
            ServerRpcParams server = rpcParams.Server;
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((ToyZombieAI)target).SkillReportServerRpc(id, value, server);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }
#pragma warning restore 0618

        /// <summary>
        /// Gives the NetworkBehaviour base a fixed type name string.
        /// </summary>
        protected override string __getTypeName()
        {
            return "ToyZombieAI";
        }
    }
}
