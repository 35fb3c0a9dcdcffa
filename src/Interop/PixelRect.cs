namespace QSnapCraft.Interop;

/// <summary>
/// A screen-space rectangle in physical pixels.
/// Unlike System.Windows.Rect / System.Drawing.Rectangle this carries no unit
/// ambiguity: every value is a real device pixel coordinate.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Negative spans clamp to zero, so FromLTRB(10, 0, 4, 5) yields width 0 at X 10 rather than a
    /// negative width.
    /// </summary>
    public static PixelRect FromLTRB(int left, int top, int right, int bottom) =>
        new(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));

    public static PixelRect FromSize(int x, int y, int width, int height) =>
        new(x, y, Math.Max(0, width), Math.Max(0, height));

    /// <summary>Intersection of two rectangles; empty when they do not overlap.</summary>
    public PixelRect ClampTo(PixelRect bounds)
    {
        var left = Math.Max(X, bounds.X);
        var top = Math.Max(Y, bounds.Y);
        var right = Math.Min(Right, bounds.Right);
        var bottom = Math.Min(Bottom, bounds.Bottom);

        // Touching edges count as no overlap and return default, which is empty at 0,0 rather than
        // at the touch point.
        return right <= left || bottom <= top ? default : FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Half-open: Right and Bottom are outside, so a 10-wide rect at X 0 contains 0..9.
    /// </summary>
    public bool Contains(int px, int py) => px >= X && px < Right && py >= Y && py < Bottom;

    public bool Contains(PixelRect other) =>
        other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>
    /// Both factors are clamped, so an inverted rect reports 0 rather than a negative area.
    /// </summary>
    public int Area => Math.Max(0, Width) * Math.Max(0, Height);

    /// <summary>Expands (positive) or shrinks (negative) every edge.</summary>
    public PixelRect Inflate(int dx, int dy) => FromLTRB(X - dx, Y - dy, Right + dx, Bottom + dy);

    /// <summary>
    /// Example: 10,20 300x200.
    /// </summary>
    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}
