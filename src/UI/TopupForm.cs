/*
 * Tops up a wallet: the window shows the balance, takes an amount in cents from a preset button or
 * a typed dollar value, offers the payment channels the server reports as switched on, and creates
 * an order. Shown starts LoadAsync, which fetches balance and channel switches, rebuilds the
 * radios and brand icons, then restacks the lower controls through Relayout. The main button runs
 * CreateTopupAsync, which keeps the returned order number and either opens a pay link in the
 * browser or shows a link or USDT dialog. CheckPendingAsync later asks whether that order is paid
 * and reloads on success.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using VaLink.Core;

namespace VaLink.UI;

/// <summary>钱包充值窗：金额（预设+自定义 USD）→ 渠道（按后台开关动态显示）→ 创建订单。</summary>
public sealed class TopupForm : BaseForm
{
    private readonly Session _session;
    private readonly Label _balance;
    private readonly Panel _channelPanel;
    private readonly LinkLabel _help;
    private readonly TextBox _amountInput;
    private readonly PillButton _go;
    private readonly PillButton _refresh;
    private readonly Label _hint;
    /// <summary>
    /// _busy stops a second order while the first request is still awaited, since an async click
    /// handler can run again before it finishes; _refreshing does the same for payment checks.
    /// </summary>
    private bool _busy, _refreshing;

    private readonly List<(PillButton Btn, long Cents)> _presets = new();
    /// <summary>
    /// Radios with the channel codes they stand for, rebuilt by LoadAsync and read by
    /// SelectedChannel.
    /// </summary>
    private readonly List<(RadioButton Radio, string Code)> _radios = new();
    /// <summary>
    /// Amount sent with the next order, in cents; 1000 until a preset or a typed value replaces it.
    /// </summary>
    private long _selectedCents = 1000; // $10 默认
    /// <summary>
    /// Order number of the latest created order; empty means nothing is waiting, which stops
    /// CheckPendingAsync and keeps the refresh button hidden after the USDT dialog.
    /// </summary>
    private string _pendingOrderNo = "";

    private readonly Panel _brandPanel;

    public TopupForm(Session session)
    {
        _session = session;
        Text = I18n.T("topup_title");
        ClientSize = new Size(400, 532);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var title = Widgets.Text(I18n.T("topup_title"), 10.5f, Theme.Text, true);
        title.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => Close());
        close.Location = new Point(ClientSize.Width - 36, 14);
        Controls.AddRange([mark, title, close]);
        EnableDrag(title);
        EnableDrag(mark);

        var balCap = Widgets.Text(I18n.T("wallet_balance"), 8f, Theme.Sub);
        balCap.Location = new Point(18, 54);
        _balance = Widgets.Text("…", 11f, Theme.Brand, true);
        _balance.Location = new Point(18, 74);
        Controls.AddRange([balCap, _balance]);

        var amountCap = Widgets.Text(I18n.T("topup_amount_label"), 8f, Theme.Sub);
        amountCap.Location = new Point(18, 112);
        Controls.Add(amountCap);
        // Presets in cents: 500 shows as "$5" and 5000 as "$50". Buttons sit 92 px apart, so the
        // fourth spans x = 294 to 378.
        var presetCents = new[] { 500L, 1000L, 2000L, 5000L };
        for (int i = 0; i < presetCents.Length; i++)
        {
            // c is declared inside the loop body, so each Pick closure keeps its own amount rather
            // than the last one.
            long c = presetCents[i];
            var btn = new PillButton
            {
                Bounds = new Rectangle(18 + i * 92, 132, 84, 34),
                Text = $"${c / 100.0:0}", Outlined = true, Radius = 9,
                Font = new Font("Segoe UI Semibold", 9.5f),
            };
            // Pick stores the amount before clearing the text box; the clear fires TextChanged,
            // but empty text fails both parses, so the preset's cents stay. It reads _amountInput,
            // which is assigned after this loop but before any click can happen.
            void Pick(object? _, EventArgs __)
            {
                _selectedCents = c;
                _amountInput.Text = "";
                foreach (var (b, _) in _presets) b.Outlined = true;
                btn.Outlined = false;
                btn.Invalidate();
            }
            btn.Click += Pick;
            _presets.Add((btn, c));
            Controls.Add(btn);
        }
        _amountInput = new TextBox
        {
            Bounds = new Rectangle(18, 176, 364, 30),
            Font = new Font("Segoe UI", 10f),
            PlaceholderText = I18n.T("topup_amount_label") + "  e.g. 12.5",
        };
        _amountInput.TextChanged += (_, _) =>
        {
            // Zero, negative or unparsable input leaves the last amount in place; the current
            // culture's decimal separator is taken, and so is the dot of the placeholder's example.
            var text = _amountInput.Text.Trim();
            if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ||
                 double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v)) && v > 0)
            {
                // Dollars become whole cents: typing 12.5 gives 1250. A value below 100 cents is
                // still stored here and only rejected when the order is created.
                _selectedCents = (long)Math.Round(v * 100.0);
                foreach (var (b, _) in _presets) { b.Outlined = true; b.Invalidate(); } // 取消预设高亮
            }
        };
        Controls.Add(_amountInput);

        var chCap = Widgets.Text(I18n.T("topup_channel_label"), 8f, Theme.Sub);
        chCap.Location = new Point(18, 216);
        Controls.Add(chCap);
        _channelPanel = new Panel { Bounds = new Rectangle(18, 236, 364, 78), BackColor = Theme.Bg };
        Controls.Add(_channelPanel);

        _brandPanel = new Panel { Bounds = new Rectangle(18, 322, 364, 28), BackColor = Theme.Bg };
        // Called with no channel map, so every payment icon shows until LoadAsync knows which
        // channels are on.
        BuildBrandIcons();
        Controls.Add(_brandPanel);

        _help = new LinkLabel
        {
            Text = I18n.T("pay_methods_help"),
            Bounds = new Rectangle(18, 354, 364, 20),
            ForeColor = Theme.Sub, LinkColor = Theme.Sub,
            LinkBehavior = LinkBehavior.HoverUnderline,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        _help.Click += async (_, _) => await OpenPayHelpAsync();
        Controls.Add(_help);

        _go = new PillButton
        {
            Bounds = new Rectangle(18, 384, 364, 44),
            Text = I18n.T("topup_title"), Radius = 11,
            Font = new Font("Segoe UI Semibold", 10f),
        };
        _go.Click += async (_, _) => await CreateTopupAsync();
        Controls.Add(_go);

        // 支付完成后手动校订——创建订单后出现。
        _refresh = new PillButton
        {
            Bounds = new Rectangle(18, 436, 364, 36),
            Text = I18n.T("topup_refresh"), Outlined = true, Radius = 10,
            Font = new Font("Segoe UI", 9f), Visible = false,
        };
        _refresh.Click += async (_, _) => await CheckPendingAsync(this);
        Controls.Add(_refresh);

        _hint = Widgets.Text("", 8f, Theme.Sub);
        _hint.Location = new Point(18, 480);
        _hint.MaximumSize = new Size(364, 0);
        Controls.Add(_hint);

        // Data loads after the window appears, so it shows at once with "…" as the balance while
        // the requests run.
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Shows the six card brands, then each payment icon with at least one channel that is either
    /// missing from the map or switched on. The alipay icon covers two channels, so it stays while
    /// either creem or alipay is on.
    /// </summary>
    private void BuildBrandIcons(Dictionary<string, bool>? channels = null)
    {
        // 卡类品牌始终显示；支付渠道图标按可用性显示。
        var always = new[] { "bankcard", "amex", "visa", "mastercard", "jcb", "unionpay" };
        // alipay 图标对应 alipay 与 creem 两个渠道。
        var pool = new Dictionary<string, string[]>
        {
            ["alipay"] = ["alipay", "creem"],
            ["usdt"] = ["usdt"],
            ["wechatpay"] = ["wechat"],
            ["paypal"] = ["paypal"],
        };
        // For a map with creem and alipay false, usdt true, wechat missing and paypal false, this
        // yields the six card brands plus usdt and wechatpay.
        var icons = always.Concat(
            pool.Where(kv => channels == null || kv.Value.Any(ch => !channels.TryGetValue(ch, out bool on) || on))
                .Select(kv => kv.Key)).ToArray();
        var asm = typeof(TopupForm).Assembly;
        // Each load builds the icons afresh, so the old ones and their images go first.
        foreach (PictureBox old in _brandPanel.Controls.Cast<PictureBox>().ToList())
        {
            old.Image?.Dispose();
            old.Dispose();
        }
        for (int i = 0; i < icons.Length; i++)
        {
            Image? img = null;
            try
            {
                // A missing resource or an unreadable image leaves an empty PictureBox, so the
                // grid positions stay the same. The stream stays open for the image, which reads
                // from it while it lives.
                var st = asm.GetManifestResourceStream($"VaLink.Assets.pay.ic_pay_{icons[i]}.png");
                if (st != null) img = Image.FromStream(st);
            }
            catch { }
            var pb = new PictureBox
            {
                Bounds = new Rectangle((i % 5) * 48, (i / 5) * 30, 40, 24),
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = img,
            };
            _brandPanel.Controls.Add(pb);
        }
        // Two rows need 56 px; the six card brands alone already reach the second row.
        if (icons.Length > 5) _brandPanel.Height = 56;
    }

    /// <summary>
    /// Builds the help address from the issuer base, trimming a trailing slash so the page path is
    /// not preceded by two slashes, and keeps the built-in address when the call fails or returns
    /// blank. If the shell cannot open it, the hint shows the address instead.
    /// </summary>
    private async Task OpenPayHelpAsync()
    {
        string url = "https://usercenter.dordalix.com/payments.html";
        try
        {
            string issuer = await _session.Api.UcIssuerAsync();
            if (!string.IsNullOrWhiteSpace(issuer)) url = issuer.TrimEnd('/') + "/payments.html";
        }
        catch { /* 取不到 issuer 就用默认 */ }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { Hint(I18n.T("open_browser_failed", url)); }
    }

    /// <summary>
    /// Stacks the lower controls under the channel panel, which gets 26 px per radio and at least
    /// 78. Five channels give 130 px and push every later control down by 52; the window height
    /// then follows the hint's bottom plus 26.
    /// </summary>
    private void Relayout()
    {
        _channelPanel.Height = Math.Max(78, _radios.Count * 26);
        _brandPanel.Top = _channelPanel.Bottom + 8;
        _help.Top = _brandPanel.Bottom + 6;
        _go.Top = _help.Bottom + 10;
        _refresh.Top = _go.Bottom + 8;
        _hint.Top = _refresh.Bottom + 8;
        ClientSize = new Size(ClientSize.Width, _hint.Bottom + 26);
    }

    /// <summary>
    /// Runs from Shown and again after a confirmed payment, so it disposes the old radios and icons
    /// before building new ones.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var info = await _session.Api.WalletBalanceAsync(_session.Settings.Token);
            // Cents shown as dollars: 1234 becomes "$12.34". An unavailable wallet shows a
            // localized notice instead, and a failed request shows the exception text in the same
            // label.
            _balance.Text = info.Available ? $"${info.BalanceCents / 100.0:0.00}" : I18n.T("wallet_uc_required");
        }
        catch (Exception ex) { _balance.Text = ex.Message; }

        Dictionary<string, bool> channels;
        try { channels = await _session.Api.WalletChannelsAsync(); }
        catch { channels = new() { ["creem"] = true, ["alipay"] = true, ["wechat"] = true, ["paypal"] = true, ["usdt"] = true }; }
        foreach (Control old in _channelPanel.Controls.Cast<Control>().ToList())
            old.Dispose();
        _channelPanel.Controls.Clear();
        _radios.Clear();
        BuildBrandIcons(channels);
        var labels = new Dictionary<string, string>
        {
            ["creem"] = I18n.T("pay_creem"),
            ["alipay"] = I18n.T("pay_alipay"),
            ["wechat"] = I18n.T("pay_wechat"),
            ["paypal"] = I18n.T("pay_paypal"),
            ["usdt"] = I18n.T("pay_usdt"),
        };
        RadioButton? first = null;
        int top = 0;
        // Radios follow this fixed order whatever order the server's map has; unlike the icons, a
        // code missing from the map counts as off here.
        foreach (var code in new[] { "creem", "alipay", "wechat", "paypal", "usdt" })
        {
            if (!channels.TryGetValue(code, out bool on) || !on) continue;
            var r = new RadioButton
            {
                Text = labels[code], Bounds = new Rectangle(0, top, 364, 26),
                ForeColor = Theme.Text, BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9f), Cursor = Cursors.Hand,
            };
            _channelPanel.Controls.Add(r);
            _radios.Add((r, code));
            first ??= r;
            top += 26;
        }
        if (first != null) first.Checked = true;
        // With no channel on, the order button is disabled and the hint says so; otherwise the
        // first enabled channel is preselected.
        if (first == null) { _go.Enabled = false; Hint(I18n.T("topup_none_available")); }
        Relayout();
    }

    private string SelectedChannel
    {
        get
        {
            // With no radio checked, FirstOrDefault yields a default tuple whose Code is null, so
            // the property falls back to "creem".
            string code = _radios.FirstOrDefault(r => r.Radio.Checked).Code;
            return string.IsNullOrEmpty(code) ? "creem" : code;
        }
    }

    private async Task CreateTopupAsync()
    {
        if (_busy) return;
        // 100 cents is the smallest order; a typed 0.5, stored as 50, stops here.
        if (_selectedCents < 100) { ShowToast(I18n.T("topup_min_amount")); return; }
        _busy = true;
        try
        {
            var res = await _session.Api.WalletTopupAsync(_session.Settings.Token, _selectedCents, SelectedChannel);
            // Returns inside the try still pass through finally, so _busy is cleared on every
            // path.
            if (string.IsNullOrEmpty(res.OrderNo)) { ShowToast(I18n.T("order_failed", "-")); return; }
            // Each new order replaces the pending one, so only the latest can be checked later.
            _pendingOrderNo = res.OrderNo;

            // Routing uses the channel the server returns. The link prefers PayUrl and falls back
            // to QrCode, so an alipay order with only a QR payload is shown as copyable text
            // rather than opened.
            string link = string.IsNullOrEmpty(res.PayUrl) ? res.QrCode : res.PayUrl;
            // A USDT order shows an address and an amount instead of a link.
            if (res.Channel == "usdt") { ShowUsdtDialog(res); return; }
            if (res.Channel == "wechat")
            {
                ShowLinkDialog(I18n.T("pay_wechat"), I18n.T("topup_wechat_instruction"), link);
                _refresh.Visible = true;
                return;
            }
            if (res.Channel == "alipay" && string.IsNullOrEmpty(res.PayUrl))
            {
                ShowLinkDialog(I18n.T("pay_alipay"), I18n.T("topup_alipay_link_instruction"), link);
                _refresh.Visible = true;
                return;
            }
            if (string.IsNullOrEmpty(link)) { ShowToast(I18n.T("order_failed", "no pay url")); return; }
            try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); Hint(I18n.T("topup_open_hint")); }
            catch { Hint(I18n.T("open_browser_failed", link)); }
            _refresh.Visible = true;
        }
        catch (Exception ex) { ShowToast(I18n.T("order_failed", ex.Message)); }
        finally { _busy = false; }
    }

    // USDT 充值：收款地址 + 应付数额，可分别复制；付款后可在对话框里校订。
    private void ShowUsdtDialog(CentralClient.TopupResult res)
    {
        // The copy callbacks read this result's address and amount. A refresh inside the dialog
        // passes the dialog as owner, so the progress and message boxes appear over it, and a
        // confirmed payment closes it.
        var dlg = new UsdtInfoForm(res.Address, res.Amount,
            () => CopyText(res.Address), () => CopyText(res.Amount));
        dlg.RefreshClick += async (_, _) => { if (await CheckPendingAsync(dlg)) dlg.Close(); };
        dlg.ShowDialog(this);
        // A payment confirmed inside the dialog has already cleared _pendingOrderNo, so the
        // refresh button stays hidden.
        if (_pendingOrderNo.Length > 0) _refresh.Visible = true;
    }

    /// UC 校订：查到已到账 → 提示并刷新余额，返回 true；否则返回 false。
    private async Task<bool> CheckPendingAsync(IWin32Window? owner)
    {
        // Returns false without a request when no order is pending or a check is already running.
        if (_pendingOrderNo.Length == 0 || _refreshing) return false;
        _refreshing = true;
        try
        {
            // 同步等待远端确认到账时给个等待提示（避免上游慢时无反馈、像卡死）。
            var progress = new ProgressDialog(I18n.T("topup_refresh"), I18n.T("topup_checking"));
            // The progress window is modeless so the await can go on; the inner finally closes it
            // whether the request returns or throws.
            progress.Show(owner ?? this);
            bool paid;
            // Only the exact status "paid" counts; any other answer shows the not-paid warning and
            // leaves the order pending for another try.
            try { paid = await _session.Api.WalletTopupRefreshAsync(_session.Settings.Token, _pendingOrderNo) == "paid"; }
            finally { progress.Close(); }

            if (paid)
            {
                _pendingOrderNo = "";
                _refresh.Visible = false;
                // Balance and channels reload without being awaited, so the notice appears while
                // LoadAsync runs.
                _ = LoadAsync();
                MessageBox.Show(owner ?? this, I18n.T("topup_paid_notice"), I18n.T("topup_paid_title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(owner ?? this, I18n.T("topup_not_paid"), I18n.T("topup_not_paid_title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return paid;
        }
        catch (Exception ex)
        {
            // A failed request shows its message and returns false, leaving the order pending.
            MessageBox.Show(owner ?? this, ex.Message, I18n.T("err_generic"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { _refreshing = false; }
    }

    private void CopyText(string text)
    {
        // Empty text is skipped, so a result without an address or amount copies nothing.
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); ShowToast(I18n.T("copied")); } catch { /* 剪贴板被占用 */ }
    }

    // 支付链接以“链接框 + 一键复制”的形式展示。
    private void ShowLinkDialog(string title, string instruction, string link)
    {
        // An empty link gives a failure toast instead of an empty dialog.
        if (string.IsNullOrEmpty(link)) { ShowToast(I18n.T("order_failed", "no pay url")); return; }
        using var form = new Form
        {
            Text = title, ClientSize = new Size(440, 210), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false,
        };
        var lbl = Widgets.Text(instruction, 9f, Theme.Sub);
        lbl.Bounds = new Rectangle(16, 14, 408, 44);
        var box = new TextBox { Text = link, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
        box.Bounds = new Rectangle(16, 62, 408, 76);
        var copy = new PillButton { Text = I18n.T("topup_copy_link"), Bounds = new Rectangle(16, 150, 180, 40), Radius = 10 };
        copy.Click += (_, _) =>
        {
            try { Clipboard.SetText(link); ShowToast(I18n.T("copied")); } catch { }
            form.Close();
        };
        var done = new PillButton { Text = I18n.T("cancel"), Outlined = true, Bounds = new Rectangle(244, 150, 180, 40), Radius = 10 };
        done.Click += (_, _) => form.Close();
        form.Controls.AddRange(new Control[] { lbl, box, copy, done });
        form.ShowDialog(this);
    }

    /// <summary>
    /// The hint wraps at 364 px, so longer text can add lines; Relayout then grows the window to
    /// keep it visible.
    /// </summary>
    private void Hint(string text) { _hint.Text = text; _hint.Visible = true; Relayout(); }
}
