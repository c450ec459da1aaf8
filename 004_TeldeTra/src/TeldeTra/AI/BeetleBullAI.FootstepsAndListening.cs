/*
 * Produces the Beetle Bull's footstep audio and runs its listening behaviour. Footsteps use a
 * child AudioSource that is created on demand and copies the creature SFX source's spatial
 * settings. The surface under the Bull is found by a downward raycast, and on terrain by the
 * strongest alphamap layer. On the server, DetectNoise records boombox noise and ListenServerTick
 * picks a stimulus: an emoting player in sight, recent music, or a listening herd mate's source.
 * It then walks the Bull to a free stare slot on rings around that source. The synced listen kind,
 * player slot and point feed ListenLateUpdate, which on every peer turns the head bone toward the
 * source after animation has posed it.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace TeldeTra.AI;

public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
{
    /// <summary>Plays locally only when audible here, but always transmits to walkies.</summary>
    private static void PlayFootstepClip(AudioSource source, AudioClip clip, float volume, bool audibleHere)
    {
        // A null clip returns before either path, so a missing clip is neither played here nor
        // sent to walkies.
        if (clip == null)
        {
            return;
        }

        if (audibleHere)
        {
            source.PlayOneShot(clip, volume);
        }

        // Transmission does not depend on audibleHere, so players on a walkie still hear steps
        // that this client's listener is too far away to hear.
        WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
    }

    /// <summary>
    /// The round's surface table, resolved once per round.
    /// </summary>
    private static FootstepSurface[] ResolveFootstepSurfaces(StartOfRound round)
    {
        // The cache is keyed on the StartOfRound instance. A different instance makes this method
        // re-read the table, so a new round can replace an earlier null result.
        if (_footstepSurfacesOwner != round)
        {
            _footstepSurfacesOwner = round;
            // An empty or missing array is stored as null, so callers need only one null check
            // before indexing.
            _footstepSurfaces = round.footstepSurfaces is { Length: > 0 } surfaces ? surfaces : null;
            // The static flag is set on the first miss, so this method logs the warning only while
            // the flag is still unset.
            if (_footstepSurfaces == null && !_footstepSurfacesMissingLogged)
            {
                _footstepSurfacesMissingLogged = true;
                Plugin.Log?.LogWarning(
                    "[BeetleBullAI] StartOfRound has no footstep surfaces; Beetle Bull footsteps are silent."
                );
            }
        }

        return _footstepSurfaces;
    }

    private AudioSource EnsureFootstepSource()
    {
        // When creatureSFX is missing, CreateSiblingSource returns null and this branch is tried
        // again on the next call. A new source is marked unrouted so the routing step below runs
        // for it.
        if (_footstepSource == null)
        {
            _footstepSource = CreateSiblingSource("BeetleBullFootsteps", loop: false, height: 0.3f);
            _footstepSourceRouted = false;
        }

        if (_footstepSource != null && !_footstepSourceRouted)
        {
            // Retried until ConfigureSpatial reports success.
            _footstepSourceRouted = CreatureAudioSetup.ConfigureSpatial(_footstepSource, occlude: true);
        }

        // This can still be null when the creature has no SFX source, so callers must check the
        // result before playing through it.
        return _footstepSource;
    }

    /// <summary>
    /// A child source copying the creature SFX source's spatial settings.
    /// </summary>
    private AudioSource CreateSiblingSource(string childName, bool loop, float height)
    {
        // Without creatureSFX there are no spatial settings to copy, so no child object is
        // created.
        if (creatureSFX == null)
        {
            return null;
        }

        GameObject child = new(childName);
        // Parenting with worldPositionStays false makes the offset below relative to the Bull. The
        // source follows the Bull and sits height units above its root, 0.3 for footsteps.
        child.transform.SetParent(transform, false);
        child.transform.localPosition = new Vector3(0f, height, 0f);
        AudioSource source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = creatureSFX.spatialBlend;
        source.rolloffMode = creatureSFX.rolloffMode;
        // The curve is copied only for Custom rolloff. The built-in modes compute their falloff
        // from the distance settings instead.
        if (source.rolloffMode == AudioRolloffMode.Custom)
        {
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                creatureSFX.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
        source.minDistance = creatureSFX.minDistance;
        // Zero spread and zero Doppler make the sound a point source whose pitch does not shift as
        // the Bull moves.
        source.spread = 0f;
        source.dopplerLevel = 0f;
        // This runs after the copied settings, so any value it sets overrides the value copied
        // from creatureSFX.
        Plugin.ApplyAudioDistance(source);
        return source;
    }

    /// <summary>
    /// Whether the round's listener is close enough for a sound to be worth hearing here.
    /// </summary>
    private static bool FootstepListenerWithin(StartOfRound round, Vector3 position, float maxDistance)
    {
        // The round's audio listener is preferred and the active camera is the fallback. With
        // neither, the method returns false, so nothing counts as audible here.
        Transform listener = null;
        if (round.audioListener != null)
        {
            listener = round.audioListener.transform;
        }
        else if (round.activeCamera != null)
        {
            listener = round.activeCamera.transform;
        }

        if (listener == null)
        {
            return false;
        }

        // Squared distances avoid a square root. For example, a maxDistance of 20 is compared
        // against 400.
        return (listener.position - position).sqrMagnitude <= maxDistance * maxDistance;
    }

    /// <summary>
    /// Whether anyone is speaking into a held walkie right now.
    /// </summary>
    private static bool AnyWalkieTransmitting()
    {
        // Returns true on the first walkie that is held, is being spoken into by this client, and
        // is in use, and false when the list is empty.
        List<WalkieTalkie> walkies = WalkieTalkie.allWalkieTalkies;
        for (int i = 0; i < walkies.Count; i++)
        {
            WalkieTalkie walkie = walkies[i];
            if (walkie != null
                && walkie.playerHeldBy != null
                && walkie.clientIsHoldingAndSpeakingIntoThis
                && ((GrabbableObject)walkie).isBeingUsed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves the surface under the Bull: terrain through its dominant splatmap layer,
    /// everything else through the surface tags.
    /// </summary>
    private int UpdateFootstepSurface(StartOfRound round, FootstepSurface[] surfaces, Vector3 position)
    {
        // A stale index, for example one left over from a longer table, is reset to 0 before
        // surfaces is indexed. The caller must pass a non-empty table, which
        // ResolveFootstepSurfaces ensures by returning null for empty arrays.
        if (_footstepSurfaceIndex < 0 || _footstepSurfaceIndex >= surfaces.Length)
        {
            _footstepSurfaceIndex = 0;
        }

        // The ray starts one unit above the position and travels three units down, so it finds
        // ground from 1 unit above to 2 below the feet. On a miss, the previous surface is kept.
        if (!Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit hit, 3f, round.walkableSurfacesMask,
                QueryTriggerInteraction.Ignore))
        {
            return _footstepSurfaceIndex;
        }

        Collider collider = hit.collider;
        // During the ship phase, terrain colliders skip the alphamap lookup and fall through to
        // tag matching like any other collider.
        if (!round.inShipPhase && collider.TryGetComponent<Terrain>(out _))
        {
            // A failed terrain lookup keeps both the previous index and the previous grass flag.
            if (TryTerrainFootstepSurface(round, hit.point, surfaces.Length, out int terrain))
            {
                _footstepSurfaceIndex = terrain;
                // _terrainFootstepGrass is a three-way value: 1 when terrain gave index 5, 0 when
                // it gave index 4, and -1 when the surface came from a tag.
                _terrainFootstepGrass = terrain == 5 ? 1 : 0;
            }

            return _footstepSurfaceIndex;
        }

        // Checking the current surface first lets a Bull walking on the same material skip the
        // full table scan.
        FootstepSurface current = surfaces[_footstepSurfaceIndex];
        if (current != null && !string.IsNullOrEmpty(current.surfaceTag) && collider.CompareTag(current.surfaceTag))
        {
            _terrainFootstepGrass = -1;
            return _footstepSurfaceIndex;
        }

        // The first matching row in table order wins. If no tag matches, the index and the grass
        // flag keep their previous values.
        for (int i = 0; i < surfaces.Length; i++)
        {
            FootstepSurface surface = surfaces[i];
            if (surface != null && !string.IsNullOrEmpty(surface.surfaceTag) && collider.CompareTag(surface.surfaceTag))
            {
                _footstepSurfaceIndex = i;
                _terrainFootstepGrass = -1;
                break;
            }
        }

        return _footstepSurfaceIndex;
    }

    /// <summary>
    /// Reads the dominant alphamap layer at a point. Only answers for a surface table with more
    /// than five rows.
    /// </summary>
    private static bool TryTerrainFootstepSurface(StartOfRound round, Vector3 point, int surfaceCount, out int index)
    {
        index = 0;
        // Index 5 needs at least six rows. Shorter tables return false, so the caller keeps its
        // previous surface.
        if (surfaceCount <= 5)
        {
            return false;
        }

        Terrain terrain = Terrain.activeTerrain;
        TerrainData terrainData = terrain != null ? terrain.terrainData : null;
        if (terrainData == null)
        {
            return false;
        }

        // The alphamaps are cached on StartOfRound behind its flag. The first caller after the
        // flag is cleared reads the whole map, and later calls reuse that array.
        if (!round.gotCurrentTerrainAlphamaps)
        {
            round.gotCurrentTerrainAlphamaps = true;
            round.currentTerrainAlphaMaps = terrainData.GetAlphamaps(
                0, 0, terrainData.alphamapWidth, terrainData.alphamapHeight);
        }

        float[,,] alphaMaps = round.currentTerrainAlphaMaps;
        // The size checks prevent division by zero in the world-to-cell mapping below.
        if (alphaMaps == null || terrainData.size.x <= 0f || terrainData.size.z <= 0f)
        {
            return false;
        }

        int height = alphaMaps.GetLength(0);
        int width = alphaMaps.GetLength(1);
        int layers = alphaMaps.GetLength(2);
        if (height == 0 || width == 0 || layers == 0)
        {
            return false;
        }

        Vector3 origin = terrain.transform.position;
        // Maps world X and Z to an alphamap cell. For example, with the terrain at x=0, size.x 100
        // and alphamapWidth 512, a point at x=25 gives column 128. Clamping keeps points past the
        // edge inside the array, whose first index is the row.
        int column = Mathf.Clamp((int)((point.x - origin.x) / terrainData.size.x * terrainData.alphamapWidth), 0, width - 1);
        int row = Mathf.Clamp((int)((point.z - origin.z) / terrainData.size.z * terrainData.alphamapHeight), 0, height - 1);
        int dominant = 0;
        float dominantWeight = 0f;
        // The strict greater-than means ties keep the lower layer. If every weight is zero, layer
        // 0 stays dominant.
        for (int layer = 0; layer < layers; layer++)
        {
            float weight = alphaMaps[row, column, layer];
            if (weight > dominantWeight)
            {
                dominantWeight = weight;
                dominant = layer;
            }
        }

        // The layer treated as sand is 2 when the level ID is 2 and 1 otherwise. Matching it
        // yields surface index 5, and any other dominant layer yields 4.
        int sandLayer = round.currentLevel != null && round.currentLevel.levelID == 2 ? 2 : 1;
        index = dominant == sandLayer ? 5 : 4;
        return true;
    }


    // ─── Sound perception: listening and presenting ─────────────────────────
    //
    // The server owns the listening decision; presentation reads the synced listen kind.

    private static bool ListenEnabled => Plugin.ModConfig?.ListenEnabled.Value ?? true;
    /// <summary>
    /// The range is floored at 1, so a zero or negative config value still allows listening within
    /// one unit.
    /// </summary>
    private static float ListenRange => Mathf.Max(1f, Plugin.ModConfig?.ListenRange.Value ?? 20f);
    private static float StareDistance => Mathf.Max(1f, Plugin.ModConfig?.StareDistance.Value ?? 5f);
    private static bool ReactToEmotes => Plugin.ModConfig?.ReactToEmotes.Value ?? true;
    private static bool ReactToMusic => Plugin.ModConfig?.ReactToMusic.Value ?? true;

    internal bool IsListeningServer => _listenActive;

    /// <summary>
    /// Requires a stare kind and a planar speed of at most 0.2, so a Bull still walking toward its
    /// slot does not count as presenting.
    /// </summary>
    private bool ListeningPresented => IsListenStareKind(_listenKind.Value) && _planarSpeed <= 0.2f;

    private static bool IsListenStareKind(byte kind) => kind is 1 or 2;

    private bool ListenOwnsMovementServer() => _listenActive;

    /// <summary>
    /// The base handling runs on every peer, but listening and fear reactions are decided only by a
    /// living server instance.
    /// </summary>
    public override void DetectNoise(
        Vector3 noisePosition,
        float noiseLoudness,
        int timesPlayedInOneSpot = 0,
        int noiseID = 0
    )
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (!IsServer || isEnemyDead)
        {
            return;
        }

        // Noises other than the boombox are first offered to the loud-noise flee. Only when that
        // declines are they treated as a possible startle.
        if (noiseID != BoomboxNoiseId)
        {
            if (!TryLoudNoiseFleeServer(noisePosition, noiseLoudness, noiseID))
            {
                DetectStartleNoiseServer(noisePosition, noiseLoudness, noiseID);
            }

            return;
        }

        // A boombox beyond ListenRange, measured in 3D, is ignored. A closer one records its time
        // and position for the next scan, which trusts it for 3 seconds.
        if (Vector3.Distance(transform.position, noisePosition) > ListenRange)
        {
            return;
        }

        _boomboxHeardTime = Time.time;
        _boomboxPosition = noisePosition;
    }

    private void ListenServerTick()
    {
        // Does nothing until the network object is spawned, because the listen state lives in
        // synced network values.
        if (!IsSpawned)
        {
            return;
        }

        if (!CanListenServer())
        {
            // Any active or synced listen state is ended. The herd graze cycle is resumed only
            // when the behaviour state is still graze, so leaving graze for another state does not
            // reset herd phases.
            if (_listenActive || IsListenStareKind(_listenKind.Value))
            {
                EndListenServer(currentBehaviourStateIndex == StateGraze, "interrupted");
            }

            return;
        }

        float now = Time.time;
        // Scans are throttled to four per second, while movement toward the stare slot is updated
        // on every tick.
        if (now >= _nextListenScanTime)
        {
            _nextListenScanTime = now + 0.25f;
            ScanListenSourceServer(now);
        }

        if (_listenActive)
        {
            TickListenMovementServer(now);
        }
    }

    private bool CanListenServer()
    {
        return ListenEnabled
               && !isEnemyDead
               && currentBehaviourStateIndex == StateGraze
               && !EnemyStun.IsStunned(this)
               && !IsLyingServer
               && !SocialAmbientBusyServer
               && !HerdFleeingServer();
    }

    private void ScanListenSourceServer(float now)
    {
        // Picks the nearest stimulus within range. Emoting players must be valid ram targets with
        // line of sight to their camera.
        byte bestKind = ListenKindNone;
        ulong bestPlayer = ulong.MaxValue;
        Vector3 bestPoint = default;
        // A player seen emoting counts as confirmed at the scan time. Music instead carries the
        // time the boombox was last heard.
        float confirmedTime = now;
        float bestDistance = float.MaxValue;
        Vector3 source = transform.position;
        float range = ListenRange;
        byte leaderKind = _listenActive ? _listenKind.Value : ListenKindNone;

        StartOfRound round = StartOfRound.Instance;
        if (ReactToEmotes && round != null && round.allPlayerScripts != null)
        {
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player == null || !player.performingEmote || !IsValidRamTarget(player))
                {
                    continue;
                }

                float distance = Vector3.Distance(source, player.transform.position);
                if (distance > range || !HasListenLineOfSight(round, player))
                {
                    continue;
                }

                // The currently followed player gets a 2-unit bonus so the Bull does not flip
                // between players at nearly equal distances. For example, the current target at 10
                // m scores 8, so a newcomer at 9 m loses.
                if (leaderKind == ListenKindPlayer && _listenPlayer.Value == player.playerClientId)
                {
                    distance -= 2f;
                }

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestKind = ListenKindPlayer;
                    bestPlayer = player.playerClientId;
                }
            }
        }

        // Music counts only if heard within the last 3 seconds. It gets the same 2-unit bonus when
        // the Bull is already listening to a point, and it must be strictly closer than the best
        // player, so a tie goes to the player.
        if (ReactToMusic && now - _boomboxHeardTime <= 3f)
        {
            float distance = Vector3.Distance(source, _boomboxPosition);
            if (distance <= range)
            {
                if (leaderKind == ListenKindPoint)
                {
                    distance -= 2f;
                }

                if (distance < bestDistance)
                {
                    bestKind = ListenKindPoint;
                    bestPlayer = ulong.MaxValue;
                    bestPoint = _boomboxPosition;
                    confirmedTime = _boomboxHeardTime;
                }
            }
        }

        // A stimulus the Bull perceives itself always overrides copying a herd mate.
        if (bestKind != ListenKindNone)
        {
            SetListenTargetServer(bestKind, bestPlayer, bestPoint, confirmedTime);
            return;
        }

        // Copies the nearest listening herd mate if its confirmation is under 3 seconds old and
        // either this Bull is idle or the mate's confirmation is newer. Taking the mate's
        // confirmed time means the borrowed source expires on the mate's clock rather than being
        // refreshed by copying back and forth.
        BeetleBullAI listeningMate = FindListeningHerdMateServer();
        if (listeningMate != null && now - listeningMate._listenConfirmedTime <= 3f
                                  && (!_listenActive || listeningMate._listenConfirmedTime > _listenConfirmedTime))
        {
            SetListenTargetServer(
                listeningMate._listenKind.Value,
                listeningMate._listenPlayer.Value,
                listeningMate._listenPoint.Value,
                listeningMate._listenConfirmedTime
            );
        }

        // Listening ends 3 seconds after the last confirmation. For example, an emote last seen at
        // t=10 ends at the first scan after t=13.
        if (_listenActive && now - _listenConfirmedTime > 3f)
        {
            EndListenServer(resumeHerd: true, reason: "source stopped");
        }
    }

    private bool HasListenLineOfSight(StartOfRound round, PlayerControllerB player)
    {
        Camera camera = player.gameplayCamera;
        if (camera == null)
        {
            return false;
        }

        // The sight line runs from the eye bone, or 2.6 units above the root if there is none, to
        // the player's camera. Any hit on the collider, room or default layers blocks it, and
        // triggers are ignored.
        Vector3 from = eye != null ? eye.position : transform.position + Vector3.up * 2.6f;
        return !Physics.Linecast(
            from,
            camera.transform.position,
            round.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore
        );
    }

    /// <summary>
    /// Returns the closest living herd mate that is listening, compared by squared distance, or
    /// null when there is no herd or no such mate.
    /// </summary>
    private BeetleBullAI FindListeningHerdMateServer()
    {
        Herd herd = _herd;
        if (herd == null)
        {
            return null;
        }

        BeetleBullAI best = null;
        float bestDistance = float.MaxValue;
        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++)
        {
            BeetleBullAI other = members[i];
            if (other == null || other == this || other.isEnemyDead || !other._listenActive)
            {
                continue;
            }

            float sq = (other.transform.position - transform.position).sqrMagnitude;
            if (sq < bestDistance)
            {
                bestDistance = sq;
                best = other;
            }
        }

        return best;
    }

    private void SetListenTargetServer(byte kind, ulong slot, Vector3 point, float confirmedTime)
    {
        // A restart happens when the Bull starts listening, switches kind, or switches player. A
        // moved music point alone does not restart.
        bool restart = !_listenActive
                       || _listenKind.Value != kind
                       || (kind == ListenKindPlayer && _listenPlayer.Value != slot);
        // On first activation the Bull stops grazing and stands still, so the movement tick starts
        // from rest.
        if (!_listenActive)
        {
            _listenActive = true;
            SetGrazing(false);
            StandStill();
        }

        if (restart)
        {
            // A restart clears the stare, slot and hold flags, which makes
            // TickListenMovementServer pick a new slot and approach it again.
            _listenStaring = false;
            _hasStareSlot = false;
            _listenHeld = false;
            if (DebugLogsEnabled)
            {
                Dbg(kind == ListenKindPlayer
                    ? $"#{NetworkObjectId}: listening to emoting player {slot}."
                    : $"#{NetworkObjectId}: listening to music at {point}.");
            }
        }

        _listenConfirmedTime = confirmedTime;
        // Each synced value is written only when it differs from the current one.
        if (_listenKind.Value != kind)
        {
            _listenKind.Value = kind;
        }

        if (_listenPlayer.Value != slot)
        {
            _listenPlayer.Value = slot;
        }

        // The point is rewritten on a restart or when it moved more than 0.25 units, since 0.0625
        // is 0.25 squared. Smaller jitter keeps the old value.
        if (kind == ListenKindPoint
            && (restart || (_listenPoint.Value - point).sqrMagnitude > 0.0625f))
        {
            _listenPoint.Value = point;
        }
    }

    private void EndListenServer(bool resumeHerd, string reason)
    {
        // The listening flag is captured before clearing, so the local flags always reset but the
        // herd resume and debug log run only if the Bull was actually listening.
        bool wasListening = _listenActive;
        _listenActive = false;
        _listenStaring = false;
        _hasStareSlot = false;
        _listenHeld = false;

        // Synced values are reset only while spawned, so this can also run on a Bull that has left
        // the network.
        if (IsSpawned)
        {
            if (_listenKind.Value != ListenKindNone)
            {
                _listenKind.Value = ListenKindNone;
            }

            if (_listenPlayer.Value != ulong.MaxValue)
            {
                _listenPlayer.Value = ulong.MaxValue;
            }
        }

        if (!wasListening)
        {
            return;
        }

        // Resuming stops movement and marks the Bull as an unsettled follower. If this Bull is the
        // herd leader, it enters the head-up graze phase for 1.5 seconds.
        if (resumeHerd)
        {
            StandStill();
            _followerSettled = false;
            if (ResolveLeaderServer() == this)
            {
                _grazePhase = GrazePhase.HeadUp;
                _phaseEndTime = Time.time + 1.5f;
            }
        }

        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: stopped listening ({reason}).");
        }
    }

    /// <summary>
    /// A player source must still be a valid, living, controlled player and is located at their
    /// feet. A point source returns the synced point, and any other kind returns false, which ends
    /// listening in the movement tick.
    /// </summary>
    private bool TryGetListenSourceServer(out Vector3 source)
    {
        source = default;
        switch (_listenKind.Value)
        {
            case ListenKindPlayer:
            {
                PlayerControllerB player = ListenPlayerFromSlot(_listenPlayer.Value);
                if (player == null || !IsValidRamTarget(player))
                {
                    return false;
                }

                source = player.transform.position;
                return true;
            }
            case ListenKindPoint:
                source = _listenPoint.Value;
                return true;
            default:
                return false;
        }
    }

    private void TickListenMovementServer(float now)
    {
        if (!TryGetListenSourceServer(out Vector3 source))
        {
            EndListenServer(resumeHerd: true, reason: "source lost");
            return;
        }

        float radius = StareDistance;
        // A new slot is picked when there is none or the source has moved more than 2 planar units
        // from where the slot was chosen. After re-picking, a staring Bull farther than the radius
        // plus 1.5 from the source walks again. For example, with radius 5 it keeps staring at 6.4
        // units but walks at 6.6.
        if (!_hasStareSlot || PlanarDistance(source, _stareSlotSource) > 2f)
        {
            PickStareSlotServer(source, radius);
            if (_listenStaring && PlanarDistance(transform.position, source) > radius + 1.5f)
            {
                _listenStaring = false;
            }
        }

        if (!_listenStaring)
        {
            // The Bull counts as on the ring when it is within the radius, or when it issued a
            // move and reached that move's target.
            bool atStareRing = PlanarDistance(transform.position, source) <= radius
                               || (_stareSlotIssued && _moving && ReachedMoveTarget());
            bool navigationReady = agent != null && agent.enabled && agent.isOnNavMesh;
            // The Bull walks only when it is off the ring, its agent is on the NavMesh and its
            // slot is clear. Otherwise it falls through and stares from where it stands.
            if (!atStareRing && navigationReady && _stareSlotClear)
            {
                // While an ambient action is busy, the Bull only turns toward the source, at 90
                // degrees per second.
                if (now < _ambientBusyUntil)
                {
                    FaceTowards(source, 90f * Time.deltaTime);
                    return;
                }

                // While an ambient action holds the herd, the first frame stands the Bull still
                // and schedules a reaction. It also clears the issued flag so the walk is
                // re-issued after the hold.
                if (AmbientHoldsHerdServer())
                {
                    if (!_listenHeld)
                    {
                        _listenHeld = true;
                        _stareSlotIssued = false;
                        StandStill();
                        _nextListenReactionTime = now + Random.Range(4f, 8f);
                    }

                    FaceTowards(source, 90f * Time.deltaTime);
                    TickListenReactionsServer(now);
                    return;
                }

                _listenHeld = false;
                // If MoveTo did not start movement, the code falls through and the Bull begins
                // staring where it stands, so the Bull never waits on a walk that never began.
                MoveTo(_stareSlot, 0.5f, MotionTier.Walk);
                if (_moving)
                {
                    _stareSlotIssued = true;
                    return;
                }
            }

            BeginStareServer(now);
        }

        // Turning is scaled by frame time. At 60 fps the Bull rotates up to 1.5 degrees per frame.
        FaceTowards(source, 90f * Time.deltaTime);
        TickListenReactionsServer(now);
    }

    /// <summary>
    /// Each stare starts standing still with the first reaction 4 to 8 seconds away.
    /// </summary>
    private void BeginStareServer(float now)
    {
        _listenHeld = false;
        _listenStaring = true;
        StandStill();
        _nextListenReactionTime = now + Random.Range(4f, 8f);
    }

    private void TickListenReactionsServer(float now)
    {
        if (now < _nextListenReactionTime)
        {
            return;
        }

        _nextListenReactionTime = now + Random.Range(4f, 8f);
        // A roll below 0.4 flutters, and a roll from 0.4 up to 0.55 moos. A higher roll
        // does nothing, and reactions come every 4 to 8 seconds.
        float roll = Random.value;
        if (roll < 0.4f)
        {
            RequestAmbientServer(AmbientAction.Flutter);
            return;
        }

        if (roll < 0.55f)
        {
            RequestAmbientServer(AmbientAction.Moo);
        }
    }

    /// <summary>
    /// Tries up to three rings, at the radius and then one and two spacings farther out. Slots are
    /// one spacing apart along the ring, using the chord formula 2·asin(spacing/2r). For example,
    /// spacing 2 and radius 5 give about 23.07 degrees, floored to 15 slots of exactly 24 degrees.
    /// </summary>
    private void PickStareSlotServer(Vector3 source, float radius)
    {
        _hasStareSlot = true;
        _stareSlotSource = source;
        _stareSlotIssued = false;

        // Prefer the Bull's current side of the stimulus.
        float stagger = NightSpacing;
        Vector3 bull = transform.position;
        Vector3 awayFromSource = bull - source;
        awayFromSource.y = 0f;
        // The angle uses Atan2(x, z), which matches Quaternion.Euler(0, angle, 0) applied to
        // forward. A Bull within 0.1 units of the source uses its follow angle instead.
        float here = awayFromSource.sqrMagnitude > 0.01f
            ? Mathf.Atan2(awayFromSource.x, awayFromSource.z) * Mathf.Rad2Deg
            : _followAngle;
        bool shipExcluded = ShipExclusionEverywhere;
        // Exclusion clearance is demanded of the slot only when exclusions apply and the Bull
        // itself currently stands clear of them.
        bool refuseInside = shipExcluded && IsClearOfGrazeExclusions(bull);
        for (int ring = 0; ring < 3; ring++)
        {
            float ringRadius = radius + ring * stagger;
            float angleStep = 2f * Mathf.Asin(Mathf.Clamp01(stagger / (2f * ringRadius))) * Mathf.Rad2Deg;
            // Clamp01 caps the asin input, so a spacing wider than the diameter gives a 180-degree
            // step and 2 slots. Max(1, angleStep) limits a ring to at most 360 slots.
            int maxSlots = Mathf.Max(1, Mathf.FloorToInt(360f / Mathf.Max(1f, angleStep)));
            angleStep = 360f / maxSlots;
            int preferred = Mathf.RoundToInt(here / angleStep);
            for (int i = 0; i < maxSlots; i++)
            {
                // Offsets run 0, -1, 1, -2, 2 and so on, searching outward alternately on both
                // sides of the preferred slot.
                int offset = i == 0 ? 0 : (i % 2 == 1 ? -(i / 2 + 1) : i / 2);
                Vector3 point = source + Quaternion.Euler(0f, (preferred + offset) * angleStep, 0f) * Vector3.forward * ringRadius;
                if (shipExcluded)
                {
                    point = ClampOutsideGrazeExclusions(bull, point);
                }

                // A slot within 0.9 spacings of another listening Bull's slot is skipped. The
                // check repeats after clearing, because the cleared point can shift.
                if (IsStareSlotHeldServer(point, stagger * 0.9f))
                {
                    continue;
                }

                if (!TryClearStareSlotServer(point, refuseInside, out Vector3 clearPoint)
                    || IsStareSlotHeldServer(clearPoint, stagger * 0.9f))
                {
                    continue;
                }

                _stareSlot = clearPoint;
                _stareSlotClear = true;
                return;
            }
        }

        // If no ring slot is free, the Bull tries the point straight out on its own side at the
        // radius. If that cannot be cleared, the slot becomes the Bull's position and is marked
        // not clear, which stops the tick from walking.
        Vector3 chosen = source + Quaternion.Euler(0f, here, 0f) * Vector3.forward * radius;
        if (shipExcluded)
        {
            chosen = ClampOutsideGrazeExclusions(bull, chosen);
        }

        bool clearFound = TryClearStareSlotServer(chosen, refuseInside, out Vector3 clearChosen);
        _stareSlotClear = clearFound;
        _stareSlot = clearFound ? clearChosen : bull;
        if (!_stareSlotClear && DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: no clear stare slot around {source}; stares from where it stands.");
        }
    }

    private bool TryClearStareSlotServer(Vector3 slot, bool refuseInside, out Vector3 clear)
    {
        // Succeeds only when TryClearPoint yields a point and, if refuseInside is set, that point
        // is also clear of the graze exclusions.
        return TryClearPoint(slot, 4f, out clear, out _)
               && (!refuseInside || IsClearOfGrazeExclusions(clear));
    }

    private bool IsStareSlotHeldServer(Vector3 slot, float clearance)
    {
        // All herds are checked, not just this Bull's, so Bulls from different herds do not claim
        // the same slot.
        for (int h = 0; h < Herds.Count; h++)
        {
            List<BeetleBullAI> members = Herds[h].Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI other = members[i];
                if (other == null || other == this || !other._listenActive || !other._hasStareSlot)
                {
                    continue;
                }

                if (PlanarDistance(other._stareSlot, slot) < clearance)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static PlayerControllerB ListenPlayerFromSlot(ulong slot)
    {
        StartOfRound round = StartOfRound.Instance;
        // The slot is an index into allPlayerScripts. The unsigned comparison also rejects the
        // ulong.MaxValue "no player" value.
        if (round == null || round.allPlayerScripts == null || slot >= (ulong)round.allPlayerScripts.Length)
        {
            return null;
        }

        PlayerControllerB player = round.allPlayerScripts[(int)slot];
        return player != null && player.isPlayerControlled && !player.isPlayerDead ? player : null;
    }

    /// <summary>
    /// Runs on any peer from synced values. Player kinds aim at the camera, which is head height
    /// rather than the feet, and the glance kinds are accepted here as well.
    /// </summary>
    private bool TryResolveListenAimPoint(out Vector3 point)
    {
        point = default;
        switch (_listenKind.Value)
        {
            case ListenKindPlayer:
            case ListenKindGlancePlayer:
            {
                PlayerControllerB player = ListenPlayerFromSlot(_listenPlayer.Value);
                if (player == null || player.gameplayCamera == null)
                {
                    return false;
                }

                point = player.gameplayCamera.transform.position;
                return true;
            }
            case ListenKindPoint:
            case ListenKindGlancePoint:
                point = _listenPoint.Value;
                return true;
            default:
                return false;
        }
    }

    private bool HeadAimSuppressedLocal()
    {
        // The synced lying, sleeping and sparring flags suppress head aim before the animator is
        // consulted.
        if (_lying.Value || _sleeping.Value || _sparring.Value)
        {
            return true;
        }

        if (creatureAnimator == null || !creatureAnimator.isActiveAndEnabled || creatureAnimator.runtimeAnimatorController == null)
        {
            // No animator: there is no pose to preserve, so the head is free to aim.
            return false;
        }

        // Only layer 0 is checked, first for its current state.
        if (HeadAimSuppressedState(creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash))
        {
            return true;
        }

        // During a transition the destination state is checked too, so aim fades out as the Bull
        // enters one of these poses.
        return creatureAnimator.IsInTransition(0)
               && HeadAimSuppressedState(creatureAnimator.GetNextAnimatorStateInfo(0).shortNameHash);
    }

    private static bool HeadAimSuppressedState(int stateHash)
    {
        return stateHash == LieDownHash
               || stateHash == LieIdleStateHash
               || stateHash == SleepStateHash
               || stateHash == StandUpHash
               || stateHash == SparPushStateHash
               || stateHash == SparBreakStateHash
               || stateHash == DustBathStateHash
               || stateHash == CuriousSniffStateHash
               || stateHash == ScratchHash
               || stateHash == HeadShakeHash
               || stateHash == SniffHash
               || stateHash == HitHash
               || stateHash == StunnedHash
               || stateHash == DeathHash;
    }

    private void ListenLateUpdate()
    {
        // A dead server Bull drops its listen state here without resuming the herd.
        if (IsServer && isEnemyDead && (_listenActive || _listenKind.Value != ListenKindNone))
        {
            EndListenServer(resumeHerd: false, reason: "died");
        }

        if (headBone == null)
        {
            return;
        }

        // If the bone still holds last frame's written rotation, animation did not repose it, so
        // the pre-aim pose is restored to stop the offset compounding each frame. A freshly
        // animated pose is left as is.
        if (_headAimApplied && SameRotation(headBone.localRotation, _headAimWrittenLocal))
        {
            headBone.localRotation = _headAimBaseLocal;
        }

        _headAimApplied = false;

        // Head angles are measured in the body frame, which is the assigned frame bone or the
        // root.
        Quaternion bodyFrame = headAimBodyFrame != null ? headAimBodyFrame.rotation : transform.rotation;
        Quaternion inverseBodyFrame = Quaternion.Inverse(bodyFrame);
        Quaternion currentHeadRotation = headBone.rotation;
        Vector3 currentForward = inverseBodyFrame * (currentHeadRotation * headRestForwardLocal);
        float currentPlanar = Mathf.Sqrt(currentForward.x * currentForward.x + currentForward.z * currentForward.z);
        float currentYaw = Mathf.Atan2(currentForward.x, currentForward.z) * Mathf.Rad2Deg;
        float currentPitch = Mathf.Atan2(currentForward.y, currentPlanar) * Mathf.Rad2Deg;
        // poseWeight rises from 0 to 1 as the animated pitch moves between the two pose limits. It
        // drops to 0 beyond the yaw limit, so aim applies only while the animated head sits in
        // that range.
        float poseWeight = Mathf.InverseLerp(HeadAimPoseZeroPitch, HeadAimPoseFullPitch, currentPitch);
        if (Mathf.Abs(currentYaw) > HeadAimPoseYawLimit)
        {
            poseWeight = 0f;
        }

        float dt = Time.deltaTime;
        // Only an unsuppressed listener engages; otherwise the weight eases back out.
        Vector3 aimPoint = default;
        bool listenAimEligible = !isEnemyDead
                                 && currentBehaviourStateIndex == StateGraze
                                 && !EnemyStun.IsStunned(this)
                                 && !HeadAimSuppressedLocal()
                                 && TryResolveListenAimPoint(out aimPoint);

        if (listenAimEligible)
        {
            // Target yaw is clamped to ±60 and pitch to ±30 degrees. A point almost straight above
            // or below gives yaw 0, and the 0.01 floor keeps the pitch Atan2 away from a zero
            // denominator.
            Vector3 aimLocal = inverseBodyFrame * (aimPoint - headBone.position);
            float aimPlanar = Mathf.Sqrt(aimLocal.x * aimLocal.x + aimLocal.z * aimLocal.z);
            float targetYaw = aimPlanar > 0.01f
                ? Mathf.Clamp(Mathf.Atan2(aimLocal.x, aimLocal.z) * Mathf.Rad2Deg, -60f, 60f)
                : 0f;
            float targetPitch = Mathf.Clamp(
                Mathf.Atan2(aimLocal.y, Mathf.Max(aimPlanar, 0.01f)) * Mathf.Rad2Deg,
                -30f,
                30f);
            // At zero weight the angles snap to the target, so a fade-in starts from the right
            // direction rather than from stale angles.
            if (_headAimWeight <= 0f)
            {
                _headAimYaw = targetYaw;
                _headAimPitch = targetPitch;
            }
            else
            {
                // The blend factor is independent of frame rate. At 60 fps, dt ≈ 0.0167 gives a
                // blend of about 0.095 per frame.
                float blend = 1f - Mathf.Exp(-6f * dt);
                _headAimYaw = Mathf.Lerp(_headAimYaw, targetYaw, blend);
                _headAimPitch = Mathf.Lerp(_headAimPitch, targetPitch, blend);
            }

            // The weight moves at 2 per second, so a full fade in or out takes 0.5 seconds.
            _headAimWeight = Mathf.MoveTowards(_headAimWeight, 1f, dt / 0.5f);
        }
        else
        {
            _headAimWeight = Mathf.MoveTowards(_headAimWeight, 0f, dt / 0.5f);
        }

        // A zero final weight returns before writing, so _headAimApplied stays false and the next
        // frame does not restore the pose.
        float weight = _headAimWeight * poseWeight;
        if (weight <= 0f)
        {
            return;
        }

        // The animated pose is saved so the next frame can undo this frame's offset.
        _headAimBaseLocal = headBone.localRotation;
        float targetRestYaw = Mathf.Atan2(currentForward.x, currentForward.z) * Mathf.Rad2Deg;
        float targetRestPitch = Mathf.Atan2(currentForward.y, currentPlanar) * Mathf.Rad2Deg;
        // The rest angles come from the animated pose and are blended toward the aim by weight.
        // LerpAngle wraps yaw across ±180.
        float restYaw = Mathf.LerpAngle(targetRestYaw, _headAimYaw, weight);
        float restPitch = Mathf.Lerp(targetRestPitch, _headAimPitch, weight);
        Quaternion currentRestExtension = Quaternion.AngleAxis(targetRestYaw, Vector3.up)
                                          * Quaternion.AngleAxis(-targetRestPitch, Vector3.right);
        Quaternion targetRestExtension = Quaternion.AngleAxis(restYaw, Vector3.up)
                                         * Quaternion.AngleAxis(-restPitch, Vector3.right);
        // Builds the rotation from the current to the target direction in the body frame and
        // converts it to world space. It is applied on top of the animated rotation, which
        // preserves the animation's roll.
        Quaternion desiredBoneRotation = bodyFrame * targetRestExtension * Quaternion.Inverse(currentRestExtension) * inverseBodyFrame;
        headBone.rotation = desiredBoneRotation * currentHeadRotation;
        _headAimWrittenLocal = headBone.localRotation;
        _headAimApplied = true;
    }

    /// <summary>
    /// Exact component equality is used because Unity's Quaternion == treats nearly equal rotations
    /// as equal, which would hide small animated changes.
    /// </summary>
    private static bool SameRotation(Quaternion a, Quaternion b)
    {
        return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    }

    private static bool HeadUpOnApproach => Plugin.ModConfig?.HeadUpOnApproach.Value ?? true;
    private static float HeadUpRange => Mathf.Max(1f, Plugin.ModConfig?.HeadUpRange.Value ?? 12f);
    /// <summary>
    /// Unlike the other ranges, step-back may be 0.
    /// </summary>
    private static float StepBackRange => Mathf.Max(0f, Plugin.ModConfig?.StepBackRange.Value ?? 4f);
    private static bool DriftFromSprinters => Plugin.ModConfig?.DriftFromSprinters.Value ?? true;
    private static bool StartleOnNoise => Plugin.ModConfig?.StartleOnNoise.Value ?? true;
    private static bool PredatorAwareness => Plugin.ModConfig?.PredatorAwareness.Value ?? true;
    private static float PredatorRange => Mathf.Max(1f, Plugin.ModConfig?.PredatorRange.Value ?? 25f);
    private static bool EveningHuddle => Plugin.ModConfig?.EveningHuddle.Value ?? true;
    private static bool ShipExclusionEverywhere => Plugin.ModConfig?.ShipExclusionEverywhere.Value ?? true;

    /// <summary>
    /// Chances are clamped to the 0 to 1 range.
    /// </summary>
    private static float RompChance => Mathf.Clamp01(Plugin.ModConfig?.RompChance.Value ?? 0.35f);

    private static float TrotBurstChance => Mathf.Clamp01(Plugin.ModConfig?.TrotBurstChance.Value ?? 0.2f);

    private static float FleeSecondsMin => Mathf.Max(1f, Plugin.ModConfig?.FleeSecondsMin.Value ?? 15f);
    /// <summary>
    /// The maximum is floored at the minimum so the range never inverts. For example, min 20 with
    /// max 10 gives max 20.
    /// </summary>
    private static float FleeSecondsMax => Mathf.Max(FleeSecondsMin, Plugin.ModConfig?.FleeSecondsMax.Value ?? 30f);
    private static float HostileRange => Mathf.Max(0f, Plugin.ModConfig?.HostileRange.Value ?? 15f);
}
