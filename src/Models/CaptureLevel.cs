namespace QSnapCraft.Models;

/// <summary>
/// Granularity of a capture target.
/// </summary>
public enum CaptureLevel
{
    /// <summary>
    /// Explicit values keep each member's number fixed when members move.
    /// </summary>
    Window = 0,
    Control = 1,
    Panel = 2,
    Region = 3,
    /// <summary>A whole monitor, when no window lies under the cursor.</summary>
    Desktop = 4,
}
