/*
 * Runs the server-side grab attack as a coroutine. The grab animation is started, the routine
 * waits for the grab-contact animation event, then asks the server to seize whoever
 * ResolveGrabVictim returns. Once the grab clip's duration has passed and a player is still held,
 * a mood roll picks one of three follow-ups: stare then drop, throw (survivable or lethal), or
 * lift and crush. Each follow-up plays its own animation and releases the player by setting
 * HeldPlayerIndex to -1. Every wait ends early if the enemy dies, and the action flags are reset
 * on the way out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI
{
    public sealed partial class ModerAI : EnemyAI, IVisibleThreat
    {
        private IEnumerator GrabRoutine(PlayerControllerB target)
        {
            float start = Time.time;
            // The event counter is read before the animation starts, so any change in it
            // afterwards means this grab's contact event fired, not an earlier one.
            int grabMark = EventMark(ModerAnimEvent.GrabContact);
            _faceTarget = null;
            PlayActionServer(ModerAction.Grab);

            // Caps the wait at the contact frame's time plus half a second, so a missing or
            // skipped animation event cannot stall the routine.
            float endCap = start + Seconds(GrabContactFrame) + 0.5f;
            while (!isEnemyDead && EventMark(ModerAnimEvent.GrabContact) == grabMark && Time.time < endCap)
            {
                yield return null;
            }

            if (!isEnemyDead)
            {
                PlayerControllerB victim = ResolveGrabVictim();
                if (victim != null)
                {
                    // The victim is sent by slot index. The player is only really held once the
                    // server handles this request and sets HeldPlayer.
                    RequestGrabServerRpc(SlotOf(victim));
                }
            }

            float grabEnd = start + Seconds(GrabFrames);
            while (!isEnemyDead && Time.time < grabEnd)
            {
                yield return null;
            }

            if (!isEnemyDead && HeldPlayer != null)
            {
                // HeldPlayer is checked again here because the grab request may have failed, or
                // the player may have been released during the grab clip.
                ModerGrabOutcome outcome = ModerMoodLogic.ChooseGrabOutcome(_agitation, UnityEngine.Random.value, Config.CrushChance.Value, DynamicDirectorActive);
                if (outcome == ModerGrabOutcome.StareAndDrop)
                {
                    _nonLethalGrab = true;
                    PlayerControllerB cmHeld = HeldPlayer;
                    if (cmHeld != null && IsSpawned)
                    {
                        _hypnosisEngaged.Value = true;
                        // The RPC goes only to the owner of the held player's client. The hypnosis
                        // flag is a network variable, so every client also sees that the stare has
                        // begun.
                        StareDropFearClientRpc((ulong)HeldPlayerIndex.Value, VictimRpc.TargetOwner(cmHeld));
                    }
                    // The held player stays up to two seconds, and less if HeldPlayer is cleared
                    // some other way first.
                    float cmEnd = Time.time + 2f;
                    while (!isEnemyDead && IsSpawned && HeldPlayer != null && Time.time < cmEnd)
                    {
                        yield return null;
                    }
                    if (IsSpawned)
                    {
                        _hypnosisEngaged.Value = false;
                        if (!isEnemyDead)
                        {
                            // Releasing is skipped if the enemy died in the meantime.
                            HeldPlayerIndex.Value = -1;
                        }
                    }
                    if (Verbose)
                    {
                        ManualLogSource cmLog = Plugin.Log;
                        if (cmLog != null)
                        {
                            cmLog.LogInfo(string.Format("[ModerAI] Cat-and-mouse StareAndDrop completed (agitation {0:F1}).", _agitation));
                        }
                    }
                }
                else if (outcome == ModerGrabOutcome.SurvivableToss || outcome == ModerGrabOutcome.LethalThrow)
                {
                    bool survivable = outcome == ModerGrabOutcome.SurvivableToss;
                    _nonLethalGrab = survivable;
                    // Later timings count from the start of the throw, not from the start of the
                    // grab.
                    start = Time.time;

                    int throwMark = EventMark(ModerAnimEvent.ThrowRelease);
                    PlayActionServer(ModerAction.Throw);
                    float throwEndCap = start + Seconds(ThrowReleaseFrame) + 0.5f;
                    while (!isEnemyDead && EventMark(ModerAnimEvent.ThrowRelease) == throwMark && Time.time < throwEndCap)
                    {
                        yield return null;
                    }

                    PlayerControllerB victim = HeldPlayer;
                    if (!isEnemyDead && IsSpawned && victim != null)
                    {
                        int heldSlot = HeldPlayerIndex.Value;
                        if (!survivable)
                        {
                            // Only a lethal throw records the thrown player's slot together with
                            // its client id, so later checks can match the same client through
                            // ModerPlayer.IsSame.
                            _thrown = new ModerPlayer(heldSlot, victim.actualClientId);
                        }
                        Vector3 launch = survivable ? ThrowLaunch(ModerMoodLogic.SurvivableTossSpeed, ModerMoodLogic.SurvivableTossElevationDegrees) : ThrowLaunch(Config.ThrowSpeed.Value, ThrowElevationDegrees);
                        // The slot is kept in heldSlot before the index is cleared, because the
                        // throw RPC still needs it.
                        HeldPlayerIndex.Value = -1;
                        ThrowVictimClientRpc((ulong)heldSlot, launch, VictimRpc.TargetOwner(victim));
                    }
                    else if (!isEnemyDead && IsSpawned)
                    {
                        // This releases the hold even when HeldPlayer became null during the
                        // windup.
                        HeldPlayerIndex.Value = -1;
                    }
                    _threw = true;
                    float throwHold = start + Seconds(ThrowFrames);
                    while (!isEnemyDead && Time.time < throwHold)
                    {
                        yield return null;
                    }
                }
                else if (outcome == ModerGrabOutcome.Crush)
                {
                    start = Time.time;
                    // Both the crush and drop marks are read before LiftCrush plays, because both
                    // events come from that one clip.
                    int crushMark = EventMark(ModerAnimEvent.Crush);
                    int dropMark = EventMark(ModerAnimEvent.Drop);
                    PlayActionServer(ModerAction.LiftCrush);

                    float crushEndCap = start + Seconds(CrushFrame) + 0.5f;
                    while (!isEnemyDead && EventMark(ModerAnimEvent.Crush) == crushMark && Time.time < crushEndCap)
                    {
                        yield return null;
                    }
                    PlayerControllerB victim = HeldPlayer;
                    if (!isEnemyDead && IsSpawned && victim != null)
                    {
                        CrushVictimClientRpc((ulong)HeldPlayerIndex.Value, VictimRpc.TargetOwner(victim));
                    }
                    // The drop wait is capped at the drop frame's time plus half a second, counted
                    // from the crush start.
                    float victimFinish = start + Seconds(DropFrame) + 0.5f;
                    while (!isEnemyDead && IsSpawned && EventMark(ModerAnimEvent.Drop) == dropMark && Time.time < victimFinish)
                    {
                        yield return null;
                    }
                    if (!isEnemyDead && IsSpawned)
                    {
                        HeldPlayerIndex.Value = -1;
                    }
                    float crushHold = start + Seconds(LiftCrushFrames);
                    while (!isEnemyDead && Time.time < crushHold)
                    {
                        yield return null;
                    }
                }
            }

            // Reached on every path, including death, because the wait loops only exit early and
            // never leave the routine. The next throw roll is redrawn and the action is marked
            // finished.
            _throwRoll = UnityEngine.Random.value;
            _actionDone = true;
            _actionRoutine = null;
        }
    }
}
