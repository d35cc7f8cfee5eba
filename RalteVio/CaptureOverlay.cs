/*
 * Runs a full-screen capture session over a frozen image of the whole virtual desktop: the user
 * picks a region by dragging, or by clicking a detected window or monitor, then annotates it and
 * picks an action, which sets Result and closes the form. Every point is in form coordinates,
 * where (0,0) is the virtual origin and shot pixel (x,y) lies under form point (x,y). The
 * constructor records each monitor's rectangle and scale factor so toolbars, pills and fonts are
 * sized for the monitor they appear on. Mouse and key handlers change the state fields, re-run
 * LayoutButtons when the selection changes and request a repaint, either full or of the old and
 * new chrome areas. OnPaint and RenderResult both draw from that state through ShapeRenderer, and
 * committed shapes move between _shapes and _redo through AddShape, Undo and Redo.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace RalteVio;

/// <summary>
/// Disposes _dim, the timer, the shapes and the text box, but not the shot bitmap passed to the
/// constructor, so that bitmap stays with the caller.
/// </summary>
internal sealed class CaptureOverlay : Form
{
    // --- monitor-aware coordinates -----------------------------------------
    // The virtual bitmap spans all monitors, each possibly with its own DPI.
    // Overlay form coords are relative to the virtual origin (this.Bounds).
    private readonly List<Rectangle> _monitors = new();
    /// <summary>
    /// Index-aligned with _monitors: both lists are filled in the same loop in the constructor, so
    /// one index from MonitorIndex serves both.
    /// </summary>
    private readonly List<float> _scales = new();

    /// <summary>
    /// Returns the rectangle, in form coordinates, of the monitor under or nearest to p, or the
    /// whole client area when no monitors were recorded.
    /// </summary>
    private Rectangle MonitorFor(Point p)
    {
        // Guard needed because MonitorIndex returns 0 on an empty list and indexing would then
        // throw.
        if (_monitors.Count == 0) return ClientBounds;
        return _monitors[MonitorIndex(p)];
    }

    /// <summary>
    /// The first monitor that contains p wins; otherwise the nearest by squared distance to its
    /// rectangle, with the first one kept on ties.
    /// </summary>
    private int MonitorIndex(Point p)
    {
        // Rectangle.Contains excludes the Right and Bottom edges, so a point on a shared edge
        // belongs to the monitor that starts there.
        for (int i = 0; i < _monitors.Count; i++)
            if (_monitors[i].Contains(p)) return i;
        // Point is outside every monitor: use the nearest one.
        int best = 0; double bestD = double.MaxValue;
        // Reached only when no monitor contains p, for example a point in a gap between monitors
        // of different sizes.
        for (int i = 0; i < _monitors.Count; i++)
        {
            var m = _monitors[i];
            // Distance from p to the rectangle along x, zero when p lies between Left and Right;
            // e.g. Left 0, Right 1920, p.X 2000 gives max(0, max(-2000, 80)) = 80.
            double dx = Math.Max(0, Math.Max(m.Left - p.X, p.X - m.Right));
            double dy = Math.Max(0, Math.Max(m.Top - p.Y, p.Y - m.Bottom));
            // Squared distance is enough for comparison; with dx 80 and dy 0, d is 6400.
            double d = dx * dx + dy * dy;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Scale factor of the monitor under or nearest to p, or 1 when none were recorded, so layout
    /// falls back to unscaled sizes.
    /// </summary>
    private float ScaleFor(Point p)
    {
        if (_scales.Count == 0) return 1f;
        return _scales[MonitorIndex(p)];
    }

    /// <summary>
    /// Integer halving truncates: a 5 px wide rectangle at X 10 gives a centre X of 12.
    /// </summary>
    private static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>Scale factor of the monitor the current selection lives on.</summary>
    private float K => ScaleFor(_hasSel ? Center(_sel) : _mouse);

    /// <summary>
    /// Scales a base size by K and rounds; at K 1.5, S(14) is 21 and S(8) is 12.
    /// </summary>
    private int S(float v) => (int)Math.Round(v * K);
    // -----------------------------------------------------------------------

    private readonly Bitmap _shot;
    /// <summary>
    /// Copy of the shot with a translucent dark scrim baked in once, so each paint copies pixels
    /// instead of blending the scrim again.
    /// </summary>
    private readonly Bitmap _dim;
    /// <summary>
    /// Virtual desktop bounds in screen coordinates; adding its X and Y converts form points back
    /// to screen points.
    /// </summary>
    private readonly Rectangle _vb;
    /// <summary>
    /// Settings object; LastColor and LastWidth are written back whenever the colour or width
    /// changes.
    /// </summary>
    private readonly AppSettings _s;
    /// <summary>
    /// Committed annotations in drawing order; RenderResult and OnPaint draw them in this order, so
    /// later shapes cover earlier ones.
    /// </summary>
    private readonly List<Shape> _shapes = new();
    /// <summary>
    /// Undone shapes; the last element is the next to be redone, and any new shape empties it.
    /// </summary>
    private readonly List<Shape> _redo = new();
    /// <summary>
    /// Candidate window rectangles tested in list order by FindHover; empty when window detection
    /// is off.
    /// </summary>
    private readonly List<Rectangle> _windows;

    // overlay state
    private Rectangle _sel;
    private bool _hasSel;
    /// <summary>
    /// True while a new selection is being dragged from _createStart to _mouse; CurrentSel derives
    /// the live rectangle from these.
    /// </summary>
    private bool _creating;
    private Point _createStart;
    /// <summary>
    /// Set once the pointer has moved more than 4 px (|dx| + |dy|) from _downPt, which tells a
    /// click from a drag on mouse up.
    /// </summary>
    private bool _moved;
    private Point _mouse;
    private Point _downPt;
    private int _handle = -1;            // -1 none, 0..7 handles, 8 whole-move
    private Rectangle _hover;
    /// <summary>
    /// Pointer position and selection snapshot at the start of a move or resize; AdjustSel always
    /// applies the total delta to the snapshot, so errors do not build up over many moves.
    /// </summary>
    private Point _dragOrigin;
    private Rectangle _selStart;

    private Tool _tool = Tool.None;
    private Color _color;
    private float _width;
    /// <summary>
    /// Shape being drawn under the mouse; it is not in _shapes until mouse up, and it is painted
    /// after them.
    /// </summary>
    private Shape? _drawing;
    /// <summary>
    /// Live text editor; while it exists OnKeyDown leaves keys to it and the Undo button stays
    /// enabled.
    /// </summary>
    private TextBox? _textBox;
    private Point _textPt;
    /// <summary>
    /// Hides the current hint 1.4 seconds after the most recent ShowHint call.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hintTimer = new() { Interval = 1400 };
    private string? _hint;

    // buttons
    private sealed class Btn
    {
        public string Id = "";
        public string Tip = "";
        public Rectangle R;
        public bool IsAction;
    }
    /// <summary>
    /// Tool buttons first, then action buttons; rebuilt by LayoutButtons and only used for hit
    /// tests while a finished selection exists.
    /// </summary>
    private readonly List<Btn> _btns = new();
    private Btn? _hoverBtn;
    /// <summary>
    /// Tool bar rectangle, which is tall and narrow because its buttons are stacked vertically.
    /// </summary>
    private Rectangle _toolsR;
    private Rectangle _actionsR;
    private bool _palette;
    private Rectangle _paletteR;
    /// <summary>
    /// Button that opens the system colour dialog, placed below the swatch rows.
    /// </summary>
    private Rectangle _customR;
    /// <summary>
    /// Each swatch's circle bounds paired with the colour it selects; rebuilt by LayoutPalette.
    /// </summary>
    private readonly List<KeyValuePair<Rectangle, Color>> _swatches = new();

    /// <summary>
    /// Order here is the vertical order of the tool buttons; the ids are matched by DrawIcon,
    /// OnButton and ToolMap, and "color" and "undo" each start a group with extra spacing.
    /// </summary>
    private static readonly (string id, string tip)[] ToolDefs =
    {
        ("pen", "Kalem  (P)"), ("line", "Çizgi  (L)"), ("arrow", "Ok  (A)"), ("rect", "Dikdörtgen  (R)"),
        ("ellipse", "Elips  (E)"), ("marker", "Fosforlu kalem  (M)"), ("text", "Yazı  (T)"),
        ("step", "Numaralı adım  (N)"), ("blur", "Bulanıklaştır  (B)"), ("pixel", "Pikselleştir  (X)"),
        ("spot", "Odak / Spotlight  (F)"), ("color", "Renk ve kalınlık"), ("undo", "Geri al  (Ctrl+Z)"),
        ("redo", "İleri al  (Ctrl+Y)")
    };
    /// <summary>
    /// Laid out left to right in the action bar below or above the selection.
    /// </summary>
    private static readonly (string id, string tip)[] ActionDefs =
    {
        ("upload", "Yükle ve link al  (Ctrl+D)"), ("uploadopt", "Süreli / şifreli yükle  (Ctrl+Shift+D)"),
        ("copy", "Kopyala  (Ctrl+C)"),
        ("save", "Kaydet  (Ctrl+S)"), ("pin", "Ekrana sabitle  (Ctrl+P)"), ("close", "Kapat  (Esc)")
    };
    /// <summary>
    /// Ids that select a drawing tool; the other tool bar ids ("color", "undo", "redo") are handled
    /// by the switch in OnButton.
    /// </summary>
    private static readonly Dictionary<string, Tool> ToolMap = new()
    {
        ["pen"] = Tool.Pen, ["line"] = Tool.Line, ["arrow"] = Tool.Arrow, ["rect"] = Tool.Rect,
        ["ellipse"] = Tool.Ellipse, ["marker"] = Tool.Marker, ["text"] = Tool.Text, ["step"] = Tool.Step,
        ["blur"] = Tool.Blur, ["pixel"] = Tool.Pixelate, ["spot"] = Tool.Spotlight
    };

    /// <summary>
    /// Twelve swatches, shown as 4 columns by 3 rows; the first entry is the fallback when the
    /// saved colour is fully transparent.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromArgb(244, 63, 94), Color.FromArgb(249, 115, 22), Color.FromArgb(250, 204, 21),
        Color.FromArgb(34, 197, 94), Color.FromArgb(34, 211, 238), Color.FromArgb(59, 130, 246),
        Color.FromArgb(124, 92, 255), Color.FromArgb(236, 72, 153), Color.White, Color.FromArgb(156, 163, 175),
        Color.FromArgb(17, 24, 39), Color.FromArgb(161, 98, 7)
    };

    /// <summary>Result of the session, or null when cancelled.</summary>
    public CaptureResult? Result { get; private set; }

    /// <summary>
    /// Expects shot to cover vb pixel for pixel, since every DrawImage call uses the same rectangle
    /// for source and destination; presetScreen is a region in screen coordinates.
    /// </summary>
    public CaptureOverlay(Bitmap shot, Rectangle vb, AppSettings s, Rectangle? presetScreen)
    {
        _shot = shot;
        _vb = vb;
        _s = s;
        // A stored value of 0 has alpha 0, which the next line replaces with the first palette
        // colour.
        _color = Color.FromArgb(s.LastColor);
        if (_color.A == 0) _color = Palette[0];
        // Clamped to 1..30, the same range the mouse wheel enforces.
        _width = Math.Max(1, Math.Min(30, s.LastWidth));

        // Premultiplied 32-bit format of the same size as the shot, so _dim and _shot can be
        // copied with identical rectangles.
        _dim = new Bitmap(shot.Width, shot.Height, PixelFormat.Format32bppPArgb);
        _dim.SetResolution(96, 96);
        using (var g = Graphics.FromImage(_dim))
        {
            // SourceCopy copies the shot pixels unchanged; SourceOver is then restored so the
            // scrim blends over them instead of replacing them.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(shot, new Rectangle(0, 0, shot.Width, shot.Height), new Rectangle(0, 0, shot.Width, shot.Height), GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
            using var scrim = new SolidBrush(Color.FromArgb(125, 4, 6, 12));
            g.FillRectangle(scrim, 0, 0, shot.Width, shot.Height);
        }

        // Window rectangles are only enumerated when detection is enabled.
        _windows = s.DetectWindows ? ScreenCapture.GetWindows(vb) : new List<Rectangle>();
        foreach (var scr in Screen.AllScreens)
        {
            var m = scr.Bounds;
            // Scale is sampled at the monitor centre in screen coordinates, before the rectangle
            // is shifted into form coordinates.
            _scales.Add(Native.ScaleAt(new Point(m.X + m.Width / 2, m.Y + m.Height / 2)));
            m.Offset(-vb.X, -vb.Y);
            _monitors.Add(m);
        }

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.None;
        Text = "RalteVio";
        // Opaque skips background erasing; OnPaint covers every clipped pixel by drawing _dim
        // first, so no stale pixels remain.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        DoubleBuffered = true;
        // Mono's double buffer loses whole-window paints drawn with SourceCopy, so there the overlay
        // paints straight to the window.
        if (Native.IsMono) { SetStyle(ControlStyles.OptimizedDoubleBuffer, false); DoubleBuffered = false; }
        // The form covers the whole virtual desktop, whose origin can be negative when a monitor
        // lies left of or above the primary one.
        Bounds = vb;
        Cursor = Cursors.Cross;

        var sp = Cursor.Position;
        // Cursor converted from screen to form coordinates.
        _mouse = new Point(sp.X - vb.X, sp.Y - vb.Y);

        if (presetScreen != null)
        {
            var p = presetScreen.Value;
            p.Offset(-vb.X, -vb.Y);
            // The preset is translated into form coordinates and clipped to the form, then kept
            // only if both sides exceed 4 px.
            p.Intersect(new Rectangle(0, 0, vb.Width, vb.Height));
            if (p.Width > 4 && p.Height > 4)
            {
                _sel = p; _hasSel = true;
                LayoutButtons();
            }
        }
        else
        {
            // With no preset, the window or monitor under the cursor is highlighted at once,
            // before any mouse movement.
            _hover = FindHover(_mouse);
        }

        // One-shot: the tick stops the timer and clears the hint, and ShowHint restarts it.
        _hintTimer.Tick += (_, _) => { _hintTimer.Stop(); _hint = null; Invalidate(); };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW keeps the overlay out of Alt+Tab
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // WM_DPICHANGED: ignore so the overlay keeps spanning the virtual desktop
        if (m.Msg == 0x02E0) { m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Bounds = _vb; // re-assert across monitors with different DPI
        Activate();
        // Called after Activate to request foreground status for the overlay as well, so keyboard
        // input reaches it.
        Native.SetForegroundWindow(Handle);
        Focus();
    }

    /// <summary>
    /// Shapes in both the undo and redo lists are disposed if they implement IDisposable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dim.Dispose();
            _hintTimer.Dispose();
            foreach (var sh in _shapes.Concat(_redo)) (sh as IDisposable)?.Dispose();
            _textBox?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Form area in form coordinates, used to clip selections and drag results.
    /// </summary>
    private Rectangle ClientBounds => new(0, 0, _vb.Width, _vb.Height);

    // ------------------------------------------------------------- geometry ---

    private Rectangle CurrentSel()
    {
        // While dragging, the live rectangle is the normalised span from _createStart to the
        // pointer, rounded and clipped; it can have zero size right after the press.
        if (_creating)
        {
            var r = Rectangle.Round(Shape.Norm(_createStart, _mouse));
            r.Intersect(ClientBounds);
            return r;
        }
        return _hasSel ? _sel : Rectangle.Empty;
    }

    /// <summary>
    /// Rectangle to highlight before any selection exists: the first listed window containing p,
    /// otherwise the whole monitor under p.
    /// </summary>
    private Rectangle FindHover(Point p)
    {
        // With detection off, nothing is highlighted, so a click without a drag gives a rectangle
        // under 4 px and no selection is made.
        if (!_s.DetectWindows) return Rectangle.Empty;
        foreach (var w in _windows) if (w.Contains(p)) return w;
        return MonitorFor(p);
    }

    /// <summary>
    /// Reads the shot pixel at p, with both coordinates clamped into the bitmap so points on or
    /// past the edge stay valid.
    /// </summary>
    private Color PixelAt(Point p)
    {
        int x = Math.Max(0, Math.Min(_shot.Width - 1, p.X));
        int y = Math.Max(0, Math.Min(_shot.Height - 1, p.Y));
        return _shot.GetPixel(x, y);
    }

    /// <summary>
    /// Restarting the timer gives every new hint its full display time.
    /// </summary>
    private void ShowHint(string text)
    {
        _hint = text; _hintTimer.Stop(); _hintTimer.Start(); Invalidate();
    }

    /// <summary>
    /// Counts current step markers, so after undoing step 3 the next marker is numbered 3 again.
    /// </summary>
    private int NextStep() => _shapes.OfType<StepShape>().Count() + 1;

    // ------------------------------------------------------------- layout ----

    private void LayoutButtons()
    {
        // Cleared first so no stale button rectangles remain; without a selection the list stays
        // empty.
        _btns.Clear();
        if (!_hasSel) return;
        float k = K;
        // Truncating casts: at k 1.25, btn is 42, gap 3, pad 6, sep 11 and margin 12.
        int btn = (int)(34 * k), gap = (int)(3 * k), pad = (int)(5 * k), sep = (int)(9 * k), margin = (int)(10 * k);
        var mon = MonitorFor(Center(_sel));

        // Length of the vertical tool bar; at k 1 this is 10 + 14*34 + 13*3 + 18 = 543 px, with a
        // thickness th of 44 px.
        int tw = pad * 2 + ToolDefs.Length * btn + (ToolDefs.Length - 1) * gap + sep * 2;
        int th = btn + pad * 2;
        int tx = _sel.Right + margin;
        // Prefers the right of the selection, then the left; if neither fits on the monitor it
        // sits just inside the selection's right edge.
        if (tx + th > mon.Right)
        {
            tx = _sel.Left - margin - th;
            if (tx < mon.Left) tx = _sel.Right - th - margin;
        }
        int ty = _sel.Top;
        // The bottom clamp runs before the top clamp, so on a monitor shorter than the bar the top
        // edge wins.
        if (ty + tw > mon.Bottom) ty = mon.Bottom - tw - 6;
        if (ty < mon.Top) ty = mon.Top + 6;
        // Width is th and height is tw because the bar is vertical.
        _toolsR = new Rectangle(tx, ty, th, tw);

        int y = ty + pad;
        foreach (var (id, tip) in ToolDefs)
        {
            // The gap inserted before these two ids is where DrawToolbars draws its separator
            // lines.
            if (id == "color" || id == "undo") y += sep;
            _btns.Add(new Btn { Id = id, Tip = tip, R = new Rectangle(tx + pad, y, btn, btn) });
            y += btn + gap;
        }

        // At k 1 the action bar is 10 + 6*34 + 5*3 = 229 px wide and 44 px tall.
        int aw = pad * 2 + ActionDefs.Length * btn + (ActionDefs.Length - 1) * gap;
        int ah = btn + pad * 2;
        // Right-aligned with the selection, below it by default, otherwise above, and finally just
        // inside its bottom edge.
        int ax = _sel.Right - aw;
        int ay = _sel.Bottom + margin;
        if (ay + ah > mon.Bottom)
        {
            ay = _sel.Top - margin - ah;
            if (ay < mon.Top) ay = _sel.Bottom - ah - margin;
        }
        // Horizontal clamps keep a 6 px margin from the monitor edges; the right clamp runs last
        // and wins when the bar is wider than the monitor.
        if (ax < mon.Left + 6) ax = mon.Left + 6;
        if (ax + aw > mon.Right - 6) ax = mon.Right - aw - 6;
        var actR = new Rectangle(ax, ay, aw, ah);
        // If the action bar would cover the tool bar, it moves to the left of the tool bar, or to
        // its right when that leaves the monitor.
        if (actR.IntersectsWith(_toolsR))
        {
            ax = _toolsR.Left - aw - gap * 2;
            if (ax < mon.Left + 6) ax = _toolsR.Right + gap * 2;
            actR = new Rectangle(ax, ay, aw, ah);
        }
        _actionsR = actR;

        int bx = ax + pad;
        foreach (var (id, tip) in ActionDefs)
        {
            _btns.Add(new Btn { Id = id, Tip = tip, R = new Rectangle(bx, ay + pad, btn, btn), IsAction = true });
            bx += btn + gap;
        }

        // The palette is anchored to the tool bar, so it must be laid out again when the tool bar
        // moves.
        if (_palette) LayoutPalette();
    }

    private void LayoutPalette()
    {
        // Builds the palette popup beside the tool bar and the rectangles for its swatches and the
        // custom colour button.
        _swatches.Clear();
        float k = K;
        int sw = (int)(26 * k), gap = (int)(6 * k), pad = (int)(12 * k);
        // Ceiling division: 12 colours in 4 columns gives 3 rows.
        int cols = 4, rowsCount = (Palette.Length + cols - 1) / cols;
        int w = pad * 2 + cols * sw + (cols - 1) * gap;
        int extra = (int)(30 * k) + (int)(26 * k);
        // At k 1: width 24 + 104 + 18 = 146 and height 24 + 3*32 + 56 = 176, where the extra 56
        // holds the custom button and the width readout.
        int h = pad * 2 + rowsCount * (sw + gap) + extra;
        var anchor = _btns.FirstOrDefault(b => b.Id == "color");
        // Falls back to the bar's top if no "color" button is present.
        int anchorY = anchor?.R.Top ?? _toolsR.Top;
        var mon = MonitorFor(Center(_toolsR));
        // Placed left of the tool bar, or to its right when the left side leaves the monitor.
        int x = _toolsR.Left - w - (int)(8 * k);
        if (x < mon.Left) x = _toolsR.Right + (int)(8 * k);
        // Vertically centred on the colour button's top edge, then clamped to the monitor with the
        // top clamp winning.
        int y = anchorY - h / 2;
        if (y + h > mon.Bottom) y = mon.Bottom - h - 6;
        if (y < mon.Top) y = mon.Top + 6;
        _paletteR = new Rectangle(x, y, w, h);

        for (int i = 0; i < Palette.Length; i++)
        {
            int cx = x + pad + (i % cols) * (sw + gap);
            int cy = y + pad + (i / cols) * (sw + gap);
            _swatches.Add(new KeyValuePair<Rectangle, Color>(new Rectangle(cx, cy, sw, sw), Palette[i]));
        }
        // Spans the inner width directly below the last swatch row; DrawPalette puts the width
        // readout below it.
        _customR = new Rectangle(x + pad, y + pad + rowsCount * (sw + gap), w - pad * 2, (int)(28 * k));
    }

    /// <summary>Zoom magnifier card, positioned near the cursor but kept on-screen.</summary>
    private Rectangle MagRect()
    {
        // Card is a 128k square zoom panel plus a 46k footer, offset 22k from the cursor on the
        // cursor's monitor.
        float k = ScaleFor(_mouse);
        int zoom = (int)(128 * k), foot = (int)(46 * k), offset = (int)(22 * k);
        var mon = MonitorFor(_mouse);
        int x = _mouse.X + offset, y = _mouse.Y + offset;
        // Flips to the left or above the cursor when it would cross the monitor's right or bottom
        // edge; the left and top edges are not checked.
        if (x + zoom > mon.Right) x = _mouse.X - offset - zoom;
        if (y + zoom + foot > mon.Bottom) y = _mouse.Y - offset - zoom - foot;
        return new Rectangle(x, y, zoom, zoom + foot);
    }

    /// <summary>Rounded instruction pill shown at the top of the screen while selecting.</summary>
    private Rectangle TopHintRect()
    {
        float k = ScaleFor(_mouse);
        var mon = MonitorFor(_mouse);
        int w = (int)(640 * k), h = (int)(38 * k);
        // Centred horizontally on the cursor's monitor, 18k below its top edge.
        return new Rectangle(mon.X + (mon.Width - w) / 2, mon.Y + (int)(18 * k), w, h);
    }

    private Rectangle HintRect()
    {
        // An empty rectangle when there is no hint, so ComputeDirty adds nothing for it.
        if (_hint == null) return Rectangle.Empty;
        float k = ScaleFor(_hasSel ? Center(_sel) : _mouse);
        var mon = MonitorFor(_hasSel ? Center(_sel) : _mouse);
        int w = (int)(320 * k), h = (int)(40 * k);
        // Centred near the bottom of the monitor holding the selection, or the cursor when there
        // is none, 60k above the bottom edge.
        return new Rectangle(mon.X + (mon.Width - w) / 2, mon.Bottom - h - (int)(60 * k), w, h);
    }

    /// <summary>Dimensions label anchored above the selection.</summary>
    private Rectangle LabelRect(Rectangle sel)
    {
        float k = ScaleFor(Center(sel));
        int w = (int)(118 * k), h = (int)(24 * k);
        // Sits above the selection and moves just inside its top edge when above would leave the
        // monitor.
        int y = sel.Top - h - (int)(6 * k);
        if (y < MonitorFor(Center(sel)).Top) y = sel.Top + (int)(6 * k);
        return new Rectangle(sel.Left, y, w, h);
    }

    private Rectangle TipRect(Btn? b)
    {
        // No hovered button means no tooltip area.
        if (b == null) return Rectangle.Empty;
        float k = K;
        int w = (int)(250 * k), h = (int)(28 * k);
        // Action tips are centred above the button, or below it near the monitor top; tool tips
        // sit beside the tool bar.
        if (b.IsAction)
        {
            int x = b.R.X + b.R.Width / 2 - w / 2;
            int y = b.R.Top - h - (int)(12 * k);
            if (y < MonitorFor(b.R.Location).Top) y = b.R.Bottom + (int)(12 * k);
            return new Rectangle(x, y, w, h);
        }
        else
        {
            // Left of the tool bar, or to its right when the left side leaves the monitor.
            int x = _toolsR.Left - w - (int)(8 * k);
            if (x < MonitorFor(b.R.Location).Left) x = _toolsR.Right + (int)(8 * k);
            return new Rectangle(x, b.R.Y + (b.R.Height - h) / 2, w, h);
        }
    }

    // ----------------------------------------------------------- invalidate ---

    private Rectangle _lastDirty;

    /// <summary>
    /// Union of every screen area whose drawing depends on the current state; InvalidateSmart
    /// compares it with the previous result.
    /// </summary>
    private Rectangle ComputeDirty()
    {
        var d = Rectangle.Empty;
        // Skips empty or degenerate rectangles so a hidden element does not stretch the union.
        void Add(Rectangle r) { if (r.Width > 0 && r.Height > 0) d = d.IsEmpty ? r : Rectangle.Union(d, r); }

        var cur = CurrentSel();
        if (cur.Width > 0 && cur.Height > 0)
        {
            // A margin of S(14) around the selection covers the border drawn outside it and the
            // handle squares centred on its edges.
            var glow = cur; glow.Inflate(S(14), S(14)); Add(glow);
            Add(LabelRect(cur));                         // dimensions label
        }
        if (_hasSel && !_creating)
        {
            Add(_toolsR);
            Add(_actionsR);
            if (_palette) Add(_paletteR);
            Add(TipRect(_hoverBtn));
        }
        // Padding of 6 px covers the hover outline, whose pen can be thicker than 2 px on scaled
        // monitors.
        if (!_hover.IsEmpty) { var hv = _hover; hv.Inflate(6, 6); Add(hv); }
        // The magnifier and instruction pill exist only before a selection is finished, matching
        // the condition in OnPaint.
        if (!_hasSel || _creating)
        {
            if (_s.ShowMagnifier) Add(MagRect());       // zoom magnifier
            Add(TopHintRect());                         // instruction pill
        }
        Add(HintRect());
        // A final 4 px margin absorbs anti-aliasing just outside the measured rectangles.
        if (!d.IsEmpty) d.Inflate(4, 4);
        return d;
    }

    /// <summary>Invalidate only what changed (covers old + new state).</summary>
    private void InvalidateSmart()
    {
        var now = ComputeDirty();
        // Repaints the union of old and new areas, so chrome that moved is erased where it was and
        // drawn where it is; e.g. a magnifier moving from A to B repaints both A and B.
        var union = _lastDirty.IsEmpty ? now : now.IsEmpty ? _lastDirty : Rectangle.Union(_lastDirty, now);
        // Stored so the next call also clears what is drawn now.
        _lastDirty = now;
        if (!union.IsEmpty) base.Invalidate(union);
    }

    /// <summary>
    /// Hides Control.Invalidate within this class: a full repaint that also records the current
    /// dirty area so later partial repaints clear it.
    /// </summary>
    private new void Invalidate()
    {
        _lastDirty = ComputeDirty();
        base.Invalidate();
    }

    // --------------------------------------------------------------- paint ----

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var clip = e.ClipRectangle;
        // SourceCopy with nearest-neighbour sampling and half-pixel offset copies bitmap pixels
        // one to one, overwriting whatever is in the clipped area.
        g.CompositingMode = CompositingMode.SourceCopy;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        // Dimmed frozen screen
        g.DrawImage(_dim, clip, clip, GraphicsUnit.Pixel);

        var cur = CurrentSel();
        if (cur.Width > 0 && cur.Height > 0)
        {
            // Undimmed original inside the selection
            var inter = Rectangle.Intersect(cur, clip);
            // Only the part of the selection inside the clip rectangle is redrawn from the
            // undimmed shot.
            if (inter.Width > 0 && inter.Height > 0)
                g.DrawImage(_shot, inter, inter, GraphicsUnit.Pixel);

            g.CompositingMode = CompositingMode.SourceOver;
            g.PixelOffsetMode = PixelOffsetMode.Default;
            // Saves the graphics state so the selection clip for shapes does not also cut off the
            // chrome drawn afterwards.
            var gState = g.Save();
            g.SetClip(cur, CombineMode.Intersect);

            // A copy is built so the in-progress shape can be drawn last without being added to
            // _shapes.
            var all = new List<Shape>(_shapes);
            if (_drawing != null) all.Add(_drawing);
            ShapeRenderer.RenderAll(g, cur, all, _shot);
            g.Restore(gState);

            // Border and size label are drawn during a drag too; toolbars appear only for a
            // finished selection.
            DrawSelectionChrome(g, cur);
            if (_hasSel && !_creating) DrawToolbars(g);
        }
        else if (!_hover.IsEmpty)
        {
            // Reached only when no selection area exists: the hovered window or monitor is shown
            // undimmed with an accent outline inset by 1 px.
            var inter = Rectangle.Intersect(_hover, clip);
            if (inter.Width > 0 && inter.Height > 0)
                g.DrawImage(_shot, inter, inter, GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
            g.PixelOffsetMode = PixelOffsetMode.Default;
            using var p = new Pen(Color.FromArgb(220, Theme.Accent2), Math.Max(2, 2 * ScaleFor(_mouse)));
            g.DrawRectangle(p, _hover.X + 1, _hover.Y + 1, _hover.Width - 2, _hover.Height - 2);
        }

        g.CompositingMode = CompositingMode.SourceOver;
        g.PixelOffsetMode = PixelOffsetMode.Default;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The instruction pill hides during the drag; the magnifier stays visible then so the user
        // can aim the corner.
        if (!_hasSel || _creating)
        {
            // Long text is cut off with an ellipsis, since the pill's StringFormat disables
            // wrapping.
            if (!_creating) DrawPill(g, TopHintRect(), "Sürükleyerek alan seçin   •   Tıklayarak pencere seçin   •   C: renk kopyala   •   Esc: iptal", 12.5f);
            if (_s.ShowMagnifier) DrawMagnifier(g);
        }
        if (_hint != null) DrawPill(g, HintRect(), _hint, 13.5f);
    }

    /// <summary>
    /// Draws a capsule whose corner radius is half its height, with text sized in pixels and scaled
    /// for the monitor at the pill's centre.
    /// </summary>
    private void DrawPill(Graphics g, Rectangle r, string text, float sizePx)
    {
        float k = ScaleFor(Center(r));
        using var path = Theme.Round(r, r.Height / 2f);
        using var bg = new SolidBrush(Color.FromArgb(232, 18, 21, 30));
        g.FillPath(bg, path);
        using var pen = new Pen(Color.FromArgb(60, 255, 255, 255));
        g.DrawPath(pen, path);
        // GraphicsUnit.Pixel makes sizePx an actual pixel size before scaling; e.g. 12.5 at k 2 is
        // 25 px.
        using var f = new Font("Segoe UI", sizePx * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        using var txt = new SolidBrush(Theme.Text);
        g.DrawString(text, f, txt, r, sf);
    }

    private void DrawSelectionChrome(Graphics g, Rectangle sel)
    {
        float k = ScaleFor(Center(sel));
        g.SmoothingMode = SmoothingMode.None;
        // The border is drawn one pixel outside the selection so it covers none of the captured
        // pixels that get exported.
        using (var p = new Pen(Theme.Accent, Math.Max(1f, 1.5f * k)))
            g.DrawRectangle(p, sel.X - 1, sel.Y - 1, sel.Width + 1, sel.Height + 1);

        // Handles only appear in selection mode, which matches OnMouseDown where handles are
        // hit-tested only when no tool is active.
        if (_hasSel && !_creating && _tool == Tool.None)
        {
            int h = (int)(8 * k);
            foreach (var hp in HandlePts(sel))
            {
                var hr = new Rectangle(hp.X - h / 2, hp.Y - h / 2, h, h);
                g.FillRectangle(Brushes.White, hr);
                using var p = new Pen(Theme.Accent, 1.5f);
                g.DrawRectangle(p, hr);
            }
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;

        // dimensions label
        var lr = LabelRect(sel);
        // Label shows the selection size in pixels; during a drag that is the clipped live
        // rectangle.
        using (var path = Theme.Round(lr, 6 * k))
        using (var fill = new SolidBrush(Color.FromArgb(230, 18, 21, 30)))
            g.FillPath(fill, path);
        using (var f = new Font("Segoe UI", 12 * k, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (var txt = new SolidBrush(Theme.Text))
            g.DrawString($"{sel.Width} × {sel.Height}", f, txt, lr, sf);
    }

    /// <summary>
    /// Draws both bar backgrounds, then each button's fill state and icon, then the separators, the
    /// palette and the hovered button's tooltip.
    /// </summary>
    private void DrawToolbars(Graphics g)
    {
        float k = K;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        foreach (var tr in new[] { _toolsR, _actionsR })
        {
            using var path = Theme.Round(tr, 10 * k);
            using (var fill = new SolidBrush(Color.FromArgb(240, 20, 23, 33)))
                g.FillPath(fill, path);
            using var brd = new Pen(Color.FromArgb(55, 255, 255, 255));
            g.DrawPath(brd, path);
        }

        foreach (var b in _btns)
        {
            // A tool button is active when it maps to the current tool, and the colour button is
            // active while the palette is open.
            bool active = !b.IsAction && ToolMap.TryGetValue(b.Id, out var t) && t == _tool;
            if (b.Id == "color" && _palette) active = true;
            var rf = new RectangleF(b.R.X, b.R.Y, b.R.Width, b.R.Height);

            if (active)
            {
                using var path = Theme.Round(rf, 7 * k);
                using var br = Theme.AccentBrush(rf);
                g.FillPath(br, path);
            }
            else if (b == _hoverBtn)
            {
                using var path = Theme.Round(rf, 7 * k);
                // Hover fill is a faint white, except the close button, which gets a stronger
                // danger tint.
                using var br = new SolidBrush(Color.FromArgb(b.Id == "close" ? 120 : 34,
                    b.Id == "close" ? Theme.Danger : Color.White));
                g.FillPath(br, path);
            }
            else if (b.Id == "upload")
            {
                // subtle accent tint marks the upload (link) button
                using var path = Theme.Round(rf, 7 * k);
                using var br = new SolidBrush(Color.FromArgb(70, Theme.Accent));
                g.FillPath(br, path);
            }

            // Undo stays enabled while a text box is open because Undo then discards the text;
            // redo dims when nothing has been undone.
            bool dis = (b.Id == "undo" && _shapes.Count == 0 && _textBox == null) ||
                       (b.Id == "redo" && _redo.Count == 0);
            DrawIcon(g, b.Id, b.R, dis ? Color.FromArgb(90, 255, 255, 255) : Color.White);
        }

        // separators
        using (var sep = new Pen(Color.FromArgb(45, 255, 255, 255)))
        {
            foreach (var b in _btns)
            {
                // The separator is drawn 6k above the first button of each group, inside the extra
                // gap LayoutButtons left there.
                if (b.Id == "color" || b.Id == "undo")
                {
                    int y = b.R.Top - (int)(6 * k);
                    g.DrawLine(sep, b.R.Left + 4, y, b.R.Right - 4, y);
                }
            }
        }

        if (_palette) DrawPalette(g);

        if (_hoverBtn != null)
        {
            string tip = _hoverBtn.Tip;
            // The colour button's tooltip also shows the current width, which the mouse wheel
            // changes.
            if (_hoverBtn.Id == "color") tip = $"Renk  •  Kalınlık: {(int)_width}  (tekerlek)";
            DrawPill(g, TipRect(_hoverBtn), tip, 12);
        }
    }

    /// <summary>
    /// Draws the popup background, the swatches with a ring on the current colour, the custom
    /// colour button and the width readout.
    /// </summary>
    private void DrawPalette(Graphics g)
    {
        float k = K;
        using (var path = Theme.Round(_paletteR, 10 * k))
        using (var fill = new SolidBrush(Color.FromArgb(245, 20, 23, 33)))
        { g.FillPath(fill, path); using var brd = new Pen(Color.FromArgb(55, 255, 255, 255)); g.DrawPath(brd, path); }

        foreach (var sw in _swatches)
        {
            using var br = new SolidBrush(sw.Value);
            g.FillEllipse(br, sw.Key);
            // Compares by ARGB value, so a custom colour equal to a palette entry also marks that
            // swatch.
            bool sel = sw.Value.ToArgb() == _color.ToArgb();
            using var p = new Pen(sel ? Color.White : Color.FromArgb(70, 255, 255, 255), sel ? 2.5f * k : 1f);
            // The selected swatch's ring is pushed outward by 2k so it surrounds the fill instead
            // of covering it.
            var rr = sw.Key; rr.Inflate(sel ? (int)(2 * k) : 0, sel ? (int)(2 * k) : 0);
            g.DrawEllipse(p, rr);
        }

        using (var cb = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
        using (var path = Theme.Round(_customR, 6 * k))
            g.FillPath(cb, path);
        using var cf = new Font("Segoe UI", 12 * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString("Özel renk…", cf, Brushes.White, _customR, sf);

        // width readout
        var wr = new Rectangle(_paletteR.X, _customR.Bottom + (int)(2 * k), _paletteR.Width, (int)(26 * k));
        using var wf = new Font("Segoe UI", 12 * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var wb = new SolidBrush(Theme.TextDim);
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString($"Kalınlık: {(int)_width}  (fare tekerleği)", wf, wb, wr, sf);
    }

    /// <summary>
    /// Draws each icon in proportion to the button width, so icons scale with the bars; fg is
    /// dimmed for disabled buttons.
    /// </summary>
    private void DrawIcon(Graphics g, string id, Rectangle r, Color fg)
    {
        var c = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
        // Base unit for every icon's geometry, about a quarter of the button width; 34 px gives u
        // near 9.2.
        float u = r.Width * 0.27f;
        using var p = new Pen(fg, Math.Max(1.6f, r.Width / 17f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var b = new SolidBrush(fg);

        switch (id)
        {
            case "pen":
                g.DrawBezier(p, c.X - u, c.Y + u * 0.5f, c.X - u * 0.3f, c.Y - u * 1.3f, c.X + u * 0.3f, c.Y + u * 1.3f, c.X + u, c.Y - u * 0.5f);
                break;
            case "line":
                g.DrawLine(p, c.X - u, c.Y + u, c.X + u, c.Y - u);
                break;
            case "arrow":
                LineShape.DrawArrow(g, fg, p.Width, new PointF(c.X - u, c.Y + u), new PointF(c.X + u, c.Y - u), u * 0.95f);
                break;
            case "rect":
                g.DrawRectangle(p, c.X - u, c.Y - u * 0.75f, u * 2, u * 1.5f);
                break;
            case "ellipse":
                g.DrawEllipse(p, c.X - u, c.Y - u * 0.75f, u * 2, u * 1.5f);
                break;
            case "marker":
                // The marker icon keeps fg's alpha, so it dims with the disabled state like the
                // other icons.
                using (var mp = new Pen(Color.FromArgb(fg.A, 250, 204, 21), u * 0.85f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                    g.DrawLine(mp, c.X - u, c.Y + u * 0.35f, c.X + u, c.Y - u * 0.35f);
                break;
            case "text":
                DrawCenteredText(g, "T", r.Height * 0.5f, fg, c, true);
                break;
            case "step":
                g.DrawEllipse(p, c.X - u, c.Y - u, u * 2, u * 2);
                DrawCenteredText(g, "1", u * 1.25f, fg, c, true);
                break;
            case "blur":
                float bs = u * 2 / 3;
                for (int cx = 0; cx < 3; cx++)
                    for (int cy = 0; cy < 3; cy++)
                    {
                        // Gives the 3x3 dot grid alpha steps of 50, 130 and 210 by diagonal;
                        // Math.Min keeps them no brighter than fg's alpha.
                        int al = 50 + (cx + cy) % 3 * 80;
                        using var bb = new SolidBrush(Color.FromArgb(Math.Min(fg.A, al), fg));
                        g.FillEllipse(bb, c.X - u + cx * bs + bs * .15f, c.Y - u + cy * bs + bs * .15f, bs * .7f, bs * .7f);
                    }
                break;
            case "pixel":
                float ps = u;
                for (int cx = 0; cx < 2; cx++)
                    for (int cy = 0; cy < 2; cy++)
                    {
                        // A 2x2 checker of strong and weak squares, again capped by fg's alpha.
                        using var bb = new SolidBrush(Color.FromArgb(Math.Min(fg.A, (cx + cy) % 2 == 0 ? 230 : 90), fg));
                        g.FillRectangle(bb, c.X - u + cx * ps, c.Y - u + cy * ps, ps - 1, ps - 1);
                    }
                break;
            case "spot":
                using (var sb = new SolidBrush(Color.FromArgb(Math.Min((int)fg.A, 80), fg)))
                    g.FillRectangle(sb, c.X - u * 1.1f, c.Y - u * 0.85f, u * 2.2f, u * 1.7f);
                g.FillEllipse(b, c.X - u * 0.45f, c.Y - u * 0.45f, u * 0.9f, u * 0.9f);
                break;
            case "color":
                using (var cb = new SolidBrush(_color))
                    g.FillEllipse(cb, c.X - u * 1.05f, c.Y - u * 1.05f, u * 2.1f, u * 2.1f);
                using (var cp = new Pen(Color.White, 2))
                    g.DrawEllipse(cp, c.X - u * 1.05f, c.Y - u * 1.05f, u * 2.1f, u * 2.1f);
                break;
            default:
                // Ids without a drawn shape use a glyph from the icon font; an unknown id shows
                // "?".
                string glyph = id switch
                {
                    "undo" => "\uE7A7", "redo" => "\uE7A6", "upload" => "\uE898", "uploadopt" => "\uE72E", "copy" => "\uE8C8",
                    "save" => "\uE74E", "pin" => "\uE718", "close" => "\uE711",
                    _ => "?"
                };
                using (var f = new Font("Segoe MDL2 Assets", r.Height * 0.40f, GraphicsUnit.Pixel))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // The caller's text rendering hint is saved and restored so the glyph's
                    // anti-alias setting does not affect later text.
                    var old = g.TextRenderingHint;
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.DrawString(glyph, f, b, new RectangleF(r.X, r.Y + 1, r.Width, r.Height), sf);
                    g.TextRenderingHint = old;
                }
                break;
        }
    }

    /// <summary>
    /// Centres text in a box 4 times px wide and 2 times px tall around c, restoring the caller's
    /// text rendering hint afterwards.
    /// </summary>
    private static void DrawCenteredText(Graphics g, string text, float px, Color color, PointF c, bool bold)
    {
        using var f = new Font("Segoe UI", px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var b = new SolidBrush(color);
        var old = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.DrawString(text, f, b, new RectangleF(c.X - px * 2, c.Y - px, px * 4, px * 2), sf);
        g.TextRenderingHint = old;
    }

    /// <summary>
    /// Magnifies the 15 x 15 shot pixels around the cursor into the card's square and shows that
    /// pixel's colour and screen coordinates in the footer.
    /// </summary>
    private void DrawMagnifier(Graphics g)
    {
        var mag = MagRect();
        float k = ScaleFor(_mouse);
        int zoom = mag.Width;
        // Size of one magnified pixel; at k 1 the 128 px panel gives about 8.53 px per cell.
        float cell = zoom / 15f;
        var panel = new Rectangle(mag.X, mag.Y, zoom, zoom);

        // panel backdrop + rounded clip around the zoom area
        using (var backing = Theme.Round(mag, 10 * k))
        using (var fill = new SolidBrush(Color.FromArgb(245, 18, 21, 30)))
            g.FillPath(fill, backing);

        // The saved state keeps the rounded clip and SourceCopy mode from affecting the grid,
        // border and footer drawn after it.
        var state = g.Save();
        using (var clip = Theme.Round(panel, 10 * k))
            g.SetClip(clip, CombineMode.Intersect);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.CompositingMode = CompositingMode.SourceCopy;
        // Source spans cursor offset -7..+7 in both axes, which puts the cursor pixel in cell
        // index 7, the middle of 15.
        var src = new Rectangle(_mouse.X - 7, _mouse.Y - 7, 15, 15);
        g.DrawImage(_shot, panel, src, GraphicsUnit.Pixel);
        g.Restore(state);

        g.SmoothingMode = SmoothingMode.None;
        // lines framing the center pixel
        using (var gp = new Pen(Color.FromArgb(40, 255, 255, 255)))
        {
            // The two pairs of lines are the edges of column 7 and row 7, framing the cursor
            // pixel.
            float x = panel.X + 7 * cell, y = panel.Y + 7 * cell;
            g.DrawLine(gp, x, panel.Y, x, panel.Bottom);
            g.DrawLine(gp, x + cell, panel.Y, x + cell, panel.Bottom);
            g.DrawLine(gp, panel.X, y, panel.Right, y);
            g.DrawLine(gp, panel.X, y + cell, panel.Right, y + cell);
        }
        // center pixel square
        using (var cp = new Pen(Color.White, 1.5f))
            g.DrawRectangle(cp, panel.X + 7 * cell, panel.Y + 7 * cell, cell, cell);

        // border
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var border = Theme.Round(mag, 10 * k))
        using (var bp = new Pen(Color.FromArgb(90, Theme.Accent), 1.5f))
            g.DrawPath(bp, border);

        var col = PixelAt(_mouse);
        // Two uppercase hex digits per channel, alpha left out.
        string hex = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
        int fx = mag.X + (int)(10 * k);
        int fy = mag.Y + zoom + (int)(6 * k);

        // color swatch
        var sw = new Rectangle(fx, fy + (int)(4 * k), (int)(14 * k), (int)(14 * k));
        // Forces full alpha so the swatch shows the pixel's colour solidly.
        using (var sb = new SolidBrush(Color.FromArgb(255, col)))
            g.FillRectangle(sb, sw);
        g.DrawRectangle(Pens.White, sw);

        using var hexF = new Font("Segoe UI", 11.5f * k, FontStyle.Bold, GraphicsUnit.Pixel);
        using var coordF = new Font("Segoe UI", 10.5f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var tb = new SolidBrush(Theme.Text);
        using var td = new SolidBrush(Theme.TextDim);
        g.DrawString(hex, hexF, tb, fx + (int)(20 * k), fy + (int)(2 * k));
        // Coordinates are converted back to screen space by adding the virtual origin.
        g.DrawString($"{_mouse.X + _vb.X}, {_mouse.Y + _vb.Y}", coordF, td, fx, fy + (int)(21 * k));
    }

    // ---------------------------------------------------------- interaction ---

    private static Point[] HandlePts(Rectangle r) => new[]
    {
        new Point(r.Left, r.Top), new Point(r.Left + r.Width / 2, r.Top), new Point(r.Right, r.Top),
        new Point(r.Right, r.Top + r.Height / 2), new Point(r.Right, r.Bottom),
        new Point(r.Left + r.Width / 2, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, r.Top + r.Height / 2)
    };

    /// <summary>
    /// Returns 0..7 for a handle under p, or -1; handle squares are checked first, then thin strips
    /// along the edges that map to the middle handles.
    /// </summary>
    private int HitHandle(Point p)
    {
        if (!_hasSel) return -1;
        // Tolerance around each handle point; at K 1 a point within 8 px on both axes counts.
        int tol = S(8);
        var pts = HandlePts(_sel);
        for (int i = 0; i < pts.Length; i++)
            if (Math.Abs(pts[i].X - p.X) <= tol && Math.Abs(pts[i].Y - p.Y) <= tol) return i;
        // Edge strips are S(4) thick and exclude the corners; e.g. at K 1 a point 50 px right of
        // Left and 3 px below Top returns 1.
        int e = S(4);
        bool within = p.Y > _sel.Top && p.Y < _sel.Bottom, withinX = p.X > _sel.Left && p.X < _sel.Right;
        if (withinX && Math.Abs(p.Y - _sel.Top) <= e) return 1;
        if (within && Math.Abs(p.X - _sel.Right) <= e) return 3;
        if (withinX && Math.Abs(p.Y - _sel.Bottom) <= e) return 5;
        if (within && Math.Abs(p.X - _sel.Left) <= e) return 7;
        return -1;
    }

    /// <summary>
    /// Indices follow HandlePts order; 8, the whole-selection move, and any other value get the
    /// four-way move cursor.
    /// </summary>
    private static Cursor HandleCursor(int h) => h switch
    {
        0 or 4 => Cursors.SizeNWSE,
        2 or 6 => Cursors.SizeNESW,
        1 or 5 => Cursors.SizeNS,
        3 or 7 => Cursors.SizeWE,
        _ => Cursors.SizeAll
    };

    /// <summary>
    /// The guard matters because _btns is not cleared when the selection is dropped, so it can
    /// still hold old rectangles.
    /// </summary>
    private Btn? HitBtn(Point p)
    {
        if (!_hasSel || _creating) return null;
        foreach (var b in _btns) if (b.R.Contains(p)) return b;
        return null;
    }

    /// <summary>
    /// Priority: buttons and the palette show a hand; with no tool, handles and the selection
    /// interior show resize or move cursors; the text tool shows an I-beam inside the selection.
    /// </summary>
    private void UpdateCursor()
    {
        Cursor next = Cursors.Cross;
        if (_hasSel && !_creating)
        {
            if (HitBtn(_mouse) != null || (_palette && _paletteR.Contains(_mouse))) next = Cursors.Hand;
            else if (_tool == Tool.None)
            {
                int h = HitHandle(_mouse);
                if (h >= 0) next = HandleCursor(h);
                else if (_sel.Contains(_mouse)) next = Cursors.SizeAll;
            }
            else if (_tool == Tool.Text && _sel.Contains(_mouse)) next = Cursors.IBeam;
        }
        // Assigned only when it changes, so the cursor is not reset on every mouse move.
        if (Cursor != next) Cursor = next;
    }

    /// <summary>
    /// Applies the drag delta to the rectangle saved at press time, moving only the edges the
    /// grabbed handle controls.
    /// </summary>
    private Rectangle AdjustSel(Point p)
    {
        // e.g. a snapshot (100,100,200,100) with handle 3 and dx -250 puts the right edge at 50,
        // and normalising yields X 50 with width 50, so the selection flips over.
        var r = _selStart;
        int dx = p.X - _dragOrigin.X, dy = p.Y - _dragOrigin.Y;
        int l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
        switch (_handle)
        {
            case 0: l += dx; t += dy; break;
            case 1: t += dy; break;
            case 2: rt += dx; t += dy; break;
            case 3: rt += dx; break;
            case 4: rt += dx; b += dy; break;
            case 5: b += dy; break;
            case 6: l += dx; b += dy; break;
            case 7: l += dx; break;
            case 8:
                // For a move the delta is clamped so the whole rectangle stays inside the form
                // with its size unchanged.
                dx = Math.Max(-r.Left, Math.Min(_vb.Width - r.Right, dx));
                dy = Math.Max(-r.Top, Math.Min(_vb.Height - r.Bottom, dy));
                return new Rectangle(r.X + dx, r.Y + dy, r.Width, r.Height);
        }
        // Min and max normalise edges dragged past each other, then the result is clipped to the
        // form.
        var rect = Rectangle.FromLTRB(Math.Min(l, rt), Math.Min(t, b), Math.Max(l, rt), Math.Max(t, b));
        rect.Intersect(ClientBounds);
        // Enforces at least 2 px per side, also when the clip left nothing.
        if (rect.Width < 2) rect.Width = 2;
        if (rect.Height < 2) rect.Height = 2;
        return rect;
    }

    /// <summary>
    /// Handles clicks in order: right-click, palette, open text box, toolbar buttons, starting a
    /// selection, moving or resizing it, then starting a shape.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        _mouse = e.Location;
        _downPt = e.Location;
        _moved = false;

        // right click cancels or removes selection
        if (e.Button == MouseButtons.Right)
        {
            // A right click never reaches the tool or selection logic; OnRightClick steps back one
            // level of state.
            OnRightClick();
            return;
        }
        // Middle and extra buttons are ignored.
        if (e.Button != MouseButtons.Left) return;

        // palette interactions first
        if (_palette)
        {
            // While the palette is open, a swatch click sets the colour and closes the palette
            // without any further action.
            foreach (var sw in _swatches)
                if (sw.Key.Contains(e.Location)) { SetColor(sw.Value); _palette = false; Invalidate(); return; }
            // The colour dialog runs modally; the palette closes whether it is confirmed or
            // cancelled.
            if (_customR.Contains(e.Location))
            {
                using var dlg = new ColorDialog { Color = _color, FullOpen = true };
                if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(dlg.Color);
                _palette = false; Invalidate(); return;
            }
            // Any other click closes the palette; a click inside it but off its controls is
            // consumed, while a click outside goes on as a normal click.
            _palette = false; Invalidate();
            if (_paletteR.Contains(e.Location)) return;
        }

        // Hit-tested before the text is committed so a toolbar click is not lost when it also
        // finishes the text.
        var btn = HitBtn(e.Location);
        // A click while editing commits the text; unless it landed on a button, it does nothing
        // more, so it does not also start a shape.
        if (_textBox != null)
        {
            CommitText();
            // continue so clicking a toolbar button works while finishing text
            if (btn == null) return;
        }

        // Toolbar clicks are taken before any selection or drawing logic.
        if (btn != null) { OnButton(btn.Id); return; }

        // Without a selection, a press starts the drag; OnMouseUp decides between the dragged
        // rectangle and the hovered window.
        if (!_hasSel)
        {
            _creating = true; _createStart = e.Location; Capture = true;
            InvalidateSmart();
            return;
        }

        // In selection mode a press grabs a handle, moves the selection when inside it, or
        // discards it and its annotations to start a new one.
        if (_tool == Tool.None)
        {
            int h = HitHandle(e.Location);
            // Handle 8 means moving the whole selection; handles take priority over the interior.
            if (h < 0 && _sel.Contains(e.Location)) h = 8;
            if (h >= 0)
            {
                _handle = h; _dragOrigin = e.Location; _selStart = _sel; Capture = true;
            }
            else
            {
                // re-draw a new region
                _hasSel = false; _shapes.Clear(); _redo.Clear();
                // Hover is cleared so a click without a drag cannot reuse an old window highlight
                // in OnMouseUp.
                _creating = true; _createStart = e.Location; _hover = Rectangle.Empty;
                Capture = true; Invalidate();
            }
            return;
        }

        // Shapes can only start inside the selection; presses outside it are ignored while a tool
        // is active.
        if (!_sel.Contains(e.Location)) return;
        StartShape(e.Location);
    }

    /// <summary>
    /// Starts a shape of the current tool at p; Step and Text finish at once, while the others
    /// become _drawing and grow as the mouse moves.
    /// </summary>
    private void StartShape(Point p)
    {
        var pt = new PointF(p.X, p.Y);
        switch (_tool)
        {
            case Tool.Pen:
            case Tool.Marker:
            {
                var ps = new PathShape { Color = _color, Width = _width, Marker = _tool == Tool.Marker };
                ps.Update(pt, false); _drawing = ps; break;
            }
            case Tool.Line:
            case Tool.Arrow:
                _drawing = new LineShape { Color = _color, Width = _width, A = pt, B = pt, Arrow = _tool == Tool.Arrow }; break;
            case Tool.Rect:
            case Tool.Ellipse:
                _drawing = new BoxShape { Color = _color, Width = _width, Start = pt, End = pt, Ellipse = _tool == Tool.Ellipse }; break;
            case Tool.Blur:
            case Tool.Pixelate:
                _drawing = new BlurShape { Color = _color, Width = _width, Start = pt, End = pt, Pixelate = _tool == Tool.Pixelate }; break;
            case Tool.Spotlight:
                _drawing = new SpotShape { Color = _color, Width = _width, Start = pt, End = pt }; break;
            // A step marker is a single click, so it is added directly and the mouse is not
            // captured.
            case Tool.Step:
                AddShape(new StepShape { Color = _color, Width = _width, Center = pt, Number = NextStep() });
                InvalidateSmart();
                return;
            // Text opens an editor control instead of a drawn shape, so no capture is needed.
            case Tool.Text:
                BeginText(p);
                return;
        }
        // Capturing the mouse keeps move and up events coming while the drag leaves the form or
        // the selection.
        Capture = true;
        InvalidateSmart();
    }

    /// <summary>
    /// Updates the pointer, then does one of: repaint a selection drag, resize or move the
    /// selection, extend the current shape, track the hover before any selection, or track button
    /// hover.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        _mouse = e.Location;
        // Moving more than 4 px in Manhattan distance from the press point marks a drag; e.g. 3 px
        // right and 2 px down counts.
        if (Math.Abs(e.X - _downPt.X) + Math.Abs(e.Y - _downPt.Y) > 4) _moved = true;

        // The live rectangle is read from _mouse in CurrentSel, so only a repaint is needed here.
        if (_creating)
        {
            InvalidateSmart();
            return;
        }
        // Toolbars are laid out again on every step so they follow the selection while it is moved
        // or resized.
        if (_handle >= 0)
        {
            _sel = AdjustSel(e.Location);
            LayoutButtons();
            InvalidateSmart();
            return;
        }
        // Shift is passed to the shape's Update on every move, so it can be pressed or released
        // mid-drag.
        if (_drawing != null)
        {
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            _drawing.Update(new PointF(e.X, e.Y), shift);
            InvalidateSmart();
            return;
        }

        // Before a selection exists, every move updates the hover and repaints, since the
        // magnifier follows the cursor.
        if (!_hasSel)
        {
            _hover = FindHover(e.Location);
            InvalidateSmart(); // covers the moving zoom magnifier + its clipping
            UpdateCursor();
            return;
        }
        // Repaints only when the hovered button changes, which shows or hides its tooltip.
        var hb = HitBtn(e.Location);
        if (hb != _hoverBtn) { _hoverBtn = hb; InvalidateSmart(); }
        UpdateCursor();
    }

    /// <summary>
    /// Ends whichever left-button drag is in progress: selection creation, move or resize, or shape
    /// drawing.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Releases the capture taken on press for every kind of left drag.
        Capture = false;

        if (_creating)
        {
            _creating = false;
            Rectangle r;
            if (!_moved && !_hover.IsEmpty) r = _hover; // single click picks the window
            else r = Rectangle.Round(Shape.Norm(_createStart, e.Location));
            // The chosen rectangle is clipped to the form and kept only if both sides are at least
            // 4 px; otherwise the form stays unselected.
            r.Intersect(ClientBounds);
            if (r.Width >= 4 && r.Height >= 4)
            {
                _sel = r; _hasSel = true; _hover = Rectangle.Empty;
                LayoutButtons();
            }
            Invalidate();
            UpdateCursor();
            return;
        }
        // Reset to -1 so later moves go back to hover tracking instead of resizing.
        if (_handle >= 0)
        {
            // end of a move / resize drag
            _handle = -1; LayoutButtons(); Invalidate(); return;
        }
        if (_drawing != null)
        {
            // The field is cleared before the shape is added or disposed, so no repaint can see it
            // in both places.
            var sh = _drawing; _drawing = null;
            // Shapes that report themselves invalid, such as a zero-size drag, are dropped and
            // disposed instead of being added to the undo list.
            if (sh.IsValid) AddShape(sh); else (sh as IDisposable)?.Dispose();
            Invalidate();
        }
    }

    /// <summary>
    /// Only in selection mode and not on a button; the first click of the pair began a move with
    /// handle 8, which does not change the selection without motion.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // double click inside the selection copies it
        if (e.Button == MouseButtons.Left && _hasSel && _tool == Tool.None && _sel.Contains(e.Location) &&
            HitBtn(e.Location) == null)
            Act(CaptureAction.Copy);
    }

    /// <summary>
    /// Each wheel event changes the width by exactly 1 whatever the delta size, only while a
    /// selection exists.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (!_hasSel) return;
        // Clamped to 1..30; e.g. at 30 a further wheel-up step keeps 30.
        _width = Math.Max(1f, Math.Min(30f, _width + (e.Delta > 0 ? 1 : -1)));
        // Persisted as an integer; the value always stays whole because it changes in steps of 1.
        _s.LastWidth = (int)_width;
        if (_textBox != null) UpdateTextBoxFont();
        ShowHint($"Kalınlık: {(int)_width}");
    }

    /// <summary>
    /// Each right click undoes one level: text box, in-progress shape, palette, selection drag,
    /// selection, and with nothing left it ends the session.
    /// </summary>
    private void OnRightClick()
    {
        // A right click cancels the text instead of committing it.
        if (_textBox != null) { CancelText(); return; }
        if (_drawing != null) { (_drawing as IDisposable)?.Dispose(); _drawing = null; Invalidate(); return; }
        if (_palette) { _palette = false; Invalidate(); return; }
        if (_creating) { _creating = false; Capture = false; Invalidate(); return; }
        if (_hasSel)
        {
            _hasSel = false; _tool = Tool.None; _shapes.Clear(); _redo.Clear();
            _hover = FindHover(_mouse);
            Invalidate(); UpdateCursor();
            return;
        }
        // With nothing left to cancel, the session ends and Result is null.
        Finish();
    }

    /// <summary>
    /// Arrow keys are otherwise used for focus navigation and would never reach OnKeyDown;
    /// declaring them input keys lets them nudge the selection.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        // Masks off the modifier bits so Shift and Ctrl arrows are accepted as well.
        if (k is Keys.Left or Keys.Right or Keys.Up or Keys.Down) return true;
        return base.IsInputKey(keyData);
    }

    /// <summary>
    /// Handles keyboard shortcuts; KeyPreview lets the form see keys first, even while child
    /// controls have focus.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_textBox != null)
        {
            // Escape commits rather than discards the text; Enter alone is left to the multiline
            // box as a newline, and Ctrl+Enter commits.
            if (e.KeyCode == Keys.Escape) { CommitText(); e.Handled = true; e.SuppressKeyPress = true; return; }
            if (e.KeyCode == Keys.Enter && e.Control) { CommitText(); e.Handled = true; e.SuppressKeyPress = true; return; }
            return;
        }

        // handled starts true and is cleared only by the default branch, so every listed key is
        // consumed even if its action did nothing.
        bool ctrl = e.Control, shift = e.Shift;
        bool handled = true;
        // Case order matters: Ctrl+C is checked before plain C, and plain C with a selection falls
        // through to the tool keys, where it has no mapping.
        switch (e.KeyCode)
        {
            // Escape closes the palette first, else drops the in-progress shape, else ends the
            // session with no result.
            case Keys.Escape:
                if (_palette) { _palette = false; Invalidate(); }
                else if (_drawing != null) { _drawing = null; Invalidate(); }
                else Finish();
                break;
            case Keys.C when ctrl:
                Act(CaptureAction.Copy);
                break;
            // Plain C before any selection copies the colour under the cursor as #RRGGBB and shows
            // it in a hint.
            case Keys.C when !_hasSel:
            {
                var pc = PixelAt(_mouse);
                string hex = $"#{pc.R:X2}{pc.G:X2}{pc.B:X2}";
                ClipboardHelper.SetText(hex);
                ShowHint($"Renk kopyalandı: {hex}");
                break;
            }
            case Keys.S when ctrl:
                Act(CaptureAction.Save);
                break;
            case Keys.D when ctrl:
                // Shift changes Ctrl+D from a plain upload to the upload with options.
                Act(shift ? CaptureAction.UploadOptions : CaptureAction.Upload);
                break;
            case Keys.P when ctrl:
                Act(CaptureAction.Pin);
                break;
            case Keys.Z when ctrl:
                Undo();
                break;
            case Keys.Y when ctrl:
                Redo();
                break;
            // Existing shapes are kept; the monitor rectangle is already in form coordinates.
            case Keys.A when ctrl:
                // select the whole monitor under the cursor
                _sel = MonitorFor(_mouse); _hasSel = true; _creating = false;
                LayoutButtons(); Invalidate();
                break;
            case Keys.Enter:
                Act(CaptureAction.Copy);
                break;
            // Shift moves 10 px instead of 1, and Ctrl resizes instead of moving.
            case Keys.Left or Keys.Right or Keys.Up or Keys.Down:
                if (!_hasSel) break;
                NudgeSelection(e.KeyCode, shift ? 10 : 1, ctrl);
                break;
            default:
                // Tool letters work only with a selection and without Ctrl; unmapped keys stay
                // unhandled and reach base.OnKeyDown.
                handled = _hasSel && !ctrl && HandleToolKey(e.KeyCode);
                break;
        }
        if (handled) { e.Handled = true; e.SuppressKeyPress = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Maps a letter to a tool and selects it; returns false for other keys so OnKeyDown leaves
    /// them unhandled.
    /// </summary>
    private bool HandleToolKey(Keys k)
    {
        Tool t;
        switch (k)
        {
            case Keys.P: t = Tool.Pen; break;
            case Keys.L: t = Tool.Line; break;
            case Keys.A: t = Tool.Arrow; break;
            case Keys.R: t = Tool.Rect; break;
            case Keys.E: t = Tool.Ellipse; break;
            case Keys.M: t = Tool.Marker; break;
            case Keys.T: t = Tool.Text; break;
            case Keys.N: t = Tool.Step; break;
            case Keys.B: t = Tool.Blur; break;
            case Keys.X: t = Tool.Pixelate; break;
            case Keys.F: t = Tool.Spotlight; break;
            // V returns to selection mode, where handles can be dragged.
            case Keys.V: t = Tool.None; break;
            default: return false;
        }
        // No toggling here, so pressing the same letter twice keeps that tool active.
        SetTool(t, false);
        return true;
    }

    /// <summary>
    /// Moves or resizes the selection by step pixels in the arrow's direction; resizing moves only
    /// the right and bottom edges.
    /// </summary>
    private void NudgeSelection(Keys key, int step, bool resize)
    {
        int dx = key == Keys.Right ? step : key == Keys.Left ? -step : 0;
        int dy = key == Keys.Down ? step : key == Keys.Up ? -step : 0;
        var r = _sel;
        // Resizing enforces at least 4 px per side before clipping.
        if (resize) { r.Width = Math.Max(4, r.Width + dx); r.Height = Math.Max(4, r.Height + dy); }
        else r.Offset(dx, dy);
        // Moving past the form edge trims the selection through this clip instead of stopping it.
        r.Intersect(ClientBounds);
        // The result replaces the selection only while both sides stay at least 4 px; otherwise
        // the old one is kept.
        if (r.Width >= 4 && r.Height >= 4) _sel = r;
        LayoutButtons(); Invalidate();
    }

    /// <summary>
    /// Routes toolbar clicks: tool ids toggle a tool, and the rest open the palette, undo or redo,
    /// run an action or close.
    /// </summary>
    private void OnButton(string id)
    {
        // toggle is true, so clicking the active tool's button returns to selection mode.
        if (ToolMap.TryGetValue(id, out var t)) { SetTool(t, true); return; }
        switch (id)
        {
            case "color":
                // Layout runs before the repaint so the palette appears in the right place at
                // once.
                _palette = !_palette; if (_palette) LayoutPalette(); Invalidate(); break;
            case "undo": Undo(); break;
            case "redo": Redo(); break;
            case "upload": Act(CaptureAction.Upload); break;
            case "uploadopt": Act(CaptureAction.UploadOptions); break;
            case "copy": Act(CaptureAction.Copy); break;
            case "save": Act(CaptureAction.Save); break;
            case "pin": Act(CaptureAction.Pin); break;
            case "close": Finish(); break;
        }
    }

    /// <summary>
    /// Any open text is committed first so switching tools cannot lose it; the palette closes on
    /// every tool change.
    /// </summary>
    private void SetTool(Tool t, bool toggle)
    {
        CommitText();
        // With toggle set, choosing the current tool again switches to Tool.None.
        _tool = toggle && _tool == t ? Tool.None : t;
        _palette = false;
        Invalidate(); UpdateCursor();
    }

    /// <summary>
    /// Sets the drawing colour, stores it in settings and recolours an open text box so the
    /// committed text uses the new colour.
    /// </summary>
    private void SetColor(Color c)
    {
        _color = c;
        _s.LastColor = c.ToArgb();
        if (_textBox != null) _textBox.ForeColor = c;
    }

    // ------------------------------------------------------------- shapes ---

    private void AddShape(Shape s)
    {
        // New shapes go on top of the undo stack, and the redo shapes are disposed and dropped
        // since they can no longer be restored.
        _shapes.Add(s);
        foreach (var r in _redo) (r as IDisposable)?.Dispose();
        _redo.Clear();
    }

    private void Undo()
    {
        // With a text box open, Undo discards its contents instead of removing the last shape.
        if (_textBox != null) { CancelText(); return; }
        if (_shapes.Count == 0) return;
        // Moves the newest shape to the redo list; it is kept, not disposed, so Redo can restore
        // it.
        var s = _shapes[^1]; _shapes.RemoveAt(_shapes.Count - 1);
        _redo.Add(s); Invalidate();
    }

    /// <summary>
    /// Moves the most recently undone shape back onto the shape list; does nothing when there is
    /// none.
    /// </summary>
    private void Redo()
    {
        if (_redo.Count == 0) return;
        var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        _shapes.Add(s); Invalidate();
    }

    // --------------------------------------------------------- finishing ---

    private Bitmap RenderResult()
    {
        // Produces the exported image: the selection's original pixels plus the committed shapes,
        // without the scrim or any chrome.
        var r = _sel;
        // Output is exactly the selection size; e.g. a 300 x 200 selection gives a 300 x 200
        // bitmap.
        var output = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        output.SetResolution(96, 96);
        using var g = Graphics.FromImage(output);
        // Shifting by the selection origin lets shapes drawn in form coordinates land in the right
        // place in the cropped bitmap.
        g.TranslateTransform(-r.X, -r.Y);
        g.DrawImage(_shot, r, r, GraphicsUnit.Pixel);
        // Clip keeps shapes extending past the selection out of the output, as in OnPaint.
        g.SetClip(r);
        // Only committed shapes are rendered; an unfinished _drawing shape is not exported.
        ShapeRenderer.RenderAll(g, r, _shapes, _shot);
        return output;
    }

    /// <summary>
    /// Builds the result for the chosen action from the current selection and closes the form; does
    /// nothing without a valid selection.
    /// </summary>
    private void Act(CaptureAction action)
    {
        if (!_hasSel || _sel.Width < 2 || _sel.Height < 2) return;
        // Commits any open text first so it is part of the rendered image.
        CommitText();
        // The screen region is converted back to screen coordinates by adding the virtual origin.
        Result = new CaptureResult
        {
            Action = action,
            Image = RenderResult(),
            ScreenRegion = new Rectangle(_sel.X + _vb.X, _sel.Y + _vb.Y, _sel.Width, _sel.Height)
        };
        Close();
    }

    /// <summary>
    /// Closing with a null Result signals a cancelled session to the caller.
    /// </summary>
    private void Finish()
    {
        Result = null;
        Close();
    }

    // ------------------------------------------------------------- text ----

    private float FontPx() => 12f + _width * 3f;

    /// <summary>
    /// Opens a multiline text box at p using the current colour and a font size from the width,
    /// committing any earlier box first.
    /// </summary>
    private void BeginText(Point p)
    {
        CommitText();
        _textPt = p;
        float px = FontPx();
        // Picks a light background for dark text colours and a dark one for light colours so the
        // typed text stays readable.
        bool darkBg = Theme.Luma(_color) < 0.45f;
        _textBox = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            WordWrap = false,
            ScrollBars = ScrollBars.None,
            BorderStyle = BorderStyle.None,
            BackColor = darkBg ? Color.FromArgb(235, 238, 245) : Color.FromArgb(28, 31, 42),
            ForeColor = _color,
            Font = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel),
            Location = p
        };
        // The box is resized on every edit so it grows with the text, as scroll bars and word wrap
        // are off.
        _textBox.TextChanged += (_, _) => FitTextBox();
        Controls.Add(_textBox);
        FitTextBox();
        // Focus goes to the box so keys reach it; OnKeyDown only intercepts Escape and Ctrl+Enter.
        _textBox.Focus();
        ShowHint("Yazınızı yazın  •  Bitirmek için başka yere tıklayın veya Esc");
    }

    /// <summary>
    /// Rebuilds the text box font when the width changes, keeping the text size in step with
    /// FontPx.
    /// </summary>
    private void UpdateTextBoxFont()
    {
        if (_textBox == null) return;
        var old = _textBox.Font;
        _textBox.Font = new Font("Segoe UI", FontPx(), FontStyle.Bold, GraphicsUnit.Pixel);
        // The old font is disposed only after the box has the new one, so the box never holds a
        // disposed font.
        old.Dispose();
        FitTextBox();
    }

    /// <summary>
    /// Sizes the box to fit its text plus room for one more character.
    /// </summary>
    private void FitTextBox()
    {
        if (_textBox == null) return;
        // The trailing "W" leaves room for the next typed character; an empty box is measured with
        // a placeholder word so it starts at a usable width.
        var sz = TextRenderer.MeasureText(_textBox.Text.Length == 0 ? "Yazı" : _textBox.Text + "W", _textBox.Font);
        // Adds 10 px of width and 6 px of height, with a minimum of 60 px wide and 1.5 times the
        // font size tall.
        _textBox.Size = new Size(Math.Max(sz.Width + 10, 60), Math.Max(sz.Height + 6, (int)(_textBox.Font.Size * 1.5f)));
    }

    /// <summary>
    /// Turns the box into a TextShape if it has text, then removes the box; does nothing when no
    /// box is open.
    /// </summary>
    private void CommitText()
    {
        if (_textBox == null) return;
        // Windows line breaks become single newlines and trailing whitespace is removed, so text
        // of only spaces or newlines is dropped.
        string text = _textBox.Text.Replace("\r\n", "\n").TrimEnd();
        if (text.Length > 0)
        {
            // The shape takes its colour and font size from the box itself, so mid-edit colour and
            // width changes are kept; the 1 px offset lines it up with the box's text.
            AddShape(new TextShape
            {
                Color = _textBox.ForeColor, Width = _width,
                P = new PointF(_textPt.X + 1, _textPt.Y + 1), Text = text, FontPx = _textBox.Font.Size
            });
        }
        RemoveTextBox();
    }

    /// <summary>
    /// Discards the box without adding a shape.
    /// </summary>
    private void CancelText()
    {
        RemoveTextBox();
    }

    /// <summary>
    /// The field is cleared before the control is removed, so anything reacting to the removal
    /// already sees no open text box.
    /// </summary>
    private void RemoveTextBox()
    {
        if (_textBox == null) return;
        // Removes the control and disposes it and its font.
        var box = _textBox; _textBox = null;
        Controls.Remove(box);
        box.Font?.Dispose(); box.Dispose();
        // Focus returns to the form so shortcuts reach OnKeyDown again.
        Focus(); Invalidate();
    }
}
