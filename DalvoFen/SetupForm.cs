/*
 * Runs a borderless install or uninstall wizard. The form paints a sidebar that lists the steps,
 * and it hosts one panel per page inside _host. ShowPage makes exactly one of those panels visible
 * and records the step index that the sidebar highlights. Every page is built once in the
 * constructor and then reused, so going back or retrying keeps what the user entered. The action
 * button reads its choices on the UI thread, runs Logic.Install or Logic.Uninstall on a worker
 * task, takes progress through Report, and then fills and shows the done page, while _working
 * blocks closing for as long as the task runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalvoFen {
    internal sealed class SetupForm : Form {
        /// <summary>
        /// Layout values in design units, and every one is passed through S before it is used as a
        /// size or position. LeftW is the width of the painted sidebar, TopH is the band above the
        /// content host, and BtnY is the shared top of each page's bottom button pair.
        /// </summary>
        private const int W = 820, H = 620, LeftW = 270, TopH = 44, ContentW = 550, BtnY = 492;

        private readonly SetupMode _mode;
        /// <summary>
        /// Sidebar labels: four for install and three for uninstall. _step indexes into this array,
        /// so every step number given to ShowPage must stay below its length.
        /// </summary>
        private readonly string[] _steps;
        private int _step;
        private readonly Panel _host;
        private readonly ModernButton _close, _min;
        /// <summary>
        /// _working is true only while a worker task runs. _success marks a finished run and makes
        /// the sidebar tick the current step as well as the earlier ones.
        /// </summary>
        private bool _working, _success;
        /// <summary>
        /// Starts as the directory passed in for uninstall and is replaced by the validated folder
        /// when an install begins. Both launch paths after install read it.
        /// </summary>
        private string _installDir;

        // pages
        private Panel _pWelcome, _pOptions, _pConfirm, _pProgress, _pDone;
        // options page
        private TextBox _dir;
        private OptionRow _optDesktop, _optMenu, _optStartup, _optPrt, _optLaunch, _optRemoveData;
        // progress page
        private Label _runtimeLbl, _progTitle, _progStatus, _progPct, _doneTitle, _doneText;
        private ProgressLine _prog;
        private StatusBadge _badge;
        private ModernButton _doneBtn, _retryBtn;

        /// <summary>
        /// Forwards to Ui.S, so every layout number in this form goes through one place.
        /// </summary>
        private static int S(float v) { return Ui.S(v); }

        public SetupForm(SetupMode mode, string uninstallDir) {
            _mode = mode;
            _installDir = uninstallDir;
            _steps = mode == SetupMode.Install
                ? new[] { "Hoş geldiniz", "Seçenekler", "Kurulum", "Tamamlandı" }
                : new[] { "Onay", "Kaldırma", "Tamamlandı" };

            // Paired with ResumeLayout at the end, so that adding all pages and controls does not
            // trigger a layout pass for each one.
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(W), S(H));
            BackColor = Ui.Bg;
            ForeColor = Ui.Text;
            DoubleBuffered = true;
            Font = Ui.F(14f);
            Text = mode == SetupMode.Install ? "RalteVio Kurulum" : "RalteVio Kaldır";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The host sits right of the sidebar and below the title band. Pages dock to fill it,
            // and everything outside it is drawn by the form's OnPaint. The minus one keeps it
            // clear of the one-pixel frame drawn last in OnPaint.
            _host = new Panel { Location = new Point(S(LeftW), S(TopH)), Size = new Size(S(ContentW) - 1, S(H - TopH) - 1), BackColor = Ui.Bg };
            Controls.Add(_host);

            _min = new ModernButton { Kind = ButtonKind.Ghost, Text = "—", Location = new Point(S(728), S(8)), Size = new Size(S(38), S(30)) };
            _min.Click += (s, e) => { WindowState = FormWindowState.Minimized; };
            _close = new ModernButton { Kind = ButtonKind.Ghost, Text = "✕", Location = new Point(S(770), S(8)), Size = new Size(S(38), S(30)) };
            // Goes through TryClose rather than Close, so that mid-wizard closes can prompt and
            // running work cannot be interrupted.
            _close.Click += (s, e) => { TryClose(); };
            Controls.Add(_min);
            Controls.Add(_close);

            // With no title bar, dragging on the form, the host, empty page areas and labels is
            // what moves the window.
            MouseDown += Drag;
            _host.MouseDown += Drag;

            // In uninstall mode the welcome and options pages are never built, so their fields,
            // including _optLaunch, stay null. TryClose checks for that; the done button relies on
            // _success being set only by an install in that mode.
            if (mode == SetupMode.Install) { BuildWelcome(); BuildOptions(); } else { BuildConfirm(); }
            BuildProgress();
            BuildDone();
            ShowPage(mode == SetupMode.Install ? _pWelcome : _pConfirm, 0);
            ResumeLayout(false);
        }

        protected override CreateParams CreateParams {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Done here rather than in the constructor because it needs the native window handle
            // to exist.
            Ui.RoundWindow(Handle);
        }

        private void Drag(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            Ui.DragWindow(this);
        }

        private void TryClose() {
            if (_working) return;
            // && binds tighter than ||, so this reads: install on the welcome page, or any final
            // step, or anything in uninstall mode. For example, install at step 1 (options)
            // prompts, while uninstall at step 0 closes at once.
            var last = _step == 0 && _mode == SetupMode.Install || _step == _steps.Length - 1 || _mode == SetupMode.Uninstall;
            if (last) {
                // Mirrors the done button, so closing with ✕ after a successful install still
                // honours the launch option.
                if (_success && _mode == SetupMode.Install && _optLaunch != null && _optLaunch.Checked) Logic.Launch(_installDir);
                Close();
                return;
            }
            if (MessageBox.Show(this, "Kurulumdan çıkılsın mı?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Cancels user-initiated closes such as Alt+F4 while work runs. Other close reasons,
            // such as shutdown, pass through.
            if (_working && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; }
            base.OnFormClosing(e);
        }

        // ---------------- navigation ----------------

        private void ShowPage(Panel p, int step) {
            // Every child of _host is a page added by NewPage, so this hides all pages except p.
            foreach (Control c in _host.Controls) c.Visible = c == p;
            _step = step;
            // The sidebar is painted by the form itself, so it must be repainted to show the new
            // current step.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // The sidebar is not a control; it is drawn straight onto the form's client area to
            // the left of _host.
            Rectangle side = new Rectangle(0, 0, S(LeftW), ClientSize.Height);
            using (LinearGradientBrush lg = new LinearGradientBrush(side, Theme.Accent, Color.FromArgb(8, 120, 150), 70f)) {
                g.FillRectangle(lg, side);
            }
            using (SolidBrush deco = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) {
                g.FillEllipse(deco, S(-80), S(420), S(260), S(260));
                g.FillEllipse(deco, S(160), S(-70), S(180), S(180));
            }
            Ui.DrawLogo(g, new RectangleF(S(32), S(34), S(54), S(54)), true);
            using (Font big = Ui.F(26f, FontStyle.Bold))
            using (SolidBrush w = new SolidBrush(Color.White)) g.DrawString("RalteVio", big, w, S(30), S(100));
            using (Font sub = Ui.F(13.5f))
            using (SolidBrush t = new SolidBrush(Color.FromArgb(215, 255, 255, 255))) g.DrawString((_mode == SetupMode.Install ? "Kurulum sihirbazı" : "Kaldırma") + "  •  v" + Logic.Version, sub, t, S(32), S(140));

            int y = S(206);
            for (int i = 0; i < _steps.Length; i++, y += S(44)) {
                // A step counts as done if it comes earlier, or if it is the current step after
                // success. After a successful install _step is 3, so all four dots show ticks;
                // after a failure the fourth shows its number and the first three show ticks.
                bool done = i < _step || (_success && i == _step);
                bool current = i == _step;
                RectangleF dot = new RectangleF(S(32), y, S(26), S(26));
                if (done) {
                    using (SolidBrush w = new SolidBrush(Color.White)) g.FillEllipse(w, dot);
                    using (Pen sp = new Pen(Theme.Accent, S(2.4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(sp, new[] { new PointF(dot.X + dot.Width * 0.28f, dot.Y + dot.Height * 0.52f), new PointF(dot.X + dot.Width * 0.44f, dot.Y + dot.Height * 0.67f), new PointF(dot.X + dot.Width * 0.72f, dot.Y + dot.Height * 0.36f) });
                } else {
                    using (SolidBrush d = new SolidBrush(current ? Color.White : Color.FromArgb(50, 255, 255, 255))) g.FillEllipse(d, dot);
                    using (Font nf = Ui.F(12.5f, FontStyle.Bold))
                    using (SolidBrush nb = new SolidBrush(current ? Theme.Accent : Color.White))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) g.DrawString((i + 1).ToString(), nf, nb, dot, sf);
                }
                // Draws a short connector below every dot except the last, filling part of the
                // 44-unit gap to the next row.
                if (i < _steps.Length - 1) using (Pen conn = new Pen(Color.FromArgb(70, 255, 255, 255), 1.5f)) g.DrawLine(conn, dot.X + dot.Width / 2f, dot.Bottom + S(3), dot.X + dot.Width / 2f, dot.Bottom + S(15));
                using (Font tf = Ui.F(14.5f, current ? FontStyle.Bold : FontStyle.Regular))
                using (SolidBrush tb = new SolidBrush(current || done ? Color.White : Color.FromArgb(170, 255, 255, 255))) g.DrawString(_steps[i], tf, tb, S(70), y + S(3));
            }
            using (Font foot = Ui.F(12.5f))
            using (SolidBrush ft = new SolidBrush(Color.FromArgb(190, 255, 255, 255))) g.DrawString("imagehost.example", foot, ft, S(32), ClientSize.Height - S(44));

            // One-pixel frame around the whole client area, drawn last so that it sits over the
            // sidebar fill.
            using (Pen pen = new Pen(Ui.Border)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        // ---------------- page builders ----------------

        private Panel NewPage() {
            // Starts hidden so that only ShowPage decides which page appears. Docking to fill
            // makes it cover the whole host.
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Visible = false };
            // Lets drags on empty page space move the window. TextBoxes and buttons are not
            // hooked, so they keep their own clicks.
            p.MouseDown += Drag;
            _host.Controls.Add(p);
            return p;
        }

        private Label L(Panel p, string text, float px, FontStyle st, Color c, int x, int y, int w, int h) {
            // UseMnemonic is off so that an & in text is shown literally and is not treated as an
            // access-key marker. AutoSize is off so the given box is kept and long text wraps
            // inside it.
            Label lb = new Label { Text = text, Font = Ui.F(px, st), ForeColor = c, BackColor = Ui.Bg, Location = new Point(S(x), S(y)), Size = new Size(S(w), S(h)), AutoSize = false, UseMnemonic = false };
            lb.MouseDown += Drag;
            p.Controls.Add(lb);
            return lb;
        }

        private ModernButton B(Panel p, string text, ButtonKind kind, int x, int y, int w, int h, EventHandler click) {
            ModernButton b = new ModernButton { Text = text, Kind = kind, Location = new Point(S(x), S(y)), Size = new Size(S(w), S(h)) };
            b.Click += click;
            p.Controls.Add(b);
            return b;
        }

        private OptionRow Opt(Panel p, string text, string sub, bool value, int y) {
            OptionRow r = new OptionRow { Text = text, Sub = sub, Location = new Point(S(40), S(y)), Size = new Size(S(470), S(56)) };
            r.Checked = value;
            p.Controls.Add(r);
            return r;
        }

        private void BuildWelcome() {
            Panel p = _pWelcome = NewPage();
            L(p, "RalteVio'a hoş geldiniz", 27f, FontStyle.Bold, Ui.Text, 40, 20, 470, 42);
            L(p, "Bu sihirbaz RalteVio " + Logic.Version + " sürümünü bilgisayarınıza kuracak. Kurulum birkaç saniye sürer.", 14.5f, FontStyle.Regular, Ui.Dim, 40, 66, 470, 44);

            string[] feats = new[] {
                "Alan, pencere ve tam ekran yakalama",
                "Yazı, ok, kutu, fosforlu kalem, odak, bulanıklaştırma",
                "Ctrl + D ile yükle, link otomatik kopyalansın",
                "Süreli ve şifreli paylaşım, yükleme geçmişi",
                "Ekrana sabitleme, renk seçici, büyüteç"
            };
            for (int i = 0; i < feats.Length; i++) {
                // Rows are 40 units apart starting at 128, so the fifth feature sits at 288, above
                // the version note at 340.
                Bullet b = new Bullet { Text = feats[i], Location = new Point(S(40), S(128 + i * 40)), Size = new Size(S(470), S(30)) };
                b.MouseDown += Drag;
                p.Controls.Add(b);
            }

            string ver = Logic.InstalledVersion();
            // Shown only when a version string comes back non-empty.
            if (!String.IsNullOrEmpty(ver)) L(p, "Bilgisayarınızda RalteVio v" + ver + " kurulu. Bu sürümle güncellenecek; ayarlarınız ve geçmişiniz korunur.", 13f, FontStyle.Regular, Ui.Accent2, 40, 340, 470, 40);
            L(p, "Kurarak RalteVio'u kişisel ve ticari amaçlarla ücretsiz kullanabilirsiniz.", 12.5f, FontStyle.Regular, Ui.Dim, 40, 394, 470, 22);

            B(p, "İptal", ButtonKind.Secondary, 240, BtnY, 130, 44, delegate { TryClose(); });
            B(p, "İleri  →", ButtonKind.Primary, 380, BtnY, 130, 44, delegate { ShowPage(_pOptions, 1); });
        }

        private void BuildOptions() {
            Panel p = _pOptions = NewPage();
            L(p, "Kurulum seçenekleri", 27f, FontStyle.Bold, Ui.Text, 40, 20, 470, 42);

            L(p, "Kurulum klasörü", 13f, FontStyle.Bold, Ui.Dim, 40, 72, 300, 20);
            _dir = new TextBox { Text = Logic.DefaultDir(), Font = Ui.F(14f), BackColor = Ui.Card, ForeColor = Ui.Text, BorderStyle = BorderStyle.FixedSingle, Location = new Point(S(40), S(96)), Size = new Size(S(370), S(30)) };
            p.Controls.Add(_dir);
            B(p, "Gözat…", ButtonKind.Secondary, 418, 94, 92, 32, delegate { Browse(); });

            _optDesktop = Opt(p, "Masaüstü kısayolu oluştur", "Masaüstüne RalteVio simgesi ekler", true, 140);
            _optMenu = Opt(p, "Başlat menüsüne ekle", "Başlat menüsünde RalteVio görünür", true, 202);
            _optStartup = Opt(p, "Windows açılışında başlat (yönetici)", "UAC sormadan, sistem tepsisinde çalışır", true, 264);
            _optPrt = Opt(p, "PrintScreen tuşunu RalteVio kullansın", "Windows Ekran Alıntısı Aracı yerine", true, 326);
            _optLaunch = Opt(p, "Kurulumdan sonra RalteVio'u başlat", "Bitir'e tıkladığınızda açılır", true, 388);

            bool have = Logic.RuntimeInstalled();
            // Whether the runtime is present is checked once, while the page is built, and the
            // label is not refreshed afterwards.
            _runtimeLbl = L(p, have ? "✓  .NET " + Logic.RuntimeVersion() + " Masaüstü Çalışma Zamanı kurulu" : "↓  .NET " + Logic.RuntimeVersion() + " Masaüstü Çalışma Zamanı otomatik indirilecek (~60 MB)", 12.5f, FontStyle.Regular, have ? Ui.Success : Ui.Accent2, 40, 456, 470, 22);

            B(p, "←  Geri", ButtonKind.Secondary, 240, BtnY, 130, 44, delegate { ShowPage(_pWelcome, 0); });
            // The button caption is chosen once, at build time, from whether an installed version
            // is reported.
            B(p, Logic.InstalledVersion() != null ? "Güncelle" : "Kur", ButtonKind.Primary, 380, BtnY, 130, 44, delegate { StartInstall(); });
        }

        private void BuildConfirm() {
            Panel p = _pConfirm = NewPage();
            L(p, "RalteVio kaldırılsın mı?", 27f, FontStyle.Bold, Ui.Text, 40, 20, 470, 42);
            L(p, "RalteVio, kısayolları ve başlangıç görevi bu bilgisayardan kaldırılacak. Sunucuya yüklediğiniz görseller silinmez.", 14.5f, FontStyle.Regular, Ui.Dim, 40, 66, 470, 66);
            // Uses the passed-in directory first, then the detected install location, then an
            // empty string, so the label never shows a null.
            string dir = _installDir ?? Logic.InstalledDir() ?? "";
            L(p, "Konum: " + dir, 12.5f, FontStyle.Regular, Ui.Dim, 40, 140, 470, 22);
            _optRemoveData = Opt(p, "Ayarları ve yükleme geçmişini de sil", "%AppData%\\RalteVio klasörü kaldırılır", false, 182);

            // Unlike Cancel on the welcome page, this closes directly with no confirmation prompt.
            B(p, "İptal", ButtonKind.Secondary, 240, BtnY, 130, 44, delegate { Close(); });
            B(p, "Kaldır", ButtonKind.Danger, 380, BtnY, 130, 44, delegate { StartUninstall(); });
        }

        private void BuildProgress() {
            Panel p = _pProgress = NewPage();
            _progTitle = L(p, _mode == SetupMode.Install ? "Kuruluyor…" : "Kaldırılıyor…", 27f, FontStyle.Bold, Ui.Text, 40, 20, 470, 42);
            L(p, "Lütfen bekleyin. Bu pencereyi kapatmayın.", 14.5f, FontStyle.Regular, Ui.Dim, 40, 66, 470, 24);
            _prog = new ProgressLine { Location = new Point(S(40), S(190)), Size = new Size(S(470), S(12)) };
            p.Controls.Add(_prog);
            _progStatus = L(p, "Hazırlanıyor…", 13f, FontStyle.Regular, Ui.Dim, 40, 214, 390, 40);
            _progPct = L(p, "0%", 13f, FontStyle.Bold, Ui.Text, 430, 214, 80, 22);
            // Right-aligned so the percentage stays flush with the end of the progress line, while
            // the status text to its left has 390 units in which to wrap.
            _progPct.TextAlign = ContentAlignment.TopRight;
        }

        private void BuildDone() {
            Panel p = _pDone = NewPage();
            _badge = new StatusBadge { Location = new Point(S(40), S(30)), Size = new Size(S(76), S(76)) };
            p.Controls.Add(_badge);
            _doneTitle = L(p, "", 27f, FontStyle.Bold, Ui.Text, 40, 128, 470, 42);
            _doneText = L(p, "", 14.5f, FontStyle.Regular, Ui.Dim, 40, 176, 470, 200);

            // Going back reuses the existing option or confirm page, so the user's earlier choices
            // are still set for the next attempt.
            _retryBtn = B(p, "Tekrar dene", ButtonKind.Secondary, 240, BtnY, 130, 44, delegate {
                if (_mode == SetupMode.Install) ShowPage(_pOptions, 1); else ShowPage(_pConfirm, 0);
            });
            _doneBtn = B(p, "Bitir", ButtonKind.Primary, 380, BtnY, 130, 44, delegate {
                // In install mode the options page always exists, so _optLaunch is not null here;
                // in uninstall mode the && stops before reaching it.
                if (_success && _mode == SetupMode.Install && _optLaunch.Checked) Logic.Launch(_installDir);
                Close();
            });
        }

        // ---------------- actions ----------------

        private void Browse() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "RalteVio'un kurulacağı klasörü seçin";
                dlg.SelectedPath = _dir.Text;
                dlg.ShowNewFolderButton = true;
                // Cancelling the dialog leaves the current folder text unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string p = dlg.SelectedPath;
                // A folder that does not already end in "RalteVio" gets that subfolder added. For
                // example, picking C:\Apps gives C:\Apps\RalteVio, so files never spill straight
                // into the chosen parent.
                if (!p.TrimEnd(Path.DirectorySeparatorChar).EndsWith("RalteVio", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(p, "RalteVio");
                _dir.Text = p;
            }
        }

        /// <summary>
        /// Called from the worker task through the callback given to Logic.Install or
        /// Logic.Uninstall, so it posts the control updates to the UI thread with BeginInvoke. p is
        /// a fraction, so 0.25 shows 25%.
        /// </summary>
        private void Report(double p, string text) {
            // Once the form is disposed, progress updates are dropped.
            if (IsDisposed) return;
            try {
                BeginInvoke((Action)delegate {
                    _prog.Value = p;
                    _progStatus.Text = text;
                    _progPct.Text = ((int)Math.Round(p * 100)).ToString() + "%";
                });
            } catch { }
        }

        private void SetWorking(bool on) {
            _working = on;
            _close.Enabled = !on;
            // Minimise stays usable during work even though closing is blocked.
            _min.Enabled = true;
        }

        private async void StartInstall() {
            string dir = (_dir.Text ?? "").Trim();
            try {
                // Any bad input, including GetFullPath rejecting the path, falls into the catch
                // below. For example, "C:\" is too short, "Apps" is not rooted, and "D:\x" passes.
                if (dir.Length < 4 || !Path.IsPathRooted(dir)) throw new Exception();
                dir = Path.GetFullPath(dir);
            } catch {
                MessageBox.Show(this, "Geçerli bir kurulum klasörü seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Stored before the work starts, so that launching afterwards uses this exact folder.
            _installDir = dir;
            // All option values are read here on the UI thread, so the worker task never touches
            // controls.
            InstallOptions opt = new InstallOptions {
                Dir = dir,
                Desktop = _optDesktop.Checked,
                StartMenu = _optMenu.Checked,
                Startup = _optStartup.Checked,
                PrintScreen = _optPrt.Checked,
                Launch = _optLaunch.Checked
            };

            _success = false;
            // Resets the bar in case this is a retry after an earlier run left it partly filled.
            _prog.Value = 0;
            ShowPage(_pProgress, 2);
            SetWorking(true);
            try {
                // The wait happens off the UI thread. Any exception from the work comes back
                // through await into the catch below, which matters because an async void method
                // has no caller that could catch it.
                await Task.Run(() => Logic.Install(opt, Report));
                _success = true;
                _badge.Error = false;
                _doneTitle.Text = "Kurulum tamamlandı!";
                _doneText.Text = "RalteVio kullanıma hazır.\n\n• PrintScreen tuşuna basarak ekran görüntüsü alın.\n• Seçimden sonra Ctrl + D ile yükleyin, link panonuza kopyalanır.\n• Sistem tepsisindeki simgeden tüm özelliklere ulaşabilirsiniz.";
                _doneBtn.Text = "Bitir";
                _retryBtn.Visible = false;
            } catch (Exception ex) {
                _success = false;
                _badge.Error = true;
                _doneTitle.Text = "Kurulum tamamlanamadı";
                _doneText.Text = ex.Message;
                _doneBtn.Text = "Kapat";
                _retryBtn.Visible = true;
            } finally { SetWorking(false); }
            ShowPage(_pDone, 3);
            // The badge's Error flag has just changed, so it is told to repaint with the success
            // or error look.
            _badge.Invalidate();
        }

        private async void StartUninstall() {
            bool removeData = _optRemoveData.Checked;
            // Falls back to the detected location when no directory was passed in. The removal
            // choice is captured before the worker starts.
            string dir = _installDir ?? Logic.InstalledDir();
            _success = false;
            // Uninstall steps are one lower than install, so progress is step 1 and done is step
            // 2, matching the three sidebar labels.
            ShowPage(_pProgress, 1);
            SetWorking(true);
            try {
                await Task.Run(() => Logic.Uninstall(dir, removeData, Report));
                _success = true;
                _badge.Error = false;
                _doneTitle.Text = "RalteVio kaldırıldı";
                _doneText.Text = "RalteVio bu bilgisayardan kaldırıldı.\nTekrar görüşmek üzere! imagehost.example'den istediğiniz zaman yeniden indirebilirsiniz.";
                _doneBtn.Text = "Kapat";
                _retryBtn.Visible = false;
            } catch (Exception ex) {
                _badge.Error = true;
                _doneTitle.Text = "Kaldırma tamamlanamadı";
                _doneText.Text = ex.Message;
                _doneBtn.Text = "Kapat";
                _retryBtn.Visible = true;
            } finally { SetWorking(false); }
            ShowPage(_pDone, 2);
            _badge.Invalidate();
        }

        /// <summary>
        /// Feature-list row that draws a rounded gradient square with a white tick, then its text
        /// vertically centred beside it, cut off with an ellipsis when too long.
        /// </summary>
        private sealed class Bullet : Control {
            public Bullet() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Ui.Bg;
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float d = Ui.S(22f);
                // The badge is vertically centred in the row's height, whatever that height is.
                RectangleF badge = new RectangleF(0f, (Height - d) / 2f, d, d);
                using (GraphicsPath path = Ui.Round(badge, Ui.S(7f)))
                using (LinearGradientBrush g2 = Ui.Grad(badge, 35f)) g.FillPath(g2, path);
                using (Pen pen = new Pen(Color.White, Ui.S(2.2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(badge.X + d * 0.27f, badge.Y + d * 0.52f), new PointF(badge.X + d * 0.44f, badge.Y + d * 0.68f), new PointF(badge.X + d * 0.74f, badge.Y + d * 0.34f) });
                // Text starts 36 units in, clear of the 22-unit badge, and uses the rest of the
                // width.
                using (Font f = Ui.F(14.5f))
                    TextRenderer.DrawText(g, Text, f, new Rectangle(Ui.S(36f), 0, Width - Ui.S(36f), Height), Ui.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
