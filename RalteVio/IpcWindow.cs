using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalteVio;

/// <summary>
/// The hidden window that receives global hotkeys (WM_HOTKEY), and the named pipe on which a second
/// RalteVio hands its request ("show", "capture" or "exit") to the running one.
/// </summary>
internal sealed class IpcWindow : NativeWindow, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private readonly SynchronizationContext _ui;
    private readonly CancellationTokenSource _stop = new();

    public event Action<int>? Hotkey;
    public event Action? ShowRequested;
    public event Action? ExitRequested;
    public event Action? CaptureRequested;

    public IpcWindow()
    {
        CreateHandle(new CreateParams { Caption = "RalteVio IPC" });
        // Requests arrive on a pool thread and are raised on the UI thread that made this window.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Task.Run(Listen);
    }

    /// <summary>One pipe per data folder, so each user (and each test run) has its own RalteVio.</summary>
    private static string PipeName
    {
        get
        {
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Program.DataDir.ToLowerInvariant()));
            return "RalteVio-" + BitConverter.ToString(hash, 0, 6).Replace("-", "");
        }
    }

    /// <summary>Hands a request to the running RalteVio; false when none is listening.</summary>
    public static bool Send(string request)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(1000);
            var bytes = Encoding.UTF8.GetBytes(request + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch { return false; }
    }

    private async Task Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                string? request = (await reader.ReadLineAsync())?.Trim();
                _ui.Post(_ => Raise(request), null);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Program.Log("IPC hatasi: " + ex.Message);
                await Task.Delay(500);
            }
        }
    }

    private void Raise(string? request)
    {
        switch (request)
        {
            case "show": ShowRequested?.Invoke(); break;
            case "capture": CaptureRequested?.Invoke(); break;
            case "exit": ExitRequested?.Invoke(); break;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) Hotkey?.Invoke(m.WParam.ToInt32());
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Mono's NativeWindow.DestroyHandle takes every window for a control's and throws; there
        // the handle is let go and its window ends with the process.
        try { DestroyHandle(); }
        catch (InvalidCastException) { ReleaseHandle(); }
    }
}
