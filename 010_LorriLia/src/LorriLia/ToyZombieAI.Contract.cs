/*
 * Runs the host's fixed-rate decision chain for the toy and fans each event out to the mechanism
 * sets (senses, catch, Peek, revive) and the skill. RunHostTick runs the senses first, then offers
 * the tick to revive (when dead), flinch, skill, dash, Peek, catch, flee, chase and roam in that
 * order; the first step that returns true ends the tick. Every notification to a set sits in its
 * own try, and Fault logs only the first failure per site. HostTryCatch turns a catch attempt into
 * a refusal, an execution, a swing or a direct hit. The Host helpers at the end act locally when
 * the subject is this machine's player and otherwise send a client RPC. Per-slot alert arrays and
 * the Peek fields are shared with the other parts of the class.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace LorriLia;

/// The seam between the mechanisms: the senses, the catch, the Peek, the revive and the
/// skill. Every mechanism's notification is isolated: one throwing skips itself; the rest
/// still run.
public partial class ToyZombieAI
{
    /// <summary>
    /// Returns true when it handled the tick, which stops RunHostTick before RoamTick. It runs only
    /// on the spawned, bound server while the state is Chasing.
    /// </summary>
    private bool ChaseTick(float dt)
    {
        if (!IsServer || !IsSpawned || !_bound || State != ToyState.Chasing) return false;

        // The target is read once, so every check below judges the same player.
        var target = Target;
        int slot = SlotOf(target);
        // The slot indexes the per-player arrays _notice and _noticed, so a target that is not
        // counted or has no slot in range ends the chase without a walk to the last known point.
        if (!IsCounted(target) || slot < 0 || slot >= MaxPlayerSlots)
        {
            HostDropChase(walkToLastKnown: false, "target dead or gone");
            // After a drop, the result reports whether the state is still Chasing. If the drop
            // moved the state elsewhere, false lets RoamTick run in this same tick.
            return State == ToyState.Chasing;
        }

        if (!HostMayTarget(target))
        {
            // An untargetable player is dropped, but the toy still walks to where it last knew
            // them to be.
            HostDropChase(walkToLastKnown: true, "not targetable");
            return State == ToyState.Chasing;
        }
        if (_notice[slot] == ToyNotice.Vetoed)
        {
            // The skill can veto a player per slot, and a veto drops the chase the same way an
            // untargetable player does.
            HostDropChase(walkToLastKnown: true, "ignored by the skill");
            return State == ToyState.Chasing;
        }

        if (ObnoTec.Shared.EnemyStun.IsStunned(this))
        {
            // A stunned toy holds in place, yet the tick still counts as handled and the
            // locomotion clip is refreshed.
            HostHoldStunned();
        }
        else if (_noticed[slot])
        {
            // While the player is currently noticed, the toy runs straight at their live position.
            HostMoveTo(target.transform.position, HostGait(ToyGait.Run, target));
        }
        else
        {
            // Without a current notice, the chase lives only as long as the memory window that
            // starts at _targetNoticedAt and lasts ChaseMemory, as ChaseExpired judges it.
            if (!ToySensesLogic.ChaseExpired(Time.time, _targetNoticedAt, Plugin.ModConfig.ChaseMemory.Value))
            {
                // Head for where the player was last known to be, never for where they went.
                var last = LastKnownPosition;
                // Once it reaches the last known point, the toy holds there until the memory runs
                // out.
                if (IsNear(last)) HostHold();
                else HostMoveTo(last, HostGait(ToyGait.Run, target));
            }
            else
            {
                HostDropChase(walkToLastKnown: false, "chase memory ran out");
                return State == ToyState.Chasing;
            }
        }

        // The clip is refreshed after whichever movement choice was made, so it matches the gait
        // chosen this tick.
        HostLocomotionClip();
        return true;
    }

    /// Patrol and investigation.
    private bool RoamTick(float dt)
    {
        if (!IsServer || !IsSpawned || !_bound || agent == null) return false;

        switch (State)
        {
            case ToyState.Investigating: InvestigateStep(); break;
            case ToyState.Roaming: PatrolStep(); break;
            // Every state other than Investigating or Roaming is left to the other steps.
            default: return false;
        }
        // Refresh after the step: investigating can start this frame.
        if (State == ToyState.Roaming || State == ToyState.Investigating) HostLocomotionClip();
        return true;
    }

    /// <summary>
    /// Applies a hit on the host. Hits on a dead toy and hits with zero or negative force are
    /// ignored.
    /// </summary>
    private void HostHandleHit(int force, PlayerControllerB by, int hitID)
    {
        if (isEnemyDead || IsDead || force <= 0) return;

        // HP drops before the notifications, so listeners see the reduced value. With 3 HP, a
        // force of 2 leaves 1 and the flinch gets killed false; a force of 3 leaves 0, so the kill
        // runs and the flinch gets killed true.
        enemyHP -= force;
        RaiseDamaged(force, by);
        if (enemyHP <= 0 && !isEnemyDead) KillEnemyOnOwnerClient();
        // killed is worked out after the kill call, so either HP at or below zero or the dead flag
        // set by the kill counts.
        HostTryFlinch(by, killed: enemyHP <= 0 || isEnemyDead);
    }

    /// Attempts a catch on one victim, reserving the outcome the moment the answer is yes.
    internal bool HostTryCatch(
        PlayerControllerB victim, bool alwaysExecute, ToyCatchPath path)
    {
        // Host dummies and a toy without a kind never catch.
        if (!IsServer || !HasKind || !IsSpawned || victim == null
            || VictimRpc.IsHostDummy(victim)) return false;

        if (isEnemyDead || State == ToyState.Dead || IsExecuting)
        {
            HostLogRefusal(victim, path, "the toy is busy (dead or executing)");
            return false;
        }
        // No victim may be claimed by a second execution while another already holds one.
        if (AnyToyExecutes(victim))
        {
            HostLogRefusal(victim, path, "held by another enemy");
            return false;
        }
        // Swing state is refreshed before the gate reads IsFlinching and IsSwinging.
        HostCheckSwing(despawned: false);
        var gate = ToySwingLogic.Gate(IsFlinching, IsSwinging);
        // Any gate other than Open refuses, using the gate's own description.
        if (gate != ToyCatchGate.Open)
        {
            HostLogRefusal(victim, path, ToySwingLogic.Describe(gate));
            return false;
        }

        // Damage charged since the last tick lands before the window is judged.
        HostSweepHitGaps();

        var cfg = Plugin.ModConfig;
        // The slot keys the hit gap checked in Decide and started on the direct-hit path below.
        int slot = SlotOf(victim);
        // Damage is rolled once and reused by the decision, the swing and the direct hit, so all
        // three agree.
        int damage = HostRollDamage(victim);
        // A caller asking for an execution overrides the configured rule for this attempt only.
        var effectiveRule = alwaysExecute
            ? ToyCatchRule.AlwaysExecute : cfg.CatchRule.Value;

        // Decide weighs the rule, the victim's health against the rolled damage and the
        // execute-at-health percent, targetability, whether this slot's hit gap is open and
        // whether the victim is busy. Its reason explains the outcome.
        var outcome = ToyCatchLogic.Decide(
            effectiveRule,
            victim.health,
            damage,
            cfg.ExecuteAtHealthPercent.Value,
            HostMayTarget(victim),
            HitGaps.IsOpen(slot, victim.actualClientId, Time.time),
            IsBusy(victim),
            out var reason);
        if (outcome == ToyCatchOutcome.Refuse)
        {
            // A held victim is an observation worth recording, and only there.
            HostLogRefusal(victim, path,
                reason == ToyCatchReason.NotTargetable
                    && victim.inAnimationWithEnemy != null
                        ? "held by another enemy"
                        : ToyCatchLogic.Describe(reason));
            return false;
        }

        // Accepted: the remembered attempt ends, whatever the outcome turns out to be.
        _lastRefusedVictim = null;
        // The execution path returns whatever HostStartExecution reports.
        if (outcome == ToyCatchOutcome.Execute)
            return HostStartExecution(victim, path, reason);

        // Whether the hit lands through a swing depends on the path and on dashing. The swing
        // carries the rule and damage chosen here, and its damage is not applied here.
        if (ToySwingLogic.Swings(path, IsDashing))
        {
            HostStartSwing(victim, path, effectiveRule, damage);
            return true;
        }

        // A direct hit starts this slot's gap at the current time with the configured interval,
        // and the IsOpen check above reads that gap on later attempts.
        HitGaps.Start(slot, victim.actualClientId, Time.time, cfg.HitIntervalSeconds.Value);
        HostDamageAndLog(victim, damage, ToyCatchLogic.Describe(path));
        // The clip is AttackClip plus an index that AttackClipIndex picks from the row's attack
        // clip count and a random value.
        HostPlayClip(AttackClip
            + ToyCatchLogic.AttackClipIndex(Row.AttackClips, Random.value), 1f, IdleSpeed);
        // execution false makes RaiseCatchLanded play the hit sound.
        RaiseCatchLanded(victim, execution: false);
        return true;
    }

    /// Every set that tells a mechanism about a machine event, in one place each. One
    /// throwing skips itself, the rest still run. A site's first failure is logged; later
    /// failures there are not.
    internal static void Fault(string site, System.Exception e)
    {
        // FaultedSites is shared by every toy because Fault is static, so once a site has logged
        // on one toy its later failures on any toy stay silent. No log exists when Plugin.Log is
        // null.
        if (FaultedSites.Add(site))
            Plugin.Log?.LogError($"[Toy Zombie] {site} failed; later failures there are not logged. {e}");
    }

    /// <summary>
    /// Server-only and live-only, like the other host events. The sets hear the event in the order
    /// senses, catch, Peek and revive, with the skill last.
    /// </summary>
    internal void RaiseNoiseHeard(Vector3 position, float loudness, int noiseID)
    {
        if (!IsServer || !_live) return;
        try { SensesNoiseHeard(position, loudness, noiseID); } catch (System.Exception e) { Fault(nameof(SensesNoiseHeard), e); }
        try { CatchNoiseHeard(position, loudness, noiseID); } catch (System.Exception e) { Fault(nameof(CatchNoiseHeard), e); }
        try { PeekNoiseHeard(position, loudness, noiseID); } catch (System.Exception e) { Fault(nameof(PeekNoiseHeard), e); }
        try { ReviveNoiseHeard(position, loudness, noiseID); } catch (System.Exception e) { Fault(nameof(ReviveNoiseHeard), e); }
        try { _skill.OnNoiseHeard(position, loudness, noiseID); } catch (System.Exception e) { Fault("Skill.OnNoiseHeard", e); }
    }

    /// <summary>
    /// Called from HostHandleHit after HP is reduced and before any kill.
    /// </summary>
    internal void RaiseDamaged(int force, PlayerControllerB by)
    {
        if (!IsServer || !_live) return;
        try { SensesDamaged(force, by); } catch (System.Exception e) { Fault(nameof(SensesDamaged), e); }
        try { CatchDamaged(force, by); } catch (System.Exception e) { Fault(nameof(CatchDamaged), e); }
        try { PeekDamaged(force, by); } catch (System.Exception e) { Fault(nameof(PeekDamaged), e); }
        try { ReviveDamaged(force, by); } catch (System.Exception e) { Fault(nameof(ReviveDamaged), e); }
        try { _skill.OnDamaged(force, by); } catch (System.Exception e) { Fault("Skill.OnDamaged", e); }
    }

    internal void RaiseFlashlightSwitchedOn(PlayerControllerB player)
    {
        if (!IsServer || !_live) return;
        try { SensesFlashlightSwitchedOn(player); } catch (System.Exception e) { Fault(nameof(SensesFlashlightSwitchedOn), e); }
        try { CatchFlashlightSwitchedOn(player); } catch (System.Exception e) { Fault(nameof(CatchFlashlightSwitchedOn), e); }
        try { PeekFlashlightSwitchedOn(player); } catch (System.Exception e) { Fault(nameof(PeekFlashlightSwitchedOn), e); }
        try { ReviveFlashlightSwitchedOn(player); } catch (System.Exception e) { Fault(nameof(ReviveFlashlightSwitchedOn), e); }
        try { _skill.OnFlashlightSwitchedOn(player); } catch (System.Exception e) { Fault("Skill.OnFlashlightSwitchedOn", e); }
    }

    internal void RaiseStunned(PlayerControllerB by)
    {
        if (!IsServer || !_live) return;
        try { SensesStunned(by); } catch (System.Exception e) { Fault(nameof(SensesStunned), e); }
        try { CatchStunned(by); } catch (System.Exception e) { Fault(nameof(CatchStunned), e); }
        try { PeekStunned(by); } catch (System.Exception e) { Fault(nameof(PeekStunned), e); }
        try { ReviveStunned(by); } catch (System.Exception e) { Fault(nameof(ReviveStunned), e); }
        try { _skill.OnStunned(by); } catch (System.Exception e) { Fault("Skill.OnStunned", e); }
    }

    /// <summary>
    /// The hit sound plays before any set hears of the catch, so a throwing set cannot silence it.
    /// </summary>
    internal void RaiseCatchLanded(PlayerControllerB victim, bool execution)
    {
        if (!IsServer || !_live) return;
        // A clean strike answers here; the execution owns its own vocabulary.
        if (!execution) HostPlaySound("tz.attackhit");
        try { SensesCatchLanded(victim, execution); } catch (System.Exception e) { Fault(nameof(SensesCatchLanded), e); }
        try { CatchCatchLanded(victim, execution); } catch (System.Exception e) { Fault(nameof(CatchCatchLanded), e); }
        try { PeekCatchLanded(victim, execution); } catch (System.Exception e) { Fault(nameof(PeekCatchLanded), e); }
        try { ReviveCatchLanded(victim, execution); } catch (System.Exception e) { Fault(nameof(ReviveCatchLanded), e); }
        try { _skill.OnCatchLanded(victim, execution); } catch (System.Exception e) { Fault("Skill.OnCatchLanded", e); }
    }

    internal void RaiseDied()
    {
        if (!IsServer || !_live) return;
        try { SensesDied(); } catch (System.Exception e) { Fault(nameof(SensesDied), e); }
        try { CatchDied(); } catch (System.Exception e) { Fault(nameof(CatchDied), e); }
        try { PeekDied(); } catch (System.Exception e) { Fault(nameof(PeekDied), e); }
        try { ReviveDied(); } catch (System.Exception e) { Fault(nameof(ReviveDied), e); }
        try { _skill.OnDied(); } catch (System.Exception e) { Fault("Skill.OnDied", e); }
    }

    internal void RaiseRevived()
    {
        if (!IsServer || !_live) return;
        try { SensesRevived(); } catch (System.Exception e) { Fault(nameof(SensesRevived), e); }
        try { CatchRevived(); } catch (System.Exception e) { Fault(nameof(CatchRevived), e); }
        try { PeekRevived(); } catch (System.Exception e) { Fault(nameof(PeekRevived), e); }
        try { ReviveRevived(); } catch (System.Exception e) { Fault(nameof(ReviveRevived), e); }
        try { _skill.OnRevived(); } catch (System.Exception e) { Fault("Skill.OnRevived", e); }
    }

    internal void RaiseReachedDestination()
    {
        if (!IsServer || !_live) return;
        try { SensesReachedDestination(); } catch (System.Exception e) { Fault(nameof(SensesReachedDestination), e); }
        try { CatchReachedDestination(); } catch (System.Exception e) { Fault(nameof(CatchReachedDestination), e); }
        try { PeekReachedDestination(); } catch (System.Exception e) { Fault(nameof(PeekReachedDestination), e); }
        try { ReviveReachedDestination(); } catch (System.Exception e) { Fault(nameof(ReviveReachedDestination), e); }
        try { _skill.OnReachedDestination(); } catch (System.Exception e) { Fault("Skill.OnReachedDestination", e); }
    }

    /// Client-side: runs on every machine while the toy is live.
    internal void RaiseClipEvent(string name)
    {
        if (!_live) return;
        if (string.Equals(name, "Footstep", System.StringComparison.Ordinal))
        {
            try { PlayFootstep(); } catch (System.Exception e) { Fault("Footstep", e); }
        }
        try { SensesClipEvent(name); } catch (System.Exception e) { Fault(nameof(SensesClipEvent), e); }
        try { CatchClipEvent(name); } catch (System.Exception e) { Fault(nameof(CatchClipEvent), e); }
        try { PeekClipEvent(name); } catch (System.Exception e) { Fault(nameof(PeekClipEvent), e); }
        try { ReviveClipEvent(name); } catch (System.Exception e) { Fault(nameof(ReviveClipEvent), e); }
        try { _skill.OnClipEvent(name); } catch (System.Exception e) { Fault("Skill.OnClipEvent", e); }
    }

    /// Client-side, guarded by _live.
    private void RaiseTargetGained(PlayerControllerB player)
    {
        if (!_live) return;
        try { SensesTargetGained(player); } catch (System.Exception e) { Fault(nameof(SensesTargetGained), e); }
        try { CatchTargetGained(player); } catch (System.Exception e) { Fault(nameof(CatchTargetGained), e); }
        try { PeekTargetGained(player); } catch (System.Exception e) { Fault(nameof(PeekTargetGained), e); }
        try { ReviveTargetGained(player); } catch (System.Exception e) { Fault(nameof(ReviveTargetGained), e); }
        try { _skill.OnTargetGained(player); } catch (System.Exception e) { Fault("Skill.OnTargetGained", e); }
    }

    private void RaiseTargetLost(PlayerControllerB player)
    {
        if (!_live) return;
        try { SensesTargetLost(player); } catch (System.Exception e) { Fault(nameof(SensesTargetLost), e); }
        try { CatchTargetLost(player); } catch (System.Exception e) { Fault(nameof(CatchTargetLost), e); }
        try { PeekTargetLost(player); } catch (System.Exception e) { Fault(nameof(PeekTargetLost), e); }
        try { ReviveTargetLost(player); } catch (System.Exception e) { Fault(nameof(ReviveTargetLost), e); }
        try { _skill.OnTargetLost(player); } catch (System.Exception e) { Fault("Skill.OnTargetLost", e); }
    }

    private void RaiseAlerted(PlayerControllerB player, float seconds)
    {
        if (!_live) return;
        try { SensesAlerted(player, seconds); } catch (System.Exception e) { Fault(nameof(SensesAlerted), e); }
        try { CatchAlerted(player, seconds); } catch (System.Exception e) { Fault(nameof(CatchAlerted), e); }
        try { PeekAlerted(player, seconds); } catch (System.Exception e) { Fault(nameof(PeekAlerted), e); }
        try { ReviveAlerted(player, seconds); } catch (System.Exception e) { Fault(nameof(ReviveAlerted), e); }
        try { _skill.OnAlerted(player, seconds); } catch (System.Exception e) { Fault("Skill.OnAlerted", e); }
    }

    /// <summary>Clears the per-player alert ledgers first, then resets every set.</summary>
    private void RaiseReset()
    {
        if (IsServer)
        {
            System.Array.Clear(_alertUntil, 0, _alertUntil.Length);
            System.Array.Clear(_alertMultiplier, 0, _alertMultiplier.Length);
        }
        try { SensesReset(); } catch (System.Exception e) { Fault(nameof(SensesReset), e); }
        try { CatchReset(); } catch (System.Exception e) { Fault(nameof(CatchReset), e); }
        try { PeekReset(); } catch (System.Exception e) { Fault(nameof(PeekReset), e); }
        try { ReviveReset(); } catch (System.Exception e) { Fault(nameof(ReviveReset), e); }
        try { _skill.Reset(); } catch (System.Exception e) { Fault("Skill.Reset", e); }
    }

    /// <summary>
    /// Every set's spawn hook runs on every machine, but the skill's OnSpawned runs on the server
    /// only.
    /// </summary>
    private void RaiseSpawned()
    {
        try { SensesSpawned(); } catch (System.Exception e) { Fault(nameof(SensesSpawned), e); }
        try { CatchSpawned(); } catch (System.Exception e) { Fault(nameof(CatchSpawned), e); }
        try { PeekSpawned(); } catch (System.Exception e) { Fault(nameof(PeekSpawned), e); }
        try { ReviveSpawned(); } catch (System.Exception e) { Fault(nameof(ReviveSpawned), e); }
        if (IsServer) try { _skill.OnSpawned(); } catch (System.Exception e) { Fault("Skill.OnSpawned", e); }
    }

    /// <summary>
    /// The skill is detached rather than told of the despawn, and that runs on every machine.
    /// </summary>
    private void RaiseDespawned()
    {
        try { SensesDespawned(); } catch (System.Exception e) { Fault(nameof(SensesDespawned), e); }
        try { CatchDespawned(); } catch (System.Exception e) { Fault(nameof(CatchDespawned), e); }
        try { PeekDespawned(); } catch (System.Exception e) { Fault(nameof(PeekDespawned), e); }
        try { ReviveDespawned(); } catch (System.Exception e) { Fault(nameof(ReviveDespawned), e); }
        try { _skill.Detach(); } catch (System.Exception e) { Fault("Skill.Detach", e); }
    }

    /// <summary>
    /// No server or _live guard, so it runs wherever the state change is observed.
    /// </summary>
    private void RaiseStateChanged(ToyState previous, ToyState current)
    {
        try { SensesStateChanged(previous, current); } catch (System.Exception e) { Fault(nameof(SensesStateChanged), e); }
        try { CatchStateChanged(previous, current); } catch (System.Exception e) { Fault(nameof(CatchStateChanged), e); }
        try { PeekStateChanged(previous, current); } catch (System.Exception e) { Fault(nameof(PeekStateChanged), e); }
        try { ReviveStateChanged(previous, current); } catch (System.Exception e) { Fault(nameof(ReviveStateChanged), e); }
        try { _skill.OnStateChanged(previous, current); } catch (System.Exception e) { Fault("Skill.OnStateChanged", e); }
    }

    /// <summary>
    /// Only the skill hears its own byte-coded state changes.
    /// </summary>
    private void RaiseSkillStateChanged(byte previous, byte current)
    {
        try { _skill.OnSkillStateChanged(previous, current); } catch (System.Exception e) { Fault("Skill.OnSkillStateChanged", e); }
    }

    /// Per-update frames. The sets take dt so their timers run in real time.
    private void RunHostFrame(float dt)
    {
        try { SensesFrame(dt); } catch (System.Exception e) { Fault(nameof(SensesFrame), e); }
        try { DashFrame(dt); } catch (System.Exception e) { Fault(nameof(DashFrame), e); }
        try { CatchFrame(dt); } catch (System.Exception e) { Fault(nameof(CatchFrame), e); }
        try { PeekFrame(dt); } catch (System.Exception e) { Fault(nameof(PeekFrame), e); }
        try { ReviveFrame(dt); } catch (System.Exception e) { Fault(nameof(ReviveFrame), e); }
        try { _skill.HostFrame(dt); } catch (System.Exception e) { Fault("Skill.HostFrame", e); }
    }

    /// <summary>
    /// Here the skill runs first. ToyZombieFamily.LocalFrame runs last and, unlike the calls above,
    /// has no try of its own.
    /// </summary>
    private void RunLocalFrame(float dt)
    {
        try { _skill.LocalFrame(dt); } catch (System.Exception e) { Fault("Skill.LocalFrame", e); }
        try { SensesLocalFrame(dt); } catch (System.Exception e) { Fault(nameof(SensesLocalFrame), e); }
        try { CatchLocalFrame(dt); } catch (System.Exception e) { Fault(nameof(CatchLocalFrame), e); }
        try { PeekLocalFrame(dt); } catch (System.Exception e) { Fault(nameof(PeekLocalFrame), e); }
        try { ReviveLocalFrame(dt); } catch (System.Exception e) { Fault(nameof(ReviveLocalFrame), e); }
        ToyZombieFamily.LocalFrame();
    }

    /// The fixed-rate tick.
    private void RunHostTick(float dt)
    {
        try { SensesTick(dt); } catch (System.Exception e) { Fault(nameof(SensesTick), e); }

        // A dead toy only runs the revive tick; none of the behaviour steps below are offered the
        // tick.
        if (State == ToyState.Dead)
        {
            try { ReviveTick(dt); } catch (System.Exception e) { Fault(nameof(ReviveTick), e); }
            return;
        }

        // A flinch holds before everything below.
        try { if (HostFlinchHolds()) return; } catch (System.Exception e) { Fault(nameof(HostFlinchHolds), e); }

        // The skill can claim the whole tick by returning true.
        try { if (_skill.HostTick(dt)) return; } catch (System.Exception e) { Fault("Skill.HostTick", e); }

        // A dash is its own regime.
        try { if (IsDashing) return; } catch (System.Exception e) { Fault(nameof(IsDashing), e); }

        // The state is read again before each group because every earlier step may have changed
        // it. The Peek runs only from Roaming, Investigating, Chasing or Peeking.
        var busy = State;
        if (busy == ToyState.Roaming || busy == ToyState.Investigating
            || busy == ToyState.Chasing || busy == ToyState.Peeking)
        {
            try { if (PeekTick(dt)) return; } catch (System.Exception e) { Fault(nameof(PeekTick), e); }
        }

        busy = State;
        // The catch step also runs while Executing, so an execution in progress is driven from
        // here.
        if (busy == ToyState.Roaming || busy == ToyState.Investigating
            || busy == ToyState.Chasing || busy == ToyState.Executing)
        {
            try { if (CatchTick(dt)) return; } catch (System.Exception e) { Fault(nameof(CatchTick), e); }
        }

        // FleeTick is offered the tick whatever the state.
        try { if (FleeTick(dt)) return; } catch (System.Exception e) { Fault(nameof(FleeTick), e); }

        busy = State;
        // A stunned, executing or peeking toy stops here, so neither chase nor roam moves it.
        if (busy == ToyState.Stunned || busy == ToyState.Executing || busy == ToyState.Peeking) return;

        // RoamTick runs only when ChaseTick declines, for example outside Chasing or after a drop
        // that left the state elsewhere.
        try { if (ChaseTick(dt)) return; } catch (System.Exception e) { Fault(nameof(ChaseTick), e); }
        try { RoamTick(dt); } catch (System.Exception e) { Fault(nameof(RoamTick), e); }
    }

    private void HostPlayPeekIdle()
    {
        // Plays the idle clip through HostIdleClip and HostIdleClipSpeed, the same helpers the
        // other idle poses go through.
        HostPlayClip(HostIdleClip(IdleClip), HostIdleClipSpeed(1f), IdleSpeed);
    }

    /// <summary>A target dropped mid-Peek. A lean turns the light off and hands the breath
    /// back; a retreat or an early catch starts the lockout.</summary>
    private void HostDropPeek()
    {
        if (_peekPhase == PeekPhase.Leaning)
        {
            HostSetLight(false);
            // The flag is left for the Peek code to read; nothing here restarts the breath.
            _peekHandBackBreath = true;
        }
        else if (_peekPhase == PeekPhase.Retreating || _peekCaughtEarly)
        {
            HostStartPeekLockout();
        }
        _peekPhase = PeekPhase.None;
        _peekCaughtEarly = false;
    }

    /// <summary>
    /// The part is placed from its rest point each time rather than moved by a delta, so repeated
    /// offsets never pile up. A null part is skipped, and without a parent the rest point is taken
    /// as world space.
    /// </summary>
    private static void MovePeekPart(Component part, Vector3 restLocalPosition, Vector3 worldOffset)
    {
        if (part == null) return;
        var transform = part.transform;
        var parent = transform.parent;
        transform.position = (parent != null
            ? parent.TransformPoint(restLocalPosition)
            : restLocalPosition) + worldOffset;
    }

    /// Advances the normalized lean depth from the animator's current stalk clip, its
    /// speed and the step's length. A reverse clip runs the depth back toward zero.
    private void AdvancePeekLean(Animator animator, float dt)
    {
        // During a transition the next state is read, so the lean follows the clip being entered.
        var state = animator.IsInTransition(0)
            ? animator.GetNextAnimatorStateInfo(0)
            : animator.GetCurrentAnimatorStateInfo(0);
        int self = state.shortNameHash;
        // Only a clip the toy itself has applied advances the lean.
        if (self != _applied.ClipHash) return;
        bool left = self == StalkLeftHash || self == StalkLeftReverseHash;
        bool reverse = self == StalkLeftReverseHash
            || self == StalkRightReverseHash;
        // Only the four stalk clips count; anything else leaves the lean unchanged.
        if (!left && !reverse && self != StalkRightHash) return;
        if (!PeekRules.TryGetStep(_kind, left, 1.82f, out var step)) return;
        // A freshly delivered forward clip starts from zero; a reverse one from full depth.
        if (!_peekSawClip || (!reverse && _applied.ClipSerial != _peekSeenSerial))
        {
            _peekSawClip = true;
            _peekLean = reverse ? 1f : 0f;
        }
        _peekSeenSerial = _applied.ClipSerial;

        _peekLocalStep = step;
        // Progress is dt times animator speed over the step's length. With dt 0.02, speed 1 and a
        // 0.5 second step, each call moves 0.04, so a forward clip reaches full depth in 25 calls;
        // the clamp keeps the lean between 0 and 1.
        float progressPerClipSecond = dt * animator.speed / step.Seconds;
        _peekLean = Mathf.Clamp01(reverse
            ? _peekLean - progressPerClipSecond
            : _peekLean + progressPerClipSecond);
    }

    /// Restores the visual root, the collision box and the scan node only if a lean
    /// changed them.
    private void RestorePeekPose()
    {
        // The flag clears before restoring, so the restore runs once per applied pose.
        if (!_peekPoseApplied) return;
        _peekPoseApplied = false;
        if (_visual != null && _visual.Root != null)
        {
            var root = _visual.Root.transform;
            root.localPosition = _peekRestLocalPosition;
            root.localRotation = _peekRestLocalRotation;
        }
        if (_collisionBox != null) _collisionBox.transform.localPosition = _peekCollisionRestLocalPosition;
        if (_scanNode != null) _scanNode.transform.localPosition = _peekScanNodeRestLocalPosition;
    }

    /// Host-only dwell check: the Peek's player must keep the current lean point in sight,
    /// under the configured look angle, for the configured time.
    private bool HostPeekLookHeld(float dt)
    {
        var cfg = Plugin.ModConfig;
        float angle = cfg.PeekLookAngle.Value;
        // With the look rule off, no eye or no round instance, the dwell resets and the check
        // fails.
        if (!PeekRules.LookRuleOn(angle) || _peekPlayer.playerEye == null
            || StartOfRound.Instance == null)
        {
            _peekDwell = 0f;
            return false;
        }

        // Lean is the timer times the lean speed over the step length. A 0.6 second timer at speed
        // 1 on a 1.2 second step gives 0.5.
        float lean = Mathf.Clamp01(_peekTimer * _peekLeanSpeed / _peekStep.Seconds);
        PeekRules.OffsetAt(in _peekStep, lean, out float lateral, out float forward, out _);
        // The lateral and forward offsets are turned by the toy's rotation, and the point is
        // raised to 0.85 of the configured fit height.
        Vector3 abstractPoint = transform.position + transform.rotation
            * new Vector3(lateral, 0f, forward) + Vector3.up * (cfg.PeekFitHeight.Value * .85f);
        bool seen = _peekPlayer.HasLineOfSightToPosition(
            abstractPoint, angle, Mathf.CeilToInt(cfg.PeekForwardRange.Value) + 10, -1f);
        if (!seen) { _peekDwell = 0f; return false; }

        // Dwell counts only unbroken sight. With PeekLookSeconds 0.5 and dt 0.1, the fifth seen
        // step in a row returns true.
        _peekDwell += dt;
        return _peekDwell >= cfg.PeekLookSeconds.Value;
    }

    /// A Leaning Peek retreats at once; an Arming Peek records the catch for later.
    private void HostPeekCaught()
    {
        // A catch outside Peeking, or in a phase other than Arming or Leaning, does nothing.
        if (State != ToyState.Peeking) return;
        if (_peekPhase == PeekPhase.Arming) { _peekCaughtEarly = true; return; }
        if (_peekPhase != PeekPhase.Leaning) return;
        HostSetLight(false);
        HostRestartBreath();
        // The reverse clip matches the stalk side and runs at the retreat speed. The timer
        // restarts so the retreat is timed from now.
        HostPlayClip(_peekClip == "stalk_l" ? StalkLeftReverse : StalkRightReverse,
            _peekRetreatSpeed, IdleSpeed);
        _peekPhase = PeekPhase.Retreating;
        _peekTimer = 0f;
    }

    /// A far point near the player is used if one is found; otherwise the toy returns to
    /// its hiding place. The lockout begins and the target clears either way.
    private void HostPeekPunish()
    {
        var cfg = Plugin.ModConfig;
        // The far distance is rolled between the configured minimum and maximum.
        float distance = PeekRules.Roll(cfg.PeekFarTeleportMin.Value, cfg.PeekFarTeleportMax.Value,
            Random.value);
        if (HostMayTarget(_peekPlayer) && HideSpots.TryFindPointNear(_peekPlayer, distance,
            out var far))
            HostTeleport(far, base.transform.eulerAngles.y);
        else
            HostTeleport(_peekHidden, _peekExitYaw);
        HostStartPeekLockout();
        _peekPhase = PeekPhase.Leaving;
        _peekCaughtEarly = false;
        _peekTimer = 0f;
        // The target clears last, after the teleport and the phase change.
        HostSetTarget(null, reason: "peek caught");
    }

    private void HostStartPeekLockout()
    {
        var cfg = Plugin.ModConfig;
        // Kinds with a short lockout use their own minimum and maximum config pair.
        bool short_ = PeekRules.HasShortLockout(_kind);
        float min = short_ ? cfg.PeekBoBiGoLockoutMin.Value : cfg.PeekLockoutMin.Value;
        float max = short_ ? cfg.PeekBoBiGoLockoutMax.Value : cfg.PeekLockoutMax.Value;
        // The lockout ends at the current time plus a roll between those bounds.
        _peekLockoutEnd = Time.time + PeekRules.StepRoll(min, max, Random.value);
    }

    private bool AnyPlayerLooksAtToy(PlayerControllerB[] players)
    {
        // A null array means no one is looking.
        if (players == null) return false;
        for (int i = 0; i < players.Length; i++)
            if (FactsFor(players[i]).LookingAtToy) return true;
        return false;
    }

    private static bool IsLivingPlayer(PlayerControllerB player)
        => player != null && player.isPlayerControlled && !player.isPlayerDead;

    private static bool TryGetView(PlayerControllerB player, out Vector3 eye, out Vector3 forward)
    {
        // The gameplay camera is preferred over playerEye. If neither exists, the view is
        // unavailable and both outputs are zeroed.
        var source = player.gameplayCamera != null ? player.gameplayCamera.transform : player.playerEye;
        if (source == null) { eye = default; forward = default; return false; }
        eye = source.position;
        forward = source.forward;
        return true;
    }

    /// <summary>
    /// Converts between Unity vectors and the PeekVec3 type used by PeekRules.
    /// </summary>
    private static PeekVec3 ToPeek(Vector3 v) => new(v.x, v.y, v.z);
    private static Vector3 ToVector(PeekVec3 v) => new(v.X, v.Y, v.Z);

    /// Server-side sound request: sends the script's hash to the clients; a script without
    /// a hash sends nothing.
    internal void HostPlaySound(string script)
    {
        if (!IsServer || !IsSpawned) return;
        // A zero hash means the script has no sound, so no RPC is sent.
        int hash = ToyZombieSounds.Hash(script);
        if (hash != 0) PlaySoundClientRpc(hash);
    }

    internal void HostTeleport(Vector3 position, float yaw)
    {
        if (!IsServer || !IsSpawned) return;
        // Warp is used while the agent is on the NavMesh, so the agent and the transform move
        // together. Otherwise the transform is set directly.
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh) agent.Warp(position);
        else transform.position = position;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // The position is read back after the move, and that value goes to serverPosition and to
        // the clients, so every machine agrees on it.
        var at = transform.position;
        serverPosition = at;
        TeleportClientRpc(at, yaw);
    }

    /// <summary>Broadcasts one skill event to every machine. Value and vector are
    /// interpreted by the skill's own vocabulary.</summary>
    internal void HostSendSkillEvent(byte id, int value = 0, Vector3 vector = default)
    {
        if (!IsServer || !IsSpawned) return;
        // Sent only from the spawned server.
        SkillEventClientRpc(id, value, vector);
    }

    /// <summary>Marks the toy alerted to that player for the given seconds, with a damage
    /// multiplier recorded per player.</summary>
    internal bool HostAlert(PlayerControllerB player, float seconds, float damageMultiplier)
    {
        // Alerts exist only on the live, spawned server and only for players the toy may target.
        if (!IsServer || !IsSpawned || !_live || !HostMayTarget(player)) return false;
        int slot = SlotOf(player);
        if (slot < 0 || slot >= MaxPlayerSlots) return false;
        // Negative seconds clamp to zero, which ends the alert at once. With 4 seconds at time
        // 100, the alert lasts while time is below 104.
        _alertUntil[slot] = Time.time + Mathf.Max(0f, seconds);
        _alertMultiplier[slot] = damageMultiplier;
        // Listeners get the seconds as passed, before the clamp.
        RaiseAlerted(player, seconds);
        return true;
    }

    internal void HostEndAlert(PlayerControllerB player)
    {
        // Zeroing the entry ends the alert, because no time is below zero.
        if (!IsServer || !IsSpawned) return;
        int slot = SlotOf(player);
        if (slot < 0 || slot >= MaxPlayerSlots) return;
        _alertUntil[slot] = 0f;
        _alertMultiplier[slot] = 0f;
    }

    internal bool IsAlertedTo(PlayerControllerB player)
    {
        int slot = SlotOf(player);
        // Always false off the server, since only the server fills _alertUntil.
        return IsServer && slot >= 0 && slot < MaxPlayerSlots
            && Time.time < _alertUntil[slot];
    }

    /// <summary>Pins the living player's view for the toy's victim pose.</summary>
    internal void HostStartViewLock(PlayerControllerB player, float seconds)
    {
        // Only a living, controlled player is pinned. On this machine the hold starts locally; for
        // anyone else an RPC goes to that client alone.
        if (!IsServer || !IsSpawned || !IsLivingControlled(player)) return;
        if (IsThisMachinesPlayer(player))
        {
            ToyZombieVictimHold.BeginLocal(this, seconds);
            return;
        }
        // The hold exists only on its subject's machine, so a subject who has left sends nothing.
        if (!IsOnConnectedClient(player)) return;
        StartViewLockClientRpc(player.actualClientId, seconds,
            VictimRpc.TargetOnly(player));
    }
    internal void HostEndViewLock(PlayerControllerB player)
    {
        // Ending needs only a non-null player, so a hold can be released after the player dies.
        if (!IsServer || !IsSpawned || player == null) return;
        if (IsThisMachinesPlayer(player))
        {
            ToyZombieVictimHold.EndLocal(this);
            return;
        }
        if (!IsOnConnectedClient(player)) return;
        EndViewLockClientRpc(player.actualClientId, VictimRpc.TargetOnly(player));
    }

    /// <summary>Starts a screen fade on the subject's local machine and no other
    /// machine.</summary>
    internal void HostScreenFade(PlayerControllerB player, float fadeIn, float hold, float fadeOut)
    {
        // Same routing as the view lock: a local effect for this machine's player, an RPC for a
        // connected client, and nothing for a player who has left.
        if (!IsServer || !IsSpawned || !IsLivingControlled(player)) return;
        if (IsThisMachinesPlayer(player))
        {
            ToyZombieLocalEffects.ScreenFade(fadeIn, hold, fadeOut);
            return;
        }
        if (!IsOnConnectedClient(player)) return;
        ScreenFadeClientRpc(player.actualClientId, fadeIn, hold, fadeOut, VictimRpc.TargetOnly(player));
    }
    internal void HostScreenShake(PlayerControllerB player, ToyShake shake)
    {
        if (!IsServer || !IsSpawned || !IsLivingControlled(player)) return;
        if (IsThisMachinesPlayer(player))
        {
            ToyZombieLocalEffects.ScreenShake(shake);
            return;
        }
        if (!IsOnConnectedClient(player)) return;
        // The shake travels as its byte value.
        ScreenShakeClientRpc(player.actualClientId, (byte)shake, VictimRpc.TargetOnly(player));
    }
}
