/*
 * Holds one robot's memory of the player it is hunting and of the place it searches once the hunt
 * stops. A hunt starts with Begin; frames where the target is seen go through Sighted, and frames
 * where it is not go through Unseen, which returns the next step and records why a hunt ended.
 * Track, Push and Heard move the last known point, and Track (and Heard while a trail is live)
 * adds it to a 12-entry ring that TryFlight reads for a flight direction. The search methods step
 * Stage, and Generation rises whenever the search target changes so that Current can reject
 * actions begun for an older target.
 */
using System;

namespace BrataVex;

internal sealed class Type05HuntMind
{
    /// <summary>
    /// Ring buffer of trail points, with the times in the parallel array below: _trailStart is the
    /// oldest entry and _trailCount the number in use, and Remember overwrites the oldest entry
    /// once all 12 are full.
    /// </summary>
    private readonly Type05Point[] _trailPoints = new Type05Point[12];
    private readonly double[] _trailTimes = new double[12];
    private int _trailStart;
    private int _trailCount;
    /// <summary>
    /// A trail belongs to the loss of sight at _trailSeen; once a new sighting changes SeenAt or
    /// clears _trailLive, the next Unseen starts a fresh trail.
    /// </summary>
    private bool _trailLive;
    private double _trailSeen;
    private bool _hasSighting;
    private Type05Point _sightingPoint;
    private double _sightingTime;
    /// <summary>
    /// Planar velocity in units per second, measured between two sightings less than 1 s apart and
    /// capped at Metres(600); it is zero after a single sighting.
    /// </summary>
    private float _velocityX;
    private float _velocityZ;
    private bool _hasPathGoal;
    private Type05Point _pathGoal;
    /// <summary>
    /// Counts queued chase starts so that variants 1 and 2 alternate; _nextChaseStartAt enforces a
    /// 6 s gap between accepted starts.
    /// </summary>
    private int _chaseStarts;
    private double _nextChaseStartAt;
    /// <summary>
    /// Used by RecentHunt to catch the moment a hunt stops being active and to time 5 s from then.
    /// </summary>
    private bool _wasActive;
    private bool _hasLeft;
    private double _leftAt;
    private bool _hasKeptClue;
    private Type05Point _keptClue;

    public Type05HuntMind()
    {
        Clear();
    }

    public int Slot { get; private set; }
    public ulong ClientId { get; private set; }
    public bool Active { get; private set; }
    public bool Visible { get; private set; }
    public double SeenAt { get; private set; }
    public double FreshAt { get; private set; }
    public bool HasKnown { get; private set; }
    public Type05Point LastKnown { get; private set; }
    public bool Pushed { get; private set; }
    public bool Failed { get; private set; }
    public int Pushes { get; private set; }
    public int Sounds { get; private set; }
    public int Tracked { get; private set; }
    public int TrailCount => _trailCount;
    public Type05HuntEnd EndReason { get; private set; }
    public float AimDot { get; private set; }
    public bool AimsAway { get; private set; }
    public double NextPathAt { get; private set; }
    public Type05Clip GaitClip { get; private set; }
    public Type05SearchStage Stage { get; private set; }
    public Type05Point SearchPoint { get; private set; }
    public double Until { get; private set; }
    public double ListenUntil { get; private set; }
    public double ClearAt { get; private set; }
    public bool Tactics { get; private set; }
    /// <summary>
    /// Search actions capture this value and later pass it to Current or InspectDone; every target
    /// change and every Clear increments it, so captured values become stale.
    /// </summary>
    public int Generation { get; private set; }
    public bool Arrived { get; private set; }

    /// <summary>The last sighting with the velocity measured into it, if there was one.</summary>
    public bool TryLastSighting(out Type05Point point, out float vx, out float vz, out double at)
    {
        point = _sightingPoint;
        vx = _velocityX;
        vz = _velocityZ;
        at = _sightingTime;
        return _hasSighting;
    }

    /// <summary>
    /// The factors multiply, so hunt speed 2, aiming away and personality 1 give 2 × 1.1 × 1.5 × 1
    /// = 3.3.
    /// </summary>
    public static float ChaseSpeed(float huntSpeed, bool away, float personality)
    {
        return huntSpeed * 1.1f * (away ? 1.5f : 1f) * personality;
    }

