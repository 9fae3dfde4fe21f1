namespace SOLLERIA.SpeechServer;

/// <summary>
/// What a client asked for: a provider, a voice and speed/pitch overrides; each null part falls
/// back to the router's defaults.
/// </summary>
public sealed record SpeechSelection(
    string? ProviderName = null,
    string? VoiceName = null,
    double? Speed = null,
    double? Pitch = null);
