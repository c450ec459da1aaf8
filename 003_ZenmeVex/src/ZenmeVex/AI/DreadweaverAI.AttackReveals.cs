/*
 * Handles the attack-setup phase. Each tick it confirms the stalk target and, at most every 0.7 s,
 * searches for a reveal position, with looser rules as the phase ages. A found position goes to
 * BeginAttackReveal. That method either completes the reveal at once or, when the creature is in
 * the vanish-reposition state or has rapid re-engagements counted, starts one coroutine. The
 * coroutine teleports the creature, plays a directional cue, waits 0.72 s and then completes the
 * reveal from wherever the creature stands. Searches that still fail after 12 s go to
 * RetryAttackPlacement, which restarts the whole stalk cycle on its fourth call.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI
    {
        private void TickAttackSetup()
        {
            PlayerControllerB target = RequireStalkTarget();
            if (target == null)
            {
                // A missing target restarts the cycle only when the gap can't be held; otherwise
                // the tick just returns and waits for the target to come back.
                if (!HoldStalkThroughTargetGap())
                {
                    RestartStalkCycle("target lost during attack setup");
                }
                return;
            }

            if (Time.time < _nextActionTime)
            {
                return;
            }

            _nextActionTime = Time.time + 0.7f;
            float setupAge = Time.time - _phaseEnteredAt;
            // After 3 s the search may place the reveal inside the player's view, and from 8 s the
            // last argument turns true; at setupAge 5 that gives true and false.
            bool allowRevealInPlayerView = setupAge > 3f;
            if (!TryFindAttackRevealPosition(target, allowRevealInPlayerView, 0f, out Vector3 selectedPosition, setupAge >= 8f))
            {
                // Keep searching for a while before retrying the placement.
                if (setupAge > 12f)
                {
                    RetryAttackPlacement(target, "no initial attack reveal found");
                }
                return;
            }

            BeginAttackReveal(target, selectedPosition, AttackEngageMode.WalkThenRun);
        }

        private void RetryAttackPlacement(PlayerControllerB target, string reason)
        {
            // The counter is incremented before the test, so calls one to three drop back to the
            // hidden delay and the fourth restarts the stalk cycle.
            if (++_attackPlacementRetries > 3)
            {
                RestartStalkCycle($"attack placement failed 3 times ({reason})");
                return;
            }

            StopSearchIfNeeded();
            StopAgent();
            EnterPhase(StateHiddenPreAttackDelay);
            _nextActionTime = Time.time + 2f;
            StartAttackRecoverySearch(target.transform.position);
            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] Short placement retry: {reason}.");
            }
        }

        private void BeginAttackReveal(PlayerControllerB target, Vector3 position, AttackEngageMode engageMode)
        {
            // Rapid re-engagements play a directional cue before the reveal completes.
            if (currentBehaviourStateIndex == StateAttackVanishReposition || _rapidReengagementCount > 0)
            {
                if (currentBehaviourStateIndex != StateAttackVanishReposition)
                {
                    EnterPhase(StateAttackVanishReposition);
                }

                // Only one cue routine runs at a time; a second call while it runs returns without
                // replacing it, so the first requested position wins.
                if (_reengageCueRoutine == null)
                {
                    _reengageCueRoutine = StartCoroutine(ReengageCueRoutine(target, position, engageMode));
                }
                return;
            }

            CompleteAttackReveal(target, position, engageMode, false);
        }

        private IEnumerator ReengageCueRoutine(PlayerControllerB target, Vector3 position, AttackEngageMode engageMode)
        {
            StopSearchIfNeeded();

            TeleportFacing(position, GetPlayerFocusPoint(target));
            StartCamoPreviewServer(0.72f);
            PlayDirectionalCamoCueServer(0.58f);
            yield return new WaitForSeconds(0.72f);

            // After the wait the reveal is dropped if the target became invalid or the state moved
            // on; post-target-down handling runs only in the first case.
            if (!IsValidTarget(target) || currentBehaviourStateIndex != StateAttackVanishReposition)
            {
                _reengageCueRoutine = null;
                if (!IsValidTarget(target))
                {
                    ResolvePostTargetDown();
                }
                yield break;
            }

            // The reveal uses the creature's actual position after the teleport and wait, not the
            // position that was passed in.
            Vector3 resolvedPosition = transform.position;
            // The handle is cleared before completing, so a fresh cue can start from inside
            // CompleteAttackReveal; this path passes true, unlike the direct call.
            _reengageCueRoutine = null;

            CompleteAttackReveal(target, resolvedPosition, engageMode, true);
        }
    }
}
