using System.Text.Json;
using SOLLERIA.SpeechServer;

// One request per stdin line, {"text","voice","speed","pitch"} as the app's relay sends it; one
// answer per stdout line, the WAV in base64 or "ERR". Ends when stdin closes. "translate" is paced
// by the app's playback, so its speed is not applied here.
var providers = new Dictionary<string, ISpeechProvider> { ["standin"] = new StandInSpeechProvider() };
while (Console.ReadLine() is { } line)
{
    try
    {
        var request = JsonDocument.Parse(line).RootElement;
        var voice = request.GetProperty("voice").GetString() ?? "default";
        var selection = new SpeechSelection(null, voice,
            voice == "translate" ? null : request.GetProperty("speed").GetDouble(), request.GetProperty("pitch").GetDouble());
        var wav = await new TunedSpeechRouter(request.GetProperty("text").GetString() ?? "", providers)
            .SynthesizeAsync(providers["standin"], selection, "default", CancellationToken.None);
        Console.WriteLine(Convert.ToBase64String(wav));
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or NotSupportedException)
    {
        Console.WriteLine("ERR");
    }
}
