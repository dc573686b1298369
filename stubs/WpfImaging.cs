// Stand-in for WPF imaging (System.Windows.Media.Imaging, PresentationCore), which Mono does not
// have: the members that Imaging.cs calls, decoding and encoding on System.Drawing.
using System.Collections.ObjectModel;
using System.Drawing.Imaging;

namespace System.Windows.Media.Imaging;

public enum BitmapCreateOptions { PreservePixelFormat = 1, DelayCreation = 2 }
public enum BitmapCacheOption { OnLoad = 1, None = 2 }

public abstract class BitmapSource
{
    internal Bitmap Pixels;
    public double DpiX { get; internal set; }
}

public sealed class BitmapFrame : BitmapSource
{
    public static BitmapFrame Create(BitmapSource source) => new() { Pixels = source.Pixels, DpiX = source.DpiX };
}

public sealed class BitmapDecoder
{
    public ReadOnlyCollection<BitmapFrame> Frames { get; private init; }

    /// <summary>Every page of the picture; a stream that is no picture throws, as WIC does.</summary>
    public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
    {
        using var image = Image.FromStream(bitmapStream);
        var frames = new List<BitmapFrame>();
        var pages = new FrameDimension(image.FrameDimensionsList[0]);
        for (int i = 0; i < image.GetFrameCount(pages); i++)
        {
            image.SelectActiveFrame(pages, i);
            frames.Add(new BitmapFrame { Pixels = new Bitmap(image), DpiX = image.HorizontalResolution });
        }
        return new BitmapDecoder { Frames = frames.AsReadOnly() };
    }
}

public sealed class PngBitmapEncoder
{
    public IList<BitmapFrame> Frames { get; } = [];

    public void Save(Stream stream) => Frames[0].Pixels.Save(stream, ImageFormat.Png);
}
