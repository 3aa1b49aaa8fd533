using System.Diagnostics;
using Microsoft.Win32;

namespace VaLink.Core;

/// <summary>
/// Google sign-in through the identity service's web page: the browser hands a one-time code
/// back through the URL scheme <see cref="UcAuth.AppKey"/>, which starts this program again
/// with the callback URL; that start leaves the code in <see cref="Settings.DataDir"/>.
/// </summary>
public static class GoogleSignIn
{
    private static string CodeFile => Path.Combine(Settings.DataDir, "signin-code");

    /// <summary>Registers the URL scheme for the current user, as Windows needs it to hand the callback back.</summary>
    public static void EnsureProtocolRegistered()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + UcAuth.AppKey)!;
        key.SetValue("", "URL:" + UcAuth.AppKey);
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", $"\"{Application.ExecutablePath}\" \"%1\"");
    }

    public static string BuildUrl(string issuer) =>
        issuer.TrimEnd('/') + "/login/google?app=" + Uri.EscapeDataString(UcAuth.AppKey);

    /// <summary>Opens the page in the default browser; false when none opens.</summary>
    public static bool Launch(string url)
    {
        try { File.Delete(CodeFile); } catch { /* an old code is dropped where it can be */ }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // Where the shell cannot open a URL (Mono), the freedesktop opener is tried.
            try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }); return true; }
            catch { return false; }
        }
    }

    /// <summary>A start with the callback URL as its argument: leaves the code for the running program.</summary>
    public static bool HandOff(string[] args)
    {
        var url = args.FirstOrDefault(a => a.StartsWith(UcAuth.AppKey + "://", StringComparison.OrdinalIgnoreCase));
        if (url == null) return false;
        var code = url.Split('?').Skip(1).FirstOrDefault()?.Split('&')
            .Select(p => p.Split(['='], 2))
            .FirstOrDefault(p => p[0] == "code" && p.Length == 2)?[1];
        File.WriteAllText(CodeFile, Uri.UnescapeDataString(code ?? ""));
        return true;
    }

    /// <summary>The code that a callback left, or null when none comes within the timeout.</summary>
    public static async Task<string?> WaitForCodeAsync(TimeSpan timeout, CancellationToken ct)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            if (File.Exists(CodeFile))
            {
                await Task.Delay(100, ct);
                var code = File.ReadAllText(CodeFile).Trim();
                File.Delete(CodeFile);
                return code;
            }
            await Task.Delay(250, ct);
        }
        return null;
    }
}
