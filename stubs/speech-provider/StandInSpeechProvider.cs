// STAND-IN, not a speech synthesizer: the real speech engines can't be had here. It answers a
// 16 kHz mono 16-bit WAV computed from the text: one short tone per character, its frequency taken
// from the character and the voice name, its length from the speed, shifted by the pitch.
namespace SOLLERIA.SpeechServer;

public sealed class StandInSpeechProvider : ISpeechProvider, ITunableSpeechProvider
{
    public Task<byte[]> SynthesizeWavAsync(string text, string voiceName, CancellationToken cancellationToken) =>
        SynthesizeTunedAsync(text, voiceName, 1, 0, cancellationToken);

    public Task<byte[]> SynthesizeTunedAsync(string text, string voiceName, double speed, double pitch, CancellationToken cancellationToken)
    {
        const int rate = 16000;
        int perChar = (int)(rate * 0.08 / Math.Clamp(speed, 0.25, 4));
        double shift = Math.Pow(2, pitch / 12), voice = 1 + voiceName.Sum(c => c) % 7 / 10.0;
        var samples = new short[Math.Max(text.Length, 1) * perChar];
        for (int i = 0; i < text.Length; i++)
        {
            double hz = char.IsWhiteSpace(text[i]) ? 0 : (200 + text[i] % 40 * 15) * voice * shift;
            for (int n = 0; n < perChar; n++)
                samples[i * perChar + n] = (short)(Math.Sin(2 * Math.PI * hz * n / rate) * 8000);
        }
        using var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
        }
        return Task.FromResult(wav.ToArray());
    }
}
