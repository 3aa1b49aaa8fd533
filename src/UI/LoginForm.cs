/*
 * Runs the sign-in dialog: password login, registration, UC login, Google browser sign-in and a
 * forgot-password request, closing with OK once the session reports success. A captcha is fetched
 * when the form is first shown and again after each failed submit, and its response decides
 * whether the captcha row is visible and whether SubmitAsync demands a code. The _busy flag is
 * shared by SubmitAsync and GoogleLoginAsync so a second attempt cannot start while one is
 * awaited. _registerMode, flipped by the switch link, picks the button text, the messages, the
 * 6-character minimum and the register flag passed to LoginAsync.
 */
using VaLink.Core;

namespace VaLink.UI;

public sealed class LoginForm : BaseForm
{
    private readonly Session _session;
    private readonly TextBox _user;
    private readonly TextBox _pass;
    private readonly TextBox _code;
    private readonly PictureBox _captchaImage;
    private readonly Label _captchaHint;
    private readonly Label _captchaTip;
    private readonly Panel _captchaPanel;
    private readonly CheckBox _remember;
    private readonly CheckBox _autoLogin;
    private readonly CheckBox _uc;
    private readonly PillButton _primary;
    private readonly PillButton _google;
    private readonly Label _switch;
    private readonly Label _forgot;
    private readonly Label _message;
    private bool _registerMode;
    /// <summary>
    /// Set while a login or Google attempt is awaited; clicks and Enter presses during that time
    /// return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Mirrors the last captcha response, and is false after a 404 or 405 so SubmitAsync skips the
    /// code check.
    /// </summary>
    private bool _captchaRequired;
    /// <summary>
    /// Id of the last required captcha, sent together with the typed code so the server can match
    /// them.
    /// </summary>
    private string _captchaId = "";

    public LoginForm(Session session)
    {
        _session = session;
        Text = I18n.T("login_title");
        ClientSize = new Size(380, 560);
        StartPosition = FormStartPosition.CenterParent;

        // --- Header (brand) ---
        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var title = Widgets.Text(I18n.T("login_title"), 10.5f, Theme.Text, true);
        title.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
        close.Location = new Point(ClientSize.Width - 36, 14);

        // --- Inputs ---
        var userCard = Widgets.Input(I18n.T("username"), false, "", out _user, 58);
        userCard.Bounds = new Rectangle(18, 56, ClientSize.Width - 36, 58);
        var passCard = Widgets.Input(I18n.T("password"), true, "", out _pass, 58);
        passCard.Bounds = new Rectangle(18, 122, ClientSize.Width - 36, 58);

        var codeCard = Widgets.Input(I18n.T("captcha"), false, "", out _code, 58);
        // These bounds are relative to _captchaPanel, which puts the code box and the image side
        // by side at y 188.
        codeCard.Bounds = new Rectangle(0, 0, 218, 58);
        _captchaImage = new PictureBox
        {
            Bounds = new Rectangle(226, 0, 118, 58),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.CardAlt,
            Cursor = Cursors.Hand
        };
        _captchaImage.Click += async (_, _) => await LoadCaptchaAsync();
        // Fills the picture box and shows placeholder or failure text; it is hidden once an image
        // loads.
        _captchaTip = new Label
        {
            Dock = DockStyle.Fill,
            Text = "···",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Sub,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9f)
        };
        _captchaImage.Controls.Add(_captchaTip);
        _captchaPanel = new Panel
        {
            Bounds = new Rectangle(18, 188, ClientSize.Width - 36, 58),
            BackColor = Color.Transparent
        };
        _captchaPanel.Controls.AddRange(new Control[] { codeCard, _captchaImage });
        _captchaHint = Widgets.Text(I18n.T("captcha_hint"), 7.5f, Theme.Sub, false);
        _captchaHint.Location = new Point(18, 250);

        _autoLogin = Widgets.Check(I18n.T("auto_login"), session.Settings.AutoLogin);
        _autoLogin.Location = new Point(18, 296);
        _remember = Widgets.Check(I18n.T("remember_account"), session.Settings.RememberAccount);
        _remember.Location = new Point(18, 272);
        // Auto-login implies remembering the account; unchecking remember clears auto-login.
        _remember.CheckedChanged += (_, _) => { if (!_remember.Checked) _autoLogin.Checked = false; };
        _autoLogin.CheckedChanged += (_, _) => { if (_autoLogin.Checked) _remember.Checked = true; };
        _uc = Widgets.Check(I18n.T("login_uc"), false);
        _uc.Location = new Point(210, 296);

        _primary = new PillButton
        {
            Bounds = new Rectangle(18, 326, ClientSize.Width - 36, 46),
            Text = I18n.T("login"),
            Radius = 11,
            Font = new Font("Segoe UI Semibold", 10.5f)
        };
        _primary.Click += async (_, _) => await SubmitAsync();

