using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RalteVio;

/// <summary>
/// Win32 calls (user32, dwmapi, shcore). Where Windows is not there (Mono on Linux) the libraries
/// are absent, so every call gives its failure value instead: false, null, scale 1, nothing done.
/// </summary>
internal static class Native
{
    internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>Mono's Windows Forms runs the program; its quirks are worked around where this is asked.</summary>
    internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>The one place that decides: the Win32 call on Windows, the failure value elsewhere.</summary>
    internal static T Call<T>(Func<T> win32, T failure) => IsWindows ? win32() : failure;

    public static bool SetForegroundWindow(IntPtr hWnd) => Call(() => User32SetForegroundWindow(hWnd), false);

    public static bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk) => Call(() => User32RegisterHotKey(hWnd, id, modifiers, vk), false);

    public static bool UnregisterHotKey(IntPtr hWnd, int id) => Call(() => User32UnregisterHotKey(hWnd, id), false);

    /// <summary>Dark title bar through DWM; dialogs get the small rounded corners.</summary>
    public static void StyleWindow(IntPtr hWnd, bool dialog) => Call(() =>
    {
        int dark = 1, corner = dialog ? 3 : 2; // DWMWCP_ROUNDSMALL : DWMWCP_ROUND
        DwmSetWindowAttribute(hWnd, 20, ref dark, sizeof(int));   // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hWnd, 33, ref corner, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
        return true;
    }, false);

    /// <summary>Either Windows key held down (KeyEventArgs has no Win modifier).</summary>
    public static bool IsWinKeyDown() => Call(() => (GetAsyncKeyState(0x5B) & 0x8000) != 0 || (GetAsyncKeyState(0x5C) & 0x8000) != 0, false);

    /// <summary>The scale factor of the monitor at a screen point: 1 at 96 DPI, 1.5 at 144 DPI.</summary>
    public static float ScaleAt(Point p) => Call(() =>
    {
        var mon = MonitorFromPoint(p, 2); // MONITOR_DEFAULTTONEAREST
        return GetDpiForMonitor(mon, 0, out uint dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96f : 1f;
    }, 1f);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool User32SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    private static extern bool User32RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool User32UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);
}

/// <summary>
/// The screen's DPI as Windows Forms reports it, for the controls that read Control.DeviceDpi:
/// Mono's Control has no such member, and this one is imported in its place.
/// </summary>
internal static class Dpi
{
    private static int _dpi;

    public static int DeviceDpi
    {
        get
        {
            if (_dpi == 0)
            {
                try { using var g = Graphics.FromHwnd(IntPtr.Zero); _dpi = (int)Math.Round(g.DpiX); }
                catch { _dpi = 96; }
            }
            return _dpi;
        }
    }
}
