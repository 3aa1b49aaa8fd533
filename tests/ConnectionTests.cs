using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using VaLink.Core;
using VaLink.UI;

namespace Tests;

/// <summary>Servers and connection through MainForm, Session, VpnController and LocalProxy, against the stand-in.</summary>
public class ConnectionTests
{
    /// <summary>
    /// The per-user registry key where Windows keeps the system proxy in the ProxyEnable and
    /// ProxyServer values.
    /// </summary>
    private const string ProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>A loopback web server that answers every request with "hello".</summary>
    private static int WebServer()
    {
        // Port 0 lets the system pick a free port, which is returned to the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var _ = client;
                    var s = client.GetStream();
                    var buf = new byte[4096];
                    var head = "";
                    while (!head.Contains("\r\n\r\n")) head += Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf, 0, buf.Length));
                    // Content-Length 5 matches "hello", and Connection: close ends the exchange
                    // after one answer.
                    var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello");
                    await s.WriteAsync(reply, 0, reply.Length);
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Sends raw text to the local proxy and reads until it closes.</summary>
    private static async Task<string> ThroughProxyAsync(string endpoint, params string[] requests)
    {
        using var client = new TcpClient();
        var parts = endpoint.Split(':');
        await client.ConnectAsync(parts[0], int.Parse(parts[1]));
        var s = client.GetStream();
        var answer = new StringBuilder();
        var buf = new byte[4096];
        foreach (var request in requests)
        {
            var bytes = Encoding.ASCII.GetBytes(request);
            await s.WriteAsync(bytes, 0, bytes.Length);
            int n;
            // Stops reading when the connection closes (n is 0), at a blank line ending headers
            // (the CONNECT reply), or at the web server's "hello".
            do { n = await s.ReadAsync(buf, 0, buf.Length); answer.Append(Encoding.ASCII.GetString(buf, 0, n)); }
            while (n > 0 && !answer.ToString().EndsWith("\r\n\r\n") && !answer.ToString().EndsWith("hello"));
        }
        return answer.ToString();
    }

    [Fact]
    public void Sync_ListsTheSubscription_UnnamedNodeGetsDefaultName_HiddenStaysHidden() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync(trial: true);
        Assert.Equal(2, await session.SyncSubscriptionAsync());
        var servers = session.Settings.VisibleServers;
        Assert.Equal(["Tokyo 1", I18n.T("node_default") + " 2"], servers.Select(s => s.Display));
        Assert.Equal(session.Account!.Uuid, servers[0].Uuid);
        // The pin is the hex SHA-256 of the node certificate: 32 bytes give 64 hex characters.
        Assert.Equal(64, servers[0].Fingerprint.Length);
        Assert.Equal(servers[0].Id, session.Settings.ActiveServer!.Id);

        // After selecting the second server and hiding the first, a resync and a reload from disk
        // must keep both choices.
        session.SelectServer(servers[1].Id);
        session.Settings.SetHidden(servers[0].Id, true);
        await session.SyncSubscriptionAsync();
        var reloaded = Settings.Load();
        Assert.Equal([servers[1].Id], reloaded.VisibleServers.Select(s => s.Id));
        Assert.Equal(servers[1].Id, reloaded.ActiveServer!.Id);
    });

    [Fact]
    public void Connect_ProxiesPlainAndConnectRequests_ThenRestoresTheSystemProxy() => Ui.Run(async () =>
    {
        // Sets a known proxy setting of the user's (off, corp-proxy:3128), so the restore after
        // disconnecting can be checked against it.
        using (var key = Registry.CurrentUser.CreateSubKey(ProxyKey)!)
        {
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", "corp-proxy:3128");
        }
        var session = await Stub.NewAccountAsync(trial: true);
        await session.SyncSubscriptionAsync();
        using var main = new MainForm(session);
        await Ui.Call(main, "ToggleAsync");
        Assert.True(session.Vpn.IsConnected, session.Vpn.LastError);
        Assert.Equal(I18n.T("connected"), Ui.Get<Label>(main, "_status").Text);
        Assert.Equal(I18n.T("system_proxy_note"), Ui.Get<Label>(main, "_note").Text);
        var endpoint = session.Vpn.LocalEndpoint!;
        Assert.True(SystemProxy.IsOn);
        using (var key = Registry.CurrentUser.OpenSubKey(ProxyKey)!)
            Assert.Equal(endpoint, key.GetValue("ProxyServer"));

        var port = WebServer();
        // A plain proxy request with an absolute URI is forwarded to the web server through the
        // node.
        var plain = await ThroughProxyAsync(endpoint, $"GET http://127.0.0.1:{port}/page HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nProxy-Connection: keep-alive\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK", plain);
        Assert.EndsWith("hello", plain);
        // A CONNECT request opens a tunnel. The GET sent through it must reach the same web
        // server.
        var tunnel = await ThroughProxyAsync(endpoint, $"CONNECT 127.0.0.1:{port} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n",
            $"GET /page HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 Connection Established", tunnel);
        Assert.EndsWith("hello", tunnel);

        // Our own proxy set a second time, while still on, is not taken for the user's original.
        SystemProxy.Enable(endpoint);
        // Toggling off must clear the system proxy and put back the user's own ProxyServer, not
        // the local endpoint that was set twice.
        await Ui.Call(main, "ToggleAsync");
        Assert.Equal(VpnState.Disconnected, session.Vpn.State);
        Assert.Equal(I18n.T("disconnected"), Ui.Get<Label>(main, "_status").Text);
        Assert.False(SystemProxy.IsOn);
        using (var key = Registry.CurrentUser.OpenSubKey(ProxyKey)!)
            Assert.Equal("corp-proxy:3128", key.GetValue("ProxyServer"));
        // Once disconnected, the local proxy no longer answers on its endpoint, so the raw client
        // must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => ThroughProxyAsync(endpoint, "GET http://127.0.0.1/ HTTP/1.1\r\n\r\n"));
    });

    [Fact]
    public void FailedConnect_WithoutPlan_IsRefusedAndOffersPlans_WithoutTheNodeAddress() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        var trial = await Stub.NewAccountAsync(trial: true);
        await trial.SyncSubscriptionAsync();
        // The node knows the account by its UUID: this account's has no plan.
        session.Settings.Servers = trial.Settings.Servers.Select(s => ServerProfile.Parse(
            $"vless://{session.Account!.Uuid}@{s.Host}:{s.Port}?pin={s.Fingerprint}", s.Number)!).ToList();
        session.SelectServer(session.Settings.Servers[0].Id);
        using var main = new MainForm(session);
        // Clears earlier dialogs, so the check below finds only one raised by this failed connect.
        lock (Ui.Dialogs) Ui.Dialogs.Clear();
        await Ui.Call(main, "ToggleAsync");
        Assert.Equal(I18n.T("err_handshake_refused"), session.Vpn.LastError);
        // The error shown must not reveal the node's address.
        Assert.DoesNotContain("127.0.0.1", session.Vpn.LastError);
        // Gives the plans dialog half a second to appear before the dialogs are checked.
        await Task.Delay(500);
        lock (Ui.Dialogs) Assert.Contains(Ui.Dialogs, d => d.Contains(I18n.T("plan_needed_msg")));
    });

    [Fact]
    public void Connect_GivesUpAfterTwelveSecondsOnANodeThatNeverAnswers() => Ui.Run(async () =>
    {
        // The listener is started but never accepts. TCP connections still complete through its
        // backlog, yet nothing is ever sent back.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var server = new ServerProfile { Host = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port, Uuid = Guid.NewGuid().ToString() };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => VlessClient.ConnectAsync(server, "example.com", 80));
        // Expects the timeout at about twelve seconds; the range of 11 to 16 allows for scheduling
        // delay.
        Assert.InRange(watch.Elapsed.TotalSeconds, 11, 16);
        silent.Stop();
    });

    [Fact]
    public void Latency_SwitchWhileConnected_HideActive() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync(trial: true);
        await session.SyncSubscriptionAsync();
        using var main = new MainForm(session);
        await Ui.Call(main, "TestLatencyAsync");
        // The latency toast names the active server and its round trip in milliseconds.
        Assert.Matches(@"Tokyo 1 · \d+ ms", Ui.Toast(main));

        await Ui.Call(main, "ToggleAsync");
        var second = session.Settings.VisibleServers[1];
        session.SelectServer(second.Id);
        session.Vpn.Disconnect();
        await Ui.Call(main, "ConnectAfterSwitchAsync", second);
        Assert.True(session.Vpn.IsConnected, session.Vpn.LastError);
        Assert.Equal(second.Id, session.Vpn.Active!.Id);

        // Hiding the server in use must disconnect and make the remaining Tokyo 1 active.
        await Ui.Call(main, "HideActiveServer");
        Assert.Equal(VpnState.Disconnected, session.Vpn.State);
        Assert.DoesNotContain(session.Settings.VisibleServers, s => s.Id == second.Id);
        Assert.Equal("Tokyo 1", session.Settings.ActiveServer!.Display);

        // The pin no longer matches the node's certificate, so the latency test must report
        // unreachable.
        session.Settings.Servers[0].Fingerprint = new string('0', 64);
        await Ui.Call(main, "TestLatencyAsync");
        Assert.Equal(I18n.T("unreachable"), Ui.Toast(main));
    });

    [Fact]
    public void PlanWatch_DisconnectsWhenTheTrafficIsUsedUp() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync(trial: true);
        await session.SyncSubscriptionAsync();
        using var main = new MainForm(session);
        await Ui.Call(main, "ToggleAsync");
        Assert.True(session.Vpn.IsConnected, session.Vpn.LastError);
        // The first plan check runs while the trial's 1 GiB is not used up, so the connection
        // stays up.
        await Ui.Call(main, "WatchPlanAsync");
        Assert.True(session.Vpn.IsConnected, session.Vpn.LastError);

        Stub.Post($"/stub/traffic/{session.Settings.Username}?used={2L << 30}");
        lock (Ui.Dialogs) Ui.Dialogs.Clear();
        await Ui.Call(main, "WatchPlanAsync");
        Assert.Equal(VpnState.Disconnected, session.Vpn.State);
        Assert.Contains(I18n.T("blocked_reason", "Traffic used up"), Ui.Get<Label>(main, "_expiry").Text);
        await Task.Delay(500);
        lock (Ui.Dialogs) Assert.Contains(Ui.Dialogs, d => d.Contains(I18n.T("traffic_exhausted_msg")));
    });
}
