/*
 * Runs the tray program. Startup loads the licence, registers the two hotkeys and builds the tray
 * menu. Hotkeys and menu items all end in StartCapture, which freezes the whole virtual screen and
 * runs at most one CaptureSession at a time. A capture chosen from the menu waits until the menu
 * has closed. Quit tears down the session, hotkeys and tray icon before shutting down.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using QSnapCraft.Capture;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;
using QSnapCraft.Licensing;
using QSnapCraft.Overlay;
using QSnapCraft.Services;
using QSnapCraft.Views;
using Forms = System.Windows.Forms;

namespace QSnapCraft;

/// <summary>
/// The tray program: hotkeys and the tray menu start captures; the menu also opens the
/// activation window. It ends only through the menu's 退出.
/// </summary>
public partial class App : Application
{
    private const string TrayText = "界面尺";

    private HotkeyService? _hotkeys;
    private Forms.NotifyIcon? _tray;
    private Forms.ContextMenuStrip? _menu;
    private Forms.ToolStripMenuItem? _statusItem;
    private CaptureSession? _session;
    private ActivationWindow? _activationWindow;
    /// <summary>
    /// Null when no capture is waiting. Otherwise it holds the probe flag of a capture chosen while
    /// the menu was still open, which the menu's Closed handler consumes.
    /// </summary>
    private bool? _captureAfterMenu;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var license = LicenseService.Current;
        license.Initialize();
        Log.Write("LICENSE 启动" + Environment.NewLine + license.Describe());

        // A change to the display settings calls DisplayManager.Invalidate before the next capture
        // reads VirtualScreenBounds.
        SystemEvents.DisplaySettingsChanged += (_, _) => DisplayManager.Invalidate();

        _hotkeys = new HotkeyService();
        _hotkeys.TryRegisterAny();
        _hotkeys.TryRegisterPopup();
        _hotkeys.Pressed += () => StartCapture(enableControlProbe: true);
        // 弹窗拦截: no UI Automation call reaches the process whose popup is open.
        _hotkeys.PopupPressed += () => StartCapture(enableControlProbe: false);

        _tray = CreateTray();
        // The handler goes through the dispatcher before it touches the status menu item.
        license.Changed += () => Dispatcher.BeginInvoke(RefreshStatus);
    }

    private Forms.NotifyIcon CreateTray()
    {
        _menu = new Forms.ContextMenuStrip();
        // _hotkeys! relies on OnStartup creating the hotkey service before it calls CreateTray.
        _menu.Items.Add(WithHotkey("截图", _hotkeys!.ActiveName), null, (_, _) => CaptureAfterMenu(enableControlProbe: true));
        _menu.Items.Add(WithHotkey("弹窗拦截", _hotkeys.PopupActiveName), null, (_, _) => CaptureAfterMenu(enableControlProbe: false));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _statusItem = new Forms.ToolStripMenuItem { Enabled = false };
        _menu.Items.Add(_statusItem);
        _menu.Items.Add("激活…", null, (_, _) => ShowActivation());
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add("退出", null, (_, _) => Quit());
        _menu.Closed += (_, _) =>
        {
            // The pattern unwraps the bool?. The field is cleared before scheduling, so a later
            // close of the menu does not start a second capture.
            if (_captureAfterMenu is { } enableControlProbe)
            {
                _captureAfterMenu = null;
                // ApplicationIdle lets all higher-priority dispatcher work run before the screen
                // is frozen.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => StartCapture(enableControlProbe));
            }
        };
        RefreshStatus();

        return new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = TrayText,
            ContextMenuStrip = _menu,
            Visible = true,
        };
    }

    /// <summary>
    /// For example, ("截图", "F1") gives "截图（F1）", while an empty hotkey name leaves the text as
    /// "截图".
    /// </summary>
    private static string WithHotkey(string text, string hotkey) =>
        hotkey.Length == 0 ? text : $"{text}（{hotkey}）";

    private void RefreshStatus()
    {
        if (_statusItem is not null)
        {
            _statusItem.Text = LicenseService.Current.StatusLine;
        }
    }

    /// <summary>The capture freezes the screen, so a menu item starts it once the menu is gone.</summary>
    private void CaptureAfterMenu(bool enableControlProbe)
    {
        // While the menu is still shown, the choice is stored and the Closed handler starts it.
        // Otherwise the capture is queued at once.
        if (_menu!.Visible)
        {
            _captureAfterMenu = enableControlProbe;
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => StartCapture(enableControlProbe));
    }

    private void StartCapture(bool enableControlProbe)
    {
        // Only one session runs at a time, so presses and clicks made during a capture are
        // dropped.
        if (_session is not null)
        {
            return;
        }

        // The frame covers the whole virtual screen. It is null when GDI could not copy it.
        var frame = ScreenCaptureService.CaptureRegion(DisplayManager.VirtualScreenBounds);
        if (frame is null)
        {
            ShowBalloon("截取失败：无法读取屏幕像素。");
            return;
        }

        var session = new CaptureSession(frame, enableControlProbe, LicenseService.Current.ElementPickerEnabled);
        _session = session;
        // Each handler captures this local session, so ending it never disposes a different one.
        session.Captured += image =>
        {
            if (!ClipboardService.TrySetImage(image))
            {
                ShowBalloon("截图没能放进剪贴板，请再试一次。");
            }

            EndSession(session);
        };
        session.Failed += reason =>
        {
            ShowBalloon(reason);
            EndSession(session);
        };
        session.Cancelled += () => EndSession(session);
        session.Start();
    }

    private void EndSession(CaptureSession session)
    {
        // _session is cleared only when it still refers to this session, since Quit may have
        // cleared it already. The session is disposed either way.
        if (_session == session)
        {
            _session = null;
        }

        session.Dispose();
    }

    private void ShowBalloon(string text)
    {
        // The tip shows for 3000 ms. Before the tray exists, nothing is shown.
        _tray?.ShowBalloonTip(3000, TrayText, text, Forms.ToolTipIcon.Warning);
    }

    private void ShowActivation()
    {
        // A single activation window is reused. Its Closed handler clears the field so that the
        // next request creates a new one.
        if (_activationWindow is not null)
        {
            _activationWindow.Activate();
            return;
        }

        _activationWindow = new ActivationWindow(LicenseService.Current);
        _activationWindow.Closed += (_, _) => _activationWindow = null;
        _activationWindow.Show();
    }

    private void Quit()
    {
        _session?.Dispose();
        _session = null;
        _hotkeys?.Dispose();
        if (_tray is not null)
        {
            // The icon is hidden before it is disposed, so it leaves the notification area at
            // once.
            _tray.Visible = false;
            _tray.Dispose();
        }

        Shutdown();
    }
}
