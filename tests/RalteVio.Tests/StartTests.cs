using System.IO;
using System.Linq;
using System.Threading;
using RalteVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteVio.Tests;

public class StartTests
{
    private static bool MainShown() => Application.OpenForms.OfType<MainForm>().Any(f => f.Visible);

    [Fact]
    public void TrayStart_SecondStartShowsMainWindow_ExitEndsIt()
    {
        var app = Ui.Start(() => Program.Main(new[] { "--tray" }));
        Assert.True(SpinWait.SpinUntil(() => TrayApp.Instance != null, 20000), "RalteVio did not start");
        Thread.Sleep(1000);
        Assert.False(MainShown());

        // A second start hands "show" to the running one and returns at once.
        Program.Main(new string[0]);
        Assert.True(SpinWait.SpinUntil(MainShown, 10000), "the main window did not open");

        Program.Main(new[] { "--exit" });
        Assert.True(app.Wait(10000), "--exit did not end RalteVio");
        Assert.True(File.Exists(Path.Combine(Program.DataDir, "settings.json")));
        Assert.Contains("basladi", File.ReadAllText(Path.Combine(Program.DataDir, "log.txt")));
    }
}
