/*
 * Plays the client-side ambient haunt effects and runs the server-side choice of ambient item
 * nudges and lift starts. A ghost voice is picked from a cue pool and played on an audio source
 * parented to the creature. A per-frame coroutine holds that source at the spot and sets its
 * low-pass cutoff from a linecast to the local player's camera. Clutter sounds play once on a
 * separate, unparented source. Item nudges are chosen on the server and replayed on clients as a
 * short fall. Flashlight and helmet-light pulses borrow the lights through reference-counted
 * leases in static dictionaries, so overlapping pulses restore each light's prior state only once.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using ObnoTec.Shared;
using UnityEngine;

namespace PriveZa.AI;

public partial class PoltergeistAI
{
    /// <summary>
    /// Does nothing unless AmbientPeerLive is true. The kind byte is cast to AmbientHaunt: Clutter
    /// goes to PlayAmbientClutter, and any kind other than GhostHaunt is ignored.
    /// </summary>
    [ClientRpc]
    void AmbientVoiceClientRpc(byte kindByte, Vector3 point, int variant)
    {
        if (!AmbientPeerLive) return;
        var kind = (AmbientHaunt)kindByte;
        if (kind == AmbientHaunt.Clutter) { PlayAmbientClutter(point, variant); return; }
        if (kind != AmbientHaunt.GhostHaunt) return;
        var pool = PassengerLooseCues.Pool(PassengerCue.GhostHaunt);
        // A negative index from WrapTake leaves clip null. That case, or a zero or negative
        // configured volume, plays nothing.
        int which = PassengerCueTable.WrapTake(variant, pool.Length);
        var clip = which < 0 ? null : pool[which];
        float voiceGain = PassengerCueTable.Slot(PassengerCue.GhostHaunt).Volume;
        if (clip == null || voiceGain <= 0f) return;
        // The previous voice and its coroutine are stopped first. Otherwise the earlier routine's
        // timeout would call StopAmbientGhostVoice and cut off this new clip part way through.
        StopAmbientGhostVoice();
        var source = AmbientGhostSource();
        _ambientVoice = source;
        source.transform.position = point;
        source.clip = clip;
        source.volume = voiceGain;
        source.loop = false;
        var filter = source.GetComponent<AudioLowPassFilter>();
        var occlusion = source.GetComponent<OccludeAudio>();
        // Occlusion is applied once before Play so the first audible frame already has the right
        // cutoff.
        UpdateAmbientOcclusion(source, filter, occlusion);
        source.Play();
        // The routine runs for the clip's length in seconds and then stops the voice.
        _ambientVoiceRoutine = StartCoroutine(AmbientVoiceRoutine(source, filter, occlusion, point, clip.length));
    }

    /// <summary>
    /// Created on first use and reused afterwards. It is parented to this creature and carries a
    /// low-pass filter, because openWorld is false.
    /// </summary>
    AudioSource AmbientGhostSource()
    {
        if (_ambientGhostSource == null)
        {
            var slot = PassengerCueTable.Slot(PassengerCue.GhostHaunt);
            _ambientGhostSource = CreateAmbientVoiceSource("PassengerAmbientGhost", slot.MaxDistance, openWorld: false);
            _ambientGhostSource.minDistance = slot.MinDistance;
        }
        return _ambientGhostSource;
    }

    /// <summary>
    /// Unlike the ghost voice, clutter has no coroutine, no low-pass filter and no parent. It plays
    /// once and stops when the clip ends. The source is created on first use and then reused.
    /// </summary>
    void PlayAmbientClutter(Vector3 point, int variant)
    {
        var pool = PassengerLooseCues.Pool(PassengerCue.Clutter);
        int which = PassengerCueTable.WrapTake(variant, pool.Length);
        var slot = PassengerCueTable.Slot(PassengerCue.Clutter);
        if (which < 0 || slot.Volume <= 0f) return;
        StopAmbientClutter();
        if (_ambientClutterSource == null)
        {
            _ambientClutterSource = CreateAmbientVoiceSource("PassengerAmbientClutter", slot.MaxDistance, openWorld: true);
            _ambientClutterSource.minDistance = slot.MinDistance;
        }
        var source = _ambientClutterSource;
        source.transform.position = point;
        source.clip = pool[which];
        source.volume = slot.Volume;
        source.Play();
    }

    /// <summary>
    /// With openWorld false, the new object becomes a child of this transform with its local
    /// transform kept and gets an AudioLowPassFilter. Doppler is zeroed either way.
    /// </summary>
    AudioSource CreateAmbientVoiceSource(string sourceName, float range, bool openWorld)
    {
        var go = new GameObject(sourceName);
        if (!openWorld) go.transform.SetParent(transform, false);
        var source = go.AddComponent<AudioSource>();
        if (!openWorld) go.AddComponent<AudioLowPassFilter>();
        Plugin.ConfigureWorldAudioSource(source, 1f, range);
        source.dopplerLevel = 0f;
        source.loop = false;
        return source;
    }

    /// <summary>
    /// Returns the local player only while it is controlled and alive, and null otherwise. A null
    /// result skips occlusion updates and ends the voice routine.
    /// </summary>
    static PlayerControllerB AmbientListener()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return local != null && local.isPlayerControlled && !local.isPlayerDead ? local : null;
    }

    /// <summary>
    /// HauntPolicy turns two inputs into a cutoff: whether geometry blocks the line from the
    /// listener's camera to the source, and their distance. The same cutoff goes to the filter and,
    /// through overridingLowPass, to OccludeAudio. With no listener or camera, the previous cutoff
    /// stays.
    /// </summary>
    static void UpdateAmbientOcclusion(AudioSource source, AudioLowPassFilter filter, OccludeAudio occlusion)
    {
        var listener = AmbientListener();
        if (listener == null || listener.gameplayCamera == null) return;
        Vector3 ear = listener.gameplayCamera.transform.position;
        Vector3 voice = source.transform.position;
        float cutoff = HauntPolicy.OcclusionCutoffHz(
            Physics.Linecast(ear, voice, GeometryMask, QueryTriggerInteraction.Ignore),
            Vector3.Distance(ear, voice));
        if (filter != null) filter.cutoffFrequency = cutoff;
        if (occlusion != null) { occlusion.overridingLowPass = true; occlusion.lowPassOverride = cutoff; }
    }

    /// <summary>
    /// The source is re-pinned to the point every frame because it is parented to the moving
    /// creature. The loop ends when the duration passes, the peer stops being live, the source is
    /// destroyed or the listener is gone.
    /// </summary>
    IEnumerator AmbientVoiceRoutine(AudioSource source, AudioLowPassFilter filter, OccludeAudio occlusion,
        Vector3 point, float duration)
    {
        float until = UnityEngine.Time.time + duration;
        while (AmbientPeerLive && source != null && UnityEngine.Time.time < until)
        {
            source.transform.position = point;
            if (AmbientListener() == null) break;
            UpdateAmbientOcclusion(source, filter, occlusion);
            yield return null;
        }
        // The handle is cleared before StopAmbientGhostVoice so that call does not run
        // StopCoroutine on this routine itself.
        _ambientVoiceRoutine = null;
        StopAmbientGhostVoice();
    }

    void StopAmbientVoices() { StopAmbientGhostVoice(); StopAmbientClutter(); }

    void StopAmbientGhostVoice()
    {
        if (_ambientVoiceRoutine != null) StopCoroutine(_ambientVoiceRoutine);
        _ambientVoiceRoutine = null;
        if (_ambientVoice != null) _ambientVoice.Stop();
        _ambientVoice = null;
    }

    /// <summary>
    /// This only stops playback and keeps the source for reuse. Because that source is unparented,
    /// it outlives the creature unless DestroyAmbientClutterSource removes it.
    /// </summary>
    void StopAmbientClutter()
    {
        if (_ambientClutterSource != null) _ambientClutterSource.Stop();
    }

    void DestroyAmbientClutterSource()
    {
        if (_ambientClutterSource != null) Destroy(_ambientClutterSource.gameObject);
        _ambientClutterSource = null;
    }

    /// <summary>
    /// A candidate must be spawned, active, started and free by the scrap checks. It must be scrap,
    /// not held by an enemy, pocketed, in the ship room or elevator, settled on its floor target
    /// with fallTime at least 1, and not a docked lung.
    /// </summary>
    bool NudgeItemFree(GrabbableObject item)
    {
        if (item == null || !item.IsSpawned || !item.isActiveAndEnabled
            || !ScrapItemStarted(item) || !ScrapItemFree(item)
            || item.isHeldByEnemy || item.isPocketed || item.isInShipRoom || item.isInElevator
            || item.itemProperties == null || !item.itemProperties.isScrap
            || !item.reachedFloorTarget || item.fallTime < 1f
            || (item is LungProp lung && lung.isLungDocked)) return false;
        // An item in a scrap throw's flight or settle, or reserved for one, is excluded too.
        var thrown = _scrapThrow.Value;
        // Only a throw in the Flight or Released phase excludes its own item by id. In every other
        // phase the check falls through to the reserved-id set.
        if (thrown.Phase != (byte)ScrapThrowPhase.Flight
            && thrown.Phase != (byte)ScrapThrowPhase.Released) { }
        else if (thrown.Item.NetworkObjectId == item.NetworkObjectId) return false;
        return !ScrapThrowReservedItems.Contains(item.NetworkObjectId);
    }

    // The move must fit the item's own bounds, and the item must be unseen by every player
    // camera before the move, at its destination and along the way.
    bool TryPickNudge(float requested, out GrabbableObject pick, out Vector3 to)
    {
        // Outputs are reset first so every false return leaves pick null and to at default.
        pick = null; to = default;
        if (!IsServer || NetworkManager == null || NetworkManager.SpawnManager == null) return false;
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null) return false;
        // The first spawned object that passes every test is taken. Items are not ranked against
        // each other.
        foreach (var object_ in NetworkManager.SpawnManager.SpawnedObjectsList)
        {
            if (object_ == null || !object_.TryGetComponent(out GrabbableObject item) || !NudgeItemFree(item)) continue;
            var itemPosition = item.transform.position;
            PlayerControllerB witness = null;
            float nearest = float.PositiveInfinity;
            // The witness is the nearest living, controlled player inside the nudge radius. An
            // item with no such player is skipped.
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
                float sq = (player.transform.position - itemPosition).sqrMagnitude;
                if (!ExtrasPolicy.NudgeInRadius(sq) || sq > nearest) continue;
                witness = player; nearest = sq;
            }
            if (witness == null || !NudgeUnseen(itemPosition, players)) continue;
            // The push direction is flattened away from the witness, so the item slides along the
            // floor. A witness almost directly above or below gives a vector below the epsilon,
            // and the item is skipped.
            var outward = itemPosition - witness.transform.position; outward.y = 0f;
            if (outward.sqrMagnitude < FlightOffsetWriteEpsilon) continue;
            outward.Normalize();
            if (!TryNudgeBounds(item, out var bounds)) continue;  // colliderless prop: skipped
            // The test box is lifted 5 cm and shrunk to 95% of the extents, so an item resting on
            // a surface does not count as already overlapping geometry.
            var boxCenter = bounds.center + Vector3.up * 0.05f;
            var boxHalf = bounds.extents * 0.95f;
            if (Physics.CheckBox(boxCenter, boxHalf, Quaternion.identity,
                    GeometryMask, QueryTriggerInteraction.Ignore)) continue;  // wedged already
            // The sweep reaches the requested distance plus DiveCrossFadeSeconds. A hit shortens
            // the bound to the wall distance, and ClampNudgeDistance limits the request to that
            // bound. A result of zero means there is no room.
            float bound = requested + DiveCrossFadeSeconds;
            if (Physics.BoxCast(boxCenter, boxHalf, outward, out var wall, Quaternion.identity,
                    bound, GeometryMask, QueryTriggerInteraction.Ignore))
                bound = wall.distance;
            float distance = HauntPolicy.ClampNudgeDistance(requested, bound);
            if (distance == 0f) continue;
            var candidate = itemPosition + outward * distance;
            // The destination needs floor beneath it: no floor in reach, or a face too steep,
            // is refused like a wall.
            if (!Physics.Raycast(candidate + Vector3.up * 0.3f, Vector3.down,
                    out var ground, 0.65f, GeometryMask,
                    QueryTriggerInteraction.Ignore)
                || ground.normal.y < 0.8f) continue;
            // The candidate sits on the hit floor plus the item's verticalOffset. A height change
            // of more than 0.15 m from the current position is refused.
            candidate.y = ground.point.y + item.itemProperties.verticalOffset;
            if (Mathf.Abs(candidate.y - itemPosition.y) > 0.15f) continue;
            // Post-move seat test at the destination: a move too long or into geometry is refused.
            if ((candidate - itemPosition).sqrMagnitude > 0.36f
                || Physics.CheckBox(boxCenter + (candidate - itemPosition), boxHalf,
                    Quaternion.identity, GeometryMask, QueryTriggerInteraction.Ignore)) continue;
            // The destination and the middle of the path must be unseen too.
            if (!NudgeUnseen(candidate, players) || !NudgeUnseen((itemPosition + candidate) / 2f, players)) continue;
            pick = item; to = candidate;
            return true;
        }
        return false;
    }

    // Combined bounds of the item's enabled, non-trigger colliders; false when it has none.
    static bool TryNudgeBounds(GrabbableObject item, out Bounds bounds)
    {
        // The first usable collider seeds the bounds. Encapsulating into the default bounds
        // instead would stretch them to the world origin.
        bounds = default;
        bool found = false;
        if (item.propColliders == null) return false;
        for (int c = 0; c < item.propColliders.Length; c++)
        {
            var collider = item.propColliders[c];
            if (collider == null || collider.isTrigger || !collider.enabled) continue;
            if (found)
                bounds.Encapsulate(collider.bounds);
            else
            {
                bounds = collider.bounds;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// A point counts as seen when any living, controlled player within 25 m gets both inLight and
    /// beyondGray from GhostPointVisibility. A living player with no gameplay camera makes the
    /// point count as seen.
    /// </summary>
    bool NudgeUnseen(Vector3 point, PlayerControllerB[] players)
    {
        // Players farther than 25 m from the point are not counted as seeing it.
        float seenReachSq = 25f * 25f;
        // The visibility test uses the point lowered by PhaseChestHeight, with 0.05 as the third
        // argument.
        var itemTop = point - Vector3.up * PhaseChestHeight;
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
            if (player.gameplayCamera == null) return false;
            if ((player.gameplayCamera.transform.position - point).sqrMagnitude > seenReachSq)
                continue;
            GhostPointVisibility(player, itemTop, 0.05f, out var inLight, out var beyondGray);
            if (inLight && beyondGray) return false;
        }
        return true;
    }

    [ClientRpc]
    void AmbientNudgeClientRpc(NetworkObjectReference reference, Vector3 from, Vector3 to)
    {
        // Only clients replay the move. The server returns at once, as it does when the reference
        // no longer resolves.
        if (IsServer || !reference.TryGet(out NetworkObject networkObject) || networkObject == null) return;
        if (networkObject.TryGetComponent(out GrabbableObject item) && NudgeMovableHere(item))
            ApplyAmbientNudge(item, from, to);
    }

    /// <summary>
    /// A client moves the item only when no player holds it, it is not pocketed or held by an
    /// enemy, and it has no parentObject.
    /// </summary>
    static bool NudgeMovableHere(GrabbableObject item)
    {
        return item != null && item.IsSpawned && item.itemProperties != null && !ScrapHeldByPlayer(item)
            && !item.isPocketed && !item.isHeldByEnemy && item.parentObject == null;
    }

    // Replays the move as a short fall from just above the start onto the destination.
    static void ApplyAmbientNudge(GrabbableObject item, Vector3 from, Vector3 to)
    {
        var parent = item.transform.parent;
        // The start is raised above from by any rise towards to, plus 5 cm, so the fall never
        // begins below the destination. For example, from.y 1.00 and to.y 1.10 give a start y of
        // 1.15.
        var start = from + Vector3.up * (Mathf.Max(0f, to.y - from.y) + 0.05f);
        // Both fall endpoints are stored in the parent's local space when the item has a parent,
        // and in world space otherwise.
        item.startFallingPosition = parent != null ? parent.InverseTransformPoint(start) : start;
        item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(to) : to;
        // Setting fallTime to 0 and reachedFloorTarget to false restarts the item's fall towards
        // the new target. The drop sound plays at 0.4 volume when the item has a drop clip and an
        // AudioSource.
        item.fallTime = 0f;
        item.reachedFloorTarget = false;
        item.hasHitGround = true;
        if (item.itemProperties.dropSFX != null && item.TryGetComponent(out AudioSource audio))
            audio.PlayOneShot(item.itemProperties.dropSFX, 0.4f);
    }

    private static bool ActiveHauntFlashlight(FlashlightItem light, PlayerControllerB player)
    {
        // A light counts only while in use and either held by this player or set as their pocketed
        // flashlight.
        if (light == null || !light.isBeingUsed) return false;
        return light.playerHeldBy == player || player.pocketedFlashlight == light;
    }

    // The pulse is a flashlight effect: a player with no active flashlight is not part of
    // its audience.
    private static bool PlayerHasHauntFlashlight(PlayerControllerB player)
    {
        var slots = player.ItemSlots;
        if (slots != null)
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] is FlashlightItem slotLight && ActiveHauntFlashlight(slotLight, player)) return true;
        return player.pocketedFlashlight is FlashlightItem pocket && ActiveHauntFlashlight(pocket, player);
    }

    // True when some living player in the pulse's audience holds an active flashlight.
    private bool HasPulseAudience(PlayerControllerB subject)
    {
        // Returns false without players. For each living, controlled player, PulseAudience gets
        // whether that player is the subject and their distance to the point from
        // TransitHiddenPoint.
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null) return false;
        var hidden = TransitHiddenPoint();
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (!HauntPolicy.PulseAudience(player == subject, Vector3.Distance(player.transform.position, hidden))) continue;
            if (PlayerHasHauntFlashlight(player)) return true;
        }
        return false;
    }

    // Flickers the local player's active flashlights and helmet light while the listener is
    // in the pulse's audience.
    [ClientRpc]
    void AmbientPulseClientRpc(int subjectSlot, Vector3 hiddenPoint, float duration)
    {
        // Each client applies the audience test to itself, comparing its playerClientId with
        // subjectSlot and measuring from the hiddenPoint sent by the server.
        var listener = AmbientListener();
        if (!AmbientPeerLive || listener == null
            || !HauntPolicy.PulseAudience((int)listener.playerClientId == subjectSlot,
                Vector3.Distance(listener.transform.position, hiddenPoint))) return;
        // Any pulse already running is stopped and its leases released before new ones are taken.
        StopAmbientPulse();
        if (listener.ItemSlots != null)
            for (int i = 0; i < listener.ItemSlots.Length; i++)
                if (listener.ItemSlots[i] is FlashlightItem slotLight) AddPulseFlashlight(slotLight, listener);
        if (listener.pocketedFlashlight is FlashlightItem pocket) AddPulseFlashlight(pocket, listener);
        // Without an active flashlight, the pulse ends here, and the helmet light is never leased.
        if (_ambientFlashlights.Count == 0) return;
        if (listener.helmetLight != null && listener.helmetLight.enabled)
        {
            _ambientHelmet = listener.helmetLight;
            // The first pulse on a helmet records its intensity, and later pulses add users to the
            // same lease.
            if (!AmbientHelmets.TryGetValue(_ambientHelmet, out var helmetLease))
            {
                helmetLease = new HelmetHauntLease { PreviousIntensity = _ambientHelmet.intensity };
                AmbientHelmets.Add(_ambientHelmet, helmetLease);
            }
            helmetLease.Users++;
        }
        // The duration is clamped to 0.3 to 0.8 seconds. For example, 1.5 becomes 0.8 and 0.1
        // becomes 0.3.
        _ambientPulse = StartCoroutine(AmbientPulseRoutine(listener, Mathf.Clamp(duration, 0.3f, 0.8f)));
    }

    void AddPulseFlashlight(FlashlightItem light, PlayerControllerB listener)
    {
        // Lights that are inactive, or already in this pulse's list, are skipped. That keeps one
        // pulse from adding more than one user to a light's lease.
        if (!ActiveHauntFlashlight(light, listener) || _ambientFlashlights.Contains(light)) return;
        if (!AmbientFlashlights.TryGetValue(light, out var lease))
        {
            // The first pulse on a light records its prior state; overlapping pulses share it.
            lease = new FlashlightHauntLease
            {
                PreviousLevel = light.flashlightInterferenceLevel,
                AppliedLevel = Mathf.Max(1, light.flashlightInterferenceLevel),
                PreviousIntensity = light.flashlightBulb != null ? light.flashlightBulb.intensity : 0f
            };
            AmbientFlashlights.Add(light, lease);
        }
        lease.Users++;
        // AppliedLevel is at least 1, so a light at level 0 is raised to 1 while leased.
        light.flashlightInterferenceLevel = lease.AppliedLevel;
        _ambientFlashlights.Add(light);
    }

    IEnumerator AmbientPulseRoutine(PlayerControllerB listener, float duration)
    {
        float until = UnityEngine.Time.time + duration;
        while (AmbientPeerLive && listener != null && !listener.isPlayerDead && UnityEngine.Time.time < until)
        {
            // The level starts at the global interference level and rises to the highest of the
            // pulsed lights. The list is walked backwards so RemoveAt does not skip an entry.
            int level = FlashlightItem.globalFlashlightInterferenceLevel;
            for (int i = _ambientFlashlights.Count - 1; i >= 0; i--)
            {
                var light = _ambientFlashlights[i];
                if (!ActiveHauntFlashlight(light, listener))
                {
                    ReleasePulseFlashlight(light);
                    _ambientFlashlights.RemoveAt(i);
                    continue;
                }
                // Each light is pushed back to at least 1 every frame. When no pulsed light
                // remains active, the loop breaks.
                light.flashlightInterferenceLevel = Mathf.Max(1, light.flashlightInterferenceLevel);
                level = Mathf.Max(level, light.flashlightInterferenceLevel);
            }
            if (_ambientFlashlights.Count == 0) break;
            // The helmet light strobes; at interference level 2 or above it goes dark.
            if (_ambientHelmet != null && AmbientHelmets.TryGetValue(_ambientHelmet, out var helmetLease))
                _ambientHelmet.intensity = level >= 2 ? 0f : helmetLease.PreviousIntensity * UnityEngine.Random.Range(0.05f, 1f);
            yield return null;
        }
        _ambientPulse = null;
        StopAmbientPulse();
    }

    private static void ReleasePulseFlashlight(FlashlightItem light)
    {
        // Only the last user of the lease restores anything. The prior level and bulb intensity
        // come back only if the light still shows AppliedLevel, so a level changed elsewhere is
        // left alone. The entry is removed in either case.
        if (!AmbientFlashlights.TryGetValue(light, out var lease) || --lease.Users != 0)
            return;
        if (light != null && light.flashlightInterferenceLevel == lease.AppliedLevel)
        {
            light.flashlightInterferenceLevel = lease.PreviousLevel;
            if (light.flashlightBulb != null) light.flashlightBulb.intensity = lease.PreviousIntensity;
        }
        AmbientFlashlights.Remove(light);
    }

    void StopAmbientPulse()
    {
        // Stops the routine, releases every light in this pulse's list, and then gives up this
        // pulse's share of the helmet lease.
        if (_ambientPulse != null) StopCoroutine(_ambientPulse);
        _ambientPulse = null;
        for (int i = 0; i < _ambientFlashlights.Count; i++) ReleasePulseFlashlight(_ambientFlashlights[i]);
        _ambientFlashlights.Clear();
        // The cast to object tests the plain reference rather than Unity's destroyed-object check.
        // A destroyed helmet light's lease is still counted down and removed, but its intensity is
        // restored only while it still exists.
        if ((object)_ambientHelmet != null && AmbientHelmets.TryGetValue(_ambientHelmet, out var helmetLease) && --helmetLease.Users == 0)
        {
            if (_ambientHelmet != null) _ambientHelmet.intensity = helmetLease.PreviousIntensity;
            AmbientHelmets.Remove(_ambientHelmet);
        }
        _ambientHelmet = null;
    }

    internal PassengerLiftNet LiftState => _liftNet.Value;
    internal double LiftClock => ScrapThrowNow();
    bool LiftOwnsBody => _liftActive && !_liftAwaitingGround;
    /// <summary>
    /// The server decides from its own lift flags. Clients derive the answer from the networked
    /// lift state at the shared clock, and only while spawned and alive.
    /// </summary>
    bool LiftPosesRoot => IsServer ? LiftOwnsBody : IsSpawned && !isEnemyDead && LiftNetPosesRoot(_liftNet.Value, LiftClock);

    static void LogLift(string message) =>
        Plugin.Log?.LogInfo("[Passenger] " + message);
    static void LogLiftDebug(string message)
    { if (Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value) LogLift(message); }
    /// <summary>
    /// Logs only with debug logs on, and at most once every 10 seconds per caller-held timestamp.
    /// </summary>
    static void LogLiftLimited(ref float nextAt, string message)
    {
        if (UnityEngine.Time.time < nextAt || Plugin.ModConfig == null || !Plugin.ModConfig.DebugLogs.Value) return;
        nextAt = UnityEngine.Time.time + 10f; LogLift(message);
    }

    // Server only: gate, probe the space above the victim, resolve the entry mount, then begin.
    bool TryBeginLift(BeatStaging staging, bool requireBackTurned)
    {
        if (!IsServer || Cfg == null) return false;
        var victim = targetPlayer;
        bool valid = TargetIsValid();
        float separation = valid ? Vector3.Distance(transform.position, victim.transform.position) : float.NaN;
        // Settled means no transit, phase or ghost activity. The concealed case stands in for this
        // only when the creature is not settled.
        bool settled = _transit.Value.Mode == TransitMode.None && !_phaseActive && !_ghostActive;
        // A Passenger resting hidden at the end of its haunt travel may lift from concealment.
        bool concealed = !settled && LiftConcealedAtRest();
        // When concealed, ghost activity does not count as busy, line of sight is taken as given,
        // and reach is fixed at 8 instead of the configured LiftReach.
        var gate = new PassengerLiftGateInput
        {
            Enabled = Cfg.LiftEnabled.Value, CreatureAlive = !isEnemyDead,
            CreatureSettled = settled || concealed,
            CreatureBusy = !concealed && _ghostActive
                || _phaseApproaching || _phaseRoutine != null || currentBehaviourStateIndex == 5
                || _possessedClientId.Value != NoPossessedPlayer || _scrapThrowActive || _liftActive || _lungeActive,
            CreatureStunned = _wasStunned || EnemyStun.IsStunned(this),
            Now = UnityEngine.Time.time, CooldownUntil = _liftCooldownUntil,
            VictimValid = valid,
            VictimInside = valid && victim.isInsideFactory && !TargetInShipSafety(victim),
            VictimHeld = valid && LiftVictimHeld(victim), RequireBackTurned = requireBackTurned,
            BackTurned = requireBackTurned && valid && TargetBackTurned(),
            LineOfSight = valid && (concealed || HasLineOfSightTo(victim)), Distance = separation,
            Reach = concealed ? 8f : Cfg.LiftReach.Value };
        // Any result other than Ok is logged with the separation and stops the attempt.
        var gateResult = PassengerLiftPolicy.EvaluateGates(in gate);
        if (gateResult != PassengerLiftGate.Ok)
        { LogLiftLimited(ref _liftGateLogAt, $"Lift skip gate={gateResult} dist={separation:F1}"); return false; }
        // Fallback staging starts the lift in contact mode. The probe and then the entry mount
        // must both succeed before BeginLift runs.
        var contact = staging == BeatStaging.Fallback;
        var start = victim.transform.position;
        if (!ProbeLiftSpace(victim, start, contact, out var entry, out var entryShift, out var probeReason))
        { LogLiftLimited(ref _liftProbeLogAt, probeReason); return false; }
        if (!TryResolveLiftEntry(victim, out var entryMount, out var mountReason))
        { LogLiftLimited(ref _liftProbeLogAt, "Lift refused: " + mountReason); return false; }
        BeginLift(victim, start, entry, entryShift, contact, entryMount, concealed);
        return true;
    }

    bool LiftConcealedAtRest()
    {
        var transit = _transit.Value;
        // Concealed rest means the hidden transit with pattern 11 at stage 4, no phase routine or
        // approach, and the haunt travel time passed. The creature must also be within 0.3 m of
        // the transit target, since 0.09 is 0.3 squared.
        if (transit.Mode == TransitMode.Hidden && _transitHidden && transit.Pattern == 11 && transit.Stage == 4
            && _phaseRoutine == null && !_phaseApproaching && UnityEngine.Time.time >= _hauntTravelEnd)
            return (transform.position - transit.To).sqrMagnitude <= 0.09f;
        return false;
    }
}
