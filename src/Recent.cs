/*
 * Keeps picture paths as a JSON array in the settings folder, newest first. Add reloads the file,
 * drops any case-insensitive duplicate, puts the path first and keeps 30; Web reloads it and sends
 * the first 15 that still exist. Read and write failures are swallowed, so a missing or broken
 * file reads as an empty list.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace Jalvevo;

/// <summary>
/// Recently opened pictures, most recent first. The list sent to the web app leaves out
/// files that no longer exist.
/// </summary>
static class Recent
{
    static string File => Path.Combine(Program.Paths.SettingsDir, "recent.json");

    static List<string> Load()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return [];
            if (JsonNode.Parse(System.IO.File.ReadAllText(File)) is not JsonArray a) return [];
            // Null entries are dropped, but a non-string entry throws and empties the whole list.
            return a.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList();
        }
        catch { return []; }
    }

    static void Save(List<string> l)
    {
        try
        {
            Directory.CreateDirectory(Program.Paths.SettingsDir);
            System.IO.File.WriteAllText(File, new JsonArray(l.Select(s => (JsonNode)s).ToArray()).ToJsonString());
        }
        catch { }
    }

    public static void Add(string path)
    {
        var l = Load();
        l.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        l.Insert(0, path);
        Save(l.Take(30).ToList());
    }

    public static void Clear() => Save([]);

    /// <summary>
    /// Missing files are filtered before Take, so up to 15 existing ones are sent.
    /// </summary>
    public static JsonArray Web() => new(Load().Where(System.IO.File.Exists).Take(15).Select(p => (JsonNode)new JsonObject
    {
        ["path"] = Img.Slash(p), ["name"] = Path.GetFileName(p), ["dir"] = Path.GetFileName(Path.GetDirectoryName(p) ?? ""),
    }).ToArray());
}
