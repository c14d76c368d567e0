/*
 * Raises the calling thread to the native time-critical level, and falls back to managed Highest
 * when that call returns false or throws; Startup only delegates to ThreadTuning.
 */
using Reflex.MacroEngine.Native;

namespace App.Desktop;

public static class ThreadBoost
{
    private const int ThreadPriorityTimeCritical = 15;

    public static void Startup()
    {
        ThreadTuning.DisableThreadPowerThrottling();
    }

    public static void RaisePriority()
    {
        try
        {
            if (!TimingNative.SetThreadPriority(TimingNative.GetCurrentThread(), ThreadPriorityTimeCritical))
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }
        catch
        {
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
            }
            catch { }
        }
    }
}
