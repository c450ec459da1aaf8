/*
 * Runs the voice chain on the encoder thread and coordinates it with other threads through static
 * state. Begin and End publish or withdraw a session, with a ready-reset chain passed through
 * `_pending`, which Process swaps in at the start of a frame. Process copies each segment into one
 * of two static buffers, processes and times it, and hands back the processed segment. After
 * warm-up and two seconds of measured audio, the average cost per 20 ms is compared with the
 * chain's budget; the chain may be downgraded to Chain B, and a report is posted for
 * TryTakeReport. Exceptions leave the frame dry and are kept for TryTakeFault.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PriveZa.AI.Voice;

internal readonly struct PossessedVoiceBudgetReport
{
    internal PossessedVoiceBudgetReport(float msPer20ms, float budgetMs,
        bool switchedToChainB, int samplesMeasured)
    {
        MsPer20ms = msPer20ms;
        BudgetMs = budgetMs;
        SwitchedToChainB = switchedToChainB;
        SamplesMeasured = samplesMeasured;
    }

    internal float MsPer20ms { get; }
    internal float BudgetMs { get; }
    internal bool SwitchedToChainB { get; }
    internal int SamplesMeasured { get; }
}

/// <summary>
/// Static coordination engine.  The compare-exchange busy flag is deliberately cheaper
/// than a lock: if the non-reentrant engine ever appears concurrent, the frame is passed
/// through dry rather than blocking Dissonance's encoder thread.
/// </summary>
internal static class PossessedVoiceSender
{
    internal const int SampleRate = 48_000;
    /// <summary>
    /// 40 ms at 48 kHz; longer segments are left unprocessed.
    /// </summary>
    internal const int MaxFrameSamples = 1_920;

    /// <summary>Half a second of warm-up, then two seconds of measured audio.</summary>
    internal const int WarmupSamples = SampleRate / 2;
    internal const int MeasureSamples = SampleRate * 2;

    /// <summary>
    /// Four 10 ms frames (480 samples each) of silence are used for warm-up.
    /// </summary>
    private const int PrewarmFrameSamples = SampleRate / 100;
    private const int PrewarmFrames = 4;
    /// <summary>
    /// 960 samples, the unit for reported cost.
    /// </summary>
    private const double SamplesPer20ms = 0.020 * SampleRate;

    /// <summary>
    /// Processed frames alternate between the two buffers, so the segment handed back by one call
    /// is left untouched while the next call runs.
    /// </summary>
    private static readonly float[] FirstBuffer = new float[MaxFrameSamples];
    private static readonly float[] SecondBuffer = new float[MaxFrameSamples];

    /// <summary>
    /// Identity of the session that called Begin; only that object can End it.
    /// </summary>
    private static object? _owner;
    private static volatile bool _active;
    /// <summary>
    /// Survives across Begin calls, so sessions after a downgrade start in Chain B until
    /// ResetSession.
    /// </summary>
    private static volatile bool _useChainB;
    private static PossessedVoiceChain? _pending;
    /// <summary>
    /// 0 or 1; whoever sets it to 1 with compare-exchange owns the chain and measurement fields
    /// until writing 0.
    /// </summary>
    private static int _busy;
    private static Exception? _fault;

    /// <summary>
    /// Set to 1 only after the report fields are written, and taken back to 0 by TryTakeReport.
    /// </summary>
    private static int _reportReady;
    private static float _reportMsPer20ms;
    private static float _reportBudgetMs;
    private static bool _reportSwitched;
    private static int _reportSamples;

    /// <summary>
    /// These fields are read and written only while `_busy` is held.
    /// </summary>
    private static PossessedVoiceChain? _chain;
    private static bool _measuring;
    private static int _warmupRemaining;
    private static long _measuredTicks;
    private static int _measuredSamples;
    private static bool _writeSecondBuffer;

    internal static bool HookInstalled { get; set; }
    internal static bool Active => _active;
    internal static bool UsingChainB => _useChainB;
    internal static object? Owner => _owner;

    internal static bool CanProcess(bool listenerEffectEnabled, bool senderSideEnabled)
        => HookInstalled && listenerEffectEnabled && senderSideEnabled;

    /// <summary>
    /// Uses a throwaway chain and touches no static state.
    /// </summary>
    internal static void Prewarm()
    {
        // Keep the FFT plans, JIT and first allocations out of the live audio path.
        // Use a throwaway instance with default settings.
        var chain = new PossessedVoiceChain(PossessedVoiceSettings.Default);
        chain.Reset(SampleRate);
        var work = new float[PrewarmFrameSamples];
        for (var i = 0; i < PrewarmFrames; i++) chain.Process(work, 0, work.Length);
    }

    internal static void Begin(object owner, PossessedVoiceSettings settings)
    {
        // A repeat Begin from the active owner is ignored; a different owner replaces the session.
        if (owner is null || (_active && ReferenceEquals(owner, _owner))) return;

        // The chain is built and reset on the calling thread, so the encoder thread only swaps a
        // reference.
        var next = new PossessedVoiceChain(settings);
        if (_useChainB) next.FallBackToChainB();
        next.Reset(SampleRate);
        _owner = owner;

        // The sender thread consumes this at a whole-buffer boundary.  A stale owner object
        // cannot end a later session because Begin publishes a new owner token.
        Interlocked.Exchange(ref _pending, next);
        _active = true;
    }

    internal static void End(object owner)
    {
        if (owner is null || !ReferenceEquals(owner, _owner)) return;
        EndAll();
    }

    internal static void EndAll()
    {
        // The current chain stays in `_chain`, but Process returns immediately once `_active` is
        // false.
        _active = false;
        _owner = null;
        Interlocked.Exchange(ref _pending, null);
    }

    internal static bool TryTakeReport(out PossessedVoiceBudgetReport report)
    {
        // Hands out each report at most once.
        if (Interlocked.Exchange(ref _reportReady, 0) == 0)
        {
            report = default;
            return false;
        }
        report = new(_reportMsPer20ms, _reportBudgetMs, _reportSwitched, _reportSamples);
        return true;
    }

    internal static bool TryTakeFault(out Exception? fault)
    {
        fault = Interlocked.Exchange(ref _fault, null);
        return fault is not null;
    }

    internal static void ResetSession()
    {
        // Deactivating first makes new frames return early; the spin then waits out any frame
        // still being processed before clearing state.
        EndAll();
        var spin = new SpinWait();
        while (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) spin.SpinOnce();
        try
        {
            _chain = null;
            _measuring = false;
            _warmupRemaining = 0;
            _measuredTicks = 0;
            _measuredSamples = 0;
            _writeSecondBuffer = false;
            _useChainB = false;
            Volatile.Write(ref _reportReady, 0);
            _reportMsPer20ms = 0;
            _reportBudgetMs = 0;
            _reportSwitched = false;
            _reportSamples = 0;
            Interlocked.Exchange(ref _fault, null);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>
    /// Processes one Dissonance ArraySegment in place and returns true only when the processed segment
    /// should be submitted to the normal codec path.
    /// </summary>
    internal static bool Process(ref ArraySegment<float> samples)
    {
        // Returning false leaves `samples` pointing at the caller's original audio.
        if (!_active) return false;
        var source = samples.Array;
        var count = samples.Count;
        if (source is null || count <= 0 || count > MaxFrameSamples) return false;
        // If another call holds the engine, this frame goes through dry instead of waiting.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;

        try
        {
            var pending = Interlocked.Exchange(ref _pending, null);
            if (pending is not null)
            {
                _chain = pending;
                StartMeasuring(pending);
            }

            var chain = _chain;
            // Re-checked because EndAll may have run on another thread after the first check.
            if (!_active || chain is null) return false;

            var write = _writeSecondBuffer ? SecondBuffer : FirstBuffer;
            // The caller's array is never modified; processing happens on the static copy.
            Array.Copy(source, samples.Offset, write, 0, count);
            var start = Stopwatch.GetTimestamp();
            chain.Process(write, 0, count);
            var elapsed = Stopwatch.GetTimestamp() - start;
            Measure(chain, elapsed, count);

            // The caller now sees a segment over the static buffer, valid until the call after
            // next reuses it.
            samples = new ArraySegment<float>(write, 0, count);
            _writeSecondBuffer = !_writeSecondBuffer;
            return true;
        }
        catch (Exception exception)
        {
            // A newer chain already queued by Begin keeps the session active, so the next frame
            // can pick it up; otherwise the session stops.
            if (Volatile.Read(ref _pending) is null) _active = false;
            Interlocked.Exchange(ref _fault, exception);
            return false; // dry frame through the encoder.
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private static void StartMeasuring(PossessedVoiceChain chain)
    {
        // Only a chain that starts as Chain A is measured.
        _measuring = !chain.IsChainB;
        _warmupRemaining = WarmupSamples;
        _measuredTicks = 0;
        _measuredSamples = 0;
    }

    private static void Measure(PossessedVoiceChain chain, long elapsedTicks, int count)
    {
        if (!_measuring) return;
        // Warm-up counts whole frames and may go below zero; the frame that finishes warm-up is
        // not timed.
        if (_warmupRemaining > 0)
        {
            _warmupRemaining -= count;
            return;
        }
        _measuredTicks += elapsedTicks;
        _measuredSamples += count;
        if (_measuredSamples < MeasureSamples) return;

        _measuring = false;
        var seconds = _measuredTicks / (double)Stopwatch.Frequency;
        // Example: 96000 measured samples taking 0.15 s give 0.15 × 1000 × 960 / 96000 = 1.5 ms
        // per 20 ms.
        var msPer20ms = seconds * 1000 * SamplesPer20ms / _measuredSamples;
        var budget = chain.BudgetMsPer20ms;
        // A budget of zero or less always switches to Chain B.
        var switchedToB = budget <= 0 || msPer20ms > budget;
        if (switchedToB)
        {
            // Downgrades the running chain in place and makes later Begin calls start downgraded.
            chain.FallBackToChainB();
            _useChainB = true;
        }

        _reportMsPer20ms = (float)msPer20ms;
        _reportBudgetMs = budget;
        _reportSwitched = switchedToB;
        _reportSamples = _measuredSamples;
        // Written last, so a reader that sees 1 finds the fields above complete.
        Volatile.Write(ref _reportReady, 1);
    }
}
