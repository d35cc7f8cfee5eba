/*
 * Starts three local image host processes with different options and shares them, as an xUnit
 * class fixture, among the tests that talk to a server. Each test calls At, which runs its body on
 * the shared UI thread with the global settings pointed at one host and puts the server address
 * back afterwards. The body then drives uploads, deletions, update checks, admin login and error
 * handling through Api, History and TrayApp. Results are checked against the host's stored files,
 * its HTTP answers, and toasts read by reflection. The history test uses only the local history
 * store and needs no host.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace RalteVio.Tests;

/// <summary>The image host stand-in (stubs/ImageHost), started by the test run itself.</summary>
public sealed class Hosts : IDisposable
{
    /// <summary>
    /// Every started process is kept here so Dispose can stop each one.
    /// </summary>
    private readonly List<Process> _running = new();
    /// <summary>
    /// Base URLs of the three hosts. Main has a version and an admin password, Limited has a byte
    /// cap and a rate limit, and Broken's store cannot be created.
    /// </summary>
    public readonly string Main, Limited, Broken;
    /// <summary>
    /// A unique folder per fixture, so files from earlier runs never match; tests look for uploaded
    /// files here by id plus extension.
    /// </summary>
    public readonly string Data = Path.Combine(Path.GetTempPath(), "rv-host-" + Guid.NewGuid().ToString("N"));

    public Hosts()
    {
        string brokenData = Path.Combine(Data + ".file", "store");
        File.WriteAllText(Data + ".file", ""); // a data folder under a regular file cannot be written
        // Its version 9.9.9 and the password "secret" are the values the update-check and
        // admin-login tests expect.
        Main = Start($"--data \"{Data}\" --app-version 9.9.9 --admin-password secret");
        // A 3000-byte cap rejects the 20000-byte upload in Errors_ShowTheirMessages; the rate
        // limit of 1 is what the test expects to refuse the normal upload that follows.
        Limited = Start($"--data \"{Data}-limited\" --max-bytes 3000 --rate-limit 1");
        Broken = Start($"--data \"{brokenData}\"");
    }

    private string Start(string args)
    {
        // Port 0 lets the OS choose a free port; the listener is stopped at once so the host
        // process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The host DLL is located relative to the test assembly's folder. If it has not been built
        // there, the process cannot serve and Start ends in the timeout below.
        string dll = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Hosts).Assembly.Location)!,
            "../../../../../stubs/ImageHost/bin/Debug/net10.0/ImageHost.dll"));
        string url = "http://127.0.0.1:" + port;
        _running.Add(Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url} {args}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!);
        using var http = new HttpClient();
        var sw = Stopwatch.StartNew();
        // Polls the version endpoint for up to 30 seconds. A refused connection while the host
        // starts surfaces as an AggregateException from .Result, which triggers a 200 ms pause
        // before the next try.
        while (sw.Elapsed < TimeSpan.FromSeconds(30))
        {
            try { if (http.GetAsync(url + "/api/app/version").Result.IsSuccessStatusCode) return url; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
        throw new TimeoutException("the image host did not start");
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited; swallowing it lets the loop still stop
        // and dispose every remaining host.
        foreach (var p in _running) { try { p.Kill(); } catch { } p.Dispose(); }
    }
}

/// <summary>Every job that talks to the host, through Api, History and TrayApp as the program joins them.</summary>
public class HostTests : IClassFixture<Hosts>
{
    private readonly Hosts _hosts;
    /// <summary>
    /// Process-wide settings that Api and TrayApp read directly; changes outlive the test that
    /// makes them unless restored.
    /// </summary>
    private static AppSettings S => SettingsStore.Current;

    public HostTests(Hosts hosts) { _hosts = hosts; }

    /// <summary>
    /// Runs the body on the shared UI thread with the given server. Notifications are forced on
    /// because tests read results from toasts, and any leftover toast is closed so Ui.Toast sees
    /// only what the body produces.
    /// </summary>
    private void At(string server, Func<Task> body) => Ui.Run(async () =>
    {
        string was = S.ServerUrl;
        S.ServerUrl = server;
        S.CheckUpdates = false;
        S.ShowNotifications = true;
        ToastForm.CloseCurrent();
        // Only the server address is restored; the notification and update flags keep the values
        // set above.
        try { await body(); }
        finally { S.ServerUrl = was; }
    });

    /// <summary>
    /// The 120×80 picture is what the upload test expects to see recorded as the history item's
    /// size.
    /// </summary>
    private static Bitmap Shot(int w = 120, int h = 80) => DrawnScreen.Picture(w, h);

    /// <summary>
    /// Uploads the picture as PNG with no callback and returns only the host's id; it defaults to
    /// no expiry and no password.
    /// </summary>
    private static async Task<string> Upload(string expiry = "never", string? password = null) =>
        (await Api.UploadAsync(ImageUtil.ToPng(Shot()), "raltevio.png", "image/png", expiry, password, null)).Id!;

    [Fact]
    public void Upload_FromTrayApp_CopiesLinkAndRecordsHistoryWithThumbnail()
    {
        At(_hosts.Main, async () =>
        {
            await Ui.WithApp(false, async app =>
            {
                S.AutoCopyLink = true;
                // The result is observed through the toast title rather than a return value, so
                // the test polls until it appears.
                app.UploadImage(Shot(), null!, null!);
                // With AutoCopyLink on, success shows this title and the toast text is the link,
                // which is compared with the history entry next.
                await Ui.Until(() => Ui.Toast()?.Title == "Link kopyalandı");
                // History is newest first, as History_NewestFirst_CappedAt300 checks, so the first
                // item is this upload.
                var item = History.Items.First();
                Assert.Equal(Ui.Toast()!.Value.Text, item.Url);
                Assert.Equal((120, 80), (item.Width, item.Height));
                Assert.True(File.Exists(History.ThumbPath(item.Id)));
                Assert.True(File.Exists(Path.Combine(_hosts.Data, item.Id + ".png")));
                using var http = new HttpClient();
                // Only the byte count is compared: the downloaded direct link must be exactly as
                // long as the PNG encoded here.
                Assert.Equal(ImageUtil.ToPng(Shot()).Length, (await http.GetByteArrayAsync(item.Direct)).Length);

                // Deleted from the host and the history; deleting again is no error.
                await app.DeleteUpload(item.Id, item.DeleteToken);
                Assert.False(File.Exists(Path.Combine(_hosts.Data, item.Id + ".png")));
                Assert.DoesNotContain(History.Items, i => i.Id == item.Id);
                // The same id and token are deleted a second time, although the item is already
                // gone from both places.
                await app.DeleteUpload(item.Id, item.DeleteToken);
                Assert.Equal("Silindi", Ui.Toast()!.Value.Title);
            });
        });
    }

    [Fact]
    public void Upload_PngOver8MiB_GoesAsJpeg()
    {
        // Random noise barely compresses. 2400×1600 pixels with 3 colour bytes each is 11,520,000
        // bytes, well above 8 MiB (8,388,608), so the PNG cannot fit under that size.
        var noise = new Bitmap(2400, 1600, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bits = noise.LockBits(new Rectangle(0, 0, 2400, 1600), System.Drawing.Imaging.ImageLockMode.WriteOnly, noise.PixelFormat);
        // The stride is 9600 bytes here (2400 × 4), so this buffer covers every row.
        var bytes = new byte[bits.Stride * 1600];
        new Random(1).NextBytes(bytes);
        // In 32bpp ARGB memory each pixel is stored as B, G, R, A, so every fourth byte from index
        // 3 is alpha; setting it to 255 keeps the noise opaque.
        for (int i = 3; i < bytes.Length; i += 4) bytes[i] = 255;
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, bits.Scan0, bytes.Length);
        noise.UnlockBits(bits);
        At(_hosts.Main, async () =>
        {
            await Ui.WithApp(false, async app =>
            {
                app.UploadImage(noise, null!, null!);
                // This test leaves AutoCopyLink as it is, so either success title counts. The
                // 60-second wait allows for encoding and sending the large image.
                await Ui.Until(() => Ui.Toast()?.Title is "Link kopyalandı" or "Yüklendi", 60000);
                // The direct link's extension shows which format reached the host.
                Assert.EndsWith(".jpg", History.Items.First().Direct);
            });
        });
    }

    [Fact]
    public void UploadOptions_EveryExpiryAndPassword()
    {
        At(_hosts.Main, async () =>
        {
            // Each expiry option is checked: only "burn" sets Burn, and "never" and "burn" are the
            // only options with no ExpiresAt.
            foreach (var option in Expiry.Options)
            {
                var r = await Api.UploadAsync(ImageUtil.ToPng(Shot()), "raltevio.png", "image/png", option.Value, null, null);
                Assert.Equal(option.Value == "burn", r.Burn);
                Assert.Equal(option.Value is "never" or "burn", r.ExpiresAt == null);
            }
            var locked = await Api.UploadAsync(ImageUtil.ToPng(Shot()), "raltevio.png", "image/png", "1d", "gizli", null);
            Assert.True(locked.Protected);
            using var http = new HttpClient();
            // Without the password the protected file is refused with 401; passing it as a query
            // parameter serves it.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(locked.Direct)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(locked.Direct + "?password=gizli")).StatusCode);
            // The host rejects "5y", and its own message becomes the exception's Message.
            var err = await Assert.ThrowsAsync<ApiException>(() => Api.UploadAsync(new byte[] { 1 }, "x.png", "image/png", "5y", null, null));
            Assert.Equal("Geçersiz süre.", err.Message);
        });
    }

    [Fact]
    public void UploadOptionsDialog_EmptyPasswordKeepsItOpen()
    {
        Ui.Run(async () =>
        {
            using var dlg = new UploadOptionsForm();
            dlg.Show();
            var toggle = dlg.Controls.OfType<ToggleSwitch>().Single();
            var box = dlg.Controls.OfType<TextBox>().Single();
            // The password box stays disabled until the toggle turns it on.
            Assert.False(box.Enabled);
            toggle.Checked = true;
            // Submit is invoked by reflection, as the OK button would invoke it. With the toggle
            // on and an empty box the result stays None, so the dialog stays open.
            Ui.Call(dlg, "Submit");
            Assert.Equal(DialogResult.None, dlg.DialogResult);
            box.Text = "gizli";
            // Expiry.IndexOf maps an expiry value to its position in the combo box.
            dlg.Controls.OfType<ComboBox>().Single().SelectedIndex = Expiry.IndexOf("7d");
            Ui.Call(dlg, "Submit");
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            Assert.Equal(("7d", "gizli"), (dlg.ExpiryValue, dlg.Password));
            // Gives the async body an await; the using disposes the dialog when the body ends.
            await Task.Yield();
        });
    }

    [Fact]
    public void UpdateCheck_NewerSameAndDown()
    {
        At(_hosts.Main, async () =>
        {
            await Ui.WithApp(false, async app =>
            {
                // False means an automatic check; Main offers 9.9.9, so the toast names that
                // version.
                await app.CheckUpdates(false);
                Assert.Equal("Yeni sürüm: 9.9.9", Ui.Toast()?.Title);
                ToastForm.CloseCurrent();
                S.ServerUrl = "http://127.0.0.1:1";                          // nothing listens there
                await app.CheckUpdates(false);
                Assert.Null(Ui.Toast());                                    // an automatic check stays silent
                // A manual check against the dead address does show its failure title.
                await app.CheckUpdates(true);
                Assert.Equal("Denetlenemedi", Ui.Toast()?.Title);
                S.ServerUrl = _hosts.Limited;                                // no version offered
                await app.CheckUpdates(true);
                // Limited is started without a version, and a manual check against it reports the
                // app as up to date.
                Assert.Equal("Güncel", Ui.Toast()?.Title);
            });
        });
    }

    [Fact]
    public void AdminLogin_EmptyWrongAndRight()
    {
        At(_hosts.Main, async () =>
        {
            using var form = new AdminLoginForm();
            form.Show();
            // The last label added to the form is the status line that DoLogin writes to.
            var status = form.Controls.OfType<Label>().Last();
            // An empty password is answered at once without a request. The wrong password needs
            // the host's reply, hence the Until.
            Ui.Call(form, "DoLogin");
            Assert.Equal("Şifre girin.", status.Text);
            form.Controls.OfType<TextBox>().Single().Text = "yanlis";
            Ui.Call(form, "DoLogin");
            await Ui.Until(() => status.Text == "Şifre yanlış.");

            // The right password returns a login URL; it is requested twice to show the host
            // honours it only once.
            string url = await Api.AdminAppLoginAsync("secret");
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(url)).StatusCode); // one time only
        });
    }

    [Fact]
    public void Errors_ShowTheirMessages()
    {
        At("http://127.0.0.1:1", async () =>
        {
            // With no host listening, the connection failure is reported with this leading text.
            var down = await Assert.ThrowsAsync<ApiException>(() => Upload());
            Assert.StartsWith("Sunucuya bağlanılamadı.", down.Message);

            S.ServerUrl = _hosts.Limited;
            // 20000 bytes exceeds Limited's 3000-byte cap, so the host answers with the size
            // error.
            var big = await Assert.ThrowsAsync<ApiException>(() => Api.UploadAsync(new byte[20000], "a.png", "image/png", "never", null, null));
            Assert.Equal("Dosya çok büyük.", big.Message);
            // The very next normal-size upload runs into Limited's rate limit.
            var many = await Assert.ThrowsAsync<ApiException>(() => Upload());
            Assert.StartsWith("Çok fazla", many.Message);

            S.ServerUrl = _hosts.Broken;
            // Broken cannot write its store, so it answers 500, which Api turns into a message
            // carrying the code.
            var broken = await Assert.ThrowsAsync<ApiException>(() => Upload());
            Assert.Equal("Sunucu hatası (500).", broken.Message);
        });
    }

    [Fact]
    public void StatusTexts_ForEachCode()
    {
        // StatusText is private and static and is reached by reflection. 429, 413, 404 and 522
        // have their own texts, other 5xx codes such as 503 give a server error with the code, and
        // other codes such as 400 give a failed request with the code.
        var text = typeof(Api).GetMethod("StatusText", BindingFlags.NonPublic | BindingFlags.Static)!;
        string For(int code) => (string)text.Invoke(null, new object[] { (HttpStatusCode)code })!;
        Assert.Equal("Çok fazla istek gönderildi. Lütfen biraz bekleyin.", For(429));
        Assert.Equal("Dosya çok büyük.", For(413));
        Assert.Equal("Sunucuda bulunamadı.", For(404));
        Assert.StartsWith("Sunucuya ulaşılamıyor (Cloudflare 522)", For(522));
        Assert.Equal("Sunucu hatası (503).", For(503));
        Assert.Equal("İstek başarısız (400).", For(400));
    }

    [Fact]
    public void History_NewestFirst_CappedAt300()
    {
        // Starts from an empty history so the counts below are exact.
        History.Clear();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i < 301; i++)
            History.Add(new HistoryItem { Id = "h" + i, CreatedUtc = start.AddMinutes(i) }, i == 0 ? Shot() : null);
        var items = History.Items;
        // The cap of 300 drops exactly one item, the oldest h0, and the newest item h300 comes
        // first.
        Assert.Equal(300, items.Count);
        Assert.Equal("h300", items.First().Id);
        Assert.DoesNotContain(items, i => i.Id == "h0");          // the oldest went, with its thumbnail
        Assert.False(File.Exists(History.ThumbPath("h0")));
        History.Load();                                           // and the file holds the same
        Assert.Equal(300, History.Items.Count);
        // Clearing leaves the history empty for the tests that follow.
        History.Clear();
        Assert.Empty(History.Items);
    }
}
