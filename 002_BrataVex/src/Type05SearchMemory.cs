#nullable enable
using System;

namespace BrataVex;

/// <summary>
/// What this hunter has learned while searching: evidence per area, which decays over
/// time; areas that were searched without success; sampled sight points; where players
/// were seen hiding; which kinds of hiding place each client tends to use; and which
/// areas the hunter has visited.
/// </summary>
internal sealed class Type05SearchMemory
{
    private const int SampleSlots = 17;
    private const double SampleLifetime = 90;  // a sample is kept this many seconds
    private const double Cooldown = 8;         // a failed area stays cold this long
    private const int KindClients = 32;
    private const int KindsLearned = 3;

    private struct Entry
    {
        public int Area;
        public double Updated;
        public double Evidence;
        public float Strength;
        public double Inspected;
        public double FailedUntil;
        public int SampleCount;
    }

    private int _entryCount;
    private readonly Entry[] _entries = new Entry[128];
    private readonly Type05Point[] _samplePoints = new Type05Point[128 * SampleSlots];
    private readonly double[] _sampleTimes = new double[128 * SampleSlots];

    private int _hideCount;
    private readonly int[] _hideArea = new int[64];
    private readonly Type05Point[] _hidePoint = new Type05Point[64];  // Feet
    private readonly double[] _hideTime = new double[64];
    private readonly float[] _hideVisits = new float[64];
    private readonly bool[] _hideTaken = new bool[64];

    // What this hunter has learned about each client's hiding habits: one value per
    // hiding kind per client, fading over ten minutes since it was last reinforced.
    private int _kindCount;
    private readonly ulong[] _kindClient = new ulong[KindClients];
    private readonly double[] _kindGate = new double[KindClients];
    private readonly float[] _kindValue = new float[KindClients * KindsLearned];
    private readonly double[] _kindAt = new double[KindClients * KindsLearned];

    private int _visitedCount;
    private readonly int[] _visitedArea = new int[64];
    private readonly double[] _visitedAt = new double[64];

    public bool HasObservation { get; private set; }
    public Type05Point ObservationPoint { get; private set; }  // Feet
    public double ObservationTime { get; private set; }
    public int ObservedSlot { get; private set; } = -1;
    public ulong ObservedClient { get; private set; }
    public bool HasObservationVelocity { get; private set; }
    public float ObservationVelocityX { get; private set; }
    public float ObservationVelocityZ { get; private set; }
    public float ObservationSpeed =>
        MathF.Sqrt(ObservationVelocityX * ObservationVelocityX + ObservationVelocityZ * ObservationVelocityZ);

    public Type05SearchMemory() => Clear();

    public int EvidenceCount => _entryCount;
    public int HidingCount => _hideCount;
    public int SampleCount(int area) { int i = Find(area); return i >= 0 ? _entries[i].SampleCount : 0; }

    /// <summary>How strongly a piece of evidence counts. Anything but a sound counts fully;
    /// a sound without extra noises counts 0.65, otherwise it scales with loudness.</summary>
    public static float EvidenceStrength(Type05Certainty certainty, float loudness, bool extraNoises)
    {
        if (certainty != Type05Certainty.Sound) return 1f;
        if (!extraNoises) return 0.65f;
        float x = float.IsFinite(loudness) ? loudness : 1f;
        // Loudness maps linearly: 0 gives 0.35, 1 gives 0.65, 2 gives 0.95 and louder stays at
        // 0.95; a non-finite loudness counts as 1.
        return Math.Clamp(0.35f + 0.3f * x, 0.35f, 0.95f);
    }

    public void Clear()
    {
        _entryCount = 0;
        _hideCount = 0;
        _kindCount = 0;
        _visitedCount = 0;
        HasObservation = false;
        ObservedSlot = -1;
        ObservedClient = 0;
        ObservationPoint = default;
        // -Infinity with HasObservation false means the next sighting cannot derive a velocity
        // from stale data.
        ObservationTime = double.NegativeInfinity;
        HasObservationVelocity = false;
        ObservationVelocityX = 0f;
        ObservationVelocityZ = 0f;
    }

    public void ClearVisited()
    {
        _visitedCount = 0;
    }

