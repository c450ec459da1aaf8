/*
 * Runs one server-side claw attack against a single player, in three timed phases. First it waits
 * up to 0.6 s for the target to come into reach while turning toward them. Then a 0.65 s wind-up
 * keeps tracking the target. Last, a final contact check decides hit or miss, followed by a 0.55 s
 * recovery before the claw latch is released. At each resume the routine checks IsServer and
 * ServerOwnsClaw with its sequence token, so a cancelled or newer claw stops this one. The file
 * also declares small enums and value structs used by other parts of the partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace SyroLix;

public sealed partial class CreepyDollAI : EnemyAI
{
    /// <summary>
    /// Three reasons an execution can be released: End, Abort or Despawn.
    /// </summary>
    private enum ExecutionRelease : byte
    {
        End,
        Abort,
        Despawn
    }

    private enum ServerNavigationOwner
    {
        None,
        Pursuit,
        Investigation,
        PeekApproach
    }

    #region Combat

    /// <summary>
    /// Yields once per frame while aligning and winding up. The sequence number is a token checked
    /// by ServerOwnsClaw after every yield, so a routine that has been replaced exits instead of
    /// acting on the newer claw's state.
    /// </summary>
    private IEnumerator ServerSlashSequence(ulong playerClientId, int sequence)
    {
        try
        {
            // Alignment budget: a claw started at t=10 that still sees only Facing gives up at
            // t=10.6.
            var deadline = Time.time + 0.6f;
            // Zero makes the first pass refresh head focus and pursuit at once.
            var nextHeadQuarterFocusAt = 0f;
            while (true)
            {
                if (!IsServer || !ServerOwnsClaw(sequence))
                {
                    yield break;
                }

                // Aborting here also pushes _nextContactTime 0.5 s ahead, which delays the next
                // contact attempt.
                if (ServerIsCrouching())
                {
                    _nextContactTime = Time.time + 0.5f;
                    Plugin.Log?.LogInfo(
                        "[CreepyDollAI][combat] claw abandoned before windup: "
                        + $"player={playerClientId}, reason=crouching.");
                    yield break;
                }

                var player = FindPlayerByClientId(playerClientId);
                var geometry = ClassifyClawGeometry(
                    player,
                    ContactRange,
                    true,
                    true);
                // Only InReach leaves the alignment loop and moves on to the wind-up.
                if (geometry == ClawGeometry.InReach)
                {
                    break;
                }

                // Any result other than Facing aborts at once. Facing keeps waiting, but only
                // until the deadline.
                if (geometry != ClawGeometry.Facing || Time.time >= deadline)
                {
                    _nextContactTime = Time.time + 0.5f;
                    Plugin.Log?.LogInfo(
                        $"[CreepyDollAI][combat] claw abandoned before windup: player={playerClientId}, "
                        + "reason="
                        + $"{HushdollPerception.DescribeClawGeometry(geometry)}"
                        + (geometry == ClawGeometry.Facing
                            ? " (align timed out)"
                            : string.Empty)
                        + ".");
                    yield break;
                }

                // She keeps pivoting toward the victim during the grace window, so a human who sidesteps her approach
                // path still ends up in range on a closer re-check rather than walking away scot-free mid-alignment.
                FacePosition(player.transform.position, Time.deltaTime, 540f);
                // Head focus and mobile pursuit are refreshed every ClawHeadFocusRefreshSeconds,
                // while turning happens every frame.
                if (Time.time >= nextHeadQuarterFocusAt)
                {
                    nextHeadQuarterFocusAt =
                        Time.time + ClawHeadFocusRefreshSeconds;
                    FocusHeadOnPlayerServer(player, 0.45f);
                    if (ServerMobileClawActive)
                    {
                        ContinueMobileClawPursuit(player);
                    }
                }

                yield return null;
            }

            // The player is looked up again after the loop because the earlier reference is scoped
            // to the loop.
            var snapshot = FindPlayerByClientId(playerClientId);
            if (snapshot == null)
            {
                yield break;
            }

            // The wind-up and the encounter stimulus begin only after the target was in reach.
            StartClawWindupServer(snapshot);
            NoteEncounterStimulus(snapshot, true);

            var presentationEnd = Time.time + Mathf.Max(0.05f, 0.65f);
            // Reset so that tracking during the wind-up refreshes on its first frame.
            nextHeadQuarterFocusAt = 0f;
            while (Time.time < presentationEnd)
            {
                if (!IsServer || !ServerOwnsClaw(sequence))
                {
                    yield break;
                }

                var aiming = FindPlayerByClientId(playerClientId);
                // A missing, dead or crouching case ends the wind-up early but does not abort.
                // Control falls through to resolution, so the strike still resolves as a miss.
                if (aiming == null || aiming.isPlayerDead || ServerIsCrouching())
                {
                    break;
                }

                FacePosition(aiming.transform.position, Time.deltaTime, 540f);
                if (Time.time >= nextHeadQuarterFocusAt)
                {
                    nextHeadQuarterFocusAt = Time.time + ClawHeadFocusRefreshSeconds;
                    FocusHeadOnPlayerServer(aiming, 0.45f);
                    if (ServerMobileClawActive)
                    {
                        ContinueMobileClawPursuit(aiming);
                    }
                }

                yield return null;
            }

            // Checked again because ownership may have changed during the last frame's yield.
            if (!IsServer || !ServerOwnsClaw(sequence))
            {
                yield break;
            }

            var finalTarget = FindPlayerByClientId(playerClientId);
            if (finalTarget != null && !finalTarget.isPlayerDead)
            {
                FacePosition(finalTarget.transform.position, Time.deltaTime, 540f);
                FocusHeadOnPlayerServer(finalTarget, 0.65f);
            }

            // A player who crouched after the wind-up end does not take the damage, but her arm still closes.
            bool connected;
            string missReason;
            if (ServerIsCrouching())
            {
                connected = false;
                missReason = "crouching";
            }
            else
            {
                // Hit is decided by ClassifyClawContact at the moment of impact, not by the
                // approach check, so a target who stepped out during the wind-up misses.
                var impactGeometry = ClassifyClawContact(finalTarget);
                connected = impactGeometry == ClawGeometry.InReach;
                missReason = connected ? null : HushdollPerception.DescribeClawGeometry(impactGeometry);
            }

            if (connected)
            {
                ApplyClawHitClientRpc(playerClientId, 50);
            }

            // Sent on both hit and miss, so every client sees the strike resolve.
            ResolveClawClientRpc(true);

            _serverSlashPresentationOpen = false;
            yield return new WaitForSeconds(0.55f);
            // After recovery, a claw that now belongs to another sequence keeps its latch.
            if (!ServerOwnsClaw(sequence))
            {
                yield break;
            }

            ReleaseClawLatch();
            Plugin.Log?.LogInfo(
                $"[CreepyDollAI][combat] slash outcome: player={playerClientId}, "
                + "result="
                + (connected ? "hit" : "miss")
                + (connected ? ", damage=50" : ", reason=" + missReason)
                + ".");
        }
        finally
        {
            // Cleans up only while this sequence still owns the claw, so a replaced routine never
            // clears the newer routine's handle.
            if (ServerOwnsClaw(sequence))
            {
                _serverClawRoutine = null;
                CancelServerClaw();
            }
        }
    }

    #endregion

    /// <summary>
    /// Reasons a peek search can stop: the end of the path, a closed door, or a saturated door
    /// search.
    /// </summary>
    private enum PeekSearchEnd : byte
    {
        PathEnd,
        ClosedDoor,
        DoorSearchSaturated
    }

    /// <summary>
    /// Value type: a modified copy must be stored back to take effect. SampleIndex and AheadMeters
    /// place the candidate along the searched path.
    /// </summary>
    private struct PeekCandidate
    {
        internal PeekCandidateKind Kind;
        internal Vector3 Point;
        internal Vector3 Axis;
        internal float AheadMeters;
        internal int SampleIndex;
        internal float ApertureHeight;
        internal float ApertureWidth;
        internal DoorLock Door;
    }

    private enum PeekCandidateKind : byte
    {
        Opening,
        WallEdge
    }

    /// <summary>
    /// Categories a light source can fall into when darkness is judged.
    /// </summary>
    private enum DarknessLightKind : byte
    {
        Scene,
        Powered,
        Ship,
        Item,
        Helmet
    }

    /// <summary>
    /// Value struct pairing a light with its category. Item and Player are set only for lights
    /// carried by an item or a player.
    /// </summary>
    private struct DarknessLightSource
    {
        public Light Light;
        public DarknessLightKind Kind;
        public bool Flashlight;
        public GrabbableObject Item;
        public GameNetcodeStuff.PlayerControllerB Player;
    }

    /// <summary>
    /// Value struct of stop point and pose values. Copies are independent, so an edited copy must
    /// be written back.
    /// </summary>
    private struct PeekPlan
    {
        internal Vector3 Stop;
        internal bool StopOnNavMesh;
        internal float StopWalkMeters;
        internal Vector3 Eye;
        internal float Crouch;
        internal float Lean;
        internal float Pitch;
        internal float Roll;
        internal Collider ViewBlocker;
    }
}
