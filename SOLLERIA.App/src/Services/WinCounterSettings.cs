/*
 * Keeps a counter's score, goal, step and display choices as an immutable record, where each
 * change returns a new copy through a with expression. Normalize replaces out-of-range numbers,
 * unknown names and malformed colours with bounds or defaults, and Adjust moves the score within
 * plus or minus Limit.
 */
namespace SOLLERIA.App.Services;

/// <summary>Operator controlled score, theme and run target data.</summary>
public sealed record WinCounterSettings(int Score = 0, int Goal = 10, int Step = 1,
    string Theme = "crown", string Font = "mali")
{
    /// <summary>
    /// Adjust adds in long before clamping to this bound, so 999_999 plus int.MaxValue yields
    /// 999_999 instead of overflowing.
    /// </summary>
    public const int Limit = 999_999;

    public string Motion { get; init; } = "slide";
    /// <summary>
    /// Normalize keeps Ink and Stroke only as '#' plus six hex digits, such as "#FF00aa"; anything
    /// else becomes null.
    /// </summary>
    public string? Ink { get; init; }
    public string? Stroke { get; init; }
    /// <summary>
    /// Minus one is both the default and the lowest value Normalize allows.
    /// </summary>
    public int Outline { get; init; } = -1;
    public int PlusKey { get; init; }
    public int MinusKey { get; init; }
    public WinGift[]? Gifts { get; init; }

    /// <summary>Returns only a well formed theme colour.</summary>
    private static string? Color(string? value) => value is { Length: 7 } and [ '#', .. var sample ]
        && sample.All(Uri.IsHexDigit) ? value : null;

    /// <summary>Applies safe bounds and display defaults.</summary>
    public WinCounterSettings Normalize() => this with
    {
        Score = Math.Clamp(Score, -Limit, Limit),
        Goal = Math.Clamp(Goal, 1, Limit),
        Step = Math.Clamp(Step, 1, Limit),
        Theme = Theme is "crown" or "candy" or "arcade" or "sugar" ? Theme : "crown",
        Font = Font is "pixel" or "cherry" or "mali" or "kanit" or "system" ? Font : "mali",
        Motion = Motion is "slide" or "pop" or "flip" or "off" ? Motion : "slide",
        Ink = Color(Ink),
        Stroke = Color(Stroke),
        Outline = Math.Clamp(Outline, -1, 10),
        Gifts = Gifts?.Where(g => g is
        {
            // A kept gift needs a non-null Name of at most 128 characters and a nonzero Delta; the
            // first gift per Id wins before the 256 cap, and null Gifts stays null.
            Id: { Length: > 0 and <= 128 },
            Name.Length: <= 128,
            Delta: not 0 and >= -Limit and <= Limit,
        }).DistinctBy(g => g.Id).Take(256).ToArray()
    };

    /// <summary>Moves the score by the given amount, clamped to the supported range.</summary>
    public WinCounterSettings Adjust(int delta) =>
        this with { Score = (int)Math.Clamp((long)Score + delta, -Limit, Limit) };
}
