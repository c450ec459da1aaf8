/*
 * Drives where the doll looks, which way her body faces and how low she crouches. Idle scanning
 * splits server time into fixed cells of beats whose hold lengths are hashed from the network
 * object id, so every peer derives the same schedule without replication. On the server, a
 * detection pass picks a player in priority order: the current sighted target, then the sight
 * cone, then rear proximity, then voice. Body yaw then turns toward that focus. Line-of-sight
 * raycasts skip the doll's own colliders and the target's. Crouch is measured on the server,
 * quantized into a network variable, then eased locally on every peer, which also resizes the
 * upper-body collider.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Networking;
namespace SyroLix;
public sealed partial class CreepyDollAI
{
    /// <summary>
    /// Advances a cursor of examine beats inside the current time cell. With a 10 s cell and
    /// serverTime 23.4, epochIndex is 2 and the cell spans 20 to 30 s.
    /// </summary>
    private void ResolveIdleExamineBeat(double serverTime, float holdScale)
    {
        long epochIndex = (long)Math.Floor(serverTime / IdleScanEpochCellSeconds);
        double epochStart = epochIndex * IdleScanEpochCellSeconds;
        double epochEnd = epochStart + IdleScanEpochCellSeconds;
        // Restart the cursor at the cell's first beat on first use, on a new cell, on a changed
        // hold scale, or when time went backwards. Replay from the cell start then yields the same
        // beats as a peer that has been ticking all along.
        if (!_hasIdleScanCursor || _idleScanCell != epochIndex || !Mathf.Approximately(_idleScanHoldScale, holdScale) || serverTime < _idleScanBeatStartTime)
        {
            _hasIdleScanCursor = true;
            _idleScanHoldScale = holdScale;
            _idleScanCell = epochIndex;
            _idleScanBeatStep = 0L;
            // Beat indices are offset by cell, so each cell hashes from its own index range
            // instead of repeating the previous cell's durations.
            _idleScanBeatIndex = epochIndex * (long)IdleScanBeatsPerCell;
            _idleScanBeatStartTime = epochStart;
            // A beat never runs past the cell end; the last beat is clipped so the next cell
            // starts cleanly at its boundary.
            _idleScanBeatEndTime = Math.Min(epochEnd, epochStart + ResolveIdleExamineBeatDuration(_idleScanBeatIndex, holdScale));
        }
        // Catches up over every beat whose end has already passed, as after a long frame or a
        // fresh reset mid-cell. Once a beat ends exactly at the cell end, the loop stops and that
        // beat holds until the next cell. The 127-step cap bounds the work per call.
        while (serverTime >= _idleScanBeatEndTime && _idleScanBeatEndTime < epochEnd && _idleScanBeatStep < 127L)
        {
            _idleScanBeatStep++;
            _idleScanBeatIndex = epochIndex * (long)IdleScanBeatsPerCell + _idleScanBeatStep;
            _idleScanBeatStartTime = _idleScanBeatEndTime;
            _idleScanBeatEndTime = Math.Min(epochEnd, _idleScanBeatStartTime + ResolveIdleExamineBeatDuration(_idleScanBeatIndex, holdScale));
            if (DebugLogs)
            {
                LogHeadStateEvent(
                    "scan beat: " +
                    $"index={_idleScanBeatIndex}, " +
                    $"hold={ResolveIdleExamineBeatDuration(_idleScanBeatIndex, holdScale):0.00} s.");
            }
        }
    }

    /// <summary>
    /// Channel 0 supplies the position within the hold range and channel 4 decides glance versus
    /// full hold. Because the channels differ, the two draws are separate hash outputs for the same
    /// beat.
    /// </summary>
    private float ResolveIdleExamineBeatDuration(long beatIndex, float holdScale)
    {
        // Pure function of (enemyNetworkObjectId, beatIndex): every client computes the same value,
        // no replicated variable, no RNG state to snapshot or migrate.
        float durationUnit = DeterministicUnit(beatIndex, 0);
        bool glance = DeterministicUnit(beatIndex, 4) < IdleScanGlanceChance;
        float holdSeconds = glance
            ? Mathf.Lerp(0.6f, IdleScanGlanceHoldMaxSeconds, durationUnit)
            : Mathf.Lerp(IdleScanHoldMinSeconds, IdleScanHoldMaxSeconds, durationUnit);
        // The scale is clamped to 0.1..1 and the result floored at 0.15 s. A 2 s hold with scale
        // 0.05 is clamped to 0.1 and gives 0.2 s; with scale 1.5 it is clamped to 1 and gives 2 s.
        return Mathf.Max(
            0.15f,
            holdSeconds * Mathf.Clamp(holdScale, 0.1f, 1f));
    }

    /// <summary>
    /// Returns a value in [0, 1) from the object id, beat and channel. Before spawn, id 1 is used,
    /// so values change once the object spawns.
    /// </summary>
    private float DeterministicUnit(long beatIndex, int channel)
    {
        // Adding 1 to the channel keeps channel 0 from contributing zero to the key.
        long key = ((IsSpawned ? (long)NetworkObjectId : 1L) * unchecked((long)0x9E3779B97F4A7C15UL))
            ^ (beatIndex * 656542357L)
            ^ ((channel + 1) * 0x165667B1);
        // Alternating unsigned shifts and multiplies spread every input bit across the whole key;
        // `>>>` shifts in zeros even for negative longs.
        key = (key ^ (key >>> 33)) * unchecked((long)0xFF51AFD7ED558CCDL);
        key = (key ^ (key >>> 33)) * unchecked((long)0xC4CEB9FE1A85EC53L);
        key = key ^ (key >>> 33);
        // The top 24 bits divided by 2^24 give an evenly spaced float strictly below 1, which
        // float precision represents exactly.
        return (key >>> 40) / 16777216f;
    }

    /// <summary>
    /// Server-only yaw follow: turns the body toward the head's focus at HeadBodyFollowSpeed
    /// degrees per second, once the follow delay has passed.
    /// </summary>
    private void TickServerBodyFollowHeadFocus()
    {
        // Each of these states owns the body rotation itself, such as clawing, execution, the
        // notice beat, peek lean or agent steering, so following here would fight it.
        if (!IsServer || isEnemyDead || _isClawing || ServerExecutionActive || _encounterState == EncounterState.Notice || ServerPeekLeaning || AgentDrivesBodyRotation())
        {
            return;
        }

        // An observation triggered by noise does not turn the body until the server has confirmed
        // a sighting.
        if (_serverObservationFromNoise && !_serverSpotConfirmed)
        {
            return;
        }

        if (!TryGetActiveHeadFocus(_serverLookTarget, out Vector3 focusPoint))
        {
            return;
        }

        PlayerControllerB observedPlayer = ServerHasActiveObservationTarget() ? FindPlayerByClientId(_serverObservationClientId) : null;
        if (observedPlayer == null)
        {
            return;
        }

        if (Time.time < _headBodyFollowAllowedTime)
        {
            return;
        }

        // For sighted targets the live camera position replaces the stored look point, so the body
        // tracks the player as they move.
        if (!_serverObservationFromNoise)
        {
            focusPoint = GetPlayerFocusPoint(observedPlayer);
        }

        Vector3 toTarget = focusPoint - transform.position;
        // Flattening to the horizontal plane keeps the turn to yaw only; a target above or below
        // would otherwise tilt the doll.
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 0.001f)
        {
            return;
        }

        Quaternion desiredRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
        RecordServerFacingTarget(desiredRotation);

        float remainingDegrees = Quaternion.Angle(transform.rotation, desiredRotation);
        ulong observedClientId = observedPlayer.actualClientId;
        const float arrivedDegrees = 5f;
        // Begin is logged above 15 degrees and completion at 5 or less. This gap stops the log
        // flickering when the angle hovers near one threshold; rotation itself runs either way. At
        // 120 deg/s, a 90 degree turn logs about 0.8 s.
        if (!_serverBodyTurnInProgress && remainingDegrees > 15f)
        {
            _serverBodyTurnInProgress = true;
            LogHeadStateEvent(
                $"body turn begin: player={observedClientId}, " +
                $"remaining={remainingDegrees:0} deg at {HeadBodyFollowSpeed:0} deg/s " +
                $"(~{remainingDegrees / Mathf.Max(1f, HeadBodyFollowSpeed):0.0} s).");
        }
        else if (_serverBodyTurnInProgress && remainingDegrees <= arrivedDegrees)
        {
            _serverBodyTurnInProgress = false;
            LogHeadStateEvent($"body turn complete: player={observedClientId}, remaining={remainingDegrees:0} deg.");
        }

        transform.rotation = Quaternion.RotateTowards(transform.rotation, desiredRotation, HeadBodyFollowSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Resolves the point the head should face. A point target always succeeds, while a player
    /// target succeeds only while that player is alive and controlled. Otherwise it reports false
    /// with a zero point.
    /// </summary>
    private bool TryGetActiveHeadFocus(HushdollLookTarget look, out Vector3 focusPoint)
    {
        if (look.Kind == LookKindPoint)
        {
            focusPoint = look.Point;
            return true;
        }

        if (look.Kind == LookKindPlayer)
        {
            PlayerControllerB player = FindPlayerByClientId(look.ClientId);
            if (PlayerCanBeHeadTracked(player))
            {
                focusPoint = GetPlayerFocusPoint(player);
                return true;
            }
        }

        focusPoint = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Chooses whom the head should track, reporting whether the choice came from noise and a
    /// source label for logs.
    /// </summary>
    private PlayerControllerB FindHeadTrackingDetectionCandidate(out bool fromNoise, out string source)
    {
        fromNoise = false;
        source = "sight";

        // The current sighted target is kept without the vision-cone test as long as they stay in
        // range with a clear view of their face. Turning away a little therefore does not drop
        // them.
        if (_serverObservationClientId != ulong.MaxValue && !_serverObservationFromNoise)
        {
            PlayerControllerB observedPlayer = FindPlayerByClientId(_serverObservationClientId);
            if (PlayerCanBeHeadTracked(observedPlayer) &&
                PlayerIsTargetableByHushdoll(observedPlayer, cannotBeInShip: true) &&
                PlayerIsWithinSightRange(observedPlayer) &&
                HasClearLineOfSightToPlayerFace(observedPlayer))
            {
                return observedPlayer;
            }
        }

        // Cone, range and proximity values are rounded to whole numbers because this check takes
        // integers.
        PlayerControllerB seenPlayer = CheckLineOfSightForPlayer(
            HeadVisionConeDegrees,
            Mathf.RoundToInt(HeadSightRange),
            Mathf.RoundToInt(HeadProximityAwareness));
        if (PlayerCanBeHeadTracked(seenPlayer) && PlayerIsTargetableByHushdoll(seenPlayer, cannotBeInShip: true))
        {
            return seenPlayer;
        }

        // Rear awareness has no cone, so it catches a close player behind the doll as long as the
        // face has a clear line to them.
        PlayerControllerB rearPlayer = FindNearestPlayerWithinRearAwareness();
        if (rearPlayer != null)
        {
            source = "proximity";
            return rearPlayer;
        }

        PlayerControllerB speakingPlayer = FindNearestSpeakingPlayer();
        if (speakingPlayer == null)
        {
            return null;
        }

        // Voice is the last resort and the only source that marks the detection as from noise,
        // which TickServerBodyFollowHeadFocus treats as unconfirmed.
        fromNoise = true;
        source = "voice";
        return speakingPlayer;
    }

    /// <summary>
    /// Finds the nearest visible player within HeadRearAwarenessRange, measured between root
    /// positions. The search radius shrinks to each accepted distance, so later candidates must be
    /// closer.
    /// </summary>
    private PlayerControllerB FindNearestPlayerWithinRearAwareness()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
        {
            return null;
        }

        PlayerControllerB nearest = null;
        float nearestDistanceSqr = HeadRearAwarenessRange * HeadRearAwarenessRange;
        foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerCanBeHeadTracked(candidate) ||
                !PlayerIsTargetableByHushdoll(candidate, cannotBeInShip: true))
            {
                continue;
            }

            float distanceSqr = (candidate.transform.position - transform.position).sqrMagnitude;
            // The distance test runs before the raycast, so players out of range never cost a
            // cast.
            if (distanceSqr > nearestDistanceSqr || !HasClearLineOfSightToPlayerFace(candidate))
            {
                continue;
            }

            nearestDistanceSqr = distanceSqr;
            nearest = candidate;
        }

        return nearest;
    }

    private bool PlayerIsWithinSightRange(PlayerControllerB player)
    {
        return player != null && (player.transform.position - transform.position).sqrMagnitude <= HeadSightRange * HeadSightRange;
    }

    private bool HasClearLineOfSightToPlayerFace(PlayerControllerB player)
    {
        Vector3 origin = GetFacePoint();
        return HasClearLineOfSightFromPoint(origin, GetPlayerFocusPoint(player), player);
    }

    /// <summary>
    /// Targets within 5 cm count as visible without casting. The player's transform is passed so
    /// their own colliders do not block the ray.
    /// </summary>
    private bool HasClearLineOfSightFromPoint(Vector3 origin, Vector3 focusPoint, PlayerControllerB player)
    {
        Vector3 ray = focusPoint - origin;
        float distance = ray.magnitude;
        if (distance <= 0.05f)
        {
            return true;
        }

        return HasClearLineOfSight(origin, ray / distance, distance, player.transform);
    }

    /// <summary>
    /// Finds the nearest audibly speaking player within HeadHearingRange, at most once per
    /// NoiseAcceptCooldownSeconds.
    /// </summary>
    private PlayerControllerB FindNearestSpeakingPlayer()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
        {
            return null;
        }

        if (Time.time < _nextVoiceAcceptTime)
        {
            return null;
        }

        PlayerControllerB nearest = null;
        float nearestDistanceSqr = HeadHearingRange * HeadHearingRange;
        // Within half the hearing range a voice is heard through walls; beyond it the face must be
        // visible. With a 20 m range, a speaker at 8 m needs no line of sight but one at 14 m
        // does.
        float losRequiredAfterMetres = HeadHearingRange * 0.5f;
        foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerCanBeHeadTracked(candidate) ||
                !PlayerIsTargetableByHushdoll(candidate, cannotBeInShip: true))
            {
                continue;
            }

            float distanceSqr = (candidate.transform.position - transform.position).sqrMagnitude;
            if (distanceSqr > nearestDistanceSqr ||
                !PlayerIsAudiblySpeaking(candidate))
            {
                continue;
            }

            if (distanceSqr > losRequiredAfterMetres * losRequiredAfterMetres &&
                !HasClearLineOfSightToPlayerFace(candidate))
            {
                continue;
            }

            nearestDistanceSqr = distanceSqr;
            nearest = candidate;
        }

        if (nearest != null)
        {
            // The cooldown starts only when someone was heard, so silent scans do not delay the
            // next accepted voice.
            _nextVoiceAcceptTime = Time.time + NoiseAcceptCooldownSeconds;
        }

        return nearest;
    }

    /// <summary>
    /// Computes the eye position from the root rather than the skeleton. The standing head height
    /// falls back to 3.79 m when unknown, and the crouch table's drop and forward throw are applied
    /// for the current local crouch.
    /// </summary>
    private Vector3 GetHeadTrackingOrigin()
    {
        float standingHeadHeight = _hasStandingHeadHeight ? _standingHeadHeight : 3.79f;
        float crouchDrop = HushdollPerception.CrouchTableValue(
            HushdollTuning.CrouchTableHeadDropMetres,
            _localCrouchAmount);
        float crouchForwardThrow = HushdollPerception.CrouchTableValue(
            HushdollTuning.CrouchTableHeadForwardThrowMetres,
            _localCrouchAmount);
        // The rest-pose head offset is applied along the doll's own forward and right axes, so it
        // turns with the body.
        Vector3 bodyRestCorrection = _hasBodyRest
            ? (transform.forward * _bodyRest.Head.Z) + (transform.right * _bodyRest.Head.X)
            : Vector3.zero;
        return transform.position +
            (Vector3.up * (standingHeadHeight - crouchDrop)) +
            bodyRestCorrection +
            (transform.forward * crouchForwardThrow) +
            PeekLeanEyeOffset();
    }

    /// <summary>
    /// Prefers the head bone's live position, resolving references lazily once the bone is missing;
    /// without a bone it falls back to the computed origin.
    /// </summary>
    private Vector3 GetFacePoint()
    {
        if (_headBone == null)
        {
            ResolveHeadTrackingReferences();
        }

        if (_headBone != null)
        {
            return _headBone.position;
        }

        return GetHeadTrackingOrigin();
    }

    private void UpdateEyeTransform()
    {
        if (eye == null || isEnemyDead)
        {
            return;
        }

        // The AI eye sits 0.18 m ahead of the computed origin and shares the body's rotation, so
        // cone checks run from the doll's facing.
        eye.position = GetHeadTrackingOrigin() + transform.forward * 0.18f;
        eye.rotation = transform.rotation;
        // Logged once, and only after the standing head height is known, so the logged height
        // reflects the measured rig.
        if (!_loggedEyeOrigin && _hasStandingHeadHeight)
        {
            _loggedEyeOrigin = true;
            LogHeadStateEvent(
                $"eye origin: y={eye.localPosition.y:0.00} m above the root, " +
                $"standingHeadHeight={_standingHeadHeight:0.00} m. " +
                "Below ~1.5 means the knee-height marker of #96 is still in play.");
        }
    }

    /// <summary>
    /// Uses the player's camera as their face, falling back to 1.15 m above the root; a null player
    /// yields the zero vector.
    /// </summary>
    private static Vector3 GetPlayerFocusPoint(PlayerControllerB player)
    {
        if (player == null)
        {
            return Vector3.zero;
        }

        if (player.gameplayCamera != null)
        {
            return player.gameplayCamera.transform.position;
        }

        return player.transform.position + Vector3.up * 1.15f;
    }

    private static bool PlayerCanBeHeadTracked(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead;
    }

    /// <summary>
    /// Checks in order: walkie-talkie use, a readable replicated amplitude, a replicated speaking
    /// flag, then measured audio output. A readable amplitude decides outright, so a quiet reading
    /// returns false without trying the later sources.
    /// </summary>
    private static bool PlayerIsAudiblySpeaking(PlayerControllerB player)
    {
        if (!PlayerCanBeHeadTracked(player))
        {
            return false;
        }

        if (player.speakingToWalkieTalkie)
        {
            return true;
        }

        if (TryGetPlayerVoiceAmplitude(player, out float rawReplicatedAmplitude))
        {
            return rawReplicatedAmplitude >= VoiceHearingMinimumAmplitude;
        }

        if (TryReadVoiceBool(GetPlayerVoiceState(player), VoiceSpeakingMembers, VoiceSpeakingMemberNames,
                out bool replicatedSpeaking) && replicatedSpeaking)
        {
            return true;
        }

        AudioSource voiceAudio = player.currentVoiceChatAudioSource;
        if (voiceAudio == null && player.currentVoiceChatIngameSettings != null)
        {
            voiceAudio = player.currentVoiceChatIngameSettings.voiceAudio;
        }

        return TryMeasureVoiceOutput(voiceAudio) >= VoiceHearingMinimumAmplitude;
    }

    /// <summary>
    /// Peak absolute sample of channel 0, scaled by volume: a peak of 0.2 at volume 0.5 gives 0.1.
    /// Silent, muted or stopped sources return 0 without sampling.
    /// </summary>
    private static float TryMeasureVoiceOutput(AudioSource voiceAudio)
    {
        if (voiceAudio == null || !voiceAudio.isPlaying || voiceAudio.mute || voiceAudio.volume <= 0.001f)
        {
            return 0f;
        }

        try
        {
            // VoiceOutputSamples is a shared static buffer, so no array is allocated per call; its
            // length sets how much recent output is inspected.
            voiceAudio.GetOutputData(VoiceOutputSamples, 0);
            float amplitude = 0f;
            for (int i = 0; i < VoiceOutputSamples.Length; i++)
            {
                amplitude = Mathf.Max(amplitude, Mathf.Abs(VoiceOutputSamples[i]));
            }

            return amplitude * voiceAudio.volume;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Reads the voice amplitude from the player's voice state first, then from the _playerState
    /// field of the in-game voice settings object. Negative readings are clamped to 0.
    /// </summary>
    private static bool TryGetPlayerVoiceAmplitude(PlayerControllerB player, out float amplitude)
    {
        if (TryReadVoiceFloat(GetPlayerVoiceState(player), VoiceAmplitudeMembers, VoiceAmplitudeMemberNames, out amplitude))
        {
            amplitude = Mathf.Max(0f, amplitude);
            return true;
        }

        try
        {
            if (player != null && player.currentVoiceChatIngameSettings != null)
            {
                Type settingsType = player.currentVoiceChatIngameSettings.GetType();
                // The field lookup is cached per settings type, including a null result, so a
                // missing field is searched for only once.
                if (!VoiceSettingsStateFields.TryGetValue(settingsType, out FieldInfo settingsStateField))
                {
                    settingsStateField = settingsType.GetField(
                        "_playerState",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    VoiceSettingsStateFields[settingsType] = settingsStateField;
                }

                object settingsState = settingsStateField
                    ?.GetValue(player.currentVoiceChatIngameSettings);
                if (TryReadVoiceFloat(settingsState, VoiceAmplitudeMembers, VoiceAmplitudeMemberNames, out amplitude))
                {
                    amplitude = Mathf.Max(0f, amplitude);
                    return true;
                }
            }
        }
        catch
        {
            // Optional metadata may disappear across Lethal Company updates.
        }

        amplitude = 0f;
        return false;
    }

    /// <summary>
    /// Reads the player's voicePlayerState by reflection; any failure yields null so callers fall
    /// through to other voice sources.
    /// </summary>
    private static object GetPlayerVoiceState(PlayerControllerB player)
    {
        if (player == null)
        {
            return null;
        }

        try
        {
            // The flag is set before the lookup, so a failed or absent field is never searched for
            // again.
            if (!_voicePlayerStateFieldResolved)
            {
                _voicePlayerStateFieldResolved = true;
                _voicePlayerStateField = typeof(PlayerControllerB)
                    .GetField("voicePlayerState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            return _voicePlayerStateField?.GetValue(player);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only members declared as bool are resolved, and only the first match is read.
    /// </summary>
    private static bool TryReadVoiceBool(object state, Dictionary<Type, MemberInfo[]> cache, string[] memberNames, out bool value)
    {
        value = false;
        if (state == null || memberNames == null)
        {
            return false;
        }

        MemberInfo[] members = ResolveVoiceMembers(cache, state.GetType(), memberNames, typeof(bool));
        if (members.Length == 0)
        {
            return false;
        }

        value = (bool)ReadVoiceMember(members[0], state);
        return true;
    }

    /// <summary>
    /// Members of any type are resolved and read in name order until one converts to a float.
    /// </summary>
    private static bool TryReadVoiceFloat(object state, Dictionary<Type, MemberInfo[]> cache, string[] memberNames, out float value)
    {
        value = 0f;
        if (state == null || memberNames == null)
        {
            return false;
        }

        MemberInfo[] members = ResolveVoiceMembers(cache, state.GetType(), memberNames, null);
        for (int i = 0; i < members.Length; i++)
        {
            if (TryConvertToFloat(ReadVoiceMember(members[i], state), out value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds, for each name in order, a matching property and then a matching field, and caches the
    /// list per runtime type. The cache is keyed by type alone, so each cache must always be used
    /// with the same name list. An empty result is cached too, so types without the members are not
    /// searched again.
    /// </summary>
    private static MemberInfo[] ResolveVoiceMembers(
        Dictionary<Type, MemberInfo[]> cache,
        Type type,
        string[] memberNames,
        Type requiredMemberType)
    {
        if (cache.TryGetValue(type, out MemberInfo[] cached))
        {
            return cached;
        }

        List<MemberInfo> resolved = null;
        for (int i = 0; i < memberNames.Length; i++)
        {
            string memberName = memberNames[i];
            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (property != null && (requiredMemberType == null || property.PropertyType == requiredMemberType))
            {
                resolved ??= new List<MemberInfo>();
                resolved.Add(property);
            }

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null && (requiredMemberType == null || field.FieldType == requiredMemberType))
            {
                resolved ??= new List<MemberInfo>();
                resolved.Add(field);
            }
        }

        MemberInfo[] result = resolved != null ? resolved.ToArray() : NoVoiceMembers;
        cache[type] = result;
        return result;
    }

    private static object ReadVoiceMember(MemberInfo member, object state)
    {
        return member is PropertyInfo property
            ? property.GetValue(state)
            : ((FieldInfo)member).GetValue(state);
    }

    /// <summary>
    /// Only float, double and int convert; anything else returns false so the next candidate member
    /// is tried.
    /// </summary>
    private static bool TryConvertToFloat(object raw, out float value)
    {
        value = 0f;
        if (raw == null)
        {
            return false;
        }

        if (raw is float f)
        {
            value = f;
            return true;
        }

        if (raw is double d)
        {
            value = (float)d;
            return true;
        }

        if (raw is int i)
        {
            value = i;
            return true;
        }

        return false;
    }

    private bool HasClearLineOfSight(Vector3 origin, Vector3 direction, float distance, Transform ignoredPlayerRoot)
    {
        return HasClearLineOfSight(origin, direction, distance, ignoredPlayerRoot, out _);
    }

    /// <summary>
    /// The cast stops 8 cm short, but never under 5 cm.
    /// </summary>
    private bool HasClearLineOfSight(Vector3 origin, Vector3 direction, float distance, Transform ignoredPlayerRoot, out Collider blocker)
    {
        // Stop 8 cm short of the target so walls against the target never count as cover.
        return HasClearRay(origin, direction, Mathf.Max(0.05f, distance - 0.08f), ignoredPlayerRoot, out blocker);
    }

    /// <summary>
    /// Returns false with the nearest blocking collider, skipping colliders under the doll's own
    /// transform or the ignored player's root.
    /// </summary>
    private bool HasClearRay(Vector3 origin, Vector3 direction, float castLength, Transform ignoredPlayerRoot, out Collider blocker)
    {
        blocker = null;
        int mask = ResolveLineOfSightMask();
        int hitCount = Physics.RaycastNonAlloc(
            origin,
            direction,
            _lineOfSightHits,
            castLength,
            mask,
            QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc returns hits in no set order, so they are sorted by distance; otherwise
        // a farther wall could be reported as the blocker. At most the buffer's length in hits is
        // seen.
        if (hitCount > 1)
        {
            Array.Sort(_lineOfSightHits, 0, hitCount, RaycastHitDistanceComparer.Instance);
        }

        for (int i = 0; i < hitCount; i++)
        {
            Collider hitCollider = _lineOfSightHits[i].collider;
            if (hitCollider == null)
            {
                continue;
            }

            Transform hitTransform = hitCollider.transform;
            if (hitTransform.IsChildOf(transform))
            {
                continue;
            }

            if (ignoredPlayerRoot != null && hitTransform.IsChildOf(ignoredPlayerRoot))
            {
                continue;
            }

            blocker = hitCollider;
            return false;
        }

        return true;
    }
    /// <summary>
    /// Nearest non-dead player within radius of an arbitrary position. Uncontrolled players are not
    /// filtered here, and on an exact distance tie the later player wins because the test uses
    /// &lt;=.
    /// </summary>
    private PlayerControllerB FindPlayerNearPosition(Vector3 position, float radius)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
        {
            return null;
        }

        PlayerControllerB nearest = null;
        float nearestDistanceSqr = radius * radius;
        foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
        {
            if (candidate == null || candidate.isPlayerDead)
            {
                continue;
            }

            float distanceSqr = (candidate.transform.position - position).sqrMagnitude;
            if (distanceSqr <= nearestDistanceSqr)
            {
                nearestDistanceSqr = distanceSqr;
                nearest = candidate;
            }
        }

        return nearest;
    }

    private int ResolveLineOfSightMask()
    {
        if (StartOfRound.Instance != null)
        {
            return StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        }

        // Without a round instance every layer is tested.
        return ~0;
    }

    /// <summary>
    /// Unlike GetFacePoint, this re-resolves head tracking references on every call before reading
    /// the bone.
    /// </summary>
    private Vector3 GetLookTargetPoint()
    {
        ResolveHeadTrackingReferences();
        if (_headBone != null)
        {
            return _headBone.position;
        }

        return GetHeadTrackingOrigin();
    }

    /// <summary>
    /// Eases the VisualRoot child up or down so the feet meet the floor under the agent, within
    /// ±VisualGroundMaximumOffsetMetres.
    /// </summary>
    private void StabilizeVisualRootOnGround()
    {
        if (!Plugin.StabilizeVisualRoot || StaticVisualTestMode)
        {
            return;
        }

        if (_visualRoot == null)
        {
            _visualRoot = transform.Find("VisualRoot");
        }

        if (_visualRoot == null)
        {
            return;
        }

        float upProbe = 0.6f;
        float footYOffset = HushdollTuning.VisualGroundMaximumOffsetMetres;
        Vector3 origin = transform.position;
        float target;
        RaycastHit hit;
        // The probe starts 0.6 m above the root so ground slightly above the root is still hit; it
        // reaches footYOffset below the root.
        if (Physics.Raycast(
            origin + Vector3.up * upProbe,
            Vector3.down,
            out hit,
            upProbe + footYOffset,
            ResolveLineOfSightMask(),
            QueryTriggerInteraction.Ignore))
        {
            target = Mathf.Clamp(hit.point.y - origin.y, -footYOffset, footYOffset);
        }
        else
        {
            target = 0f;
        }

        Vector3 localPosition = _visualRoot.localPosition;
        // Exponential smoothing keeps the settle rate frame-rate independent: at 60 fps each frame
        // closes about 21% of the remaining gap.
        float blend = 1f - Mathf.Exp(-14f * Time.deltaTime);
        localPosition.y = Mathf.Lerp(localPosition.y, target, blend);
        _visualRoot.localPosition = localPosition;
    }

    /// <summary>
    /// Server crouch decision. Static test mode and execution force standing, while otherwise
    /// doorway ducking is re-measured on a speed-dependent interval.
    /// </summary>
    private void TickServerHeadPosture()
    {
        if (!IsServer)
        {
            return;
        }

        if (StaticVisualTestMode)
        {
            ClearServerDoorwayDuck();
            _serverClawCrouchRefusalLogged = false;
            WriteServerCrouchTarget(0f);
            return;
        }

        if (ServerExecutionActive)
        {
            ClearServerDoorwayDuck();
            WriteServerCrouchTarget(0f);
            return;
        }

        if (Time.time >= _nextHeadPostureMeasureTime)
        {
            _nextHeadPostureMeasureTime = Time.time + HushdollPerception.DoorwayMeasureInterval(
                ServerDuckLocomotionSpeed(),
                HushdollTuning.DoorwayDuckMeasureIntervalSeconds,
                HushdollTuning.DoorwayDuckFastMeasureIntervalSeconds,
                3f);
            _serverDoorwayCrouchAmount = TickServerDoorwayDuck();
        }
        // Written every tick, not only after a measurement, because the peek crouch can change
        // between doorway measurements.
        WriteServerCrouchTarget(ServerCrouchTargetAmount());
        // Clearing the flag once she stands lets the next crouch-blocked claw be logged again.
        if (_serverClawCrouchRefusalLogged && !ServerIsCrouching())
        {
            _serverClawCrouchRefusalLogged = false;
        }
    }

    /// <summary>
    /// While peeking, the deeper of the doorway and peek crouch wins.
    /// </summary>
    private float ServerCrouchTargetAmount()
    {
        return ServerPeekActive
            ? Mathf.Max(_serverDoorwayCrouchAmount, _serverPeekCrouchAmount)
            : _serverDoorwayCrouchAmount;
    }

    private bool ServerIsCrouching()
    {
        return HushdollPerception.IsCrouching(ServerCrouchTargetAmount());
    }

    /// <summary>
    /// Drops every crouch source so a claw can proceed. Zeroing the measure time forces a fresh
    /// doorway measurement on the next posture tick.
    /// </summary>
    private void StandUpToClawServer(ulong clientId)
    {
        if (_serverDuckHoldActive || _serverDuckActive)
        {
            LogHeadStateEvent(
                $"duck end: standing to claw player={clientId} " +
                $"(required drop={_serverRequiredDoorwayDropMeters:0.00} m, " +
                $"crouch={ServerCrouchTargetAmount():0.00}), she stands up.");
        }

        ClearServerDoorwayDuck();
        _nextHeadPostureMeasureTime = 0f;
        EndServerPeek(PeekAbort.Claw);
        WriteServerCrouchTarget(0f);
    }

    /// <summary>
    /// Logs a crouch-blocked claw at most once per crouch episode.
    /// </summary>
    private void LogClawCrouchRefusal(ulong clientId)
    {
        if (!DebugLogs || _serverClawCrouchRefusalLogged)
        {
            return;
        }

        _serverClawCrouchRefusalLogged = true;
        Plugin.Log?.LogInfo(
            $"[CreepyDollAI][combat] claw refused: player={clientId}, reason=crouching " +
            $"(crouch={ServerCrouchTargetAmount():0.00}, doorway drop={_serverRequiredDoorwayDropMeters:0.00} m, " +
            $"peek={ServerPeekPhase}).");
    }

    private void WriteServerCrouchTarget(float crouchAmount)
    {
        if (!IsServer || !IsSpawned || _networkDespawning)
        {
            return;
        }

        // Crouch is sent as quantized byte steps. Comparing before assigning avoids marking the
        // network variable dirty when the step is unchanged.
        byte steps = HushdollPerception.QuantizeCrouchAmount(crouchAmount);
        if (_networkCrouchSteps.Value != steps)
        {
            _networkCrouchSteps.Value = steps;
        }
    }

    private float ReplicatedCrouchAmount => HushdollPerception.DequantizeCrouchAmount(_networkCrouchSteps.Value);

    /// <summary>
    /// Runs on every peer. It eases the local crouch toward the replicated value and the peek lean
    /// toward the current peek pose, then pushes the results to the animator and collider.
    /// </summary>
    private void TickHeadPostureSmoothing()
    {
        HushdollPeekState visualPeekState = CurrentPeekState;
        bool peekingVisual = visualPeekState.Phase == (byte)PeekPhase.Lean;
        float targetLeanPitch = peekingVisual ? visualPeekState.LeanPitchDegrees : 0f;
        float targetLeanRoll = peekingVisual ? visualPeekState.LeanRollDegrees : 0f;
        // Lean eases at 90 degrees per second in both pitch and roll.
        float leanStep = 90f * Time.deltaTime;
        // Captured before this frame's update, so it reflects whether crouch was fully down at the
        // end of the previous tick.
        _localCrouchWasAtCap = _localCrouchAmount >= 1f;

        if (StaticVisualTestMode)
        {
            _localCrouchAmount = 0f;
            _peekLeanPitchDegrees = 0f;
            _peekLeanRollDegrees = 0f;
        }
        else if (!AnimatorContractReady())
        {
            // Without a ready animator, crouch stays at 0 but lean still eases.
            _localCrouchAmount = 0f;
            _peekLeanPitchDegrees = Mathf.MoveTowards(_peekLeanPitchDegrees, targetLeanPitch, leanStep);
            _peekLeanRollDegrees = Mathf.MoveTowards(_peekLeanRollDegrees, targetLeanRoll, leanStep);
        }
        else
        {
            float targetCrouch = isEnemyDead ? 0f : ReplicatedCrouchAmount;
            // The step is a share of the full 0..1 range per second, so going fully down or up
            // always takes CrouchFullRangeSeconds.
            _localCrouchAmount = Mathf.MoveTowards(
                _localCrouchAmount,
                targetCrouch,
                Time.deltaTime / HushdollTuning.CrouchFullRangeSeconds);
            _peekLeanPitchDegrees = Mathf.MoveTowards(_peekLeanPitchDegrees, targetLeanPitch, leanStep);
            _peekLeanRollDegrees = Mathf.MoveTowards(_peekLeanRollDegrees, targetLeanRoll, leanStep);
        }
        ApplyAnimatorCrouchAmount(_localCrouchAmount);
        UpdateUpperBodyCollider();
    }

    /// <summary>
    /// Resizes the capsule from a 3.9 m standing height for the current crouch, and keeps its
    /// centre at half height so its bottom stays at the root.
    /// </summary>
    private void UpdateUpperBodyCollider()
    {
        if (_upperBodyCollider == null)
        {
            return;
        }

        float targetHeight = HushdollPerception.CrouchColliderHeight(
            3.9f,
            _localCrouchAmount);
        // Changes under 1 mm are skipped to avoid touching the collider every frame.
        if (Mathf.Abs(targetHeight - _upperBodyColliderHeight) < 0.001f)
        {
            return;
        }

        _upperBodyColliderHeight = targetHeight;
        _upperBodyCollider.height = targetHeight;
        _upperBodyCollider.center = new Vector3(0f, targetHeight * 0.5f, 0f);
    }

    /// <summary>
    /// Rounds toward zero in HeadPostureSyncStepDegrees steps: with a 5 degree step, 12.7 becomes
    /// 10 and -12.7 becomes -10.
    /// </summary>
    private static float QuantizePostureDegreesTowardZero(float degrees)
    {
        return (float)Math.Truncate(degrees / HeadPostureSyncStepDegrees) * HeadPostureSyncStepDegrees;
    }

    /// <summary>
    /// Counts as travelling when an active, unstopped agent wants to move faster than 6 cm/s.
    /// Otherwise it falls back to the replicated locomotion speed.
    /// </summary>
    private bool DollIsTravelling()
    {
        if (agent != null && agent.enabled && agent.isOnNavMesh && !agent.isStopped)
        {
            if (agent.desiredVelocity.sqrMagnitude > 0.06f * 0.06f)
            {
                return true;
            }
        }

        return ReplicatedLocomotionSpeed > DoorwayDuckMinimumLocomotionSpeed;
    }

    /// <summary>
    /// Uses only the agent's actual horizontal velocity above 6 cm/s; without a usable agent this
    /// reports false.
    /// </summary>
    private bool DollIsTranslating()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        Vector3 velocity = agent.velocity;
        velocity.y = 0f;
        return velocity.sqrMagnitude > 0.06f * 0.06f;
    }

    /// <summary>
    /// Takes the largest of the smoothed locomotion speed, the agent's velocity and its desired
    /// velocity, so the measure interval reacts as soon as the doll starts moving.
    /// </summary>
    private float ServerDuckLocomotionSpeed()
    {
        float speed = _locomotionOwner.SmoothedSpeed;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            float velocityMagnitude = agent.velocity.magnitude;
            if (velocityMagnitude > speed)
            {
                speed = velocityMagnitude;
            }

            float desired = agent.desiredVelocity.magnitude;
            if (desired > speed)
            {
                speed = desired;
            }
        }

        return speed;
    }

    /// <summary>
    /// Crown height is the standing head height, falling back to 3.79 m when unknown, plus the
    /// offset from head bone to crown.
    /// </summary>
    private float ServerCrownHeightAboveRoot()
    {
        float standingHeadHeight = _hasStandingHeadHeight ? _standingHeadHeight : 3.79f;
        return standingHeadHeight + DoorwayDuckCrownAboveHeadBone;
    }
}
