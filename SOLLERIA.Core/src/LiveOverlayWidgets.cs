/*
 * Defines the overlay's widget ids, each setting's bounds and defaults, theme lists per widget,
 * fonts, colours and animations, plus the rule that picks a contrasting text outline. The theme
 * dictionary is keyed by the same strings as the widget constants, so ThemesFor works only for an
 * id that IsKnown accepts; any other id makes the dictionary lookup throw KeyNotFoundException.
 * Static initializers run in textual order: Themes feeds RankingThemes, both feed WidgetThemes,
 * and KnownThemes is built from WidgetThemes, so moving any of them above its source would leave
 * it reading null.
 */
namespace SOLLERIA.Core;

/// <summary>Catalog of the overlay's separate widgets.</summary>
public static class LiveOverlayWidgets
{
    /// <summary>
    /// Ids are compared ordinally, so casing must match exactly, for example "Jar" is not known.
    /// </summary>
    public const string Jar = "jar";
    public const string LikesTop = "likes-top";
    public const string GiftsTop = "gifts-top";
    public const string DualRanks = "dual-ranks";
    public const string TopGifter = "top-gifter";
    public const string Hearts = "hearts";
    public const string ChatFeed = "chat-feed";
    /// <summary>Board of the latest accepted gifts.</summary>
    public const string GiftBoard = "gift-board";

    /// <summary>Picture of a single latest gift.</summary>
    public const string LatestGift = "latest-gift";
    /// <summary>
    /// IsKnown checks against this list, so a new widget id must be added here and also given an
    /// entry in WidgetThemes, or ThemesFor would throw for it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Jar, LikesTop, GiftsTop, DualRanks, TopGifter, Hearts, ChatFeed, GiftBoard, LatestGift];

    /// <summary>True for the four leaderboard widget ids.</summary>
    public static bool IsRanking(string id) =>
        id is LikesTop or GiftsTop or DualRanks or TopGifter;

    /// <summary>True for any widget id listed in <see cref="All"/>.</summary>
    public static bool IsKnown(string widget) =>
        widget is not null && All.Contains(widget, StringComparer.Ordinal);
}

/// <summary>The overlay's configuration schema: defaults, bounds, themes, fonts, colors and animations.</summary>
public static class LiveOverlaySchema
{
    /// <summary>
    /// These limits are plain constants; this class only declares them and applies none of them.
    /// </summary>
    public const int MaxTitleLength = 40;
    public const int MaxCaptionItems = 48;
    public const int MaxCaptionLength = 40;
    public const int MaxGiftIdLength = 128;

    /// <summary>Rotation interval bounds (seconds) and default.</summary>
    public const int MinRotationSeconds = 2;
    /// <summary>
    /// The default of 6 seconds lies inside the 2 to 60 range.
    /// </summary>
    public const int MaxRotationSeconds = 60;
    public const int DefaultRotationSeconds = 6;

    /// <summary>Text size bounds (percent).</summary>
    public const int MinTextSizePercent = 70;
    public const int MaxTextSizePercent = 160;

    /// <summary>Outline thickness bounds (px) and default.</summary>
    public const int MinStrokeWidth = 1;
    public const int MaxStrokeWidth = 6;
    /// <summary>
    /// The default of 1 px is the thinnest outline the bounds allow.
    /// </summary>
    public const int DefaultStrokeWidth = 1;

    /// <summary>Name length bounds for ranking entries.</summary>
    public const int MinRankNameLength = 2;
    public const int MaxRankNameLength = 18;

    /// <summary>Dark and light stroke colors, picked by <see cref="EffectiveStroke"/> when the
    /// stroke color equals the text color.</summary>
    public const string DarkStroke = "#14182B";
    public const string LightStroke = "#FFFFFF";
    /// <summary>
    /// The same value also appears as the middle entry of CaptionAnimations, so that list always
    /// contains the default.
    /// </summary>
    public const string DefaultCaptionAnimation = "fade";

    /// <summary>Latest-gift bounds and defaults: minimum coins, display seconds and animation.</summary>
    public const int MinLatestMinCoins = 0;
    public const int MaxLatestMinCoins = 1_000_000;
    /// <summary>
    /// The default of 1 coin sits inside the 0 to 1,000,000 range.
    /// </summary>
    public const int DefaultLatestMinCoins = 1;
    public const int MinLatestSeconds = 2;
    public const int MaxLatestSeconds = 15;
    public const int DefaultLatestSeconds = 5;
    public const string DefaultLatestAnimation = "mole";
    /// <summary>
    /// The default animation is the first entry, so it is always among the offered choices.
    /// </summary>
    public static IReadOnlyList<string> LatestAnimations { get; } = [DefaultLatestAnimation, "ribbon", "lantern", "firework", "corgi", "whale", "lion", "animal"];

