using System;
using System.Drawing;

namespace RalteVio;

/// <summary>
/// A captured image pinned on screen where it was taken: borderless, on top, dragged with the mouse,
/// closed with Esc, a double click or its menu. It owns the image and frees it when closed.
/// </summary>
internal sealed class PinForm : Form
{
    private readonly Bitmap _image;
    private Point _grab;
    private bool _dragging;

    public PinForm(Bitmap image, Point location)
    {
        _image = image;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        KeyPreview = true;
        Text = "RalteVio";
        Icon = Program.AppIcon;
        // A one-pixel accent border around the image.
        BackColor = Theme.Accent;
        // Two extra pixels each way leave a 1-px border on every side. A 120 × 90 image gives a
        // 122 × 92 form, drawn at (1, 1) in OnPaint.
        Bounds = new Rectangle(location, new Size(image.Width + 2, image.Height + 2));
        Cursor = Cursors.SizeAll;

        var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false };
        // The pin keeps and later frees _image, so the save gets a copy of its own.
        menu.Items.Add(TrayApp.MenuItem("Kaydet…", () => TrayApp.Instance?.SaveImage(ImageUtil.Clone(_image), true)));
        menu.Items.Add(TrayApp.MenuItem("Kapat", Close));
        ContextMenuStrip = menu;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImage(_image, new Rectangle(1, 1, _image.Width, _image.Height));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _dragging = true;
        _grab = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Screen coordinates are used because the form moves under the mouse. Subtracting the grab
        // offset keeps the same image point under the cursor.
        if (_dragging) Location = new Point(Cursor.Position.X - _grab.X, Cursor.Position.Y - _grab.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left) Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ContextMenuStrip?.Dispose();
            _image.Dispose();
        }
        base.Dispose(disposing);
    }
}
