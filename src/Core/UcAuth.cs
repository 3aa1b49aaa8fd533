using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VaLink.Core;

/// <summary>
/// Sign-in through the shared account service (the IdP): trades the IdP
/// one-time code for the IdP session token. The issuer comes from central,
/// with a bundled fallback when central returns none.
/// </summary>
public sealed class UcAuth
{
    public const string AppKey = "valink";

    /// <summary>Last-resort issuer when central returns none.</summary>
    private const string FallbackIssuer = "https://usercenter.dordalix.example";

    private readonly CentralClient _central;
    public UcAuth(CentralClient central) => _central = central;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Issuer from central, with fallback.</summary>
    public async Task<string> IssuerAsync(CancellationToken ct = default)
    {
        // Trailing slashes are stripped so path concatenation never produces a double slash; a
        // blank or whitespace-only answer falls through to the fallback.
        var issuer = (await _central.UcIssuerAsync(ct)).Trim().TrimEnd('/');
        return issuer.Length > 0 ? issuer : FallbackIssuer;
    }

    /// <summary>
    /// Trades the IdP one-time code for the IdP session token.
    /// </summary>
    public async Task<string> SessionFromCodeAsync(string issuer, string code, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post,
            issuer.TrimEnd('/') + "/api/web/login/app-code")
        {
            Content = JsonContent.Create(new { code, app = AppKey }),
        };
        req.Headers.Accept.ParseAdd("application/json");
        using var res = await Http.SendAsync(req, ct);
        // Body is parsed before the status check so an error payload can supply the message; an
        // empty body parses as an empty object.
        var body = ParseJson(await res.Content.ReadAsStringAsync(ct));

        // A 2xx response still fails when it carries "ok": false; a missing "ok" counts as
        // success.
        if (!res.IsSuccessStatusCode || (body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
        {
            var err = body.TryGetProperty("error", out var e) ? e.GetString() : null;
            throw new CentralException((int)res.StatusCode, string.IsNullOrWhiteSpace(err) ? I18n.T("google_failed_generic") : err);
        }
        var session = body.TryGetProperty("session", out var s) ? s.GetString() ?? "" : "";
        // Success without a non-empty session string is treated as a failure, so callers never
        // receive "".
        if (session.Length == 0) throw new CentralException(0, I18n.T("google_failed_generic"));
        return session;
    }

    private static JsonElement ParseJson(string text)
    {
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        return doc.RootElement.Clone();
    }
}
