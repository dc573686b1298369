/*
 * Checks the rules beneath the jobs against the files they write: how the recent list orders, caps
 * and filters paths, and how the licence handler answers each op and refuses other addresses. It
 * also checks when the LaMa model is downloadable or installed, which paths FileFor serves, and
 * how a damaged download is removed.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Jalvevo;

// The rules under the jobs: the recent list, the licence store and the model packs.
public class RuleTests
{
    static string RecentFile => Path.Combine(Program.Paths.SettingsDir, "recent.json");

    /// <summary>
    /// /PICS/a.PNG matches /pics/A.png regardless of case, so the older entry is replaced and the
    /// new spelling goes first; the 42 adds then leave only the newest 30.
    /// </summary>
    [Fact]
    public void Recent_moves_a_path_reopened_in_another_case_to_the_top_and_keeps_30()
    {
        Recent.Clear();
        Recent.Add("/pics/A.png");
        Recent.Add("/pics/b.png");
        Recent.Add("/PICS/a.PNG");
        Assert.Equal("""["/PICS/a.PNG","/pics/b.png"]""", File.ReadAllText(RecentFile));
        for (int i = 0; i < 40; i++) Recent.Add($"/pics/{i}.png");
        Assert.Equal(30, JsonNode.Parse(File.ReadAllText(RecentFile))!.AsArray().Count);
    }

    /// <summary>
    /// Files 0 to 19 are added in order, so 19.png is the newest; gone.png, added last, never
    /// exists and is left out. The list stops at 15, and dir holds only the folder's own name.
    /// </summary>
    [Fact]
    public void Recent_Web_leaves_out_missing_files_and_gives_15_at_most()
    {
        var dir = Page.Dir();
        Recent.Clear();
        for (int i = 0; i < 20; i++)
        {
            File.WriteAllText(Path.Combine(dir, $"{i}.png"), "");
            Recent.Add(Path.Combine(dir, $"{i}.png"));
        }
        Recent.Add(Path.Combine(dir, "gone.png"));
        var web = Recent.Web();
        Assert.Equal(15, web.Count);
        Assert.Equal("19.png", web[0]!["name"]!.GetValue<string>());
        Assert.Equal(Path.GetFileName(dir), web[0]!["dir"]!.GetValue<string>());
    }

    /// <summary>
    /// A save with no value returns true and the next load gives null; the device id is win-
    /// followed by 32 lowercase hex digits, and an unknown op gives null.
    /// </summary>
    [Fact]
    public async Task Licence_saves_a_missing_value_as_null_and_names_the_device()
    {
        Assert.True((await Licence.Handle(new JsonObject { ["op"] = "save" })).GetValue<bool>());
        Assert.Null(await Licence.Handle(new JsonObject { ["op"] = "load" }));
        Assert.Matches(new Regex("^win-[0-9a-f]{32}$"), (await Licence.Handle(new JsonObject { ["op"] = "device" }))["id"]!.GetValue<string>());
        Assert.Null(await Licence.Handle(new JsonObject { ["op"] = "unknown" }));
    }

    [Theory]
    [InlineData("open", "url", "https://valnovik.app.example/")]
    [InlineData("post", "path", "/api/other")]
    [InlineData("post", "path", "/api/licence/../admin")]
    public async Task Licence_refuses_other_sites_and_paths_before_any_request(string op, string field, string value)
    {
        // An open to another site answers false, while a post outside the licence API, including
        // one that climbs out with .., answers status 0.
        var r = await Licence.Handle(new JsonObject { ["op"] = op, [field] = value });
        Assert.Equal(op == "open" ? "false" : """{"status":0}""", r!.ToJsonString());
    }

    [Fact]
    public void The_embedded_catalog_gives_LaMa_and_nothing_more()
    {
        // Nulls and zero here select the embedded catalog; with the file deleted, LaMa's whole
        // size is still to fetch, and select offers no download.
        BridgeTests.UseCatalog(null, 0, null);
        File.Delete(Models.LamaFile);
        var lama = Models.PackStatus("lama");
        Assert.True(lama["canDownload"]!.GetValue<bool>());
        Assert.Equal(Models.LamaBytes, lama["bytes"]!.GetValue<long>());
        Assert.Equal(Models.LamaBytes, lama["toFetch"]!.GetValue<long>());
        Assert.False(Models.PackStatus("select")["canDownload"]!.GetValue<bool>());
        Assert.True(Models.LamaStatus()["canDownload"]!.GetValue<bool>());
    }

    [Fact]
    public void LaMa_is_installed_only_at_its_exact_size()
    {
        BridgeTests.UseCatalog(null, 0, null);
        Directory.CreateDirectory(Models.Dir);
        try
        {
            foreach (var (size, installed) in new[] { (Models.LamaBytes - 1, false), (Models.LamaBytes, true) })
            {
                // SetLength sizes the file without writing data. One byte short counts as not
                // installed and still lists toFetch; the exact size counts as installed.
                using (var f = File.Create(Models.LamaFile)) f.SetLength(size);
                Assert.Equal(installed, Models.LamaStatus()["installed"]!.GetValue<bool>());
                Assert.Equal(installed, Models.PackStatus("lama")["installed"]!.GetValue<bool>());
                Assert.Equal(!installed, Models.PackStatus("lama").ContainsKey("toFetch"));
            }
            Assert.Equal(Models.LamaFile, Models.FileFor("/model/lama.onnx"));
        }
        finally { File.Delete(Models.LamaFile); }
    }

    [Fact]
    public void FileFor_refuses_escaped_slashes_and_dots()
    {
        Directory.CreateDirectory(Models.PackDir("select"));
        File.WriteAllText(Path.Combine(Models.PackDir("select"), "sel.onnx"), "");
        File.WriteAllText(Path.Combine(Models.Dir, "outside.onnx"), "");
        Assert.Equal(Path.Combine(Models.PackDir("select"), "sel.onnx"), Models.FileFor("/fs/sel.onnx"));
        // Percent-encoded slashes, backslashes and dots all give null, so none of them reaches
        // outside.onnx; the same file asked for under /pack/select/ is refused too.
        Assert.Null(Models.FileFor("/fs/..%2Foutside.onnx"));
        Assert.Null(Models.FileFor("/fs/%2E%2E"));
        Assert.Null(Models.FileFor("/pack/cutdepth/..%5Coutside.onnx"));
        Assert.Null(Models.FileFor("/pack/select/sel.onnx"));
    }

    [Fact]
    public async Task A_download_refuses_an_unknown_key_and_removes_a_damaged_file()
    {
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Models.Download("select", _ => { }));
        Assert.Equal("JALVEVO has no download for this model on Windows.", unknown.Message);
        // A whole part file is checked without a request, so the address is never asked.
        BridgeTests.UseCatalog("http://127.0.0.1:1/never", 5, new string('0', 64));
        try
        {
            Directory.CreateDirectory(Models.Dir);
            // These five bytes equal the size given to the catalog above; the check still fails,
            // and afterwards neither the part file nor the final file exists.
            File.WriteAllText(Models.LamaFile + ".part", "12345");
            var damaged = await Assert.ThrowsAsync<InvalidOperationException>(() => Models.Download("lama", _ => { }));
            Assert.Equal("lama_fp32.onnx arrived damaged and was removed. Try again.", damaged.Message);
            Assert.False(File.Exists(Models.LamaFile + ".part"));
            Assert.False(File.Exists(Models.LamaFile));
        }
        finally { BridgeTests.UseCatalog(null, 0, null); }
    }
}
