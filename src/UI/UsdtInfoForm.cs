using VaLink.Core;

namespace VaLink.UI;

/// <summary>USDT top-up: the deposit address and the exact amount, each with a copy button, and a status check.</summary>
public sealed class UsdtInfoForm : BaseForm
{
    public event EventHandler? RefreshClick;

    public UsdtInfoForm(string address, string amount, Action copyAddress, Action copyAmount)
    {
        Text = I18n.T("topup_usdt_title");
        ClientSize = new Size(400, 300);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var title = Widgets.Text(I18n.T("topup_usdt_title"), 10.5f, Theme.Text, true);
        title.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => Close());
        close.Location = new Point(ClientSize.Width - 36, 14);
        Controls.AddRange([mark, title, close]);
        EnableDrag(title);
        EnableDrag(mark);

        var top = 56;
        foreach (var (caption, value, copy) in new[] { (I18n.T("topup_usdt_address"), address, copyAddress), (I18n.T("topup_usdt_amount"), amount, copyAmount) })
        {
            var card = new Card { Bounds = new Rectangle(18, top, 364, 70) };
            var cap = Widgets.Text(caption, 8f, Theme.Sub);
            cap.Location = new Point(14, 8);
            var box = new TextBox
            {
                Text = value, ReadOnly = true, BorderStyle = BorderStyle.None, Bounds = new Rectangle(14, 36, 250, 22),
                Font = new Font("Consolas", 9.5f), BackColor = Theme.Card, ForeColor = Theme.Text,
            };
            var button = new PillButton { Text = I18n.T("copy"), Bounds = new Rectangle(274, 28, 76, 32), Outlined = true };
            button.Click += (_, _) => copy();
            card.Controls.AddRange([cap, box, button]);
            Controls.Add(card);
            top += 80;
        }

        var refresh = new PillButton
        {
            Text = I18n.T("topup_refresh"), Bounds = new Rectangle(18, top + 8, 364, 42), Radius = 11,
            Font = new Font("Segoe UI Semibold", 9.5f),
        };
        refresh.Click += (_, e) => RefreshClick?.Invoke(this, e);
        Controls.Add(refresh);
    }
}
