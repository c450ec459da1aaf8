using System.Collections.Generic;

namespace LorriLia;

/// <summary>
/// Each start sets the flag and queues a timer. Every timer that runs out clears the
/// flag, whichever start it came from.
/// </summary>
internal sealed class MannequinLockout
{
    private const int InitialCapacity = 16;

    private readonly List<float> _pending = new List<float>(InitialCapacity);

    internal bool Active { get; private set; }

    internal int PendingCount
    {
        get
        {
            return _pending.Count;
        }
    }

    internal void Start(float now, float seconds)
    {
        Active = true;
        // Every start adds a timer, so overlapping starts stack up until Update expires them.
        _pending.Add(now + seconds);
    }

    /// <summary>
    /// Clears the flag only. The pending timers are left alone, so each still runs out.
    /// </summary>
    internal void ClearFlag()
    {
        Active = false;
    }

    /// <summary>Clears the flag and drops any pending timer.</summary>
    internal void Reset()
    {
        Active = false;
        _pending.Clear();
    }

    internal void Update(float now)
    {
        var kept = 0;
        for (var i = 0; i < _pending.Count; i++)
        {
            var expiry = _pending[i];
            if (expiry <= now)
            {
                // Any expired timer clears the flag, even one left from an earlier start while a
                // later timer is still pending.
                Active = false;
            }
            else
            {
                _pending[kept] = expiry;
                kept++;
            }
        }

        // The timers still pending are compacted to the front in place, and the tail is dropped in
        // one call.
        _pending.RemoveRange(kept, _pending.Count - kept);
    }
}
