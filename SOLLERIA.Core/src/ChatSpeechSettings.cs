/*
 * Holds the saved chat speech settings: auto-read, voice and tuning, output device, banned terms,
 * skip prefixes, audience and the blocked-viewer list, with the viewer and result records the
 * speech filter and identity checks pass around. IsValid checks every field against the ranges the
 * settings page allows, and ChatSpeechTerms parses the banned-term text one term a line.
 */
namespace SOLLERIA.Core;

public sealed class ChatSpeechSettings
{
    public const int MaxIntervalSeconds = 10;
    static readonly string[] KnownVoices = ["default", "translate"];

    public bool AutoRead { get; set; }
    public string VoiceId { get; set; } = "default";
    public int IntervalSeconds { get; set; } = 2;
    public double Speed { get; set; } = 1;
    public double Pitch { get; set; }
    public double Volume { get; set; } = 0.85;
    public string OutputDeviceId { get; set; } = string.Empty;
    public List<string> BlockTerms { get; set; } = [];
    public List<string> AllowTerms { get; set; } = [];
    public bool SkipBangPrefix { get; set; } = true;
    public bool SkipSlashPrefix { get; set; } = true;
    public bool SkipStarPrefix { get; set; } = true;
    public bool ReadEveryone { get; set; } = true;
    public bool ReadTeam { get; set; }
    public int MinimumTeamLevel { get; set; } = 1;
    public bool ReadFollowers { get; set; }
    public bool ReadSuperfans { get; set; }
    public bool ReadModerators { get; set; }
    public List<ChatSpeechBlockedViewer> BlockedViewers { get; set; } = [];

    public static bool IsKnownVoice(string? voiceId) => voiceId is not null && KnownVoices.Contains(voiceId, StringComparer.Ordinal);

    /// <summary>An empty id means the system's default output.</summary>
    public static bool IsValidOutputDeviceId(string? deviceId) => deviceId is { Length: <= 512 } && !deviceId.Any(char.IsControl);

    public bool IsValid() =>
        IsKnownVoice(VoiceId)
        && IntervalSeconds is >= 0 and <= MaxIntervalSeconds
        && double.IsFinite(Speed) && Speed is >= 0.5 and <= 1.5
        && double.IsFinite(Pitch) && Pitch is >= -6 and <= 6
        && double.IsFinite(Volume) && Volume is >= 0 and <= 1
        && IsValidOutputDeviceId(OutputDeviceId)
        && BlockTerms is not null
        && ChatSpeechTerms.TryParse(string.Join('\n', BlockTerms), out var terms) && terms.Count == BlockTerms.Count
        && MinimumTeamLevel is >= 1 and <= 999
        && BlockedViewers is not null && ChatSpeechIdentity.AreValid(BlockedViewers);

    public ChatSpeechSettings Copy() => new()
    {
        AutoRead = AutoRead,
        VoiceId = VoiceId ?? string.Empty,
        IntervalSeconds = IntervalSeconds,
        Speed = Speed,
        Pitch = Pitch,
        Volume = Volume,
        OutputDeviceId = OutputDeviceId ?? string.Empty,
        BlockTerms = [.. BlockTerms ?? []],
        AllowTerms = [.. AllowTerms ?? []],
        SkipBangPrefix = SkipBangPrefix,
        SkipSlashPrefix = SkipSlashPrefix,
        SkipStarPrefix = SkipStarPrefix,
        ReadEveryone = ReadEveryone,
        ReadTeam = ReadTeam,
        MinimumTeamLevel = MinimumTeamLevel,
        ReadFollowers = ReadFollowers,
        ReadSuperfans = ReadSuperfans,
        ReadModerators = ReadModerators,
        BlockedViewers = (BlockedViewers ?? []).Select(viewer => viewer?.Copy()!).ToList()
    };
}

public sealed class ChatSpeechBlockedViewer
{
    public string UserId { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public ChatSpeechBlockedViewer Copy() => new() { UserId = UserId, Handle = Handle, DisplayName = DisplayName };
}

/// <summary>A viewer seen in chat or found by a profile lookup; the handle is normalized.</summary>
public sealed record ChatSpeechViewer(string UserId, string Handle, string DisplayName, string AvatarUrl);

/// <summary>The filter's decision and, when accepted, the text to speak.</summary>
public sealed record ChatSpeechPreparation(ChatSpeechDecision Decision, string Text)
{
    public bool IsAccepted => Decision == ChatSpeechDecision.Accepted;
}

public static class ChatSpeechTerms
{
    public const int MaxTerms = 100;
    public const int MaxTermLength = 100;

    /// <summary>
    /// One term a line, trimmed; blank lines are skipped and repeats, ignoring case, are dropped.
    /// A term with control characters, an overlong term or too many terms fails the whole text.
    /// </summary>
    public static bool TryParse(string? text, out List<string> terms)
    {
        terms = [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            var term = line.Trim();
            if (term.Length == 0) continue;
            if (term.Length > MaxTermLength || term.Any(char.IsControl)) { terms = []; return false; }
            if (seen.Add(term)) terms.Add(term);
        }
        if (terms.Count <= MaxTerms) return true;
        terms = [];
        return false;
    }
}
