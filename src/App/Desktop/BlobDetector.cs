/*
 * Finds shapes in BGRA pixel buffers by first tagging each pixel with a byte of flags and a halved
 * hue, then running detectors over those tags. DetectLanes, FindCircle and FindMarker read only
 * the Flags and Hue arrays that ClassifyPixels fills, so ClassifyPixels must run over a region
 * before they do. DetectLanes joins horizontal coloured runs into vertical bands and measures
 * them. FindCircle and FindMarker flood-fill saturated or bright regions into blobs and test their
 * geometry. SampleRing and RingMismatchRatio record and compare colours around a circle, and
 * Downscale and RotateImage copy pixels between buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace App.Desktop;
public static class BlobDetector
{
    /// <summary>
    /// The bits ClassifyPixels sets in PixelBuffer.Flags, one byte per pixel.
    /// </summary>
    public const byte FlagTargetHue = 1;
    /// <summary>
    /// Set for pixels whose hue is 35–62 degrees, with chroma at least half of the largest channel
    /// and that channel at least 178.
    /// </summary>
    public const byte FlagSecondaryHue = 2;
    /// <summary>
    /// Set when the pixel is near neutralColor, or, when no neutralColor is given, when it passes
    /// the same test as FlagBright.
    /// </summary>
    public const byte FlagNeutral = 4;
    /// <summary>
    /// Set when every channel is below 64.
    /// </summary>
    public const byte FlagDark = 8;
    /// <summary>
    /// Set when the largest channel is at least 191 and chroma is at least 45% of it.
    /// </summary>
    public const byte FlagSaturated = 16;
    /// <summary>
    /// Set when every channel is at least 215 and chroma is at most 40, that is a near-white pixel.
    /// </summary>
    public const byte FlagBright = 32;
    /// <summary>
    /// Euclidean RGB radius used by ClassifyPixels for the target and neutral colour matches; 46
    /// allows a squared distance of up to 2116.
    /// </summary>
    private const int ColorTolerance = 46;
    /// <summary>
    /// Per-thread scratch for FindBlobs, grown when an image has more pixels than it holds and
    /// otherwise reused. Only the searched region is cleared before each use.
    /// </summary>
    [ThreadStatic] private static bool[] visitedBuffer;
    /// <summary>
    /// Per-thread flood-fill stack reused by FindBlobs, created on first use in each thread because
    /// ThreadStatic fields start out null there.
    /// </summary>
    [ThreadStatic] private static Stack<int> floodStack;
    /// <summary>
    /// Radius multipliers for the rings that SampleRing and RingMismatchRatio walk, in the same
    /// order in both, so samples line up by index.
    /// </summary>
    public static readonly double[] CircleScales = new double[] { 0.93, 1.0 };
    /// <summary>
    /// 72 steps put one sample every 5 degrees around each ring.
    /// </summary>
    public const int SampleAngleCount = 72;
    /// <summary>
    /// Compares two 0xRRGGBB colours by squared Euclidean distance, so no square root is needed.
    /// Example: with tolerance 46, each channel off by 26 gives 3*676 = 2028 and passes, while 27
    /// gives 2187 and fails.
    /// </summary>
    public static bool ColorWithinTolerance(int color, int reference, int tolerance)
    {
        int redDelta = ((color >> 16) & 255) - ((reference >> 16) & 255);
        int greenDelta = ((color >> 8) & 255) - ((reference >> 8) & 255);
        int blueDelta = (color & 255) - (reference & 255);
        return (redDelta * redDelta) + (greenDelta * greenDelta) + (blueDelta * blueDelta) <= tolerance * tolerance;
    }
    /// <summary>
    /// Fills Flags and Hue for rows startRow..endRow from the BGRA Pixels array, with one entry per
    /// pixel. A targetColor or neutralColor of -1 switches FlagTargetHue or FlagNeutral to the
    /// built-in hue or brightness tests.
    /// </summary>
    public static void ClassifyPixels(PixelBuffer image, int targetColor = -1, int neutralColor = -1, int startRow = 0, int endRow = int.MaxValue)
    {
        byte[] pixels = image.Pixels;
        byte[] flags = image.Flags;
        byte[] hues = image.Hue;
        int width = image.Width;
        // The bounds are clamped and inclusive, so the default int.MaxValue means through the last
        // row.
        endRow = Math.Min(endRow, image.Height - 1);
        startRow = Math.Max(0, startRow);
        for (int row = startRow; row <= endRow; row++)
        {
            int index = row * width;
            int offset = index * 4;
            for (int column = 0; column < width; column++)
            {
                // Pixels are four bytes in blue, green, red, alpha order, and alpha is ignored.
                int blue = pixels[offset];
                int green = pixels[offset + 1];
                int red = pixels[offset + 2];
                int max = red > green ? (red > blue ? red : blue) : (green > blue ? green : blue);
                int min = red < green ? (red < blue ? red : blue) : (green < blue ? green : blue);
                int chroma = max - min;
                byte flag = 0;
                if (max < 64)
                {
                    flag |= FlagDark;
                }
                bool isBright = min >= 215 && chroma <= 40;
                if (isBright)
                {
                    flag |= FlagBright;
                }
                if (max >= 191 && chroma * 100 >= 45 * max)
                {
                    flag |= FlagSaturated;
                }
                // 255 means no reliable hue. Real hues are halved to 0..179, so they never collide
                // with it.
                hues[index] = 255;
                int color;
                // A hue is computed only for pixels with chroma at least 35% of max and max at
                // least 115, because grey or dim pixels give unstable hues.
                if (chroma * 100 >= 35 * max && max >= 115)
                {
                    int hue;
                    if (max == red)
                    {
                        // Standard hexcone hue in degrees with integer division truncating toward
                        // zero. Example: R=200, G=40, B=40 gives chroma 160 and hue 60*0/160 = 0.
                        // With G=40 and B=120, the result is -30 and is wrapped to 330 below.
                        hue = 60 * (green - blue) / chroma;
                    }
                    else if (max == green)
                    {
                        hue = ((60 * (blue - red) / chroma) + 120);
                    }
                    else
                    {
                        hue = ((60 * (red - green) / chroma) + 240);
                    }
                    if (hue < 0)
                    {
                        hue += 360;
                    }
                    // Halving fits 0..359 degrees into a byte. HueDistance and the hue limits in
                    // DetectLanes and AnalyzeBand work in these halved units.
                    hues[index] = (byte)(hue / 2);
                    // The 85–170 degree hue rule applies only when no explicit targetColor is
                    // given. Otherwise the colour-distance test below replaces it.
                    if (targetColor < 0 && hue >= 85 && hue <= 170)
                    {
                        flag |= FlagTargetHue;
                    }
                    if (hue >= 35 && hue <= 62 && chroma * 100 >= 50 * max && max >= 178)
                    {
                        flag |= FlagSecondaryHue;
                    }
                }
                color = (red << 16) | (green << 8) | blue;
                if (targetColor >= 0 && ColorWithinTolerance(color, targetColor, ColorTolerance))
                {
                    flag |= FlagTargetHue;
                }
                // When neutralColor is given, closeness to it replaces the near-white test, so
                // bright pixels are then not neutral unless they match that colour.
                if (neutralColor >= 0 ? ColorWithinTolerance(color, neutralColor, ColorTolerance) : isBright)
                {
                    flag |= FlagNeutral;
                }
                flags[index] = flag;
                index++;
                offset += 4;
            }
        }
    }
    /// <summary>
    /// Distance between two halved hues on a circle of 180 units. Example: 5 and 175 differ by 170
    /// directly but by 10 around the wrap.
    /// </summary>
    private static int HueDistance(int first, int second)
    {
        int difference = Math.Abs(first - second);
        return Math.Min(difference, 180 - difference);
    }
    /// <summary>
    /// Looks for a horizontal bar: a strip of coloured runs stacked over at least four nearby rows
    /// in rows with enough dark pixels. It returns the first band that AnalyzeBand accepts, or
    /// null. With byHue, runs are built from similar hues instead of the target and secondary
    /// flags.
    /// </summary>
    public static BarLayout? DetectLanes(PixelBuffer image, int startRow = 0, int endRow = int.MaxValue, bool byHue = false, double minDarkFraction = 0.2)
    {
        int width = image.Width;
        endRow = Math.Min(endRow, image.Height - 1);
        startRow = Math.Max(0, startRow);
        // Images narrower than 24 pixels or regions with fewer than four rows cannot yield a band
        // of four spans, so they are rejected early.
        if (width < 24 || endRow - startRow < 3)
        {
            return null;
        }
        byte[] flags = image.Flags;
        byte[] hues = image.Hue;
        // Candidate spans are kept in row order, which the band grouping below depends on.
        List<(int Row, int L, int R, int Hue)> candidates = new List<(int, int, int, int)>();
        List<(int L, int R, int Hue)> runs = new List<(int, int, int)>();
        for (int row = startRow; row <= endRow; row++)
        {
            int rowStart = row * width;
            int darkCount = 0;
            runs.Clear();
            int column = 0;
            while (column < width)
            {
                byte flag = flags[rowStart + column];
                if ((flag & FlagDark) != 0)
                {
                    darkCount++;
                }
                // Skips pixels that cannot start a run: without byHue, those lacking the target
                // and secondary flags; with byHue, those with no hue or flagged bright.
                if (byHue ? (hues[rowStart + column] == 255 || (flag & FlagBright) != 0) : (flag & (FlagTargetHue | FlagSecondaryHue)) == 0)
                {
                    column++;
                    continue;
                }
                int runStart = column;
                int runEnd = column;
                // In byHue mode, the run's first pixel fixes the reference hue that later pixels
                // must stay within 8 halved units of.
                int runHue = hues[rowStart + column];
                while (column < width)
                {
                    int index = rowStart + column;
                    byte pixelFlag = flags[index];
                    // Matching pixels extend runEnd, and neutral pixels are stepped over without
                    // extending it. This lets short neutral gaps bridge a run while trailing
                    // neutral pixels are left out. Any other pixel ends the run.
                    if (byHue ? (hues[index] != 255 && HueDistance(hues[index], runHue) <= 8) : (pixelFlag & (FlagTargetHue | FlagSecondaryHue)) != 0)
                    {
                        runEnd = column;
                    }
                    else if ((pixelFlag & FlagNeutral) == 0)
                    {
                        break;
                    }
                    column++;
                }
                // Keeps runs of at least 6 pixels that are shorter than most of the row. Example:
                // at width 100, lengths 6 through 80 pass.
                if (runEnd - runStart + 1 >= 6 && runEnd - runStart < width * 0.8)
                {
                    runs.Add((runStart, runEnd, runHue));
                }
                // Guarantees the outer scan moves forward even if the inner loop stopped at its
                // starting column.
                if (column == runStart)
                {
                    column++;
                }
            }
            // Dark pixels are counted only at positions the outer scan visits, so pixels consumed
            // by a run after its first are not counted. With the default 0.2 and width 100, at
            // least 20 are needed.
            if (darkCount >= width * minDarkFraction)
            {
                foreach ((int runLeft, int runRight, int hue) in runs)
                {
                    // Probes 4 pixels beyond each end, clamped to the row. A run qualifies when
                    // either side is neutral or dark; in byHue mode, every run qualifies.
                    byte before = flags[rowStart + Math.Max(0, runLeft - 4)];
                    byte after = flags[rowStart + Math.Min(width - 1, runRight + 4)];
                    if (((before | after) & (FlagNeutral | FlagDark)) != 0 || byHue)
                    {
                        candidates.Add((row, runLeft, runRight, hue));
                    }
                }
            }
        }
        if (candidates.Count < 4)
        {
            return null;
        }
        // Greedy grouping: each span joins the first band whose latest span is 1–2 rows above and
        // overlaps it horizontally. Two spans from the same row therefore never share a band.
        List<List<(int Row, int L, int R, int Hue)>> bands = new List<List<(int Row, int L, int R, int Hue)>>();
        foreach ((int Row, int L, int R, int Hue) span in candidates)
        {
            List<(int Row, int L, int R, int Hue)> match = null;
            foreach (List<(int Row, int L, int R, int Hue)> band in bands)
            {
                var last = band[band.Count - 1];
                int gap = span.Row - last.Row;
                if (gap >= 1 && gap <= 2 && Math.Min(span.R, last.R) >= Math.Max(span.L, last.L))
                {
                    // In byHue mode, the span must also stay within 8 halved units of the band's
                    // first span, so hue drift cannot accumulate down a band.
                    if (!byHue || HueDistance(span.Hue, band[0].Hue) <= 8)
                    {
                        match = band;
                        break;
                    }
                }
            }
            if (match == null)
            {
                bands.Add(new List<(int Row, int L, int R, int Hue)> { span });
            }
            else
            {
                match.Add(span);
            }
        }
        // Only bands of at least four spans are tried, widest total span area first, and at most
        // eight of them.
        foreach (List<(int Row, int L, int R, int Hue)> band in bands.Where(group => group.Count >= 4).OrderByDescending(group => group.Sum(entry => entry.R - entry.L + 1)).Take(8))
        {
            BarLayout? result = AnalyzeBand(image, band, byHue);
            if (result.HasValue)
            {
                return result;
            }
        }
        return null;
    }
    /// <summary>
    /// Derives a BarLayout from one band: median edges and hue, how far the surrounding dark area
    /// reaches, and a bright column position found by ScanColumns. Any failed check returns null so
    /// DetectLanes can try the next band.
    /// </summary>
    private static BarLayout? AnalyzeBand(PixelBuffer image, List<(int Row, int L, int R, int Hue)> band, bool byHue)
    {
        int width = image.Width;
        int top = band[0].Row;
        int bottom = band[band.Count - 1].Row;
        int rowCount = bottom - top + 1;
        // Medians are used so a few ragged rows do not move the band edges.
        int left = Median(band.Select(entry => entry.L));
        int right = Median(band.Select(entry => entry.R));
        int hue = Median(band.Select(entry => entry.Hue));
        // Halved hues 42–85 are 84–170 degrees, the same range that sets FlagTargetHue. Hue-based
        // bands in that range are rejected.
        if (byHue && hue >= 42 && hue <= 85)
        {
            return null;
        }
        // Example: width 400 gives max(14, 24) = 24. This value caps the ScanColumns run length
        // and sets the gap that stops outward growth.
        int spanLimit = Math.Max(14, (int)(width * 0.06));
        int outerLeft = left;
        int outerRight = right;
        int leftGap = 0;
        // Grows outward while columns stay mostly dark. The gap counter resets on each dark
        // column, so growth stops only after spanLimit + 3 consecutive non-dark columns, and those
        // columns are included in the extent.
        while (outerLeft > 0 && leftGap <= spanLimit + 2)
        {
            leftGap = IsMostlyDark(image, outerLeft - 1, top, bottom) ? 0 : leftGap + 1;
            outerLeft--;
        }
        int rightGap = 0;
        while (outerRight < width - 1 && rightGap <= spanLimit + 2)
        {
            rightGap = IsMostlyDark(image, outerRight + 1, top, bottom) ? 0 : rightGap + 1;
            outerRight++;
        }
        // The dark surround must be at least 1.6 times the band's median width.
        if (outerRight - outerLeft < (right - left) * 1.6)
        {
            return null;
        }
        // The band must be at least 8 pixels wide and at least 4% of the surround. Example: a
        // surround of 300 needs a band of 12 or more.
        if (right - left + 1 < Math.Max(8.0, (outerRight - outerLeft) * 0.04))
        {
            return null;
        }
        int markerStart = -1;
        int markerEnd = -2;
        // The first pass always looks for neutral columns and records marker columns, even when
        // byHue is set. It covers 4 pixels past the surround, and ScanColumns clamps that to the
        // image.
        var (position, count) = ScanColumns(image, top, bottom, left, right, spanLimit, rowCount, ref markerStart, ref markerEnd, false, hue, outerLeft - 4, outerRight + 4);
        if (count == 0 && byHue)
        {
            (position, count) = ScanColumns(image, top, bottom, left, right, spanLimit, rowCount, ref markerStart, ref markerEnd, true, hue, outerLeft, outerRight);
        }
        if (count == 0)
        {
            return null;
        }
        // In byHue mode, a marker spanning the whole band is cleared back to the empty -1/-2 pair.
        if (byHue && markerStart >= 0 && markerStart <= left + 1 && markerEnd >= right - 1)
        {
            markerStart = -1;
            markerEnd = -2;
        }
        return new BarLayout(top, bottom, left, right, markerStart, markerEnd, position, byHue);
    }
    /// <summary>
    /// True when at least half of the rows in the inclusive range are dark in this column. Example:
    /// 5 rows need 3.
    /// </summary>
    private static bool IsMostlyDark(PixelBuffer image, int column, int topRow, int bottomRow)
    {
        int darkCount = 0;
        int row = topRow;
        int index = (topRow * image.Width) + column;
        while (row <= bottomRow)
        {
            if ((image.Flags[index] & FlagDark) != 0)
            {
                darkCount++;
            }
            row++;
            index += image.Width;
        }
        return (darkCount * 2) >= bottomRow - topRow + 1;
    }
    /// <summary>
    /// Scans columns fromX..toX and marks those where at least 60% of rows match. Matching columns
    /// up to 2 apart form one run. It returns the mean column of the longest run not exceeding
    /// maxRun and that run's length, or (0, 0) if none. Without byHue, it also widens
    /// markerStart/markerEnd over columns near the band where at least half of the rows are
    /// secondary-hue.
    /// </summary>
    private static (double, int) ScanColumns(PixelBuffer image, int topRow, int bottomRow, int bandLeft, int bandRight, int maxRun, int rowCount, ref int markerStart, ref int markerEnd, bool byHue, int hue, int fromX, int toX)
    {
        byte[] flags = image.Flags;
        byte[] hues = image.Hue;
        int width = image.Width;
        double bestSum = 0.0;
        double runSum = 0.0;
        int bestCount = 0;
        int runCount = 0;
        // Starts far enough left that the first matching column always opens a new run.
        int lastColumn = -10;
        for (int column = Math.Max(0, fromX); column <= Math.Min(width - 1, toX); column++)
        {
            int secondaryCount = 0;
            int matchCount = 0;
            int row = topRow;
            int index = (topRow * width) + column;
            while (row <= bottomRow)
            {
                byte flag = flags[index];
                if ((flag & FlagSecondaryHue) != 0)
                {
                    secondaryCount++;
                }
                if (!byHue)
                {
                    if ((flag & FlagNeutral) != 0)
                    {
                        matchCount++;
                    }
                }
                else if (hues[index] != 255 && HueDistance(hues[index], hue) > 20 && (flag & FlagSecondaryHue) == 0)
                {
                    matchCount++;
                }
                row++;
                index += width;
            }
            if (!byHue && secondaryCount >= rowCount / 2 && column >= bandLeft - 2 && column <= bandRight + 2)
            {
                if (markerStart < 0)
                {
                    markerStart = column;
                }
                markerEnd = column;
            }
            if (matchCount >= rowCount * 0.6)
            {
                // A jump of more than 2 columns starts a new run. Example: matches at 10, 11, 13
                // form one run, while a following 17 starts another.
                if (column - lastColumn > 2)
                {
                    runSum = 0.0;
                    runCount = 0;
                }
                runSum += column;
                runCount++;
                lastColumn = column;
                // A run longer than maxRun stops updating the best result but keeps its earlier
                // best, so its first maxRun columns can still win.
                if (runCount > bestCount && runCount <= maxRun)
                {
                    bestCount = runCount;
                    bestSum = runSum;
                }
            }
        }
        return (bestCount == 0 ? 0.0 : bestSum / bestCount, bestCount);
    }
    /// <summary>
    /// Halves both dimensions by averaging each 2x2 block per channel and setting alpha to 255. The
    /// source must be at least twice the target's width and height. Example: 10, 11, 12, 13 sum to
    /// 46, and 46 &gt;&gt; 2 = 11, truncated.
    /// </summary>
    public static void Downscale(PixelBuffer source, PixelBuffer target)
    {
        int sourceWidth = source.Width;
        int targetWidth = target.Width;
        int targetHeight = target.Height;
        byte[] sourcePixels = source.Pixels;
        byte[] targetPixels = target.Pixels;
        for (int row = 0; row < targetHeight; row++)
        {
            int upper = row * 2 * sourceWidth * 4;
            int lower = upper + (sourceWidth * 4);
            int output = row * targetWidth * 4;
            for (int column = 0; column < targetWidth; column++)
            {
                targetPixels[output] = (byte)((sourcePixels[upper] + sourcePixels[upper + 4] + sourcePixels[lower] + sourcePixels[lower + 4]) >> 2);
                targetPixels[output + 1] = (byte)((sourcePixels[upper + 1] + sourcePixels[upper + 5] + sourcePixels[lower + 1] + sourcePixels[lower + 5]) >> 2);
                targetPixels[output + 2] = (byte)((sourcePixels[upper + 2] + sourcePixels[upper + 6] + sourcePixels[lower + 2] + sourcePixels[lower + 6]) >> 2);
                targetPixels[output + 3] = 255;
                upper += 8;
                lower += 8;
                output += 4;
            }
        }
    }
    /// <summary>
    /// Writes source pixel (column, row) to target row column, position row, so the result is the
    /// source transposed. The target must be laid out with rows of source.Height pixels and hold at
    /// least as many pixels as the source.
    /// </summary>
    public static void RotateImage(PixelBuffer source, PixelBuffer target)
    {
        int width = source.Width;
        int height = source.Height;
        byte[] sourcePixels = source.Pixels;
        byte[] targetPixels = target.Pixels;
        for (int row = 0; row < height; row++)
        {
            int input = row * width * 4;
            for (int column = 0; column < width; column++)
            {
                int output = ((column * height) + row) * 4;
                targetPixels[output] = sourcePixels[input];
                targetPixels[output + 1] = sourcePixels[input + 1];
                targetPixels[output + 2] = sourcePixels[input + 2];
                targetPixels[output + 3] = sourcePixels[input + 3];
                input += 4;
            }
        }
    }
    /// <summary>
    /// Returns the upper median for even counts. Example: 3, 5, 7, 9 gives 7. Callers pass
    /// non-empty sequences.
    /// </summary>
    private static int Median(IEnumerable<int> values)
    {
        List<int> sorted = values.OrderBy(value => value).ToList();
        return sorted[sorted.Count / 2];
    }
    /// <summary>
    /// Flood-fills 4-connected regions of equal label inside the inclusive rectangle, where the
    /// label is FlagSaturated or FlagBright and a pixel with both counts as bright. Blobs keep
    /// their pixel indices into the whole image. Only blobs whose shorter bounding side is at least
    /// minSize and whose area is under a third of the rectangle are returned.
    /// </summary>
    private static List<Blob> FindBlobs(PixelBuffer image, int minSize, int left = 0, int top = 0, int right = int.MaxValue, int bottom = int.MaxValue)
    {
        int width = image.Width;
        int height = image.Height;
        right = Math.Min(right, width - 1);
        bottom = Math.Min(bottom, height - 1);
        left = Math.Max(0, left);
        top = Math.Max(0, top);
        byte[] flags = image.Flags;
        if (visitedBuffer == null || visitedBuffer.Length < width * height)
        {
            visitedBuffer = new bool[width * height];
        }
        bool[] visited = visitedBuffer;
        for (int row = top; row <= bottom; row++)
        {
            // Only the region rows are cleared, since only those cells are read or written below.
            Array.Clear(visited, (row * width) + left, right - left + 1);
        }
        Stack<int> stack = floodStack ??= new Stack<int>();
        List<Blob> blobs = new List<Blob>();
        int maxArea = ((right - left + 1) * (bottom - top + 1) / 3);
        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                int start = (y * width) + x;
                byte label = (byte)(flags[start] & (FlagSaturated | FlagBright));
                if (label == 0 || visited[start])
                {
                    continue;
                }
                if (label == (FlagSaturated | FlagBright))
                {
                    label = FlagBright;
                }
                List<int> points = new List<int>();
                int minX = x;
                int minY = y;
                int maxX = x;
                int maxY = y;
                stack.Clear();
                stack.Push(start);
                visited[start] = true;
                while (stack.Count > 0)
                {
                    int index = stack.Pop();
                    points.Add(index);
                    int pointX = index % width;
                    int pointY = index / width;
                    if (pointX < minX)
                    {
                        minX = pointX;
                    }
                    if (pointX > maxX)
                    {
                        maxX = pointX;
                    }
                    if (pointY < minY)
                    {
                        minY = pointY;
                    }
                    if (pointY > maxY)
                    {
                        maxY = pointY;
                    }
                    if (pointX > left)
                    {
                        Visit(index - 1);
                    }
                    if (pointX < right)
                    {
                        Visit(index + 1);
                    }
                    if (pointY > top)
                    {
                        Visit(index - width);
                    }
                    if (pointY < bottom)
                    {
                        Visit(index + width);
                    }
                }
                // Regions too small or too large are still marked visited, so their pixels are not
                // flooded again.
                if (Math.Min((maxX - minX) + 1, (maxY - minY) + 1) >= minSize && points.Count < maxArea)
                {
                    blobs.Add(new Blob(minX, minY, maxX, maxY, points));
                }

                // Captures label, stack and visited from the enclosing loop, so neighbours join
                // only when their normalized label equals the seed's.
                void Visit(int neighbor)
                {
                    if (visited[neighbor])
                    {
                        return;
                    }
                    byte value = (byte)(flags[neighbor] & (FlagSaturated | FlagBright));
                    if (value == (FlagSaturated | FlagBright))
                    {
                        value = FlagBright;
                    }
                    if (value == label)
                    {
                        visited[neighbor] = true;
                        stack.Push(neighbor);
                    }
                }
            }
        }
        return blobs;
    }
    /// <summary>
    /// Returns the ring-shaped blob with the largest radius, or null. The default minimum side is
    /// max(24, shorter image side / 10), for example 48 for 640x480.
    /// </summary>
    public static Circle? FindCircle(PixelBuffer image, int minSize = 0)
    {
        Circle? best = null;
        foreach (Blob blob in FindBlobs(image, minSize > 0 ? minSize : Math.Max(24, Math.Min(image.Width, image.Height) / 10), 0, 0, int.MaxValue, int.MaxValue))
        {
            // Blobs touching the image border are skipped because they may be cut off.
            if (blob.Left == 0 || blob.Top == 0 || blob.Right == image.Width - 1 || blob.Bottom == image.Height - 1)
            {
                continue;
            }
            double aspect = (double)blob.Width / blob.Height;
            double fill = (double)blob.Area / (blob.Width * blob.Height);
            // Keeps roughly square boxes with at most 30% fill. A filled disc fills about 78.5% of
            // its box, so only thin outlines pass.
            if (aspect < 0.8 || aspect > 1.25 || fill > 0.3)
            {
                continue;
            }
            double centerX = 0;
            double centerY = 0;
            foreach (int point in blob.Points)
            {
                centerX += point % image.Width;
                centerY += point / image.Width;
            }
            centerX /= blob.Area;
            centerY /= blob.Area;
            double sum = 0;
            double sumSquares = 0;
            foreach (int point in blob.Points)
            {
                double dx = (point % image.Width) - centerX;
                double dy = (point / image.Width) - centerY;
                double distance = Math.Sqrt((dx * dx) + (dy * dy));
                sum += distance;
                sumSquares += distance * distance;
            }
            // The radius is the mean distance of member pixels from their centroid. The spread of
            // those distances must stay within 9% of it, so uneven outlines are rejected.
            double radius = sum / blob.Area;
            double deviation = Math.Sqrt(Math.Max(0, (sumSquares / blob.Area) - (radius * radius)));
            if (radius <= 0 || (deviation / radius) > 0.09)
            {
                continue;
            }
            if (best.HasValue && radius <= best.Value.Radius)
            {
                continue;
            }
            best = new Circle(centerX, centerY, radius);
        }
        return best;
    }
    /// <summary>
    /// Returns the largest arrow-shaped blob inside the rectangle, or null. The default minimum
    /// side is max(14, shorter image side / 24), for example 20 for 640x480. FindBlobs' own
    /// threshold of 5 is lower so small neighbours still reach HasNeighbor.
    /// </summary>
    public static Bounds? FindMarker(PixelBuffer image, int left = 0, int top = 0, int right = int.MaxValue, int bottom = int.MaxValue, int minSize = 0)
    {
        Bounds? best = null;
        List<Blob> blobs = FindBlobs(image, 5, left, top, right, bottom);
        if (minSize <= 0)
        {
            minSize = Math.Max(14, Math.Min(image.Width, image.Height) / 24);
        }
        int minX = Math.Max(0, left);
        int minY = Math.Max(0, top);
        int maxX = Math.Min(image.Width - 1, right);
        int maxY = Math.Min(image.Height - 1, bottom);
        foreach (Blob blob in blobs)
        {
            // Blobs that reach the clamped rectangle's edge are skipped, not just those that cross
            // it.
            if (Math.Min(blob.Width, blob.Height) < minSize || blob.Left <= minX || blob.Top <= minY || blob.Right >= maxX || blob.Bottom >= maxY)
            {
                continue;
            }
            double aspect = (double)blob.Width / blob.Height;
            double fill = (double)blob.Area / (blob.Width * blob.Height);
            // Aspect 0.55–1.8 and fill 35–75% bracket a triangle, which fills half its box.
            if (aspect < 0.55 || aspect > 1.8 || fill < 0.35 || fill > 0.75)
            {
                continue;
            }
            var (shape, error) = ClassifyArrow(blob, image.Width);
            if (shape == ArrowDirection.None || error > 0.07 || HasNeighbor(blob, blobs))
            {
                continue;
            }
            if (best.HasValue && blob.Area <= best.Value.Area)
            {
                continue;
            }
            best = new Bounds(shape, blob.Left, blob.Top, blob.Width, blob.Height, blob.Area);
        }
        return best;
    }
    /// <summary>
    /// True when another blob of similar height sits side by side with this one. Its height must be
    /// within 0.6–1.6 times this blob's, its vertical overlap at least 60% of the shorter height,
    /// and its horizontal gap under half this blob's width, with overlap counting as a negative
    /// gap.
    /// </summary>
    private static bool HasNeighbor(Blob blob, List<Blob> blobs)
    {
        foreach (Blob other in blobs)
        {
            if (ReferenceEquals(other, blob) || other.Height < blob.Height * 0.6 || other.Height > blob.Height * 1.6)
            {
                continue;
            }
            if (Math.Min(other.Bottom, blob.Bottom) - Math.Max(other.Top, blob.Top) < Math.Min(other.Height, blob.Height) * 0.6)
            {
                continue;
            }
            if (Math.Max(other.Left - blob.Right, blob.Left - other.Right) < blob.Width * 0.5)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Measures per-column vertical extents and per-row horizontal extents, then FitEdges tests how
    /// closely thickness grows linearly along each axis in each direction. The best of the four
    /// fits wins, with the mean absolute error as its score.
    /// </summary>
    private static (ArrowDirection Shape, double Error) ClassifyArrow(Blob blob, int imageWidth)
    {
        int width = blob.Width;
        int height = blob.Height;
        int[] topEdge = new int[width];
        int[] bottomEdge = new int[width];
        int[] leftEdge = new int[height];
        int[] rightEdge = new int[height];
        Array.Fill(topEdge, int.MaxValue);
        Array.Fill(bottomEdge, -1);
        Array.Fill(leftEdge, int.MaxValue);
        Array.Fill(rightEdge, -1);
        foreach (int point in blob.Points)
        {
            int x = (point % imageWidth) - blob.Left;
            int y = (point / imageWidth) - blob.Top;
            if (y < topEdge[x])
            {
                topEdge[x] = y;
            }
            if (y > bottomEdge[x])
            {
                bottomEdge[x] = y;
            }
            if (x < leftEdge[y])
            {
                leftEdge[y] = x;
            }
            if (x > rightEdge[y])
            {
                rightEdge[y] = x;
            }
        }
        (ArrowDirection Shape, double Error) best = (ArrowDirection.None, double.MaxValue);
        // Tests thickness growing along x, compared against the blob height. Growing left to right
        // means the narrow end is on the left, hence ArrowLeft for ascending.
        FitEdges(topEdge, bottomEdge, width, height, ArrowDirection.ArrowLeft, ArrowDirection.ArrowRight);
        FitEdges(leftEdge, rightEdge, height, width, ArrowDirection.ArrowUp, ArrowDirection.ArrowDown);
        return best;

        void FitEdges(int[] minEdge, int[] maxEdge, int length, int extent, ArrowDirection forward, ArrowDirection backward)
        {
            foreach (bool ascending in new[] { true, false })
            {
                double error = 0;
                foreach (double fraction in new[] { 0.15, 0.3, 0.5, 0.7, 0.85 })
                {
                    // Samples 15%, 30%, 50%, 70% and 85% along the axis, mirrored for the
                    // descending direction. A perfect triangle's normalized thickness equals the
                    // fraction, for example 0.5 at the middle.
                    int position = Math.Min(length - 1, (int)(fraction * length));
                    if (!ascending)
                    {
                        position = length - 1 - position;
                    }
                    // A column or row with no blob pixels counts as zero thickness.
                    double span = maxEdge[position] < 0 ? 0 : (double)(maxEdge[position] - minEdge[position] + 1) / extent;
                    error += Math.Abs(span - fraction);
                }
                error /= 5.0;
                if (error < best.Error)
                {
                    best = (ascending ? forward : backward, error);
                }
            }
        }
    }
    /// <summary>
    /// Reads the colour at 72 points on each scaled ring, filling scale by scale, and stores -1
    /// where a point falls outside the image.
    /// </summary>
    public static int[] SampleRing(PixelBuffer image, Circle circle)
    {
        int[] samples = new int[CircleScales.Length * SampleAngleCount];
        int index = 0;
        foreach (double scale in CircleScales)
        {
            for (int step = 0; step < SampleAngleCount; step++)
            {
                var (x, y) = RingPoint(circle, scale, step);
                samples[index] = x < 0 || y < 0 || x >= image.Width || y >= image.Height ? -1 : image.GetColorAt(x, y);
                index++;
            }
        }
        return samples;
    }
    /// <summary>
    /// Re-reads the same ring points in another image and compares them with stored samples using a
    /// radius of 60. It returns the worst per-scale fraction of mismatches, skipping -1 samples and
    /// points now off-image, and returns 0 when nothing is compared.
    /// </summary>
    public static double RingMismatchRatio(PixelBuffer image, int[] samples, Circle circle)
    {
        double worst = 0;
        int index = 0;
        foreach (double scale in CircleScales)
        {
            int mismatches = 0;
            int compared = 0;
            for (int step = 0; step < SampleAngleCount; step++)
            {
                if (samples[index] >= 0)
                {
                    var (x, y) = RingPoint(circle, scale, step);
                    if (x >= 0 && y >= 0 && x < image.Width && y < image.Height)
                    {
                        compared++;
                        if (!ColorWithinTolerance(image.GetColorAt(x, y), samples[index], 60))
                        {
                            mismatches++;
                        }
                    }
                }
                index++;
            }
            if (compared > 0)
            {
                worst = Math.Max(worst, (double)mismatches / compared);
            }
        }
        return worst;
    }
    private static (int X, int Y) RingPoint(Circle circle, double scale, int step)
    {
        // Example: step 18 is 90 degrees, giving (CenterX, CenterY + Radius*scale) after rounding.
        double angle = step * Math.PI * 2.0 / SampleAngleCount;
        return ((int)Math.Round(circle.CenterX + (Math.Cos(angle) * circle.Radius * scale)), (int)Math.Round(circle.CenterY + (Math.Sin(angle) * circle.Radius * scale)));
    }
    /// <summary>
    /// Bounding edges are inclusive, so Width and Height add one. Area counts member pixels, not
    /// box cells.
    /// </summary>
    private sealed record Blob(int Left, int Top, int Right, int Bottom, List<int> Points)
    {
        public int Width => (Right - Left) + 1;
        public int Height => (Bottom - Top) + 1;
        public int Area => Points.Count;
    }
}