    /// <summary>Files evidence at a point against the nearest area; the latest evidence
    /// sets the area's strength.</summary>
    public void Observe(IType05SearchWorld world, Type05Point point, Type05Certainty certainty,
        float loudness, bool extraNoises, double now)
    {
        int area = AreaOf(world, point);
        if (area < 0) return;
        int i = Touch(area, now);
        _entries[i].Evidence = now;
        _entries[i].Strength = EvidenceStrength(certainty, loudness, extraNoises);
    }

    public float Evidence(int area, double now)
    {
        int i = Find(area);
        if (i < 0 || double.IsNegativeInfinity(_entries[i].Evidence)) return 0f;
        double age = Math.Max(0, now - _entries[i].Evidence);
        // Exponential decay with a 45 second time constant: a full-strength piece of evidence 45 s
        // old scores about 0.37.
        return (float)(_entries[i].Strength * Math.Exp(-age / 45));
    }

    public void Failed(IType05SearchWorld world, Type05Point point, double now)
    {
        int area = AreaOf(world, point);
        if (area >= 0) Failed(area, now);
    }

    public void Failed(int area, double now)
    {
        int i = Touch(area, now);
        _entries[i].FailedUntil = now + Cooldown;
    }

    /// <summary>Records a point the hunter has looked at, against the area it looked from
    /// (which also lifts that area's cooldown) and the area the point lies in.</summary>
    public void RecordSeen(int originArea, int sampleArea, Type05Point sample, double now)
    {
        if (originArea >= 0)
        {
            int i = Touch(originArea, now);
            AddSample(i, sample, now);
            // Looking out from an area counts as progress there, so its failure cooldown is
            // cleared at once.
            _entries[i].FailedUntil = double.NegativeInfinity;
        }
        // A point in the same area as the origin is stored only once.
        if (sampleArea >= 0 && sampleArea != originArea)
            AddSample(Touch(sampleArea, now), sample, now);
    }

    /// <summary>Cost of searching a point in an area: a flat penalty while the area is
    /// cold, plus a fading penalty for points close to recent samples, as long as no
    /// newer evidence arrived since the area was inspected.</summary>
    public float Penalty(int area, Type05Point point, double now)
    {
        int i = Find(area);
        if (i < 0) return 0f;

        float penalty = now < _entries[i].FailedUntil ? 4f : 0f;
        // Sample proximity only counts when nothing was heard or seen in the area after its last
        // inspection, so fresh evidence always outweighs "already looked there".
        if (!double.IsNegativeInfinity(_entries[i].Inspected) && _entries[i].Evidence <= _entries[i].Inspected)
        {
            float seen = 0f;
            int at = i * SampleSlots;
            for (int n = 0; n < _entries[i].SampleCount; n++)
            {
                if (Type05Point.Distance(point, _samplePoints[at + n]) >= 1.143f) continue;
                // Linear fade over 45 seconds: a sample 15 s old gives 3 * (1 - 15/45) = 2; the
                // strongest nearby sample wins rather than the sum.
                double fade = 1 - (now - _sampleTimes[at + n]) / 45;
                seen = MathF.Max(seen, 3f * (float)Math.Max(0, fade));
            }
            penalty += seen;
        }
        return penalty;
    }

    /// <summary>A player was seen at these feet. Derives a capped velocity from the previous
    /// sighting of the same player within a second; a crouching or nearly still player is
    /// remembered as hiding when hiding memory is on.</summary>
    public void Sighted(IType05SearchWorld world, int slot, ulong clientId, Type05Point feet,
        bool crouching, bool hidingMemory, double now)
    {
        if (!Type05SightObservation.Finite(feet)) return;

        bool timed = false;
        float vx = 0, vz = 0;
        if (HasObservation && ObservedSlot == slot && ObservedClient == clientId)
        {
            double dt = now - ObservationTime;
            // Only sightings of the same slot and client under a second apart give a velocity; a
            // stale or reordered sighting leaves it zero and HasObservationVelocity false.
            if (dt > 0 && dt < 1)
            {
                timed = true;
                vx = (float)((feet.X - ObservationPoint.X) / dt);
                vz = (float)((feet.Z - ObservationPoint.Z) / dt);
            }
        }

        float speed = MathF.Sqrt(vx * vx + vz * vz);
        float cap = Type05BodyTuning.Metres(600f);
        // Scaling both components keeps the direction and limits only the length, so a teleport or
        // lag spike cannot yield an absurd speed.
        if (speed > cap) { vx *= cap / speed; vz *= cap / speed; }

        HasObservation = true;
        ObservedSlot = slot;
        ObservedClient = clientId;
        ObservationPoint = feet;
        ObservationTime = now;
        HasObservationVelocity = timed;
        ObservationVelocityX = vx;
        ObservationVelocityZ = vz;

        if (!hidingMemory) return;
        // The still-player test needs a measured velocity; a first sighting with no velocity
        // counts only if the player is crouching.
        if (crouching || (timed && ObservationSpeed < 0.635f))
        {
            RecordHiding(world, feet, now);
            LearnKind(world, clientId, feet, now);
        }
    }

