using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace Jalvevo;

/// <summary>
/// JALVEVO on Windows opens a picture file and sends it to the shared web app as a job.
/// Formats the web engine shows natively go as they are; anything else WIC can read is
/// flattened to a PNG. Photoshop files are not opened on Windows.
/// </summary>
static class Img
{
    public static readonly string[] Pictures =
        [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".avif", ".ico", ".jxr", ".wdp"];

    /// <summary>Formats a web engine displays natively, sent as-is so every pixel survives.</summary>
    static readonly Dictionary<string, string> Direct = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".bmp"] = "image/bmp", [".avif"] = "image/avif",
    };

    /// <summary>Slashes for paths the web app sees, backslashes for paths Windows opens.</summary>
    public static string Slash(string p) => p.Replace('\\', '/');
    public static string Native(string p) => p.Replace('/', Path.DirectorySeparatorChar);

    /// <summary>
    /// The picture as the web layer gets it: a natively displayable format as it is, anything
    /// else WIC can read as a PNG of its first frame, or null when it cannot be decoded.
    /// </summary>
    public static (byte[] data, string mime)? ForWeb(byte[] d, string ext)
    {
        // An empty buffer is refused before any lookup, so even a zero-byte .jpg is reported as
        // unreadable rather than sent with its MIME type.
        if (d.Length == 0) return null;
        // Direct formats skip decoding entirely, so a corrupt JPEG still goes through here and
        // only fails in the web view.
        if (Direct.TryGetValue(ext, out var mime)) return (d, mime);
        try
        {
            using var stream = new MemoryStream(d);
            // OnLoad makes the decoder read everything before the stream is disposed at the end of
            // this block.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            var png = new PngBitmapEncoder();
            // Only the first frame is kept: a multi-page TIFF or an animated image becomes one
            // still picture.
            png.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
            using var o = new MemoryStream();
            png.Save(o);
            return (o.ToArray(), "image/png");
        }
        catch { return null; }
    }

    /// <summary>The picture's own resolution, or 0 when it has none or carries the default 96.</summary>
    public static double Ppi(byte[] d)
    {
        try
        {
            using var stream = new MemoryStream(d);
            // DelayCreation with no cache reads only the header, which is enough for DpiX.
            var dec = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var dpi = dec.Frames.Count > 0 ? dec.Frames[0].DpiX : 0;
            // Values of 1 or less and anything within 0.01 of 96 count as "no resolution"; 300
            // stays 300 and 72.004 becomes 72.
            return dpi > 1 && Math.Abs(dpi - 96.0) > 0.01 ? Math.Round(dpi, 2) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Opens a picture file as a job, or returns the reason it cannot be opened.
    /// </summary>
    public static (Job job, string warning) JobFromFile(string path)
    {
        byte[] raw;
        try { raw = File.ReadAllBytes(path); }
        catch { return (null, Path.GetFileName(path) + " could not be read."); }
        var ext = Path.GetExtension(path);
        // PSD is turned away by extension before decoding, even if WIC could read it.
        if (ext.Equals(".psd", StringComparison.OrdinalIgnoreCase))
            return (null, "Photoshop (.psd) files open in the Mac edition of JALVEVO for now - save it as PNG or TIFF to open it here.");
        var image = ForWeb(raw, ext);
        if (image == null) return (null, Path.GetFileName(path) + " is not a picture JALVEVO can open.");
        var job = new Job { Mode = "file", Name = Path.GetFileName(path), Image = image.Value.data, Mime = image.Value.mime, SrcDir = Path.GetDirectoryName(path) ?? "", SrcPath = path, Ppi = Ppi(raw) };
        // This note is added whether the TIFF decoded through WIC or not; ForWeb has already
        // succeeded by now.
        if (ext.Equals(".tif", StringComparison.OrdinalIgnoreCase) || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
            job.Notes.Add("On Windows a TIFF opens as one flat picture for now (JALVEVO's layers inside it open in the Mac edition).");
        // Only successfully opened files reach the recent list; every failed branch returns before
        // here.
        Recent.Add(path);
        return (job, null);
    }

    /// <summary>
    /// The comparison is lower-cased to match the list, so ".JPG" counts as a picture; .psd is not
    /// in the list.
    /// </summary>
    public static bool IsPicture(string path) => Pictures.Contains(Path.GetExtension(path).ToLowerInvariant());
}

/// <summary>The native side of one open picture: what it is, where it came from, how to send it.</summary>
sealed class Job
{
    public string Mode = "file";
    public string Name = "Picture";
    public string Mime = "image/png";
    public string SrcDir = "";
    public string SrcPath = "";
    public byte[] Image = [];
    public double Ppi;
    public JsonNode Then;
    public readonly List<string> Notes = [];

    public JsonObject Web()
    {
        // The tick count makes each image URL unique, so the web view never reuses a previous
        // job's cached picture.
        var o = new JsonObject { ["ok"] = true, ["mode"] = Mode, ["name"] = Name, ["image"] = $"https://jalvevo.valnovik/job/image?t={Environment.TickCount64}", ["tool"] = "" };
        if (SrcDir.Length > 0) o["srcDir"] = Img.Slash(SrcDir);
        // Only file jobs expose their full path; other modes send just the folder.
        if (Mode == "file" && SrcPath.Length > 0) o["srcPath"] = Img.Slash(SrcPath);
        if (Ppi > 0) o["ppi"] = Ppi;
        // The clone is needed because a JsonNode can have only one parent; attaching Then itself
        // would tie it to this object.
        if (Then != null) o["then"] = Then.DeepClone();
        if (Notes.Count > 0) o["note"] = string.Join(" ", Notes);
        return o;
    }
}
