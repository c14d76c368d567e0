/*
 * Owns one frame's memory: four bytes per pixel for colour, plus two parallel planes of one byte
 * per pixel. All three are indexed row-major as y * Width + x.
 */
namespace App.Desktop;

public sealed class PixelBuffer
{
    private readonly int width;
    private readonly int height;
    private readonly byte[] pixels;
    private readonly byte[] flags;
    private readonly byte[] hue;
    private long taken;

    public PixelBuffer(int width, int height)
    {
        this.width = width;
        this.height = height;
        pixels = new byte[width * height * 4];
        flags = new byte[width * height];
        hue = new byte[width * height];
    }

    public int Width => width;

    public int Height => height;

    public byte[] Pixels => pixels;

    public byte[] Flags => flags;

    public byte[] Hue => hue;

    public long Taken
    {
        get => taken;
        set => taken = value;
    }

    /// <summary>
    /// Reads the stored bytes as blue, green and red, and ignores the fourth byte, returning
    /// 0xRRGGBB. For example, bytes 0x10, 0x20, 0x30 give 0x302010. Coordinates are not checked.
    /// </summary>
    public int GetColorAt(int x, int y)
    {
        var index = (y * Width + x) * 4;
        return Pixels[index + 2] << 16 | Pixels[index + 1] << 8 | Pixels[index];
    }
}
