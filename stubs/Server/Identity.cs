// Stand-in for the identity service (the issuer that /api/v1/uc/status names), plain http on
// loopback: the Google sign-in page that hands a one-time code back to the app's URL scheme,
// the code-for-session trade, the payments help page and the payment pages (which only show
// what is owed). Also the calls meant for tests alone: POST /stub/pay/{order id or top-up
// number} pays it, POST /stub/traffic/{account}?used=<bytes> sets an account's traffic used,
// GET /stub/captcha/{id} tells a captcha's code.
using System.Net;

namespace StubServer;

public static class Identity
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/login/google", (string app) =>
        {
            lock (store)
            {
                // Every Google sign-in here is the same person, so it makes or reuses one unified account.
                const string name = "google-user@gmail.example";
                if (!store.Accounts.TryGetValue(name, out var account))
                    account = store.Accounts[name] = new Account { Name = name, Password = Store.NewId(), Unified = true };
                var code = Store.NewId(12);
                store.SignInCodes[code] = account;
                return Results.Redirect($"{app}://signin?code={code}");
            }
        });

        app.MapPost("/api/web/login/app-code", async (HttpContext ctx) =>
        {
            var body = await Central.Body(ctx);
            lock (store)
            {
                if (!store.SignInCodes.Remove(Central.Str(body, "code"), out var account))
                    return Results.Json(new { ok = false, error = "The sign-in code is invalid or has been used" }, statusCode: 400);
                var session = Store.NewId();
                store.UcSessions[session] = account;
                return Results.Json(new { ok = true, session });
            }
        });

        app.MapGet("/payments.html", () => Results.Content(
            "<html><body><h1>Payment methods</h1><p>Card, Alipay, WeChat Pay, PayPal and USDT (TRC20).</p></body></html>", "text/html"));

        app.MapGet("/pay/{id}", (string id) =>
        {
            lock (store)
            {
                var what = long.TryParse(id, out var n) && store.Orders.TryGetValue(n, out var order)
                    ? $"Order {order.Id}: {order.Plan.NameEn}, ${order.Plan.PriceUsdCents / 100.0:0.00}, {order.Status}"
                    : store.Topups.TryGetValue(id, out var t) ? $"Top-up {t.No}: ${t.AmountCents / 100.0:0.00}, {t.Status}" : null;
                return what == null
                    ? Results.NotFound()
                    : Results.Content($"<html><body><p>{WebUtility.HtmlEncode(what)}</p><p>This stand-in takes no payment.</p></body></html>", "text/html");
            }
        });

        app.MapPost("/stub/pay/{id}", (string id) =>
        {
            lock (store)
            {
                if (long.TryParse(id, out var n) && store.Orders.TryGetValue(n, out var order) && order.Status != "paid")
                    store.Activate(order);
                else if (store.Topups.TryGetValue(id, out var t) && t.Status != "paid")
                {
                    t.Status = "paid";
                    t.Owner.BalanceCents += t.AmountCents;
                }
                else return Results.NotFound();
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/stub/captcha/{id}", (string id) =>
        {
            lock (store) return store.Captchas.TryGetValue(id, out var code) ? Results.Text(code) : Results.NotFound();
        });

        app.MapPost("/stub/traffic/{name}", (string name, long used) =>
        {
            lock (store)
            {
                if (!store.Accounts.TryGetValue(name, out var account)) return Results.NotFound();
                Interlocked.Exchange(ref account.TrafficUsed, used);
                return Results.Json(new { ok = true });
            }
        });
    }
}
