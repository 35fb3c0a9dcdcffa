/*
 * Registers system-wide Ctrl+Alt hotkeys on a hidden HwndSource window and turns the WM_HOTKEY
 * messages that window receives into the Pressed and PopupPressed events. There are two
 * independent registrations, a main one and a popup one. Each tries a fixed candidate list in
 * order and keeps the first combination Windows accepts. The _registered and _popupRegistered
 * flags stop a second registration under the same ID, and they tell Dispose which IDs to
 * unregister. Callers construct the service, subscribe to the events, call the two TryRegister
 * methods, and call Dispose to unregister both IDs and destroy the window.
 */
using System;
using System.Collections.Generic;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;
using System.Windows.Interop;

namespace QSnapCraft.Services;

public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Passed to RegisterHotKey and compared with wParam in WndProcHook; it must differ from
    /// PopupHotkeyId so the hook can tell the two presses apart.
    /// </summary>
    private const int HotkeyId = 0x51A0;
    /// <summary>
    /// 弹窗拦截热键用另一个 ID。
    /// </summary>
    private const int PopupHotkeyId = 0x51A1;

    /// <summary>
    /// Hidden window whose handle owns both registrations; its hook is the only place WM_HOTKEY is
    /// observed.
    /// </summary>
    private readonly HwndSource _sink;
    /// <summary>
    /// Kept only for Describe; MOD_NOREPEAT is deliberately not stored here.
    /// </summary>
    private uint _modifiers;
    private uint _virtualKey;
    private bool _registered;
    private bool _popupRegistered;
    private bool _disposed;

    /// <summary>
    /// Empty until a candidate succeeds, and reset to empty when every candidate fails.
    /// </summary>
    public string ActiveName { get; private set; } = string.Empty;

    /// <summary>
    /// <see cref="TryRegisterAny"/> 记下的逐候选失败原因。
    /// </summary>
    public IReadOnlyList<string> Attempts { get; } = new List<string>();

    public HotkeyService()
    {
        // Zero-sized window with no parent; its handle exists as soon as the constructor returns,
        // so registration can follow immediately.
        _sink = new HwndSource(0, 0, 0, 0, 0, "QSnapCraft.HotkeySink", IntPtr.Zero);
        // The hook is attached before any registration, so no WM_HOTKEY can arrive unobserved.
        _sink.AddHook(WndProcHook);
    }

    /// <summary>
    /// Array order is priority order: TryRegisterAny keeps the earliest entry that registers.
    /// </summary>
    private static readonly (string Name, uint Modifiers, uint VirtualKey)[] Candidates =
    {
        ("Ctrl+Alt+A", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'A'),
        ("Ctrl+Alt+S", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'S'),
        ("Ctrl+Alt+Q", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'Q'),
        ("Ctrl+Alt+D", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'D'),
        ("Ctrl+Alt+W", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'W')
    };

    /// <summary>弹窗拦截热键的候选（默认 Ctrl+Alt+P；已被占就尝试下一个）。</summary>
    private static readonly (string Name, uint Modifiers, uint VirtualKey)[] PopupCandidates =
    {
        ("Ctrl+Alt+P", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'P'),
        ("Ctrl+Alt+G", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'G'),
        ("Ctrl+Alt+F", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'F'),
        ("Ctrl+Alt+H", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'H')
    };

    /// <summary>
    /// 按顺序尝试候选热键，注册上第一个可用的；失败原因记进 <see cref="Attempts"/> 和日志。
    /// </summary>
    public bool TryRegisterAny()
    {
        // The cast holds because Attempts is initialised with a List; entries are never cleared,
        // so lines from earlier calls are logged again by later calls.
        var attempts = (List<string>)Attempts;
        foreach (var candidate in Candidates)
        {
            // Once one candidate is registered, later calls stop at once instead of registering a
            // second combination under the same ID, and report the registration they keep.
            if (_registered || _disposed)
            {
                break;
            }

            // MOD_NOREPEAT makes holding the keys down produce one WM_HOTKEY instead of a stream.
            if (NativeMethods.RegisterHotKey(
                    _sink.Handle,
                    HotkeyId,
                    candidate.Modifiers | NativeMethods.MOD_NOREPEAT,
                    candidate.VirtualKey))
            {
                _modifiers = candidate.Modifiers;
                _virtualKey = candidate.VirtualKey;
                ActiveName = candidate.Name;
                _registered = true;
                // Earlier failures are written only now, together with the success line. Example:
                // Ctrl+Alt+A taken and Ctrl+Alt+S free leaves one "Ctrl+Alt+A …" entry and
                // ActiveName "Ctrl+Alt+S".
                foreach (var line in attempts)
                {
                    Log.Write("HOTKEY " + line);
                }

                Log.Write("HOTKEY ok → " + candidate.Name);
                return true;
            }

            // Read right after the failed call, before anything else can overwrite the thread's
            // last error.
            var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // 1409 = ERROR_HOTKEY_ALREADY_REGISTERED：已被系统或其他程序占用。
            var reason = error == 1409 ? "已被其他程序占用" : $"注册失败(err={error})";
            attempts.Add(candidate.Name + " " + reason);
        }

        // Reached when the loop broke because an earlier call had already registered.
        if (_registered)
        {
            return true;
        }

        foreach (var line in attempts)
        {
            Log.Write("HOTKEY " + line);
        }

        Log.Write("HOTKEY failed → 所有候选热键都注册失败，只能走托盘菜单");
        ActiveName = string.Empty;
        return false;
    }

    public bool IsPopupRegistered => _popupRegistered;

    /// <summary>
    /// 注册弹窗拦截全局热键，按顺序尝试候选，第一个注册成功的生效。
    /// </summary>
    public bool TryRegisterPopup()
    {
        // Unlike the main hotkey, failures here go straight to the log and not into Attempts, and
        // no modifiers are stored, so Describe never reflects this hotkey.
        foreach (var candidate in PopupCandidates)
        {
            if (_popupRegistered || _disposed)
            {
                break;
            }

            if (NativeMethods.RegisterHotKey(
                    _sink.Handle,
                    PopupHotkeyId,
                    candidate.Modifiers | NativeMethods.MOD_NOREPEAT,
                    candidate.VirtualKey))
            {
                PopupActiveName = candidate.Name;
                _popupRegistered = true;
                Log.Write("HOTKEY popup ok → " + candidate.Name);
                return true;
            }

            var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            Log.Write($"HOTKEY popup {candidate.Name} 注册失败(err={error})");
        }

        // A popup hotkey registered by an earlier call stays registered.
        if (_popupRegistered)
        {
            return true;
        }

        Log.Write("HOTKEY popup failed → 弹窗拦截只能用托盘菜单");
        PopupActiveName = string.Empty;
        return false;
    }

    /// <summary>弹窗拦截当前注册上的热键名；没注册上时为空。</summary>
    public string PopupActiveName { get; private set; } = string.Empty;

    /// <summary>
    /// Rebuilds the label from the stored bits; MOD_CONTROL|MOD_ALT with 'S' gives "Ctrl+Alt+S".
    /// The char cast works because every candidate key is an uppercase letter whose virtual-key
    /// code equals its character code.
    /// </summary>
    public string Describe()
    {
        if (!_registered) return "未注册";
        var parts = new List<string>(3);
        if ((_modifiers & NativeMethods.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((_modifiers & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");
        if ((_modifiers & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((_modifiers & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
        parts.Add(((char)_virtualKey).ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Marks handled only for this service's two IDs; every other message passes through, and the
    /// return value is always zero.
    /// </summary>
    private nint WndProcHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WindowStyles.WM_HOTKEY)
        {
            // For WM_HOTKEY, wParam carries the ID given to RegisterHotKey.
            var id = wParam.ToInt32();
            if (id == HotkeyId)
            {
                handled = true;
                Pressed?.Invoke();
            }
            else if (id == PopupHotkeyId)
            {
                handled = true;
                PopupPressed?.Invoke();
            }
        }

        return IntPtr.Zero;
    }

    public event Action? Pressed;

    /// <summary>弹窗拦截热键被按下。</summary>
    public event Action? PopupPressed;

    /// <summary>选区热键是否已注册。</summary>
    public bool IsRegistered => _registered;

    /// <summary>
    /// Idempotent through _disposed; setting it first also makes later TryRegister calls break out
    /// of their loops without registering.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_registered)
        {
            // Unregistered while the handle is still valid, which is why _sink is disposed last.
            NativeMethods.UnregisterHotKey(_sink.Handle, HotkeyId);
            _registered = false;
        }

        if (_popupRegistered)
        {
            NativeMethods.UnregisterHotKey(_sink.Handle, PopupHotkeyId);
            _popupRegistered = false;
        }

        _sink.RemoveHook(WndProcHook);
        _sink.Dispose();
    }
}
