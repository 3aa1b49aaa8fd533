/*
 * Custom-drawn controls and small builders that take every colour and rounded shape from Theme, so
 * forms such as the top-up window share one look. UsageBar, Card and PillButton paint themselves
 * with double buffering and Theme.Round paths. ThemedMenuRenderer swaps the menu colour table for
 * theme colours. Widgets makes labels, links, check boxes and input cards, and its Blend supplies
 * PillButton's hover and disabled colours.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using VaLink.Core;

namespace VaLink.UI;

/// <summary>用量进度条（底部 6px，宽度按比例，≥90% 转红）。</summary>
public sealed class UsageBar : Control
{
    /// <summary>
    /// Fraction of the bar to fill; values outside 0–1 are clamped when drawn, and setting it does
    /// not repaint by itself.
    /// </summary>
    public double Ratio { get; set; }

    public UsageBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = 26;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The bar takes 6 px near the bottom with 1 px below it, and the text fills the space
        // above, less a 2 px gap. At the default height of 26, the bar starts at y = 19 and the
        // text area is 17 px tall.
        int barTop = Height - 7;
        var track = new Rectangle(0, barTop, Width - 1, 6);
        using (var p = Theme.Round(track, 3))
        using (var b = new SolidBrush(Theme.CardAlt)) g.FillPath(b, p);
        double r = Math.Clamp(Ratio, 0, 1);
        if (r > 0)
        {
            // At least 6 px is filled, so a small ratio still shows a rounded cap. On a 200 px
            // track, 0.01 gives 2 px, raised to 6; 0.95 gives 190 px in the danger colour, which
            // applies from 0.9 up.
            int w = Math.Max(6, (int)(track.Width * r));
            using var p = Theme.Round(new Rectangle(0, barTop, w, 6), 3);
            using var b = new SolidBrush(r >= 0.9 ? Theme.Danger : Theme.Brand);
            g.FillPath(b, p);
        }
        TextRenderer.DrawText(g, Text, Theme.FontSmall, new Rectangle(0, 0, Width, barTop - 2),
            Theme.Sub, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>跟随主题的上下文菜单配色（菜单本质是系统 Win32 弹窗，需换 ProfessionalColorTable）。</summary>
public sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
{
    public ThemedMenuRenderer() : base(new Palette()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items draw in the secondary colour; a missing item counts as enabled.
        e.TextColor = e.Item?.Enabled == false ? Theme.Sub : Theme.Text;
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// Each getter reads Theme when it is asked; only these entries change, and the rest keep the
    /// professional renderer's defaults.
    /// </summary>
    private sealed class Palette : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.Card;
        public override Color ImageMarginGradientBegin => Theme.Card;
        public override Color ImageMarginGradientMiddle => Theme.Card;
        public override Color ImageMarginGradientEnd => Theme.Card;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Border;
        public override Color MenuItemSelected => Theme.Hover;
        public override Color MenuItemSelectedGradientBegin => Theme.Hover;
        public override Color MenuItemSelectedGradientEnd => Theme.Hover;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Border;
    }
}

/// <summary>Small builders for the controls that every form shares.</summary>
public static class Widgets
{
    /// <summary>The brand's rounded square with its initial.</summary>
    public static Control BrandMark(int size)
    {
        // The corner radius is a quarter of the size and the letter 42% of it in points: size 22
        // gives radius 5 and about 9.2 pt.
        var mark = new Panel { Size = new Size(size, size), BackColor = Color.Transparent };
        mark.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.Round(new Rectangle(0, 0, size - 1, size - 1), size / 4);
            using var fill = new SolidBrush(Theme.Brand);
            e.Graphics.FillPath(fill, path);
            using var font = new Font("Segoe UI Semibold", size * 0.42f);
            TextRenderer.DrawText(e.Graphics, "V", font, new Rectangle(0, 0, size, size), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        return mark;
    }

    /// <summary>
    /// Labels size themselves to their text; UseMnemonic is off, so an "&amp;" in translated text
    /// shows as is instead of marking an access key.
    /// </summary>
    public static Label Text(string text, float size, Color color, bool bold = false) => new()
    {
        AutoSize = true,
        UseMnemonic = false,
        Text = text,
        Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = color,
        BackColor = Color.Transparent,
    };

    /// <summary>A title-bar glyph button (✕, —).</summary>
    public static Label WindowButton(string glyph, EventHandler onClick)
    {
        var button = new Label
        {
            AutoSize = false, Size = new Size(26, 26), Text = glyph, Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f),
            ForeColor = Theme.Sub, BackColor = Color.Transparent,
        };
        button.MouseEnter += (_, _) => button.ForeColor = Theme.Text;
        button.MouseLeave += (_, _) => button.ForeColor = Theme.Sub;
        button.Click += onClick;
        return button;
    }

    /// <summary>A card holding a caption over a borderless text box.</summary>
    public static Card Input(string label, bool password, string placeholder, out TextBox box, int height)
    {
        // The card is 300 px wide and the box sits 30 px above its bottom edge with 14 px side
        // margins: height 58 puts the box at y = 28, 272 px wide. The right anchor keeps those
        // margins if the card is resized.
        var card = new Card { Size = new Size(300, height) };
        var caption = Text(label, 7.5f, Theme.Sub);
        caption.Location = new Point(14, 7);
        box = new TextBox
        {
            BorderStyle = BorderStyle.None, UseSystemPasswordChar = password,
            Bounds = new Rectangle(14, height - 30, 272, 22),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            Font = new Font("Segoe UI", 10f), BackColor = Theme.Card, ForeColor = Theme.Text,
        };
        if (placeholder.Length > 0) box.PlaceholderText = placeholder;
        card.Controls.AddRange([caption, box]);
        return card;
    }

    public static CheckBox Check(string text, bool isChecked) => new()
    {
        AutoSize = true, Text = text, Checked = isChecked, Cursor = Cursors.Hand,
        Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.Text, BackColor = Color.Transparent,
    };

    public static Label Link(string text, EventHandler onClick)
    {
        var link = Text(text, 8.5f, Theme.Brand);
        link.Cursor = Cursors.Hand;
        link.Click += onClick;
        return link;
    }

    /// <summary>a at t = 0, b at t = 1.</summary>
    public static Color Blend(Color a, Color b, double t)
    {
        // Each channel moves linearly and is truncated; alpha is dropped, so the result is opaque.
        // Black to white at t = 0.12 gives 30 per channel (30.6 truncated).
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB; Abs lets negative sizes
        // scale too. 1536 gives "1.5 KB", 5,000,000 gives "4.77 MB", and larger values stay in TB.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return $"{value:0.##} {units[unit]}";
    }

    /// <summary>
    /// Unix seconds shown in local time to the minute; values outside DateTimeOffset's range throw.
    /// </summary>
    public static string FormatDate(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}

/// <summary>A rounded panel in the card colour.</summary>
public class Card : Panel
{
    private const int Radius = 14;

    public Card()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Theme.Card;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The corners take the colour of the first ancestor that has one of its own.
        var under = Parent;
        while (under != null && under.BackColor.A < 255) under = under.Parent;
        // With no opaque ancestor the corners fall back to Theme.Bg. The path then gets the fill
        // and a border, and Width - 1 and Height - 1 keep the 1 px pen inside the control.
        e.Graphics.Clear(under?.BackColor ?? Theme.Bg);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var fill = new SolidBrush(BackColor);
        e.Graphics.FillPath(fill, path);
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>A rounded button, filled or outlined, with a hover colour and a busy state that ignores clicks.</summary>
public class PillButton : Control
{
    private bool _hover;
    private bool _busy;
    private bool _outlined;

    public Color Fill { get; set; } = Theme.Brand;
    public Color HoverFill { get; set; } = Widgets.Blend(Theme.Brand, Color.White, 0.12);
    public int Radius { get; set; } = 10;
    public bool Outlined { get => _outlined; set { _outlined = value; Invalidate(); } }
    /// <summary>
    /// Setting Outlined or Busy repaints at once.
    /// </summary>
    public bool Busy { get => _busy; set { _busy = value; Invalidate(); } }

    public PillButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9f);
        Size = new Size(120, 38);
    }

    protected override void OnClick(EventArgs e)
    {
        // Busy or disabled buttons swallow the click, so handlers attached to Click do not run.
        if (_busy || !Enabled) return;
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        Color text;
        // Outlined buttons ignore Fill, HoverFill and Enabled: they use the card colour, or the
        // hover colour under the pointer, with a border and the main text colour.
        if (_outlined)
        {
            using var fill = new SolidBrush(_hover ? Theme.Hover : Theme.Card);
            g.FillPath(fill, path);
            using var pen = new Pen(Theme.Border);
            g.DrawPath(pen, path);
            text = Theme.Text;
        }
        else
        {
            // A busy filled button keeps the plain fill even under the pointer; a disabled one is
            // blended halfway toward the background, and its text stays white.
            var color = _hover && !_busy ? HoverFill : Fill;
            using var fill = new SolidBrush(Enabled ? color : Widgets.Blend(color, Theme.Bg, 0.5));
            g.FillPath(fill, path);
            text = Color.White;
        }
        // Busy appends " …" to the text; text too long for the button ends in an ellipsis.
        TextRenderer.DrawText(g, _busy ? Text + " …" : Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
