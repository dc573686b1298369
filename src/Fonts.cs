using System.Drawing.Text;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalvevo;

/// <summary>
/// The installed font families, and those that can show Arabic as their own files declare it
/// (the Arabic bit of the OpenType OS/2 table), never guessed from a name.
/// </summary>
static class Fonts
{
    static readonly string[] Dirs =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
        "/usr/share/fonts", "/usr/local/share/fonts",
    ];

    public static JsonObject Web()
    {
        using var installed = new InstalledFontCollection();
        var families = installed.Families.Select(f => f.Name).ToList();
        var arabic = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Dirs.Where(d => d.Length > 0 && Directory.Exists(d)).SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories)))
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext is not (".ttf" or ".otf" or ".ttc")) continue;
            try { arabic.UnionWith(ArabicFamilies(File.ReadAllBytes(f))); }
            catch (Exception) { }   // a damaged font file says nothing
        }
        return new JsonObject
        {
            ["fonts"] = new JsonArray(families.Select(n => (JsonNode)n).ToArray()),
            ["arabic"] = new JsonArray(families.Where(arabic.Contains).Select(n => (JsonNode)n).ToArray()),
        };
    }

    /// <summary>The family names of the fonts in one file (a collection holds several) that cover Arabic.</summary>
    static IEnumerable<string> ArabicFamilies(byte[] d)
    {
        uint[] starts = U32(d, 0) == 0x74746366 ? [.. Enumerable.Range(0, (int)U32(d, 8)).Select(i => U32(d, 12 + 4 * i))] : [0];
        foreach (var s in starts)
        {
            int os2 = Table(d, s, "OS/2"), name = Table(d, s, "name");
            // ulUnicodeRange1 bit 13 is the Arabic block, U+0600 to U+06FF.
            if (os2 < 0 || name < 0 || (U32(d, os2 + 42) & (1u << 13)) == 0) continue;
            if (Family(d, name) is { } family) yield return family;
        }
    }

    static uint U32(byte[] d, long i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
    static int U16(byte[] d, long i) => d[i] << 8 | d[i + 1];

    static int Table(byte[] d, uint font, string tag)
    {
        for (int i = 0; i < U16(d, font + 4); i++)
        {
            long rec = font + 12 + 16 * i;
            if (Encoding.ASCII.GetString(d, (int)rec, 4) == tag) return (int)U32(d, rec + 8);
        }
        return -1;
    }

    // Name 1, the family, as Windows names it (UTF-16) or else as the Mac does (one byte a letter).
    static string Family(byte[] d, int t)
    {
        int count = U16(d, t + 2), strings = t + U16(d, t + 4);
        string mac = null;
        for (int i = 0; i < count; i++)
        {
            int r = t + 6 + 12 * i, platform = U16(d, r), nameId = U16(d, r + 6), len = U16(d, r + 8), at = strings + U16(d, r + 10);
            if (nameId != 1) continue;
            if (platform == 3) return Encoding.BigEndianUnicode.GetString(d, at, len);
            if (platform == 1) mac ??= Encoding.ASCII.GetString(d, at, len);
        }
        return mac;
    }
}
