/*
 * Immutable per-monitor snapshot built by DisplayManager, with DPI and display text derived from
 * Scale.
 */
namespace QSnapCraft.Interop;

/// <summary>一块显示器的快照：边界与工作区均为物理像素，<see cref="Scale"/> 为有效 DPI / 96。</summary>
public sealed record MonitorInfo(nint Handle, PixelRect Bounds, PixelRect WorkArea, string DeviceName, double Scale) {
    /// <summary>
    /// Rounds back to whole DPI; for example, a scale of 1.25 gives 120.
    /// </summary>
    public uint Dpi => (uint)System.Math.Round(Scale * 96d);

    public override string ToString() => $"{DeviceName} {Bounds} @{Scale * 100d:F0}%";
}
