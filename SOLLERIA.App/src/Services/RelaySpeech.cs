/*
 * Holds the settings and fixed-message exceptions used for a remote speech relay.
 * RelaySpeechTuning decides whether speed is applied by local playback.
 */
namespace SOLLERIA.App.Services;

/// <summary>Thrown only when this device's own relay copy is wrong; it carries no chat or network detail.</summary>
internal sealed class RelaySpeechSetupException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed, so nothing about the request or the message leaks through it.
    /// </summary>
    public RelaySpeechSetupException()
        : base("The selected voice is not set up on the speech relay.")
    {
    }
}

/// <summary>Carries a received message to the machine with the voice catalogue and engines.</summary>
internal sealed record RelaySpeechEndpoint(Uri Url, string Token);

/// <summary>The two settings a relay server can honour directly; Translate needs local audio pacing.</summary>
internal sealed record RelaySpeechTuning(string Voice, double Speed, double Pitch)
{
    public static RelaySpeechTuning Default { get; } = new("default", 1, 0);

    /// <summary>
    /// Only the "translate" voice applies speed locally.
    /// </summary>
    public bool UsesLocalSpeed => Voice == "translate";

    /// <summary>
    /// For any other voice the ratio stays 1 and Speed is left to the relay; with "translate" at
    /// Speed 1.5 playback runs at 1.5.
    /// </summary>
    public double PlaybackRatio => UsesLocalSpeed ? Speed : 1;
}

internal sealed class RelaySpeechException : InvalidOperationException
{
    /// <summary>
    /// As with the setup exception, the message is fixed and carries no detail about the failure.
    /// </summary>
    public RelaySpeechException() : base("The speech relay could not play this message.")
    {
    }
}
