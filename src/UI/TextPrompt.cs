/*
 * Modal single-field prompt that reports through DialogResult: OK comes from the OK button or
 * Enter, Cancel from the close button, the cancel button or Escape, and callers read Value after
 * ShowDialog returns. The optional hint adds a label and extra height.
 */
using VaLink.Core;

namespace VaLink.UI;

/// <summary>Compact modal text prompt.</summary>
public sealed class TextPrompt : BaseForm
{
    private readonly TextBox _box;
    /// <summary>
    /// Trimmed on every read, so callers never see leading or trailing spaces.
    /// </summary>
    public string Value => _box.Text.Trim();

    public TextPrompt(string title, string label, string initial = "", bool password = false,
                      string okText = "确定", string hint = "")
    {
        // The dialog grows by 36 pixels when a hint is given, making room for the hint at y 126
        // above the buttons, which sit 58 pixels from the bottom (138 without a hint, 174 with
        // one).
        ClientSize = new Size(360, string.IsNullOrEmpty(hint) ? 196 : 232);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var caption = Widgets.Text(title, 10.5f, Theme.Text, true);
        caption.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕",
            (_, _) => { DialogResult = DialogResult.Cancel; });
        close.Location = new Point(ClientSize.Width - 36, 14);

        var field = Widgets.Input(label, password, label, out _box, 60);
        field.Bounds = new Rectangle(18, 58, ClientSize.Width - 36, 60);
        _box.Text = initial;

        var ok = new PillButton
        {
            Bounds = new Rectangle(18, ClientSize.Height - 58, 152, 42),
            Text = okText,
            Radius = 11,
            Font = new Font("Segoe UI Semibold", 9.5f)
        };
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; };
        var cancel = new PillButton
        {
            Bounds = new Rectangle(ClientSize.Width - 170, ClientSize.Height - 58, 152, 42),
            Text = I18n.T("cancel"),
            Outlined = true,
            Radius = 11
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };

        Controls.AddRange(new Control[] { mark, caption, close, field, ok, cancel });

        if (!string.IsNullOrEmpty(hint))
        {
            var hintLabel = Widgets.Text(hint, 8f, Theme.Sub, false);
            hintLabel.Location = new Point(18, 126);
            // Limits the hint to the field's width; a height of 0 places no limit on height.
            hintLabel.MaximumSize = new Size(ClientSize.Width - 36, 0);
            Controls.Add(hintLabel);
        }

        EnableDrag(caption);
        EnableDrag(mark);

        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) DialogResult = DialogResult.OK;
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };
        Shown += (_, _) => _box.Focus();
    }
}