    /// <summary>How much this client is known to favour a kind of hiding place, fading
    /// over ten minutes since it was last learned.</summary>
    public float Preference(ulong clientId, Type05HideKind kind, double now)
    {
        int client = FindClient(clientId);
        if (client < 0 || kind == Type05HideKind.Open) return 0f;
        // The slot assumes Open is kind 0 and the learned kinds follow as 1 to KindsLearned; a
        // kind numbered above that would spill into the next client's slots.
        int slot = client * KindsLearned + (int)kind - 1;
        double fade = 1 - (now - _kindAt[slot]) / 600;
        return _kindValue[slot] * (float)Math.Max(0, fade);
    }

    /// <summary>Fills <paramref name="into"/> with remembered hiding spots near the origin,
    /// most visited first, and returns how many were written.</summary>
    public int RememberedHiding(Type05Point origin, double now, int limit, Type05Point[] into)
    {
        int cap = Math.Min(limit, into.Length);
        for (int i = 0; i < _hideCount; i++) _hideTaken[i] = false;

        int count = 0;
        while (count < cap)
        {
            // Most-seen-wins: among unexpired, unclaimed rows within the neighbourhood
            // radius, pick highest visits. Ties go to lowest index.
            int bestIdx = -1;
            for (int i = 0; i < _hideCount; i++)
            {
                if (_hideTaken[i]) continue;
                // Rows older than 300 seconds are skipped here but stay in the table until
                // replaced.
                if (now - _hideTime[i] >= 300) continue;
                if (Type05Point.Distance(origin, _hidePoint[i]) >= 11.43f) continue;
                // Strict greater-than leaves ties with the lowest index. Each pass claims one row,
                // so the result has no duplicates and ends early when no row qualifies.
                if (bestIdx < 0 || _hideVisits[i] > _hideVisits[bestIdx])
                    bestIdx = i;
            }
            if (bestIdx < 0) break;
            _hideTaken[bestIdx] = true;
            into[count++] = _hidePoint[bestIdx];
        }
        return count;
    }

    /// <summary>Stamps an area as visited now; when full, the oldest visit is replaced.</summary>
    public void Visit(int area, double now)
    {
        for (int i = 0; i < _visitedCount; i++)
            if (_visitedArea[i] == area) { _visitedAt[i] = now; return; }
        int slot;
        // When full, the oldest stamp is overwritten; an area already present is only restamped
        // and never takes a second slot.
        if (_visitedCount == _visitedArea.Length)
        {
            slot = 0;
            for (int i = 1; i < _visitedCount; i++)
                if (_visitedAt[i] < _visitedAt[slot]) slot = i;
        }
        else slot = _visitedCount++;
        _visitedArea[slot] = area;
        _visitedAt[slot] = now;
    }

    /// <summary>When the hunter last stood in this area, or -Infinity if never.</summary>
    public double VisitedAt(int area)
    {
        for (int i = 0; i < _visitedCount; i++)
            if (_visitedArea[i] == area) return _visitedAt[i];
        return double.NegativeInfinity;
    }

    // ---- privates ----

    private static int AreaOf(IType05SearchWorld world, Type05Point point)
        => world.NearestArea(point, 3.048f, 2.032f);

    private int Find(int area)
    {
        for (int i = 0; i < _entryCount; i++)
            if (_entries[i].Area == area) return i;
        return -1;
    }

    private int Touch(int area, double now)
    {
        int i = Find(area);
        if (i < 0)
        {
            // The table has a fixed size; once full, the row updated longest ago is reset for the
            // new area, losing its evidence, cooldown and samples.
            if (_entryCount < _entries.Length) i = _entryCount++;
            else
            {
                i = 0;
                for (int k = 1; k < _entryCount; k++)
                    if (_entries[k].Updated < _entries[i].Updated) i = k;
            }
            // Fields default to -Infinity so a new row reports no evidence, no inspection and no
            // cooldown until set.
            _entries[i] = new Entry { Area = area,
                Evidence = double.NegativeInfinity,
                Inspected = double.NegativeInfinity,
                FailedUntil = double.NegativeInfinity };
        }
        _entries[i].Updated = now;
        return i;
    }

