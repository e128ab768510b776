// 替身：Microsoft.Web.WebView2（Windows 上的 WebView2 浏览器控件），只在非 Windows 构建里编译。
// 不是浏览器：Navigate 用 HTTP 取回页面，把内容以文本显示在控件里，标题取自 <title>；
// 不运行脚本，也不会触发只有脚本或浏览器进程才会引起的事件。
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // CreateAsync in this stub ignores every argument and always succeeds, whereas
            // WebView2 throws WebView2RuntimeNotFoundException when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; }
        public string TryGetWebMessageAsString() { return null; }
    }

    public class CoreWebView2
    {
        private readonly TextBox view;
        private string source;

        internal CoreWebView2(TextBox view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

#pragma warning disable 67 // 只有脚本或浏览器进程会触发
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<EventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<object> DocumentTitleChanged;

        public async void Navigate(string uri)
        {
            source = uri;
            string body;
            try { body = await Task.Run(() => Fetch(uri)); }
            catch (Exception ex) { body = ex.Message; }
            if (source != uri) return;  // 期间又导航到别处
            view.Text = body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            Match t = Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : uri;
            DocumentTitleChanged?.Invoke(this, null);
        }

        public void Reload()
        {
            if (source != null) Navigate(source);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Every script gives the fixed JSON "null" here, while WebView2 returns the script's
            // result serialized as JSON.
            return Task.FromResult("null");
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Task.FromResult("{}");
        }

        private static string Fetch(string uri)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Proxy = null;
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    return sr.ReadToEnd();
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public WebView2() { Controls.Add(view); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the returned task is already complete, whereas WebView2
        /// creates CoreWebView2 asynchronously, so CoreWebView2 is non-null as soon as this
        /// returns.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(view);
            return Task.CompletedTask;
        }
    }
}
