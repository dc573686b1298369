using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalvevo;

/// <summary>
/// The shared licence system, native side only.
/// <para>
/// The window, the button, the rows and the text all live in the shared web app. The native
/// side stores the licence, identifies the device, opens the licence site and posts to the
/// licence endpoints; the web layer renders whatever this returns.
/// </para>
/// </summary>
static class Licence
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static string File => Path.Combine(Program.Paths.SettingsDir, "licence.json");

    public static async Task<JsonNode> Handle(JsonObject m)
    {
        switch (m["op"]?.GetValue<string>() ?? "")
        {
            case "load":
                try { return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) : null; }
                catch { return null; }

            case "save":
                // A missing value is written as the JSON literal null, so a later load returns
                // null just as it does with no file.
                try { Directory.CreateDirectory(Program.Paths.SettingsDir); System.IO.File.WriteAllText(File, m["value"]?.ToJsonString() ?? "null"); return true; }
                catch { return false; }

            case "device":
                return Device();

            case "open":
            {
                var url = m["url"]?.GetValue<string>() ?? "";
                // Only pages on this one site are handed to the shell; anything else is refused,
                // since the shell would launch any URL or program.
                if (!url.StartsWith("https://valnovik.app/", StringComparison.Ordinal)) return false;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }

            case "post":
                return await Post(m["path"]?.GetValue<string>() ?? "", m["body"]);
        }
        // An unknown or missing op answers null.
        return null;
    }

    /// <summary>
    /// Who this machine is: a hash of the Windows machine GUID, or of the machine name when
    /// the GUID cannot be read.
    /// </summary>
    static JsonObject Device()
    {
        var guid = "";
        try
        {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                                  Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit registry view is asked for explicitly so that a 32-bit process reads the
            // same key.
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // The fallback prefix keeps a name-based id from ever matching one derived from a real
        // GUID.
        if (guid.Length == 0) guid = "no-guid-" + Environment.MachineName;

        // The domain prefix is hashed together with the GUID so the raw machine GUID is never
        // sent; only the first 32 hex characters (128 bits) are used.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("valnovik-device:" + guid))).ToLowerInvariant();
        const bool test = false;
        return new JsonObject { ["id"] = "win-" + id.Substring(0, 32), ["name"] = Environment.MachineName, ["test"] = test };
    }

    /// <summary>
    /// Only the licence endpoints may be posted to.
    /// </summary>
    static async Task<JsonObject> Post(string path, JsonNode body)
    {
        // Rejecting ".." keeps a path from climbing out of /api/licence/ once it is joined to the
        // host.
        if (!path.StartsWith("/api/licence/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal))
            return new JsonObject { ["status"] = 0 };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://valnovik.app" + path)
            {
                Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json"),
            };
            req.Headers.UserAgent.ParseAdd("JALVEVO/" + Program.Product.Version + " (Windows; VALNOVIK)");
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode parsed = null;
            // A body that is not JSON becomes null, but the status code is still reported.
            try { parsed = JsonNode.Parse(text); } catch { }
            return new JsonObject { ["status"] = (int)res.StatusCode, ["body"] = parsed };
        }
        catch { return new JsonObject { ["status"] = 0 }; }
    }
}
