using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace RalteVio;

/// <summary>
/// Opens links, folders and files with what the system has for them: Windows' shell, elsewhere
/// xdg-open, the desktop's own opener.
/// </summary>
internal static class Shell
{
    public static void OpenUrl(string url) => Open(url);

    public static void OpenFolder(string path)
    {
        try { Directory.CreateDirectory(path); } catch { }
        Open(path);
    }

    /// <summary>Shows a saved file selected in Explorer; elsewhere opens its folder.</summary>
    public static void SelectFile(string path)
    {
        if (Native.IsWindows) Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\""));
        else OpenFolder(Path.GetDirectoryName(path) is { Length: > 0 } dir ? dir : ".");
    }

    private static void Open(string target) => Start(Native.IsWindows
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });

    private static void Start(ProcessStartInfo psi)
    {
        try { Process.Start(psi)?.Dispose(); }
        catch (Exception ex) { Program.Log("Acilamadi: " + psi.FileName + " " + psi.Arguments + ": " + ex.Message); }
    }
}

/// <summary>The clipboard, retried a few times because another program may hold it open.</summary>
internal static class ClipboardHelper
{
    /// <summary>The clipboard gets its own copy: Mono serves the image only when it is asked for,
    /// after the caller has freed its bitmap.</summary>
    public static bool SetImage(Bitmap bmp)
    {
        var copy = ImageUtil.Clone(bmp);
        return Try(() => Clipboard.SetImage(copy));
    }

    public static bool SetText(string text) => !string.IsNullOrEmpty(text) && Try(() => Clipboard.SetText(text));

    private static bool Try(Action set)
    {
        for (int i = 0; i < 5; i++)
        {
            try { set(); return true; }
            catch (ExternalException) { Thread.Sleep(60); }
        }
        return false;
    }
}

/// <summary>Windows' own use of the Print Screen key.</summary>
internal static class PrintScreenHelper
{
    /// <summary>Print Screen no longer opens the Windows snipping tool, so RalteVio can claim it.</summary>
    public static void DisableWindowsSnippingKey()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard");
            key.SetValue("PrintScreenKeyForSnippingEnabled", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Program.Log("Ekran alintisi tusu kapatilamadi: " + ex.Message); }
    }
}

/// <summary>
/// Start with Windows: a logon task with highest privileges, so RalteVio starts elevated without a
/// UAC prompt, made through schtasks.
/// </summary>
internal static class StartupManager
{
    private const string TaskName = "RalteVio";

    public static bool IsEnabled() => Schtasks($"/Query /TN \"{TaskName}\"");

    /// <summary>Starts exePath (this RalteVio by default) with --tray at logon.</summary>
    public static bool Enable(string? exePath = null) =>
        Schtasks($"/Create /TN \"{TaskName}\" /TR \"\\\"{exePath ?? Application.ExecutablePath}\\\" --tray\" /SC ONLOGON /RL HIGHEST /F");

    public static bool Disable() => Schtasks($"/Delete /TN \"{TaskName}\" /F");

    /// <summary>True when schtasks ran and succeeded.</summary>
    private static bool Schtasks(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Program.Log("schtasks calistirilamadi: " + ex.Message);
            return false;
        }
    }
}