    /// <summary>
    /// Projects the aim onto the planar unit vector pointing from target to robot, ignoring aimY: a
    /// positive result means the target aims toward the robot's side. The !(planar &gt; 0) test
    /// also returns 0 when the distance is NaN.
    /// </summary>
    public static float AimDotToward(float aimX, float aimY, float aimZ, Type05Point target, Type05Point robot)
    {
        float x = robot.X - target.X;
        float z = robot.Z - target.Z;
        float planar = MathF.Sqrt(x * x + z * z);
        if (!(planar > 0f))
        {
            return 0f;
        }

        return (aimX * x + aimZ * z) / planar;
    }

    /// <summary>
    /// An amount of 0 or less (distance at most Metres(1000)) gives 0.35 s, 0.5 gives 0.35 + 0.325
    /// = 0.675 s, and 1 or more gives 1.0 s, so distant goals are re-pathed less often.
    /// </summary>
    public static double RepathInterval(float distance)
    {
        double amount = (distance - Type05BodyTuning.Metres(1000f)) / Type05BodyTuning.Metres(2000f);
        return 0.35 + 0.65 * Math.Clamp(amount, 0.0, 1.0);
    }

    /// <summary>
    /// A snapped point is used only if it lies within Metres(80) in 3D of the raw point and within
    /// Metres(48) of it vertically.
    /// </summary>
    public static bool SnapAccepted(Type05Point raw, Type05Point snapped)
    {
        return Type05Point.Distance(raw, snapped) <= Type05BodyTuning.Metres(80f)
            && Math.Abs(snapped.Y - raw.Y) <= Type05BodyTuning.Metres(48f);
    }

    /// <summary>
    /// Starting needs the same Metres(65) distance that ChaseStartEnds uses to stop, so a start
    /// never begins inside the range that would end it at once.
    /// </summary>
    public static bool ChaseStartAllowed(bool targetRead, float distance)
    {
        return targetRead && distance >= Type05BodyTuning.Metres(65f);
    }

    public static bool ChaseStartEnds(
        float walkPhase,
        double elapsed,
        bool targetRead,
        float distance)
    {
        return walkPhase >= 1f
            || elapsed >= 2.0
            || (targetRead && distance < Type05BodyTuning.Metres(65f));
    }

    /// <summary>
    /// The limit is 1.1 to take hold and 1.15 once held, which keeps the result from flickering
    /// near the edge; these limits are not passed through Metres.
    /// </summary>
    public static bool HoldsAtTolerance(bool seen, float distance, bool held)
    {
        return seen && distance <= (held ? 1.15f : 1.1f);
    }

    public static bool InReach(bool visible, float distance)
    {
        return visible && distance < Type05BodyTuning.Metres(45.275593f);
    }

    public static bool ListenAllowed(bool personality, bool listening)
    {
        return personality && listening;
    }

    /// <summary>
    /// Only per-hunt fields are reset; the search state, the chase-start counters and Generation
    /// are kept. The final Sighted call finds _hasSighting false, so the hunt starts with zero
    /// velocity.
    /// </summary>
    public void Begin(int slot, ulong clientId, Type05Point feet, double now)
    {
        Slot = slot;
        ClientId = clientId;
        Active = true;
        EndReason = Type05HuntEnd.None;
        _trailLive = false;
        _trailCount = 0;
        _trailStart = 0;
        Pushed = false;
        Failed = false;
        Pushes = 0;
        Sounds = 0;
        Tracked = 0;
        _hasSighting = false;
        _velocityX = 0f;
        _velocityZ = 0f;
        AimDot = 0f;
        AimsAway = false;
        _hasPathGoal = false;
        NextPathAt = now;
        Sighted(feet, now);
    }

