/*
 * Runs the installer Logic against a fresh home folder and checks what Install writes: program
 * files, .url shortcuts, the startup task, settings, the PrintScreen registry value and the
 * install record. Uninstall must remove all of these and keep the data folder unless asked to
 * remove it. The last test starts RalteVio in-process and expects Install to make it exit. Each
 * test that installs also uninstalls, so the record from one test does not carry into the next.
 */
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RalteVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvoFen.Tests;

// Runs with HOME pointing at a fresh folder (see the README), so the registry file, the Desktop
// and the data folder are fresh; stubs/ on PATH gives schtasks.
public class SetupTests
{
    // dotnet test runs RalteVio.Tests at the same time under the same HOME. A config folder of its
    // own (Mono reads XDG_CONFIG_HOME) gives this process its own RalteVio data folder and pipe, and
    // a task folder of its own keeps the two apart in the schtasks stand-in.
    static SetupTests()
    {
        string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".setup-tests");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(own, "config"));
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(own, "tasks"));
    }

    private static string Desktop => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalteVio.url");
    private static string Menu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "RalteVio.url");
    private static string Settings => Path.Combine(RalteVio.Program.DataDir, "settings.json");

    /// <summary>
    /// Each test installs into its own new folder; format "N" gives 32 hex digits without dashes.
    /// </summary>
    private static string NewDir() => Path.Combine(Path.GetTempPath(), "RalteVio-" + Guid.NewGuid().ToString("N"));

    private static void Install(InstallOptions o) => Logic.Install(o, (p, s) => { });

    [Fact]
    public void Install_CopiesApp_WritesShortcutsTaskSettingsAndRecord()
    {
        string dir = NewDir();
        double last = -1;
        // The progress callback keeps only the last value; it must end at 1.0.
        Logic.Install(new InstallOptions { Dir = dir, Desktop = true, StartMenu = true, Startup = true, PrintScreen = true }, (p, s) => last = p);

        Assert.Equal(1.0, last);
        Assert.True(File.Exists(Path.Combine(dir, "RalteVio.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "RalteVioSetup.exe")));
        Assert.Contains("URL=" + new Uri(Path.Combine(dir, "RalteVio.exe")).AbsoluteUri, File.ReadAllText(Desktop));
        Assert.StartsWith("[InternetShortcut]", File.ReadAllText(Menu));
        Assert.True(StartupManager.IsEnabled());
        Assert.Contains("\"UsePrintScreen\": true", File.ReadAllText(Settings));
        // When PrintScreen is chosen, the system's own PrintScreen snipping is switched off (value
        // 0).
        using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard"))
            Assert.Equal(0, key.GetValue("PrintScreenKeyForSnippingEnabled"));
        Assert.Equal(Logic.Version, Logic.InstalledVersion());
        Assert.Equal(dir, Logic.InstalledDir());
        Logic.Uninstall(dir, false, (p, s) => { });
    }

    [Fact]
    public void Uninstall_RemovesEverything_KeepsDataFolder()
    {
        string dir = NewDir();
        Install(new InstallOptions { Dir = dir, Desktop = true, StartMenu = true, Startup = true, PrintScreen = false });
        Assert.Contains("\"UsePrintScreen\": false", File.ReadAllText(Settings));

        // Given null instead of the folder, Uninstall still removes dir, the folder named in the
        // install record.
        Logic.Uninstall(null, false, (p, s) => { });

        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(Desktop));
        Assert.False(File.Exists(Menu));
        Assert.False(StartupManager.IsEnabled());
        Assert.Null(Logic.InstalledVersion());
        Assert.Null(Logic.InstalledDir());
        // Without removeData, settings.json survives the uninstall.
        Assert.True(File.Exists(Settings));
    }

    [Fact]
    public void Uninstall_WithRemoveData_RemovesDataFolder()
    {
        string dir = NewDir();
        Install(new InstallOptions { Dir = dir });
        Logic.Uninstall(dir, true, (p, s) => { });
        Assert.False(Directory.Exists(dir));
        Assert.False(Directory.Exists(RalteVio.Program.DataDir));
    }

    [Fact]
    public void Install_AsksRunningRalteVioToExit()
    {
        // Main runs on an STA thread in this process, the apartment WinForms UI needs; Join below
        // returns only once Main itself returns.
        var app = new Thread(() => RalteVio.Program.Main(new[] { "--tray" }));
        app.SetApartmentState(ApartmentState.STA);
        app.Start();
        // TrayApp.Instance set means the tray app has started; the extra second lets it finish
        // starting before Install runs.
        Assert.True(SpinWait.SpinUntil(() => TrayApp.Instance != null, 20000), "RalteVio did not start");
        Thread.Sleep(1000);

        string dir = NewDir();
        Install(new InstallOptions { Dir = dir });
        Assert.True(app.Join(10000), "Install did not end the running RalteVio");
        Logic.Uninstall(dir, false, (p, s) => { });
    }
}
