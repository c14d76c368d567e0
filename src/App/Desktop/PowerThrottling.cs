/*
 * Asks the OS to stop throttling this whole process by setting both control bits and no state
 * bits; any failure, including a false return, is silently ignored.
 */
using System.Runtime.InteropServices;
using Reflex.MacroEngine.Native;

namespace App.Desktop;

public static class PowerThrottling
{
    public static void DisableThrottling()
    {
        try
        {
            var state = new TimingNative.PROCESS_POWER_THROTTLING_STATE
            {
                Version = 1,
                // Execution speed and timer resolution are both controlled and both turned off.
                ControlMask = 5,
                StateMask = 0,
            };
            TimingNative.SetProcessInformation(
                TimingNative.GetCurrentProcess(),
                4,
                ref state,
                (uint)Marshal.SizeOf<TimingNative.PROCESS_POWER_THROTTLING_STATE>());
        }
        catch { }
    }
}