    public void Sighted(Type05Point feet, double now)
    {
        // Velocity is measured only against an earlier sighting that is strictly older and less
        // than 1 s old. For example, (0,_,0) at t=10 followed by (3,_,4) at t=10.5 gives vx 6 and
        // vz 8, a speed of 10; if that exceeded the cap, both parts would be scaled by cap/speed.
        if (_hasSighting && now > _sightingTime && now - _sightingTime < 1)
        {
            float interval = (float)(now - _sightingTime);
            _velocityX = (feet.X - _sightingPoint.X) / interval;
            _velocityZ = (feet.Z - _sightingPoint.Z) / interval;
            float speed = MathF.Sqrt(_velocityX * _velocityX + _velocityZ * _velocityZ);
            float cap = Type05BodyTuning.Metres(600f);
            if (speed > cap)
            {
                _velocityX *= cap / speed;
                _velocityZ *= cap / speed;
            }
        }
        else
        {
            _velocityX = 0f;
            _velocityZ = 0f;
        }

        _hasSighting = true;
        _sightingPoint = feet;
        _sightingTime = now;
        LastKnown = feet;
        HasKnown = true;
        SeenAt = now;
        Visible = true;
        // Marks the trail stale so the next Unseen starts a new one from this sighting.
        _trailLive = false;
    }

    public void Entitle(float aimX, float aimY, float aimZ,
        Type05Point target, Type05Point robot)
    {
        AimDot = AimDotToward(aimX, aimY, aimZ, target, robot);
        // AimsAway needs the dot to be at most -0.2, meaning the aim points clearly away from the
        // robot's side.
        AimsAway = Type05Point.PlanarDistance(target, robot) > 0f
            && AimDot <= -0.2f;
    }

    /// <summary>
    /// The checks run in order and the first match wins: guard or end when the target is
    /// untargetable, then momentum, the 0.5 s guard, route failure, cold trail, total time and a
    /// missing point. For example, seen at 10 with nothing fresher gives Follow or Push at now=14,
    /// but ColdTrail at now=19, because 19 − 10 &gt; 8.
    /// </summary>
    public Type05HuntStep Unseen(double now, float momentum, bool targetable, Type05Point robot)
    {
        Visible = false;
        double elapsed = now - SeenAt;
        if (!targetable)
        {
            _trailLive = false;
            return elapsed <= 0.5 ? Type05HuntStep.Guard : End(Type05HuntEnd.TargetInvalid);
        }
        // The first unseen frame after a sighting restarts the trail and its counters, and seeds
        // it with the point where the target was last seen.
        if (!_trailLive || _trailSeen != SeenAt)
        {
            _trailLive = true;
            _trailSeen = SeenAt;
            FreshAt = SeenAt;
            _trailStart = 0;
            _trailCount = 0;
            Pushed = false;
            Failed = false;
            Pushes = 0;
            Sounds = 0;
            Tracked = 0;
            if (HasKnown)
            {
                Remember(LastKnown, SeenAt);
            }
        }
        if (elapsed <= momentum)
        {
            return Type05HuntStep.Momentum;
        }
        if (elapsed <= 0.5)
        {
            return Type05HuntStep.Guard;
        }
        if (Failed)
        {
            return End(Type05HuntEnd.NoRoute);
        }
        if (now - FreshAt > 8.0)
        {
            return End(Type05HuntEnd.ColdTrail);
        }
        if (elapsed > 25.0)
        {
            return End(Type05HuntEnd.TrailTooLong);
        }
        if (!HasKnown)
        {
            return End(Type05HuntEnd.NoPoint);
        }
        // The first arrival at the trail end asks the caller to Push; once Pushed is set, a second
        // arrival ends the hunt. Heard clears Pushed and so allows another push.
        if (TrailEndReached(robot))
        {
            return Pushed ? End(Type05HuntEnd.EndOfTrail) : Type05HuntStep.Push;
        }
        return Type05HuntStep.Follow;
    }

    public void Track(Type05Point point, double now)
    {
        LastKnown = point;
        HasKnown = true;
        FreshAt = now;
        Tracked++;
        Remember(point, now);
    }

    /// <summary>
    /// Sounds within 0.3 s of the last sighting, or with no active hunt, are ignored. Outside a
    /// live, unended trail a sound still moves LastKnown but does not refresh FreshAt or extend the
    /// trail.
    /// </summary>
    public bool Heard(Type05Point point, double now)
    {
        if (!Active || now - SeenAt < 0.3)
        {
            return false;
        }
        LastKnown = point;
        HasKnown = true;
        if (_trailLive && _trailSeen == SeenAt && EndReason == Type05HuntEnd.None)
        {
            FreshAt = now;
            Sounds++;
            Pushed = false;
            Failed = false;
            Remember(point, now);
        }
        return true;
    }

