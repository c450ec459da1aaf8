/*
 * Builds a ranked queue of places to search and hands them out one at a time. Plan resets per-plan
 * counters and gathers up to 32 candidate leads in a fixed kind order. It then scores and sorts
 * them, and admits the best twelve into a queue after snapping, a limited route check and refusal
 * tests. NextLead drains that queue, skipping cells still under a timeout cooldown. Area walks,
 * branch scoring and direction choice read a shared search memory and world, and several helpers
 * reuse the same scratch buffers, so one call must finish before another starts. A separate watch
 * state, kept across plans, drives WatchStep.
 */
using System;

namespace BrataVex;

// Prediction, branch choice, cover candidates and spots, ranked and admitted into a fixed queue.
internal sealed class Type05SearchPlan
{
    /// <summary>
    /// Add drops any lead beyond this cap, so the kinds added late in Plan are the first lost when
    /// the list fills.
    /// </summary>
    private const int DesiredCapacity = 32;

    /// <summary>
    /// Candidates in insertion order; _order holds their indices sorted by descending score.
    /// </summary>
    private readonly Type05Lead[] _desired = new Type05Lead[DesiredCapacity];
    private readonly int[] _order = new int[DesiredCapacity];
    /// <summary>
    /// _considered records the top twelve with their reject reason whether or not admitted; _queue
    /// holds only admitted ones in rank order, consumed from _queueHead.
    /// </summary>
    private readonly Type05Lead[] _considered = new Type05Lead[12];
    private readonly Type05Lead[] _queue = new Type05Lead[12];
    /// <summary>
    /// Per-kind tally indexed by the kind's byte value, so kind values must stay below 8.
    /// </summary>
    private readonly int[] _kindCounts = new int[8];

    /// <summary>
    /// Parallel arrays for up to 16 cooldown cells: grid coordinates from Key and the time each
    /// cooldown ends.
    /// </summary>
    private readonly int[] _timeoutX = new int[16];
    private readonly int[] _timeoutY = new int[16];
    private readonly int[] _timeoutZ = new int[16];
    private readonly double[] _timeoutUntil = new double[16];

    /// <summary>
    /// Every Neighbours call overwrites this buffer, so each user refills it before reading.
    /// </summary>
    private readonly int[] _neighbours = new int[12];
    /// <summary>
    /// Parallel breadth-first lists filled by Walk: area, straight-line route accumulated from the
    /// start, and depth, capped at 24 entries.
    /// </summary>
    private readonly int[] _walkArea = new int[24];
    private readonly float[] _walkRoute = new float[24];
    private readonly int[] _walkDepth = new int[24];
    /// <summary>
    /// Holds the latest CollectBranches output, with _branchOrder giving indices by descending
    /// score; TryStartWatch overwrites what Plan built.
    /// </summary>
    private readonly Branch[] _branches = new Branch[24];
    private readonly int[] _branchOrder = new int[24];
    private readonly Type05Cover[] _covers = new Type05Cover[40];
    private readonly Type05Lead[] _flanks = new Type05Lead[2];
    private readonly Type05Point[] _hidingPoints = new Type05Point[2];
    private readonly Type05Point[] _adjacentPoints = new Type05Point[12];
    private readonly float[] _adjacentDots = new float[12];
    private readonly bool[] _adjacentTaken = new bool[12];
    private readonly Type05Point[] _samplePoints = new Type05Point[6];
    private readonly int[] _sampleAreas = new int[6];

    private readonly IType05SearchWorld _world;
    private readonly Type05SearchMemory _memory;
    private readonly Type05Personality _personality;

    private int _desiredCount;
    private int _consideredCount;
    private int _queueHead;
    private int _queueCount;
    private int _admitted;
    private int _pathQueries;
    private int _timeoutCount;
    private int _branchCount;

    /// <summary>
    /// Set per plan by SetObservationDirection; when true, the X and Z fields hold the unit
    /// horizontal velocity of the last observation.
    /// </summary>
    private bool _velocityDirection;
    private float _velocityX;
    private float _velocityZ;

    // Held between ticks; the forward-only centre-observation window and its retry schedule.
    private bool _watching;
    private bool _watchTurned;
    private double _watchUntil;
    private double _nextWatchAt;
    private Type05Point _watchPoint;
    private Type05Point _watchLook;

    public Type05SearchPlan(IType05SearchWorld world, Type05SearchMemory memory, Type05Personality personality)
    {
        _world = world;
        _memory = memory;
        _personality = personality;
        Clear();
    }

    public int QueueCount => _queueCount;
    public int ConsideredCount => _consideredCount;
    public int AdmittedCount => _admitted;
    /// <summary>
    /// Counts only leads that reached the gathered list, not those dropped at the cap.
    /// </summary>
    public int KindCount(Type05LeadKind kind) => _kindCounts[(byte)kind];
    public int GatheredCount => _desiredCount;
    public bool Watching => _watching;
    public Type05Point WatchPoint => _watchPoint;
    public Type05Point WatchLook => _watchLook;
    public double WatchUntil => _watchUntil;
    /// <summary>
    /// Rank must be below ConsideredCount; higher slots may hold leads from an earlier plan.
    /// </summary>
    public Type05Lead GetConsidered(int rank) => _considered[rank];

