/*
 * Hosts the shared web app in a WebView2 control, one per window, and answers its requests
 * natively. Serve answers every request under Host with one of four things: the job's picture, the
 * last pasted picture, model status or model files, or a file from the web folder beside the
 * program. Messages the page posts go through Answer to Call, which picks a handler by name, and
 * the result goes back carrying the message's id. All keeps the open windows in order. ComeForward
 * lets a later launch open a handed-over file in a new window here.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jalvevo;

/// <summary>
/// One window: the shared web app in a WebView2, and the native side of every call it makes.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// Every URL the page loads begins with this. The filter set in StartPage sends all of them to
    /// Serve, and the paste call builds its picture URL from it too.
    /// </summary>
    const string Host = "https://jalvevo.valnovik/";

    /// <summary>
    /// Open windows in the order they were made: the constructor appends and OnFormClosed removes.
    /// The tests read All[1] as the window a handover opened.
    /// </summary>
    public static readonly List<MainForm> All = [];
    /// <summary>
    /// Raised at the end of the constructor, after All.Add, so a handler already finds the window
    /// listed, before its page has loaded.
    /// </summary>
    public static event Action<MainForm> WindowOpened;
    public static string SelfTestDir;
    /// <summary>
    /// Shown by the first window that becomes visible, then dropped; SelfTestDir, when set, makes
    /// the first completed navigation run SelfTest.
    /// </summary>
    public static string StartNote;
    /// <summary>
    /// Static, so only one self-test runs across all windows and all navigations.
    /// </summary>
    static bool selfTestStarted;
    /// <summary>
    /// One lock for every window, so lines appended from the UI thread and from background work
    /// never interleave.
    /// </summary>
    static readonly object LogLock = new();
    // The PNG this app put on the clipboard last, so that paste can tell it is still ours.
    static byte[] copied;

    /// <summary>
    /// Null for a window opened without a picture; the title and the "job" call both check for
    /// that.
    /// </summary>
    public readonly Job Job;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The bytes the last paste call read, which Serve hands out at /paste/image until the next
    /// paste replaces them.
    /// </summary>
    byte[] pasted;

    public MainForm(Job job)
    {
        Job = job;
        // A job named a.png gives the title "a.png - " followed by the product's display name.
        Text = job is null ? Program.Product.Display : job.Name + " - " + Program.Product.Display;
        ClientSize = new Size(1280, 800);
        Controls.Add(web);
        Load += async (_, _) => await StartPage();
        Shown += (_, _) =>
        {
            // The note is cleared before the modal box opens, so another window shown while the
            // box is up does not show it a second time.
            if (StartNote is not { } note) return;
            StartNote = null;
            MessageBox.Show(this, note, Program.Product.Display);
        };
        All.Add(this);
        WindowOpened?.Invoke(this);
    }

    // A closing window leaves All before the FormClosed handlers count what is left.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        All.Remove(this);
        base.OnFormClosed(e);
    }

    async Task StartPage()
    {
        try
        {
            // A null browser folder uses the installed runtime; the profile lives under
            // LocalDataDir beside the log.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Paths.LocalDataDir, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            // The page learns it runs in the Windows shell before any of its own scripts do.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.KR_WINDOWS = true;");
            // With the trailing wildcard, every request under Host raises WebResourceRequested,
            // and the response Serve gives replaces any load over the network.
            core.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => e.Response = Serve(e.Request.Uri);
            core.WebMessageReceived += async (_, e) => await Answer(e.WebMessageAsJson);
            core.NavigationCompleted += async (_, _) =>
            {
                // NavigationCompleted fires for each navigation of each window. The flag is set
                // before the await, so a completion that comes while the test runs does not start
                // it again.
                if (SelfTestDir is null || selfTestStarted) return;
                selfTestStarted = true;
                try { await SelfTest.Run(this, web); }
                catch (Exception x)
                {
                    Log("selftest: stopped by " + x.Message);
                    // The exit code is at least 1, so a stopped run never reads as passing. For
                    // example, 3 failures so far give 4, and it is capped at 100.
                    Environment.Exit(Math.Min(SelfTest.Fails + 1, 100));
                }
            };
            // Navigation comes last, so the filters and handlers are attached before the first
            // request and before the first completion.
            core.Navigate(Host + "index.html");
        }
        catch (Exception x) { Log("the page could not start: " + x.Message); }
    }

    /// <summary>Appends a timestamped line to JALVEVO.log; a log that cannot be written is skipped.</summary>
    public static void Log(string s)
    {
        try
        {
            lock (LogLock)
            {
                // Created on each call, so a log written before anything else has made the folder
                // still lands.
                Directory.CreateDirectory(Program.Paths.LocalDataDir);
                // Each line is the local time to the second, a space, and then the text; the log
                // test checks that ending.
                File.AppendAllText(Path.Combine(Program.Paths.LocalDataDir, "JALVEVO.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    /// <summary>A later launch asked for this window; it may have handed over a file to open.</summary>
    public static void ComeForward(Form f)
    {
        // A minimized window is restored to normal before it is activated.
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.Activate();
        string path;
        try
        {
            // A later launch writes the path of the file it was given into HandOver. The file is
            // deleted once read, so the next request to come forward opens nothing twice. Any file
            // error is logged and nothing opens.
            if (!File.Exists(Program.HandOver)) return;
            path = File.ReadAllText(Program.HandOver).Trim();
            File.Delete(Program.HandOver);
        }
        catch (Exception x) { Log("handover: " + x.Message); return; }
        // A readable picture opens in a new window; only a warning is shown, over this window.
        if (Open(path, null) is { } warning) MessageBox.Show(f, warning, Program.Product.Display);
    }

    // A picture opens in a window of its own; the answer is JobFromFile's warning, or null.
    static string Open(string path, JsonNode then)
    {
        var (job, warning) = Img.JobFromFile(path);
        if (job is null) return warning;
        // DeepClone detaches the node from the message's args, since a JsonNode can have only one
        // parent.
        job.Then = then?.DeepClone();
        new MainForm(job).Show();
        return null;
    }

    // The page posts {id, name, args}; the answer goes back as {id, result}.
    async Task Answer(string json)
    {
        // The id stays null when the JSON does not parse, and the refusal still goes back,
        // carrying that null id.
        JsonNode id = null, result;
        try
        {
            var m = JsonNode.Parse(json);
            id = m?["id"]?.DeepClone();
            // A missing name becomes "" and falls through to the refusal in Call; missing args
            // become an empty object.
            result = await Call(m?["name"]?.GetValue<string>() ?? "", m?["args"] as JsonObject ?? []);
        }
        catch (Exception x) { result = Refusal(x.Message); }
        // The answer is posted after the catch, so a call that threw gets its answer too.
        Post(new JsonObject { ["id"] = id, ["result"] = result });
    }

    void Post(JsonObject o) => web.CoreWebView2.PostWebMessageAsJson(o.ToJsonString());

    static JsonObject Ok() => new() { ["ok"] = true };
    static JsonObject Refusal(string msg) => new() { ["ok"] = false, ["msg"] = msg };

    /// <summary>
    /// Picks the handler by name. Handlers return ok objects, refusals or the callee's own JSON.
    /// Exceptions are left to Answer.
    /// </summary>
    async Task<JsonNode> Call(string name, JsonObject a)
    {
        switch (name)
        {
            case "job":
                // A window without a job answers {ok:false} with no message.
                return Job?.Web() ?? new JsonObject { ["ok"] = false };
            case "open":
            {
                var path = a["path"]?.GetValue<string>();
                if (path is null)
                {
                    // If Img.Pictures held ".png" and ".jpg", the filter would read
                    // "Pictures|*.png;*.jpg".
                    using var d = new OpenFileDialog { Filter = "Pictures|" + string.Join(";", Img.Pictures.Select(x => "*" + x)) };
                    // A cancelled dialog gives ok false with no msg, which is not the same as a
                    // refusal.
                    if (d.ShowDialog(this) != DialogResult.OK) return new JsonObject { ["ok"] = false };
                    path = d.FileName;
                }
                // Paths from the page pass through Img.Native; the tests send them in Img.Slash
                // form.
                return Open(Img.Native(path), a["then"]) is { } warning ? Refusal(warning) : Ok();
            }
            case "recent":
                return Recent.Web();
            case "recent.clear":
                Recent.Clear();
                return Ok();
            case "licence":
                // Whatever Licence.Handle returns goes back unwrapped: a bool for save and open,
                // the stored object for load.
                return await Licence.Handle(a);
            case "models.download":
            {
                var key = a["key"]?.GetValue<string>() ?? "";
                // Progress goes out as separate event messages with no id while the call is still
                // pending. If Download throws, as on cancel, Answer turns that into a refusal; the
                // tests see "stopped".
                await Models.Download(key, p => Post(new JsonObject { ["event"] = "models.progress", ["key"] = key, ["progress"] = p }));
                return Ok();
            }
            case "models.cancel":
                Models.Cancel();
                return Ok();
            case "copy":
            {
                var png = Convert.FromBase64String(a["png"]?.GetValue<string>() ?? "");
                // Decoding here makes bad input throw before the clipboard is touched. Bad base64
                // fails one line earlier.
                using var bmp = new Bitmap(new MemoryStream(png));
                var data = new DataObject();
                data.SetData("PNG", new MemoryStream(png));
                // A copy, because the using statement disposes bmp when the block ends. The raw
                // "PNG" bytes are kept alongside for programs that read that format.
                data.SetImage(new Bitmap(bmp));
                // Passing true keeps the data on the clipboard after the program exits.
                Clipboard.SetDataObject(data, true);
                copied = png;
                return Ok();
            }
            case "paste":
            {
                // The "PNG" format gives the exact bytes back, so the comparison with copied can
                // match. Any other image is re-encoded below, so its bytes differ and fromUs is
                // false.
                pasted = Clipboard.GetData("PNG") is MemoryStream s ? s.ToArray() : null;
                if (pasted is null && Clipboard.GetImage() is { } image)
                {
                    using var o = new MemoryStream();
                    image.Save(o, System.Drawing.Imaging.ImageFormat.Png);
                    pasted = o.ToArray();
                }
                if (pasted is null) return Refusal("The clipboard holds no picture.");
                // The tick count gives each paste its own URL; Serve looks only at the path and
                // ignores the query.
                return new JsonObject
                {
                    ["ok"] = true, ["fromUs"] = copied is not null && pasted.SequenceEqual(copied),
                    ["url"] = $"{Host}paste/image?t={Environment.TickCount64}",
                };
            }
            case "file.write":
            {
                // A missing dir or name becomes "". An existing file is refused unless replace is
                // exactly true, so an absent replace counts as false.
                var to = Path.Combine(Img.Native(a["dir"]?.GetValue<string>() ?? ""), a["name"]?.GetValue<string>() ?? "");
                if (File.Exists(to) && a["replace"]?.GetValue<bool>() != true)
                    return Refusal(Path.GetFileName(to) + " is already there.");
                File.WriteAllBytes(to, Convert.FromBase64String(a["data"]?.GetValue<string>() ?? ""));
                return Ok();
            }
            case "fonts":
                return Fonts.Web();
        }
        // Every name not handled above ends here.
        return Refusal($"This part ({name}) is in the Mac edition of JALVEVO for now.");
    }

    // Everything under the app's host: the job's picture, the model packs and the web app.
    CoreWebView2WebResourceResponse Serve(string uri)
    {
        // AbsolutePath leaves out the query, so "/paste/image?t=123" still matches; percent
        // escapes remain and are undone further down.
        var path = new Uri(uri).AbsolutePath;
        // A new stream for each request, so the picture can be loaded any number of times.
        if (path == "/job/image" && Job is not null) return Response(new MemoryStream(Job.Image), Job.Mime);
        if (path == "/paste/image" && pasted is not null) return Response(new MemoryStream(pasted), "image/png");
        if (path is "/api/gen/status" or "/api/lama/status")
        {
            var status = path == "/api/gen/status" ? Models.GenStatus() : Models.LamaStatus();
            return Response(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(status.ToJsonString())), "application/json");
        }
        string file;
        // Model paths go to Models.FileFor; a null from it becomes a 404.
        if (path.StartsWith("/model/", StringComparison.Ordinal) || path.StartsWith("/fs/", StringComparison.Ordinal) || path.StartsWith("/pack/", StringComparison.Ordinal))
            file = Models.FileFor(path);
        else
        {
            var webDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
            // GetFullPath resolves "..", so "/../x.txt" ends up outside webDir and fails the check
            // below. The separator added to webDir also keeps a sibling folder such as "web2" from
            // passing the prefix test.
            file = Path.GetFullPath(Path.Combine(webDir, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(webDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) file = null;
        }
        return file is null ? NotFound() : Response(File.OpenRead(file), Mime(file));
    }

    CoreWebView2WebResourceResponse Response(Stream content, string mime)
        => web.CoreWebView2.Environment.CreateWebResourceResponse(content, 200, "OK", "Content-Type: " + mime);

    CoreWebView2WebResourceResponse NotFound() => web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");

    /// <summary>
    /// The extension is lowercased first, so ".WASM" maps to application/wasm; anything unlisted is
    /// sent as octet-stream.
    /// </summary>
    static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html", ".js" or ".mjs" => "text/javascript", ".css" => "text/css", ".json" => "application/json",
        ".svg" => "image/svg+xml", ".png" => "image/png", ".wasm" => "application/wasm", _ => "application/octet-stream",
    };
}
