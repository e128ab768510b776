using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

static class Program
{
    public const string AppTitle = "玉麟君特效助手";
    public const string BaseUrl = "http://127.0.0.1:19200";
    /// <summary>
    /// The message is registered by name, so any process registering the same string gets the same
    /// id, which lets a second instance signal the first.
    /// </summary>
    public static readonly int WM_SHOWME = RegisterWindowMessage("EVTEMEX_GIFT_BRIDGE_APP_SHOW");

    /// <summary>
    /// Set whenever --restart-from appears, even if no pid follows it.
    /// </summary>
    public static bool FreshStart;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int RegisterWindowMessage(string message);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [STAThread]
    static void Main(string[] args)
    {
        FreshStart = Array.IndexOf(args, "--restart-from") >= 0;
        // 自重启：等旧实例整体退出+释放互斥体，再像首启一样初始化（解决点确认后什么都不发生）
        int ri = Array.IndexOf(args, "--restart-from");
        // Runs only when a parsable pid follows the flag. The 45 s wait lets the old instance
        // release the mutex; without it the check below would just signal the old instance and
        // exit. A pid that no longer exists throws ArgumentException and startup continues.
        if (ri >= 0 && ri + 1 < args.Length && int.TryParse(args[ri + 1], out int rpid))
        {
            try
            {
                using (Process p = Process.GetProcessById(rpid))
                {
                    if (!p.WaitForExit(45000)) return; // 旧的没退出，放弃本次启动
                }
            }
            catch (ArgumentException) { /* 已不存在 */ }
        }

        bool created;
        using (Mutex m = new Mutex(true, "Local\\evtemex_gift_bridge_app", out created))
        {
            if (!created)
            {
                // 已有实例在跑：唤出它（隐藏时），并退出本实例——避免反复双击堆进程
                PostMessage((IntPtr)0xFFFF, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool tray = Array.IndexOf(args, "--tray") >= 0;
            Application.Run(new MainForm(tray));
            m.ReleaseMutex();
        }
    }

    // 主程序与 tray 同目录，服务就在这里
    public static string AppDir
    {
        get { return Path.GetDirectoryName(Application.ExecutablePath); }
    }

    public static bool ServiceAlive()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api");
            req.Timeout = 1500;
            req.Proxy = null;
            // Any error, a timeout over 1.5 s, or a body without the quoted "gift_bridge" key
            // counts as not alive. The cleared proxy sends loopback requests directly.
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd().Contains("\"gift_bridge\"");
        }
        catch { return false; }
    }

    // 本程序会启动的服务进程
    static readonly string[] ServiceProcs = { "gift_bridge", "live_info" };

    // 是否有任意本程序会启动的进程在跑
    static bool AnyServiceProc()
    {
        foreach (string name in ServiceProcs)
        {
            Process[] ps = Process.GetProcessesByName(name);
            bool any = ps.Length > 0;
            foreach (Process p in ps) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    // 彻底杀掉残留进程（服务），避免反复点启动叠出副本
    public static void KillServiceProcs()
    {
        // Skips this process's own id in case it matches a service name.
        int me = Process.GetCurrentProcess().Id;
        foreach (string name in ServiceProcs)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try { if (p.Id != me) p.Kill(); } catch { }
                p.Dispose();
            }
        }
        // 等进程退出后复查
        for (int w = 0; w < 10 && AnyServiceProc(); w++) Thread.Sleep(200);
        // After up to 10 checks 200 ms apart (about 2 s), any survivors go to an elevated
        // taskkill, which triggers a UAC prompt. /T also ends their child processes.
        if (!AnyServiceProc()) return;
        // 仍在：以管理员权限用 taskkill 强制结束
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", "/F /T /IM gift_bridge.exe /IM live_info.exe");
            psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process ps = Process.Start(psi)) if (ps != null) ps.WaitForExit(8000);
        }
        catch { /* 用户拒绝授权则保持原状态 */ }
        // Waits a final 3 s at most and returns without reporting whether processes remain.
        for (int w = 0; w < 15 && AnyServiceProc(); w++) Thread.Sleep(200);
    }

    // 启动时查授权状态决定首屏（未激活->/license 授权页，已激活->控制台）
    public static string StartPath()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/license/status");
            req.Timeout = 4000;
            req.Proxy = null;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string body = sr.ReadToEnd();
                // A plain substring match: any body containing "/dashboard" in quotes opens the
                // console. Everything else, including errors, falls back to the license page.
                if (body.Contains("\"/dashboard\"")) return "/dashboard";
            }
        }
        catch { }
        return "/license";  // 默认授权页（服务未起或未激活）
    }

    static CoreWebView2Environment _env;

    // WebView2 共享环境（缓存目录稳定）；只创建一次
    public static async Task<CoreWebView2Environment> Env()
    {
        // Cached after the first creation, so later callers share one environment.
        if (_env != null) return _env;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "evtemex", "gift_bridge_app");
        Directory.CreateDirectory(dir);
        CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions(
            "--autoplay-policy=no-user-gesture-required");
        // A null browser folder uses the installed WebView2 runtime. The user data folder keeps
        // cookies and storage between runs.
        _env = await CoreWebView2Environment.CreateAsync(null, dir, opts);
        return _env;
    }

    // 关缓存（电脑端页面不走磁盘缓存）
    public static async Task DisableCache(CoreWebView2 core)
    {
        // Uses the DevTools Protocol. Failures are ignored, so the page still loads with caching
        // on.
        try { await core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}"); }
        catch { }
    }

    // 关浏览器快捷键、状态栏、开发者工具；新窗口走 Popup
    public static void ApplySettings(CoreWebView2 core)
    {
        CoreWebView2Settings s = core.Settings;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = false;
        core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;  // 吃掉 window.open，改用自己的弹窗打开
            // Each window.open request gets its own PopupForm on the requested URI.
            new PopupForm(e.Uri).Show();
        };
    }
}