    public bool TrailEndReached(Type05Point robot)
    {
        float radius = Type05BodyTuning.Metres(40f);
        return Math.Abs(LastKnown.Y - robot.Y) < Type05BodyTuning.Metres(50f)
            && Type05Point.PlanarDistance(LastKnown, robot) < radius;
    }

    /// <summary>
    /// The caller reports whether a point beyond the trail end was found; a miss ends the hunt with
    /// EndOfTrail.
    /// </summary>
    public bool Push(bool found, Type05Point point)
    {
        Pushed = true;
        if (!found)
        {
            End(Type05HuntEnd.EndOfTrail);
            return false;
        }
        LastKnown = point;
        Pushes++;
        return true;
    }

    /// <summary>
    /// Scans from the oldest trail point for the first one no more than 2 s older than the newest,
    /// then returns the unit planar direction from it to the newest point. If that point is less
    /// than Metres(24) away the scan stops, and the sighting velocity is used instead when its
    /// speed is at least Metres(40). With a single trail point the loop does not run.
    /// </summary>
    public bool TryFlight(out float x, out float z)
    {
        x = 0f;
        z = 0f;
        if (_trailCount > 0)
        {
            int last = (_trailStart + _trailCount - 1) % _trailPoints.Length;
            for (int offset = 0; offset < _trailCount - 1; offset++)
            {
                int baseIndex = (_trailStart + offset) % _trailPoints.Length;
                if (_trailTimes[last] - _trailTimes[baseIndex] > 2.0)
                {
                    continue;
                }
                float dx = _trailPoints[last].X - _trailPoints[baseIndex].X;
                float dz = _trailPoints[last].Z - _trailPoints[baseIndex].Z;
                float length = MathF.Sqrt(dx * dx + dz * dz);
                if (!(length >= Type05BodyTuning.Metres(24f)))
                {
                    break;
                }
                x = dx / length;
                z = dz / length;
                return true;
            }
        }
        float speed = MathF.Sqrt(_velocityX * _velocityX + _velocityZ * _velocityZ);
        if (speed > 0f && speed >= Type05BodyTuning.Metres(40f))
        {
            x = _velocityX / speed;
            z = _velocityZ / speed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Falls back to the direction from robot to point, and only when the point is farther than
    /// minDistance.
    /// </summary>
    public bool TryListenDirection(Type05Point robot, Type05Point point,
        float minDistance, out float x, out float z)
    {
        if (TryFlight(out x, out z))
        {
            return true;
        }
        float distance = Type05Point.PlanarDistance(robot, point);
        if (distance <= minDistance)
        {
            return false;
        }
        x = (point.X - robot.X) / distance;
        z = (point.Z - robot.Z) / distance;
        return true;
    }

    /// <summary>
    /// Reports a failure only once per trail and never while the target is visible or within
    /// momentum; the Failed flag it sets makes the next Unseen end with NoRoute.
    /// </summary>
    public bool RouteFailed(double now, float momentum)
    {
        if (Visible || now - SeenAt <= momentum || Failed)
        {
            return false;
        }
        Failed = true;
        return true;
    }

    /// <summary>
    /// With no goal a repath is always due; otherwise both the interval must have passed and the
    /// goal must have moved more than Metres(32), because &amp;&amp; binds tighter than ||.
    /// </summary>
    public bool RepathDue(Type05Point goal, double now)
    {
        return !_hasPathGoal
            || now >= NextPathAt && Type05Point.Distance(goal, _pathGoal) > Type05BodyTuning.Metres(32f);
    }

    public void PathBuilt(Type05Point goal, float distance, double now)
    {
        _pathGoal = goal;
        _hasPathGoal = true;
        NextPathAt = now + RepathInterval(distance);
    }

    /// <summary>
    /// Each call with variants advances the counter, so odd calls pick variant 1 and even calls
    /// variant 2. GaitClip changes even when the start is refused; a start is refused during the 6
    /// s cooldown or while the robot moves faster than Metres(15), and only an accepted start
    /// resets the cooldown.
    /// </summary>
    public bool QueueChaseStart(bool variants, float robotSpeed, double now, out Type05Clip start)
    {
        start = Type05Clip.ChaseStart1;
        if (!variants)
        {
            GaitClip = Type05Clip.WalkChase1;
            return false;
        }
        _chaseStarts++;
        bool second = (_chaseStarts - 1) % 2 == 1;
        GaitClip = second ? Type05Clip.WalkChase2 : Type05Clip.WalkChase1;
        start = second ? Type05Clip.ChaseStart2 : Type05Clip.ChaseStart1;
        if (now < _nextChaseStartAt || robotSpeed > Type05BodyTuning.Metres(15f))
        {
            return false;
        }
        _nextChaseStartAt = now + 6.0;
        return true;
    }

    /// <summary>
    /// For example, if a hunt was active until 20 and the call at 21 passes false, _leftAt becomes
    /// 21 and the method returns true until 26.
    /// </summary>
    public bool RecentHunt(bool active, double now)
    {
        if (active)
        {
            _wasActive = true;
            return true;
        }
        if (_wasActive)
        {
            _wasActive = false;
            _hasLeft = true;
            _leftAt = now;
        }
        return _hasLeft && now - _leftAt < 5.0;
    }

    /// <summary>
    /// Releases only the target handle; the trail, the last known point and the search state
    /// remain.
    /// </summary>
    public void ClearHandle()
    {
        Slot = -1;
        ClientId = 0UL;
        Active = false;
        Visible = false;
    }

    /// <summary>
    /// Unlike ForgetTrail, this keeps the counters and sighting velocity but also drops the path
    /// goal and the aim data.
    /// </summary>
    public void DropTrail()
    {
        _trailLive = false;
        _trailStart = 0;
        _trailCount = 0;
        _trailSeen = 0;
        Pushed = false;
        Failed = false;
        _hasPathGoal = false;
        NextPathAt = 0;
        AimDot = 0f;
        AimsAway = false;
    }

    public void ResumeSearch()
    {
        if (Stage != Type05SearchStage.Inspect)
        {
            return;
        }
        Stage = Type05SearchStage.Travel;
        Arrived = false;
    }

    /// <summary>
    /// After a hunt the trail and velocity are kept, so flight and listen directions can still use
    /// them. A positive listenSeconds starts in Listen; otherwise ListenUntil is now and the search
    /// starts in Travel.
    /// </summary>
    public void BeginSearch(Type05Point point, double now, float searchSeconds,
        float listenSeconds, bool afterHunt, bool tactics)
    {
        ClearHandle();
        if (!afterHunt)
        {
            ForgetTrail();
        }
        SearchPoint = point;
        Until = now + searchSeconds;
        ListenUntil = listenSeconds > 0f ? now + listenSeconds : now;
        Stage = listenSeconds > 0f ? Type05SearchStage.Listen : Type05SearchStage.Travel;
        ClearAt = 0;
        Tactics = tactics;
        Arrived = false;
        _hasKeptClue = false;
        Generation++;
    }

    /// <summary>
    /// Switches to the clue at once and bumps Generation, which makes any action tied to the
    /// previous point stale.
    /// </summary>
    public bool SearchClue(Type05Point point, double now, float searchSeconds)
    {
        if (!Type05SightObservation.Finite(point))
        {
            return false;
        }
        SearchPoint = point;
        Until = now + searchSeconds;
        Stage = Type05SearchStage.Travel;
        ClearAt = 0;
        Arrived = false;
        _hasKeptClue = false;
        Generation++;
        return true;
    }

    /// <summary>
    /// Stores the clue for later without changing stage or Generation, and only restarts the timer;
    /// TakeKeptClue later moves it into SearchPoint, again without changing Generation.
    /// </summary>
    public bool KeepClue(Type05Point point, double now, float searchSeconds)
    {
        if (!Type05SightObservation.Finite(point))
        {
            return false;
        }
        _keptClue = point;
        _hasKeptClue = true;
        Until = now + searchSeconds;
        return true;
    }

    public bool TakeKeptClue()
    {
        if (!_hasKeptClue)
        {
            return false;
        }
        SearchPoint = _keptClue;
        _hasKeptClue = false;
        return true;
    }

    /// <summary>
    /// Extensions apply only while no hunt is active.
    /// </summary>
    public void ExtendSearch(double seconds)
    {
        if (seconds > 0 && !Active)
        {
            Until += seconds;
        }
    }

    public bool SearchExpired(double now)
    {
        return now > Until;
    }

    public void RestartSearch(double now, float searchSeconds)
    {
        Until = now + searchSeconds;
    }

    public void ShortenSearch(double until)
    {
        Until = Math.Min(Until, until);
    }

    public bool ListenDone(double now)
    {
        return Stage == Type05SearchStage.Listen && now >= ListenUntil;
    }

    public void EndListen()
    {
        Stage = Type05SearchStage.Travel;
    }

    /// <summary>
    /// The wait before Cleared grows from 2 s at fraction 0 to 6 s at fraction 1; fraction 0.5
    /// gives now + 4.
    /// </summary>
    public void SearchArrived(double now, double fraction)
    {
        Stage = Type05SearchStage.Clear;
        ClearAt = now + 2.0 + 4.0 * fraction;
    }

    public bool Cleared(double now)
    {
        return Stage == Type05SearchStage.Clear && now >= ClearAt;
    }

    public int NextAction()
    {
        return ++Generation;
    }

    public bool Current(int generation)
    {
        return generation == Generation;
    }

    public void SearchReached(bool arrived)
    {
        Stage = Type05SearchStage.Inspect;
        Arrived = arrived;
    }

    /// <summary>
    /// Ignores results for stale generations or outside Inspect. With Tactics the search moves to
    /// Ranked; otherwise it starts the timed Clear wait.
    /// </summary>
    public bool InspectDone(int generation, double now, double fraction)
    {
        if (Stage != Type05SearchStage.Inspect || generation != Generation)
        {
            return false;
        }
        if (Tactics)
        {
            Stage = Type05SearchStage.Ranked;
            return true;
        }
        SearchArrived(now, fraction);
        return true;
    }

    /// <summary>
    /// Generation is incremented rather than reset, so actions begun before the clear can never
    /// match again.
    /// </summary>
    public void Clear()
    {
        ClearHandle();
        EndReason = Type05HuntEnd.None;
        ForgetTrail();
        LastKnown = default;
        HasKnown = false;
        SeenAt = 0;
        FreshAt = 0;
        AimDot = 0f;
        AimsAway = false;
        _hasPathGoal = false;
        NextPathAt = 0;
        _chaseStarts = 0;
        _nextChaseStartAt = 0;
        GaitClip = Type05Clip.WalkChase1;
        _wasActive = false;
        _hasLeft = false;
        _leftAt = 0;
        Stage = Type05SearchStage.Travel;
        SearchPoint = default;
        Until = 0;
        ListenUntil = 0;
        ClearAt = 0;
        Tactics = false;
        Arrived = false;
        _hasKeptClue = false;
        _keptClue = default;
        Generation++;
    }

    private Type05HuntStep End(Type05HuntEnd reason)
    {
        EndReason = reason;
        return Type05HuntStep.Ended;
    }

    /// <summary>
    /// When the buffer is full the oldest entry is dropped first. For example, count 12 and start 3
    /// become start 4 and count 11, and the new point goes to (4 + 11) % 12 = 3, the old oldest
    /// slot.
    /// </summary>
    private void Remember(Type05Point point, double now)
    {
        if (_trailCount == _trailPoints.Length)
        {
            _trailStart = (_trailStart + 1) % _trailPoints.Length;
            _trailCount--;
        }
        int slot = (_trailStart + _trailCount) % _trailPoints.Length;
        _trailPoints[slot] = point;
        _trailTimes[slot] = now;
        _trailCount++;
    }

    private void ForgetTrail()
    {
        _trailLive = false;
        _trailStart = 0;
        _trailCount = 0;
        Pushed = false;
        Failed = false;
        Pushes = 0;
        Sounds = 0;
        Tracked = 0;
        _hasSighting = false;
        _velocityX = 0f;
        _velocityZ = 0f;
    }
}
