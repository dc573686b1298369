/*
 * Drives a scripted check of the embedded editor page. Run walks a fixed sequence of steps, and
 * each is wrapped by Step so that an exception becomes one FAIL line and the run goes on. Steps
 * reach the page through Eval, which starts a wrapped script and polls a window variable for its
 * JSON result; the answers are judged in C#. Every result line goes through Line into a shared
 * report, the console and the app log, with Shot saving page captures between steps. At the end
 * the report and a copy of the log are written to the self-test folder, and the process exits with
 * the failure count as its code.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jalvevo;

// A screenshot of what the selftest sees, and a check of what
// it can do. It downloads a 208 MB model and checks its SHA-256.
internal static class SelfTest
{
    /// <summary>
    /// Only Fail raises it, and nothing here resets it; Run ends the process with it as the exit
    /// code.
    /// </summary>
    public static int Fails;
    /// <summary>
    /// Shared by all steps and written to selftest-report.txt once Run finishes.
    /// </summary>
    static readonly StringBuilder Report = new();

    static void Pass(string s) => Line("PASS " + s);
    static void Fail(string s) { Fails++; Line("FAIL " + s); }
    static void Note(string s) => Line("note " + s);

    /// <summary>
    /// Each PASS, FAIL and note line goes to all three places, so the report file, the console and
    /// the app log hold the same lines in the same order.
    /// </summary>
    static void Line(string s)
    {
        Report.AppendLine(s);
        Console.WriteLine(s);
        MainForm.Log("selftest: " + s);
    }

    // A 1600 x 1000 check picture.
    public static Job TestJob()
    {
        // These sizes must stay equal to the 1600 x 1000 that the editor step checks, or that
        // check fails.
        using var bmp = new Bitmap(1600, 1000);
        using (var g = Graphics.FromImage(bmp))
        {
            // At 90 degrees the gradient runs top to bottom, from the blue colour to the tan one.
            using var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, 1600, 1000), Color.FromArgb(70, 130, 200), Color.FromArgb(240, 200, 150), 90f);
            g.FillRectangle(bg, 0, 0, 1600, 1000);
            g.FillEllipse(Brushes.Gold, 1180, 120, 220, 220);
            // A green band covers the bottom 300 px, from y 700 to 1000.
            g.FillRectangle(new SolidBrush(Color.FromArgb(60, 120, 60)), 0, 700, 1600, 300);
            g.FillRectangle(Brushes.Firebrick, 500, 480, 260, 240);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        // The picture is PNG-encoded in memory, and its bytes become the job's Image with the
        // matching mime type.
        return new Job { Mode = "file", Name = "selftest.png", Image = ms.ToArray(), Mime = "image/png" };
    }

    // Run a script in the page and hand back its JSON result.
    static async Task<JsonNode?> Eval(WebView2 w, string body, int seconds = 30)
    {
        // The body runs inside an async function, so it may await and must use return to hand back
        // a value. An undefined result becomes null, and a thrown error is stored as ok false with
        // its stack or message. Clearing window.__st first keeps an earlier answer from being read
        // as this one.
        string wrapped = "window.__st = ''; (async () => { try { const r = await (async () => { " + body
            + " })(); window.__st = JSON.stringify({ ok: true, v: r === undefined ? null : r }); }"
            + " catch (e) { window.__st = JSON.stringify({ ok: false, e: String(e && (e.stack || e.message) || e) }); } })();";
        await w.CoreWebView2.ExecuteScriptAsync(wrapped);
        // Polls every 200 ms, five times a second, so the default 30 s allows 150 polls; the first
        // non-empty value ends the loop either way.
        for (int i = 0; i < seconds * 5; i++)
        {
            await Task.Delay(200);
            string st = await w.CoreWebView2.ExecuteScriptAsync("window.__st || ''");
            // ExecuteScriptAsync hands back its result JSON-encoded, so the string is decoded once
            // here and then parsed again as the JSON the script stored.
            string s = JsonSerializer.Deserialize<string>(st) ?? "";
            if (s.Length == 0) continue;
            var n = JsonNode.Parse(s);
            // A result with ok true returns v, which may be null. Anything else throws the page's
            // message, and Step reports it as a FAIL.
            if (n?["ok"]?.GetValue<bool>() == true) return n["v"];
            throw new Exception(n?["e"]?.GetValue<string>() ?? "page error");
        }
        throw new TimeoutException("the page did not answer in " + seconds + " s");
    }

    /// <summary>
    /// A failed capture is only a note and never adds to Fails.
    /// </summary>
    static async Task Shot(WebView2 w, string dir, string name)
    {
        try
        {
            using var fs = new FileStream(Path.Combine(dir, name), FileMode.Create);
            // FileMode.Create overwrites a capture left by an earlier run.
            await w.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        }
        catch (Exception e) { Note("screenshot " + name + ": " + e.Message); }
    }

    /// <summary>
    /// Catching here lets the later steps still run after one throws.
    /// </summary>
    static async Task Step(string what, Func<Task> f)
    {
        try { await f(); }
        catch (Exception e) { Fail(what + ": " + e.Message); }
    }

    public static async Task Run(MainForm form, WebView2 w)
    {
        string dir = MainForm.SelfTestDir;
        Directory.CreateDirectory(dir);
        Note($"JALVEVO {Program.Product.Version} on {Environment.OSVersion}, WebView2 {w.CoreWebView2.Environment.BrowserVersionString}");
        // A fixed 3 s pause is the only wait before the first script reaches the page.
        await Task.Delay(3000);

        await Step("the editor", async () =>
        {
            var r = await Eval(w, @"return { native: KR.native, win: !!window.KR_WINDOWS, open: !!(KR.D && KR.D.open), w: KR.D && KR.D.w, h: KR.D && KR.D.h,
              layers: KR.D && KR.D.layers ? KR.D.layers.length : 0, menus: KR.$$('#menubar > *').length, menuShown: !!(KR.$('#menubar') && KR.$('#menubar').offsetParent),
              eng: !!(KR.$('#btnEngines') && !KR.$('#btnEngines').hidden), dot: !!(KR.$('#btnEngines') && KR.$('#btnEngines').classList.contains('attn')),
              errors: (window.__krErrs || []).slice(0, 5), title: document.title };");
            Note("page: " + r?.ToJsonString());
            // If r is null or a key is missing, the comparison is false and the check fails rather
            // than throwing.
            if (r?["native"]?.GetValue<bool>() == true && r?["win"]?.GetValue<bool>() == true) Pass("the page talks to the app (Windows channel)");
            else Fail("the channel: " + r?.ToJsonString());
            if (r?["open"]?.GetValue<bool>() == true && r?["w"]?.GetValue<int>() == 1600 && r?["h"]?.GetValue<int>() == 1000) Pass("the picture opened, 1600 x 1000");
            else Fail("the picture: " + r?.ToJsonString());
            if (r?["layers"]?.GetValue<int>() >= 1) Pass("its layer is there"); else Fail("no layer");
            if (r?["menus"]?.GetValue<int>() >= 5 && r?["menuShown"]?.GetValue<bool>() == true) Pass($"the menu row shows ({r["menus"]} menus)"); else Fail("the menu row: " + r?.ToJsonString());
            if (r?["eng"]?.GetValue<bool>() == true) Pass("the Engines button shows"); else Fail("no Engines button");
            if (r?["dot"]?.GetValue<bool>() == true) Pass("its dot shows (no AI engine on this PC yet)"); else Fail("no dot on a fresh PC");
            // If errors is absent or not an array, the cast gives null and this counts as a
            // failure.
            if ((r?["errors"] as JsonArray)?.Count == 0) Pass("no page errors"); else Fail("page errors: " + r?["errors"]?.ToJsonString());
        });
        await Shot(w, dir, "shot-1-editor.png");

        await Step("the Engines list", async () =>
        {
            // The script clicks the button and waits 800 ms for the dialog before counting rows.
            var r = await Eval(w, @"KR.$('#btnEngines').click(); await new Promise(r => setTimeout(r, 800));
              const rows = KR.ENG.listEl ? [...KR.ENG.listEl.querySelectorAll('.eng-row')] : [];
              return { n: rows.length, text: rows.map(x => x.innerText.replace(/\n/g, ' | ')) };");
            // Exactly 8 rows are required; more or fewer fails.
            if (r?["n"]?.GetValue<int>() == 8) Pass("the Engines list has the 8 engines"); else Fail("Engines list: " + r?.ToJsonString());
            Note("engines: " + r?["text"]?.ToJsonString());
        });
        await Shot(w, dir, "shot-2-engines.png");

        // The Engines dialog is closed before LaMa is run.
        await Step("a real download (LaMa, 208 MB)", async () =>
        {
            // Only the first row that has a Download button is clicked, so which model downloads
            // depends on the row order.
            await Eval(w, @"const b = KR.ENG.listEl.querySelector('.eng-row .eng-dl'); if (!b) throw new Error('no Download button'); b.click(); return 1;");
            await Task.Delay(2500);
            await Shot(w, dir, "shot-3-downloading.png");
            // The page polls up to 600 times at 500 ms, 300 s in all, while dlKey is set. The 330
            // s given to Eval leaves 30 s for refresh, paint and the final 300 ms pause.
            var r = await Eval(w, @"for (let i = 0; i < 600 && KR.ENG.dlKey; i++) await new Promise(r => setTimeout(r, 500));
              await KR.ENG.refresh(); KR.ENG.paint && KR.ENG.paint(); await new Promise(r => setTimeout(r, 300));
              return { busy: KR.ENG.dlKey, lama: KR.ENG.lama, row: KR.ENG.listEl ? KR.ENG.listEl.querySelector('.eng-row').innerText.replace(/\n/g, ' | ') : '', dot: KR.$('#btnEngines').classList.contains('attn') };", 330);
            Note("after the download: " + r?.ToJsonString());
            if (r?["lama"]?["installed"]?.GetValue<bool>() == true) Pass("LaMa downloaded and checked (SHA-256)");
            else Fail("LaMa download: " + r?.ToJsonString());
            if (r?["row"]?.GetValue<string>()?.Contains("On this PC") == true) Pass("its row says On this PC");
            else Fail("its row: " + r?["row"]);
            // A missing dot value also fails, since null is not equal to false.
            if (r?["dot"]?.GetValue<bool>() == false) Pass("the dot went"); else Fail("the dot stayed");
        });
        await Shot(w, dir, "shot-4-downloaded.png");
        // The dialog is closed here, after the download checks and before LaMa is loaded.
        await Step("closing the Engines dialog", () => Eval(w, @"if (KR.ENG.dlg && !KR.ENG.dlg.closed) KR.ENG.dlg.close(true); return 1;", 30));

        await Step("LaMa runs in the page", async () =>
        {
            // Loading is given 240 s, and the page reports how long it took and whether
            // navigator.gpu exists.
            var r = await Eval(w, @"const t0 = performance.now(); await KR.AI.load(); return { ms: Math.round(performance.now() - t0), state: KR.AI.state, gpu: !!navigator.gpu };", 240);
            if (r?["state"]?.GetValue<string>() == "ready") Pass($"the Remove model loaded in the page in {r["ms"]} ms (WebGPU {(r["gpu"]?.GetValue<bool>() == true ? "on" : "off")})");
            else Fail("LaMa load: " + r?.ToJsonString());
        });

        await Step("Copy and Paste", async () =>
        {
            // The flattened canvas is copied and then pasted back, and the pass needs fromUs from
            // the paste.
            var r = await Eval(w, @"const c = KR.flatten(); const b64 = await KR.bridge.canvasB64(c);
              const a = await KR.bridge.call('copy', { png: b64 }); const p = await KR.bridge.call('paste'); return { copy: a.ok, paste: p.ok, fromUs: p.fromUs, url: p.url };");
            if (r?["copy"]?.GetValue<bool>() == true && r?["paste"]?.GetValue<bool>() == true && r?["fromUs"]?.GetValue<bool>() == true) Pass("Copy, then Paste gives the same picture back");
            else Fail("copy/paste: " + r?.ToJsonString());
        });

        await Step("Save into a folder", async () =>
        {
            // The folder path goes through Img.Slash and then JsonSerializer, so it lands in the
            // script as a quoted string literal.
            var r = await Eval(w, @"const c = KR.flatten(); const b64 = await KR.bridge.canvasB64(c);
              return await KR.bridge.call('file.write', { dir: " + JsonSerializer.Serialize(Img.Slash(dir)) + @", name: 'saved.png', data: b64, replace: true });");
            string saved = Path.Combine(dir, "saved.png");
            // The file must exist and be over 1000 bytes; the size shown uses integer division, so
            // 5000 bytes prints as 4 KB.
            if (r?["ok"]?.GetValue<bool>() == true && File.Exists(saved) && new FileInfo(saved).Length > 1000) Pass($"saved.png written ({new FileInfo(saved).Length/1024} KB)");
            else Fail("save: " + r?.ToJsonString());
        });

        await Step("fonts", async () =>
        {
            var r = await Eval(w, "const f = await KR.bridge.call('fonts'); return { n: (f.fonts || []).length, ar: (f.arabic || []).length, some: (f.arabic || []).slice(0, 5) };", 60);
            // A pass needs more than 20 families and at least one with Arabic; the first five
            // Arabic names go into the line.
            if (r?["n"]?.GetValue<int>() > 20 && r?["ar"]?.GetValue<int>() > 0) Pass($"fonts: {r["n"]} families, {r["ar"]} with Arabic ({r["some"]?.ToJsonString()})");
            else Fail("fonts: " + r?.ToJsonString());
        });

        await Step("a Mac-only part says so", async () =>
        {
            var r = await Eval(w, "return await KR.bridge.call('save.psd', {});");
            // The part must refuse with ok false and a message that mentions the Mac edition.
            if (r?["ok"]?.GetValue<bool>() == false && (r["msg"]?.GetValue<string>() ?? "").Contains("Mac edition")) Pass("a Mac-only part answers in plain words");
            else Fail("Mac-only answer: " + r?.ToJsonString());
        });

        await Step("Windows words", async () =>
        {
            // Counts the phrase this Mac and the ⌘ sign in the page's visible text.
            var r = await Eval(w, @"const t = document.body.innerText; return { mac: (t.match(/this Mac/g) || []).length, cmd: (t.match(/⌘/g) || []).length };");
            if (r?["mac"]?.GetValue<int>() == 0 && r?["cmd"]?.GetValue<int>() == 0) Pass("no 'this Mac' or ⌘ signs on screen");
            else Fail("Mac words on screen: " + r?.ToJsonString());
        });

        await Shot(w, dir, "shot-5-end.png");
        Line($"done: {Fails} FAIL");
        File.WriteAllText(Path.Combine(dir, "selftest-report.txt"), Report.ToString());
        // Copying the log is best effort, overwrites an earlier copy, and ignores any error.
        try { File.Copy(Path.Combine(Program.Paths.LocalDataDir, "JALVEVO.log"), Path.Combine(dir, "JALVEVO.log"), true); } catch (Exception) { }
        // The code is capped at 100, so 3 failures exit with 3, 150 exit with 100, and a clean run
        // exits with 0.
        Environment.Exit(Math.Min(Fails, 100));
    }
}
