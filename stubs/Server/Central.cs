// Stand-in for the central server's API (shared/central-api.md): sign-in, account, plans,
// orders, wallet and the subscription. No payment happens here: orders and top-ups stay
// unpaid until the test call on the identity port (Identity.cs) pays them.
using System.Text;
using System.Text.Json;

namespace StubServer;

public static class Central
{
    public sealed record Options(bool Captcha, string[] Channels, string Issuer, int[] NodePorts, string NodePin);

    public static void Map(WebApplication app, Store store, Options o)
    {
        IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);
        object LoginAnswer(Account a) => new { token = store.Login(a), share_key = a.Uuid, user = a.Json };

        // Runs a handler under the store's lock, for the account of the Bearer token.
        Func<HttpContext, Task<IResult>> Authed(Func<Account, JsonElement, HttpContext, IResult> handler) => async ctx =>
        {
            var body = await Body(ctx);
            var auth = ctx.Request.Headers.Authorization.ToString();
            lock (store)
            {
                if (!auth.StartsWith("Bearer ") || !store.Tokens.TryGetValue(auth[7..], out var account))
                    return Error("Unauthorized", 401);
                return handler(account, body, ctx);
            }
        };
        Func<HttpContext, Task<IResult>> Open(Func<JsonElement, IResult> handler) => async ctx =>
        {
            var body = await Body(ctx);
            lock (store) return handler(body);
        };
        bool CaptchaOk(JsonElement b) =>
            !o.Captcha || (store.Captchas.Remove(Str(b, "captcha_id"), out var code) && code == Str(b, "captcha"));

        app.MapGet("/api/v1/captcha", Open(_ =>
        {
            if (!o.Captcha) return Results.Json(new { required = false });
            var id = Store.NewId(8);
            var code = store.Captchas[id] = Captcha.NewCode();
            return Results.Json(new { required = true, id, image = "data:image/bmp;base64," + Convert.ToBase64String(Captcha.Bitmap(code)) });
        }));

        app.MapPost("/api/v1/register", Open(b =>
        {
            if (!CaptchaOk(b)) return Error("Wrong or expired code");
            var name = Str(b, "username").Trim();
            var password = Str(b, "password");
            if (name.Length == 0 || password.Length < 6) return Error("Username required, password of six or more");
            if (store.Accounts.ContainsKey(name)) return Error("This account name is taken");
            var account = store.Accounts[name] = new Account { Name = name, Password = password };
            return Results.Json(LoginAnswer(account));
        }));

        IResult PasswordLogin(JsonElement b, bool unified)
        {
            if (!CaptchaOk(b)) return Error("Wrong or expired code");
            if (!store.Accounts.TryGetValue(Str(b, "username").Trim(), out var a) || a.Unified != unified || a.Password != Str(b, "password"))
                return Error("Wrong account or password", 401);
            return Results.Json(LoginAnswer(a));
        }
        app.MapPost("/api/v1/login", Open(b => PasswordLogin(b, false)));
        app.MapPost("/api/v1/uc/login", Open(b => PasswordLogin(b, true)));
        app.MapGet("/api/v1/uc/status", () => Results.Json(new { enabled = true, issuer = o.Issuer }));
        app.MapPost("/api/v1/uc/session", Open(b =>
            store.UcSessions.TryGetValue(Str(b, "session"), out var a)
                ? Results.Json(LoginAnswer(a))
                : Error("Invalid or expired session", 401)));

