namespace SOLLERIA.SpeechServer;

/// <summary>
/// Routes a synthesis request to a provider and returns WAV bytes.
/// </summary>
public interface ITunedSpeechRouter
{
    /// <param name="defaultProvider">The default provider, used when
    /// <paramref name="selection"/> names no explicit provider of its own.</param>
    /// <param name="selection">Which provider, voice, and/or parameter
    /// overrides the client asked for.</param>
    /// <param name="defaultVoiceName">The default voice name for
    /// <paramref name="defaultProvider"/>, used when
    /// <paramref name="selection"/> names no voice.</param>
    Task<byte[]> SynthesizeAsync(
        ISpeechProvider defaultProvider,
        SpeechSelection selection,
        string defaultVoiceName,
        CancellationToken cancellationToken);
}
