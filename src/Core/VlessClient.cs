/*
 * Opens a TLS connection to a server profile, checks the server certificate by fingerprint when
 * one is set, writes a VLESS request header naming the target, and reads the response header, so
 * the returned TLS stream carries raw traffic. ConnectAsync runs the steps in order: parse the
 * UUID, connect TCP, do the TLS handshake, send BuildRequest's bytes, then use ReadExactAsync to
 * read the two-byte response head and any addons. One 12-second timeout covers all steps together.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VaLink.Core;

/// <summary>
/// VLESS over TLS client (Xray-spec subset: UUID auth, TLS transport, TCP
/// command only).
/// </summary>
public static class VlessClient
{
    public const byte Version = 0;
    public const byte CmdTcp = 1;
    public const byte AtypIpv4 = 1;
    public const byte AtypDomain = 2;
    public const byte AtypIpv6 = 3;

    /// <summary>16 raw bytes of a standard 8-4-4-4-12 hex UUID.</summary>
    public static byte[]? ParseUuid(string uuid)
    {
        // All dashes are removed before the length check, so any 32 hex digits pass wherever the
        // dashes sit; non-hex input makes FromHexString throw, which returns null.
        var hex = uuid.Replace("-", "").Trim();
        if (hex.Length != 32) return null;
        try { return Convert.FromHexString(hex); }
        catch { return null; }
    }

    public static string FormatUuid(byte[] raw)
    {
        // Expects the 16 bytes ParseUuid yields, giving 32 lowercase hex digits cut 8-4-4-4-12.
        var h = Convert.ToHexString(raw).ToLowerInvariant();
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    /// <summary>
    /// Opens a VLESS/TLS stream to (host, port) through the given server. The
    /// returned stream is ready for raw application bytes.
    /// </summary>
    public static async Task<Stream> ConnectAsync(
        ServerProfile server, string targetHost, int targetPort, CancellationToken ct = default)
    {
        var uuid = ParseUuid(server.Uuid) ?? throw new InvalidOperationException(I18n.T("err_invalid_uuid"));

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));

        // Disposing this client through the timeout registration also ends a stalled read, since
        // closing the socket breaks it.
        var tcp = new TcpClient { NoDelay = true };
        // Mono's SslStream ignores the token on reads: closing the socket ends a read that never returns.
        using var abort = timeout.Token.Register(tcp.Dispose);
        try
        {
            await tcp.ConnectAsync(server.Host, server.Port, timeout.Token);

            var expected = CentralClient.Normalize(server.Fingerprint);
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, cert, _, errors) =>
            {
                if (cert is null) return false;
                // With no fingerprint on the profile, normal chain and name validation decides;
                // with one, only the fingerprint match counts and chain errors are ignored.
                if (expected.Length == 0) return errors == SslPolicyErrors.None;
                var got = CentralClient.Fingerprint(cert.GetRawCertData());
                // Fixed-time comparison of the two ASCII fingerprints; differing lengths simply
                // fail.
                return CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(got),
                    System.Text.Encoding.ASCII.GetBytes(expected));
            });

            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = server.Host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, timeout.Token);

            var request = BuildRequest(uuid, targetHost, targetPort);
            await ssl.WriteAsync(request, timeout.Token);
            await ssl.FlushAsync(timeout.Token);

            // Response header: version + addon length. VLESS without addons is 2 bytes.
            var head = new byte[2];
            // The version byte in head[0] is not checked; only the addon length in head[1] is
            // used.
            await ReadExactAsync(ssl, head, timeout.Token);
            if (head[1] > 0)
            {
                var addons = new byte[head[1]];
                // Addon bytes are read and dropped so the stream is positioned at the first
                // payload byte.
                await ReadExactAsync(ssl, addons, timeout.Token);
            }
            return ssl;
        }
        catch when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when our own timeout fired and the caller did not cancel; a caller
            // cancel goes to the general catch and is rethrown as is.
            tcp.Dispose();
            throw new TimeoutException(I18n.T("err_timeout"));
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>VLESS request header bytes for a TCP command against (host, port).</summary>
    public static byte[] BuildRequest(byte[] uuid, string host, int port)
    {
        using var ms = new MemoryStream(64);
        ms.WriteByte(Version);
        ms.Write(uuid, 0, 16);
        ms.WriteByte(0);                 // addon length
        ms.WriteByte(CmdTcp);
        Span<byte> portBytes = stackalloc byte[2];
        // Port goes big-endian, e.g. 443 becomes bytes 0x01 0xBB.
        BinaryPrimitives.WriteUInt16BigEndian(portBytes, (ushort)port);
        ms.Write(portBytes);

        // Literal addresses are sent as raw bytes, 4 for IPv4 and 16 for IPv6, with no name
        // lookup.
        if (IPAddress.TryParse(host, out var ip))
        {
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                ms.WriteByte(AtypIpv6);
                ms.Write(ip.GetAddressBytes());
            }
            else
            {
                ms.WriteByte(AtypIpv4);
                ms.Write(ip.GetAddressBytes());
            }
        }
        else
        {
            var name = System.Text.Encoding.ASCII.GetBytes(host);
            // The name's length is one byte, hence the 1 to 255 range; "example.com" makes a
            // 34-byte header: 1+16+1+1+2+1+1+11.
            if (name.Length == 0 || name.Length > 255)
                throw new InvalidOperationException("invalid target host");
            ms.WriteByte(AtypDomain);
            ms.WriteByte((byte)name.Length);
            ms.Write(name);
        }
        return ms.ToArray();
    }

    private static async Task ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var read = 0;
        // ReadAsync may return fewer bytes than asked, so it loops until the buffer is full; a
        // zero read means the peer closed early.
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0) throw new IOException(I18n.T("err_handshake_refused"));
            read += n;
        }
    }
}
