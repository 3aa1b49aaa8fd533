/*
 * Drives LoginForm through its private fields and methods, reached by reflection with the Ui
 * helpers, against the local test server, covering sign-up, sign-in, unified and Google sign-in,
 * password reset and the saved-account prefill. Each test runs on the shared UI thread through
 * Ui.Run and starts from a fresh settings folder via Stub.NewSession. Expected messages are built
 * with I18n.T instead of literal text, so they match whatever language is set.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using VaLink.Core;
using VaLink.UI;

namespace Tests;

/// <summary>Sign-in through LoginForm as MainForm opens it, against the stand-in (captcha on).</summary>
public class SignInTests
{
    /// <summary>
    /// Builds a form ready to submit. The captcha is loaded first because its id decides which code
    /// the test server hands back. With solve false the code box is not filled, which sets up the
    /// missing-code and wrong-code cases.
    /// </summary>
    private static async Task<LoginForm> FormAsync(Session session, string user, string password, bool solve = true)
    {
        var form = new LoginForm(session);
        await Ui.Call(form, "LoadCaptchaAsync");
        Ui.Get<TextBox>(form, "_user").Text = user;
        Ui.Get<TextBox>(form, "_pass").Text = password;
        if (solve)
            Ui.Get<TextBox>(form, "_code").Text = await Stub.CodeAsync(Ui.Get<string>(form, "_captchaId"));
        return form;
    }

    /// <summary>
    /// The label where submit errors and the reset result are shown.
    /// </summary>
    private static string Message(LoginForm form) => Ui.Get<Label>(form, "_message").Text;

    [Fact]
    public void SignUp_ThenSignedIn_AndSignInAgainWithCaptcha() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        // With nothing pinned yet, a certificate that the system does not trust for the central
        // server (a node's, as a man in the middle would show it) is refused and not pinned.
        var pin = typeof(CentralClient).GetMethod("PinCertificate", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // PinCertificate is private, so it is fetched by reflection and invoked on session.Api
        // with the four callback arguments. A false result from it makes SslStream throw
        // AuthenticationException.
        using (var tcp = new TcpClient("127.0.0.1", 9501))
        using (var tls = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => (bool)pin.Invoke(session.Api, [s, c, ch, e])!))
            await Assert.ThrowsAsync<AuthenticationException>(() => tls.AuthenticateAsClientAsync(CentralClient.Host));
        // An empty fingerprint is the unpinned state; after the successful sign-up below it must
        // hold a 64-character value.
        Assert.Equal("", session.Settings.CentralFingerprint);
        // The first eight hex digits of a new Guid give a name no earlier run has used, so sign-up
        // cannot collide with an existing account.
        var name = "new" + Guid.NewGuid().ToString("N")[..8];
        using var signup = await FormAsync(session, name, "secret1");
        // Setting _registerMode directly switches the form to sign-up without clicking its toggle.
        Ui.Set(signup, "_registerMode", true);
        await Ui.Call(signup, "SubmitAsync");
        // DialogResult OK is how the form reports success to its opener; the session must then
        // hold the new account.
        Assert.Equal(DialogResult.OK, signup.DialogResult);
        Assert.True(session.IsLoggedIn);
        Assert.Equal(name, session.Account!.Username);
        Assert.Equal(64, session.Settings.CentralFingerprint.Length);

        // A second session in another fresh folder signs in with the same name; the captcha must
        // be required for plain sign-in too.
        var again = Stub.NewSession();
        using var login = await FormAsync(again, name, "secret1");
        Assert.True(Ui.Get<bool>(login, "_captchaRequired"));
        await Ui.Call(login, "SubmitAsync");
        Assert.Equal(DialogResult.OK, login.DialogResult);
        Assert.Equal(name, again.Settings.Username);
    });

    [Fact]
    public void Submit_RefusesEmptyFieldsShortSignUpPasswordMissingOrWrongCaptchaAndWrongPassword() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        // Everything is empty and no code is given, yet the username message is expected, so that
        // check is reported ahead of the others.
        using var empty = await FormAsync(session, "", "", solve: false);
        await Ui.Call(empty, "SubmitAsync");
        Assert.Equal(I18n.T("username_required"), Message(empty));

        // '12345' has five characters, which is refused for sign-up even with a solved captcha.
        using var shortPassword = await FormAsync(session, "someone", "12345");
        Ui.Set(shortPassword, "_registerMode", true);
        await Ui.Call(shortPassword, "SubmitAsync");
        Assert.Equal(I18n.T("password_too_short"), Message(shortPassword));

        using var noCaptcha = await FormAsync(session, "demo@uc", "demo123", solve: false);
        await Ui.Call(noCaptcha, "SubmitAsync");
        Assert.Equal(I18n.T("captcha_required"), Message(noCaptcha));

        // With _uc checked, the server's own error text is placed into the login_failed message.
        using var wrongCaptcha = await FormAsync(session, "demo@uc", "demo123", solve: false);
        Ui.Get<TextBox>(wrongCaptcha, "_code").Text = "wrong";
        Ui.Get<CheckBox>(wrongCaptcha, "_uc").Checked = true;
        await Ui.Call(wrongCaptcha, "SubmitAsync");
        Assert.Equal(I18n.T("login_failed", "Wrong or expired code"), Message(wrongCaptcha));

        // A real account with a wrong password; the first captcha id is kept for comparison after
        // the failure.
        var existing = await Stub.NewAccountAsync();
        using var wrong = await FormAsync(session, existing.Settings.Username, "not-the-password");
        var firstCaptcha = Ui.Get<string>(wrong, "_captchaId");
        await Ui.Call(wrong, "SubmitAsync");
        Assert.Equal(I18n.T("login_failed", "Wrong account or password"), Message(wrong));
        // A failed attempt fetches a new captcha and clears the code.
        Assert.NotEqual(firstCaptcha, Ui.Get<string>(wrong, "_captchaId"));
        Assert.Equal("", Ui.Get<TextBox>(wrong, "_code").Text);
        // The failed attempt leaves the session signed out.
        Assert.False(session.IsLoggedIn);
    });

    [Fact]
    public void UnifiedAccount_SignsInThroughUnifiedLogin() => Ui.Run(async () =>
    {
        // Checking _uc routes the submit through unified login, and the resulting account must be
        // marked UcManaged.
        var session = Stub.NewSession();
        using var form = await FormAsync(session, "demo@uc", "demo123");
        Ui.Get<CheckBox>(form, "_uc").Checked = true;
        await Ui.Call(form, "SubmitAsync");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.True(session.Account!.UcManaged);
    });

    [Fact]
    public void Google_CodeComesBackThroughTheBrowserAndTheProgramStart() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        using var form = new LoginForm(session);
        // Puts the tests' browser folder first on PATH, using ':' as the separator, so a browser
        // launched by name resolves there.
        var browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/browser"));
        Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Not awaited yet: the sign-in waits for a code that returns through the registered valink
        // command, which is checked and repointed while it runs.
        var signIn = Ui.Call(form, "GoogleLoginAsync");
        // Under the test host the registered command names the host: point it at the program, as an installed one would be.
        using (var command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\valink\shell\open\command", true)!)
        {
            // The registered command must pass the URL as its quoted last argument.
            Assert.EndsWith("\"%1\"", (string)command.GetValue("")!);
            command.SetValue("", $"\"{Path.Combine(AppContext.BaseDirectory, "VaLink.exe")}\" \"%1\"");
        }
        await signIn;
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("google-user@gmail.example", session.Settings.Username);
        Assert.True(session.IsLoggedIn);
    });

    [Fact]
    public void Google_RefusesAnUnknownOrSpentCode() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        var uc = new UcAuth(session.Api);
        var issuer = await uc.IssuerAsync();
        // An unknown code is refused with a CentralException whose message contains 'invalid'.
        var error = await Assert.ThrowsAsync<CentralException>(() => uc.SessionFromCodeAsync(issuer, "unknown"));
        Assert.Contains("invalid", error.Message);

        // Redirects are off so the Location header of the sign-in URL's response can be read; that
        // header is the callback URL.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await http.GetAsync(GoogleSignIn.BuildUrl(issuer))).Headers.Location!.ToString();
        // HandOff receives the callback as the program's argument list would, and must return
        // true.
        Assert.True(GoogleSignIn.HandOff([callback]));
        var code = await GoogleSignIn.WaitForCodeAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        // The code works once: a second exchange fails, and no further code is waiting, so a short
        // wait yields null.
        Assert.NotNull(await uc.SessionFromCodeAsync(issuer, code!));
        await Assert.ThrowsAsync<CentralException>(() => uc.SessionFromCodeAsync(issuer, code!));
        Assert.Null(await GoogleSignIn.WaitForCodeAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None));
    });

    [Fact]
    public void ForgotPassword_SentForKnownAccount_ServerErrorForUnknown() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        using var form = new LoginForm(session);
        // SubmitForgotAsync takes the account name as its argument; for an unknown name the
        // message carries the server's error text.
        await Ui.Call(form, "SubmitForgotAsync", "demo@uc");
        Assert.Equal(I18n.T("forgot_sent"), Message(form));
        await Ui.Call(form, "SubmitForgotAsync", "nobody-at-all");
        Assert.Equal(I18n.T("forgot_failed", "No such account"), Message(form));
    });

    [Fact]
    public void SavedAccount_PrefillsNextStart_StaySignedInKeepsTheToken() => Ui.Run(async () =>
    {
        var account = await Stub.NewAccountAsync();
        var name = account.Settings.Username;
        var session = Stub.NewSession();
        using (var form = await FormAsync(session, name, "secret1"))
        {
            // _remember stores the username and password, so a later form on the same settings
            // folder is prefilled with them.
            Ui.Get<CheckBox>(form, "_remember").Checked = true;
            await Ui.Call(form, "SubmitAsync");
        }
        // Settings.Load and Secrets.Load read the folder that NewSession put in XDG_CONFIG_HOME,
        // as a next program start would; remembering alone must not keep the session signed in.
        var next = new Session(Settings.Load(), Secrets.Load());
        Assert.False(next.IsLoggedIn);
        using (var prefilled = new LoginForm(next))
        {
            Assert.Equal(name, Ui.Get<TextBox>(prefilled, "_user").Text);
            Assert.Equal("secret1", Ui.Get<TextBox>(prefilled, "_pass").Text);
            // Stay signed in keeps the token, so the third session starts signed in, and
            // RefreshMeAsync confirms the account with the server.
            Ui.Get<CheckBox>(prefilled, "_autoLogin").Checked = true;
            await Ui.Call(prefilled, "LoadCaptchaAsync");
            Ui.Get<TextBox>(prefilled, "_code").Text = await Stub.CodeAsync(Ui.Get<string>(prefilled, "_captchaId"));
            await Ui.Call(prefilled, "SubmitAsync");
        }
        var third = new Session(Settings.Load(), Secrets.Load());
        Assert.True(third.IsLoggedIn);
        await third.RefreshMeAsync();
        Assert.Equal(name, third.Account!.Username);
    });
}
