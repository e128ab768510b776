/*
 * Hosts a local web dashboard in a WebView2 window with a system-tray icon. Boot checks whether
 * the background service answers and, if not, launches it and polls until it does, then creates
 * the WebView2 environment, wires its handlers and navigates to the start page. Closing the window
 * normally only hides it to the tray. ExitApp and RestartApp first set the exiting flag, then ask
 * the service to shut down, wait for it and kill any leftover processes. Another caller can bring
 * the window forward by sending WM_SHOWME.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class MainForm : Form
{
    private readonly bool startInTray;
    private readonly WebView2 web = new WebView2();
    private readonly Label status = new Label();
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Set by ExitApp or RestartApp so that OnFormClosing lets the close through and repeat menu
    /// clicks return early; RestartApp clears it again if launching the new process fails.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Limits the tray balloon to the first hide in each run.
    /// </summary>
    private bool trayTipShown;

    public MainForm(bool startInTray)
    {
        this.startInTray = startInTray;
        Text = Program.AppTitle;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Size = new Size(1360, 860);
        MinimumSize = new Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 10, 26);

        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleCenter;
        status.ForeColor = Color.FromArgb(79, 195, 247);
        status.Font = new Font("Microsoft YaHei UI", 12f);
        status.Text = "正在启动服务…";
        web.Dock = DockStyle.Fill;
        // The browser stays hidden and the status label fills the form until Boot reaches
        // navigation.
        web.Visible = false;
        Controls.Add(web);
        Controls.Add(status);

        var menu = new ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, delegate { ShowMain(); });
        menu.Items.Add("刷新页面", null, delegate { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); });
        menu.Items.Add("重启 App", null, delegate { RestartApp(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, delegate { ExitApp(); });
        tray.ContextMenuStrip = menu;
        tray.Icon = Icon ?? SystemIcons.Application;
        tray.Text = Program.AppTitle;
        // The icon is visible from construction, so a form started hidden in the tray can still be
        // reached.
        tray.Visible = true;
        tray.DoubleClick += delegate { ShowMain(); };
    }

    /// <summary>
    /// Keeps the form hidden on first show when started for the tray, but still creates the window
    /// handle so WndProc can receive WM_SHOWME and Invoke-style calls work before the user opens
    /// it. Load only fires once the form is shown, so Boot starts here instead.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (startInTray && !IsHandleCreated)
        {
            CreateHandle();
            value = false;
            _ = Boot();
        }
        base.SetVisibleCore(value);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // In tray mode Boot was already started from SetVisibleCore, and Load only fires on the
        // first real show, so it is skipped here to avoid a second run.
        if (!startInTray) await Boot();
    }

    private async Task Boot()
    {
        // The liveness check runs on the thread pool so the UI thread never blocks on it.
        bool running = await Task.Run(() => Program.ServiceAlive());
        if (!running)
        {
            // Any leftover service processes are cleared before a fresh one is launched.
            await Task.Run(() => Program.KillServiceProcs());
            if (!StartService())
            {
                status.Text = "服务启动失败：未找到 gift_bridge.exe 或被拒绝提权";
                return;
            }
            bool up = false;
            // Polls every 500 ms for up to 60 tries, about 30 seconds. On timeout it only shows a
            // message and still goes on to load the WebView.
            for (int i = 0; i < 60 && !up; i++)
            {
                await Task.Delay(500);
                up = await Task.Run(() => Program.ServiceAlive());
            }
            if (!up) status.Text = "服务启动超时，请在托盘菜单选择「重启 App」";
        }
        try
        {
            var env = await Program.Env();
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Text = "缺少 Microsoft Edge WebView2 运行时，请安装后重新打开";
            if (MessageBox.Show(this, "缺少 Microsoft Edge WebView2 运行时，是否打开下载页？", Program.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            return;
        }
        Program.ApplySettings(web.CoreWebView2);
        // If a browser process fails, the page is reloaded.
        web.CoreWebView2.ProcessFailed += delegate { web.CoreWebView2.Reload(); };
        // Pins the window title to the app title whatever the page title becomes.
        web.CoreWebView2.DocumentTitleChanged += delegate { Text = Program.AppTitle; };
        web.CoreWebView2.WebMessageReceived += (sender, e) =>
        {
            Uri u;
            // Only messages from the service origin and the /dashboard path are acted on; anything
            // else is ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out u)) return;
            if (u.GetLeftPart(UriPartial.Authority) != Program.BaseUrl) return;
            if (u.AbsolutePath != "/dashboard") return;
            string msg = null;
            // A non-string message throws here; msg then stays null and matches neither command.
            try { msg = e.TryGetWebMessageAsString(); } catch { }
            if (msg == "exit") ExitApp();
            else if (msg == "restart") RestartApp();
        };
        await Program.DisableCache(web.CoreWebView2);
        string url = Program.BaseUrl + await Task.Run(() => Program.StartPath());
        // With FreshStart, adds a tick-count query value, using & if the URL already has a query,
        // so the first load differs from any cached URL.
        if (Program.FreshStart) url += (url.IndexOf("?") >= 0 ? "&" : "?") + "_=" + DateTime.UtcNow.Ticks;
        web.CoreWebView2.Navigate(url);
        status.Visible = false;
        web.Visible = true;
    }

    private bool StartService()
    {
        string exe = Path.Combine(Program.AppDir, "gift_bridge.exe");
        if (!File.Exists(exe)) return false;
        try
        {
            // Returns false if the executable is missing or the launch throws, for example when
            // elevation is declined. Shell execution is used so the Hidden window style is
            // honoured.
            Process.Start(new ProcessStartInfo(exe, "--no-open") { UseShellExecute = true, WorkingDirectory = Program.AppDir, WindowStyle = ProcessWindowStyle.Hidden });
            return true;
        }
        catch { return false; }
    }

    private async void ShowMain()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // Each time the window is shown, it navigates back to the current start path.
        if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(Program.BaseUrl + await Task.Run(() => Program.StartPath()));
    }

    protected override void WndProc(ref Message m)
    {
        // The custom show message is consumed here and not passed on to the base handler.
        if (m.Msg == Program.WM_SHOWME) { ShowMain(); return; }
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Windows shutdown and Task Manager closes always proceed; any other close without exiting
        // set is cancelled and the form is hidden instead.
        if (!exiting && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing)
        {
            e.Cancel = true;
            Hide();
            if (!trayTipShown)
            {
                trayTipShown = true;
                tray.ShowBalloonTip(3000, Program.AppTitle, "已最小化到托盘，服务仍在运行。右键托盘图标可退出。", ToolTipIcon.Info);
            }
            return;
        }
        // Hides the tray icon before the real close so it does not linger after exit.
        tray.Visible = false;
        base.OnFormClosing(e);
    }

    private async void RestartApp()
    {
        if (exiting) return;
        exiting = true;
        tray.Visible = false;
        Hide();
        await StopService();
        try
        {
            // Starts a new instance and passes it this process id after --restart-from.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--restart-from " + Process.GetCurrentProcess().Id) { UseShellExecute = true, WorkingDirectory = Program.AppDir });
        }
        catch (Exception ex)
        {
            exiting = false;
            tray.Visible = true;
            Show();
            MessageBox.Show(this, "重启失败：" + ex.Message, Program.AppTitle);
            return;
        }
        Close();
        Application.Exit();
    }

    private async Task StopService()
    {
        // Asks the service to stop by running a POST to /shutdown from inside the page, using the
        // page's token; any failure is swallowed.
        try { if (web.CoreWebView2 != null) await web.CoreWebView2.ExecuteScriptAsync("fetch('/shutdown',{method:'POST',headers:{'x-api-token':window.__API_TOKEN__||''}}).catch(function(){})"); } catch { }
        // Polls up to 20 times at 300 ms, about 6 seconds, then waits 500 ms more and kills
        // whatever service processes remain, whether or not the service stopped.
        for (int i = 0; i < 20; i++) { if (!await Task.Run(() => Program.ServiceAlive())) break; await Task.Delay(300); }
        await Task.Delay(500);
        await Task.Run(() => Program.KillServiceProcs());
    }

    private async void ExitApp()
    {
        // Follows the same shutdown path as RestartApp, without relaunching.
        if (exiting) return;
        exiting = true;
        tray.Visible = false;
        Hide();
        await StopService();
        Close();
        Application.Exit();
    }
}
