using System.Runtime.InteropServices;

namespace Reflex.MacroEngine.Native;

/// <summary>The kernel32 and winmm calls the timing helpers make.</summary>
public static class TimingNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessInformation(nint process, int informationClass,
        ref PROCESS_POWER_THROTTLING_STATE information, uint size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetThreadInformation(nint thread, int informationClass,
        ref PROCESS_POWER_THROTTLING_STATE information, uint size);

    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentThread();

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetThreadPriority(nint thread, int priority);

    [DllImport("winmm.dll")]
    public static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    public static extern uint timeEndPeriod(uint period);
}
