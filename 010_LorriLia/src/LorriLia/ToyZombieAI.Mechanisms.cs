/*
 * Turns a toy enemy's first snapshot into a working body, and drives it through its lifetime with
 * small handlers grouped by concern: senses, the catch, peeking, fleeing, dashing and revive. Bind
 * fixes the kind once and builds the row, visual, skill and audio sources. GoLive then attaches
 * the skill and raises the reset and spawned events, but only after Bind has succeeded and the toy
 * has started. Shutdown reverses all of this, and each step runs at most once because of the
 * _bound, _live, _attached and _shutDown flags. Most handlers return early on clients, so the host
 * decides and clients only present the result.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace LorriLia;

// The whole toy. One AI class covers every kind: the kind is read from the first snapshot that binds it.
public partial class ToyZombieAI : EnemyAI
{
    // ---------------------------------------------------------------------------
    //  Binding
    // ---------------------------------------------------------------------------

    private bool Bind(in ToySnapshot snapshot)
    {
        // Binding runs once. Later snapshots return true without rebinding, so the kind, row and
        // visual chosen here never change.
        if (_bound)
        {
            return true;
        }
        // A kind of 12 or more is refused. The error is logged once for each distinct value, and
        // _bound stays false, so a later snapshot can still bind.
        if (snapshot.Kind >= 12)
        {
            Plugin.ErrorOnce("kind:" + snapshot.Kind.ToString(),
                $"[Toy Zombie] Unknown toy kind {snapshot.Kind}; the toy stays without a body or behaviour.");
            return false;
        }

        // Every later choice is read from _row: footsteps, whisper, hit count, display name and
        // whether the kind can peek.
        _kind = (ToyKind)snapshot.Kind;
        _row = ToyKindTable.Get(_kind);
        // Children are found by exact name. A missing one only leaves its field null, and later
        // code checks for null before using it.
        Transform visualRoot = transform.Find("VisualRoot");
        Transform collision = transform.Find("Collision");
        _collisionBox = collision != null ? collision.GetComponent<BoxCollider>() : null;
        Transform scanChild = transform.Find("ScanNode");
        _scanNode = scanChild != null ? scanChild.GetComponent<ScanNodeProperties>() : null;
        Transform mapDot = transform.Find("MapDot");
        _mapDot = mapDot != null ? mapDot.gameObject : null;
        if (_mapDot == null)
        {
            Plugin.WarningOnce("map-dot", "[Toy Zombie] The root prefab has no MapDot child; toys show no radar dot.");
        }

        // If the visual cannot be built, the fault is reported and _visual stays null.
        // BindVanillaFields then uses the root transform as the eye.
        try
        {
            _visual = ToyZombieVisual.Create(this, _kind, visualRoot);
        }
        catch (Exception error)
        {
            Fault("ToyZombieVisual.Create", error);
        }
        _skill = ToyZombieSkills.Create(_kind);

        // Both built-in sources are routed with their own kind. A source that cannot be configured
        // yet is queued for RouteWaitingSources.
        RouteSource(creatureSFX, ToySourceKind.CreatureSfx);
        RouteSource(creatureVoice, ToySourceKind.CreatureVoice);
        // A null footstep sound becomes an empty string, so CreateFootstepSource can test its
        // length without a null check.
        _footstepSound = _row.FootstepSound ?? string.Empty;
        _footstepSource = CreateFootstepSource();
        _whisperSource = CreateWhisperSource();
        // The hit source is made only when creatureSFX exists, because creatureSFX supplies its
        // local position.
        _hitSource = creatureSFX != null
            ? CreateChildSource("Hit", creatureSFX, ToySoundScripts.LevelOf("tz.attackhit"), ToySourceKind.Hit)
            : null;

        // _applied and _bound are set before ApplyPresentation, so presentation code sees a bound
        // toy. The same snapshot is passed as both old and new.
        _applied = snapshot;
        _bound = true;
        ApplyPresentation(in snapshot, in snapshot, true);
        BindVanillaFields();
        // Starting HP comes from the row. ReviveReset later refills HP from the config instead.
        enemyHP = _row.Hits;
        // Registration comes last, after everything else is in place, and Shutdown undoes it.
        ToyZombieFamily.Register(this);
        return true;
    }

    private AudioSource CreateFootstepSource()
    {
        AudioSource template = creatureSFX;
        // With no footstep sound name or no creatureSFX, no source is made, and PlayFootstep then
        // does nothing.
        if (_footstepSound.Length == 0 || template == null)
        {
            return null;
        }
        return CreateChildSource("Footsteps", template, ToySoundScripts.LevelOf(_footstepSound), ToySourceKind.Footsteps);
    }

    private AudioSource CreateWhisperSource()
    {
        AudioSource template = creatureVoice;
        if (string.IsNullOrEmpty(_row.WhisperSound) || template == null)
        {
            return null;
        }
        // The whisper clip, volume and pitch are picked once here and stay fixed for the life of
        // the looping source. RefreshWhisper only starts and stops it.
        AudioClip clip = ToyZombieSounds.Pick(_row.WhisperSound, out float volume, out float pitch);
        if (clip == null)
        {
            return null;
        }
        AudioSource source = CreateChildSource("Whisper", template, ToySoundScripts.LevelOf(_row.WhisperSound), ToySourceKind.Whisper);
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.loop = true;
        return source;
    }

    /// <summary>
    /// The child source sits under the toy root at the template's local position. TrackChild
    /// records its GameObject so Shutdown can destroy it.
    /// </summary>
    internal AudioSource CreateChildSource(string name, AudioSource template, int level, ToySourceKind kind)
    {
        AudioSource source = ToyZombieSounds.CreateSource(name, transform, template.transform.localPosition, level);
        TrackChild(source.gameObject);
        RouteSource(source, kind);
        return source;
    }

    internal void RouteSource(AudioSource source, ToySourceKind kind)
    {
        // Whether the source is occluded depends only on its kind, and that flag is kept so a
        // queued retry uses the same setting.
        bool occlusion = ToyZombieSounds.Occludes(kind);
        if (CreatureAudioSetup.ConfigureSpatial(source, occlusion))
        {
            return;
        }
        // A linear scan keeps a source from being queued twice when RouteSource is called again
        // for it.
        for (int i = 0; i < _unrouted.Count; i++)
        {
            if (_unrouted[i].Item1 == source)
            {
                return;
            }
        }
        _unrouted.Add((source, occlusion));
    }

    // Sources that could not be configured yet are retried until they take.
    private void RouteWaitingSources()
    {
        // The loop runs backwards so that RemoveAt does not skip the entry after each removal.
        for (int i = _unrouted.Count - 1; i >= 0; i--)
        {
            if (CreatureAudioSetup.ConfigureSpatial(_unrouted[i].Item1, _unrouted[i].Item2))
            {
                _unrouted.RemoveAt(i);
            }
        }
    }

    // Nobody hears a toy that is not there.
    private void PlayFootstep()
    {
        if (_footstepSource == null || IsDead || !IsVisible)
        {
            return;
        }
        // The pitch is written to the shared footstep source and stays there until the next step.
        // The volume goes only to this one-shot.
        AudioClip clip = ToyZombieSounds.Pick(_footstepSound, out float volume, out float pitch);
        if (clip == null)
        {
            return;
        }
        _footstepSource.pitch = pitch;
        _footstepSource.PlayOneShot(clip, volume);
    }

    private void RefreshWhisper()
    {
        if (_whisperSource == null)
        {
            return;
        }
        ToyState state = State;
        // The toy whispers only while it is live, not shut down and has no target slot (TargetSlot
        // below zero). It must also not be peeking, executing or dead, and the skill must allow
        // it.
        bool whisper = _live && !_shutDown && _applied.TargetSlot < 0
            && state != ToyState.Peeking && state != ToyState.Executing && state != ToyState.Dead
            && SkillMayWhisper();
        // This acts only on a change. Calling it every frame therefore never restarts the loop,
        // and Stop is never called on a source that is already silent.
        if (whisper == _whispering)
        {
            return;
        }
        _whispering = whisper;
        if (whisper)
        {
            _whisperSource.Play();
            return;
        }
        _whisperSource.Stop();
    }

    private bool SkillMayWhisper()
    {
        try
        {
            return _skill.MayWhisper();
        }
        catch (Exception error)
        {
            // A skill that throws is reported and treated as allowing the whisper, so a faulty
            // skill does not silence the toy.
            Fault("Skill.MayWhisper", error);
            return true;
        }
    }

    internal bool SkillIsShown()
    {
        // Before the skill is attached, the toy counts as shown. After that, the skill decides,
        // and any exception also means shown.
        if (!_attached)
        {
            return true;
        }
        try
        {
            return _skill.IsShown();
        }
        catch (Exception error)
        {
            Fault("Skill.IsShown", error);
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    //  Going live
    // ---------------------------------------------------------------------------

    private void GoLive()
    {
        // GoLive is a no-op until the toy is both bound and started. It also does nothing once the
        // toy is live, attached or shut down, so the spawn sequence happens at most once.
        if (!_bound || !_started || _live || _attached || _shutDown)
        {
            return;
        }

        // _applying covers the skill attach and both raised events. The finally block clears it
        // even if an event handler throws.
        _applying = true;
        try
        {
            try
            {
                _skill.Attach(this);
            }
            catch (Exception error)
            {
                Fault("Skill.Attach", error);
            }
            // _attached is set even when Attach threw. GoLive is therefore not retried, and
            // SkillIsShown starts asking the skill from here on.
            _attached = true;

            RaiseReset();
            RaiseSpawned();
        }
        finally
        {
            _applying = false;
        }

        // A handler run during spawn may have called Shutdown. That Shutdown saw _live still false
        // and raised no despawn, so it is raised here to pair with the spawn.
        if (_shutDown)
        {
            RaiseDespawned();
            return;
        }

        _live = true;
        if (IsServer)
        {
            HostLog(isOutside ? "spawned outside" : "spawned inside");
        }

        // Catch-up, queued skill events and the whisper run only once the toy is live. They need
        // _live to be true.
        CatchUp();
        FlushSkillEvents();
        RefreshWhisper();
    }

    // ---------------------------------------------------------------------------
    //  The vanilla enemy fields the game reads every frame, filled from what the visual provides.
    // ---------------------------------------------------------------------------

    private void BindVanillaFields()
    {
        if (!_bound)
        {
            return;
        }

        // The scan label is set even without a visual, so a toy with no body still scans with its
        // row's name.
        if (_scanNode != null)
        {
            _scanNode.headerText = _row.DisplayName;
        }
        if (_visual == null)
        {
            // Without a visual the eye falls back to the root.
            if (eye == null)
            {
                eye = transform;
            }
            return;
        }

        // The animator, renderers and eye that the game reads each frame all come from the visual.
        creatureAnimator = _visual.Animator;
        skinnedMeshRenderers = _visual.SkinnedRenderers;
        meshRenderers = _visual.MeshRenderers;
        eye = _visual.Eye;

        BoxCollider box = _visual.BodyBounds;
        if (box == null)
        {
            return;
        }

        // The agent, the scan node and the collision box are all placed from the visual's body bounds.
        BoxIn(transform, box, out Vector3 center, out Vector3 size);
        // The agent's height reaches the top of the box, and its radius is half the wider
        // horizontal side. For example, center.y 0.9 and size 0.6×1.8×0.4 give a height of 1.8 and
        // a radius of 0.3.
        if (agent != null)
        {
            agent.height = center.y + size.y * 0.5f;
            agent.radius = Mathf.Max(size.x, size.z) * 0.5f;
        }
        if (_scanNode != null)
        {
            // The scan node moves to the world position of the box's center.
            _scanNode.transform.position = transform.TransformPoint(center);
        }
        if (_collisionBox != null)
        {
            // The collision box is measured again in its own transform's space, because its center
            // and size are local to that transform, not to the root.
            BoxIn(_collisionBox.transform, box, out Vector3 mass, out Vector3 mass_size);
            _collisionBox.center = mass;
            _collisionBox.size = mass_size;
        }
    }

    // The box's center and size expressed in the local space of `space`.
    private static void BoxIn(Transform space, BoxCollider box, out Vector3 center, out Vector3 size)
    {
        Transform boxTransform = box.transform;
        // Two opposite corners are mapped into `space`, and the absolute values keep the size
        // positive even when a rotation swaps low and high. For example, a box with center (0,1,0)
        // and size (1,2,1) under identity transforms gives low (-0.5,0,-0.5) and high (0.5,2,0.5),
        // so the center is (0,1,0) and the size (1,2,1).
        Vector3 low = space.InverseTransformPoint(boxTransform.TransformPoint(box.center - 0.5f * box.size));
        Vector3 high = space.InverseTransformPoint(boxTransform.TransformPoint(box.center + 0.5f * box.size));
        center = 0.5f * (low + high);
        size = new Vector3(Mathf.Abs(high.x - low.x), Mathf.Abs(high.y - low.y), Mathf.Abs(high.z - low.z));
    }

    // ---------------------------------------------------------------------------
    //  Going away
    // ---------------------------------------------------------------------------

    // Everything the toy ever put beside its own prefab dies with it.
    private void Shutdown()
    {
        // Shutdown runs once. Setting _shutDown first also makes GoLive and RefreshWhisper treat
        // the toy as gone.
        if (_shutDown)
        {
            return;
        }
        _shutDown = true;

        // Unsubscribing stops later snapshot changes from reaching a toy that has been torn down.
        if (_subscribed)
        {
            _snapshot.OnValueChanged -= OnSnapshotChanged;
            _subscribed = false;
        }
        // A despawn is raised only if GoLive got as far as going live, so every spawn gets exactly
        // one despawn.
        if (_live)
        {
            _live = false;
            RaiseDespawned();
        }
        // _shutDown is already true here, so this call stops a running whisper loop.
        RefreshWhisper();

        for (int i = 0; i < _children.Count; i++)
        {
            // A child may already have been destroyed elsewhere, so only entries that are still
            // alive are destroyed.
            if (_children[i] != null)
            {
                Destroy(_children[i]);
            }
        }
        _children.Clear();
        _unrouted.Clear();
        _pendingSkillEvents?.Clear();
        ToyZombieFamily.Unregister(this);
    }

    // ---------------------------------------------------------------------------
    //  Awareness
    // ---------------------------------------------------------------------------

    private void SensesReset()
    {
        // Only the host holds awareness state. The reset clears facts, notices, the last-known
        // position, the stunner and movement, and clears marks only when some are set.
        if (!IsServer)
        {
            return;
        }
        HostResetFacts();
        ClearNotices();
        _targetNoticedAt = float.NegativeInfinity;
        _hasLastKnown = false;
        _fleeStunner = null;
        HostResetMoves();
        if (_applied.MarkedMask != 0)
        {
            HostClearMarks();
        }
    }

    private void SensesDespawned()
    {
        _fleeStunner = null;
        // Clients never dash. The host ends a dash still running at despawn.
        if (IsServer && _dashing)
        {
            EndDash();
        }
    }

    private void SensesStateChanged(ToyState previous, ToyState current)
    {
        if (!IsServer || !_bound)
        {
            return;
        }

        HostMoveStateChanged(current);
        // The stunner is remembered only through Stunned and Fleeing. Any other state forgets it.
        if (current != ToyState.Stunned && current != ToyState.Fleeing)
        {
            _fleeStunner = null;
        }
        if (current == ToyState.Roaming && _applied.MarkedMask != 0)
        {
            // An idle toy keeps no marks.
            HostClearMarks();
        }
        // Leaving an execution for Dead or Peeking keeps whatever clip those states play.
        if (previous == ToyState.Executing && current != ToyState.Dead && current != ToyState.Peeking)
        {
            // Leaving an execution alive puts the locomotion clip back.
            HostLocomotionClip();
        }
    }

    // Clients watch their own flashlight; the host samples everyone in SensesFrame.
    private void SensesLocalFrame(float dt)
    {
        if (IsServer)
        {
            return;
        }
        // On the host, flashlights are sampled for everyone in SensesFrame instead, so clients
        // only watch their own.
        FlashlightWatch.LocalFrame(this);
    }

    private void SensesFrame(float dt)
    {
        if (!IsServer || !_bound)
        {
            return;
        }

        // Player motion and flashlights are sampled every host frame while the toy is bound.
        PlayerMotion.Sample();
        FlashlightWatch.Sample();
    }

    private void SensesTargetGained(PlayerControllerB player)
    {
        if (!IsServer || !_bound || player == null)
        {
            return;
        }
        RememberTarget(player);
    }

    private void SensesNoiseHeard(Vector3 position, float loudness, int noiseID)
    {
        if (!IsServer || !_bound)
        {
            return;
        }

        // The state is read once, so every check below sees the same value.
        ToyState state = State;
        // A stunned, fleeing, executing or dead toy ignores noise.
        if (state == ToyState.Stunned || state == ToyState.Fleeing || state == ToyState.Executing || state == ToyState.Dead)
        {
            return;
        }
        // Only noise within sight range is heard; `loudness` does not gate it.
        float hearing = Plugin.ModConfig.SightRange.Value;
        // Distances are compared squared. With a sight range of 20, a noise 25 units away gives
        // 625 against 400 and is ignored.
        if ((position - transform.position).sqrMagnitude > hearing * hearing)
        {
            return;
        }

        // The noise is credited to the nearest counted player within NoiseAttributionRange. When
        // no player is near, every player fact sent to ReactToNoise is false.
        PlayerControllerB player = NearestCountedPlayer(position, NoiseAttributionRange);
        // Only a roaming or investigating toy counts as wandering for the noise reaction.
        bool wandering = state == ToyState.Roaming || state == ToyState.Investigating;
        ToyNoiseReaction reaction = ToySensesLogic.ReactToNoise(
            player != null, player != null && HostMayTarget(player),
            player != null && HostIgnores(player), player != null && IsMarked(player), wandering);

        // A new mark replaces the old ones.
        if (reaction.Mark)
        {
            HostClearMarks();
            HostSetMarked(player, true);
        }
        if (reaction.Investigate)
        {
            HostInvestigate(position);
        }
    }

    private void SensesStunned(PlayerControllerB by)
    {
        // A stun with no known stunner records a client id of zero.
        _fleeStunner = by;
        _fleeStunnerClientId = by != null ? by.actualClientId : 0;
    }

    private void SensesDied()
    {
        HostStopDash();
    }

    // ---------------------------------------------------------------------------
    //  The catch
    // ---------------------------------------------------------------------------

    private void CatchReset()
    {
        // A reset forgets the last refused victim and the reason, so refusal logging starts fresh.
        _lastRefusedVictim = null;
        _lastRefusal = null;
    }

    private void CatchDespawned()
    {
        // On despawn the local hold ends, any swing is checked with the despawn flag, and the
        // execution ends with the Despawned reason.
        ToyZombieVictimHold.EndLocal(this);
        HostCheckSwing(true);
        HostEndExecution(ToyExecutionEnd.Despawned);
    }

    private void CatchStateChanged(ToyState previous, ToyState current)
    {
        // Only the move out of Executing matters here. A change into Executing, or one that keeps
        // it, is ignored.
        if (previous != ToyState.Executing || current == ToyState.Executing)
        {
            return;
        }
        // Every peer releases its local hold, but only the host ends the execution.
        ToyZombieVictimHold.EndLocal(this);
        if (IsServer)
        {
            HostEndExecution(ToyExecutionEnd.StateChanged);
        }
    }

    private void CatchFrame(float dt)
    {
        // Hit gaps and the swing advance every frame, whether or not an execution is running.
        HostSweepHitGaps();
        HostSwingFrame(dt);
        if (!IsExecuting)
        {
            return;
        }

        PlayerControllerB victim = _executionVictim;
        StartOfRound round = StartOfRound.Instance;
        bool hasVictim = victim != null;
        // A missing round, a leaving ship and the ship phase all count as one round-ending fact.
        // With no victim the distance is NaN.
        ToyExecutionEnd end = ToyCatchLogic.ExecutionEnd<ToyZombieAI>(
            hasVictim,
            hasVictim && victim.isPlayerDead,
            hasVictim && victim.isPlayerControlled,
            isEnemyDead,
            State == ToyState.Executing,
            round == null || round.shipIsLeaving || round.inShipPhase,
            hasVictim ? Vector3.Distance(transform.position, victim.transform.position) : float.NaN,
            this,
            ExecutionVictimTargetable,
            Time.time - _executionStart,
            _executionSeconds);
        if (end != ToyExecutionEnd.None)
        {
            HostEndExecution(end);
            return;
        }
        // The toy stands still while it holds its victim.
        if (agent != null && agent.speed > 0f)
        {
            HostSetMoveSpeed(0f);
        }
    }

    private void CatchOnContact(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }

        // The catch path depends only on the kind: MouseMask is caught masked, Mannequin has its
        // own path, and every other kind is caught by touch.
        ToyCatchPath path = Kind == ToyKind.MouseMask ? ToyCatchPath.Masked
            : Kind == ToyKind.Mannequin ? ToyCatchPath.Mannequin
            : ToyCatchPath.Touch;
        ToyState state = State;
        // Only Roaming, Investigating and Chasing accept a touch. Each refusal below is logged
        // with its path and reason.
        if (state != ToyState.Roaming && state != ToyState.Investigating && state != ToyState.Chasing)
        {
            HostLogRefusal(player, path, "the state takes no touch");
            return;
        }
        if (!ToyCatchLogic.ContactPlausible(Vector3.Distance(transform.position, player.transform.position)))
        {
            HostLogRefusal(player, path, "contact too far");
            return;
        }
        if (!HostMayCatch(player))
        {
            HostLogRefusal(player, path, "the skill refuses");
            return;
        }
        HostTryCatch(player, false, path);
    }

    private bool CatchTick(float dt)
    {
        return IsExecuting;
    }

    // ---------------------------------------------------------------------------
    //  Peeking
    // ---------------------------------------------------------------------------

    private void PeekSpawned()
    {
        // The rest pose is recorded at spawn. PeekLocalFrame needs both this and a visual root
        // before it leans anything.
        if (_visual != null && _visual.Root != null)
        {
            Transform root = _visual.Root.transform;
            _peekRestLocalPosition = root.localPosition;
            _peekRestLocalRotation = root.localRotation;
        }
        if (_collisionBox != null)
        {
            _peekCollisionRestLocalPosition = _collisionBox.transform.localPosition;
        }
        if (_scanNode != null)
        {
            _peekScanNodeRestLocalPosition = _scanNode.transform.localPosition;
        }
        _peekRestKnown = true;
    }

    private void PeekReset()
    {
        // A lean of 1 means fully at rest, so a reset leaves the body upright.
        _peekLean = 1f;
        _peekSawClip = false;
        RestorePeekPose();
        if (IsServer)
        {
            // On the host a reset also drops any peek and clears the lockout.
            HostDropPeek();
            _peekLockoutEnd = 0f;
        }
    }

    private void PeekDespawned()
    {
        RestorePeekPose();
    }

    private void PeekStateChanged(ToyState previous, ToyState current)
    {
        // Each new entry into Peeking must see the clip again before leaning.
        if (current == ToyState.Peeking && previous != ToyState.Peeking)
        {
            _peekSawClip = false;
        }
        // The host drops an unfinished peek when the state leaves Peeking.
        if (IsServer && previous == ToyState.Peeking && current != ToyState.Peeking && _peekPhase != PeekPhase.None)
        {
            HostDropPeek();
        }
        if (current == ToyState.Dead)
        {
            _peekLean = 1f;
            _peekSawClip = false;
            RestorePeekPose();
        }
    }

    private void PeekLocalFrame(float dt)
    {
        ToyZombieVisual visual = _visual;
        if (visual == null || visual.Root == null || !_peekRestKnown)
        {
            return;
        }

        // The lean advances only while an active animator is playing the peek.
        if (State == ToyState.Peeking && !isEnemyDead)
        {
            Animator animator = visual.Animator;
            if (animator != null && animator.isActiveAndEnabled)
            {
                AdvancePeekLean(animator, dt);
            }
        }
        else
        {
            // Out of the peek the lean eases back to rest; a dead toy snaps there.
            _peekSawClip = false;
            // The lean eases back at 4 per second. From 0.5 with a dt of 0.05 it reaches 0.7, and
            // it is back at rest after 0.125 seconds in all.
            _peekLean = State == ToyState.Dead || isEnemyDead ? 1f : Mathf.MoveTowards(_peekLean, 1f, 4f * dt);
        }

        // At rest the pose is restored and no offset is applied.
        if (_peekLean >= 1f)
        {
            RestorePeekPose();
            return;
        }

        Transform root = visual.Root.transform;
        Transform parent = root.parent;
        if (parent == null)
        {
            return;
        }

        _peekPoseApplied = true;
        // The local step at the current lean gives a sideways and forward offset, which is turned
        // into world space by the toy's facing.
        PeekRules.OffsetAt(in _peekLocalStep, _peekLean, out float offsetX, out float offsetZ, out float yaw);
        Quaternion facing = transform.rotation;
        Vector3 offset = facing * new Vector3(offsetX, 0f, offsetZ);
        // The yaw is applied about the toy's own up axis, by conjugating with its facing, and then
        // layered on the rest rotation in world space.
        root.SetPositionAndRotation(
            parent.TransformPoint(_peekRestLocalPosition) + offset,
            facing * Quaternion.Euler(0f, yaw, 0f) * Quaternion.Inverse(facing) * (parent.rotation * _peekRestLocalRotation));
        // The collision box and scan node move by the same offset, so hits and scans follow the
        // leaning body.
        MovePeekPart(_collisionBox, _peekCollisionRestLocalPosition, offset);
        MovePeekPart(_scanNode, _peekScanNodeRestLocalPosition, offset);
    }

    private void PeekFrame(float dt)
    {
        // A pending breath hand-back is done once, even when no peek is running.
        if (_peekHandBackBreath)
        {
            _peekHandBackBreath = false;
            HostHandBackBreath(_row.StalkSound);
        }
        if (_peekPhase == PeekPhase.None)
        {
            return;
        }
        if (State != ToyState.Peeking)
        {
            HostDropPeek();
            return;
        }
        // A target that can no longer be chased ends the peek before it shows.
        if (_peekPhase == PeekPhase.Arming || _peekPhase == PeekPhase.Leaning)
        {
            // During Arming or Leaning, losing the right to target the player drops the peek and
            // sends the toy roaming.
            if (!HostMayTarget(_peekPlayer))
            {
                HostDropPeek();
                HostPlayPeekIdle();
                HostBeginRoaming(0f);
                return;
            }
        }

        // The timer grows by dt each host frame, and each phase compares it to its own length.
        _peekTimer += dt;
        switch (_peekPhase)
        {
            case PeekPhase.Arming:
                // Arming waits PeekRelayGap before the toy is moved to the corner.
                if (_peekTimer < PeekRelayGap)
                {
                    break;
                }
                // A toy caught while still arming is punished instead of appearing.
                if (_peekCaughtEarly)
                {
                    HostPeekPunish();
                    return;
                }
                HostTeleport(_peekExit, _peekExitYaw);
                Vector3 drift = transform.position - _peekExit;
                // Only horizontal drift is checked: 0.25 is 0.5 squared, so landing more than half
                // a unit off in x and z gives up the peek.
                if (drift.x * drift.x + drift.z * drift.z > 0.25f)
                {
                    // The toy did not land at the corner, so the peek is given up.
                    _peekPhase = PeekPhase.None;
                    HostStartPeekLockout();
                    HostPlayPeekIdle();
                    // The movement flags saved when the peek began are restored. The toy returns
                    // to its earlier state and speed, or starts roaming again.
                    moveTowardsDestination = _peekReturnMoveToDestination;
                    movingTowardsTargetPlayer = _peekReturnMoveToTarget;
                    if (_peekReturnState == ToyState.Roaming)
                    {
                        HostBeginRoaming(0f);
                        return;
                    }
                    HostSetState(_peekReturnState);
                    HostSetMoveSpeed(_peekReturnSpeed);
                    return;
                }
                // Reaching the corner turns the light on, starts the stalk loop and begins
                // leaning.
                HostSetLight(true);
                HostSetLoopSound(_row.StalkSound);
                _peekPhase = PeekPhase.Leaning;
                return;

            case PeekPhase.Leaning:
                // The lean check runs before the time check, so a look held on the last frame
                // still catches the toy.
                if (HostPeekLookHeld(dt))
                {
                    HostPeekCaught();
                    return;
                }
                // A lean lasts the step length divided by the lean speed. For example, a 1.5 s
                // step at speed 1.5 lasts 1 s.
                if (_peekTimer >= _peekStep.Seconds / _peekLeanSpeed)
                {
                    _peekPhase = PeekPhase.None;
                    HostSetLight(false);
                    HostRestartBreath();
                    HostPlayPeekIdle();
                    moveTowardsDestination = _peekReturnMoveToDestination;
                    movingTowardsTargetPlayer = _peekReturnMoveToTarget;
                    if (_peekReturnState == ToyState.Roaming)
                    {
                        HostBeginRoaming(0f);
                        return;
                    }
                    HostSetState(_peekReturnState);
                    HostSetMoveSpeed(_peekReturnSpeed);
                    return;
                }
                break;

            case PeekPhase.Retreating:
                // The retreat lasts the step length divided by the retreat speed, and ends in the
                // punish.
                if (_peekTimer >= _peekStep.Seconds / _peekRetreatSpeed)
                {
                    HostPeekPunish();
                    return;
                }
                break;

            case PeekPhase.Leaving:
                // Leaving waits PeekRelayGap, then the toy roams.
                if (_peekTimer >= PeekRelayGap)
                {
                    _peekPhase = PeekPhase.None;
                    HostPlayPeekIdle();
                    HostBeginRoaming(0f);
                }
                break;
        }
    }

    private void PeekDamaged(int force, PlayerControllerB by)
    {
        // Any damage counts as being caught while peeking.
        HostPeekCaught();
    }

    private void PeekFlashlightSwitchedOn(PlayerControllerB player)
    {
        // Only the peeked player's flashlight catches the peek.
        if (player != null && player == _peekPlayer)
        {
            HostPeekCaught();
        }
    }

    private bool PeekTick(float dt)
    {
        // A running peek claims the whole tick.
        if (_peekPhase != PeekPhase.None)
        {
            return true;
        }
        // A Peeking state with no phase left means the peek ended, so the toy roams.
        if (State == ToyState.Peeking)
        {
            HostBeginRoaming(0f);
            return false;
        }

        ToyZombieConfig config = Plugin.ModConfig;
        PlayerControllerB target = Target;
        // The cheap facts are checked first. Any result other than default from MayStart refuses
        // the peek.
        PeekGateFacts gate = new PeekGateFacts
        {
            Enabled = config.PeekEnabled.Value,
            KindCanPeek = _row.CanPeek,
            HasTarget = HostMayTarget(target),
            LockoutRemaining = _peekLockoutEnd - Time.time,
            SkillAllows = HostMayPeek()
        };
        // The cheap facts first; the view and the line of sight only when those allow a peek.
        if (PeekRules.MayStart(in gate) != default)
        {
            return false;
        }

        StartOfRound round = StartOfRound.Instance;
        if (round == null || !TryGetView(target, out Vector3 viewPosition, out Vector3 viewForward))
        {
            return false;
        }

        int mask = round.collidersAndRoomMaskAndDefault;
        float fitHeight = config.PeekFitHeight.Value;
        // The toy's middle sits at half the fit height above its root.
        Vector3 toyMiddle = transform.position + Vector3.up * (fitHeight * 0.5f);
        gate.SeenByAnyPlayer = AnyPlayerLooksAtToy(round.allPlayerScripts);
        // The target faces the toy only when the toy is within the facing angle and no collider on
        // the mask blocks the line; triggers are ignored.
        gate.TargetFacingToy = PeekRules.FacesToward(ToPeek(viewPosition), ToPeek(viewForward), ToPeek(toyMiddle), config.PeekFacingAngle.Value)
            && !Physics.Linecast(viewPosition, toyMiddle, mask, QueryTriggerInteraction.Ignore);
        gate.TargetFlashlightOn = FactsFor(target).FlashlightOn;
        if (PeekRules.MayStart(in gate) != default)
        {
            return false;
        }

        // The probe uses the same true flag that a "stalk_l" clip passes later, only to size the
        // corner search.
        if (!PeekRules.TryGetStep(_kind, true, 1.82f, out PeekStep probe))
        {
            return false;
        }
        PeekCornerSettings settings = new PeekCornerSettings
        {
            ForwardRange = config.PeekForwardRange.Value,
            SideOffset = config.PeekSideOffset.Value,
            BodyWidth = config.PeekFitWidth.Value,
            BodyHeight = fitHeight,
            StepForward = probe.Forward,
            StepSide = Mathf.Abs(probe.Side),
            ViewYawOffsetDegrees = PeekRules.ViewYawOffset(_kind)
        };
        PeekWorld world = new PeekWorld(this, mask);
        // A result other than default from TryFind means no corner fits, so no peek starts.
        if (PeekCornerFinder.TryFind(ref world, ToPeek(viewPosition), ToPeek(viewForward), in settings, out PeekCorner corner) != default)
        {
            return false;
        }

        string clip = PeekRules.ForwardClip(_kind, corner.StepSign);
        // The real step is fetched for the chosen clip, so its yaw and length match what will
        // play.
        if (!PeekRules.TryGetStep(_kind, clip == "stalk_l", 1.82f, out PeekStep step))
        {
            return false;
        }

        // State, target, speed and movement flags are saved so the peek can hand the toy back
        // unchanged.
        _peekReturnState = State;
        _peekPlayer = target;
        _peekExit = ToVector(corner.Exit);
        _peekHidden = ToVector(corner.Hidden);
        _peekClip = clip;
        _peekStep = step;
        // The heading comes from Atan2(x, z), with z as forward. A hidden facing of (1,0,0) gives
        // 90°, to which the step's yaw is added.
        _peekExitYaw = Mathf.Atan2(corner.HiddenFacing.X, corner.HiddenFacing.Z) * Mathf.Rad2Deg + step.YawDegrees;
        _peekDwell = 0f;
        _peekCaughtEarly = false;
        _peekLeanSpeed = config.PeekLeanSpeed.Value;
        _peekRetreatSpeed = config.PeekRetreatSpeed.Value;
        _peekReturnSpeed = agent != null ? agent.speed : 0f;
        _peekReturnMoveToDestination = moveTowardsDestination;
        _peekReturnMoveToTarget = movingTowardsTargetPlayer;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        // The path and velocity are cleared only on an active agent standing on the NavMesh.
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
        {
            agent.ResetPath();
            agent.velocity = Vector3.zero;
        }

        _peekPhase = PeekPhase.Arming;
        // Starting at minus deltaTime cancels the first dt that PeekFrame adds, so the Arming wait
        // is counted from zero.
        _peekTimer = -Time.deltaTime;
        HostSetState(ToyState.Peeking);
        HostSetMoveSpeed(0f);
        HostPlayClip(clip, _peekLeanSpeed, IdleSpeed);
        return true;
    }

    // ---------------------------------------------------------------------------
    //  Flee
    // ---------------------------------------------------------------------------

    private bool FleeTick(float dt)
    {
        // Only a bound host spawns and runs flight.
        if (!IsServer || !IsSpawned || !_bound)
        {
            return false;
        }
        ToyState state = State;
        if (state == ToyState.Stunned)
        {
            // The toy is held in place for the whole stun.
            HostHold();
            // Once the stun is over the toy runs for a hiding spot, or wanders if it finds none.
            if (UnityEngine.Time.time >= _stunEndsAt)
            {
                // Flight starts only once both this stun's end time and the game's own stun have
                // passed. If no hiding spot is found and the toy is still Stunned, it roams.
                if (!ObnoTec.Shared.EnemyStun.IsStunned(this) && !HostFleeToHidingSpot() && State == ToyState.Stunned)
                {
                    HostBeginRoaming(0f);
                }
            }
            HostLocomotionClip();
            return true;
        }
        if (state != ToyState.Fleeing)
        {
            return false;
        }
        FleeStep();
        // The step may have ended the flight.
        if (State != ToyState.Fleeing)
        {
            // FleeStep may have changed the state, and if so this tick is handed on.
            return false;
        }
        HostLocomotionClip();
        return true;
    }

    // ---------------------------------------------------------------------------
    //  Dash
    // ---------------------------------------------------------------------------

    private void DashFrame(float dt)
    {
        if (!_dashing || !IsServer || !_bound)
        {
            return;
        }
        // A dead toy, or one off the NavMesh, stops dashing at once.
        if (IsDead || !AgentOnNavMesh())
        {
            HostStopDash();
            return;
        }

        Vector3 start = transform.position;
        Vector3 ahead = SteerDash(start, dt);
        float travel = _dash.Speed * dt;
        float half_body = agent.radius;

        // The wall test looks as far as this frame's travel plus the body radius. For example,
        // with travel 0.5, radius 0.3 and a hit at 0.6, the toy moves 0.3 and stops flush against
        // the wall.
        if (DashWall(start, ahead, travel + half_body, out Vector3 point, out float hit))
        {
            agent.Move(ahead * Mathf.Clamp(hit - half_body, 0f, travel));
            // The callback is taken before EndDash, so it survives whatever EndDash resets, and a
            // throwing callback is only reported.
            System.Action<Vector3> on_wall = _dash.WallHit;
            EndDash();
            if (on_wall != null)
            {
                try
                {
                    on_wall(point);
                }
                catch (Exception error)
                {
                    Fault("Dash.WallHit", error);
                }
            }
            return;
        }

        agent.Move(ahead * travel);
        transform.rotation = Quaternion.LookRotation(ahead);
        // Players are checked after the move, so reach uses this frame's position.
        DashReachPlayers();

        // A dash that hit no wall still ends at its deadline.
        if (Time.time >= _dashEndsAt)
        {
            HostStopDash();
        }
    }

    // ---------------------------------------------------------------------------
    //  Revive
    // ---------------------------------------------------------------------------

    private void ReviveDespawned()
    {
        // A despawn finishes any flinch, clears the revive clock and drops the limp flag.
        HostFlinchFrame(despawned: true);
        _reviveClock.Clear();
        _limp = false;
    }

    private void ReviveStateChanged(ToyState previous, ToyState current)
    {
        // Entering Dead makes the body limp, but only if it is not limp already.
        if (current == ToyState.Dead && !_limp)
        {
            GoLimp(true);
        }
    }

    private void ReviveOnKilled()
    {
        if (IsServer && IsSpawned)
        {
            HostDied();
        }
    }

    private void ReviveTick(float dt)
    {
        // Whenever the revive clock does not report dead, HostDied is called before any revive
        // check.
        if (!_reviveClock.Dead)
        {
            HostDied();
        }
        if (!_reviveClock.WillRevive)
        {
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        // A revive is cancelled when the round is missing, the ship is leaving or all players are
        // dead.
        if (round == null || round.shipIsLeaving || round.allPlayersDead)
        {
            _reviveClock.Cancel();
            HostLog("revive cancelled: the round is ending");
            return;
        }
        // The due time is checked against the double-precision clock.
        if (_reviveClock.IsDue(Time.timeAsDouble))
        {
            HostRevive();
        }
    }

    private void ReviveSpawned()
    {
        RecordRestPose();
        // A toy that spawns already dead is marked dead, its scan collider is turned off, and it
        // goes limp.
        if (IsDead)
        {
            isEnemyDead = true;
            SetScanNodeCollider(false);
            GoLimp(false);
        }
    }

    private void ReviveReset()
    {
        // Neither a dead toy nor a host body whose revive clock reports dead stands up on reset.
        if (IsDead || (IsServer && _reviveClock.Dead))
        {
            // A body already down is not lifted by a reset.
            return;
        }
        StandUp(transform.position);
        if (IsServer)
        {
            // HP on reset comes from the config for this kind, not from the row used at bind.
            enemyHP = Plugin.ModConfig.HitsFor(_kind);
            _lastFlinchAt = float.NegativeInfinity;
        }
    }

    private void ReviveLocalFrame(float dt)
    {
        float now = UnityEngine.Time.time;
        // A twitch fires only while limp, before _twitchUntil, once _nextTwitch has passed, and
        // only if the first body part exists.
        if (!_limp || now >= _twitchUntil || now < _nextTwitch || _bodyParts.Length == 0 || _bodyParts[0] == null)
        {
            return;
        }
        _nextTwitch = now + ToyReviveLogic.TwitchInterval(UnityEngine.Random.value);
        UnityEngine.Vector3 twitch = new((float)ToyReviveLogic.TwitchStep(UnityEngine.Random.value),
            (float)ToyReviveLogic.TwitchStep(UnityEngine.Random.value), (float)ToyReviveLogic.TwitchStep(UnityEngine.Random.value));
        // VelocityChange ignores mass, so each random step of 0.16 times the twitch changes the
        // velocity by the same amount on any body.
        _bodyParts[0].AddForce(twitch * 0.16f, UnityEngine.ForceMode.VelocityChange);
    }

    private void ReviveFrame(float dt)
    {
        HostFlinchFrame(despawned: false);
    }

    private void SensesTick(float dt)
    {
        if (!IsServer || !_bound)
        {
            return;
        }

        // Awareness first, before anyone is noticed or chosen.
        HostComputeFacts();

        if (IsDead)
        {
            ClearNotices();
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        // With no round the roster is null, and it is still passed on to the flashlight and notice
        // steps.
        PlayerControllerB[] roster = round != null ? round.allPlayerScripts : null;
        HostFlashlightSwitches(roster);
        HostNotice(roster);
        HostChooseTarget();
    }

    private void SensesOnFlashlightReport(PlayerControllerB player, bool on)
    {
        if (!IsServer || !_bound)
        {
            return;
        }

        // A client's flashlight report counts only on a bound host.
        FlashlightWatch.HostReport(player, on);
    }

    private void SensesOnVanillaStun(bool stunned, float seconds, PlayerControllerB by)
    {
        // The toy's own stun starts only when the game's stun is on and EnemyStun confirms it. It
        // starts with zero seconds and the reported stunner.
        if (stunned && EnemyStun.IsStunned(this))
        {
            HostStun(by, 0f);
        }
    }
}
