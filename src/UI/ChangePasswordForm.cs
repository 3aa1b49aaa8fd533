/*
 * Shows a modal dialog that checks a new password locally, sends the change through the session's
 * API and, on success, updates the stored secrets before closing with OK. The constructor only
 * lays out controls and wires the save button to SubmitAsync, where all validation and server work
 * happen, and every outcome is reported through the single message label.
 */
using VaLink.Core;

namespace VaLink.UI;

public sealed class ChangePasswordForm : BaseForm
{
    private readonly Session _session;
    private readonly TextBox _old;
    private readonly TextBox _new;
    private readonly TextBox _confirm;
    private readonly Label _message;

    public ChangePasswordForm(Session session)
    {
        _session = session;
        ClientSize = new Size(380, 330);
        StartPosition = FormStartPosition.CenterParent;

        var mark = Widgets.BrandMark(22);
        mark.Location = new Point(18, 16);
        var caption = Widgets.Text(I18n.T("change_password"), 10.5f, Theme.Text, true);
        caption.Location = new Point(48, 20);
        var close = Widgets.WindowButton("✕", (_, _) => Close());
        close.Location = new Point(ClientSize.Width - 36, 14);

        var oldCard = Widgets.Input(I18n.T("old_password"), true, "", out _old, 58);
        oldCard.Bounds = new Rectangle(18, 56, ClientSize.Width - 36, 58);
        var newCard = Widgets.Input(I18n.T("new_password"), true, "", out _new, 58);
        newCard.Bounds = new Rectangle(18, 122, ClientSize.Width - 36, 58);
        var confirmCard = Widgets.Input(I18n.T("confirm"), true, "", out _confirm, 58);
        confirmCard.Bounds = new Rectangle(18, 188, ClientSize.Width - 36, 58);

        _message = Widgets.Text("", 8f, Theme.Danger, false);
        _message.Location = new Point(18, 252);

        var save = new PillButton
        {
            Bounds = new Rectangle(18, 272, ClientSize.Width - 36, 42),
            Text = I18n.T("save"),
            Radius = 11,
            Font = new Font("Segoe UI Semibold", 9.5f)
        };
        save.Click += async (_, _) => await SubmitAsync();

        Controls.AddRange(new Control[] { mark, caption, close, oldCard, newCard, confirmCard, _message, save });
        EnableDrag(caption);
        EnableDrag(mark);
    }

    private async Task SubmitAsync()
    {
        // Checks stop at the first failure: a 5-character new password fails here before the match
        // check, and a UC-managed account is refused only after both local checks pass.
        if (_new.Text.Length < 6) { _message.Text = I18n.T("password_too_short"); return; }
        if (_new.Text != _confirm.Text) { _message.Text = I18n.T("password") + " ≠ " + I18n.T("confirm"); return; }
        // A null Account counts as not managed, because the comparison with true is then false.
        if (_session.Account?.UcManaged == true) { _message.Text = I18n.T("uc_managed"); return; }

        _message.ForeColor = Theme.Sub;
        _message.Text = I18n.T("loading");
        try
        {
            // Any exception from this call or from saving secrets below lands in the catch, shows
            // its message and leaves the form open for another try.
            await _session.Api.ChangePasswordAsync(_session.Settings.Token, _old.Text, _new.Text);
            // The stored password is replaced only when the account is remembered, but Save runs
            // either way.
            if (_session.Settings.RememberAccount)
                _session.Secrets.Password = _new.Text;
            _session.Secrets.Save();
            _message.ForeColor = Theme.Ok;
            _message.Text = I18n.T("password_changed");
            // The short pause keeps the success text visible before the dialog closes with OK.
            await Task.Delay(700);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _message.ForeColor = Theme.Danger;
            _message.Text = I18n.T("password_failed", ex.Message);
        }
    }
}
