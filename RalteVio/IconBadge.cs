/*
 * Draws a rounded square filled with the accent gradient and centres a white icon-font glyph on
 * it, sized from the control's height. All drawing happens in OnPaint and is repeated on each
 * resize.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalteVio;

/// Icon + gradient squircle - the main app icon, rendered live.
internal class IconBadge : Control
{
    public string Glyph { get; set; }

    public IconBadge()
    {
        // Custom double-buffered painting that redraws on resize; the transparent back colour is
        // only allowed because of this style flag.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new RectangleF(0, 0, Width - 1, Height - 1);
        // The corner radius is 28% of the width, so a 50 px badge gets a 14 px radius.
        using (var path = Theme.Round(rect, Width * 0.28f))
        using (var brush = Theme.AccentBrush(rect))
            g.FillPath(brush, path);

        // The glyph is 36% of the height in pixels, so a 50 px badge draws an 18 px icon.
        using var fb = new Font("Segoe MDL2 Assets", Height * 0.36f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.DrawString(Glyph ?? "", fb, Brushes.White, rect, sf);
    }
}
