/*
 * Models a layered image editor's picture: layers, their geometry and text styling, and the
 * document that holds them in order. ImageLayer clamps every numeric input and rounds it to one
 * decimal. It raises VisualChanged with true for pure moves and false for changes that need a
 * redraw and, for text, a new measurement. ImageManipulation turns a dragged corner into scale
 * factors against a shape captured at drag start, and ImageLayer.ScaleFrom applies them.
 * ImageDocument caps the layer count and bitmap memory and keeps every layer grabbable on the
 * canvas.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public sealed class ImageLayer : ObservableObject
{
    private double _x, _y, _width, _height;
    private double _fontSize = 96, _outlineWidth = 6, _shadowX, _shadowY = 4, _shadowBlur = 8;
    private string _text = "", _fontKey = ImageFonts.DefaultKey, _name;
    private bool _bold = true, _outlineEnabled, _shadowEnabled, _keepAspect = true;
    private Color _fill = Colors.White;
    private Color _outline = Color.FromRgb(27, 33, 64);
    private Color _shadow = Color.FromArgb(128, 0, 0, 0);
    /// <summary>
    /// Width-to-height ratio fixed at construction; the Width and Height setters derive the other
    /// side from it, not from the current size. For example, 800x400 gives 2, so setting Width to
    /// 600 under KeepAspect yields height 300.
    /// </summary>
    private readonly double _aspect = 1;
    /// <summary>
    /// Cached text measurement; Changed clears it so the next Width or Height read on a text layer
    /// measures again.
    /// </summary>
    private Size? _textSize;

    internal string MediaReference { get; set; } = "";
    internal string SourceGift { get; set; } = "";

    private ImageLayer(ImageLayerKind kind, string name, System.Windows.Media.Imaging.BitmapSource? bitmap, double width, double height)
    {
        // Outline and shadow start enabled only for text layers.
        _outlineEnabled = _shadowEnabled = kind == ImageLayerKind.Text;
        Kind = kind; _name = name;
        Bitmap = bitmap; _width = width; _height = height;
        // A non-positive size leaves the ratio at 1 and avoids dividing by zero; ForText passes
        // 0x0, and text layers ignore size setters anyway.
        if (width > 0 && height > 0) _aspect = width / height;
    }

    public static ImageLayer ForBitmap(
        ImageLayerKind kind, string name,
        System.Windows.Media.Imaging.BitmapSource? bitmap, double width, double height)
    {
        if (kind == ImageLayerKind.Text) throw new ArgumentException("Text layers have no bitmap.", nameof(kind));
        if (bitmap is not null && !bitmap.IsFrozen) throw new ArgumentException("Layer bitmaps must be frozen.", nameof(bitmap));
        // Each axis is clamped to 8..4096 before the ratio is taken, so 10000x500 becomes 4096x500
        // with ratio 8.192.
        return new(kind,  name, bitmap, Math.Clamp(width, 8, 4096), Math.Clamp(height, 8, 4096));
    }

    public static ImageLayer ForText(string text) => new(ImageLayerKind.Text, "", null, 0, 0) { _text = Bound(text) };

    public ImageLayerKind Kind { get; }
    public System.Windows.Media.Imaging.BitmapSource? Bitmap { get; }
    public bool IsText => Kind == ImageLayerKind.Text;
    public bool IsPlaceholder => !IsText && Bitmap is null;
    /// <summary>
    /// Counts 4 bytes per pixel; 1080x1920 gives 8,294,400.
    /// </summary>
    public long BitmapBytes => Bitmap is null ? 0 : (long)Bitmap.PixelWidth * 4 * Bitmap.PixelHeight;
    public string IconKey => Kind switch
    {
        ImageLayerKind.Gift => "Icon.Gift",
        ImageLayerKind.Picture => "Icon.Image",
        _ => "Icon.Edit",
    };

    /// <summary>
    /// Uses the first non-blank trimmed line of the text, or the localized placeholder when every
    /// line is blank.
    /// </summary>
    public string DisplayName => IsText
        ? RenderText.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)
            ?? Localization.T("img_layer_empty_text")
        : _name;

    public double X { get => _x; set => Number(ref _x, value, -8192, 8192, true); }
    public double Y { get => _y; set => Number(ref _y, value, -8192, 8192, true); }
    public double Width
    {
        get => IsText ? TextSize.Width : _width;
        // Text layers ignore assignments here because their size comes from measuring the text.
        set { if (!IsText) Resize(value, KeepAspect ? value / _aspect : _height); }
    }
    public double Height
    {
        get => IsText ? TextSize.Height : _height;
        set { if (!IsText) Resize(KeepAspect ? value * _aspect : _width, value); }
    }
    public bool OutlineEnabled { get => _outlineEnabled; set { if (Set(ref _outlineEnabled, value)) Changed(); } }
    public bool ShadowEnabled { get => _shadowEnabled; set { if (Set(ref _shadowEnabled, value)) Changed(); } }
    public bool KeepAspect { get => _keepAspect; set { if (Set(ref _keepAspect, value)) Changed(); } }
    public string Text { get => _text; set { if (Set(ref _text, Bound(value))) { Raise(nameof(DisplayName)); Changed(); } } }
    /// <summary>
    /// Replacing "\r\n" first turns a Windows line break into one "\n" instead of two.
    /// </summary>
    public string RenderText => _text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
    /// <summary>
    /// Stores the key returned by ImageFonts.Resolve, which may differ from the assigned value.
    /// </summary>
    public string FontKey { get => _fontKey; set { if (Set(ref _fontKey, ImageFonts.Resolve(value).Key)) Changed(); } }
    public bool Bold { get => _bold; set { if (Set(ref _bold, value)) Changed(); } }
    public double FontSize { get => _fontSize; set => Number(ref _fontSize, value, 8, 400, false); }
    public double OutlineWidth { get => _outlineWidth; set => Number(ref _outlineWidth, value, 0, 40, false); }
    public double ShadowX { get => _shadowX; set => Number(ref _shadowX, value, -200, 200, false); }
    public double ShadowY { get => _shadowY; set => Number(ref _shadowY, value, -200, 200, false); }
    public double ShadowBlur { get => _shadowBlur; set => Number(ref _shadowBlur, value, 0, 64, false); }
    public Color Fill => _fill;
    public Color Outline => _outline;
    public Color Shadow => _shadow;
    public string FillHex { get => ImageColors.ToHex(_fill); set => SetColor(ref _fill, value); }
    public string OutlineHex { get => ImageColors.ToHex(_outline); set => SetColor(ref _outline, value); }
    public string ShadowHex { get => ImageColors.ToHex(_shadow); set => SetColor(ref _shadow, value); }
    /// <summary>
    /// Sizes are floored at 1 so hit testing and corner math never get an empty rectangle.
    /// </summary>
    public Rect Bounds => new(_x, _y, Math.Max(1, Width), Math.Max(1, Height));

    public event Action<ImageLayer, bool>? VisualChanged;

    /// <summary>Re-evaluates any localization-derived text while leaving user content untouched.</summary>
    public void RefreshLocalized()
    {
        // The empty-text placeholder follows the active language unless the user has typed text.
        Raise(nameof(DisplayName));
    }

    /// <summary>
    /// Snapshot used both as the undo state and as the fixed starting point of a scale drag.
    /// </summary>
    public ImageLayerShape CaptureShape() => new(_x, _y, Width, Height, _fontSize, _outlineWidth, _shadowX, _shadowY, _shadowBlur);

    public void ScaleFrom(ImageLayerShape start, double scaleX, double scaleY)
    {
        // Scales apply to the start shape, not the current one, so repeated pointer events during
        // a drag do not compound; non-finite or non-positive factors are ignored.
        if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0) return;
        if (!IsText) { Resize(start.Width * scaleX, start.Height * scaleY); return; }
        // Text scales its font by the geometric mean of both factors: from 96, scales 1.5 and 1.5
        // give 144, while 2 and 0.5 give 96.
        double size = Math.Round(Math.Clamp(start.FontSize * Math.Sqrt(scaleX * scaleY), 8, 400), 1);
        // The factor comes from the clamped size so outline and shadow stay in proportion to the
        // font actually applied: from 300 at scale 2 the size stops at 400 and the factor is
        // 1.333.
        double factor = size / start.FontSize;
        ApplyTextShape(size, start.OutlineWidth * factor, start.ShadowX * factor, start.ShadowY * factor, start.ShadowBlur * factor);
    }

    public void RestoreShape(ImageLayerShape shape)
    {
        if (IsText) ApplyTextShape(shape.FontSize, shape.OutlineWidth, shape.ShadowX, shape.ShadowY, shape.ShadowBlur);
        else Resize(shape.Width, shape.Height);
        // Position goes through the clamping setters after the size is restored.
        X = shape.X;
        Y = shape.Y;
    }

    private void ApplyTextShape(double fontSize, double outline, double shadowX, double shadowY, double shadowBlur)
    {
        // Same clamp-and-round rule as Number; a non-finite value keeps the current field.
        double Clamped(double v, double min, double max, double current) => double.IsFinite(v) ? Math.Round(Math.Clamp(v, min, max), 1) : current;
        double newFont = Clamped(fontSize, 8, 400, _fontSize);
        double newOutline = Clamped(outline, 0, 40, _outlineWidth);
        double newShadowX = Clamped(shadowX, -200, 200, _shadowX);
        double newShadowY = Clamped(shadowY, -200, 200, _shadowY);
        double newBlur = Clamped(shadowBlur, 0, 64, _shadowBlur);
        // The comparison runs before assignment; all five properties are raised anyway so bindings
        // pick up the rounded values, but Changed fires only when something differs.
        bool changed = !_fontSize.Equals(newFont) || !_outlineWidth.Equals(newOutline) || !_shadowX.Equals(newShadowX) || !_shadowY.Equals(newShadowY) || !_shadowBlur.Equals(newBlur);
        _fontSize = newFont; _outlineWidth = newOutline; _shadowX = newShadowX; _shadowY = newShadowY; _shadowBlur = newBlur;
        Raise(nameof(FontSize)); Raise(nameof(OutlineWidth)); Raise(nameof(ShadowX)); Raise(nameof(ShadowY)); Raise(nameof(ShadowBlur));
        if (changed) Changed();
    }

    private Size TextSize => _textSize ??= MeasureText();
    private Size MeasureText()
    {
        var formatted = ImageComposer.CreateText(this);
        // Width includes trailing whitespace, and both sides are rounded up to whole units.
        return new(Math.Ceiling(formatted.WidthIncludingTrailingWhitespace), Math.Ceiling(formatted.Height));
    }

    private static string Bound(string value)
    {
        value ??= "";
        if (value.Length <= 2000) return value;
        // Trim at a code-point boundary, never between two UTF-16 surrogates.
        int length = 2000;
        // If the last kept char is a high surrogate, it is dropped so the pair is not split,
        // leaving 1999 chars.
        if (char.IsHighSurrogate(value[length - 1])) length--;
        return value[..length];
    }
    private void Number(ref double field, double value, double min, double max, bool positionOnly,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Out-of-range input is clamped, so FontSize 500 becomes 400.
        double bounded = double.IsFinite(value) ? Math.Round(Math.Clamp(value, min, max), 1) : field;
        bool changed = !field.Equals(bounded);
        field = bounded;
        // Raised even when unchanged so a control showing a rejected or clamped entry snaps back
        // to the stored value.
        Raise(name);
        if (!changed) return;
        if (positionOnly) VisualChanged?.Invoke(this, true);
        else Changed();
    }

    private void Resize(double width, double height)
    {
        // Invalid sizes change nothing, but Width and Height are still raised below so bindings
        // revert.
        if (double.IsFinite(width) && double.IsFinite(height) && width > 0 && height > 0)
        {
            if (KeepAspect)
            {
                // Shrinks uniformly until both sides fit 4096, then grows until both reach 8:
                // 8192x2048 becomes 4096x1024. When both limits cannot hold, as with 5000x5, the
                // clamp below decides the result.
                double factor = Math.Min(1, Math.Min(4096 / width, 4096 / height));
                factor = Math.Max(factor, 8 / width);
                factor = Math.Max(factor, 8 / height);
                width *= factor; height *= factor;
            }
            double newWidth = Math.Round(Math.Clamp(width, 8, 4096), 1);
            double newHeight = Math.Round(Math.Clamp(height, 8, 4096), 1);
            // Compared after rounding, so sub-0.05 changes raise no Changed.
            bool changed = !_width.Equals(newWidth) || !_height.Equals(newHeight);
            _width = newWidth;
            _height = newHeight;
            if (changed) Changed();
        }
        Raise(nameof(Width)); Raise(nameof(Height));
    }

    private void SetColor(ref Color field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An unparseable or identical color leaves the field unchanged; the property is still
        // raised so the edited text reverts.
        bool changed = ImageColors.TryParse(value, out Color color) && color != field;
        if (changed) field = color;
        Raise(name);
        if (changed) Changed();
    }
    /// <summary>
    /// Text layers re-raise Width and Height because both derive from the measurement just cleared.
    /// </summary>
    private void Changed() { _textSize = null; if (IsText) { Raise(nameof(Width)); Raise(nameof(Height)); } VisualChanged?.Invoke(this, false); }
}

/// <summary>
/// A value snapshot, so stored copies are unaffected by later edits to the layer.
/// </summary>
public readonly record struct ImageLayerShape(
    double X, double Y, double Width, double Height, double FontSize,
    double OutlineWidth, double ShadowX, double ShadowY, double ShadowBlur);

public static class ImageManipulation
{
    public static readonly ImageHandle[] Corners = [ImageHandle.TopLeft, ImageHandle.TopRight, ImageHandle.BottomRight, ImageHandle.BottomLeft];
    private const double MinScale = 0.01;

    /// <summary>
    /// Treats any handle whose value falls between TopLeft and BottomLeft as a corner.
    /// </summary>
    public static bool IsCorner(ImageHandle handle) => handle is >= ImageHandle.TopLeft and <= ImageHandle.BottomLeft;
    private static bool IsLeft(ImageHandle handle) => handle is ImageHandle.TopLeft or ImageHandle.BottomLeft;
    private static bool IsTop(ImageHandle handle) => handle is ImageHandle.TopLeft or ImageHandle.TopRight;
    public static Point Corner(Rect bounds, ImageHandle corner) => new(IsLeft(corner) ? bounds.Left : bounds.Right,
        IsTop(corner) ? bounds.Top : bounds.Bottom);
    /// <summary>
    /// The corner opposite the dragged one; it stays fixed while scaling.
    /// </summary>
    public static Point Anchor(Rect bounds, ImageHandle corner) => new(IsLeft(corner) ? bounds.Right : bounds.Left, IsTop(corner) ? bounds.Bottom : bounds.Top);

    public static (double X, double Y) CornerScale(Rect start, ImageHandle corner, Point pointer, bool keepAspect)
    {
        if (!IsCorner(corner)) return (1, 1);
        Point anchor = Anchor(start, corner);
        // Distance from the anchor to the pointer, positive when the pointer is on the dragged
        // corner's side of the anchor.
        double outwardX = IsLeft(corner) ? anchor.X - pointer.X : pointer.X - anchor.X;
        double outwardY = IsTop(corner) ? anchor.Y - pointer.Y : pointer.Y - anchor.Y;
        // Floored at 1 so the divisions below cannot divide by zero.
        double width = Math.Max(1, start.Width), height = Math.Max(1, start.Height);
        if (!double.IsFinite(outwardX) || !double.IsFinite(outwardY)) return (1, 1);
        if (keepAspect)
        {
            // Outward-pointer progress is projected on the box diagonal. A single
            // value drives both axes, so opposite-direction movement cannot cancel
            // itself out or freeze the layer.
            double factor = Math.Max(MinScale, (outwardX * width + outwardY * height) / (width * width + height * height));
            return (factor, factor);
        }
        // Each axis scales independently: outward (200,25) on a 100x50 box gives (2, 0.5).
        return (Math.Max(MinScale, outwardX / width), Math.Max(MinScale, outwardY / height));
    }

    /// <summary>
    /// Returns the top-left that puts the sized box against the anchor: for TopLeft, anchor
    /// (300,200) and size 100x50 give (200,150).
    /// </summary>
    public static Point PlaceFromAnchor(Point anchor, ImageHandle corner, double width, double height) => new(
        IsLeft(corner) ? anchor.X - width : anchor.X,
        IsTop(corner) ? anchor.Y - height : anchor.Y);

    /// <summary>
    /// Converts a drop-gap (0..count) into the final index after removing 'from'.
    /// Adjacent gaps intentionally resolve to the original item, avoiding pointless churn.
    /// </summary>
    public static int DropIndex(int from, int gap, int count)
    {
        // Invalid input returns from unchanged, which callers see as no move.
        if (count <= 0 || from < 0 || from >= count) return from;
        gap = Math.Clamp(gap, 0, count);
        // With from 2 and count 5, gaps 2 and 3 both give 2, gap 0 gives 0, and gap 5 gives 4.
        return gap <= from ? gap : gap - 1;
    }
}

public sealed class ImageDocument
{
    public int Width { get; private set; } = 1080;
    public int Height { get; private set; } = 1920;
    public bool Transparent { get; set; } = true;
    public Color Background { get; set; } = Colors.White;
    public ObservableCollection<ImageLayer> Layers { get; } = [];

    public long BitmapBytes => Layers.Sum(l => l.BitmapBytes);
    /// <summary>
    /// Allows at most 64 layers and 512 MiB of estimated bitmap memory, counting the new bitmap.
    /// </summary>
    public bool CanAdd(long bitmapBytes) => Layers.Count < 64
        && BitmapBytes + bitmapBytes <= 536870912L;

    public void Resize(int width, int height)
    {
        Width = Math.Clamp(width, 16, 4096);
        Height = Math.Clamp(height, 16, 4096);
        // Every layer is re-clamped so shrinking the canvas leaves each layer reachable.
        foreach (var layer in Layers) KeepReachable(layer);
    }
    public Point ClampPosition(ImageLayer layer, double x, double y)
    {
        double grip = 16;
        // At least 16 units of the layer stay on canvas: on a 1080-wide canvas a 200-wide layer
        // may sit from x -184 to 1064; layers narrower than 16 stop at 0.
        return new(Math.Clamp(x, grip - Math.Max(grip, layer.Width), Width - grip), Math.Clamp(y, grip - Math.Max(grip, layer.Height), Height - grip));
    }
    public void KeepReachable(ImageLayer layer)
    {
        var next = ClampPosition(layer, layer.X, layer.Y);
        // Assigns only on a difference so unmoved layers raise no events; the setter still clamps
        // to ±8192 and rounds.
        if (!next.X.Equals(layer.X)) layer.X = next.X;
        if (!next.Y.Equals(layer.Y)) layer.Y = next.Y;
    }
    /// <summary>
    /// The earliest layer in Layers that contains the point wins when layers overlap.
    /// </summary>
    public ImageLayer? HitTest(Point point) => Layers.FirstOrDefault(l => l.Bounds.Contains(point));
    public bool MoveLayer(ImageLayer layer, int delta)
    {
        int from = Layers.IndexOf(layer), to = from + delta;
        // The shift is relative and does not wrap; an out-of-range target returns false without
        // moving.
        if (from < 0 || to < 0 || to >= Layers.Count) return false;
        Layers.Move(from, to); return true;
    }
    public bool MoveLayerTo(ImageLayer layer, int index)
    {
        int from = Layers.IndexOf(layer);
        // An absolute target equal to the current index returns false, so no Move event is raised.
        if (from < 0 || index < 0 || index >= Layers.Count || index == from) return false;
        Layers.Move(from, index); return true;
    }
}
