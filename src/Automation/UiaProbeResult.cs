namespace QSnapCraft.Automation;

/// <summary>The element under the point and its ancestors, nearest first, up to the top-level window.</summary>
public sealed record UiaProbeResult(UiaElementInfo Target, IReadOnlyList<UiaElementInfo> Ancestors);
