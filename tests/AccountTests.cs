using System.Globalization;
using VaLink.Core;
using VaLink.UI;

namespace Tests;

/// <summary>The account screen, password change and wallet top-up, as the program opens them, against the stand-in.</summary>
public class AccountTests
{
    /// <summary>
    /// Reads the Text of the Label held in the named field of the form.
    /// </summary>
    private static string Text(Form form, string field) => Ui.Get<Label>(form, field).Text;

    [Fact]
    public void AccountScreen_ShowsFreshThenPaidAccount_CopiesUuid() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        using (var fresh = new AccountForm(session))
        {
            Assert.Equal(session.Settings.Username, Text(fresh, "_name"));
            Assert.Equal(I18n.T("blocked_reason", "No active plan"), Text(fresh, "_state"));
            Assert.Contains(I18n.T("expires_never"), Text(fresh, "_expiry"));
            Assert.Contains(I18n.T("unlimited"), Text(fresh, "_traffic"));
            // The wallet belongs to identity-service accounts; this account is not one, so the
            // wallet label shows the sign-in hint instead of a balance.
            await Ui.Call(fresh, "LoadWalletAsync");
            Assert.Equal(I18n.T("wallet_uc_required"), Text(fresh, "_wallet"));
        }

        await session.Api.CreateOrderAsync(session.Settings.Token, 1);
        await session.RefreshMeAsync();
        using var paid = new AccountForm(session);
        Assert.Equal(I18n.T("connected_ok"), Text(paid, "_state"));
        Assert.Contains(Widgets.FormatDate(session.Account!.ExpiresAt), Text(paid, "_expiry"));
        // The trial's allowance of 1 GiB is shown as "1 GB".
        Assert.EndsWith("1 GB", Text(paid, "_traffic"));
        // Clicking the UUID label must put the UUID on the clipboard and confirm this with a
        // toast.
        Ui.Click(Ui.Get<Label>(paid, "_uuid"));
        Assert.Equal(session.Account.Uuid, Clipboard.GetText());
        Assert.Equal(I18n.T("copied"), Ui.Toast(paid));
    });

    [Fact]
    public void HiddenServer_IsRestoredFromTheAccountScreen() => Ui.Run(async () =>
    {
        // The trial gives the account a plan, which the subscription sync needs in order to list
        // servers.
        var session = await Stub.NewAccountAsync(trial: true);
        await session.SyncSubscriptionAsync();
        var hidden = session.Settings.VisibleServers[0];
        session.Settings.SetHidden(hidden.Id, true);
        using var form = new AccountForm(session);
        // In the hidden list, Controls[0] shows the hidden server's name and Controls[1] restores
        // it. Once nothing is hidden, the first control turns into the "none hidden" text.
        var list = Ui.Get<Panel>(form, "_hidden");
        Assert.Equal(hidden.Display, list.Controls[0].Text);
        Ui.Click(list.Controls[1]);
        Assert.Contains(session.Settings.VisibleServers, s => s.Id == hidden.Id);
        Assert.Equal(I18n.T("node_hidden_none"), list.Controls[0].Text);
    });

    [Fact]
    public void SignOut_EndsTheSessionAndReturnsTheMainWindowToSignedOut() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        // The token is kept so that it can be tried after sign-out. A 401 there shows that the
        // server revoked it, not just that the client forgot it.
        var token = session.Settings.Token;
        // MainForm is open at the same time, so the test can see the sign-out reach it as well.
        using var main = new MainForm(session);
        using var form = new AccountForm(session);
        await Ui.Call(form, "LogoutAsync");
        Assert.False(session.IsLoggedIn);
        Assert.Null(session.Account);
        Assert.Equal(I18n.T("welcome"), Text(main, "_accountName"));
        var refused = await Assert.ThrowsAsync<CentralException>(() => session.Api.MeAsync(token));
        Assert.Equal(401, refused.Status);
    });

    [Fact]
    public void ChangePassword_RefusesBadInput_ThenTheNewPasswordSignsIn() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        // Remembering the account makes a successful change also update the stored password, which
        // is checked after the last submission.
        session.Settings.RememberAccount = true;
        // Each attempt fills a new form, submits it and returns the text of its message label.
        async Task<string> SubmitAsync(Session s, string old, string next, string confirm)
        {
            using var form = new ChangePasswordForm(s);
            Ui.Get<TextBox>(form, "_old").Text = old;
            Ui.Get<TextBox>(form, "_new").Text = next;
            Ui.Get<TextBox>(form, "_confirm").Text = confirm;
            await Ui.Call(form, "SubmitAsync");
            return Text(form, "_message");
        }
        // The checks run from bad input to good. The one successful change comes last, because
        // afterwards "secret1" would no longer be the current password.
        Assert.Equal(I18n.T("password_too_short"), await SubmitAsync(session, "secret1", "12345", "12345"));
        Assert.Equal(I18n.T("password") + " ≠ " + I18n.T("confirm"), await SubmitAsync(session, "secret1", "secret2", "secret3"));
        // A wrong current password is refused by the server, and its message is shown inside the
        // password_failed text.
        Assert.Equal(I18n.T("password_failed", "The current password is wrong"), await SubmitAsync(session, "wrong1", "secret2", "secret2"));
        // For an identity-service account (password demo123), the password is managed there, so
        // the form refuses with uc_managed.
        Assert.Equal(I18n.T("uc_managed"), await SubmitAsync(await Stub.UnifiedAsync(), "demo123", "secret2", "secret2"));
        Assert.Equal(I18n.T("password_changed"), await SubmitAsync(session, "secret1", "secret2", "secret2"));
        Assert.Equal("secret2", Secrets.Load().Password);

        var (id, code) = await Stub.CaptchaAsync(session.Api);
        Assert.True((await Stub.NewSession().LoginAsync(session.Settings.Username, "secret2", id, code, false)).Ok);
    });

    [Fact]
    public void Topup_MinimumAmount_PageStaysUnpaidUntilPaid_ThenBalanceGrows() => Ui.Run(async () =>
    {
        var session = await Stub.UnifiedAsync();
        using var form = new TopupForm(session);
        await Ui.Call(form, "LoadAsync");
        var radios = Ui.Get<Panel>(form, "_channelPanel").Controls.OfType<RadioButton>().Select(r => r.Text);
        // The channel radios must appear in this order; the USDT test relies on USDT being the
        // last one.
        Assert.Equal([I18n.T("pay_creem"), I18n.T("pay_alipay"), I18n.T("pay_wechat"), I18n.T("pay_usdt")], radios);
        // Six card brands and the icons of three channels that are on (PayPal is off), built once.
        Assert.Equal(9, Ui.Get<Panel>(form, "_brandPanel").Controls.Count);
        var before = (await session.Api.WalletBalanceAsync(session.Settings.Token)).BalanceCents;
        // The balance is held in cents and shown in dollars with two decimals: for example, 1250
        // cents shows as $12.50.
        Assert.Equal($"${before / 100.0:0.00}", Text(form, "_balance"));

        var amount = Ui.Get<TextBox>(form, "_amountInput");
        // Half a dollar is below the minimum, so no top-up is created and no pending order number
        // is kept.
        amount.Text = "0.5";
        await Ui.Call(form, "CreateTopupAsync");
        Assert.Equal(I18n.T("topup_min_amount"), Ui.Toast(form));
        Assert.Equal("", Ui.Get<string>(form, "_pendingOrderNo"));

        // Typed as the placeholder's example shows it, by a user whose culture writes a decimal comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // This amount must come out as 1250 cents at the balance check below, not as 125 or 12500.
        amount.Text = "12.5";
        CultureInfo.CurrentCulture = culture;
        await Ui.Call(form, "CreateTopupAsync");
        var orderNo = Ui.Get<string>(form, "_pendingOrderNo");
        Assert.Contains("/pay/" + orderNo, Text(form, "_hint"));
        // Clears the dialogs shown so far, so that the check after payment sees exactly the two
        // that the pending checks raise.
        Ui.TakeDialogs();
        Assert.False(await (Task<bool>)Ui.Call(form, "CheckPendingAsync", form));
        Stub.Post("/stub/pay/" + orderNo);
        Assert.True(await (Task<bool>)Ui.Call(form, "CheckPendingAsync", form));
        Assert.Equal([I18n.T("topup_not_paid"), I18n.T("topup_paid_notice")], Ui.TakeDialogs());
        Assert.Equal(before + 1250, (await session.Api.WalletBalanceAsync(session.Settings.Token)).BalanceCents);
        // Loading again must not add the brand icons a second time.
        await Ui.Call(form, "LoadAsync");
        Assert.Equal(9, Ui.Get<Panel>(form, "_brandPanel").Controls.Count);
    });

    [Fact]
    public void Topup_Usdt_ShowsAddressAndExactAmount() => Ui.Run(async () =>
    {
        var session = await Stub.UnifiedAsync();
        using var form = new TopupForm(session);
        await Ui.Call(form, "LoadAsync");
        // Selects the last radio, which is USDT in the order checked in the previous test.
        Ui.Get<Panel>(form, "_channelPanel").Controls.OfType<RadioButton>().Last().Checked = true;
        Ui.TakeDialogs();
        await Ui.Call(form, "CreateTopupAsync");
        // A single dialog is expected: the deposit address on its first line and the amount on its
        // second. The amount must be 10 with exactly two decimals, such as 10.37; the test does
        // not fix the cents.
        var shown = Assert.Single(Ui.TakeDialogs()).Split('\n');
        Assert.Equal("TStandInUsdtDepositAddress0000001", shown[0]);
        Assert.Matches(@"^10\.\d{2}$", shown[1]);
    });
}