        app.MapGet("/api/v1/me", Authed((a, _, _) => Results.Json(new { user = a.Json })));
        app.MapPost("/api/v1/logout", Authed((_, _, ctx) =>
        {
            store.Tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Results.Json(new { ok = true });
        }));
        app.MapPost("/api/v1/password/forgot", Open(b =>
        {
            var name = Str(b, "username").Trim();
            if (!store.Accounts.ContainsKey(name)) return Error("No such account", 404);
            store.ResetRequests.Add(name);
            return Results.Json(new { ok = true });
        }));
        app.MapPost("/api/v1/password", Authed((a, b, _) =>
        {
            if (a.Unified) return Error("Managed by the user centre");
            if (a.Password != Str(b, "old_password")) return Error("The current password is wrong");
            if (Str(b, "new_password").Length < 6) return Error("Password must be at least 6 characters");
            a.Password = Str(b, "new_password");
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/v1/plans", () => Results.Json(new
        {
            plans = store.Plans.Select(p => new
            {
                id = p.Id, name = p.Name, name_en = p.NameEn, duration_days = p.Days, duration_minutes = p.Minutes,
                is_trial = p.Trial, traffic_bytes = p.Traffic, daily_traffic_bytes = p.Daily,
                price_usd_cents = p.PriceUsdCents, price_cents = p.PriceCents, enabled = true,
            }),
        }));
        app.MapPost("/api/v1/orders", Authed((a, b, _) =>
        {
            var plan = store.Plans.FirstOrDefault(p => p.Id == Long(b, "plan_id"));
            if (plan == null) return Error("No such plan", 404);
            if (plan.Trial && a.TrialUsed) return Error("The free trial has already been used");
            var order = store.Orders[store.Orders.Count + 1] = new Order { Id = store.Orders.Count + 1, Owner = a, Plan = plan };
            if (plan.Trial) store.Activate(order);
            Console.WriteLine($"stub: order {order.Id} of {a.Name} for {plan.NameEn}, {order.Status}");
            return Results.Json(new { order = order.Json });
        }));
        app.MapPost("/api/v1/orders/{id:long}/pay", Authed((a, b, ctx) =>
        {
            if (!store.Orders.TryGetValue(long.Parse((string)ctx.Request.RouteValues["id"]!), out var order) || order.Owner != a)
                return Error("No such order", 404);
            if (order.Status == "paid") return Error("The order is already paid");
            if (Str(b, "method") != "wallet")
                return Results.Json(new { pay_url = $"{o.Issuer}/pay/{order.Id}" });
            if (a.BalanceCents < order.Plan.PriceUsdCents) return Results.Json(new { paid = false });
            a.BalanceCents -= order.Plan.PriceUsdCents;
            store.Activate(order);
            return Results.Json(new { paid = true });
        }));
        app.MapPost("/api/v1/orders/{id:long}/refresh", Authed((a, _, ctx) =>
            store.Orders.TryGetValue(long.Parse((string)ctx.Request.RouteValues["id"]!), out var order) && order.Owner == a
                ? Results.Json(new { order = order.Json, user = a.Json })
                : Error("No such order", 404)));

        app.MapGet("/api/v1/subscription", Authed((a, _, _) =>
        {
            var links = o.NodePorts.Select((port, i) =>
                $"vless://{a.Uuid}@127.0.0.1:{port}?security=tls&pin={o.NodePin}" + (i == 0 ? "#" + Uri.EscapeDataString("Tokyo 1") : ""));
            return Results.Json(new { data = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))) });
        }));

        app.MapGet("/api/v1/wallet/balance", Authed((a, _, _) => Results.Json(new { available = a.Unified, balance_cents = a.BalanceCents })));
        app.MapGet("/api/v1/wallet/channels", () => Results.Json(new
        {
            channels = new[] { "creem", "alipay", "wechat", "paypal", "usdt" }.ToDictionary(c => c, o.Channels.Contains),
        }));
        app.MapPost("/api/v1/wallet/topup", Authed((a, b, _) =>
        {
            var channel = Str(b, "channel");
            var cents = Long(b, "amount_cents");
            if (!a.Unified) return Error("The wallet needs a unified account");
            if (!o.Channels.Contains(channel)) return Error("This channel is not available");
            if (cents < 100) return Error("Minimum top-up is $1");
            var topup = new Topup { No = "T" + Store.NewId(6), Owner = a, AmountCents = cents };
            store.Topups[topup.No] = topup;
            Console.WriteLine($"stub: top-up {topup.No} of {a.Name}, {cents} cents by {channel}, unpaid");
            var page = $"{o.Issuer}/pay/{topup.No}";
            return channel switch
            {
                "wechat" => Results.Json(new { order_no = topup.No, amount_cents = cents, channel, qr_code = page }),
                // The cents after the amount tell this payment apart from others on the chain.
                "usdt" => Results.Json(new
                {
                    order_no = topup.No, amount_cents = cents, channel,
                    pay_params = new { address = "TStandInUsdtDepositAddress0000001", amount = ((cents + Random.Shared.Next(1, 100)) / 100.0).ToString("0.00") },
                }),
                _ => Results.Json(new { order_no = topup.No, amount_cents = cents, channel, pay_url = page }),
            };
        }));
        app.MapPost("/api/v1/wallet/topup-refresh", Authed((a, b, _) =>
            store.Topups.TryGetValue(Str(b, "order_no"), out var t) && t.Owner == a
                ? Results.Json(new { status = t.Status })
                : Error("No such top-up", 404)));
    }

    public static async Task<JsonElement> Body(HttpContext ctx)
    {
        if (ctx.Request.ContentLength is null or 0 && !ctx.Request.Headers.TransferEncoding.Any()) return default;
        try { return await ctx.Request.ReadFromJsonAsync<JsonElement>(); } catch (JsonException) { return default; }
    }

    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
}
