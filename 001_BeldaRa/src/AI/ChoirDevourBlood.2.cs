namespace BeldaRa.AI
{
    /// <summary>
    /// Where the blood pipes' particles come from: a persistent stream per
    /// pipe, or short cone bursts when a stream cannot run.
    /// </summary>
    internal interface IChoirDevourBloodSink
    {
        /// <summary>
        /// Starts the pipe's stream. false means the stream could not start
        /// and the pipe bursts as cones instead.
        /// </summary>
        bool BeginStream(int pipe, int streamKey);

        /// <summary>
        /// One bite pulse on a live stream. false means the stream failed and
        /// the pipe now bursts as a cone.
        /// </summary>
        bool PulseStream(int streamKey, float intensity);

        /// <summary>Ends the stream, giving the reason.</summary>
        void EndStream(int streamKey, string reason);

        /// <summary>One cone burst of the given magnitude.</summary>
        void BurstCone(int pipe, float magnitude);

        /// <summary>Stop the pipe's cone; clear drops resident particles.</summary>
        void StopCone(int pipe, bool clear);
    }

    /// <summary>
    /// The latched blood gate with its bite pulses. It opens once, stays open
    /// until the capture ends, and a second request while open does nothing.
    /// Each pipe runs a stream while it works; a pipe whose stream cannot run
    /// bursts a cone for every bite instead.
    /// </summary>
    internal sealed class ChoirDevourBlood
    {
        internal const int Pipes = 6;
        internal const int Snaps = 4;
        /// <summary>The per-creature span of stream keys.</summary>
        internal const int KeyStride = 8;
        internal const float ConeBurstSeconds = 0.2f;

        private enum PipeMode : byte { Idle, Stream, Cone }

        private readonly IChoirDevourBloodSink _sink;
        private readonly PipeMode[] _modes = new PipeMode[Pipes];
        private readonly bool[] _bursting = new bool[Pipes];
        private readonly float[] _burstEnds = new float[Pipes];
        private int _creatureKey;

        internal ChoirDevourBlood(IChoirDevourBloodSink sink)
        {
            _sink = sink;
        }

        /// <summary>True while the gate is latched.</summary>
        internal bool Open { get; private set; }

        /// <summary>True while pipe's cone burst awaits its stop deadline.</summary>
        internal bool ConeBursting(int pipe)
        {
            return _bursting[pipe];
        }

        /// <summary>The bite intensity by snap ordinal; 0 for any other ordinal.</summary>
        internal static float SnapIntensity(int snap)
        {
            switch (snap)
            {
                case 1: return 0.6f;
                case 2: return 1.0f;
                case 3: return 1.0f;
                case 4: return 0.7f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// The unique stream key: the creature key times KeyStride plus the pipe.
        /// </summary>
        internal static int StreamKey(int creatureKey, int pipe)
        {
            return (creatureKey * KeyStride) + pipe;
        }

        /// <summary>
        /// Opens the gate once; each pipe falls back to cones when its stream
        /// cannot start.
        /// </summary>
        internal void Begin(int creatureKey)
        {
            // A second Begin while open keeps the first creature key and the pipe modes.
            if (Open) return;
            Open = true;
            _creatureKey = creatureKey;
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                _modes[pipe] = _sink.BeginStream(pipe, StreamKey(creatureKey, pipe))
                    ? PipeMode.Stream : PipeMode.Cone;
            }
        }

        /// <summary>One bite: streams pulse, failed pipes burst cones.</summary>
        internal void Pulse(int snap, float now)
        {
            float intensity = SnapIntensity(snap);
            // A closed gate, or any snap outside 1 to 4, pulses nothing.
            if (!Open || intensity <= 0.0f) return;
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                // A failed pulse demotes the pipe to Cone until the gate resets; it never returns
                // to Stream.
                if (_modes[pipe] == PipeMode.Stream
                    && _sink.PulseStream(StreamKey(_creatureKey, pipe), intensity)) continue;
                _modes[pipe] = PipeMode.Cone;
                _sink.BurstCone(pipe, intensity);
                _bursting[pipe] = true;
                // Another pulse during a burst pushes its stop deadline back.
                _burstEnds[pipe] = now + ConeBurstSeconds;
            }
        }

        /// <summary>Stops elapsed cone bursts.</summary>
        internal void Tick(float now)
        {
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                // At exactly the deadline the cone is stopped.
                if (_bursting[pipe] && !(now < _burstEnds[pipe]))
                {
                    _bursting[pipe] = false;
                    _sink.StopCone(pipe, false);
                }
            }
        }

        /// <summary>Closes the gate at the end of the capture.</summary>
        internal void End(string reason)
        {
            if (!Open) return;
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                // The pipe's mode decides the call, not _bursting: an elapsed
                // burst's cone may still be draining.
                if (_modes[pipe] == PipeMode.Stream) _sink.EndStream(StreamKey(_creatureKey, pipe), reason);
                else _sink.StopCone(pipe, false);
            }
            // Reset returns every pipe to Idle, so the gate can open again.
            Reset();
        }

        /// <summary>
        /// Immediate stop of every pipe. clear drops resident particles; the
        /// gate can open again afterwards.
        /// </summary>
        internal void Stop(bool clear)
        {
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                // Every pipe's cone is stopped, even stream pipes and even when the gate is
                // closed.
                if (Open && _modes[pipe] == PipeMode.Stream)
                    _sink.EndStream(StreamKey(_creatureKey, pipe), "stop");
                _sink.StopCone(pipe, clear);
            }
            Reset();
        }

        private void Reset()
        {
            Open = false;
            for (int pipe = 0; pipe < Pipes; pipe++)
            {
                _modes[pipe] = PipeMode.Idle;
                _bursting[pipe] = false;
            }
        }
    }
}
