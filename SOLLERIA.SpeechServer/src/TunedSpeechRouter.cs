namespace SOLLERIA.SpeechServer;

/// <summary>
/// Routes one text: the selection's named provider or the default, its voice or the default voice,
/// and its speed/pitch overrides through a tunable provider (the unset one at 1 and 0).
/// </summary>
public sealed class TunedSpeechRouter(string text, IReadOnlyDictionary<string, ISpeechProvider> providers) : ITunedSpeechRouter
{
    public Task<byte[]> SynthesizeAsync(ISpeechProvider defaultProvider, SpeechSelection selection,
        string defaultVoiceName, CancellationToken cancellationToken)
    {
        var provider = selection.ProviderName is { } name
            ? providers.TryGetValue(name, out var named) ? named : throw new KeyNotFoundException(name)
            : defaultProvider;
        var voice = selection.VoiceName ?? defaultVoiceName;
        if (selection is { Speed: null, Pitch: null }) return provider.SynthesizeWavAsync(text, voice, cancellationToken);
        return provider is ITunableSpeechProvider tunable
            ? tunable.SynthesizeTunedAsync(text, voice, selection.Speed ?? 1, selection.Pitch ?? 0, cancellationToken)
            : throw new NotSupportedException(voice);
    }
}
