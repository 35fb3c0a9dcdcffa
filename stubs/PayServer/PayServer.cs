// Stand-in for the pay service that PurchaseService calls (QSNAPCRAFT_PAY_API): a plain billing
// stand-in for trying and testing the QR purchase, not a payment host. It serves the plan, takes
// orders with a QR code and answers their state. It answers unpaid: an order stays PENDING until
// a tester's or a test's own call to POST /api/orders/{no}/state changes it, and the key is
// whatever that call brings; it makes no key and checks none.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using QRCoder;

namespace QSnapCraft.Stubs.PayServer;

public static class PayServerApp
{
    /// <summary>The plan key PurchaseService.PlanId asks for.</summary>
    public const string PlanId = "qsc";

    private static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(30);
    private static readonly string[] States = { "PENDING", "PAID", "CLOSED", "FAILED" };

    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>The configured app; options Plan:Name and Plan:Price set the plan.</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var planName = app.Configuration["Plan:Name"] ?? "界面尺 个人版";
        var price = decimal.Parse(app.Configuration["Plan:Price"] ?? "29", CultureInfo.InvariantCulture);
        var orders = new ConcurrentDictionary<string, Order>();
        var sequence = 0;

        app.MapGet("/api/plans", () => new { plans = new[] { new { id = PlanId, name = planName, price } } });

        app.MapPost("/api/orders", (HttpRequest request, CreateOrderRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Device))
            {
                return Error("DEVICE_REQUIRED");
            }

            // LicenseGuard's machine ID: an MD5 in 32 hex characters.
            if (!Regex.IsMatch(body.Device, "^[0-9A-Fa-f]{32}$"))
            {
                return Error("INVALID_DEVICE");
            }

            if (!string.Equals(body.PlanId, PlanId, StringComparison.OrdinalIgnoreCase))
            {
                return Error("UNKNOWN_PLAN");
            }

            var outTradeNo = $"{DateTime.UtcNow:yyyyMMddHHmmss}{Interlocked.Increment(ref sequence):D6}";
            var order = new Order { ExpiresAt = DateTimeOffset.UtcNow + OrderLifetime };
            orders[outTradeNo] = order;
            var payLink = $"{request.Scheme}://{request.Host}/api/orders/{outTradeNo}";
            var png = PngByteQRCodeHelper.GetQRCode(payLink, QRCodeGenerator.ECCLevel.M, 8);
            return Results.Ok(new
            {
                ok = true,
                outTradeNo,
                planName,
                amount = price,
                qrDataUrl = "data:image/png;base64," + Convert.ToBase64String(png),
                expiresAt = order.ExpiresAt,
            });
        });

        app.MapGet("/api/orders/{no}", (string no) =>
        {
            if (!orders.TryGetValue(no, out var order))
            {
                return Results.NotFound(new { error = "UNKNOWN_ORDER" });
            }

            var status = order.Status == "PENDING" && DateTimeOffset.UtcNow >= order.ExpiresAt ? "CLOSED" : order.Status;
            return Results.Ok(new { status, licenseKey = order.LicenseKey });
        });

        app.MapPost("/api/orders/{no}/state", (string no, SetStateRequest body) =>
        {
            if (!orders.TryGetValue(no, out var order))
            {
                return Results.NotFound(new { error = "UNKNOWN_ORDER" });
            }

            if (!States.Contains(body.Status))
            {
                return Error("UNKNOWN_STATUS");
            }

            order.Status = body.Status!;
            order.LicenseKey = body.LicenseKey;
            return Results.Ok(new { ok = true });
        });

        return app;
    }

    private static IResult Error(string code) => Results.BadRequest(new { error = code });

    private sealed class Order
    {
        public string Status { get; set; } = "PENDING";
        public string? LicenseKey { get; set; }
        public DateTimeOffset ExpiresAt { get; init; }
    }

    private sealed record CreateOrderRequest(string? PlanId, string? Device, string? Remark);

    private sealed record SetStateRequest(string? Status, string? LicenseKey);
}
