using System.Runtime.InteropServices;
using System.Text;

namespace QSnapCraft.Interop;

/// <summary>
/// Identifies a real application window under a screen point.
/// Everything here stays in physical pixels end to end.
/// </summary>
public sealed record WindowHitInfo(nint Hwnd, PixelRect Bounds, string Title, string ClassName, uint ProcessId)
{
    /// <summary>
    /// The desktop shell and the taskbar are full-monitor surfaces. Treating them
    /// as a target candidate adds a fallback rectangle bigger than the monitor,
    /// so they are never a useful snap target.
    /// </summary>
    public bool IsDesktopShell => ClassName is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
}

public sealed class WindowProbe
{
    /// <summary>
    /// Read once per probe; every candidate is compared against this to skip our own overlay
    /// windows.
    /// </summary>
    private readonly uint _ownProcessId = NativeMethods.GetCurrentProcessId();

    /// <summary>
    /// Largest overshoot, in device pixels, that is snapped back to the monitor edge.
    /// Also bounds the depth of the child window descent.
    /// </summary>
    private const int OvershootTolerance = 16;

    public WindowHitInfo? HitTestTopLevel(int screenX, int screenY)
    {
        // Our own windows are skipped first, so the root lookup below starts from a foreign
        // window.
        var hit = FindForeignWindowAt(screenX, screenY);
        if (hit == nint.Zero)
        {
            return null;
        }

        // Normalise to the top-level owning window: menus, dropdowns and tooltips
        // belong to the process but the user means the window behind them.
        var root = NativeMethods.GetAncestor(hit, WindowStyles.GA_ROOT);
        if (root != nint.Zero)
        {
            hit = root;
        }

        // The root can differ from the probed hit, so visibility and minimised state are checked
        // again on it.
        if (!NativeMethods.IsWindow(hit) || !NativeMethods.IsWindowVisible(hit) || NativeMethods.IsIconic(hit))
        {
            return null;
        }

        if (!TryGetVisualBounds(hit, out var bounds))
        {
            return null;
        }

        var info = Describe(hit, bounds);
        // Shell surfaces return null, so callers must treat null as "no target" rather than an
        // error.
        return info.IsDesktopShell ? null : info;
    }

    /// <summary>
    /// Walks down the child window tree. IDE panes (AI command bars, tool windows)
    /// are real child HWNDs inside the main frame; without this the candidate snaps
    /// to the whole frame instead of the pane the user actually clicked.
    /// </summary>
    public WindowHitInfo? HitTestDeepestChild(int screenX, int screenY)
    {
        var top = HitTestTopLevel(screenX, screenY);
        if (top is null)
        {
            return null;
        }

        var current = top.Hwnd;
        var point = new POINT(screenX, screenY);

        // Bound the descent: a window tree never gets deeper than this in practice.
        for (var depth = 0; depth < OvershootTolerance; depth++)
        {
            // ChildWindowFromPointEx takes the point in the parent's client coordinates.
            var clientPoint = point;
            NativeMethods.ScreenToClient(current, ref clientPoint);
            var child = NativeMethods.ChildWindowFromPointEx(current, clientPoint, 0);
            // ChildWindowFromPointEx returns the parent itself when no child covers the point,
            // which ends the descent.
            if (child == nint.Zero || child == current || !NativeMethods.IsWindowVisible(child))
            {
                break;
            }

            // A child that does not own real pixels around this point would only
            // shrink the candidate to nothing.
            if (!TryGetVisualBounds(child, out var childBounds) || childBounds.IsEmpty)
            {
                break;
            }

            current = child;
        }

        // Falls back to the top-level bounds if the child's bounds cannot be read now.
        return current == top.Hwnd ? top : Describe(current, GetVisualBoundsOrSelf(current, top.Bounds));
    }

