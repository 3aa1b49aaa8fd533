using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace VaLink.Core;

/// <summary>
/// WinInet system proxy (HKCU "Internet Settings") switcher. The user's
/// original proxy keys are backed up to a snapshot file on enable and
/// restored on disable.
/// </summary>
public static class SystemProxy
{
    /// <summary>
    /// Per-user key, so enabling or restoring the proxy needs no elevation and touches only the
    /// current user's settings.
    /// </summary>
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    private static string BackupPath => System.IO.Path.Combine(Settings.DataDir, "proxy-backup.json");

    private static class NativeMethods
    {
        private const int InternetOptionSettingsChanged = 39;
        private const int InternetOptionRefresh         = 37;

        [DllImport("wininet.dll", EntryPoint = "InternetSetOption", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetOption(nint hInternet, int dwOption, nint lpBuffer, int dwBufferLength);

        /// <summary>Tells wininet to re-read the (already changed) registry
        /// proxy keys.</summary>
        public static void Refresh()
        {
            // Settings-changed must precede refresh; wininet keeps its cached proxy config until
            // both are sent, so running processes would keep the old proxy without them.
            InternetSetOption(0, InternetOptionSettingsChanged, 0, 0);
            InternetSetOption(0, InternetOptionRefresh,         0, 0);
        }
    }

    /// <summary>
    /// Empty strings stand for "value absent"; Disable deletes the key for an empty server or
    /// override instead of writing an empty string.
    /// </summary>
    private sealed class Snapshot
    {
        public int ProxyEnable { get; set; }
        public string ProxyServer { get; set; } = "";
        public string ProxyOverride { get; set; } = "";
        public string AutoConfigUrl { get; set; } = "";
    }

    public static bool IsOn
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Only a DWORD of exactly 1 counts as on; a missing key, missing value or any other
            // type reads as off.
            return k?.GetValue("ProxyEnable") is int e && e == 1;
        }
    }

    public static void Enable(string proxyString)
    {
        // Read before any write below, so the snapshot holds the pre-enable state and not our own
        // values.
        var snap = ReadState();

        // Preserve the FIRST snapshot only, so a manual toggle while ON never
        // overwrites the restore target (restore always points at the original).
        if (!System.IO.File.Exists(BackupPath))
        {
            System.IO.File.WriteAllText(BackupPath, JsonSerializer.Serialize(snap));
        }
        else if (ReadBackup() is { } existing &&
                 !string.Equals(existing.ProxyServer, snap.ProxyServer, StringComparison.Ordinal) &&
                 snap.ProxyEnable == 1 &&
                 !snap.ProxyServer.Contains("127.0.0.1:", StringComparison.Ordinal))
        {
            // Backup is stale (an external tool changed the proxy while we said
            // ON). Refresh to the current state so Disable restores to reality,
            // not to a ghost of an old config. Our own loopback listener, still on
            // from an earlier Enable, is never taken for the user's setting.
            System.IO.File.WriteAllText(BackupPath, JsonSerializer.Serialize(snap));
        }

        // Creates the key if it does not exist so the writes below never hit a null key.
        using var k = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true)
                  ?? Registry.CurrentUser.CreateSubKey(KeyPath)!;
        k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        k.SetValue("ProxyServer", proxyString, RegistryValueKind.String);
        k.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        // An auto-config script would take precedence over the manual proxy, so it is removed
        // while on and only put back by Disable from the snapshot.
        k.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
        NativeMethods.Refresh();
    }

    public static void Disable()
    {
        // A missing or unparsable backup file both come back as null and take the off-only branch.
        var snap = ReadBackup();
        using var k = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true)
                  ?? Registry.CurrentUser.CreateSubKey(KeyPath)!;
        if (snap is null)
        {
            // No backup means we never recorded the user's original. Refuse to
            // ghost ourselves: force a safe-off state.
            k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }
        else
        {
            k.SetValue("ProxyEnable", snap.ProxyEnable, RegistryValueKind.DWord);
            if (string.IsNullOrEmpty(snap.ProxyServer)) k.DeleteValue("ProxyServer", false);
            else k.SetValue("ProxyServer", snap.ProxyServer, RegistryValueKind.String);
            if (string.IsNullOrEmpty(snap.ProxyOverride)) k.DeleteValue("ProxyOverride", false);
            else k.SetValue("ProxyOverride", snap.ProxyOverride, RegistryValueKind.String);
            // Auto-config is only re-added, never deleted here, because Enable already removed it.
            if (!string.IsNullOrEmpty(snap.AutoConfigUrl))
                k.SetValue("AutoConfigURL", snap.AutoConfigUrl, RegistryValueKind.String);
        }
        // The backup is deleted on every path, so a second Disable without a new Enable takes the
        // null branch and just turns the proxy off.
        try { System.IO.File.Delete(BackupPath); } catch { }
        NativeMethods.Refresh();
    }

    /// <summary>
    /// Startup self-heal. If our backup exists AND the proxy is on and still
    /// points at a loopback "127.0.0.1:" listener, a prior connect didn't run its
    /// Disable — crash, power loss, force-kill. Undo it now. Otherwise the user
    /// already changed it; we must NOT clobber their value, so just drop the
    /// stale backup. Safe to call unconditionally at boot.
    /// </summary>
    public static void RestoreIfStale()
    {
        if (!System.IO.File.Exists(BackupPath)) return;

        using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing key or non-string value becomes "", which never matches the loopback test.
        var current = k?.GetValue("ProxyServer") as string ?? "";
        if (current.Contains("127.0.0.1:", StringComparison.Ordinal) && IsOn)
        {
            // The backup is left on disk when Disable throws, so the next boot retries the
            // restore.
            try { Disable(); } catch { /* registry locked: leave for next boot */ }
            return;
        }

        // The snapshot is spent. Ignore IO errors.
        try { System.IO.File.Delete(BackupPath); } catch { }
    }

    private static Snapshot ReadState()
    {
        using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
        return new Snapshot
        {
            ProxyEnable   = k?.GetValue("ProxyEnable") is int e ? e : 0,
            ProxyServer   = k?.GetValue("ProxyServer") as string ?? "",
            ProxyOverride = k?.GetValue("ProxyOverride") as string ?? "",
            AutoConfigUrl = k?.GetValue("AutoConfigURL") as string ?? "",
        };
    }

    /// <summary>
    /// Any read or JSON error yields null rather than throwing, so callers treat a corrupt backup
    /// like none.
    /// </summary>
    private static Snapshot? ReadBackup()
    {
        try
        {
            return System.IO.File.Exists(BackupPath)
                ? JsonSerializer.Deserialize<Snapshot>(System.IO.File.ReadAllText(BackupPath))
                : null;
        }
        catch { return null; }
    }
}
