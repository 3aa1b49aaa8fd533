using VaLink.Core;

namespace VaLink.UI;

/// <summary>Account screen: plan state, expiry, traffic, UUID, wallet, password, hidden servers, sign out.</summary>
public sealed class AccountForm : BaseForm
{
    private readonly Session _session;
    private readonly Label _name;
    private readonly Label _state;
    private readonly Label _expiry;
    private readonly Label _traffic;
    private readonly Label _uuid;
    private readonly Label _wallet;
    private readonly Panel _hidden;

    public AccountForm(Session session)
    {
        _session = session;
        Text = I18n.T("account");
        ClientSize = new Size(400, 560);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var title = Widgets.Text(I18n.T("account"), 10.5f, Theme.Text, true);
        title.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => Close());
        close.Location = new Point(ClientSize.Width - 36, 14);
        Controls.AddRange([mark, title, close]);
        EnableDrag(title);
        EnableDrag(mark);

        var card = new Card { Bounds = new Rectangle(18, 56, 364, 196) };
        var signedIn = Widgets.Text(I18n.T("logged_in_as"), 7.5f, Theme.Sub);
        signedIn.Location = new Point(16, 12);
        _name = Widgets.Text("", 11f, Theme.Text, true);
        _name.Location = new Point(16, 30);
        _state = Widgets.Text("", 8.5f, Theme.Ok);
        _state.Location = new Point(16, 58);
        _state.MaximumSize = new Size(332, 0);
        _expiry = Widgets.Text("", 8.5f, Theme.Text);
        _expiry.Location = new Point(16, 84);
        _traffic = Widgets.Text("", 8.5f, Theme.Text);
        _traffic.Location = new Point(16, 106);
        _uuid = Widgets.Text("", 8f, Theme.Brand);
        _uuid.Location = new Point(16, 138);
        _uuid.Cursor = Cursors.Hand;
        _uuid.Click += (_, _) => CopyUuid();
        var uuidHint = Widgets.Text(I18n.T("uuid_copy_hint"), 7.5f, Theme.Sub);
        uuidHint.Location = new Point(16, 162);
        uuidHint.MaximumSize = new Size(332, 0);
        card.Controls.AddRange([signedIn, _name, _state, _expiry, _traffic, _uuid, uuidHint]);
        Controls.Add(card);

        var walletCard = new Card { Bounds = new Rectangle(18, 260, 364, 64) };
        var walletCap = Widgets.Text(I18n.T("wallet_balance"), 7.5f, Theme.Sub);
        walletCap.Location = new Point(16, 10);
        _wallet = Widgets.Text("…", 10f, Theme.Brand, true);
        _wallet.Location = new Point(16, 30);
        _wallet.MaximumSize = new Size(230, 0);
        var topup = new PillButton { Text = I18n.T("go_topup"), Bounds = new Rectangle(258, 16, 90, 32) };
        topup.Click += async (_, _) =>
        {
            using (var dlg = new TopupForm(_session)) dlg.ShowDialog(this);
            await LoadWalletAsync();
        };
        walletCard.Controls.AddRange([walletCap, _wallet, topup]);
        Controls.Add(walletCard);

        var hiddenCap = Widgets.Text(I18n.T("node_hidden_section"), 8f, Theme.Sub, true);
        hiddenCap.Location = new Point(18, 334);
        var hiddenTip = Widgets.Text(I18n.T("node_hidden_tip"), 7.5f, Theme.Sub);
        hiddenTip.Location = new Point(18, 354);
        _hidden = new Panel { Bounds = new Rectangle(18, 374, 364, 96), AutoScroll = true, BackColor = Theme.Bg };
        Controls.AddRange([hiddenCap, hiddenTip, _hidden]);

        var password = new PillButton { Text = I18n.T("change_password"), Bounds = new Rectangle(18, 486, 176, 40), Outlined = true };
        password.Click += (_, _) =>
        {
            using var dlg = new ChangePasswordForm(_session);
            dlg.ShowDialog(this);
        };
        var logout = new PillButton
        {
            Text = I18n.T("logout"), Bounds = new Rectangle(206, 486, 176, 40),
            Fill = Theme.Danger, HoverFill = Widgets.Blend(Theme.Danger, Color.White, 0.12),
        };
        logout.Click += async (_, _) => await LogoutAsync();
        Controls.AddRange([password, logout]);

        FillAccount();
        FillHidden();
        Shown += async (_, _) =>
        {
            try { await _session.RefreshMeAsync(); } catch (Exception ex) { ShowToast(ex.Message); }
            FillAccount();
            await LoadWalletAsync();
        };
    }

    private void FillAccount()
    {
        var a = _session.Account;
        _name.Text = a?.Username is { Length: > 0 } name ? name : _session.Settings.Username;
        if (a == null) { _state.Text = I18n.T("loading"); return; }
        var fine = a.Allowed || a.Reason.Length == 0;
        _state.Text = fine ? I18n.T("connected_ok") : I18n.T("blocked_reason", a.Reason);
        _state.ForeColor = fine ? Theme.Ok : Theme.Danger;
        var left = (a.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400;
        _expiry.Text = I18n.T("expires_at") + ": " + (a.ExpiresAt <= 0
            ? I18n.T("expires_never")
            : Widgets.FormatDate(a.ExpiresAt) + " · " + I18n.T("days_left", Math.Max(0, left)));
        _traffic.Text = I18n.T("traffic_left") + ": " + (a.TrafficLimit > 0
            ? Widgets.FormatBytes(Math.Max(0, a.TrafficLimit - a.TrafficUsed))
            : I18n.T("unlimited"));
        _uuid.Text = "UUID: " + a.Uuid;
    }

    private void FillHidden()
    {
        _hidden.Controls.Clear();
        var hidden = _session.Settings.Servers.Where(s => _session.Settings.HiddenServers.Contains(s.Id)).ToList();
        if (hidden.Count == 0)
        {
            _hidden.Controls.Add(Widgets.Text(I18n.T("node_hidden_none"), 8.5f, Theme.Sub));
            return;
        }
        var top = 0;
        foreach (var server in hidden)
        {
            var name = Widgets.Text(server.Display, 9f, Theme.Text);
            name.Location = new Point(0, top + 4);
            var restore = Widgets.Link(I18n.T("node_restore"), (_, _) =>
            {
                _session.Settings.SetHidden(server.Id, false);
                FillHidden();
            });
            restore.Location = new Point(270, top + 4);
            _hidden.Controls.AddRange([name, restore]);
            top += 26;
        }
    }

    private async Task LoadWalletAsync()
    {
        try
        {
            var info = await _session.Api.WalletBalanceAsync(_session.Settings.Token);
            _wallet.Text = info.Available ? $"${info.BalanceCents / 100.0:0.00}" : I18n.T("wallet_uc_required");
            _wallet.Font = new Font("Segoe UI", info.Available ? 10f : 7.5f, info.Available ? FontStyle.Bold : FontStyle.Regular);
        }
        catch (Exception ex) { _wallet.Text = ex.Message; }
    }

    private void CopyUuid()
    {
        var uuid = _session.Account?.Uuid ?? "";
        if (uuid.Length == 0) return;
        try { Clipboard.SetText(uuid); ShowToast(I18n.T("copied")); } catch { /* clipboard busy */ }
    }

    private async Task LogoutAsync()
    {
        await _session.LogoutAsync();
        DialogResult = DialogResult.OK;
        Close();
    }
}
