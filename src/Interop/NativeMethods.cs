/*
 * Declares the raw Win32 entry points and constants the program calls for monitors and DPI,
 * finding and inspecting windows, window capture, global hotkeys, low-level mouse hooks, the
 * clipboard and firmware tables. Each extern binds by an explicit EntryPoint; where strings cross
 * the boundary it uses the W export with CharSet.Unicode. Entries marked SetLastError = true let
 * callers read the failure code through Marshal.GetLastWin32Error after a false or zero return.
 * Any delegate passed to native code must stay referenced for as long as native code may call it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QSnapCraft.Interop;

/// <summary>
/// Raw Win32 P/Invoke declarations used across QSnapCraft.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// DllImport resolves these library names when an entry point is first called.
    /// </summary>
    private const string User32 = "user32.dll";
    private const string Gdi32 = "gdi32.dll";
    private const string DwmApi = "dwmapi.dll";
    private const string Shcore = "shcore.dll";
    private const string Kernel32 = "kernel32.dll";

    // MONITORINFO flags
    public const uint MONITOR_DEFAULTTONULL = 0x00000000;
    public const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;
    /// <summary>
    /// DisplayManager.FromPoint passes this flag so that a point off every screen still maps to the
    /// closest monitor.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

    // System metrics
    public const int SM_CXSCREEN = 0;
    /// <summary>
    /// Width and height of the primary screen in pixels. DisplayManager reads both only when
    /// enumeration yields no monitor.
    /// </summary>
    public const int SM_CYSCREEN = 1;

    // ShowWindow commands
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;
    /// <summary>
    /// Shows the window without giving it activation or focus.
    /// </summary>
    public const int SW_SHOWNOACTIVATE = 4;
    public const int SW_RESTORE = 9;

    // Virtual key codes
    public const int VK_CONTROL = 0x11;
    /// <summary>
    /// GetAsyncKeyState returns a negative short, with the high bit set, while the key is down.
    /// </summary>
    public const int VK_ESCAPE = 0x1B;

    // Low-level mouse hook constants
    public const int WH_MOUSE_LL = 14;
    /// <summary>
    /// A WH_MOUSE_LL hook receives one of these message IDs in wParam for each mouse event.
    /// </summary>
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONDOWN = 0x0204;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_MOUSEWHEEL = 0x020A;

    // Hotkey modifiers
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>
    /// Modifiers combine with bitwise OR into fsModifiers. MOD_NOREPEAT stops repeated hotkey
    /// messages while the keys are held down.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    // Clipboard formats
    public const uint CF_DIB = 8;
    public const uint CF_UNICODETEXT = 13;
    /// <summary>
    /// Memory handed to SetClipboardData must be allocated with GMEM_MOVEABLE.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x0002;

    // SMTO_ABORTIFHUNG — lets SendMessageTimeout return quickly if the target
    // thread is hung.
    public const uint WM_NULL = 0x0000;
    /// <summary>
    /// WM_NULL does nothing in the receiving window, so sending it with a timeout only tests
    /// whether that thread still answers.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    // GetSystemFirmwareTable provider signature for raw SMBIOS data.
    public const uint FirmwareTableRawSmbios = 0x52534D42; // 'RSMB'

    // DwmGetWindowAttribute attributes
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// EXTENDED_FRAME_BOUNDS reads a RECT that excludes the drop shadow GetWindowRect includes.
    /// CLOAKED reads an int that is nonzero when DWM hides the window even though it counts as
    /// visible.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Calls lpfnEnum for each monitor before returning. If the callback returns false, enumeration
    /// stops.
    /// </summary>
    [DllImport(User32, EntryPoint = "EnumDisplayMonitors", SetLastError = true)]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    /// <summary>
    /// cbSize in the struct must equal Marshal.SizeOf&lt;MONITORINFOEX&gt;(), or the call fails and
    /// leaves the struct unfilled.
    /// </summary>
    [DllImport(User32, EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    [DllImport(User32, EntryPoint = "MonitorFromPoint")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport(User32, EntryPoint = "MonitorFromWindow")]
    public static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    /// <summary>
    /// Returns an HRESULT, where 0 means success. Only then are dpiX and dpiY valid.
    /// </summary>
    [DllImport(Shcore, EntryPoint = "GetDpiForMonitor")]
    public static extern int GetDpiForMonitor(nint hmonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

    [DllImport(User32, EntryPoint = "GetDpiForWindow")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport(User32, EntryPoint = "GetDpiForSystem")]
    public static extern uint GetDpiForSystem();

    /// <summary>
    /// Returns the previous context, which callers restore afterwards, or zero if the context is
    /// rejected.
    /// </summary>
    [DllImport(User32, EntryPoint = "SetThreadDpiAwarenessContext")]
    public static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    [DllImport(User32, EntryPoint = "GetThreadDpiAwarenessContext")]
    public static extern nint GetThreadDpiAwarenessContext();

    [DllImport(User32, EntryPoint = "GetWindowDpiAwarenessContext")]
    public static extern nint GetWindowDpiAwarenessContext(nint hwnd);

    [DllImport(User32, EntryPoint = "WindowFromPoint")]
    public static extern nint WindowFromPoint(POINT point);

    /// <summary>
    /// The point is in the parent's client coordinates, which is why ScreenToClient sits next to
    /// it.
    /// </summary>
    [DllImport(User32, EntryPoint = "ChildWindowFromPointEx")]
    public static extern nint ChildWindowFromPointEx(nint hwnd, POINT pt, uint flags);

    [DllImport(User32, EntryPoint = "ScreenToClient")]
    public static extern bool ScreenToClient(nint hwnd, ref POINT lpPoint);

    [DllImport(User32, EntryPoint = "GetAncestor")]
    public static extern nint GetAncestor(nint hwnd, uint gaFlags);

    [DllImport(User32, EntryPoint = "GetParent")]
    public static extern nint GetParent(nint hwnd);

    [DllImport(User32, EntryPoint = "GetWindow")]
    public static extern nint GetWindow(nint hwnd, uint uCmd);

    /// <summary>
    /// Fills lpRect in screen coordinates, including any invisible resize border.
    /// </summary>
    [DllImport(User32, EntryPoint = "GetWindowRect", SetLastError = true)]
    public static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

    [DllImport(User32, EntryPoint = "IsWindow")]
    public static extern bool IsWindow(nint hwnd);

    [DllImport(User32, EntryPoint = "IsWindowVisible")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport(User32, EntryPoint = "IsIconic")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport(User32, EntryPoint = "IsHungAppWindow")]
    public static extern bool IsHungAppWindow(nint hwnd);

    [DllImport(User32, EntryPoint = "GetShellWindow")]
    public static extern nint GetShellWindow();

    [DllImport(User32, EntryPoint = "GetDesktopWindow")]
    public static extern nint GetDesktopWindow();

    [DllImport(User32, EntryPoint = "GetTopWindow")]
    public static extern nint GetTopWindow(nint hwnd);

    [DllImport(User32, EntryPoint = "GetForegroundWindow")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the thread id and writes the owning process id. Comparing that id with
    /// GetCurrentProcessId tells whether the window belongs to this process.
    /// </summary>
    [DllImport(User32, EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint lpdwProcessId);

    [DllImport(Kernel32, EntryPoint = "GetCurrentProcessId")]
    public static extern uint GetCurrentProcessId();

    /// <summary>
    /// Copies at most nMaxCount - 1 characters plus a terminator, so size the StringBuilder from
    /// GetWindowTextLength + 1.
    /// </summary>
    [DllImport(User32, EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetWindowText(nint hwnd, StringBuilder lpString, int nMaxCount);

    [DllImport(User32, EntryPoint = "GetWindowTextLengthW", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport(User32, EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetClassName(nint hwnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport(User32, EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    public static extern nint GetWindowLongPtr(nint hwnd, int nIndex);

    [DllImport(User32, EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    public static extern nint SetWindowLongPtr(nint hwnd, int nIndex, nint dwNewLong);

    [DllImport(User32, EntryPoint = "SetWindowPos", SetLastError = true)]
    public static extern bool SetWindowPos(nint hwnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    [DllImport(User32, EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport(User32, EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(nint hwnd, int nCmdShow);

    [DllImport(User32, EntryPoint = "GetCursorPos")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport(User32, EntryPoint = "GetAsyncKeyState")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport(User32, EntryPoint = "GetSystemMetrics")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport(User32, EntryPoint = "PostMessage", SetLastError = true)]
    public static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns zero when the call times out or fails. The window's reply is written to lpdwResult.
    /// </summary>
    [DllImport(User32, EntryPoint = "SendMessageTimeout", SetLastError = true)]
    public static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint fuFlags, uint uTimeout, out nint lpdwResult);

    /// <summary>
    /// Signature for SetWindowsHookEx callbacks. A handler should pass events on through
    /// CallNextHookEx unless it consumes them.
    /// </summary>
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Returns the hook handle, or zero on failure. That handle is later passed to CallNextHookEx
    /// and UnhookWindowsHookEx.
    /// </summary>
    [DllImport(User32, EntryPoint = "SetWindowsHookEx", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport(User32, EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport(User32, EntryPoint = "CallNextHookEx")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Two overloads of the same export, differing only in the out type. cbAttribute must match
    /// that type: 16 bytes for RECT, 4 for int.
    /// </summary>
    [DllImport(DwmApi, EntryPoint = "DwmGetWindowAttribute")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport(DwmApi, EntryPoint = "DwmGetWindowAttribute")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    /// <summary>
    /// Returns an HRESULT. The bool marshals as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(DwmApi, EntryPoint = "DwmIsCompositionEnabled")]
    public static extern int DwmIsCompositionEnabled(out bool pfEnabled);

    /// <summary>
    /// Each GetDC or GetWindowDC call pairs with a ReleaseDC on the same window.
    /// </summary>
    [DllImport(User32, EntryPoint = "GetDC")]
    public static extern nint GetDC(nint hwnd);

    [DllImport(User32, EntryPoint = "ReleaseDC")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport(User32, EntryPoint = "GetWindowDC")]
    public static extern nint GetWindowDC(nint hwnd);

    /// <summary>
    /// A memory DC and a bitmap compatible with the source DC make a target for BitBlt or
    /// PrintWindow.
    /// </summary>
    [DllImport(Gdi32, EntryPoint = "CreateCompatibleDC")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport(Gdi32, EntryPoint = "CreateCompatibleBitmap")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    /// <summary>
    /// Returns the previously selected object, which should be selected back in before DeleteObject
    /// or DeleteDC.
    /// </summary>
    [DllImport(Gdi32, EntryPoint = "SelectObject")]
    public static extern nint SelectObject(nint hdc, nint hgdiobj);

    [DllImport(Gdi32, EntryPoint = "DeleteObject", SetLastError = true)]
    public static extern bool DeleteObject(nint hObject);

    [DllImport(Gdi32, EntryPoint = "DeleteDC", SetLastError = true)]
    public static extern bool DeleteDC(nint hdc);

    [DllImport(Gdi32, EntryPoint = "BitBlt", SetLastError = true)]
    public static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, int rop);

    [DllImport(User32, EntryPoint = "PrintWindow", SetLastError = true)]
    public static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);

    /// <summary>
    /// Hotkey messages are posted to hWnd with this id. Registration fails if the same combination
    /// is already registered.
    /// </summary>
    [DllImport(User32, EntryPoint = "RegisterHotKey", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport(User32, EntryPoint = "UnregisterHotKey", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport(User32, EntryPoint = "OpenClipboard", SetLastError = true)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport(User32, EntryPoint = "CloseClipboard", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport(User32, EntryPoint = "EmptyClipboard", SetLastError = true)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// On success the system owns hMem, and the caller must not free it.
    /// </summary>
    [DllImport(User32, EntryPoint = "SetClipboardData", SetLastError = true)]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    /// <summary>
    /// Allocates movable global memory. GlobalLock returns a usable pointer until GlobalUnlock.
    /// </summary>
    [DllImport(Kernel32, EntryPoint = "GlobalAlloc", SetLastError = true)]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport(Kernel32, EntryPoint = "GlobalFree", SetLastError = true)]
    public static extern nint GlobalFree(nint hMem);

    [DllImport(Kernel32, EntryPoint = "GlobalLock", SetLastError = true)]
    public static extern nint GlobalLock(nint hMem);

    [DllImport(Kernel32, EntryPoint = "GlobalUnlock", SetLastError = true)]
    public static extern bool GlobalUnlock(nint hMem);

    [DllImport(User32, EntryPoint = "GetClipboardViewer", SetLastError = true)]
    public static extern nint GetClipboardViewer();

    [DllImport(User32, EntryPoint = "GetClipboardOwner", SetLastError = true)]
    public static extern nint GetClipboardOwner();

    /// <summary>
    /// With a buffer that is too small or zero-sized, it returns the size needed, so callers
    /// usually call it twice.
    /// </summary>
    [DllImport(Kernel32, EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    public static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableId,
        nint pFirmwareTableBuffer,
        uint bufferSize);

    /// <summary>
    /// lprcMonitor is the monitor rectangle in virtual-screen pixels. Returning false stops
    /// enumeration.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);
}
