using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VaLink.Core;

/// <summary>
/// Loopback HTTP proxy: CONNECT tunnels and absolute-URI requests, each client connection
/// carried by its own VLESS stream through the server.
/// </summary>
public sealed class LocalProxy : IDisposable
{
    private readonly ServerProfile _server;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<IDisposable> _open = [];

    public string Endpoint { get; }
    /// <summary>What goes into the system proxy setting.</summary>
    public string ProxyString => Endpoint;

    public LocalProxy(ServerProfile server)
    {
        _server = server;
        _listener.Start();
        Endpoint = "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        Track(client, true);
        Stream? remote = null;
        try
        {
            var local = client.GetStream();
            var (head, rest) = await ReadHeadAsync(local);
            var lines = head.Split(["\r\n"], StringSplitOptions.None).ToList();
            var parts = lines[0].Split(' ');
            if (parts.Length != 3) return;
            string host;
            int port;
            byte[] first;
            if (parts[0] == "CONNECT")
            {
                var colon = parts[1].LastIndexOf(':');
                host = parts[1][..colon].Trim('[', ']');
                port = int.Parse(parts[1][(colon + 1)..]);
                first = rest;
            }
            else
            {
                var uri = new Uri(parts[1]);
                host = uri.Host;
                port = uri.Port;
                // Origin form towards the target, one request a connection.
                lines[0] = $"{parts[0]} {uri.PathAndQuery} {parts[2]}";
                lines.RemoveAll(l => l.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)
                                     || l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
                lines.Insert(1, "Connection: close");
                first = [.. Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n\r\n"), .. rest];
            }
            try { remote = await VlessClient.ConnectAsync(_server, host, port, _stop.Token); }
            catch
            {
                await local.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            Track(remote, true);
            if (parts[0] == "CONNECT")
                await local.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            await remote.WriteAsync(first);
            await Task.WhenAny(local.CopyToAsync(remote), remote.CopyToAsync(local));
        }
        catch { /* a broken client or tunnel ends only its own connection */ }
        finally
        {
            if (remote != null) { Track(remote, false); remote.Dispose(); }
            Track(client, false);
            client.Dispose();
        }
    }

    /// <summary>The request head up to the blank line, and whatever came after it.</summary>
    private static async Task<(string Head, byte[] Body)> ReadHeadAsync(Stream s)
    {
        var buf = new MemoryStream();
        var chunk = new byte[4096];
        while (buf.Length < 64 * 1024)
        {
            var n = await s.ReadAsync(chunk, 0, chunk.Length);
            if (n == 0) break;
            buf.Write(chunk, 0, n);
            var text = Encoding.ASCII.GetString(buf.ToArray());
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return (text[..end], buf.ToArray().Skip(end + 4).ToArray());
        }
        throw new IOException("incomplete request");
    }

    private void Track(IDisposable item, bool open)
    {
        lock (_open)
        {
            if (open) _open.Add(item);
            else _open.Remove(item);
        }
    }

    /// <summary>Stops the listener and closes every open tunnel.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        List<IDisposable> open;
        lock (_open) open = [.. _open];
        foreach (var item in open)
            try { item.Dispose(); } catch { /* already closed */ }
    }
}