    /// <summary>
    /// Bits 0 to 7 are eight rays and bit 8 is tested on its own. Bit 8 wins; then any set ray
    /// whose index plus two, wrapping at 8, is also set gives Corner. For example 0b101 is Corner,
    /// 0b1 is Covered, 0 is Open and 0x100 alone is Under.
    /// </summary>
    public static Type05HideKind Classify(int rays)
    {
        if ((rays & (1 << 8)) != 0) return Type05HideKind.Under;
        for (int pair = 0; pair < 8; pair++)
            if ((rays & (1 << pair)) != 0 && (rays & (1 << ((pair + 2) & 7))) != 0) return Type05HideKind.Corner;
        return (rays & 0xFF) == 0 ? Type05HideKind.Open : Type05HideKind.Covered;
    }

    public static Type05HideKind ClassifyAt(IType05SearchWorld world, Type05Point point) => Classify(world.HideRays(point, 0.2032f, 1.6256f, 0.762f, 1.2192f));

    /// <summary>
    /// The larger horizontal extent must lie strictly between 0.635 and 6.096, and the height must
    /// exceed 0.7112. Half-extents 0.5, 0.4, 0.3 give a footprint of 1.0 and a height of 0.8, so
    /// that box qualifies.
    /// </summary>
    public static bool IsCoverProp(in Type05Cover cover)
    {
        float footprint = 2f * MathF.Max(cover.HalfX, cover.HalfZ);
        return footprint > 0.635f && footprint < 6.096f && 2f * cover.HalfY > 0.7112f;
    }

    /// <summary>
    /// Walk time uses a speed floored at 0.508, plus 4 s, clamped to 5 to 16 s. For example, 10 m
    /// at 1 m/s gives 14 s, 30 m gives 34 and clamps to 16, and 1 m at 5 m/s gives 4.2 and rises to
    /// 5.
    /// </summary>
    public static float ApproachSeconds(float metres, float walkSpeed)
        => Math.Clamp(metres / MathF.Max(0.508f, walkSpeed) + 4f, 5f, 16f);

    /// <summary>
    /// Uses the baked radius only when it is known, finite and positive, otherwise 0.35, then caps
    /// the result at 0.4: a radius of 0.6 yields 0.4 and NaN yields 0.35.
    /// </summary>
    public static float FitHalfWidth(float bakeRadius, bool known) => MathF.Min(0.4f, known && float.IsFinite(bakeRadius) && bakeRadius > 0f ? bakeRadius : 0.35f);

    /// <summary>
    /// A request needs focus or a roll under 0.5; running it also needs scan and search lidar
    /// enabled and no scan already active.
    /// </summary>
    public static bool LidarRequested(bool focus, double roll) => focus || roll < 0.5;
    public static bool LidarRuns(bool requested, bool scan, bool searchLidar, bool scanActive) => requested && scan && searchLidar && !scanActive;

    /// <summary>
    /// Tests a point 1.016 above the sample, which fails if it is too far away. It then fails a
    /// horizontal facing test when the cosine to forward is at most 0.34. That test is skipped when
    /// the sample is almost directly over or under the eye, or when forward is zero. Line of sight
    /// decides the rest.
    /// </summary>
    public static bool SampleSeen(IType05SearchWorld world, Type05Point eye, float forwardX, float forwardZ, Type05Point sample, float visionRange)
    {
        var above = new Type05Point(sample.X, sample.Y + 1.016f, sample.Z);
        if (Type05Point.Distance(eye, above) >= visionRange) return false;
        float dx = above.X - eye.X, dz = above.Z - eye.Z;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        float facing = MathF.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
        if (length > 1e-4f && facing > 0f && (dx * forwardX + dz * forwardZ) / (length * facing) <= 0.34f) return false;
        return world.Clear(eye, above);
    }

    /// Drops leads, cooldowns and visited areas at episode entry.
    public void Begin()
    {
        // ResetPlan also empties the timeout list here, unlike in Plan.
        ResetPlan();
        _watching = false;
        _watchTurned = false;
        _nextWatchAt = double.NegativeInfinity;
        _memory.ClearVisited();
    }

