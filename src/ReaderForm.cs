/*
 * Hosts a WebView2 browser that loads a page from a virtual origin and answers that origin's
 * requests inside the process. Paths under /api/ go through an HttpClient whose handler is a
 * CloudApiTransport over the CloudWorkflowApi. /index.html is read from the page folder beside the
 * executable, and any other path gets an empty 404. The Load handler creates the browser
 * environment and registers the filter and handler before navigating. The first close is cancelled
 * so api.Stop can finish before the window really closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>The reader's main window: the local page in WebView2, its API answered in process.</summary>
internal sealed class ReaderForm : Form {
  private const string Origin = "https://reader.local";
  private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
  private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
  private readonly CloudWorkflowApi api;
  private readonly HttpClient pageApi;
  /// <summary>
  /// Set on the first close attempt, so the Close call made after api.Stop passes straight through
  /// instead of starting Stop again.
  /// </summary>
  private bool stopped;

  public ReaderForm(string machine, string pub, string path) {
    AutoScaleMode = AutoScaleMode.None;
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Microsoft YaHei UI", 10F);
    BackColor = Color.FromArgb(246, 249, 247);
    ClientSize = new Size(980, 720);
    Text = "香菇头 · 读取器";
    try {
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    } catch {}
    // Each cloud call first renews the sign-in when it is due, then uses the admitted identity.
    Func<CancellationToken, Task<CloudCoreIdentity>> fresh = async token => {
      await CloudLogin.EnsureFresh(CloudLogin.CoreIdentity().Grant, machine, pub, path, token);
      return CloudLogin.CoreIdentity();
    };
    // CloudLogin.CoreIdentity is passed as a delegate, not as its current value, so the client can
    // ask for the identity later; fresh is the variant that renews the sign-in first.
    api = new CloudWorkflowApi(root, new CloudWorkflowClient(CloudLogin.CoreIdentity, pub, null, fresh), null, new ReaderPortDrivers(root));
    pageApi = new HttpClient(new CloudApiTransport(api));
    Controls.Add(view);
    Load += async delegate {
      // The user data folder sits under local application data, so the browser profile is kept
      // between runs apart from the executable.
      var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValraVik", "Reader", "WebView2"));
      await view.EnsureCoreWebView2Async(environment);
      // Registered before Navigate below, so the first request, for index.html, is already
      // intercepted by Answer.
      view.CoreWebView2.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
      view.CoreWebView2.WebResourceRequested += Answer;
      view.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        // Only the exact string "relief" opens the relief window; any other message is ignored.
        if (e.TryGetWebMessageAsString() == "relief") ActivationForm.OpenRelief(this);
      };
      view.CoreWebView2.Navigate(Origin + "/index.html");
    };
    // The window stays until the running read is cancelled and its cloud session closed.
    FormClosing += async delegate(object sender, FormClosingEventArgs e) {
      if (stopped) return;
      // Cancelling keeps the form open while Stop is awaited; without it the window would close
      // before Stop completes.
      e.Cancel = true;
      stopped = true;
      await api.Stop();
      Close();
    };
  }

  /// <summary>
  /// The deferral makes WebView2 wait for e.Response across the awaits, and the finally releases it
  /// even when a step throws. For example, GET /api/x takes its status and body from the API with a
  /// JSON type, /index.html gives 200 with the file, and /other gives 404 with an empty HTML body.
  /// </summary>
  private async void Answer(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
    var deferral = e.GetDeferral();
    try {
      var uri = new Uri(e.Request.Uri);
      int status = 404;
      string type = "text/html; charset=utf-8";
      Stream body = new MemoryStream();
      if (uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)) {
        var request = new HttpRequestMessage(new HttpMethod(e.Request.Method), uri);
        if (e.Request.Content != null) request.Content = new StreamContent(e.Request.Content);
        using (var response = await pageApi.SendAsync(request)) {
          status = (int)response.StatusCode;
          // The body is copied into memory so the response can be disposed here, before WebView2
          // reads the stream.
          body = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
        }
        type = "application/json; charset=utf-8";
      } else if (uri.AbsolutePath == "/index.html") {
        status = 200;
        body = File.OpenRead(Path.Combine(root, "page", "index.html"));
      }
      // Any status other than 200, including other 2xx codes from the API, gets the reason phrase
      // "Error".
      e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(body, status, status == 200 ? "OK" : "Error", "Content-Type: " + type);
    } finally {
      deferral.Complete();
    }
  }
}
