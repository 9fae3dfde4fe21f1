/*
 * Holds the profile's data classes: locally registered games, per-overlay colours, the portable
 * manifest used by backups, and ProfileDocument with configuration, projects, overlay settings,
 * countdown preferences and two random keys.
 */
using System.Security.Cryptography;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed class LocalGame
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Executable { get; set; } = "";
}

public sealed class OverlayPreference
{
    public bool Enabled { get; set; } = true;
    public string Foreground { get; set; } = "#FFFFFF";
    public string Background { get; set; } = "#263155";
    public string Accent { get; set; } = "#FF729E";
}

public sealed class PortableManifest
{
    /// <summary>
    /// PortableBackup accepts only version 1 manifests.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<GameProject> Projects { get; set; } = [];
    /// <summary>
    /// Set only when every project is captured.
    /// </summary>
    public CountdownPreferences? Countdown { get; set; }
}
public sealed class ProfileDocument
{
    public StudioConfiguration Configuration { get; set; } = new();
    public List<GameProject> Projects { get; set; } = [];
    public string LiveChannelHandle { get; set; } = "";
    public Dictionary<string, OwnedGameSettings> GameConfigurations { get; set; } = [];
    public string ActiveProjectId { get; set; } = "";
    public List<LocalGame> Games { get; set; } = [];
    public Dictionary<string, OverlayPreference> Overlays { get; set; } = [];
    public LiveOverlaySettings LiveOverlays { get; set; } = new();
    public CountdownPreferences Countdown { get; set; } = new();
    public int SpeechToggleShortcut { get; set; } = 0;
    public List<string> RetiredVideoAssets { get; set; } = [];
    /// <summary>
    /// Each new document gets fresh 64-character hex keys from 32 random bytes;
    /// PortableBackup.Capture erases both from exported data.
    /// </summary>
    public string WriteKey { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public string ReadKey { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