    public void Clear()
    {
        // Same reset as Begin, but visited areas in memory are kept.
        ResetPlan();
        _watching = false;
        _watchTurned = false;
        _nextWatchAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Only stops the window and sets no retry delay, so WatchStep may start a new one at once.
    /// </summary>
    public void CancelWatch() => _watching = false;

    /// Planning in bounded counted order.
    public int Plan(in Type05SearchInput input)
    {
        // Clearing the plan keeps the cooldown cells, so earlier timeouts still apply.
        int timeouts = _timeoutCount;
        ResetPlan();
        _timeoutCount = timeouts;
        // Must run before Rank, which reads the velocity flag set here.
        SetObservationDirection(in input);
        // Negative when no area is near; the branch, spot and adjacent sources are then skipped.
        int area = AreaOf(input.Origin);
        bool memory = input.InvestigationMemory;

        if (input.PersonalityLearning)
        {
            // Flank leads are added first, so they survive the capacity cap ahead of every other
            // kind.
            int flanks = _personality.Flanks(_world, input.Origin, input.Robot, input.Now, _flanks);
            for (int rank = 0; rank < flanks; rank++) Add(in _flanks[rank]);
        }
        _branchCount = 0;
        // Branches must be collected before TryIntercept, which picks among them.
        if (memory && area >= 0) CollectBranches(in input, area);
        if (memory && input.PredictiveSearch && TryIntercept(in input, out var intercept)) Add(in intercept);
        // Only the top four branches become leads, while TryIntercept considers up to six.
        int branches = Math.Min(_branchCount, 4);
        for (int rank = 0; rank < branches; rank++)
            Add(Type05LeadKind.Branch, _branches[_branchOrder[rank]].Point);
        if (input.PredictiveSearch && TryPrediction(in input, out var prediction)) Add(Type05LeadKind.Prediction, prediction);

        if (input.HidingMemory)
        {
            int remembered = _memory.RememberedHiding(input.Origin, input.Now, 2, _hidingPoints);
            for (int rank = 0; rank < remembered; rank++) Add(Type05LeadKind.HidingArea, _hidingPoints[rank]);
            AddCovers(in input);
        }
        if (area >= 0)
        {
            AddSpots(in input, area);
            AddAdjacent(in input, area);
        }
        // Rank sorts by score; AdmitRanked then takes only the first twelve.
        Rank(in input);
        AdmitRanked(in input);
        // Returns the admitted count, at most 12.
        return _queueCount;
    }

    public bool NextLead(double now, out Type05Lead lead)
    {
        // Pops in rank order. Cooled-down entries are discarded, not deferred, so each lead is
        // offered at most once per plan.
        while (_queueCount > 0)
        {
            var candidate = _queue[_queueHead++];
            _queueCount--;
            if (TimedOut(candidate.Point, now)) continue;
            lead = candidate;
            return true;
        }
        lead = default;
        return false;
    }

    public Type05LeadReject Walkable(Type05Point robot, Type05Point point, out float metres)
    {
        metres = 0f;
        // Within 1.143 m counts as already there; metres stays 0 in that case and when no route
        // exists.
        if (Type05Point.Distance(robot, point) <= 1.143f) return Type05LeadReject.Near;
        return _world.PathLength(robot, point, out metres) ? Type05LeadReject.None : Type05LeadReject.NoRoute;
    }

    /// Records a failed approach in investigation memory; a walk-time timeout also enters cooldown.
    public void ApproachFailed(Type05Point point, bool investigationMemory, bool timedOut, double now)
    {
        if (investigationMemory) _memory.Failed(_world, point, now);
        if (timedOut) MarkTimeout(point, now);
    }

    /// 20 s cooldown; refreshes an existing cell or evicts the earliest expiry at capacity.
    public void MarkTimeout(Type05Point point, double now)
    {
        // Cells are 0.2032 m cubes, so nearby points share one cooldown.
        Key(point, out int cx, out int cy, out int cz);
        int slot = -1;
        for (int i = 0; i < _timeoutCount; i++)
            if (_timeoutX[i] == cx && _timeoutY[i] == cy && _timeoutZ[i] == cz) { slot = i; break; }
        if (slot < 0)
        {
            // Eviction picks the smallest end time, which may already be past.
            if (_timeoutCount < _timeoutX.Length) slot = _timeoutCount++;
            else
            {
                slot = 0;
                for (int i = 1; i < _timeoutCount; i++) if (_timeoutUntil[i] < _timeoutUntil[slot]) slot = i;
            }
        }
        _timeoutX[slot] = cx;
        _timeoutY[slot] = cy;
        _timeoutZ[slot] = cz;
        _timeoutUntil[slot] = now + 20d;
    }

    /// Neighbour selection with search memory and without.
    public bool Fallback(in Type05SearchInput input, Type05Point origin, Random random, out Type05Point point)
    {
        // On failure, point stays equal to origin.
        point = origin;
        int area = AreaOf(origin);
        if (area < 0) return false;
        int count = Math.Min(_world.Neighbours(area, _neighbours), _neighbours.Length);
        if (count == 0) return false;
        if (!input.SearchMemory)
        {
            // Without search memory the choice is uniform over the neighbours, and visits are not
            // recorded.
            point = _world.AreaPoint(_neighbours[random.Next(count)]);
            return true;
        }
        // Marks the current area as visited, so later fallbacks favour other areas.
        _memory.Visit(area, input.Now);
        // An infinite age limit means any stored observation velocity is used; otherwise the
        // robot's forward is used.
        Direction(in input, double.PositiveInfinity, out float dirX, out float dirZ);
        Type05Point from = _world.AreaPoint(area);
        int best = -1;
        float bestScore = 0;
        for (int i = 0; i < count; i++)
        {
            Type05Point candidate = _world.AreaPoint(_neighbours[i]);
            // Age since the last visit is capped at 30 s, so long-unvisited areas tie on this
            // term.
            double age = Math.Min(30d, input.Now - _memory.VisitedAt(_neighbours[i]));
            // Example: age 30, straight ahead and 0.5 m higher gives 300 + 25 - 1.97 = 323.03.
            // Recency dominates, heading separates near ties and climbs cost a little.
            float score = 10f * (float)age + 25f * FlatDot(origin, candidate, dirX, dirZ) - 3.937008f * MathF.Abs(candidate.Y - from.Y);
            // Strict greater-than keeps the earliest neighbour on ties.
            if (best < 0 || score > bestScore) { best = i; bestScore = score; }
        }
        point = _world.AreaPoint(_neighbours[best]);
        return true;
    }

    /// Forward-only window at the recorded centre with its own schedule and timers.
    public Type05WatchStep WatchStep(in Type05SearchInput input)
    {
        // With either flag off it returns None and leaves any current window state as it is.
        if (!input.InvestigationMemory || !input.PredictiveSearch) return Type05WatchStep.None;
        double now = input.Now;
        // A finished window starts a 15 s cooldown before the next attempt.
        if (_watching && now >= _watchUntil)
        {
            _watching = false;
            _nextWatchAt = now + 15d;
            return Type05WatchStep.None;
        }
        if (!_watching)
        {
            // Needs more than 3 s of search left to start.
            if (now < _nextWatchAt || now + 3d >= input.SearchUntil) return Type05WatchStep.None;
            // A failed start retries after 0.75 s.
            if (!TryStartWatch(in input)) { _nextWatchAt = now + 0.75; return Type05WatchStep.None; }
        }
        // Keeps walking until within 0.762 m horizontally of the watch point; the 9 s deadline
        // keeps running meanwhile.
        if (Type05Point.PlanarDistance(input.Robot, _watchPoint) > 0.762f) return Type05WatchStep.Walk;
        if (!_watchTurned)
        {
            _watchTurned = true;
            // The first arrival resets the window to 5 s from now, capped by the search end,
            // replacing the limit set at start. Started at 100 and arrived at 106 with the search
            // ending at 200, the window ends at 111.
            _watchUntil = Math.Min(input.SearchUntil, now + 5d);
            return Type05WatchStep.Turn;
        }
        return Type05WatchStep.Hold;
    }

    /// Records visibility at the lead, its area centre and up to four neighbour centres.
    public int RecordInspection(in Type05SearchInput input, Type05Point leadPoint, float visionRange, out int blocked)
    {
        // Sample zero is the lead itself, even when it has no area.
        int area = AreaOf(leadPoint);
        int count = 0;
        _samplePoints[count] = leadPoint;
        _sampleAreas[count++] = area;
        if (area >= 0)
        {
            _samplePoints[count] = _world.AreaPoint(area);
            _sampleAreas[count++] = area;
            // Only the first four neighbours are sampled, so at most six samples fill the buffers.
            int neighbours = Math.Min(_world.Neighbours(area, _neighbours), _neighbours.Length);
            for (int i = 0; i < neighbours && i < 4; i++)
            {
                _samplePoints[count] = _world.AreaPoint(_neighbours[i]);
                _sampleAreas[count++] = _neighbours[i];
            }
        }
        int seen = 0;
        blocked = 0;
        for (int i = 0; i < count; i++)
        {
            if (SampleSeen(_world, input.Eye, input.ForwardX, input.ForwardZ, _samplePoints[i], visionRange))
            {
                // Every seen sample is recorded under the lead's area, with the sample's own area
                // and point alongside.
                _memory.RecordSeen(area, _sampleAreas[i], _samplePoints[i], input.Now);
                seen++;
            }
            else blocked++;
        }
        // Seen plus blocked equals the number of samples.
        return seen;
    }

    private void ResetPlan()
    {
        _desiredCount = 0;
        _consideredCount = 0;
        _queueHead = 0;
        _queueCount = 0;
        _admitted = 0;
        _pathQueries = 0;
        // Timeouts are cleared here too; Plan saves and restores the count around this call.
        _timeoutCount = 0;
        _branchCount = 0;
        for (int i = 0; i < 8; i++) _kindCounts[i] = 0;
    }

    private int AreaOf(Type05Point point) => _world.NearestArea(point, 3.048f, 2.032f);

    private void Add(in Type05Lead lead)
    {
        // When the list is full, the lead is dropped silently.
        if (_desiredCount == DesiredCapacity) return;
        _desired[_desiredCount] = lead;
        // Order stamps the insertion position.
        _desired[_desiredCount].Order = _desiredCount;
        _desiredCount++;
        _kindCounts[(byte)lead.Kind]++;
    }

    private void Add(Type05LeadKind kind, Type05Point point)
    {
        Type05Lead lead = default;
        lead.Kind = kind;
        lead.Point = point;
        Add(in lead);
    }

    /// <summary>
    /// Any unlisted kind, including Adjacent, scores 0.5.
    /// </summary>
    private static float BaseScore(Type05LeadKind kind) => kind switch
    {
        Type05LeadKind.Flank => 3f,
        Type05LeadKind.Intercept => 2.5f,
        Type05LeadKind.Branch => 1.5f,
        Type05LeadKind.Prediction => 2f,
        Type05LeadKind.HidingArea => 2f,
        Type05LeadKind.PropCover => 1f,
        Type05LeadKind.HidingSpot => 1.2f,
        _ => 0.5f,
    };

    /// <summary>
    /// Gives the cosine between the horizontal offset and the direction when the direction has unit
    /// length; horizontally coincident points return 0.
    /// </summary>
    private static float FlatDot(Type05Point from, Type05Point to, float dirX, float dirZ)
    {
        float dx = to.X - from.X, dz = to.Z - from.Z;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        return length <= 0f ? 0f : (dx * dirX + dz * dirZ) / length;
    }

    private void SetObservationDirection(in Type05SearchInput input)
    {
        _velocityDirection = false;
        // Only observations younger than 20 s and faster than 0.508 set the scoring bonus
        // direction.
        if (!_memory.HasObservationVelocity || input.Now - _memory.ObservationTime >= 20d) return;
        float speed = _memory.ObservationSpeed;
        if (speed <= 0.508f) return;
        _velocityDirection = true;
        _velocityX = _memory.ObservationVelocityX / speed;
        _velocityZ = _memory.ObservationVelocityZ / speed;
    }

    /// <summary>
    /// Uses the observation velocity when it is younger than maxAge with positive speed. Otherwise
    /// it uses the robot's normalised horizontal forward, or zero if that is zero.
    /// </summary>
    private void Direction(in Type05SearchInput input, double maxAge, out float dirX, out float dirZ)
    {
        if (_memory.HasObservationVelocity && input.Now - _memory.ObservationTime < maxAge)
        {
            float speed = _memory.ObservationSpeed;
            if (speed > 0f) { dirX = _memory.ObservationVelocityX / speed; dirZ = _memory.ObservationVelocityZ / speed; return; }
        }
        float length = MathF.Sqrt(input.ForwardX * input.ForwardX + input.ForwardZ * input.ForwardZ);
        dirX = length > 0f ? input.ForwardX / length : 0f;
        dirZ = length > 0f ? input.ForwardZ / length : 0f;
    }

    // Breadth-first walk over neighbouring areas within a radius and depth, shared by branch choice and spot discovery.
    private int Walk(int start, Type05Point origin, int maxDepth, float radius)
    {
        // The lists act as their own queue: scan moves forward while new areas are appended, which
        // gives breadth-first order.
        int count = 0;
        _walkArea[count] = start;
        _walkRoute[count] = 0f;
        _walkDepth[count] = 0;
        count++;
        for (int scan = 0; scan < count; scan++)
        {
            // Areas at maxDepth stay listed but are not expanded.
            if (_walkDepth[scan] >= maxDepth) continue;
            Type05Point from = _world.AreaPoint(_walkArea[scan]);
            int neighbours = Math.Min(_world.Neighbours(_walkArea[scan], _neighbours), _neighbours.Length);
            for (int i = 0; i < neighbours && count < 24; i++)
            {
                int area = _neighbours[i];
                bool seen = false;
                for (int prev = 0; prev < count; prev++) if (_walkArea[prev] == area) { seen = true; break; }
                if (seen) continue;
                Type05Point point = _world.AreaPoint(area);
                // Radius is measured in a straight line from origin, and a vertical step of 2.032
                // or more from the parent area blocks the edge.
                if (Type05Point.Distance(origin, point) >= radius || MathF.Abs(point.Y - from.Y) >= 2.032f) continue;
                _walkArea[count] = area;
                // Route sums straight-line hops along the discovery tree; it is not a path query.
                _walkRoute[count] = _walkRoute[scan] + Type05Point.Distance(from, point);
                _walkDepth[count] = _walkDepth[scan] + 1;
                count++;
            }
        }
        return count;
    }

    private void CollectBranches(in Type05SearchInput input, int start)
    {
        // Walks three hops within 17.78 m; the same radius normalises the route term of the score.
        int count = Walk(start, input.Origin, 3, 17.78f);
        Direction(in input, 20d, out float dirX, out float dirZ);
        _branchCount = 0;
        // Index zero is the start area and never becomes a branch.
        for (int i = 1; i < count; i++)
        {
            Type05Point point = _world.AreaPoint(_walkArea[i]);
            float dx = point.X - input.Origin.X, dz = point.Z - input.Origin.Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            float ahead = dx * dirX + dz * dirZ;
            // Ahead is clipped at zero so areas behind get no direction bonus, while AheadMetres
            // keeps the signed projection for TryIntercept.
            float dot = length > 0f ? MathF.Max(0f, ahead / length) : 0f;
            float evidence = _memory.Evidence(_walkArea[i], input.Now);
            float penalty = _memory.Penalty(_walkArea[i], point, input.Now);
            // Example score: Ahead 0.8, evidence 0, penalty 0 and route 8.89 give 1.6 - 0.5 = 1.1.
            _branches[_branchCount] = new Branch
            {
                Area = _walkArea[i],
                Point = point,
                Route = _walkRoute[i],
                Ahead = dot,
                AheadMetres = ahead,
                Score = 2f * dot + 3f * evidence - penalty - _walkRoute[i] / 17.78f,
            };
            _branchCount++;
        }
        for (int i = 0; i < _branchCount; i++)
        {
            int at = i;
            // Stable insertion sort by descending score; ties keep walk order.
            while (at > 0 && _branches[_branchOrder[at - 1]].Score < _branches[i].Score) { _branchOrder[at] = _branchOrder[at - 1]; at--; }
            _branchOrder[at] = i;
        }
    }

    private bool TryIntercept(in Type05SearchInput input, out Type05Lead lead)
    {
        lead = default;
        if (!_memory.HasObservationVelocity || _branchCount == 0) return false;
        double age = input.Now - _memory.ObservationTime;
        float speed = _memory.ObservationSpeed;
        // Interception needs an observation at most 8 s old with speed at least 1.016, whereas
        // TryPrediction accepts 0.508.
        if (age < 0d || age > 8d || speed < 1.016f) return false;
        // fugitive is the path length from the robot to the observed point; below, it is compared
        // with the robot's own path to each branch, offset by the branch's walk route.
        if (!_world.PathLength(input.Robot, _memory.ObservationPoint, out float fugitive)) return false;
        float pace = MathF.Max(0.508f, input.HuntSpeed);
        float target = MathF.Max(1.016f, speed);
        int best = -1;
        float bestScore = 0;
        int count = Math.Min(_branchCount, 6);
        for (int rank = 0; rank < count; rank++)
        {
            var branch = _branches[_branchOrder[rank]];
            // Only branches more than 1.524 m ahead along the direction qualify.
            if (branch.AheadMetres <= 1.524f) continue;
            if (_memory.Penalty(branch.Area, branch.Point, input.Now) >= 3f) continue;
            if (!_world.PathLength(input.Robot, branch.Point, out float ours)) continue;
            // The robot's path must be at least 0.889 m shorter, and at its pace it must arrive
            // before the branch route at the target's pace plus 2 s. Example: fugitive 10, route
            // 6, ours 8, pace 2, target 1.5 gives 8.889 < 16 and 4 < 6, so the branch passes.
            if (ours + 0.889f >= fugitive + branch.Route || ours / pace >= branch.Route / target + 2f) continue;
            // The largest distance margin wins, nudged by 0.3048 times the branch score.
            float score = fugitive + branch.Route - ours + branch.Score * 0.3048f;
            if (best < 0 || score > bestScore) { best = rank; bestScore = score; }
        }
        if (best < 0) return false;
        lead = new Type05Lead { Kind = Type05LeadKind.Intercept, Point = _branches[_branchOrder[best]].Point };
        return true;
    }

    private bool TryPrediction(in Type05SearchInput input, out Type05Point point)
    {
        point = default;
        if (!_memory.HasObservationVelocity) return false;
        double age = input.Now - _memory.ObservationTime;
        float speed = _memory.ObservationSpeed;
        if (age < 0d || age > 8d || speed < 0.508f) return false;
        // Projects 0.8 times the velocity ahead, capped at 3.556 m: velocity (5, 0) gives 4 m,
        // which is scaled down to 3.556.
        float dx = _memory.ObservationVelocityX * 0.8f;
        float dz = _memory.ObservationVelocityZ * 0.8f;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        if (length > 3.556f) { dx *= 3.556f / length; dz *= 3.556f / length; }
        Type05Point observed = _memory.ObservationPoint;
        // Height stays that of the observed point.
        point = new Type05Point(observed.X + dx, observed.Y, observed.Z + dz);
        return true;
    }

    private void AddCovers(in Type05SearchInput input)
    {
        int count = Math.Min(_world.Covers(input.Origin, 7.112f, _covers), _covers.Length);
        int added = 0;
        float standOff = 0.7048f;
        // added counts leads, not covers, so at most two qualifying covers contribute four corners
        // each.
        for (int i = 0; i < count && added < 8; i++)
        {
            Type05Cover cover = _covers[i];
            if (!IsCoverProp(in cover)) continue;
            // Low but wide covers get a focus near the floor and others one at standing height,
            // both relative to the origin height.
            bool crawl = 2f * cover.HalfY < 1.2192f && 2f * MathF.Min(cover.HalfX, cover.HalfZ) >= 0.9144f;
            var focus = new Type05Point(cover.Centre.X, input.Origin.Y + (crawl ? 0.3048f : 1.143f), cover.Centre.Z);
            for (int dirX = -1; dirX <= 1 && added < 8; dirX += 2)
                for (int dirZ = -1; dirZ <= 1 && added < 8; dirZ += 2, added++)
                {
                    Type05Lead lead = default;
                    lead.Kind = Type05LeadKind.PropCover;
                    // Each lead sits diagonally off a corner, 0.7048 beyond the half-extents on
                    // both X and Z, at origin height.
                    lead.Point = new Type05Point(cover.Centre.X + dirX * (cover.HalfX + standOff), input.Origin.Y, cover.Centre.Z + dirZ * (cover.HalfZ + standOff));
                    lead.HasFocus = true;
                    lead.Focus = focus;
                    Add(in lead);
                }
        }
    }

    private void AddSpots(in Type05SearchInput input, int start)
    {
        // Depth 24 never binds, because a 24-entry list reaches depth 23 at most; the radius and
        // step limits bound this walk.
        int count = Walk(start, input.Origin, 24, 12.7f);
        int spots = 0;
        // The start area is included, and at most six spots are taken in breadth-first order.
        for (int scan = 0; scan < count && spots < 6; scan++)
        {
            Type05Point area = _world.AreaPoint(_walkArea[scan]);
            Type05HideKind kind = ClassifyAt(_world, area);
            if (kind == Type05HideKind.Open) continue;
            Type05Point point = area;
            float length = Type05Point.PlanarDistance(area, input.Origin);
            // A far area gets a stand point 1.524 m from its centre toward the origin: 5 m away
            // gives scale 0.3048, placing the point 1.524 m along that line.
            if (length > 1.524f) { float scale = 1.524f / length; point = new Type05Point(area.X + (input.Origin.X - area.X) * scale, area.Y, area.Z + (input.Origin.Z - area.Z) * scale); }
            Type05Lead lead = default;
            lead.Kind = Type05LeadKind.HidingSpot;
            lead.Point = point;
            lead.HasFocus = true;
            // Focus is 0.6096 above the area centre, and the classified kind is stored so ScoreOf
            // need not probe again.
            lead.Focus = new Type05Point(area.X, area.Y + 0.6096f, area.Z);
            lead.HasHide = true;
            lead.Hide = kind;
            Add(in lead);
            spots++;
        }
    }

    private void AddAdjacent(in Type05SearchInput input, int start)
    {
        int count = Math.Min(_world.Neighbours(start, _neighbours), _neighbours.Length);
        Direction(in input, double.PositiveInfinity, out float dirX, out float dirZ);
        for (int i = 0; i < count; i++)
        {
            _adjacentPoints[i] = _world.AreaPoint(_neighbours[i]);
            _adjacentDots[i] = FlatDot(input.Origin, _adjacentPoints[i], dirX, dirZ);
            _adjacentTaken[i] = false;
        }
        // Picks the three neighbours most aligned with the direction; ties keep the lower index.
        for (int rank = 0; rank < 3 && rank < count; rank++)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
                if (!_adjacentTaken[i] && (best < 0 || _adjacentDots[i] > _adjacentDots[best])) best = i;
            _adjacentTaken[best] = true;
            Add(Type05LeadKind.Adjacent, _adjacentPoints[best]);
        }
    }

