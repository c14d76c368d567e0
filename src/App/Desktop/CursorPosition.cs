/*
 * Thin wrappers over the native cursor calls: a failed read returns null, and a set returns the
 * native success flag.
 */
using Reflex.Input.Native;

namespace App.Desktop;

public static class CursorPosition
{
    public static (int X, int Y)? GetCursorPosition()
    {
        return NativeMethods.GetCursorPos(out NativeMethods.POINT point) ? (point.X, point.Y) : null;
    }

    public static bool SetCursorPosition(int x, int y)
    {
        return NativeMethods.SetCursorPos(x, y);
    }
}
