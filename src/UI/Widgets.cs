using System.Drawing.Drawing2D;
using System.Linq;
using VaLink.Core;

namespace VaLink.UI;

/// <summary>用量进度条（底部 6px，宽度按比例，≥90% 转红）。</summary>
public sealed class UsageBar : Control
{
    /// <summary>
    /// Fraction of the bar to fill; OnPaint clamps it to 0..1, so values outside that range draw as
    /// empty or full.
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
        // The 6px track sits 7px above the bottom edge and the caption text fills the space above
        // it.
        int barTop = Height - 7;
        var track = new Rectangle(0, barTop, Width - 1, 6);
        using (var p = Theme.Round(track, 3))
        using (var b = new SolidBrush(Theme.CardAlt)) g.FillPath(b, p);
        double r = Math.Clamp(Ratio, 0, 1);
        if (r > 0)
        {
            // Any nonzero ratio draws at least 6px, so a tiny usage still shows a visible rounded
            // stub.
            int w = Math.Max(6, (int)(track.Width * r));
            using var p = Theme.Round(new Rectangle(0, barTop, w, 6), 3);
            // At 90% or more the fill switches from the brand colour to the danger colour.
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
    /// <summary>
    /// Context menus render with the system colour table, so the themed palette has to be passed to
    /// the base renderer here.
    /// </summary>
    public ThemedMenuRenderer() : base(new Palette()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in the muted colour; items that are enabled or have no Item use
        // the normal text colour.
        e.TextColor = e.Item?.Enabled == false ? Theme.Sub : Theme.Text;
        base.OnRenderItemText(e);
    }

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
