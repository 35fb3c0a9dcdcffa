namespace QSnapCraft.Licensing;

/// <summary>
/// Client-side projection of an order state.
/// </summary>
public enum OrderState
{
    /// <summary>
    /// Explicit values keep each member's number fixed when members move.
    /// </summary>
    Pending = 0,
    Paid = 1,
    Closed = 2,
    Failed = 3,
    Unknown = 4,
}
