/*
 * Speaks text through a speech relay. The endpoint is, in order: the signed-in account's shared
 * relay, the bundled relay through ResolveLocal (which restarts one that died), or the bundled
 * relay the app published.
 * The text and voice settings go out as one JSON POST with the endpoint's bearer token; the relay
 * answers with WAV or MP3 bytes, and the X-Speech-Playback header names a fallback voice it used.
 * The audio is then played on the chosen output device through RelaySpeechOutput.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace SOLLERIA.App.Services;

/// <summary>Which voice spoke: the relay's own, or one of its fallbacks.</summary>
internal enum SpeechPlayback { Relay, GoogleTranslate, Windows }

/// <summary>The chosen output device is gone.</summary>
internal sealed class RelaySpeechOutputUnavailableException() : InvalidOperationException("The speech output device is not available.");

/// <summary>The voice needs local speed pacing that playback can't apply.</summary>
internal sealed class RelaySpeechOutputSpeedException() : InvalidOperationException("This voice can't change speed on the selected output.");

/// <summary>The relay fell back to Windows speech, which has no Thai voice installed.</summary>
internal sealed class ThaiWindowsVoiceMissingException() : InvalidOperationException("No Thai Windows voice is installed.");

internal static class RelaySpeech
{
    public const string DefaultLoopbackHost = "127.0.0.1";
    public const int DefaultLoopbackPort = 5123;
    /// <summary>The bundled helper's first stdout line, e.g. "PORT 5123".</summary>
    public const string ReadyLinePrefix = "PORT ";
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromMilliseconds(10_000);
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly TimeSpan PlaybackLimit = TimeSpan.FromMinutes(2);

    public static RelaySpeechEndpoint? BundledEndpoint { get; set; }
    public static Func<RelaySpeechEndpoint?>? SharedAccountEndpoint { get; set; }
    public static Func<Task<RelaySpeechEndpoint?>>? ResolveLocal { get; set; }

    /// <summary>True when the account routes speech through its own relay.</summary>
    public static bool HasConfiguredRelay => SharedAccountEndpoint?.Invoke() is not null;
    public static bool IsConfigured => HasConfiguredRelay || BundledEndpoint is not null || ResolveLocal is not null;

    public static RelaySpeechEndpoint CreateEndpoint(string host, int port) =>
        new(new Uri($"http://{host}:{port}/api/speech"), "");

    public static bool IsWav(byte[] audio) =>
        audio is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'A', (byte)'V', (byte)'E', ..];

    /// <summary>Runs blocking device work off the caller's thread, bounded by the timeout.</summary>
    public static Task CheckDeviceAsync(Action check, TimeSpan timeout) => Task.Run(check).WaitAsync(timeout);

    public static async Task<SpeechPlayback> SpeakAsync(string text, double volume, RelaySpeechTuning tuning,
        string deviceId, CancellationToken token)
    {
        // Local pacing plays on the default output only, as the voice page's rule says.
        if (tuning.PlaybackRatio != 1 && deviceId.Length > 0) throw new RelaySpeechOutputSpeedException();
        var endpoint = SharedAccountEndpoint?.Invoke()
            ?? (ResolveLocal is { } resolve ? await resolve() : BundledEndpoint)
            ?? throw new RelaySpeechException();
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url)
        {
            Content = JsonContent.Create(new { text, voice = tuning.Voice, speed = tuning.Speed, pitch = tuning.Pitch }),
        };
        if (endpoint.Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Token);
        using var response = await Client.SendAsync(request, token);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity)
            throw new RelaySpeechSetupException();
        if (!response.IsSuccessStatusCode) throw new RelaySpeechException();
        var playback = response.Headers.TryGetValues("X-Speech-Playback", out var values) ? values.First() : "";
        if (playback == "windows-no-thai") throw new ThaiWindowsVoiceMissingException();
        var audio = await response.Content.ReadAsByteArrayAsync(token);
        await RelaySpeechOutput.PlayAsync(audio, volume, deviceId, PlaybackLimit, token, tuning.PlaybackRatio);
        return playback switch
        {
            "google-translate" => SpeechPlayback.GoogleTranslate,
            "windows" => SpeechPlayback.Windows,
            _ => SpeechPlayback.Relay,
        };
    }
}
