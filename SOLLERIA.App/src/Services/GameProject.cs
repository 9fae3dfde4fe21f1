/*
 * Holds one project's saved studio settings, including configuration, overlays, sounds, win
 * counter and two farm boards, along with its games and per-game settings. Every member starts
 * with a non-null default except the optional image draft.
 */
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed record FarmBoardSettings(bool Vertical = false, int Across = 4,
    int Gap = 12, int Size = 144, int Badge = 44, int Font = 32,
    double X = 0.5, double Y = 0.25, bool ShowTitle = false)
{
    /// <summary>
    /// Names and Order can be replaced only during initialization, but the collections themselves
    /// stay mutable.
    /// </summary>
    public Dictionary<string, string> Names { get; init; } = [];
    public string[] Order { get; init; } = [];
}

public sealed class GameProject
{
    /// <summary>
    /// Each new project gets a random GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public StudioConfiguration Configuration { get; set; } = new();
    public Dictionary<string, OverlayPreference> Overlays { get; set; } = new();
    public RehearsalLayout Rehearsal { get; set; } = new();
    public SoundboardSettings Soundboard { get; set; } = new();
    public GiftSoundSettings GiftSounds { get; set; } = new();
    public Dictionary<string, string> FarmGifts { get; set; } = new();
    public FarmBoardSettings Helpers { get; set; } = new();
    /// <summary>
    /// Pranks differs from Helpers only in its Y default, 0.66 instead of 0.25.
    /// </summary>
    public FarmBoardSettings Pranks { get; set; } = new() { Y = 0.66 };
    public string FarmReceipt { get; set; } = "";
    public WinCounterSettings Wins { get; set; } = new(0, 10, 1);
    public LiveOverlaySettings LiveOverlays { get; set; } = new();
    public List<LocalGame> Games { get; set; } = [];
    public Dictionary<string, OwnedGameSettings> GameConfigurations { get; set; } = new();
    public ImageDraft? ImageDraft { get; set; }
}