    private void AddSample(int index, Type05Point sample, double now)
    {
        int at = index * SampleSlots;
        int kept = 0;
        for (int n = 0; n < _entries[index].SampleCount; n++)
        {
            if (now - _sampleTimes[at + n] > SampleLifetime) continue;
            _samplePoints[at + kept] = _samplePoints[at + n];
            _sampleTimes[at + kept] = _sampleTimes[at + n];
            kept++;
        }
        // When every slot is still live, the oldest sample is dropped so the new one fits without
        // writing past its SampleSlots.
        if (kept > SampleSlots - 1)
        {
            Array.Copy(_samplePoints, at + 1, _samplePoints, at, SampleSlots - 1);
            Array.Copy(_sampleTimes, at + 1, _sampleTimes, at, SampleSlots - 1);
            kept = SampleSlots - 1;
        }
        _samplePoints[at + kept] = sample;
        _sampleTimes[at + kept] = now;
        _entries[index].SampleCount = kept + 1;
        // Stamping Inspected here is what lets Penalty apply the sample penalty; newer evidence
        // from Observe (Evidence > Inspected) turns it back off until the area is looked at again.
        _entries[index].Inspected = now;
    }

    private void RecordHiding(IType05SearchWorld world, Type05Point feet, double now)
    {
        // Hiding spots use a tighter horizontal reach than AreaOf's 3.048, so a spot is tied only
        // to an area close under the feet.
        int area = world.NearestArea(feet, 2.286f, 2.032f);
        if (area < 0) return;

        int i = -1;
        for (int k = 0; k < _hideCount; k++)
            if (_hideArea[k] == area) { i = k; break; }
        if (i < 0)
        {
            if (_hideCount < _hideArea.Length) i = _hideCount++;
            else
            {
                i = 0;
                for (int k = 1; k < _hideCount; k++)
                    if (_hideTime[k] < _hideTime[i]) i = k;
            }
            _hideArea[i] = area;
            // Visits are reset only when a row is newly taken or reused; afterwards each sighting
            // adds 0.1 up to 5, so 50 sightings reach the cap.
            _hideVisits[i] = 0f;
        }
        _hidePoint[i] = feet;
        _hideTime[i] = now;
        _hideVisits[i] = MathF.Min(5f, _hideVisits[i] + 0.1f);
    }

    private int FindClient(ulong clientId)
    {
        for (int i = 0; i < _kindCount; i++)
            if (_kindClient[i] == clientId) return i;
        return -1;
    }

    // Learns which kind of hiding place a client used, at most once per cooldown per
    // client; when the table is full, the client with the oldest gate is replaced.
    private void LearnKind(IType05SearchWorld world, ulong clientId, Type05Point feet, double now)
    {
        int client = FindClient(clientId);
        // A known client is ignored until its gate passes, so a player crouching in place over
        // many frames teaches at most one step per Cooldown seconds.
        if (client >= 0 && now < _kindGate[client]) return;

        if (client < 0)
        {
            if (_kindCount < KindClients) client = _kindCount++;
            else
            {
                client = 0;
                for (int k = 1; k < _kindCount; k++)
                    if (_kindGate[k] < _kindGate[client]) client = k;
            }
            _kindClient[client] = clientId;
            for (int k = 0; k < KindsLearned; k++)
                _kindValue[client * KindsLearned + k] = 0f;
        }
        // The gate is set before classifying, so an Open result still uses up this client's
        // cooldown.
        _kindGate[client] = now + Cooldown;

        Type05HideKind kind = Type05SearchPlan.ClassifyAt(world, feet);
        if (kind == Type05HideKind.Open) return;
        float current = Preference(clientId, kind, now);
        int slot = client * KindsLearned + (int)kind - 1;
        // Adding 1 to the faded current value, capped at 3, means repeated use lifts the
        // preference while a long gap lets it fall back first; a fresh client starts from 0, so
        // its first use gives 1.
        _kindValue[slot] = MathF.Min(3f, current + 1f);
        _kindAt[slot] = now;
    }
}
