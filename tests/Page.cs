/*
 * Runs a Windows Forms message loop on one background STA thread and lets tests act as the page.
 * OnUi posts an async test body to that thread and closes any MainForm left open. Window opens a
 * form and waits for its page, and Call and Get reach the app through the form's WebView2 core.
 * Until polls every wait, and Dir, Picture and Serve supply temporary folders, small images and a
 * slow local HTTP server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvevo;

/// <summary>
/// The tests' side of the program: one STA thread runs every window, as Main's message loop
/// does, and the WebView2 stand-in lets a test act as the page.
/// </summary>
static class Page
{
    static readonly Control Loop = StartLoop();

    /// <summary>
    /// Reading ready.Task.Result blocks the static initializer until the thread has created the
    /// control, so BeginInvoke on Loop always has a window handle to post to.
    /// </summary>
    static Control StartLoop()
    {
        var ready = new TaskCompletionSource<Control>();
        var t = new Thread(() =>
        {
            // Installing this context before Application.Run makes awaits inside posted work
            // resume on this same thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var c = new Control();
            c.CreateControl();
            ready.SetResult(c);
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return ready.Task.Result;
    }

    /// <summary>Runs f on the windows' thread, closing every window it left open.</summary>
    public static Task<T> OnUi<T>(Func<Task<T>> f)
    {
        // Continuations run asynchronously, so the test awaiting this task does not continue
        // inline on the window thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Loop.BeginInvoke((MethodInvoker)(async () =>
        {
            try { done.SetResult(await f()); }
            catch (Exception e) { done.SetException(e); }
            finally { foreach (var w in MainForm.All.ToList()) w.Close(); }
        }));
        return done.Task;
    }

    public static Task OnUi(Func<Task> f) => OnUi(async () => { await f(); return 0; });

    /// <summary>
    /// Checks ok before each 20 ms wait and throws once the deadline passes, so the default 30 s
    /// allows about 1500 checks.
    /// </summary>
    public static async Task Until(Func<bool> ok, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !ok(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("waited " + seconds + " s");
    }

    /// <summary>A shown window whose page has started.</summary>
    public static async Task<MainForm> Window(Job job)
    {
        var f = new MainForm(job);
        f.Show();
        await Until(() => Core(f)?.Source.EndsWith("index.html") == true);
        return f;
    }

    /// <summary>
    /// Expects the form's first control to be the WebView2; otherwise the cast throws, and the core
    /// may still be null, which Window allows for with ?.
    /// </summary>
    public static CoreWebView2 Core(MainForm f) => ((WebView2)f.Controls[0]).CoreWebView2;

    static int ids;

    /// <summary>Posts {id, name, args} as the page does and waits for the answer's result.</summary>
    public static async Task<JsonNode> Call(MainForm f, string name, JsonObject args = null)
    {
        var id = ++ids;
        // The count is read before posting, so answers already in the list are skipped; each poll
        // reparses the newer messages and matches on id.
        var posted = Core(f).PostedToPage;
        int from = posted.Count;
        Core(f).PostFromPage(new JsonObject { ["id"] = id, ["name"] = name, ["args"] = args }.ToJsonString());
        JsonNode answer = null;
        await Until(() => (answer = posted.Skip(from).Select(m => JsonNode.Parse(m)).FirstOrDefault(m => m["id"]?.GetValue<int>() == id)) != null);
        return answer["result"];
    }

    public static (int status, byte[] body, string headers) Get(MainForm f, string path)
    {
        var r = Core(f).RequestFromPage("https://jalvevo.valnovik" + path);
        using var o = new MemoryStream();
        // A response without Content gives an empty body.
        r.Content?.CopyTo(o);
        return (r.StatusCode, o.ToArray(), r.HeadersText);
    }

    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "jalvevo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Picture(string dir, string name, System.Drawing.Imaging.ImageFormat format)
    {
        using var b = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(b)) g.Clear(Color.Teal);
        var path = Path.Combine(dir, name);
        b.Save(path, format);
        return path;
    }

    /// <summary>A server on 127.0.0.1 that sends body to every GET, a slice at a time.</summary>
    public static HttpListener Serve(byte[] body, int sliceDelayMs)
    {
        // Binding to port 0 makes the system choose a free port, which is released and then handed
        // to HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        Task.Run(async () =>
        {
            while (l.IsListening)
            {
                var c = await l.GetContextAsync();
                // An error on one request, such as a client leaving early, is swallowed, so the
                // loop goes on to the next request.
                try
                {
                    c.Response.ContentLength64 = body.Length;
                    // Writes 16384 bytes at a time and waits after each write, so 40000 bytes go
                    // out as 16384, 16384 and 7232 bytes with three delays.
                    for (int i = 0; i < body.Length; i += 16384)
                    {
                        await c.Response.OutputStream.WriteAsync(body, i, Math.Min(16384, body.Length - i));
                        await Task.Delay(sliceDelayMs);
                    }
                    c.Response.Close();
                }
                catch (Exception) { }
            }
        });
        return l;
    }
}
