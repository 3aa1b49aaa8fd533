using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace VaLink.Core;

public enum VpnState { Disconnected, Connecting, Connected, Disconnecting }

/// <summary>
/// User-space connection lifecycle over a <see cref="LocalProxy"/>: a probed
/// TLS handshake, then a loopback listener plus the WinInet system proxy
/// pointed at it.
/// </summary>
public sealed class VpnController : IDisposable
{
    private readonly object _gate = new();
    private LocalProxy? _proxy;
    private bool _systemProxyApplied;

    public VpnState State { get; private set; } = VpnState.Disconnected;
    public ServerProfile? Active { get; private set; }
    public string? LastError { get; private set; }
    public string? LocalEndpoint => _proxy?.Endpoint;

    public event Action? Changed;

    public bool IsBusy => State is VpnState.Connecting or VpnState.Disconnecting;
    public bool IsConnected => State == VpnState.Connected;

    /// <summary>
    /// End-to-end reachability probe: a VLESS handshake against the selected
    /// endpoint, returning the wall time it took (ms). Throws when the path is
    /// not workable.
    /// </summary>
    public static async Task<long> ProbeAsync(ServerProfile server, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // Target is fixed; the probe only checks that the server accepts the handshake and sends
        // its response header, no data is sent to the target.
        var s = await VlessClient.ConnectAsync(server, "example.com", 80, ct);
        sw.Stop();
        try { s.Dispose(); } catch { /* socket close is best-effort */ }
        return sw.ElapsedMilliseconds;
    }

    /// <summary>
    /// Brings the connection up. Returns false (and records why) on any failure:
    /// unreachable endpoint, listen failure, or the system-proxy step failing.
    /// </summary>
    public async Task<bool> ConnectAsync(ServerProfile server, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Only a Disconnected or Disconnecting state may start a connect; a second concurrent
            // call returns false without touching state.
            if (State is VpnState.Connecting or VpnState.Connected) return false;
            State = VpnState.Connecting;
            Active = server;
            LastError = null;
        }
        Changed?.Invoke();

        LocalProxy? proxy = null;
        try
        {
            await ProbeAsync(server, ct);                          // 1. probe the endpoint

            proxy = new LocalProxy(server);                        // 2. local listener
            // Snapshot and registry change happen after the listener exists, so a listen failure
            // never leaves the system proxy pointing at nothing.
            SystemProxy.Enable(proxy.ProxyString);
            // Set only after Enable succeeds, so a failed Enable is not rolled back by
            // RestoreSystemProxy.
            _systemProxyApplied = true;

            lock (_gate)
            {
                _proxy = proxy;
                State = VpnState.Connected;
            }
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Never let a raw endpoint address leak into UI/logs.
            var msg = ex.Message.Replace(server.Endpoint, server.Display);
            // Host is replaced separately because messages may quote it without the port.
            if (!string.IsNullOrEmpty(server.Host)) msg = msg.Replace(server.Host, server.Display);
            LastError = msg;
            // A listener created before a failure is not kept in _proxy on this path: it is closed.
            try { proxy?.Dispose(); } catch { /* listener teardown best-effort */ }
            RestoreSystemProxy();
            lock (_gate) { State = VpnState.Disconnected; }
            Changed?.Invoke();
            return false;
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            // Repeat calls are ignored, so teardown runs once per connection.
            if (State == VpnState.Disconnected || State == VpnState.Disconnecting) return;
            State = VpnState.Disconnecting;
        }
        Changed?.Invoke();
        StopProxy();
    }

    private void StopProxy()
    {
        RestoreSystemProxy();
        try { _proxy?.Dispose(); } catch { /* listener teardown best-effort */ }
        _proxy = null;
        lock (_gate) { State = VpnState.Disconnected; }
        Changed?.Invoke();
    }

    private void RestoreSystemProxy()
    {
        // Guards Disable, which would otherwise rewrite the registry from a backup this instance
        // never made.
        if (!_systemProxyApplied) return;
        try { SystemProxy.Disable(); }
        catch { /* registry write best-effort on teardown */ }
        // Cleared even when Disable threw, so teardown never retries; the leftover backup is
        // handled at next startup.
        _systemProxyApplied = false;
    }

    public void Dispose()
    {
        try { StopProxy(); } catch { /* teardown best-effort */ }
    }
}
