namespace QSnapCraft.Licensing;

/// <summary>A plan on sale: its contract key, display name and price in yuan.</summary>
public sealed record PlanInfo(string Id, string Name, decimal Price);
