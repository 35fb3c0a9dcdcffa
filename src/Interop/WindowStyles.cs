namespace QSnapCraft.Interop;

public static class WindowStyles
{
    // GetWindowLongPtr indices (negative by Win32 convention)
    public const int GWL_STYLE = -16;
    /// <summary>
    /// GWL_STYLE and GWL_EXSTYLE select different bit sets; WS_EX_* values only make sense against
    /// GWL_EXSTYLE.
    /// </summary>
    public const int GWL_EXSTYLE = -20;

    // Extended window styles
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_LAYERED = 0x00080000;
    /// <summary>
    /// Same bit value as WS_DISABLED; which one applies depends on whether the ex-style or style
    /// word is read.
    /// </summary>
    public const int WS_EX_NOACTIVATE = 0x08000000;

    // Window styles
    public const int WS_DISABLED = 0x08000000;
    public const int WS_MINIMIZE = 0x20000000;

    // GetWindow / GetAncestor flags
    public const uint GA_PARENT = 1;
    public const uint GA_ROOT = 2;
    public const uint GA_ROOTOWNER = 3;
    /// <summary>
    /// GW_HWNDNEXT moves toward the bottom of the Z-order, GW_HWNDPREV toward the top.
    /// </summary>
    public const uint GW_HWNDNEXT = 2;
    public const uint GW_HWNDPREV = 3;

    // SetWindowPos flags
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// SWP_FRAMECHANGED (0x0020) sits between NOZORDER and NOACTIVATE numerically; the listing
    /// order is not bit order.
    /// </summary>
    public const uint SWP_FRAMECHANGED = 0x0020;

    // SetWindowPos insert-after handles, pre-cast so callers never repeat the cast.
    public static readonly nint HWND_TOPMOST = new(-1);
    public static readonly nint HWND_NOTOPMOST = new(-2);

    // Messages
    public const int WM_HOTKEY = 0x0312;
    public const int WM_CLOSE = 0x0010;
}

public static class DpiAwareness
{
    // DPI awareness context values (negative handles)
    public static readonly nint PerMonitorAwareV2 = new(-4);
    public static readonly nint PerMonitorAware = new(-3);
    public static readonly nint SystemAware = new(-2);
    public static readonly nint Unaware = new(-1);
}
