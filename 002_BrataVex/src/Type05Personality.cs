/*
 * Keeps per-player memory for one robot and derives mood values from a reactor ratio. Records are
 * indexed by a player slot from 0 to 31 and count as valid only while the stored client id
 * matches; Impact, Sighted and LearnEscape reset a record when the slot's client changes. Damage
 * within the last 300 s makes a player "recent", and sighting a recent player sets an 8 s
 * recognition window. Watch samples one player's positions, LearnEscape turns a recent move that
 * ends beside cover into a per-cover habit with a direction, and Flanks uses those habits to
 * choose two corner points around that cover.
 */
using System;

namespace BrataVex;

internal sealed class Type05Personality
{
    /// <summary>
    /// One reusable record per player slot; Find checks Used and Client before trusting a record.
    /// </summary>
    private readonly Record[] _records = new Record[32];
    /// <summary>
    /// Only one player can be recognised at a time; _recognisedUntil is negative infinity when
    /// nobody is.
    /// </summary>
    private int _recognisedSlot;
    private ulong _recognisedClient;
    private double _recognisedUntil;
    /// <summary>
    /// The movement history follows a single player, and _historySlot is -1 when no history exists.
    /// </summary>
    private int _historySlot;
    private ulong _historyClient;
    private readonly Type05Point[] _historyPoints = new Type05Point[8];
    private readonly double[] _historyTimes = new double[8];
    private int _historyCount;
    /// <summary>
    /// Scratch buffers, overwritten by world.Covers and Flanks on each call.
    /// </summary>
    private readonly Type05Cover[] _covers = new Type05Cover[24];
    private readonly Type05Point[] _corners = new Type05Point[4];
    private readonly float[] _cornerScores = new float[4];
    private readonly bool[] _cornerTaken = new bool[4];

    public Type05Personality()
    {
        for (int slot = 0; slot < _records.Length; slot++)
        {
            _records[slot] = new Record();
        }
        Clear();
    }

    /// <summary>
    /// A ratio of 0.55 or more gives 0, and 0.15 or less gives 1, with a linear change between. For
    /// example, reactor 30 of 100 gives (0.55 − 0.3) / 0.4 = 0.625. Non-finite inputs or a maximum
    /// that is not positive give 0.
    /// </summary>
    public static float Temper(float reactor, float maximum)
    {
        if (!float.IsFinite(reactor) || !float.IsFinite(maximum) || maximum <= 0f)
        {
            return 0f;
        }
        double health = (double)reactor / maximum;
        return (float)Math.Clamp((0.55 - health) / 0.4, 0.0, 1.0);
    }

    /// <summary>
    /// At full temper, listening is cut to 70% of its length, cadence drops from 0.1 s to 0.07 s,
    /// and the sight threshold falls to 78%.
    /// </summary>
    public static float ListenSeconds(float seconds, float temper)
    {
        return seconds * (1f - 0.3f * temper);
    }

    public static double CadenceSeconds(float temper)
    {
        return 0.1 - 0.03 * temper;
    }

    public static float SightThreshold(float threshold, float temper)
    {
        return threshold * (1f - 0.22f * temper);
    }

    /// <summary>
    /// The larger factor wins and the two do not multiply, so full temper gives 1.06 but
    /// recognition still gives 1.08.
    /// </summary>
    public static float ChaseFactor(float temper, bool recognised)
    {
        float chase = 1f + 0.06f * temper;
        float recognition = recognised ? 1.08f : 1f;
        return MathF.Max(chase, recognition);
    }

    public bool Recognized(int slot, ulong clientId, double now)
    {
        return _recognisedSlot == slot && _recognisedClient == clientId && now < _recognisedUntil;
    }

    public double RecognizedUntil => _recognisedUntil;
    public int HistorySlot => _historySlot;
    public int HistoryCount => _historyCount;

    public int HabitEscapes(int slot, ulong clientId, int coverKey)
    {
        Record record = Find(slot, clientId);
        if (record == null)
        {
            return 0;
        }
        int index = record.HabitIndex(coverKey);
        return index >= 0 ? record.HabitEscapes[index] : 0;
    }

