using System.Security.Cryptography;
using System.Text;

namespace VaLink.Core;

/// <summary>The saved password, protected for the current user.</summary>
public sealed class Secrets
{
    private static string FilePath => Path.Combine(Settings.DataDir, "secrets.bin");

    public string Password { get; set; } = "";

    public static Secrets Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return new Secrets { Password = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)) };
        }
        catch { /* another user's or a damaged file counts as none */ }
        return new Secrets();
    }

    public void Save()
    {
        if (Password.Length == 0) { File.Delete(FilePath); return; }
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
    }
}
