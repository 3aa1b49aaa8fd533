// Stand-in for a VLESS-over-TLS node: TLS with its own certificate (pinned in the
// subscription), the VLESS request header, the answer header sent at once for the UUID of an
// account whose plan allows access (any other UUID gets the connection closed), then the
// target's bytes both ways, counted as the account's traffic.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace StubServer;

public static class Node
{
    public static async Task RunAsync(int port, X509Certificate2 cert, Store store)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = ServeAsync(client, cert, store);
        }
    }

    private static async Task ServeAsync(TcpClient client, X509Certificate2 cert, Store store)
    {
        using var _ = client;
        try
        {
            using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(cert);
            var head = await ReadAsync(ssl, 18);
            var uuid = new Guid(Convert.ToHexString(head, 1, 16)).ToString();
            await ReadAsync(ssl, head[17]);                 // addons
            var cmd = await ReadAsync(ssl, 4);              // command, port, address type
            var port = cmd[1] << 8 | cmd[2];
            var host = cmd[3] switch
            {
                1 => new IPAddress(await ReadAsync(ssl, 4)).ToString(),
                3 => new IPAddress(await ReadAsync(ssl, 16)).ToString(),
                _ => Encoding.ASCII.GetString(await ReadAsync(ssl, (await ReadAsync(ssl, 1))[0])),
            };
            Account? account;
            lock (store) account = store.Accounts.Values.FirstOrDefault(a => a.Uuid == uuid && a.Allowed);
            if (account == null || cmd[0] != 1) return;
            await ssl.WriteAsync(new byte[] { 0, 0 });
            await ssl.FlushAsync();
            using var target = new TcpClient();
            await target.ConnectAsync(host, port);
            var stream = target.GetStream();
            await Task.WhenAny(CopyAsync(ssl, stream, account), CopyAsync(stream, ssl, account));
        }
        catch { /* a refused or broken connection just closes */ }
    }

    private static async Task CopyAsync(Stream from, Stream to, Account account)
    {
        var buf = new byte[16384];
        int n;
        while ((n = await from.ReadAsync(buf)) > 0)
        {
            await to.WriteAsync(buf.AsMemory(0, n));
            Interlocked.Add(ref account.TrafficUsed, n);
        }
    }

    private static async Task<byte[]> ReadAsync(Stream s, int count)
    {
        var buf = new byte[count];
        await s.ReadExactlyAsync(buf);
        return buf;
    }
}