    /// <summary>
    /// Counts hits from this client, capped at 8, and stamps the time that Recent measures against.
    /// </summary>
    public int Impact(int slot, ulong clientId, double now)
    {
        if ((uint)slot >= (uint)_records.Length)
        {
            return 0;
        }
        Record record = _records[slot];
        if (!record.Used || record.Client != clientId)
        {
            record.Reset(clientId);
        }
        record.Attacks = Math.Min(8, record.Attacks + 1);
        record.DamagedAt = now;
        return record.Attacks;
    }

    public float SelectionFactor(int slot, ulong clientId, double now)
    {
        return Recent(Find(slot, clientId), now) ? 0.85f : 1f;
    }

    /// <summary>
    /// LastSeen is updated even when the player is not recent. The cue needs more than 5 s out of
    /// sight and more than 25 s since the last cue; a freshly reset record has negative-infinity
    /// times, so its first qualifying sighting always cues. A true result also sets recognition for
    /// 8 s.
    /// </summary>
    public bool Sighted(int slot, ulong clientId, double now, out bool cue)
    {
        cue = false;
        if ((uint)slot >= (uint)_records.Length)
        {
            return false;
        }

        Record record = _records[slot];
        if (!record.Used || record.Client != clientId)
        {
            record.Reset(clientId);
        }

        double lost = now - record.LastSeen;
        double cued = now - record.CuedAt;
        record.LastSeen = now;
        if (!Recent(record, now))
        {
            return false;
        }
        cue = lost > 5.0
            && cued > 25.0;
        if (cue)
        {
            record.CuedAt = now;
        }
        _recognisedSlot = slot;
        _recognisedClient = clientId;
        _recognisedUntil = now + 8.0;
        return true;
    }

    public void EndRecognition()
    {
        _recognisedSlot = -1;
        _recognisedClient = 0UL;
        _recognisedUntil = double.NegativeInfinity;
    }

    public void ClearAction()
    {
        EndRecognition();
    }

    /// <summary>
    /// Clearing Used is enough to hide the record from Find; Reset restores the other fields when
    /// the slot is used again.
    /// </summary>
    public void Forget(int slot)
    {
        if ((uint)slot < (uint)_records.Length)
        {
            _records[slot].Used = false;
            _records[slot].Attacks = 0;
            _records[slot].HabitCount = 0;
        }
        if (_recognisedSlot == slot)
        {
            EndRecognition();
        }
        if (_historySlot == slot)
        {
            ClearHistory();
        }
    }

    public void Clear()
    {
        for (int slot = 0; slot < _records.Length; slot++)
        {
            _records[slot].Used = false;
            _records[slot].Attacks = 0;
            _records[slot].HabitCount = 0;
        }
        EndRecognition();
        ClearHistory();
    }

    /// <summary>
    /// Samples must be at least 0.25 s apart. A gap of more than 3 s restarts the same player's
    /// history, and a full buffer shifts left to drop the oldest sample, so the buffer holds the
    /// latest 8 samples.
    /// </summary>
    public void Watch(int slot, ulong clientId, Type05Point feet, double now)
    {
        if ((uint)slot >= (uint)_records.Length)
        {
            return;
        }
        if (_historySlot != slot || _historyClient != clientId)
        {
            ClearHistory();
            _historySlot = slot;
            _historyClient = clientId;
        }
        else if (_historyCount > 0 && now - _historyTimes[_historyCount - 1] > 3.0)
        {
            _historyCount = 0;
        }
        if (_historyCount > 0 && now - _historyTimes[_historyCount - 1] < 0.25)
        {
            return;
        }

        if (_historyCount == _historyPoints.Length)
        {
            for (int index = 1; index < _historyCount; index++)
            {
                _historyPoints[index - 1] = _historyPoints[index];
                _historyTimes[index - 1] = _historyTimes[index];
            }
            _historyCount--;
        }
        _historyPoints[_historyCount] = feet;
        _historyTimes[_historyCount] = now;
        _historyCount++;
    }

