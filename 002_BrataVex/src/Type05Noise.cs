/*
 * Describes noises as immutable records and fixes each source's loudness and range kind. It
 * throttles bursts of repeated noises and keeps the loudest pending one. Describe builds a noise,
 * FromClient tags a copy with a client id, Admit decides whether it survives throttling, and Offer
 * keeps it only if it is not quieter than the one already pending.
 */
using System;

namespace BrataVex;

internal readonly struct Type05Noise
{
    public readonly Type05NoiseSource Source;
    public readonly int Slot;
    public readonly Type05Point Position;
    public readonly float Loudness;
    public readonly Type05RangeKind Kind;
    public readonly bool Extra;
    public readonly bool HasClient;
    public readonly ulong ClientId;

    public Type05Noise(Type05NoiseSource source, int slot, Type05Point position, float loudness, Type05RangeKind kind, bool extra)
        : this(source, slot, position, loudness, kind, extra, false, 0)
    {
    }

    private Type05Noise(Type05NoiseSource source, int slot, Type05Point position, float loudness, Type05RangeKind kind, bool extra,
        bool hasClient, ulong clientId)
    {
        Source = source;
        Slot = slot;
        Position = position;
        Loudness = loudness;
        Kind = kind;
        Extra = extra;
        HasClient = hasClient;
        ClientId = clientId;
    }

    /// <summary>
    /// Returns a copy with HasClient set and the id attached; the public constructor always leaves
    /// HasClient false.
    /// </summary>
    public Type05Noise FromClient(ulong clientId)
    {
        return new(Source, Slot, Position, Loudness, Kind, Extra, true, clientId);
    }
}

internal static class Type05NoiseTable
{
    public static Type05Noise Describe(
        Type05NoiseSource source,
        int slot,
        Type05Point position,
        bool crouched,
        bool sprinting)
    {
        switch (source)
        {
            case Type05NoiseSource.Footstep:
                // Crouching takes precedence over sprinting, so a crouched sprint is as quiet as a
                // crouched step.
                float footLoudness = crouched ? 0.15f : sprinting ? 1.2f : 0.55f;
                return new(source, slot, position, footLoudness, Type05RangeKind.Sound, extra: false);
            case Type05NoiseSource.HardLanding:
                float landingLoudness = crouched ? 0.6f : 1f;
                // Marked extra, so CanHear drops it while ExtraNoises is off.
                return new(source, slot, position, landingLoudness, Type05RangeKind.Sound, extra: true);
            case Type05NoiseSource.DroppedItem:
                return new(source, slot, position, 0.5f, Type05RangeKind.Sound, extra: true);
            case Type05NoiseSource.ShovelHit:
                return new(source, slot, position, 0.8f, Type05RangeKind.Sound, extra: false);
            case Type05NoiseSource.Shotgun:
                return new(source, slot, position, 2f, Type05RangeKind.Gunfire, extra: false);
            case Type05NoiseSource.Explosion:
                return new(source, slot, position, 2f, Type05RangeKind.Gunfire, extra: false);
            case Type05NoiseSource.Flashlight:
                return new(source, slot, position, 0.4f, Type05RangeKind.Sound, extra: true);
            case Type05NoiseSource.Hit:
            case Type05NoiseSource.BodyImpact:
                return new(source, slot, position, 1.1f, Type05RangeKind.Sound, extra: false);
            // Any source not listed above becomes a voice of loudness 0.5.
            default:
                return new(source, slot, position, 0.5f, Type05RangeKind.Voice, extra: false);
        }
    }
}

internal sealed class Type05NoiseThrottle
{
    private const int ItemEntries = 16;
    private readonly double[] _shotAt;
    private readonly ulong[] _itemKeys = new ulong[ItemEntries];
    private readonly double[] _itemAt = new double[ItemEntries];
    private double _explosionAt;
    private Type05Point _explosionPosition;

    public Type05NoiseThrottle(int slots)
    {
        _shotAt = new double[slots];
        Clear();
    }

    /// <summary>
    /// Only shotguns, dropped items and explosions are limited, and key matters only for dropped
    /// items.
    /// </summary>
    public bool Admit(in Type05Noise noise, ulong key, double now)
    {
        switch (noise.Source)
        {
            case Type05NoiseSource.Shotgun:
                return AdmitShot(noise.Slot, now);
            case Type05NoiseSource.DroppedItem:
                return AdmitItem(key, now);
            case Type05NoiseSource.Explosion:
                return AdmitExplosion(noise.Position, now);
            default:
                return true;
        }
    }

    public void Forget(int slot)
    {
        // Out-of-range slots are ignored.
        if ((uint)slot < (uint)_shotAt.Length)
        {
            _shotAt[slot] = double.NegativeInfinity;
        }
    }

    public void Clear()
    {
        Array.Fill(_shotAt, double.NegativeInfinity);
        Array.Clear(_itemKeys, 0, ItemEntries);
        Array.Fill(_itemAt, double.NegativeInfinity);
        _explosionAt = double.NegativeInfinity;
        _explosionPosition = default;
    }

    private bool AdmitShot(int slot, double now)
    {
        // Slots outside the array are never throttled.
        if ((uint)slot >= (uint)_shotAt.Length)
        {
            return true;
        }

        if (now < _shotAt[slot] + 0.12d)
        {
            return false;
        }

        _shotAt[slot] = now;
        return true;
    }

    /// <summary>
    /// Scans 16 entries for the key. A match younger than 0.5 is refused and an older match reuses
    /// its entry. Without a match, the entry with the earliest time, so an empty one first, is
    /// overwritten.
    /// </summary>
    private bool AdmitItem(ulong key, double now)
    {
        int oldest = 0;
        for (int i = 0; i < ItemEntries; i++)
        {
            if (_itemKeys[i] == key)
            {
                if (now < _itemAt[i] + 0.5d)
                {
                    return false;
                }

                oldest = i;
                break;
            }

            // The oldest entry is tracked only among entries scanned before a match, since the
            // loop stops there.
            if (_itemAt[i] < _itemAt[oldest])
            {
                oldest = i;
            }
        }

        _itemKeys[oldest] = key;
        _itemAt[oldest] = now;
        return true;
    }

    private bool AdmitExplosion(Type05Point position, double now)
    {
        float dx = position.X - _explosionPosition.X;
        float dy = position.Y - _explosionPosition.Y;
        float dz = position.Z - _explosionPosition.Z;
        float echo = Type05BodyTuning.Metres(128f);
        // An explosion within 0.5 of the last admitted one and within Metres(128) of it in 3D is
        // refused. The squared distance avoids a square root, and refusals keep the earlier time
        // and position.
        if (now - _explosionAt < 0.5d && dx * dx + dy * dy + dz * dz < echo * echo)
        {
            return false;
        }

        _explosionAt = now;
        _explosionPosition = position;
        return true;
    }
}

internal struct Type05PendingNoise
{
    public bool Active;
    public Type05Noise Noise;
    public float Range;
    public float Distance;
    public bool Wall;

    /// <summary>
    /// The loudest noise wins and an equal one replaces; the return value tells whether this noise
    /// was stored.
    /// </summary>
    public static bool Offer(ref Type05PendingNoise pending, in Type05Noise noise, float range, float distance, bool wall)
    {
        if (pending.Active && noise.Loudness < pending.Noise.Loudness)
        {
            return false;
        }

        pending.Active = true;
        pending.Noise = noise;
        pending.Range = range;
        pending.Distance = distance;
        pending.Wall = wall;
        return true;
    }
}
