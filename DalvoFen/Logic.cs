using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace DalvoFen {
    internal enum SetupMode { Install, Uninstall }

    /// <summary>The choices made on the options page.</summary>
    internal sealed class InstallOptions {
        public string Dir { get; set; }
        public bool Desktop { get; set; }
        public bool StartMenu { get; set; }
        public bool Startup { get; set; }
        public bool PrintScreen { get; set; }
        public bool Launch { get; set; }
    }

    /// <summary>
    /// The wizard's work: installs the RalteVio that lies beside the setup, records it under the
    /// current user's Uninstall key, and undoes all of it again.
    /// </summary>
    internal static class Logic {
        /// <summary>
        /// Per-user entry in the Windows installed-apps list. Its presence alone is what
        /// InstalledVersion and InstalledDir read as "installed".
        /// </summary>
        private const string RecordKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalteVio";
        private const string AppExe = "RalteVio.exe", SetupExe = "RalteVioSetup.exe";

        /// <summary>The version this setup installs.</summary>
        public static string Version { get { return RalteVio.Program.Version; } }

        public static string DefaultDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RalteVio");
        }

        /// <summary>The recorded version, or null when RalteVio is not installed.</summary>
        public static string InstalledVersion() { return Record("DisplayVersion"); }

        /// <summary>The recorded install folder, or null when RalteVio is not installed.</summary>
        public static string InstalledDir() { return Record("InstallLocation"); }

        private static string Record(string name) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RecordKey)) return key?.GetValue(name) as string;
        }

        /// <summary>The .NET Framework version RalteVio is built for: "4.8".</summary>
        public static string RuntimeVersion() {
            // The app assembly must carry a TargetFrameworkAttribute, or tf is null and the next
            // line throws.
            TargetFrameworkAttribute tf = (TargetFrameworkAttribute)Attribute.GetCustomAttribute(typeof(RalteVio.Program).Assembly, typeof(TargetFrameworkAttribute));
            // ".NETFramework,Version=v4.8" parses to Version 4.8, which prints as "4.8".
            return new FrameworkName(tf.FrameworkName).Version.ToString();
        }

        /// <summary>
        /// .NET Framework 4.8 or later is there (release 528040 and up); Mono, which runs this very
        /// program, runs RalteVio as well.
        /// </summary>
        public static bool RuntimeInstalled() {
            if (Native.IsMono) return true;
            // A missing key, a missing Release value, or one not stored as a DWORD all count as
            // not installed.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return key?.GetValue("Release") is int release && release >= 528040;
        }

        /// <summary>
        /// A throw stops the remaining steps. The uninstall record is written last, so an install
        /// that fails part-way leaves any earlier record as it was.
        /// </summary>
        public static void Install(InstallOptions o, Action<double, string> report) {
            report(0.0, "Çalışan RalteVio kapatılıyor…");
            // A running app would hold its exe open while it is being overwritten.
            StopApp();

            // Every file beside the setup is the app's, except the setup's own files.
            string from = Path.GetDirectoryName(typeof(Logic).Assembly.Location);
            // Only top-level files are taken; subfolders beside the setup are not copied.
            string[] files = Directory.GetFiles(from);
            Directory.CreateDirectory(o.Dir);
            for (int i = 0; i < files.Length; i++) {
                string name = Path.GetFileName(files[i]);
                // Copying reports from 0.05 up to 0.55. With 10 files, the last reports 0.05 + 0.5
                // * 9 / 10 = 0.5. With no files the loop never divides.
                report(0.05 + 0.5 * i / files.Length, "Kopyalanıyor: " + name);
                // RalteVioSetup.* is skipped here; only the exe and its .config are copied later.
                // Existing files are overwritten, so a reinstall replaces them.
                if (!name.StartsWith("RalteVioSetup.", StringComparison.OrdinalIgnoreCase)) File.Copy(files[i], Path.Combine(o.Dir, name), true);
            }
            string exe = Path.Combine(o.Dir, AppExe);

            report(0.6, "Kısayollar oluşturuluyor…");
            if (o.Desktop) WriteShortcut(DesktopShortcut(), exe);
            if (o.StartMenu) WriteShortcut(MenuShortcut(), exe);

            report(0.7, "Başlangıç görevi ayarlanıyor…");
            if (o.Startup) {
                if (!StartupManager.Enable(exe)) throw new Exception("Başlangıç görevi oluşturulamadı: Görev Zamanlayıcı isteği reddetti.");
            } else if (StartupManager.IsEnabled()) StartupManager.Disable();

            report(0.8, "PrintScreen ayarı uygulanıyor…");
            SettingsStore.Current.UsePrintScreen = o.PrintScreen;
            SettingsStore.Save();
            if (o.PrintScreen) PrintScreenHelper.DisableWindowsSnippingKey();

            report(0.85, "Kaldırma programı kopyalanıyor…");
            foreach (string name in new[] { SetupExe, SetupExe + ".config" }) File.Copy(Path.Combine(from, name), Path.Combine(o.Dir, name), true);

            report(0.9, "Kurulum kaydediliyor…");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RecordKey)) {
                key.SetValue("DisplayName", "RalteVio");
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", "Lanletia");
                key.SetValue("InstallLocation", o.Dir);
                key.SetValue("DisplayIcon", exe);
                // Both paths are quoted so a folder with spaces stays one argument:
                // "<dir>\RalteVioSetup.exe" /uninstall "<dir>".
                key.SetValue("UninstallString", "\"" + Path.Combine(o.Dir, SetupExe) + "\" /uninstall \"" + o.Dir + "\"");
                // These DWORD 1 values hide Change and Repair for this entry, so only uninstall is
                // offered.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            report(1.0, "Kurulum tamamlandı");
        }

        public static void Uninstall(string dir, bool removeData, Action<double, string> report) {
            // A given folder wins over the recorded one. With neither, the throw comes before
            // anything is touched.
            dir = dir ?? InstalledDir();
            if (dir == null) throw new Exception("RalteVio'un kurulu olduğu klasör bulunamadı.");

            report(0.0, "Çalışan RalteVio kapatılıyor…");
            StopApp();
            report(0.2, "Başlangıç görevi kaldırılıyor…");
            StartupManager.Disable();
            report(0.35, "Kısayollar siliniyor…");
            // Both shortcuts are removed whether or not this install made them; a missing one is
            // skipped.
            foreach (string link in new[] { DesktopShortcut(), MenuShortcut() }) if (File.Exists(link)) File.Delete(link);
            report(0.5, "Dosyalar siliniyor…");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            report(0.8, "Kurulum kaydı siliniyor…");
            // false: a missing record is no error.
            Registry.CurrentUser.DeleteSubKeyTree(RecordKey, false);
            if (removeData) {
                report(0.9, "Ayarlar ve geçmiş siliniyor…");
                if (Directory.Exists(RalteVio.Program.DataDir)) Directory.Delete(RalteVio.Program.DataDir, true);
            }
            report(1.0, "Kaldırma tamamlandı");
        }

        /// <summary>Starts the installed RalteVio; a failure is ignored.</summary>
        public static void Launch(string dir) {
            // Dispose frees only the Process handle; the started app keeps running.
            try { Process.Start(new ProcessStartInfo(Path.Combine(dir, AppExe)) { UseShellExecute = false, WorkingDirectory = dir })?.Dispose(); } catch { }
        }

        /// <summary>Asks a running RalteVio to exit, then waits up to 5 s until nobody listens.</summary>
        private static void StopApp() {
            // False means no instance answered, so there is nothing to wait for.
            if (!IpcWindow.Send("exit")) return;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 5000 && IpcWindow.Send("")) Thread.Sleep(250);
        }

        private static string DesktopShortcut() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalteVio.url");
        }

        private static string MenuShortcut() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "RalteVio.url");
        }

        /// <summary>A plain-text internet shortcut to the exe: it needs no COM.</summary>
        private static void WriteShortcut(string path, string exe) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }
    }
}
