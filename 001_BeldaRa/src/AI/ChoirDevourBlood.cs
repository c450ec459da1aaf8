/*
 * Begin opens a devour once, asking the sink for a stream on each of the six pipes and recording
 * which pipes got one. Pulse turns a snap number into an intensity and sends it to each pipe's
 * stream, or to a cone burst when there is no stream. Tick closes cone bursts whose time has run
 * out; End or Stop closes everything, and Reset returns each pipe to Idle. Pulse does nothing
 * until Begin has run, while Tick and Stop work whether or not a devour is open.
 */
namespace BeldaRa.AI;

using UnityEngine;

// Blood effects during a devour. Each pipe runs as a continuous stream where
// the sink accepts one, pulsed at each snap; a pipe whose stream is refused
// plays a short cone burst instead.
internal sealed class ChoirDevourBlood
{
    internal const int Pipes = 6;
    internal const int Snaps = 4;
    internal const float ConeBurstSeconds = 0.2f;

    // Keeps one creature's stream keys apart from any other's.
    internal const int KeyStride = 8;

    private readonly IChoirDevourBloodSink _sink;
    private int _creatureKey;
    private readonly PipeMode[] _modes = new PipeMode[Pipes];
    private readonly bool[] _bursting = new bool[Pipes];
    private readonly float[] _burstEnds = new float[Pipes];

    internal ChoirDevourBlood(IChoirDevourBloodSink sink)
    {
        _sink = sink;
    }

    internal bool Open { get; private set; }

    internal bool ConeBursting(int pipe)
    {
        return _bursting[pipe];
    }

    /// <summary>
    /// Snaps 1 to 4 give 0.6, 1, 1 and 0.7; any other snap gives 0, which Pulse treats as no pulse.
    /// </summary>
    internal static float SnapIntensity(int snap)
    {
        switch (snap)
        {
            case 1: return 0.6f;
            case 2: return 1f;
            case 3: return 1f;
            case 4: return 0.7f;
        }

        return 0f;
    }

    /// <summary>
    /// For example, creature key 3 and pipe 5 give 3 * 8 + 5 = 29; since Pipes is below KeyStride,
    /// two creatures never share a key.
    /// </summary>
    internal static int StreamKey(int creatureKey, int pipe)
    {
        return creatureKey * KeyStride + pipe;
    }

    /// <summary>
    /// A second call while open is ignored, so the first creature key and pipe modes stay until End
    /// or Stop.
    /// </summary>
    internal void Begin(int creatureKey)
    {
        if (Open)
        {
            return;
        }

        Open = true;
        _creatureKey = creatureKey;
        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            _modes[pipe] = _sink.BeginStream(pipe, StreamKey(creatureKey, pipe))
                ? PipeMode.Stream
                : PipeMode.Cone;
        }
    }

    internal void Pulse(int snap, float now)
    {
        float intensity = SnapIntensity(snap);
        if (!Open || intensity <= 0f)
        {
            return;
        }

        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            if (_modes[pipe] == PipeMode.Stream
                && _sink.PulseStream(StreamKey(_creatureKey, pipe), intensity))
            {
                continue;
            }

            // Stream refused or already ended: the pipe falls back to a cone
            // burst.
            _modes[pipe] = PipeMode.Cone;
            _sink.BurstCone(pipe, intensity);
            _bursting[pipe] = true;
            // Tick stops the cone once now reaches this time: a pulse at 10.0 stops at the first
            // Tick at or after 10.2.
            _burstEnds[pipe] = now + ConeBurstSeconds;
        }
    }

    internal void Tick(float now)
    {
        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            if (_bursting[pipe] && now >= _burstEnds[pipe])
            {
                _bursting[pipe] = false;
                _sink.StopCone(pipe, false);
            }
        }
    }

    // Ends every open stream and stops every cone.
    internal void End(string reason)
    {
        if (!Open)
        {
            return;
        }

        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            if (_modes[pipe] == PipeMode.Stream)
            {
                _sink.EndStream(StreamKey(_creatureKey, pipe), reason);
            }
            else
            {
                _sink.StopCone(pipe, false);
            }
        }

        Reset();
    }

    /// <summary>
    /// Unlike End, this also runs when closed, and it stops every pipe's cone with the caller's
    /// clear flag, not just the pipes in cone mode.
    /// </summary>
    internal void Stop(bool clear)
    {
        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            if (Open && _modes[pipe] == PipeMode.Stream)
            {
                _sink.EndStream(StreamKey(_creatureKey, pipe), "stop");
            }

            _sink.StopCone(pipe, clear);
        }

        Reset();
    }

    /// <summary>
    /// _burstEnds is left as it is; it is only read while _bursting is set.
    /// </summary>
    private void Reset()
    {
        Open = false;
        for (int pipe = 0; pipe < Pipes; pipe++)
        {
            _modes[pipe] = PipeMode.Idle;
            _bursting[pipe] = false;
        }
    }

    private enum PipeMode : byte
    {
        Idle,
        Stream,
        Cone,
    }
}
