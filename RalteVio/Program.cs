using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace RalteVio;

internal static class Program
{
    /// <summary>The app's version, as System.Version parses it; the update check compares it.</summary>
    public static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);

    /// <summary>settings.json, history.json, thumbs/ and log.txt live here.</summary>
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalteVio");

    private static readonly object LogLock = new();
    private static Icon? _icon;

    /// <summary>The app icon, drawn as the logo is: there is no .ico file.</summary>
    public static Icon AppIcon => _icon ??= DrawIcon();

    public static bool IsElevated { get; } = CheckElevated();

    /// <summary>Running from a Store package, which Windows installs under a WindowsApps folder.</summary>
    public static bool IsPackaged => Application.StartupPath.Split('\\', '/').Contains("WindowsApps", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// --tray starts in the tray only, --capture starts a region capture at once, --exit asks a
    /// running RalteVio to quit; no argument opens the main window.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        string? request = args.Contains("--exit") ? "exit" : args.Contains("--capture") ? "capture" : args.Contains("--tray") ? null : "show";
        // One RalteVio at a time: a second start hands its request to the running one and ends.
        if (IpcWindow.Send(request ?? "")) return;
        if (request == "exit") return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        History.Load();
        Log("RalteVio " + Version + " basladi");
        Application.Run(new TrayApp(request == "show", request == "capture"));
    }

    /// <summary>Appends a dated line to DataDir/log.txt; a failed write is ignored.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    private static Icon DrawIcon()
    {
        using var logo = new LogoView { Size = new Size(64, 64) };
        using var bmp = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
        logo.DrawToBitmap(bmp, new Rectangle(0, 0, 64, 64));
        return Icon.FromHandle(bmp.GetHicon());
    }

    private static bool CheckElevated()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }
}
