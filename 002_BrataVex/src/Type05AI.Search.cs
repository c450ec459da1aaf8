/*
 * Drives two linked behaviours of the robot: a video projected through a spot light from its
 * scanner, and the search that walks to a point and inspects it. UpdateScan compares the shared
 * State with the scan key kept in _scan and starts, keeps or stops a VideoPlayer on the light. The
 * player then moves through Preparing, Seeking and Playing inside its callbacks, and each step
 * re-checks the scan against server time. Search starts in BeginSearch and is advanced by
 * StepSearch according to the hunt stage and the current SearchAct. Each walk ends in
 * SearchWalkEnded, which chooses an inspection, a watch step or a lead. StartInspect can schedule
 * a search scan inside the state it writes, so the two halves meet there.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Random = System.Random;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Runs every tick and brings the local projection in line with the shared state. A running
    /// scan is kept only while the state still names the same key and a movie time can be computed;
    /// in any other case it is stopped first. A new one can then begin on the same tick.
    /// </summary>
    private void UpdateScan()
    {
        // Every later step reads or writes the light or the player attached to it, so nothing can
        // run without the light.
        if (_scanLight == null)
        {
            return;
        }

        var state = State;
        // Idle exit: nothing is playing and the state asks for no scan mode.
        if (_scanStage == ScanStage.None && Type05ScanPlan.Mode(state) == Type05ScanMode.None)
        {
            return;
        }

        var now = ServerNow;
        var spawned = IsSpawned;
        var movieReady = Type05ScanPlan.MovieTime(state, spawned, now, out var movieTime);
        var same = Type05ScanPlan.SameScan(state, _scan);
        if (_scanStage != ScanStage.None)
        {
            if (same && movieReady)
            {
                // Same scan, movie time ready: only the time and the aim are refreshed.
                ShowScan(state, now, movieTime);
                return;
            }
            // Reached when the key changed or movie time is no longer available. EndReason turns
            // the state into the reason that gets logged.
            StopScan(Type05ScanPlan.EndReason(state, spawned, now, _scan), now);
        }
        // A key already held in _scan is never begun a second time, so a scan stopped early stays
        // dark until the state carries a different key. Ahead returning true also leaves _scan
        // unchanged, and the key is checked again on a later tick.
        if (same || Type05ScanPlan.Ahead(state, spawned, now))
        {
            return;
        }
        // The key is stored even when movie time is not ready. From then on SameScan matches it
        // and the return above skips it.
        _scan = Type05ScanPlan.Key(state);
        if (movieReady)
        {
            BeginScan(state, now, movieTime);
        }
    }

    /// <summary>
    /// Attaches a new VideoPlayer to the light's game object that renders into _scanTexture.
    /// Preparation runs asynchronously and OnScanPrepared continues it. The light's colour, cone
    /// and range depend on whether this is a search scan.
    /// </summary>
    private void BeginScan(in Type05State state, double now, double movieTime)
    {
        _scanPlayer = _scanLight.gameObject.AddComponent<VideoPlayer>();
        _scanPlayer.playOnAwake = false;
        _scanPlayer.source = VideoSource.VideoClip;
        // Movie numbers count from 1, so movie 1 plays _scanClips[0].
        _scanPlayer.clip = _scanClips[_scan.Movie - 1];
        _scanPlayer.renderMode = VideoRenderMode.RenderTexture;
        _scanPlayer.targetTexture = _scanTexture;
        _scanPlayer.audioOutputMode = VideoAudioOutputMode.None;
        _scanPlayer.isLooping = false;
        _scanPlayer.skipOnDrop = true;
        _scanPlayer.waitForFirstFrame = true;
        _scanPlayer.sendFrameReadyEvents = true;
        // External time makes the player follow externalReferenceTime, which ShowScan writes every
        // tick once preparation is over. This keeps playback tied to server time.
        _scanPlayer.timeReference = VideoTimeReference.ExternalTime;
        _scanPlayer.aspectRatio = VideoAspectRatio.Stretch;
        // StopScan detaches all four handlers before destroying the player.
        _scanPlayer.prepareCompleted += OnScanPrepared;
        _scanPlayer.seekCompleted += OnScanSeeked;
        _scanPlayer.frameReady += OnScanFrame;
        _scanPlayer.errorReceived += OnScanError;
        var search = _scan.Mode == Type05ScanMode.Search;
        var colour = search ? SearchScanColor : ScanColor;
        _scanLight.color = colour;
        _scanLightData.SetColor(colour, -1f);
        // Search scans use a 90° cone and SearchRangeMetres. Other modes use 120° and RangeMetres.
        _scanLightData.SetSpotAngle(search ? 90f : 120f, 0f);
        _scanLightData.SetRange(search
            ? Type05ScanPlan.SearchRangeMetres
            : Type05ScanPlan.RangeMetres);
        // Brightness is scaled to lumens: a brightness of 0.5 gives 500 lm.
        _scanLightData.SetIntensity(state.ScanBrightness * 1000f, LightUnit.Lumen);
        // -1 marks that no frame has been decoded yet. InStep receives this value until
        // OnScanFrame stores a real index.
        _scanFrame = -1;
        _scanCookieUpdates = 0;
        _scanVisibleLogged = false;
        // Starts at the number of samples already due at the current movie time, so ShowScan logs
        // only samples that fall due later.
        _scanSamples = Type05ScanPlan.SamplesDue(movieTime);
        _scanStage = ScanStage.Preparing;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] scan begin robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} movie {_scan.Movie} aim ({state.LookX:F3}, {state.LookY:F3}, {state.LookZ:F3}) origin scanner brightness {state.ScanBrightness:F3}"));
        _scanPlayer.Prepare();
    }

    /// <summary>
    /// Per-tick refresh of a running scan: playback time, aim, light on or off, and throttled
    /// diagnostics.
    /// </summary>
    private void ShowScan(in Type05State state, double now, double movieTime)
    {
        // During Preparing the decoder cannot take a time yet. OnScanPrepared sets it when
        // preparation completes.
        if (_scanStage != ScanStage.Preparing)
        {
            _scanPlayer.externalReferenceTime = movieTime;
        }

        // Aims from the scanner toward the state's look point. A squared length under 0.000001
        // (closer than 1 mm) has no usable direction for LookRotation, so the rotation is left
        // alone and the light stays off.
        var toward = new Vector3(state.LookX, state.LookY, state.LookZ) - _scanner.position;
        var visible = toward.sqrMagnitude >= 0.000001f;
        if (visible)
        {
            _scanLight.transform.rotation = Quaternion.LookRotation(toward, transform.up);
        }

        // The light shows only when it is aimed and InStep accepts the last decoded frame for this
        // movie time. This keeps a stale or blank texture from being projected.
        var active = visible && Type05ScanPlan.InStep(_scanFrame, movieTime);
        // Enabled is written only when it changes.
        if (_scanLight.enabled != active)
        {
            _scanLight.enabled = active;
        }
        var desired = Type05ScanPlan.Frame(movieTime);
        // The visible line is logged at most once per scan; BeginScan clears the flag.
        if (active && !_scanVisibleLogged)
        {
            _scanVisibleLogged = true;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] scan visible robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} desired frame {desired} actual frame {_scanFrame} video time {_scanPlayer.time:F6}"));
        }
        var due = Type05ScanPlan.SamplesDue(movieTime);
        // Sampling raises _scanSamples to the current due count, so each new count produces one
        // log line. The error field is video time minus wanted movie time.
        if (due > _scanSamples)
        {
            _scanSamples = due;
            var lighted = _lamp != null && _lamp.enabled;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] scan sample robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} movie {_scan.Movie} desired frame {desired} actual frame {_scanFrame} error {_scanPlayer.time - movieTime:F6} cookie updates {_scanCookieUpdates} aim ({state.LookX:F3}, {state.LookY:F3}, {state.LookZ:F3}) lamp {(lighted ? "on" : "off")}"));
        }
    }

    /// <summary>
    /// Can be called more than once: after the first call the stage is None and later calls return
    /// at once. _scan is kept, so UpdateScan goes on treating that key as already handled.
    /// </summary>
    private void StopScan(string reason, double now)
    {
        if (_scanStage == ScanStage.None)
        {
            return;
        }
        // The stage is cleared before Stop and Destroy. A callback that still arrives then fails
        // its stage test and returns.
        _scanStage = ScanStage.None;
        if (_scanLight != null)
        {
            _scanLight.enabled = false;
        }
        var player = _scanPlayer;
        if (player != null)
        {
            player.prepareCompleted -= OnScanPrepared;
            player.seekCompleted -= OnScanSeeked;
            player.frameReady -= OnScanFrame;
            player.errorReceived -= OnScanError;
            player.Stop();
            // Clears the player's target before destroying it. The render texture is released and
            // destroyed only in DisposeScan.
            player.targetTexture = null;
            UnityEngine.Object.Destroy(player);
        }
        _scanPlayer = null;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] scan off robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {now - _scan.Start:F3} reason {reason}"));
    }

    /// <summary>
    /// Ignores calls from a player that has been replaced, and calls outside Preparing. Preparation
    /// takes time, so the scan is checked again against the current state before seeking.
    /// </summary>
    private void OnScanPrepared(VideoPlayer source)
    {
        if (source != _scanPlayer || _scanStage != ScanStage.Preparing)
        {
            return;
        }
        var now = ServerNow;
        if (!ScanProceeds(now, out var movieTime))
        {
            ExpireScan("prepare", now);
            return;
        }
        var canSeek = source.canSetTime;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] scan prepared robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} canSeek {Flag(canSeek)}"));
        // Without seeking, playback cannot line up with server time, so the scan fails instead of
        // playing from the start.
        if (!canSeek)
        {
            FailScan("seek", "the decoder cannot set its time", now);
            return;
        }
        _scanStage = ScanStage.Seeking;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] scan seek robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} requested {movieTime:F6}"));
        // Seeks to the current movie time and sets the external clock to the same value before
        // Play, so playback starts at the right point. The stage becomes Seeking and OnScanSeeked
        // moves it to Playing.
        source.time = movieTime;
        source.externalReferenceTime = movieTime;
        source.Play();
    }

    /// <summary>
    /// The last step of the start sequence; it moves to Playing only while the scan still proceeds.
    /// </summary>
    private void OnScanSeeked(VideoPlayer source)
    {
        if (source != _scanPlayer || _scanStage != ScanStage.Seeking)
        {
            return;
        }
        var now = ServerNow;
        if (!ScanProceeds(now, out _))
        {
            ExpireScan("seek", now);
            return;
        }
        _scanStage = ScanStage.Playing;
    }

    /// <summary>
    /// Frames are accepted while Seeking as well as Playing, since a frame can arrive before the
    /// seek callback.
    /// </summary>
    private void OnScanFrame(VideoPlayer source, long frameIdx)
    {
        if (source != _scanPlayer || _scanStage is not (ScanStage.Seeking or ScanStage.Playing))
        {
            return;
        }
        var now = ServerNow;
        if (!ScanProceeds(now, out _))
        {
            ExpireScan("frame", now);
            return;
        }
        // Marks the render texture as changed so the light's cookie picks up the new frame. The
        // counter feeds the "cookie updates" field of the sample log.
        _scanTexture.IncrementUpdateCount();
        _scanCookieUpdates++;
        // Stored for InStep in ShowScan, which decides from it whether the light may show.
        _scanFrame = frameIdx;
    }

    /// <summary>
    /// A decoder error in any active stage ends the scan with reason "failure".
    /// </summary>
    private void OnScanError(VideoPlayer source, string message)
    {
        if (source != _scanPlayer || _scanStage == ScanStage.None)
        {
            return;
        }
        FailScan("decode", message, ServerNow);
    }

    /// <summary>
    /// Reads a fresh State and asks Proceeds whether the running key still applies; on success it
    /// also returns the movie time.
    /// </summary>
    private bool ScanProceeds(double now, out double movieTime)
    {
        var state = State;
        return Type05ScanPlan.Proceeds(state, IsSpawned, now, _scan, out movieTime);
    }

    /// <summary>
    /// Used when a callback finds its scan outdated. It logs which stage saw this, then stops with
    /// the reason derived from the current state.
    /// </summary>
    private void ExpireScan(string stage, double now)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] scan expired robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {now - _scan.Start:F3} stage {stage}"));
        var state = State;
        StopScan(Type05ScanPlan.EndReason(state, IsSpawned, now, _scan), now);
    }

    private void FailScan(string stage, string detail, double now)
    {
        LogScanFailure(_scan, stage, detail);
        StopScan("failure", now);
    }

    private void LogScanFailure(in Type05ScanKey scan, string stage, string detail)
    {
        Plugin.Log.LogWarning(FormattableString.Invariant(
            $"[Type05] scan failure robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(scan.Mode)} start {scan.Start:R} stage {stage} detail {detail}"));
    }

    /// <summary>
    /// Full teardown: any running scan is stopped, then the light object and the render texture are
    /// destroyed and every reference is cleared. _scan is reset to default so an old key cannot
    /// match a later scan.
    /// </summary>
    private void DisposeScan(string reason)
    {
        // Captured before StopScan, which sets _scanPlayer to null.
        var wasActive = _scanPlayer != null;
        if (_scanStage != ScanStage.None)
        {
            StopScan(reason, ServerNow);
        }
        var hadLight = _scanLight != null;
        if (hadLight)
        {
            // The cookie reference is cleared before the light's object is destroyed.
            _scanLight.cookie = null;
            UnityEngine.Object.Destroy(_scanLight.gameObject);
        }
        var hadTexture = _scanTexture != null;
        if (hadTexture)
        {
            // Release frees the texture's GPU memory before the object itself is destroyed.
            _scanTexture.Release();
            UnityEngine.Object.Destroy(_scanTexture);
        }
        _scanner = null;
        _scanLight = null;
        _scanLightData = null;
        _scanTexture = null;
        _scan = default;
        // The log is written only when something was actually torn down.
        if (wasActive || hadTexture || hadLight)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] scan disposed robot {NetworkObjectId} player stopped {Flag(wasActive)} callbacks detached {Flag(wasActive)} render texture released {Flag(hadTexture)} light destroyed {Flag(hadLight)}"));
        }
    }

    /// <summary>
    /// Entry point for a real clue. It uses the configured search length for the first leg.
    /// </summary>
    private void BeginSearch(int slot, ulong clientId, Vector3 point, string reason,
        bool afterHunt, double clipNow)
    {
        BeginSearch(slot, clientId, point, reason, afterHunt, clipNow,
            Type05SearchSource.Real, Plugin.ModConfig.SearchSeconds.Value);
    }

    /// <summary>
    /// Starts a search, or hands the clue on to SearchClue when the robot is already searching. A
    /// fresh search resets the hunt, the door pause, the current action and the plan, leaves chase,
    /// writes the Searching phase and stops the robot. StepSearch then takes over.
    /// </summary>
    private void BeginSearch(int slot, ulong clientId, Vector3 point, string reason,
        bool afterHunt, double clipNow, Type05SearchSource source, float firstSeconds)
    {
        // Slot -1 marks a clue that does not reset feedback.
        var resetsFeedback = slot != -1;
        if (State.SensePhase == Type05SensePhase.Searching)
        {
            SearchClue(reason, slot, resetsFeedback, clientId, ToPoint(point), clipNow);
            return;
        }
        var ruleNow = RuleNow;
        var config = Plugin.ModConfig;
        // A listen pause happens only after a hunt and when the personality settings allow it. Its
        // length depends on the configured seconds and Temper(); in every other case it is 0.
        var listen = afterHunt
                     && Type05HuntMind.ListenAllowed(config.Personality.Value,
                         config.PersonalityListening.Value)
            ? Type05Personality.ListenSeconds(config.PersonalityListenSeconds.Value, Temper())
            : 0f;
        var tactics = config.SearchTactics.Value;
        // The configured length is kept here for the one-time restart in SearchWalkEnded.
        // firstSeconds sets only the first leg.
        _searchSeconds = config.SearchSeconds.Value;
        _searchClientId = clientId;
        _searchTrailOwner = TrailOwner(clientId);
        _searchSource = source;
        // A search from any source other than Real restarts its timer with the full search length
        // when the first point is reached; see SearchWalkEnded.
        _searchRestartDue = source != Type05SearchSource.Real;
        _hunt.BeginSearch(ToPoint(point), ruleNow, firstSeconds, listen, afterHunt,
            tactics);
        _searchPause.Reset(Type05DoorRules.ClampWorkSeconds(config.DoorWorkSeconds.Value));
        ResetSearchAction();
        _searchHasGoal = false;
        // The plan is cleared here; it is filled only when tactics are on, in PlanSearch below.
        _plan.Begin();
        _senses.EndChase();
        _senses.Searching = true;
        if (listen <= 0f)
        {
            // No listen: the head turns toward the point while the walk starts.
            _senseLook = SearchLook(point);
            _senseHasLook = true;
        }
        else
        {
            // Listening: first look toward the heard direction, if one is known.
            _senseHasLook = _hunt.TryListenDirection(ToPoint(transform.position),
                ToPoint(point), 0.1f, out var yaw, out var headUp);
            if (_senseHasLook)
            {
                _senseLook = FlightLook(yaw, headUp);
            }
        }
        // Marks the look as written now.
        _lastLookWrite = ruleNow;
        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Searching,
            -1, 0));
        Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Type05] search begin robot {NetworkObjectId} at {ruleNow:F3} ({reason}): " +
            $"point ({point.x:F2}, {point.y:F2}, {point.z:F2}), until {_hunt.Until:F3}, " +
            $"after a hunt {Flag(afterHunt)}, trail points {_hunt.TrailCount}, " +
            $"tactics {Flag(tactics)}"));
        if (tactics)
        {
            PlanSearch(ruleNow);
        }
        if (listen > 0f)
        {
            LogListen("begin", reason, ruleNow);
        }
        // The robot halts standing. Walking starts later from StepSearch.
        StopForSense(SenseNext.Stand, reason, clipNow);
    }

    /// <summary>
    /// Builds leads around the search point, logs how many of each kind were produced, then logs
    /// every rejected lead with its rejection reason.
    /// </summary>
    private void PlanSearch(double ruleNow)
    {
        var origin = _hunt.SearchPoint;
        var search = SearchInput(origin, ruleNow);
        _plan.Plan(search);
        Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Type05] search plan robot {NetworkObjectId} at {ruleNow:F3} origin ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}) " +
            $"flank {_plan.KindCount(Type05LeadKind.Flank)} intercept {_plan.KindCount(Type05LeadKind.Intercept)} " +
            $"branch {_plan.KindCount(Type05LeadKind.Branch)} predict {_plan.KindCount(Type05LeadKind.Prediction)} " +
            $"hiding {_plan.KindCount(Type05LeadKind.HidingArea)} cover {_plan.KindCount(Type05LeadKind.PropCover)} " +
            $"spot {_plan.KindCount(Type05LeadKind.HidingSpot)} adjacent {_plan.KindCount(Type05LeadKind.Adjacent)} " +
            $"considered {_plan.ConsideredCount} admitted {_plan.AdmittedCount}"));
        for (var index = 0; index < _plan.ConsideredCount; index++)
        {
            var lead = _plan.GetConsidered(index);
            if (!lead.Admitted)
            {
                LogLead(lead, lead.Reject, 0f, ruleNow);
            }
        }
    }

    /// <summary>
    /// Snapshot of the robot's position, eye and horizontal facing, the search deadline and the
    /// relevant config, as the plan expects it. The plan, watch steps and inspection memory each
    /// take one of these.
    /// </summary>
    private Type05SearchInput SearchInput(Type05Point origin, double ruleNow)
    {
        var config = Plugin.ModConfig;
        var forward = transform.forward;
        return new Type05SearchInput
        {
            Origin = origin,
            Robot = ToPoint(transform.position),
            Eye = ToPoint(SightEye.position),
            ForwardX = forward.x,
            ForwardZ = forward.z,
            Now = ruleNow,
            SearchUntil = _hunt.Until,
            WalkSpeed = config.WalkSpeed.Value,
            HuntSpeed = config.HuntSpeed.Value,
            TargetClientId = _searchClientId,
            InvestigationMemory = config.InvestigationMemory.Value,
            PredictiveSearch = config.PredictiveSearch.Value,
            HidingMemory = config.HidingMemory.Value,
            SearchMemory = config.SearchMemory.Value,
            PersonalityLearning =
                PersonalityPart(
                    config.PersonalityLearning.Value)
        };
    }

    /// <summary>
    /// Ends the search once the hunt's deadline has passed, whatever step is under way.
    /// </summary>
    private void UpdateSearch(double ruleNow, double clipNow)
    {
        if (_hunt.SearchExpired(ruleNow))
        {
            EndSearch("deadline", clipNow);
        }
    }

    /// <summary>
    /// Advances the search once. A failed cut comes first, then the hunt stage, and the current
    /// action only while the stage is none of Listen, Travel or Clear.
    /// </summary>
    private void StepSearch(double clipNow)
    {
        var ruleNow = RuleNow;
        if (_searchCut == SearchCut.Failed)
        {
            // A validated cut that would not start should not retry this
            // generation until another action or segment supplies new facts.
            _searchCut = SearchCut.None;
            // Lead and fallback goals are dropped so that a new goal is chosen. A travel goal is
            // the search point itself and is kept.
            if (_searchWalk is SearchWalk.Lead or SearchWalk.Fallback)
            {
                _searchHasGoal = false;
            }
            // Treated exactly like a walk that found no route.
            SearchWalkEnded("route none", clipNow);
            return;
        }
        switch (_hunt.Stage)
        {
            case Type05SearchStage.Listen:
                if (!_hunt.ListenDone(ruleNow))
                {
                    return;
                }
                _hunt.EndListen();
                LogListen("end", "done", ruleNow);
                // After the listen the head settles on the point while the
                // walk to it already runs.
                LookAtSearchPoint(ruleNow);
                return;
            case Type05SearchStage.Travel:
                // Travel starts the walk toward the search point.
                StartSearchWalk(clipNow);
                return;
            case Type05SearchStage.Clear:
                if (_hunt.Cleared(ruleNow))
                {
                    EndSearch("cleared", clipNow);
                }
                return;
            default:
                StepSearchAct(clipNow, ruleNow);
                return;
        }
    }

    /// <summary>
    /// Acts on the current SearchAct. Inspect compares against the clip clock, while the hold and
    /// pause states compare _searchActEnd or WatchUntil with the rule clock, so _searchActEnd
    /// carries a different clock depending on the act.
    /// </summary>
    private void StepSearchAct(double clipNow, double ruleNow)
    {
        switch (_searchAct)
        {
            case SearchAct.Inspect:
                PlayDueScanCue(clipNow);
                if (clipNow >= _searchActEnd)
                {
                    EndInspect();
                }
                return;
            case SearchAct.FocusTurn:
                InspectFocus(clipNow);
                return;
            case SearchAct.FocusHold:
                if (ruleNow >= _searchActEnd)
                {
                    LeadInspected(clipNow);
                }
                return;
            case SearchAct.WatchTurn:
                // The watch turn needs no wait of its own; it becomes a hold on the next step.
                _searchAct = SearchAct.WatchHold;
                return;
            case SearchAct.WatchHold:
                if (ruleNow >= _plan.WatchUntil)
                {
                    StepRanked(clipNow);
                }
                return;
            case SearchAct.PauseTurn:
                _searchAct = SearchAct.Pause;
                // A 0.3 s pause on the rule clock, then StepRanked picks the next lead.
                _searchActEnd = ruleNow + 0.3;
                return;
            case SearchAct.Pause:
                if (ruleNow >= _searchActEnd)
                {
                    StepRanked(clipNow);
                }
                return;
            default:
                StepRanked(clipNow);
                return;
        }
    }

    /// <summary>
    /// Plans the walk to the search point. There are three outcomes: a full route walks, a partial
    /// or missing route tries a cut, and otherwise the walk ends at once. Inside the radius no
    /// route is requested and the walk ends with success (null), so SearchReached(true) follows.
    /// </summary>
    private void StartSearchWalk(double clipNow)
    {
        _searchCut = SearchCut.None;
        var point = ToVector(_hunt.SearchPoint);
        var distance = Vector3.Distance(transform.position, point);
        // Arrival radius; the same value is later passed on as the walk radius.
        var radius = Type05BodyTuning.Metres(39.37008f);
        var arrived = distance <= radius;
        // PathInvalid here only stands for "no route needed"; the log reports it as arrived.
        var status = arrived ? NavMeshPathStatus.PathInvalid : RouteSearch(point);
        var started = status == NavMeshPathStatus.PathComplete;
        Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Type05] search walk robot {NetworkObjectId} at {RuleNow:F3}: point ({point.x:F2}, {point.y:F2}, {point.z:F2}) " +
            $"{distance:F2} m away, route {(arrived ? "arrived" : started ? "complete" : status == NavMeshPathStatus.PathPartial ? "partial" : "none")}"));
        if (started)
        {
            // NaN until means a travel walk has no time limit of its own.
            GoSearch(SearchWalk.Travel, point, radius, double.NaN, clipNow);
        }
        else if (CutTowardSearch(SearchWalk.Travel, point, radius, double.NaN, status,
                     false, clipNow))
        {
        }
        else
        {
            // The walk is aimed without moving so that SearchWalkEnded sees a Travel walk and
            // handles it as arrived or as failed.
            AimSearchWalk(SearchWalk.Travel, point, radius, double.NaN);
            SearchWalkEnded(arrived ? null : "route none", clipNow);
        }
    }

    private NavMeshPathStatus RouteSearch(Vector3 point)
    {
        return RouteTo(SearchGoal(point));
    }

    /// <summary>
    /// Starts a search walk: it aims, looks at the goal, sets walk speed and the walk clip, and
    /// begins turning toward the leg heading.
    /// </summary>
    private void GoSearch(SearchWalk kind, Vector3 goal, float radius, double until,
        double clipNow)
    {
        AimSearchWalk(kind, goal, radius, until);
        _senseLook = SearchLook(goal);
        _senseHasLook = true;
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _legClip = Type05Clip.Walk;
        _senseMove = SenseMove.Search;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Each new walk takes a new action generation from the hunt. Checks made with an older
    /// generation then no longer match.
    /// </summary>
    private void AimSearchWalk(SearchWalk kind, Vector3 goal, float radius,
        double until)
    {
        _searchAct = SearchAct.None;
        _searchWalk = kind;
        _searchWalkGoal = goal;
        _searchWalkRadius = radius;
        _searchWalkUntil = until;
        _searchGeneration = _hunt.NextAction();
    }

    /// <summary>
    /// Snaps the point onto the nav mesh within the snap distance. If no nav mesh point lies that
    /// close, the raw point is used.
    /// </summary>
    private Vector3 SearchGoal(Vector3 point)
    {
        return NavMesh.SamplePosition(point, out var sample,
            Type05BodyTuning.Metres(NodeSnapUnits), agent.areaMask)
            ? sample.position
            : point;
    }

    /// <summary>
    /// Reaching the radius counts as success (null end). Otherwise normal walking continues.
    /// </summary>
    private void UpdateSearchWalk()
    {
        if (Vector3.Distance(transform.position, _searchWalkGoal)
            <= _searchWalkRadius)
        {
            EndWalk(null);
            return;
        }
        UpdateWalk();
    }

    /// <summary>
    /// Central handler for every search walk end; a null end means success. Any other end is first
    /// stored as a failed approach. The walk kind then decides: travel inspects the point, watch
    /// either turns or holds, and every other kind inspects the lead on success or stands.
    /// </summary>
    private void SearchWalkEnded(string end, double clipNow)
    {
        var ruleNow = RuleNow;
        if (end != null)
        {
            FailedApproach(end, ruleNow);
        }
        switch (_searchWalk)
        {
            case SearchWalk.Travel:
                // Reports whether the point was actually reached.
                _hunt.SearchReached(end == null);
                // One-time restart for searches from a source other than Real; the flag is cleared
                // so it cannot repeat.
                if (_searchRestartDue)
                {
                    _searchRestartDue = false;
                    _hunt.RestartSearch(ruleNow, _searchSeconds);
                }
                var scanEnabled = Plugin.ModConfig.Scan.Value;
                // Lidar is projected only when the scan is enabled and no scan is already playing.
                var lidar = scanEnabled && !ScanActive(clipNow);
                var reason = LidarReason(true, lidar, scanEnabled, true);
                // Arriving at the trail point: survey it.
                StartInspect(SearchInspect.Initial, AheadLook(), lidar, true,
                    end == null ? reason : "approach failed (" + end + "), " + reason,
                    clipNow);
                return;
            case SearchWalk.Watch:
                // Only a walk that arrived asks the plan for a watch step; a failed one gets None.
                var step = end == null
                    ? _plan.WatchStep(SearchInput(StepOrigin(), ruleNow))
                    : Type05WatchStep.None;
                if (step == Type05WatchStep.Turn)
                {
                    StepWatch(step, clipNow);
                    return;
                }
                // Holds only while the plan is still watching. Otherwise the act is cleared and
                // the next step picks a new lead.
                _searchAct = _plan.Watching ? SearchAct.WatchHold : SearchAct.None;
                StandForSense(clipNow);
                return;
            default:
                if (end == null)
                {
                    InspectLead(clipNow);
                    return;
                }
                StandForSense(clipNow);
                return;
        }
    }

    /// <summary>
    /// Stores the failed point in the plan's memory. The memory flag is true only with tactics and
    /// investigation memory both on. The third argument is true only for a lead walk cut by the
    /// deadline.
    /// </summary>
    private void FailedApproach(string end, double ruleNow)
    {
        var point = _searchWalkGoal;
        // The deadline cut is mission truncation, not a route proof.
        _plan.ApproachFailed(ToPoint(point),
            _hunt.Tactics && Plugin.ModConfig.InvestigationMemory.Value,
            _searchWalk == SearchWalk.Lead && end == "deadline", ruleNow);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search memory robot {NetworkObjectId} at {ruleNow:F3} point ({point.x:F2}, {point.y:F2}, {point.z:F2}) failed ({end}), {WalkText(_searchWalk)} walk"));
    }

    /// <summary>
    /// A lead that has a focus first turns toward it, and InspectFocus continues afterwards. A lead
    /// without a focus rolls whether to project lidar. If no lidar runs, the lead is logged, the
    /// robot stands, and the lead counts as inspected at once.
    /// </summary>
    private void InspectLead(double clipNow)
    {
        if (_searchLead.HasFocus)
        {
            // A directed lead turns straight toward the reported point first.
            var toFocus = ToVector(_searchLead.Focus);
            _senseLook = toFocus;
            _senseHasLook = true;
            TurnToward(toFocus);
            TurnSearch(SearchAct.FocusTurn, clipNow);
            return;
        }
        var config = Plugin.ModConfig;
        var lidarRoll = _random.NextDouble();
        var lidar = Type05SearchPlan.LidarRequested(false, lidarRoll);
        var lidarRuns = Type05SearchPlan.LidarRuns(lidar, config.Scan.Value,
            config.SearchLidar.Value, ScanActive(clipNow));
        var reason = FormattableString.Invariant(
            $"roll {lidarRoll:F2}, {LidarReason(lidar, lidarRuns, config.Scan.Value, config.SearchLidar.Value)}");
        if (lidarRuns)
        {
            StartInspect(SearchInspect.Lead, AheadLook(), true, true, reason, clipNow);
            return;
        }
        var now = RuleNow;
        LogInspect(SearchInspect.Lead, "none", now, now, lidar, false, reason, now);
        StandForSense(clipNow);
        LeadInspected(clipNow);
    }

    /// <summary>
    /// Runs after the focus turn. A lidar inspection plays toward the focus, or else the robot
    /// holds for 2 s on the rule clock. The new generation lets LeadInspected accept that hold when
    /// it ends.
    /// </summary>
    private void InspectFocus(double clipNow)
    {
        var config = Plugin.ModConfig;
        var lidarRuns = Type05SearchPlan.LidarRuns(true, config.Scan.Value,
            config.SearchLidar.Value, ScanActive(clipNow));
        var reason = LidarReason(true, lidarRuns, config.Scan.Value,
            config.SearchLidar.Value);
        if (lidarRuns)
        {
            StartInspect(SearchInspect.Focus, ToVector(_searchLead.Focus), true, true,
                reason, clipNow);
            return;
        }
        var now = RuleNow;
        _searchAct = SearchAct.FocusHold;
        _searchActEnd = now + 2d;
        _searchGeneration = _hunt.NextAction();
        LogInspect(SearchInspect.Focus, "none", now, _searchActEnd, true, false,
            reason, now);
    }

    /// <summary>
    /// Plays a randomly chosen inspect clip from the shown pose. With project set, it writes a
    /// search scan into the same state: a random movie and brightness, starting at a clip-dependent
    /// offset after start. It also arms the matching sound cue. Without projection the scan fields
    /// are zeroed.
    /// </summary>
    private void StartInspect(SearchInspect kind, Vector3 look, bool project,
        bool requested, string reason, double start)
    {
        var clip = Type05ClipPlan.PickInspect(_random);
        _senseLook = look;
        _senseHasLook = true;
        var pre = State;
        ShownPose(pre, start, out var pose, out var at);
        var next = Type05ClipPlan.BeginInspecting(pre, start, clip, pose, at);
        _scanCueDue = project;
        _scanCueSent = false;
        if (project)
        {
            _scanCueMovie = Type05ScanPlan.PickMovie(_random);
            _scanCueStart = start + Type05ScanPlan.SearchStartOffset(clip);
            next = Type05ClipPlan.WithSearchScan(next, _scanCueMovie,
                Plugin.ModConfig.SearchScanBrightness.Value, _scanCueStart);
        }
        else
        {
            next = Type05ClipPlan.WithSearchScan(next, 0, 0f, 0);
        }
        WritePhase(next);
        _searchInspect = kind;
        _searchAct = SearchAct.Inspect;
        // The act ends after the clip's full length, measured on the clip clock that Inspect is
        // checked against.
        _searchActEnd = start + Plugin.ClipLengths[(int)clip];
        _searchGeneration = _hunt.NextAction();
        _step = MotionStep.SenseStand;
        LogInspect(kind, Type05ClipPlan.StateName(clip), start, _searchActEnd, requested,
            project, reason, RuleNow);
    }

    /// <summary>
    /// Plays the scanner cue once, at or after its start. If more than 3.003 s have passed it is
    /// dropped: with a cue start of 10.0 and a clip time of 13.1, nothing plays.
    /// </summary>
    private void PlayDueScanCue(double clipNow)
    {
        if (!_scanCueDue || clipNow < _scanCueStart)
        {
            return;
        }
        _scanCueDue = false;
        if (clipNow >= _scanCueStart + 3.003)
        {
            // Missed by a network delay: a stale cue must not fire late.
            return;
        }
        _scanCueSent = true;
        PlayCueHost(Type05ScanPlan.CueName(_scanCueMovie), 1f, 1f,
            Type05CueGroup.Scanner, Type05FootSide.None);
    }

    /// <summary>
    /// Uses _searchActEnd as the timestamp, not the tick time, so idle begins where the clip ended.
    /// It clears the search scan from the state, then continues: a lead inspection moves to the
    /// next lead, while the initial inspection asks the hunt whether the point is done.
    /// </summary>
    private void EndInspect()
    {
        var end = _searchActEnd;
        _searchAct = SearchAct.None;
        _scanCueDue = false;
        _scanCueSent = false;
        var post = Type05ClipPlan.WithSearchScan(State, 0, 0f, 0);
        ShownPose(post, end, out var pose, out var at);
        WritePhase(Type05ClipPlan.BeginIdle(post, end, pose, at));
        if (_searchInspect != SearchInspect.Initial)
        {
            LeadInspected(end);
            return;
        }
        var ruleNow = RuleNow;
        // A false result means the hunt keeps the robot at this point, so nothing else happens
        // here.
        if (!_hunt.InspectDone(_searchGeneration, ruleNow, _random.NextDouble()))
        {
            return;
        }
        // A cleared area shows the clear animation. Otherwise a reached point is stored in memory
        // and the robot glances aside.
        if (_hunt.Stage == Type05SearchStage.Clear)
        {
            ShowClear(end);
        }
        else
        {
            if (_hunt.Arrived)
            {
                RecordInspection(_hunt.SearchPoint, ruleNow);
            }
            Glance(end);
        }
    }

    /// <summary>
    /// Skipped when a newer action has replaced this generation, so an outdated hold or clip does
    /// not advance the plan.
    /// </summary>
    private void LeadInspected(double start)
    {
        if (!_hunt.Current(_searchGeneration))
        {
            return;
        }
        _searchAct = SearchAct.None;
        RecordInspection(_searchLead.Point, RuleNow);
        StepRanked(start);
    }

    /// <summary>
    /// Stored only with tactics and investigation memory on. The plan counts sample points inside
    /// sight range as visible or blocked from this spot.
    /// </summary>
    private void RecordInspection(Type05Point point, double ruleNow)
    {
        if (!_hunt.Tactics || !Plugin.ModConfig.InvestigationMemory.Value)
        {
            return;
        }
        var input = SearchInput(point, ruleNow);
        var visibleSamples = _plan.RecordInspection(input, point, _sensesSettings.SightRange,
            out var blockedSamples);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search memory robot {NetworkObjectId} at {ruleNow:F3} visible samples {visibleSamples} blocked samples {blockedSamples}"));
    }

    /// <summary>
    /// Turns by a random 20 to 60 degrees to a random side. A roll of 0.5 gives 40°, to the left or
    /// right of the current yaw.
    /// </summary>
    private void Glance(double start)
    {
        var turn = 20f + (float)_random.NextDouble() * 40f;
        _wantedYaw = transform.eulerAngles.y + (_random.Next(2) == 0 ? -turn : turn);
        LookAlongWantedYaw();
        TurnSearch(SearchAct.GlanceTurn, start);
    }
}
