/*
 * Defines which colour channels each countdown style uses and the preset colour for each of them.
 * Channels and Preset treat any style other than Cyan, Clean and Bold as Cute, so undefined enum
 * values get Cute's four channels. Every channel a style lists has a non-null preset, and the two
 * tables must be kept in step when a style or channel is added.
 */
namespace SOLLERIA.Core;

/// <summary>Pure per-style color semantics.</summary>
public static class CountdownTheme
{
    static readonly CountdownColorChannel[] CuteChannels =
    [
        CountdownColorChannel.Digit,
        CountdownColorChannel.Plate,
        CountdownColorChannel.Frame,
        CountdownColorChannel.Stroke,
    ];

    static readonly CountdownColorChannel[] CyanChannels =
    [
        CountdownColorChannel.Digit,
        CountdownColorChannel.Plate,
        CountdownColorChannel.Frame,
        CountdownColorChannel.Glow,
    ];

    static readonly CountdownColorChannel[] CleanChannels =
    [
        CountdownColorChannel.Digit,
        CountdownColorChannel.Glow,
    ];

    static readonly CountdownColorChannel[] BoldChannels =
    [
        CountdownColorChannel.Digit,
        CountdownColorChannel.Stroke,
    ];

    public static IReadOnlyList<CountdownColorChannel> Channels(CountdownStyle style)
    {
        return style switch
        {
            CountdownStyle.Cyan => CyanChannels,
            CountdownStyle.Clean => CleanChannels,
            CountdownStyle.Bold => BoldChannels,
            _ => CuteChannels,
        };
    }

    /// <summary>
    /// A linear search over the style's channel array, which holds at most four entries.
    /// </summary>
    public static bool Supports(CountdownStyle style, CountdownColorChannel channel)
    {
        return Channels(style).Contains(channel);
    }

    /// <summary>A deliberate preset for one listed channel; null for unlisted channels.</summary>
    public static string? Preset(CountdownStyle style, CountdownColorChannel channel)
    {
        // Order matters: the Cyan/Clean/Bold catch-all must come before the wildcard-style arms,
        // or those styles' unlisted channels would receive Cute colours instead of null.
        return (style, channel) switch
        {
            (CountdownStyle.Cyan, CountdownColorChannel.Digit) => "#5CF2FF",
            (CountdownStyle.Cyan, CountdownColorChannel.Plate) => "#06262E",
            (CountdownStyle.Cyan, CountdownColorChannel.Frame) => "#27E0F0",
            (CountdownStyle.Cyan, CountdownColorChannel.Glow) => "#27E0F0",
            (CountdownStyle.Clean, CountdownColorChannel.Digit) => "#14182B",
            (CountdownStyle.Clean, CountdownColorChannel.Glow) => "#FFFFFF",
            (CountdownStyle.Bold, CountdownColorChannel.Digit) => "#FFFFFF",
            (CountdownStyle.Bold, CountdownColorChannel.Stroke) => "#000000",
            (CountdownStyle.Cyan or CountdownStyle.Clean or CountdownStyle.Bold, _) => null,
            (_, CountdownColorChannel.Digit) => "#FFFFFF",
            (_, CountdownColorChannel.Plate) => "#FFD9E8",
            (_, CountdownColorChannel.Frame) => "#FF8FBC",
            (_, CountdownColorChannel.Stroke) => "#B0186E",
            _ => null,
        };
    }
}
