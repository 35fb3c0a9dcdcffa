/*
 * Runs the scan-to-pay purchase against an HTTP payment service. It fetches a plan's name and
 * price, creates an order tied to the machine code, decodes the order's QR image from a data URL,
 * and reports an order's state and licence key on each query. Repeated querying is left to the
 * caller, and PollInterval is exposed as its cadence. Public methods return an ApiResult instead
 * of throwing: HTTP errors, unreadable JSON and exceptions all become a user-facing message, with
 * details written to Log. All instances share one static HttpClient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QSnapCraft.Diagnostics;

namespace QSnapCraft.Licensing;

/// <summary>
/// 扫码购买服务。
/// <para>
/// 用本机机器码 POST 到 <c>/api/orders</c> 下单 → 服务端返回二维码 → GET <c>/api/orders/{no}</c>
/// 查询订单状态 → 已支付时取回激活码。
/// </para>
/// </summary>
public sealed class PurchaseService {
    /// <summary>套餐契约键。</summary>
    public const string PlanId = "qsc";

    /// <summary>支付服务根地址。<c>QSNAPCRAFT_PAY_API</c> 环境变量可覆盖（测试本地服务）。</summary>
    public static string ApiBase {
        // Read on every access, so a changed variable applies to the next request. The trailing
        // slash is trimmed so appending "/api/..." never yields a double slash.
        get {
            var overridden = System.Environment.GetEnvironmentVariable("QSNAPCRAFT_PAY_API");
            return string.IsNullOrWhiteSpace(overridden) ? "https://pay.example" : overridden.TrimEnd('/');
        }
    }

    /// <summary>
    /// TryAddWithoutValidation adds the header without format checks, so an unusual version string
    /// cannot make it throw.
    /// </summary>
    private static HttpClient CreateClient() {
        var client = new HttpClient { Timeout = RequestTimeout };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"QSnapCraft/{typeof(PurchaseService).Assembly.GetName().Version}");
        return client;
    }

    /// <summary>下单 / 查单的单次请求超时：15 s。</summary>
    private static readonly System.TimeSpan RequestTimeout = System.TimeSpan.FromSeconds(15);

    /// <summary>
    /// Static initializers run in textual order, so RequestTimeout is already set here. Moved above
    /// it, the client would get TimeSpan.Zero, which HttpClient rejects.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>轮询节拍：3 秒。</summary>
    public static readonly System.TimeSpan PollInterval = System.TimeSpan.FromSeconds(3);

    /// <summary>
    /// Used both to deserialize responses and to serialize the order request. Case-insensitive
    /// matching also accepts fields whose casing differs from the JsonPropertyName values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>从服务端取套餐的名称与价格。</summary>
    public async Task<ApiResult<PlanInfo>> GetPlanAsync(string planId, CancellationToken ct) {
        try {
            // The body is read before the status check, so failed responses can also be logged and
            // classified.
            using var http = await Http.GetAsync(ApiBase + "/api/plans", ct).ConfigureAwait(false);
            var body = await http.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!http.IsSuccessStatusCode) {
                return ApiResult<PlanInfo>.Fail(DescribeHttpFailure(http.StatusCode, body));
            }

            var parsed = Deserialize<PlansResponse>(body);
            // Plan ids match case-insensitively. A missing list, an unparsable body or no matching
            // id all lead to the "no such plan" message.
            var raw = parsed?.Plans?.FirstOrDefault(p =>
                string.Equals(p.Id, planId, System.StringComparison.OrdinalIgnoreCase));
            if (raw is null) {
                Log.Write($"PAY 套餐列表里没有 {planId}");
                return ApiResult<PlanInfo>.Fail("支付服务上没有这个套餐，请稍后再试或直接联系我们。");
            }
            // A missing id or name falls back to planId. A missing price deserializes as 0.
            return ApiResult<PlanInfo>.Succeed(new PlanInfo(raw.Id ?? planId, raw.Name ?? planId, raw.Price));
        }
        catch (System.Exception ex) {
            // Cancelling ct and the 15 s timeout both surface as TaskCanceledException, so both
            // get the timeout message.
            return ApiResult<PlanInfo>.Fail(DescribeException(ex));
        }
    }

    /// <summary>用本机机器码自动下单。成功返回 <see cref="PurchaseOrder"/>，其中带二维码 PNG 字节。</summary>
    public async Task<ApiResult<PurchaseOrder>> CreateOrderAsync(string planId, string machineCode, CancellationToken ct) {
        // A blank machine code fails here, before any network call.
        if (string.IsNullOrWhiteSpace(machineCode)) {
            return ApiResult<PurchaseOrder>.Fail("本机机器码读取失败，无法自动下单。请把机器码发给我们换码。");
        }
        try {
            // The machine code is sent twice: as device and inside remark as "machine=<code>".
            var request = new CreateOrderRequest {
                PlanId = planId,
                Device = machineCode,
                Remark = $"machine={machineCode}"
            };
            // Serializes the request with JsonOptions, so the body fields are planId, device and
            // remark.
            using var http = await Http.PostAsJsonAsync(ApiBase + "/api/orders", request, JsonOptions, ct).ConfigureAwait(false);
            var body = await http.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!http.IsSuccessStatusCode) {
                Log.Write($"PAY 下单失败 HTTP {(int)http.StatusCode} {Trim(body)}");
                return ApiResult<PurchaseOrder>.Fail(DescribeOrderFailure(body, http.StatusCode));
            }
            var parsed = Deserialize<OrderResponse>(body);
            // The call succeeds only when ok is true and an order number is present. Anything
            // else, including a body that is not JSON, gives the generic message.
            if (parsed is null || !parsed.Ok || string.IsNullOrEmpty(parsed.OutTradeNo)) {
                Log.Write($"PAY 下单响应不可识别：{Trim(body)}");
                return ApiResult<PurchaseOrder>.Fail("支付服务的响应看不懂，请稍后再试或直接联系我们。");
            }
            // The order is reported as failed when the QR image cannot be decoded, even though the
            // server returned a valid order.
            var pngBytes = TryDecodePngDataUrl(parsed.QrDataUrl);
            if (pngBytes is null) {
                Log.Write("PAY 二维码数据解码失败");
                return ApiResult<PurchaseOrder>.Fail("二维码生成失败，请稍后再试或直接联系我们。");
            }
            Log.Write($"PAY 已下单 {parsed.OutTradeNo} ¥{parsed.Amount} device={machineCode}");
            // A missing plan name falls back to a fixed display name. ExpiresAt stays null when
            // the server omits it.
            return ApiResult<PurchaseOrder>.Succeed(new PurchaseOrder(
                parsed.OutTradeNo,
                parsed.PlanName ?? "界面尺 个人版",
                parsed.Amount,
                pngBytes,
                parsed.ExpiresAt));
        }
        catch (System.Exception ex) {
            return ApiResult<PurchaseOrder>.Fail(DescribeException(ex));
        }
    }

    /// <summary>查订单状态与激活码。</summary>
    public async Task<ApiResult<OrderQuery>> QueryOrderAsync(string outTradeNo, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(outTradeNo)) {
            return ApiResult<OrderQuery>.Fail("订单号为空。");
        }
        try {
            // Escaping keeps the order number a single path segment; for example, "A B" becomes
            // "A%20B".
            var url = ApiBase + "/api/orders/" + System.Uri.EscapeDataString(outTradeNo);
            using var http = await Http.GetAsync(url, ct).ConfigureAwait(false);
            var body = await http.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!http.IsSuccessStatusCode) {
                return ApiResult<OrderQuery>.Fail(DescribeHttpFailure(http.StatusCode, body));
            }
            var parsed = Deserialize<QueryResponse>(body);
            if (parsed is null) {
                return ApiResult<OrderQuery>.Fail("支付服务的响应看不懂。");
            }
            // Succeeds for any parsable body, even when the status is unrecognized. LicenseKey is
            // whatever the server sent, and may be null.
            return ApiResult<OrderQuery>.Succeed(new OrderQuery(ParseState(parsed.Status), parsed.LicenseKey));
        }
        catch (System.Exception ex) {
            return ApiResult<OrderQuery>.Fail(DescribeException(ex));
        }
    }

    /// <summary>
    /// Case-sensitive exact match, so "paid" or a missing status maps to Unknown.
    /// </summary>
    private static OrderState ParseState(string? raw) => raw switch {
        "PAID" => OrderState.Paid,
        "PENDING" => OrderState.Pending,
        "CLOSED" => OrderState.Closed,
        "FAILED" => OrderState.Failed,
        _ => OrderState.Unknown
    };

    /// <summary>
    /// Only JsonException is caught and turned into null, which covers an empty or malformed body.
    /// A body of "null" also yields null.
    /// </summary>
    private static T? Deserialize<T>(string body) where T : class {
        try {
            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (JsonException ex) {
            Log.Write($"PAY 响应不是合法 JSON：{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns null for null or empty input, for input with no "data:" prefix or no comma, and for
    /// invalid Base64.
    /// </summary>
    internal static byte[]? TryDecodePngDataUrl(string? dataUrl) {
        if (string.IsNullOrEmpty(dataUrl)) return null;
        var comma = dataUrl.IndexOf(',');
        // The media type and any ";base64" marker are not checked; only the "data:" prefix and a
        // comma are required.
        if (comma < 0 || !dataUrl.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)) return null;
        // Everything after the first comma is treated as Base64, so "data:x,AAEC" decodes to the
        // bytes 0, 1 and 2.
        var b64 = dataUrl[(comma + 1)..];
        try {
            return System.Convert.FromBase64String(b64);
        }
        catch (System.FormatException) {
            return null;
        }
    }

    /// <summary>
    /// Logs the exception type and message, then maps timeouts and connection errors to their own
    /// texts. Every message points the user to the manual machine-code route.
    /// </summary>
    private static string DescribeException(System.Exception ex) {
        Log.Write($"PAY 请求异常：{ex.GetType().Name} {ex.Message}");
        return ex switch {
            TaskCanceledException => "连接支付服务超时。可以改用下面的手动方式：把机器码发给我们换激活码。",
            HttpRequestException => "连不上支付服务（网络或代理问题）。可以改用下面的手动方式：把机器码发给我们换激活码。",
            _ => "购买流程出了点问题。可以改用下面的手动方式：把机器码发给我们换激活码。"
        };
    }

    private static string DescribeHttpFailure(HttpStatusCode status, string body) {
        // HTTP 503 is treated as the payment side not being configured. Any other status is
        // reported with its number.
        if (status == HttpStatusCode.ServiceUnavailable) {
            Log.Write($"PAY 支付服务未配置：{Trim(body)}");
            return "扫码支付暂时不可用（服务端未配置好）。可以改用下面的手动方式：把机器码发给我们换激活码。";
        }
        Log.Write($"PAY HTTP {(int)status} {Trim(body)}");
        return $"支付服务返回异常（{(int)status}）。可以改用下面的手动方式：把机器码发给我们换激活码。";
    }

    /// <summary>
    /// HTTP 503 takes the generic path first. Otherwise the JSON error code picks a specific
    /// message, and an unknown or unreadable code falls back to DescribeHttpFailure.
    /// </summary>
    private static string DescribeOrderFailure(string body, HttpStatusCode status) {
        if (status == HttpStatusCode.ServiceUnavailable) {
            return DescribeHttpFailure(status, body);
        }
        var parsed = Deserialize<ErrorResponse>(body);
        return parsed?.Error switch {
            "INVALID_DEVICE" => "本机机器码格式不对，无法自动下单。请把机器码发给我们换码。",
            "DEVICE_REQUIRED" => "没有读到本机机器码，无法自动下单。请把机器码发给我们换码。",
            "UNKNOWN_PLAN" => "支付服务上没有这个套餐，请直接联系我们。",
            _ => DescribeHttpFailure(status, body)
        };
    }

    /// <summary>
    /// Caps log text at 200 characters; a 250-character body keeps its first 200 followed by "…".
    /// </summary>
    private static string Trim(string text) => text.Length > 200 ? text[..200] + "…" : text;

    private sealed class PlansResponse {
        [JsonPropertyName("plans")]
        public List<PlanDto>? Plans { get; set; }
    }

    private sealed class PlanDto {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Non-nullable, so a plan without "price" deserializes with 0.
        /// </summary>
        [JsonPropertyName("price")]
        public decimal Price { get; set; }
    }

    private sealed class CreateOrderRequest {
        [JsonPropertyName("planId")]
        public string PlanId { get; set; } = string.Empty;

        [JsonPropertyName("device")]
        public string Device { get; set; } = string.Empty;

        [JsonPropertyName("remark")]
        public string? Remark { get; set; }
    }

    private sealed class OrderResponse {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("outTradeNo")]
        public string? OutTradeNo { get; set; }

        [JsonPropertyName("planName")]
        public string? PlanName { get; set; }

        [JsonPropertyName("amount")]
        public decimal Amount { get; set; }

        [JsonPropertyName("qrDataUrl")]
        public string? QrDataUrl { get; set; }

        /// <summary>
        /// A value that cannot be read as a date makes the whole response fail to deserialize, so
        /// CreateOrderAsync reports an unreadable response.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public System.DateTimeOffset? ExpiresAt { get; set; }
    }

    private sealed class QueryResponse {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("licenseKey")]
        public string? LicenseKey { get; set; }
    }

    private sealed class ErrorResponse {
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
