/*
 * Tracks a haunted player's exhaustion in thousandths of a point, capped at 100 points. When it
 * fills during Haunting, it asks the haunt to begin an exhaustion kill. Advance banks elapsed time
 * and runs Think in fixed 0.075 s steps, which count down cooldowns, roll random whispers and
 * scare flashes, and every 2 s drain a pool of 100 whose 30-point drops add gain. A changed phase
 * or target seen between calls resets the state. BoiledOneExhaustionRules adds helpers for
 * teammate range and a fear level from fired events.
 */
using System;
using GameNetcodeStuff;

namespace RalraTec;

internal sealed class BoiledOneExhaustionModel
{
    private const int ThousandthsPerPoint = 1000;
    private const int FullThousandths = 100000;
    private readonly Random _random;
    /// <summary>
    /// Integer thousandths keep repeated gains exact; FullThousandths (100000) is 100 points.
    /// </summary>
    private int _exhaustionThousandths;
    private int _pool = 100;
    /// <summary>
    /// Pool value when gain was last added; gain fires again once the pool has fallen 30 below it.
    /// </summary>
    private int _lastCheck = 100;
    private float _poolTimer;
    private float _whisperCooldown;
    private float _scareFlashCooldown;
    private float _pendingSeconds;
    private BoiledOnePhase _seenPhase;
    private PlayerControllerB _seenTarget;

    public BoiledOneExhaustionModel(Random random)
    {
        _random = random;
    }

    public float Exhaustion => _exhaustionThousandths / (float)ThousandthsPerPoint;
    public int Pool => _pool;
    public float WhisperCooldownLeft => _whisperCooldown;
    public float ScareFlashCooldownLeft => _scareFlashCooldown;

    public BoiledOneExhaustionEvents Advance(float deltaSeconds, IBoiledOneHaunt haunt, bool targetMoving,
        in BoiledOneExhaustionSettings settings, float gainMultiplier = 1f)
    {
        BoiledOnePhase phase = haunt.Phase;
        PlayerControllerB target = haunt.Target;
        // Runs before the disabled reset and the stepping, so an ended kill or new target clears
        // state before any step.
        ObserveHaunt(phase, target);
        if (!settings.Exhaustion)
        {
            _exhaustionThousandths = 0;
            _pool = 100;
            _lastCheck = 100;
        }
        BoiledOneExhaustionEvents fired = BoiledOneExhaustionEvents.None;
        // While the target is in the ship during Haunting, banked time is discarded and no step
        // runs, so cooldowns and the pool freeze.
        if (phase == BoiledOnePhase.Haunting && haunt.TargetInShip)
            _pendingSeconds = 0f;
        else
        {
            if (deltaSeconds > 0f) _pendingSeconds += deltaSeconds;
            bool active = phase == BoiledOnePhase.Haunting && target != null;
            int steps = 0;
            while (_pendingSeconds >= 0.075f)
            {
                // Ten steps (0.75 s) run at most per call; the remaining backlog is dropped. A 2 s
                // frame runs 10 steps, not 26, so a stall cannot burst events.
                if (steps++ == 10)
                {
                    _pendingSeconds = 0f;
                    break;
                }
                _pendingSeconds -= 0.075f;
                fired |= Think(active, targetMoving, settings, gainMultiplier);
            }
        }
        // Checked even when no step ran, so a refused TryBeginKill leaves exhaustion full and
        // retries next call. On success, this call's events are dropped.
        if (settings.Exhaustion && _exhaustionThousandths >= FullThousandths
            && phase == BoiledOnePhase.Haunting
            && haunt.TryBeginKill(BoiledOneKillTrigger.Exhaustion))
        {
            _exhaustionThousandths = 0;
            _pool = 100;
            _lastCheck = 100;
            return BoiledOneExhaustionEvents.None;
        }
        return fired;
    }

    private void ObserveHaunt(BoiledOnePhase phase, PlayerControllerB target)
    {
        // A change from a null target is not a new contract. While Resting, a new target clears
        // only exhaustion and keeps the pool.
        bool resolvedKill = _seenPhase == BoiledOnePhase.Killing && phase != BoiledOnePhase.Killing;
        bool newContract = !ReferenceEquals(_seenTarget, null) && !ReferenceEquals(_seenTarget, target);
        _seenPhase = phase;
        _seenTarget = target;
        if (resolvedKill || (newContract && phase != BoiledOnePhase.Resting))
        {
            _exhaustionThousandths = 0;
            _pool = 100;
            _lastCheck = 100;
        }
        else if (newContract)
        {
            _exhaustionThousandths = 0;
        }
    }

