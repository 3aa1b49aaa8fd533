using System.Text;

namespace VaLink.Core;

/// <summary>
/// The signed-in state of the program: settings, the saved password, the central server's
/// client, the connection and the account, shared by every form.
/// </summary>
public sealed class Session
{
    public Settings Settings { get; }
    public Secrets Secrets { get; }
    public CentralClient Api { get; }
    public VpnController Vpn { get; } = new();
    public AccountSnapshot? Account { get; private set; }
    public bool IsLoggedIn => Settings.Token.Length > 0;
    public string SavedPassword => Secrets.Password;

    /// <summary>Account, servers or connection changed.</summary>
    public event Action? Changed;
    /// <summary>Signed in or out.</summary>
    public event Action? AuthChanged;

    public Session(Settings settings, Secrets secrets)
    {
        Settings = settings;
        Secrets = secrets;
        Api = new CentralClient(settings);
        Vpn.Changed += () => Changed?.Invoke();
    }

    public async Task RefreshMeAsync()
    {
        Account = await Api.MeAsync(Settings.Token);
        Changed?.Invoke();
    }

    /// <summary>Takes an account that another answer brought (an order's refresh).</summary>
    public void SetAccount(AccountSnapshot account)
    {
        Account = account;
        Changed?.Invoke();
    }

    /// <summary>Fetches the subscription and keeps its servers; returns how many there are.</summary>
    public async Task<int> SyncSubscriptionAsync()
    {
        var data = (await Api.SubscriptionAsync(Settings.Token)).Trim();
        // Subscriptions are usually base64 of the share links; plain text is taken as it is.
        try { data = Encoding.UTF8.GetString(Convert.FromBase64String(data)); } catch (FormatException) { }
        var servers = data.Split('\n')
            .Select((line, i) => ServerProfile.Parse(line.Trim(), i + 1))
            .OfType<ServerProfile>().ToList();
        Settings.Servers = servers;
        if (Settings.ActiveServer == null) Settings.ActiveServerId = Settings.VisibleServers.FirstOrDefault()?.Id ?? "";
        Settings.Save();
        Changed?.Invoke();
        return servers.Count;
    }

    public void SelectServer(string id)
    {
        Settings.ActiveServerId = id;
        Settings.Save();
        Changed?.Invoke();
    }

    public Task<(bool Ok, string Error)> LoginAsync(string username, string password, string captchaId, string captcha, bool register) =>
        SignInAsync(username, register
            ? Api.RegisterAsync(username, password, captchaId, captcha)
            : Api.LoginAsync(username, password, captchaId, captcha));

    public Task<(bool Ok, string Error)> UcLoginAsync(string username, string password, string captchaId, string captcha) =>
        SignInAsync(username, Api.UcLoginAsync(username, password, captchaId, captcha));

    public Task<(bool Ok, string Error)> UcSessionLoginAsync(string session) =>
        SignInAsync("", Api.UcSessionAsync(session));

    private async Task<(bool Ok, string Error)> SignInAsync(string username, Task<LoginResult> login)
    {
        try
        {
            var result = await login;
            Settings.Token = result.Token;
            Settings.Username = result.User.Username.Length > 0 ? result.User.Username : username;
            Account = result.User;
            Settings.Save();
        }
        catch (Exception ex) { return (false, ex.Message); }
        AuthChanged?.Invoke();
        return (true, "");
    }

    /// <summary>Keeps the username; the password only with "save account", the token only with "stay signed in".</summary>
    public void UpdateRemember(bool remember, bool autoLogin, string username, string password)
    {
        Settings.RememberAccount = remember;
        Settings.AutoLogin = autoLogin;
        Settings.Username = username;
        Settings.Save();
        Secrets.Password = remember ? password : "";
        Secrets.Save();
    }

    /// <summary>Ends the session on the server, then forgets it here and disconnects.</summary>
    public async Task LogoutAsync()
    {
        try { await Api.SendLogoutAsync(Settings.Token); } catch { /* the token is forgotten either way */ }
        Vpn.Disconnect();
        Settings.Token = "";
        Account = null;
        Settings.Save();
        AuthChanged?.Invoke();
    }
}
