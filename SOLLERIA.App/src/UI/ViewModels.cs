/*
 * View models for catalogue cards, screen links and language choices. GameCardVm keeps a snapshot
 * of the library's access record, so its access properties change only after RefreshAccess fetches
 * a new one. Text properties look up the current language on each read, and RefreshLocalized
 * re-raises them after a switch.
 */
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>A catalogue card, driven by the entry and the cached access record.</summary>
public sealed class GameCardVm : ObservableObject
{
    private readonly GameLibrary _library;
    private GameAccess _access;
    private bool _isRunning;
    private string? _installLabel;

    public GameCardVm(GameCatalogueEntry entry, GameLibrary library, bool hasSettings)
    {
        Entry = entry;
        _library = library;
        HasSettings = hasSettings;
        _access = library.Access(entry.Id);
    }

    public GameCatalogueEntry Entry { get; }
    public string Id => Entry.Id;
    public string Title => Localization.T(Entry.TitleKey);
    public string Description => Localization.T(Entry.DescriptionKey);
    public bool IsFree => Entry.IsFree;
    public bool IsNew => Entry.IsNew;
    public bool IsPopular => Entry.IsPopular;
    public bool HasSettings { get; }

    public GameAccessKind AccessKind => _access.Kind;
    public bool CanPlay => _access.CanPlay;
    public bool InMyGames => _access.InMyGames;
    public bool IsExpired => _access.Kind == GameAccessKind.Expired;
    public bool IsLocked => !_access.CanPlay;
    /// <summary>
    /// Settings need a game with settings that is in the user's games, and "farm-208" must also be
    /// playable.
    /// </summary>
    public bool CanOpenSettings => HasSettings && _access.InMyGames && (Id != "farm-208" || CanPlay);

    /// <summary>True while this catalogue game is running.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        // StartLabel and StateText depend on IsRunning, so they are raised too, but only when Set
        // reports a change.
        set { if (Set(ref _isRunning, value)) { Raise(nameof(StartLabel)); Raise(nameof(StateText)); } }
    }

    /// <summary>Set externally; overrides the default start label.</summary>
    internal string? InstallLabel { get => _installLabel; set { _installLabel = value; Raise(nameof(StartLabel)); } }

    public string StartLabel => _installLabel ?? Localization.T(IsRunning ? "game_open" : "library_start_game");
    public string StateText => Localization.T(IsRunning ? "game_state_running" : "game_state_stopped");

    /// <summary>
    /// Resource keys come from the enum member name, such as access_Rental and access_Rental_desc.
    /// </summary>
    public string AccessLabel => Localization.T("access_" + _access.Kind);
    /// <summary>
    /// A rental or pass with an expiry shows its end in local time, using the culture's short date
    /// and time. An expired entry with a date shows when it ran out. Any other case, including
    /// those kinds without a date, falls back to the kind's description.
    /// </summary>
    public string AccessDetail => _access.Kind switch
    {
        GameAccessKind.Rental or GameAccessKind.Pass when _access.ExpiresAt is { } expires =>
            Localization.F("access_rental_until", expires.ToLocalTime().ToString("g", Localization.Instance.Culture)),
        GameAccessKind.Expired when _access.ExpiresAt is { } expiredAt =>
            Localization.F("access_expired_on", expiredAt.ToLocalTime().ToString("g", Localization.Instance.Culture)),
        _ => Localization.T("access_" + _access.Kind + "_desc")
    };

    public void RefreshAccess()
    {
        _access = _library.Access(Entry.Id);
        RaiseAll();
    }

    public void RefreshLocalized() => RaiseAll();
}

/// <summary>A screen link, one row in the screen list.</summary>
public sealed class ScreenLinkVm : ObservableObject
{
    private string _url;

    public ScreenLinkVm(int screen, string url)
    {
        _url = url;
        Screen = screen;
    }

    public int Screen { get; }
    public string Label => Localization.F("screens_screen_n", Screen);
    public string Url { get => _url; set => Set(ref _url, value); }

    /// <summary>
    /// Label is the only localized text here.
    /// </summary>
    public void RefreshLocalized() => Raise(nameof(Label));
}

public sealed record LanguageOption(string Code, string NativeName);
