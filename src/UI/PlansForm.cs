using System.Diagnostics;
using VaLink.Core;

namespace VaLink.UI;

/// <summary>Plans: the list, the free trial, and buying from the wallet or on a payment page.</summary>
public sealed class PlansForm : BaseForm
{
    private readonly Session _session;
    private readonly Panel _list;
    private readonly Label _message;
    private readonly PillButton _check;
    private long _pendingOrderId;

    public PlansForm(Session session)
    {
        _session = session;
        Text = I18n.T("plans_title");
        ClientSize = new Size(400, 540);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var title = Widgets.Text(I18n.T("plans_title"), 10.5f, Theme.Text, true);
        title.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => Close());
        close.Location = new Point(ClientSize.Width - 36, 14);
        EnableDrag(title);
        EnableDrag(mark);

        _list = new Panel { Bounds = new Rectangle(18, 56, 364, 372), AutoScroll = true, BackColor = Theme.Bg };
        _check = new PillButton
        {
            Bounds = new Rectangle(18, 436, 364, 40), Text = I18n.T("check_payment"), Outlined = true, Visible = false,
        };
        _check.Click += async (_, _) => await CheckPaymentAsync();
        _message = Widgets.Text(I18n.T("loading"), 8.5f, Theme.Sub);
        _message.Location = new Point(18, 484);
        _message.MaximumSize = new Size(364, 0);
        Controls.AddRange([mark, title, close, _list, _check, _message]);
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        List<PlanInfo> plans;
        try { plans = (await _session.Api.PlansAsync()).Where(p => p.Enabled).ToList(); }
        catch (Exception ex) { Say(ex.Message, Theme.Danger); return; }
        _list.Controls.Clear();
        Say(plans.Count == 0 ? I18n.T("no_plans") : "", Theme.Sub);
        var top = 0;
        foreach (var plan in plans)
        {
            var card = new Card { Bounds = new Rectangle(0, top, 344, 78) };
            var name = Widgets.Text(PlanName(plan), 10f, Theme.Text, true);
            name.Location = new Point(14, 10);
            var detail = Widgets.Text(Detail(plan), 8f, Theme.Sub);
            detail.Location = new Point(14, 34);
            var price = Widgets.Text(Price(plan), 10f, Theme.Brand, true);
            price.Location = new Point(14, 52);
            var claimed = plan.IsTrial && _session.Account?.TrialUsed == true;
            var button = new PillButton
            {
                Bounds = new Rectangle(236, 22, 94, 34),
                Text = plan.IsTrial ? I18n.T(claimed ? "trial_claimed" : "trial_claim") : I18n.T("buy"),
                Enabled = !claimed,
            };
            button.Click += async (_, _) =>
            {
                button.Busy = true;
                try { await (plan.IsTrial ? ClaimTrialAsync(plan) : BuyAsync(plan)); }
                finally { button.Busy = false; }
            };
            card.Controls.AddRange([name, detail, price, button]);
            _list.Controls.Add(card);
            top += 86;
        }
    }

    private static string PlanName(PlanInfo p) => I18n.UseEnNames && p.NameEn.Length > 0 ? p.NameEn : p.Name;

    /// <summary>Length and traffic, e.g. "30 days · 100 GB traffic".</summary>
    private static string Detail(PlanInfo p)
    {
        var length = p.DurationDays > 0 ? I18n.T("plan_days", p.DurationDays)
            : p.DurationMinutes % 60 == 0 ? I18n.T("plan_hours", p.DurationMinutes / 60)
            : I18n.T("plan_minutes", p.DurationMinutes);
        var traffic = p.TrafficBytes > 0 ? I18n.T("plan_traffic", Widgets.FormatBytes(p.TrafficBytes))
            : p.DailyTrafficBytes > 0 ? I18n.T("plan_daily", Widgets.FormatBytes(p.DailyTrafficBytes))
            : I18n.T("unlimited");
        return length + " · " + traffic;
    }

    private static string Price(PlanInfo p) => p.PriceUSDCents == 0 ? I18n.T("free") : $"${p.PriceUSDCents / 100.0:0.00}";

    private async Task ClaimTrialAsync(PlanInfo plan)
    {
        if (MessageBox.Show(this, I18n.T("trial_confirm", PlanName(plan), Detail(plan)), I18n.T("trial_title"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        await StartTrialAsync(plan);
    }

    private async Task StartTrialAsync(PlanInfo plan)
    {
        try
        {
            var order = await _session.Api.CreateOrderAsync(_session.Settings.Token, plan.Id);
            if (order.Status != "paid") { Say(I18n.T("trial_failed", order.Status), Theme.Danger); return; }
            await _session.RefreshMeAsync();
            await LoadAsync();
            Say(I18n.T("trial_started"), Theme.Ok);
        }
        catch (Exception ex) { Say(I18n.T("trial_failed", ex.Message), Theme.Danger); }
    }

    private async Task BuyAsync(PlanInfo plan)
    {
        if (MessageBox.Show(this, I18n.T("buy_confirm", PlanName(plan), Price(plan)), I18n.T("buy"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        Say(I18n.T("buying"), Theme.Sub);
        OrderInfo order;
        string balance = "—";
        try
        {
            order = await _session.Api.CreateOrderAsync(_session.Settings.Token, plan.Id);
            var wallet = await _session.Api.WalletBalanceAsync(_session.Settings.Token);
            if (wallet.Available) balance = $"${wallet.BalanceCents / 100.0:0.00}";
        }
        catch (Exception ex) { Say(I18n.T("order_failed", ex.Message), Theme.Danger); return; }
        Say("", Theme.Sub);
        var choice = ChoosePayment(balance);
        if (choice == null) return;
        await PayAsync(order, choice.Value.Method, choice.Value.Subscribe);
    }

    /// <summary>Wallet balance, Creem or PayPal, and the monthly-subscription box; null when cancelled.</summary>
    private (string Method, bool Subscribe)? ChoosePayment(string balance)
    {
        using var form = new BaseForm { ClientSize = new Size(320, 220), StartPosition = FormStartPosition.CenterParent };
        var caption = Widgets.Text(I18n.T("choose_pay_method"), 10f, Theme.Text, true);
        caption.Location = new Point(18, 14);
        var methods = new[] { ("wallet", I18n.T("pay_wallet_balance", balance)), ("creem", I18n.T("pay_creem")), ("paypal", I18n.T("pay_paypal")) };
        var radios = methods.Select((m, i) => new RadioButton
        {
            Text = m.Item2, Tag = m.Item1, Checked = i == 0, Bounds = new Rectangle(18, 46 + i * 26, 290, 24),
            ForeColor = Theme.Text, BackColor = Color.Transparent,
        }).ToArray();
        var monthly = Widgets.Check(I18n.T("monthly_subscribe"), false);
        monthly.Location = new Point(18, 128);
        var ok = new PillButton { Text = I18n.T("ok"), Bounds = new Rectangle(18, 164, 136, 38) };
        ok.Click += (_, _) => form.DialogResult = DialogResult.OK;
        var cancel = new PillButton { Text = I18n.T("cancel"), Bounds = new Rectangle(166, 164, 136, 38), Outlined = true };
        cancel.Click += (_, _) => form.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange([caption, .. radios, monthly, ok, cancel]);
        if (form.ShowDialog(this) != DialogResult.OK) return null;
        return ((string)radios.First(r => r.Checked).Tag, monthly.Checked);
    }

    private async Task PayAsync(OrderInfo order, string method, bool subscribe)
    {
        try
        {
            if (method == "wallet")
            {
                if (await _session.Api.PayOrderWalletAsync(_session.Settings.Token, order.Id))
                {
                    await _session.RefreshMeAsync();
                    Say(I18n.T("plan_active"), Theme.Ok);
                    return;
                }
                Say(I18n.T("wallet_insufficient"), Theme.Danger);
                if (MessageBox.Show(this, I18n.T("wallet_insufficient"), I18n.T("wallet_insufficient_title"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    using var topup = new TopupForm(_session);
                    topup.ShowDialog(this);
                }
                return;
            }
            var url = await _session.Api.PayOrderAsync(_session.Settings.Token, order.Id, method, subscribe);
            _pendingOrderId = order.Id;
            _check.Visible = true;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Say(I18n.T("payment_opened"), Theme.Sub);
            }
            catch { Say(I18n.T("open_browser_failed", url), Theme.Danger); }
        }
        catch (Exception ex) { Say(I18n.T("order_failed", ex.Message), Theme.Danger); }
    }

    private async Task CheckPaymentAsync()
    {
        if (_pendingOrderId == 0) return;
        Say(I18n.T("waiting_payment"), Theme.Sub);
        try
        {
            var (status, me) = await _session.Api.RefreshOrderAsync(_session.Settings.Token, _pendingOrderId);
            if (status != "paid") { Say(I18n.T("payment_pending"), Theme.Danger); return; }
            _pendingOrderId = 0;
            _check.Visible = false;
            _session.SetAccount(me);
            Say(I18n.T("plan_active"), Theme.Ok);
        }
        catch (Exception ex) { Say(ex.Message, Theme.Danger); }
    }

    private void Say(string text, Color color)
    {
        _message.ForeColor = color;
        _message.Text = text;
    }
}