    private float ScoreOf(in Type05Lead lead, in Type05SearchInput input)
    {
        // Example: a Flank 11.43 m from the robot starts at 3 - 0.5 = 2.5.
        float score = BaseScore(lead.Kind) - Type05Point.Distance(input.Robot, lead.Point) / 22.86f;
        if (input.InvestigationMemory)
        {
            int area = AreaOf(lead.Point);
            if (area >= 0) score += 2f * _memory.Evidence(area, input.Now) - 0.5f * _memory.Penalty(area, lead.Point, input.Now);
        }
        // Only positive alignment with the recent velocity adds to the score, by up to 0.8.
        if (_velocityDirection)
            score += 0.8f * MathF.Max(0f, FlatDot(input.Origin, lead.Point, _velocityX, _velocityZ));
        if (lead.HasFocus)
        {
            // Leads without a stored hide kind are probed here.
            Type05HideKind kind = lead.HasHide ? lead.Hide : ClassifyAt(_world, lead.Point);
            score += 0.6f * _memory.Preference(input.TargetClientId, kind, input.Now);
        }
        return score;
    }

    private void Rank(in Type05SearchInput input)
    {
        // Scores are computed once before sorting; _order uses the same stable descending
        // insertion sort as the branches.
        for (int i = 0; i < _desiredCount; i++) _desired[i].Score = ScoreOf(in _desired[i], in input);
        for (int i = 0; i < _desiredCount; i++)
        {
            int at = i;
            while (at > 0 && _desired[_order[at - 1]].Score < _desired[i].Score) { _order[at] = _order[at - 1]; at--; }
            _order[at] = i;
        }
    }

