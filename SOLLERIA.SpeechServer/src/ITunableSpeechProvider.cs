namespace SOLLERIA.SpeechServer;

/// <summary>
/// A speech backend that accepts inline speed/pitch overrides per request.
/// </summary>
public interface ITunableSpeechProvider
{
    /// <param name="speed">Speech rate multiplier.</param>
    /// <param name="pitch">Pitch adjustment.</param>
    Task<byte[]> SynthesizeTunedAsync(
        string text,
        string voiceName,
        double speed,
        double pitch,
        CancellationToken cancellationToken);
}
