/*
 * Runs one screenshot interaction over a frozen screen frame: one overlay window per monitor shows
 * a highlight and commits either the target under the cursor or a dragged region. Cursor moves
 * call UpdateTarget, which hit-tests the top-level window, then either probes controls (Ctrl held)
 * or grows a panel inside the window, and RenderHighlight pushes CurrentTarget to every overlay. A
 * low-level mouse hook reports press, release, right-click and wheel. A 25 ms poll timer watches
 * Esc and Ctrl, and ends a press or drag when no hook is installed. Start must run first, and
 * CloseOverlays sets _closed so every later callback does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using QSnapCraft.Automation;
using QSnapCraft.Diagnostics;
using QSnapCraft.Capture;
using QSnapCraft.Interop;
using QSnapCraft.Models;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace QSnapCraft.Overlay;

/// <summary>
/// 一次已冻结屏幕快照上的完整截图交互。
/// 单击按窗口层级截取，拖拽截取任意区域，Esc 取消。
/// 输入主要由低层鼠标钩子提供，另以轮询按键状态兜底。
/// </summary>
public sealed class CaptureSession : IDisposable
{
    /// <summary>
    /// Windows virtual-key code of the left mouse button, passed to GetAsyncKeyState by the poll
    /// fallback.
    /// </summary>
    private const int VkLeftButton = 0x01;
    /// <summary>
    /// Compared with the Chebyshev distance from Distance, so a drag begins only once either axis
    /// moves 6 or more pixels from the press point.
    /// </summary>
    private const int DragThreshold = 5; // 物理像素

    // Ctrl 滚轮在目标链上跳转后会钉住当前项；钉住期间光标移动不足该距离视为抖动，
    // 超过该距离视为真实移动，放开钉住。
    private const int ChainUnpinDistance = 12;
    /// <summary>
    /// Poll period of about 40 ticks per second for Esc, Ctrl, the fallback release and missed
    /// cursor moves.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);

    // 面板生长的总开关，默认开启；设置环境变量 QSNAPCRAFT_GROW=0 可关闭。
    private static readonly bool GrowEnabled =
        !string.Equals(Environment.GetEnvironmentVariable("QSNAPCRAFT_GROW"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Frozen snapshot shown by the overlays, converted to the gray frame for growing and snapping,
    /// and cropped on commit.
    /// </summary>
    private readonly BitmapSource _frame;
    private readonly WindowProbe _windowProbe = new();
    /// <summary>
    /// Null unless both constructor flags are true; when null, Ctrl mode adds no control or chain
    /// targets.
    /// </summary>
    private readonly UiaProbe? _uiaProbe;
    private readonly List<OverlayWindow> _overlays = new();
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// Null when no hook could be installed; OnPollTick then ends gestures from the asynchronous
    /// key state.
    /// </summary>
    private MouseGestureHook? _mouseHook;
    /// <summary>
    /// Last accepted cursor position; while the chain is pinned, small moves leave it unchanged, so
    /// the unpin distance is measured from where the cursor was accepted.
    /// </summary>
    private POINT _cursor;
    private POINT _dragOrigin;
    private bool _leftDown;
    private bool _dragging;
    private bool _closed;
    private bool _disposed;
    private bool _controlMode;
    /// <summary>
    /// Raised by every UpdateTarget; a UIA result tagged with an older value is dropped in
    /// HandleUiaResult.
    /// </summary>
    private int _probeGeneration;
    private CaptureTarget? _windowTarget;
    private CaptureTarget? _controlTarget;
    /// <summary>
    /// Index 0 is the element under the cursor and later entries are its ancestors; emptied by
    /// every UpdateTarget.
    /// </summary>
    private IReadOnlyList<CaptureTarget> _chain = Array.Empty<CaptureTarget>();
    private int _chainIndex;
    private bool _chainPinned;

    /// <summary>
    /// Starts at -1, not zero, so the first probe is logged even when nothing is hit and the handle
    /// is zero.
    /// </summary>
    private nint _lastLoggedHwnd = new(-1);
    private PixelRect _lastLoggedBounds;
    private PixelRect _lastLoggedChainBounds;
    private GrayFrame? _gray;
    private EdgeSnapper? _snapper;
    /// <summary>
    /// Set before the snapper is built, so a missing gray frame is tried only once rather than on
    /// every drag move.
    /// </summary>
    private bool _snapperReady;
    private PixelRect _lastLoggedSnap;
    // 面板生长：从光标处在窗口内生长出包含光标的那一块区域，产物作为窗口之下的目标显示。
    private RegionGrower? _grower;
    private bool _growerReady;
    private PanelCandidate? _growCached;
    private bool _growHasCache;
    /// <summary>
    /// Only read after _growHasCache is true, so the first grow always runs.
    /// </summary>
    private POINT _growOrigin = new(int.MinValue, int.MinValue);
    /// <summary>
    /// Example: grown at (100,100), a move to (103,97) reuses the cached panel, while (104,100)
    /// grows again.
    /// </summary>
    private const int GrowStep = 4;
    private readonly bool _elementPickerEnabled;
    private PixelRect _lastLoggedPanel;
    private bool _loggedGrowFailure;

    /// <summary>
    /// Building the session shows nothing and starts no timer; Start does both.
    /// </summary>
    public CaptureSession(BitmapSource frame, bool enableControlProbe = true, bool elementPickerEnabled = true)
    {
        _frame = frame;
        _elementPickerEnabled = elementPickerEnabled;
        _uiaProbe = enableControlProbe && elementPickerEnabled ? new UiaProbe() : null;
        _pollTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = PollInterval };
        _pollTimer.Tick += OnPollTick;
    }

    /// <summary>截取完成：参数为本次截下来的图像。</summary>
    public event Action<BitmapSource>? Captured;

    /// <summary>截取失败：参数为原因。</summary>
    public event Action<string>? Failed;

    /// <summary>取消（Esc / 右键）。</summary>
    public event Action? Cancelled;

    /// <summary>
    /// A control, chain or panel target takes priority over the window or desktop target.
    /// </summary>
    private CaptureTarget? CurrentTarget => _controlTarget ?? _windowTarget;
    /// <summary>
    /// Reads the cursor and Ctrl state before showing overlays, so the first highlight already
    /// reflects them; the timer and hook start only after the overlays exist and the first target
    /// is set.
    /// </summary>
    public void Start()
    {
        if (_closed)
        {
            return;
        }

        NativeMethods.GetCursorPos(out _cursor);
        _controlMode = IsKeyDown(NativeMethods.VK_CONTROL);
        LogVisibleStack("before");
        foreach (var monitor in DisplayManager.Monitors)
        {
            var window = new OverlayWindow(monitor, _frame);
            window.MouseMove += OnOverlayMouseMove;
            window.MouseDown += OnOverlayMouseDown;
            window.MouseWheel += OnOverlayMouseWheel;
            window.Show();
            _overlays.Add(window);
        }

        LogVisibleStack("after");

        UpdateTarget(_cursor.X, _cursor.Y);
        _pollTimer.Start();
        InstallMouseHook();
        Log.Write(
            $"SESSION start monitors={DisplayManager.Monitors.Count} cursor={_cursor.X},{_cursor.Y} " +
            $"controlMode={_controlMode} elementPicker={_elementPickerEnabled} window={_windowTarget?.Bounds.ToString() ?? "-"}");
    }

    /// <summary>
    /// 在 UI 线程的调度器上装低层鼠标钩子。
    /// 安装失败时退回轮询驱动的备用链路。
    /// </summary>
    private void InstallMouseHook()
    {
        // Without an application dispatcher no hook is installed, leaving the poll timer to end
        // gestures.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        var hook = new MouseGestureHook(dispatcher);
        // A failed install disposes the hook and leaves _mouseHook null, which turns on the poll
        // fallback.
        if (!hook.Install())
        {
            hook.Dispose();
            return;
        }

        hook.LeftDown += OnPointerDown;
        hook.LeftUp += OnPointerUp;
        // Releasing the right button anywhere cancels the session.
        hook.RightUp += Cancel;
        hook.Wheel += HandleWheel;
        _mouseHook = hook;
    }

    /// <summary>
    /// 诊断：打出叠加窗口显示前后的 Z 序快照，用来核对窗口拾取。
    /// </summary>
    private static void LogVisibleStack(string tag)
    {
        // Walks the top-level Z order from the top window via GW_HWNDNEXT, stopping after 400
        // steps; visible windows get a running index, and at most 60 hidden windows are listed.
        var visible = new List<string>(32);
        var hidden = new List<string>(32);
        var hwnd = NativeMethods.GetTopWindow(IntPtr.Zero);
        var total = 0;
        while (hwnd != IntPtr.Zero && total < 400)
        {
            NativeMethods.GetWindowRect(hwnd, out var rect);
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            var item = $"0x{hwnd.ToInt64():X} pid={pid} {rect.ToPixelRect()} {WindowProbe.GetClassName(hwnd)} \"{WindowProbe.GetWindowTitle(hwnd)}\"";
            if (NativeMethods.IsWindowVisible(hwnd))
            {
                visible.Add($"[{visible.Count}] {item}");
            }
            else if (hidden.Count < 60)
            {
                hidden.Add(item);
            }

            hwnd = NativeMethods.GetWindow(hwnd, WindowStyles.GW_HWNDNEXT);
            total++;
        }

        Log.Write($"STACK-{tag} Z序共 {total} 跳；可见 {visible.Count} 个");
        foreach (var line in visible)
        {
            Log.Write($"STACK-{tag}   VISIBLE {line}");
        }

        foreach (var line in hidden)
        {
            Log.Write($"STACK-{tag}   hidden  {line}");
        }
    }

    /// <summary>
    /// Order matters: Esc is checked first so a cancel wins over a release seen in the same tick,
    /// and a Ctrl change re-probes before the cursor update.
    /// </summary>
    private void OnPollTick(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }

        if (IsKeyDown(NativeMethods.VK_ESCAPE))
        {
            Cancel();
            return;
        }

        // 每跳都以 GetAsyncKeyState 的物理按键状态为准，Ctrl 切换时重新探测。
        var controlNow = IsKeyDown(NativeMethods.VK_CONTROL);
        // Changing mode unpins the chain and re-probes at the last cursor, discarding targets
        // built in the other mode.
        if (controlNow != _controlMode)
        {
            _controlMode = controlNow;
            _chainPinned = false;
            UpdateTarget(_cursor.X, _cursor.Y);
        }

        // 备用链路：左键已松开但手势尚未结算时，在这里结算。
        var leftDown = IsKeyDown(VkLeftButton);
        // When the hook is missing, this is the only path that ends a press or drag. With the hook,
        // its LeftUp ends it: a press the hook swallowed never reaches the asynchronous key state.
        if (_mouseHook is null && (_leftDown || _dragging))
        {
            // Example: the hook is absent, the button was pressed and is now up, so the press or
            // drag commits on this tick.
            if (!leftDown)
            {
                FinishPointerGesture();
            }
        }

        // 光标位置主要由 WPF 事件更新；这里只补事件未到达的情况。
        if (NativeMethods.GetCursorPos(out var cursor))
        {
            UpdateCursor(cursor.X, cursor.Y);
        }
    }

    /// <summary>
    /// The high bit (0x8000) of GetAsyncKeyState means the key is down at the moment of the call.
    /// </summary>
    private static bool IsKeyDown(int virtualKey) =>
        (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private void OnOverlayMouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_closed)
        {
            return;
        }

        // Uses the GetCursorPos screen position rather than WPF event coordinates, so every
        // overlay reports in one coordinate space.
        if (NativeMethods.GetCursorPos(out var cursor))
        {
            UpdateCursor(cursor.X, cursor.Y);
        }
    }

    /// <summary>以 GetCursorPos 的屏幕坐标更新光标位置，按状态走拖拽框选或目标探测。</summary>
    private void UpdateCursor(int x, int y)
    {
        // An unchanged position returns at once, so poll ticks with a still mouse cost nothing.
        if (x == _cursor.X && y == _cursor.Y)
        {
            return;
        }

        // Ctrl 轮滚钉住时，只有跨过 ChainUnpinDistance（真实移动）才放开。
        if (_chainPinned &&
            Math.Abs(x - _cursor.X) < ChainUnpinDistance &&
            Math.Abs(y - _cursor.Y) < ChainUnpinDistance)
        {
            return;
        }

        _chainPinned = false;
        _cursor = new POINT(x, y);

        // 按下后移动超过阈值即进入拖拽框选。
        if (_leftDown && !_dragging && Distance(_dragOrigin, _cursor) > DragThreshold)
        {
            _dragging = true;
        }

        // While dragging, target probing stops and the snapped selection replaces the highlight on
        // every move.
        if (_dragging)
        {
            RenderRegionSelection(SnapRegion(SelectionRect(_dragOrigin, _cursor)));
            return;
        }

        UpdateTarget(x, y);
    }

    /// <summary>
    /// Chebyshev distance: the larger of the two axis differences.
    /// </summary>
    private static int Distance(POINT a, POINT b) =>
        Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Rebuilds the targets from scratch: the top-level window (or the monitor when nothing is
    /// hit), with the control target and chain cleared, then a mode-specific inner target.
    /// </summary>
    private void UpdateTarget(int x, int y)
    {
        var hwndHit = _windowProbe.HitTestTopLevel(x, y);
        _windowTarget = hwndHit is null ? BuildDesktopTarget(x, y) : ToTarget(hwndHit, CaptureLevel.Window);
        _controlTarget = null;
        _chain = Array.Empty<CaptureTarget>();
        _chainIndex = 0;
        LogWindowHit(x, y, hwndHit);

        if (_controlMode && _uiaProbe is not null)
        {
            var childHit = _windowProbe.HitTestDeepestChild(x, y);
            // A deepest child is used only when it is a different handle from the top-level hit;
            // it shows at once until a UIA result replaces it.
            if (childHit is not null && hwndHit is not null && childHit.Hwnd != hwndHit.Hwnd)
            {
                _controlTarget = ToTarget(childHit, CaptureLevel.Control);
            }

            // The generation is captured in the callback, so a result from an earlier cursor
            // position fails the check in HandleUiaResult.
            var generation = ++_probeGeneration;
            _uiaProbe.RequestProbe(x, y, result => HandleUiaResult(generation, result));
        }
        else
        {
            // Raising the generation outside Ctrl mode also drops any UIA result still pending
            // from Ctrl mode.
            _probeGeneration++;

            // 非 Ctrl 模式下在命中窗口内生长面板，面板与窗口不同才作为目标。
            if (_elementPickerEnabled && GrowEnabled && hwndHit is not null && _windowTarget is { } container)
            {
                var panel = GrowPanel(x, y, container.Bounds);
                // A panel equal to the window rectangle is ignored, so the window stays the
                // target.
                if (panel is { } grown && grown.Bounds != container.Bounds)
                {
                    _controlTarget = BuildPanelTarget(grown, hwndHit);
                }
            }
        }

        RenderHighlight();
    }

    /// <summary>同一生长原点（4px 内抖动）直接复用上次产物。</summary>
    private PanelCandidate? GrowPanel(int x, int y, PixelRect container)
    {
        // Jitter under GrowStep on both axes returns the cached result, including a cached null.
        if (_growHasCache && Math.Abs(x - _growOrigin.X) < GrowStep && Math.Abs(y - _growOrigin.Y) < GrowStep)
        {
            return _growCached;
        }

        EnsureGrower();
        _growOrigin = new POINT(x, y);
        // The cache is marked before growing, so a missing grower or a failed grow is cached too,
        // and not retried until the cursor moves far enough.
        _growHasCache = true;
        _growCached = null;
        if (_grower is null)
        {
            return null;
        }

        _growCached = _grower.Grow(x, y, container);
        if (_growCached is { } found)
        {
            _loggedGrowFailure = false;
            if (found.Bounds != _lastLoggedPanel)
            {
                _lastLoggedPanel = found.Bounds;
                Log.Write($"GROW at={x},{y} → {found.Bounds}（{found.Reason}）");
            }
        }
        else if (!_loggedGrowFailure)
        {
            // The failure message is logged once per run of failures and re-armed by the next
            // success; clearing _lastLoggedPanel makes the next success log even if its bounds
            // repeat.
            _loggedGrowFailure = true;
            _lastLoggedPanel = default;
            Log.Write($"GROW at={x},{y} → 未生长出可信面板，保持窗口级");
        }

        return _growCached;
    }

    /// <summary>首次用到时由已冻结帧建出灰度图，面板生长与框选吸附共用。</summary>
    private GrayFrame? EnsureGray()
    {
        // Built against the virtual-screen bounds and shared by the grower and the snapper.
        return _gray ??= GrayFrame.Create(_frame, DisplayManager.VirtualScreenBounds);
    }

    private void EnsureGrower()
    {
        if (_growerReady)
        {
            return;
        }

        // Set first, so a grower that cannot be built is attempted only once per session.
        _growerReady = true;
        var gray = EnsureGray();
        _grower = gray is null ? null : new RegionGrower(gray);
        Log.Write($"GROW 面板生长器 {(_grower is null ? "不可用" : "已就绪")}");
    }

    /// <summary>推测面板目标：句柄、类名与进程沿用所在窗口，走现有层级显示与截取链路。</summary>
    private static CaptureTarget BuildPanelTarget(PanelCandidate candidate, WindowHitInfo window)
    {
        // The panel keeps the containing window's handle, class and process id; only its bounds,
        // level and labels differ.
        return new CaptureTarget(
            candidate.Bounds,
            CaptureLevel.Panel,
            Title: "面板 · 推测",
            Detail: candidate.Reason,
            window.Hwnd,
            WindowProbe.GetClassName(window.Hwnd),
            window.ProcessId);
    }

    /// <summary>命中目标变化时打一次日志，诊断「选中了不该选的目标」不用靠目测。</summary>
    private void LogWindowHit(int x, int y, WindowHitInfo? hit)
    {
        var hwnd = hit?.Hwnd ?? IntPtr.Zero;
        // Same handle with bounds within 8 pixels is not logged again; a miss logs only when the
        // previous probe hit a window.
        if (hwnd == _lastLoggedHwnd && (hit is null || IsNearlySame(hit.Bounds, _lastLoggedBounds, tolerance: 8)))
        {
            return;
        }

        _lastLoggedHwnd = hwnd;
        _lastLoggedBounds = hit?.Bounds ?? default;
        var line = hit is null
            ? $"PROBE at={x},{y} → 未命中窗口，判为桌面"
            : $"PROBE at={x},{y} → hwnd=0x{hit.Hwnd.ToInt64():X} class={hit.ClassName} " +
              $"pid={hit.ProcessId} title=\"{hit.Title}\" bounds={hit.Bounds}";
        Log.Write(line);
    }

    private void LogChain(IReadOnlyList<CaptureTarget> chain, int index)
    {
        if (chain.Count == 0)
        {
            return;
        }

        // Logs only when the picked bounds change, listing at most the first six entries, with the
        // picked one marked by an asterisk.
        var picked = chain[Math.Clamp(index, 0, chain.Count - 1)];
        if (picked.Bounds == _lastLoggedChainBounds)
        {
            return;
        }

        _lastLoggedChainBounds = picked.Bounds;
        var detail = string.Join(" | ", chain.Take(6).Select((item, i) => $"{(i == index ? "*" : " ")}{item.Bounds}「{item.Detail}」"));
        Log.Write($"CHAIN n={chain.Count} pick[{index}] → {picked.Bounds} 明细: {detail}");
    }

    /// <summary>
    /// UIA 探测结果回调。结果到达时可能已经过期，
    /// 这里逐项验证（会话代数、Ctrl 模式、钉住）再入链。
    /// 链首 = 命中元素，其后为各层祖先；明显越出窗口边界的元素直接丢弃。
    /// </summary>
    private void HandleUiaResult(int generation, UiaProbeResult? result)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        // 一切经 UI 线程决定：异步回调（钩子/滚轮）不会与探测回调争抢同一个状态字段。
        dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // A result is dropped if the session closed, the cursor was re-probed, Ctrl was
            // released, or the wheel pinned a chosen entry.
            if (_closed || generation != _probeGeneration || !_controlMode || _chainPinned)
            {
                return;
            }

            if (result is null)
            {
                return;
            }

            var chain = BuildChain(result);
            if (chain.Count == 0)
            {
                return;
            }

            _chain = chain;
            // Clamping keeps the index valid when the new chain is shorter than the current index.
            _chainIndex = Math.Clamp(_chainIndex, 0, chain.Count - 1);
            _controlTarget = chain[_chainIndex];
            LogChain(chain, _chainIndex);
            RenderHighlight();
        }));
    }

    private IReadOnlyList<CaptureTarget> BuildChain(UiaProbeResult result)
    {
        // Adds the hit element first and then the ancestors in the order given, so wheel steps
        // toward parents move to higher indexes.
        var chain = new List<CaptureTarget>(result.Ancestors.Count + 1);
        var virtualScreen = DisplayManager.VirtualScreenBounds;
        var windowBounds = _windowTarget?.Bounds;

        void TryAdd(UiaElementInfo element, CaptureLevel level)
        {
            if (element.Bounds.IsEmpty)
            {
                return;
            }

            // 跳过几乎等同于整个虚拟桌面的元素。
            if (element.Bounds.Area >= virtualScreen.Area * 0.95)
            {
                return;
            }

            // 容差内吸附到窗口矩形；被窗口裁掉一半以上的元素丢弃。
            var bounds = element.Bounds;
            if (windowBounds is { } window)
            {
                // Each of X, Y, width and height within 8 pixels of the window: the element takes
                // the exact window rectangle.
                if (IsNearlySame(bounds, window))
                {
                    bounds = window;
                }
                else
                {
                    var clamped = bounds.ClampTo(window);
                    // Example: a 400×300 element (120,000) clipped to 400×140 (56,000) keeps under
                    // half and is dropped; a kept element adds its own bounds, not the clipped
                    // ones.
                    if (clamped.IsEmpty || clamped.Area < bounds.Area * 0.5)
                    {
                        return;
                    }
                }
            }

            var target = new CaptureTarget(
                bounds,
                level,
                Title: element.Name,
                Detail: element.Describe(),
                element.Hwnd,
                element.ClassName,
                element.ProcessId);

            chain.Add(target);
        }

        TryAdd(result.Target, CaptureLevel.Control);
        foreach (var ancestor in result.Ancestors)
        {
            TryAdd(ancestor, CaptureLevel.Control);
        }

        return chain;
    }

    private static bool IsNearlySame(PixelRect a, PixelRect b, int tolerance = 8)
    {
        // All four comparisons are inclusive, so a difference of exactly the tolerance still
        // counts as the same.
        return Math.Abs(a.X - b.X) <= tolerance &&
               Math.Abs(a.Y - b.Y) <= tolerance &&
               Math.Abs(a.Width - b.Width) <= tolerance &&
               Math.Abs(a.Height - b.Height) <= tolerance;
    }

    private static CaptureTarget BuildDesktopTarget(int x, int y)
    {
        // A point on no monitor falls back to the first monitor; the desktop target has a zero
        // handle, an empty class name and process id 0.
        var monitor = DisplayManager.FromPoint(x, y) ?? DisplayManager.Monitors[0];
        return new CaptureTarget(
            monitor.Bounds,
            CaptureLevel.Desktop,
            Title: "桌面",
            Detail: $"整屏 {monitor.Bounds.Width}×{monitor.Bounds.Height}",
            IntPtr.Zero,
            "",
            0u);
    }

    private static CaptureTarget ToTarget(WindowHitInfo hit, CaptureLevel level)
    {
        return new CaptureTarget(
            hit.Bounds,
            level,
            Title: hit.Title,
            Detail: WindowProbe.GetClassName(hit.Hwnd),
            hit.Hwnd,
            hit.ClassName,
            hit.ProcessId);
    }

    private void RenderHighlight()
    {
        var target = CurrentTarget;
        var sizeLabel = BuildSizeLabel(target);
        foreach (var overlay in _overlays)
        {
            overlay.SetHighlight(target?.Bounds, target?.DisplayLabel, sizeLabel);
        }
    }

    private string? BuildSizeLabel(CaptureTarget? target)
    {
        if (target is null)
        {
            return null;
        }

        // The activation hint is appended only when element picking is off and the target is the
        // desktop.
        if (_elementPickerEnabled || target.Level != CaptureLevel.Desktop)
        {
            return target.SizeLabel;
        }

        // 元素拾取关闭时附上开启方式的提示。
        return target.SizeLabel + " · 元素拾取未激活（右键托盘图标可激活）";
    }

    private void RenderRegionSelection(PixelRect region)
    {
        foreach (var overlay in _overlays)
        {
            overlay.SetHighlight(region, "自由选区", $"{region.Width} × {region.Height}");
        }
    }

    private void OnOverlayMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_closed)
        {
            return;
        }

        // A right press cancels here as well as through the hook's right release; Cancel's closed
        // check stops a second run.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
        {
            Cancel();
            return;
        }

        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return;
        }

        // 取当前绝对坐标作为按下位置。
        NativeMethods.GetCursorPos(out var origin);
        OnPointerDown(origin);
    }

    /// <summary>
    /// Resets any drag and sets the cursor to the press point, so the drag distance is measured
    /// from there.
    /// </summary>
    private void OnPointerDown(POINT origin)
    {
        if (_closed)
        {
            return;
        }

        _dragOrigin = origin;
        _cursor = origin;
        _leftDown = true;
        _dragging = false;
        Log.Write($"GESTURE down at={origin.X},{origin.Y}");
    }

    private void OnPointerUp(POINT point)
    {
        if (_closed)
        {
            return;
        }

        // The release point becomes the final cursor, so a committed drag region ends exactly
        // where the button was released.
        _cursor = point;
        Log.Write($"GESTURE up at={point.X},{point.Y} dragging={_dragging}");
        FinishPointerGesture();
    }

    /// <summary>Ctrl 模式下滚轮在祖先链上跳转。滚轮上格（正）= 向父级，下格 = 向子控件。</summary>
    private void HandleWheel(int delta)
    {
        // Outside Ctrl mode the wheel does nothing. A step past either end of the chain, or an
        // empty chain, returns without pinning.
        if (_closed || !_controlMode)
        {
            return;
        }

        // 往父级（链上更靠后的项）
        if (delta > 0 && _chainIndex < _chain.Count - 1)
        {
            _chainIndex += 1;
        }
        else if (delta < 0 && _chainIndex > 0)
        {
            _chainIndex -= 1;
        }
        else
        {
            return;
        }

        _controlTarget = _chain[_chainIndex];
        // Pinning keeps this choice from being replaced by late UIA results or by cursor moves
        // under ChainUnpinDistance.
        _chainPinned = true;
        RenderHighlight();
    }

    /// <summary>叠加窗口收到的滚轮与钩子滚轮走同一处理。</summary>
    private void OnOverlayMouseWheel(object? sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        HandleWheel(e.Delta);
        // Marking the event handled keeps WPF from routing the wheel further.
        e.Handled = true;
    }

    /// <summary>统一结算左键完成：拖拽结算为区域；收到单击且未拖过时结算为当前目标。</summary>
    private void FinishPointerGesture()
    {
        // The first release clears the flags, so a release with no press in progress returns here
        // and a gesture never commits twice.
        if (!_leftDown && !_dragging)
        {
            return;
        }

        // A drag commits the snapped region; otherwise the click commits CurrentTarget.
        _leftDown = false;

        if (_dragging)
        {
            _dragging = false;
            var raw = SelectionRect(_dragOrigin, _cursor);
            var region = SnapRegion(raw);
            // An empty snapped region restores the target highlight and leaves the session open.
            if (region.IsEmpty)
            {
                RenderHighlight();
                return;
            }

            Log.Write($"COMMIT region bounds={region} raw={raw}");
            Commit(region);
            return;
        }

        var target = CurrentTarget;
        // With no valid target the click is only logged and the session stays open for another
        // attempt.
        if (target is null || !target.IsValid)
        {
            Log.Write($"COMMIT skipped: no valid target (windowTarget={_windowTarget?.Bounds.ToString() ?? "-"})");
            return;
        }

        Log.Write($"COMMIT level={target.Level} bounds={target.Bounds} cursor={_cursor.X},{_cursor.Y} " +
                  $"title=\"{target.Title}\" detail=\"{target.Detail}\"");
        Commit(target.Bounds);
    }

    private static PixelRect SelectionRect(POINT a, POINT b)
    {
        // Normalises any drag direction: a=(300,200), b=(100,250) gives left 100, top 200, right
        // 300, bottom 250.
        return PixelRect.FromLTRB(
            Math.Min(a.X, b.X),
            Math.Min(a.Y, b.Y),
            Math.Max(a.X, b.X),
            Math.Max(a.Y, b.Y));
    }

    private PixelRect SnapRegion(PixelRect region)
    {
        if (!_snapperReady)
        {
            _snapperReady = true;
            var gray = EnsureGray();
            _snapper = gray is null ? null : new EdgeSnapper(gray);
            Log.Write($"SNAP 边缘吸附 {(_snapper is null ? "不可用" : "已就绪")}");
        }

        // Without a snapper, or for an empty region, the selection is returned as dragged.
        if (_snapper is null || region.IsEmpty)
        {
            return region;
        }

        var snapped = _snapper.Snap(region);
        // Only snaps that changed the region and differ from the last logged snap are written,
        // keeping live drag moves from flooding the log.
        if (snapped != region && snapped != _lastLoggedSnap)
        {
            _lastLoggedSnap = snapped;
            Log.Write($"SNAP {region} → {snapped}");
        }

        return snapped;
    }

    private void Commit(PixelRect region)
    {
        if (region.IsEmpty)
        {
            Cancel();
            return;
        }

        // Crops from the frozen frame first, and reads the live screen only when cropping yields
        // nothing.
        var image = ScreenCaptureService.CropFromFrame(_frame, region)
                    ?? ScreenCaptureService.CaptureRegion(region);
        if (image is null)
        {
            // Overlays close before Failed or Captured is raised, so handlers run with the session
            // already closed.
            CloseOverlays();
            Failed?.Invoke("截取失败：无法读取屏幕像素。");
            return;
        }

        CloseOverlays();
        Log.Write($"CAPTURED {image.PixelWidth}x{image.PixelHeight} from region={region}");
        Captured?.Invoke(image);
    }

    private void Cancel()
    {
        if (_closed)
        {
            return;
        }

        // Guarded by _closed, so Esc, right-click and Commit together raise Cancelled at most
        // once.
        CloseOverlays();
        Log.Write("CANCEL");
        Cancelled?.Invoke();
    }

    private void CloseOverlays()
    {
        if (_closed)
        {
            return;
        }

        // Set first, so every handler that runs during teardown returns at once.
        _closed = true;
        _pollTimer.Stop();

        _mouseHook?.Dispose();
        _mouseHook = null;

        foreach (var overlay in _overlays)
        {
            overlay.MouseMove -= OnOverlayMouseMove;
            overlay.MouseDown -= OnOverlayMouseDown;
            overlay.MouseWheel -= OnOverlayMouseWheel;
            try
            {
                // Each overlay is closed even if an earlier one throws, and the list is cleared
                // afterwards.
                overlay.Close();
            }
            catch
            {
                // 覆盖层关闭不影响收尾。
            }
        }

        _overlays.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Closes without raising Cancelled, then detaches the timer handler and disposes the UIA
        // probe.
        CloseOverlays();
        _pollTimer.Tick -= OnPollTick;
        _uiaProbe?.Dispose();
    }
}
