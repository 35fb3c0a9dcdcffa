/*
 * Runs a system-wide low-level mouse hook on its own STA thread and turns selected mouse messages
 * into events raised on the UI dispatcher. Install starts that thread, waits until it has tried to
 * set the hook, and reports whether a hook handle was obtained; the thread's dispatcher loop keeps
 * the hook receiving callbacks. HookCallback decides per message whether to swallow it and
 * forwards the swallowed ones through Raise. Dispose unhooks, stops the hook dispatcher and waits
 * briefly for the thread to end.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;

namespace QSnapCraft.Overlay;

/// <summary>
/// WH_MOUSE_LL 低级鼠标钩子。安装在独立线程（STA + Dispatcher 消息泵）上，回调以 BeginInvoke
/// 推送到 UI 线程执行，业务逻辑直接操作界面。左键按下/抬起、右键按下/抬起与滚轮被吞掉
/// （返回非零），不会传给其他进程；右键在抬起时才发出事件；移动等其余消息照常放行。
/// </summary>
public sealed class MouseGestureHook : IDisposable
{
    private readonly Dispatcher _ui;
    private Thread? _thread;
    private Dispatcher? _hookDispatcher;
    private IntPtr _hook;
    private NativeMethods.HookProc? _proc;        // 根引用，防止委托被 GC
    private bool _disposed;

    public event Action<POINT>? LeftDown;
    public event Action<POINT>? LeftUp;
    public event Action? RightUp;
    public event Action<int>? Wheel;

    public MouseGestureHook(Dispatcher ui)
    {
        _ui = ui;
    }

    /// <summary>安装钩子。返回是否成功；失败时记录原因。</summary>
    public bool Install()
    {
        if (_disposed) return false;
        // Install blocks on this until the hook thread has set _hook, so the return value reflects
        // the real outcome rather than racing the thread.
        var ready = new ManualResetEventSlim(false);
        _proc = HookCallback;

        _thread = new Thread(() =>
        {
            _hookDispatcher = Dispatcher.CurrentDispatcher;
            // A zero module handle with thread id 0 asks for a global low-level hook; the fallback
            // below retries with this assembly's module handle.
            _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, IntPtr.Zero, 0U);
            if (_hook == IntPtr.Zero)
            {
                // 退化尝试：传入实际安装模块句柄
                try
                {
                    _hook = NativeMethods.SetWindowsHookEx(
                        NativeMethods.WH_MOUSE_LL,
                        _proc,
                        Marshal.GetHINSTANCE(typeof(MouseGestureHook).Module),
                        0U);
                }
                catch (Exception ex) { Log.Write($"HOOK 模块句柄退路失败: {ex.Message}"); }
            }
            // Signalled before the failure check, so Install is released on both paths; on failure
            // the lambda returns and the thread ends.
            ready.Set();
            if (_hook == IntPtr.Zero)
            {
                Log.Write($"HOOK 安装失败，退回覆盖层事件（GetLastError={Marshal.GetLastWin32Error()}）");
                return;
            }
            Log.Write("HOOK 低级鼠标钩子已安装");
            // Blocks here until Dispose calls InvokeShutdown on this dispatcher.
            Dispatcher.Run();   // 保持消息泵以维持 WH_MOUSE_LL 回调投递
        })
        {
            // A background thread does not keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = "QSnapCraft.MouseHook",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
        return _hook != IntPtr.Zero;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative code must be passed on without processing.
        if (nCode < 0)
        {
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        int message = wParam.ToInt32();
        switch (message)
        {
            case NativeMethods.WM_LBUTTONDOWN:
            case NativeMethods.WM_LBUTTONUP:
            case NativeMethods.WM_RBUTTONUP:
            case NativeMethods.WM_MOUSEWHEEL:
                // The cursor position comes from GetCursorPos, not from the hook's point data.
                NativeMethods.GetCursorPos(out POINT cursor);
                // Offset 8 is mouseData after the two-int point in MSLLHOOKSTRUCT; its signed high
                // word is the wheel delta, so one notch forward gives 120 and one back gives -120
                // through the short cast.
                int delta = message == NativeMethods.WM_MOUSEWHEEL
                    ? (short)(Marshal.ReadInt32(lParam, 8) >> 16)
                    : 0;
                Raise(message, cursor, delta);
                // A nonzero return stops the message reaching any other hook or window.
                return new IntPtr(1);
            // Right button down is swallowed without raising an event; the cancel waits for the up,
            // so the hook is still installed to swallow it and the target never receives an up
            // without its swallowed down.
            case NativeMethods.WM_RBUTTONDOWN:
                return new IntPtr(1);
            default:
                return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    }

    private void Raise(int message, POINT cursor, int delta)
    {
        // Drops the event once disposed or when the UI dispatcher is shutting down, where a queued
        // callback would not run.
        if (_disposed || _ui.HasShutdownStarted || _ui.HasShutdownFinished) return;
        // Handlers run on the UI thread at Input priority, with the message, cursor and delta
        // captured by value from this call.
        _ = _ui.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            switch (message)
            {
                case NativeMethods.WM_LBUTTONDOWN: LeftDown?.Invoke(cursor); break;
                case NativeMethods.WM_LBUTTONUP: LeftUp?.Invoke(cursor); break;
                case NativeMethods.WM_RBUTTONUP: RightUp?.Invoke(); break;
                case NativeMethods.WM_MOUSEWHEEL: Wheel?.Invoke(delta); break;
            }
        }));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _hook is cleared before unhooking, so a callback arriving meanwhile passes a zero handle
        // to CallNextHookEx.
        var h = _hook;
        _hook = IntPtr.Zero;
        if (h != IntPtr.Zero && NativeMethods.UnhookWindowsHookEx(h))
            Log.Write("HOOK 已卸载");
        _hookDispatcher?.InvokeShutdown();
        // The wait is capped at 500 ms so Dispose cannot hang on a stuck hook thread.
        _thread?.Join(500);
    }
}
