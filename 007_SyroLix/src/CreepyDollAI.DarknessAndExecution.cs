/*
 * Runs the doll's server-side darkness sensing and its execution lifecycle. About once a second
 * the server works out an ambient rule at the doll's chest. When that rule calls for it, the
 * server gathers active lights from cached scene, item and helmet lists, passes them to
 * HushdollDarkness.Evaluate, and feeds the verdict to _serverDarkness.Step. The light cache is
 * rebuilt when marked dirty, and item lights are refreshed every two seconds. An execution starts
 * through TryBeginServerExecution, which validates the victim, picks an anchor, stamps a serial
 * and publishes the state. TickServerExecution later aborts or finishes it, and
 * TickExecutionPresentation matches local playback to the current state's serial.
 */
using System;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace SyroLix;

public sealed partial class CreepyDollAI : EnemyAI
{
    /// <summary>
    /// Runs on the server only and returns early until _serverDarkNextEvaluationTime is reached, so
    /// the rest runs at most once per second. If the cache cannot be rebuilt because the world
    /// singletons are missing, the tick still evaluates, but with the NoRule ambient.
    /// </summary>
    private void TickServerDarkness()
    {
        if (!IsServer || isEnemyDead)
        {
            return;
        }

        float now = Time.time;
        if (now < _serverDarkNextEvaluationTime)
        {
            return;
        }

        // The next evaluation time is set before any work is done. A failed rebuild leaves the
        // cache dirty, so it is retried one second later instead of on every frame.
        _serverDarkNextEvaluationTime = now + 1f;
        bool worldReady = true;
        if (_serverDarkCacheDirty)
        {
            worldReady = RebuildServerDarknessCache();
        }
        else if (ObserveServerDarknessPower())
        {
            // A change in breaker or power state only marks the cache dirty here. The rebuild
            // happens on the next evaluation, so this tick still uses the old light lists.
            _serverDarkCacheDirty = true;
        }

        // Item lights are refreshed on their own two-second timer, independent of the one-second
        // evaluation and of cache rebuilds.
        if (now >= _serverDarkNextItemRefreshTime)
        {
            _serverDarkNextItemRefreshTime = now + 2f;
            RefreshServerDarknessItems();
        }

        _serverDarkHead = GetFacePoint();
        Vector3 watchHips;
        ResolveWatchedBodyPoints(out _serverDarkChest, out watchHips);
        DarknessAmbient ambient = worldReady ? ReadServerDarknessAmbient(_serverDarkChest) : DarknessAmbient.NoRule;
        // _serverDarkCandidates and _serverDarkCandidateSources are parallel lists: entry i of one
        // describes entry i of the other. They are always cleared and filled together, and the ray
        // test and reason text index both with the same candidate index.
        _serverDarkCandidates.Clear();
        _serverDarkCandidateSources.Clear();
        // Lights are gathered only when HushdollDarkness.IsOff returns true for the ambient. For
        // any other ambient the candidate list stays empty and Evaluate sees just the ambient.
        if (HushdollDarkness.IsOff(ambient))
        {
            AddServerDarknessCandidates(_serverDarkSceneLights, ambient);
            AddServerDarknessCandidates(_serverDarkItemLights, ambient);
            AddServerDarknessCandidates(_serverDarkPlayerLights, ambient);
        }

        // The flashlight setting falls back to true when the plugin config or the entry is null.
        // Evaluate fills _serverDarkNearestPairs, and LogServerDarknessEvaluation reads back the
        // first reading.KeptPairs entries of that list.
        DarknessReading reading = HushdollDarkness.Evaluate(
            ambient,
            ToPerceptionPoint(_serverDarkChest),
            ToPerceptionPoint(_serverDarkHead),
            _serverDarkCandidates,
            Plugin.ModConfig?.FlashlightCountsAsLight?.Value ?? true,
            _serverDarkNearestPairs,
            _serverDarkRayTest);

        // Step receives this tick's raw verdict. Its return value, not reading.Dark, decides
        // whether a change is logged, and the logged state is _serverDarkness.Dark.
        bool changed = _serverDarkness.Step(reading.Dark);
        if (DebugLogs)
        {
            LogServerDarknessEvaluation(in reading);
        }

        if (changed)
        {
            LogDarkness($"dark={(_serverDarkness.Dark ? "true" : "false")} reason={DescribeServerDarknessReason(in reading)}");
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Points below y = -80 are judged only
    /// by power: permanent power-off, then breaker state, else NoRule. Points inside the ship
    /// bounds come next, then the planet's time of day. For example, a chest at y = -120 with the
    /// breaker off yields PowerOff even if ship or time data exist.
    /// </summary>
    private DarknessAmbient ReadServerDarknessAmbient(Vector3 chest)
    {
        if (!TryGetServerDarknessWorld(out RoundManager round, out StartOfRound start))
        {
            return DarknessAmbient.NoRule;
        }

        if (chest.y < -80f)
        {
            if (round.powerOffPermanently)
            {
                return DarknessAmbient.PowerOff;
            }

            if (_serverDarkBreaker != null)
            {
                return _serverDarkBreaker.isPowerOn ? DarknessAmbient.PowerOn : DarknessAmbient.PowerOff;
            }

            return DarknessAmbient.NoRule;
        }

        if (start.shipInnerRoomBounds != null && start.shipInnerRoomBounds.bounds.Contains(chest))
        {
            // A missing shipRoomLights reference counts as lights on, so only an existing,
            // switched-off light object yields ShipOff.
            return start.shipRoomLights == null || start.shipRoomLights.areLightsOn
                ? DarknessAmbient.ShipOn
                : DarknessAmbient.ShipOff;
        }

        TimeOfDay timeOfDay = TimeOfDay.Instance;
        if (timeOfDay != null && timeOfDay.currentDayTimeStarted && start.currentLevel != null && start.currentLevel.planetHasTime)
        {
            // The day-phase enum is compared by its integer value: values 0 and 1 map to Day and
            // every higher value maps to Night. Planets without time, or a day that has not
            // started, fall through to NoRule.
            return (int)timeOfDay.GetDayPhase(timeOfDay.normalizedTimeOfDay) < 2 ? DarknessAmbient.Day : DarknessAmbient.Night;
        }

        return DarknessAmbient.NoRule;
    }

    /// <summary>
    /// Compares three power flags with the last observed snapshot. It updates the snapshot and
    /// returns true when any of them differs. A breaker that disappears counts as a change, because
    /// hasBreaker and breakerOn both drop to false.
    /// </summary>
    private bool ObserveServerDarknessPower()
    {
        bool hasBreaker = _serverDarkBreaker != null;
        bool breakerOn = hasBreaker && _serverDarkBreaker.isPowerOn;
        bool powerOffPermanently = RoundManager.Instance != null && RoundManager.Instance.powerOffPermanently;
        if (hasBreaker == _serverDarkObservedHasBreaker
            && breakerOn == _serverDarkObservedBreakerOn
            && powerOffPermanently == _serverDarkObservedPowerOffPermanently)
        {
            return false;
        }

        _serverDarkObservedHasBreaker = hasBreaker;
        _serverDarkObservedBreakerOn = breakerOn;
        _serverDarkObservedPowerOffPermanently = powerOffPermanently;
        return true;
    }

    /// <summary>
    /// The world counts as ready only when both singletons exist and the player list is set. Both
    /// the ambient read and the cache rebuild bail out otherwise.
    /// </summary>
    private static bool TryGetServerDarknessWorld(out RoundManager round, out StartOfRound start)
    {
        round = RoundManager.Instance;
        start = StartOfRound.Instance;
        return round != null && start != null && start.allPlayerScripts != null;
    }

    /// <summary>
    /// Returns false and leaves the dirty flag set when the world is not ready. Only the scene and
    /// helmet lists are cleared. Registered items and their lights persist, and items met again are
    /// skipped by the id check in RegisterServerDarknessItem. Every Light in the scene, inactive
    /// ones included, is classified in order: unusable lights are skipped, lights under a grabbable
    /// item register that item, lights under a player are skipped, and the rest become Powered,
    /// Ship or Scene.
    /// </summary>
    private bool RebuildServerDarknessCache()
    {
        if (!TryGetServerDarknessWorld(out RoundManager round, out StartOfRound start))
        {
            return false;
        }

        _serverDarkCacheDirty = false;
        _serverDarkSceneLights.Clear();
        _serverDarkPlayerLights.Clear();
        _serverDarkBreaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        // Taking the power snapshot here sets a fresh baseline, so the next tick does not see the
        // newly found breaker as a change and rebuild again.
        ObserveServerDarknessPower();
        // Instance ids of the round's powered lights go into a set, so the per-light
        // classification below is a set lookup rather than a list search.
        _serverDarkPoweredLightIds.Clear();
        if (round.allPoweredLights != null)
        {
            System.Collections.Generic.List<Light> powered = round.allPoweredLights;
            for (int i = 0; i < powered.Count; i++)
            {
                if (powered[i] != null)
                {
                    _serverDarkPoweredLightIds.Add(powered[i].GetInstanceID());
                }
            }
        }

        Transform shipRoot = start.shipRoomLights != null ? start.shipRoomLights.transform : null;
        Light[] allLights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < allLights.Length; i++)
        {
            Light light = allLights[i];
            if (!ServerDarknessLightUsable(light))
            {
                continue;
            }

            // Registering an item collects all of that item's own lights at once. Its other lights
            // found later in this loop hit the duplicate-id check and add nothing.
            GrabbableObject item = light.GetComponentInParent<GrabbableObject>(true);
            if (item != null)
            {
                RegisterServerDarknessItem(item);
                continue;
            }

            // Lights under a player are skipped here. Helmet lights are added from the player
            // fields below, and held items were already caught by the item check above.
            if (light.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>(true) != null)
            {
                continue;
            }

            // Powered takes precedence over Ship, and Ship over Scene. A light that is both in
            // allPoweredLights and under the ship's light root counts as Powered, so it is dropped
            // under PowerOff rather than ShipOff.
            DarknessLightKind kind = _serverDarkPoweredLightIds.Contains(light.GetInstanceID())
                ? DarknessLightKind.Powered
                : shipRoot != null && light.transform.IsChildOf(shipRoot) ? DarknessLightKind.Ship : DarknessLightKind.Scene;
            _serverDarkSceneLights.Add(new DarknessLightSource { Light = light, Kind = kind });
        }

        foreach (GameNetcodeStuff.PlayerControllerB player in start.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            // helmetInList records whether player.helmetLight already appeared in allHelmetLights,
            // so that light is not added a second time below.
            bool helmetInList = false;
            Light[] helmetLights = player.allHelmetLights;
            if (helmetLights != null)
            {
                for (int i = 0; i < helmetLights.Length; i++)
                {
                    if (helmetLights[i] == null)
                    {
                        continue;
                    }

                    helmetInList |= helmetLights[i] == player.helmetLight;
                    AddServerDarknessHelmetLight(helmetLights[i], player);
                }
            }

            if (!helmetInList && player.helmetLight != null)
            {
                AddServerDarknessHelmetLight(player.helmetLight, player);
            }
        }

        ReserveServerDarknessScratch();
        if (DebugLogs)
        {
            LogDarkness($"cache rebuilt lights={allLights.Length} scene={_serverDarkSceneLights.Count} helmet={_serverDarkPlayerLights.Count} items={_serverDarkRegisteredItems.Count} item-lights={_serverDarkItemLights.Count} breaker={(_serverDarkBreaker != null ? "yes" : "no")}");
        }

        return true;
    }

    /// <summary>
    /// Grows both candidate lists to hold every cached source, so the per-tick Adds do not
    /// reallocate. Capacity only ever grows; it is never shrunk when sources go away.
    /// </summary>
    private void ReserveServerDarknessScratch()
    {
        int total = _serverDarkSceneLights.Count + _serverDarkPlayerLights.Count + _serverDarkItemLights.Count;
        if (_serverDarkCandidates.Capacity < total)
        {
            _serverDarkCandidates.Capacity = total;
        }

        if (_serverDarkCandidateSources.Capacity < total)
        {
            _serverDarkCandidateSources.Capacity = total;
        }
    }

    /// <summary>
    /// Rejects null and directional lights, and any light under a CreepyDollAI, which covers this
    /// doll's lights and those of other dolls alike.
    /// </summary>
    private static bool ServerDarknessLightUsable(Light light)
    {
        if (light == null || light.type == LightType.Directional)
        {
            return false;
        }

        return light.GetComponentInParent<CreepyDollAI>(true) == null;
    }

    /// <summary>
    /// Helmet lights are always flagged as flashlights, so the FlashlightCountsAsLight setting
    /// applies to them as well as to flashlight items.
    /// </summary>
    private void AddServerDarknessHelmetLight(Light light, GameNetcodeStuff.PlayerControllerB player)
    {
        _serverDarkPlayerLights.Add(new DarknessLightSource
        {
            Light = light,
            Kind = DarknessLightKind.Helmet,
            Flashlight = true,
            Player = player
        });
    }

    /// <summary>
    /// HashSet.Add returns false for an id already present, so each item is registered once until
    /// RefreshServerDarknessItems drops it after destruction. Only lights whose nearest
    /// GrabbableObject parent is this item are kept, which leaves out lights of items nested inside
    /// it. Every kept light takes its flashlight flag from whether the item is a FlashlightItem.
    /// </summary>
    private void RegisterServerDarknessItem(GrabbableObject item)
    {
        int id = item.GetInstanceID();
        if (!_serverDarkRegisteredItemIds.Add(id))
        {
            return;
        }

        _serverDarkRegisteredItems.Add((item, id));
        bool flashlight = item is FlashlightItem;
        _serverDarkItemLightScratch.Clear();
        // The shared scratch list is filled through the list overload and cleared again
        // afterwards, so no array is allocated per item.
        item.GetComponentsInChildren(true, _serverDarkItemLightScratch);
        for (int i = 0; i < _serverDarkItemLightScratch.Count; i++)
        {
            Light light = _serverDarkItemLightScratch[i];
            if (!ServerDarknessLightUsable(light) || light.GetComponentInParent<GrabbableObject>(true) != item)
            {
                continue;
            }

            _serverDarkItemLights.Add(new DarknessLightSource
            {
                Light = light,
                Kind = DarknessLightKind.Item,
                Flashlight = flashlight,
                Item = item
            });
        }

        _serverDarkItemLightScratch.Clear();
        ReserveServerDarknessScratch();
    }

    /// <summary>
    /// Compacts the registered items in place. Destroyed items, which compare equal to null under
    /// Unity, are removed, and their ids are freed. For example, [A, destroyed B, C] becomes [A, C]
    /// with write = 2. The item-light list is then compacted the same way. Finally, every item in
    /// each player's slots, plus the one held on the server, is registered; items already known
    /// return at the id check.
    /// </summary>
    private void RefreshServerDarknessItems()
    {
        int write = 0;
        for (int i = 0; i < _serverDarkRegisteredItems.Count; i++)
        {
            (GrabbableObject Item, int Id) entry = _serverDarkRegisteredItems[i];
            if (entry.Item == null)
            {
                _serverDarkRegisteredItemIds.Remove(entry.Id);
                continue;
            }

            _serverDarkRegisteredItems[write++] = entry;
        }

        // After compaction, write is the count of surviving entries, so the stale tail from write
        // to the end is cut off.
        _serverDarkRegisteredItems.RemoveRange(write, _serverDarkRegisteredItems.Count - write);
        write = 0;
        for (int i = 0; i < _serverDarkItemLights.Count; i++)
        {
            if (_serverDarkItemLights[i].Light != null)
            {
                _serverDarkItemLights[write++] = _serverDarkItemLights[i];
            }
        }

        _serverDarkItemLights.RemoveRange(write, _serverDarkItemLights.Count - write);
        StartOfRound start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null)
        {
            return;
        }

        foreach (GameNetcodeStuff.PlayerControllerB player in start.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            GrabbableObject[] slots = player.ItemSlots;
            if (slots != null)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] != null)
                    {
                        RegisterServerDarknessItem(slots[i]);
                    }
                }
            }

            if (player.currentlyHeldObjectServer != null)
            {
                RegisterServerDarknessItem(player.currentlyHeldObjectServer);
            }
        }
    }

    /// <summary>
    /// Skips null, disabled and zero-intensity lights, Powered lights under PowerOff, and Ship
    /// lights under ShipOff. Each kept light becomes a candidate that holds a snapshot of its
    /// position, direction, cone and range taken this tick. Its source is appended at the same
    /// index of the parallel list.
    /// </summary>
    private void AddServerDarknessCandidates(System.Collections.Generic.List<DarknessLightSource> sources, DarknessAmbient ambient)
    {
        for (int i = 0; i < sources.Count; i++)
        {
            DarknessLightSource source = sources[i];
            Light light = source.Light;
            if (light == null || !light.isActiveAndEnabled || light.intensity <= 0f)
            {
                continue;
            }

            if (source.Kind == DarknessLightKind.Powered && ambient == DarknessAmbient.PowerOff)
            {
                continue;
            }

            if (source.Kind == DarknessLightKind.Ship && ambient == DarknessAmbient.ShipOff)
            {
                continue;
            }

            Transform lightTransform = light.transform;
            _serverDarkCandidates.Add(new DarknessCandidate
            {
                Position = ToPerceptionPoint(lightTransform.position),
                Forward = ToPerceptionPoint(lightTransform.forward),
                Spot = light.type == LightType.Spot,
                Range = light.range,
                SpotAngle = light.spotAngle,
                Flashlight = source.Flashlight
            });
            _serverDarkCandidateSources.Add(source);
        }
    }

    private bool ServerDarknessRayClear(int candidateIndex, DarknessPoint point, float distance)
    {
        // Shortening the ray by 0.2 m keeps it from hitting the light's own
        // fixture. A light closer than that counts as clearly visible.
        float lineLength = distance - 0.2f;
        if (lineLength <= 0f)
        {
            return true;
        }

        // The origin is the head or chest position cached in this tick's TickServerDarkness,
        // matching the points passed to Evaluate.
        Vector3 origin = point == DarknessPoint.Head ? _serverDarkHead : _serverDarkChest;
        PerceptionPoint position = _serverDarkCandidates[candidateIndex].Position;
        // Dividing by distance gives a unit direction only if the caller's distance is the
        // origin-to-light distance. For example, distance 5 gives a 4.8 m ray along that
        // direction.
        Vector3 direction = (new Vector3(position.X, position.Y, position.Z) - origin) / distance;
        DarknessLightSource source = _serverDarkCandidateSources[candidateIndex];
        // For helmet lights, the owning player's transform is passed to HasClearRay; every other
        // kind passes null.
        Transform helmet = source.Kind == DarknessLightKind.Helmet && source.Player != null
            ? source.Player.transform
            : null;
        return HasClearRay(origin, direction, lineLength, helmet, out _);
    }

    private static PerceptionPoint ToPerceptionPoint(Vector3 value)
    {
        return new PerceptionPoint(value.x, value.y, value.z);
    }

    /// <summary>
    /// LitBy indexes _serverDarkCandidateSources with the reading's candidate index. That is valid
    /// only while this tick's lists are unchanged, which is why it is called from
    /// TickServerDarkness right after Evaluate.
    /// </summary>
    private string DescribeServerDarknessReason(in DarknessReading reading)
    {
        return reading.Verdict switch
        {
            DarknessVerdict.LitBy => FormattableString.Invariant($"lit-by {DescribeServerDarknessSource(_serverDarkCandidateSources[reading.CandidateIndex])} {reading.Distance:F1}m"),
            DarknessVerdict.Overflow => $"lit-by overflow {reading.PairCount}",
            _ => HushdollDarkness.DescribeAmbient(reading.Ambient)
        };
    }

    private static string DescribeServerDarknessSource(in DarknessLightSource source)
    {
        return source.Kind switch
        {
            DarknessLightKind.Helmet => "helmet:" + (source.Player != null ? source.Player.playerUsername : "?"),
            DarknessLightKind.Item => "item:" + (source.Item != null && source.Item.itemProperties != null ? source.Item.itemProperties.itemName : "?"),
            DarknessLightKind.Powered => "powered:" + DescribeServerDarknessLightName(source.Light),
            DarknessLightKind.Ship => "ship:" + DescribeServerDarknessLightName(source.Light),
            _ => "scene:" + DescribeServerDarknessLightName(source.Light)
        };
    }

    private static string DescribeServerDarknessLightName(Light light)
    {
        return light != null ? light.gameObject.name : "?";
    }

    /// <summary>
    /// Logs one summary line, then one line for each pair Evaluate kept. The invariant formatting
    /// keeps '.' as the decimal separator whatever the game's culture is.
    /// </summary>
    private void LogServerDarknessEvaluation(in DarknessReading reading)
    {
        LogDarkness($"eval ambient={HushdollDarkness.DescribeAmbient(reading.Ambient)} candidates={_serverDarkCandidates.Count} pairs={reading.PairCount} casts={reading.Casts} result={(reading.Dark ? "dark" : "lit")} streak={_serverDarkness.Streak}");
        for (int i = 0; i < reading.KeptPairs; i++)
        {
            DarknessPair pair = _serverDarkNearestPairs[i];
            DarknessCandidate candidate = _serverDarkCandidates[pair.CandidateIndex];
            LogDarkness(FormattableString.Invariant($"candidate {DescribeServerDarknessSource(_serverDarkCandidateSources[pair.CandidateIndex])} point={HushdollDarkness.DescribePoint(pair.Point)} dist={pair.Distance:F1} range={candidate.Range:F1} spot={(candidate.Spot ? "true" : "false")} ray={HushdollDarkness.DescribeRay(pair.Ray)}"));
        }
    }

    private static void LogDarkness(string message)
    {
        Plugin.Log?.LogInfo(DarknessLogPrefix + message);
    }

    /// <summary>
    /// An execution is active whenever the server state's Kind is anything other than None.
    /// FinishServerExecution sets it back to None.
    /// </summary>
    private bool ServerExecutionActive => _serverExecution.Kind != (byte)ExecutionKind.None;

    /// <summary>
    /// The server reads its own authoritative copy, and other peers read the replicated network
    /// variable.
    /// </summary>
    private HushdollExecutionState CurrentExecution => IsServer ? _serverExecution : _networkExecution.Value;

    private ExecutionKind LocalExecutionKind => (ExecutionKind)_localExecution.Kind;

    /// <summary>
    /// Because BeginLocalExecution backdates _localExecutionClockStart, a late joiner's clock
    /// starts at the time already elapsed rather than at zero.
    /// </summary>
    private float LocalExecutionClock => Time.time - _localExecutionClockStart;

    /// <summary>
    /// Falls back to local time when there is no NetworkManager, so time differences still work,
    /// but only against local stamps.
    /// </summary>
    private double ServerTimeNow => NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

    internal static void LogExecution(string message)
    {
        Plugin.Log?.LogInfo(ExecutionLogPrefix + message);
    }

    /// <summary>
    /// Returns false, with a refusal text, if the caller is not the server, the victim is missing,
    /// the kind is None, a precondition fails, or no anchor can be chosen. On success it stamps a
    /// new serial, stores and publishes the state, and marks the doll as animating with the victim.
    /// It then freezes the agent and cancels any ongoing peek, search, investigation or
    /// observation.
    /// </summary>
    private bool TryBeginServerExecution(ExecutionKind kind, in ContactReading contact, GameNetcodeStuff.PlayerControllerB victim, out string refusal)
    {
        if (!IsServer || victim == null || kind == ExecutionKind.None)
        {
            refusal = "not an execution";
            return false;
        }

        refusal = DescribeServerExecutionRefusal(victim);
        if (refusal != null)
        {
            if (DebugLogs)
            {
                LogExecution(FormattableString.Invariant($"exec refused {kind} victim={victim.actualClientId} contact={contact.Kind} {contact.Describe()} reason={refusal}"));
            }

            return false;
        }

        Vector3 home = transform.position;
        Vector3 victimPosition = victim.transform.position;
        // The shared probe is bound to the victim and layer mask only for the duration of
        // SelectAnchor. Clamped must be read before Release.
        var anchorProbe = ServerAnchorProbe;
        anchorProbe.Bind(victim, ResolveExecutionAnchorMask());
        bool anchorWorked = HushdollExecution.SelectAnchor(
            kind,
            home.x, home.z,
            victimPosition.x, victimPosition.y, victimPosition.z,
            victim.transform.eulerAngles.y,
            anchorProbe,
            out ExecutionAnchorChoice anchorChoice);
        bool anchorClamped = anchorProbe.Clamped;
        anchorProbe.Release();
        if (!anchorWorked)
        {
            refusal = ServerAnchorRefusal(in anchorChoice);
            if (DebugLogs)
            {
                LogExecution(FormattableString.Invariant($"exec refused anchor {anchorChoice.Describe()} {kind} victim={victim.actualClientId} contact={contact.Kind} {contact.Describe()}"));
            }

            return false;
        }

        ExecutionAlignment alignment = anchorChoice.Alignment;
        Vector3 anchorPosition = new(anchorChoice.AnchorX, anchorChoice.AnchorY, anchorChoice.AnchorZ);

        // The byte serial wraps around but skips 0: 255 + 1 becomes 0, which is replaced with 1. A
        // new execution therefore always differs from the previous serial and is never 0.
        byte serial = (byte)(_serverExecutionSerial + 1);
        if (serial == 0)
        {
            serial = 1;
        }

        _serverExecutionSerial = serial;
        // The victim-to-anchor distance is measured on the horizontal plane only, with the height
        // difference ignored.
        Vector3 flat = victim.transform.position - anchorPosition;
        flat.y = 0f;
        float anchorDistance = flat.magnitude;
        _serverExecution = new HushdollExecutionState
        {
            Kind = (byte)kind,
            Serial = serial,
            VictimClientId = victim.actualClientId,
            Anchor = anchorPosition,
            AnchorYaw = alignment.DollYawDegrees,
            Distance = anchorDistance,
            StartServerTime = ServerTimeNow
        };
        _serverExecutionStartTime = Time.time;
        _serverExecutionStartLow = ReplicatedLow;
        _serverStanceRamp.Clear();
        PublishServerExecution();
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = victim;
        targetPlayer = victim;
        movingTowardsTargetPlayer = false;
        FreezeServerAgentForExecution();
        CancelServerActionsForExecution();
        if (anchorChoice.BearingOffsetDegrees != 0f)
        {
            LogExecution(FormattableString.Invariant($"exec anchor {HushdollExecution.BearingOffsetLabel(anchorChoice.BearingOffsetDegrees)} #{serial} {kind} victim={victim.actualClientId} {anchorChoice.Describe()}"));
        }

        LogExecution(
            FormattableString.Invariant($"exec start #{serial} {kind} victim={victim.actualClientId} contact={contact.Kind} {contact.Describe()} ") +
            FormattableString.Invariant($"anchor=({anchorPosition.x:F2},{anchorPosition.y:F2},{anchorPosition.z:F2}) yaw={alignment.DollYawDegrees:F1} ") +
            FormattableString.Invariant($"dist={anchorDistance:F2} clamped={(anchorClamped ? 1 : 0)}"));
        return true;
    }

    /// <summary>
    /// Checks run in order, and the first failure's text is returned; null means the execution may
    /// start. Victim states come first, then the doll's own state: an execution already running,
    /// clawing, stunned, contact cooldown, and an agent that is off the navmesh.
    /// </summary>
    private string DescribeServerExecutionRefusal(GameNetcodeStuff.PlayerControllerB victim)
    {
        if (victim.isPlayerDead || !victim.isPlayerControlled)
        {
            return "victim not alive";
        }

        if (victim.inAnimationWithEnemy != null)
        {
            return "victim in an enemy animation";
        }

        if (victim.inSpecialInteractAnimation)
        {
            return "victim in a special interact";
        }

        if (victim.isClimbingLadder)
        {
            return "victim on a ladder";
        }

        if (victim.inTerminalMenu)
        {
            return "victim at the terminal";
        }

        if (ServerExecutionActive)
        {
            return "already executing";
        }

        if (_isClawing)
        {
            return "clawing";
        }

        if (stunNormalizedTimer > 0f)
        {
            return ExecutionAbortStunned;
        }

        if (Time.time < _nextContactTime)
        {
            return "cooldown";
        }

        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return "agent off navmesh";
        }

        return null;
    }

    /// <summary>
    /// Combines the line-of-sight mask, the door layers and, when StartOfRound exists, the players
    /// mask.
    /// </summary>
    private int ResolveExecutionAnchorMask()
    {
        int mask = ResolveLineOfSightMask() | PeekDoorLayerMask;
        if (StartOfRound.Instance != null)
        {
            mask |= StartOfRound.Instance.playersMask;
        }

        return mask;
    }

    /// <summary>
    /// Created lazily on first use and reused for every later anchor search.
    /// </summary>
    private CreepyDollAI.ServerExecutionAnchorProbe ServerAnchorProbe
    {
        get { return _serverAnchorProbe ?? (_serverAnchorProbe = new CreepyDollAI.ServerExecutionAnchorProbe(this)); }
    }

    /// <summary>
    /// Caches the refusal text under its VerdictKey. Repeated refusals with the same key return the
    /// same string instead of building a new one each time.
    /// </summary>
    private string ServerAnchorRefusal(in ExecutionAnchorChoice choice)
    {
        int key = choice.VerdictKey;
        if (_serverAnchorRefusal == null || key != _serverAnchorRefusalKey)
        {
            _serverAnchorRefusalKey = key;
            _serverAnchorRefusal = "anchor " + choice.Describe();
        }

        return _serverAnchorRefusal;
    }

    /// <summary>
    /// The state is written to the network variable only while the object is spawned and not
    /// despawning. Otherwise the change stays in the server's local copy.
    /// </summary>
    private void PublishServerExecution()
    {
        if (IsServer && IsSpawned && !_networkDespawning)
        {
            _networkExecution.Value = _serverExecution;
        }
    }

    /// <summary>
    /// Does nothing when the agent cannot be used, and then the frozen flag stays false, so the
    /// restore is also a no-op. Otherwise it saves isStopped, clears the path, stops the agent and
    /// detaches it from the transform, so something else can move the body during the execution.
    /// </summary>
    private void FreezeServerAgentForExecution()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        _serverExecutionAgentFrozen = true;
        _serverExecutionAgentWasStopped = agent.isStopped;
        agent.ResetPath();
        agent.isStopped = true;
        agent.updatePosition = false;
        agent.updateRotation = false;
    }

    /// <summary>
    /// The frozen flag is cleared before anything else, so a second call does nothing. Position
    /// updates are turned back on even when the agent is inactive, but the warp, the stop state and
    /// rotation are restored only when it is active.
    /// </summary>
    private void RestoreServerAgentAfterExecution()
    {
        if (!_serverExecutionAgentFrozen)
        {
            return;
        }

        _serverExecutionAgentFrozen = false;
        if (agent == null)
        {
            return;
        }

        agent.updatePosition = true;
        if (!agent.isActiveAndEnabled)
        {
            return;
        }

        // The agent has drifted with the transform the whole time it was frozen.
        agent.Warp(transform.position);
        if (agent.isOnNavMesh)
        {
            agent.isStopped = _serverExecutionAgentWasStopped;
        }

        // Rotation control is set from AgentDrivesBodyRotation rather than restored to its value
        // before the freeze.
        agent.updateRotation = AgentDrivesBodyRotation();
    }

    private void CancelServerActionsForExecution()
    {
        EndServerPeek(PeekAbort.Execution);
        StopSearchIfNeeded(false);
        EndServerInvestigation("execution started");
        ClearServerObservationTarget(clearHeadFocus: true);
        ClearServerDoorwayDuck();
        _serverPendingDetected = false;
    }

    /// <summary>
    /// Checks run in order: doll dead, doll stunned, victim gone (missing, disconnected, or neither
    /// controlled nor dead), victim dead before the kill moment, and finally run length reached. A
    /// victim who dies at or after KillSeconds does not abort the run, which continues until
    /// LengthSeconds and then finishes normally.
    /// </summary>
    private void TickServerExecution()
    {
        if (!IsServer || !ServerExecutionActive)
        {
            return;
        }

        if (isEnemyDead)
        {
            AbortServerExecution(ExecutionAbortCancel);
            return;
        }

        if (stunNormalizedTimer > 0f)
        {
            AbortServerExecution(ExecutionAbortStunned);
            return;
        }

        ExecutionKind kind = (ExecutionKind)_serverExecution.Kind;
        float clock = Time.time - _serverExecutionStartTime;
        GameNetcodeStuff.PlayerControllerB victim = FindPlayerByClientId(_serverExecution.VictimClientId);
        if (victim == null || victim.disconnectedMidGame || (!victim.isPlayerControlled && !victim.isPlayerDead))
        {
            AbortServerExecution(ExecutionAbortVictimGone);
            return;
        }

        if (victim.isPlayerDead && clock < HushdollExecution.KillSeconds(kind))
        {
            AbortServerExecution(ExecutionAbortVictimDead);
            return;
        }

        if (clock >= HushdollExecution.LengthSeconds(kind))
        {
            byte serial = _serverExecution.Serial;
            FinishServerExecution();
            LogExecution(FormattableString.Invariant($"exec end #{serial}"));
        }
    }

    private void AbortServerExecution(string reason)
    {
        if (!IsServer || !ServerExecutionActive)
        {
            return;
        }

        byte serial = _serverExecution.Serial;
        FinishServerExecution();
        LogExecution(FormattableString.Invariant($"exec abort #{serial} reason={reason}"));
    }

    /// <summary>
    /// Resets the state to Kind None but keeps the serial, so the next start increments from it.
    /// The victim id becomes ulong.MaxValue. It publishes the reset, starts the contact cooldown,
    /// clears the stance ramp and restores the agent. The doll's animation flags are cleared here
    /// only when no local presentation is running; otherwise they are left as they are.
    /// </summary>
    private void FinishServerExecution()
    {
        _serverExecution = new HushdollExecutionState
        {
            Serial = _serverExecution.Serial,
            VictimClientId = ulong.MaxValue
        };
        PublishServerExecution();
        _nextContactTime = Time.time + ContactCooldown;
        _serverStanceRamp.Clear();
        RestoreServerAgentAfterExecution();
        if (!_localExecutionPresenting)
        {
            inSpecialAnimation = false;
            inSpecialAnimationWithPlayer = null;
        }
    }

    /// <summary>
    /// First releases local playback if the state has gone inactive or now carries a different
    /// serial. A new presentation then begins when the state is active and either this is the first
    /// tick or the serial differs from the last one begun. On a client's first tick the start is
    /// treated as a late join. For example, a client that joins mid-run begins with the elapsed
    /// time taken from the server clock.
    /// </summary>
    private void TickExecutionPresentation()
    {
        HushdollExecutionState state = CurrentExecution;
        bool active = state.Kind != (byte)ExecutionKind.None;
        if (_localExecutionPresenting)
        {
            if (!active || state.Serial != _localExecution.Serial)
            {
                ReleaseLocalExecution(ClassifyLocalExecutionRelease());
            }
        }

        if (active && !_localExecutionPresenting && (!_localExecutionPrimed || state.Serial != _localExecutionSerial))
        {
            BeginLocalExecution(in state, lateJoin: !_localExecutionPrimed && !IsServer);
        }

        _localExecutionPrimed = true;
        if (_localExecutionPresenting)
        {
            TickLocalExecution();
        }
    }

    /// <summary>
    /// The serial is recorded before the early return, so an execution that is already over is not
    /// retried on every tick. Elapsed time is nonzero only for late joins. The kill sound is marked
    /// as played when that point has already passed. The victim's flags are set only for a living
    /// victim, and _localExecutionVictimFlagsSet records whether they were set here.
    /// </summary>
    private void BeginLocalExecution(in HushdollExecutionState state, bool lateJoin)
    {
        _localExecutionSerial = state.Serial;
        ExecutionKind kind = (ExecutionKind)state.Kind;
        float duration = HushdollExecution.LengthSeconds(kind);
        float elapsed = lateJoin ? Mathf.Max(0f, (float)(ServerTimeNow - state.StartServerTime)) : 0f;
        // Already over (slow loader): starting one would only replay the end.
        if (duration <= 0f || elapsed >= duration)
        {
            return;
        }

        GameNetcodeStuff.PlayerControllerB victim = FindPlayerByClientId(state.VictimClientId);
        _localExecution = state;
        _localExecutionAlignment = ReplicatedExecutionAlignment(in state);
        _localExecutionPresentedAnchor = state.Anchor;
        _localExecutionVictimPeerAnchor = false;
        _localExecutionVictim = victim;
        _localExecutionPresenting = true;
        _localExecutionLateJoin = lateJoin;
        _localExecutionSnapPending = lateJoin;
        _localExecutionAnimatorPending = true;
        _localExecutionKillSoundPlayed = elapsed >= HushdollExecution.KillSeconds(kind);
        _localExecutionClockStart = Time.time - elapsed;
        _localExecutionNextGazeSample = 0f;
        _localExecutionHasFocusPoint = false;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = victim;
        _localExecutionVictimFlagsSet = victim != null && !victim.isPlayerDead;
        if (_localExecutionVictimFlagsSet)
        {
            victim.inSpecialInteractAnimation = true;
            victim.inAnimationWithEnemy = this;
        }

        BeginLocalVictimHold(victim);
    }
}
