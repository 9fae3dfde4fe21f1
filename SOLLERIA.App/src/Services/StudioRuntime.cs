/*
 * Runs the studio's live session: it loads the saved profile, wires the event engine's accepted
 * gifts and events into countdowns, win counters, gift sounds and live overlays, and starts the
 * local overlay server and a background win worker. Nearly every setting change follows one
 * pattern: inside the gameplay lock, mutate the document, save it, and if the save throws, restore
 * the previous value and rethrow. Per-project saves first check that the target project is still
 * the active one and report false otherwise. Gift win deltas travel through a bounded channel to a
 * single worker that batches them per project before saving. Overlay artwork and gift icons are
 * warmed in the background and stopped by one shared cancellation source at disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed class StudioRuntime : IAsyncDisposable
{
    /// <summary>
    /// Owned gift-sound player; stopped on pause, session reset and when sounds are disabled, and
    /// disposed last at shutdown. It is made on first use, so a runtime without a window never
    /// loads the media player.
    /// </summary>
    private readonly Lazy<GiftSoundPlayer> _giftSoundPlayer;
    /// <summary>
    /// Background loop started at the end of the constructor; disposal completes the win queue and
    /// awaits this task so queued gifts are drained first.
    /// </summary>
    private readonly Task _winWorker;
    /// <summary>
    /// Created on first use only; several methods check IsValueCreated so that stopping or
    /// reconfiguring never builds a rehearsal session that was not already running.
    /// </summary>
    private readonly Lazy<RehearsalSession> _practice;
    /// <summary>
    /// Holds null when the catalogue could not be opened, and Lazy keeps that null, so variant
    /// matching and icon caching simply report false from then on.
    /// </summary>
    private readonly Lazy<GiftCatalogue?> _liveGiftCatalogue;
    private readonly LiveGiftIconWarmer _liveIconWarmer;
    /// <summary>
    /// Guarded by _artworkGate; set by each request and cleared by the worker at the start of each
    /// pass, so requests made during a pass cause one more pass.
    /// </summary>
    private bool _artworkRequested;

    internal StudioAccounts? SoundAccount { get; set; }

    /// <summary>
    /// First throws if no project carries the active id, so every caller relies on the document
    /// always naming an existing project.
    /// </summary>
    private GameProject ActiveProject() =>
        Document.Projects.First(project => project.Id == Document.ActiveProjectId);
    public GiftSoundSettings LoadGiftSounds() =>
        (ActiveProject().GiftSounds ?? new()).Normalize();
    /// <summary>
    /// Rejects the settings without saving when normalising dropped any rule; a null rule list
    /// counts as zero rules. Turning sounds off also stops anything already playing.
    /// </summary>
    public bool SaveGiftSounds(string projectId, GiftSoundSettings settings)
    {
        var normalized = settings.Normalize();
        if (normalized.Rules.Count != (settings.Rules?.Count ?? 0))
            return false;
        var applied = ChangeProjectValue(projectId, project =>
        {
            var previous = project.GiftSounds;
            project.GiftSounds = normalized;
            return () => project.GiftSounds = previous;
        });
        if (applied && !normalized.Enabled && _giftSoundPlayer.IsValueCreated)
            _giftSoundPlayer.Value.Stop();
        return applied;
    }
    public WinCounterSettings LoadWins() =>
        (ActiveProject().Wins ?? new(0, 10, 1, "crown", "mali")).Normalize();
    public event Action<string>? WinsChanged;
    /// <summary>
    /// Writes the layout to Helpers when help is true and to Pranks otherwise; the undo restores
    /// whichever of the two was replaced.
    /// </summary>
    internal bool SaveFarmBoard(string id, bool help, FarmBoardSettings layout) =>
        ChangeProjectValue(id, project =>
        {
            var before = help ? project.Helpers : project.Pranks;
            if (help) project.Helpers = layout; else project.Pranks = layout;
            return () => { if (help) project.Helpers = before; else project.Pranks = before; };
        });
    /// <summary>
    /// Stores a new dictionary built from map, so later edits to the caller's map do not reach the
    /// document.
    /// </summary>
    internal bool SaveFarmGifts(string projectId, Dictionary<string, string> map) =>
        ChangeProjectValue(projectId, project =>
        {
            var old = project.FarmGifts;
            project.FarmGifts = new(map);
            return () => project.FarmGifts = old;
        });
    /// <summary>
    /// Adds one win per receipt: a receipt equal to the stored one leaves wins untouched, so
    /// repeating the same round does not credit twice. The document is still saved and true
    /// returned for that repeat, and WinsChanged fires whenever the change applied.
    /// </summary>
    internal bool CreditFarmRound(string projectId, string receipt)
    {
        var changed = ChangeProjectValue(projectId, project =>
        {
            if (project.FarmReceipt == receipt)
                return () => { };
            var old = project.Wins;
            var before = project.FarmReceipt;
            project.Wins = (old ?? new(0, 10, 1, "crown", "mali"))
                .Normalize()
                .Adjust(1);
            project.FarmReceipt = receipt;
            return () =>
            {
                project.Wins = old ?? new(0, 10, 1, "crown", "mali");
                project.FarmReceipt = before;
            };
        });
        if (changed)
            WinsChanged?.Invoke(projectId);
        return changed;
    }
    public bool SaveWins(string projectId, WinCounterSettings next) =>
        UpdateWins(projectId, _ => next);
    public bool AdjustWins(string projectId, int delta) =>
        UpdateWins(projectId, current => current.Adjust(delta));
    /// <summary>
    /// Normalises the stored value before the edit and again after it, so both the edit and the
    /// saved result see clamped settings. WinsChanged is raised outside the locks, only when the
    /// project was active and the save succeeded.
    /// </summary>
    internal bool UpdateWins(
        string projectId,
        Func<WinCounterSettings, WinCounterSettings> edit)
    {
        var changed = ChangeProjectValue(projectId, project =>
        {
            var previous = project.Wins ?? new(0, 10, 1, "crown", "mali");
            project.Wins = edit(previous.Normalize()).Normalize();
            return () => project.Wins = previous;
        });
        if (changed)
            WinsChanged?.Invoke(projectId);
        return changed;
    }
    /// <summary>
    /// Core of the per-project saves: the callback mutates the active project and returns an undo
    /// action. It takes OverlayProjectGate first, the same lock SwitchProject holds, so no switch
    /// can happen between the active-id check and the save. Returns false without calling the
    /// callback when projectId is no longer active; a failed save runs the undo and rethrows.
    /// </summary>
    private bool ChangeProjectValue(
        string projectId,
        Func<GameProject, Action> change)
    {
        var applied = false;
        lock (OverlayProjectGate)
            Gameplay.WithLock(() =>
            {
                if (projectId != ActiveProjectId)
                    return;
                var revert = change(ActiveProject());
                try
                {
                    Store.Save(Document);
                    applied = true;
                }
                catch
                {
                    revert();
                    throw;
                }
            });
        return applied;
    }
    /// <summary>
    /// Loopback address of the win overlay; the path carries the active project id and the
    /// document's read key.
    /// </summary>
    public string WinsUrl =>
        $"http://127.0.0.1:{Host.Port}/overlay/wins/{ActiveProjectId}/{Document.ReadKey}/wins.html";
    /// <summary>
    /// Ids that are exactly equal, including two nulls, match at once; otherwise the catalogue
    /// decides by building a one-off event from the incoming id and its coin value.
    /// </summary>
    internal bool MatchesSoundGiftVariant(string? selected, string? incoming, long coins)
    {
        if (selected == incoming)
            return true;
        return MatchesGiftVariant(
            selected!,
            new() { GiftId = incoming!, CoinsPerGift = coins });
    }
    /// <summary>
    /// Simulated gifts never reach the win queue. When the project has no win rules nothing is
    /// written; when the bounded channel is full, TryWrite fails and that gift is only logged,
    /// never counted.
    /// </summary>
    private void EnqueueWins(AcceptedGift gift)
    {
        var project = ActiveProject();
        if (gift.IsSimulation)
            return;
        var rules = project.Wins?.Gifts;
        if (rules is { Length: > 0 } &&
            !_winQueue.Writer.TryWrite((project.Id, gift, rules)))
            System.Diagnostics.Trace.TraceWarning("WIN queue full");
    }
    /// <summary>
    /// Caps both the gift count and the final delta so the result always fits in an int.
    /// </summary>
    private const long MaximumGiftChange = 1999998;
    /// <summary>
    /// An exact id match wins over a catalogue variant match. The delta is the rule's Delta times
    /// the count, clamped: Delta 3 with Count 1,000,000 gives 3,000,000, which is clamped to
    /// 1,999,998. A missing rule, simulation, empty id or non-positive count gives 0.
    /// </summary>
    internal int GiftChange(AcceptedGift gift, WinGift[] rules)
    {
        if (gift.IsSimulation || gift.Count <= 0 || string.IsNullOrEmpty(gift.GiftId))
            return 0;
        var rule = rules.FirstOrDefault(r => r?.Id == gift.GiftId) ??
            rules.FirstOrDefault(r => r is not null &&
                MatchesSoundGiftVariant(r.Id, gift.GiftId, gift.CoinsPerGift));
        return (int)Math.Clamp(
            (rule?.Delta ?? 0) * Math.Min(gift.Count, MaximumGiftChange),
            -MaximumGiftChange,
            MaximumGiftChange);
    }
    /// <summary>
    /// Each wake-up takes up to 256 consecutive queued gifts that share the first item's project,
    /// peeking before each read so a gift for another project stays queued for the next batch. All
    /// non-zero deltas are then applied in one UpdateWins call, so a burst causes a single save; a
    /// batch whose project is no longer active is dropped by ChangeProjectValue.
    /// </summary>
    private async Task ProcessWinGifts()
    {
        while (await _winQueue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            try
            {
                if (!_winQueue.Reader.TryPeek(out var first))
                    continue;
                var projectId = first.ProjectId;
                var changes = new List<int>();
                for (var read = 0; read < 256 &&
                    _winQueue.Reader.TryPeek(out var queued) &&
                    queued.ProjectId == projectId &&
                    _winQueue.Reader.TryRead(out var next); read++)
                {
                    var change = GiftChange(next.Gift, next.Rules);
                    if (change != 0)
                        changes.Add(change);
                }
                if (changes.Count > 0)
                    UpdateWins(projectId, settings =>
                        changes.Aggregate(settings, (current, delta) =>
                            current.Adjust(delta)));
            }
            catch (Exception exception) when (
                exception is IOException or
                    UnauthorizedAccessException or
                    System.Security.Cryptography.CryptographicException)
            {
                System.Diagnostics.Trace.TraceWarning("WIN save failed");
            }
        }
    }
    /// <summary>
    /// A matching rule with Repeat set plays once per gift in the batch: a count of 5 queues five
    /// plays, otherwise a single play.
    /// </summary>
    private void QueueAcceptedGiftSound(AcceptedGift gift)
    {
        var rule = ActiveProject().GiftSounds?.Resolve(
            gift.GiftId,
            gift.CoinsPerGift,
            MatchesSoundGiftVariant);
        if (rule is not null)
            _giftSoundPlayer.Value.Queue(
                rule.Media,
                rule.Volume,
                rule.Repeat ? gift.Count : 1,
                rule.StartMs,
                rule.EndMs);
    }
    public SessionRecovery? Recovery { get; private set; }

    /// <summary>
    /// Opens the recovery session once and reuses it; the avatar caches and widget reset reach it
    /// only through the nullable Recovery property.
    /// </summary>
    public SessionRecovery OpenRecovery() => Recovery ??= SessionRecovery.Open(this);

    public ProfileStore Store { get; }
    public ProfileDocument Document { get; private set; }
    public EventEngine Engine { get; }
    public LocalStudioHost Host { get; }
    public MediaCatalog Media { get; }
    public GameAutomation Gameplay { get; }
    public GameLibrary GameLibrary { get; }
    internal OverlayPlayback Playback { get; }
    public ConcurrentDictionary<string, OverlayEffect> Effects => Playback.Effects;
    internal RehearsalSession Practice => _practice.Value;

    public Task<EventReceipt> SendRehearsalEventAsync(LiveEvent evt) => Practice.SendAsync(evt);

    /// <summary>
    /// Does nothing unless rehearsal was already started, so stopping never creates a session.
    /// </summary>
    internal void StopRehearsal()
    {
        if (!_practice.IsValueCreated) return;
        Practice.Engine.Pause();
        Practice.Playback.Clear();
    }

    public event Action? HarnessChanged;
    public event Action<string>? LocalChat;
    public ViewerIdentity? HarnessViewer { get; private set; }
    public int Blocks { get; private set; }
    public int Jumps { get; private set; }
    public int HarnessKeyCount { get; private set; }
    public long LastEffectSession { get; private set; }
    public string? StartupWarning { get; private set; }
    public CountdownTimer Countdown { get; }
    public ConcurrentQueue<string> ChatOutbox { get; } = new();
    public string HarnessLastKey { get; private set; } = "";
    /// <summary>
    /// Guards the harness counters and last key, which HarnessAction, RecordHarnessKey and Reset
    /// all write.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards _artworkRequested and _artworkWorker together, so a request cannot be lost between
    /// the worker's final check and its exit.
    /// </summary>
    private readonly object _artworkGate = new();
    private Task _artworkWorker = Task.CompletedTask;
    /// <summary>
    /// One token for all media imports and artwork warming; cancelled at disposal before those
    /// workers are awaited.
    /// </summary>
    private readonly CancellationTokenSource _mediaStop = new();

    /// <summary>
    /// The construction order matters: the document is loaded and its countdown and live-overlay
    /// settings are normalised and written back before the objects built from them. The engine is
    /// created before Gameplay, which then builds the engine's configuration. The win worker starts
    /// last, once everything it touches exists.
    /// </summary>
    public StudioRuntime(
        string? profileRoot = null,
        GameLibrary? gameLibrary = null,
        TimeProvider? countdownTime = null)
    {
        GameLibrary = gameLibrary ?? new GameLibrary();
        Store = new ProfileStore(profileRoot);
        Document = Store.Load();
        GameProjects.Ensure(Document);
        Media = new MediaCatalog(Store.DirectoryPath);
        _giftSoundPlayer = new(() => new GiftSoundPlayer(Media));
        Document.Countdown = (Document.Countdown
            ?? new CountdownPreferences()).Normalized();
        Countdown = new CountdownTimer(Document.Countdown, countdownTime);
        Document.LiveOverlays = (Document.LiveOverlays
            ?? new LiveOverlaySettings()).Normalized();
        LiveOverlays = new LiveOverlayStore(
            Document.ActiveProjectId,
            Document.LiveOverlays);
        // A catalogue that fails to open with a file, access or argument error yields null instead
        // of failing startup.
        _liveGiftCatalogue = new(() =>
        {
            try { return new GiftCatalogue(Store.DirectoryPath); }
            catch (Exception exception) when (
                exception is IOException or
                    UnauthorizedAccessException or
                    ArgumentException)
            { return null; }
        });
        _liveIconWarmer = new(CacheLiveGiftIconAsync);
        // Each avatar cache keeps only portraits whose key is still the current leader or
        // latest-gift key for that project, and any change marks the recovery session dirty.
        LeaderAvatar = new LatestGiftAvatar(key =>
            LiveOverlays.CurrentLeaderKey(key.Project) is { } current &&
            current == key, null,
            () => Recovery?.MarkDirty());
        LatestAvatar = new LatestGiftAvatar(key =>
            LiveOverlays.CurrentLatestGiftKey(key.Project) is { } current &&
            current == key, null,
            () => Recovery?.MarkDirty());
        // Accepted gifts always reach the countdown, but only live gifts feed the win queue and
        // gift sounds. A session reset clears sounds, overlay state, every avatar cache and the
        // remembered viewer portraits.
        Engine = new EventEngine(new DesktopActionExecutor(this))
        {
            MatchesGiftVariant = MatchesGiftVariant,
            AcceptedGiftSink = gift =>
            {
                Countdown.ApplyGift(gift);
                if (!gift.IsSimulation)
                {
                    EnqueueWins(gift);
                    QueueAcceptedGiftSound(gift);
                }
            },
            AcceptedEventSink = AcceptLiveOverlayEvent,
            SessionResetSink = session =>
            {
                if (_giftSoundPlayer.IsValueCreated) _giftSoundPlayer.Value.Stop();
                LiveOverlays.StartSession(session);
                LatestAvatar.Clear();
                LeaderAvatar.Clear();
                RankAvatars.Clear();
                _viewerPortraits.Clear();
            }
        };
        // Starts overlay state on the engine's current session id, so the first accepted events
        // are recorded against the same session.
        LiveOverlays.StartSession(Engine.GetSnapshot().SessionId);
        Gameplay = new GameAutomation(this);
        Engine.Configure(Gameplay.BuildConfiguration(Document.Configuration));
        Playback = new OverlayPlayback(Media);
        _practice = new(() => new(this));
        Host = new LocalStudioHost(this);
        _winWorker = Task.Run(ProcessWinGifts);
    }

    public LiveOverlayStore LiveOverlays { get; }
    internal bool MatchesGiftVariant(string selectedId, LiveEvent received) =>
        LiveGiftCatalogue?.MatchesGiftVariant(selectedId, received) ?? false;
    internal LatestGiftAvatar LeaderAvatar { get; }
    internal LatestGiftAvatar LatestAvatar { get; }
    internal event Action<string, AcceptedLiveEvent>? GameGift;
    /// <summary>
    /// Chat is always forwarded; a gift is forwarded only with a positive count and a non-empty
    /// gift id. Each event is tagged with the project active at that moment.
    /// </summary>
    internal void PublishGameGift(AcceptedLiveEvent evt)
    {
        if (evt.Kind is TriggerKind.Chat ||
            (evt.Kind == TriggerKind.Gift &&
             evt.Count > 0 &&
             !string.IsNullOrEmpty(evt.GiftId)))
            GameGift?.Invoke(ActiveProjectId, evt);
    }
    internal RankPortraitCache RankAvatars { get; } = new();
    /// <summary>
    /// Upper bound on remembered viewer avatars; at the cap, one existing entry is removed before a
    /// new user is added.
    /// </summary>
    private const int MaximumViewerPortraits = 512;
    private readonly Dictionary<string, string> _viewerPortraits = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most 2048 queued gifts; writers use TryWrite, so a full queue drops the gift
    /// instead of blocking the engine.
    /// </summary>
    private readonly Channel<(
        string ProjectId,
        AcceptedGift Gift,
        WinGift[] Rules)> _winQueue =
        Channel.CreateBounded<(string ProjectId, AcceptedGift Gift, WinGift[] Rules)>(2048);
    internal object OverlayProjectGate { get; } = new();
    /// <summary>
    /// Simulated events update overlays but skip all portrait handling. For live events, an avatar
    /// that comes with the event is remembered per user; without one, the remembered avatar is
    /// used, or an empty string. Rank portraits are offered for chat only while the chat-feed
    /// widget allows portraits (allowed when it is missing or unset) and for gifts only when the
    /// user is visible in the rank.
    /// </summary>
    private void AcceptLiveOverlayEvent(AcceptedLiveEvent accepted)
    {
        PublishGameGift(accepted);
        if (accepted.IsSimulation)
        {
            LiveOverlays.Apply(accepted);
            return;
        }
        var liveAvatar = ChatSpeechIdentity.SafeAvatarOrEmpty(accepted.AvatarUrl);
        if (accepted.UserId.Length > 0 && liveAvatar.Length > 0)
        {
            if (_viewerPortraits.Count >= MaximumViewerPortraits &&
                !_viewerPortraits.ContainsKey(accepted.UserId))
                _viewerPortraits.Remove(_viewerPortraits.Keys.First());
            _viewerPortraits[accepted.UserId] = liveAvatar;
        }
        else
            liveAvatar = _viewerPortraits.GetValueOrDefault(accepted.UserId) ?? "";
        if (accepted.Kind == TriggerKind.Chat &&
            liveAvatar.Length > 0 &&
            accepted.UserId.Length > 0 &&
            (Document.LiveOverlays.Widgets.GetValueOrDefault("chat-feed")
                ?.ChatPortraits ?? true))
            RankAvatars.Offer(Document.ActiveProjectId, accepted.UserId, liveAvatar);
        // Apply returns the key of the latest-gift entry it updated, if any; that key decides
        // whether the latest avatar is offered.
        var latestUpdated = LiveOverlays.Apply(accepted);
        if (accepted.Kind == TriggerKind.Gift &&
            liveAvatar.Length > 0 &&
            accepted.UserId.Length > 0 &&
            LiveOverlays.IsVisibleRank(accepted.UserId, accepted.SessionId))
            RankAvatars.Offer(Document.ActiveProjectId, accepted.UserId, liveAvatar);
        if (latestUpdated is { } latest)
            LatestAvatar.Offer(latest, liveAvatar);
        if (accepted.Kind == TriggerKind.Gift)
            _liveIconWarmer.TryEnqueue(accepted.GiftId);
        if (LiveOverlays.CurrentLeaderKey(
            Document.ActiveProjectId,
            accepted.UserId,
            accepted.SessionId) is { } leader)
            LeaderAvatar.OfferPortrait(leader, liveAvatar, accepted.Handle, accepted.UserId);
    }
    /// <summary>
    /// After shutdown begins this does nothing. Otherwise it flags a pass and starts a worker only
    /// when none is running.
    /// </summary>
    internal void RequestOverlayArtwork()
    {
        lock (_artworkGate)
        {
            if (_mediaStop.IsCancellationRequested) return;
            _artworkRequested = true;
            if (_artworkWorker.IsCompleted)
                _artworkWorker = Task.Run(WarmOverlayArtworkAsync);
        }
    }
    /// <summary>
    /// Loops while passes are requested. Each pass gathers the gift ids shown by the gift board,
    /// latest gift, jar items (newest first), jar reserve and jar sample gifts, de-duplicates them
    /// ordinally, and fetches only thumbnails missing from the cache. A pass stops early if the
    /// active project changes; the worker clears its own task reference under the lock before it
    /// exits.
    /// </summary>
    private async Task WarmOverlayArtworkAsync()
    {
        var cancellation = _mediaStop.Token;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                lock (_artworkGate)
                {
                    if (!_artworkRequested) { _artworkWorker = Task.CompletedTask; return; }
                    _artworkRequested = false;
                }
                var project = ActiveProjectId;
                var board = LiveOverlays.Read(project, "gift-board");
                var jar = LiveOverlays.Read(project, "jar");
                var latest = LiveOverlays.Read(project, "latest-gift");
                var catalogue = LiveGiftCatalogue;
                if (board is not null && jar is not null && latest is not null &&
                    catalogue is not null)
                {
                    foreach (var id in board.Settings.CaptionItems.Select(row => row.GiftId)
                        .Concat(latest.Items.OfType<LiveOverlayLatestGiftItem>()
                            .Select(row => row.GiftId))
                        .Concat(jar.Items.OfType<LiveOverlayJarItem>().Reverse()
                            .Select(row => row.GiftId))
                        .Concat(jar.JarReserve.Select(row => row.GiftId))
                        .Concat(JarSampleGifts.Select(catalogue.Snapshot.Gifts)
                            .Select(row => row.Id))
                        .Distinct(StringComparer.Ordinal))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (project != ActiveProjectId) break;
                        if (catalogue.TryGetCachedThumbnail(id) is null)
                            await CacheLiveGiftIconAsync(id, cancellation).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }
    internal GiftCatalogue? LiveGiftCatalogue => _liveGiftCatalogue.Value;

    /// <summary>
    /// Unknown widget names throw before any URL is formed.
    /// </summary>
    public string LiveOverlayUrl(string widget)
    {
        if (!LiveOverlayWidgets.IsKnown(widget))
            throw new ArgumentException("Unknown overlay widget.", nameof(widget));
        return $"http://127.0.0.1:{Host.Port}/overlay/live/{Document.ActiveProjectId}/{Document.ReadKey}/{widget}.html";
    }
    /// <summary>
    /// Clearing the widget also drops the matching avatar cache: latest-gift clears the latest
    /// avatar and top-gifter clears the leader avatar.
    /// </summary>
    public bool ResetLiveOverlayWidget(string projectId, string widget)
    {
        if (!LiveOverlays.ResetWidget(projectId, widget))
            return false;
        Recovery?.MarkDirty();
        if (widget == "latest-gift") LatestAvatar.Clear();
        if (widget == "top-gifter") LeaderAvatar.Clear();
        return true;
    }
    /// <summary>
    /// Saves before touching the live store; a failed save restores the previous settings, calls
    /// GameProjects.Capture and rethrows. The artwork request runs after the lock is released, and
    /// only when the gift-board caption ids changed in content or order.
    /// </summary>
    public bool SaveLiveOverlaySettings(string projectId, LiveOverlaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var next = settings.Normalized();
        var applied = false;
        var boardChanged = false;
        Gameplay.WithLock(() =>
        {
            if (projectId != Document.ActiveProjectId) return;
            var previous = Document.LiveOverlays;
            Document.LiveOverlays = next;
            try { Store.Save(Document); }
            catch { Document.LiveOverlays = previous; GameProjects.Capture(Document); throw; }
            // Only a visible roster change can ask the catalogue for artwork.
            boardChanged = !previous.Widgets["gift-board"].CaptionItems.Select(row => row.GiftId)
                .SequenceEqual(next.Widgets["gift-board"].CaptionItems.Select(row => row.GiftId));
            applied = LiveOverlays.SetSettings(projectId, next);
            if (_practice.IsValueCreated)
                Practice.Overlays.SetSettings(projectId, next);
        });
        if (applied && boardChanged) RequestOverlayArtwork();
        return applied;
    }
    /// <summary>
    /// Returns false when there is no catalogue or the gift is unknown, and true only when a
    /// thumbnail was obtained. Cancellation asked for through the caller's token propagates; a
    /// cancellation from any other source, and the listed network, file and argument errors, become
    /// false.
    /// </summary>
    public async Task<bool> CacheLiveGiftIconAsync(
        string giftId,
        CancellationToken cancellationToken = default)
    {
        var catalogue = LiveGiftCatalogue;
        if (catalogue is null || !catalogue.IsKnownGift(giftId))
            return false;
        try
        {
            // Live gifts are observed in memory; persist them before the
            // thumbnail lookup.
            await catalogue.FlushObservedAsync(cancellationToken);
            return await catalogue.GetThumbnailAsync(giftId, cancellationToken) is not null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancelled background icon fetch must not crash the runtime.
            return false;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or
            UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies to the whole document, not one project. The timers are reconfigured only after a
    /// successful save, since a failed save rethrows before reaching them.
    /// </summary>
    public void SaveCountdown(CountdownPreferences preferences)
    {
        var next = preferences.Normalized();
        Gameplay.WithLock(() =>
        {
            var previous = Document.Countdown;
            Document.Countdown = next;
            try { Store.Save(Document); }
            catch { Document.Countdown = previous; throw; }
        });
        Countdown.Configure(next);
        if (_practice.IsValueCreated)
            Practice.Countdown.Configure(next);
    }

    /// <summary>
    /// Unlike the other overlay URLs this one carries no project id, matching the document-wide
    /// countdown.
    /// </summary>
    public string CountdownOverlayUrl =>
        $"http://127.0.0.1:{Host.Port}/overlay/countdown/{Document.ReadKey}/countdown.html";

    /// <summary>
    /// Scans existing stored video copies for cleanup only when a saved profile already exists. Any
    /// failure is turned into StartupWarning, so the host start and the save after a failing step
    /// are skipped.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            TrySaveRetiredVideoCleanup(Store.HasSavedDocument);
            await Host.StartAsync();
            Store.Save(Document);
        }
        catch (Exception exception)
        {
            StartupWarning = "Local server: " + exception.Message;
        }
    }

    /// <summary>
    /// The JSON round trip gives the document its own copy of the configuration, so later edits to
    /// the caller's object do not leak in. The engine is reconfigured before saving; on failure the
    /// configuration, the project list (with the active project copied), the retired list and the
    /// engine configuration are all restored.
    /// </summary>
    public void Save(
        StudioConfiguration configuration,
        IReadOnlyList<string>? retiredVideos = null)
    {
        Gameplay.WithLock(() =>
        {
            var previous = Document.Configuration;
            // The active project is snapshotted so a failed save can restore it.
            var projectSnapshot = Document.Projects.Select(project =>
                project.Id == Document.ActiveProjectId
                    ? GameProjects.Copy(project)
                    : project)
                .ToList();
            var retiredSnapshot = Document.RetiredVideoAssets ?? [];
            var serialized = JsonSerializer.Serialize(configuration, ProfileStore.JsonOptions);
            var next = JsonSerializer.Deserialize<StudioConfiguration>(serialized, ProfileStore.JsonOptions)!;
            Engine.Configure(Gameplay.BuildConfiguration(next));
            Document.Configuration = next;
            // Appends newly retired videos to the existing list without ordinal duplicates; a null
            // or empty list leaves it as it was.
            if (retiredVideos?.Count > 0)
                Document.RetiredVideoAssets = retiredSnapshot.Concat(retiredVideos)
                    .Distinct(StringComparer.Ordinal).ToList();
            try { Store.Save(Document); }
            catch
            {
                Document.Configuration = previous;
                Document.Projects = projectSnapshot;
                Document.RetiredVideoAssets = retiredSnapshot;
                Engine.Configure(Gameplay.BuildConfiguration(previous));
                throw;
            }
        });
    }

    /// <summary>
    /// Builds the set of asset ids still in use: project media uses, references in every project's
    /// action steps, and older in-place copies in the assets folder matched by file name. Each
    /// candidate is reclaimed unless it is in use; entries that fail to reclaim stay listed for a
    /// later try. Unparseable, repeated or in-use entries leave the list. Returns whether the list
    /// changed so the caller knows to save.
    /// </summary>
    private bool ReclaimRetiredVideos(bool scanExisting)
    {
        var previous = Document.RetiredVideoAssets ?? [];
        if (previous.Count == 0 && !scanExisting) return false;
        var inUse = ProjectMedia.List(this)
            .Select(use => use.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assets = Path.Combine(Store.DirectoryPath, "assets");
        foreach (var step in Document.Projects
            .SelectMany(project => project.Configuration.Actions)
            .SelectMany(action => action.Steps))
        {
            if (MediaCatalog.TryParseReference(step.MediaPath, out var reference))
            { inUse.Add(reference.AssetId); continue; }
            // Older profiles keep an in-place video copy in the assets folder,
            // which must also be protected.
            var inspected = Media.InspectPreview(step.MediaPath);
            if (inspected is { State: MediaPreviewState.Ready } &&
                string.Equals(Path.GetDirectoryName(inspected.Path), assets,
                    StringComparison.OrdinalIgnoreCase))
                inUse.Add(Path.GetFileName(inspected.Path));
        }
        // With scanExisting, every stored video copy is a candidate, not only those already marked
        // retired.
        var candidates = scanExisting
            ? previous.Concat(Media.StoredVideoCopies())
            : previous;
        var retained = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in candidates)
        {
            if (!MediaCatalog.TryParseReference(asset, out var reference) ||
                !seen.Add(reference.AssetId))
                continue;
            if (inUse.Contains(reference.AssetId))
                continue;
            if (!Media.ReclaimVideoCopy(asset)) retained.Add(asset);
        }
        Document.RetiredVideoAssets = retained;
        return !previous.SequenceEqual(retained, StringComparer.Ordinal);
    }

    public void SaveDocument() => Store.Save(Document);
    /// <summary>
    /// Code 0 clears the shortcut; any other code must survive a decode and re-capture unchanged,
    /// otherwise it is rejected before anything is saved.
    /// </summary>
    internal void SaveSpeechToggleShortcut(int code)
    {
        var (modifiers, key) = SoundboardSettings.DecodeShortcut(code);
        if (code != 0 && SpeechToggleKeys.Capture(key, modifiers) != code)
            throw new ArgumentException(nameof(code));
        Gameplay.WithLock(() =>
        {
            var previous = Document.SpeechToggleShortcut;
            Document.SpeechToggleShortcut = code;
            try { Store.Save(Document); }
            catch { Document.SpeechToggleShortcut = previous; throw; }
        });
    }
    /// <summary>
    /// The recovery session is ended even when clearing the channel handle fails to save.
    /// </summary>
    internal void EndLiveOnSignOut()
    {
        try
        {
            WriteLiveChannel("");
        }
        finally
        {
            Recovery?.EndSession();
        }
    }
    /// <summary>
    /// Only a handle that normalises successfully is stored, and in its normalised form.
    /// </summary>
    internal void SaveLiveChannel(string handle)
    {
        if (!ChatSpeechIdentity.TryNormalizeHandle(handle, out var normalized))
            throw new ArgumentException(nameof(handle));
        WriteLiveChannel(normalized);
    }
    private void WriteLiveChannel(string normalized) =>
        Gameplay.WithLock(() =>
        {
            var previous = Document.LiveChannelHandle;
            Document.LiveChannelHandle = normalized;
            try { Store.Save(Document); }
            catch { Document.LiveChannelHandle = previous; throw; }
        });

    private static bool IsMediaStep(ActionStep step) =>
        step.Kind is ActionKind.Audio or ActionKind.Video or ActionKind.Image;

    /// <summary>
    /// Runs the import on the thread pool under the shutdown token, so disposal cancels pending
    /// imports.
    /// </summary>
    public Task<string> ImportMediaAsync(string path)
    {
        var cancellation = _mediaStop.Token;
        return Task.Run(() => Media.ImportReference(path, cancellation), cancellation);
    }

    /// <summary>
    /// Collects the paths on the calling thread: media steps of the active configuration whose
    /// paths are non-blank, absolute and not already references. The background task maps each path
    /// to its new reference and skips any file that fails with the listed errors, so the result may
    /// hold fewer entries than paths.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> ImportSavedMediaAsync()
    {
        var cancellation = _mediaStop.Token;
        var raw = Document.Configuration.Actions.SelectMany(a => a.Steps)
            .Where(IsMediaStep).Select(s => s.MediaPath)
            .Where(p => !string.IsNullOrWhiteSpace(p) &&
                !MediaCatalog.IsReferenceLike(p) && Path.IsPathFullyQualified(p))
            .Distinct(StringComparer.Ordinal).ToArray();
        return Task.Run(() =>
        {
            var migrated = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var path in raw)
            {
                cancellation.ThrowIfCancellationRequested();
                try { migrated[path] = Media.ImportReference(path, cancellation); }
                catch (Exception exception) when (exception is ArgumentException or
                    IOException or UnauthorizedAccessException or NotSupportedException) { }
            }
            return (IReadOnlyDictionary<string, string>)migrated;
        }, cancellation);
    }

    /// <summary>
    /// Returns true whenever the project is still active, even if no step changed. Steps are
    /// rewritten on a copy, and only to values that parse as references. Migrations are remembered
    /// only after the save succeeds.
    /// </summary>
    public bool ApplyMediaReferences(
        string projectId,
        IReadOnlyDictionary<string, string> references)
    {
        var completed = false;
        Gameplay.WithLock(() =>
        {
            // A project switch may have won while hashing/copying. Do not
            // modify a different project's actions.
            if (projectId != Document.ActiveProjectId) return;
            completed = true;
            var previous = Document.Configuration;
            var next = GameProjects.Copy(previous);
            var changed = false;
            foreach (var step in next.Actions.SelectMany(a => a.Steps).Where(IsMediaStep))
                if (references.TryGetValue(step.MediaPath, out var asset) &&
                    MediaCatalog.TryParseReference(asset, out _))
                { step.MediaPath = asset; changed = true; }
            if (!changed) return;
            Document.Configuration = next;
            try { Store.Save(Document); }
            catch { Document.Configuration = previous; GameProjects.Capture(Document); throw; }
            foreach (var migration in references)
                Media.RememberMigration(migration.Key, migration.Value);
        });
        return completed;
    }

    public IReadOnlyList<GameProject> Projects => Document.Projects;
    /// <summary>
    /// Increases once per project switch, so a caller holding an earlier value can tell that a
    /// switch happened.
    /// </summary>
    internal long ProjectGeneration { get; private set; }
    public string ActiveProjectId => Document.ActiveProjectId;

    public RehearsalLayout LoadRehearsal()
    {
        var project = Document.Projects.First(x => x.Id == ActiveProjectId);
        return (project.Rehearsal ?? new()).Clean(this);
    }

    /// <summary>
    /// Cleans the layout before storing it; returns false when the project is no longer active, and
    /// restores the old layout if the save throws.
    /// </summary>
    public bool SaveRehearsal(string projectId, RehearsalLayout layout)
    {
        var saved = false;
        Gameplay.WithLock(() =>
        {
            if (projectId != ActiveProjectId) return;
            var project = Document.Projects.First(x => x.Id == projectId);
            var previous = project.Rehearsal;
            project.Rehearsal = layout.Clean(this);
            try
            {
                Store.Save(Document);
                saved = true;
            }
            catch
            {
                project.Rehearsal = previous;
                throw;
            }
        });
        return saved;
    }

    public ImageDraft LoadImageDraft() =>
        Document.Projects.First(x => x.Id == ActiveProjectId).ImageDraft;

    /// <summary>
    /// Same active-project check and rollback as the rehearsal save, applied to the image draft.
    /// </summary>
    public bool SaveImageDraft(string projectId, ImageDraft draft)
    {
        var applied = false;
        Gameplay.WithLock(() =>
        {
            if (projectId != ActiveProjectId) return;
            var project = Document.Projects.First(x => x.Id == projectId);
            var previous = project.ImageDraft;
            project.ImageDraft = draft;
            try
            {
                Store.Save(Document);
                applied = true;
            }
            catch
            {
                project.ImageDraft = previous;
                throw;
            }
        });
        return applied;
    }

    public SoundboardSettings LoadSoundboard() =>
        (Document.Projects.First(project => project.Id == ActiveProjectId)
            .Soundboard ?? new()).Normalize();

    /// <summary>
    /// Stores the normalised settings; applied is set only after a successful save.
    /// </summary>
    public bool SaveSoundboard(string projectId, SoundboardSettings settings)
    {
        var applied = false;
        Gameplay.WithLock(() =>
        {
            if (projectId != ActiveProjectId)
                return;
            var project = Document.Projects.First(item => item.Id == projectId);
            var previous = project.Soundboard;
            project.Soundboard = settings.Normalize();
            try
            {
                Store.Save(Document);
            }
            catch
            {
                project.Soundboard = previous;
                throw;
            }
            applied = true;
        });
        return applied;
    }

    /// <summary>
    /// Captures the current state first so a duplicate starts from it. A duplicate gets fresh ids
    /// for the project, bindings, actions, steps and rules, and rule action links are remapped
    /// through the old-to-new map; ids not in the map are kept. A new blank project inherits only
    /// language, theme, port, chat speech and empty overlay slots. The new project is saved but not
    /// made active.
    /// </summary>
    public GameProject CreateProject(string name, bool duplicateCurrent = false)
    {
        GameProject next = null!;
        Gameplay.WithLock(() =>
        {
            GameProjects.Capture(Document);
            var active = Document.Projects.First(p => p.Id == Document.ActiveProjectId);
            if (duplicateCurrent)
            {
                next = GameProjects.Copy(active);
                next.Id = Guid.NewGuid().ToString("N");
                foreach (var owned in next.GameConfigurations.Values)
                    foreach (var binding in owned.Bindings)
                        binding.Id = Guid.NewGuid().ToString("N");
                var map = new Dictionary<string, string>();
                foreach (var action in next.Configuration.Actions)
                {
                    var id = Guid.NewGuid().ToString("N"); map[action.Id] = id; action.Id = id;
                    foreach (var step in action.Steps) step.Id = Guid.NewGuid().ToString("N");
                }
                foreach (var rule in next.Configuration.Rules)
                {
                    rule.Id = Guid.NewGuid().ToString("N");
                    if (map.TryGetValue(rule.ActionId, out var actionId)) rule.ActionId = actionId;
                    rule.ActionIds = rule.ActionIds.Select(a => map.TryGetValue(a, out var newId) ? newId : a).ToList();
                }
            }
            else
            {
                next = new();
                next.Configuration.Settings.Language = Document.Configuration.Settings.Language;
                next.Configuration.Settings.Theme = Document.Configuration.Settings.Theme;
                next.Configuration.Settings.Port = Document.Configuration.Settings.Port;
                next.Configuration.Settings.ChatSpeech = Document.Configuration.Settings.ChatSpeech.Copy();
                foreach (var key in Document.Overlays.Keys) next.Overlays[key] = new();
            }
            next.Name = GameProjects.ValidName(name);
            Document.Projects.Add(next);
            Store.Save(Document);
        });
        return next;
    }

    public void SwitchProject(string id)
    {
        lock (OverlayProjectGate)
            SwitchProjectCore(id);
    }

    /// <summary>
    /// The target's configuration takes the app-wide language, theme, port and chat speech from the
    /// current document. The engine is paused while the current project is captured and the target
    /// is bound, the session is reset and the document saved, and it resumes afterwards only if it
    /// was running before.
    /// </summary>
    private void SwitchProjectCore(string id)
    {
        if (id == Document.ActiveProjectId) return;
        var target = Document.Projects.FirstOrDefault(p => p.Id == id)
            ?? throw new ArgumentException("Unknown game project.");
        var configuration = GameProjects.Copy(target.Configuration);
        var settings = Document.Configuration.Settings;
        configuration.Settings.Language = settings.Language;
        configuration.Settings.Theme = settings.Theme;
        configuration.Settings.Port = settings.Port;
        configuration.Settings.ChatSpeech = settings.ChatSpeech.Copy();
        var resume = !Engine.GetSnapshot().Paused;
        Pause();
        Gameplay.ClearForProjectSwitch();
        GameProjects.Capture(Document);
        Engine.Configure(configuration);
        var liveOverlays = (target.LiveOverlays
            ?? new LiveOverlaySettings()).Normalized();
        LiveOverlays.BindProject(id, liveOverlays);
        ProjectGeneration++;
        Document.ActiveProjectId = id;
        Document.Configuration = configuration;
        // Overlay assignments are per project; copy the selected project's
        // display choices into the document's active fields.
        Document.Overlays = GameProjects.Copy(target.Overlays);
        Document.LiveOverlays = liveOverlays;
        // Copy the games and per-game configurations so the document does not
        // share the project's collections.
        Document.Games = GameProjects.Copy(target.Games);
        Document.GameConfigurations = GameProjects.Copy(target.GameConfigurations);
        if (_practice.IsValueCreated) Practice.SwitchProject();
        Reset();
        Store.Save(Document);
        if (resume) Resume();
    }

    public void RenameProject(string id, string name)
    {
        var project = Document.Projects.FirstOrDefault(p => p.Id == id)
            ?? throw new ArgumentException("Unknown game project.");
        Gameplay.WithLock(() =>
        {
            project.Name = GameProjects.ValidName(name);
            Store.Save(Document);
        });
    }

    /// <summary>
    /// At least one project must remain; deleting the active project first switches to the first
    /// other project.
    /// </summary>
    public void DeleteProject(string id)
    {
        if (Document.Projects.Count <= 1)
            throw new InvalidOperationException("Keep at least one game project.");
        var project = Document.Projects.FirstOrDefault(p => p.Id == id)
            ?? throw new ArgumentException("Unknown game project.");
        if (id == Document.ActiveProjectId)
            SwitchProject(Document.Projects.First(p => p.Id != id).Id);
        Gameplay.WithLock(() =>
        {
            Document.Projects.Remove(project);
            Store.Save(Document);
        });
    }

    /// <summary>
    /// Stops everything that can still act on the outside: the engine, playing effects, gift sounds
    /// and any keys or buttons held down.
    /// </summary>
    public void Pause() => Gameplay.WithLock(() =>
    {
        Engine.Pause();
        Playback.Clear();
        if (_giftSoundPlayer.IsValueCreated) _giftSoundPlayer.Value.Stop();
        WindowsInput.ReleaseAll();
    });
    public void Resume() => Gameplay.WithLock(Engine.Resume);
    /// <summary>
    /// Starts a new engine session and clears recovery state, playback and queued chat. The harness
    /// counters reset under _gate, and LastEffectSession is incremented so effects from the old
    /// session can be told apart.
    /// </summary>
    public void Reset() => Gameplay.WithLock(() =>
        {
            Engine.ResetSession();
            Recovery?.Discard();
            Recovery?.MarkDirty();
            Playback.Clear();
            ChatOutbox.Clear();
            WindowsInput.ReleaseAll();
            lock (_gate) { Blocks = 0; Jumps = 0; HarnessLastKey = ""; HarnessKeyCount = 0; HarnessViewer = null; LastEffectSession++; }
            HarnessChanged?.Invoke();
        });

    /// <summary>
    /// Count must be 1 to 100. Block and jump counts stay between 0 and 9999, so adding 100 to 9950
    /// blocks gives 9999. A supplied viewer is stored with its avatar passed through SafeOrEmpty.
    /// </summary>
    public void HarnessAction(string name, int count = 1, ViewerIdentity? viewer = null)
    {
        if (count is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(count));
        lock (_gate)
        {
            if (viewer is not null) HarnessViewer = viewer with { AvatarUrl = AvatarReference.SafeOrEmpty(viewer.AvatarUrl) };
            switch (name)
            {
                case "add-block": Blocks = Math.Min(9999, Blocks + count); break;
                case "remove-block": Blocks = Math.Max(0, Blocks - count); break;
                case "jump": Jumps = Math.Min(9999, Jumps + count); break;
                case "reset": Blocks = 0; Jumps = 0; break;
                default: throw new ArgumentException("Unknown harness action.");
            }
        }
        HarnessChanged?.Invoke();
    }
    /// <summary>
    /// Blank keys, keys longer than 80 characters and keys containing control characters are
    /// ignored without notifying listeners.
    /// </summary>
    public void RecordHarnessKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 80 || key.Any(char.IsControl))
            return;
        lock (_gate) { HarnessLastKey = key; HarnessKeyCount = Math.Min(9999, HarnessKeyCount + 1); }
        HarnessChanged?.Invoke();
    }
    /// <summary>
    /// After enqueueing, the oldest messages are dropped until at most ten remain.
    /// </summary>
    public void EmitChat(string text)
    {
        ChatOutbox.Enqueue(text);
        while (ChatOutbox.Count > 10) ChatOutbox.TryDequeue(out _);
        LocalChat?.Invoke(text);
    }
    /// <summary>
    /// The screen is clamped to 1 to 5, so 9 becomes 5. Every kind except "actions" also gets the
    /// active project id.
    /// </summary>
    public string OverlayUrl(string kind, int screen = 1)
    {
        var profileQuery = kind == "actions" ? "" : "&profile=" + ActiveProjectId;
        return $"http://127.0.0.1:{Host.Port}/overlay/{kind}?key={Document.ReadKey}&screen={Math.Clamp(screen, 1, 5)}{profileQuery}&view=.html";
    }
    /// <summary>
    /// The rehearsal's effects, marked as simulations, play on the same screens once it has started.
    /// </summary>
    public IReadOnlyList<OverlayEffect> ActiveEffects() => _practice.IsValueCreated
        ? [.. Playback.ActiveEffects(), .. Practice.Playback.ActiveEffects()]
        : Playback.ActiveEffects();

    /// <summary>
    /// Order matters: recovery closes first, then the media token is cancelled and the artwork
    /// worker awaited. Next come pausing, stopping the host and both engines, and completing the
    /// win queue, whose worker drains what is left. Retired videos are cleaned up and the icon
    /// warmer stopped before the catalogue's observed gifts are flushed, only if the catalogue was
    /// ever opened; the avatar caches and sound player go last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Recovery is not null) await Recovery.DisposeAsync();
        _mediaStop.Cancel(); Task artworkWorker;
        lock (_artworkGate) artworkWorker = _artworkWorker;
        await artworkWorker;
        Pause();
        await Host.DisposeAsync();
        if (_practice.IsValueCreated)
            await Practice.Engine.DisposeAsync();
        await Engine.DisposeAsync();
        _winQueue.Writer.TryComplete();
        await _winWorker;
        TrySaveRetiredVideoCleanup();
        await _liveIconWarmer.DisposeAsync();
        if (_liveGiftCatalogue.IsValueCreated &&
            LiveGiftCatalogue is { } catalogue)
            await catalogue.FlushObservedAsync(CancellationToken.None);
        await LatestAvatar.DisposeAsync();
        await LeaderAvatar.DisposeAsync();
        await RankAvatars.DisposeAsync();
        if (_giftSoundPlayer.IsValueCreated) await _giftSoundPlayer.Value.DisposeAsync();
    }

    /// <summary>
    /// File, access and Win32 errors during cleanup are ignored; the save happens only when the
    /// retired list changed.
    /// </summary>
    private void TrySaveRetiredVideoCleanup(
        bool scanExisting = false)
    {
        try { if (ReclaimRetiredVideos(scanExisting)) Store.Save(Document); }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Both calls pass the effect id and token to playback, which decides the result; an effect
    /// the live playback does not know is looked up in the rehearsal's.
    /// </summary>
    public PlaybackCompletionResult CompletePlayback(string effectId, string token) =>
        Playback.CompletePlayback(effectId, token) is var result && result == PlaybackCompletionResult.NotFound && _practice.IsValueCreated
            ? Practice.Playback.CompletePlayback(effectId, token) : result;

    public PlaybackCompletionResult VerifyPlayback(string effectId, string token) =>
        Playback.VerifyPlayback(effectId, token) is var result && result == PlaybackCompletionResult.NotFound && _practice.IsValueCreated
            ? Practice.Playback.VerifyPlayback(effectId, token) : result;
}
