using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RalteVio;

/// <summary>
/// The notification at the bottom right of the working area: one at a time, shown without taking
/// focus, closed by itself after its time. It owns the image it shows.
/// </summary>
internal sealed class ToastForm : Form
{
    private const int W = 360, Pad = 20;
    /// <summary>
    /// At most one toast is tracked; Notify closes it before showing the next.
    /// </summary>
    private static ToastForm? _current;

    private ToastKind _kind;
    private string _title = "", _text = "";
    private readonly Bitmap? _image;
    private double _progress;
    private Rectangle _titleR, _textR, _imageR, _barR;
    private readonly List<ModernButton> _buttons = new();
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly Font _titleFont = new("Segoe UI", 10.5f, FontStyle.Bold);

    public static bool IsShowing => _current is { IsDisposed: false, Visible: true };

    /// <summary>
    /// Shows a toast in place of the current one. Returns null when notifications are turned off;
    /// errors always show.
    /// </summary>
    public static ToastForm? Notify(ToastKind kind, string title, string text, Bitmap? image = null, int seconds = 4, params (string, Action)[] actions)
    {
        if (kind != ToastKind.Error && !SettingsStore.Current.ShowNotifications)
        {
            // The toast owns the image it is handed, so an image never shown is freed here. Either
            // way, callers must not use it after Notify.
            image?.Dispose();
            return null;
        }
        CloseCurrent();
        var toast = new ToastForm(image);
        toast.SetContent(kind, title, text, seconds, actions);
        _current = toast;
        toast.Show();
        return toast;
    }

    public static void CloseCurrent()
    {
        var t = _current;
        // Cleared before Close, so _current never points at a closing form.
        _current = null;
        if (t is { IsDisposed: false }) t.Close();
    }

    private ToastForm(Bitmap? image)
    {
        _image = image;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5f);
        Text = "RalteVio";
        // Close on this modeless form also disposes it, and the image with it.
        _timer.Tick += (_, _) => Close();
    }

    /// <summary>
    /// Shown without taking focus. The styles below also keep it out of Alt+Tab and stop a click
    /// from activating it.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80 | 0x08000000; // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
            return cp;
        }
    }

    /// <summary>Replaces what the toast says and its buttons, and restarts its time.</summary>
    public void SetContent(ToastKind kind, string title, string text, int seconds, params (string, Action)[] actions)
    {
        _kind = kind;
        _title = title;
        _text = text;
        foreach (var b in _buttons) { Controls.Remove(b); b.Dispose(); }
        _buttons.Clear();

        // Layout runs down from y = 14. Title plus one 17 px text line gives y = 14 + 26 + 17 + 10
        // = 67, so the form is 73 px tall.
        int inner = W - Pad * 2, y = 14;
        _titleR = new Rectangle(Pad, y, inner, 24);
        y += 26;
        var textSize = TextRenderer.MeasureText(text ?? "", Font, new Size(inner, 0), TextFormatFlags.WordBreak);
        _textR = new Rectangle(Pad, y, inner, textSize.Height);
        y += textSize.Height + 10;
        _imageR = Rectangle.Empty;
        if (_image != null)
        {
            // The preview fits the toast's width and at most 150 px of height.
            float s = Math.Min(1f, Math.Min((float)inner / _image.Width, 150f / _image.Height));
            // An 800 × 600 image gets s = min(1, 320/800, 150/600) = 0.25, so 200 × 150. Since s ≤
            // 1, small images are never enlarged, and Max keeps a thin one at least 1 px.
            var size = new Size(Math.Max(1, (int)(_image.Width * s)), Math.Max(1, (int)(_image.Height * s)));
            _imageR = new Rectangle(new Point(Pad, y), size);
            y += size.Height + 10;
        }
        _barR = Rectangle.Empty;
        if (kind == ToastKind.Progress)
        {
            _barR = new Rectangle(Pad, y, inner, 6);
            y += 16;
        }
        int x = Pad;
        foreach (var (label, action) in actions)
        {
            var b = new ModernButton
            {
                Text = label,
                Kind = _buttons.Count == 0 ? ButtonKind.Primary : ButtonKind.Secondary,
                Location = new Point(x, y),
                Size = new Size(TextRenderer.MeasureText(label, Font).Width + 28, 30),
            };
            // The toast closes first, so a toast that the action shows is not closed with it.
            b.Click += (_, _) => { Close(); action(); };
            Controls.Add(b);
            _buttons.Add(b);
            x += b.Width + 8;
        }
        if (_buttons.Count > 0) y += 30 + 10;

        var wa = Screen.PrimaryScreen.WorkingArea;
        // The toast sits 16 px in from the bottom-right of the primary working area, so taller
        // content grows upward.
        Bounds = new Rectangle(wa.Right - W - 16, wa.Bottom - (y + 6) - 16, W, y + 6);
        _timer.Stop();
        // Zero or negative seconds count as 1 s. Restarting gives new content its full time.
        _timer.Interval = Math.Max(1, seconds) * 1000;
        _timer.Start();
        Invalidate();
    }

    /// <summary>The progress bar's value, 0 to 1.</summary>
    public void SetProgress(double value)
    {
        _progress = Math.Max(0, Math.Min(1, value));
        Invalidate(_barR);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var color = _kind switch
        {
            ToastKind.Success => Color.FromArgb(34, 197, 94),
            ToastKind.Error => Theme.Danger,
            ToastKind.Progress => Theme.Accent,
            _ => Theme.Accent2,
        };
        using (var strip = new SolidBrush(color)) g.FillRectangle(strip, 0, 0, 4, Height);
        using (var pen = new Pen(Theme.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

        var one = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, _title, _titleFont, _titleR, Theme.Text, one);
        TextRenderer.DrawText(g, _text, Font, _textR, Theme.TextDim, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        if (_image != null) g.DrawImage(_image, _imageR);
        if (!_barR.IsEmpty)
        {
            using (var track = Theme.Round(_barR, 3))
            using (var br = new SolidBrush(Theme.Border)) g.FillPath(br, track);
            var done = new RectangleF(_barR.X, _barR.Y, (float)(_barR.Width * _progress), _barR.Height);
            // A filled part under 1 px wide is not drawn.
            if (done.Width >= 1)
                using (var fill = Theme.Round(done, 3))
                using (var br = Theme.AccentBrush(_barR)) g.FillPath(br, fill);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Only the current toast clears _current, so a replaced toast closing later leaves its
        // successor tracked.
        if (_current == this) _current = null;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _image?.Dispose();
            _titleFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
