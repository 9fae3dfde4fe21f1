/*
 * The outline mask of a picture layer: the picture's silhouette grown by the outline width. It is
 * drawn by stamping the picture at every point of rings around its place, one ring every two
 * pixels out to the outline width, so every pixel within that distance of the picture is covered.
 * Area is the layer's rectangle grown by the outline width on each side, in layer units.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SOLLERIA.App.UI;

internal sealed record BitmapContour(BitmapSource Mask, Rect Area)
{
    public static BitmapContour For(ImageLayer layer)
    {
        var bitmap = layer.Bitmap!;
        var scale = bitmap.PixelWidth / Math.Max(1, layer.Width);
        var radius = Math.Ceiling(layer.OutlineWidth * scale);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var rings = Math.Max(1, (int)Math.Ceiling(radius / 2));
            for (var ring = 1; ring <= rings; ring++)
            {
                var distance = radius * ring / rings;
                var steps = Math.Max(8, (int)Math.Ceiling(Math.PI * distance));
                for (var step = 0; step < steps; step++)
                {
                    var angle = 2 * Math.PI * step / steps;
                    context.DrawImage(bitmap, new Rect(radius + distance * Math.Cos(angle),
                        radius + distance * Math.Sin(angle), bitmap.PixelWidth, bitmap.PixelHeight));
                }
            }
        }
        var mask = new RenderTargetBitmap(bitmap.PixelWidth + 2 * (int)radius, bitmap.PixelHeight + 2 * (int)radius,
            96, 96, PixelFormats.Pbgra32);
        mask.Render(visual);
        mask.Freeze();
        var grown = radius / scale;
        return new(mask, new Rect(-grown, -grown, layer.Width + 2 * grown, layer.Height + 2 * grown));
    }
}
