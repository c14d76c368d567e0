/*
 * Copies screen regions into a PixelBuffer through GDI. It keeps a screen device context, a memory
 * context and a 32-bit top-down DIB section sized to the buffer; it blits the requested rows from
 * screen coordinates into the section, then copies those bytes into the buffer's pixel array. The
 * GDI objects are created on the first copy, reused while the buffer size stays the same, rebuilt
 * when it changes, and freed by Dispose. Static helpers report the foreground window, its client
 * area in screen coordinates and its owning process id.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Desktop;

internal sealed class ScreenGrabber : IDisposable
{
    private nint screenDc;
    private nint memoryDc;
    private nint bitmap;
    private nint previousBitmap;
    /// <summary>
    /// Points at the DIB section's pixel memory, which belongs to bitmap and is valid only until
    /// ReleaseResources deletes it.
    /// </summary>
    private nint bits;
    private int bufferWidth;
    private int bufferHeight;
    private const int SrcCopy = 0x00CC0020;

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern nint SelectObject(nint dc, nint gdiObject);

    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, int usage, out nint bits, nint section, int offset);

    [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
    private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int rop);

    [DllImport("gdi32.dll", EntryPoint = "GdiFlush")]
    private static extern bool GdiFlush();

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(nint window, out WindowRect rect);

    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(nint window, ref ScreenPoint point);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern int GetWindowThreadProcessId(nint window, out int processId);

    public bool CopyFrame(int left, int top, PixelBuffer buffer)
    {
        // Copies the whole buffer height, rows 0 through Height - 1.
        return CopyFrame(left, top, buffer, 0, buffer.Height - 1);
    }

    /// <summary>
    /// Clamps the row range instead of failing: for a 100-row buffer, firstRow -5 and lastRow 200
    /// become 0 and 99 (100 rows), and a lastRow below firstRow shrinks to one row. Screen row top
    /// + firstRow lands in buffer row firstRow, so rows outside the range keep their earlier
    /// contents.
    /// </summary>
    public bool CopyFrame(int left, int top, PixelBuffer buffer, int firstRow, int lastRow)
    {
        if (buffer.Width <= 0 || buffer.Height <= 0)
            return false;
        if (!EnsureBuffers(buffer.Width, buffer.Height))
            return false;
        firstRow = Math.Clamp(firstRow, 0, buffer.Height - 1);
        lastRow = Math.Clamp(lastRow, firstRow, buffer.Height - 1);
        var rows = lastRow - firstRow + 1;
        if (!BitBlt(memoryDc, 0, firstRow, bufferWidth, rows, screenDc, left, top + firstRow, SrcCopy))
            return false;

        // Waits for batched GDI work to finish, so the DIB memory holds the blitted pixels before
        // it is read.
        GdiFlush();
        // Byte offset of the first copied row. Both the section and the buffer use 4 bytes per
        // pixel with no row padding, so the same offset addresses the same row in each.
        var offset = firstRow * bufferWidth * 4;
        Marshal.Copy(bits + offset, buffer.Pixels, offset, rows * bufferWidth * 4);
        return true;
    }

    /// <summary>
    /// Returns at once when a section of the requested size already exists. Otherwise everything is
    /// freed first, so a failed rebuild leaves zeroed handles rather than old ones.
    /// </summary>
    private bool EnsureBuffers(int width, int height)
    {
        if (bitmap != 0 && width == bufferWidth && height == bufferHeight)
            return true;

        ReleaseResources();
        screenDc = GetDC(0);
        if (screenDc == 0)
            return false;

        memoryDc = CreateCompatibleDC(screenDc);
        // A negative height makes the DIB top-down, so row 0 in memory is the top screen row,
        // matching PixelBuffer's row order; 32 bits per pixel gives the 4-byte layout.
        var header = new BitmapInfoHeader
        {
            // The header's own 40 bytes; Reserved stands for the colour table that follows it.
            Size = 40,
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32
        };
        bitmap = CreateDIBSection(screenDc, ref header, 0, out bits, 0, 0);
        if (bitmap == 0 || memoryDc == 0)
        {
            ReleaseResources();
            return false;
        }

        // The bitmap that was selected before is kept so it can be selected back before the memory
        // context is deleted.
        previousBitmap = SelectObject(memoryDc, bitmap);
        bufferWidth = width;
        bufferHeight = height;
        return true;
    }

    /// <summary>
    /// Undoes setup in reverse: it puts the original bitmap back into the memory context, deletes
    /// that context and the DIB, and releases the screen context. It then zeroes every handle and
    /// size so EnsureBuffers rebuilds on the next copy.
    /// </summary>
    private void ReleaseResources()
    {
        if (memoryDc != 0)
        {
            if (previousBitmap != 0)
                SelectObject(memoryDc, previousBitmap);
            DeleteDC(memoryDc);
        }

        if (bitmap != 0)
            DeleteObject(bitmap);
        if (screenDc != 0)
            ReleaseDC(0, screenDc);
        memoryDc = bitmap = previousBitmap = screenDc = bits = 0;
        bufferWidth = bufferHeight = 0;
    }

    public void Dispose()
    {
        ReleaseResources();
    }

    public static (int Left, int Top, int Width, int Height)? GetClientBounds(nint window)
    {
        // GetClientRect reports a rectangle whose left and top are zero, so the third and fourth
        // fields hold the width and height. Client areas of 8 pixels or less in either direction
        // are rejected.
        if (window == 0 || !GetClientRect(window, out WindowRect rect) || rect.Width <= 8 || rect.Height <= 8)
            return null;
        // Converting the client point (0, 0) gives the client area's top-left corner in screen
        // coordinates.
        var origin = new ScreenPoint();
        if (!ClientToScreen(window, ref origin))
            return null;

        return (origin.X, origin.Y, rect.Width, rect.Height);
    }

    public static nint ForegroundWindow()
    {
        return GetForegroundWindow();
    }

    public static int GetWindowProcessId(nint window)
    {
        // The returned thread id is ignored; only the process id is passed back.
        GetWindowThreadProcessId(window, out int processId);
        return processId;
    }

    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ColorsUsed;
        public int ColorsImportant;
        public int Reserved;
    }

    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;
    }

    private struct ScreenPoint
    {
        public int X;
        public int Y;
    }
}