    /// <summary>The base theme set.</summary>
    public static IReadOnlyList<string> Themes { get; } = ["pearl", "midnight", "candy", "mint"];
    /// <summary>Themes the jar may be dressed in.</summary>
    public static IReadOnlyList<string> JarThemes { get; } = ["pearl", "candy", "midnight", "forest", "reef", "boat"];

    /// <summary>The base themes plus the showcase themes used by the leaderboard widgets.</summary>
    public static IReadOnlyList<string> RankingThemes { get; } =
        [..Themes, "cute", "arcade", "elegant"];

    /// <summary>The per-widget theme lists the picker offers.</summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> WidgetThemes =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["jar"] = JarThemes,
            ["likes-top"] = [.. RankingThemes, "pulse"],
            ["gifts-top"] = [.. RankingThemes, "ledger"],
            ["dual-ranks"] = ["pearl", "duet-royal", "duet-prism"],
            ["top-gifter"] = ["phoenix", "emerald", "cherry", "lunar", "lotus"],
            ["hearts"] = [.. Themes, "comet", "balloon", "origami"],
            ["chat-feed"] = ["pearl", "midnight", "subtitle", "portrait-chat"],
            ["gift-board"] = [.. Themes, "tag", "bubble", "cloud"],
            ["latest-gift"] = ["pearl", "postcard", "gallery"],
        };

    /// <summary>The theme list the picker offers for <paramref name="widget"/>.</summary>
    public static IReadOnlyList<string> ThemesFor(string widget) => WidgetThemes[widget];

    /// <summary>Every theme any widget offers, without duplicates.</summary>
    public static IReadOnlyList<string> KnownThemes { get; } =
        WidgetThemes.Values.SelectMany(themes => themes).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>Caption animation modes: off, fade (the default) and slide.</summary>
    public static IReadOnlyList<string> CaptionAnimations { get; } = ["off", DefaultCaptionAnimation, "slide"];

    /// <summary>Display font choices.</summary>
    public static IReadOnlyList<string> Fonts { get; } =
    [
        "sans",
        "rounded",
        "display",
        "serif",
        "mali",
        "kanit",
    ];

    /// <summary>The color palette the picker offers, led by the two stroke colors.</summary>
    public static IReadOnlyList<string> Colors { get; } =
    [
        LightStroke, DarkStroke,
        "#263155", "#2F5BEA", "#27E0F0", "#2BB673", "#FFD84D",
        "#FF9F43", "#FF729E", "#E5484D", "#9B5DE5", "#F4F1EA"
    ];

    /// <summary>
    /// The outline the stage actually draws: the chosen stroke color, except when it equals the
    /// text color. Then a contrasting stroke is picked: <see cref="DarkStroke"/> for light text and
    /// <see cref="LightStroke"/> for dark text.</summary>
    public static string EffectiveStroke(string textColor, string strokeColor)
    {
        // The match ignores case, so "#ffffff" against "#FFFFFF" counts as equal; any other pair
        // returns the chosen stroke unchanged, however little it contrasts.
        if (!string.Equals(textColor, strokeColor, StringComparison.OrdinalIgnoreCase))
            return strokeColor;
        // For example, white text with a white stroke gives a luminance of 255, which is light, so
        // DarkStroke is drawn.
        return IsLight(textColor) ? DarkStroke : LightStroke;
    }

    /// <returns>True when <paramref name="hex"/> is <c>#RRGGBB</c> with a luminance above 150, or
    /// when it is unparseable, so a corrupted value gets the dark outline.</returns>
    private static bool IsLight(string hex)
    {
        // Anything that is not exactly seven characters, does not start with '#', or has non-hex
        // digits counts as light and so gets the dark outline.
        if (hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            return true;
        // The channel weights are 0.299, 0.587 and 0.114. For "#2F5BEA" (47, 91, 234) that gives
        // about 94.1, which is not light, so LightStroke is used. For "#FFD84D" (255, 216, 77) it
        // gives about 211.8, which is light, so DarkStroke is used.
        return 0.299 * ((rgb >> 16) & 0xFF) + 0.587 * ((rgb >> 8) & 0xFF) + 0.114 * (rgb & 0xFF) > 150;
    }
}

/// <summary>One caption rule for a gift: its caption text and effect.</summary>
public sealed class LiveOverlayCaptionItem
{
    /// <summary>
    /// Empty defaults keep a new item free of null strings until the fields are set.
    /// </summary>
    public string GiftId { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    /// <summary>
    /// A new item starts with "inherit" unless another effect is assigned.
    /// </summary>
    public string Effect { get; set; } = "inherit";
}
