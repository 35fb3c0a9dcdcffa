namespace QSnapCraft.Licensing;

/// <summary>An order's state, and its activation code once paid.</summary>
public sealed record OrderQuery(OrderState State, string? LicenseKey);
