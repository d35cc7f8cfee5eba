/*
 * Custom-drawn WinForms controls built on the shared Theme colours, rounded paths from Theme.Round
 * and the accent gradient from Theme.AccentBrush. Each control turns on user painting with double
 * buffering. Mouse overrides set hover or pressed flags and call Invalidate, and OnPaint reads
 * those flags to pick its colours. Pixel sizes are written for 96 DPI and multiplied by DeviceDpi
 * / 96 at paint time. CardPanel differs from the others: it paints in OnPaintBackground and fills
 * its corners with the parent's colour instead of relying on a transparent back colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalteVio;

/// <summary>Modern flat button: neutral card or blue gradient primary.</summary>
internal class ModernButton : Control
{
    /// <summary>
    /// These flags are only read in OnPaint and are set by the mouse overrides below.
    /// </summary>
    private bool _hover, _down;
    public string? Glyph { get; set; }
    public ButtonKind Kind { get; set; } = ButtonKind.Secondary;
    /// <summary>
    /// Given in 96-DPI units and scaled in OnPaint.
    /// </summary>
    public int Radius { get; set; } = 8;

    public ModernButton()
    {
        // SupportsTransparentBackColor must be on before BackColor is set to Transparent on the
        // next line, since WinForms rejects a transparent back colour otherwise.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Theme.Text;
        Cursor = Cursors.Hand;
        Size = new Size(120, 36);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears _down, so a press dragged off the button is not left drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the one-pixel antialiased outline on pixel centres and inside
        // the right and bottom edges.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // For example, Radius 8 at 144 DPI gives 8 * 144 / 96 = 12 pixels.
        float r = Radius * DeviceDpi / 96f;

        // Disabled text is dimmed by default, but the Primary and Danger cases replace fg with
        // their own colours.
        Color fg = Enabled ? Theme.Text : Theme.TextDim;
        using (var path = Theme.Round(rect, r))
        {
            switch (Kind)
            {
                case ButtonKind.Primary:
                    using (var br = Theme.AccentBrush(rect)) g.FillPath(br, path);
                    // A white overlay lightens the gradient, with alpha 28 on hover and 50 when
                    // pressed. Pressed wins when both are set.
                    if (_hover || _down) { using var ov = new SolidBrush(Color.FromArgb(_down ? 50 : 28, 255, 255, 255)); g.FillPath(ov, path); }
                    // A disabled Primary button is darkened by a semi-transparent layer of the
                    // background colour.
                    if (!Enabled) { using var dim = new SolidBrush(Color.FromArgb(120, Theme.Bg)); g.FillPath(dim, path); }
                    fg = Color.White;
                    break;
                case ButtonKind.Danger:
                    // Danger looks only at hover: pressed and disabled states draw the same as
                    // normal.
                    using (var br = new SolidBrush(_hover ? Theme.Danger : Color.FromArgb(60, Theme.Danger))) g.FillPath(br, path);
                    fg = _hover ? Color.White : Color.FromArgb(255, 160, 175);
                    break;
                case ButtonKind.Ghost:
                    // Ghost draws nothing at rest and never draws a border.
                    if (_hover || _down) { using var br = new SolidBrush(_down ? Theme.CardHover : Theme.Card); g.FillPath(br, path); }
                    break;
                default:
                    // The Secondary/default style goes Card at rest, CardHover on hover and Border
                    // when pressed. Its outline lightens on hover.
                    using (var br = new SolidBrush(_down ? Theme.Border : (_hover ? Theme.CardHover : Theme.Card))) g.FillPath(br, path);
                    using (var pen = new Pen(_hover ? Color.FromArgb(70, 78, 102) : Theme.Border)) g.DrawPath(pen, path);
                    break;
            }
        }

        string text = Text ?? "";
        bool hasGlyph = !string.IsNullOrEmpty(Glyph);
        // The icon font is 98% of the text font's point size, so the glyph scales with Font.
        using var gf = new Font("Segoe MDL2 Assets", Font.SizeInPoints * 0.98f);
        var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        var glyphSize = hasGlyph ? TextRenderer.MeasureText(g, Glyph!, gf, Size.Empty, fmt) : Size.Empty;
        var textSize = text.Length > 0 ? TextRenderer.MeasureText(g, text, Font, Size.Empty, fmt) : Size.Empty;
        // The gap exists only when both a glyph and text are present: 8 pixels at 96 DPI, 12 at
        // 144.
        int gap = hasGlyph && text.Length > 0 ? (int)(8 * DeviceDpi / 96f) : 0;
        int total = glyphSize.Width + gap + textSize.Width;
        // The glyph, gap and text are centred as one group. For example, Width 340 with glyph 16,
        // gap 8 and text 60 gives total 84 and x = (340 - 84) / 2 = 128. When total exceeds Width,
        // x goes negative and the group is clipped on both sides.
        int x = (Width - total) / 2;
        // The draw rectangles are a few pixels wider than measured so rounding does not clip the
        // last character.
        if (hasGlyph) { TextRenderer.DrawText(g, Glyph!, gf, new Rectangle(x, 0, glyphSize.Width + 2, Height), fg, fmt); x += glyphSize.Width + gap; }
        if (text.Length > 0) TextRenderer.DrawText(g, text, Font, new Rectangle(x, 0, textSize.Width + 4, Height), fg, fmt);
    }
}

/// <summary>On/off switch with a sliding knob.</summary>
internal class ToggleSwitch : Control
{
    private bool _checked, _hover;

    public bool Checked
    {
        get => _checked;
        // Assigning the current value returns early, so CheckedChanged fires only on a real
        // change.
        set { if (_checked == value) return; _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler? CheckedChanged;

    /// <summary>Updates state and repaints without firing <see cref="CheckedChanged"/>.</summary>
    public void SetSilently(bool value) { _checked = value; Invalidate(); }

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(44, 24);
        Cursor = Cursors.Hand;
    }

    protected override void OnClick(EventArgs e)
    {
        // A disabled switch does not toggle, but base.OnClick still raises Click.
        if (Enabled) Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track height is the smaller of Height - 2 and Width / 1.8. At the default 44x24 that
        // is min(22, 24.4) = 22.
        float h = Math.Min(Height - 2, Width / 1.8f);
        var track = new RectangleF(1, (Height - h) / 2f, Width - 2, h);
        using (var path = Theme.Round(track, h / 2f))
        {
            // On uses the accent gradient. Off uses a neutral fill that lightens on hover.
            if (_checked) using (var br = Theme.AccentBrush(track)) g.FillPath(br, path);
            else using (var br = new SolidBrush(_hover ? Color.FromArgb(58, 65, 86) : Theme.Border)) g.FillPath(br, path);
        }
        // The knob sits 3 pixels inside the track. With h = 22, knobD = 16; off gives knobX = 4,
        // and on gives 43 - 16 - 3 = 24.
        float knobD = h - 6;
        float knobX = _checked ? track.Right - knobD - 3 : track.X + 3;
        // Only the knob shows the disabled state; the track colours ignore Enabled.
        using var k = new SolidBrush(Enabled ? Color.White : Color.Gray);
        g.FillEllipse(k, knobX, track.Y + 3, knobD, knobD);
    }
}

/// <summary>Sidebar navigation item with optional icon, selection marker and hover.</summary>
internal class NavButton : Control
{
    private bool _hover, _selected;
    public string? Glyph { get; set; }

    public bool Selected
    {
        get => _selected;
        // The setter has no equality check and raises no event. Any assignment repaints.
        set { _selected = value; Invalidate(); }
    }

    public NavButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(192, 42);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var dpi = DeviceDpi / 96f;
        var rect = new RectangleF(0, 0, Width - 1, Height - 1);
        if (_selected || _hover)
        {
            using var path = Theme.Round(rect, 8 * dpi);
            // Selected items get the Card colour, and hover alone gets a fixed darker fill.
            using var br = new SolidBrush(_selected ? Theme.Card : Color.FromArgb(22, 26, 37));
            g.FillPath(br, path);
        }
        if (_selected)
        {
            // The accent marker hugs the left edge, covering the middle half of the height, 3.5
            // scaled pixels wide.
            var marker = new RectangleF(0, Height * 0.25f, 3.5f * dpi, Height * 0.5f);
            using var path = Theme.Round(marker, 1.7f * dpi);
            using var br = Theme.AccentBrush(marker);
            g.FillPath(br, path);
        }
        var textColor = _selected ? Theme.Text : Theme.TextDim;
        // Hover brightens the text of an unselected item to full Text colour.
        if (_hover && !_selected) textColor = Theme.Text;
        var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        int x = (int)(16 * dpi);
        if (!string.IsNullOrEmpty(Glyph))
        {
            using var gf = new Font("Segoe MDL2 Assets", Font.SizeInPoints * 1.05f);
            TextRenderer.DrawText(g, Glyph, gf, new Rectangle(x, 0, (int)(24 * dpi), Height),
                _selected ? Theme.Accent2 : textColor, fmt);
            // The text advances 32 scaled pixels: the 24-pixel glyph box plus an 8-pixel gap.
            x += (int)(32 * dpi);
        }
        // Bold is applied only to the selected item. The derived font is created and disposed on
        // every paint.
        using var tf = new Font(Font, _selected ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(g, Text, tf, new Rectangle(x, 0, Width - x, Height), textColor, fmt);
    }
}

/// <summary>Large card with glyph, title and subtitle; whole tile is clickable.</summary>
internal class Tile : Control
{
    private bool _hover;
    public string? Glyph { get; set; }
    public string? Title { get; set; }
    public string? Sub { get; set; }

    public Tile()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(214, 124);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        float dpi = DeviceDpi / 96f;
        using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12 * dpi))
        {
            using (var br = new SolidBrush(_hover ? Theme.CardHover : Theme.Card)) g.FillPath(br, path);
            // On hover the border takes the accent colour at alpha 110.
            using var pen = new Pen(_hover ? Color.FromArgb(110, Theme.Accent) : Theme.Border, 1f);
            g.DrawPath(pen, path);
        }
        // The icon is a 40-pixel rounded square inset 16 pixels from the top-left, all scaled by
        // dpi.
        var iconRect = new RectangleF(16 * dpi, 16 * dpi, 40 * dpi, 40 * dpi);
        using (var ipath = Theme.Round(iconRect, 10 * dpi))
        using (var br = Theme.AccentBrush(iconRect)) g.FillPath(br, ipath);
        var fmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        // The glyph font is fixed at 14 points, independent of the control's Font.
        using (var gf = new Font("Segoe MDL2 Assets", 14f)) TextRenderer.DrawText(g, Glyph ?? "", gf, Rectangle.Round(iconRect), Color.White, fmt);

        // Title and subtitle stay on one line. Text too long for the box is cut with an ellipsis.
        var fmtL = TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding |
                   TextFormatFlags.EndEllipsis;
        using (var tf = new Font("Segoe UI", 11f, FontStyle.Bold))
            TextRenderer.DrawText(g, Title ?? "", tf, new Rectangle((int)(16 * dpi), (int)(68 * dpi), Width - (int)(24 * dpi), (int)(24 * dpi)), Theme.Text, fmtL);
        using (var sf = new Font("Segoe UI", 9f))
            TextRenderer.DrawText(g, Sub ?? "", sf, new Rectangle((int)(16 * dpi), (int)(94 * dpi), Width - (int)(24 * dpi), (int)(20 * dpi)), Theme.TextDim, fmtL);
    }
}

/// <summary>Rounded dark card panel with subtle border, used for grouping settings.</summary>
internal class CardPanel : Panel
{
    /// <summary>
    /// Radius is given in 96-DPI units and scaled when painting.
    /// </summary>
    public Color Fill { get; set; } = Theme.Card;
    public int Radius { get; set; } = 12;

    public CardPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// The card is drawn as background, so child controls paint on top of it. The corners outside
    /// the rounded shape are filled with the parent's BackColor, or Theme.Bg without a parent, so
    /// they blend in.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var bgBrush = new SolidBrush(Parent?.BackColor ?? Theme.Bg)) g.FillRectangle(bgBrush, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float dpi = DeviceDpi / 96f;
        using var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius * dpi);
        using (var br = new SolidBrush(Fill)) g.FillPath(br, path);
        using var pen = new Pen(Theme.Border);
        g.DrawPath(pen, path);
    }
}
