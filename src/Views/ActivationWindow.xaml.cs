/*
 * Runs the activation window: it shows the machine ID and license status from LicenseService,
 * offers a QR-code purchase through PurchaseService, and falls back to manual key entry. On load
 * it fetches the plan, resumes any order number saved in PendingOrderStore, and optionally
 * auto-buys. A purchase persists the order number before showing the QR code. The poll timer then
 * queries the order until it is Paid (and the returned key is activated) or until it is closed,
 * fails, or the countdown expires, which cancels it. _outTradeNo marks an order in progress:
 * CancelBuy clears it along with the store, while OnPaid clears the store only when activation
 * succeeds. After the window closes, _windowClosed blocks UI writes, but polling is not stopped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QSnapCraft.Capture;
using QSnapCraft.Diagnostics;
using QSnapCraft.Licensing;
using QSnapCraft.Services;

namespace QSnapCraft.Views;

/// <summary>
/// 激活 / 购买窗口。
/// <para>
/// 买法：点「扫码购买」→ 出支付二维码 → 扫码付款 → 这个窗口自己轮询到到账就自动出激活码、
/// 自动激活。用户全程不用复制、不用粘贴。
/// </para>
/// <para>
/// 手动也照样可用：机器码可复制发过去、反方向收激活码、粘贴后「激活」。
/// </para>
/// </summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares these status colours.
    /// </summary>
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(74, 222, 128));
    private static readonly Brush WarnBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113));
    private static readonly Brush InfoBrush = new SolidColorBrush(Color.FromRgb(147, 160, 177));

    private readonly LicenseService _service;
    private readonly PurchaseService _purchase;
    private readonly DispatcherTimer _copyResetTimer;
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _countdownTimer;
    /// <summary>
    /// Stays null if LoadPlanAsync fails; BuyButtonLabel then falls back to text without a price.
    /// </summary>
    private PlanInfo? _plan;
    /// <summary>
    /// One source per created order; its token is used for the create call and for queries, and
    /// CancelBuy cancels and discards it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _orderCts;
    /// <summary>
    /// Non-null means an order is awaiting its outcome; OnBuy, TryResumePendingOrder and OnPollTick
    /// all key off it.
    /// </summary>
    private string? _outTradeNo;
    /// <summary>
    /// Only set by OnBuy, so a resumed order shows no countdown and never expires locally.
    /// </summary>
    private DateTimeOffset? _expiresAt;
    /// <summary>
    /// Set for the duration of one query so a slow response cannot overlap the next tick.
    /// </summary>
    private bool _querying;
    /// <summary>
    /// Set in Closed; async continuations and UI helpers check it before touching controls.
    /// </summary>
    private bool _windowClosed;

    public ActivationWindow(LicenseService service)
    {
        _purchase = new PurchaseService();
        _service = service;
        InitializeComponent();
        // The window may be at most the work area minus 16, but never below 420; a 1040-high work
        // area gives 1024.
        MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 16);
        FitQrToScreen();

        // The order matters: the plan loads first so labels carry a price, and resume runs before
        // auto-buy so an existing order makes OnBuy return early.
        Loaded += async (_, _) =>
        {
            KeyBox.Focus();
            await LoadPlanAsync();
            TryResumePendingOrder();
            AutoBuyIfRequested();
        };

        MachineBox.GotFocus += (_, _) => MachineBox.SelectAll();
        MachineBox.PreviewMouseLeftButtonDown += (_, _) => MachineBox.SelectAll();

        // Restores the copy button label 1.6 s after a successful copy.
        _copyResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        _copyResetTimer.Tick += (_, _) =>
        {
            _copyResetTimer.Stop();
            CopyButton.Content = "复制";
        };

        _pollTimer = new DispatcherTimer { Interval = PurchaseService.PollInterval };
        _pollTimer.Tick += OnPollTick;

        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => UpdateCountdown();

        Refresh();

        // Only the countdown is stopped; _pollTimer keeps ticking, so a payment found later still
        // reaches OnPaid.
        Closed += (_, _) =>
        {
            _windowClosed = true;
            _countdownTimer.Stop();
            // 关闭窗口不等于放弃这笔单——待处理订单号已经落盘了，下次打开还会接着查。
            LogPendingOrderOnClose();
        };
    }

    // ---------- 刷新界面 ----------

    private void Refresh()
    {
        MachineBox.Text = _service.MachineId;

        // Activation hides the purchase and manual panels and shows the stored key instead.
        bool activated = _service.Status == LicenseStatus.Activated;
        StatusTitle.Text = activated ? "已激活" : _service.StatusLine;
        StatusText.Text = _service.StatusDetail;

        BuyPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        ManualPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        KeyCaption.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        KeyRow.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;

        // 已激活时把激活码回填进去、方便复制备份。
        if (activated && _service.StoredKey is { } storedKey)
        {
            KeyBox.Text = storedKey;
        }
    }

    private async System.Threading.Tasks.Task LoadPlanAsync()
    {
        // Uses CancellationToken.None, so closing the window does not cancel this; the result is
        // simply discarded afterwards.
        var result = await _purchase.GetPlanAsync("qsc", System.Threading.CancellationToken.None);
        if (_windowClosed)
        {
            return;
        }

        if (result.Ok)
        {
            _plan = result.Value;
            PlanLine.Text = _plan.Name + " " + FormatPrice(_plan.Price) + " 买断 · 一机一码 · 永久有效（含 1 年更新）";
            BuyButton.Content = "扫码购买 " + FormatPrice(_plan.Price) + " · 立刻解锁";
            return;
        }

        Log.Write("PAY 取套餐失败，界面不显示价格：" + result.Error);
        PlanLine.Text = "个人版 买断 · 一机一码 · 永久有效（含 1 年更新）";
    }

    /// <summary>
    /// 下过单、还没确认到账的单号会落盘；这里把它接回来——付完款回到这个窗口就能收到激活码，
    /// 不用重新下单（重下一次就是第二笔没用的钱）。
    /// </summary>
    private void TryResumePendingOrder()
    {
        // Nothing to resume when already activated or when an order is already being tracked.
        if (_service.Status == LicenseStatus.Activated || _outTradeNo is not null)
        {
            return;
        }

        var pending = PendingOrderStore.Load();
        if (pending is null)
        {
            return;
        }

        // A resumed order has no QR code or expiry; polling alone decides its fate.
        _outTradeNo = pending;
        BuyButton.Visibility = Visibility.Collapsed;
        ManualPanel.Visibility = Visibility.Collapsed;
        BuyAmountText.Text = "订单尾号 " + Tail(pending);
        BuyStatusText.Foreground = InfoBrush;
        BuyStatusText.Text = "上次有一笔订单还没确认，正在查它的支付状态…";
        _pollTimer.Start();
        Log.Write("PAY 续认上次未完成的订单 " + pending);
    }

    /// <summary>
    /// QSNAPCRAFT_AUTO_BUY=1：打开窗口就自动下单、自动出码，供自检 / 测试用。
    /// </summary>
    private void AutoBuyIfRequested()
    {
        // Only the exact value "1" enables it.
        if (Environment.GetEnvironmentVariable("QSNAPCRAFT_AUTO_BUY") != "1")
        {
            return;
        }

        if (_service.Status == LicenseStatus.Activated)
        {
            Log.Write("PAY AUTO_BUY 已跳过：本机已激活，界面上没有购买按钮");
            return;
        }

        Log.Write("PAY AUTO_BUY 自动触发购买");
        // OnBuy is called directly; it does nothing if TryResumePendingOrder already set
        // _outTradeNo.
        OnBuy(this, new RoutedEventArgs());
    }

    // ---------- 购买 ----------

    private async void OnBuy(object sender, RoutedEventArgs e)
    {
        if (_outTradeNo is not null)
        {
            // 已经有一单在等结果——按钮在出码后被藏掉了，但这里再兜一层。
            return;
        }

        // Disabled while the create call is in flight, so a second click cannot start another
        // order.
        BuyButton.IsEnabled = false;
        BuyButton.Content = "正在生成订单…";
        BuyStatusText.Foreground = InfoBrush;
        BuyStatusText.Text = "正在向支付服务下单，请稍候…";

        _orderCts = new System.Threading.CancellationTokenSource();
        var result = await _purchase.CreateOrderAsync("qsc", _service.MachineId, _orderCts.Token);
        if (_windowClosed)
        {
            return;
        }

        // On failure the button and its label are restored so the user can retry.
        if (!result.Ok)
        {
            BuyButton.IsEnabled = true;
            BuyButton.Content = BuyButtonLabel();
            BuyStatusText.Foreground = WarnBrush;
            BuyStatusText.Text = result.Error;
            return;
        }

        var order = result.Value;
        _outTradeNo = order.OutTradeNo;
        _expiresAt = order.ExpiresAt;

        // 这一步决定「付完钱激活码没下来」会不会变成丢钱：先把单号落盘，再显示二维码。
        PendingOrderStore.Save(order.OutTradeNo);

        // The QR code is shown only after the order number has been persisted on the line above.
        QrImage.Source = ToImageSource(order.QrPng);
        QrPanel.Visibility = Visibility.Visible;
        BuyButton.Visibility = Visibility.Collapsed;
        ManualPanel.Visibility = Visibility.Collapsed;
        BuyStatusText.Foreground = InfoBrush;
        BuyStatusText.Text = "等待付款…（付完这里会自己变，不用点任何东西）";
        BuyAmountText.Text = "应付 " + FormatPrice(order.Amount) + " · 订单尾号 " + Tail(order.OutTradeNo);
        // Called once now so the countdown text appears immediately instead of one second later.
        UpdateCountdown();
        _countdownTimer.Start();
        _pollTimer.Start();
        Log.Write($"PAY 界面已出码 {order.OutTradeNo} ¥{order.Amount}");
    }

    private void OnCancelBuy(object sender, RoutedEventArgs e)
    {
        CancelBuy();
        BuyStatusText.Foreground = InfoBrush;
        BuyStatusText.Text = string.Empty;
    }

    private void CancelBuy()
    {
        // Cancels any in-flight create or query call tied to this order.
        _orderCts?.Cancel();
        _orderCts?.Dispose();
        _orderCts = null;
        _pollTimer.Stop();
        _countdownTimer.Stop();
        _outTradeNo = null;
        _expiresAt = null;
        // Removes the persisted number, so a later payment for this order is no longer picked up
        // on reopen.
        PendingOrderStore.Clear();

        QrImage.Source = null;
        QrPanel.Visibility = Visibility.Collapsed;
        BuyButton.Visibility = Visibility.Visible;
        BuyButton.IsEnabled = true;
        BuyButton.Content = BuyButtonLabel();

        // The manual panel is shown again only while still unactivated.
        if (_service.Status != LicenseStatus.Activated)
        {
            ManualPanel.Visibility = Visibility.Visible;
        }
    }

    private string BuyButtonLabel()
    {
        return _plan is null ? "扫码购买 · 立刻解锁" : "扫码购买 " + FormatPrice(_plan.Price) + " · 立刻解锁";
    }

    /// <summary>轮询到账。上一次查询还没回来就跳过这一次，绝不叠起来打 API。</summary>
    private async void OnPollTick(object? sender, EventArgs e)
    {
        if (_querying || _outTradeNo is null)
        {
            return;
        }

        _querying = true;
        try
        {
            // Captured before the await so a cancellation during the query can be detected by
            // comparing afterwards.
            var orderNo = _outTradeNo;
            // A resumed order has no _orderCts, so its queries run with CancellationToken.None.
            var result = await _purchase.QueryOrderAsync(orderNo, _orderCts?.Token ?? System.Threading.CancellationToken.None);
            if (_outTradeNo != orderNo)
            {
                // 查询过程中用户取消了购买——旧订单号的结果作废。
                return;
            }

            if (!result.Ok)
            {
                // 网络抖一下不算失败，下一次轮询接着查。
                SetBuyStatus($"暂时查不到订单状态，正在重试…（{result.Error}）", WarnBrush);
                return;
            }

            var query = result.Value;
            // Unknown is treated as still pending; only Closed and Failed end the order.
            switch (query.State)
            {
                case OrderState.Paid:
                    OnPaid(orderNo, query.LicenseKey);
                    break;
                case OrderState.Pending:
                case OrderState.Unknown:
                    SetBuyStatus("等待付款…（付完这里会自己变，不用点任何东西）", InfoBrush);
                    break;
                case OrderState.Closed:
                case OrderState.Failed:
                    // CancelBuy runs first and does not touch the status text, so the warning set
                    // afterwards stays visible.
                    CancelBuy();
                    SetBuyStatus("这笔订单已关闭/支付失败。可以重新生成二维码再试一次。", WarnBrush);
                    break;
            }
        }
        finally
        {
            _querying = false;
        }
    }

    /// <summary>
    /// 收到「已付款」后的收尾。
    /// 激活码到了就当场激活——绝不能停在「已付款」状态。
    /// </summary>
    private void OnPaid(string orderNo, string? licenseKey)
    {
        // Both timers stop before activation, so no further tick queries an order that is already
        // settled.
        _pollTimer.Stop();
        _countdownTimer.Stop();

        // With no key, the store is left untouched, so the order is queried again the next time
        // the window opens.
        if (string.IsNullOrEmpty(licenseKey))
        {
            ManualPanel.Visibility = Visibility.Visible;
            SetBuyStatus("已收到付款，但没能自动下发激活码。请把这个订单号发给我们：" + orderNo, WarnBrush);
            return;
        }

        // Activation runs even if the window has closed; only the UI updates below are skipped.
        var report = _service.Activate(licenseKey);
        Log.Write("PAY 付款确认 " + orderNo + " → 激活" + (report.Success ? "成功" : "未通过：" + report.Outcome));

        if (report.Success)
        {
            // 激活成功才去掉这笔单号：
            // 万一这一次激活没落上，下次打开还能接着查这笔付款。
            PendingOrderStore.Clear();
        }

        if (_windowClosed)
        {
            return;
        }

        // Refresh collapses the purchase and manual panels when the new status is Activated.
        Refresh();
        if (report.Success)
        {
            QrPanel.Visibility = Visibility.Collapsed;
            BuyPanel.Visibility = Visibility.Collapsed;
            BuyStatusText.Text = string.Empty;
            ShowMessage("支付成功，已自动解锁。元素级拾取现已可用，感谢支持！", SuccessBrush);
            return;
        }

        // 付款成功但激活没落上——不能当成功吞掉，让用户看到激活码和失败原因。
        ManualPanel.Visibility = Visibility.Visible;
        // Puts the received key into the box so the user can retry it manually with Activate.
        KeyBox.Text = licenseKey;
        SetBuyStatus("付款已确认，但激活没有通过：" + report.Message, WarnBrush);
    }

    private void SetBuyStatus(string text, Brush brush)
    {
        if (_windowClosed)
        {
            return;
        }

        BuyStatusText.Foreground = brush;
        BuyStatusText.Text = text;
    }

    /// <summary>
    /// 窗口关掉时还有订单在等结果，写一笔显式日志，方便区分「付了钱没收到码」和「根本没付钱」。
    /// </summary>
    private void LogPendingOrderOnClose()
    {
        if (_outTradeNo is not null)
        {
            Log.Write("PAY 窗口已关闭，但订单 " + _outTradeNo + " 的轮询继续 —— 付款后码仍会落到本机");
        }
    }

    /// <summary>
    /// Runs every second from _countdownTimer and once from OnBuy.
    /// </summary>
    private void UpdateCountdown()
    {
        if (_windowClosed)
        {
            return;
        }

        if (_expiresAt is not { } expiresAt)
        {
            BuyCountdownText.Text = string.Empty;
            return;
        }

        // With 29 min 5 s left the text reads "29:05"; minutes use (int)TotalMinutes, so values
        // over an hour are not wrapped.
        var left = expiresAt - DateTimeOffset.Now;
        if (left <= TimeSpan.Zero)
        {
            // Expiry goes through the same path as a user cancel, clearing the stored order
            // number.
            CancelBuy();
            SetBuyStatus("二维码已过期（30 分钟）。点按钮重新生成一张再付款。", WarnBrush);
            return;
        }

        BuyCountdownText.Text = $"二维码 {(int)left.TotalMinutes:00}:{left.Seconds:00} 后过期";
    }

    // ---------- 手动激活 ----------

    private void OnCopyMachineId(object sender, RoutedEventArgs e)
    {
        if (NativeClipboard.TrySetText(_service.MachineId))
        {
            CopyButton.Content = "已复制";
            // Stopping before starting restarts the full 1.6 s delay when the button is clicked
            // again.
            _copyResetTimer.Stop();
            _copyResetTimer.Start();
            ShowMessage("机器码已复制。把它发给我们，即可收到激活码。", SuccessBrush);
            return;
        }

        // 剪贴板被占用：退化成「自动全选」，提示 Ctrl+C。
        MachineBox.Focus();
        MachineBox.SelectAll();
        ShowMessage("自动复制失败（剪贴板被别的程序占着）。机器码已经帮你全选，按 Ctrl+C 就行。", WarnBrush);
    }

    private void OnKeyBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // KeyEventArgs derives from RoutedEventArgs, so Enter can reuse the button handler
            // directly.
            OnActivate(sender, e);
        }
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        var report = _service.Activate(KeyBox.Text);
        if (report.Success)
        {
            Refresh();
            ShowMessage(report.Message, SuccessBrush);
            KeyBox.Clear();
            return;
        }

        // A key for another product is shown as a warning; every other failure is shown as an
        // error.
        var brush = report.Outcome == ActivationOutcome.ForeignProduct ? WarnBrush : ErrorBrush;
        ShowMessage(report.Message, brush);
        KeyBox.Focus();
        KeyBox.SelectAll();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowMessage(string text, Brush brush)
    {
        // 窗口关掉后不再改界面。
        if (_windowClosed)
        {
            return;
        }

        MessageText.Text = text;
        MessageText.Foreground = brush;
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>二维码边长随屏幕可用高度收缩（200～360），否则下方的手动激活区本身就看不见了。</summary>
    private void FitQrToScreen()
    {
        // Examples: a 900-high work area gives 300, 1040 gives 440 clamped to 360, and 700 gives
        // 100 raised to 200.
        var side = Math.Clamp(SystemParameters.WorkArea.Height - 600, 200, 360);
        QrImage.Width = side;
        QrImage.Height = side;
    }

    private static string FormatPrice(decimal price)
    {
        // Trailing zeros are dropped and a dot is always used: 29.90 becomes "¥29.9" and 30
        // becomes "¥30".
        return "¥" + price.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string Tail(string outTradeNo)
    {
        // Shows only the last six characters; shorter numbers are returned whole.
        return outTradeNo.Length > 6 ? outTradeNo[^6..] : outTradeNo;
    }

    private static ImageSource ToImageSource(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze then makes the image immutable
        // and usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
