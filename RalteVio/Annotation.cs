/*
 * Defines the markup shapes drawn over a captured bitmap and the renderer that stacks them in
 * layers. A shape receives drag points through Update, reports through IsValid whether it is worth
 * keeping, and paints itself in Draw. Blur and pixelate shapes read the source bitmap passed to
 * Draw and cache a downscaled copy of it. RenderAll draws the blur shapes first. It then darkens
 * the selection outside every valid spotlight and draws the remaining shapes on top, so other
 * markup sits above blur and darkening.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RalteVio;

/// <summary>Çizilen her bir işaretleme öğesi.</summary>
abstract class Shape
{
    public Color Color;
    public float Width;
    public abstract void Draw(Graphics g, Bitmap src); // src: blur/pixelate örneklemesi için

    /// <summary>true ise sürükleme bırakıldığında imleme eklenir.</summary>
    public virtual bool IsValid => true;

    /// <summary>Sürüklerken uç noktayı güncelle. shift: hizalama (45°/kare/düz).</summary>
    public virtual void Update(PointF p, bool shift) { }

    /// <summary>
    /// Keeps the drag length but rounds the direction from a to b to the nearest multiple of 45
    /// degrees. For example, a=(0,0) and b=(10,3) have an angle of about 16.7°, which rounds to 0°
    /// and gives roughly (10.44, 0).
    /// </summary>
    protected static PointF Snap45(PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        double angle = Math.Atan2(dy, dx);
        double step = Math.PI / 4;
        angle = Math.Round(angle / step) * step;
        double len = Math.Sqrt(dx * dx + dy * dy);
        return new PointF(a.X + (float)(Math.Cos(angle) * len), a.Y + (float)(Math.Sin(angle) * len));
    }

    /// <summary>
    /// Builds a rectangle with non-negative size from two corners given in any order. With square
    /// set, both sides take the larger absolute extent and keep the drag's sign, and a zero extent
    /// counts as positive. For example, a=(10,10), b=(4,13): w=-6 and h=3 become -6 and 6, giving a
    /// 6x6 rectangle at (4,10).
    /// </summary>
    public static RectangleF Norm(PointF a, PointF b, bool square = false)
    {
        float w = b.X - a.X, h = b.Y - a.Y;
        if (square) { float s = Math.Max(Math.Abs(w), Math.Abs(h)); w = Math.Sign(w == 0 ? 1 : w) * s; h = Math.Sign(h == 0 ? 1 : h) * s; }
        float x = w < 0 ? a.X + w : a.X, y = h < 0 ? a.Y + h : a.Y;
        return new RectangleF(x, y, Math.Abs(w), Math.Abs(h));
    }
}

/// <summary>Serbest çizim / vurgulayıcı.</summary>
sealed class PathShape : Shape
{
    /// <summary>
    /// Polyline points in drag order; the first point also becomes the anchor for a straight
    /// stroke.
    /// </summary>
    public readonly List<PointF> Pts = new();
    public bool Marker;
    private PointF _anchor;
    private bool _straight;

    public override void Update(PointF p, bool shift)
    {
        // The first call starts the stroke and records the anchor that a shift drag straightens
        // from.
        if (Pts.Count == 0) { Pts.Add(p); _anchor = p; return; }
        // Holding shift replaces the whole stroke with one segment from the anchor to the current
        // point. Once the stroke is straight, later non-shift updates are ignored, so it stays a
        // line.
        if (shift) { _straight = true; Pts.Clear(); Pts.Add(_anchor); Pts.Add(p); return; }
        if (_straight) return;
        // Çok yakın noktaları ele (yumuşak bir polyline için yeterli).
        var last = Pts[^1];
        // The sum of the horizontal and vertical distances must reach 1.5 pixels, so small jitter
        // adds no points.
        if (Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) >= 1.5f) Pts.Add(p);
    }

    public override void Draw(Graphics g, Bitmap src)
    {
        if (Pts.Count == 0) return;
        // Marker strokes are wider and translucent: width 4 becomes 4*3.2+8 = 20.8 pixels, drawn
        // at alpha 105.
        float w = Marker ? Width * 3.2f + 8f : Width;
        var col = Marker ? Color.FromArgb(105, Color) : Color;
        // A single point, such as a click without a drag, is drawn as a filled dot the width of
        // the stroke.
        if (Pts.Count == 1)
        {
            using var b = new SolidBrush(col);
            g.FillEllipse(b, Pts[0].X - w / 2, Pts[0].Y - w / 2, w, w);
            return;
        }
        var cap = Marker ? LineCap.Square : LineCap.Round;
        using var pen = new Pen(col, w) { StartCap = cap, EndCap = cap, LineJoin = LineJoin.Round };
        g.DrawLines(pen, Pts.ToArray());
    }
}

/// <summary>Çizgi / çizgi-oku.</summary>
sealed class LineShape : Shape
{
    public PointF A, B;
    public bool Arrow;

    /// <summary>
    /// A line is kept only once its endpoints are at least 4 pixels apart, counting horizontal plus
    /// vertical distance.
    /// </summary>
    public override bool IsValid => Math.Abs(A.X - B.X) + Math.Abs(A.Y - B.Y) >= 4;

    /// <summary>
    /// Shift snaps the free end to 45-degree steps around A.
    /// </summary>
    public override void Update(PointF p, bool shift) => B = shift ? Snap45(A, p) : p;

    public override void Draw(Graphics g, Bitmap src)
    {
        if (Arrow)
        {
            DrawArrow(g, Color, Width, A, B);
            return;
        }
        using var pen = new Pen(Color, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, A, B);
    }

    /// <summary>
    /// Draws a shaft from a and a filled triangular head whose tip is b. The head length defaults
    /// to max(12, w*3.2+6) and is capped at 85% of the line length, so short arrows keep some
    /// shaft. For width 2 on a 100-pixel line, the head is 12.4 long with a half-base of about 7.2.
    /// </summary>
    public static void DrawArrow(Graphics g, Color c, float w, PointF a, PointF b, float? headSize = null)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        // Lines shorter than one pixel are skipped, which also avoids dividing by zero when
        // computing the unit vector.
        if (len < 1) return;
        float ux = dx / len, uy = dy / len;
        float head = headSize ?? Math.Max(12f, w * 3.2f + 6f);
        head = Math.Min(head, len * 0.85f);
        float back = head * 0.58f;
        var tail = new PointF(b.X - ux * head, b.Y - uy * head);
        using var pen = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Flat };
        // The flat-capped shaft ends 1.5 pixels past the head's base, so it overlaps the filled
        // triangle instead of leaving a seam.
        g.DrawLine(pen, a.X, a.Y, tail.X + ux * 1.5f, tail.Y + uy * 1.5f);
        // The base corners sit a distance of back on either side of the tail point, along the
        // perpendicular (-uy, ux).
        var poly = new[] { b, new PointF(tail.X - uy * back, tail.Y + ux * back), new PointF(tail.X + uy * back, tail.Y - ux * back) };
        using var brush = new SolidBrush(c);
        g.FillPolygon(brush, poly);
    }
}

/// <summary>Dikdörtgen / elips.</summary>
sealed class BoxShape : Shape
{
    public PointF Start, End;
    public bool Ellipse;
    private bool _square;
    /// <summary>
    /// Recomputed on every read, so square mode follows whether shift was held on the latest
    /// Update.
    /// </summary>
    public RectangleF Rect => Norm(Start, End, _square);
    public override bool IsValid { get { var r = Rect; return r.Width >= 3 && r.Height >= 3; } }
    public override void Update(PointF p, bool shift) { End = p; _square = shift; }
    public override void Draw(Graphics g, Bitmap src)
    {
        var r = Rect;
        using var pen = new Pen(Color, Width) { LineJoin = LineJoin.Round };
        if (Ellipse) g.DrawEllipse(pen, r.X, r.Y, r.Width, r.Height);
        else g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }
}

/// <summary>Bulanıklaştırma veya pikselleme: kaynak görüntüyü küçük örnekle yukarı ölçekle (bloklu görünüm).</summary>
sealed class BlurShape : Shape, IDisposable
{
    public PointF Start, End;
    public bool Pixelate;
    /// <summary>
    /// Downscaled sample of the source, reused while the clipped bounds and Width stay the same;
    /// Dispose releases it.
    /// </summary>
    private Bitmap? _cache;
    private Rectangle _cacheRect;
    private float _cacheWidth;

    public Rectangle RectI => Rectangle.Round(Norm(Start, End, false));
    public override bool IsValid { get { var r = RectI; return r.Width >= 3 && r.Height >= 3; } }
    public override void Update(PointF p, bool shift) => End = p;

    public override void Draw(Graphics g, Bitmap src)
    {
        // Clips the area to the source bitmap. Areas under 2 pixels wide or tall are not drawn.
        var bounds = Rectangle.Intersect(RectI, new Rectangle(0, 0, src.Width, src.Height));
        if (bounds.Width < 2 || bounds.Height < 2) return;
        // Rebuilds the sample when the area or width changes, disposing the previous bitmap first.
        if (_cache == null || _cacheRect != bounds || _cacheWidth != Width)
        {
            _cache?.Dispose();
            _cache = Build(src, bounds);
            _cacheRect = bounds;
            _cacheWidth = Width;
        }
        var state = g.Save();
        // The small sample is stretched back over the area. Nearest neighbour gives hard square
        // blocks, while bilinear smooths them into a blur. SourceCopy replaces pixels instead of
        // blending, and the saved state is restored afterwards.
        g.InterpolationMode = Pixelate ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.CompositingMode = CompositingMode.SourceCopy;
        using var attrs = new ImageAttributes();
        // TileFlipXY mirrors edge pixels while scaling, so the stretched image does not fade at
        // its borders.
        attrs.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(_cache!, bounds, 0, 0, _cache!.Width, _cache.Height, GraphicsUnit.Pixel, attrs);
        g.Restore(state);
    }

    private Bitmap Build(Bitmap src, Rectangle r)
    {
        // Source pixels per sample pixel grow with Width. Pixelate with Width 4 gives max(6, 14) =
        // 14, so a 140x70 area is sampled at 10x5.
        int block = Pixelate ? (int)Math.Max(6f, Width * 2.5f + 4f) : (int)Math.Max(8f, Width * 2f + 8f);
        // At least one sample pixel is kept per axis, even when the area is smaller than one
        // block.
        int sw = Math.Max(1, r.Width / block), sh = Math.Max(1, r.Height / block);
        var small = new Bitmap(sw, sh, PixelFormat.Format32bppPArgb);
        small.SetResolution(96f, 96f);
        using var gs = Graphics.FromImage(small);
        using var a = new ImageAttributes();
        a.SetWrapMode(WrapMode.TileFlipXY);
        gs.InterpolationMode = InterpolationMode.HighQualityBilinear;
        gs.PixelOffsetMode = PixelOffsetMode.HighQuality;
        gs.DrawImage(src, new Rectangle(0, 0, sw, sh), r.X, r.Y, r.Width, r.Height, GraphicsUnit.Pixel, a);
        return small;
    }

    public void Dispose()
    {
        _cache?.Dispose();
        _cache = null;
    }
}

/// <summary>Spotlight: vurgulanan alan dışını karartır.</summary>
sealed class SpotShape : Shape
{
    public PointF Start, End;
    public RectangleF Rect => Norm(Start, End, false);
    public override bool IsValid { get { var r = Rect; return r.Width >= 6 && r.Height >= 6; } }
    public override void Update(PointF p, bool shift) => End = p;

    public override void Draw(Graphics g, Bitmap src)
    {
        // Asıl dış karartma dışarıdaki tüm SpotShape'ler bittikten sonra (ShapeRenderer) uygulanır.
    }

    /// <summary>
    /// Rounded outline of the spot. Theme.Round receives a quarter of the shorter side, capped at
    /// 14; a 40x100 rectangle gives 10.
    /// </summary>
    public GraphicsPath MakePath() => Theme.Round(Rect, Math.Min(14f, Math.Min(Rect.Width, Rect.Height) / 4f));
}

/// <summary>Sayı etiketi.</summary>
sealed class StepShape : Shape
{
    public PointF Center;
    public int Number;

    public override void Draw(Graphics g, Bitmap src)
    {
        // The badge radius grows with Width: width 3 gives 11+4.8 = 15.8 pixels.
        float r = 11f + Width * 1.6f;
        var box = new RectangleF(Center.X - r, Center.Y - r, r * 2, r * 2);
        // A translucent black copy, offset down and to the right, acts as a drop shadow under the
        // filled circle.
        using (var b = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(b, box.X + 1.5f, box.Y + 2.5f, box.Width, box.Height);
        using (var b = new SolidBrush(Color)) g.FillEllipse(b, box);
        using (var p = new Pen(Color.White, Math.Max(2, r / 7))) g.DrawEllipse(p, box);
        // The number is black on fills whose Theme.Luma value exceeds 0.75, and white otherwise.
        var fg = Theme.Luma(Color) > 0.75f ? Color.Black : Color.White;
        using var f = new Font("Segoe UI", r * 1.05f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var b2 = new SolidBrush(fg);
        // The text rendering hint is saved and restored, so the caller's Graphics setting is
        // unchanged afterwards.
        var hint = g.TextRenderingHint;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.DrawString(Number.ToString(), f, b2, new RectangleF(box.X, box.Y + r * 0.04f, box.Width, box.Height), sf);
        g.TextRenderingHint = hint;
    }
}

/// <summary>
/// Bold text laid out as a path from its top-left corner P. A contrasting outline is stroked before
/// the fill, and only non-blank text is kept.
/// </summary>
sealed class TextShape : Shape
{
    public PointF P; // sol-üst köşe
    public string Text = null!;
    public float FontPx;
    public override bool IsValid => !string.IsNullOrWhiteSpace(Text);

    public override void Draw(Graphics g, Bitmap src)
    {
        using var family = new FontFamily("Segoe UI");
        using var path = new GraphicsPath();
        path.AddString(Text, family, (int)FontStyle.Bold, FontPx, P, StringFormat.GenericTypographic);
        // okunabilirlik için kontur + dolgu
        float lum = Theme.Luma(Color);
        // Dark text gets a light outline and other colours get a dark one. The stroke is at least
        // 2.5 pixels or FontPx/6.5, and the fill drawn afterwards covers its inner half.
        var outline = lum < 0.3f ? Color.FromArgb(220, 255, 255, 255) : Color.FromArgb(190, 0, 0, 0);
        using var op = new Pen(outline, Math.Max(2.5f, FontPx / 6.5f)) { LineJoin = LineJoin.Round };
        g.DrawPath(op, path);
        using var b = new SolidBrush(Color);
        g.FillPath(b, path);
    }
}

/// <summary>Tüm imlemeleri çizer: önce blur/pixelate, ardından spot karartması, en son diğerleri.</summary>
static class ShapeRenderer
{
    /// <summary>
    /// Draws in three passes whatever the list order: blur shapes, then spotlight darkening limited
    /// to sel, then everything else. An empty list leaves the Graphics settings untouched.
    /// </summary>
    public static void RenderAll(Graphics g, Rectangle sel, IList<Shape> shapes, Bitmap src)
    {
        if (shapes.Count == 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.CompositingMode = CompositingMode.SourceOver;

        // 1) Blur/pixelate katmanları (en altta kalsın, diğer işaretlemeler bunların üstüne gelir)
        foreach (var s in shapes)
            if (s is BlurShape b) b.Draw(g, src);

        // 2) Spotlight: seçim içinde spot alanlarının dışını karart.
        var spots = new List<SpotShape>();
        // Only valid spots take part, so a tiny drag does not cut a hole in the darkening.
        foreach (var s in shapes) if (s is SpotShape sp && sp.IsValid) spots.Add(sp);
        if (spots.Count > 0)
        {
            // Starts from the selection and subtracts each spot outline, so overlapping spots
            // merge into one lit area and the rest is darkened with black at alpha 165.
            using var region = new Region(sel);
            foreach (var sp in spots)
                using (var path = sp.MakePath()) region.Exclude(path);
            using (var fill = new SolidBrush(Color.FromArgb(165, 0, 0, 0))) g.FillRegion(fill, region);
            // spot alanlarının sınırını hafifçe belirginleştir
            using (var pen = new Pen(Color.FromArgb(150, 255, 255, 255), 1.5f))
                foreach (var sp in spots) using (var path = sp.MakePath()) g.DrawPath(pen, path);
        }

        // 3) Diğer işaretlemeler
        foreach (var s in shapes)
            if (!(s is BlurShape) && !(s is SpotShape))
                s.Draw(g, src);
    }
}
