/*
 * Runs test events through a private EventEngine whose sinks drive an isolated overlay store, a
 * countdown and sound playback. The constructor wires accepted gifts to the countdown, accepted
 * events to the overlays and the runtime, and session resets to the overlays. SendAsync
 * reconfigures the engine only when the runtime's configuration object changes. SwitchProject
 * pauses the engine while the overlays are rebound and everything is reset.
 */
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

/// <summary>The local half of testing: real event policy, isolated overlay truth and sound.</summary>
internal sealed class RehearsalSession
{
    private readonly StudioRuntime _runtime;
    private StudioConfiguration? _configured;

    internal EventEngine Engine { get; }
    internal LiveOverlayStore Overlays { get; }
    internal CountdownTimer Countdown { get; }
    internal OverlayPlayback Playback { get; }

    internal RehearsalSession(StudioRuntime runtime)
    {
        _runtime = runtime;
        Playback = new OverlayPlayback(runtime.Media);
        Overlays = new LiveOverlayStore(runtime.ActiveProjectId, runtime.Document.LiveOverlays);
        Countdown = new CountdownTimer(runtime.Document.Countdown);
        Engine = new EventEngine(new DesktopActionExecutor(runtime, Playback))
        {
            ReportAdmittedActions = true,
            MatchesGiftVariant = runtime.MatchesGiftVariant,
            AcceptedGiftSink = gift => Countdown.ApplyGift(gift),
            AcceptedEventSink = evt =>
            {
                Overlays.Apply(evt);
                runtime.PublishGameGift(evt);
            },
            SessionResetSink = Overlays.StartSession
        };
        // This starts the overlays in the engine's current session before any reset has fired
        // SessionResetSink.
        Overlays.StartSession(Engine.GetSnapshot().SessionId);
    }

    internal Task<EventReceipt> SendAsync(LiveEvent evt)
    {
        var configuration = _runtime.Document.Configuration;
        // The reference check skips copying and reconfiguring while the same configuration object
        // is still in use.
        if (!ReferenceEquals(configuration, _configured))
        {
            var copy = GameProjects.Copy(configuration);
            // Sound proves payload receipt locally; the dedicated panel never starts a relay request.
            copy.Settings.ChatSpeech.AutoRead = false;
            Engine.Configure(copy);
            _configured = configuration;
        }
        // Each event is marked as a simulation before processing.
        evt.IsSimulation = true;
        // The first event starts an idle countdown; a countdown that is running or in any other
        // state is left alone.
        if (Countdown.GetSnapshot().State == CountdownState.Idle) Countdown.Start();
        return Engine.ProcessAsync(evt);
    }

    /// <summary>Copies the selected project and replaces every isolated mini result and counter.</summary>
    internal void SwitchProject()
    {
        Engine.Pause();
        Overlays.BindProject(_runtime.ActiveProjectId, _runtime.Document.LiveOverlays);
        // Clearing the cached reference makes the next SendAsync configure the engine from the new
        // project.
        _configured = null;
        Reset();
        Engine.Resume();
    }

    internal void Reset()
    {
        Engine.ResetSession();
        Playback.Clear();
        Countdown.Reset();
    }
}
