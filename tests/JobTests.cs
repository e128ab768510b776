using System.Diagnostics;
using Xunit;

// 端口 19200 只有一个：测试依次运行（xunit.runner.json）
public class JobTests
{
    [Fact]
    public void StartShowsLicencePageOfTheService()
    {
        Process service = Service.Start();
        try
        {
            using (var shell = new Shell(false))
            {
                // The title becomes "授权" only once Navigate has fetched the page and parsed its
                // title, so this waits for the whole load.
                Assert.True(shell.WaitFor(f => Shell.Web(f).CoreWebView2 != null && Shell.Web(f).CoreWebView2.DocumentTitle == "授权"));
                shell.Do(f => { Assert.False(Shell.Status(f).Visible); Assert.True(Shell.Web(f).Visible); });
            }
        }
        finally { Service.Stop(service); }
    }

    [Fact]
    public void StartWithoutServiceExeSaysStartFailed()
    {
        // No service is started here, so the form has to report this exact status text.
        using (var shell = new Shell(false))
            Assert.True(shell.WaitFor(f => Shell.Status(f).Text == "服务启动失败：未找到 gift_bridge.exe 或被拒绝提权"));
    }

    [Fact]
    public void TrayStartStaysHiddenAndStillLoadsTheStartPage()
    {
        Process service = Service.Start();
        try
        {
            using (var shell = new Shell(true))
            {
                Assert.True(shell.WaitFor(f => Shell.Web(f).CoreWebView2 != null && Shell.Web(f).CoreWebView2.DocumentTitle == "授权"));
                // In tray mode the form stays hidden, but its window handle must still exist and
                // the tray icon must be shown.
                shell.Do(f => { Assert.False(f.Visible); Assert.True(f.IsHandleCreated); Assert.True(Shell.Tray(f).Visible); });
            }
        }
        finally { Service.Stop(service); }
    }

    [Fact]
    public void ClosingHidesToTrayAndTrayMenuShowsAgain()
    {
        using (var shell = new Shell(false))
        {
            Assert.True(shell.WaitFor(f => f.Visible));
            shell.Do(f => f.Close());
            // Close must only hide the form: the form has to stay undisposed, or the tray menu
            // click below would act on a dead form.
            Assert.True(shell.WaitFor(f => !f.Visible && !f.IsDisposed));
            shell.Do(f => Shell.Tray(f).ContextMenuStrip.Items[0].PerformClick());  // 显示主窗口
            Assert.True(shell.WaitFor(f => f.Visible));
        }
    }

    [Fact]
    public void ExitStopsTheService()
    {
        Process service = Service.Start();
        try
        {
            using (var shell = new Shell(false))
            {
                Assert.True(shell.WaitFor(f => Shell.Web(f).Visible));
                shell.Do(f => Shell.Call(f, "ExitApp"));
                // ExitApp disposes the form, and the wait allows 30 seconds for that instead of
                // the default 45.
                Assert.True(shell.WaitFor(f => f.IsDisposed, 30));
            }
            // After exit, no gift_bridge process may remain, including the one this test started,
            // and the service must no longer answer.
            Assert.Empty(Process.GetProcessesByName("gift_bridge"));
            Assert.False(Program.ServiceAlive());
        }
        finally { Service.Stop(service); }
    }

    [Fact]
    public void ServiceRules()
    {
        // This check relies on every earlier test having stopped its service in finally.
        Assert.False(Program.ServiceAlive());
        Assert.Equal("/license", Program.StartPath());
        Process service = Service.Start();
        try
        {
            Assert.True(Program.ServiceAlive());
            Program.KillServiceProcs();
            Assert.Empty(Process.GetProcessesByName("gift_bridge"));
            Assert.False(Program.ServiceAlive());
        }
        finally { Service.Stop(service); }
    }
}
