namespace SOLLERIA.SpeechServer;

/// <summary>
/// Contract for a TTS backend that returns WAV bytes.
/// </summary>
public interface ISpeechProvider
{
    /// <param name="text">Text to synthesize.</param>
    /// <param name="voiceName">Voice identifier owned by this provider.</param>
    Task<byte[]> SynthesizeWavAsync(string text, string voiceName, CancellationToken cancellationToken);
}