    private BoiledOneExhaustionEvents Think(bool active, bool targetMoving,
        in BoiledOneExhaustionSettings settings, float gainMultiplier)
    {
        _whisperCooldown = Math.Max(0f, _whisperCooldown - 0.075f);
        _scareFlashCooldown = Math.Max(0f, _scareFlashCooldown - 0.075f);
        _poolTimer = Math.Max(0f, _poolTimer - 0.075f);
        // Cooldowns and the pool timer still run down while inactive.
        if (!active) return BoiledOneExhaustionEvents.None;
        var fired = BoiledOneExhaustionEvents.None;
        // Each step has a 1-in-80 chance; order is scare flash, pool tick, whisper.
        if (settings.ScareFlash && _scareFlashCooldown <= 0f
            && _random.Next(80) == 0)
        {
            fired |= BoiledOneExhaustionEvents.ScareFlash;
            AddExhaustion(settings.ScareFlashGain, gainMultiplier, settings);
            _scareFlashCooldown = PickCooldown(settings.ScareFlashCooldownMin, settings.ScareFlashCooldownMax);
        }
        if (settings.Exhaustion && _poolTimer <= 0f)
        {
            _poolTimer = 2f;
            fired |= TickPool(targetMoving, settings, gainMultiplier);
        }
        if (settings.Whisper && _whisperCooldown <= 0f
            && _random.Next(60) == 0)
        {
            fired |= BoiledOneExhaustionEvents.Whisper;
            AddExhaustion(settings.WhisperGain, gainMultiplier, settings);
            _whisperCooldown = PickCooldown(settings.WhisperCooldownMin, settings.WhisperCooldownMax);
        }
        return fired;
    }

    private BoiledOneExhaustionEvents TickPool(bool targetMoving, in BoiledOneExhaustionSettings settings, float gainMultiplier)
    {
        var fired = BoiledOneExhaustionEvents.None;
        // Worked example: moving, the pool goes 100 to 70 in six ticks (12 s) and adds gain;
        // standing still takes fifteen ticks (30 s).
        _pool -= targetMoving
            ? 5
            : 2;
        if (_lastCheck - _pool >= 30)
        {
            AddExhaustion(settings.MovingGain, gainMultiplier, settings);
            if (settings.HornAndDim) fired |= BoiledOneExhaustionEvents.HornAndDim;
            _lastCheck = _pool;
        }
        // Moving from 100, gains land at 70, 40 and 10; the drop to 0 resets without a gain.
        if (_pool <= 0)
        {
            _pool = 100;
            _lastCheck = 100;
        }
        return fired;
    }

    private void AddExhaustion(int gain, float gainMultiplier, in BoiledOneExhaustionSettings settings)
    {
        if (!settings.Exhaustion) return;
        // Negative gains are clamped to zero, so exhaustion never falls here. Gain 3 with
        // multiplier 1.5 adds 4500 thousandths, or 4.5 points.
        double points = Math.Round(gain * (double)gainMultiplier * ThousandthsPerPoint, MidpointRounding.AwayFromZero);
        _exhaustionThousandths = (int)Math.Min(FullThousandths,
            _exhaustionThousandths + Math.Max(0, points));
    }

    /// <summary>
    /// Random.Next excludes its upper bound, hence + 1; a max below min yields min.
    /// </summary>
    private int PickCooldown(int min, int max) => _random.Next(min, Math.Max(min, max) + 1);
}

internal static class BoiledOneExhaustionRules
{
    /// <summary>
    /// 289 is 17 squared; the comparison is strict.
    /// </summary>
    public static bool CountsAsTeammate(bool isTarget, bool isControlled, bool isDead, float distanceSquared)
        => !isTarget && isControlled && !isDead && distanceSquared < 289f;

    /// <summary>
    /// Returns the strongest fired event's level, or 0 when none fired.
    /// </summary>
    public static float FearLevel(BoiledOneExhaustionEvents events)
    {
        float level = 0f;
        if ((events & BoiledOneExhaustionEvents.HornAndDim) != 0) level = Math.Max(level, 0.3f);
        if ((events & BoiledOneExhaustionEvents.Whisper) != 0) level = Math.Max(level, 0.6f);
        if ((events & BoiledOneExhaustionEvents.ScareFlash) != 0) level = Math.Max(level, 0.9f);
        return level;
    }
}
