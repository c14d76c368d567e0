using App.Desktop;

namespace Reflex.Tests;

/// <summary>BlobDetector on images drawn here, and the pixel targets sampled from the screen.</summary>
public class VisionTests
{
    /// <summary>
    /// Background colour. A filled image is made of it unless another colour is given.
    /// </summary>
    private const int Dark = 0x141414;

    private static PixelBuffer Image(int width, int height, int rgb = Dark)
    {
        var image = new PixelBuffer(width, height);
        Paint(image, 0, 0, width, height, rgb);
        return image;
    }

    private static void Paint(PixelBuffer image, int left, int top, int width, int height, int rgb)
    {
        for (int y = top; y < top + height; y++)
            for (int x = left; x < left + width; x++)
                Set(image, x, y, rgb);
    }

    /// <summary>
    /// Pixels are 4 bytes each in B, G, R, A order: the low byte of 0xRRGGBB goes first, and alpha
    /// is always 255.
    /// </summary>
    private static void Set(PixelBuffer image, int x, int y, int rgb)
    {
        int i = (y * image.Width + x) * 4;
        (image.Pixels[i], image.Pixels[i + 1], image.Pixels[i + 2], image.Pixels[i + 3]) =
            ((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16), 255);
    }

    /// <summary>
    /// Pixels within 1.5 of the radius are painted, giving a ring about 3 pixels wide.
    /// </summary>
    private static PixelBuffer Ring(int size, double cx, double cy, double radius)
    {
        PixelBuffer image = Image(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (Math.Abs(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - radius) <= 1.5)
                    Set(image, x, y, 0xFFFFFF);
        return image;
    }

    [Fact]
    public void ABarGivesItsZoneBestZoneAndMarker()
    {
        PixelBuffer image = Image(200, 40);
        // Rows 15–24. Green spans columns 60–140, yellow 80–90, and a white marker 110–112 whose
        // centre is 111. ClassifyPixels must run before any detection.
        Paint(image, 60, 15, 81, 10, 0x00C800);
        Paint(image, 80, 15, 11, 10, 0xFFC800);
        Paint(image, 110, 15, 3, 10, 0xFFFFFF);
        BlobDetector.ClassifyPixels(image);

        BarLayout? bar = BlobDetector.DetectLanes(image);

        Assert.Equal(new BarLayout(15, 24, 60, 140, 80, 90, 111), bar);
        Assert.True(bar!.Value.HasPerfect);
        // The narrower row range finds nothing. A 23-pixel-wide image is too small to hold a bar.
        Assert.Null(BlobDetector.DetectLanes(image, 15, 17));
        Assert.Null(BlobDetector.DetectLanes(Image(23, 40)));
    }

    [Fact]
    public void ABarWithoutAMarkerIsNoBar()
    {
        PixelBuffer image = Image(200, 40);
        Paint(image, 60, 15, 81, 10, 0x00C800);
        BlobDetector.ClassifyPixels(image);

        Assert.Null(BlobDetector.DetectLanes(image));
    }

    [Fact]
    public void ARingIsFoundAndADiscIsNot()
    {
        PixelBuffer ring = Ring(160, 80, 70, 30);
        BlobDetector.ClassifyPixels(ring);

        Circle found = BlobDetector.FindCircle(ring)!.Value;

        // The centre must be within half a pixel and the radius within one.
        Assert.Equal(80, found.CenterX, 0.5);
        Assert.Equal(70, found.CenterY, 0.5);
        Assert.Equal(30, found.Radius, 1.0);
        PixelBuffer disc = Image(160, 160);
        // A filled 40×40 square is not accepted as a circle.
        Paint(disc, 50, 50, 40, 40, 0xFFFFFF);
        BlobDetector.ClassifyPixels(disc);
        Assert.Null(BlobDetector.FindCircle(disc));
    }

    [Theory]
    [InlineData(true, ArrowDirection.ArrowLeft)]
    [InlineData(false, ArrowDirection.ArrowRight)]
    public void AnArrowIsFoundWithItsDirection(bool tipLeft, ArrowDirection expected)
    {
        PixelBuffer image = Image(160, 160);
        // Columns 60–99. The half-height grows one pixel every two columns toward the wide end,
        // reaching 41 rows, and the narrow end gives the direction.
        for (int x = 0; x < 40; x++)
        {
            int half = (tipLeft ? x + 1 : 40 - x) / 2;
            Paint(image, 60 + x, 80 - half, 1, 2 * half + 1, 0xE61E1E);
        }
        BlobDetector.ClassifyPixels(image);

        Bounds arrow = BlobDetector.FindMarker(image)!.Value;

        Assert.Equal((expected, 60, 40), (arrow.Direction, arrow.X, arrow.Width));
        // A second red shape beside the arrow makes FindMarker give null.
        Paint(image, 110, 62, 30, 36, 0xE61E1E);
        BlobDetector.ClassifyPixels(image);
        Assert.Null(BlobDetector.FindMarker(image));
    }

    [Fact]
    public void ARingSampleMatchesItselfAndNotAChangedScreen()
    {
        PixelBuffer image = Ring(160, 80, 80, 30);
        var circle = new Circle(80, 80, 30);

        int[] samples = BlobDetector.SampleRing(image, circle);

        // Two values for each sampled angle.
        Assert.Equal(2 * BlobDetector.SampleAngleCount, samples.Length);
        Assert.Equal(0, BlobDetector.RingMismatchRatio(image, samples, circle));
        // A plain blue screen mismatches every sample, so the ratio is 1.
        Assert.Equal(1, BlobDetector.RingMismatchRatio(Image(160, 160, 0x0000FF), samples, circle));
        // Centred at x=5, part of the ring falls outside the image. Those samples are -1 and never
        // count as mismatches.
        int[] offImage = BlobDetector.SampleRing(image, new Circle(5, 80, 30));
        Assert.Contains(-1, offImage);
        Assert.Equal(0, BlobDetector.RingMismatchRatio(Image(160, 160), offImage, new Circle(5, 80, 30)));
    }

    [Fact]
    public void DownscaleAveragesAndRotateTurns()
    {
        var source = new PixelBuffer(2, 2);
        // The blue bytes 10, 20, 30, 41 average 25.25, kept as 25. The other channels stay 0, and
        // alpha comes out 255 though the source alpha is 0.
        source.Pixels[0] = 10;
        source.Pixels[4] = 20;
        source.Pixels[8] = 30;
        source.Pixels[12] = 41;
        var half = new PixelBuffer(1, 1);

        BlobDetector.Downscale(source, half);

        Assert.Equal(new byte[] { 25, 0, 0, 255 }, half.Pixels);
        PixelBuffer wide = Image(3, 2);
        Set(wide, 2, 0, 0x112233);
        var turned = new PixelBuffer(2, 3);
        // The 3×2 image becomes 2×3, and the pixel at (2,0) lands at (0,2).
        BlobDetector.RotateImage(wide, turned);
        Assert.Equal(0x112233, turned.GetColorAt(0, 2));
        Assert.Equal(Dark, turned.GetColorAt(1, 2));
    }

    [Fact]
    public void PixelTargetsParseRoundTripAndMatchWithinTolerance()
    {
        // Whitespace is trimmed, hex is read in any case and written in upper case, and a
        // tolerance above 255 is clamped to 255.
        PixelTarget target = PixelTarget.Parse(" 0.5,0.25,ff8000,300")!.Value;

        Assert.Equal(new PixelTarget(0.5, 0.25, 0xFF8000, 255), target);
        Assert.Equal("0.5,0.25,FF8000,255", target.ToString());
        Assert.Equal(target, PixelTarget.Parse(target.ToString()));
        // An unreadable tolerance gives the default. Coordinates outside 0–1, bad hex, or too few
        // fields give null.
        Assert.Equal(PixelTarget.DefaultTolerance, PixelTarget.Parse("0,1,000000,x")!.Value.Tolerance);
        Assert.Null(PixelTarget.Parse("1.5,0,000000"));
        Assert.Null(PixelTarget.Parse("0,0,GG0000"));
        Assert.Null(PixelTarget.Parse("0,0"));
        var grey = new PixelTarget(0, 0, 0x808080, 32);
        // Tolerance is per channel and inclusive: red differs by 0x20, which is 32 and passes,
        // while 0xA1 differs by 33 and fails.
        Assert.True(grey.IsWithinTolerance(0xA08070));
        Assert.False(grey.IsWithinTolerance(0xA18070));
    }
}
