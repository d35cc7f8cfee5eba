/*
 * Starts a TrayApp with its main window on the shared UI thread and changes settings through the
 * real controls on the settings page. Each change is checked against what SettingsStore.Load reads
 * back from disk, the current-user registry, and files written by the task scheduler command and
 * by a script placed first on PATH. Row finds a control by its settings row title, and private
 * fields and methods are reached by reflection through Ui. Most tests put back what they change,
 * and the tray menu test ends by exiting the app through its own menu entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RalteVio.Tests;

/// <summary>The settings page, the tray menu and the Windows integration, through the program's own classes.</summary>
public class IntegrationTests
{
    /// <summary>
    /// The live settings; comparing them with SettingsStore.Load shows whether a change was saved
    /// to disk.
    /// </summary>
    private static AppSettings S => SettingsStore.Current;
    /// <summary>
    /// The settings file itself; being a file, it cannot be the parent of a folder, which the
    /// start-with-Windows test uses to make task creation fail.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(Program.DataDir, "settings.json");

    /// <summary>The control on the settings row with this title.</summary>
    private static T Row<T>(MainForm form, string title) where T : Control
    {
        // Each settings card holds its title text in its first control. Single requires exactly
        // one control of type T in the row and throws otherwise.
        var flow = (FlowLayoutPanel)Ui.Field(form, "_settingsFlow")!;
        return flow.Controls.OfType<CardPanel>().First(c => c.Controls[0].Text == title).Controls.OfType<T>().Single();
    }

    /// <summary>
    /// FirstRunDone is set so that starting the app skips first-run work such as the snipping key
    /// change shown in FirstStart_WithPrintScreenOn_TurnsOffSnippingKeyOnce. The main window is
    /// shown so Ui.Open finds it.
    /// </summary>
    private static void WithApp(Func<TrayApp, MainForm, Task> job) => Ui.Run(async () =>
    {
        S.CheckUpdates = false;
        S.ShowNotifications = true;
        S.FirstRunDone = true;
        ToastForm.CloseCurrent();
        await Ui.WithApp(true, app => job(app, Ui.Open<MainForm>()!));
    });

    /// <summary>
    /// Null when the key or value is missing or when the value is not an int.
    /// </summary>
    private static int? SnippingKey()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard");
        return key?.GetValue("PrintScreenKeyForSnippingEnabled") as int?;
    }

    [Fact]
    public void Toggles_AreSavedAtOnce()
    {
        WithApp(async (app, form) =>
        {
            var rows = new (string Title, Func<AppSettings, bool> Get)[]
            {
                ("Bildirimleri göster", s => s.ShowNotifications), ("Güncellemeleri denetle", s => s.CheckUpdates),
                ("Büyüteç göster", s => s.ShowMagnifier), ("Pencereleri otomatik algıla", s => s.DetectWindows),
                ("Hızlı kaydet", s => s.QuickSave), ("Linki otomatik kopyala", s => s.AutoCopyLink),
                ("Yükledikten sonra tarayıcıda aç", s => s.OpenAfterUpload),
            };
            // Each toggle is flipped and the value saved to disk is checked at once, with no extra
            // save step, before the toggle is put back.
            foreach (var (title, get) in rows)
            {
                bool before = get(S);
                Row<ToggleSwitch>(form, title).Checked = !before;
                Assert.Equal(!before, get(SettingsStore.Load()));
                Row<ToggleSwitch>(form, title).Checked = before;
            }
            // Index 1 of the format list saves "jpg".
            Row<ComboBox>(form, "Dosya biçimi").SelectedIndex = 1;
            Row<ComboBox>(form, "Varsayılan silinme süresi").SelectedIndex = Expiry.IndexOf("burn");
            var saved = SettingsStore.Load();
            Assert.Equal(("jpg", "burn"), (saved.ImageFormat, saved.DefaultExpiry));
            // Both combo boxes are reset to their first entries.
            Row<ComboBox>(form, "Dosya biçimi").SelectedIndex = 0;
            Row<ComboBox>(form, "Varsayılan silinme süresi").SelectedIndex = 0;
            await Task.Yield();
        });
    }

    [Fact]
    public void HotkeyBox_RecordsClearsAndMutesShortcutsWhileFocused()
    {
        WithApp(async (app, form) =>
        {
            // Cloned because the box edits the setting; without the copy, the restore below would
            // assign the edited object back.
            var old = S.HotkeyFull.Clone();
            var box = Row<HotkeyBox>(form, "Tam ekran");
            // Entering the box suspends the global hotkeys, so the keys pressed inside it are
            // recorded instead of triggering captures.
            Ui.Call(box, "OnEnter", EventArgs.Empty);
            Assert.True(app.HotkeysSuspended);
            // The recorded combination is saved and also shown as the subtitle of the second tile
            // on the main window.
            Input.Key(box, Keys.F5 | Keys.Control | Keys.Shift);
            Assert.Equal("Ctrl + Shift + F5", SettingsStore.Load().HotkeyFull.ToString());
            Assert.Equal("Ctrl + Shift + F5", ((List<Tile>)Ui.Field(form, "_tiles")!)[1].Sub);
            // Back clears the shortcut instead of recording it.
            Input.Key(box, Keys.Back);
            Assert.True(SettingsStore.Load().HotkeyFull.IsEmpty);
            form.SelectPage("settings");
            box.Focus();
            // A raw WM_KEYDOWN for Tab, sent through PreProcessMessage as the message loop would
            // send it.
            var tab = Message.Create(box.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Tab, IntPtr.Zero);
            Assert.True(box.PreProcessMessage(ref tab)); // Tab moves the focus on instead of being recorded
            Assert.False(box.Focused);
            // Leaving the box resumes the global hotkeys.
            Ui.Call(box, "OnLeave", EventArgs.Empty);
            Assert.False(app.HotkeysSuspended);
            S.HotkeyFull = old;
            await Task.Yield();
        });
    }

    [Fact]
    public void ServerBox_SavesOnlyAddresses_EnterAndLeaveNormalise()
    {
        WithApp(async (app, form) =>
        {
            string was = S.ServerUrl;
            var box = Row<TextBox>(form, "Sunucu adresi");
            // A valid address is saved immediately, without its trailing slash.
            box.Text = "http://127.0.0.1:5080/";
            Assert.Equal("http://127.0.0.1:5080", SettingsStore.Load().ServerUrl);
            // Text that is not an address is not saved, so the previous address stays.
            box.Text = "abc";
            Assert.Equal("http://127.0.0.1:5080", SettingsStore.Load().ServerUrl);
            // On leave, an address without a scheme gets https and loses its trailing slash, both
            // in the box and in the saved setting.
            box.Text = "images.example.org/";
            Ui.Call(box, "OnLeave", EventArgs.Empty);
            Assert.Equal("https://images.example.org", box.Text);
            Assert.Equal("https://images.example.org", SettingsStore.Load().ServerUrl);
            // An empty box on leave falls back to the program's default server address.
            box.Text = "";
            Ui.Call(box, "OnLeave", EventArgs.Empty);
            Assert.Equal("https://imagehost.example", S.ServerUrl);
            S.ServerUrl = was;
            await Task.Yield();
        });
    }

    [Fact]
    public void StartWithWindows_CreatesAndRemovesTask_RefusalSnapsBack()
    {
        // The test reads the created task from files under HOME/.schtasks.
        string tasks = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".schtasks");
        WithApp(async (app, form) =>
        {
            var toggle = Row<ToggleSwitch>(form, "Windows açılışında başlat (yönetici)");
            toggle.Checked = true;
            // The task starts the app with --tray at the highest run level.
            Assert.Contains("--tray", File.ReadAllText(Path.Combine(tasks, "RalteVio")));
            Assert.Contains("RunLevel: HIGHEST", File.ReadAllText(Path.Combine(tasks, "RalteVio")));
            // A fresh MainForm reads the toggle's state from the existing task, not from a stored
            // setting.
            using (var again = new MainForm())                        // the page shows the real state
                Assert.True(Row<ToggleSwitch>(again, "Windows açılışında başlat (yönetici)").Checked);
            toggle.Checked = false;
            Assert.False(File.Exists(Path.Combine(tasks, "RalteVio")));

            Environment.SetEnvironmentVariable("SCHTASKS_DIR", SettingsFile + "/tasks"); // cannot be written
            try
            {
                // Task creation fails here, so the toggle snaps back to off and a toast reports
                // that the setting could not be changed.
                toggle.Checked = true;
                Assert.False(toggle.Checked);
                Assert.Equal("Ayar değiştirilemedi", Ui.Toast()?.Title);
            }
            finally { Environment.SetEnvironmentVariable("SCHTASKS_DIR", null); }
            await Task.Yield();
        });
    }

    [Fact]
    public void PrintScreenOption_WritesSnippingKey_AndRegistersWithoutBarePrintScreenWhenOff()
    {
        // Sets the region hotkey to bare PrintScreen before the app starts and registers its
        // hotkeys.
        S.HotkeyRegion = new HotkeySetting { Key = Keys.PrintScreen };
        WithApp(async (app, form) =>
        {
            var toggle = Row<ToggleSwitch>(form, "PrintScreen tuşunu RalteVio kullansın");
            // With the option off, the toast lists the hotkeys tried and starts at Ctrl +
            // PrintScreen, so bare PrintScreen was not attempted.
            toggle.Checked = false;
            // Win32 hotkeys cannot be registered here, so RalteVio names each one it tried.
            Assert.StartsWith("Ctrl + PrintScreen,", Ui.Toast()?.Text);
            // Removes the value so the next step shows that turning the option on writes it.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard")) key.DeleteValue("PrintScreenKeyForSnippingEnabled", false);
            toggle.Checked = true;
            // Turning the option on writes 0 and puts bare PrintScreen first among the hotkeys
            // tried.
            Assert.Equal(0, SnippingKey());
            Assert.StartsWith("PrintScreen, Ctrl + PrintScreen,", Ui.Toast()?.Text);
            await Task.Yield();
        });
    }

    [Fact]
    public void FirstStart_WithPrintScreenOn_TurnsOffSnippingKeyOnce()
    {
        // The snipping key is enabled before the first start.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard")) key.SetValue("PrintScreenKeyForSnippingEnabled", 1);
        Ui.Run(async () =>
        {
            (S.FirstRunDone, S.UsePrintScreen, S.CheckUpdates) = (false, true, false);
            // Constructing and exiting the app at once is enough: the first start writes 0 and
            // saves FirstRunDone.
            new TrayApp(false, false).ExitApp();
            Assert.Equal(0, SnippingKey());
            Assert.True(SettingsStore.Load().FirstRunDone);
            // After the key is set back to 1, a second start leaves it alone, because the
            // first-run step has already run.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard")) key.SetValue("PrintScreenKeyForSnippingEnabled", 1);
            new TrayApp(false, false).ExitApp();
            Assert.Equal(1, SnippingKey());
            await Task.Yield();
        });
    }

    [Fact]
    public void TrayMenu_EveryEntryDoesItsJob()
    {
        WithApp(async (app, form) =>
        {
            // OnOpening is raised as when the menu opens, before any item is looked up.
            var menu = ((NotifyIcon)Ui.Field(app, "_tray")!).ContextMenuStrip;
            Ui.Call(menu, "OnOpening", new System.ComponentModel.CancelEventArgs());
            // Items are matched by the start of their text.
            ToolStripMenuItem Item(string start) => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(start));

            // The history entry shows the hidden window again and opens it on the history page.
            form.Hide();
            Item("Yükleme geçmişi").PerformClick();
            Assert.True(form.Visible);
            Assert.Equal("history", Ui.Field(form, "_current"));
            Item("Ayarlar").PerformClick();
            Assert.Equal("settings", Ui.Field(form, "_current"));

            // An xdg-open of the test's own notes what it is asked to open.
            string bin = Path.Combine(Path.GetTempPath(), "rv-bin-" + Guid.NewGuid().ToString("N")), opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" >> \"" + opened + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"")!.WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH")!;
            // Prepending the folder makes this xdg-open the first one found on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Item("Web sitesi").PerformClick();
                // The script runs in a separate process, so the test waits for its file to appear.
                await Ui.Until(() => File.Exists(opened));
                Assert.Equal(Api.BaseUrl, File.ReadAllText(opened).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }

            // Each capture entry shows the overlay and Escape cancels it. The test waits for _busy
            // to clear before clicking the next entry.
            foreach (var entry in new[] { "Alan seç", "Tam ekran", "Pencere", "Son bölge" })
            {
                Item(entry).PerformClick();
                await Ui.Until(() => Ui.Open<CaptureOverlay>() is { Visible: true });
                Input.Key(Ui.Open<CaptureOverlay>()!, Keys.Escape);
                await Ui.Until(() => !(bool)Ui.Field(app, "_busy")!);
            }
            // The first delayed option shows its toast first and the overlay after that.
            Ui.Call(menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Gecikmeli yakalama").DropDownItems[0], "OnClick", EventArgs.Empty);
            await Ui.Until(() => Ui.Toast()?.Title == "Gecikmeli yakalama");
            await Ui.Until(() => Ui.Open<CaptureOverlay>() is { Visible: true });
            Input.Key(Ui.Open<CaptureOverlay>()!, Keys.Escape);
            await Ui.Until(() => !(bool)Ui.Field(app, "_busy")!);

            // A left click on the tray icon starts a capture as well.
            Ui.Call(Ui.Field(app, "_tray")!, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            await Ui.Until(() => Ui.Open<CaptureOverlay>() is { Visible: true });
            Input.Key(Ui.Open<CaptureOverlay>()!, Keys.Escape);
            await Ui.Until(() => !(bool)Ui.Field(app, "_busy")!);

            // Exiting through the menu disposes the main window.
            Item("Çıkış").PerformClick();
            Assert.True(form.IsDisposed);
        });
    }
}
