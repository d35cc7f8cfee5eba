/*
 * Drives CaptureOverlay with simulated keys, clicks, drags and wheel turns over a drawn 800×600
 * picture. It then checks the overlay's private fields (read by reflection), its Result and
 * SettingsStore.Current. Each editor test runs on the UI thread through WithOverlay, which shows
 * the overlay and disposes it when the body ends. The remaining tests call Shape.Norm, shape
 * validity, ShapeRenderer.RenderAll and ImageUtil directly on small bitmaps.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace RalteVio.Tests;

/// <summary>The editor (CaptureOverlay) over a drawn 800×600 screen, and the rules it rests on.</summary>
public class OverlayTests
{
    /// <summary>
    /// Bounds handed to every overlay, the same size as the drawn picture; the clamp in the
    /// selection test comes from it (800 − 100 = 700, 600 − 50 = 550).
    /// </summary>
    private static readonly Rectangle Vb = new(0, 0, 800, 600);

    /// <summary>
    /// Body runs inside Ui.Run so the form is created and driven on the UI thread; the finally
    /// disposes the overlay even when an assertion throws, and also after a test has already closed
    /// it.
    /// </summary>
    private static void WithOverlay(Rectangle? preselect, Func<CaptureOverlay, Task> body) => Ui.Run(async () =>
    {
        var ov = new CaptureOverlay(DrawnScreen.Picture(), Vb, SettingsStore.Current, preselect);
        ov.Show();
        try { await body(ov); }
        finally { ov.Dispose(); }
    });

    /// <summary>
    /// Both helpers read private fields by name and cast them, so renaming or retyping _sel or
    /// _shapes in CaptureOverlay breaks these tests at run time rather than at compile time.
    /// </summary>
    private static Rectangle Sel(CaptureOverlay ov) => (Rectangle)Ui.Field(ov, "_sel")!;
    private static List<Shape> Shapes(CaptureOverlay ov) => (List<Shape>)Ui.Field(ov, "_shapes")!;

    [Fact]
    public void EveryTool_AddsItsMark_UndoRedo_AndTheResultShowsThem()
    {
        WithOverlay(new Rectangle(100, 100, 400, 300), async ov =>
        {
            // Order matters: the checks below index into the shape list by position, so index 2 is
            // the A line (arrow), 4 the E box (ellipse), 5 the M path (marker) and 7 the X blur
            // (pixelate).
            var tools = new (Keys key, Type shape)[]
            {
                (Keys.P, typeof(PathShape)), (Keys.L, typeof(LineShape)), (Keys.A, typeof(LineShape)),
                (Keys.R, typeof(BoxShape)), (Keys.E, typeof(BoxShape)), (Keys.M, typeof(PathShape)),
                (Keys.B, typeof(BlurShape)), (Keys.X, typeof(BlurShape)), (Keys.F, typeof(SpotShape)),
            };
            // Nine drags 30 px apart run from y = 120 to y = 385, so every mark stays inside the
            // preselected region 100..400.
            int y = 120;
            foreach (var (key, shape) in tools)
            {
                Input.Key(ov, key);
                Input.Drag(ov, new Point(120, y), new Point(220, y + 25));
                // Last() only names the new mark if each drag adds exactly one shape.
                Assert.IsType(shape, Shapes(ov).Last());
                y += 30;
            }
            Assert.True(((LineShape)Shapes(ov)[2]).Arrow);
            Assert.True(((BoxShape)Shapes(ov)[4]).Ellipse);
            Assert.True(((PathShape)Shapes(ov)[5]).Marker);
            Assert.True(((BlurShape)Shapes(ov)[7]).Pixelate);

            // The N tool places a step with a single click; no drag is needed.
            Input.Key(ov, Keys.N);
            Input.Click(ov, new Point(400, 150));
            Assert.IsType<StepShape>(Shapes(ov).Last());

            // With T, a click opens a TextBox on the overlay; Single() also asserts that only one
            // such box exists.
            Input.Key(ov, Keys.T);
            Input.Click(ov, new Point(300, 300));
            var box = ov.Controls.OfType<TextBox>().Single();
            box.Text = "Merhaba";
            Input.Key(ov, Keys.Escape); // Esc commits the text
            Assert.Equal("Merhaba", ((TextShape)Shapes(ov).Last()).Text);
            // Nine dragged marks, one step and one text make 11.
            Assert.Equal(11, Shapes(ov).Count);

            // Two undos take off the text and then the step, leaving 9; one redo brings back only
            // the step, so the text stays undone.
            Input.Key(ov, Keys.Control | Keys.Z);
            Input.Key(ov, Keys.Control | Keys.Z);
            Assert.Equal(9, Shapes(ov).Count);
            Input.Key(ov, Keys.Control | Keys.Y);
            Assert.IsType<StepShape>(Shapes(ov).Last());

            // Enter ends the editor with a Copy result whose region is the preselected rectangle.
            Input.Key(ov, Keys.Enter);
            var result = ov.Result!;
            Assert.Equal(CaptureAction.Copy, result.Action);
            Assert.Equal(new Rectangle(100, 100, 400, 300), result.ScreenRegion);
            using var plain = DrawnScreen.Picture();
            int changed = 0;
            // Samples every 4th pixel: 100 × 75 = 7,500 points, each compared with the unedited
            // picture offset by the region origin (100, 100); more than 500 differences shows the
            // marks were drawn into the result.
            for (int px = 0; px < 400; px += 4)
                for (int py = 0; py < 300; py += 4)
                    if (result.Image.GetPixel(px, py).ToArgb() != plain.GetPixel(px + 100, py + 100).ToArgb()) changed++;
            Assert.True(changed > 500, "the marks are not in the image");
            await Task.Yield();
        });
    }

    [Fact]
    public void PaletteAndWheel_AreKeptInSettings()
    {
        WithOverlay(new Rectangle(100, 100, 300, 300), async ov =>
        {
            // Finds the toolbar entry whose Id field is "color" and clicks 5 px inside its
            // rectangle R to open the palette.
            var colorBtn = ((System.Collections.IEnumerable)Ui.Field(ov, "_btns")!).Cast<object>()
                .First(b => (string)b.GetType().GetField("Id")!.GetValue(b)! == "color");
            var r = (Rectangle)colorBtn.GetType().GetField("R")!.GetValue(colorBtn)!;
            Input.Click(ov, new Point(r.X + 5, r.Y + 5));
            // Picking the fourth swatch stores its ARGB as LastColor and closes the palette.
            var swatch = ((List<KeyValuePair<Rectangle, Color>>)Ui.Field(ov, "_swatches")!)[3];
            Input.Click(ov, new Point(swatch.Key.X + 5, swatch.Key.Y + 5));
            Assert.Equal(swatch.Value.ToArgb(), SettingsStore.Current.LastColor);
            Assert.False((bool)Ui.Field(ov, "_palette")!);

            int width = SettingsStore.Current.LastWidth;
            // One notch (delta 120) adds 1 to the width, capped at 30; forty notches down pass any
            // start up to 30 and stop at the floor of 1.
            Input.Wheel(ov, 120);
            Assert.Equal(Math.Min(30, width + 1), SettingsStore.Current.LastWidth);
            for (int i = 0; i < 40; i++) Input.Wheel(ov, -120);
            Assert.Equal(1, SettingsStore.Current.LastWidth);
            // Puts the width back because SettingsStore.Current is shared with the other tests.
            SettingsStore.Current.LastWidth = width;
            await Task.Yield();
        });
    }

    [Fact]
    public void ColourKey_CopiesThePixelHex()
    {
        WithOverlay(null, async ov =>
        {
            // OnMouseMove is protected, so it is invoked by reflection to place the cursor at
            // (700, 50) without a drag.
            Ui.Call(ov, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 700, 50, 0));
            Input.Key(ov, Keys.C);
            // Waits for the copy to land before a separate xclip process reads the X11 clipboard.
            await Task.Delay(300);
            var psi = new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard -o") { UseShellExecute = false, RedirectStandardOutput = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            Assert.Equal("#1EA03C", (await p.StandardOutput.ReadToEndAsync()).Trim()); // DrawnScreen.Right
        });
    }

    [Fact]
    public void RightClickAndEsc_BackOutOneStepAtATime()
    {
        WithOverlay(null, async ov =>
        {
            // With nothing preselected, a drag draws the selection: (100, 100) to (300, 250) gives
            // 200 × 150.
            Input.Drag(ov, new Point(100, 100), new Point(300, 250));
            Assert.Equal(new Rectangle(100, 100, 200, 150), Sel(ov));
            Input.Key(ov, Keys.R);
            Input.Drag(ov, new Point(120, 120), new Point(200, 200));
            Input.Click(ov, new Point(150, 150), MouseButtons.Right);   // drops the selection and its marks
            Assert.False((bool)Ui.Field(ov, "_hasSel")!);
            Assert.Empty(Shapes(ov));
            Assert.False(ov.IsDisposed);
            // The second right-click closes the overlay with no Result.
            Input.Click(ov, new Point(150, 150), MouseButtons.Right);   // nothing left: closes
            Assert.True(ov.IsDisposed);
            Assert.Null(ov.Result);
            await Task.Yield();
        });
    }

    [Fact]
    public void Selection_HandlesResizeAndFlip_MoveStaysOnScreen()
    {
        WithOverlay(new Rectangle(100, 100, 400, 300), async ov =>
        {
            // Starts on the bottom-right corner (100 + 400, 100 + 300) and pulls it out 50 px each
            // way.
            Input.Drag(ov, new Point(500, 400), new Point(550, 450));      // bottom-right corner
            Assert.Equal(new Rectangle(100, 100, 450, 350), Sel(ov));
            // Grabs the right edge at its mid-height (100 + 350 / 2 = 275) and pulls it in 50 px.
            Input.Drag(ov, new Point(550, 275), new Point(500, 275));      // right edge
            Assert.Equal(new Rectangle(100, 100, 400, 350), Sel(ov));
            // Dragging the top-left corner past the fixed corner (500, 450) flips the rectangle:
            // it becomes (500, 450) to (600, 500).
            Input.Drag(ov, new Point(100, 100), new Point(600, 500));      // top-left past the opposite corner
            Assert.Equal(new Rectangle(500, 450, 100, 50), Sel(ov));
            // A drag that starts inside moves the whole selection by (350, 425); this would reach
            // (850, 875), but it is clamped to the 800×600 bounds.
            Input.Drag(ov, new Point(550, 475), new Point(900, 900));      // whole move, clamped
            Assert.Equal(new Rectangle(700, 550, 100, 50), Sel(ov));
            await Task.Yield();
        });
    }

    [Fact]
    public void Nudge_MovesResizesAndKeepsFourPixels_CtrlATakesMonitor()
    {
        WithOverlay(new Rectangle(100, 100, 50, 50), async ov =>
        {
            // Arrow moves 1 px, Shift moves 10 px and Ctrl resizes instead of moving: (100, 100)
            // becomes (101, 110), then Ctrl+Right widens it to 51.
            Input.Key(ov, Keys.Right);
            Input.Key(ov, Keys.Shift | Keys.Down);
            Assert.Equal(new Rectangle(101, 110, 50, 50), Sel(ov));
            Input.Key(ov, Keys.Control | Keys.Right);
            Assert.Equal(new Rectangle(101, 110, 51, 50), Sel(ov));
            // Ten shrinks of 10 would take the height below zero; it stops at the 4 px minimum.
            for (int i = 0; i < 10; i++) Input.Key(ov, Keys.Control | Keys.Shift | Keys.Up);
            Assert.Equal(4, Sel(ov).Height);
            // Ten moves bring X from 101 to 1; after that the left edge is clipped at 0 while the
            // right edge (152) keeps moving: widths 42, 32, 22, 12, and the next one, which would
            // leave 2, is refused.
            for (int i = 0; i < 20; i++) Input.Key(ov, Keys.Shift | Keys.Left);
            // Pushed past the edge it is clipped, until less than 4 px would be left.
            Assert.Equal(0, Sel(ov).X);
            Assert.Equal(12, Sel(ov).Width);
            Input.Key(ov, Keys.Control | Keys.A);
            // Ctrl+A takes the primary monitor's bounds, not the 800×600 Vb.
            Assert.Equal(Screen.PrimaryScreen.Bounds, Sel(ov));
            await Task.Yield();
        });
    }

    [Fact]
    public void StepNumbers_FollowTheStepsPresent()
    {
        WithOverlay(new Rectangle(100, 100, 400, 300), async ov =>
        {
            Input.Key(ov, Keys.N);
            Input.Click(ov, new Point(150, 150));
            Input.Click(ov, new Point(200, 150));
            // Undo removes step 2, and the next click gets 2 again, not 3: numbers follow the
            // steps still present.
            Input.Key(ov, Keys.Control | Keys.Z);
            Input.Click(ov, new Point(250, 150));
            Assert.Equal(new[] { 1, 2 }, Shapes(ov).OfType<StepShape>().Select(s => s.Number));
            await Task.Yield();
        });
    }

    [Fact]
    public void Norm_GivesPositiveRects_SquareKeepsDirection()
    {
        // Corner order does not matter: (10, 10) and (4, 2) give origin (4, 2), size 6 × 8.
        Assert.Equal(new RectangleF(4, 2, 6, 8), Shape.Norm(new PointF(10, 10), new PointF(4, 2)));
        // With square set, the side is the larger extent (6) and each axis keeps its drag
        // direction: left 6 and down 6.
        Assert.Equal(new RectangleF(4, 10, 6, 6), Shape.Norm(new PointF(10, 10), new PointF(4, 12), true));
        // A zero extent on X counts as the positive direction, so the square grows right.
        Assert.Equal(new RectangleF(10, 10, 5, 5), Shape.Norm(new PointF(10, 10), new PointF(10, 15), true));
    }

    [Fact]
    public void ShapeValidity_DropsDegenerateMarks()
    {
        // A line about 2.2 px long is dropped while one 4 px long is kept; boxes, spotlights and
        // blurs are dropped when one side is thin, even if the other side is long; text of only
        // spaces is dropped.
        Assert.False(new LineShape { A = new PointF(0, 0), B = new PointF(2, 1) }.IsValid);
        Assert.True(new LineShape { A = new PointF(0, 0), B = new PointF(4, 0) }.IsValid);
        Assert.False(new BoxShape { Start = new PointF(0, 0), End = new PointF(2, 10) }.IsValid);
        Assert.False(new SpotShape { Start = new PointF(0, 0), End = new PointF(5, 50) }.IsValid);
        Assert.False(new BlurShape { Start = new PointF(0, 0), End = new PointF(50, 2) }.IsValid);
        Assert.False(new TextShape { Text = "  " }.IsValid);
    }

    [Fact]
    public void RenderAll_BlursUnderMarks_SpotlightDimsOutside()
    {
        using var src = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(src))
        {
            g.Clear(Color.White);
            // One-pixel black stripes every 2 px, so any blur averages them to grey.
            for (int x = 0; x < 100; x += 2) g.FillRectangle(Brushes.Black, x, 0, 1, 100);
        }
        using var outImg = (Bitmap)src.Clone();
        using (var g = Graphics.FromImage(outImg))
        {
            var mark = new BoxShape { Color = Color.Red, Width = 4, Start = new PointF(10, 10), End = new PointF(90, 90) };
            var blur = new BlurShape { Width = 4, Start = new PointF(0, 0), End = new PointF(100, 100) };
            // The blur is listed after the box but covers the whole image; the check at (10, 50),
            // on the box's left edge, shows marks are drawn over blurs whatever the list order.
            ShapeRenderer.RenderAll(g, new Rectangle(0, 0, 100, 100), new List<Shape> { mark, blur }, src);
        }
        Assert.Equal(Color.Red.ToArgb(), outImg.GetPixel(10, 50).ToArgb());  // the mark stays sharp on top
        var c = outImg.GetPixel(50, 50);
        Assert.InRange(c.R, 60, 200);                                     // the stripes are blurred to grey

        using var white = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(white)) g.Clear(Color.White);
        using var lit = (Bitmap)white.Clone();
        using (var g = Graphics.FromImage(lit))
            ShapeRenderer.RenderAll(g, new Rectangle(0, 0, 100, 100),
                new List<Shape> { new SpotShape { Start = new PointF(30, 30), End = new PointF(70, 70) } }, white);
        Assert.Equal(Color.White.ToArgb(), lit.GetPixel(50, 50).ToArgb());
        // The spotlight keeps its rectangle as it was and darkens everything outside it.
        Assert.True(lit.GetPixel(5, 5).R < 128);
    }

    [Fact]
    public void ImageUtil_JpegOnWhite_ThumbFits_FileName()
    {
        // A new 32bpp ARGB bitmap is fully transparent; after ToJpeg it comes back near white, so
        // transparency is laid over white.
        using var clear = new Bitmap(20, 20, PixelFormat.Format32bppArgb);
        using (var jpg = new Bitmap(new MemoryStream(ImageUtil.ToJpeg(clear, 90))))
            Assert.True(jpg.GetPixel(10, 10).R > 245 && jpg.GetPixel(10, 10).B > 245);

        // Scale is the smaller ratio: 320/1920 against 200/1080 gives 1/6, so 320 × 180; small
        // images are not enlarged; 4000 × 2 scales to 0.16 px high, and the height is kept at 1.
        using (var big = new Bitmap(1920, 1080)) using (var t = ImageUtil.Thumb(big, 320, 200)) Assert.Equal(new Size(320, 180), t.Size);
        using (var small = new Bitmap(100, 50)) using (var t = ImageUtil.Thumb(small, 320, 200)) Assert.Equal(new Size(100, 50), t.Size);
        using (var thin = new Bitmap(4000, 2)) using (var t = ImageUtil.Thumb(thin, 320, 200)) Assert.Equal(new Size(320, 1), t.Size);

        Assert.Matches(@"^RalteVio_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.png$", ImageUtil.DefaultFileName("png"));
    }
}
