/*
 * Holds editable settings for one overlay kind. These are the enabled switch, three hex colour
 * strings each with a frozen preview brush, and a screen number whose live URL comes from a
 * delegate taking kind and screen. One regular expression checks the colour text for both the
 * IDataErrorInfo indexer and the brush builder, so an invalid hex shows an error and a fallback
 * swatch together.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>
/// One overlay surface's settings (a Display-page card): its enabled switch, its
/// colours, and its 1-based screen number for the live URL field.
/// </summary>
public sealed partial class OverlayVm : ObservableObject, System.ComponentModel.IDataErrorInfo
{
    private readonly Func<string, int, string> _url;   // (kind, page) → URL
    private bool _enabled;
    private string _foreground;
    private string _background;
    private string _accent;
    /// <summary>
    /// Starts at 1, the lowest value Screen accepts; the constructor reads no screen from the
    /// preference.
    /// </summary>
    private int _screen = 1;
    private string _preview = "0";

    public OverlayVm(string kind, OverlayPreference preference, Func<string, int, string> url)
    {
        Kind = kind;
        _url = url;
        _enabled = preference.Enabled;
        _foreground = preference.Foreground;
        _background = preference.Background;
        _accent = preference.Accent;
    }

    public string Kind { get; }

    /// <summary>
    /// True only for the Actions surface, whose card shows a screen number.
    /// </summary>
    public bool IsActionScreen => Kind == "actions";

    public string Title => Localization.T("overlay_" + Kind);
    public string Description => Localization.T("overlay_" + Kind + "_desc");

    /// <summary>Header glyph — the SAME per-kind icon the event rule rows use, so a stat/action reads as one family.</summary>
    public string Icon => Kind switch
    {
        "likes" => "Icon.Heart",
        "coins" => "Icon.Coins",
        "latest" => "Icon.Gift",
        "supporters" => "Icon.UserPlus",
        "points" => "Icon.PointsAdd",
        "chat" => "Icon.Chat",
        _ => "Icon.Monitor",
    };

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>The screen number, clamped to 1–5.</summary>
    public int Screen { get => _screen; set { if (Set(ref _screen, Math.Clamp(value, 1, 5))) Raise(nameof(Url)); } }

    // The live URL for this kind and screen.
    public string Url => _url(Kind, Screen);

    /// <summary>
    /// Each colour setter re-raises only its own brush, and only when Set reports a change.
    /// </summary>
    public string Foreground { get => _foreground; set { if (Set(ref _foreground, value)) Raise(nameof(ForegroundBrush)); } }
    public string Background { get => _background; set { if (Set(ref _background, value)) Raise(nameof(BackgroundBrush)); } }
    public string Accent { get => _accent; set { if (Set(ref _accent, value)) Raise(nameof(AccentBrush)); } }

    // Live swatch brushes — recomputed when the matching hex changes.
    public Brush ForegroundBrush => BrushOf(Foreground, Colors.White);
    /// <summary>
    /// Brushes are rebuilt on every read instead of cached; an invalid hex such as "#FFF" gives the
    /// fixed fallback colour instead of throwing.
    /// </summary>
    public Brush BackgroundBrush => BrushOf(Background, Color.FromRgb(0x26, 0x31, 0x55));
    public Brush AccentBrush => BrushOf(Accent, Color.FromRgb(0xFF, 0x72, 0x9E));

    /// <summary>Sample value shown on the card's preview.</summary>
    public string PreviewValue { get => _preview; set => Set(ref _preview, value); }

    /// <summary>Language flip: re-raise the localized title and description.</summary>
    public void RefreshLocalized()
    {
        // The colour properties are re-raised so bindings re-query the indexer and any colour
        // error appears in the new language.
        Raise(nameof(Title)); Raise(nameof(Description));
        Raise(nameof(Foreground)); Raise(nameof(Background)); Raise(nameof(Accent));
    }

    /// <summary>Recompute the displayed URL.</summary>
    public void RefreshUrl() => Raise(nameof(Url));

    #region Validation

    /// <summary>
    /// Empty: errors are reported per colour field only.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// All three colours follow the same rule; Enabled, Screen and PreviewValue are never
    /// validated.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(Foreground) => IsColor(Foreground) ? "" : Localization.T("err_color"),
        nameof(Background) => IsColor(Background) ? "" : Localization.T("err_color"),
        nameof(Accent) => IsColor(Accent) ? "" : Localization.T("err_color"),
        _ => "",
    };

    /// <summary>
    /// Accepts "#" followed by exactly 6 or 8 hex digits in either case: "#ff729e" and "#80FF729E"
    /// pass, while "#FFF", "FF729E" and "#FF729E " fail.
    /// </summary>
    [GeneratedRegex(@"^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")] private static partial Regex HexColor();
    /// <summary>
    /// Null is rejected before matching.
    /// </summary>
    public static bool IsColor(string? value) => value != null && HexColor().IsMatch(value);

    /// <summary>
    /// Frozen solid brush for a colour swatch, falling back when the hex is invalid.
    /// </summary>
    private static Brush BrushOf(string value, Color fallback)
    {
        // Theme.Hex is reached only after IsColor has passed, so it never sees malformed text.
        var brush = new SolidColorBrush(IsColor(value) ? Theme.Hex(value) : fallback);
        // Freezing makes the brush immutable, which lets WPF skip change tracking and use it from
        // any thread.
        brush.Freeze();
        return brush;
    }
    #endregion
}
