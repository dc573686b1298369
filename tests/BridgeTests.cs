/*
 * Drives MainForm's bridge the way the page would. Page.Call sends a named call with its args and
 * hands back the result, and Page.Get requests a path under the host and returns the status, body
 * and headers. Page.Core reaches the CoreWebView2 so a test can read what was posted to the page.
 * Each test makes its own windows on the UI thread through Page.OnUi. UseCatalog swaps Models'
 * catalog by reflection, so a download can be pointed at a local server.
 */
using System.Collections;
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace Jalvevo;

// Each call and request of the page, in through the WebView2 stand-in, out as the page reads it.
public class BridgeTests
{
    [Fact]
    public Task The_page_gets_its_job_and_the_picture_behind_its_url() => Page.OnUi(async () =>
    {
        var (job, _) = Img.JobFromFile(Page.Picture(Page.Dir(), "job.png", ImageFormat.Png));
        var f = await Page.Window(job);
        var web = await Page.Call(f, "job");
        Assert.Equal("job.png", web["name"]!.GetValue<string>());
        // The job's image URL is requested by its path and query alone, as Serve sees them.
        var (status, body, headers) = Page.Get(f, new Uri(web["image"]!.GetValue<string>()).PathAndQuery);
        Assert.Equal(200, status);
        Assert.Equal(job.Image, body);
        Assert.Equal("Content-Type: image/png", headers);
        // A window with no job answers ok false.
        Assert.False((await Page.Call(await Page.Window(null), "job"))["ok"]!.GetValue<bool>());
    });

    [Fact]
    public Task The_page_lists_opens_and_clears_recent_pictures() => Page.OnUi(async () =>
    {
        var png = Page.Picture(Page.Dir(), "recent.png", ImageFormat.Png);
        var f = await Page.Window(null);
        // "then" travels with the path and ends up on the new window's job.
        var open = await Page.Call(f, "open", new JsonObject { ["path"] = Img.Slash(png), ["then"] = "crop" });
        Assert.True(open["ok"]!.GetValue<bool>());
        Assert.Equal("crop", MainForm.All.Last().Job.Web()["then"]!.GetValue<string>());
        // The picture just opened is the first entry on the recent list.
        Assert.Equal(Img.Slash(png), (await Page.Call(f, "recent"))[0]!["path"]!.GetValue<string>());
        var bad = await Page.Call(f, "open", new JsonObject { ["path"] = png + ".gone" });
        // A missing file gets JobFromFile's warning back as the refusal's msg.
        Assert.Equal("recent.png.gone could not be read.", bad["msg"]!.GetValue<string>());
        await Page.Call(f, "recent.clear");
        Assert.Empty((JsonArray)await Page.Call(f, "recent"));
    });

    [Fact]
    public Task Licence_calls_get_back_what_Licence_returns() => Page.OnUi(async () =>
    {
        var f = await Page.Window(null);
        // Licence answers are checked as raw values, not as ok objects.
        var save = await Page.Call(f, "licence", new JsonObject { ["op"] = "save", ["value"] = new JsonObject { ["key"] = "K-1" } });
        Assert.True(save.GetValue<bool>());
        Assert.Equal("""{"key":"K-1"}""", (await Page.Call(f, "licence", new JsonObject { ["op"] = "load" })).ToJsonString());
        // Opening a URL on another host is answered false.
        Assert.False((await Page.Call(f, "licence", new JsonObject { ["op"] = "open", ["url"] = "https://elsewhere.example/" })).GetValue<bool>());
    });

