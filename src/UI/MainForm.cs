/*
 * Draws VaLink's fixed-size card window: a header, a connection status card, an account card, a
 * server picker, a traffic gauge and a footer of actions. All of it is built on the _root panel,
 * and every card is rebuilt when the language or theme changes. Session events, user actions and a
 * 30-second timer all end in RefreshState, which is the single place that copies the VPN state,
 * the active server and the account snapshot into the labels. Connect, switch-server and
 * plan-watch paths share one way of reporting failures: the account is refreshed first, so a plan
 * block is told apart from a network error.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VaLink.Core;

namespace VaLink.UI;

/// <summary>
/// 主窗口 — 复刻设计稿的 400×544 卡片式 UI：
/// 顶栏 / 状态大卡 / 账户卡 / 节点区域 / 流量区域 / 底部工具条。
/// </summary>
public sealed class MainForm : BaseForm
{
    /// <summary>
    /// Shared with the tray and the dialogs; this form only subscribes to its Changed and
    /// AuthChanged events and unsubscribes in Dispose.
    /// </summary>
    private readonly Session _session;
    /// <summary>
    /// The label fields are assigned in the Build* methods, so they are null until Build runs and
    /// are replaced by new controls on every rebuild.
    /// </summary>
    private Label _status = null!;
    private Label _statusSub = null!;
    private Label _accountName = null!;
    private Label _accountSub = null!;
    private Label _accountArrow = null!;
    private Label _serverValue = null!;
    private Label _usage = null!;
    private Label _expiry = null!;
    private Label _note = null!;
    private PillButton _connect = null!;
    private PillButton _loginButton = null!;
    private UsageBar _usageBar = null!;
    private Control _dot = null!;
    /// <summary>
    /// Set only by ForceClose; while it is false, a user close is turned into Hide by the
    /// FormClosing handler.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Every card and footer button is a child of this panel, so Build can clear and recreate the
    /// whole UI by emptying it.
    /// </summary>
    private readonly Panel _root = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts neutral and is set in RefreshState; the dot's Paint handler reads it each time it
    /// repaints.
    /// </summary>
    private Color _dotColor = Theme.Sub;

    public MainForm(Session session)
    {
        _session = session;
        Text = "VaLink";
        ClientSize = new Size(400, 544);
        Controls.Add(_root);
        _root.BackColor = Theme.Bg;
        // Build runs before the session events are subscribed, so every label and button already
        // exists when OnSessionChanged first calls RefreshState.
        Build();
        _session.Changed += OnSessionChanged;
        _session.AuthChanged += OnSessionChanged;
        // The timer field is declared below, but field initializers run before the constructor
        // body, so it is not null here.
        _planWatch.Tick += async (_, _) => await WatchPlanAsync();
        _planWatch.Start();
        // A user's close only hides the window so the app keeps running from the tray; ForceClose
        // sets _allowClose to really exit, and so does Windows logging off or shutting down.
        FormClosing += (_, e) =>
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            // Really closing: the system proxy is restored first, as the tray's exit does.
            else _session.Vpn.Disconnect();
        };
    }

    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so WatchPlanAsync can touch controls
    /// directly; it ticks every 30,000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _planWatch = new() { Interval = 30_000 };
    /// <summary>
    /// Guards against overlapping checks: a tick can come while an earlier RefreshMeAsync is still
    /// being awaited.
    /// </summary>
    private bool _watching;

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>由托盘「登录」打开登录窗口。</summary>
    public void PromptLogin() => OpenLogin();

    /// <summary>构建/重建全部界面（语言或主题变化时重来一遍）。</summary>
    private void Build()
    {
        _root.SuspendLayout();
        // The list is copied before the loop because disposing a control removes it from the
        // collection being walked.
        foreach (Control c in _root.Controls.Cast<Control>().ToList())
            c.Dispose();
        _root.Controls.Clear();
        // 主题切换：整棵界面重绘，根与窗体底色都要跟上。
        _root.BackColor = Theme.Bg;
        BackColor = Theme.Bg;
        BuildHeader();
        BuildStatusCard();
        BuildAccountCard();
        BuildServerCard();
        BuildUsageCard();
        BuildFooter();
        _root.ResumeLayout();
        // A rebuild creates blank labels, so the current state is filled in at once.
        RefreshState();
    }

    // ------------------------------------------------------------------
    // 构建各块
    // ------------------------------------------------------------------

    private void BuildHeader()
    {
        var mark = Widgets.BrandMark(26);
        mark.Location = new Point(16, 13);

        var title = Widgets.Text("VaLink", 11.5f, Theme.Text, bold: true);
        title.Location = new Point(50, 17);

        // Both header buttons only hide the window; a real exit goes through ForceClose.
        var close = Widgets.WindowButton("✕", (_, _) => Hide());
        close.Location = new Point(ClientSize.Width - 36, 12);
        var minimize = Widgets.WindowButton("—", (_, _) => Hide());
        minimize.Location = new Point(ClientSize.Width - 68, 12);

        // A 52-pixel header strip; the cards below start at y=56, so a 4-pixel gap remains.
        var bar = new Panel
        {
            Bounds = new Rectangle(0, 0, ClientSize.Width, 52),
            BackColor = Theme.Bg
        };
        bar.Controls.AddRange([mark, title, minimize, close]);
        _root.Controls.Add(bar);
        // The mark and the title sit on top of the bar and take mouse input themselves, so each
        // one is made draggable as well.
        EnableDrag(bar);
        EnableDrag(title);
        EnableDrag(mark);
    }

    private void BuildStatusCard()
    {
        // The cards stack down the 544-pixel client area: status 56–222, account 230–314, server
        // 322–378, traffic 386–482, footer buttons 492–526.
        var card = new Card { Bounds = new Rectangle(16, 56, 368, 166) };

        _dot = new Panel
        {
            Size = new Size(12, 12),
            Location = new Point(18, 20),
            BackColor = Theme.Card
        };
        // The 12×12 panel shows a 9×9 circle inset by one pixel; its colour comes from _dotColor
        // rather than from BackColor.
        _dot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_dotColor);
            e.Graphics.FillEllipse(brush, 1, 1, 9, 9);
        };

        // Text is filled in later by RefreshState.
        _status = Widgets.Text("", 15f, Theme.Text, bold: true);
        _status.Location = new Point(36, 13);
        _statusSub = Widgets.Text("", 8.5f, Theme.Sub);
        _statusSub.Location = new Point(18, 48);

        _connect = new PillButton
        {
            Bounds = new Rectangle(18, 84, 332, 46),
            Font = new Font("Segoe UI Semibold", 11f),
            Radius = 12
        };
        _connect.Click += async (_, _) => await ToggleAsync();

        _note = Widgets.Text("", 7.5f, Theme.Sub);
        _note.Location = new Point(18, 142);

        card.Controls.AddRange([_dot, _status, _statusSub, _connect, _note]);
        _root.Controls.Add(card);
    }

    private void BuildAccountCard()
    {
        var card = new Card { Bounds = new Rectangle(16, 230, 368, 84) };

        var avatar = new Panel
        {
            Size = new Size(38, 38),
            Location = new Point(16, 23),
            BackColor = Theme.Card
        };
        // The initial is worked out at paint time, so a changed username appears on the next
        // repaint. An empty name shows "V", and "alice" shows "A".
        avatar.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.Round(new Rectangle(0, 0, 37, 37), 11);
            using var fill = new SolidBrush(Theme.BrandSoft);
            e.Graphics.FillPath(fill, path);
            var name = _session.Settings.Username;
            var initial = string.IsNullOrEmpty(name) ? "V" : name[..1].ToUpperInvariant();
            using var font = new Font("Segoe UI Semibold", 12f);
            TextRenderer.DrawText(e.Graphics, initial, font,
                new Rectangle(0, 0, 38, 38), Theme.Brand,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };

        _accountName = Widgets.Text("", 10f, Theme.Text, bold: true);
        _accountName.Location = new Point(66, 24);
        _accountSub = Widgets.Text("", 8f, Theme.Sub);
        _accountSub.Location = new Point(66, 46);

        _accountArrow = Widgets.Text("›", 14f, Theme.Sub);
        _accountArrow.Location = new Point(336, 28);

        card.Controls.AddRange([avatar, _accountName, _accountSub, _accountArrow]);
        card.Cursor = Cursors.Hand;
        // Only the card's own surface is wired to OpenAccount.
        card.Click += (_, _) => OpenAccount();

        // Shares the arrow's spot on the right of the card; RefreshState shows exactly one of the
        // two, depending on login.
        _loginButton = new PillButton
        {
            Bounds = new Rectangle(272, 25, 76, 34),
            Text = I18n.T("login"),
            Font = new Font("Segoe UI Semibold", 9f),
            Radius = 10,
            Visible = false
        };
        _loginButton.Click += (_, _) => OpenLogin();
        card.Controls.Add(_loginButton);

        _root.Controls.Add(card);
    }

    private void BuildServerCard()
    {
        var lineCard = new Card
        {
            Bounds = new Rectangle(16, 322, 368, 56),
            Cursor = Cursors.Hand
        };
        var label = Widgets.Text(I18n.T("servers"), 7.5f, Theme.Sub);
        label.Location = new Point(16, 9);
        _serverValue = Widgets.Text("", 10f, Theme.Text, bold: true);
        _serverValue.Location = new Point(16, 27);
        var chevron = Widgets.Text("⌄", 11f, Theme.Sub);
        chevron.Location = new Point(336, 20);
        lineCard.Controls.AddRange([label, _serverValue, chevron]);
        // One handler is attached to the card and to each child, because in WinForms a click on a
        // child label goes to that label and not to its parent.
        EventHandler openList = (_, _) => ShowServerMenu(lineCard);
        lineCard.Click += openList;
        label.Click += openList;
        _serverValue.Click += openList;
        chevron.Click += openList;
        foreach (Control child in lineCard.Controls)
            child.Cursor = Cursors.Hand;
        _root.Controls.Add(lineCard);
    }

    private void BuildUsageCard()
    {
        var card = new Card { Bounds = new Rectangle(16, 386, 368, 96) };
        var trafficLabel = Widgets.Text(I18n.T("traffic_used"), 7.5f, Theme.Sub);
        trafficLabel.Location = new Point(16, 12);
        // A fixed-size, right-aligned label, so the "used / limit" text ends at the card's right
        // padding whatever its length.
        _usage = new Label
        {
            AutoSize = false,
            Bounds = new Rectangle(150, 9, 202, 18),
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Theme.Text,
            BackColor = Color.Transparent
        };
        _usageBar = new UsageBar { Bounds = new Rectangle(16, 38, 336, 26) };
        _expiry = Widgets.Text("", 8f, Theme.Sub);
        _expiry.Location = new Point(16, 70);

        card.Controls.AddRange([trafficLabel, _usage, _usageBar, _expiry]);
        _root.Controls.Add(card);
    }

    private void BuildFooter()
    {
        // The five labels and the five actions are matched by index, so both arrays have to be
        // edited together.
        var items = new[] { I18n.T("sync"), I18n.T("plans"), I18n.T("account"), I18n.T("language_short"), I18n.T("theme_short") };
        var actions = new Func<Control, Task>[]
        {
            _ => SyncAsync(),
            _ => { OpenPlans(); return Task.CompletedTask; },
            _ => { OpenAccount(); return Task.CompletedTask; },
            c => { ShowLanguageMenu(c); return Task.CompletedTask; },
            c => { ShowThemeMenu(c); return Task.CompletedTask; }
        };
        // Buttons step 72 pixels with width 70: x goes 16, 88, 160, 232, 304, so the last one ends
        // at 374 inside the 400-pixel window.
        for (var i = 0; i < items.Length; i++)
        {
            var btn = new PillButton
            {
                Bounds = new Rectangle(16 + i * 72, 492, 70, 34),
                Text = items[i],
                Outlined = true,
                Radius = 10,
                Font = new Font("Segoe UI", 8.5f)
            };
            // The action is copied inside the loop because a lambda over actions[i] would see the
            // shared loop variable i at its final value.
            var action = actions[i];
            btn.Click += async (_, _) => await action(btn);
            _root.Controls.Add(btn);
        }
    }

    // ------------------------------------------------------------------
    // 状态刷新
    // ------------------------------------------------------------------

    private void OnSessionChanged()
    {
        // Session events can still arrive while the form is being torn down.
        if (IsDisposed) return;
        // Events may come from a non-UI thread; BeginInvoke re-enters this method on the UI
        // thread, where the check passes and RefreshState runs.
        if (InvokeRequired)
        {
            try { BeginInvoke(OnSessionChanged); } catch { /* 关闭中 */ }
            return;
        }
        RefreshState();
    }

    /// <summary>外部（如托盘）调用，用于把状态压回稳定态。</summary>
    public void RefreshState()
    {
        var state = _session.Vpn.State;
        var server = _session.Settings.ActiveServer;

        // While connecting or disconnecting, the button shows busy and is disabled, so a second
        // toggle cannot start during a transition.
        var busy = state is VpnState.Connecting or VpnState.Disconnecting;
        _connect.Busy = busy;
        _connect.Enabled = !busy;
        _connect.Text = state == VpnState.Connected ? I18n.T("disconnect") : I18n.T("connect");
        _status.Text = state switch
        {
            VpnState.Connecting => I18n.T("connecting"),
            VpnState.Connected => I18n.T("connected"),
            VpnState.Disconnecting => I18n.T("disconnecting"),
            _ => I18n.T("disconnected")
        };

        // 连接成功为绿色，否则品牌色
        _connect.Fill = state == VpnState.Connected ? Theme.Ok : Theme.Brand;
        _connect.HoverFill = state == VpnState.Connected ? Widgets.Blend(Theme.Ok, Color.White, 0.12)
                                                         : Widgets.Blend(Theme.Brand, Color.White, 0.12);

        // Green when connected, brand colour in either transition, grey otherwise; Invalidate
        // makes the dot repaint with the new colour.
        _dotColor = state switch
        {
            VpnState.Connected => Theme.Ok,
            VpnState.Connecting or VpnState.Disconnecting => Theme.Brand,
            _ => Theme.Sub
        };
        _dot.Invalidate();

        // Priority: the server name only when connected with an active server, then the welcome
        // hint for a logged-out user, otherwise the idle hint.
        if (state == VpnState.Connected && server != null)
            _statusSub.Text = server.Display;
        else if (!_session.IsLoggedIn)
            _statusSub.Text = I18n.T("welcome_hint");
        else
            _statusSub.Text = I18n.T("status_idle_hint");

        _note.Text = state == VpnState.Connected
            ? I18n.T("system_proxy_note")
            : I18n.T("tagline");

        // 账户区
        var account = _session.Account;
        // Login state picks between the login button and the arrow, and between the username and
        // the welcome text.
        var loggedIn = _session.IsLoggedIn;
        _loginButton.Visible = !loggedIn;
        _accountArrow.Visible = loggedIn;
        if (loggedIn)
        {
            _accountName.Text = string.IsNullOrEmpty(_session.Settings.Username)
                ? I18n.T("account")
                : _session.Settings.Username;
            _accountSub.Text = BuildAccountSub(account);
        }
        else
        {
            _accountName.Text = I18n.T("welcome");
            _accountSub.Text = I18n.T("welcome_hint");
        }

        _serverValue.Text = server?.Display ?? I18n.T("no_servers");

        // No snapshot yet: a logged-in user sees "loading", and a logged-out one sees "not logged
        // in".
        if (account == null)
        {
            _usage.Text = "—";
            _usageBar.Ratio = 0;
            _usageBar.Text = "";
            _expiry.Text = loggedIn ? I18n.T("loading") : I18n.T("not_logged_in");
        }
        else
        {
            var limit = account.TrafficLimit;
            // A limit of 0 or below is shown as unlimited, and the bar then stays empty with no
            // percentage.
            _usage.Text = limit > 0
                ? $"{Widgets.FormatBytes(account.TrafficUsed)} / {Widgets.FormatBytes(limit)}"
                : $"{Widgets.FormatBytes(account.TrafficUsed)} / {I18n.T("unlimited")}";
            _usageBar.Ratio = limit > 0 ? (double)account.TrafficUsed / limit : 0;
            // The percentage is capped at 100 while Ratio itself is not. For example, 12 GB used
            // of a 10 GB limit gives Ratio 1.2 and the text "100%".
            _usageBar.Text = limit > 0 ? $"{Math.Min(100, (int)(_usageBar.Ratio * 100))}%" : "";
            _expiry.Text = ExpiryText(account.ExpiresAt);
            // A blocked account adds the reason after the expiry text.
            if (!account.Allowed && !string.IsNullOrEmpty(account.Reason))
                _expiry.Text += " · " + I18n.T("blocked_reason", account.Reason);
        }

        // Invalidate is called here as well because Ratio and Text are set on the bar directly.
        _usageBar.Invalidate();
    }

    /// <summary>
    /// expiresAt is in Unix seconds, and 0 or below means the account never expires.
    /// </summary>
    private static string ExpiryText(long expiresAt)
    {
        if (expiresAt <= 0)
            return I18n.T("expires_never");
        // left is in whole seconds. Examples: 30 s gives Max(1, 0) = 1 minute, 5,399 s gives 1
        // hour by integer division, and 90,000 s gives the formatted date.
        var left = expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (left <= 0)
            return I18n.T("expired");
        if (left < 3600)
            return I18n.T("minutes_left", Math.Max(1L, left / 60));
        if (left < 86400)
            return I18n.T("hours_left", left / 3600);
        return $"{I18n.T("expires_at")}：{Widgets.FormatDate(expiresAt)}";
    }

    /// <summary>
    /// For a blocked account with a reason, the reason replaces everything else. Otherwise the
    /// expiry text is followed by " · used/limit", but only when a limit is set.
    /// </summary>
    private static string BuildAccountSub(AccountSnapshot? account)
    {
        if (account == null)
            return "";
        if (!account.Allowed && !string.IsNullOrEmpty(account.Reason))
            return I18n.T("blocked_reason", account.Reason);
        var left = ExpiryText(account.ExpiresAt);
        var traffic = account.TrafficLimit > 0
            ? $" · {Widgets.FormatBytes(account.TrafficUsed)}/{Widgets.FormatBytes(account.TrafficLimit)}"
            : "";
        return left + traffic;
    }

    // ------------------------------------------------------------------
    // 动作
    // ------------------------------------------------------------------

    private async Task ToggleAsync()
    {
        // Order matters: a connected VPN is always allowed to disconnect, and only after that are
        // login, servers and connecting considered.
        if (_session.Vpn.State == VpnState.Connected)
        {
            _session.Vpn.Disconnect();
            return;
        }

        if (!_session.IsLoggedIn)
        {
            OpenLogin();
            return;
        }

        // Sync runs only when no server is active; the && stops it otherwise. A false result means
        // the sync failed or found zero servers.
        if (_session.Settings.ActiveServer == null && await SyncAsync() == false)
        {
            ShowToast(I18n.T("no_servers"));
            return;
        }

        // ActiveServer is read again after the sync, and a sync that did not leave an active
        // server gets its own message.
        var server = _session.Settings.ActiveServer;
        if (server == null)
        {
            ShowToast(I18n.T("no_active_server"));
            return;
        }

        // ConnectAsync reports failure through its result, and the failure is then diagnosed.
        if (!await _session.Vpn.ConnectAsync(server))
            await HandleConnectFailureAsync();
    }

    /// <summary>
    /// 连接失败时诊断原因：能区分"没套餐/流量用尽"和真正的网络问题。
    /// </summary>
    private async Task HandleConnectFailureAsync()
    {
        // The account is re-read first, so that Allowed reflects the server's current view before
        // the message is picked.
        try { await _session.RefreshMeAsync(); } catch { /* 诊断取不到就走默认文案 */ }
        var account = _session.Account;
        // A refused plan wins over any network error; otherwise the generic message is shown with
        // the controller's LastError appended when there is one.
        if (account is { Allowed: false })
        {
            ShowPlanBlockedDialog(account.Reason);
            return;
        }
        var err = _session.Vpn.LastError;
        MessageBox.Show(this,
            string.IsNullOrEmpty(err)
                ? I18n.T("switch_network_msg")
                : I18n.T("switch_network_msg") + "\n\n" + err,
            "VaLink", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// 套餐不可用时的提示。
    /// 流量用尽单独成一种话术 —— 它是高频场景，比"没有套餐"要常见得多。
    /// 接口没给原因也做兜底，避免冒出一句和界面语言对不上的文案。
    /// </summary>
    private void ShowPlanBlockedDialog(string? reason)
    {
        // Reason text is matched by substring: the Chinese word for traffic, or "traffic" in any
        // case after ToLowerInvariant. A null reason counts as empty.
        var traffic = (reason ?? "").Contains("流量") ||
                      (reason ?? "").ToLowerInvariant().Contains("traffic");
        var title = traffic ? I18n.T("traffic_exhausted_title") : I18n.T("plan_needed_title");
        var body = traffic
            ? I18n.T("traffic_exhausted_msg")
            : (string.IsNullOrEmpty(reason) ? I18n.T("plan_needed_msg") : reason + "\n\n" + I18n.T("plan_needed_msg"));
        // Choosing Yes leads straight to the plans dialog, which itself asks for login if needed.
        if (MessageBox.Show(this, body, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            == DialogResult.Yes)
            OpenPlans();
    }

    /// <summary>
    /// 连上之后每 30 秒顺手取一次账号；套餐不可用就断开连接。
    /// </summary>
    private async Task WatchPlanAsync()
    {
        if (_watching) return;
        // Nothing to watch unless connected and logged in, so idle ticks cost only these checks.
        if (_session.Vpn.State != VpnState.Connected || !_session.IsLoggedIn) return;
        _watching = true;
        try
        {
            await _session.RefreshMeAsync();
            var account = _session.Account;
            if (account is { Allowed: false })
            {
                // The connection is dropped before the modal dialog, so it does not stay up while
                // the dialog waits for the user.
                _session.Vpn.Disconnect();
                ShowPlanBlockedDialog(account.Reason);
            }
        }
        catch { /* 这是顺手的兜底，取不到就下一轮再说 */ }
        finally
        {
            // Cleared in finally, so a failed refresh does not block every later tick.
            _watching = false;
        }
    }

    /// <summary>拉取订阅；返回是否成功。</summary>
    private async Task<bool> SyncAsync()
    {
        // A logged-out sync opens login and reports failure to callers such as ToggleAsync.
        if (!_session.IsLoggedIn)
        {
            OpenLogin();
            return false;
        }
        try
        {
            var count = await _session.SyncSubscriptionAsync();
            ShowToast(I18n.T("synced", count));
            // Both outcomes show a toast; only a sync that found at least one server counts as
            // success.
            return count > 0;
        }
        catch (Exception ex)
        {
            ShowToast(I18n.T("sync_failed", ex.Message));
            return false;
        }
    }

    private void OpenLogin()
    {
        // The dialog is modal and disposed on return; only an OK result goes on to load the
        // account.
        using var dlg = new LoginForm(_session);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Discarded on purpose: AfterLoginAsync catches its own exceptions, so nothing is left
        // unobserved.
        _ = AfterLoginAsync();
    }

    internal async Task AfterLoginAsync()
    {
        try
        {
            // Account first, then subscription; a failure in either ends the sequence and is shown,
            // and the UI is refreshed with whatever loaded.
            await _session.RefreshMeAsync();
            await _session.SyncSubscriptionAsync();
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message);
        }
        RefreshState();
    }

    private void OpenAccount()
    {
        if (!_session.IsLoggedIn)
        {
            OpenLogin();
            return;
        }
        // RefreshState runs after the modal dialog closes, so anything changed there shows up at
        // once.
        using var dlg = new AccountForm(_session);
        dlg.ShowDialog(this);
        RefreshState();
    }

    private void OpenPlans()
    {
        if (!_session.IsLoggedIn)
        {
            OpenLogin();
            return;
        }
        // Like OpenAccount: login is required, and the state is refreshed when the dialog returns.
        using var dlg = new PlansForm(_session);
        dlg.ShowDialog(this);
        RefreshState();
    }

    private void ShowServerMenu(Control anchor)
    {
        var menu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = false };
        // Each opening builds a new menu; once closed (and its click handled) it is let go.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        var visible = _session.Settings.VisibleServers;
        if (visible.Count == 0)
        {
            var empty = new ToolStripMenuItem(I18n.T("no_servers")) { Enabled = false };
            menu.Items.Add(empty);
        }
        else
        {
            foreach (var server in visible)
            {
                // The check mark compares Ids, not object identity, so the active server is marked
                // even if the list holds a different instance.
                var item = new ToolStripMenuItem(server.Display)
                {
                    Checked = server.Id == _session.Settings.ActiveServer?.Id,
                    Tag = server
                };
                item.Click += (_, _) =>
                {
                    // Worked out before SelectServer runs, so it compares against the server that
                    // was active at click time.
                    var switched = _session.Settings.ActiveServer?.Id != server.Id;
                    _session.SelectServer(server.Id);
                    // 已经连着却换了节点 —— 不能只改个名字就算完，要按新节点重连
                    if (switched && _session.Vpn.State == VpnState.Connected)
                    {
                        _session.Vpn.Disconnect();
                        // Disconnect runs synchronously here; the reconnect runs on its own and
                        // reports its own failures.
                        _ = ConnectAfterSwitchAsync(server);
                    }
                };
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new ToolStripSeparator());
        var latency = new ToolStripMenuItem(I18n.T("latency"));
        latency.Click += async (_, _) => await TestLatencyAsync();
        menu.Items.Add(latency);
        var sync = new ToolStripMenuItem(I18n.T("sync"));
        sync.Click += async (_, _) => await SyncAsync();
        menu.Items.Add(sync);
        // The hide entry is offered only when there is an active server to hide.
        if (_session.Settings.ActiveServer != null)
        {
            var hide = new ToolStripMenuItem(I18n.T("node_hide_active"));
            hide.Click += (_, _) => HideActiveServer();
            menu.Items.Add(hide);
        }
        // Opens just below the server card, 4 pixels under its bottom edge.
        menu.Show(anchor, new Point(0, anchor.Height + 4));
    }

    /// <summary>隐藏当前节点：连着就先断开，再从列表里拿掉。</summary>
    private void HideActiveServer()
    {
        var server = _session.Settings.ActiveServer;
        if (server == null)
            return;
        // Any state other than Disconnected, including Connecting, is stopped before the server is
        // hidden.
        if (_session.Vpn.State != VpnState.Disconnected)
            _session.Vpn.Disconnect();
        _session.Settings.SetHidden(server.Id, true);
        ShowToast(I18n.T("node_hidden_done", server.Display));
        RefreshState();
    }

    /// <summary>
    /// 换节点后的重连：稍等片刻再按新节点连接。
    /// </summary>
    private async Task ConnectAfterSwitchAsync(ServerProfile server)
    {
        // A short 150 ms pause between the Disconnect in the menu handler and the new connect.
        await Task.Delay(150);
        if (!await _session.Vpn.ConnectAsync(server))
            await HandleConnectFailureAsync();
    }

    private async Task TestLatencyAsync()
    {
        var server = _session.Settings.ActiveServer;
        if (server == null)
        {
            ShowToast(I18n.T("no_active_server"));
            return;
        }
        // The "testing" toast is replaced by either the result toast or the failure toast.
        ShowToast(I18n.T("testing"));
        try
        {
            // Any exception from the probe, of whatever kind, is reported as unreachable.
            var ms = await VpnController.ProbeAsync(server);
            ShowToast(server.Display + " · " + I18n.T("ms", ms));
        }
        catch
        {
            ShowToast(I18n.T("unreachable"));
        }
    }

    private void ShowLanguageMenu(Control anchor)
    {
        var menu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = false };
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // 语言名固定用原文，谁都能在乱码里把自己的母语挑出来
        (string Name, string Value)[] options =
        {
            (I18n.T("lang_system"), ""),
            (I18n.Name("zh"), "zh"), (I18n.Name("en"), "en"), (I18n.Name("ru"), "ru"),
            (I18n.Name("tr"), "tr"), (I18n.Name("vi"), "vi"), (I18n.Name("fa"), "fa"),
            (I18n.Name("id"), "id"), (I18n.Name("pt"), "pt"), (I18n.Name("es"), "es")
        };
        foreach (var pair in options)
        {
            // The first entry's empty value is matched against the saved Language for the check
            // mark; it is saved like any other choice.
            var item = new ToolStripMenuItem(pair.Name) { Checked = _session.Settings.Language == pair.Value };
            item.Click += (_, _) =>
            {
                _session.Settings.Language = pair.Value;
                _session.Settings.Save();
                I18n.Set(pair.Value);
                // Every localized text is read when controls are built, so the whole UI is rebuilt
                // after the language switch.
                Build();
            };
            menu.Items.Add(item);
        }
        // A negative y opens the menu above the footer button, 6 pixels clear, since the footer
        // sits at the bottom of the window.
        menu.Show(anchor, new Point(0, -menu.PreferredSize.Height - 6));
    }

    private void ShowThemeMenu(Control anchor)
    {
        var menu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = false };
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        (string Name, string Value)[] options =
        {
            (I18n.T("theme_system"), "system"),
            (I18n.T("theme_light"), "light"),
            (I18n.T("theme_dark"), "dark")
        };
        foreach (var pair in options)
        {
            // The stored Theme value is compared with the option strings "system", "light" and
            // "dark" for the check mark.
            var item = new ToolStripMenuItem(pair.Name) { Checked = _session.Settings.Theme == pair.Value };
            item.Click += (_, _) =>
            {
                _session.Settings.Theme = pair.Value;
                _session.Settings.Save();
                Theme.SetMode(pair.Value);
                // Colours are read from Theme when controls are created, so Build has to recreate
                // them after SetMode.
                Build();
            };
            menu.Items.Add(item);
        }
        menu.Show(anchor, new Point(0, -menu.PreferredSize.Height - 6));
    }

    protected override void OnResize(EventArgs e)
    {
        // The base class handles the resize first, so the new client size is in effect when
        // RebuildToast runs.
        base.OnResize(e);
        RebuildToast();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped, and both session handlers are removed, so no tick or session
            // event reaches controls that are being disposed.
            _planWatch.Dispose();
            _session.Changed -= OnSessionChanged;
            _session.AuthChanged -= OnSessionChanged;
        }
        base.Dispose(disposing);
    }
}
