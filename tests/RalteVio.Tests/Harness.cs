using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace RalteVio.Tests;

/// <summary>
/// Runs test bodies on one STA thread with a Windows Forms message loop, as the app runs. Mono's
/// Windows Forms hangs when a second UI thread's loop ends, so every test shares this one.
/// </summary>
internal static class Ui
{
    private static Control? _invoker;

    private static Control Invoker()
    {
        if (_invoker != null) return _invoker;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _invoker = new Control();
            _invoker.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return _invoker!;
    }

    public static void Run(Func<Task> body, int timeoutMs = 90000)
    {
        Exception? error = null;
        var done = new ManualResetEventSlim();
        Invoker().BeginInvoke(new Action(async () =>
        {
            try { await body(); }
            catch (Exception e) { error = e; }
            finally
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            }
        }));
        if (!done.Wait(timeoutMs)) throw new TimeoutException("the UI test did not finish");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met");
            await Task.Delay(40);
        }
    }

    /// <summary>Runs a job with a running TrayApp, as Program.Main starts it, and exits the app after.</summary>
    public static async Task WithApp(bool showMain, Func<TrayApp, Task> job)
    {
        var app = new TrayApp(showMain, false);
        try { await job(app); }
        finally { app.ExitApp(); }
    }

    public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault(f => !f.IsDisposed);

    /// <summary>The title and text of the toast on screen, or null.</summary>
    public static (string Title, string Text)? Toast()
    {
        var t = typeof(ToastForm).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        return t == null ? null : ((string)Field(t, "_title")!, (string)Field(t, "_text")!);
    }

    public static object? Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    public static object? Call(object o, string name, params object[] args) =>
        o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
}

/// <summary>Drives a control as the mouse and keyboard would, through its own handlers.</summary>
internal static class Input
{
    public static void Drag(Control c, Point from, Point to)
    {
        Ui.Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        Ui.Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (from.X + to.X) / 2, (from.Y + to.Y) / 2, 0));
        Ui.Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
        Ui.Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
    }

    public static void Click(Control c, Point p, MouseButtons button = MouseButtons.Left)
    {
        Ui.Call(c, "OnMouseDown", new MouseEventArgs(button, 1, p.X, p.Y, 0));
        Ui.Call(c, "OnMouseUp", new MouseEventArgs(button, 1, p.X, p.Y, 0));
    }

    public static void Key(Control c, Keys keys) => Ui.Call(c, "OnKeyDown", new KeyEventArgs(keys));

    public static void Wheel(Control c, int delta) => Ui.Call(c, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, delta));
}

/// <summary>A drawn picture shown over the whole screen, so a capture grabs known pixels.</summary>
internal sealed class DrawnScreen : Form
{
    public static readonly Color Left = Color.FromArgb(220, 30, 40), Right = Color.FromArgb(30, 160, 60);

    public DrawnScreen()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Bounds = Screen.PrimaryScreen.Bounds;
        BackColor = Right;
        Controls.Add(new Panel { BackColor = Left, Bounds = new Rectangle(0, 0, Width / 2, Height) });
    }

    /// <summary>A bitmap of the same picture, standing for the screen.</summary>
    public static Bitmap Picture(int w = 800, int h = 600)
    {
        var b = new Bitmap(w, h);
        using var g = Graphics.FromImage(b);
        g.Clear(Right);
        using var br = new SolidBrush(Left);
        g.FillRectangle(br, 0, 0, w / 2, h);
        return b;
    }
}
