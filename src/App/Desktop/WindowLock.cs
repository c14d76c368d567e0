/*
 * Tracks one locked window handle in static state. It accepts a window only when its owning
 * process matches one name from the string table, or matches one of two other names and has a
 * title containing a given text. The last checked handle and its result are cached, so repeated
 * calls for the same foreground window skip the process and title lookups.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Resources;

namespace App.Desktop;

internal static class WindowLock
{
    private static nint lockedWindow;
    private static nint lastCheckedWindow;
    private static bool lastCheckResult;

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern int GetWindowThreadProcessId(nint window, out int processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, [Out] char[] text, int maxCount);

    public static nint Locked => lockedWindow;

    /// <summary>
    /// Returns true when the window is already locked or becomes locked by passing the target
    /// check. For a non-target window it returns false while the current lock still names a live
    /// window; otherwise it clears the lock and returns true with Locked at 0.
    /// </summary>
    public static bool TryLock(nint window)
    {
        if (window == 0)
            return false;
        if (window == lockedWindow)
            return true;
        if (IsTargetWindow(window))
        {
            lockedWindow = window;
            return true;
        }

        if (lockedWindow != 0 && IsWindow(lockedWindow))
            return false;

        lockedWindow = 0;
        return true;
    }

    /// <summary>
    /// Only one handle is cached, so switching between two windows repeats the lookup each time. A
    /// result is cached even when an exception forced it to false.
    /// </summary>
    private static bool IsTargetWindow(nint window)
    {
        if (window == lastCheckedWindow)
            return lastCheckResult;
        var result = false;
        try
        {
            GetWindowThreadProcessId(window, out int processId);
            // Fallback name, used when the process id is 0 or the process can no longer be opened.
            var processName = StringTable.GetCachedString63();
            if (processId != 0)
                try
                {
                    using (var process = Process.GetProcessById(processId))
                    {
                        processName = process.ProcessName;
                    }
                }
                catch
                {
                }

            result = processName.Equals(StringTable.GetCachedString141(), StringComparison.OrdinalIgnoreCase);
            if (!result && (processName.Equals(StringTable.GetCachedString142(), StringComparison.OrdinalIgnoreCase) ||
                       processName.Equals(StringTable.GetCachedString183(), StringComparison.OrdinalIgnoreCase)))
            {
                // GetWindowText fills at most 63 characters plus the terminator, so only the start
                // of a longer title is searched.
                var title = new char[64];
                var length = GetWindowText(window, title, title.Length);
                result = length > 0 && new string(title, 0, length).Contains(StringTable.GetCachedString143(), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }

        lastCheckedWindow = window;
        lastCheckResult = result;
        return result;
    }
}