    [Fact]
    public Task Model_status_and_files_are_served_404_where_there_is_none() => Page.OnUi(async () =>
    {
        var f = await Page.Window(null);
        var (status, body, headers) = Page.Get(f, "/api/lama/status");
        Assert.Equal(200, status);
        Assert.Equal("Content-Type: application/json", headers);
        // The byte count in the status matches Models.LamaBytes.
        Assert.Equal(Models.LamaBytes, JsonNode.Parse(body)!["bytes"]!.GetValue<long>());
        Assert.True(JsonNode.Parse(Page.Get(f, "/api/gen/status").body)!["windows"]!.GetValue<bool>());
        // A file put into the pack folder is served at once, and a name the pack does not hold
        // gives a 404.
        Directory.CreateDirectory(Models.PackDir("cuthr"));
        File.WriteAllText(Path.Combine(Models.PackDir("cuthr"), "net.onnx"), "weights");
        Assert.Equal("weights", System.Text.Encoding.UTF8.GetString(Page.Get(f, "/pack/cuthr/net.onnx").body));
        Assert.Equal(404, Page.Get(f, "/pack/cuthr/other.onnx").status);
        Assert.Equal(404, Page.Get(f, "/index.html").status);   // no web/ beside the tests
    });

    [Fact]
    public Task A_download_lands_with_progress_and_a_cancel_stops_another() => Page.OnUi(async () =>
    {
        // A fixed seed makes the 1 MiB body the same on every run.
        var body = new byte[1 << 20];
        new Random(7).NextBytes(body);
        using var server = Page.Serve(body, 40);
        var url = server.Prefixes.First() + "lama_fp32.onnx";
        // BitConverter gives uppercase hex with dashes; the dashes are removed here, and
        // UseCatalog lowercases the result.
        UseCatalog(url, body.Length, BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", ""));
        try
        {
            var f = await Page.Window(null);
            Assert.True((await Page.Call(f, "models.download", new JsonObject { ["key"] = "lama" }))["ok"]!.GetValue<bool>());
            Assert.Equal(body, File.ReadAllBytes(Models.LamaFile));
            var progress = Page.Core(f).PostedToPage.Select(m => JsonNode.Parse(m)!).Where(m => m["event"]?.GetValue<string>() == "models.progress").ToList();
            // The last progress event reports 1.0.
            Assert.Equal(1.0, progress.Last()["progress"]!.GetValue<double>());

            File.Delete(Models.LamaFile);
            // Only messages posted after this count are searched for the second download's
            // progress.
            var from = Page.Core(f).PostedToPage.Count;
            // Not awaited: the download has to be still running when the cancel arrives.
            var second = Page.Call(f, "models.download", new JsonObject { ["key"] = "lama" });
            await Page.Until(() => Page.Core(f).PostedToPage.Skip(from).Any(m => m.Contains("models.progress")));
            // While one download runs, a second call to Download is refused outright.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Models.Download("lama", _ => { }));
            Assert.StartsWith("Another model is downloading", refused.Message);
            await Page.Call(f, "models.cancel");
            // The cancelled call answers with msg "stopped" and leaves no file behind.
            Assert.Equal("stopped", (await second)["msg"]!.GetValue<string>());
            Assert.False(File.Exists(Models.LamaFile));
        }
        finally { UseCatalog(null, 0, null); }
    });

    [Fact]
    public Task Copy_then_paste_gives_the_same_picture_back() => Page.OnUi(async () =>
    {
        var png = File.ReadAllBytes(Page.Picture(Page.Dir(), "copy.png", ImageFormat.Png));
        var f = await Page.Window(null);
        // Copy answers ok once the bytes decode as a picture.
        Assert.True((await Page.Call(f, "copy", new JsonObject { ["png"] = Convert.ToBase64String(png) }))["ok"]!.GetValue<bool>());
        var paste = await Page.Call(f, "paste");
        // fromUs is true because the clipboard's "PNG" format gave back exactly the bytes that
        // were copied.
        Assert.True(paste["fromUs"]!.GetValue<bool>());
        Assert.Equal(png, Page.Get(f, new Uri(paste["url"]!.GetValue<string>()).PathAndQuery).body);
    });

    [Fact]
    public Task Save_writes_into_a_folder_and_keeps_an_existing_file_unless_replace() => Page.OnUi(async () =>
    {
        var dir = Page.Dir();
        var f = await Page.Window(null);
        JsonObject Write(string text, bool replace) => new()
        {
            ["dir"] = Img.Slash(dir), ["name"] = "saved.png", ["data"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)), ["replace"] = replace,
        };
        Assert.True((await Page.Call(f, "file.write", Write("one", false)))["ok"]!.GetValue<bool>());
        // Without replace, the second write is refused and the first content stays.
        Assert.False((await Page.Call(f, "file.write", Write("two", false)))["ok"]!.GetValue<bool>());
        Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "saved.png")));
        // With replace true, the file is overwritten.
        Assert.True((await Page.Call(f, "file.write", Write("three", true)))["ok"]!.GetValue<bool>());
        Assert.Equal("three", File.ReadAllText(Path.Combine(dir, "saved.png")));
    });

    [Fact]
    public Task Fonts_name_the_families_that_show_Arabic_from_the_fonts_themselves() => Page.OnUi(async () =>
    {
        var fonts = await Page.Call(await Page.Window(null), "fonts");
        var all = fonts["fonts"]!.AsArray().Select(n => n!.GetValue<string>()).ToList();
        var arabic = fonts["arabic"]!.AsArray().Select(n => n!.GetValue<string>()).ToList();
        // Arabic names are taken only from the installed families, so they are always a subset of
        // all.
        Assert.Subset(new HashSet<string>(all), new HashSet<string>(arabic));
        // Debian's DejaVu fonts: Sans has Arabic letters, Serif has none.
        Assert.Contains("DejaVu Sans", arabic);
        // A family that is installed but has no Arabic block set stays out of the Arabic list.
        Assert.Contains("DejaVu Serif", all);
        Assert.DoesNotContain("DejaVu Serif", arabic);
    });

    [Fact]
    public Task A_part_of_the_Mac_edition_says_so_and_a_failing_call_answers_its_message() => Page.OnUi(async () =>
    {
        var f = await Page.Window(null);
        // An unknown call name gets the Mac edition refusal.
        var psd = await Page.Call(f, "save.psd", []);
        Assert.False(psd["ok"]!.GetValue<bool>());
        Assert.Contains("Mac edition of JALVEVO", psd["msg"]!.GetValue<string>());
        // Invalid base64 throws inside Call, and Answer turns the exception into a refusal. The
        // window stays open.
        var broken = await Page.Call(f, "copy", new JsonObject { ["png"] = "not base64!" });
        Assert.False(broken["ok"]!.GetValue<bool>());
        Assert.True(f.Visible);
    });

    /// <summary>Sets the catalog to one LaMa file at url, or with url null back to the embedded one.</summary>
    internal static void UseCatalog(string url, long bytes, string sha)
    {
        // The private static catalog; setting it to null restores the default.
        var field = typeof(Models).GetField("_packs", BindingFlags.NonPublic | BindingFlags.Static)!;
        if (url is null) { field.SetValue(null, null); return; }
        var fileT = typeof(Models).GetNestedType("FileItem", BindingFlags.NonPublic)!;
        var packT = typeof(Models).GetNestedType("Pack", BindingFlags.NonPublic)!;
        // The list is made by reflection because FileItem is private, so a typed List cannot be
        // named here.
        var files = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(fileT));
        // Arguments are matched to the constructor by position. If no constructor fits them,
        // Activator throws MissingMethodException when the test runs.
        files.Add(Activator.CreateInstance(fileT, "lama_fp32.onnx", url, bytes, sha.ToLowerInvariant()));
        // Built from the field's own declared type, so the dictionary can be assigned to it.
        var packs = (IDictionary)Activator.CreateInstance(field.FieldType);
        packs["lama"] = Activator.CreateInstance(packT, "lama", "", files, new HashSet<string>());
        field.SetValue(null, packs);
    }
}
