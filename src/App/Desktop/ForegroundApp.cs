/*
 * Classifies the foreground window by its owning process name, its title, its style and its size
 * against its monitor, and reports the result in three forms: a match flag, a filtered display
 * name and a WindowInfo record. Each of the three public queries keeps its own one-entry cache
 * keyed by the foreground window handle, under its own lock, so work is redone only when a
 * different window comes to the front. GetForegroundName and GetForegroundInfo share the same name
 * sets and the CoversMonitor test. Native and process failures are caught and become false, null
 * or WindowInfo.None. GetRefreshRate stands apart and touches no cache.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Reflex.Input.Native;
using Reflex.Localization;
using Resources;

namespace App.Desktop;

public static class ForegroundApp
{
    /// <summary>
    /// Index passed to GetWindowLongPtr to read the style bits that CoversMonitor tests.
    /// </summary>
    private const int GwlStyle = -16;
    /// <summary>
    /// Style mask with two bits; CoversMonitor counts a window as captioned only when both bits are
    /// set.
    /// </summary>
    private const long WsCaption = 0x00C00000;
    /// <summary>
    /// Makes MonitorFromWindow pick the closest monitor when the window lies on none, so
    /// CoversMonitor always has a monitor to compare against.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Names in this set are always allowed, whatever their window looks like; lookups in all three
    /// sets ignore case.
    /// </summary>
    private static readonly HashSet<string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetCachedString141(), StringTable.GetCachedString142(), StringTable.GetCachedString161(),
        StringTable.GetCachedString144(), StringTable.GetCachedString145(), StringTable.GetCachedString146(),
        StringTable.GetCachedString150(), StringTable.GetCachedString151(), StringTable.GetCachedString152(),
        StringTable.GetCachedString153(), StringTable.GetCachedString154(), StringTable.GetCachedString162(),
    };

    /// <summary>
    /// Names in this set are never allowed through the full-monitor test, even when their window
    /// covers the monitor.
    /// </summary>
    private static readonly HashSet<string> ChromeApps = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetCachedString163(), StringTable.GetCachedString164(), StringTable.GetCachedString165(),
        StringTable.GetCachedString166(), StringTable.GetCachedString167(), StringTable.GetCachedString168(),
        StringTable.GetCachedString169(), StringTable.GetCachedString170(), StringTable.GetCachedString171(),
    };

    /// <summary>
    /// A second exclusion set that acts exactly like ChromeApps in both GetForegroundName and
    /// GetForegroundInfo.
    /// </summary>
    private static readonly HashSet<string> ShellApps = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetCachedString172(), StringTable.GetCachedString173(), StringTable.GetCachedString174(),
        StringTable.GetCachedString175(), StringTable.GetCachedString176(), StringTable.GetCachedString177(),
        StringTable.GetCachedString178(), StringTable.GetCachedString179(), StringTable.GetCachedString180(),
        StringTable.GetCachedString181(), StringTable.GetCachedString182(), StringTable.GetCachedString183(),
        StringTable.GetCachedString184(), StringTable.GetCachedString185(), StringTable.GetCachedString186(),
        StringTable.GetCachedString187(), StringTable.GetCachedString188(), StringTable.GetCachedString189(),
        StringTable.GetCachedString190(), StringTable.GetCachedString191(), StringTable.GetCachedString192(),
        StringTable.GetCachedString193(), StringTable.GetCachedString194(), StringTable.GetCachedString195(),
        StringTable.GetCachedString196(), StringTable.GetCachedString197(), StringTable.GetCachedString198(),
        StringTable.GetCachedString199(), StringTable.GetCachedString200(), StringTable.GetCachedString201(),
        StringTable.GetCachedString202(), StringTable.GetCachedString203(), StringTable.GetCachedString204(),
        StringTable.GetCachedString205(), StringTable.GetCachedString206(), StringTable.GetCachedString207(),
        StringTable.GetCachedString208(), StringTable.GetCachedString209(), StringTable.GetCachedString210(),
        StringTable.GetCachedString211(), StringTable.GetCachedString212(), StringTable.GetCachedString213(),
        StringTable.GetCachedString214(), StringTable.GetCachedString215(),
    };

    /// <summary>
    /// Read once; a foreground window owned by this process is never looked up by pid and keeps the
    /// fallback name.
    /// </summary>
    private static readonly int OwnPid = Environment.ProcessId;
    /// <summary>
    /// One lock per cache below, so the three queries never block each other and their caches can
    /// hold different windows.
    /// </summary>
    private static readonly object IdentityGate = new();
    private static readonly object GameGate = new();
    private static readonly object NameGate = new();

    /// <summary>
    /// Cache for GetForegroundName, keyed by the last foreground window handle, guarded by NameGate.
    /// </summary>
    private static nint LastNameWindow;
    private static bool LastNameAllowed;
    private static string? LastName;

    /// <summary>
    /// One-entry cache for IsForegroundMatch, guarded by IdentityGate.
    /// </summary>
    private static nint CachedWindow;
    private static bool CachedActive;

    /// <summary>
    /// One-entry cache for GetForegroundInfo, guarded by GameGate; it starts as WindowInfo.None.
    /// </summary>
    private static nint GameWindow;
    private static WindowInfo GameApp = WindowInfo.None;

    /// <summary>
    /// Consults only KnownGames; unlike GetForegroundName it makes no window or monitor checks.
    /// </summary>
    public static bool IsAllowed(string name)
    {
        return KnownGames.Contains(name);
    }

    /// <summary>
    /// True when the foreground process name equals the first KnownGames string, or equals the
    /// second and the window title contains a third string. The answer is cached per handle, so a
    /// title change on the same window is missed until another window has been in front.
    /// </summary>
    public static bool IsForegroundMatch()
    {
        try
        {
            var window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return false;

            lock (IdentityGate)
            {
                if (window == CachedWindow)
                    return CachedActive;

                NativeMethods.GetWindowThreadProcessId(window, out uint pid);
                // Fallback name, kept when pid is 0, when the window is ours, or when the process
                // can't be opened.
                string name = StringTable.GetCachedString63();
                if (pid != 0 && pid != OwnPid)
                {
                    try
                    {
                        using var process = Process.GetProcessById((int)pid);
                        name = process.ProcessName;
                    }
                    catch { }
                }

                bool active = name.Equals(StringTable.GetCachedString141(), StringComparison.OrdinalIgnoreCase);
                if (!active && name.Equals(StringTable.GetCachedString142(), StringComparison.OrdinalIgnoreCase))
                {
                    // With this capacity GetWindowText copies at most 63 characters, so only the
                    // start of a long title is searched.
                    var title = new StringBuilder(64);
                    NativeMethods.GetWindowText(window, title, title.Capacity);
                    active = title.ToString().Contains(StringTable.GetCachedString143(), StringComparison.OrdinalIgnoreCase);
                }

                // Written inside the lock, so a concurrent caller never sees one window's handle
                // paired with another window's result.
                CachedWindow = window;
                CachedActive = active;
                return active;
            }
        }
        catch
        {
            return false;
        }
    }

    // True while a window of another process is focused.
    public static bool HasForegroundProcess()
    {
        try
        {
            var window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return false;

            NativeMethods.GetWindowThreadProcessId(window, out uint pid);
            return pid != 0 && pid != OwnPid;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the normalized process name of the foreground window. It returns null when nothing
    /// is focused, when the window fails the allow test, or when a call throws. The allow flag and
    /// the name are cached per handle, so a repeat call for the same window makes no native calls.
    /// </summary>
    public static string? GetForegroundName()
    {
        try
        {
            var window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return null;
            lock (NameGate)
            {
                // A cached window that was not allowed still returns null, even though LastName
                // was stored for it.
                if (window == LastNameWindow)
                    return LastNameAllowed ? LastName : null;

                NativeMethods.GetWindowThreadProcessId(window, out uint pid);
                string name = StringTable.GetCachedString63();
                if (pid != 0 && pid != OwnPid)
                {
                    try
                    {
                        using var process = Process.GetProcessById((int)pid);
                        name = process.ProcessName;
                    }
                    catch { }
                }
                // Known game names are always allowed. Any other name is allowed only if it is in
                // neither of the other sets, is not the shell window, and is a caption-less window
                // covering its whole monitor. An empty name is never allowed.
                bool allowed = name.Length > 0
                    && (KnownGames.Contains(name) || (!ChromeApps.Contains(name) && !ShellApps.Contains(name)
                        && window != NativeMethods.GetShellWindow() && CoversMonitor(window)));
                // The cache fields and LastName are all written under NameGate, so readers never
                // see them out of step.
                LastNameWindow = window;
                LastNameAllowed = allowed;

                // Folds names into shared labels: a name that starts with the third string or
                // equals the second becomes the third, and two other names share one label. These
                // comparisons are case-sensitive, unlike the set lookups above.
                if (name.StartsWith(StringTable.GetCachedString143(), StringComparison.OrdinalIgnoreCase) || name == StringTable.GetCachedString142())
                    LastName = StringTable.GetCachedString143();
                else if (name == StringTable.GetCachedString144() || name == StringTable.GetCachedString145())
                    LastName = StringTable.GetCachedString146();
                else
                    LastName = name;

                return allowed ? LastName : null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pid 0 gives WindowInfo.None, and our own window gets a fixed record. Any other window gets
    /// its lowered process name, or a fixed id when it passes the same test as IsForegroundMatch.
    /// It also gets an isGame flag from GetForegroundName's rule, a display name from
    /// PrettyProcessName, and its pid and handle. The result is cached per handle under GameGate.
    /// </summary>
    public static WindowInfo GetForegroundInfo()
    {
        try
        {
            var window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return WindowInfo.None;

            lock (GameGate)
            {
                if (window == GameWindow)
                    return GameApp;

                NativeMethods.GetWindowThreadProcessId(window, out uint pid);

                WindowInfo app;
                if (pid == 0)
                    app = WindowInfo.None;
                else if (pid == OwnPid)
                    app = new(StringTable.GetCachedString147(), false, StringTable.GetCachedString148(), true, false);
                else
                {
                    string name = StringTable.GetCachedString63();
                    try
                    {
                        using var process = Process.GetProcessById((int)pid);
                        name = process.ProcessName;
                    }
                    catch { }
                    bool isTarget = name.Equals(StringTable.GetCachedString141(), StringComparison.OrdinalIgnoreCase);
                    if (!isTarget && name.Equals(StringTable.GetCachedString142(), StringComparison.OrdinalIgnoreCase))
                    {
                        var title = new StringBuilder(64);
                        NativeMethods.GetWindowText(window, title, title.Capacity);
                        isTarget = title.ToString().Contains(StringTable.GetCachedString143(), StringComparison.OrdinalIgnoreCase);
                    }
                    // isTarget alone makes isGame true, even when the name is in ChromeApps or
                    // ShellApps.
                    bool isGame = isTarget || (name.Length > 0
                        && (KnownGames.Contains(name) || (!ChromeApps.Contains(name) && !ShellApps.Contains(name)
                            && window != NativeMethods.GetShellWindow() && CoversMonitor(window))));
                    app = new(
                        isTarget ? StringTable.GetCachedString149() : name.ToLowerInvariant(),
                        isGame,
                        PrettyProcessName(name, isTarget),
                        false,
                        isTarget) { Pid = pid, Window = window };
                }

                GameWindow = window;
                GameApp = app;
                return app;
            }
        }
        catch
        {
            return WindowInfo.None;
        }
    }

    /// <summary>
    /// The matched target and three related names get shared labels, a few names get fixed or
    /// localized labels, and an empty name gets a localized label; any other name comes back
    /// unchanged.
    /// </summary>
    private static string PrettyProcessName(string name, bool isTarget)
    {
        if (isTarget)
            return StringTable.GetCachedString143();
        if (name == StringTable.GetCachedString144() || name == StringTable.GetCachedString145() || name == StringTable.GetCachedString146())
            return StringTable.GetCachedString146();
        if (name == StringTable.GetCachedString150())
            return StringTable.GetCachedString155();
        if (name == StringTable.GetCachedString151())
            return StringTable.GetCachedString156();
        if (name == StringTable.GetCachedString152())
            return Loc.T(StringTable.GetCachedString157());
        if (name == StringTable.GetCachedString153())
            return Loc.T(StringTable.GetCachedString158());
        if (name == StringTable.GetCachedString154())
            return StringTable.GetCachedString159();
        if (name == "")
            return Loc.T(StringTable.GetCachedString160());
        return name;
    }

    /// <summary>
    /// Reads a rate from the screen device context. Any value outside 30..500, and any exception,
    /// yields 60: 144 is returned as is, while 0 or 1000 give 60.
    /// </summary>
    public static int GetRefreshRate()
    {
        try
        {
            var dc = NativeMethods.GetDC(IntPtr.Zero);
            try
            {
                int hz = NativeMethods.GetDeviceCaps(dc, 116);
                return hz is >= 30 and <= 500 ? hz : 60;
            }
            finally
            {
                // Released in finally, so the screen DC is returned even if GetDeviceCaps throws.
                NativeMethods.ReleaseDC(IntPtr.Zero, dc);
            }
        }
        catch
        {
            return 60;
        }
    }

    /// <summary>
    /// True only for a window without a full caption whose rectangle reaches or passes every edge
    /// of its nearest monitor's full area. For example, with the monitor at 0,0,1920,1080, a window
    /// at -8,-8,1928,1088 gives true, but a window at 0,0,1920,1040 gives false because its bottom
    /// falls short.
    /// </summary>
    private static bool CoversMonitor(IntPtr window)
    {
        long style = NativeMethods.GetWindowLongPtr(window, GwlStyle);
        // A window with only one of the two caption bits is not rejected here and goes on to the
        // size test.
        if ((style & WsCaption) == WsCaption)
            return false;

        if (!NativeMethods.GetWindowRect(window, out NativeMethods.RECT bounds))
            return false;

        // cbSize must be set before the call, because GetMonitorInfo reads it to know which
        // structure it was given.
        var monitorInfo = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(window, MonitorDefaultToNearest), ref monitorInfo))
            return false;

        var monitor = monitorInfo.rcMonitor;
        return bounds.Left <= monitor.Left && bounds.Top <= monitor.Top
            && bounds.Right >= monitor.Right && bounds.Bottom >= monitor.Bottom;
    }
}
