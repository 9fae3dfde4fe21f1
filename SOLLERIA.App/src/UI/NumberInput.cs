/*
 * Turns text from numeric fields into bounded doubles, longs or ints, and formats numbers for
 * display and range-error messages. Each parser treats null as empty, trims input, and succeeds
 * only when the value lies within the inclusive min..max.
 */
using System;
using System.Globalization;
namespace SOLLERIA.App.UI;
/// <summary>Shared parsing/validation for numeric fields. It accepts
/// invariant decimals and the active locale's decimal separator.</summary>
public static class NumberInput
{
    const NumberStyles Styles = NumberStyles.Float;
    public static bool TryDouble(string? text, double min, double max, out double value)
    {
        text = (text ?? string.Empty).Trim();
        // Invariant parsing runs first, so "1.5" works under any culture. "1,5" fails there
        // because Float excludes thousands separators, then succeeds under a comma-decimal locale.
        // IsFinite rejects NaN and infinity.
        return (double.TryParse(text, Styles, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(text, Styles, Localization.Instance.Culture, out value)) &&
            double.IsFinite(value) && value >= min && value <= max;
    }
    /// <summary>
    /// Integers parse only in the invariant culture, so "1.0" or "1,000" fail.
    /// </summary>
    public static bool TryLong(string? text, long min, long max, out long value) =>
        long.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
        value >= min && value <= max;
    public static bool TryInt(string? text, int min, int max, out int value) =>
        int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
        value >= min && value <= max;
    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros: 2.50 becomes "2.5", 1.23456
    /// becomes "1.235".
    /// </summary>
    public static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    public static string RangeError(double min, double max) =>
        Localization.F("err_range", Format(min), Format(max));
    public static string IntegerError(long min, long max) =>
        Localization.F("err_integer", min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture));
}
