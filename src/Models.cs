using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalvevo;

// The downloadable model packs - catalog, existence checks, downloads.
// A pack is usable only when everything in it is present at its exact final size
// (plus the setup model.json that says how to run it); a half-downloaded pack is
// not installed. Downloads write into a per-pack folder and resume with a Range
// header, and the setup model.json is written only when the last file has landed.
static class Models
{
    // the packs this build downloads and serves
    public static readonly string[] PageRun = ["lama", "select", "cutdepth", "cuthr"];
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        // No overall timeout, since one large file can take longer than any fixed limit; Cancel is
        // what stops it.
        Timeout = Timeout.InfiniteTimeSpan,
    };
    static CancellationTokenSource? _cts;
    public static bool Running;

    // the picture-erasing model, used by the upscaler - its own file in the models
    // folder, as it always was
    public const long LamaBytes = 208044816;
    public static string Dir => Path.Combine(Program.Paths.LocalDataDir, "models");
    public static string LamaFile => Path.Combine(Dir, "lama_fp32.onnx");

    record FileItem(string Name, string? Url, long Bytes, string Sha);
    record Pack(string Key, string Dir, List<FileItem> Files, HashSet<string> Bundled);
    static Dictionary<string, Pack>? _packs;
    /// <summary>
    /// Loaded once on first use; the catalog is built into the app and never changes while it runs.
    /// </summary>
    static Dictionary<string, Pack> Packs => _packs ??= LoadCatalog();

    // the bundled catalog, so the catalog file stays the one list of sizes and
    // checksums for every pack
    static Dictionary<string, Pack> LoadCatalog()
    {
        var c = new Dictionary<string, Pack>();
        try
        {
            using var s = typeof(Models).Assembly.GetManifestResourceStream("models/catalog.json");
            if (s == null)
                return c;
            var root = JsonNode.Parse(s) as JsonObject;
            if (root?["packs"] is not JsonObject packs)
                return c;
            foreach (var (k, node) in packs)
            {
                if (node is not JsonObject p)
                    continue;
                // Entries whose name is not a plain file name become empty and are dropped, so a
                // catalog path can never leave the pack folder.
                var files = ((p["files"] as JsonArray) ?? new JsonArray())
                    .OfType<JsonObject>()
                    .Select(f => new FileItem(
                        SafeName(f["name"]?.GetValue<string>() ?? "") ?? "",
                        f["url"]?.GetValue<string>(),
                        f["bytes"]?.GetValue<long>() ?? 0,
                        (f["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant()))
                    .Where(f => f.Name.Length > 0).ToList();
                var bundled = new HashSet<string>(((p["bundled"] as JsonArray) ?? new JsonArray())
                    .Select(n => n?.GetValue<string>() ?? ""));
                c[k] = new Pack(k, p["dir"]?.GetValue<string>() ?? "", files, bundled);
            }
        }
        catch (Exception) { }
        return c;
    }

    // a model file name is a file name, never a path
    public static string? SafeName(string n)
        => n.Length > 0 && !n.Contains('/') && !n.Contains('\\') && !n.Contains("..") && !n.StartsWith('.') ? n : null;

    /// <summary>
    /// lama lives directly in the models folder. An unknown key uses the key itself as the folder
    /// name.
    /// </summary>
    public static string PackDir(string key)
        => key == "lama" ? Dir : Path.Combine(Dir, Packs.TryGetValue(key, out var p) ? p.Dir : key);

    static long Size(string f)
    {
        // -1 stands for missing or unreadable, which never equals a catalog size.
        try { return File.Exists(f) ? new FileInfo(f).Length : -1; }
        catch (Exception) { return -1; }
    }

    // a bundled file (mainly the setup model.json), parsed or null
    static JsonNode? Bundled(string dir, string name)
    {
        using var s = typeof(Models).Assembly.GetManifestResourceStream($"models/{dir}/{name}");
        if (s == null)
            return null;
        try { return JsonNode.Parse(s); }
        catch (Exception) { return null; }
    }

    static byte[]? BundledBytes(string dir, string name)
    {
        using var s = typeof(Models).Assembly.GetManifestResourceStream($"models/{dir}/{name}");
        if (s == null)
            return null;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    // a pack is there when every file it names is there at its exact size - so a
    // half-downloaded model reads as not there - and the setup model.json is there too
    public static bool Installed(string key)
    {
        // The picture-erasing model has no manifest; its exact size is the only test.
        if (key == "lama")
            return Size(LamaFile) == LamaBytes;
        // A pack with no usable files never counts as installed.
        if (!Packs.TryGetValue(key, out var p) || p.Files.Count == 0)
            return false;
        var d = PackDir(key);
        // Bundled files are not size-checked, since they are written from the app itself on every
        // download.
        return File.Exists(Path.Combine(d, "model.json"))
            && p.Files.All(f => p.Bundled.Contains(f.Name) || Size(Path.Combine(d, f.Name)) == f.Bytes);
    }

    // the pack block the page reads: what is there, what it would fetch, and where
    public static JsonObject PackStatus(string key)
    {
        // The page may download or show as installed only the packs in PageRun that also appear in
        // the catalog.
        var pageRuns = PageRun.Contains(key) && Packs.ContainsKey(key);
        var o = new JsonObject
        {
            ["installed"] = pageRuns && Installed(key),
            ["onUSB"] = false,                                   // this build ships nothing
            ["canDownload"] = pageRuns,
        };
        if (Packs.TryGetValue(key, out var p))
        {
            o["bytes"] = p.Files.Sum(f => f.Bytes);
            if (p.Dir.Length > 0)
            {
                var bundled = Bundled(p.Dir, "model.json");
                if (bundled != null)
                    o["model"] = bundled;
            }
            // toFetch - what the Download button would go and get
            if (pageRuns && !Installed(key))
                o["toFetch"] = ToFetch(key);
        }
        return o;
    }

    /// <summary>
    /// Bytes still to fetch: files not bundled whose size on disk is not exactly the catalog size,
    /// counted at full size. A half-done part file does not reduce the total.
    /// </summary>
    static long ToFetch(string key)
    {
        if (!Packs.TryGetValue(key, out var p))
            return 0;
        var d = PackDir(key);
        return p.Files
            .Where(f => !p.Bundled.Contains(f.Name))
            .Where(f => Size(Path.Combine(d, f.Name)) != f.Bytes)
            .Sum(f => f.Bytes);
    }

    // /api/gen/status: each pack in its own block, with the draw pack's block merged
    // in at the top level
    public static JsonObject GenStatus()
    {
        var o = new JsonObject
        {
            ["ok"] = true,
            ["engine"] = false,                                  // no bundled engine on Windows
            ["loaded"] = false,
            ["loadedKey"] = "",
            ["arm64"] = false,
            ["windows"] = true,
            ["up"] = PackStatus("upscale"),
            ["sel"] = PackStatus("select"),
            ["sdxl"] = PackStatus("sdxl"),
            ["zimage"] = PackStatus("zimage"),
            ["cuthr"] = PackStatus("cuthr"),
            ["cut"] = PackStatus("cutdepth"),
        };
        // The draw pack's fields are copied to the top level. They are deep-cloned because a
        // JsonNode can have only one parent.
        foreach (var (k, v) in PackStatus("draw"))
            o[k] = v?.DeepClone();
        return o;
    }

    // /api/lama/status - the picture-erasing model the upscaler offers
    public static JsonObject LamaStatus() => new()
    {
        ["ok"] = true,
        ["installed"] = Installed("lama"),
        ["onUSB"] = false,
        ["canDownload"] = Packs.ContainsKey("lama"),
        ["bytes"] = LamaBytes,
    };

    public static void Cancel()
    {
        try { _cts?.Cancel(); }
        catch (Exception) { }
    }

    public static async Task Download(string key, Action<double> progress)
    {
        if (!Packs.TryGetValue(key, out var pack) || !PageRun.Contains(key))
            throw new InvalidOperationException("JALVEVO has no download for this model on Windows.");
        // Running is a plain flag, checked and then set, and it is cleared in finally whatever the
        // outcome.
        if (Running)
            throw new InvalidOperationException("Another model is downloading - wait for it, or Cancel it first.");
        Running = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            var dir = PackDir(key);
            Directory.CreateDirectory(dir);
            var todo = ToFetch(key);
            try
            {
                var free = new DriveInfo(Path.GetPathRoot(dir) ?? "C:\\").AvailableFreeSpace;
                // Two GB above what is still missing. The message rounds down, so 4.5 GB to fetch
                // reads as "6 GB".
                if (free < todo + 2_000_000_000)   // its own land plus slack
                    throw new InvalidOperationException(
                        $"This PC needs {todo / 1_000_000_000 + 2} GB free for this download - it has {free / 1_000_000_000} GB.");
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception) { } // an odd drive string is not a reason to stop
            // drop any old manifest, a half run is not installed and must not look it
            var manifest = Path.Combine(dir, "model.json");
            // Deleting model.json first means an interrupted run leaves the pack reading as not
            // installed, even if every file landed earlier.
            if (pack.Dir.Length > 0)
                try { File.Delete(manifest); }
                catch (Exception) { }
            // At least 1, so progress never divides by zero when nothing is left to fetch.
            double all = Math.Max(1L, todo);
            long done = 0;
            foreach (var f in pack.Files)
            {
                var to = Path.Combine(dir, f.Name);
                if (pack.Bundled.Contains(f.Name))
                {
                    // The bundled model.json is skipped here and written after the loop, so it
                    // appears only once every other file is whole.
                    if (f.Name == "model.json")
                        continue; // the manifest is written last, below
                    var b = BundledBytes(pack.Dir, f.Name)
                        ?? throw new InvalidOperationException($"{f.Name} is missing from JALVEVO - install it again.");
                    await File.WriteAllBytesAsync(to, b, ct);
                    continue;
                }
                if (Size(to) == f.Bytes)
                    continue; // already whole
                if (f.Url == null)
                    throw new InvalidOperationException($"{f.Name} has no download address.");
                var part = to + ".part";
                int tries = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Progress counts finished files plus bytes of the current part file, so a
                        // resumed file starts part way along.
                        await Fetch(f.Url, part, f.Bytes, n => progress((done + n) / all), ct);
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (InvalidOperationException) { throw; }
                    catch (Exception e)
                    {
                        // Three retries after the first try, four attempts in all, waiting 3, 6
                        // and then 9 seconds between them. Each attempt resumes from the part
                        // file, so the retries lose nothing already fetched.
                        if (tries >= 3)
                            throw new InvalidOperationException(
                                $"The download stopped ({e.Message}). Check the internet and try again - it goes on from where it stopped.");
                        await Task.Delay(TimeSpan.FromSeconds(3 * (tries + 1)), ct);
                    }
                    tries++;
                }
                // The checksum is checked on the part file before the move, so a damaged download
                // never takes the final name that Installed measures.
                if (f.Sha.Length > 0 && await Sha(part, ct) != f.Sha)
                {
                    try { File.Delete(part); }
                    catch (Exception) { }
                    throw new InvalidOperationException($"{f.Name} arrived damaged and was removed. Try again.");
                }
                // The move overwrites, since a wrong-sized file of the same name may already sit
                // there; Installed counts only exact sizes.
                File.Move(part, to, true);
                done += f.Bytes;
                progress(done / all);
            }
            if (pack.Dir.Length > 0)
            {
                // last, so model.json is there only when every file is
                var b = BundledBytes(pack.Dir, "model.json")
                    ?? throw new InvalidOperationException("model.json is missing from JALVEVO - install it again.");
                await File.WriteAllBytesAsync(manifest, b, ct);
            }
            progress(1);
        }
        catch (OperationCanceledException) { throw new InvalidOperationException("stopped"); }
        finally
        {
            Running = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    // resumable: an interrupted file picks up with a Range header, and one that
    // somehow ran long is set aside and restarted rather than trusted
    static async Task Fetch(string url, string part, long bytes, Action<long> onBytes, CancellationToken ct)
    {
        var have = Size(part);
        // A part file longer than the catalog size cannot become the right file by appending, so
        // it is dropped and fetched again from zero.
        if (have > bytes)
        {
            File.Delete(part);
            have = 0;
        }
        // A part file already at full size skips the request entirely; the caller still checks its
        // checksum before moving it into place.
        if (have == bytes)
            return;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd($"JALVEVO/{Program.Product.Version} (Windows; VALNOVIK)");
        if (have > 0)
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        int code = (int)res.StatusCode;
        if (code != 200 && code != 206)
            throw new HttpRequestException($"the server answered {code}");
        // A 200 after a Range request means the server sent the whole file, so the part file is
        // rewritten from the start and the count restarts at zero; appending it would double the
        // leading bytes.
        var mode = code == 206 && have > 0 ? FileMode.Append : FileMode.Create;
        if (mode == FileMode.Create)
            have = 0;
        using var src = await res.Content.ReadAsStreamAsync(ct);
        using var dst = new FileStream(part, mode, FileAccess.Write, FileShare.None, 1 << 20);
        var buf = new byte[1 << 20];
        long last = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            have += n;
            // Reports at most every 250 ms. The first chunk always reports, since last starts at
            // zero.
            if (Environment.TickCount64 - last > 250)
            {
                last = Environment.TickCount64;
                onBytes(have);
            }
        }
        await dst.FlushAsync(ct);
        // A stream that ends short or runs long is an error, so the retry loop in Download resumes
        // from whatever landed.
        if (have != bytes)
            throw new IOException($"{have} of {bytes} bytes arrived");
    }

    static async Task<string> Sha(string f, CancellationToken ct)
    {
        using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var h = await SHA256.HashDataAsync(s, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    // the file behind a page's model request: the picture eraser's own path, a
    // select or cut pack's files out of the pack folder, or nothing
    public static string? FileFor(string path)
    {
        if (path == "/model/lama.onnx")
            return File.Exists(LamaFile) ? LamaFile : null;
        // Parts are unescaped before SafeName, so an escaped slash or ".." is still refused.
        var p = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (p.Length == 2 && p[0] == "fs" && SafeName(p[1]) is { } n)
            return Existing(Path.Combine(PackDir("select"), n));
        if (p.Length == 3 && p[0] == "pack" && (p[1] == "cutdepth" || p[1] == "cuthr"))
        {
            if (SafeName(p[2]) is { } m)
                return Existing(Path.Combine(PackDir(p[1]), m));
        }
        return null;
    }

    static string? Existing(string f)
        => File.Exists(f) ? f : null;
}
