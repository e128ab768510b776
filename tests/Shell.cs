using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

// MainForm 放在测试共用的一个 STA 界面线程上：Mono 的 WindowsFormsSynchronizationContext 只认第一个界面线程。
// 消息循环被 Application.Exit 结束后在同一线程上重新开始，像 Program.Main 那样显示窗体。
internal sealed class Shell : IDisposable
{
    private static readonly Control ui = StartUiThread();
    private MainForm form;

    private static Control StartUiThread()
    {
        Control marshal = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Creating the handle here ties the marshalling control to this thread, so ui.Invoke
            // always runs on it, and ready is set only after that.
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            while (true)
            {
                // Application.Run 结束时把界面线程的同步上下文换成普通的，await 之后就会落到线程池上：重新开始前装回
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // When Application.Exit ends the loop, the while starts a new one on the same
                // thread, so later tests still have a running message loop.
                Application.Run();
            }
        });
        // As a background thread, the endless loop does not keep the test process alive.
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal;
    }

    public Shell(bool startInTray)
    {
        ui.Invoke((Action)delegate { form = new MainForm(startInTray); form.Show(); });
    }

    public void Do(Action<MainForm> action)
    {
        Exception error = null;
        // The exception is caught on the UI thread and rethrown on the calling thread, so a failed
        // assert fails the test.
        ui.Invoke((Action)delegate { try { action(form); } catch (Exception ex) { error = ex; } });
        if (error != null) throw error;
    }

    // 在界面线程上反复检查，直到成立
    public bool WaitFor(Func<MainForm, bool> condition, int seconds = 45)
    {
        // The condition is checked every 100 ms. For example, with the default of 45 seconds that
        // is about 450 checks before the method gives up and returns false.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
        {
            bool met = false;
            Do(f => met = condition(f));
            if (met) return true;
        }
        return false;
    }

    /// <summary>
    /// These casts depend on MainForm adding the WebView2 first and the status Label second.
    /// </summary>
    public static WebView2 Web(MainForm f) { return (WebView2)f.Controls[0]; }
    public static Label Status(MainForm f) { return (Label)f.Controls[1]; }

    public static NotifyIcon Tray(MainForm f)
    {
        // The tray icon is a private field, read by reflection under the name "tray".
        return (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    public static void Call(MainForm f, string method)
    {
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
    }

    public void Dispose()
    {
        // The tray icon is hidden before the form is disposed, so no icon is left behind between
        // tests.
        Do(f => { Tray(f).Visible = false; f.Dispose(); });
    }
}

// stubs/ 里的服务替身，构建时放在测试输出目录
internal static class Service
{
    public static Process Start()
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(Service).Assembly.Location), "gift_bridge.exe");
        Process p = Process.Start(exe, "--no-open");
        // The loop polls up to 50 times, 100 ms apart, about 5 seconds in all. It returns the
        // process even if the service never answered.
        for (int i = 0; i < 50 && !Program.ServiceAlive(); i++) Thread.Sleep(100);
        return p;
    }

    public static void Stop(Process p)
    {
        // Kill is skipped for a process that has already exited. The wait then gives it up to 5
        // seconds to end before the handle is released.
        if (!p.HasExited) p.Kill();
        p.WaitForExit(5000);
        p.Dispose();
    }
}
