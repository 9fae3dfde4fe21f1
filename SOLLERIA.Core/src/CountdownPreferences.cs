/*
 * Holds persisted countdown settings and gift rules; Normalized returns a cleaned copy and leaves
 * the original unchanged. Numeric fields are clamped to ranges whose upper bound of 359,999
 * seconds equals 99:59:59. Undefined enum values fall back to defaults, and colours are reduced to
 * "#RRGGBB" or null.
 */
namespace SOLLERIA.Core;

public sealed class CountdownGiftRule
{
    public string GiftId { get; set; } = string.Empty;
    public string GiftName { get; set; } = string.Empty;
    /// <summary>
    /// Default amount for a new rule; Normalized keeps negative amounts within ±359,999.
    /// </summary>
    public long Amount { get; set; } = 60;
    public CountdownUnit Unit { get; set; }
}

public sealed class CountdownPreferences
{
    public const int MaxGiftRules = 100;
    public const int MaxGiftIdLength = 128;
    public const long MaxCoinThreshold = 1_000_000_000;
    public long DurationSeconds { get; set; } = 900;
    public CountdownStyle Style { get; set; }
    public long AdjustAmount { get; set; } = 10;
    public CountdownUnit AdjustUnit { get; set; }

    public bool GiftRulesEnabled { get; set; }
    public long CoinThreshold { get; set; } = 100;
    public long CoinSeconds { get; set; } = 60;
    public List<CountdownGiftRule> GiftRules { get; set; } = [];

    public string? DigitColor { get; set; }
    public string? PlateColor { get; set; }
    public string? FrameColor { get; set; }
    public string? StrokeColor { get; set; }
    public string? GlowColor { get; set; }

    /// <summary>
    /// Accepts six hex digits with an optional leading '#' and surrounding whitespace, and returns
    /// the upper-case "#RRGGBB" form or null; " #ab12cd " gives "#AB12CD", while "abc" or
    /// "#ab12cd0" gives null.
    /// </summary>
    public static string? NormalizeColor(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        var hex = raw.StartsWith('#') ? raw[1..] : raw;
        if (hex.Length != 6
            || !hex.All(char.IsAsciiHexDigit)) return null;
        return "#" + hex.ToUpperInvariant();
    }

    public CountdownPreferences Normalized()
    {
        var rules = new List<CountdownGiftRule>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A null rule list is treated as empty.
        foreach (var source in GiftRules ?? [])
        {
            // The 100-rule cap counts kept rules, so skipped entries do not use up slots.
            if (rules.Count >= MaxGiftRules) break;
            if (source is null) continue;
            var id = (source.GiftId ?? string.Empty).Trim();
            // Ids are trimmed before the empty, length and duplicate checks; for a repeated id the
            // first rule wins.
            if (id.Length > MaxGiftIdLength || id.Length == 0
                || !ids.Add(id)) continue;
            var name = (source.GiftName ?? string.Empty).Trim();
            rules.Add(new CountdownGiftRule
            {
                GiftId = id,
                GiftName = name.Length > MaxGiftIdLength
                    ? name[..MaxGiftIdLength]
                    : name,
                Amount = Math.Clamp(source.Amount, -CountdownTimer.MaxSeconds, CountdownTimer.MaxSeconds),
                Unit = Enum.IsDefined(source.Unit) ? source.Unit : CountdownUnit.Seconds,
            });
        }
        // DurationSeconds and AdjustAmount have a floor of 1, while CoinSeconds may be 0;
        // CoinThreshold stays between 1 and one billion.
        return new CountdownPreferences
        {
            DurationSeconds = Math.Clamp(DurationSeconds, 1, CountdownTimer.MaxSeconds),
            Style = Enum.IsDefined(Style) ? Style : CountdownStyle.Cute,
            AdjustAmount = Math.Clamp(AdjustAmount, 1, CountdownTimer.MaxSeconds),
            AdjustUnit = Enum.IsDefined(AdjustUnit)
                ? AdjustUnit : CountdownUnit.Seconds,
            GiftRulesEnabled = GiftRulesEnabled,
            CoinThreshold = Math.Clamp(CoinThreshold, 1, MaxCoinThreshold),
            CoinSeconds = Math.Clamp(CoinSeconds, 0, CountdownTimer.MaxSeconds),
            GiftRules = rules,
            DigitColor = NormalizeColor(DigitColor),
            PlateColor = NormalizeColor(PlateColor),
            FrameColor = NormalizeColor(FrameColor),
            StrokeColor = NormalizeColor(StrokeColor),
            GlowColor = NormalizeColor(GlowColor),
        };
    }
}