    /// <summary>
    /// Learns only from at least two samples whose first-to-latest planar move is at least 0.635
    /// and whose latest sample is at most 3 s old. Learning is limited to once per 1.5 s and once
    /// per latest sample, and the move must end within 2.54 of a cover prop's bounds.
    /// </summary>
    public bool LearnEscape(IType05SearchWorld world, double now)
    {
        if (_historySlot < 0 || _historyCount < 2)
        {
            return false;
        }
        Type05Point first = _historyPoints[0];
        Type05Point latest = _historyPoints[_historyCount - 1];
        double latestTime = _historyTimes[_historyCount - 1];
        float distance = Type05Point.PlanarDistance(first, latest);
        if (distance < 0.635f || now - latestTime > 3.0)
        {
            return false;
        }
        Record record = Find(_historySlot, _historyClient);
        if (record == null)
        {
            // A player with no record gets a fresh one here, so an escape can be learned before
            // any damage.
            record = _records[_historySlot];
            record.Reset(_historyClient);
        }
        if (now - record.EscapeAt < 1.5 || latestTime <= record.LearnedSample)
        {
            return false;
        }

        record.EscapeAt = now;
        record.LearnedSample = latestTime;
        int covers = Math.Min(
            world.Covers(latest, 4.572f, _covers),
            _covers.Length);
        int cover = -1;
        float nearest = 2.54f;
        for (int index = 0; index < covers; index++)
        {
            if (!Type05SearchPlan.IsCoverProp(_covers[index]))
            {
                continue;
            }
            float distanceToCover = BoundsDistance(_covers[index], latest);
            if (distanceToCover < nearest)
            {
                nearest = distanceToCover;
                cover = index;
            }
        }
        if (cover < 0)
        {
            return false;
        }

        float forwardX = (latest.X - first.X) / distance;
        float forwardZ = (latest.Z - first.Z) / distance;
        int key = _covers[cover].Key;
        int habitSlot = record.HabitIndex(key);
        if (habitSlot < 0)
        {
            // With all 8 habit slots in use, the habit with the oldest HabitTime is replaced and
            // its escape count restarts from zero.
            if (record.HabitCount == record.HabitKey.Length)
            {
                int oldest = 0;
                for (int index = 1; index < record.HabitCount; index++)
                {
                    if (record.HabitTime[index] < record.HabitTime[oldest])
                    {
                        oldest = index;
                    }
                }
                habitSlot = oldest;
            }
            else
            {
                habitSlot = record.HabitCount++;
            }
            record.HabitKey[habitSlot] = key;
            record.HabitEscapes[habitSlot] = 0;
        }
        // Escapes are capped at 5, and the stored direction is always the latest move, not an
        // average.
        record.HabitEscapes[habitSlot] = Math.Min(
            5,
            record.HabitEscapes[habitSlot] + 1);
        record.HabitX[habitSlot] = forwardX;
        record.HabitZ[habitSlot] = forwardZ;
        record.HabitTime[habitSlot] = now;
        return true;
    }

    /// <summary>
    /// Uses the first cover prop in Covers order within 7.62 of origin that has a habit of at least
    /// two escapes in the last 300 s, not the nearest such prop. The four corner points are taken
    /// on the world X and Z axes around that prop's centre.
    /// </summary>
    public int Flanks(
        IType05SearchWorld world,
        Type05Point origin,
        Type05Point robot,
        double now,
        Type05Lead[] into)
    {
        if (_historySlot < 0)
        {
            return 0;
        }
        Record record = Find(_historySlot, _historyClient);
        if (record == null || record.HabitCount == 0)
        {
            return 0;
        }
        int covers = Math.Min(
            world.Covers(origin, 7.62f, _covers),
            _covers.Length);
        int bestCover = -1;
        int bestHabit = -1;
        for (int cover = 0; cover < covers; cover++)
        {
            if (!Type05SearchPlan.IsCoverProp(_covers[cover]) ||
                Type05Point.Distance(origin, _covers[cover].Centre) >= 7.62f)
            {
                continue;
            }
            int habit = record.HabitIndex(_covers[cover].Key);
            if (habit >= 0 && record.HabitEscapes[habit] >= 2 && now - record.HabitTime[habit] < 300.0)
            {
                bestCover = cover;
                bestHabit = habit;
                break;
            }
        }
        if (bestCover < 0)
        {
            return 0;
        }

        var chosen = _covers[bestCover];
        float cornerOut = chosen.HalfX + 0.4f + 0.3048f;
        float depthOut = chosen.HalfZ + 0.4f + 0.3048f;
        float towardX = chosen.Centre.X - robot.X;
        float towardZ = chosen.Centre.Z - robot.Z;
        float towardLength = MathF.Sqrt(towardX * towardX + towardZ * towardZ);
        if (towardLength > 0f)
        {
            towardX /= towardLength;
            towardZ /= towardLength;
        }

        int cornerCount = 0;
        for (int sideX = -1; sideX <= 1; sideX += 2)
        {
            for (int sideZ = -1; sideZ <= 1; sideZ += 2)
            {
                float x = sideX * cornerOut;
                float z = sideZ * depthOut;
                float distance = MathF.Sqrt(x * x + z * z);
                float outwardX = distance > 0f ? x / distance : 0f;
                float outwardZ = distance > 0f ? z / distance : 0f;
                _corners[cornerCount] = new Type05Point(
                    chosen.Centre.X + x,
                    origin.Y,
                    chosen.Centre.Z + z);
                // The score favours corners along the habitual escape and penalises corners on the
                // side away from the robot. For example, with equal half sizes, a habit of (1,0)
                // and toward (0,1), corner (+,−) scores 0.707 + 0.318 = 1.025 and (+,+) scores
                // 0.389; these two are picked.
                _cornerScores[cornerCount] = outwardX * record.HabitX[bestHabit] +
                    outwardZ * record.HabitZ[bestHabit] -
                    0.45f * (outwardX * towardX + outwardZ * towardZ);
                _cornerTaken[cornerCount] = false;
                cornerCount++;
            }
        }

        int written = 0;
        // At most two leads are written, and at most four corners exist, so a free corner is
        // always found; an empty array returns 0.
        int wanted = Math.Min(2, into.Length);
        var bodyCentre = new Type05Point(chosen.Centre.X, origin.Y + 1.143f, chosen.Centre.Z);
        while (written < wanted)
        {
            int best = -1;
            for (int corner = 0; corner < cornerCount; corner++)
            {
                if (_cornerTaken[corner])
                {
                    continue;
                }
                if (best < 0 || _cornerScores[corner] > _cornerScores[best])
                {
                    best = corner;
                }
            }
            _cornerTaken[best] = true;
            into[written++] = new Type05Lead
            {
                Kind = Type05LeadKind.Flank,
                Point = _corners[best],
                HasFocus = true,
                Focus = bodyCentre
            };
        }
        return written;
    }

