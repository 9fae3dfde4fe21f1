/*
 * Immutable records carry overlay data: a jar entry, the latest gift, and a widget snapshot with
 * settings, loosely typed items and a jar reserve. Clean turns viewer text into a single display
 * line capped at max UTF-16 units.
 */
namespace SOLLERIA.Core;

public sealed record LiveOverlayJarItem(
    long Sequence,
    long AtMs,
    string GiftId,
    string GiftName,
    int Drops,
    int Scale,
    long FirstDrop,
    long? CoinsPerGift = null);

public sealed record LiveOverlayLatestGiftItem(
    long Sequence,
    long AtMs,
    string Sender,
    string GiftId,
    string GiftName,
    long Count,
    long CoinsPerGift,
    long TotalCoins,
    bool Simulated);

public sealed record LiveOverlayWidgetState(
    string Widget,
    long Epoch,
    long Sequence,
    long ServerTimeMs,
    int Occupancy,
    int Capacity,
    LiveOverlayWidgetSettings Settings,
    IReadOnlyList<object> Items)
{
    /// <summary>
    /// A state built without setting a reserve gets an empty list rather than null.
    /// </summary>
    public IReadOnlyList<JarReserveItem> JarReserve { get; init; } = [];
}

public static class LiveOverlayText
{
    /// <summary>
    /// These two format characters survive Clean; every other format character is dropped.
    /// </summary>
    private const char ZeroWidthNonJoiner = '\u200C';
    private const char ZeroWidthJoiner = '\u200D';

    public static string Clean(string? text, int max)
    {
        // Null or empty text, or a max of zero or less, yields an empty string.
        if (string.IsNullOrEmpty(text) || max <= 0) return string.Empty;
        var builder = new System.Text.StringBuilder(Math.Min(text.Length, max));
        for (var i = 0; i < text!.Length; i++)
        {
            var character = text[i];
            // A valid pair is copied whole or not at all; with max 3 and "ab" followed by an
            // emoji, the pair would need 4 units, so the loop stops at "ab".
            if (char.IsHighSurrogate(character) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                if (builder.Length + 2 > max) break;
                builder.Append(character).Append(text[++i]);
                continue;
            }
            // Unpaired surrogates are dropped.
            if (char.IsSurrogate(character)) continue;
            var category = char.GetUnicodeCategory(character);
            if (category is System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.LineSeparator or
                System.Globalization.UnicodeCategory.ParagraphSeparator)
            {
                // Tabs, newlines and separators each become a space; other controls vanish.
                if (!char.IsWhiteSpace(character)) continue;
                character = ' ';
            }
            else
            {
                var preservedInvisible = character is ZeroWidthNonJoiner or ZeroWidthJoiner;
                if (category == System.Globalization.UnicodeCategory.Format && !preservedInvisible)
                    continue;
            }
            if (builder.Length + 1 > max) break;
            builder.Append(character);
        }
        // Trimming happens after the cut, so the result may be shorter than max.
        return builder.ToString().Trim();
    }
}
