namespace VaLink.Core;

/// <summary>One node of the subscription: a VLESS-over-TLS server.</summary>
public sealed class ServerProfile
{
    public string Name { get; set; } = "";
    /// <summary>Place in the subscription, from 1; names a node that has no name.</summary>
    public int Number { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Uuid { get; set; } = "";
    /// <summary>Pinned SHA-256 of the node's certificate, hex.</summary>
    public string Fingerprint { get; set; } = "";

    public string Id => Endpoint;
    public string Endpoint => Host + ":" + Port;
    public string Display => Name.Length > 0 ? Name : I18n.T("node_default") + " " + Number;

    /// <summary>
    /// Reads one share link, vless://uuid@host:port?security=tls&amp;pin=sha256hex#name; null for
    /// any other line.
    /// </summary>
    public static ServerProfile? Parse(string link, int number)
    {
        if (!link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri.Port <= 0)
            return null;
        var query = uri.Query.TrimStart('?').Split('&')
            .Select(p => p.Split(['='], 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
        return new ServerProfile
        {
            Uuid = Uri.UnescapeDataString(uri.UserInfo),
            Host = uri.Host,
            Port = uri.Port,
            Fingerprint = query.TryGetValue("pin", out var pin) ? pin : "",
            Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Number = number,
        };
    }
}
