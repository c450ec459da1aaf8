/*
 * Mirrors the replicated possession onto each copy of the poltergeist and drives the body's emerge
 * animation, damage, death fade and a few sight and navigation helpers. A change of the possessed
 * client id goes through ApplyPossessedClientIdLocal. That method releases the previous victim's
 * parts through ReleasePossessionLockLocal, then either lands the body (release point, emerge
 * animation or a plain renderer and collider restore) or attaches the lock, arms, voice, pose and
 * glow to the new victim. TickPossessionReconcile re-checks this every half second and repeats the
 * attach when it is missing. SetMergedRenderers and SetMergedColliders keep cached flags shared by
 * the merge, emerge and death paths, so repeated calls with the same value do nothing. On the
 * server, HitEnemy either kills the enemy or makes it release its victim and react. A
 * non-destroying KillEnemy starts DissipateRoutine, which ends in KillEnemy(true) on the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// <summary>
    /// Applies the replicated release point at most once per sequence number. Non-owning copies
    /// snap to the replicated position and yaw, while the owning copy keeps its own pose.
    /// </summary>
    private void ApplyReleasePoint()
    {
        ReleasePoint point = _releasePoint.Value;
        // Repeated calls for an already applied point change nothing. For example, once sequence 3
        // has been applied, a second call with sequence 3 returns here.
        if (point.Sequence == _appliedReleaseSequence)
        {
            return;
        }

        // The sequence is recorded before the snap, so a later call cannot apply the same point a
        // second time.
        _appliedReleaseSequence = point.Sequence;
        if (!IsOwner)
        {
            SnapReplicatedPose(point.Position, point.Yaw);
        }
    }

    // Replicated-possession self-heal: every half second, locks that still name this poltergeist on anyone but the replicated
    // victim are released, and a replicated victim without a live lock gets the attach re-run.
    private void TickPossessionReconcile(float dt)
    {
        _possessionReconcileTimer -= dt;
        if (_possessionReconcileTimer > 0f)
        {
            return;
        }

        // The timer is reset to a fixed 0.5 instead of adding to the remainder, so overshoot is
        // dropped. For example, a timer at -0.01 becomes 0.5, not 0.49.
        _possessionReconcileTimer = 0.5f;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }

        ulong namedPlayer = _possessedClientId.Value;
        // Strays first: a lock naming us as its poltergeist on anyone but the replicated victim is stale.
        for (int slot = 0; slot < round.allPlayerScripts.Length; slot++)
        {
            PlayerControllerB candidate = round.allPlayerScripts[slot];
            // The slot index stands for the client id here, matching ResolvePlayerByClientId. The
            // replicated victim's own slot is handled after this loop.
            if (candidate == null || (ulong)slot == namedPlayer)
            {
                continue;
            }

            PoltergeistPossessionLock stray = candidate.GetComponent<PoltergeistPossessionLock>();
            if (stray != null && stray.Holds && stray.Poltergeist == this)
            {
                Plugin.Log?.LogWarning($"[PoltergeistAI] Possession reconcile: releasing a stale lock on {candidate.playerUsername}; the replicated victim is {(namedPlayer == NoPossessedPlayer ? "nobody" : namedPlayer.ToString())}.");
                // Passing the slot back as an id resolves to the same player, so only this stray
                // lock and its parts are released.
                ReleasePossessionLockLocal((ulong)slot);
            }
        }

        if (namedPlayer == NoPossessedPlayer)
        {
            return;
        }

        PlayerControllerB victim = ResolvePlayerByClientId(namedPlayer);
        // There is no re-attach for a missing, dead or uncontrolled victim, once possession time
        // has run out, or after the lock refused this poltergeist.
        if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled || PossessionSecondsRemaining <= 0f || _possessionRefused)
        {
            return;
        }

        PoltergeistPossessionLock held = victim.GetComponent<PoltergeistPossessionLock>();
        // The lock is already ours, so only the presentation is refreshed and nothing is
        // re-attached.
        if (held != null && held.Holds && held.Poltergeist == this)
        {
            EnsurePossessionPresentation(victim);
            return;
        }

        // A live lock owned by another poltergeist is left alone, so the two never fight over one
        // body.
        if (held != null && held.Holds && held.Poltergeist != null)
        {
            return;
        }

        Plugin.Log?.LogWarning($"[PoltergeistAI] Possession reconcile: {victim.playerUsername} is the replicated victim but carries no live lock - re-running the attach (a value-changed callback was missed or threw).");
        // Passing nobody as the previous id skips the release step and leaves _possessionRefused
        // as it is, because only the attach branch runs.
        ApplyPossessedClientIdLocal(NoPossessedPlayer, namedPlayer, false);
    }

    /// <summary>
    /// Mirror the replicated possessed player onto THIS copy. The previous victim's parts are released; with nobody named the body
    /// lands (emerging if animated, else restoring renderers and colliders from the transit mode), otherwise the lock, arms, voice,
    /// pose and glow are attached to the named player. Every step tolerates a missing player or component.
    /// </summary>
    private void ApplyPossessedClientIdLocal(ulong previousId, ulong nextId, bool animate)
    {
        // Parts are released only when the victim actually changes. Re-applying the same id keeps
        // the parts it already attached.
        if (previousId != NoPossessedPlayer && previousId != nextId)
        {
            ReleasePossessionLockLocal(previousId);
        }

        // The refusal flag is cleared when nobody is named or the victim switches. Re-applying the
        // same victim keeps a refusal in place, so reconcile keeps skipping it.
        if (nextId == NoPossessedPlayer || (previousId != NoPossessedPlayer && previousId != nextId))
        {
            _possessionRefused = false;
        }

        // Any running emerge is cut off before the new state is applied, so its root pose never
        // fights the new one.
        AbortMergeVfx();

        // --- LANDING (nothing named) ---
        if (nextId == NoPossessedPlayer)
        {
            if (previousId != NoPossessedPlayer)
            {
                // The release point is applied only when someone was possessed before, because a
                // landing from nobody has no pose to snap to.
                ApplyReleasePoint();
            }

            PlayerControllerB formerVictim = ResolvePlayerByClientId(previousId);
            // Once the emerge starts, FinishMergeVfx shows the renderers and re-enables the
            // colliders later, so the plain restore below is skipped.
            if (animate && previousId != NoPossessedPlayer && !isEnemyDead && BeginEmergeVfx(formerVictim))
            {
                return;
            }

            byte mode = _transit.Value.Mode;
            // While alive, renderers stay hidden only in Hidden transit and colliders stay off in
            // Wall or Hidden transit. A dead body gets both back.
            SetMergedRenderers(!isEnemyDead && mode == TransitMode.Hidden);
            SetMergedColliders(!isEnemyDead && (mode == TransitMode.Wall || mode == TransitMode.Hidden));
            return;
        }

        // --- NAMED ---
        SetMergedColliders(!isEnemyDead);

        // Colliders are already off for a live poltergeist at this point. An unresolved victim
        // only hides the renderers too, and nothing gets attached.
        PlayerControllerB victim = ResolvePlayerByClientId(nextId);
        if (victim == null)
        {
            SetMergedRenderers(!isEnemyDead);
            return;
        }

        // Another poltergeist's lock on the victim: this attach is refused.
        PoltergeistPossessionLock existingLock = victim.GetComponent<PoltergeistPossessionLock>();
        // A live lock held by another poltergeist refuses the attach before any part is added.
        if (existingLock != null && existingLock.Holds && existingLock.Poltergeist != this)
        {
            return;
        }

        // The capacity of five matches the five part names. The list only feeds the summary log
        // line.
        List<string> ok = new List<string>(5);
        // Each part is attached through TryAttachPossessionPart, so a throwing part is logged and
        // the later parts still run. The lock component is added to the player on first use.
        if (TryAttachPossessionPart(victim, "lock", delegate (PlayerControllerB p)
        {
            PoltergeistPossessionLock lockComponent = p.GetComponent<PoltergeistPossessionLock>();
            if (lockComponent == null)
            {
                lockComponent = p.gameObject.AddComponent<PoltergeistPossessionLock>();
            }

            // This repeats the ownership check inside the attach, so a lock taken by another
            // poltergeist in the meantime is not reconfigured.
            if (lockComponent.Holds && lockComponent.Poltergeist != this)
            {
                return;
            }

            lockComponent.Configure(p, this);
        }))
        {
            ok.Add("lock");
        }
        // If _possessionRefused is set once the lock step has run, no arms, voice, pose or glow
        // are attached.
        if (_possessionRefused)
        {
            LogPossession($"Possession attach stopped on {victim.playerUsername}: the lock refused.");
            return;
        }

        if (TryAttachPossessionPart(victim, "arms", delegate(PlayerControllerB p)
        {
            PoltergeistSpectralArms.Attach(p, this);
        }))
        {
            ok.Add("arms");
        }
        if (TryAttachPossessionPart(victim, "voice", delegate(PlayerControllerB p)
        {
            PoltergeistPossessedVoice.Attach(p);
        }))
        {
            ok.Add("voice");
        }
        if (TryAttachPossessionPart(victim, "pose", delegate(PlayerControllerB p)
        {
            PoltergeistPossessedPose.Attach(p);
        }))
        {
            ok.Add("pose");
        }
        if (TryAttachPossessionPart(victim, "glow", delegate(PlayerControllerB p)
        {
            // The glow step is also where the body renderers are hidden. If this step throws
            // before SetMergedRenderers runs, the body stays visible.
            SetMergedRenderers(!isEnemyDead);
            PoltergeistPossessionGlow.Attach(p);
        }))
        {
            ok.Add("glow");
        }

        LogPossession($"Possession attached on {victim.playerUsername} (local player: {IsLocalPossessionVictim(victim)}): {string.Join(", ", ok.ToArray())}.");
    }

    private static bool IsLocalPossessionVictim(GameNetcodeStuff.PlayerControllerB? victim)
    {
        return ObnoTec.Shared.VictimRpc.IsVictimLocal(victim);
    }

    /// <summary>
    /// Runs one attach step and returns true only if it did not throw. The exception is logged with
    /// the part name and swallowed.
    /// </summary>
    private bool TryAttachPossessionPart(PlayerControllerB victim, string part, Action<PlayerControllerB> attach)
    {
        try
        {
            attach(victim);
            return true;
        }
        catch (Exception ex)
        {
            LogError($"Possession attach failed ({part}) on {victim.playerUsername}: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Releases this poltergeist's lock and detaches the arms, pose, glow and voice from the
    /// player. With no lock component, the four parts are still detached.
    /// </summary>
    private void ReleasePossessionLockLocal(ulong playerClientId)
    {
        PlayerControllerB? player = ResolvePlayerByClientId(playerClientId);
        if (player == null)
        {
            return;
        }

        PoltergeistPossessionLock? heldLock = player.GetComponent<PoltergeistPossessionLock>();
        // Ownership is compared by reference here, whereas the other checks in this file use ==.
        if (heldLock != null && !ReferenceEquals(heldLock.Poltergeist, this))
        {
            // Somebody else's lock on this body: leave every part alone.
            return;
        }

        heldLock?.ReleaseNow();
        PoltergeistSpectralArms.Detach(player);
        PoltergeistPossessedPose.Detach(player);
        PoltergeistPossessionGlow.Detach(player);
        PoltergeistPossessedVoice.Detach(player);
    }

    /// <summary>
    /// Resolve a player by client id via its player slot; ids beyond the int range resolve to nobody.
    /// </summary>
    private static PlayerControllerB? ResolvePlayerByClientId(ulong playerClientId)
    {
        // A client id is used directly as a slot index. For example, id 3 gives slot 3, while any
        // id above 2147483647 gives null without calling FromSlot.
        return playerClientId <= int.MaxValue ? ObnoTec.Shared.VictimRpc.FromSlot((int)playerClientId) : null;
    }

    private void SetMergedRenderers(bool hidden)
    {
        // This is a no-op when the state is unchanged. The flag is updated even when no renderers
        // are cached, so a later call with the same value also does nothing.
        if (_mergedRenderersHidden == hidden)
        {
            return;
        }

        _mergedRenderersHidden = hidden;
        CacheBodyRenderers();
        if (_bodyRenderers == null)
        {
            return;
        }

        for (int i = 0; i < _bodyRenderers.Length; i++)
        {
            if (_bodyRenderers[i] != null)
            {
                _bodyRenderers[i].enabled = !hidden;
            }
        }
    }

    /// <summary>
    /// Disabling records exactly which colliders were enabled, and enabling turns on only that
    /// recorded set. Colliders that were already off before the merge stay off.
    /// </summary>
    private void SetMergedColliders(bool disabled)
    {
        if (_mergedCollidersDisabled == disabled)
        {
            return;
        }

        _mergedCollidersDisabled = disabled;
        if (disabled)
        {
            // Every still-enabled collider of this enemy, recorded by reference so the exact same set is re-enabled.
            Collider[] found = GetComponentsInChildren<Collider>(true);
            // This compacts the found array in place. For example, [A on, B off, C on] leaves A
            // and C in the first two slots with count 2.
            int count = 0;
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i] != null && found[i].enabled)
                {
                    found[count++] = found[i];
                }
            }

            _mergedColliders = new Collider[count];
            Array.Copy(found, _mergedColliders, count);
            for (int i = 0; i < _mergedColliders.Length; i++)
            {
                _mergedColliders[i].enabled = false;
            }
        }
        else if (_mergedColliders != null)
        {
            // Nothing runs if the colliders were never disabled, because _mergedColliders is then
            // null.
            for (int i = 0; i < _mergedColliders.Length; i++)
            {
                Collider col = _mergedColliders[i];
                if (col == null)
                {
                    continue;
                }

                // A dead body keeps its scan node colliders off.
                if (isEnemyDead && col.GetComponent<ScanNodeProperties>() != null)
                {
                    continue;
                }

                col.enabled = true;
            }

            // The set is cleared so the next disable records a fresh set.
            _mergedColliders = null;
        }
    }

    /// <summary>
    /// Starts the emerge animation, in which the body unfolds from the victim's visor. It returns
    /// false when there is no config or victim, the enemy is dead, no visual root resolves, or
    /// DoorwayLandingReach is 0.05 seconds or less. The caller then restores the body without
    /// animation.
    /// </summary>
    private bool BeginEmergeVfx(PlayerControllerB? victim)
    {
        if (Cfg == null || victim == null || isEnemyDead)
        {
            return false;
        }

        if (!TryResolveVisualRoot())
        {
            return false;
        }

        float duration = DoorwayLandingReach;
        if (duration <= 0.05f)
        {
            return false;
        }

        _mergeVfxVictim = victim;
        _mergeVfxDuration = duration;
        _mergeVfxTimer = 0f;
        _mergeVfxActive = true;
        SetMergedRenderers(false);
        BeginPhasePresentation();
        // A zero-length tick places the body at its crouched start pose before the first rendered
        // frame.
        TickMergeVfx(0f);
        return true;
    }

    /// <summary>
    /// Advances the emerge one step and aborts if the root or victim is gone or the enemy has died.
    /// Its division is safe because BeginEmergeVfx only starts with a duration above 0.05.
    /// </summary>
    private void TickMergeVfx(float dt)
    {
        if (_visualRoot == null || _mergeVfxVictim == null || isEnemyDead)
        {
            AbortMergeVfx();
            return;
        }

        _mergeVfxTimer += dt;
        float time01 = Mathf.Clamp01(_mergeVfxTimer / _mergeVfxDuration);
        // The body expands from its crouch at the victim's visor back to its rest pose while the phase material turns opaque.
        float pose = (1f - time01) * (1f - time01);
        float scale = Mathf.Lerp(1f, Mathf.Clamp(0.12f, JawClosedOpenness, 1f), pose);
        Vector3 restWorld = transform.TransformPoint(VisualRootRestLocalPosition);
        // The target point is the visor lowered by the scaled chest height, so the shrunken body's
        // chest sits at the visor.
        Vector3 grounded = ResolveVisorPoint(_mergeVfxVictim) - (Vector3.up * (PhaseChestHeight * scale));
        _visualRoot.position = Vector3.Lerp(restWorld, grounded, pose);
        _visualRoot.localScale = _visualRootRestLocalScale * scale;
        _phaseVisualBlend = pose;
        if (_phaseMaterialInstance != null)
        {
            SetMaterialAlpha(_phaseMaterialInstance, Mathf.Lerp(1f, 0f, pose));
        }

        if (time01 >= 1f)
        {
            FinishMergeVfx();
        }
    }

    /// <summary>
    /// Ends a completed emerge. Unlike AbortMergeVfx, it also shows the renderers and re-enables
    /// the recorded colliders.
    /// </summary>
    private void FinishMergeVfx()
    {
        RestoreVisualRoot();
        _mergeVfxActive = false;
        _mergeVfxVictim = null;
        _phaseVisualBlend = 0f;
        EndPhasePresentation();
        SetMergedRenderers(false);
        SetMergedColliders(false);
    }

    /// <summary>
    /// Does nothing when no emerge is running. It restores the root and ends the phase
    /// presentation, but leaves renderers and colliders to the caller.
    /// </summary>
    private void AbortMergeVfx()
    {
        if (!_mergeVfxActive)
        {
            return;
        }

        RestoreVisualRoot();
        _mergeVfxActive = false;
        _mergeVfxVictim = null;
        _phaseVisualBlend = 0f;
        EndPhasePresentation();
    }

    /// <summary>
    /// Returns a point 0.15 units in front of the victim's gameplay camera, or the eye height above
    /// the victim's feet when there is no camera.
    /// </summary>
    private Vector3 ResolveVisorPoint(PlayerControllerB victim)
    {
        Camera gameplayCamera = victim.gameplayCamera;
        if (gameplayCamera != null)
        {
            return gameplayCamera.transform.position + (gameplayCamera.transform.forward * 0.15f);
        }

        return victim.transform.position + (Vector3.up * PuppetLookEyeHeight);
    }

    /// <summary>
    /// The search runs only once. Later calls return the cached outcome, including a failure,
    /// without searching again.
    /// </summary>
    private bool TryResolveVisualRoot()
    {
        if (_visualRootResolved)
        {
            return _visualRoot != null;
        }

        _visualRootResolved = true;
        CacheBodyRenderers();
        // The body root is the first ancestor of a renderer's root bone whose parent is our own transform.
        if (_bodyRenderers is { Length: > 0 })
        {
            for (int i = 0; i < _bodyRenderers.Length && _visualRoot == null; i++)
            {
                SkinnedMeshRenderer renderer = _bodyRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Transform? candidate = renderer.rootBone != null ? renderer.rootBone : renderer.transform;
                // The search climbs from the root bone until the parent is this enemy's transform.
                // If the chain never reaches it, candidate ends as null and the next renderer is
                // tried.
                while (candidate != null && candidate.parent != transform)
                {
                    candidate = candidate.parent;
                }

                if (candidate != null)
                {
                    _visualRoot = candidate;
                }
            }
        }

        if (_visualRoot == null)
        {
            LogPossession("Merge VFX could not resolve the armature under the enemy root; falling back to the plain hide.");
            return false;
        }

        // The rest pose is captured once, at the first successful resolve. RestoreVisualRoot
        // returns the root to this scale and rotation.
        _visualRootRestLocalPosition = _visualRoot.localPosition;
        _visualRootRestLocalScale = _visualRoot.localScale;
        _visualRootRestLocalRotation = _visualRoot.localRotation;
        return true;
    }

    private void RestoreVisualRoot()
    {
        if (_visualRoot == null)
        {
            return;
        }

        _visualRoot.localPosition = VisualRootRestLocalPosition;
        _visualRoot.localScale = _visualRootRestLocalScale;
        _visualRoot.localRotation = _visualRootRestLocalRotation;
        // The rotation has just been reset, so the flight tilt is marked as no longer applied.
        _flightTiltApplied = false;
    }

    /// <summary>
    /// Calls the base first, then ignores hits when dead, in behaviour states 2 and 5, or on a
    /// non-server copy. Exceptions are logged instead of thrown.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        try
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }

            if (currentBehaviourStateIndex == 2)
            {
                return;
            }

            if (currentBehaviourStateIndex == 5)
            {
                return;
            }

            if (!IsServer)
            {
                return;
            }

            // Each hit deals at least 1 damage. For example, HP 3 hit with force 0 drops to 2.
            enemyHP -= Mathf.Max(1, force);
            int hitIndex = _nextHitIndex;
            // The hit index alternates 0, 1, 0, 1 across hits, choosing between the two flinch
            // variants.
            _nextHitIndex = (_nextHitIndex + 1) % 2;
            PlayHitReactionClientRpc(hitIndex);
            if (enemyHP > 0)
            {
                AnnounceHurtCue("hit");
            }

            if (enemyHP <= 0)
            {
                KillEnemyOnOwnerClient(false);
                return;
            }

            // A surviving poltergeist drops its victim and then either starts the ghost hit
            // reaction, when wall phasing is enabled, or flees from the hitter.
            HoldFlightForHit();
            ReleasePossession(PossessionEndReason.PoltergeistDamaged);
            if (Cfg.WallPhasingEnabled.Value)
            {
                BeginGhostHitReaction(playerWhoHit);
            }
            else
            {
                // With no hitter, the threat is the enemy's own position, so PickFleeDestination
                // starts from a zero away-vector.
                BeginFlee(playerWhoHit != null ? playerWhoHit.transform.position : transform.position);
            }
        }
        catch (Exception ex)
        {
            LogError($"HitEnemy: {ex}");
        }
    }

    /// <summary>
    /// Cancels the throw, lift, lunge, ghost sequence and any wall approach, then stops the search
    /// and drops the target. It then sets a 9-second flee, picks a destination at flee speed and
    /// switches to behaviour state 6.
    /// </summary>
    private void BeginFlee(Vector3 threatPosition)
    {
        AbortScrapThrow(ScrapThrowAbortReason.TargetLost);
        EndLift(PassengerLiftEndReason.TargetLost);
        AbortLunge(PassengerLungeEndReason.Hit);
        AbortGhostSequence();
        if (_phaseApproaching && _approachSource == PhaseSource.Wall)
        {
            CancelWallApproach("damage interrupted the approach");
        }

        _phaseApproaching = false;
        StopFacilitySearch();
        if (targetPlayer != null)
        {
            ResetRoamMemory("target lost");
        }

        targetPlayer = null;
        _fleeTimer = 9f;
        _fleeThreat = threatPosition;
        _fleeAnchor = PickFleeDestination(_fleeThreat);
        ApplyAgentSpeed(Cfg.FleeSpeed.Value);
        RestoreAgentStoppingDistance();
        SwitchToBehaviourState(6);
    }

    /// <summary>
    /// Makes up to six attempts at a horizontal point 12 to 22 units away from the threat, turned
    /// up to 55 degrees either way. Each point is snapped to the NavMesh within 6 units, and the
    /// enemy's own position is returned if every attempt fails.
    /// </summary>
    private Vector3 PickFleeDestination(Vector3 threat)
    {
        Vector3 away = transform.position - threat;
        if (away.sqrMagnitude < JawClosedOpenness)
        {
            away = UnityEngine.Random.insideUnitSphere;
        }

        // The vertical part is removed before normalising, so the flee direction stays flat even
        // when the random sphere vector was used.
        away.y = 0f;
        away = away.normalized;
        for (int i = 0; i < 6; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-55f, 55f), 0f) * away;
            if (NavMesh.SamplePosition(transform.position + (dir * UnityEngine.Random.Range(12f, 22f)), out NavMeshHit hit, 6f, -1))
            {
                return hit.position;
            }
        }

        return transform.position;
    }

    // HIT REACTION: hitIndex picks the flinch clip variant (0/1) before the hit trigger fires.
    [ClientRpc]
    public void PlayHitReactionClientRpc(int hitIndex)
    {
        if (isEnemyDead)
        {
            return;
        }

        SetAnimatorInt("hitIndex", Mathf.Clamp(hitIndex, 0, 1));
        SetAnimatorTrigger("doHit");
    }

    /// <summary>
    /// With destroy set, the enemy only stops its activities and despawns through the base.
    /// DissipateRoutine calls this variant on the server.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        AbortScrapThrow(ScrapThrowAbortReason.Died);
        EndLift(PassengerLiftEndReason.Died);
        AbortLunge(PassengerLungeEndReason.Died);
        DirectorOnDeath();
        SinkFlight("death");
        StopScrapThrowWhoosh();
        if (destroy)
        {
            base.KillEnemy(true);
            return;
        }

        try
        {
            StopFacilitySearch();
            if (AgentReady)
            {
                agent.velocity = Vector3.zero;
                agent.ResetPath();
            }

            base.KillEnemy(false);
            // The enemy is marked dead before the collider restore below, so SetMergedColliders
            // keeps scan node colliders off.
            isEnemyDead = true;
            ReleasePossession(PossessionEndReason.PoltergeistDied);
            // The merge can still be mid-fold when the kill lands: hand the body back at its rest pose.
            AbortMergeVfx();
            EndLungePresentation();
            SetMergedRenderers(false);
            SetMergedColliders(false);
            _emergeHoldTimer = 0f;
            _emergeFleePending = false;
            AbortPhase();
            StopRevealPresentation();
            _phaseVisualBlend = 0f;
            EndPhasePresentation();
            _deathBodyRendered = true;
            StopPresentationAudio();
            // The enemy's own death clip is preferred, and a loose death cue is used otherwise.
            // The wail is played detached at face height.
            AudioClip wail = deathClip != null ? deathClip : PickLooseCue(PassengerCue.Death);
            if (wail != null)
            {
                _deathWailSource = PlayDetachedClip(wail, transform.position + (Vector3.up * FaceHeight), 1f, "PassengerDeathWail");
                // Recording the wail lets PlayDeathPoof play later, because the poof needs a wail
                // first.
                _deathWailPlayed = true;
                LogDebug($"Passenger death wail: clip={wail.name}.");
            }

            _backpedalTimer = 0f;
            SetAnimatorBool("isMoving", false);
            SetAnimatorBool("isRunning", false);
            SetAnimatorBool("isRetreating", false);
            SetAnimatorBool("isPhasing", false);
            SetAnimatorBool("isPossessing", false);
            // Random.Range with integer bounds excludes the maximum, so the death index is 0 or 1.
            SetAnimatorInt("deathIndex", UnityEngine.Random.Range(0, 2));
            SetAnimatorTrigger("doDeath");
            if (creatureAnimator != null)
            {
                creatureAnimator.speed = 1f;
            }

            StartCoroutine(DissipateRoutine());
        }
        catch (Exception ex)
        {
            LogError($"KillEnemy: {ex}");
        }
    }

    /// <summary>
    /// After waiting DoorwayLandingReach seconds, swaps every skinned renderer to one copy of the
    /// phase material and disables the non-trigger colliders. It then fades the material's alpha to
    /// zero over 2 seconds, hides the renderers and plays the poof, and the server finally despawns
    /// the enemy.
    /// </summary>
    private IEnumerator DissipateRoutine()
    {
        _ = Cfg;
        float pause = Cfg != null ? DoorwayLandingReach : DoorwayLandingReach;
        if (pause > 0f)
        {
            yield return new WaitForSeconds(pause);
        }

        SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Material? phaseMaterial = Plugin.PhaseMaterial;
        if (phaseMaterial != null && renderers.Length > 0)
        {
            // One material instance is shared by all renderers, so setting one alpha fades the
            // whole body. OnDestroy destroys this instance.
            _dissipateMaterial = new Material(phaseMaterial);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].sharedMaterial = _dissipateMaterial;
                }
            }
        }
        else
        {
            LogError("Dissipate could not resolve Poltergeist_Phase or any renderer; skipping the fade and despawning.");
        }

        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null && !colliders[i].isTrigger)
            {
                colliders[i].enabled = false;
            }
        }

        const float dissipateSeconds = 2f;
        if (_dissipateMaterial != null)
        {
            float startAlpha = GetMaterialAlpha(_dissipateMaterial);
            float elapsed = 0f;
            while (elapsed < dissipateSeconds)
            {
                elapsed += Time.deltaTime;
                // For example, with a start alpha of 0.8 after 1 second, alpha is 0.4.
                SetMaterialAlpha(_dissipateMaterial, Mathf.Lerp(startAlpha, 0f, elapsed / dissipateSeconds));
                yield return null;
            }

            SetMaterialAlpha(_dissipateMaterial, 0f);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = false;
                }
            }
        }
        else
        {
            // Without a fade material, the routine still waits the same 2 seconds before the poof
            // and despawn.
            yield return new WaitForSeconds(dissipateSeconds);
        }

        _deathBodyRendered = false;
        PlayDeathPoof();
        // Only the server despawns the enemy, while other copies just stop rendering the body.
        if (IsServer)
        {
            KillEnemy(true);
        }
    }

    private void PlayDeathPoof()
    {
        // The poof plays at most once, and only after a death wail and when a vanish clip exists.
        if (_deathPoofPlayed || !_deathWailPlayed || vanishClip == null)
        {
            return;
        }

        _deathPoofPlayed = true;
        PlayDetachedClip(vanishClip, transform.position + (Vector3.up * PhaseChestHeight), 0.95f, "PassengerDeathPoof");
    }

    /// <summary>
    /// Uses the banded transit material while CrossingTransit is true and that material exists, and
    /// the plain phase material otherwise.
    /// </summary>
    private Material? ResolvePhaseBodyMaterial()
    {
        Material? banded = Plugin.TransitBodyMaterial;
        return CrossingTransit && banded != null ? banded : Plugin.PhaseMaterial;
    }

    /// <summary>
    /// Reads alpha from the base color, then from the legacy color, and returns fully opaque 1 when
    /// neither property exists.
    /// </summary>
    private static float GetMaterialAlpha(Material material)
    {
        if (material.HasProperty(BaseColorId))
        {
            return material.GetColor(BaseColorId).a;
        }

        if (!material.HasProperty(LegacyColorId))
        {
            return 1f;
        }

        return material.GetColor(LegacyColorId).a;
    }

    /// <summary>
    /// Writes the alpha into each of the unlit, base and legacy color properties that the material
    /// has.
    /// </summary>
    internal static void SetMaterialAlpha(Material material, float alpha)
    {
        if (material.HasProperty("_UnlitColor"))
        {
            Color unlit = material.GetColor("_UnlitColor");
            unlit.a = alpha;
            material.SetColor("_UnlitColor", unlit);
        }

        if (material.HasProperty(BaseColorId))
        {
            Color baseColor = material.GetColor(BaseColorId);
            baseColor.a = alpha;
            material.SetColor(BaseColorId, baseColor);
        }

        if (material.HasProperty(LegacyColorId))
        {
            Color legacy = material.GetColor(LegacyColorId);
            legacy.a = alpha;
            material.SetColor(LegacyColorId, legacy);
        }
    }

    /// <summary>
    /// The lock release goes through ReleasePossessionLockLocal, so another poltergeist's lock on
    /// the same player is left alone. The material instances are destroyed after the base teardown.
    /// </summary>
    public override void OnDestroy()
    {
        UnsubscribeTeleportEvent();
        ReleaseLiveCount();
        DestroyScrapThrow();
        DestroyLift();
        EndLungePresentation();
        RestoreAmbientHauntPresentation();
        DestroyAmbientClutterSource();
        ClearWallPresentation();
        StopRevealPresentation();
        ReleaseReservation();
        ReleasePossessionLockLocal(_possessedClientId.Value);
        base.OnDestroy();

        if (_dissipateMaterial != null)
        {
            Destroy(_dissipateMaterial);
            _dissipateMaterial = null;
        }

        if (_phaseMaterialInstance != null)
        {
            Destroy(_phaseMaterialInstance);
            _phaseMaterialInstance = null;
        }
    }

    /// <summary>
    /// Picks the nearest player that CanSeePlayer accepts. Distances within JawClosedOpenness of
    /// each other count as a tie, which the lower client id wins, so equal distances give the same
    /// choice in any player order.
    /// </summary>
    private PlayerControllerB? FindVisiblePlayer()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
        {
            return null;
        }

        PlayerControllerB? best = null;
        float bestDist = float.MaxValue;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!CanSeePlayer(player))
            {
                continue;
            }

            float dist = Vector3.Distance(transform.position, player.transform.position);
            bool closer = dist < bestDist - JawClosedOpenness;
            bool tieWinner = Mathf.Abs(dist - bestDist) <= JawClosedOpenness && (best == null || player.playerClientId < best.playerClientId);
            if (closer || tieWinner)
            {
                best = player;
                bestDist = dist;
            }
        }

        return best;
    }

    private bool HasLineOfSightTo(PlayerControllerB player)
    {
        return CanSeePlayer(player);
    }

    /// <summary>
    /// A player must be alive, controlled and targetable, within SightRange (30 without config),
    /// and not blocked by IsWorldPathBlocked. Beyond 4 units the player must also be within 75
    /// degrees of the eye's forward direction, so a player 3 units behind passes but one 10 units
    /// away at 80 degrees does not.
    /// </summary>
    private bool CanSeePlayer(PlayerControllerB player)
    {
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return false;
        }

        if (!PlayerIsTargetable(player, false, false, true))
        {
            return false;
        }

        Vector3 eyePos = eye != null ? eye.position : transform.position + (Vector3.up * 1.5f);
        Vector3 target = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + (Vector3.up * PuppetStopDistance);
        Vector3 toTarget = target - eyePos;
        float dist = toTarget.magnitude;
        float sightRange = Cfg != null ? Cfg.SightRange.Value : 30f;
        if (dist > sightRange)
        {
            return false;
        }

        if (dist > 4f)
        {
            float angle = Vector3.Angle(eye != null ? eye.forward : transform.forward, toTarget);
            if (angle > 75f)
            {
                return false;
            }
        }

        return !IsWorldPathBlocked(eyePos, target, player);
    }

    /// <summary>
    /// This checks only the target's state and targetability, with no sight test.
    /// </summary>
    private bool TargetIsValid()
    {
        return targetPlayer != null && !targetPlayer.isPlayerDead && targetPlayer.isPlayerControlled && PlayerIsTargetable(targetPlayer, false, false, true);
    }

    /// <summary>
    /// Runs only on the owner with a ready agent. The search routine is created once and configured
    /// once as a looping randomized search with width 50 and precision 6. It then releases the
    /// agent hold unless the enemy is stunned, and starts a search from the current position if
    /// none is running.
    /// </summary>
    private void StartFacilitySearchIfNeeded()
    {
        if (!IsOwner || !AgentReady)
        {
            return;
        }

        if (currentSearch == null)
        {
            currentSearch = new AISearchRoutine();
        }

        if (!_searchConfigured)
        {
            currentSearch.loopSearch = true;
            currentSearch.randomized = true;
            currentSearch.searchWidth = Cfg != null ? 50f : 50f;
            currentSearch.searchPrecision = Cfg != null ? 6f : 6f;
            _searchConfigured = true;
        }

        if (!ObnoTec.Shared.EnemyStun.IsStunned(this))
        {
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
        }

        if (!currentSearch.inProgress)
        {
            StartSearch(transform.position, currentSearch);
        }
    }

    private void StopFacilitySearch()
    {
        if (currentSearch != null && currentSearch.inProgress)
        {
            StopSearch(currentSearch, false);
        }
    }

    /// <summary>
    /// Holds the agent through EnemyStun. StartFacilitySearchIfNeeded lets it go again through
    /// ReleaseAgent.
    /// </summary>
    private void StopAgentPath()
    {
        ObnoTec.Shared.EnemyStun.HoldAgent(this);
    }

    private void ApplyAgentSpeed(float speed)
    {
        if (agent == null)
        {
            return;
        }

        // The requested speed is recorded in _flightRequestedSpeed alongside the agent settings,
        // together with a fixed angular speed of 380 and acceleration of 16.
        _flightRequestedSpeed = speed;
        agent.speed = speed;
        agent.angularSpeed = Cfg != null ? 380f : 380f;
        agent.acceleration = Cfg != null ? 16f : 16f;
    }

    // FACING: turns the body toward the resolved facing direction while no transit, ghost sequence, lunge or lift poses it.
    private void TickFacing(float dt)
    {
        // Facing runs on the owner, but not during transit, a ghost sequence that is not
        // navigating, a lunge or a lift that poses the root.
        if (!IsOwner || dt <= 0f || _transit.Value.Mode != TransitMode.None || (_ghostActive && !_ghostNavigating) || _lungeActive || LiftPosesRoot)
        {
            return;
        }

        Vector3 direction = ResolveFacingDirection();
        direction.y = 0f;
        // A near-zero direction is skipped, so LookRotation never receives a zero vector.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        float maxDegreesPerS = Cfg != null ? 380f : 380f;
        // Turning is capped at 380 degrees per second. For example, a 0.02-second tick turns at
        // most 7.6 degrees.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction.normalized, Vector3.up), maxDegreesPerS * dt);
    }
}
