namespace QSnapCraft.Licensing;

/// <param name="ProductName">Set only for <see cref="ActivationOutcome.ForeignProduct"/>: the product that owns the code.</param>
public sealed record ActivationReport(ActivationOutcome Outcome, string Message, string? ProductName = null)
{
    public bool Success => Outcome == ActivationOutcome.Success;
}

/// <summary>
/// Trial clock + activation state. One instance per process (<see cref="Current"/>).
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// The single process-wide instance, reading the system UTC clock. Tests can build their own
    /// instance with a fixed clock.
    /// </summary>
    public static LicenseService Current { get; } = new(
        new LicenseStore(LicenseStore.DefaultFilePath, @"Software\QSnapCraft"),
        () => DateTime.UtcNow);

    // No trial period is offered.
    public const int TrialDays = 0;
    public static bool HasTrial => TrialDays > 0;

    /// <summary>
    /// How far the wall clock may jump backwards before the trial is treated as tampered with.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(30);

    private static readonly object Gate = new();

    private readonly LicenseStore _store;
    private readonly Func<DateTime> _clock;
    private readonly HashSet<string> _acceptedKeys;
    private bool _initialized;
    private LicenseRecord _record = new();

    public LicenseService(LicenseStore store, Func<DateTime> clock)
    {
        _store = store;
        _clock = clock;
        // Accepted keys are computed once per instance. A change in machine identity is not seen
        // until the process restarts.
        _acceptedKeys = LicenseGuard.AcceptedKeys(LicenseGuard.ProductPrefix);
    }

    /// <summary>Raised after every change to the activation state, so tray/settings can refresh.</summary>
    public event Action? Changed;

    /// <summary>This machine's ID — exactly what activation codes are computed against.</summary>
    public string MachineId => LicenseGuard.GetMachineId();

    /// <summary>When the trial began.</summary>
    public DateTime? TrialStartUtc
    {
        get { EnsureInitialized(); return _record.TrialStartUtc; }
    }
    public DateTime? TrialEndUtc { get; private set; }

    /// <summary>High-water mark of time observed by this program; never moves backwards.</summary>
    public DateTime EffectiveNow { get; private set; }

    public bool ClockAnomaly { get; private set; }

    /// <summary>The stored activation key, or <c>null</c> when this install is not activated.</summary>
    public string? StoredKey
    {
        get
        {
            EnsureInitialized();
            return string.IsNullOrWhiteSpace(_record.LicenseKey) ? null : _record.LicenseKey;
        }
    }

    public LicenseStatus Status
    {
        get
        {
            EnsureInitialized();
            // A valid stored key takes precedence, so activation holds even when the clock was
            // wound back.
            if (StoredKeyIsValid())
            {
                return LicenseStatus.Activated;
            }
            if (ClockAnomaly)
            {
                return LicenseStatus.NotActivated;
            }
            // With TrialDays at 0, TrialEndUtc equals the start, and EffectiveNow is never before
            // it. So the only states reachable here are Activated and NotActivated.
            if (TrialEndUtc is not { } end || EffectiveNow < end)
            {
                return LicenseStatus.TrialActive;
            }
            return LicenseStatus.NotActivated;
        }
    }

    public bool ElementPickerEnabled => Status != LicenseStatus.NotActivated;

    /// <summary>Whole days left; <c>ceil</c> of the remaining span, matching "剩余 N 天".</summary>
    public int TrialDaysLeft
    {
        get
        {
            EnsureInitialized();
            if (TrialEndUtc is not { } end)
            {
                return 0;
            }
            var remaining = (end - EffectiveNow).TotalDays;
            // Partial days round up. For example, 2.1 days remaining shows 3, and any zero or
            // negative span shows 0.
            return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
        }
    }

    /// <summary>One-line status.</summary>
    public string StatusLine
    {
        get
        {
            return Status switch
            {
                LicenseStatus.Activated => "个人版 · 已激活",
                LicenseStatus.TrialActive => $"试用中 · 剩余 {TrialDaysLeft} 天",
                _ => HasTrial ? "试用已结束 · 元素拾取已锁定" : "未激活 · 元素拾取已锁定",
            };
        }
    }

    /// <summary>Second line, explaining exactly which features are gated and what to do.</summary>
    public string StatusDetail
    {
        get
        {
            return Status switch
            {
                LicenseStatus.Activated
                    => $"已激活（{_record.ActivatedUtc?.ToLocalTime():yyyy-MM-dd}）。本机永久可用，含 1 年更新。",
                LicenseStatus.TrialActive
                    => $"试用中，剩余 {TrialDaysLeft} 天。到期后窗口截图、去阴影、拖拽吸附都还能用，" +
                       "只锁「元素级拾取」——也就是悬停自动认出面板、Ctrl 下钻到控件这两项。",
                _ when !HasTrial
                    => "未激活。窗口截图、去阴影、拖拽吸附都可以正常使用；"
                       + "元素级拾取（悬停自动认出面板、Ctrl 下钻到控件）需要激活后解锁。",
                _ when ClockAnomaly
                    => "检测到系统时间被调早过，试用按已结束处理。把系统时间校回正确并重启即可恢复。",
                _
                    => $"试用已于 {TrialEndUtc?.ToLocalTime():yyyy-MM-dd} 结束。" +
                       "窗口截图、去阴影、拖拽吸附仍然可用；元素级拾取需要激活。",
            };
        }
    }

    /// <summary>Idempotent. Loads the record and anchors the trial clock.</summary>
    public void Initialize()
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            // The clock is read once, so the clamp, the anomaly check and the high-water mark all
            // use the same instant.
            var nowUtc = _clock();

            _record = _store.Load();

            // Resume from the stored start; a start in the future is clamped to now.
            var startUtc = _record.TrialStartUtc ?? nowUtc;
            // A stored start later than now would lengthen the trial, so it is pulled back to now.
            if (startUtc > nowUtc)
            {
                startUtc = nowUtc;
            }

            _record.TrialStartUtc = startUtc;
            TrialEndUtc = startUtc.AddDays(TrialDays);

            // Example: with last-seen 12:00 and a 30-minute tolerance, a clock reading of 11:20 is
            // an anomaly, while 11:45 is not.
            ClockAnomaly = _record.LastSeenUtc is { } previous && nowUtc < previous - ClockTolerance;
            if (ClockAnomaly)
            {
                Diagnostics.Log.Write($"LICENSE 时钟回拨：now={nowUtc:O} lastSeen={_record.LastSeenUtc:O}");
            }

            // EffectiveNow is the later of the stored last-seen and now, so it never moves
            // backwards across restarts.
            var effectiveNow = _record.LastSeenUtc is { } seen && seen > nowUtc ? seen : nowUtc;
            EffectiveNow = effectiveNow;
            _record.LastSeenUtc = EffectiveNow;
            _record.MachineId = MachineId;
            // This flag is set before Save and before the log line. Status and TrialDaysLeft call
            // EnsureInitialized, and without it they would re-enter Initialize.
            _initialized = true;

            // Persisting here is what anchors TrialStart on disk the first time anything asks.
            _store.Save(_record);

            Diagnostics.Log.Write(
                $"LICENSE status={Status} key={(string.IsNullOrEmpty(_record.LicenseKey) ? "-" : MaskKey(_record.LicenseKey))} " +
                $"trial={TrialDays}d trialStart={startUtc:O} trialEnd={TrialEndUtc:O} daysLeft={TrialDaysLeft} " +
                $"machine={MachineId}");
        }
    }

    /// <summary>
    /// Verifies a pasted key against this machine's accepted keys and, when it fails, explains
    /// whether it is a machine ID, another product's code, malformed, or for another machine.
    /// </summary>
    public ActivationReport Activate(string? input)
    {
        EnsureInitialized();
        var key = (input ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return new ActivationReport(ActivationOutcome.EmptyKey, "请先粘贴激活码。");
        }

        // A 32-char plain hex string is a machine ID, not key shape.
        if (key.Length == 32 && IsHex(key))
        {
            return new ActivationReport(
                ActivationOutcome.PastingMachineId,
                "这串是本机的【机器码】，不是激活码。机器码是发给我们换激活码的，不填在这里。");
        }

        if (_acceptedKeys.Contains(key))
        {
            var now = _clock();
            _record.LicenseKey = key;
            _record.ActivatedUtc = now;
            // ActivatedUtc records the raw clock, but LastSeenUtc keeps the high-water mark so
            // activation cannot lower it.
            _record.LastSeenUtc = now > EffectiveNow ? now : EffectiveNow;
            _store.Save(_record);
            Diagnostics.Log.Write("LICENSE 激活成功 key=" + MaskKey(key));
            Changed?.Invoke();
            return new ActivationReport(ActivationOutcome.Success, "已激活，感谢支持！元素级拾取已解锁。");
        }

        // Doesn't verify — a valid code for another product in the catalogue fails here too,
        // so tell the user which product it actually belongs to.
        var identified = ProductCatalog.Identify(key);
        // A code whose catalogue prefix is this product's own is not foreign. It falls through to
        // the format and machine checks.
        if (identified is { } foreign
            && !string.Equals(foreign.Prefix, LicenseGuard.ProductPrefix, StringComparison.OrdinalIgnoreCase))
        {
            Diagnostics.Log.Write("LICENSE 激活失败：别的软件的码 key=" + MaskKey(key) + " product=" + foreign.Product);
            return new ActivationReport(
                ActivationOutcome.ForeignProduct,
                "这是《" + foreign.Product + "》的激活码，界面尺 用不了。两边的码不能混用。",
                foreign.Product);
        }

        if (identified is null)
        {
            return new ActivationReport(
                ActivationOutcome.WrongFormat,
                $"激活码格式不对：应当是 {LicenseGuard.ProductPrefix} 开头、共 {LicenseGuard.ProductPrefix.Length + 16} 位。请确认没有少复制或多复制字符。");
        }

        // The digest is whatever follows the prefix. It must be exactly 16 hex characters to be a
        // well-formed code for this product.
        var digest = key[LicenseGuard.ProductPrefix.Length..];
        if (digest.Length != 16 || !IsHex(digest))
        {
            return new ActivationReport(
                ActivationOutcome.WrongFormat,
                $"激活码长度不对：{LicenseGuard.ProductPrefix} 后面应当是 16 位十六进制字符" +
                $"（当前 {digest.Length} 位）。");
        }

        Diagnostics.Log.Write("LICENSE 激活失败：非本机码 key=" + MaskKey(key) + " machine=" + MachineId);
        return new ActivationReport(
            ActivationOutcome.NotForThisMachine,
            "这个激活码不属于本机。请核对：机器码要与本窗口显示的完全一致。"
            + "换过主板、重装系统、或用过系统优化工具改过 MachineGuid，机器码都会变。");
    }

    /// <summary>Removes the stored activation key. The trial clock is left alone.</summary>
    public void ResetActivation()
    {
        EnsureInitialized();
        // TrialStartUtc and LastSeenUtc are kept, so clearing a key does not restart the trial or
        // reset the clock high-water mark.
        _record.LicenseKey = string.Empty;
        _record.ActivatedUtc = null;
        _store.Save(_record);
        Diagnostics.Log.Write("LICENSE 已清除本地激活码（试用起算时间保留）");
        Changed?.Invoke();
    }

    private bool StoredKeyIsValid()
    {
        // The stored key is trimmed the same way as typed input before lookup.
        var key = (_record.LicenseKey ?? string.Empty).Trim();
        return key.Length > 0 && _acceptedKeys.Contains(key);
    }

    private void EnsureInitialized()
    {
        if (!_initialized)
        {
            Initialize();
        }
    }

    private static bool IsHex(string text)
    {
        foreach (var c in text)
        {
            var hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }

        // An empty string is not hex, so the length check in Activate cannot pass on empty input.
        return text.Length > 0;
    }

    private static string MaskKey(string key)
    {
        // Only the first four characters are kept, which for "QSC-" codes is just the prefix. Keys
        // of four characters or fewer are fully masked.
        return key.Length > 4 ? key[..4] + "****" : "****";
    }

    /// <summary>Multi-line digest for the boot/diagnostics log.</summary>
    public string Describe()
    {
        EnsureInitialized();
        return string.Join(Environment.NewLine, new[]
        {
            $"试用期           : {(HasTrial ? $"{TrialDays} 天" : "0 天（不提供试用，装完即需激活）")}",
            $"状态            : {Status}",
            $"元素级拾取       : {(ElementPickerEnabled ? "可用" : "已锁定")}",
            $"托盘状态行       : {StatusLine}",
            $"机器码           : {MachineId}",
            $"激活码           : {StoredKey ?? "(未激活)"}",
            $"起算时刻         : {TrialStartUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}",
            $"窗口结束         : {TrialEndUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}",
            $"高水位线(now)    : {EffectiveNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}",
            $"剩余天数         : {TrialDaysLeft}",
            $"时钟回拨         : {(ClockAnomaly ? "是" : "否")}",
            $"落盘位置         : {_store.FilePath}",
        });
    }
}
