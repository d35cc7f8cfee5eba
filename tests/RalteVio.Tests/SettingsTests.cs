/*
 * Checks that settings.json in Program.DataDir loads to defaults when it is missing, broken or
 * empty, and that a save followed by a load keeps values and hotkeys. Tests that write the file
 * back up its text and put it back, or delete it if there was none. It also covers hotkey text and
 * flags, lookup in the Expiry table, and how ToastForm obeys the notification switch.
 */
using System.IO;

namespace RalteVio.Tests;

public class SettingsTests
{
    private static readonly string FilePath = Path.Combine(Program.DataDir, "settings.json");

    /// <summary>
    /// Writes content as the settings file (null deletes it), loads it, and always restores the
    /// previous file in the finally, so a failure here leaves no changed file behind.
    /// </summary>
    private static AppSettings LoadFrom(string? content)
    {
        string? saved = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        try
        {
            Directory.CreateDirectory(Program.DataDir);
            if (content == null) File.Delete(FilePath); else File.WriteAllText(FilePath, content);
            return SettingsStore.Load();
        }
        finally
        {
            if (saved != null) File.WriteAllText(FilePath, saved); else File.Delete(FilePath);
        }
    }

    [Fact]
    public void MissingOrBrokenFile_GivesDefaults()
    {
        // null stands for no file, then malformed JSON, then an empty file; each must load to
        // defaults.
        foreach (var content in new[] { null, "{ not json", "" })
        {
            var s = LoadFrom(content);
            Assert.Equal("https://imagehost.example", s.ServerUrl);
            Assert.Equal(Keys.PrintScreen, s.HotkeyRegion.Key);
            Assert.True(s.ShowNotifications);
        }
    }

    [Fact]
    public void Save_ThenLoad_KeepsValuesAndHotkeys()
    {
        string? saved = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        var s = SettingsStore.Current;
        // Keeps the current values so the finally can restore them on the shared Current object.
        var (url, quick, hk) = (s.ServerUrl, s.QuickSave, s.HotkeyFull);
        try
        {
            s.ServerUrl = "http://127.0.0.1:9";
            s.QuickSave = !quick;
            s.HotkeyFull = new HotkeySetting { Key = Keys.F9, Ctrl = true, Win = true };
            SettingsStore.Save();
            var back = SettingsStore.Load();
            Assert.Equal("http://127.0.0.1:9", back.ServerUrl);
            Assert.Equal(!quick, back.QuickSave);
            // The text puts the modifiers in a fixed order, Ctrl before Win, whatever order they
            // were set in.
            Assert.Equal("Ctrl + Win + F9", back.HotkeyFull.ToString());
            // IsEmpty is computed and must not be written to the file.
            Assert.DoesNotContain("IsEmpty", File.ReadAllText(FilePath));
        }
        finally
        {
            (s.ServerUrl, s.QuickSave, s.HotkeyFull) = (url, quick, hk);
            if (saved != null) File.WriteAllText(FilePath, saved); else File.Delete(FilePath);
        }
    }

    [Fact]
    public void Hotkey_TextAndRegisterHotKeyFlags()
    {
        var h = new HotkeySetting { Key = Keys.D5, Ctrl = true, Shift = true, Alt = true, Win = true };
        Assert.Equal("Ctrl + Shift + Alt + Win + 5", h.ToString());
        // Flags follow the Win32 RegisterHotKey modifiers (Alt 1, Ctrl 2, Shift 4, Win 8), so all
        // four give 15 and Ctrl alone gives 2.
        Assert.Equal(1u | 2u | 4u | 8u, h.Modifiers);
        Assert.Equal(2u, new HotkeySetting { Key = Keys.A, Ctrl = true }.Modifiers);
        Assert.Equal("PrintScreen", new HotkeySetting { Key = Keys.PrintScreen }.ToString());
        Assert.Equal("Alt", new HotkeySetting { Alt = true }.ModifierText());
        // Modifiers without a key count as empty, and a default setting prints as "".
        Assert.True(new HotkeySetting { Ctrl = true }.IsEmpty);
        Assert.Equal("", new HotkeySetting().ToString());

        // Clone returns an independent copy: changing it leaves h unchanged.
        var clone = h.Clone();
        clone.Ctrl = false;
        Assert.True(h.Ctrl);
    }

    [Fact]
    public void Expiry_IndexOfKnownAndUnknownValues()
    {
        // Unknown values fall back to index 0, the same as "never".
        Assert.Equal("burn", Expiry.Options[Expiry.IndexOf("burn")].Value);
        Assert.Equal(0, Expiry.IndexOf("never"));
        Assert.Equal(0, Expiry.IndexOf("no-such-expiry"));
        Assert.Equal("1 gün", Expiry.Options[Expiry.IndexOf("1d")].ToString());
    }

    [Fact]
    public void Toast_HiddenWhenNotificationsOff_ErrorsStillShow()
    {
        Ui.Run(async () =>
        {
            var s = SettingsStore.Current;
            bool was = s.ShowNotifications;
            try
            {
                // Closes any toast left from earlier so IsShowing starts false.
                ToastForm.CloseCurrent();
                s.ShowNotifications = false;
                // With notifications off, non-error kinds return null and show nothing, while an
                // Error toast is still created.
                Assert.Null(ToastForm.Notify(ToastKind.Success, "Kaydedildi", "a.png"));
                Assert.False(ToastForm.IsShowing);
                var error = ToastForm.Notify(ToastKind.Error, "Yüklenemedi", "x");
                Assert.NotNull(error);
                await Ui.Until(() => ToastForm.IsShowing);

                s.ShowNotifications = true;
                bool ran = false;
                // A new toast replaces the one on screen; clicking its first control runs the
                // action and closes the toast.
                var info = ToastForm.Notify(ToastKind.Info, "Bilgi", "metin", null, 1, ("Aç", () => ran = true));
                Assert.True(error!.IsDisposed); // one toast at a time
                Ui.Call(info!.Controls[0], "OnClick", EventArgs.Empty);
                Assert.True(ran);
                Assert.True(info.IsDisposed);   // an action closes its toast
                ToastForm.Notify(ToastKind.Info, "Bilgi", "metin", null, 1);
                // The last toast has no action and is expected to close on its own within 5
                // seconds.
                await Ui.Until(() => !ToastForm.IsShowing, 5000); // closes itself after its time
            }
            finally { s.ShowNotifications = was; }
        });
    }
}