        // Same-account sign-in through the Google web handoff.
        _google = new PillButton
        {
            Bounds = new Rectangle(18, 380, ClientSize.Width - 36, 42),
            Text = "G   " + I18n.T("google_login"),
            Radius = 11,
            Outlined = true,
            Font = new Font("Segoe UI Semibold", 10f)
        };
        _google.Click += async (_, _) => await GoogleLoginAsync();

        // AutoSize is off so long server errors wrap inside the fixed 52-pixel-high area instead
        // of resizing the label.
        _message = new Label
        {
            AutoSize = false,
            Bounds = new Rectangle(18, 456, ClientSize.Width - 36, 52),
            Font = new Font("Segoe UI", 8f),
            ForeColor = Theme.Danger,
            BackColor = Color.Transparent
        };

        _switch = Widgets.Link(I18n.T("no_account"), (sender, _) =>
        {
            _registerMode = !_registerMode;
            _primary.Text = _registerMode ? I18n.T("register") : I18n.T("login");
            if (sender is Label l) l.Text = _registerMode ? I18n.T("have_account") : I18n.T("no_account");
            // Clearing the message drops any error left over from the other mode.
            _message.Text = "";
        });
        _switch.Location = new Point(18, 430);

        _forgot = Widgets.Link(I18n.T("forgot_password"), (_, _) => ShowForgotPassword());
        _forgot.Location = new Point(250, 430);

        var footer = Widgets.Text(I18n.T("tagline"), 7.5f, Theme.Sub, false);
        footer.Location = new Point(18, 528);

        Controls.AddRange(new Control[]
        {
            mark, title, close,
            userCard, passCard, _captchaPanel, _captchaHint,
            _remember, _autoLogin, _uc, _primary, _google, _switch, _forgot, _message, footer
        });
        EnableDrag(title);
        EnableDrag(mark);

