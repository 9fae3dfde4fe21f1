/*
 * Defines the data passed around the tool and checks uploaded sound clips. StudioConfiguration
 * copies itself, turning null lists into empty ones and rejecting null entries.
 * OnlineSound.IsValid checks a clip's metadata, while HasAudioHeader checks its leading bytes
 * against the declared extension.
 */
using System.Text.Json.Serialization;

namespace SOLLERIA.Core;

public sealed class StudioConfiguration
{
    public List<ActionDefinition> Actions { get; set; } = [];
    public List<EventRule> Rules { get; set; } = [];
    public StudioSettings Settings { get; set; } = new();

    /// <summary>
    /// Null lists are copied as empty, and a null Settings becomes defaults; a null action or rule
    /// throws ArgumentException instead of being dropped.
    /// </summary>
    internal StudioConfiguration Clone() => new()
    {
        Actions = [.. (Actions ?? []).Select(a => a?.Clone() ?? throw new ArgumentException("Action must not be null."))],
        Rules = [.. (Rules ?? []).Select(r => r?.Clone() ?? throw new ArgumentException("Rule must not be null."))],
        Settings = (Settings ?? new StudioSettings()).Clone()
    };
}

public sealed record Supporter(string UserId, string UserName, long Coins, long Points);
public sealed record ActivityRecord(DateTimeOffset Time, string Level, string Message);

public sealed record StudioSnapshot(
    string SessionId,
    long Likes,
    long Coins,
    long Gifts,
    long Follows,
    string LatestGift,
    string LatestUser,
    bool Paused,
    int QueueDepth,
    IReadOnlyList<Supporter> Supporters,
    IReadOnlyList<ActivityRecord> Activity);

public sealed record EventReceipt(bool Accepted, bool Duplicate, int ActionsQueued, string Reason)
{
    /// <summary>
    /// Left out of System.Text.Json output, so only the counts and reason are serialized.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> AdmittedActionIds { get; init; } = [];
}

/// <summary>
/// One sound clip.  The SHA-256 content key plus the extension is the stable id.
/// </summary>
public sealed record OnlineSound(string Sha256, string Extension, string Name, int Bytes)
{
    /// <summary>Payload ceiling.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;
    public const int MaxItems = 500;
    public string Id => Sha256 + Extension;

    /// <summary>Identity + sane bounds.  Names must not contain control characters.</summary>
    public bool IsValid =>
        Sha256 is { Length: 64 } && Sha256.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9')
        && Extension is ".mp3" or ".wav"
        && Bytes > 12 && Bytes <= MaxBytes
        && Name is { Length: > 0 and <= 64 } && !Name.Any(char.IsControl);

    /// <summary>
    /// Checks that the data starts with a WAV (RIFF/WAVE) or MP3 (ID3 tag or frame
    /// sync) header matching the given extension.
    /// </summary>
    public static bool HasAudioHeader(ReadOnlySpan<byte> data, string extension)
    {
        // Twelve bytes cover the RIFF tag, the size field and the WAVE tag at offset 8.
        if (data.Length < 12) return false;
        if (extension is ".wav")
            return data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WAVE"u8);
        // MP3 accepts an ID3 tag or an MPEG frame sync of 11 set bits, rejecting the reserved
        // version, the reserved layer and bitrate index 15. For FF FB 90 the sync matches, version
        // bits 0x18 and layer bits 0x02 are allowed, and the bitrate nibble 0x90 passes.
        return extension is ".mp3" && (
            data[..3].SequenceEqual("ID3"u8) ||
            (data[0] == 0xff && (data[1] & 0xe0) == 0xe0 &&
             (data[1] & 0x18) != 0x08 && (data[1] & 0x06) != 0 && (data[2] & 0xf0) != 0xf0));
    }
}
