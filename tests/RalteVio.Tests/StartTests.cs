using System.Diagnostics;
using System.IO;
using System.Threading;
using RalteVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteVio.Tests;

public class StartTests
{
    /// <summary>Whether a 1000×660 window named RalteVio (the main window) is on screen, as xdotool sees it.</summary>
    private static bool MainShown()
    {
        var psi = new ProcessStartInfo("xdotool", "search --onlyvisible --name ^RalteVio$ getwindowgeometry %@")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Contains("Geometry: 1000x660");
    }

    [Fact]
    public void TrayStart_SecondStartShowsMainWindow_ExitEndsIt()
    {
        // RalteVio as a user starts it, in its own process, with the same data folder as this one.
        string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location)!,
            "../../../../../RalteVio/bin/Debug/net48/RalteVio.exe"));
        using var app = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --tray") { UseShellExecute = false })!;
        try
        {
            // Started when its pipe answers (an empty request asks for nothing).
            Assert.True(SpinWait.SpinUntil(() => IpcWindow.Send(""), 30000), "RalteVio did not start");
            Thread.Sleep(1000);
            Assert.False(MainShown());

            // A second start hands "show" to the running one and returns at once.
            Program.Main(new string[0]);
            Assert.True(SpinWait.SpinUntil(MainShown, 10000), "the main window did not open");

            Program.Main(new[] { "--exit" });
            Assert.True(app.WaitForExit(10000), "--exit did not end RalteVio");
            Assert.True(File.Exists(Path.Combine(Program.DataDir, "settings.json")));
            Assert.Contains("basladi", File.ReadAllText(Path.Combine(Program.DataDir, "log.txt")));
        }
        finally { if (!app.HasExited) app.Kill(); }
    }
}
