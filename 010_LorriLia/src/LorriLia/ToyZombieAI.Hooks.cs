/*
 * Gives ToyZombieAI one handler for every machine event that the awareness, catch, peeking and
 * revive mechanisms have no use for, so the shared fan-out can call each set for every event
 * without checking which ones care. Each body is empty, so the call returns at once and touches no
 * state. Putting code into one of these bodies makes that mechanism start reacting to the event,
 * on every path that raises it.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia;

// The machine events each mechanism ignores: the Raise*/Run* fan-out tells every set about every
// event, and these sets have nothing to do for the ones below.
public partial class ToyZombieAI : EnemyAI
{
    // Awareness
    private void SensesDamaged(int force, PlayerControllerB by) { }
    /// <summary>
    /// The awareness set has no empty noise or stun handler in this group, so those two events are
    /// not among the ones it ignores.
    /// </summary>
    private void SensesFlashlightSwitchedOn(PlayerControllerB player) { }
    private void SensesCatchLanded(PlayerControllerB victim, bool execution) { }
    private void SensesRevived() { }
    private void SensesReachedDestination() { }
    private void SensesClipEvent(string name) { }
    private void SensesTargetLost(PlayerControllerB player) { }
    private void SensesAlerted(PlayerControllerB player, float seconds) { }
    private void SensesSpawned() { }

    // The catch
    private void CatchNoiseHeard(Vector3 position, float loudness, int noiseID) { }
    /// <summary>
    /// Every event the catch ignores, from noises and damage through revival, targeting and alerts,
    /// leaves the catch's own state exactly as it was before the call.
    /// </summary>
    private void CatchDamaged(int force, PlayerControllerB by) { }
    private void CatchFlashlightSwitchedOn(PlayerControllerB player) { }
    private void CatchStunned(PlayerControllerB by) { }
    private void CatchCatchLanded(PlayerControllerB victim, bool execution) { }
    private void CatchDied() { }
    private void CatchRevived() { }
    private void CatchReachedDestination() { }
    private void CatchClipEvent(string name) { }
    private void CatchTargetGained(PlayerControllerB player) { }
    private void CatchTargetLost(PlayerControllerB player) { }
    private void CatchAlerted(PlayerControllerB player, float seconds) { }
    /// <summary>
    /// The catch is handed the frame's delta time like every set, but it does no per-frame work
    /// through this hook.
    /// </summary>
    private void CatchLocalFrame(float dt) { }
    private void CatchSpawned() { }

    // Peeking
    private void PeekNoiseHeard(Vector3 position, float loudness, int noiseID) { }
    /// <summary>
    /// Peeking has no empty damage, flashlight, per-frame or spawn handler here, so those four
    /// events are not among the ones it ignores.
    /// </summary>
    private void PeekStunned(PlayerControllerB by) { }
    private void PeekCatchLanded(PlayerControllerB victim, bool execution) { }
    private void PeekDied() { }
    private void PeekRevived() { }
    private void PeekReachedDestination() { }
    private void PeekClipEvent(string name) { }
    private void PeekTargetGained(PlayerControllerB player) { }
    private void PeekTargetLost(PlayerControllerB player) { }
    private void PeekAlerted(PlayerControllerB player, float seconds) { }

    // Revive. ReviveDied stays empty: RaiseDied is called from inside HostDied.
    private void ReviveNoiseHeard(Vector3 position, float loudness, int noiseID) { }
    private void ReviveDamaged(int force, PlayerControllerB by) { }
    private void ReviveFlashlightSwitchedOn(PlayerControllerB player) { }
    private void ReviveStunned(PlayerControllerB by) { }
    private void ReviveCatchLanded(PlayerControllerB victim, bool execution) { }
    private void ReviveDied() { }
    /// <summary>
    /// Revival itself asks nothing more of the revive set; only the death path is routed elsewhere.
    /// </summary>
    private void ReviveRevived() { }
    private void ReviveReachedDestination() { }
    private void ReviveClipEvent(string name) { }
    private void ReviveTargetGained(PlayerControllerB player) { }
    private void ReviveTargetLost(PlayerControllerB player) { }
    private void ReviveAlerted(PlayerControllerB player, float seconds) { }
}
