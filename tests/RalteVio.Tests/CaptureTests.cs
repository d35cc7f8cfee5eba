using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalteVio.Tests;

/// <summary>The capture jobs, through TrayApp and CaptureOverlay as the program joins them.</summary>
public class CaptureTests
{
    private static AppSettings S => SettingsStore.Current;

    private static async Task<CaptureOverlay> Overlay()
    {
        await Ui.Until(() => Ui.Open<CaptureOverlay>() is { Visible: true });
        return Ui.Open<CaptureOverlay>()!;
    }

    /// <summary>Ends a capture and waits until the app takes the next one.</summary>
    private static Task Cancel(TrayApp app, CaptureOverlay ov)
    {
        Input.Key(ov, Keys.Escape);
        // _busy is read by reflection; waiting for it to drop lets the next StartCapture meet an
        // idle app.
        return Ui.Until(() => !(bool)Ui.Field(app, "_busy")!);
    }

    /// <summary>
    /// The clipboard image as another X program reads it (xclip). Mono offers it as a serialized
    /// Bitmap, which carries the picture as PNG bytes.
    /// </summary>
    private static async Task<Bitmap> ClipboardImage()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard -t BITMAP -o")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(psi)!;
        var ms = new MemoryStream();
        await p.StandardOutput.BaseStream.CopyToAsync(ms); // the UI thread keeps serving the request
        byte[] b = ms.ToArray();
        // A PNG starts with 0x89 'P' 'N' 'G' and ends with the IEND type plus its 4-byte CRC,
        // hence + 8.
        int start = IndexOf(b, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, 0);
        int end = IndexOf(b, new byte[] { (byte)'I', (byte)'E', (byte)'N', (byte)'D' }, start) + 8;
        return new Bitmap(new MemoryStream(b, start, end - start));
    }

    private static int IndexOf(byte[] b, byte[] what, int from)
    {
        // Not finding the bytes fails the test with InvalidDataException.
        for (int i = from; i <= b.Length - what.Length; i++)
            if (b.Skip(i).Take(what.Length).SequenceEqual(what)) return i;
        throw new InvalidDataException("no PNG on the clipboard");
    }

    private static Rectangle Sel(CaptureOverlay ov) => (Rectangle)Ui.Field(ov, "_sel")!;

    /// <summary>Runs a job with a running TrayApp over a drawn screen (left half red, right half green).</summary>
    private static void WithApp(Func<TrayApp, Task> job) => Ui.Run(async () =>
    {
        // Updates are not checked here. Notifications must be on, because otherwise Notify shows
        // only errors and toasts could not be awaited.
        S.CheckUpdates = false;
        S.ShowNotifications = true;
        ToastForm.CloseCurrent();
        new DrawnScreen().Show();
        await Ui.WithApp(false, job);
    });

    [Fact]
    public void RegionCopy_ClipboardGetsTheSelectedPixels()
    {
        WithApp(async app =>
        {
            app.StartCapture(CaptureMode.Region, 0, true);
            var ov = await Overlay();
            Input.Drag(ov, new Point(700, 300), new Point(900, 450));
            Input.Key(ov, Keys.Control | Keys.C);
            await Ui.Until(() => Ui.Toast()?.Title == "Panoya kopyalandı");
            // Dragging from (700, 300) to (900, 450) selects 200 × 150.
            Assert.Equal("200 × 150 piksel", Ui.Toast()!.Value.Text);
            using var img = await ClipboardImage();
            Assert.Equal(new Size(200, 150), img.Size);
            // Pixel (10, 10) lies at screen x 710 and (190, 140) at x 890, so the selection must
            // straddle the red/green border.
            Assert.Equal(DrawnScreen.Left.ToArgb(), img.GetPixel(10, 10).ToArgb());
            Assert.Equal(DrawnScreen.Right.ToArgb(), img.GetPixel(190, 140).ToArgb());
            Assert.Equal(new[] { 700, 300, 200, 150 }, new[] { S.LastRegionX, S.LastRegionY, S.LastRegionW, S.LastRegionH });
        });
    }

    [Fact]
    public void QuickSave_WritesJpegIntoSaveFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "rv-save-" + Guid.NewGuid().ToString("N"));
        // SettingsStore.Current is shared across tests, so these three settings are restored in
        // finally.
        var (quick, fmt, dir) = (S.QuickSave, S.ImageFormat, S.SaveFolder);
        (S.QuickSave, S.ImageFormat, S.SaveFolder) = (true, "jpg", folder);
        try
        {
            WithApp(async app =>
            {
                app.StartCapture(CaptureMode.Region, 0, true);
                var ov = await Overlay();
                Input.Drag(ov, new Point(100, 100), new Point(260, 220));
                Input.Key(ov, Keys.Control | Keys.S);
                await Ui.Until(() => Ui.Toast()?.Title == "Kaydedildi");
            });
            string file = Directory.GetFiles(folder).Single();
            Assert.Matches(@"RalteVio_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.jpg$", file);
            using var saved = new Bitmap(file);
            // (100, 100) to (260, 220) is 160 × 120.
            Assert.Equal(new Size(160, 120), saved.Size);
            // JPEG shifts colours, so only a strong red is checked, not the exact ARGB.
            Assert.True(saved.GetPixel(80, 60).R > 180); // the red half, through JPEG
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try { ImageUtil.Save(saved, "bare.png", 90); } // a bare file name lands in the current folder
            finally { Environment.CurrentDirectory = cwd; }
            Assert.True(File.Exists(Path.Combine(folder, "bare.png")));
        }
        finally { (S.QuickSave, S.ImageFormat, S.SaveFolder) = (quick, fmt, dir); }
    }

    [Fact]
    public void Pin_ShowsTheImageWhereItWasCaptured()
    {
        WithApp(async app =>
        {
            app.StartCapture(CaptureMode.Region, 0, true);
            var ov = await Overlay();
            Input.Drag(ov, new Point(300, 200), new Point(420, 290));
            Input.Key(ov, Keys.Control | Keys.P);
            await Ui.Until(() => Ui.Open<PinForm>() != null);
            var pin = Ui.Open<PinForm>()!;
            // The 120 × 90 selection at (300, 200) becomes a form one pixel up-left and two pixels
            // larger. This keeps the image where it was captured, inside its border.
            Assert.Equal(new Rectangle(299, 199, 122, 92), pin.Bounds);
            Assert.True(pin.TopMost);
            Input.Key(pin, Keys.Escape);
            // Esc closes at once, and closing a shown modeless form disposes it.
            Assert.True(pin.IsDisposed);
        });
    }

    [Fact]
    public void FullWindowAndLastRegion_Preselect()
    {
        WithApp(async app =>
        {
            app.StartCapture(CaptureMode.Full, 0, true);
            var ov = await Overlay();
            Assert.Equal(Screen.PrimaryScreen.Bounds, Sel(ov));
            await Cancel(app, ov);

            // Without a window list, a click takes the monitor under the mouse.
            app.StartCapture(CaptureMode.Window, 0, true);
            ov = await Overlay();
            Assert.False((bool)Ui.Field(ov, "_hasSel")!);
            Input.Click(ov, new Point(50, 50));
            Assert.Equal(Screen.PrimaryScreen.Bounds, Sel(ov));
            await Cancel(app, ov);

            (S.LastRegionX, S.LastRegionY, S.LastRegionW, S.LastRegionH) = (40, 50, 60, 70);
            app.StartCapture(CaptureMode.Last, 0, true);
            ov = await Overlay();
            Assert.Equal(new Rectangle(40, 50, 60, 70), Sel(ov));
            await Cancel(app, ov);
        });
    }

    [Fact]
    public void DelayedCapture_CountsDownThenOpens()
    {
        WithApp(async app =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            app.StartCapture(CaptureMode.Region, 3, true);
            await Ui.Until(() => Ui.Toast()?.Text.StartsWith("3 saniye") == true);
            var ov = await Overlay();
            // The 3 s delay must have passed before the overlay appears.
            Assert.True(sw.ElapsedMilliseconds >= 3000);
            Assert.False(ToastForm.IsShowing); // the countdown is gone before the screen is grabbed
            await Cancel(app, ov);
        });
    }
}