    /// <summary>
    /// True visual bounds of a window frame, excluding the invisible DWM shadow
    /// ring that <c>GetWindowRect</c> includes. Falls back to GetWindowRect on
    /// failure or while DWM composition is unavailable.
    /// </summary>
    public static bool TryGetVisualBounds(nint hwnd, out PixelRect bounds)
    {
        bounds = default;

        if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd))
        {
            return false;
        }

        // DWM bounds come back in physical pixels and exclude the shadow; the GetWindowRect
        // fallback may include it.
        if (TryGetDwmFrameBounds(hwnd, out var frame))
        {
            bounds = ClampOvershoot(frame);
            // Clamping can leave an empty rect, which is reported as failure.
            return !bounds.IsEmpty;
        }

        if (NativeMethods.GetWindowRect(hwnd, out var raw) && !raw.IsEmpty)
        {
            bounds = raw.ToPixelRect();
            return true;
        }

        return false;
    }

    private static bool TryGetDwmFrameBounds(nint hwnd, out PixelRect rect)
    {
        rect = default;
        try
        {
            var result = NativeMethods.DwmGetWindowAttribute(
                hwnd,
                NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out RECT native,
                Marshal.SizeOf<RECT>());

            if (result != 0 || native.IsEmpty)
            {
                return false;
            }

            rect = native.ToPixelRect();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// UWP, minimise-in-progress and virtual-desktop-hidden windows report a valid
    /// HWND but should not capture. DWMWA_CLOAKED != 0 means the window is hidden
    /// while Z-order still reports it visible. Returns false when DWM is
    /// unavailable so behaviour matches the plain IsWindowVisible path.
    /// </summary>
    public static bool IsCloaked(nint hwnd)
    {
        try
        {
            // Any non-zero HRESULT counts as not cloaked.
            return NativeMethods.DwmGetWindowAttribute(
                hwnd,
                NativeMethods.DWMWA_CLOAKED,
                out int cloaked,
                sizeof(int)) == 0 && cloaked != 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the Z-order beneath the cursor until a window that belongs to another
    /// process owns the point. Skipping our own process keeps the overlay and other
    /// windows of this application from being picked as the target.
    /// </summary>
    private nint FindForeignWindowAt(int x, int y)
    {
        var hit = NativeMethods.WindowFromPoint(new POINT(x, y));

        // Caps the Z-order walk at 512 windows so a changing or cyclic sibling chain cannot loop
        // forever.
        for (var guard = 0; guard < 512 && hit != nint.Zero; guard++)
        {
            if (IsEligibleTarget(hit, x, y))
            {
                return hit;
            }

            // Only siblings are visited; a rejected window's children are never examined here.
            hit = NativeMethods.GetWindow(hit, WindowStyles.GW_HWNDNEXT);
        }

        return nint.Zero;
    }

    private bool IsEligibleTarget(nint hwnd, int x, int y)
    {
        if (IsOwnedByThisProcess(hwnd))
        {
            return false;
        }

        if (!NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd) || IsCloaked(hwnd))
        {
            return false;
        }

        return IsPointInside(hwnd, x, y);
    }

    private bool IsOwnedByThisProcess(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        return processId == _ownProcessId;
    }

    private static bool IsPointInside(nint hwnd, int x, int y)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var rect))
        {
            return false;
        }

        // Uses the raw window rect including any shadow ring, so a point in the shadow still hits
        // the window.
        return x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;
    }

    /// <summary>Snaps a rect to the containing monitor when it overshoots by only a few device pixels.</summary>
    private static PixelRect ClampOvershoot(PixelRect rect)
    {
        // Only the monitor with the largest overlap is used; overshoot onto a second monitor stays
        // untouched.
        var monitor = PickReferenceMonitor(rect);
        if (monitor is null)
        {
            return rect;
        }

        var virt = monitor.Bounds;
        var left = rect.X;
        var top = rect.Y;
        var right = rect.Right;
        var bottom = rect.Bottom;
        var changed = false;

        // Example: left at -8 with monitor X 0 is within 16 and snaps to 0; left at -20 is kept.
        if (left < virt.X && virt.X - left <= OvershootTolerance) { left = virt.X; changed = true; }
        if (top < virt.Y && virt.Y - top <= OvershootTolerance) { top = virt.Y; changed = true; }
        if (right > virt.Right && right - virt.Right <= OvershootTolerance) { right = virt.Right; changed = true; }
        if (bottom > virt.Bottom && bottom - virt.Bottom <= OvershootTolerance) { bottom = virt.Bottom; changed = true; }

        return changed ? PixelRect.FromLTRB(left, top, right, bottom) : rect;
    }

    private static MonitorInfo? PickReferenceMonitor(PixelRect rect)
    {
        MonitorInfo? best = null;
        var bestIntersect = 0;

        foreach (var monitor in DisplayManager.Monitors)
        {
            var width = Math.Max(0, Math.Min(rect.Right, monitor.Bounds.Right) - Math.Max(rect.X, monitor.Bounds.X));
            var height = Math.Max(0, Math.Min(rect.Bottom, monitor.Bounds.Bottom) - Math.Max(rect.Y, monitor.Bounds.Y));
            var area = width * height;
            // Strict greater-than keeps the first monitor on ties; zero overlap everywhere returns
            // null.
            if (area > bestIntersect)
            {
                bestIntersect = area;
                best = monitor;
            }
        }

        return best;
    }

    private static PixelRect GetVisualBoundsOrSelf(nint hwnd, PixelRect fallback)
    {
        return TryGetVisualBounds(hwnd, out var bounds) && !bounds.IsEmpty ? bounds : fallback;
    }

    private WindowHitInfo Describe(nint hwnd, PixelRect bounds)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        return new WindowHitInfo(hwnd, bounds, GetWindowTitle(hwnd), GetClassName(hwnd), processId);
    }

    public static string GetWindowTitle(nint hwnd)
    {
        var length = NativeMethods.GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return string.Empty;
        }

        // Length + 1 leaves room for the terminator, so the whole title fits when it did not grow
        // in between.
        var buffer = new StringBuilder(length + 1);
        NativeMethods.GetWindowText(hwnd, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    public static string GetClassName(nint hwnd)
    {
        // Class names longer than the buffer are truncated.
        var buffer = new StringBuilder(256);
        NativeMethods.GetClassName(hwnd, buffer, buffer.Capacity);
        return buffer.ToString();
    }
}
