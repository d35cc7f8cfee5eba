/*
 * Builds the tray application's main window: a left sidebar of navigation buttons and four content
 * pages (capture, upload history, settings, about). All pages are built once in the constructor
 * and then shown or hidden by visibility. Capture tiles and several buttons hand work to
 * TrayApp.Instance. The settings editors write directly into SettingsStore.Current and save after
 * each change. The history page is rebuilt from History.Items when it is selected, when the form
 * becomes visible on it, or when History.Changed fires while it is showing. A user close hides the
 * window, so only ForceClose really closes it; global hotkeys are suspended while a HotkeyBox has
 * focus and resumed when the window is deactivated or hidden.
 */
using System.Drawing.Drawing2D;

namespace RalteVio;

/// <summary>Ana pencere — sol gezinme + içerik alanı (tasarım: 1000×660).</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Design size at 96 DPI that the fixed pixel coordinates below are laid out against. The
    /// content area is W - SideW = 770 pixels wide.
    /// </summary>
    private const int W = 1000, H = 660;
    private const int SideW = 230;
    private readonly Panel _side, _content;
    /// <summary>
    /// Pages keyed by the ids "home", "history", "settings" and "about", which SelectPage uses to
    /// choose the visible one.
    /// </summary>
    private readonly Dictionary<string, Panel> _pages = new();
    /// <summary>
    /// Sidebar buttons keyed by the same ids as _pages, so SelectPage can highlight the button that
    /// matches the shown page.
    /// </summary>
    private readonly Dictionary<string, NavButton> _nav = new();
    /// <summary>
    /// Capture tiles kept so UpdateTiles can recompute their hotkey subtitles after the shortcuts
    /// change.
    /// </summary>
    private readonly List<Tile> _tiles = new();
    /// <summary>
    /// These four fields are assigned in BuildHistory and BuildSettings, which the constructor runs
    /// before anything reads them.
    /// </summary>
    private FlowLayoutPanel _historyFlow = null!;
    private Label _historyEmpty = null!;
    private FlowLayoutPanel _settingsFlow = null!;
    private ToggleSwitch _startupToggle = null!;
    /// <summary>
    /// Set only by ForceClose, so OnFormClosing lets a user-initiated close go through instead of
    /// hiding.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Id of the visible page, read by OnVisibleChanged and OnHistoryChanged so the history is
    /// rebuilt only while its page is showing.
    /// </summary>
    private string _current = "home";

    /// <summary>
    /// Live settings object; the editors below change its properties and then call
    /// SettingsStore.Save themselves.
    /// </summary>
    private static AppSettings S => SettingsStore.Current;

    public MainForm()
    {
        // Layout stays suspended while the sidebar and all four pages are built, and is resumed
        // once at the end.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "RalteVio";
        Icon = Program.AppIcon;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(W, H);
        MinimumSize = new Size(880, 600);
        StartPosition = FormStartPosition.CenterScreen;

        // The content panel is added before the sidebar and then brought to the front, so the
        // left-docked sidebar takes its 230-pixel strip first and the Fill panel gets the
        // remaining width.
        _side = new Panel { BackColor = Theme.Side, Size = new Size(SideW, H), Dock = DockStyle.Left };
        _content = new Panel { BackColor = Theme.Bg, Size = new Size(W - SideW, H), Dock = DockStyle.Fill };
        Controls.Add(_content);
        Controls.Add(_side);
        _content.BringToFront();

        // Every Build method registers its page through NewPage, so all of them must run before
        // SelectPage("home") can find its page.
        BuildSide();
        BuildHome();
        BuildHistory();
        BuildSettings();
        BuildAbout();
        SelectPage("home");
        ResumeLayout(false);

        // Subscribed once the UI exists; Dispose removes the handler so the event no longer calls
        // into a disposed form.
        History.Changed += OnHistoryChanged;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs only after the window handle exists, because the styling call needs that handle.
        Native.StyleWindow(Handle, false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close started by the user, such as the title-bar button, is turned into a hide.
        // Other close reasons, and any close after ForceClose, go through to the base handler.
        if (!_forceClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            History.Changed -= OnHistoryChanged;
        }
        base.Dispose(disposing);
    }

    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    // ------- Pencere ayarı vurgulanırken kısayolları sustur -------
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Reactivating the window with a HotkeyBox still focused does not raise that box's Enter
        // event again, so hotkey suspension is applied again here.
        if (ActiveControl is HotkeyBox) TrayApp.Instance?.SuspendHotkeys();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Hotkeys suspended by a focused HotkeyBox are turned back on when the window loses
        // activation, so they do not stay off while the user works elsewhere.
        if (TrayApp.Instance is { HotkeysSuspended: true })
            TrayApp.Instance.ResumeHotkeys();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Hiding the window resumes hotkeys in the same way. Showing it refreshes the tile
        // subtitles and, if the history page was the last one open, rebuilds the history.
        if (!Visible && TrayApp.Instance is { HotkeysSuspended: true })
            TrayApp.Instance.ResumeHotkeys();
        if (Visible) { UpdateTiles(); if (_current == "history") RefreshHistory(); }
    }

    /// <summary>
    /// Converts a design pixel value to the current DPI with rounding. For example, at 144 DPI
    /// Dp(222) = round(222 × 1.5) = 333. It is used for controls sized at runtime, such as history
    /// cards and the settings row widths.
    /// </summary>
    private int Dp(int v) => (int)Math.Round(v * DeviceDpi / 96f);

    // ------------------------------------------------------------------ yapı

    private static Label MakeLabel(string text, float size, FontStyle style, Color color, Point loc, bool autoSize = true)
        => new()
        {
            Text = text,
            Font = new Font("Segoe UI", size, style),
            ForeColor = color,
            BackColor = Color.Transparent,
            Location = loc,
            AutoSize = autoSize,
        };

    /// <summary>
    /// Creates a hidden, Fill-docked page with a 20-point bold title and a dimmer subtitle, adds it
    /// to the content panel and registers it under id. A second call with the same id replaces the
    /// dictionary entry, but the earlier panel stays in _content.
    /// </summary>
    private Panel NewPage(string id, string title, string sub)
    {
        var page = new Panel { BackColor = Theme.Bg, Size = new Size(W - SideW, H), Visible = false };
        page.Controls.Add(MakeLabel(title, 20f, FontStyle.Bold, Theme.Text, new Point(36, 28)));
        page.Controls.Add(MakeLabel(sub, 10f, FontStyle.Regular, Theme.TextDim, new Point(39, 72)));
        page.Dock = DockStyle.Fill;
        _content.Controls.Add(page);
        _pages[id] = page;
        return page;
    }

    public void SelectPage(string id)
    {
        // Unknown ids fall back to the home page.
        if (!_pages.ContainsKey(id)) id = "home";
        _current = id;
        // Exactly one registered page is made visible, and the nav button with the same key is
        // shown as selected.
        foreach (var kv in _pages) kv.Value.Visible = kv.Key == id;
        foreach (var kv in _nav) kv.Value.Selected = kv.Key == id;
        // The history is rebuilt on every visit, so the list and its expiry countdowns match the
        // moment the page is opened.
        if (id == "history") RefreshHistory();
    }

    // ----------------------------------------------------------- İskelet

    private void BuildSide()
    {
        _side.Controls.Add(new LogoHeader { Location = new Point(18, 22), Size = new Size(194, 52) });
        // The local function Nav captures y and moves it down 46 pixels (a 42-pixel button plus a
        // 4-pixel gap) for each button, giving rows at 100, 146, 192 and 238.
        int y = 100;
        void Nav(string id, string glyph, string text)
        {
            var b = new NavButton { Text = text, Glyph = glyph, Location = new Point(18, y), Size = new Size(194, 42) };
            b.Click += (_, _) => SelectPage(id);
            _side.Controls.Add(b);
            _nav[id] = b;
            y += 46;
        }
        Nav("home", "\uE722", "Yakala");
        Nav("history", "\uE81C", "Geçmiş");
        Nav("settings", "\uE713", "Ayarlar");
        Nav("about", "\uE946", "Hakkında");

        // The two bottom buttons are anchored to the bottom edge, so they follow it when the
        // window is taller than 660.
        var web = new ModernButton { Text = "Web sitesi", Glyph = "\uE774", Kind = ButtonKind.Ghost, Location = new Point(18, 556), Size = new Size(194, 40), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        web.Click += (_, _) => Shell.OpenUrl(Api.BaseUrl);
        _side.Controls.Add(web);

        var adminBtn = new ModernButton { Text = "Yönetici", Glyph = "\uE7EF", Kind = ButtonKind.Secondary, Location = new Point(18, 602), Size = new Size(194, 40), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        adminBtn.Click += (_, _) => TrayApp.Instance?.ShowAdminLogin();
        _side.Controls.Add(adminBtn);
    }

    // --------------------------------------------------------------- Yakala

    private void BuildHome()
    {
        var page = NewPage("home", "Ekran Yakala", "Bir yakalama modu seçin veya kısayol tuşlarını kullanın.");

        var flow = new FlowLayoutPanel
        {
            Location = new Point(30, 108),
            Size = new Size(W - SideW - 60, 280),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Bg,
            WrapContents = true,
        };

        // The subtitle function is called once for the initial text and also stored in Tag, so
        // UpdateTiles can evaluate it again after the hotkeys change.
        void AddTile(string glyph, string title, Func<string> sub, Action click)
        {
            var tile = new Tile { Glyph = glyph, Title = title, Sub = sub(), Size = new Size(220, 124), Margin = new Padding(6), Tag = sub };
            tile.Click += (_, _) => click();
            flow.Controls.Add(tile);
            _tiles.Add(tile);
        }
        // A delay of 0 captures immediately. The last two tiles start a region capture after 3 or
        // 10 seconds.
        AddTile("\uE722", "Alan seç", () => HkText(S.HotkeyRegion), () => DoCapture(CaptureMode.Region, 0));
        AddTile("\uE740", "Tam ekran", () => HkText(S.HotkeyFull), () => DoCapture(CaptureMode.Full, 0));
        AddTile("\uE7F4", "Pencere", () => HkText(S.HotkeyWindow) + "  •  tıklayarak seç", () => DoCapture(CaptureMode.Window, 0));
        AddTile("\uE72C", "Son bölge", () => HkText(S.HotkeyLast), () => DoCapture(CaptureMode.Last, 0));
        AddTile("\uE916", "3 saniye sonra", () => "Menü açıkken yakalamak için", () => DoCapture(CaptureMode.Region, 3));
        AddTile("\uE916", "10 saniye sonra", () => "Hazırlanmak için zaman", () => DoCapture(CaptureMode.Region, 10));
        page.Controls.Add(flow);

        // Editör kısayolları
        var card = new CardPanel
        {
            Location = new Point(36, 404),
            Size = new Size(W - SideW - 72, 220),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Card,
        };
        card.Controls.Add(MakeLabel("Düzenleyici kısayolları", 11f, FontStyle.Bold, Theme.Text, new Point(18, 14)));
        // These strings are shown in Consolas, a monospaced font, so the space-padded columns line
        // up.
        string keys = "P  Kalem          L  Çizgi          A  Ok\n" +
                      "R  Dikdörtgen     E  Elips          M  Fosforlu\n" +
                      "T  Yazı           N  Numara         F  Odak\n" +
                      "B  Bulanık        X  Piksel         V  Seçim";
        string actions = "Ctrl+D  Yükle ve link al\nCtrl+C  Kopyala      Ctrl+S  Kaydet\n" +
                         "Ctrl+P  Ekrana sabitle\nCtrl+Z / Y  Geri / İleri al\n" +
                         "Tekerlek  Kalınlık   •   Sağ tık  Geri";
        var l1 = MakeLabel(keys, 9.5f, FontStyle.Regular, Theme.TextDim, new Point(20, 48), false);
        l1.Font = new Font("Consolas", 9.5f);
        l1.Size = new Size(300, 150);
        var l2 = MakeLabel(actions, 9.5f, FontStyle.Regular, Theme.TextDim, new Point(340, 48), false);
        l2.Font = new Font("Consolas", 9.5f);
        l2.Size = new Size(320, 150);
        card.Controls.Add(l1);
        card.Controls.Add(l2);
        page.Controls.Add(card);
    }

    /// <summary>
    /// Returns placeholder text when the hotkey is null or IsEmpty.
    /// </summary>
    private static string HkText(HotkeySetting? h) => h is { IsEmpty: false } ? h.ToString() : "Kısayol yok";

    private void UpdateTiles()
    {
        foreach (var tile in _tiles)
        {
            // Only tiles whose Tag holds a subtitle function are updated, and Invalidate repaints
            // each one with its new text.
            if (tile.Tag is Func<string> f)
            {
                tile.Sub = f();
                tile.Invalidate();
            }
        }
    }

    private void DoCapture(CaptureMode mode, int delay)
    {
        // Does nothing when no TrayApp instance exists.
        TrayApp.Instance?.StartCapture(mode, delay, true);
    }

    // --------------------------------------------------------------- Geçmiş

    private void BuildHistory()
    {
        var page = NewPage("history", "Yükleme Geçmişi", "Bu bilgisayardan yüklediğiniz görseller.");

        var clear = new ModernButton { Text = "Geçmişi temizle", Glyph = "\uE74D", Kind = ButtonKind.Secondary, Location = new Point(564, 34), Size = new Size(170, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        clear.Click += (_, _) =>
        {
            // Only the local list is cleared; as the prompt says, the images stay on the server.
            if (MessageBox.Show(this, "Yerel geçmiş temizlensin mi?\n(Görseller sunucudan silinmez.)", "RalteVio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                History.Clear();
        };
        page.Controls.Add(clear);

        _historyFlow = new FlowLayoutPanel
        {
            Location = new Point(30, 104),
            Size = new Size(720, 540),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            WrapContents = true,
        };
        _historyFlow.AutoScroll = true;
        _historyFlow.BackColor = Theme.Bg;
        page.Controls.Add(_historyFlow);

        _historyEmpty = MakeLabel("Henüz yükleme yok.\nBir görüntü seçip Ctrl+D ile yükleyin.", 11f, FontStyle.Regular, Theme.TextDim, new Point(40, 130), false);
        _historyEmpty.Size = new Size(500, 60);
        page.Controls.Add(_historyEmpty);
        // The empty-state label sits on top of the flow panel, and RefreshHistory shows it only
        // when there are no items.
        _historyEmpty.BringToFront();
    }

    private void OnHistoryChanged()
    {
        // The event can arrive on another thread, so the handler re-posts itself to the UI thread
        // with BeginInvoke. If BeginInvoke throws, for example because the handle is already gone,
        // the update is dropped.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(OnHistoryChanged)); } catch { }
            return;
        }
        // While the form is hidden or another page is showing, nothing is rebuilt; SelectPage or
        // OnVisibleChanged rebuilds the history later.
        if (Visible && _current == "history") RefreshHistory();
    }

    private void RefreshHistory()
    {
        if (_historyFlow == null) return;
        // Layout is suspended during the teardown and rebuild, and ResumeLayout(true) then lays
        // out all the new cards in one pass.
        _historyFlow.SuspendLayout();

        // Eski önizlemeleri serbest bırak
        foreach (Control card in _historyFlow.Controls)
            foreach (Control c in card.Controls)
                if (c is PictureBox p) { p.Image?.Dispose(); p.Image = null; }
        // Controls are removed from the front until none are left, instead of inside a foreach
        // over the same collection that is being changed.
        while (_historyFlow.Controls.Count > 0)
        {
            var ctl = _historyFlow.Controls[0];
            _historyFlow.Controls.RemoveAt(0);
            ctl.Dispose();
        }

        var items = History.Items;
        // The empty-state label depends on the full item count, not on the 120-card cap below.
        _historyEmpty.Visible = items.Count == 0;

        int n = 0;
        foreach (var it in items)
        {
            // n is incremented after the comparison, so items 0 to 119 get cards and the 121st
            // item stops the loop.
            if (n++ >= 120) break; // en fazla 120 kart
            _historyFlow.Controls.Add(MakeCard(it));
        }
        _historyFlow.ResumeLayout(true);
    }

    private Control MakeCard(HistoryItem it)
    {
        // Every size here goes through Dp: the card holds a 206×116 thumbnail, two text lines and
        // a row of three buttons.
        var card = new CardPanel { Size = new Size(Dp(222), Dp(212)), Margin = new Padding(Dp(6)), BackColor = Theme.Card };

        var pic = new PictureBox
        {
            Location = new Point(Dp(8), Dp(8)),
            Size = new Size(Dp(206), Dp(116)),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.Bg,
            Image = ImageUtil.LoadUnlocked(History.ThumbPath(it.Id)),
            Cursor = Cursors.Hand,
        };
        // The URL is copied into a local variable so the click handlers below capture the string
        // rather than the item.
        string url = it.Url;
        pic.Click += (_, _) => Shell.OpenUrl(url);
        card.Controls.Add(pic);

        string when = it.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        // The date is converted from CreatedUtc to local time. A lock mark is added when the item
        // is Protected, and a fire mark when it is Burn.
        var lab1 = new Label { Text = when + (it.Protected ? "  🔒" : "") + (it.Burn ? "  🔥" : ""), ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false, Location = new Point(Dp(10), Dp(130)), Size = new Size(Dp(204), Dp(20)), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        string exp = "Süresiz";
        // ExpiresAt is parsed with RoundtripKind, so a UTC or offset value keeps its meaning
        // before ToUniversalTime. An empty or unparseable value keeps the "Süresiz" text, and a
        // time already passed shows as expired.
        if (!string.IsNullOrEmpty(it.ExpiresAt) && DateTime.TryParse(it.ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
        {
            var left = dt.ToUniversalTime() - DateTime.UtcNow;
            exp = left.TotalSeconds <= 0 ? "Süresi doldu" : "Silinmesine: " + FormatLeft(left);
        }
        var lab2 = new Label { Text = $"{it.Width}×{it.Height}  •  {Theme.FormatSize(it.Size)}  •  {exp}", ForeColor = Theme.TextDim, BackColor = Color.Transparent, AutoSize = false, Location = new Point(Dp(10), Dp(150)), Size = new Size(Dp(204), Dp(18)), Font = new Font("Segoe UI", 8.25f) };
        card.Controls.Add(lab1);
        card.Controls.Add(lab2);

        // Kart butonları
        int bw = Dp(64), bh = Dp(30), by = Dp(174), gap = Dp(5);
        var copyB = new ModernButton { Text = "Kopyala", Location = new Point(Dp(8), by), Size = new Size(bw, bh), Font = new Font("Segoe UI", 8.5f) };
        copyB.Click += (_, _) => { ClipboardHelper.SetText(url); ToastForm.Notify(ToastKind.Success, "Link kopyalandı", url); };
        var openB = new ModernButton { Text = "Aç", Location = new Point(Dp(8) + bw + gap, by), Size = new Size(bw, bh), Font = new Font("Segoe UI", 8.5f) };
        openB.Click += (_, _) => Shell.OpenUrl(url);
        var del = new ModernButton { Text = "Sil", Kind = ButtonKind.Danger, Location = new Point(Dp(8) + (bw + gap) * 2, by), Size = new Size(bw, bh), Font = new Font("Segoe UI", 8.5f) };
        string id = it.Id, token = it.DeleteToken;
        // The delete button is disabled during the await so it cannot be pressed twice. A
        // History.Changed rebuild may dispose this card while waiting, so the button is re-enabled
        // only if it still exists.
        del.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, "Bu görsel sunucudan kalıcı olarak silinsin mi?", "RalteVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            del.Enabled = false;
            if (TrayApp.Instance is { } app) await app.DeleteUpload(id, token);
            if (!del.IsDisposed) del.Enabled = true;
        };
        card.Controls.Add(copyB);
        card.Controls.Add(openB);
        card.Controls.Add(del);
        return card;
    }

    /// <summary>
    /// Truncates to the largest whole unit: 1.9 days gives "1 gün", 90 minutes gives "1 saat", and
    /// 30 seconds gives "1 dk" because of the Math.Max floor of 1.
    /// </summary>
    private static string FormatLeft(TimeSpan t)
    {
        if (t.TotalDays >= 1) return ((int)t.TotalDays) + " gün";
        if (t.TotalHours >= 1) return ((int)t.TotalHours) + " saat";
        return Math.Max(1, (int)t.TotalMinutes) + " dk";
    }

    // --------------------------------------------------------------- Ayarlar

    private void BuildSettings()
    {
        var page = NewPage("settings", "Ayarlar", "Değişiklikler otomatik olarak kaydedilir.");
        // A top-down flow with no wrapping gives a single column of section headers and row cards.
        _settingsFlow = new FlowLayoutPanel
        {
            Location = new Point(30, 104),
            Size = new Size(720, 540),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        _settingsFlow.AutoScroll = true;
        _settingsFlow.BackColor = Theme.Bg;
        _settingsFlow.Padding = new Padding(4, 0, 0, 20);
        page.Controls.Add(_settingsFlow);
        // Rows are fitted to the new width on every resize of the panel.
        _settingsFlow.Resize += (_, _) => ResizeRows();

        // --- Genel ---
        Section("Genel");
        // A packaged build gets a button that opens the Windows startup-apps settings page;
        // otherwise a toggle backed by StartupManager is shown.
        if (Program.IsPackaged)
        {
            // Paketli sürümde Windows'un kendi Başlangıç listesini açarız.
            var openStartup = new ModernButton { Text = "Başlangıç ayarları", Size = new Size(170, 34) };
            openStartup.Click += (_, _) =>
            {
                // Opening an ms-settings URI needs UseShellExecute. Any failure to launch it is
                // ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
                catch { }
            };
            Row("Windows açılışında başlat", "Store sürümünde Windows Ayarları > Uygulamalar > Başlangıç bölümünden yönetilir.", openStartup, 62);
        }
        else
        {
            _startupToggle = new ToggleSwitch();
            _startupToggle.SetSilently(StartupManager.IsEnabled());
            _startupToggle.CheckedChanged += (_, _) =>
            {
                bool want = _startupToggle.Checked;
                // Enable and Disable run synchronously on the UI thread, with a wait cursor shown
                // meanwhile.
                Cursor = Cursors.WaitCursor;
                bool ok = want ? StartupManager.Enable() : StartupManager.Disable();
                Cursor = Cursors.Default;
                // The toggle is reset to what StartupManager.IsEnabled() reports afterwards, so a
                // change that failed snaps back, and a toast explains the failure.
                _startupToggle.SetSilently(StartupManager.IsEnabled());
                if (!ok) ToastForm.Notify(ToastKind.Error, "Ayar değiştirilemedi", "Bu işlem için yönetici izni gerekiyor.", null, 6);
            };
            Row("Windows açılışında başlat (yönetici)", "Oturum açınca RalteVio, UAC sormadan yönetici olarak başlar.", _startupToggle, 62);
        }
        Row("PrintScreen tuşunu RalteVio kullansın", "Windows Ekran Alıntısı Aracı yerine RalteVio açılır.",
            Toggle(S.UsePrintScreen, v => { S.UsePrintScreen = v; if (v) PrintScreenHelper.DisableWindowsSnippingKey(); SettingsStore.Save(); TrayApp.Instance?.RegisterHotkeys(true); }), 62);
        Row("Bildirimleri göster", "Kopyalama, kaydetme ve yükleme bildirimleri.",
            Toggle(S.ShowNotifications, v => { S.ShowNotifications = v; SettingsStore.Save(); }), 62);
        Row("Güncellemeleri denetle", "Yeni sürüm çıktığında haber ver.",
            Toggle(S.CheckUpdates, v => { S.CheckUpdates = v; SettingsStore.Save(); }), 62);

        // --- Kısayollar ---
        Section("Kısayol tuşları");
        // Each hotkey row passes a getter and a setter for one HotkeySetting property to
        // HotkeyEditor.
        Row("Alan seç", "Kutuya tıklayıp yeni tuşa basın. Silmek için Backspace.", HotkeyEditor(() => S.HotkeyRegion, v => S.HotkeyRegion = v), 62);
        Row("Tam ekran", "İmlecin bulunduğu monitörün tamamı.", HotkeyEditor(() => S.HotkeyFull, v => S.HotkeyFull = v), 62);
        Row("Aktif pencere", "Öndeki pencereyi seçili olarak açar.", HotkeyEditor(() => S.HotkeyWindow, v => S.HotkeyWindow = v), 62);
        Row("Son bölge", "En son seçilen alanı tekrar yakalar.", HotkeyEditor(() => S.HotkeyLast, v => S.HotkeyLast = v), 62);

        // --- Yakalama ---
        Section("Yakalama");
        Row("Büyüteç göster", "Seçim yaparken imleç çevresini yakınlaştırır ve renk kodunu gösterir.",
            Toggle(S.ShowMagnifier, v => { S.ShowMagnifier = v; SettingsStore.Save(); }), 62);
        Row("Pencereleri otomatik algıla", "Fareyle üzerine gelince pencere çerçevelenir, tıklayınca seçilir.",
            Toggle(S.DetectWindows, v => { S.DetectWindows = v; SettingsStore.Save(); }), 62);

        // --- Kaydetme ---
        Section("Kaydetme");
        Row("Kayıt klasörü", "Ctrl+S ile kaydedilen görüntülerin klasörü.", FolderPicker(), 64);
        // The stored value picks the initial item; a value that matches no item selects the first
        // item.
        var fmt = Combo(new[] { new ComboItem("png", "PNG (kayıpsız)"), new ComboItem("jpg", "JPG (küçük boyut)") }, S.ImageFormat, v => { S.ImageFormat = v; SettingsStore.Save(); });
        Row("Dosya biçimi", "Kaydedilen dosyaların biçimi.", fmt, 62);
        Row("Hızlı kaydet", "Ctrl+S ile sormadan doğrudan klasöre kaydeder.",
            Toggle(S.QuickSave, v => { S.QuickSave = v; SettingsStore.Save(); }), 62);

        // --- Yükleme ---
        Section("Yükleme ve paylaşım");
        // The server address is checked and normalized inside ServerBox.
        Row("Sunucu adresi", "Görsellerin yükleneceği site (varsayılan: https://imagehost.example).", ServerBox(), 62);
        Row("Varsayılan silinme süresi", "Ctrl+D ile yüklenen görsellerin ömrü.", Combo(Expiry.Options, S.DefaultExpiry, v => { S.DefaultExpiry = v; SettingsStore.Save(); }), 62);
        Row("Linki otomatik kopyala", "Yükleme bitince link panoya kopyalanır.",
            Toggle(S.AutoCopyLink, v => { S.AutoCopyLink = v; SettingsStore.Save(); }), 62);
        Row("Yükledikten sonra tarayıcıda aç", "Yüklenen görselin sayfasını açar.",
            Toggle(S.OpenAfterUpload, v => { S.OpenAfterUpload = v; SettingsStore.Save(); }), 62);

        // Widths are fitted once after all rows exist, because the Resize handler may not fire
        // before the panel is shown.
        ResizeRows();
    }

    // Satırlar panel genişliğine göre esner.
    private void ResizeRows()
    {
        if (_settingsFlow == null) return;
        // Width is the client width minus a scaled 28-pixel margin, so at 96 DPI a 720-pixel
        // client gives 692-pixel rows. Below a scaled 300 pixels the rows are left unchanged.
        int w = _settingsFlow.ClientSize.Width - Dp(28);
        if (w < Dp(300)) return;
        _settingsFlow.SuspendLayout();
        foreach (Control c in _settingsFlow.Controls) c.Width = w;
        _settingsFlow.ResumeLayout();
    }

    /// <summary>
    /// Adds an upper-cased section header. The first header gets no top margin, and later ones get
    /// 10 pixels to separate them from the row above.
    /// </summary>
    private void Section(string title)
    {
        var lab = new Label
        {
            Text = title.ToUpperInvariant(),
            Font = new Font("Segoe UI", 8.75f, FontStyle.Bold),
            ForeColor = Theme.Accent2,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(H, 34),
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(2, _settingsFlow.Controls.Count == 0 ? 0 : 10, 0, 6),
        };
        _settingsFlow.Controls.Add(lab);
    }

    private void Row(string title, string desc, Control ctrl, int height = 62)
    {
        // The card starts at a fixed width of H (660) and is stretched later by ResizeRows. Its
        // labels are anchored right so they grow with it, and the control stays pinned to the
        // right edge.
        var card = new CardPanel
        {
            Size = new Size(H, height),
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Theme.Card,
        };
        // Label width leaves room for the control and margins: a 200-pixel hotkey box gives 660 -
        // 200 - 48 = 412.
        int labW = H - ctrl.Width - 48;
        card.Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(16, 10),
            Size = new Size(labW, 22),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            AutoEllipsis = true,
        });
        card.Controls.Add(new Label
        {
            Text = desc,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Theme.TextDim,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(16, 33),
            Size = new Size(labW, 20),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            AutoEllipsis = true,
        });
        // The control is centred vertically: a 28-pixel box in a 62-pixel row sits at (62 - 28) /
        // 2 = 17.
        ctrl.Location = new Point(H - ctrl.Width - 16, (height - ctrl.Height) / 2);
        ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        card.Controls.Add(ctrl);
        _settingsFlow.Controls.Add(card);
    }

    private static ToggleSwitch Toggle(bool value, Action<bool> changed)
    {
        var t = new ToggleSwitch();
        // The initial value is set before the handler is attached, so it never reaches changed.
        t.SetSilently(value);
        t.CheckedChanged += (_, _) => changed(t.Checked);
        return t;
    }

    private static ComboBox Combo(ComboItem[] items, string value, Action<string> changed)
    {
        var c = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Input,
            ForeColor = Theme.Text,
            Size = new Size(230, 28),
        };
        c.Items.AddRange(items);
        int idx = 0;
        // When several items match, the last one wins; when none match, idx stays 0.
        for (int k = 0; k < items.Length; k++) if (items[k].Value == value) idx = k;
        // SelectedIndex is set before SelectedIndexChanged is subscribed, so the initial selection
        // does not call changed.
        c.SelectedIndex = idx;
        c.SelectedIndexChanged += (_, _) => { if (c.SelectedItem is ComboItem it) changed(it.Value); };
        return c;
    }

    /// <summary>Kutuya tıklayıp dilediğiniz kısayolu basarak atarsınız — klasik
    /// uygulamalardaki gibi. Dinlerken bütün kısayollar sustuğu için hiçbir şey
    /// çakışmaz; Backspace ile atamasız yapılabilir.</summary>
    private Control HotkeyEditor(Func<HotkeySetting?> get, Action<HotkeySetting> set)
    {
        var box = new HotkeyBox
        {
            Size = new Size(200, 28),
            Font = new Font("Segoe UI", 10f),
            Value = get()!.Clone(),
        };
        // While the box has focus, all global hotkeys are suspended so the pressed combination
        // goes to the box instead of starting a capture. Leave turns them back on.
        box.Enter += (_, _) => TrayApp.Instance?.SuspendHotkeys();
        box.Leave += (_, _) => TrayApp.Instance?.ResumeHotkeys();
        // Each new value is stored and saved at once, and the capture tiles are refreshed to show
        // the new shortcut text.
        box.ValueChanged += (_, _) =>
        {
            set(box.Value.Clone());
            SettingsStore.Save();
            UpdateTiles();
        };
        return box;
    }

    private Control FolderPicker()
    {
        // The 340-pixel host holds a 240-pixel read-only path box, a pick button at x 246 and an
        // open-folder button at x 296.
        var host = new Panel { Size = new Size(340, 32), BackColor = Theme.Card };
        var tb = new TextBox { Text = S.SaveFolder, ReadOnly = true, BackColor = Theme.Input, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Location = new Point(0, 3), Size = new Size(240, 26) };
        var pick = new ModernButton { Text = "Seç", Location = new Point(246, 0), Size = new Size(46, 32) };
        var open = new ModernButton { Glyph = "\uE838", Location = new Point(296, 0), Size = new Size(44, 32) };
        pick.Click += (_, _) =>
        {
            // The dialog opens at the current folder; only OK updates the setting, the text box
            // and the saved file.
            using var dlg = new FolderBrowserDialog { SelectedPath = S.SaveFolder, Description = "Kayıt klasörünü seçin" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                S.SaveFolder = dlg.SelectedPath;
                tb.Text = dlg.SelectedPath;
                SettingsStore.Save();
            }
        };
        open.Click += (_, _) => Shell.OpenFolder(S.SaveFolder);
        host.Controls.Add(tb);
        host.Controls.Add(pick);
        host.Controls.Add(open);
        return host;
    }

    private Control ServerBox()
    {
        var tb = new TextBox { Text = S.ServerUrl, BackColor = Theme.Input, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Size = new Size(260, 28), Font = new Font("Segoe UI", 10f) };
        // Yalnızca geçerli görünen bir adres yazıldığında kaydet
        tb.TextChanged += (_, _) =>
        {
            string v = tb.Text.Trim().TrimEnd('/');
            if ((v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                && v.Length > 10 && (v.IndexOf('.', 8) > 0 || v.Contains("localhost")))
            {
                if (S.ServerUrl != v) { S.ServerUrl = v; SettingsStore.Save(); }
            }
        };
        // Enter clears the active control, which moves focus out of the box and raises its Leave
        // normalization; SuppressKeyPress keeps the key from reaching the box.
        tb.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ActiveControl = null; } };
        // Mono's Windows Forms ignores ActiveControl = null, so there Enter moves the focus on instead.
        if (Native.IsMono) tb.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) SelectNextControl(tb, true, true, true, true); };
        tb.Leave += (_, _) =>
        {
            string v = tb.Text.Trim().TrimEnd('/');
            if (!v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !v.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                v = v.Length == 0 ? "https://imagehost.example" : "https://" + v;
            tb.Text = v;
            if (S.ServerUrl != v) { S.ServerUrl = v; SettingsStore.Save(); }
        };
        return tb;
    }

    // --------------------------------------------------------------- Hakkında

    private void BuildAbout()
    {
        var page = NewPage("about", "Hakkında", "RalteVio — ekran yakala, düzenle, paylaş.");

        var card = new CardPanel
        {
            Location = new Point(36, 108),
            Size = new Size(W - SideW - 72, 300),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Card,
        };
        card.Controls.Add(new LogoView { Location = new Point(28, 28), Size = new Size(88, 88) });
        card.Controls.Add(MakeLabel("RalteVio", 22f, FontStyle.Bold, Theme.Text, new Point(136, 30)));
        // Shows the version and whether the process runs elevated.
        card.Controls.Add(MakeLabel("Sürüm " + Program.Version + "   •   " + (Program.IsElevated ? "Yönetici modunda çalışıyor" : "Normal modda çalışıyor"), 10f, FontStyle.Regular, Theme.TextDim, new Point(139, 76)));
        var desc = MakeLabel("Bölge, pencere ve tam ekran yakalama; yazı, ok, işaretleme, odak ve bulanıklaştırma araçları; tek tıkla imagehost.example'a yükleyip link alma, süreli ve şifreli paylaşım.", 10f, FontStyle.Regular, Theme.Text, new Point(30, 136), false);
        desc.Size = new Size(630, 48);
        desc.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        card.Controls.Add(desc);

        // The local function Btn captures x and moves it right by each button's width plus 10,
        // placing the buttons at 30, 190 and 420.
        int x = 30;
        ModernButton Btn(string text, string glyph, ButtonKind kind, int width, Action a)
        {
            var b = new ModernButton { Text = text, Glyph = glyph, Kind = kind, Location = new Point(x, 206), Size = new Size(width, 40) };
            b.Click += (_, _) => a();
            card.Controls.Add(b);
            x += width + 10;
            return b;
        }
        Btn("Web sitesi", "\uE774", ButtonKind.Primary, 150, () => Shell.OpenUrl(Api.BaseUrl));
        // Does nothing if no TrayApp instance exists; otherwise the update check is awaited.
        Btn("Güncellemeleri denetle", "\uE895", ButtonKind.Secondary, 220, async () => { if (TrayApp.Instance is { } a) await a.CheckUpdates(true); });
        Btn("Veri klasörü", "\uE838", ButtonKind.Secondary, 150, () => Shell.OpenFolder(Program.DataDir));

        page.Controls.Add(card);
        page.Controls.Add(MakeLabel("© 2026 Lanletia  •  imagehost.example", 9f, FontStyle.Regular, Theme.TextDim, new Point(38, 430)));
    }
}