    private void AdmitRanked(in Type05SearchInput input)
    {
        // Only the top twelve are considered; the rest are neither queued nor reported.
        _consideredCount = Math.Min(12, _desiredCount);
        for (int rank = 0; rank < _consideredCount; rank++)
        {
            var lead = _desired[_order[rank]];
            lead.Rank = rank;
            lead.RouteChecked = false;
            lead.RouteLength = 0f;
            // Admit snaps the point, and the snapped point is what the route check, the refusal
            // tests and the queue use.
            lead.Reject = _world.Admit(lead.Point, 2.54f, 2.032f, 1.016f, out var snapped);
            // Only four path queries run per plan, so later leads that Admit accepts skip the
            // route check and keep RouteChecked false.
            if (lead.Reject == Type05LeadReject.None && _pathQueries < 4)
            {
                _pathQueries++;
                if (_world.PathLength(input.Robot, snapped, out float length))
                {
                    lead.RouteChecked = true;
                    lead.RouteLength = length;
                }
                else lead.Reject = Type05LeadReject.NoRoute;
            }
            // Refusal tests run only after the route check passes.
            if (lead.Reject == Type05LeadReject.None) lead.Reject = Refuse(in input, snapped);
            if (lead.Reject == Type05LeadReject.None)
            {
                lead.Point = snapped;
                lead.Admitted = true;
                _queue[_queueCount++] = lead;
                _admitted++;
            }
            else lead.Admitted = false;
            // Every considered lead is stored with its reject reason, admitted or not.
            _considered[rank] = lead;
        }
    }

