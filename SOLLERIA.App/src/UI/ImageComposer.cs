/*
 * Turns each image layer into a WPF visual tree and composites whole documents for export. Text
 * layers become glyph geometry drawn as an optional shadow, then an outline, then the fill. Bitmap
 * layers get a tinted shadow and contour built from their alpha, and a layer with no bitmap
 * becomes a placeholder card with the gift glyph. Render reuses BuildLayerVisual for every layer
 * over an optional background and returns converted pixels that WriteFile encodes into a temporary
 * file before moving it over the target. NormalizeExportPath gives a target path the extension its
 * format needs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SOLLERIA.App.UI;

/// <summary>Draws image layers (photos and lettering) for the editor's canvas and for exports.</summary>
public static class ImageComposer
{
    /// <summary>
    /// Built once when the type initializes and shared by every placeholder drawing; freezing makes
    /// the shared instance unmodifiable.
    /// </summary>
    private static readonly Geometry GiftGlyph = CreateGiftGlyph();

    /// <summary>
    /// The gift icon on a 24x24 grid: box body, lid, and ribbon with its bow. It is scaled into the
    /// placeholder card when no image could be loaded. Frozen.
    /// </summary>
    static Geometry CreateGiftGlyph()
    {
        // Coordinates stay within 0..24, which is why BuildImage scales the glyph by size / 24.
        var geometry = Geometry.Parse("M4,10 H20 V20 H4 Z M3,7 H21 V10 H3 Z M12,7 V20 M12,7 C10,3 6,4 7.5,6.5 C8.5,7 12,7 12,7 M12,7 C14,3 18,4 16.5,6.5 C15.5,7 12,7 12,7");
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Lays a text layer out exactly as the canvas renders, so hit testing and drawing agree.</summary>
    public static FormattedText CreateText(ImageLayer layer)
    {
        var text = layer.RenderText;
        if (text.Length == 0)
        {
            // A caret in an empty text box still needs a line box to sit in.
            text = " ";
        }

        // Only the weight varies with the layer; style and stretch are always normal.
        var typeface = new Typeface(
            ImageFonts.Resolve(layer.FontKey).Render,
            FontStyles.Normal,
            layer.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // Black is only a layout brush, because callers take the geometry and paint it with their
        // own brushes. One pixel per DIP keeps the glyph geometry the same on every display.
        return new FormattedText(text, TextCulture(text), FlowDirection.LeftToRight, typeface, layer.FontSize, Brushes.Black, 1);
    }

    /// <summary>
    /// The culture used to shape the text: Thai and CJK ideographs pick their language-specific glyph forms
    /// from it; everything else is shaped as English.
    /// </summary>
    static System.Globalization.CultureInfo TextCulture(string text)
    {
        // The first character in either range decides, so "aไ中" shapes as Thai. Kana and Hangul
        // lie outside both ranges and shape as English.
        foreach (var character in text)
        {
            if (character >= '\u0E00' && character <= '\u0E7F')
            {
                return System.Globalization.CultureInfo.GetCultureInfo("th");
            }

            if (character >= '\u3400' && character <= '\u9FFF')
            {
                return System.Globalization.CultureInfo.GetCultureInfo("zh-Hans");
            }
        }

        return System.Globalization.CultureInfo.GetCultureInfo("en");
    }

    /// <summary>
    /// The exact glyph geometry of a text layer: what the canvas draws and what the editor's hit test uses.
    /// </summary>
    public static Geometry BuildTextGeometry(ImageLayer layer)
    {
        // Built at the origin, so the geometry is in layer-local coordinates and the layer's
        // container supplies the offset. A GeometryGroup defaults to EvenOdd, under which
        // overlapping glyph contours cancel into holes; nonzero keeps them filled.
        var geometry = WithNonzeroFill(CreateText(layer).BuildGeometry(new Point(0, 0)));
        // Frozen because the same geometry is drawn by both the shadow and the letters visuals.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Switches the text geometry, and every child of a group, to the nonzero fill rule.
    /// </summary>
    static Geometry WithNonzeroFill(Geometry geometry)
    {
        if (geometry.IsFrozen)
        {
            // Frozen geometry cannot be changed, so work on a modifiable copy.
            geometry = geometry.Clone();
        }

        // Other geometry kinds come back unchanged.
        switch (geometry)
        {
            case GeometryGroup group:
                group.FillRule = FillRule.Nonzero;
                for (var index = 0; index < group.Children.Count; index++)
                {
                    // The child is reassigned because the recursive call may return a clone when
                    // that child was frozen.
                    group.Children[index] = WithNonzeroFill(group.Children[index]);
                }

                break;

            case PathGeometry path:
                path.FillRule = FillRule.Nonzero;
                break;

            case StreamGeometry stream:
                stream.FillRule = FillRule.Nonzero;
                break;
        }

        return geometry;
    }

    /// <summary>Builds the WPF visual tree for one layer for the editor's canvas.</summary>
    public static ContainerVisual BuildLayerVisual(ImageLayer layer)
    {
        // Children draw at local 0,0; this offset alone places the layer on the document.
        var root = new ContainerVisual
        {
            Offset = new Vector(layer.X, layer.Y)
        };

        if (layer.IsText)
        {
            AddText(root, layer);
        }
        else
        {
            // Effects are added before the image, so they sit behind it in the container's
            // back-to-front order.
            if (layer.Bitmap != null)
            {
                AddBitmapEffects(root, layer);
            }

            // A layer with no bitmap still gets a visual: BuildImage draws the placeholder card.
            root.Children.Add(BuildImage(layer));
        }

        return root;
    }

    /// <summary>
    /// Adds the optional drop shadow, then the outline and fill of the lettering.
    /// The fill comes last, so it always wins any pixel the outline is also drawn over.
    /// </summary>
    static void AddText(ContainerVisual root, ImageLayer layer)
    {
        var geometry = BuildTextGeometry(layer);
        // A stroke is centred on the glyph edge, so the fill covers its inner half; doubling the
        // pen makes OutlineWidth the visible width outside the letters, e.g. width 3 gives a
        // 6-wide pen and 3 units beyond the edge.
        var outlinePen = layer.OutlineEnabled && layer.OutlineWidth > 0
            ? CreatePen(layer.Outline, layer.OutlineWidth * 2)
            : null;

        // A shadow only counts when it is visible: it needs an offset or a blur.
        var hasShadow = layer.ShadowEnabled && (layer.Shadow.A > 0)
            && ((layer.ShadowX != 0) || (layer.ShadowY != 0) || (layer.ShadowBlur > 0));

        if (hasShadow)
        {
            // Added to the root before the letters, so the shadow ends up behind them.
            var shadow = new DrawingVisual
            {
                Offset = new Vector(layer.ShadowX, layer.ShadowY)
            };
            if (layer.ShadowBlur > 0)
            {
                var blur = new System.Windows.Media.Effects.BlurEffect
                {
                    Radius = layer.ShadowBlur,
                    KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                };
                blur.Freeze();
                shadow.Effect = blur;
            }

            var brush = Frozen(layer.Shadow);
            using (var shadowContext = shadow.RenderOpen())
            {
                // The shadow covers the outline too, so fill and outline are drawn in one call.
                shadowContext.DrawGeometry(
                    brush,
                    layer.OutlineEnabled && (layer.OutlineWidth > 0) ? CreatePen(layer.Shadow, layer.OutlineWidth * 2) : null,
                    geometry);
            }

            root.Children.Add(shadow);
        }

        var letters = new DrawingVisual();
        using (var context = letters.RenderOpen())
        {
            if (outlinePen != null)
            {
                context.DrawGeometry(null, outlinePen, geometry);
            }

            context.DrawGeometry(Frozen(layer.Fill), null, geometry);
        }

        root.Children.Add(letters);
    }

    /// <summary>Adds the photo shadow and the contour behind this frame's finished sprite, when asked for.</summary>
    static void AddBitmapEffects(ContainerVisual root, ImageLayer layer)
    {
        // An outline or shadow with zero alpha would draw nothing, so it counts as absent.
        var hasOutline = layer.OutlineEnabled && (layer.OutlineWidth > 0) && (layer.Outline.A > 0);
        var hasShadow = layer.ShadowEnabled && (layer.Shadow.A > 0);
        if (!hasOutline && !hasShadow)
        {
            return;
        }

        // An outline grows the mask, so the visual's own bounds must follow the dilated area.
        var area = new Rect(0, 0, layer.Width, layer.Height);
        var source = layer.Bitmap!;
        if (hasOutline)
        {
            var contour = BitmapContour.For(layer);
            source = contour.Mask;
            area = contour.Area;
        }

        // Fill stretches the mask over the area rectangle, so mask pixels line up with whatever
        // Tint draws there.
        var mask = new ImageBrush(source)
        {
            Stretch = Stretch.Fill
        };
        // Draws a solid rectangle through the mask, leaving a silhouette of the sprite in one
        // colour.
        DrawingVisual Tint(Color color)
        {
            var visual = new DrawingVisual();
            using var context = visual.RenderOpen();
            context.PushOpacityMask(mask);
            context.DrawRectangle(Frozen(color), null, area);
            context.Pop();
            return visual;
        }

        // Tint only runs below this line, so every call sees the frozen brush.
        mask.Freeze();

        // Order back to front: shadow, then outline, then the photo that BuildLayerVisual adds
        // afterwards.
        if (hasShadow)
        {
            var shadow = Tint(layer.Shadow);
            shadow.Offset = new Vector(layer.ShadowX, layer.ShadowY);
            if (layer.ShadowBlur > 0)
            {
                shadow.Effect = new System.Windows.Media.Effects.BlurEffect
                {
                    Radius = layer.ShadowBlur,
                    KernelType = System.Windows.Media.Effects.KernelType.Gaussian
                };
            }

            root.Children.Add(shadow);
        }

        if (hasOutline)
        {
            root.Children.Add(Tint(layer.Outline));
        }
    }

    static DrawingVisual BuildImage(ImageLayer layer)
    {
        var visual = new DrawingVisual();
        // High-quality scaling smooths bitmaps drawn smaller or larger than their pixel size.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        var bounds = new Rect(0, 0, layer.Width, layer.Height);
        using var context = visual.RenderOpen();
        var bitmap = layer.Bitmap;
        if (bitmap != null)
        {
            // The bitmap is stretched to the layer's Width by Height whatever its own pixel size.
            context.DrawImage(bitmap, bounds);
            return visual;
        }

        // An image reference that could not be loaded (deleted or moved): a light card with the gift
        // icon, so the card is never a blank hole.
        var radius = Math.Min(bounds.Width, bounds.Height) * 0.12;
        // Corner radius is 12% of the shorter side, and the border is a tenth of that but at least
        // 1: a 200x100 card gets radius 12 and a 1.2-wide border.
        context.DrawRoundedRectangle(
            Frozen(Color.FromRgb(232, 238, 255)),
            CreatePen(Color.FromRgb(157, 180, 255), Math.Max(1, radius * 0.1)),
            bounds, radius, radius);
        // The glyph fills 60% of the shorter side, centred: for 200x100, size is 60, scale 2.5 and
        // the offset (70, 20).
        var size = Math.Min(bounds.Width, bounds.Height) * 0.6;
        var scale = size / 24;
        context.PushTransform(new MatrixTransform(
            scale, 0, 0, scale,
            (bounds.Width - size) / 2,
            (bounds.Height - size) / 2));
        // The pen is scaled by the pushed transform too, so 1.6 glyph units become 4 units at
        // scale 2.5.
        context.DrawGeometry(null, CreatePen(Color.FromRgb(36, 80, 213), 1.6), GiftGlyph);
        context.Pop();
        return visual;
    }

    static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Round joins and caps keep thick outlines from spiking at sharp glyph corners.
    /// </summary>
    static Pen CreatePen(Color color, double thickness)
    {
        var pen = new Pen(Frozen(color), thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// The canvas color an export begins from. JPEG cannot carry alpha, so a transparent document exports
    /// on white; a transparent PNG gets no background at all.
    /// </summary>
    public static Color? ExportBackground(ImageDocument document, ImageExportFormat format)
    {
        if (!document.Transparent)
        {
            // The background's own alpha is dropped, so an opaque document always exports on a
            // fully opaque colour.
            return Color.FromRgb(document.Background.R, document.Background.G, document.Background.B);
        }

        return format == ImageExportFormat.Jpeg ? Colors.White : null;
    }

    /// <summary>
    /// Composites the whole document by rendering the same visual tree the editor draws, then converts the
    /// premultiplied render target to BGRA for PNG or BGR for JPEG.
    /// </summary>
    public static BitmapSource Render(ImageDocument document, ImageExportFormat format)
    {
        var root = new ContainerVisual
        {
            // Nothing renders outside the document's bounds.
            Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, document.Width, document.Height))
        };
        // Painted first, so every layer draws over it.
        var background = ExportBackground(document, format);
        if (background is Color color)
        {
            var rectangle = new DrawingVisual();
            using (var context = rectangle.RenderOpen())
            {
                context.DrawRectangle(Frozen(color), null, new Rect(0, 0, document.Width, document.Height));
            }

            root.Children.Add(rectangle);
        }

        // Enumerable.Reverse reads the layers backwards without reordering the document's
        // collection, so the first layer in the list is added last and lands on top.
        foreach (var layer in Enumerable.Reverse(document.Layers))
        {
            root.Children.Add(BuildLayerVisual(layer));
        }

        // At 96 DPI one DIP is one pixel, so the output is exactly Width by Height pixels.
        var target = new RenderTargetBitmap(
            document.Width, document.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(root);
        target.Freeze();

        // The render target is premultiplied; Bgra32 stores straight alpha for PNG, while Bgr24
        // drops alpha for JPEG, which ExportBackground has already backed with an opaque colour.
        var converted = new FormatConvertedBitmap(
            target,
            format == ImageExportFormat.Png ? PixelFormats.Bgra32 : PixelFormats.Bgr24,
            null,
            0);
        converted.Freeze();
        return converted;
    }

    public static void Encode(BitmapSource pixels, ImageExportFormat format, Stream output)
    {
        BitmapEncoder encoder;
        if (format == ImageExportFormat.Png)
        {
            encoder = new PngBitmapEncoder();
        }
        else
        {
            // Quality runs from 1 to 100; 92 favours image quality over file size.
            encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        }

        encoder.Frames.Add(BitmapFrame.Create(pixels));
        encoder.Save(output);
    }

    /// <summary>
    /// Exports never replace a good export in place: an interrupted write is otherwise a corrupt file with the
    /// right name. A temp file in the same directory completes first, then moves over the target.
    /// </summary>
    public static void WriteFile(BitmapSource pixels, ImageExportFormat format, string path)
    {
        // Resolving the full path first gives GetDirectoryName a real directory; it returns null
        // only for a root, which is rejected.
        var full = Path.GetFullPath(path);
        // The temp file sits in the target's directory, so the final move is a rename on the same
        // volume; the dot prefix and random GUID keep it apart from user files.
        var temp = Path.Combine(
            Path.GetDirectoryName(full) ?? throw new ArgumentException("Invalid export path.", nameof(path)),
            "." + Guid.NewGuid().ToString("N") + ".mzexport.tmp");
        try
        {
            // CreateNew fails rather than overwrite if that name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                Encode(pixels, format, stream);
                // The bytes reach the disk before the rename, so the moved file is never a
                // half-written one.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; after a failure it is removed.
            // Cleanup errors are swallowed so they never hide the original exception.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// A matching extension is kept in any case: "Photo.JPEG" stays as is for JPEG, while
    /// "photo.jpg" becomes "photo.png" for PNG.
    /// </summary>
    public static string NormalizeExportPath(string path, ImageExportFormat format)
    {
        var extension = Path.GetExtension(path);
        if (format == ImageExportFormat.Png)
        {
            return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? path
                : Replace(path, extension, ".png");
        }

        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? path
            : Replace(path, extension, ".jpg");
    }

    static string Replace(string path, string extension, string next)
    {
        // Only a known image extension is swapped; any other is kept and the new one appended, so
        // "scan.tiff" becomes "scan.tiff.png" and "out" becomes "out.png".
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? path[..^extension.Length] + next
            : path + next;
    }
}
