/*
 * Validates a clone of each live event, then rejects it if it belongs to another session, repeats
 * a remembered id or would overflow a counter; otherwise it updates totals and per-viewer coins,
 * matches enabled rules and writes work items into one of two bounded channels. Two background
 * loops, one reading actions and one reading chat speech, each run their items one at a time.
 * Every item carries the round, session id and batch it was queued under. Pause, ResetSession and
 * DisposeAsync bump the round and drain the channels, so items already read are discarded when
 * they start. All shared state is changed under _gate; token cancellation and Changed
 * notifications happen after the lock is released.
 */
using System.Globalization;
using System.Threading.Channels;

namespace SOLLERIA.Core;

/// <summary>
/// Bounded channel-backed FIFO queue that drains actions one at a time. Interruptions
/// cancel only the active action (skip-on-next); Pause/ResetSession drain the pending
/// backlog under a freshly rotated round. Everything else is lock-guarded so the serial
/// worker and the engine see a consistent round under contention.
/// </summary>
public sealed partial class EventEngine : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for a single event's Count, and also the largest channel capacity the
    /// constructor accepts.
    /// </summary>
    public const int MaxDeltaCount = 100_000;
    public const long MaxCoinsPerGift = 1_000_000;
    public const int MaxRepetitionsPerEvent = 20;
    /// <summary>
    /// Number of event ids remembered for duplicate detection before the oldest is forgotten.
    /// </summary>
    public const int DedupHistory = 10_000;
    public const int ActivityCapacity = 200;
    public const int MaxIdLength = 128;
    public const int MaxNameLength = 128;
    public const int MaxMessageLength = 500;
    public const int MaxTrackedUsers = 100_000;
    public const int MaxSnapshotSupporters = 100;
    public const long MaxPointsBalance = 1_000_000_000_000;
    /// <summary>
    /// Capacity of the speech channel, and the cap TryQueueChatSpeech applies to
    /// _pendingChatSpeech.
    /// </summary>
    public const int MaxPendingChatSpeech = 3;
    /// <summary>
    /// Taken from a default ChatSpeechSettings instance, so it does not follow intervals set later
    /// through Configure.
    /// </summary>
    public static readonly TimeSpan ChatSpeechCooldown = TimeSpan.FromSeconds(new ChatSpeechSettings().IntervalSeconds);
    /// <summary>
    /// CreateBounded(int) uses Wait mode, so TryWrite returns false instead of dropping an item
    /// once three are pending.
    /// </summary>
    readonly Channel<WorkItem> _speechQueue = Channel.CreateBounded<WorkItem>(MaxPendingChatSpeech);
    readonly Task _speechWorker;
    CancellationTokenSource? _speechCts;
    /// <summary>
    /// Bumped by DrainSpeech; speech items stamped with an older value are ignored by
    /// ExecuteItemAsync even when the round still matches.
    /// </summary>
    long _speechGeneration;
    /// <summary>
    /// Throttles the "Chat speech skipped" activity line to at most one every five seconds.
    /// </summary>
    DateTimeOffset _nextSkipReport;
    readonly IActionExecutor _executor;
    readonly TimeProvider _time;
    readonly Channel<WorkItem> _channel;
    readonly CancellationTokenSource _disposeCts = new();
    readonly Task _worker;
    readonly object _gate = new();
    readonly ActionDefinition _chatSpeechAction;
    string _chatSpeechStepId;
    /// <summary>
    /// Speech items written in the current round and not yet taken by the speech worker; added to
    /// the snapshot's queue length.
    /// </summary>
    int _pendingChatSpeech;
    Dictionary<string, ActionDefinition> _actions = new(StringComparer.Ordinal);
    /// <summary>
    /// (gift id, action id) pairs from enabled exact gift-id rules. A variant match skips these
    /// pairs so the exact rule stays the only one that runs them.
    /// </summary>
    HashSet<(string GiftId, string ActionId)> _exactGiftActions = new();
    List<EventRule> _rules = [];
    ChatSpeechSettings _chatSpeech = new();
    DateTimeOffset _nextChatSpeechAt = DateTimeOffset.MinValue;
    readonly ChatSpeechViewerIndex _recentViewers = new(ChatSpeechViewerIndex.DefaultCapacity);
    string _sessionId = NewId();
    /// <summary>
    /// Stamped on every work item. Any change makes items read earlier fail the round check when
    /// they start.
    /// </summary>
    long _round;
    /// <summary>
    /// One value per ProcessAsync or TriggerActionAsync call. All items queued by that call share
    /// it, which lets SkipCurrentIfNeeded tell the active item's batch apart.
    /// </summary>
    long _batchSequence;

    /// <summary>Concrete gift match rules (no gift name) may cross gift variants.</summary>
    public Func<string, LiveEvent, bool>? MatchesGiftVariant { private get; init; }
    bool _paused;
    bool _disposed;
    long _likes, _coins, _gifts, _follows;
    string _latestGift = string.Empty;
    string _latestUser = string.Empty;
    readonly HashSet<string> _seenIds = new(StringComparer.Ordinal);
    readonly Queue<string> _seenOrder = new();
    readonly Dictionary<string, UserState> _users = new(StringComparer.Ordinal);
    /// <summary>
    /// Leftover count per rule id, below that rule's threshold, carried into the next like or coin
    /// event.
    /// </summary>
    readonly Dictionary<string, long> _thresholdRemainders = new(StringComparer.Ordinal);
    /// <summary>
    /// Expiry times keyed by "r", "ru", "a" or "au" plus ids joined with newlines. This keeps rule
    /// and action cooldowns, global and per user, apart.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _cooldowns = new(StringComparer.Ordinal);
    readonly Queue<ActivityRecord> _activity = new();

    /// <summary>
    /// Item from the action channel that is currently running, with its token source. Speech items
    /// use _speechCts instead, so skip-on-next never interrupts speech.
    /// </summary>
    WorkItem? _current;
    CancellationTokenSource? _currentCts;

    /// <summary>
    /// Capacity must be between 1 and MaxDeltaCount. The built-in chat-speech action gets random
    /// ids for itself and its single TextToSpeech step, and ExecuteItemAsync recognises it by
    /// reference. Both workers run the same loop until their channel is completed or disposal
    /// cancels _disposeCts.
    /// </summary>
    public EventEngine(IActionExecutor executor, int capacity = 128, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(capacity, EventEngine.MaxDeltaCount);
        _executor = executor;
        _time = timeProvider ?? TimeProvider.System;
        _chatSpeechStepId = "chat-speech:" + NewId();
        _chatSpeechAction = new() { Id = "chat-speech:" + NewId(), Name = "Chat speech", Steps = [new() { Id = _chatSpeechStepId, Kind = ActionKind.TextToSpeech }] };
        _channel = System.Threading.Channels.Channel.CreateBounded<WorkItem>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            });
        _worker = Task.Run(() => RunWorkerAsync(_channel.Reader, _disposeCts.Token));
        _speechWorker = Task.Run(() => RunWorkerAsync(_speechQueue.Reader, _disposeCts.Token));
    }

    /// <summary>Invoked when observable state changes. May be called from any thread.</summary>
    public event Action? Changed;

    /// <summary>Reports admitted actions on the returned receipt (endpoint API).</summary>
    public bool ReportAdmittedActions { get; init; }

    /// <summary>Receives a gift payload once per admitted live gift that reaches rule matching (not while paused).</summary>
    public Action<AcceptedGift>? AcceptedGiftSink { private get; init; }

    /// <summary>Receives every newly admitted live event for the local overlay feed.</summary>
    public Action<AcceptedLiveEvent>? AcceptedEventSink { private get; init; }
    /// <summary>Receives a new overlay session identifier after a deliberate session reset.</summary>
    public Action<string>? SessionResetSink { private get; init; }
    /// <summary>Transient command id for automatic chat speech.</summary>
    public string ChatSpeechStepId => _chatSpeechStepId;
    /// <summary>Returns the runtime chat-speech snapshot.</summary>
    public ChatSpeechSettings GetChatSpeechSettings() { lock (_gate) return _chatSpeech.Copy(); }
    public ChatSpeechViewer? FindRecentViewer(string? handle) { lock (_gate) return _recentViewers.Find(handle); }

    /// <summary>
    /// Clones and validates the configuration and builds lookup tables before taking the lock.
    /// Under the lock only references are swapped, so a throw during preparation leaves the running
    /// configuration untouched.
    /// </summary>
    public void Configure(StudioConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var normalized = configuration.Clone();
        ConfigurationValidator.Validate(normalized);
        // ToDictionary throws on duplicate action ids, which happens before any engine state is
        // changed.
        var actions = normalized.Actions.ToDictionary(static a => a.Id, StringComparer.Ordinal);
        var exactGiftActions = normalized.Rules
            .Where(static r => r.Enabled && r.Trigger == TriggerKind.Gift && r.GiftId.Length > 0)
            .SelectMany(r => r.GetActionIds().Select(action => (r.GiftId, action)))
            .ToHashSet();
        var ruleIds = new HashSet<string>(normalized.Rules.Select(static r => r.Id), StringComparer.Ordinal);
        CancellationTokenSource? speech = null;
        lock (_gate)
        {
            ThrowIfDisposed();
            _actions = actions;
            _rules = normalized.Rules;
            _exactGiftActions = exactGiftActions;
            var chatSpeech = normalized.Settings.ChatSpeech;
            // A changed interval clears the next allowed read time, so the next chat message can
            // be spoken at once.
            if (_chatSpeech.IntervalSeconds != chatSpeech.IntervalSeconds) _nextChatSpeechAt = DateTimeOffset.MinValue;
            // Turning auto-read off drains pending speech and captures the running speech token,
            // which is cancelled once the lock is released.
            if (_chatSpeech.AutoRead && !chatSpeech.AutoRead) { speech = _speechCts; DrainSpeech(); }
            _chatSpeech = chatSpeech;
            // Drops leftovers for rule ids that no longer exist. ToList is needed because the
            // dictionary cannot be changed while its keys are enumerated.
            foreach (var key in _thresholdRemainders.Keys.Where(k => !ruleIds.Contains(k)).ToList())
            {
                _thresholdRemainders.Remove(key);
            }
            AddActivity("info", string.Create(CultureInfo.InvariantCulture, $"Configuration applied: {normalized.Actions.Count} actions, {normalized.Rules.Count} rules."));
        }
        // Cancel runs registered callbacks synchronously, so it is kept outside _gate.
        CancelQuietly(speech);
        RaiseChanged();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The checks run in order: field validation,
    /// then session, duplicate id, counter overflow and pause. Only an event that passes the first
    /// four is remembered, counted and published.
    /// </summary>
    public Task<EventReceipt> ProcessAsync(LiveEvent evt, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(evt);
        var normalized = evt.Clone();
        var invalid = ValidateEvent(normalized);
        if (invalid is not null)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                AddActivity("warn", "Event rejected: " + invalid);
            }
            RaiseChanged();
            return Task.FromResult(new EventReceipt(false, false, 0, "invalid:" + invalid));
        }

        CancellationTokenSource? toCancel = null;
        EventReceipt receipt;
        lock (_gate)
        {
            ThrowIfDisposed();
            // An empty session id is accepted and stamped with the current one. A non-empty id
            // from an earlier session, for example one from before ResetSession, is refused.
            if (normalized.SessionId.Length > 0 && !string.Equals(normalized.SessionId, _sessionId, StringComparison.Ordinal))
            {
                AddActivity("warn", "Event rejected: stale session.");
                receipt = new EventReceipt(false, false, 0, "stale_session");
            }
            else if (_seenIds.Contains(normalized.Id))
            {
                receipt = new EventReceipt(false, true, 0, "duplicate");
            }
            else if (!TryApplyCounters(normalized))
            {
                AddActivity("warn", "Event rejected: counter overflow.");
                receipt = new EventReceipt(false, false, 0, "overflow");
            }
            else
            {
                RememberId(normalized.Id);
                _recentViewers.Remember(normalized);
                normalized.SessionId = _sessionId;
                AddActivity("info", DescribeEvent(normalized));

                // While paused, totals, dedup history and recent viewers still update, but no rule
                // fires and the gift sink is not called.
                if (_paused)
                {
                    receipt = new EventReceipt(true, false, 0, "paused");
                }
                else
                {
                    receipt = MatchAndQueue(normalized, out toCancel);
                    if (normalized.Kind == TriggerKind.Gift)
                        PublishAcceptedGift(new(normalized.Id, normalized.GiftId, normalized.GiftName, normalized.Count, normalized.CoinsPerGift) { IsSimulation = normalized.IsSimulation });
                }
                // The overlay feed receives every admitted event, paused or not.
                PublishAcceptedEvent(normalized);
            }
        }
        CancelQuietly(toCancel);
        RaiseChanged();
        return Task.FromResult(receipt);
    }

    /// <summary>Direct dashboard trigger; bypasses event rules and deduplication but honours pause and per-action cooldowns.</summary>
    public Task<EventReceipt> TriggerActionAsync(string actionId, LiveEvent? context = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(actionId) || actionId.Length > MaxIdLength)
        {
            return Task.FromResult(new EventReceipt(false, false, 0, "invalid:actionId"));
        }
        // Without a context, a simulated Custom event stands in. An empty id is filled in because
        // ValidateEvent rejects blank ids.
        var normalized = context?.Clone() ?? new LiveEvent { Kind = TriggerKind.Custom, IsSimulation = true };
        if (normalized.Id.Length == 0) normalized.Id = NewId();
        var invalid = ValidateEvent(normalized);
        if (invalid is not null) return Task.FromResult(new EventReceipt(false, false, 0, "invalid:" + invalid));
        CancellationTokenSource? toCancel = null;
        EventReceipt receipt;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (normalized.SessionId.Length > 0 && !string.Equals(normalized.SessionId, _sessionId, StringComparison.Ordinal))
                receipt = new EventReceipt(false, false, 0, "stale_session");
            else if (_paused) receipt = new EventReceipt(false, false, 0, "paused");
            else
            {
                normalized.SessionId = _sessionId;
                var batch = ++_batchSequence;
                // A budget of one admits at most a single copy, whatever the action's combo
                // setting.
                var budget = 1;
                var admitted = TryAdmit(actionId, normalized, 1, batch, ref budget, out _, out var reason);
                if (admitted > 0)
                {
                    // A successful trigger interrupts a running skip-on-next action in the same
                    // way a rule match does.
                    toCancel = SkipCurrentIfNeeded(batch);
                    receipt = new EventReceipt(true, false, admitted, "ok");
                }
                else
                {
                    receipt = new EventReceipt(false, false, 0, reason);
                }
            }
        }
        CancelQuietly(toCancel);
        RaiseChanged();
        return Task.FromResult(receipt);
    }

    public StudioSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // Only viewers with coins or points are listed, ordered by coins, then points, then
            // id, capped at MaxSnapshotSupporters.
            var top = _users
                .Where(static p => p.Value.Coins > 0 || p.Value.Points > 0)
                .OrderByDescending(static p => p.Value.Coins)
                .ThenByDescending(static p => p.Value.Points)
                .ThenBy(static p => p.Key, StringComparer.Ordinal)
                .Take(MaxSnapshotSupporters)
                .Select(static p => new Supporter(p.Key, p.Value.UserName, p.Value.Coins, p.Value.Points))
                .ToArray();
            return new StudioSnapshot(
                _sessionId,
                _likes,
                _coins,
                _gifts,
                _follows,
                _latestGift,
                _latestUser,
                _paused,
                _channel.Reader.Count + _pendingChatSpeech,
                top,
                _activity.ToArray());
        }
    }

    /// <summary>
    /// Keeps totals and history, but cancels the running action and speech and discards everything
    /// queued. Resume does not bring drained items back.
    /// </summary>
    public void Pause()
    {
        CancellationTokenSource? toCancel, speech;
        lock (_gate)
        {
            ThrowIfDisposed();
            _paused = true;
            _round++; // Rejects/drains items the worker already dequeued but hasn't started.
            toCancel = _currentCts;
            speech = _speechCts;
            var drained = DrainQueue();
            // The drained count includes pending speech, because DrainQueue adds DrainSpeech's
            // count.
            AddActivity("warn", string.Create(CultureInfo.InvariantCulture, $"Paused. Cancelled active action and drained {drained} queued."));
        }
        CancelQuietly(toCancel);
        CancelQuietly(speech);
        RaiseChanged();
    }

    public void Resume()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_paused)
            {
                return;
            }
            _paused = false;
            AddActivity("info", "Resumed.");
        }
        RaiseChanged();
    }

    /// <summary>Clears counters, dedup history, cooldowns and users; rotates the round so old dequeued items are rejected.</summary>
    public void ResetSession()
    {
        CancellationTokenSource? toCancel, speech;
        lock (_gate)
        {
            ThrowIfDisposed();
            _round++;
            // The new session id also blocks the points refund for actions still running, since
            // the refund requires a matching session.
            _sessionId = NewId();
            toCancel = _currentCts;
            speech = _speechCts;
            DrainQueue();
            _likes = _coins = _gifts = _follows = 0;
            _latestGift = _latestUser = string.Empty;
            _seenIds.Clear();
            _seenOrder.Clear();
            _users.Clear();
            _thresholdRemainders.Clear();
            _cooldowns.Clear();
            _recentViewers.Clear();
            // The reset sink is called while _gate is held, and any exception it throws is
            // swallowed.
            PublishSessionReset(_sessionId);
            AddActivity("info", "Session reset.");
        }
        CancelQuietly(toCancel);
        CancelQuietly(speech);
        RaiseChanged();
    }

    /// <summary>Current balance of the user; 0 for unknown users.</summary>
    public long GetPoints(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return 0;
        }
        lock (_gate)
        {
            return _users.TryGetValue(userId, out var state) ? state.Points : 0;
        }
    }

    /// <summary>
    /// A second call returns at once. Completing both writers lets each worker's WaitToReadAsync
    /// return false. Cancelling _disposeCts ends a pending wait, and the token source is disposed
    /// only after both workers have finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? toCancel, speech;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _round++;
            toCancel = _currentCts;
            speech = _speechCts;
            DrainQueue();
        }
        CancelQuietly(toCancel);
        CancelQuietly(speech);
        _speechQueue.Writer.TryComplete();
        _channel.Writer.TryComplete();
        CancelQuietly(_disposeCts);
        try { await Task.WhenAll(_worker, _speechWorker).ConfigureAwait(false); } catch (OperationCanceledException) { }
        _disposeCts.Dispose();
    }

    /// <summary>
    /// Caller holds _gate. Rules are walked in configuration order and share one budget of
    /// MaxRepetitionsPerEvent admitted copies. Once the budget runs out or the queue fills, later
    /// rules are not evaluated.
    /// </summary>
    EventReceipt MatchAndQueue(LiveEvent e, out CancellationTokenSource? toCancel)
    {
        toCancel = null;
        var admittedActionIds = ReportAdmittedActions ? new List<string>() : null;
        var batch = ++_batchSequence;
        var budget = MaxRepetitionsPerEvent; // Actions admitted by this event, across all rules.
        var total = 0;
        var truncated = false;
        var queueFull = false;
        var now = _time.GetUtcNow();
        HashSet<string>? variantActions = null;

        foreach (var rule in _rules)
        {
            if (!rule.Enabled)
            {
                continue;
            }
            // Set when a gift-id rule fires only through MatchesGiftVariant and not by an
            // identical gift id.
            var variantMatch = false;
            long times;
            switch (rule.Trigger)
            {
                case TriggerKind.Gift:
                    if (e.Kind != TriggerKind.Gift)
                    {
                        continue;
                    }
                    if (rule.GiftId.Length > 0)
                    {
                        if (rule.GiftId != e.GiftId)
                        {
                            if (MatchesGiftVariant?.Invoke(rule.GiftId, e) != true) continue; // Gift id rule: its own id or a matching variant fires it.
                            variantMatch = true;
                        }
                    }
                    else if (!GiftMatches(rule.GiftName, e.GiftName))
                    {
                        // With both gift id and gift name empty, GiftMatches returns true and the
                        // rule fires for every gift.
                        continue; // Name-only rule: any variant with the gift name.
                    }
                    times = 1;
                    break;
                case TriggerKind.Like:
                    if (e.Kind != TriggerKind.Like)
                    {
                        continue;
                    }
                    // The leftover is updated here, before cooldown and budget checks. Firings
                    // blocked by those checks are therefore not carried over.
                    times = AccumulateThreshold(rule, e.Count);
                    break;
                case TriggerKind.Coins:
                    if (e.Kind != TriggerKind.Gift || e.CoinsPerGift <= 0)
                    {
                        continue;
                    }
                    // Example: threshold 500, leftover 100, three gifts at 200 coins: 100 + 600 =
                    // 700, giving one firing and a leftover of 200. Validation limits keep the
                    // product within a long.
                    times = AccumulateThreshold(rule, e.Count * e.CoinsPerGift);
                    break;
                case TriggerKind.Follow:
                case TriggerKind.Subscription:
                case TriggerKind.Share:
                    if (e.Kind != rule.Trigger)
                    {
                        continue;
                    }
                    times = 1;
                    break;
                case TriggerKind.Chat:
                    if (e.Kind != TriggerKind.Chat || rule.CommandText.Length == 0 || !CommandMatcher.IsMatch(e.Message, rule.CommandText, rule.Match))
                    {
                        continue;
                    }
                    times = 1;
                    break;
                case TriggerKind.Custom:
                    if (e.Kind != TriggerKind.Custom || (rule.CommandText.Length > 0 && !CommandMatcher.IsMatch(e.Message, rule.CommandText, rule.Match)))
                    {
                        continue;
                    }
                    times = 1;
                    break;
                default:
                    continue;
            }
            if (times <= 0)
            {
                continue;
            }
            // A rule's cooldown starts only when at least one of its actions is admitted.
            var globalKey = "r\n" + rule.Id;
            var userKey = "ru\n" + rule.Id + "\n" + e.UserId;
            if (!CooldownReady(globalKey, rule.CooldownSeconds, now) || !CooldownReady(userKey, rule.UserCooldownSeconds, now))
            {
                continue; // Rule on cooldown; its action may still run from another rule.
            }
            // Once the budget is gone, this and every later rule are skipped and the result is
            // marked truncated.
            if (budget <= 0)
            {
                truncated = true;
                break;
            }
            var admitted = 0;
            foreach (var actionId in rule.GetActionIds())
            {
                if (budget <= 0)
                {
                    truncated = true;
                    break;
                }
                // A variant match skips actions that an exact rule for the event's gift id owns,
                // and actions an earlier variant rule has already admitted for this event.
                if (variantMatch && (_exactGiftActions.Contains((e.GiftId, actionId)) || variantActions?.Contains(actionId) == true)) continue;
                var repeats = times;
                // Combo actions repeat once per gift in the event. Example: five gifts with a
                // budget of twenty admit five copies.
                if (rule.Trigger == TriggerKind.Gift && _actions.TryGetValue(actionId, out var combo) && combo.RepeatWithCombo) repeats = e.Count;
                // The cast is safe because the value is capped by the budget, which never exceeds
                // MaxRepetitionsPerEvent.
                var ask = (int)Math.Min(repeats, budget);
                if (ask < repeats)
                {
                    truncated = true;
                }
                var taken = TryAdmit(actionId, e, ask, batch, ref budget, out var full, out _);
                if (variantMatch && taken > 0) (variantActions ??= []).Add(actionId);
                if (taken > 0 && admittedActionIds is not null && !admittedActionIds.Contains(actionId)) admittedActionIds.Add(actionId);
                queueFull |= full;
                admitted += taken;
                if (full)
                {
                    break;
                }
            }
            if (admitted > 0)
            {
                total += admitted;
                StartCooldown(globalKey, rule.CooldownSeconds, now);
                StartCooldown(userKey, rule.UserCooldownSeconds, now);
            }
            // A full action queue stops rule evaluation. Admissions made before it stay queued.
            if (queueFull)
            {
                break;
            }
        }

        if (truncated)
        {
            AddActivity("warn", string.Create(CultureInfo.InvariantCulture, $"Action repetitions truncated to {MaxRepetitionsPerEvent} for one event."));
        }

        if (total > 0)
        {
            toCancel = SkipCurrentIfNeeded(batch);
        }
        // Chat speech is tried after the rules. It adds one to the total but does not use the
        // repetition budget.
        if (TryQueueChatSpeech(e, batch, now))
            total++;
        // The reason reports queue_full ahead of truncated.
        return new(true, false, total, queueFull ? "queue_full" : truncated ? "truncated" : "ok") { AdmittedActionIds = admittedActionIds?.ToArray() ?? [] };
    }

    bool TryQueueChatSpeech(LiveEvent e, long batch, DateTimeOffset now)
    {
        if (e.Kind != TriggerKind.Chat || !_chatSpeech.AutoRead)
            return false;
        // The interval comes first, then the pending cap, then the content filter; the first
        // reason that applies is the one reported.
        var reason = now < _nextChatSpeechAt ? "interval" : _pendingChatSpeech >= MaxPendingChatSpeech ? "queue full" : null;
        if (reason is null)
        {
            var prepared = ChatSpeechFilter.PrepareChat(e, _chatSpeech);
            if (!prepared.IsAccepted) reason = prepared.Decision.ToString();
        }
        if (reason is not null)
        {
            if (now >= _nextSkipReport)
            {
                AddActivity("info", "Chat speech skipped: " + reason);
                _nextSkipReport = now.AddSeconds(5);
            }
            return false;
        }
        // The speech item keeps the event's batch and the current speech generation, so a later
        // DrainSpeech invalidates it.
        if (!_speechQueue.Writer.TryWrite(new(_chatSpeechAction, e, _round, _sessionId, batch, _speechGeneration)))
            return false;
        _pendingChatSpeech++;
        // The interval starts only once an item is actually queued.
        _nextChatSpeechAt = now.AddSeconds(_chatSpeech.IntervalSeconds);
        return true;
    }

    /// <summary>Non-blocking admission of one action with up to <paramref name="repetitions"/> copies under the global <paramref name="budget"/> (lock held by the caller). Returns the number admitted.</summary>
    int TryAdmit(string actionId, LiveEvent e, int repetitions, long batch, ref int budget, out bool queueFull, out string reason)
    {
        queueFull = false;
        reason = "ok";
        if (!_actions.TryGetValue(actionId, out var action))
        {
            reason = "action_missing";
            AddActivity("warn", "Rule references a missing action.");
            return 0;
        }
        if (!action.Enabled)
        {
            reason = "action_disabled";
            return 0;
        }
        var now = _time.GetUtcNow();
        var globalKey = "a\n" + action.Id;
        var userKey = "au\n" + action.Id + "\n" + e.UserId;
        if (!CooldownReady(globalKey, action.GlobalCooldownSeconds, now) || !CooldownReady(userKey, action.UserCooldownSeconds, now))
        {
            reason = "cooldown";
            return 0;
        }
        // Only the balance is checked here. Points are deducted when each copy starts to run, so
        // later copies can still be skipped then.
        if (action.PointsCost > 0 && (e.UserId.Length == 0 || !_users.TryGetValue(e.UserId, out var spender) || spender.Points < action.PointsCost))
        {
            reason = "insufficient_points";
            AddActivity("info", "Action '" + Sanitize(action.Name) + "' skipped: insufficient points.");
            return 0;
        }
        var admitted = 0;
        // Stops at the repetition count, at an empty budget or at the first failed write,
        // whichever comes first.
        for (var index = 0; index < repetitions && budget > 0; index++)
        {
            if (!_channel.Writer.TryWrite(new WorkItem(action, e, _round, _sessionId, batch)))
            {
                queueFull = true;
                reason = "queue_full";
                AddActivity("warn", "Action queue is full; action rejected.");
                break;
            }
            admitted++;
            budget--;
        }
        // Cooldowns start once per call, so all copies admitted together pass the cooldown check.
        if (admitted > 0)
        {
            StartCooldown(globalKey, action.GlobalCooldownSeconds, now);
            StartCooldown(userKey, action.UserCooldownSeconds, now);
        }
        return admitted;
    }

    /// <summary>Skip-on-next: returns the active action's token source when it is SkipOnNext and belongs to an earlier batch.</summary>
    CancellationTokenSource? SkipCurrentIfNeeded(long batch)
    {
        // Caller holds _gate. The token source is returned so it can be cancelled only after the
        // lock is released.
        var active = _current;
        if (active is not null && active.Action.SkipOnNext && active.BatchId != batch)
        {
            var cts = _currentCts;
            if (cts is not null)
            {
                AddActivity("info", "Skipped current action '" + Sanitize(active.Action.Name) + "' for the next one.");
                return cts;
            }
        }
        return null;
    }

    /// <summary>
    /// Example: threshold 100, leftover 30 and 250 new likes give 280, so two firings and a
    /// leftover of 80. A threshold below 1 counts as 1.
    /// </summary>
    long AccumulateThreshold(EventRule rule, long delta)
    {
        _thresholdRemainders.TryGetValue(rule.Id, out var remainder);
        var total = remainder + delta;
        var threshold = Math.Max(1, rule.Threshold);
        _thresholdRemainders[rule.Id] = total % threshold;
        return total / threshold;
    }

    /// <summary>
    /// Zero or negative seconds means no cooldown, and a key that was never started is ready.
    /// </summary>
    bool CooldownReady(string key, double seconds, DateTimeOffset now)
    {
        if (seconds <= 0 || !_cooldowns.TryGetValue(key, out var until))
        {
            return true;
        }
        return now >= until;
    }

    void StartCooldown(string key, double seconds, DateTimeOffset now)
    {
        if (seconds <= 0)
        {
            return;
        }
        // Expired entries are swept only above 200,000 keys. The new key is stored even if the
        // sweep removes nothing.
        if (_cooldowns.Count >= EventEngine.MaxTrackedUsers * 2)
        {
            // Sweep expired entries so per-user cooldowns cannot grow without bound.
            foreach (var stale in _cooldowns.Where(p => p.Value <= now).Select(static p => p.Key).ToList())
            {
                _cooldowns.Remove(stale);
            }
        }
        _cooldowns[key] = now + TimeSpan.FromSeconds(seconds);
    }

    static bool GiftMatches(string ruleGift, string eventGift)
    {
        if (ruleGift.Length == 0)
        {
            return true;
        }
        return string.Equals(CommandMatcher.Normalize(ruleGift), CommandMatcher.Normalize(eventGift), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// New totals are computed in locals with checked arithmetic, so an overflow leaves the engine
    /// totals unchanged.
    /// </summary>
    bool TryApplyCounters(LiveEvent e)
    {
        long likes = _likes, coins = _coins, gifts = _gifts, follows = _follows;
        long earned = 0;
        try
        {
            switch (e.Kind)
            {
                case TriggerKind.Like:
                    likes = checked(likes + e.Count);
                    break;
                case TriggerKind.Gift:
                    earned = checked(e.Count * e.CoinsPerGift);
                    gifts = checked(gifts + e.Count);
                    coins = checked(coins + earned);
                    break;
                case TriggerKind.Follow:
                    follows = checked(follows + 1);
                    break;
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        UserState? user = null;
        if (e.UserId.Length > 0)
        {
            // At the MaxTrackedUsers cap, unknown viewers get no record. Their events still count
            // toward totals but earn no per-viewer coins.
            user = GetOrCreateUser(e.UserId);
            if (user is not null)
            {
                if (e.UserName.Length > 0)
                {
                    user.UserName = e.UserName;
                }
                if (earned > 0)
                {
                    // A viewer record may already be created or renamed when this overflow refuses
                    // the event.
                    try { user.Coins = checked(user.Coins + earned); } catch (OverflowException) { return false; }
                }
            }
        }

        _likes = likes;
        _coins = coins;
        _gifts = gifts;
        _follows = follows;
        if (e.Kind == TriggerKind.Gift)
        {
            _latestGift = e.GiftName;
            _latestUser = e.UserName.Length > 0 ? e.UserName : e.UserId;
        }
        return true;
    }

    /// <summary>
    /// Returns null instead of growing beyond MaxTrackedUsers. A new viewer starts with their id as
    /// display name.
    /// </summary>
    UserState? GetOrCreateUser(string userId)
    {
        if (_users.TryGetValue(userId, out var existing))
        {
            return existing;
        }
        if (_users.Count >= MaxTrackedUsers)
        {
            return null;
        }
        var created = new UserState { UserName = userId };
        _users[userId] = created;
        return created;
    }

    /// <summary>
    /// With 10,000 ids remembered, adding one more evicts the oldest, which would then be accepted
    /// again.
    /// </summary>
    void RememberId(string id)
    {
        _seenIds.Add(id);
        _seenOrder.Enqueue(id);
        while (_seenOrder.Count > DedupHistory)
        {
            _seenIds.Remove(_seenOrder.Dequeue());
        }
    }

    /// <summary>
    /// Reads every item already queued before waiting again. The loop ends when the writer
    /// completes or disposal cancels the wait.
    /// </summary>
    async Task RunWorkerAsync(ChannelReader<WorkItem> reader, CancellationToken disposeToken)
    {
        try
        {
            while (true)
            {
                while (reader.TryRead(out var item))
                {
                    await ExecuteItemAsync(item).ConfigureAwait(false);
                }
                if (!await reader.WaitToReadAsync(disposeToken).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (disposeToken.IsCancellationRequested)
        {
        }
    }

    async Task ExecuteItemAsync(WorkItem item)
    {
        var reserved = 0L;
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Speech items from an older generation leave without touching the pending count,
            // because DrainSpeech has already zeroed it.
            var speech = ReferenceEquals(item.Action, _chatSpeechAction);
            if (speech && item.SpeechGeneration != _speechGeneration) return;
            if (speech && item.Round == _round) _pendingChatSpeech = Math.Max(0, _pendingChatSpeech - 1);
            // Items admitted before a pause, reset or disposal fail this check and are dropped
            // without any activity entry.
            if (_disposed || _paused || item.Round != _round || !string.Equals(item.SessionId, _sessionId, StringComparison.Ordinal))
            {
                return; // Stale round or session: silently discard.
            }
            if (speech)
            {
                // Settings may have changed since queueing, so the message is filtered again. The
                // spoken text replaces the message on a copy of the context.
                if (!_chatSpeech.AutoRead) return;
                var prepared = ChatSpeechFilter.PrepareChat(item.Context, _chatSpeech);
                if (!prepared.IsAccepted) return;
                // Cancellation boundary: points below are reserved only after this last check.
                var speechContext = item.Context.Clone();
                speechContext.Message = prepared.Text;
                item = item with { Context = speechContext };
            }
            var cost = item.Action.PointsCost;
            if (cost > 0)
            {
                var spender = item.Context.UserId.Length > 0 && _users.TryGetValue(item.Context.UserId, out var owner) ? owner : null;
                if (spender is null || spender.Points < cost)
                {
                    AddActivity("info", "Action '" + Sanitize(item.Action.Name) + "' skipped: insufficient points.");
                    // Changed is raised from the thread pool so handlers do not run while _gate is
                    // held.
                    RaiseChangedLater();
                    return;
                }
                // The cost is deducted as the item starts, so a second copy sees the reduced
                // balance. The finally block refunds it whenever the step loop did not complete.
                spender.Points -= cost; // Reserved now; refunded below only if no step actually succeeded.
                reserved = cost;
            }
            // Linked to disposal, so disposing stops every running step as well as explicit
            // cancellation does.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
            if (speech) _speechCts = cts; else { _current = item; _currentCts = cts; }
            AddActivity("info", "Running action '" + Sanitize(item.Action.Name) + "'.");
        }
        RaiseChanged();

        var succeeded = false;
        var cancelled = false;
        var token = cts.Token;
        try
        {
            foreach (var raw in item.Action.Steps)
            {
                token.ThrowIfCancellationRequested();
                // Points steps change balances inside the engine and never reach the executor.
                if (raw.Kind is ActionKind.AddPoints or ActionKind.RemovePoints)
                {
                    ApplyPointsStep(raw, item);
                    continue;
                }
                // Steps and context are cloned for each call, so the executor cannot change the
                // engine's copies.
                await _executor.ExecuteAsync(raw.Clone(), item.Context.Clone(), token).ConfigureAwait(false);
            }
            succeeded = true;
        }
        catch (OperationCanceledException ex) when (token.IsCancellationRequested || ex is StaleCommandException)
        {
            cancelled = true;
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                AddActivity("error", "Action '" + Sanitize(item.Action.Name) + "' failed (" + ex.GetType().Name + ").");
            }
        }
        finally
        {
            lock (_gate)
            {
                // The refund requires the original session and an existing viewer record. The
                // balance is clamped to MaxPointsBalance.
                if (!succeeded && reserved > 0 && string.Equals(item.SessionId, _sessionId, StringComparison.Ordinal) && _users.TryGetValue(item.Context.UserId, out var owner))
                {
                    owner.Points = Math.Min(EventEngine.MaxPointsBalance, owner.Points + reserved); // Nothing succeeded: full refund.
                    reserved = 0;
                }
                if (cancelled)
                {
                    AddActivity("info", "Action '" + Sanitize(item.Action.Name) + "' cancelled.");
                }
                else if (succeeded)
                {
                    AddActivity("info", "Action '" + Sanitize(item.Action.Name) + "' completed.");
                }
                // Each reference is cleared only if it still points to this run.
                if (ReferenceEquals(_speechCts, cts)) _speechCts = null;
                if (ReferenceEquals(_current, item))
                {
                    _current = null;
                    _currentCts = null;
                }
            }
            cts.Dispose();
        }
        RaiseChanged();
    }

    /// <summary>Applies a points step to the event owner's balance; clamps at zero, never negative. A step that fails validation is skipped.</summary>
    void ApplyPointsStep(ActionStep step, WorkItem item)
    {
        lock (_gate)
        {
            if (!string.Equals(item.SessionId, _sessionId, StringComparison.Ordinal) || item.Round != _round) throw new StaleCommandException();
            if (item.Context.UserId.Length == 0)
            {
                AddActivity("warn", "Points step skipped: event has no user.");
                return;
            }
            var user = GetOrCreateUser(item.Context.UserId);
            if (user is null)
            {
                AddActivity("warn", "Points step skipped: user limit reached.");
                return;
            }
            var amount = Math.Max(0, step.Amount);
            user.Points = step.Kind == ActionKind.AddPoints
                ? Math.Min(EventEngine.MaxPointsBalance, user.Points + amount)
                : Math.Max(0L, user.Points - amount);
        }
    }

    /// <summary>
    /// Caller holds _gate. Returns the pending count, not the number of items read. Also clears the
    /// interval and skip-report timers.
    /// </summary>
    int DrainSpeech()
    {
        _speechGeneration++;
        var drained = _pendingChatSpeech;
        while (_speechQueue.Reader.TryRead(out _)) { }
        _pendingChatSpeech = 0;
        _nextChatSpeechAt = _nextSkipReport = DateTimeOffset.MinValue;
        return drained;
    }

    /// <summary>
    /// Returns the number of action items discarded plus the pending speech count.
    /// </summary>
    int DrainQueue()
    {
        var drained = 0;
        while (_channel.Reader.TryRead(out _))
        {
            drained++;
        }
        return drained + DrainSpeech();
    }

    /// <summary>
    /// Keeps the newest ActivityCapacity entries and drops the oldest.
    /// </summary>
    void AddActivity(string level, string message)
    {
        _activity.Enqueue(new(_time.GetUtcNow(), level, message));
        while (_activity.Count > ActivityCapacity)
        {
            _activity.Dequeue();
        }
    }

    static string DescribeEvent(LiveEvent e)
    {
        var who = Sanitize(e.UserName.Length > 0 ? e.UserName : e.UserId);
        var prefix = e.IsSimulation ? "[SIM] " : string.Empty;
        return e.Kind switch
        {
            TriggerKind.Gift => prefix + string.Create(CultureInfo.InvariantCulture, $"Gift '{Sanitize(e.GiftName)}' x{e.Count} from {who}."),
            TriggerKind.Like => prefix + string.Create(CultureInfo.InvariantCulture, $"{e.Count} likes from {who}."),
            TriggerKind.Follow => prefix + "Follow from " + who + ".",
            TriggerKind.Chat => prefix + "Chat from " + who + ".",
            _ => prefix + string.Create(CultureInfo.InvariantCulture, $"{e.Kind} event from {who}."),
        };
    }

    /// <summary>
    /// Control characters become spaces. Text longer than max is cut to max characters followed by
    /// '…'; text of exactly max characters is left unchanged.
    /// </summary>
    internal static string Sanitize(string? text, int max = 80)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        var sb = new System.Text.StringBuilder(Math.Min(text.Length, max));
        foreach (var ch in text)
        {
            if (sb.Length >= max)
            {
                sb.Append('…');
                break;
            }
            sb.Append(char.IsControl(ch) ? ' ' : ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Changes the handle to its normalized form, which is why callers pass a clone. Coins is a
    /// rule trigger only and is refused as an event kind.
    /// </summary>
    static string? ValidateEvent(LiveEvent e)
    {
        if (string.IsNullOrWhiteSpace(e.Id) || e.Id.Length > MaxIdLength) return "id";
        if (e.SessionId.Length > MaxIdLength) return "sessionId";
        if (!Enum.IsDefined(e.Kind) || e.Kind == TriggerKind.Coins) return "kind";
        if (e.UserId.Length > MaxIdLength) return "userId";
        if (e.UserName.Length > MaxNameLength) return "userName";
        if (e.Handle.Length > 0)
        {
            if (!ChatSpeechIdentity.TryNormalizeHandle(e.Handle, out var normalized)) return "handle";
            e.Handle = normalized;
        }
        if (e.GiftId.Length > MaxIdLength) return "giftId";
        if (e.GiftName.Length > MaxNameLength) return "giftName";
        if (e.Message.Length > MaxMessageLength) return "message";
        if (e.Count < 1 || e.Count > MaxDeltaCount) return "count";
        if (e.CoinsPerGift < 0 || e.CoinsPerGift > MaxCoinsPerGift) return "coinsPerGift";
        return null;
    }

    void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Ignores a token source already disposed by a finished run, and exceptions thrown by
    /// cancellation callbacks.
    /// </summary>
    static void CancelQuietly(CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// Calls each handler on its own so that one throwing does not stop the others.
    /// </summary>
    void RaiseChanged()
    {
        var handlers = Changed;
        if (handlers is null)
        {
            return;
        }
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch (Exception) when (true)
            {
                // A faulting observer must not break the engine.
            }
        }
    }

    void PublishAcceptedGift(AcceptedGift gift)
    {
        try { AcceptedGiftSink?.Invoke(gift); }
        catch (Exception) when (true) { }
    }

    /// <summary>
    /// The feed's time is the engine clock at admission, and its moderator flag is also set for
    /// admins.
    /// </summary>
    void PublishAcceptedEvent(LiveEvent e)
    {
        var sink = AcceptedEventSink;
        if (sink is null) return;
        try
        {
            sink(new(e.SessionId, e.Id, e.Kind, e.UserId, e.UserName, e.GiftId, e.GiftName, e.Count, e.CoinsPerGift, e.Message, e.IsSimulation, _time.GetUtcNow(), e.AvatarUrl, e.Handle, e.IsFollower, e.IsSuperfan, e.IsModerator || e.IsAdmin));
        }
        catch (Exception) when (true) { }
    }

    void PublishSessionReset(string sessionId)
    {
        try { SessionResetSink?.Invoke(sessionId); }
        catch (Exception) when (true) { }
    }

    void RaiseChangedLater()
    {
        ThreadPool.QueueUserWorkItem(static s => ((EventEngine)s!).RaiseChanged(), this);
    }

    /// <summary>
    /// Produces 32 hex digits with no dashes, the format RestoreRun requires for session ids.
    /// </summary>
    static string NewId()
    {
        return Guid.NewGuid().ToString("N");
    }

    sealed class UserState
    {
        public long Coins { get; set; }
        public long Points { get; set; }
        public string UserName { get; set; } = string.Empty;
    }

    /// <summary>
    /// An OperationCanceledException, so ExecuteItemAsync handles a stale points step as a
    /// cancellation rather than a failure.
    /// </summary>
    sealed class StaleCommandException : OperationCanceledException
    {
    }

    /// <summary>
    /// Action items keep SpeechGeneration at zero, and only speech items are checked against it.
    /// </summary>
    sealed record WorkItem(ActionDefinition Action, LiveEvent Context, long Round, string SessionId, long BatchId, long SpeechGeneration = 0);
}
