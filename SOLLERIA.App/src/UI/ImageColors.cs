/*
 * Converts WPF colors to hex text, writing #RRGGBB when opaque and #AARRGGBB otherwise, and parses
 * either form back, with or without a leading #.
 */
using System.Globalization;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public static class ImageColors
{
    public static string ToHex(Color c) => c.A == 255
        ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
        : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    public static bool TryParse(string? value, out Color color)
    {
        color = Colors.Transparent;
        string text = (value ?? "").Trim();
        if (text.StartsWith('#'))
            text = text[1..];
        if ((text.Length != 6 && text.Length != 8) ||
            !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgb))
            return false;
        // Six digits mean fully opaque. With eight digits the top byte is alpha, so "80FF0000"
        // gives alpha 128 and red 255.
        byte alpha = text.Length == 8 ? (byte)(rgb >> 24) : (byte)255;
        color = Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }
}
