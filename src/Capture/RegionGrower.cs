using QSnapCraft.Interop;

namespace QSnapCraft.Capture;

/// <summary>
/// Grows, from the cursor, the part of a window that holds it: each side moves out one line at a
/// time until that line is a separator the UI draws between its panes, or it reaches the window's
/// edge. A separator is unbroken: nearly every pixel along it changes level across the line, which
/// the short strokes of text never do. Works on the frozen frame's gray copy, in frame coordinates.
/// </summary>
internal sealed class RegionGrower
{
    /// <summary>
    /// Lines are scored over at least 16 pixels, so a one-pixel seed does not stop on a single
    /// text stroke.
    /// </summary>
    private const int MinSpan = 16;
    /// <summary>
    /// A separator changes the gray level by at least this much on average along its span.
    /// </summary>
    private const double MinSeparatorScore = 12;
    /// <summary>
    /// A pixel changes level across the line when its two sides differ by at least this much, above
    /// the noise of gradients and compression.
    /// </summary>
    private const int MinLevelStep = 8;
    /// <summary>
    /// A separator changes level at 90% of the pixels along its span; text, made of strokes with
    /// gaps, never does, so busy content does not stop a side.
    /// </summary>
    private const double MinContinuity = 0.9;
    /// <summary>
    /// Below 24 pixels wide or high the region is a button or a line of text, not a panel.
    /// </summary>
    private const int MinPanelSide = 24;
    /// <summary>
    /// With fewer sides on a separator, the window's own edges bound the region rather than a pane.
    /// </summary>
    private const int MinSeparatedSides = 2;
    /// <summary>
    /// A region covering 90% of the window adds nothing over the window itself.
    /// </summary>
    private const double MaxContainerShare = 0.9;

    private static readonly string[] SideNames = { "左", "上", "右", "下" };

    private readonly GrayFrame _frame;

    public RegionGrower(GrayFrame frame)
    {
        _frame = frame;
    }

    /// <summary>
    /// The panel holding the screen point inside <paramref name="container"/> (the hovered
    /// window's bounds), in screen coordinates; <c>null</c> when no believable panel bounds it.
    /// </summary>
    public PanelCandidate? Grow(int screenX, int screenY, PixelRect container)
    {
        if (!container.Contains(screenX, screenY) || !_frame.ToFrame(screenX, screenY, out var fx, out var fy))
        {
            return null;
        }

        var limit = container.ClampTo(_frame.ScreenBounds);
        var minX = limit.X - _frame.Origin.X;
        var maxX = limit.Right - _frame.Origin.X;
        var minY = limit.Y - _frame.Origin.Y;
        var maxY = limit.Bottom - _frame.Origin.Y;

        // The region is [left, right) × [top, bottom); sides are indexed left, top, right, bottom.
        int left = fx, top = fy, right = fx + 1, bottom = fy + 1;
        var open = new[] { true, true, true, true };
        var separators = new double[4];
        var textureSum = 0d;
        var textureLines = 0;

        while (open.Any(o => o))
        {
            for (var side = 0; side < 4; side++)
            {
                if (!open[side])
                {
                    continue;
                }

                var vertical = side % 2 == 0;
                var line = side switch { 0 => left - 1, 1 => top - 1, 2 => right, _ => bottom };
                if (vertical ? line < minX || line >= maxX : line < minY || line >= maxY)
                {
                    open[side] = false;
                    continue;
                }

                var (from, to) = vertical ? Widen(top, bottom, minY, maxY) : Widen(left, right, minX, maxX);
                var score = vertical ? _frame.VerticalScore(line, from, to) : _frame.HorizontalScore(line, from, to);

                // The score compares the pixels either side of the line, so it peaks one pixel
                // before a separator: the line scored strong is still the region's last.
                switch (side)
                {
                    case 0: left = line; break;
                    case 1: top = line; break;
                    case 2: right = line + 1; break;
                    default: bottom = line + 1; break;
                }

                if (score >= MinSeparatorScore && Continuity(vertical, line, from, to) >= MinContinuity)
                {
                    separators[side] = score;
                    open[side] = false;
                }
                else
                {
                    textureSum += score;
                    textureLines++;
                }
            }
        }

        var bounds = PixelRect.FromLTRB(
            left + _frame.Origin.X, top + _frame.Origin.Y, right + _frame.Origin.X, bottom + _frame.Origin.Y);
        var separated = Enumerable.Range(0, 4).Where(side => separators[side] > 0).ToArray();
        if (bounds.Width < MinPanelSide || bounds.Height < MinPanelSide ||
            separated.Length < MinSeparatedSides || bounds.Area >= container.Area * MaxContainerShare)
        {
            return null;
        }

        var ownTexture = textureLines == 0 ? 0 : textureSum / textureLines;
        return new PanelCandidate(
            bounds,
            separated.Average(side => separators[side]),
            1 / (1 + ownTexture),
            $"{string.Join("、", separated.Select(side => SideNames[side]))}侧分隔线围出");
    }

    /// <summary>
    /// The share of from..to (exclusive) along the line whose pixels either side of it differ by at
    /// least MinLevelStep; called only for a line that scored, so both sides lie in the frame.
    /// </summary>
    private double Continuity(bool vertical, int line, int from, int to)
    {
        var steps = 0;
        for (var i = from; i < to; i++)
        {
            var change = vertical
                ? _frame.At(line + 1, i) - _frame.At(line - 1, i)
                : _frame.At(i, line + 1) - _frame.At(i, line - 1);
            if (Math.Abs(change) >= MinLevelStep)
            {
                steps++;
            }
        }

        return steps / (double)(to - from);
    }

    /// <summary>A span thinner than MinSpan is widened evenly around itself, within min..max.</summary>
    private static (int From, int To) Widen(int from, int to, int min, int max)
    {
        var missing = MinSpan - (to - from);
        if (missing > 0)
        {
            from -= missing / 2;
            to += missing - missing / 2;
        }

        return (Math.Max(min, from), Math.Min(max, to));
    }
}
