/*
 * Starts PayServerApp in process on port 0 with a configured price of 19.9, then drives
 * PurchaseService through plan lookup, order creation and order queries. A separate HttpClient
 * posts to the server's order state endpoint to turn an order paid or closed, and PurchaseService
 * sees the change on its next query. Other tests check the exact messages for refused orders and
 * for an address where nothing listens. One more checks PendingOrderStore's save, load and clear
 * cycle.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using QSnapCraft.Licensing;
using QSnapCraft.Stubs.PayServer;
using Xunit;

namespace QSnapCraft.Tests;

/// <summary>
/// PurchaseService against the pay stand-in on a loopback port this test run starts. The tests
/// share QSNAPCRAFT_PAY_API, so they stay in this one class and run one after another.
/// </summary>
public sealed class PurchaseServiceTests : IAsyncLifetime
{
    /// <summary>
    /// This is 32 hex characters, a machine code the server accepts, unlike "not-a-machine-id".
    /// </summary>
    private const string MachineCode = "0123456789ABCDEF0123456789ABCDEF";

    /// <summary>
    /// Built before InitializeAsync sets QSNAPCRAFT_PAY_API, yet its calls reach the server, so it
    /// looks the address up after construction. The unreachable-server test relies on the same
    /// behaviour.
    /// </summary>
    private readonly PurchaseService _purchase = new();
    private readonly HttpClient _tester = new();
    private WebApplication? _server;
    private string _baseUrl = string.Empty;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The price override gives the 19.9 the tests expect,
        // and the Warning level keeps request logs quiet.
        _server = PayServerApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--Plan:Price", "19.9", "--Logging:LogLevel:Default", "Warning" });
        await _server.StartAsync();
        // Read after StartAsync, so it holds the port actually bound rather than 0.
        _baseUrl = _server.Urls.Single();
        Environment.SetEnvironmentVariable("QSNAPCRAFT_PAY_API", _baseUrl + "/");
    }

    public async Task DisposeAsync()
    {
        // Cleared so the address does not outlive the server. xUnit runs InitializeAsync first, so
        // _server is set by the time this runs.
        Environment.SetEnvironmentVariable("QSNAPCRAFT_PAY_API", null);
        _tester.Dispose();
        await _server!.DisposeAsync();
    }

    [Fact]
    public async Task PlanLoadsWithItsPrice()
    {
        var result = await _purchase.GetPlanAsync(PurchaseService.PlanId, CancellationToken.None);

        Assert.True(result.Ok, result.Error);
        Assert.Equal(PurchaseService.PlanId, result.Value.Id);
        Assert.Equal(19.9m, result.Value.Price);
    }

    [Fact]
    public async Task UnknownPlanIsAFailureNotAnEmptyPlan()
    {
        var result = await _purchase.GetPlanAsync("other", CancellationToken.None);

        Assert.False(result.Ok);
        Assert.Contains("没有这个套餐", result.Error);
    }

    [Fact]
    public async Task PaidOrderBringsItsKeyAndAKeyForAnotherMachineIsRefused()
    {
        var placed = await _purchase.CreateOrderAsync(PurchaseService.PlanId, MachineCode, CancellationToken.None);
        Assert.True(placed.Ok, placed.Error);
        var order = placed.Value;
        Assert.Equal(19.9m, order.Amount);
        // These are the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, order.QrPng.Take(4));
        // The order is expected to expire about 30 minutes after creation, with a minute's slack
        // each way.
        Assert.InRange(order.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(29), DateTimeOffset.UtcNow.AddMinutes(31));

        var pending = await _purchase.QueryOrderAsync(order.OutTradeNo, CancellationToken.None);
        Assert.Equal(OrderState.Pending, pending.Value.State);
        Assert.Null(pending.Value.LicenseKey);

        // Marks the order paid with a key on the server side, which the next QueryOrderAsync must
        // report.
        var set = await _tester.PostAsJsonAsync(
            $"{_baseUrl}/api/orders/{order.OutTradeNo}/state",
            new { status = "PAID", licenseKey = "QSC-0123456789ABCDEF" });
        set.EnsureSuccessStatusCode();
        var paid = await _purchase.QueryOrderAsync(order.OutTradeNo, CancellationToken.None);
        Assert.Equal(OrderState.Paid, paid.Value.State);
        Assert.Equal("QSC-0123456789ABCDEF", paid.Value.LicenseKey);

        // As ActivationWindow.OnPaid does with the key the order brought.
        var folder = Directory.CreateTempSubdirectory("qsnapcraft-paid-").FullName;
        try
        {
            // Uses a real clock and its own temporary folder, removed in finally.
            var service = new LicenseService(
                new LicenseStore(Path.Combine(folder, "license.json"), @"Software\QSnapCraft.Tests"),
                () => DateTime.UtcNow);
            var report = service.Activate(paid.Value.LicenseKey);
            // The paid key is still checked against this machine and refused here, leaving the
            // service NotActivated.
            Assert.Equal(ActivationOutcome.NotForThisMachine, report.Outcome);
            Assert.Equal(LicenseStatus.NotActivated, service.Status);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task ClosedOrderAndUnknownOrderAreReadAsSuch()
    {
        var order = (await _purchase.CreateOrderAsync(PurchaseService.PlanId, MachineCode, CancellationToken.None)).Value;
        (await _tester.PostAsJsonAsync($"{_baseUrl}/api/orders/{order.OutTradeNo}/state", new { status = "CLOSED" }))
            .EnsureSuccessStatusCode();

        var closed = await _purchase.QueryOrderAsync(order.OutTradeNo, CancellationToken.None);
        // An order number the server never issued fails with an error naming 404, rather than
        // returning an empty order.
        var unknown = await _purchase.QueryOrderAsync("no-such-order", CancellationToken.None);

        Assert.Equal(OrderState.Closed, closed.Value.State);
        Assert.False(unknown.Ok);
        Assert.Contains("404", unknown.Error);
    }

    [Fact]
    public async Task RefusedOrdersGiveTheirMessages()
    {
        // A malformed machine code, an unknown plan and a blank machine code are each refused with
        // their own message, asserted word for word.
        var invalid = await _purchase.CreateOrderAsync(PurchaseService.PlanId, "not-a-machine-id", CancellationToken.None);
        var unknownPlan = await _purchase.CreateOrderAsync("other", MachineCode, CancellationToken.None);
        var blank = await _purchase.CreateOrderAsync(PurchaseService.PlanId, "  ", CancellationToken.None);

        Assert.Equal("本机机器码格式不对，无法自动下单。请把机器码发给我们换码。", invalid.Error);
        Assert.Equal("支付服务上没有这个套餐，请直接联系我们。", unknownPlan.Error);
        Assert.Equal("本机机器码读取失败，无法自动下单。请把机器码发给我们换码。", blank.Error);
    }

    [Fact]
    public async Task ServerThatIsNotThereGivesTheConnectionMessage()
    {
        // Binding port 0 and stopping at once yields a local port with nothing listening, so the
        // request cannot connect. DisposeAsync clears the variable set here.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("QSNAPCRAFT_PAY_API", $"http://127.0.0.1:{port}");

        var result = await _purchase.GetPlanAsync(PurchaseService.PlanId, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.StartsWith("连不上支付服务", result.Error);
    }

    [Fact]
    public void PendingOrderNumberLoadsBackUntilCleared()
    {
        // PendingOrderStore is static and not kept in a test folder, so any number already stored
        // is read first and written back in finally. When there was none, Clear has already left
        // it empty.
        var before = PendingOrderStore.Load();
        try
        {
            PendingOrderStore.Save("20261213000000000042");
            Assert.Equal("20261213000000000042", PendingOrderStore.Load());

            PendingOrderStore.Clear();
            Assert.Null(PendingOrderStore.Load());
        }
        finally
        {
            if (before is not null)
            {
                PendingOrderStore.Save(before);
            }
        }
    }
}
