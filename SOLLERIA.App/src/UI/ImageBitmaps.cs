/*
 * Imports image files as WPF bitmaps, capping file size and pixel count. Probe only checks the
 * first frame's dimensions. Load decodes that frame, downscales it when its long edge exceeds
 * maxEdge, and applies the root EXIF orientation. It then copies the result into a frozen Pbgra32
 * bitmap. IsLoadFailure names the exceptions treated as a bad image.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SOLLERIA.App.UI;

/// <summary>Image import: decodes a file with bounded size and pixel count,
/// downscales it to a maximum edge, applies the EXIF orientation and
/// returns a frozen 96-dpi Pbgra32 bitmap.</summary>
public static class ImageBitmaps
{
    // Only the root EXIF "Orientation" tag, never an embedded sub-IFD's
    // tag with the same id. Any metadata failure yields identity.
    private const string OrientationQuery = "/app1/ifd/{ushort=274}";

    /// <summary>
    /// ReadOrientation swallows only these types, so any other exception still propagates.
    /// </summary>
    public static bool IsLoadFailure(Exception e)
        => e is ArgumentException or IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException
            or FileFormatException or System.Runtime.InteropServices.COMException
            or OverflowException or OutOfMemoryException;

    public static void Probe(string path)
    {
        using var stream = OpenBounded(path);
        EnsureBounded(BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None).Frames[0]);
    }

    public static BitmapSource Load(string path, int maxEdge = 2048)
    {
        using var stream = OpenBounded(path);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None,
            BitmapCacheOption.None).Frames[0];
        EnsureBounded(frame);
        BitmapSource source = frame;
        int longEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);
        if (longEdge > maxEdge)
        {
            // One factor for both axes keeps the aspect ratio. A 4000x3000 image with maxEdge 2048
            // gets k = 0.512 and becomes 2048x1536.
            double k = maxEdge / (double)longEdge;
            source = new TransformedBitmap(source, new ScaleTransform(k, k));
        }
        // The orientation is applied after scaling, so it rotates the smaller bitmap. Orientation
        // 1 or an unknown value adds no transform.
        if (OrientationTransform(ReadOrientation(frame)) is { } orientation)
            source = new TransformedBitmap(source, orientation);
        // Copy into a single frozen 96-dpi bitmap so the source's DPI
        // metadata does not change its size.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        // Each Pbgra32 pixel takes four bytes. The checked arithmetic turns an oversized buffer
        // into an OverflowException, which IsLoadFailure covers.
        int stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var frozen = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight,
            96, 96, PixelFormats.Pbgra32, null, pixels, stride);
        frozen.Freeze();
        return frozen;
    }

    private static FileStream OpenBounded(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files over 200 MiB are rejected. The stream is disposed here because the caller never
        // receives it.
        if (stream.Length <= 209715200L) return stream;
        stream.Dispose();
        throw new ArgumentException("Image file is too large.");
    }

    private static void EnsureBounded(BitmapFrame frame)
    {
        // The long cast keeps width times height from overflowing int. Above 100 million pixels
        // the image is rejected.
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
            (long)frame.PixelWidth * frame.PixelHeight >
            100000000L)
            throw new ArgumentException("Image dimensions are not supported.");
    }

    private static int ReadOrientation(BitmapFrame frame)
    {
        try
        {
            // Only a ushort value counts. A missing tag or any other type falls through to 1,
            // which means no change.
            if (frame.Metadata is BitmapMetadata metadata &&
                metadata.ContainsQuery(OrientationQuery) &&
                metadata.GetQuery(OrientationQuery) is ushort value)
                return value;
        }
        catch (Exception e) when (IsLoadFailure(e)) { }
        return 1;
    }

    private static Transform? OrientationTransform(int orientation)
    {
        // TransformGroup applies its children in order, so the image is mirrored horizontally
        // first and then rotated.
        TransformGroup Mirrored(double angle)
        {
            var g = new TransformGroup();
            g.Children.Add(new ScaleTransform(-1, 1));
            g.Children.Add(new RotateTransform(angle));
            return g;
        }

        return orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => Mirrored(270),
            6 => new RotateTransform(90),
            7 => Mirrored(90),
            8 => new RotateTransform(270),
            _ => null,
        };
    }
}
