/*
 * Runs LicenseService over a LicenseStore that writes license.json in a temporary folder made for
 * each test and removed in Dispose. The service's clock delegate reads the mutable _now field, so
 * tests move time by changing _now between building services. A second service built on the same
 * file shows what the first one saved. The tests cover refusal reasons for bad keys, clock
 * rollback against ClockTolerance, persistence, recovery from an unreadable file and resetting an
 * activation.
 */
using QSnapCraft.Licensing;
using Xunit;

namespace QSnapCraft.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("qsnapcraft-license-").FullName;
    /// <summary>
    /// The lambda in NewService reads this field on each call, so changing it later moves the
    /// service's clock.
    /// </summary>
    private DateTime _now = new(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

    private LicenseService NewService() =>
        new(new LicenseStore(Path.Combine(_folder, "license.json"), @"Software\QSnapCraft.Tests"), () => _now);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FreshInstallIsNotActivatedWithThePickerLocked()
    {
        var service = NewService();

        Assert.Equal(LicenseStatus.NotActivated, service.Status);
        Assert.False(service.ElementPickerEnabled);
        Assert.Null(service.StoredKey);
        Assert.Equal("未激活 · 元素拾取已锁定", service.StatusLine);
        Assert.Contains("需要激活后解锁", service.StatusDetail);
        Assert.Contains(service.MachineId, service.Describe());
    }

    /// <summary>
    /// Whitespace gives EmptyKey, and a short key or a wrong prefix gives WrongFormat. A lowercase
    /// prefix with 16 hex digits gets past the format check and fails only on the machine.
    /// </summary>
    [Theory]
    [InlineData("   ", ActivationOutcome.EmptyKey)]
    [InlineData("QSC-12AB", ActivationOutcome.WrongFormat)]
    [InlineData("ABC-0123456789ABCDEF", ActivationOutcome.WrongFormat)]
    [InlineData("qsc-0123456789abcdef", ActivationOutcome.NotForThisMachine)]
    public void FailingKeysAreRefusedWithTheirReason(string key, ActivationOutcome expected)
    {
        var service = NewService();

        var report = service.Activate(key);

        Assert.Equal(expected, report.Outcome);
        Assert.False(report.Success);
        Assert.NotEmpty(report.Message);
        Assert.Equal(LicenseStatus.NotActivated, service.Status);
    }

    [Fact]
    public void PastedMachineIdIsToldApartFromAKey()
    {
        var service = NewService();

        // Spaces around the pasted machine id still let it be recognised as one.
        var report = service.Activate(" " + service.MachineId + " ");

        Assert.Equal(ActivationOutcome.PastingMachineId, report.Outcome);
        Assert.Contains("机器码", report.Message);
    }

    [Fact]
    public void ClockSetBackPastTheToleranceIsAnAnomaly()
    {
        // Initialize saves the current time to the file, for the next service to compare against.
        NewService().Initialize();

        // Moves the clock back one minute past the allowed rollback.
        _now -= LicenseService.ClockTolerance + TimeSpan.FromMinutes(1);
        var setBack = NewService();
        setBack.Initialize();

        Assert.True(setBack.ClockAnomaly);
        Assert.Equal(LicenseStatus.NotActivated, setBack.Status);
    }

    [Fact]
    public void ClockWithinTheToleranceIsNoAnomalyAndTimeNeverRunsBack()
    {
        NewService().Initialize();
        var lastSeen = _now;

        // One minute short of the tolerance gives no anomaly, and EffectiveNow stays at the last
        // saved time instead of the earlier clock.
        _now -= LicenseService.ClockTolerance - TimeSpan.FromMinutes(1);
        var service = NewService();
        service.Initialize();

        Assert.False(service.ClockAnomaly);
        Assert.Equal(lastSeen, service.EffectiveNow);
    }

    [Fact]
    public void RecordSurvivesANewServiceOnTheSameFile()
    {
        var first = NewService();
        first.Initialize();
        var trialStart = first.TrialStartUtc;

        // The second service is never initialized, yet it reads the saved trial start, and its
        // EffectiveNow follows the clock forward.
        _now += TimeSpan.FromDays(3);
        var second = NewService();

        Assert.Equal(trialStart, second.TrialStartUtc);
        Assert.Equal(_now, second.EffectiveNow);
    }

    [Fact]
    public void UnreadableFileStartsANewRecord()
    {
        // Broken JSON makes the service start a fresh record, with the trial starting now.
        File.WriteAllText(Path.Combine(_folder, "license.json"), "{ not json");

        var service = NewService();

        Assert.Equal(_now, service.TrialStartUtc);
        Assert.Equal(LicenseStatus.NotActivated, service.Status);
    }

    [Fact]
    public void ResetActivationClearsTheKeyAndKeepsTheTrialStart()
    {
        var path = Path.Combine(_folder, "license.json");
        var store = new LicenseStore(path, @"Software\QSnapCraft.Tests");
        // Seeds an activated record through the store directly, bypassing Activate.
        store.Save(new LicenseRecord { LicenseKey = "QSC-0123456789ABCDEF", ActivatedUtc = _now, TrialStartUtc = _now });
        var service = NewService();
        var changed = 0;
        service.Changed += () => changed++;

        service.ResetActivation();

        var saved = store.Load();
        // The saved key becomes an empty string while StoredKey reports null, and Changed fires
        // exactly once.
        Assert.Equal(string.Empty, saved.LicenseKey);
        Assert.Null(saved.ActivatedUtc);
        Assert.Equal(_now, saved.TrialStartUtc);
        Assert.Null(service.StoredKey);
        Assert.Equal(1, changed);
    }
}
