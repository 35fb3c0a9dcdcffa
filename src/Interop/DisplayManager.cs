/*
 * Enumerates the attached monitors once through EnumDisplayMonitors and caches the list until
 * Invalidate clears it. For each monitor it records the pixel bounds, work area, device name and
 * effective-DPI scale. Every other member reads that cached snapshot, so after a display change
 * callers must call Invalidate first, or they get stale handles and rectangles. Enumerate always
 * returns at least one entry, which the Min and Max calls in VirtualScreenBounds depend on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QSnapCraft.Interop;

/// <summary>
/// 多显示器 / 混合 DPI 的枚举来源。
/// 所有量都是物理设备像素；换算到 WPF DIP 一律走 <see cref="MonitorInfo.Scale"/>。
/// </summary>
public static class DisplayManager {
    /// <summary>
    /// Null until Monitors is first read, and again after Invalidate. The next read of Monitors
    /// then enumerates again and stores a new list.
    /// </summary>
    private static IReadOnlyList<MonitorInfo>? _cached;

    /// <summary>当前的显示器快照（只枚举一次；显示器配置变更时调用 <see cref="Invalidate"/>）。</summary>
    public static IReadOnlyList<MonitorInfo> Monitors => _cached ?? (_cached = Enumerate());

    /// <summary>丢弃缓存。显示器增删、缩放改变、分辨率变化之后调用。</summary>
    public static void Invalidate() => _cached = null;

    private static IReadOnlyList<MonitorInfo> Enumerate() {
        var result = new List<MonitorInfo>(4);
        // 注意：先把 Marshal.SizeOf<T>() 读成本地常量再去触碰 cbSize。
        var infoSize = Marshal.SizeOf<MONITORINFOEX>();
        // EnumDisplayMonitors calls this synchronously, once per monitor, before it returns, so
        // result is complete when the call below finishes. Returning true asks for the next
        // monitor.
        NativeMethods.MonitorEnumProc proc = (hMonitor, _, ref lprc, _) => {
            var info = new MONITORINFOEX { cbSize = infoSize, szDevice = string.Empty };
            var bounds = lprc.ToPixelRect();
            var workArea = bounds;
            var deviceName = string.Empty;
            double scale = 1.0;
            // If GetMonitorInfo fails, the work area falls back to the full bounds and the name
            // stays empty.
            if (NativeMethods.GetMonitorInfo(hMonitor, ref info)) {
                workArea = info.rcWork.ToPixelRect();
                deviceName = info.szDevice ?? string.Empty;
            }
            // A nonzero HRESULT or a zero DPI leaves scale at 1.0. Otherwise 144 DPI gives a scale
            // of 144 / 96 = 1.5.
            if (NativeMethods.GetDpiForMonitor(hMonitor, MonitorDpiType.Effective, out var dpiX, out _) == 0 && dpiX > 0) {
                scale = dpiX / 96.0;
            }
            result.Add(new MonitorInfo(hMonitor, bounds, workArea, deviceName, scale));
            return true;
        };
        NativeMethods.EnumDisplayMonitors(System.IntPtr.Zero, System.IntPtr.Zero, proc, System.IntPtr.Zero);
        // Keeps the delegate reachable until enumeration has finished, so the collector cannot
        // reclaim it while native code still holds its callback pointer.
        System.GC.KeepAlive(proc);
        if (result.Count == 0) {
            // 枚举失败的兜底：按主屏度量补一块，保证上层永远至少有一块可用的屏。
            var w = System.Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN));
            var h = System.Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN));
            var full = new PixelRect(0, 0, w, h);
            result.Add(new MonitorInfo(System.IntPtr.Zero, full, full, string.Empty, 1.0));
        }
        return result;
    }

    /// <summary>全部显示器的外接矩形（物理像素）。</summary>
    public static PixelRect VirtualScreenBounds {
        get {
            var all = Monitors;
            // Takes the outermost edges across all monitors. For example, a monitor with X = -1280
            // and Right = 0 next to one with X = 0 and Right = 1920 gives left -1280 and right
            // 1920.
            var left = all.Min(m => m.Bounds.X);
            var top = all.Min(m => m.Bounds.Y);
            var right = all.Max(m => m.Bounds.Right);
            var bottom = all.Max(m => m.Bounds.Bottom);
            return PixelRect.FromLTRB(left, top, right, bottom);
        }
    }

    /// <summary>系统判定离该点最近的显示器；句柄对不上时退回包含该点的那一块。</summary>
    public static MonitorInfo FromPoint(int x, int y) {
        // MONITOR_DEFAULTTONEAREST makes the system return a handle even for a point that lies off
        // every screen. That handle is looked up in the cached snapshot. If no entry matches and
        // no cached bounds contain the point, the result is null.
        var handle = NativeMethods.MonitorFromPoint(new POINT(x, y), NativeMethods.MONITOR_DEFAULTTONEAREST);
        return Monitors.FirstOrDefault(m => m.Handle == handle)
            ?? Monitors.FirstOrDefault(m => m.Bounds.Contains(x, y));
    }

    /// <summary>该点是否落在任何一块显示器上。</summary>
    public static bool IsPointOnScreen(int x, int y) => Monitors.Any(m => m.Bounds.Contains(x, y));
}
