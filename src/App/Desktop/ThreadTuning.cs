using System.Runtime.InteropServices;
using System.Threading;
using Reflex.MacroEngine.Native;

namespace App.Desktop;

/// <summary>
/// Opts the calling thread out of power throttling so it keeps full execution speed.
/// </summary>
internal static class ThreadTuning
{
    /// <summary>
    /// The struct's marshalled length is passed as the buffer size, computed once.
    /// </summary>
    private static readonly uint StateSize = (uint)Marshal.SizeOf<TimingNative.PROCESS_POWER_THROTTLING_STATE>();

    public static void DisableThreadPowerThrottling()
    {
        try
        {
            // Bit 1 set in ControlMask but clear in StateMask switches that throttling off instead
            // of leaving it to the system.
            var state = new TimingNative.PROCESS_POWER_THROTTLING_STATE
            {
                Version = 1u,
                ControlMask = 1u,
                StateMask = 0u,
            };

            // The result is not checked; a failed call or missing entry point leaves the thread
            // unchanged.
            TimingNative.SetThreadInformation(
                TimingNative.GetCurrentThread(),
                3,
                ref state,
                StateSize);
        }
        catch
        {
            // Not fatal - the app runs either way.
        }
    }
}

/// <summary>
/// Raises the current thread's priority to Highest after a run of consecutive slow ticks.
/// Single writer (the loop thread); Stopwatch ticks.
/// </summary>
internal struct PriorityBooster
{
    /// <summary>A tick shorter than this restarts the streak.</summary>
    private static readonly long PromoteTicks = System.Diagnostics.Stopwatch.Frequency * 3L / 2000L;

    /// <summary>Ticks whose budget is below this are ignored.</summary>
    public static readonly long MinimumIntervalTicks = System.Diagnostics.Stopwatch.Frequency * 4L / 1000L;

    /// <summary>
    /// With a 10,000,000 Hz Stopwatch, PromoteTicks is 15,000 (1.5 ms) and the minimum budget
    /// 40,000 (4 ms); three such ticks in a row raise the priority.
    /// </summary>
    private const int Sustain = 3;

    /// <summary>
    /// A mutable struct: use it through the field or a ref, since a copy counts on its own.
    /// </summary>
    private int streak;
    private bool raised;

    /// <summary>Counts consecutive ticks of at least <see cref="PromoteTicks"/> and raises the priority
    /// after <see cref="Sustain"/> of them; a shorter tick restarts the count. Once raised, the flag
    /// latches until <see cref="RestorePriority"/>.</summary>
    public void ObserveTimings(long dt, long budget)
    {
        // Skipped ticks leave the streak unchanged rather than resetting it.
        if (raised || budget < MinimumIntervalTicks)
        {
            return;
        }

        if (dt < PromoteTicks)
        {
            streak = 0;
            return;
        }

        if (++streak < Sustain)
        {
            return;
        }

        // Set before the attempt so a failing priority change is not retried on every tick.
        raised = true;

        try
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }
        catch
        {
            // Inert; the flag latches either way.
        }
    }

    /// <summary>Whether the boost was raised (latched)</summary>
    public readonly bool Raised => raised;

    /// <summary>Reset to baseline; if the boost was raised, the priority restores to
    /// <paramref name="priority"/> (AboveNormal by default).</summary>
    public void RestorePriority(ThreadPriority priority = ThreadPriority.AboveNormal)
    {
        if (raised)
        {
            try
            {
                Thread.CurrentThread.Priority = priority;
            }
            catch
            {
                // Inert.
            }
        }

        raised = false;
        streak = 0;
    }
}
