// Stand-in for the WebView2 control (Microsoft.Web.WebView2), a browser engine that does not
// run under Mono: the real package's names and signatures for the members that MainForm and
// SelfTest call. It shows no page and runs no script. The members marked "the page's part" are
// not of the real API: they let a caller act as the page would, sending messages, reading what
// the native side posts back and requesting URLs.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
            => CoreWebView2 ??= new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync());
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0 }
    public enum CoreWebView2CapturePreviewImageFormat { Png = 0 }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString => "none (stand-in, no browser engine)";

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null) => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
            => new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeadersText = Headers };
    }

    public class CoreWebView2
    {
        readonly Control owner;
        readonly List<string> filters = [];
        internal CoreWebView2(Control owner, CoreWebView2Environment environment) { this.owner = owner; Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task<string> ExecuteScriptAsync(string javaScript)
            => throw new NotSupportedException("the WebView2 stand-in runs no script");

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
            => throw new NotSupportedException("the WebView2 stand-in shows no page");

        /// <summary>Kept in DocumentScripts; nothing runs them.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentScripts.Add(javaScript);
            return Task.FromResult("script" + DocumentScripts.Count);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => filters.Add(uri);

        public void Navigate(string uri)
        {
            Source = uri;
            owner.BeginInvoke((MethodInvoker)(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedToPage.Add(webMessageAsJson);

        // The page's part.
        public readonly List<string> DocumentScripts = [];
        public readonly List<string> PostedToPage = [];

        public void PostFromPage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });

        /// <summary>The response the native side gives, or null where no filter takes the URL.</summary>
        public CoreWebView2WebResourceResponse RequestFromPage(string uri)
        {
            if (!filters.Any(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal) : uri == f)) return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, e);
            return e.Response;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        // The page's part: the headers as CreateWebResourceResponse took them.
        public string HeadersText { get; internal set; }
    }
}
