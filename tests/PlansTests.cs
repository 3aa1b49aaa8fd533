using VaLink.Core;
using VaLink.UI;

namespace Tests;

/// <summary>Plans through PlansForm as MainForm opens it, against the stand-in.</summary>
public class PlansTests
{
    private static string Message(PlansForm form) => Ui.Get<Label>(form, "_message").Text;

    /// <summary>
    /// The form is returned undisposed; each test takes ownership of it with using.
    /// </summary>
    private static async Task<(PlansForm Form, List<PlanInfo> Plans)> OpenAsync(Session session)
    {
        var form = new PlansForm(session);
        await Ui.Call(form, "LoadAsync");
        return (form, await session.Api.PlansAsync());
    }

    [Fact]
    public void List_ShowsLengthTrafficAndPrice() => Ui.Run(async () =>
    {
        var (form, _) = await OpenAsync(await Stub.NewAccountAsync());
        using var _ = form;
        var cards = Ui.Get<Panel>(form, "_list").Controls.Cast<Control>()
            .Select(card => string.Join(" | ", card.Controls.Cast<Control>().Select(c => c.Text))).ToList();
        // Each card reads: name | length and allowance | price | button. The trial's 60 minutes
        // show as "1 hours". The USD prices of 599 and 899 cents show as $5.99 and $8.99. The
        // Daily pass has no total allowance, so its 5 GB is labelled daily.
        Assert.Equal(
        [
            "Free trial | 1 hours · 1 GB traffic | Free | Free trial",
            "Monthly | 30 days · 100 GB traffic | $5.99 | Buy",
            "Daily pass | 30 days · 5 GB daily | $8.99 | Buy",
        ], cards);
    });

    [Fact]
    public void Trial_StartsOnce_ThenShowsClaimedAndIsRefused() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        var (form, plans) = await OpenAsync(session);
        using var _ = form;
        // The confirmation is answered OK only for this call; the finally block puts back No, so
        // later dialogs are declined again.
        Ui.Answer = DialogResult.OK;
        try { await Ui.Call(form, "ClaimTrialAsync", plans[0]); }
        finally { Ui.Answer = DialogResult.No; }
        Assert.Equal(I18n.T("trial_started"), Message(form));
        Assert.True(session.Account!.Allowed);
        Assert.True(session.Account.TrialUsed);
        var trialButton = Ui.Get<Panel>(form, "_list").Controls[0].Controls.OfType<PillButton>().Single();
        Assert.Equal(I18n.T("trial_claimed"), trialButton.Text);
        Assert.False(trialButton.Enabled);

        // Calls the handler directly, past the disabled button; the server then refuses a second
        // trial.
        await Ui.Call(form, "StartTrialAsync", plans[0]);
        Assert.Equal(I18n.T("trial_failed", "The free trial has already been used"), Message(form));
    });

    [Fact]
    public void Wallet_TooLittleOffersTopUp_EnoughMakesThePlanActive() => Ui.Run(async () =>
    {
        var session = await Stub.UnifiedAsync("buyer@uc", "buyer123");
        var (form, plans) = await OpenAsync(session);
        using var _ = form;
        var balance = (await session.Api.WalletBalanceAsync(session.Settings.Token)).BalanceCents;
        // The test only holds if the buyer's starting balance is below the Monthly price of 599
        // cents.
        if (balance >= plans[1].PriceUSDCents)
            Assert.Fail("the buyer's wallet should start below a plan's price");
        var order = await session.Api.CreateOrderAsync(session.Settings.Token, plans[1].Id);
        Ui.TakeDialogs();
        await Ui.Call(form, "PayAsync", order, "wallet", false);
        Assert.Equal(I18n.T("wallet_insufficient"), Message(form));
        await Task.Delay(300);
        Assert.Contains(I18n.T("wallet_insufficient"), Ui.TakeDialogs());

        var topup = await session.Api.WalletTopupAsync(session.Settings.Token, 1000, "creem");
        Stub.Post("/stub/pay/" + topup.OrderNo);
        await Ui.Call(form, "PayAsync", order, "wallet", false);
        Assert.Equal(I18n.T("plan_active"), Message(form));
        Assert.True(session.Account!.Allowed);
        Assert.Equal(balance + 1000 - plans[1].PriceUSDCents, (await session.Api.WalletBalanceAsync(session.Settings.Token)).BalanceCents);
    });

    [Fact]
    public void PaymentPage_StaysPendingUntilPaid_ThenThePlanIsActive() => Ui.Run(async () =>
    {
        var session = await Stub.NewAccountAsync();
        var (form, plans) = await OpenAsync(session);
        using var _ = form;
        var order = await session.Api.CreateOrderAsync(session.Settings.Token, plans[2].Id);
        // Paying by PayPal gives a payment page whose address contains /pay/ and the order id.
        await Ui.Call(form, "PayAsync", order, "paypal", true);
        Assert.Contains("/pay/" + order.Id, Message(form));
        await Ui.Call(form, "CheckPaymentAsync");
        Assert.Equal(I18n.T("payment_pending"), Message(form));
        Assert.False(session.Account!.Allowed);

        Stub.Post("/stub/pay/" + order.Id);
        await Ui.Call(form, "CheckPaymentAsync");
        Assert.Equal(I18n.T("plan_active"), Message(form));
        Assert.True(session.Account!.Allowed);
        // The Daily pass has no total traffic, so activation takes its daily allowance: 5L << 30 =
        // 5 GiB.
        Assert.Equal(5L << 30, session.Account.TrafficLimit);
    });
}
