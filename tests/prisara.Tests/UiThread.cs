using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs test code that touches forms on one STA thread with a message loop, as the program's own
/// UI thread does. Mono's WinForms crashes when forms are made and shown on xunit's many threads.
/// </summary>
static class UiThread
{
    static readonly Control host = Start();

    static Control Start()
    {
        Control created = null;
        ManualResetEvent ready = new ManualResetEvent(false);
        Thread thread = new Thread(() =>
        {
            created = new Control();
            created.CreateControl();
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        return created;
    }

    public static void Run(Action action)
    {
        Exception error = null;
        host.Invoke(new MethodInvoker(() => { try { action(); } catch (Exception ex) { error = ex; } }));
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
}
