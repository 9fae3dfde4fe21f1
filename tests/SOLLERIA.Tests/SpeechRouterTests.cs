using SOLLERIA.SpeechServer;

namespace SOLLERIA.Tests;

public class SpeechRouterTests
{
    private sealed class Provider(string name) : ISpeechProvider, ITunableSpeechProvider
    {
        public Task<byte[]> SynthesizeWavAsync(string text, string voiceName, CancellationToken cancellationToken) =>
            Task.FromResult(System.Text.Encoding.UTF8.GetBytes($"{name}|{text}|{voiceName}"));
        public Task<byte[]> SynthesizeTunedAsync(string text, string voiceName, double speed, double pitch, CancellationToken cancellationToken) =>
            Task.FromResult(System.Text.Encoding.UTF8.GetBytes($"{name}|{text}|{voiceName}|{speed}|{pitch}"));
    }

    private static async Task<string> Route(SpeechSelection selection) =>
        System.Text.Encoding.UTF8.GetString(await new TunedSpeechRouter("hi", new Dictionary<string, ISpeechProvider> { ["other"] = new Provider("other") })
            .SynthesizeAsync(new Provider("main"), selection, "base", CancellationToken.None));

    [Fact]
    public async Task The_router_takes_the_selection_else_the_defaults()
    {
        Assert.Equal("main|hi|base", await Route(new SpeechSelection()));
        Assert.Equal("other|hi|warm", await Route(new SpeechSelection("other", "warm")));
        Assert.Equal("main|hi|base|1|2", await Route(new SpeechSelection(Pitch: 2)));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Route(new SpeechSelection("missing")));
    }
}