        // KeyPreview lets the form see Enter and Escape even while a text box has focus. Enter
        // starts SubmitAsync without awaiting it and suppresses the key so the focused control
        // does not also get it; the _busy guard stops repeated presses from overlapping.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = SubmitAsync(); }
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        };

        var settings = session.Settings;
        // The fields are prefilled only when the account was remembered; the password comes from
        // the session's saved copy.
        if (settings.RememberAccount)
        {
            _user.Text = settings.Username;
            _pass.Text = session.SavedPassword;
        }

        Shown += async (_, _) =>
        {
            // Focus goes to the empty password box, or to the login button when the password is
            // already filled.
            if (_pass.Text.Length == 0) _pass.Focus(); else _primary.Focus();
            await LoadCaptchaAsync();
        };
    }

    private async Task LoadCaptchaAsync()
    {
        try
        {
            // Each call resets captcha state from the response: the panel and hint follow
            // Required, and when none is required the method returns before touching the id or the
            // image.
            var captcha = await _session.Api.CaptchaAsync();
            _captchaRequired = captcha.Required;
            _captchaPanel.Visible = captcha.Required;
            _captchaHint.Visible = captcha.Required;
            if (!captcha.Required) return;
            _captchaId = captcha.Id;
            // A missing or empty image keeps the previous picture and shows the failure tip
            // instead.
            if (captcha.Image is { Length: > 0 })
            {
                // The stream stays open for the image, which reads from it while it lives. The new
                // image is set before the old one is disposed so the picture box never holds a
                // disposed image.
                var ms = new MemoryStream(captcha.Image);
                var img = Image.FromStream(ms);
                var old = _captchaImage.Image;
                _captchaImage.Image = img;
                old?.Dispose();
                _captchaTip.Visible = false;
                _captchaHint.ForeColor = Theme.Sub;
                _captchaHint.Text = I18n.T("captcha_hint");
            }
            else
            {
                _captchaTip.Text = I18n.T("captcha_load_failed");
                _captchaTip.Visible = true;
            }
        }
        catch (CentralException ex) when (ex.Status is 404 or 405)
        {
            // Captcha endpoint unavailable → login does not need it.
            _captchaRequired = false;
            _captchaPanel.Visible = false;
            _captchaHint.Visible = false;
        }
        catch
        {
            _captchaTip.Text = I18n.T("captcha_load_failed");
            _captchaTip.Visible = true;
            _captchaHint.ForeColor = Theme.Danger;
            _captchaHint.Text = I18n.T("captcha_load_failed");
        }
    }

    private async Task SubmitAsync()
    {
        if (_busy) return;
        // The username and code are trimmed but the password is not, so a password of only spaces
        // passes the empty check.
        string username = _user.Text.Trim();
        string password = _pass.Text;
        string captcha = _code.Text.Trim();

        if (username.Length == 0 || password.Length == 0)
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = I18n.T("username_required");
            return;
        }
        // The 6-character minimum applies only to registration; a login accepts any non-empty
        // password.
        if (_registerMode && password.Length < 6)
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = I18n.T("password_too_short");
            return;
        }
        if (_captchaRequired && captcha.Length == 0)
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = I18n.T("captcha_required");
            return;
        }

        _busy = true;
        _primary.Busy = true;
        _message.ForeColor = Theme.Sub;
        _message.Text = _registerMode ? I18n.T("busy_register") : I18n.T("busy_login");
        // Remember and auto-login choices are written to settings before the request, whatever its
        // outcome.
        _session.Settings.RememberAccount = _remember.Checked;
        _session.Settings.AutoLogin = _autoLogin.Checked;

        // The UC checkbox selects the UC route, which takes no register flag; both routes return a
        // success flag and an error text.
        var (ok, error) = _uc.Checked
            ? await _session.UcLoginAsync(username, password, _captchaId, captcha)
            : await _session.LoginAsync(username, password, _captchaId, captcha, _registerMode);

        _busy = false;
        _primary.Busy = false;

        if (ok)
        {
            // UpdateRemember gets the trimmed username that was sent and the password exactly as
            // typed.
            _session.UpdateRemember(_remember.Checked, _autoLogin.Checked, username, password);
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = _registerMode ? I18n.T("register_failed", error) : I18n.T("login_failed", error);
            // A failed attempt clears the code and fetches a fresh captcha, so the next attempt
            // uses a new image and id.
            _code.Text = "";
            await LoadCaptchaAsync();
        }
    }

    private async Task GoogleLoginAsync()
    {
        if (_busy) return;
        _busy = true;
        // The primary button is disabled rather than marked busy, while _busy also makes Enter
        // submits return at once.
        _primary.Enabled = false;
        _google.Busy = true;
        _message.ForeColor = Theme.Sub;
        _message.Text = I18n.T("google_wait");
        try
        {
            GoogleSignIn.EnsureProtocolRegistered();
            var uc = new UcAuth(_session.Api);
            string issuer = await uc.IssuerAsync();
            // When Launch returns false the no-browser message is shown and the method returns;
            // the finally block still resets _busy and the buttons.
            if (!GoogleSignIn.Launch(GoogleSignIn.BuildUrl(issuer)))
            {
                _message.ForeColor = Theme.Danger;
                _message.Text = I18n.T("google_no_browser");
                return;
            }
            // Waits up to five minutes for the code from the browser handoff, with a null result
            // treated as a timeout; no cancellation is requested from here.
            string? code = await GoogleSignIn.WaitForCodeAsync(TimeSpan.FromMinutes(5), CancellationToken.None);
            if (code == null)
            {
                _message.ForeColor = Theme.Danger;
                _message.Text = I18n.T("google_timeout");
                return;
            }
            _message.ForeColor = Theme.Sub;
            _message.Text = I18n.T("busy_login");
            // The code is exchanged with the same issuer that built the sign-in URL, and the
            // resulting UC session is then used to log in.
            string ucSession = await uc.SessionFromCodeAsync(issuer, code);
            var (ok, error) = await _session.UcSessionLoginAsync(ucSession);
            if (ok)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _message.ForeColor = Theme.Danger;
                _message.Text = I18n.T("google_failed", error);
            }
        }
        catch (Exception ex)
        {
            // The form may have been closed during the long wait, so controls are touched only
            // while it is not disposed.
            if (!IsDisposed)
            {
                _message.ForeColor = Theme.Danger;
                _message.Text = I18n.T("google_failed", ex.Message);
            }
        }
        finally
        {
            // _busy is cleared even if the form is disposed, since it is a plain field.
            _busy = false;
            if (!IsDisposed) { _primary.Enabled = true; _google.Busy = false; }
        }
    }

    private void ShowForgotPassword()
    {
        // The prompt starts with the current username, and its Value comes back trimmed;
        // cancelling leaves this form unchanged.
        using var prompt = new TextPrompt(I18n.T("forgot_password"), I18n.T("username"), _user.Text.Trim(),
            okText: I18n.T("forgot_submit"), hint: I18n.T("forgot_hint"));
        if (prompt.ShowDialog(this) != DialogResult.OK) return;
        string username = prompt.Value;
        if (username.Length == 0) { _message.Text = I18n.T("username_required"); return; }
        // Runs without being awaited; SubmitForgotAsync catches its own errors and reports them in
        // the message label.
        _ = SubmitForgotAsync(username);
    }

    private async Task SubmitForgotAsync(string username)
    {
        _message.ForeColor = Theme.Sub;
        _message.Text = I18n.T("loading");
        try
        {
            await _session.Api.ForgotPasswordAsync(username);
            _message.ForeColor = Theme.Ok;
            _message.Text = I18n.T("forgot_sent");
            ShowToast(I18n.T("forgot_sent"));
        }
        catch (Exception ex)
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = I18n.T("forgot_failed", ex.Message);
        }
    }
}
