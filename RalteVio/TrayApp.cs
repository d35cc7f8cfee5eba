/*
 * Runs the tray-resident side of the app: a tray icon, its right-click menu, global hotkeys and
 * the capture-to-result pipeline. Hotkeys are registered against a hidden IPC window's handle, and
 * its events (hotkey, show, exit, capture) lead into the same methods the menu uses. StartCapture
 * freezes the screen into an overlay, and HandleResult passes the chosen image to copy, save,
 * upload or pin. All settings are read and written through SettingsStore.Current and saved after
 * each change. The _busy flag lets only one capture run at a time, but it is cleared before the
 * result is handled, so uploads can overlap a new capture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalteVio
{
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Set by the constructor, so it is null until the first TrayApp is built and holds the
        /// most recently built one afterwards.
        /// </summary>
        public static TrayApp Instance { get; private set; }

        /// <summary>
        /// The hidden window whose handle owns every registered hotkey, so it must outlive
        /// UnregisterHotkeys; ExitApp disposes it last for that reason.
        /// </summary>
        private readonly IpcWindow _ipc;
        private readonly NotifyIcon _tray;
        private MainForm _main;
        /// <summary>
        /// True while StartCapture is between its start and the overlay closing; a second call in
        /// that span returns at once.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Evaluated on every access, so code always sees the current settings object rather than a
        /// copy taken at startup.
        /// </summary>
        private static AppSettings S => SettingsStore.Current;
        /// <summary>
        /// Ids that RegisterHotKey actually accepted, so unregistering touches only hotkeys this
        /// process owns and a failed id is never released.
        /// </summary>
        private readonly List<int> _registered = new List<int>();

        public TrayApp(bool showMain, bool captureNow)
        {
            Instance = this;
            _ipc = new IpcWindow();
            _ipc.Hotkey += OnHotkey;
            _ipc.ShowRequested += () => ShowMain(null);
            _ipc.ExitRequested += ExitApp;
            _ipc.CaptureRequested += () => StartCapture(CaptureMode.Region, 0, true);

            _tray = new NotifyIcon();
            _tray.Icon = Program.AppIcon;
            _tray.Text = "RalteVio";
            _tray.Visible = true;
            _tray.ContextMenuStrip = BuildMenu();
            _tray.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    StartCapture(CaptureMode.Region, 0, true);
            };

            // Read before FirstRunDone is set below; the Print Screen key is only taken over from
            // Windows on the very first start.
            bool firstRun = !S.FirstRunDone;
            if (firstRun && S.UsePrintScreen) PrintScreenHelper.DisableWindowsSnippingKey();
            // Runs after the possible Print Screen change, so a raw Print Screen binding can
            // already be claimed on first start.
            RegisterHotkeys(true);
            if (firstRun)
            {
                // Saved only once, on the first run, so later starts skip the Print Screen step.
                S.FirstRunDone = true;
                SettingsStore.Save();
            }

            if (showMain)
                ShowMain(null);
            else
                ToastForm.Notify(ToastKind.Info, "RalteVio çalışıyor",
                    S.HotkeyRegion.IsEmpty ? "Tepsi simgesine tıklayarak ekran görüntüsü alın." : $"{S.HotkeyRegion} tuşu ile ekran görüntüsü alın.", null, 4);
            // A requested capture starts after the main window or startup toast is shown;
            // StartCapture's own short delay lets that toast close first.
            if (captureNow) StartCapture(CaptureMode.Region, 0, true);

            if (S.CheckUpdates)
            {
                // A one-shot 20 000 ms timer; the tick stops and disposes it before awaiting, so
                // the update check runs once per start.
                var t = new System.Windows.Forms.Timer { Interval = 20000 };
                t.Tick += async (s, e) => { t.Stop(); t.Dispose(); await CheckUpdates(manual: false); };
                t.Start();
            }
        }

        // ─── Menu ───
        private ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = new Font("Segoe UI", 9.5f) };
            // Items are rebuilt on every open, so hotkey labels always show the current settings
            // even after they change in the settings page.
            m.Opening += (s, e) =>
            {
                foreach (var old in m.Items.Cast<ToolStripItem>().ToArray())
                {
                    // The submenu goes with its item; Mono leaves it to the caller.
                    if (old is ToolStripDropDownItem { HasDropDownItems: true } sub) sub.DropDown.Dispose();
                    // Each old item is disposed before Clear, so repeated openings don't keep old
                    // menu items alive.
                    old.Dispose();
                }
                m.Items.Clear();
                m.Items.Add(MenuItem("Alan seç   " + Hk(S.HotkeyRegion), () => StartCapture(CaptureMode.Region, 0, true)));
                m.Items.Add(MenuItem("Tam ekran   " + Hk(S.HotkeyFull), () => StartCapture(CaptureMode.Full, 0, true)));
                m.Items.Add(MenuItem("Pencere   " + Hk(S.HotkeyWindow), () => StartCapture(CaptureMode.Window, 0, true)));
                m.Items.Add(MenuItem("Son bölge   " + Hk(S.HotkeyLast), () => StartCapture(CaptureMode.Last, 0, true)));
                var delay = new ToolStripMenuItem("Gecikmeli yakalama") { ForeColor = Theme.Text };
                // Each pass declares its own sec, so each submenu item's click captures its own
                // delay (3, 5 or 10) rather than the last one.
                foreach (int sec in new[] { 3, 5, 10 })
                {
                    var it = new ToolStripMenuItem(sec + " saniye") { ForeColor = Theme.Text };
                    it.Click += (o, a) => StartCapture(CaptureMode.Region, sec, true);
                    delay.DropDownItems.Add(it);
                }
                delay.DropDown.Renderer = new DarkMenuRenderer();
                delay.DropDown.BackColor = Theme.Card;
                m.Items.Add(delay);
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(MenuItem("RalteVio'u aç", () => ShowMain(null)));
                m.Items.Add(MenuItem("Yükleme geçmişi", () => ShowMain("history")));
                m.Items.Add(MenuItem("Ayarlar", () => ShowMain("settings")));
                m.Items.Add(MenuItem("Web sitesi", () => Shell.OpenUrl(Api.BaseUrl)));
                m.Items.Add(MenuItem("Yönetici paneli…", ShowAdminLogin));
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(MenuItem("Çıkış", ExitApp));
                // Setting Cancel to false lets the menu open even though it had no items when
                // Opening began.
                e.Cancel = false;
            };
            m.Items.Add("..."); // placeholder so Opening fires
            return m;
        }

        /// <summary>
        /// Gives "(hotkey)" after a menu label, or nothing when the binding is null or empty, so
        /// unbound entries show no brackets.
        /// </summary>
        private static string Hk(HotkeySetting h) => (h == null || h.IsEmpty) ? "" : $"({h})";

        // ─── Main window ───
        public void ShowMain(string page = null)
        {
            // A closed main form is disposed, so a new one is created instead of reusing the dead
            // instance.
            if (_main == null || _main.IsDisposed)
                _main = new MainForm();
            // Page names used here are "history" and "settings"; null leaves the current page
            // unchanged.
            if (page != null) _main.SelectPage(page);
            if (!_main.Visible) _main.Show();
            if (_main.WindowState == FormWindowState.Minimized) _main.WindowState = FormWindowState.Normal;
            _main.Activate();
            // Called after Activate so the window is also brought in front of other apps when
            // shown from the tray or a hotkey.
            Native.SetForegroundWindow(_main.Handle);
        }

        public void ShowAdminLogin()
        {
            using (var f = new AdminLoginForm())
            {
                // Owned by the main form only when it is visible, so the dialog centres on it;
                // otherwise it opens unowned.
                if (_main != null && _main.Visible) f.ShowDialog(_main); else f.ShowDialog();
            }
        }

        public void ExitApp()
        {
            // Hotkeys are released while the IPC window handle still exists, since they were
            // registered against it.
            UnregisterHotkeys();
            SettingsStore.Save();
            // The icon is hidden before disposal so it leaves the tray at once instead of
            // lingering until the mouse passes over it.
            _tray.Visible = false;
            _tray.Dispose();
            _main?.ForceClose();
            _ipc.Dispose();
            // Ends the message loop this ApplicationContext runs, which ends the application.
            ExitThread();
        }

        // ─── Hotkeys ───
        private void OnHotkey(int id)
        {
            // Ids 1–4 match the Reg calls in RegisterHotkeys; fromUi is false so Window mode uses
            // the window that was in front when the key was pressed.
            switch (id)
            {
                case 1: StartCapture(CaptureMode.Region, 0, false); break;
                case 2: StartCapture(CaptureMode.Full, 0, false); break;
                case 3: StartCapture(CaptureMode.Window, 0, false); break;
                case 4: StartCapture(CaptureMode.Last, 0, false); break;
            }
        }

        /// <summary>
        /// While set, RegisterHotkeys does nothing, so saving settings during suspension does not
        /// reclaim the keys before ResumeHotkeys.
        /// </summary>
        private bool _hotkeysSuspended;
        public void SuspendHotkeys() { _hotkeysSuspended = true; UnregisterHotkeys(); }
        public bool HotkeysSuspended => _hotkeysSuspended;
        public void ResumeHotkeys() { _hotkeysSuspended = false; RegisterHotkeys(true); }

        private void UnregisterHotkeys()
        {
            // Only ids in _registered are released; the list is then cleared so a second call does
            // nothing.
            foreach (int id in _registered) Native.UnregisterHotKey(_ipc.Handle, id);
            _registered.Clear();
        }

        /// <summary>(Re)register global hotkeys from current settings.</summary>
        public void RegisterHotkeys(bool showErrors)
        {
            if (_hotkeysSuspended) return;
            // Releasing first makes repeated calls safe: a changed binding replaces the old one
            // instead of both being held.
            UnregisterHotkeys();
            var failed = new List<string>();
            // Empty bindings are skipped silently; a binding the system refuses is listed by its
            // display text for the log and the toast.
            void Reg(int id, HotkeySetting h)
            {
                if (h == null || h.IsEmpty) return;
                // Raw Print Screen is only registered when the Print Screen preference is on.
                if (h.Key == Keys.PrintScreen && !h.Ctrl && !h.Alt && !h.Shift && !h.Win && !S.UsePrintScreen) return;
                // h.Modifiers supplies the modifier flags and the Keys value is passed as the
                // virtual-key code.
                if (Native.RegisterHotKey(_ipc.Handle, id, h.Modifiers, (uint)h.Key)) _registered.Add(id);
                else failed.Add(h.ToString());
            }
            Reg(1, S.HotkeyRegion);
            Reg(2, S.HotkeyFull);
            Reg(3, S.HotkeyWindow);
            Reg(4, S.HotkeyLast);
            // The count covers only accepted hotkeys; e.g. four bindings with one taken elsewhere
            // logs 3.
            Program.Log($"Kisayollar kaydedildi: {_registered.Count} adet (yonetici: {Program.IsElevated})");
            if (failed.Count > 0)
            {
                Program.Log("Kisayol kaydedilemedi: " + string.Join(", ", failed));
                if (showErrors)
                    ToastForm.Notify(ToastKind.Error, "Kısayol kullanılamıyor",
                        string.Join(", ", failed) + " başka bir uygulama tarafından kullanılıyor (ör. Lightshot, Ekran Alıntısı Aracı).",
                        null, 10, ("Ayarlar", () => ShowMain("settings")),
                        ("Windows ayarı", () => { try { Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-keyboard") { UseShellExecute = true }); } catch { } }));
            }
        }

        // ─── Capture flow ───
        public async void StartCapture(CaptureMode mode, int delaySec, bool fromUi)
        {
            // Not thread-safe locking but a UI-thread flag: all callers arrive on the UI thread,
            // so check and set cannot interleave.
            if (_busy) return;
            _busy = true;
            CaptureResult res = null;
            try
            {
                // Read before the toast closes and the main window hides, which could change which
                // window is in front; from the menu the front window is not the target, so it
                // stays null.
                Rectangle? fgWindow = (mode == CaptureMode.Window && !fromUi) ? ScreenCapture.ForegroundWindowRect() : null;

                bool toastWasOpen = ToastForm.IsShowing;
                ToastForm.CloseCurrent();
                // Only a visible, non-minimized main form counts, since only that could appear in
                // the screenshot.
                bool hideMain = _main != null && !_main.IsDisposed && _main.Visible && _main.WindowState != FormWindowState.Minimized;
                if (hideMain && fromUi) _main.Hide();

                // Example with 3 seconds: toasts read 3, 2, 1, each a second apart, then the toast
                // closes and 250 ms pass so it is gone before the screen is grabbed.
                if (delaySec > 0)
                {
                    for (int i = delaySec; i > 0; i--)
                    {
                        ToastForm.Notify(ToastKind.Progress, "Gecikmeli yakalama", $"{i} saniye sonra ekran yakalanacak…", null, 2);
                        await Task.Delay(1000);
                    }
                    ToastForm.CloseCurrent();
                    await Task.Delay(250);
                }
                else if (fromUi || toastWasOpen || hideMain)
                {
                    await Task.Delay(fromUi ? 220 : 120);
                }

                // The whole virtual desktop across all monitors is captured once; virtualScreen
                // gives its bounds so the overlay can map it to screen coordinates.
                Bitmap shot = ScreenCapture.CaptureVirtual(out Rectangle virtualScreen);
                Rectangle? preselect = null;
                switch (mode)
                {
                    // Full mode preselects the whole monitor under the mouse pointer, not the
                    // entire virtual desktop.
                    case CaptureMode.Full: preselect = Screen.FromPoint(Cursor.Position).Bounds; break;
                    case CaptureMode.Window: preselect = fgWindow; break;
                    case CaptureMode.Last:
                        // A stored region is reused only if both sides exceed 4 pixels; otherwise
                        // the overlay opens with no preselection.
                        if (S.LastRegionW > 4 && S.LastRegionH > 4)
                            preselect = new Rectangle(S.LastRegionX, S.LastRegionY, S.LastRegionW, S.LastRegionH);
                        break;
                }
                using (var ov = new CaptureOverlay(shot, virtualScreen, S, preselect))
                {
                    ov.ShowDialog();
                    // Result is read before the overlay is disposed; a cancelled overlay is
                    // expected to leave it null.
                    res = ov.Result;
                }
                shot.Dispose();
                SettingsStore.Save();
            }
            catch (Exception ex)
            {
                Program.Log("Yakalama hatasi: " + ex);
                ToastForm.Notify(ToastKind.Error, "Ekran yakalanamadı", ex.Message, null, 8);
            }
            finally { _busy = false; }

            if (res != null)
            {
                // The chosen region is remembered for the "Son bölge" (last region) mode and saved
                // at once.
                S.LastRegionX = res.ScreenRegion.X; S.LastRegionY = res.ScreenRegion.Y;
                S.LastRegionW = res.ScreenRegion.Width; S.LastRegionH = res.ScreenRegion.Height;
                SettingsStore.Save();
                HandleResult(res);
            }
        }

        private void HandleResult(CaptureResult r)
        {
            // Each branch takes over r.Image: it is disposed here, passed to a method that
            // disposes it, or handed to a pin window that keeps it.
            switch (r.Action)
            {
                case CaptureAction.Copy:
                    ClipboardHelper.SetImage(r.Image);
                    // The toast gets a clone because the thumbnail itself is disposed when this
                    // using block ends.
                    using (var thumb = ImageUtil.Thumb(r.Image))
                        ToastForm.Notify(ToastKind.Success, "Panoya kopyalandı", $"{r.Image.Width} × {r.Image.Height} piksel", ImageUtil.Clone(thumb), 3);
                    r.Image.Dispose();
                    break;
                case CaptureAction.Save:
                    SaveImage(r.Image, false);
                    break;
                case CaptureAction.Upload:
                    UploadImage(r.Image, null, null);
                    break;
                case CaptureAction.UploadOptions:
                    using (var dlg = new UploadOptionsForm())
                    {
                        if (dlg.ShowDialog() == DialogResult.OK)
                            UploadImage(r.Image, dlg.ExpiryValue, dlg.Password);
                        else r.Image.Dispose();
                    }
                    break;
                case CaptureAction.Pin:
                    ToastForm.CloseCurrent();
                    // Offset by one pixel for the pin window's border, so the image lines up with
                    // where it was captured.
                    new PinForm(r.Image, new Point(r.ScreenRegion.X - 1, r.ScreenRegion.Y - 1)).Show();
                    break;
                default:
                    // None, or any other action, just releases the image if there is one.
                    r.Image?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// Takes ownership of bmp: it is disposed in every path, including cancel and errors.
        /// </summary>
        public void SaveImage(Bitmap bmp, bool forceDialog)
        {
            try
            {
                // Any setting other than "jpg" falls back to PNG.
                string fmt = S.ImageFormat == "jpg" ? "jpg" : "png";
                string path;
                // Quick save writes a default-named file straight into the save folder with no
                // prompt; forceDialog always asks.
                if (S.QuickSave && !forceDialog)
                {
                    Directory.CreateDirectory(S.SaveFolder);
                    path = Path.Combine(S.SaveFolder, ImageUtil.DefaultFileName(fmt));
                }
                else
                {
                    // A hidden, topmost 1×1 form far off-screen owns the dialog so it opens in
                    // front even when no app window is visible.
                    using (var owner = new Form { TopMost = true, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), Size = new Size(1, 1) })
                    {
                        owner.Show();
                        // A folder that cannot be created is ignored here; the dialog still opens.
                        try { Directory.CreateDirectory(S.SaveFolder); } catch { }
                        using (var sfd = new SaveFileDialog())
                        {
                            sfd.Title = "Ekran görüntüsünü kaydet";
                            sfd.Filter = "PNG görüntüsü (*.png)|*.png|JPEG görüntüsü (*.jpg)|*.jpg";
                            // FilterIndex is 1-based: 1 selects PNG and 2 selects JPEG, matching
                            // the filter string order.
                            sfd.FilterIndex = fmt == "jpg" ? 2 : 1;
                            sfd.FileName = ImageUtil.DefaultFileName(fmt);
                            sfd.InitialDirectory = S.SaveFolder;
                            sfd.AddExtension = true;
                            sfd.OverwritePrompt = true;
                            DialogResult r = sfd.ShowDialog(owner);
                            owner.Close();
                            // Cancel shows no toast; the bitmap is released and nothing is
                            // written.
                            if (r != DialogResult.OK) { bmp.Dispose(); return; }
                            path = sfd.FileName;
                        }
                    }
                }
                ImageUtil.Save(bmp, path, S.JpegQuality);
                Bitmap prev;
                // The preview is cloned so it survives the thumbnail's disposal; the toast keeps
                // the clone.
                using (var thumb = ImageUtil.Thumb(bmp, 200, 140)) prev = ImageUtil.Clone(thumb);
                ToastForm.Notify(ToastKind.Success, "Kaydedildi", Path.GetFileName(path), prev, 5,
                    ("Klasörde göster", () => Shell.SelectFile(path)));
            }
            catch (Exception ex)
            {
                ToastForm.Notify(ToastKind.Error, "Kaydedilemedi", ex.Message, null, 8);
            }
            finally { bmp.Dispose(); }
        }

        public async void UploadImage(Bitmap bmp, string expiry, string password)
        {
            // A null expiry falls back to the configured default; the options dialog passes its
            // own value.
            if (expiry == null) expiry = S.DefaultExpiry;
            byte[] data;
            string mime = "image/png";
            string ext = "png";
            // Size is read up front because the bitmap is disposed before the upload starts and
            // history still needs it.
            int w = bmp.Width, h = bmp.Height;
            Bitmap previewImg;
            Bitmap thumbForHistory;
            try
            {
                data = ImageUtil.ToPng(bmp);
                // PNG data over 8 MiB (8 388 608 bytes) is re-encoded as JPEG at quality 90, and
                // the MIME type and file extension follow.
                if (data.Length > 8 * 1024 * 1024)
                {
                    data = ImageUtil.ToJpeg(bmp, 90);
                    mime = "image/jpeg";
                    ext = "jpg";
                }
                // Two clones are made from one thumbnail: one is shown in the progress toast and
                // the other is stored with the history entry.
                using (var thumb = ImageUtil.Thumb(bmp, 320, 200))
                {
                    previewImg = ImageUtil.Clone(thumb);
                    thumbForHistory = ImageUtil.Clone(thumb);
                }
            }
            finally { bmp.Dispose(); }

            // The duration of 600 is far longer than any other toast, so the progress toast stays
            // while the upload runs; the host name is shown without its scheme.
            var toast = ToastForm.Notify(ToastKind.Progress, "Yükleniyor…",
                Api.BaseUrl.Replace("https://", "").Replace("http://", "") + " • " + Theme.FormatSize(data.Length), previewImg, 600);
            try
            {
                UploadResult r = await Api.UploadAsync(data, "raltevio." + ext, mime, expiry, password, p =>
                {
                    // Progress is passed to the toast through BeginInvoke so its update runs on
                    // the toast's thread; a toast closed meanwhile is skipped or its errors
                    // ignored.
                    try { if (toast != null && !toast.IsDisposed) toast.BeginInvoke(new Action(() => toast.SetProgress(p))); } catch { }
                });
                // Reports copied only when auto-copy is on and the clipboard write returns true.
                bool copied = S.AutoCopyLink && ClipboardHelper.SetText(r.Url);
                History.Add(new HistoryItem
                {
                    Id = r.Id, Url = r.Url, Direct = r.Direct, DeleteToken = r.DeleteToken,
                    CreatedUtc = DateTime.UtcNow, ExpiresAt = r.ExpiresAt, Width = w, Height = h,
                    Size = data.Length, Protected = r.Protected, Burn = r.Burn
                }, thumbForHistory);
                // History.Add is handed the thumbnail and it is disposed right after, so History
                // must not keep this instance.
                thumbForHistory.Dispose();
                // Copied into a local so the toast action closures keep the link.
                string url = r.Url;
                string extra = (r.Protected ? "  🔒" : "") + (r.Burn ? "  (tek seferlik)" : "");
                var actions = new (string, Action)[] {
                    ("Aç", () => Shell.OpenUrl(url)),
                    ("Kopyala", () => ClipboardHelper.SetText(url)),
                    ("Sil", async () => await DeleteUpload(r.Id, r.DeleteToken))
                };
                // The progress toast is reused for the result if still open; otherwise a new toast
                // shows it.
                if (toast != null && !toast.IsDisposed)
                    toast.SetContent(ToastKind.Success, copied ? "Link kopyalandı" : "Yüklendi", url + extra, 8, actions);
                else
                    ToastForm.Notify(ToastKind.Success, copied ? "Link kopyalandı" : "Yüklendi", url + extra, null, 8, actions);
                if (S.OpenAfterUpload) Shell.OpenUrl(url);
            }
            catch (Exception ex)
            {
                thumbForHistory.Dispose();
                // API errors show their own message; anything else gets a generic prefix, and the
                // full exception goes to the log.
                string msg = ex is ApiException ? ex.Message : "Beklenmeyen hata: " + ex.Message;
                Program.Log("Yukleme hatasi: " + ex);
                if (toast != null && !toast.IsDisposed)
                    toast.SetContent(ToastKind.Error, "Yüklenemedi", msg, 10);
                else
                    ToastForm.Notify(ToastKind.Error, "Yüklenemedi", msg, null, 10);
            }
        }

        public async Task DeleteUpload(string id, string token)
        {
            try
            {
                await Api.DeleteAsync(id, token);
                // The history entry is removed only after the server confirms deletion, so a
                // failed delete keeps it listed.
                History.Remove(id);
                ToastForm.Notify(ToastKind.Success, "Silindi", "Görsel sunucudan silindi.", null, 4);
            }
            catch (Exception ex)
            {
                ToastForm.Notify(ToastKind.Error, "Silinemedi", ex.Message, null, 8);
            }
        }

        // ─── Updates ───
        public async Task CheckUpdates(bool manual)
        {
            // Packaged installs never query the server; only a manual check tells the user that
            // the Store handles updates.
            if (Program.IsPackaged)
            {
                if (manual) ToastForm.Notify(ToastKind.Info, "Microsoft Store", "Güncellemeler Microsoft Store üzerinden otomatik yüklenir.", null, 5);
                return;
            }
            try
            {
                VersionInfo info = await Api.GetVersionAsync();
                // System.Version compares parts numerically, so e.g. remote "1.2.10" beats local
                // "1.2.9"; a version string that fails to parse means no update is offered.
                if (info != null && info.Available && Version.TryParse(info.Version, out Version remote) &&
                    Version.TryParse(Program.Version, out Version local) && remote > local)
                {
                    // An empty download URL falls back to the site's /download page.
                    string url = string.IsNullOrEmpty(info.DownloadUrl) ? Api.BaseUrl + "/download" : info.DownloadUrl;
                    ToastForm.Notify(ToastKind.Info, "Yeni sürüm: " + info.Version,
                        "RalteVio'un yeni sürümü indirilebilir.", null, 15,
                        ("İndir", () => Shell.OpenUrl(url)));
                }
                else if (manual)
                {
                    ToastForm.Notify(ToastKind.Success, "Güncel", "RalteVio " + Program.Version + " en son sürüm.", null, 4);
                }
            }
            catch (Exception ex)
            {
                // Automatic checks fail silently; only a manual check reports the error.
                if (manual) ToastForm.Notify(ToastKind.Error, "Denetlenemedi", ex.Message, null, 6);
            }
        }

        // ─── Helpers ───
        internal static ToolStripMenuItem MenuItem(string text, Action a)
        {
            var mi = new ToolStripMenuItem(text) { ForeColor = Theme.Text };
            mi.Click += (s, e) => a();
            return mi;
        }
    }

    /// <summary>
    /// Visual styles for buttons; nothing in this class uses them.
    /// </summary>
    internal enum ButtonKind
    {
        Primary = 0,
        Secondary = 1,
        Ghost = 2,
        Danger = 3,
    }

    /// <summary>
    /// The user's choice in the capture overlay, which HandleResult switches on; None, the default
    /// value, only disposes the image.
    /// </summary>
    internal enum CaptureAction
    {
        None = 0,
        Copy = 1,
        Save = 2,
        Upload = 3,
        UploadOptions = 4,
        Pin = 5,
    }

    /// <summary>
    /// Order matches hotkey ids 1 to 4 in RegisterHotkeys, but the ids are written out there, not
    /// derived from these values.
    /// </summary>
    internal enum CaptureMode
    {
        Region = 0,
        Full = 1,
        Window = 2,
        Last = 3,
    }

    /// <summary>
    /// Progress is used for the delay countdown and the upload toast; the others mark outcomes.
    /// </summary>
    internal enum ToastKind
    {
        Info = 0,
        Success = 1,
        Error = 2,
        Progress = 3,
    }

    /// <summary>
    /// Drawing tools; None is the default value, and none of the tools are referenced in this
    /// class.
    /// </summary>
    internal enum Tool
    {
        None = 0,
        Pen = 1,
        Line = 2,
        Arrow = 3,
        Rect = 4,
        Ellipse = 5,
        Marker = 6,
        Text = 7,
        Step = 8,
        Blur = 9,
        Pixelate = 10,
        Spotlight = 11,
    }
}