    /// <summary>
    /// Returns null for an out-of-range slot, an unused record or a different client.
    /// </summary>
    private Record Find(int slot, ulong clientId)
    {
        if ((uint)slot >= (uint)_records.Length)
        {
            return null;
        }
        Record record = _records[slot];
        return record.Used && record.Client == clientId ? record : null;
    }

    private static bool Recent(Record record, double now)
    {
        return record != null && record.Attacks > 0 && now - record.DamagedAt < 300.0;
    }

    private void ClearHistory()
    {
        _historySlot = -1;
        _historyClient = 0UL;
        _historyCount = 0;
    }

    /// <summary>
    /// Distance from the point to the box around the cover, which is zero when the point is inside
    /// it.
    /// </summary>
    private static float BoundsDistance(Type05Cover cover, Type05Point point)
    {
        float x = MathF.Max(0f, MathF.Abs(point.X - cover.Centre.X) - cover.HalfX);
        float y = MathF.Max(0f, MathF.Abs(point.Y - cover.Centre.Y) - cover.HalfY);
        float z = MathF.Max(0f, MathF.Abs(point.Z - cover.Centre.Z) - cover.HalfZ);
        return MathF.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>
    /// The habit arrays run in parallel, and only their first HabitCount entries are valid.
    /// </summary>
    private sealed class Record
    {
        public bool Used;
        public ulong Client;
        public int Attacks;
        public double DamagedAt;
        public double LastSeen;
        public double CuedAt;
        public double EscapeAt;
        public double LearnedSample;

        public readonly int[] HabitKey = new int[8];
        public readonly int[] HabitEscapes = new int[8];
        public readonly float[] HabitX = new float[8];
        public readonly float[] HabitZ = new float[8];
        public readonly double[] HabitTime = new double[8];
        public int HabitCount;

        /// <summary>
        /// Negative-infinity times make every "time since" check treat the events as long past; the
        /// habit arrays are not cleared, but setting HabitCount to 0 hides them.
        /// </summary>
        public void Reset(ulong client)
        {
            Used = true;
            Client = client;
            Attacks = 0;
            DamagedAt = LastSeen = CuedAt = EscapeAt = double.NegativeInfinity;
            LearnedSample = double.NegativeInfinity;
            HabitCount = 0;
        }

        public int HabitIndex(int key)
        {
            for (int index = 0; index < HabitCount; index++)
            {
                if (HabitKey[index] == key)
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
