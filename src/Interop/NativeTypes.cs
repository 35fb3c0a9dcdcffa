/*
 * Sequential-layout structs and an enum mirroring the Win32 types passed through NativeMethods.
 * POINT and RECT go by value or by ref, MONITORINFOEX goes to GetMonitorInfo and MonitorDpiType to
 * GetDpiForMonitor. RECT converts to PixelRect through FromLTRB, which is how DisplayManager turns
 * native rectangles into its own type.
 */
using System.Runtime.InteropServices;

namespace QSnapCraft.Interop;

public struct POINT {
    public int X, Y;
    public POINT(int x, int y) { X = x; Y = y; }
    public override readonly string ToString() => $"({X},{Y})";
}

/// <summary>
/// Right and Bottom are edges, not sizes, so (10,20)-(110,70) prints as [100x50].
/// </summary>
public struct RECT {
    public int Left, Top, Right, Bottom;
    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
    /// <summary>
    /// Zero or negative extent on either axis counts as empty; for example, (10,10)-(10,50) is
    /// empty.
    /// </summary>
    public readonly bool IsEmpty => Right <= Left || Bottom <= Top;
    public readonly PixelRect ToPixelRect() => PixelRect.FromLTRB(Left, Top, Right, Bottom);
    public override readonly string ToString() => $"({Left},{Top})-({Right},{Bottom}) [{Width}x{Height}]";
}

/// <summary>
/// Unicode layout makes szDevice 32 UTF-16 characters, or 64 bytes. The struct therefore totals 4 +
/// 16 + 16 + 4 + 64 = 104 bytes, which is the cbSize that DisplayManager sets.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct MONITORINFOEX {
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
    /// <summary>CCHDEVICENAME (32) characters, the device name such as \\.\DISPLAY1.</summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string szDevice;
}

/// <summary>MONITOR_DPI_TYPE for GetDpiForMonitor.</summary>
public enum MonitorDpiType {
    /// <summary>
    /// Effective DPI includes the user's scaling setting. DisplayManager divides it by 96 to get
    /// Scale.
    /// </summary>
    Effective = 0,
    Angular = 1,
    Raw = 2,
}
