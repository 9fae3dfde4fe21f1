/*
 * Builds the typeface choices offered to the user. Bundled families come first, loaded from the
 * app's Assets/Fonts folder, followed by installed families with symbol fonts and awkward names
 * filtered out. Each choice is named by a prefixed key and resolved once into a cached record. The
 * record's Render family appends a fallback chain. CoversText checks the Primary family's glyph
 * map to see whether a given weight can draw a string.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

/// <summary>One selectable typeface. Primary is the font itself; Render
/// appends the script fallback chain. Available is false when a bundled
/// font's files are missing.</summary>
public sealed record ImageFontChoice(string Key, string Label,
    FontFamily Primary, FontFamily Render, bool Available);

public static class ImageFonts
{
    public const string DefaultKey = $"{BundledPrefix}Mali";
    private const string BundledPrefix = "bundled:";
    private const string SystemPrefix = "system:";
    /// <summary>
    /// Render appends this list after the primary name, so characters the primary lacks are looked
    /// up in these families in order.
    /// </summary>
    private const string FallbackChain =
        "Leelawadee UI, Leelawadee, Tahoma, Segoe UI, Microsoft YaHei UI, Microsoft YaHei, SimSun";

    private static readonly string[] BundledFamilies = ["Mali", "Kanit"];

    // Glyph carriers that are not text glyphs. Bundled fonts and installed
    // Unicode text fonts remain eligible.
    private static readonly string[] SymbolFamilies =
        ["Wingdings", "Webdings", "Symbol", "Marlett",
         "Segoe MDL2 Assets", "Segoe Fluent Icons", "Segoe UI Symbol",
         "Segoe UI Emoji", "HoloLens MDL2 Assets"];

    /// <summary>
    /// Keys are compared exactly, so "system:Arial" and "system:arial" are separate entries. An
    /// unknown bundled key is cached under its own key even though Create returns the default
    /// family.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageFontChoice> Cache =
        new(StringComparer.Ordinal);

    public static IReadOnlyList<ImageFontChoice> Bundled
        => BundledFamilies.Select(f => Resolve(BundledPrefix + f)).ToArray();

    /// <summary>Bundled choices first, then installed families sorted by name.</summary>
    public static IReadOnlyList<ImageFontChoice> LoadAll()
    {
        // A comma or "#" would be read as list or location syntax once the name is placed in a
        // FontFamily string, so such names are dropped.
        var systemNames = Fonts.SystemFontFamilies.Select(f => f.Source)
            .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith('@') &&
                        !n.Contains('#') && !n.Contains(',') &&
                        !SymbolFamilies.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        return Bundled.Concat(systemNames.Select(n => Resolve(SystemPrefix + n))).ToArray();
    }

    public static ImageFontChoice Resolve(string? key)
        => Cache.GetOrAdd(string.IsNullOrWhiteSpace(key) ? DefaultKey : key, Create);

    private static ImageFontChoice Create(string key)
    {
        // System keys get Available set to true with no check, and the label is the raw family
        // name.
        if (key.StartsWith(SystemPrefix, StringComparison.Ordinal))
        {
            string name = key[SystemPrefix.Length..];
            return new(key, name, new FontFamily(name),
                new FontFamily(name + ", " + FallbackChain), true);
        }

        // Any key that is not a known bundled name falls back to the first bundled family, Mali.
        // This includes keys with no prefix.
        string family = key.StartsWith(BundledPrefix, StringComparison.Ordinal)
            ? key[BundledPrefix.Length..] : "";
        if (!BundledFamilies.Contains(family, StringComparer.Ordinal))
            family = BundledFamilies[0];
        string directory = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts") + Path.DirectorySeparatorChar;
        // Both the Regular and the Bold file must exist, and CoversText rejects choices without
        // them.
        bool available = File.Exists(Path.Combine(directory, family + "-Regular.ttf")) &&
                         File.Exists(Path.Combine(directory, family + "-Bold.ttf"));
        // The trailing separator makes this a folder URI, so "./#Mali" resolves inside
        // Assets/Fonts rather than in its parent folder.
        Uri folder = new(directory, UriKind.Absolute);
        return new(BundledPrefix + family, family,
            new FontFamily(folder, "./#" + family),
            new FontFamily(folder, "./#" + family + ", " + FallbackChain), available);
    }

    /// <summary>True when the font has a glyph for every actual text character.
    /// Whitespace, control and format characters are ignored.</summary>
    public static bool CoversText(ImageFontChoice font, string text, bool bold)
    {
        if (!font.Available) return false;
        var typeface = new Typeface(font.Primary, FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // If no glyph typeface can be obtained for this family and weight, the text counts as not
        // covered.
        if (!typeface.TryGetGlyphTypeface(out GlyphTypeface gt)) return false;
        var map = gt.CharacterToGlyphMap;
        // Runes are used so a surrogate pair is looked up as one code point. For "A B" only A and
        // B are checked, because the space is skipped.
        foreach (Rune r in text.EnumerateRunes())
            if (!Rune.IsControl(r) && !Rune.IsWhiteSpace(r) &&
                Rune.GetUnicodeCategory(r) != UnicodeCategory.Format &&
                !map.ContainsKey(r.Value)) return false;
        return true;
    }
}
