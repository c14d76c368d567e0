/*
 * Counts callers that hold a scope. The first BeginScope raises the timer period and switches the
 * GC to sustained low latency. The last Dispose only schedules the undo on a one-shot timer. All
 * state is touched under Gate.
 */
using System.Runtime;
using Reflex.MacroEngine.Native;

namespace App.Desktop;

// Keeps the system timer at 1 ms while any scope is open; the release is delayed so short gaps don't toggle it.
internal static class TimerResolution
{
    private const int ReleaseDelayMs = 4000;

    private static readonly object Gate = new();
    private static int _holders;
    private static bool _active;
    private static System.Threading.Timer? _releaseTimer;
    private static GCLatencyMode? _savedLatency;

    public static IDisposable BeginScope()
    {
        lock (Gate)
        {
            // Cancels a pending release, so a scope opened within 4 s of the last close keeps the
            // period without another timeBeginPeriod.
            _releaseTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            // _active can still be true during the delay; checking it keeps timeBeginPeriod and
            // timeEndPeriod calls paired one to one.
            if (_holders++ == 0 && !_active)
            {
                TimingNative.timeBeginPeriod(1);
                _active = true;
                EnterLowLatency();
            }
        }
        return new ResolutionScope();
    }

    private static void Release()
    {
        lock (Gate)
        {
            if (_holders > 0)
            {
                if (--_holders == 0 && _active)
                {
                    _releaseTimer ??= new System.Threading.Timer(_ => RestorePeriod());
                    _releaseTimer.Change(ReleaseDelayMs, Timeout.Infinite);
                }
            }
        }
    }

    private static void RestorePeriod()
    {
        lock (Gate)
        {
            // Rechecked because a scope may have opened after the timer was armed.
            if (_holders == 0 && _active)
            {
                TimingNative.timeEndPeriod(1);
                _active = false;
                RestoreLatency();
            }
        }
    }

    private static void EnterLowLatency()
    {
        // _savedLatency is set only when this class changed the mode, so RestoreLatency never
        // replaces a mode it didn't set.
        if (_savedLatency.HasValue)
            return;

        try
        {
            var current = GCSettings.LatencyMode;
            if (current is GCLatencyMode.LowLatency or GCLatencyMode.SustainedLowLatency or GCLatencyMode.NoGCRegion)
                return;

            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            _savedLatency = current;
        }
        catch
        {
            _savedLatency = null;
        }
    }

    private static void RestoreLatency()
    {
        if (_savedLatency is not { } saved)
            return;

        _savedLatency = null;
        try
        {
            if (GCSettings.LatencyMode == GCLatencyMode.SustainedLowLatency)
                GCSettings.LatencyMode = saved;
        }
        catch { }
    }

    private sealed class ResolutionScope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Makes Dispose idempotent, so a second call can't drop another holder's count.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Release();
        }
    }
}
