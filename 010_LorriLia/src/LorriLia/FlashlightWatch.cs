/*
 * Tracks each player's flashlight as a per-slot state that the host samples at most once a frame,
 * and records the moment a light switches on. Sample reads every counted player through ReadOn,
 * merges in the on state each client sent through HostReport, and detects rising edges. IsOn and
 * SwitchedOnThisTick only answer for slots that Sample has seen for the same client. IsLighting
 * and IsLookingAt combine that state with the eye distance, angle and line of sight from Measure.
 * On a client, LocalFrame reads the local player's light and sends each change through the toy.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LorriLia;

/// <summary>
/// Per-player flashlight state, sampled once a frame. A light counts as on when the held or
/// pocketed flashlight is in use, the helmet light is enabled, or the player's own client
/// reported it on. A switch-on is only recorded when the same light source stays in hand.
/// </summary>
internal static class FlashlightWatch
{
    /// <summary>
    /// A sample or local read more than this long after the previous one counts as stale. A
    /// switch-on older than this is no longer reported.
    /// </summary>
    private const float SwitchStaleSeconds = 1f;

    private static bool _localOn;
    private static bool _localReported;

    /// <summary>
    /// These arrays are indexed by playerClientId, capped at 32 slots. Occupant holds the
    /// actualClientId, so a slot reused by another client starts from a cleared state.
    /// </summary>
    private static readonly bool[] Seen = new bool[32];
    private static readonly ulong[] Occupant = new ulong[32];
    private static readonly float[] SampledAt = new float[32];
    private static readonly bool[] Reported = new bool[32];
    private static readonly bool[] On = new bool[32];
    private static readonly float[] SwitchedOnAt = new float[32];
    private static readonly int[] Source = new int[32];
    private static int _sampledFrame = -1;
    private static int _localFrame = -1;
    private static float _localReadAt = float.NegativeInfinity;

    internal static void Sample()
    {
        var frame = Time.frameCount;
        // Several callers in one frame share the first call's sample.
        if (frame == _sampledFrame)
        {
            return;
        }
        _sampledFrame = frame;

        var round = StartOfRound.Instance;
        var players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return;
        }

        var now = Time.time;
        for (var i = 0; i < players.Length && i < 32; i++)
        {
            var player = players[i];
            if (player == null)
            {
                continue;
            }
            var slot = (int)player.playerClientId;
            if (slot < 0 || slot >= 32)
            {
                continue;
            }
            if (!ToyZombieAI.IsCounted(player))
            {
                Clear(slot);
                continue;
            }
            if (Occupant[slot] != player.actualClientId)
            {
                Clear(slot);
                Occupant[slot] = player.actualClientId;
            }

            var on = ReadOn(player, out var source);
            // Example: slot last sampled at 10.0, now 11.5, so the sample is stale. The client's
            // report is dropped and no switch is recorded. A light that was already on when
            // sampling resumes is then not counted as switching on.
            var stale = !Seen[slot] || now - SampledAt[slot] > SwitchStaleSeconds;
            if (stale && Seen[slot])
            {
                Reported[slot] = false;
            }
            var lit = on || Reported[slot];
            if (stale)
            {
                Seen[slot] = true;
                SwitchedOnAt[slot] = float.NegativeInfinity;
            }
            else if (lit && !On[slot] && source == Source[slot])
            {
                SwitchedOnAt[slot] = now;
            }
            On[slot] = lit;
            Source[slot] = source;
            SampledAt[slot] = now;
        }
    }

    internal static bool IsOn(PlayerControllerB player)
    {
        // A slot that was never sampled, or that now belongs to another client, reads as off.
        var slot = SeenSlot(player);
        return slot >= 0 && On[slot];
    }

    /// <summary>
    /// True once per switch-on within the last second; |handledAt| keeps the switch already handled.
    /// </summary>
    internal static bool SwitchedOnThisTick(PlayerControllerB player, ref float handledAt)
    {
        var slot = SeenSlot(player);
        if (slot < 0)
        {
            return false;
        }
        var switchedAt = SwitchedOnAt[slot];
        // Example: switchedAt 5.0 and handledAt 5.0 returns false, so each switch is taken once.
        // At time 6.2 the same switch is also refused as older than a second.
        if (switchedAt <= handledAt || Time.time - switchedAt > SwitchStaleSeconds)
        {
            return false;
        }
        handledAt = switchedAt;
        return true;
    }

    internal static bool IsLighting(PlayerControllerB player, ToyZombieAI toy)
    {
        if (!Measure(player, toy, out var lineOfSight, out var distance, out var facingAngle))
        {
            return false;
        }
        return IsLighting(player, lineOfSight, distance, facingAngle);
    }

    internal static bool IsLookingAt(PlayerControllerB player, ToyZombieAI toy)
    {
        if (!Measure(player, toy, out var lineOfSight, out _, out var facingAngle))
        {
            return false;
        }
        return IsLookingAt(lineOfSight, facingAngle);
    }

    /// <summary>
    /// The beam range and angle come from config. The light state is checked last, after the
    /// cheaper geometric tests.
    /// </summary>
    internal static bool IsLighting(PlayerControllerB player, bool lineOfSight, float distance, float facingAngle)
    {
        var config = Plugin.ModConfig;
        return lineOfSight
            && distance <= config.FlashlightBeamRange.Value
            && facingAngle <= config.FlashlightBeamAngle.Value
            && IsOn(player);
    }

    internal static bool IsLookingAt(bool lineOfSight, float facingAngle)
    {
        return lineOfSight && facingAngle <= Plugin.ModConfig.LookAngle.Value;
    }

    /// <summary>Host: a player's own client reported its flashlight state.</summary>
    internal static void HostReport(PlayerControllerB player, bool on)
    {
        if (player == null)
        {
            return;
        }
        var slot = (int)player.playerClientId;
        if (slot < 0 || slot >= 32)
        {
            return;
        }
        // A report for a new occupant first clears the old client's state, so nothing carries over
        // from it.
        if (Occupant[slot] != player.actualClientId)
        {
            Clear(slot);
            Occupant[slot] = player.actualClientId;
        }
        Reported[slot] = on;
    }

    /// <summary>
    /// Client: reads the local player's light once a frame and reports a change through |toy|.
    /// </summary>
    internal static void LocalFrame(ToyZombieAI toy)
    {
        var frame = Time.frameCount;
        if (frame != _localFrame)
        {
            _localFrame = frame;
            var now = Time.time;
            // After a gap of over a second, the last sent state is forgotten, so the current state
            // is sent again.
            if (now - _localReadAt > SwitchStaleSeconds)
            {
                _localReported = false;
            }
            _localReadAt = now;
            var manager = GameNetworkManager.Instance;
            var local = manager != null ? manager.localPlayerController : null;
            _localOn = ToyZombieAI.IsCounted(local) && ReadOn(local, out _);
        }

        // While the toy is not spawned or has no kind, _localReported is left unchanged. The
        // change therefore stays pending and is sent on a later call.
        if (_localOn == _localReported || toy == null || !toy.IsSpawned || !toy.HasKind)
        {
            return;
        }
        _localReported = _localOn;
        toy.ReportLocalFlashlightSwitch(_localOn);
    }

    private static bool ReadOn(PlayerControllerB player, out int source)
    {
        var held = player.currentlyHeldObjectServer as FlashlightItem;
        var pocketed = player.pocketedFlashlight as FlashlightItem;
        // A pocketed flashlight only counts while it is held by this same player.
        if (pocketed != null && (!pocketed.isHeld || pocketed.playerHeldBy != player))
        {
            pocketed = null;
        }

        // Source is the held flashlight's id, else the pocketed one's, else 0. A helmet light
        // alone reports on with source 0.
        source = held != null ? held.GetInstanceID() : pocketed != null ? pocketed.GetInstanceID() : 0;
        if ((held != null && held.isBeingUsed) || (pocketed != null && pocketed.isBeingUsed))
        {
            return true;
        }
        return player.helmetLight != null && player.helmetLight.enabled;
    }

    private static bool Measure(
        PlayerControllerB player, ToyZombieAI toy, out bool lineOfSight, out float distance, out float facingAngle)
    {
        lineOfSight = false;
        distance = float.PositiveInfinity;
        // These failure values read as out of range, facing away and blocked.
        facingAngle = 180f;
        if (player == null || toy == null || !ToyZombieAI.IsCounted(player))
        {
            return false;
        }
        var toyEye = toy.EyePosition;
        ToyZombieAI.PlayerEye(player, out var eye, out var forward);
        distance = Vector3.Distance(toyEye, eye);
        // The angle is 0 when the player's forward points straight at the toy's eye.
        facingAngle = Vector3.Angle(forward, toyEye - eye);
        lineOfSight = ToyZombieAI.HostLineOfSight(toyEye, eye, toy.transform);
        return true;
    }

    private static int SeenSlot(PlayerControllerB player)
    {
        if (player == null)
        {
            return -1;
        }
        var slot = (int)player.playerClientId;
        // Seen must be set by a Sample for this same client, not only by a HostReport.
        if (slot < 0 || slot >= 32 || !Seen[slot] || Occupant[slot] != player.actualClientId)
        {
            return -1;
        }
        return slot;
    }

    /// <summary>
    /// Occupant and Source are kept. Seen false makes the next Sample treat the slot as stale.
    /// </summary>
    private static void Clear(int slot)
    {
        Seen[slot] = false;
        Reported[slot] = false;
        On[slot] = false;
        SwitchedOnAt[slot] = float.NegativeInfinity;
    }
}
