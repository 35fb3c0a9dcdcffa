/*
 * Shows one topmost, non-activating window per monitor whose background is the frozen
 * virtual-screen frame cropped to that monitor, then dims everything except a highlighted hole.
 * The constructor sizes the window and image in DIPs, which are physical pixels divided by the
 * monitor's scale, and crops the frame; OnSourceInitialized then sets the window styles and places
 * it over the monitor's physical pixel bounds. SetHighlight converts a global pixel rectangle into
 * local DIPs, clips it to this window, and lays out four shade pieces, the outline border and the
 * name and size panel around it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QSnapCraft.Interop;

namespace QSnapCraft.Overlay;

/// <summary>
/// 每显示器一个全屏顶置窗口。冻结画面直接作为底图，阴影四块围出选区窗口。
/// </summary>
public partial class OverlayWindow : Window
{
    public MonitorInfo Monitor => _monitor;

    public OverlayWindow(MonitorInfo monitor, BitmapSource frame)
    {
        _monitor = monitor;
        InitializeComponent();

        // For example, a 3840×2160 monitor at scale 1.5 gives a 2560×1440 DIP window.
        double dipWidth = monitor.Bounds.Width / monitor.Scale;
        double dipHeight = monitor.Bounds.Height / monitor.Scale;
        // 必须在 Show/SourceInitialized 前定位位图：否则左侧/上方副屏的冻结画面会被吸到 0,0。
        Width = dipWidth;
        Height = dipHeight;
        FrameImage.Source = BuildLocalFrame(frame, monitor, out int pixelWidth, out int pixelHeight);
        // Sizing the image in DIPs from the crop's pixel size makes each crop pixel land on one
        // physical pixel.
        FrameImage.Width = pixelWidth / monitor.Scale;
        FrameImage.Height = pixelHeight / monitor.Scale;
        Canvas.SetLeft(FrameImage, 0);
        Canvas.SetTop(FrameImage, 0);
    }

    private readonly MonitorInfo _monitor;
    private const double BadgeGap = 8;
    private const double EstimatedPanelHeight = 54;

    /// <summary>多屏虚拟坐标帧必须随每块屏幕裁剪；副屏位于左侧/上方时偏移指向负数区，必须裁成本地坐标。</summary>
    private static BitmapSource BuildLocalFrame(BitmapSource frame, MonitorInfo monitor, out int pixelWidth, out int pixelHeight)
    {
        PixelRect virtualBounds = DisplayManager.VirtualScreenBounds;
        // The monitor's offset inside the frame: with the virtual screen starting at X=-1920 and
        // this monitor at X=0, the crop starts at x=1920; clamping keeps the start inside the
        // frame.
        int x = Math.Clamp(monitor.Bounds.X - virtualBounds.X, 0, Math.Max(0, frame.PixelWidth - 1));
        int y = Math.Clamp(monitor.Bounds.Y - virtualBounds.Y, 0, Math.Max(0, frame.PixelHeight - 1));
        // Since x is at most width-1, the upper bound is at least 1, so Clamp stays valid and the
        // crop never reaches past the frame's edge.
        int width = Math.Clamp(monitor.Bounds.Width, 1, frame.PixelWidth - x);
        int height = Math.Clamp(monitor.Bounds.Height, 1, frame.PixelHeight - y);
        pixelWidth = width;
        pixelHeight = height;
        return new CroppedBitmap(frame, new Int32Rect(x, y, width, height));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        int exStyle = NativeMethods.GetWindowLongPtr(hwnd, WindowStyles.GWL_EXSTYLE).ToInt32();
        // WS_EX_TOOLWINDOW keeps the window off the taskbar and Alt+Tab; WS_EX_NOACTIVATE stops
        // clicks from giving it focus.
        exStyle |= WindowStyles.WS_EX_TOOLWINDOW | WindowStyles.WS_EX_NOACTIVATE;
        _ = NativeMethods.SetWindowLongPtr(hwnd, WindowStyles.GWL_EXSTYLE, new IntPtr(exStyle));
        // 强制顶置并覆盖整个目标显示器
        _ = NativeMethods.SetWindowPos(
            hwnd,
            WindowStyles.HWND_TOPMOST,
            _monitor.Bounds.X,
            _monitor.Bounds.Y,
            _monitor.Bounds.Width,
            _monitor.Bounds.Height,
            WindowStyles.SWP_NOACTIVATE | WindowStyles.SWP_FRAMECHANGED | WindowStyles.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// 刷新选区显示与阴影遮罩；传 null 表示清空显示、不绘制阴影。
    /// 选区坐标为全局虚拟坐标，换算为本窗口局部坐标。
    /// </summary>
    public void SetHighlight(PixelRect? region, string? name = null, string? size = null)
    {
        double windowWidth = _monitor.Bounds.Width / _monitor.Scale;
        double windowHeight = _monitor.Bounds.Height / _monitor.Scale;

        // With no region, the hole is the whole window, so no shade piece is drawn, as the summary
        // says.
        if (region is null || region.Value.IsEmpty)
        {
            ApplyShade(0, 0, windowWidth, windowHeight);
            HideHighlight();
            return;
        }

        PixelRect value = region.Value;
        // For example, a monitor at X=1920 with scale 1.25 and a region at X=2020 gives localX =
        // 100 / 1.25 = 80.
        double localX = (value.X - _monitor.Bounds.X) / _monitor.Scale;
        double localY = (value.Y - _monitor.Bounds.Y) / _monitor.Scale;
        double localW = value.Width / _monitor.Scale;
        double localH = value.Height / _monitor.Scale;
        // The hole is the region clipped to this window, so a region spanning two monitors shows
        // only its own part on each.
        double holeX = Math.Max(0, localX);
        double holeY = Math.Max(0, localY);
        double holeRight = Math.Min(windowWidth, localX + localW);
        double holeBottom = Math.Min(windowHeight, localY + localH);
        double holeW = Math.Max(0, holeRight - holeX);
        double holeH = Math.Max(0, holeBottom - holeY);

        // A region that lies entirely on another monitor leaves this one fully shaded and without
        // an outline: an empty hole at the origin lets the bottom piece cover the whole window.
        if (holeW <= 0 || holeH <= 0)
        {
            ApplyShade(0, 0, 0, 0);
            HideHighlight();
            return;
        }

        // 阴影四块：选区窗口的内外分界就是阴影的内外分界
        ApplyShade(holeX, holeY, holeW, holeH);

        // 交界线紧贴选区
        Place(HighlightBorder, holeX, holeY, holeW, holeH);
        HighlightBorder.Visibility = Visibility.Visible;

        UpdateInfoPanel(holeX, holeY, holeW, holeH, windowWidth, name, size);
    }

    private void ApplyShade(double holeX, double holeY, double holeW, double holeH)
    {
        double windowWidth = _monitor.Bounds.Width / _monitor.Scale;
        double windowHeight = _monitor.Bounds.Height / _monitor.Scale;
        // Top and bottom span the full width, while left and right cover only the hole's rows, so
        // the four pieces never overlap; a whole-window hole gives every piece zero size, and an
        // empty hole at the origin lets the bottom piece cover everything.
        Place(ShadeTop, 0, 0, windowWidth, holeY);
        Place(ShadeBottom, 0, holeY + holeH, windowWidth, Math.Max(0, windowHeight - holeY - holeH));
        Place(ShadeLeft, 0, holeY, holeX, holeH);
        Place(ShadeRight, holeX + holeW, holeY, Math.Max(0, windowWidth - holeX - holeW), holeH);
    }

    private void HideHighlight()
    {
        HighlightBorder.Visibility = Visibility.Collapsed;
        InfoPanel.Visibility = Visibility.Collapsed;
    }

    private void UpdateInfoPanel(
        double holeX, double holeY, double holeW, double holeH,
        double windowWidth, string? name, string? size)
    {
        bool hasName = !string.IsNullOrEmpty(name);
        bool hasSize = !string.IsNullOrEmpty(size);
        if (!hasName && !hasSize)
        {
            InfoPanel.Visibility = Visibility.Collapsed;
            return;
        }

        NameText.Text = name ?? string.Empty;
        NameBadge.Visibility = hasName ? Visibility.Visible : Visibility.Collapsed;
        SizeText.Text = size ?? string.Empty;
        SizeBadge.Visibility = hasSize ? Visibility.Visible : Visibility.Collapsed;

        // 尚未布局时用预估高度
        double panelHeight = InfoPanel.ActualHeight > 0 ? InfoPanel.ActualHeight : EstimatedPanelHeight;
        // The panel sits BadgeGap above the hole; with holeY=30 and height 54, top would be -32,
        // so it moves to 38, just under the hole's top edge.
        double top = holeY - panelHeight - BadgeGap;
        if (top < 0) top = holeY + BadgeGap;       // 上方空间不足时翻到下方

        // Math.Max(0, ...) keeps Clamp's upper bound from dropping below its lower bound when the
        // window is narrower than one DIP.
        double left = Math.Clamp(holeX, 0, Math.Max(0, windowWidth - 1));

        Canvas.SetLeft(InfoPanel, left);
        Canvas.SetTop(InfoPanel, top);
        InfoPanel.Visibility = Visibility.Visible;
    }

    private static void Place(FrameworkElement element, double x, double y, double w, double h)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        // Negative sizes are not valid for WPF Width and Height, so callers may pass differences
        // that fall below zero.
        element.Width = Math.Max(0, w);
        element.Height = Math.Max(0, h);
    }
}
