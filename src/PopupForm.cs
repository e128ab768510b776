/// <summary>
/// Hosts a WebView2 browser filling the window and opens the URL given at construction. OnLoad
/// initializes the browser with Program's environment, settings and cache handling, then mirrors
/// the page title into the window title. Any startup error is shown in a message box and closes the
/// window.
/// </summary>
internal class PopupForm : System.Windows.Forms.Form
{
  private readonly string url;
  private readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new Microsoft.Web.WebView2.WinForms.WebView2();
  public PopupForm(string url)
  {
    this.url = url;
    Text = "星河君特效助手";
    // If extraction throws, the form keeps its default icon.
    try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
    Size = new System.Drawing.Size(1100, 760);
    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
    web.Dock = System.Windows.Forms.DockStyle.Fill;
    Controls.Add(web);
  }
  protected override async void OnLoad(System.EventArgs e)
  {
    base.OnLoad(e);
    try
    {
      // CoreWebView2 is null until this completes, so the following steps must come after it.
      await web.EnsureCoreWebView2Async(await Program.Env());
      Program.ApplySettings(web.CoreWebView2);
      await Program.DisableCache(web.CoreWebView2);
      // Subscribing before Navigate catches the first page's title.
      web.CoreWebView2.DocumentTitleChanged += (_, __) => Text = web.CoreWebView2.DocumentTitle;
      web.CoreWebView2.Navigate(url);
    }
    catch (System.Exception ex)
    {
      System.Windows.Forms.MessageBox.Show(this, ex.Message, "星河君特效助手");
      Close();
    }
  }
}
