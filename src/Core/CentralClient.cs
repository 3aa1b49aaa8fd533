/*
 * Wraps the cloud service's HTTPS JSON API in typed async calls for login, registration, account,
 * plans, orders, wallet and subscription data. Every public call goes through SendAsync. It adds
 * an optional Bearer token, sends the body as JSON and parses the reply. It turns network
 * failures, timeouts and non-2xx statuses into CentralException. Lenient readers (Str, Long, Int,
 * ParseUser, ParseLogin) then copy fields into result objects. All calls share one HttpClient,
 * whose TLS handshakes go through PinCertificate: it records a SHA-256 fingerprint in Settings on
 * first use and compares against it afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VaLink.Core;

/// <summary>
/// 官方云端接入客户端。
/// 1) 访问官方云端账号/套餐/订单/钱包/订阅接口；
/// 2) 按本地保存的证书 SHA256 指纹校验；首次连接时只记录系统证书链与主机名均校验通过的证书。
/// </summary>
public sealed class CentralClient
{
    public const string Host = "central-server.example";
    public const int Port = 9443;
    public static readonly string BaseUrl = "https://" + Host + ":" + Port;

    // 云端证书 SHA256 指纹存于 Settings.CentralFingerprint。
    private readonly Settings _settings;
    /// <summary>
    /// Shared by all calls on this instance, together with its connection pool and certificate
    /// callback.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Serializes handshakes that read or write the stored fingerprint, so two concurrent first
    /// connections cannot both record a value.
    /// </summary>
    private readonly object _pinGate = new();

    public CentralClient(Settings settings)
    {
        _settings = settings;
        // Connections older than five minutes are replaced, and each new connection passes through
        // PinCertificate again.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = PinCertificate,
            },
        };
        // The 25-second limit covers the whole request. When it fires, HttpClient throws
        // TaskCanceledException, which SendAsync maps to the err_timeout message.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        _http.DefaultRequestHeaders.Add("User-Agent", "VaLink-Windows/1.0");
    }

    /// <summary>按已保存的证书 SHA256 指纹校验；未配置时只把系统信任且主机名相符的证书写入。</summary>
    private bool PinCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate? cert,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors errors)
    {
        // With no certificate there is nothing to hash, so the handshake is refused.
        if (cert == null) return false;
        // Hashes the DER bytes of the server's own certificate only; chain certificates are not
        // included.
        var fp = Fingerprint(cert.GetRawCertData());
        lock (_pinGate)
        {
            // First use: the certificate is recorded only when the platform reported no chain or
            // name errors. Once a value is stored, the fingerprint match alone decides.
            if (string.IsNullOrEmpty(_settings.CentralFingerprint))
            {
                if (errors != System.Net.Security.SslPolicyErrors.None) return false;
                _settings.CentralFingerprint = fp;
                _settings.Save();
                return true;
            }
            // The stored value is normalized on each check, so a hand-entered form like "ab:cd:…"
            // still matches the uppercase hex from Fingerprint.
            return Normalize(_settings.CentralFingerprint) == fp;
        }
    }

    /// <summary>
    /// Yields 64 uppercase hex characters without separators, the same form Normalize produces.
    /// </summary>
    public static string Fingerprint(byte[] der) => Convert.ToHexString(SHA256.HashData(der));

    public static string Normalize(string fp)
    {
        // Example: "a1-b2 c3:d4" becomes "A1B2C3D4". Trim only removes other whitespace, such as
        // tabs or newlines at the ends, because spaces are already gone.
        return fp.Replace(":", "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
    }

    // ────────────────────────── 接口 ──────────────────────────

    /// <summary>拉取验证码图（base64）。未启用时 Required 为 false。</summary>
    public async Task<CaptchaInfo> CaptchaAsync(CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "/api/v1/captcha", null, null, ct);
        // A missing or false "required" returns an empty id and no image. A non-boolean value
        // makes GetBoolean throw InvalidOperationException.
        if (!res.TryGetProperty("required", out var req) || !req.GetBoolean())
            return new CaptchaInfo(false, "", null);
        var id = res.TryGetProperty("id", out var jid) ? (jid.GetString() ?? "") : "";
        var b64 = res.TryGetProperty("image", out var jimg) ? (jimg.GetString() ?? "") : "";
        // Strips a data-URL prefix: "data:image/png;base64,XXXX" keeps only "XXXX". A bare base64
        // string has no comma and is left unchanged.
        var comma = b64.IndexOf(',');
        if (comma >= 0) b64 = b64[(comma + 1)..];
        byte[]? bytes = null;
        // Invalid base64 leaves bytes null while Required stays true, so callers can receive a
        // required captcha with no image.
        try { bytes = Convert.FromBase64String(b64); } catch { }
        return new CaptchaInfo(true, id, bytes);
    }

    /// <summary>账号密码登录（云端服务器账号）。</summary>
    public async Task<LoginResult> LoginAsync(string username, string password, string captchaId, string captchaCode, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "/api/v1/login", null, new
        {
            username,
            password,
            captcha_id = captchaId,
            captcha = captchaCode,
        }, ct);
        // ParseLogin reads "user" with GetProperty, so a reply without it throws
        // KeyNotFoundException.
        return ParseLogin(res);
    }

    /// <summary>注册并登录。</summary>
    public async Task<LoginResult> RegisterAsync(string username, string password, string captchaId, string captchaCode, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "/api/v1/register", null, new
        {
            username,
            password,
            captcha_id = captchaId,
            captcha = captchaCode,
        }, ct);
        // 注册接口未返回 token 时，退回登录。
        if (!res.TryGetProperty("token", out _))
            return await LoginAsync(username, password, captchaId, captchaCode, ct);
        return ParseLogin(res);
    }

    /// <summary>统一身份（UC）账号密码登录。</summary>
    public async Task<LoginResult> UcLoginAsync(string username, string password, string captchaId, string captchaCode, CancellationToken ct = default)
    {
        // Same request shape and parsing as LoginAsync, sent to the UC login endpoint.
        return ParseLogin(await SendAsync(HttpMethod.Post, "/api/v1/uc/login", null, new
        {
            username,
            password,
            captcha_id = captchaId,
            captcha = captchaCode,
        }, ct));
    }

    /// <summary>取当前账号（套餐/到期/流量）。</summary>
    public async Task<AccountSnapshot> MeAsync(string token, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "/api/v1/me", token, null, ct);
        // A reply without "user" throws KeyNotFoundException. Fields missing inside it become ""
        // or 0 through ParseUser.
        return ParseUser(res.GetProperty("user"));
    }

    /// <summary>退出登录：通知云端撤销会话。</summary>
    public async Task SendLogoutAsync(string token, CancellationToken ct = default)
    {
        // An empty or null token sends no request at all.
        if (string.IsNullOrEmpty(token)) return;
        // new { } serializes to "{}", so the POST always carries a body.
        await SendAsync(HttpMethod.Post, "/api/v1/logout", token, new { }, ct);
    }

    /// <summary>「忘记密码」：请求云端重置密码，失败原因由响应体 error 返回。</summary>
    public async Task ForgotPasswordAsync(string username, CancellationToken ct = default)
    {
        await SendAsync(HttpMethod.Post, "/api/v1/password/forgot", null, new { username }, ct);
    }

    /// <summary>修改账号密码（旧密码验证）。</summary>
    public async Task ChangePasswordAsync(string token, string oldPassword, string newPassword, CancellationToken ct = default)
    {
        // Completes with no value. A rejection arrives as CentralException carrying the status and
        // the body's error text.
        await SendAsync(HttpMethod.Post, "/api/v1/password", token, new { old_password = oldPassword, new_password = newPassword }, ct);
    }

    /// <summary>套餐列表（含价格）。</summary>
    public async Task<List<PlanInfo>> PlansAsync(CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "/api/v1/plans", null, null, ct);
        var list = new List<PlanInfo>();
        // "plans" and each entry's "id" are required and throw if absent. Other fields fall back
        // to "" or 0 through Str, Long and Int.
        foreach (var e in res.GetProperty("plans").EnumerateArray())
        {
            list.Add(new PlanInfo
            {
                Id = e.GetProperty("id").GetInt64(),
                Name = Str(e, "name"),
                NameEn = Str(e, "name_en"),
                DurationDays = Int(e, "duration_days"),
                DurationMinutes = Int(e, "duration_minutes"),
                IsTrial = e.TryGetProperty("is_trial", out var tr) && tr.GetBoolean(),
                TrafficBytes = Long(e, "traffic_bytes"),
                DailyTrafficBytes = Long(e, "daily_traffic_bytes"),
                PriceUSDCents = Long(e, "price_usd_cents"),
                PriceCents = Long(e, "price_cents"),
                // 未下发 enabled 时视为启用。
                Enabled = !e.TryGetProperty("enabled", out var en) || en.GetBoolean(),
            });
        }
        return list;
    }

    /// <summary>创建订单。</summary>
    public async Task<OrderInfo> CreateOrderAsync(string token, long planId, string deviceId = "", CancellationToken ct = default)
    {
        // deviceId defaults to "", which is still sent as device_id.
        var res = await SendAsync(HttpMethod.Post, "/api/v1/orders", token, new { plan_id = planId, device_id = deviceId }, ct);
        var o = res.GetProperty("order");
        return new OrderInfo
        {
            Id = o.GetProperty("id").GetInt64(),
            Status = Str(o, "status"),
            PlanName = Str(o, "plan_name"),
            AmountCents = Long(o, "amount_cents"),
        };
    }

    /// <summary>发起订单支付并获取支付地址。</summary>
    public async Task<string> PayOrderAsync(string token, long orderId, string method, bool subscribe, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"/api/v1/orders/{orderId}/pay", token, new
        {
            method,
            subscribe,
        }, ct);
        // Returns "" if the reply lacks a string pay_url.
        return Str(res, "pay_url");
    }

    /// <summary>余额支付激活套餐。
    /// 返回 paid：true 已激活，false 未支付。</summary>
    public async Task<bool> PayOrderWalletAsync(string token, long orderId, CancellationToken ct = default)
    {
        // Uses the same endpoint as PayOrderAsync but sends only method "wallet" and reads a
        // "paid" flag. A missing flag counts as unpaid.
        var res = await SendAsync(HttpMethod.Post, $"/api/v1/orders/{orderId}/pay", token, new { method = "wallet" }, ct);
        return res.TryGetProperty("paid", out var p) && p.GetBoolean();
    }

    /// <summary>主动刷新订单状态并同步账号。
    /// 返回项：status=订单状态；me=刷新后的账号。</summary>
    public async Task<(string Status, AccountSnapshot Me)> RefreshOrderAsync(string token, long orderId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"/api/v1/orders/{orderId}/refresh", token, new { }, ct);
        // Both parts are optional: a missing order gives status "", and a missing user gives a
        // default AccountSnapshot.
        var status = res.TryGetProperty("order", out var o) ? Str(o, "status") : "";
        var me = res.TryGetProperty("user", out var u) ? ParseUser(u) : new AccountSnapshot();
        return (status, me);
    }

    /// <summary>取订阅配置（文本）。</summary>
    public async Task<string> SubscriptionAsync(string token, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "/api/v1/subscription", token, null, ct);
        // Returns the "data" string as is, or "" if it is absent or not a string.
        return Str(res, "data");
    }

    // ────────────────────────── 统一身份（UC） ──────────────────────────

    /// <summary>UC 统一身份是否启用（出错时视为未启用）。</summary>
    public async Task<bool> UcEnabledAsync(CancellationToken ct = default)
    {
        // Catches every exception, including cancellation through ct, and reports false.
        try
        {
            var res = await SendAsync(HttpMethod.Get, "/api/v1/uc/status", null, null, ct);
            return res.TryGetProperty("enabled", out var e) && e.GetBoolean();
        }
        catch { return false; }
    }

    /// <summary>UC 统一身份签发方（出错时返回空串）。</summary>
    public async Task<string> UcIssuerAsync(CancellationToken ct = default)
    {
        try
        {
            // Makes its own request to the same status endpoint as UcEnabledAsync, so reading both
            // values costs two round trips.
            var res = await SendAsync(HttpMethod.Get, "/api/v1/uc/status", null, null, ct);
            return res.TryGetProperty("issuer", out var iss) ? (iss.GetString() ?? "") : "";
        }
        catch { return ""; }
    }

    /// <summary>以统一身份会话票据登录。</summary>
    public async Task<LoginResult> UcSessionAsync(string session, CancellationToken ct = default)
    {
        // The session ticket is sent without a bearer token. The reply is parsed exactly like a
        // password login.
        return ParseLogin(await SendAsync(HttpMethod.Post, "/api/v1/uc/session", null, new { session }, ct));
    }

    /// <summary>钱包余额。</summary>
    public async Task<WalletInfo> WalletBalanceAsync(string token, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "/api/v1/wallet/balance", token, null, ct);
        // A missing "available" reads as false, and a missing balance reads as 0.
        return new WalletInfo(
            res.TryGetProperty("available", out var avail) && avail.GetBoolean(),
            Long(res, "balance_cents"));
    }

    /// <summary>充值可用支付通道。旧云端无此接口时回退全开。</summary>
    public async Task<Dictionary<string, bool>> WalletChannelsAsync(CancellationToken ct = default)
    {
        // Fallback used when the server gives no channel list: all five channels enabled.
        var channels = new Dictionary<string, bool>
        {
            ["creem"] = true, ["alipay"] = true, ["wechat"] = true, ["paypal"] = true, ["usdt"] = true,
        };
        // Only status 404, or status 0 (SendAsync's code for network failure and timeout), keeps
        // the defaults. Other CentralExceptions propagate to the caller.
        try
        {
            var res = await SendAsync(HttpMethod.Get, "/api/v1/wallet/channels", null, null, ct);
            if (res.TryGetProperty("channels", out var obj) && obj.ValueKind == JsonValueKind.Object)
            {
                // Loops over a copied key list. Only these five names are read, and any other
                // channel in the reply is ignored. A non-boolean value throws.
                foreach (var k in channels.Keys.ToList())
                    if (obj.TryGetProperty(k, out var v)) channels[k] = v.GetBoolean();
            }
        }
        catch (CentralException ex) when (ex.Status == 404 || ex.Status == 0)
        {
            // 旧云端：无通道列表 → 保持全开。
        }
        return channels;
    }

    /// <summary>余额充值：返回订单号/支付地址/二维码及收款地址与金额。</summary>
    public async Task<TopupResult> WalletTopupAsync(string token, long amountCents, string channel, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "/api/v1/wallet/topup", token,
            new { amount_cents = amountCents, channel }, ct);
        // address and amount stay "" unless pay_params is an object. amount is read as a string,
        // separate from the numeric amount_cents.
        string address = "", amount = "";
        if (res.TryGetProperty("pay_params", out var pp) && pp.ValueKind == JsonValueKind.Object)
        {
            address = Str(pp, "address");
            amount = Str(pp, "amount");
        }
        return new TopupResult(
            Str(res, "order_no"), Long(res, "amount_cents"), Str(res, "channel"),
            Str(res, "pay_url"), Str(res, "qr_code"), address, amount);
    }

    /// <summary>查询充值订单状态。status=paid 即到账。</summary>
    public async Task<string> WalletTopupRefreshAsync(string token, string orderNo, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "/api/v1/wallet/topup-refresh", token,
            new { order_no = orderNo }, ct);
        return Str(res, "status");
    }

    // ────────────────────────── 解析/工具 ──────────────────────────

    private static LoginResult ParseLogin(JsonElement res) => new LoginResult(
        Str(res, "token"), Str(res, "share_key"), ParseUser(res.GetProperty("user")));

    /// <summary>
    /// Missing flags become false and missing numbers become 0, so an ExpiresAt or TrafficLimit of
    /// 0 cannot be told apart from an absent field.
    /// </summary>
    private static AccountSnapshot ParseUser(JsonElement u) => new()
    {
        Username = Str(u, "username"),
        Uuid = Str(u, "uuid"),
        ExpiresAt = Long(u, "expires_at"),
        TrafficLimit = Long(u, "traffic_limit"),
        TrafficUsed = Long(u, "traffic_used"),
        Allowed = u.TryGetProperty("allowed", out var a) && a.GetBoolean(),
        Reason = Str(u, "reason"),
        UcManaged = u.TryGetProperty("uc_managed", out var ucm) && ucm.GetBoolean(),
        TrialUsed = u.TryGetProperty("trial_used", out var tu) && tu.GetBoolean(),
    };

    /// <summary>
    /// A missing field, or one of a different JSON kind, yields "" here and 0 in Long and Int,
    /// instead of throwing.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    /// <summary>
    /// A number with a fraction, such as 1.5, or one outside the long range makes GetInt64 throw
    /// FormatException.
    /// </summary>
    private static long Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L;
    /// <summary>
    /// Same rule as Long, but values above 2147483647 already throw.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>发送请求并解析 JSON。</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        // The finally block disposes the request whether the send succeeds, fails or is turned
        // into CentralException.
        try
        {
            // A null or empty token means no Authorization header, as the anonymous endpoints
            // need.
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) req.Content = JsonContent.Create(body);
            HttpResponseMessage res;
            // ResponseContentRead buffers the whole body, so the 25-second limit covers reading it
            // too. A cancellation the caller requested through ct passes through unchanged.
            // Timeouts and HttpRequestException both become status 0.
            try { res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new CentralException(0, I18n.T("err_timeout")); }
            catch (HttpRequestException) { throw new CentralException(0, I18n.T("err_network")); }
            using (res)
            {
                var text = await res.Content.ReadAsStringAsync(ct);
                JsonElement doc;
                try
                {
                    // Blank bodies are parsed as "{}", so an empty 2xx reply gives an empty object
                    // rather than a parse failure.
                    using var parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                    // Cloning copies the root out of the document before it is disposed at the end
                    // of this block. Elements of a disposed document throw
                    // ObjectDisposedException.
                    doc = parsed.RootElement.Clone();
                }
                catch { doc = default; }
                // If parsing failed, doc is default (Undefined kind). A 2xx reply still returns
                // it, and a caller's TryGetProperty then throws InvalidOperationException.
                if (!res.IsSuccessStatusCode)
                {
                    // Example: 403 with {"error":"bad captcha"} throws CentralException(403, "bad
                    // captcha"). A 502 with an HTML page, or a JSON null error, gives "HTTP 502".
                    string msg = doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("error", out var er)
                        ? (er.GetString() ?? $"HTTP {(int)res.StatusCode}")
                        : $"HTTP {(int)res.StatusCode}";
                    throw new CentralException((int)res.StatusCode, msg);
                }
                return doc;
            }
        }
        finally { req.Dispose(); }
    }

    /// <summary>钱包余额。</summary>
    public sealed record WalletInfo(bool Available, long BalanceCents);

    /// <summary>余额充值结果。</summary>
    public sealed record TopupResult(string OrderNo, long AmountCents, string Channel,
        string PayUrl, string QrCode, string Address, string Amount);
}
