/*
 * Moves each side of a candidate rectangle onto a nearby strong edge in a grayscale copy of the
 * frozen frame. Create wraps the bitmap in a GrayFrame and returns null when that fails. Snap then
 * scans a band of columns or rows around each side and scores each line over the rectangle's span.
 * A side moves only when one line clearly stands out from the band's average, and among the
 * near-best lines the one closest to the current side wins. If an axis would end up narrower than
 * MinSpan, Snap keeps its original edges.
 */
using System.Windows.Media.Imaging;
using QSnapCraft.Interop;

namespace QSnapCraft.Capture;

/// <summary>
/// Pulls a candidate rectangle onto the window's real visual edges using the
/// desktop pixels already frozen for capture. No DWM guess involved.
/// </summary>
internal sealed class EdgeSnapper
{
    /// <summary>
    /// The search reaches 40 pixels to either side of each edge.
    /// </summary>
    private const int Band = 40;
    /// <summary>
    /// MinSpan is both the smallest snapped width or height and the shortest span a line is scored
    /// over.
    /// </summary>
    private const int MinSpan = 16;
    /// <summary>
    /// A peak counts only if it reaches 1.8 times the band average; lines scoring at least 85% of
    /// that peak become candidates.
    /// </summary>
    private const double StrengthRatio = 1.8;
    private const double NearBestRatio = 0.85;

    private readonly GrayFrame _frame;

    public EdgeSnapper(GrayFrame frame)
    {
        _frame = frame;
    }

    public static EdgeSnapper? Create(BitmapSource frame, PixelRect origin)
    {
        var grayFrame = GrayFrame.Create(frame, origin);
        return grayFrame is null ? null : new EdgeSnapper(grayFrame);
    }

    public PixelRect Snap(PixelRect rect)
    {
        // Empty rectangles and a zero-width frame pass through unchanged.
        if (rect.IsEmpty || _frame.Width == 0)
        {
            return rect;
        }

        var left = FindVerticalEdge(rect.X, rect.Y, rect.Bottom, rect.X);
        var right = FindVerticalEdge(rect.Right, rect.Y, rect.Bottom, -rect.Right);
        var top = FindHorizontalEdge(rect.Y, rect.X, rect.Right, rect.Y);
        var bottom = FindHorizontalEdge(rect.Bottom, rect.X, rect.Right, -rect.Bottom);

        // A failed snap can collapse or invert the rect; fall back to the original edges.
        if (right - left < MinSpan)
        {
            // Example: with X=100 and Right=300, snapping to 190 and 200 leaves a span of 10,
            // which is under 16, so both sides go back to 100 and 300.
            left = rect.X;
            right = rect.Right;
        }

        if (bottom - top < MinSpan)
        {
            top = rect.Y;
            bottom = rect.Bottom;
        }

        return PixelRect.FromLTRB(left, top, right, bottom);
    }

    private int FindVerticalEdge(int centerX, int spanTop, int spanBottom, int preferenceHint)
    {
        // Converts screen coordinates to frame-local ones and clips the span to the frame. A span
        // shorter than MinSpan is stretched down from its top, capped at the frame height.
        var localX = centerX - _frame.Origin.X;
        var localTop = Math.Max(_frame.Origin.Y, spanTop) - _frame.Origin.Y;
        var localBottom = Math.Min(_frame.OriginBottom, spanBottom) - _frame.Origin.Y;
        if (localBottom - localTop < MinSpan)
        {
            localBottom = Math.Min(_frame.Height, localTop + MinSpan);
        }

        if (localBottom <= localTop)
        {
            return centerX;
        }

        // Keeps the scan one pixel inside each frame border. A side lying more than Band outside
        // the frame leaves end at or below start, so it stays where it is.
        var start = Math.Max(1, localX - Band);
        var end = Math.Min(_frame.Width - 2, localX + Band);
        if (end <= start)
        {
            return centerX;
        }

        var average = 0d;
        var strongest = 0d;
        var scores = new double[end - start + 1];
        for (var x = start; x <= end; x++)
        {
            var score = _frame.VerticalScore(x, localTop, localBottom, 1);
            scores[x - start] = score;
            average += score;
            if (score > strongest)
            {
                strongest = score;
            }
        }

        average /= scores.Length;
        // Example: a band average of 10 requires a peak of at least 18. A peak of 30 then passes
        // 25.5 to PickClosest, and the local result is shifted back to screen coordinates.
        if (strongest <= 0 || strongest < average * StrengthRatio)
        {
            return centerX;
        }

        return PickClosest(scores, start, strongest * NearBestRatio, localX) + _frame.Origin.X;
    }

    private int FindHorizontalEdge(int centerY, int spanLeft, int spanRight, int preferenceHint)
    {
        // Mirrors FindVerticalEdge with rows in place of columns, clipping the span horizontally
        // instead.
        var localY = centerY - _frame.Origin.Y;
        var localLeft = Math.Max(_frame.Origin.X, spanLeft) - _frame.Origin.X;
        var localRight = Math.Min(_frame.OriginRight, spanRight) - _frame.Origin.X;
        if (localRight - localLeft < MinSpan)
        {
            localRight = Math.Min(_frame.Width, localLeft + MinSpan);
        }

        if (localRight <= localLeft)
        {
            return centerY;
        }

        var start = Math.Max(1, localY - Band);
        var end = Math.Min(_frame.Height - 2, localY + Band);
        if (end <= start)
        {
            return centerY;
        }

        var average = 0d;
        var strongest = 0d;
        var scores = new double[end - start + 1];
        for (var y = start; y <= end; y++)
        {
            var score = _frame.HorizontalScore(y, localLeft, localRight, 1);
            scores[y - start] = score;
            average += score;
            if (score > strongest)
            {
                strongest = score;
            }
        }

        average /= scores.Length;
        if (strongest <= 0 || strongest < average * StrengthRatio)
        {
            return centerY;
        }

        return PickClosest(scores, start, strongest * NearBestRatio, localY) + _frame.Origin.Y;
    }

    // Takes the candidate closest to the edge being pulled in rather than the
    // single strongest line: moving or hovering content can out-score the
    // window border one line in, and following it drags the selection off the page.
    private static int PickClosest(double[] scores, int offset, double threshold, int target)
    {
        // The strict comparison keeps the lower coordinate on ties. Because the threshold sits
        // below a positive peak, the peak itself always qualifies when called from the edge
        // finders.
        var best = -1;
        var bestDistance = int.MaxValue;

        for (var i = 0; i < scores.Length; i++)
        {
            if (scores[i] < threshold)
            {
                continue;
            }

            var coordinate = offset + i;
            var distance = Math.Abs(coordinate - target);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = coordinate;
            }
        }

        return best < 0 ? offset : best;
    }
}
