namespace VaLink.UI;

/// <summary>A small window that says something is under way; the caller closes it.</summary>
public sealed class ProgressDialog : BaseForm
{
    public ProgressDialog(string title, string text)
    {
        Text = title;
        ClientSize = new Size(300, 110);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var caption = Widgets.Text(title, 10f, Theme.Text, true);
        caption.Location = new Point(18, 16);
        var body = Widgets.Text(text, 9f, Theme.Sub);
        body.Location = new Point(18, 50);
        body.MaximumSize = new Size(264, 0);
        Controls.AddRange([caption, body]);
        EnableDrag(caption);
    }
}