    private Type05LeadReject Refuse(in Type05SearchInput input, Type05Point snapped)
    {
        // Duplicates are judged against leads already queued, so the higher-ranked of two close
        // leads wins.
        for (int i = 0; i < _queueCount; i++)
            if (Type05Point.Distance(snapped, _queue[i].Point) < 1.016f) return Type05LeadReject.Duplicate;
        // A point within 1.016 m of the origin is refused.
        if (Type05Point.Distance(snapped, input.Origin) <= 1.016f) return Type05LeadReject.Origin;
        if (input.InvestigationMemory)
        {
            int area = AreaOf(snapped);
            // Uses the same penalty threshold of 3 as TryIntercept.
            if (area >= 0 && _memory.Penalty(area, snapped, input.Now) >= 3f) return Type05LeadReject.Penalty;
        }
        return Type05LeadReject.None;
    }

    private bool TryStartWatch(in Type05SearchInput input)
    {
        int area = AreaOf(input.Origin);
        if (area < 0) return false;
        // Rebuilds branches from the current origin, overwriting those from the last plan.
        CollectBranches(in input, area);
        int count = Math.Min(_branchCount, 4);
        for (int rank = 0; rank < count; rank++)
        {
            var branch = _branches[_branchOrder[rank]];
            // Areas with fewer than two neighbours are passed over.
            if (Math.Min(_world.Neighbours(branch.Area, _neighbours), _neighbours.Length) < 2) continue;
            if (_world.Admit(branch.Point, 2.54f, 2.032f, 1.016f, out var admitted) != Type05LeadReject.None) continue;
            if (!_world.PathLength(input.Robot, admitted, out _)) continue;
            _watching = true;
            _watchTurned = false;
            _watchPoint = admitted;
            // Looks back at the origin from 1.27 above it.
            _watchLook = new Type05Point(input.Origin.X, input.Origin.Y + 1.27f, input.Origin.Z);
            // Sets an initial 9 s limit, which WatchStep replaces on arrival.
            _watchUntil = Math.Min(input.SearchUntil, input.Now + 9d);
            return true;
        }
        return false;
    }

    private static void Key(Type05Point point, out int x, out int y, out int z)
    {
        // Floor keeps negative coordinates in their own cells: an X of -0.1 maps to -1, not 0.
        x = (int)MathF.Floor(point.X / 0.2032f);
        y = (int)MathF.Floor(point.Y / 0.2032f);
        z = (int)MathF.Floor(point.Z / 0.2032f);
    }

    private bool TimedOut(Type05Point point, double now)
    {
        Key(point, out int x, out int y, out int z);
        for (int i = 0; i < _timeoutCount; i++)
            if (_timeoutX[i] == x && _timeoutY[i] == y && _timeoutZ[i] == z && now < _timeoutUntil[i]) return true;
        return false;
    }

    /// <summary>
    /// One scored area from CollectBranches; Route is the accumulated walk distance, Ahead the
    /// clipped cosine and AheadMetres the signed projection.
    /// </summary>
    private struct Branch
    {
        public int Area;
        public Type05Point Point;
        public float Route;
        public float Ahead;
        public float AheadMetres;
        public float Score;
    }
}
