/*
 * Holds one project's overlay state behind a single lock. Apply sends each like, gift or chat
 * event of the active session into rankings, bounded queues and a coin jar, and stamps each change
 * with a shared sequence number. Read first prunes timed-out hearts and gifts, then snapshots one
 * widget with its epoch, the sequence counter and its settings, so pollers can fetch only queue
 * items newer than a sequence they already saw. BindProject, StartSession and ResetWidget clear
 * state and raise per-widget epochs, which tells readers to drop what they hold. CaptureVisuals
 * and RestoreVisuals carry rankings, the jar and the latest gift into a new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLLERIA.Core;

/// <summary>
/// All mutable overlay state for one project. Lock scope is pure memory work only. Each widget
/// epoch is monotonic within the store lifetime.
/// </summary>
public sealed class LiveOverlayStore
{
    /// <summary>
    /// These cap the ranks shown, the users tracked per ranking, the queue lengths and the jar
    /// slots that are visible at once.
    /// </summary>
    public const int MaxRanks = 10;
    public const int MaxTrackedViewers = 10000;
    public const int MaxChatItems = 30;
    public const int MaxHeartItems = 128;
    public const int MaxGiftItems = 64;
    public const int MaxJarItems = 120;

    /// <summary>
    /// Upper bound of separately archived drop ids per jar scale.
    /// </summary>
    internal const int MaxArchivedJarDropsPerScale = 768;
    /// <summary>
    /// The visible tail alone must preserve the cap even when one event contributes the maximum
    /// number of drops. Seed entries around it are separate items and are not counted here.
    /// </summary>
    public const int MaxJarTailDrops = 48;
    public const int MaxJarDropsPerEvent = 24;
    public const int MaxHeartsPerItem = 50;
    public const int MaxChatTextLength = 200;
    public const int MaxSenderLength = 64;
    /// <summary>
    /// Read prunes hearts and gift-board items older than these windows, measured against each
    /// item's event time.
    /// </summary>
    public static readonly TimeSpan HeartRetention = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan GiftRetention = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Supplies the clock for epochs, read timestamps and pruning.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Apply compares this reference before and after an event to find out whether the event
    /// produced a new latest gift.
    /// </summary>
    private LiveOverlayLatestGiftItem? _latestGift;
    private string _projectId;
    /// <summary>
    /// Stays null until StartSession is called, and while it is null Apply ignores every event.
    /// </summary>
    private string? _sessionId;
    private LiveOverlaySettings _settings;
    /// <summary>
    /// One counter for all widgets, raised by each like, each gift and each non-empty chat message;
    /// Read reports it, and queue items are filtered against a caller's cursor on it.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Drops held in _jarSeed; ApplyJar only adds to it, up to MaxJarItems, and only a jar clear or
    /// a restore sets it again.
    /// </summary>
    private int _jarOccupancy;
    /// <summary>
    /// Drops across all _jarTail entries; after each ApplyJar it is at or below MaxJarTailDrops.
    /// </summary>
    private int _jarTailDrops;
    /// <summary>
    /// Next drop id to hand out; ids run consecutively across seed, tail and archive.
    /// </summary>
    private long _jarNextDrop;
    private readonly object _gate = new();
    /// <summary>
    /// Three separate rankings: likes by count, gifts by coins, and a top-gifter ranking that gets
    /// the same coin totals but is cleared on its own.
    /// </summary>
    private readonly Ranking _likes = new(MaxTrackedViewers);
    private readonly Ranking _giftsTop = new(MaxTrackedViewers);
    private readonly Ranking _topGifter = new(MaxTrackedViewers);
    private readonly Queue<LiveOverlayHeartItem> _hearts = new();
    private readonly Queue<LiveOverlayChatItem> _chat = new();
    private readonly Queue<LiveOverlayGiftItem> _gifts = new();
    /// <summary>
    /// Jar drops that fit the visible capacity, in arrival order; nothing removes them except a
    /// clear.
    /// </summary>
    private readonly List<JarEntry> _jarSeed = new(MaxJarItems);
    /// <summary>
    /// Drops beyond the visible capacity; once the tail exceeds its cap, its oldest drops move into
    /// _jarReserve.
    /// </summary>
    private readonly Queue<JarEntry> _jarTail = new();
    private readonly Dictionary<string, JarReserveItem> _jarReserve = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts the separate drop ids archived for each scale, indexed by scale value.
    /// </summary>
    private readonly int[] _jarStoredSeparate = new int[5];
    /// <summary>
    /// Each widget's epoch in milliseconds; it is raised on every clear so that readers can detect
    /// a reset.
    /// </summary>
    private readonly Dictionary<string, long> _epochs = new(StringComparer.Ordinal);

    /// <summary>
    /// Every known widget starts with the construction time as its epoch, and no session is active,
    /// so events are ignored until StartSession.
    /// </summary>
    public LiveOverlayStore(string projectId, LiveOverlaySettings? settings = null,
                            TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(projectId);
        _time = timeProvider ?? TimeProvider.System;
        _projectId = projectId;
        _settings = (settings ?? new LiveOverlaySettings()).Normalized();
        var bootstrap = _time.GetUtcNow().ToUnixTimeMilliseconds();
        foreach (var widget in LiveOverlayWidgets.All) _epochs[widget] = bootstrap;
    }

    /// <summary>
    /// Rebinds the store to another project and drops the session, so Apply ignores events until
    /// StartSession; every widget is cleared and its epoch raised.
    /// </summary>
    public void BindProject(string projectId, LiveOverlaySettings settings)
    {
        ArgumentException.ThrowIfNullOrEmpty(projectId);
        ArgumentNullException.ThrowIfNull(settings);
        var normalized = settings.Normalized();
        lock (_gate) {
            _projectId = projectId;
            _settings = normalized;
            _sessionId = null;
            ClearAll();
        }
    }

    /// <summary>Begins a new runtime, replacing the prior epoch and empty widget series.</summary>
    public void StartSession(string sessionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        lock (_gate) {
            _sessionId = sessionId;
            // This clear runs even when the same session id is passed again, so every widget is
            // emptied and every epoch raised.
            ClearAll();
        }
    }

    /// <summary>
    /// Returns a key only when the event produced a new latest gift; likes, chats, gifts below the
    /// threshold and events from another or an absent session return null.
    /// </summary>
    public LatestGiftKey? Apply(AcceptedLiveEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        LatestGiftKey? latestKey;
        lock (_gate) {
            if (_sessionId is null || !string.Equals(evt.SessionId, _sessionId, StringComparison.Ordinal)) {
                return null;
            }
            var priorLatestGift = _latestGift;
            var at = evt.At.ToUnixTimeMilliseconds();
            // Kinds with no case change nothing and use up no sequence number.
            switch (evt.Kind) {
            case TriggerKind.Like: ApplyLike(evt, at); break;
            case TriggerKind.Gift: ApplyGift(evt, at); break;
            case TriggerKind.Chat: ApplyChat(evt, at); break;
            }
            // The key pairs the latest-gift epoch with the new item's sequence, so a client can
            // tell a fresh gift from one it has already shown.
            latestKey = !ReferenceEquals(_latestGift, priorLatestGift) && _latestGift is not null
                ? new LatestGiftKey(_projectId, _epochs[LiveOverlayWidgets.LatestGift], _latestGift.Sequence)
                : null;
        }
        return latestKey;
    }

    /// <summary>
    /// True when the user is in the top MaxRanks of likes or of gifts; the session check uses
    /// string equality, so a null session matches only while no session is active.
    /// </summary>
    public bool IsVisibleRank(string userId, string session)
    {
        lock (_gate) {
            return _sessionId == session
                && (_likes.IsVisible(userId, MaxRanks) || _giftsTop.IsVisible(userId, MaxRanks));
        }
    }

    /// <summary>
    /// With no userId it returns the current top gifter's token, and with a userId it returns the
    /// token only if that user leads. A null session skips the session check. The token stays fixed
    /// while the same entry leads, so the key changes only for a new leader or after a clear.
    /// </summary>
    public LatestGiftKey? CurrentLeaderKey(string project, string? userId = null, string? session = null)
    {
        lock (_gate) {
            if (project != _projectId || (session is not null && session != _sessionId)
                || _topGifter.LeaderToken(userId) is not { } token) {
                return null;
            }
            return new LatestGiftKey(project, _epochs[LiveOverlayWidgets.TopGifter], token);
        }
    }

    /// <summary>
    /// Unlike Apply, this does not check the session; it returns null for another project or when
    /// there is no latest gift.
    /// </summary>
    public LatestGiftKey? CurrentLatestGiftKey(string project)
    {
        lock (_gate) {
            return project != _projectId || _latestGift is not { } gift
                ? null
                : new LatestGiftKey(project, _epochs[LiveOverlayWidgets.LatestGift], gift.Sequence);
        }
    }

    /// <summary>Clears an existing project's widget. Unknown names are programmer faults and throw.</summary>
    public bool ResetWidget(string projectId, string widget)
    {
        // The name is checked before the lock is taken, so an unknown name throws even when the
        // project does not match.
        RequireWidget(widget);
        lock (_gate) {
            if (!string.Equals(projectId, _projectId, StringComparison.Ordinal)) return false;
            // Resetting the combined view also empties both source rankings, because the combined
            // view holds no data of its own.
            if (widget is LiveOverlayWidgets.DualRanks) {
                ClearWidget(LiveOverlayWidgets.LikesTop);
                ClearWidget(LiveOverlayWidgets.GiftsTop);
            }
            ClearWidget(widget);
            if (widget is LiveOverlayWidgets.LikesTop or LiveOverlayWidgets.GiftsTop) {
                // These source rankings are shown together in the dual ranks widget.
                ClearWidget(LiveOverlayWidgets.DualRanks);
            }
            return true;
        }
    }

    /// <summary>
    /// Replaces the settings only for the bound project; for any other project it returns false and
    /// changes nothing.
    /// </summary>
    public bool SetSettings(string projectId, LiveOverlaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var normalized = settings.Normalized();
        lock (_gate) {
            if (!string.Equals(projectId, _projectId, StringComparison.Ordinal)) return false;
            _settings = normalized;
            return true;
        }
    }

    public LiveOverlayWidgetState? Read(string projectId, string widget, long afterSequence = 0)
    {
        RequireWidget(widget);
        // A negative cursor counts as 0, which returns every queued item.
        var after = Math.Max(0, afterSequence);
        lock (_gate) {
            if (!string.Equals(projectId, _projectId, StringComparison.Ordinal)) return null;
            var now = _time.GetUtcNow();
            // Pruning runs on every read, so expired hearts and gifts disappear even when no new
            // events arrive.
            PruneExpired(now);
            // Only hearts, chat feed and gift board honour the cursor; ranks and the latest gift
            // are always returned in full, and the fallback arm builds the jar items.
            IReadOnlyList<object> items = widget switch {
                LiveOverlayWidgets.LikesTop => _likes.Top(MaxRanks),
                LiveOverlayWidgets.GiftsTop => _giftsTop.Top(MaxRanks),
                LiveOverlayWidgets.DualRanks => ReadDualRanks(),
                LiveOverlayWidgets.TopGifter => _topGifter.Top(1),
                LiveOverlayWidgets.Hearts => [.. _hearts.Where(h => h.Sequence > after)],
                LiveOverlayWidgets.ChatFeed => [.. _chat.Where(c => c.Sequence > after)],
                LiveOverlayWidgets.GiftBoard => [.. _gifts.Where(g => g.Sequence > after)],
                LiveOverlayWidgets.LatestGift => _latestGift is null ? [] : [_latestGift],
                _ => JarItems(),
            };
            // Occupancy, capacity and reserve are filled only for the jar; every other widget gets
            // zeros and an empty reserve.
            var jar = widget == LiveOverlayWidgets.Jar;
            return new LiveOverlayWidgetState(
                widget, _epochs[widget], _sequence, now.ToUnixTimeMilliseconds(),
                jar ? _jarOccupancy : 0, jar ? MaxJarItems : 0,
                _settings.Widgets[widget].Normalized(), items) {
                JarReserve = jar ? [.. _jarReserve.Values] : Array.Empty<JarReserveItem>(),
            };
        }
    }

    /// <summary>
    /// Returns nothing when both rankings are empty; otherwise it returns both groups, likes first,
    /// even if one of them is empty.
    /// </summary>
    private IReadOnlyList<object> ReadDualRanks()
    {
        var likes = _likes.Top(MaxRanks);
        var gifts = _giftsTop.Top(MaxRanks);
        return likes.Length == 0 && gifts.Length == 0
            ? Array.Empty<object>()
            : [
                new LiveOverlayRankGroup(LiveOverlayWidgets.LikesTop, likes),
                new LiveOverlayRankGroup(LiveOverlayWidgets.GiftsTop, gifts),
            ];
    }

    // 1..9 => 1, 10..99 => 2, 100..999 => 3, 1000+ => 4; non-positive => 1.
    public static int JarScale(long coinsPerGift) =>
        coinsPerGift >= 1_000 ? 4 : coinsPerGift >= 100 ? 3 : coinsPerGift >= 10 ? 2 : 1;

    // Exactly one drop per gift through the documented burst cap.
    public static int JarDrops(long count, long coinsPerGift) =>
        (int)Math.Clamp(count, 0, MaxJarDropsPerEvent);

    /// <summary>
    /// Multiplies count by coins per gift and stops at long.MaxValue instead of overflowing; if
    /// either value is zero or negative the result is 0. Example: 3 gifts of 5 coins give 15.
    /// </summary>
    public static long EventCoins(long count, long coinsPerGift)
    {
        if (count <= 0 || coinsPerGift <= 0) return 0;
        return coinsPerGift > long.MaxValue / count ? long.MaxValue : count * coinsPerGift;
    }

    /// <summary>
    /// A negative threshold counts as 0, so with a threshold of 0 or below any positive count
    /// qualifies, even a gift worth zero coins.
    /// </summary>
    public static bool QualifiesForLatestGift(long count, long coinsPerGift, int minCoins) =>
        count > 0 && EventCoins(count, coinsPerGift) >= Math.Max(0, minCoins);

    /// <summary>
    /// Every like takes a sequence number and adds a heart item, even without a user id; only likes
    /// that carry a user id enter the like ranking.
    /// </summary>
    private void ApplyLike(AcceptedLiveEvent evt, long at)
    {
        var sequence = ++_sequence;
        if (evt.UserId.Length > 0) _likes.Add(evt.UserId, Sender(evt), evt.Count, sequence);
        _hearts.Enqueue(new LiveOverlayHeartItem(sequence, at, (int)Math.Min(evt.Count, MaxHeartsPerItem)));
        while (_hearts.Count > MaxHeartItems) _hearts.Dequeue();
    }

    private void ApplyGift(AcceptedLiveEvent evt, long at)
    {
        var sequence = ++_sequence;
        var sender = Sender(evt);
        var gift = LiveOverlayText.Clean(evt.GiftName, EventEngine.MaxNameLength);
        var coins = EventCoins(evt.Count, evt.CoinsPerGift);
        // Gifts with no coin value or no user id still reach the latest-gift check, the gift board
        // and the jar, but skip both rankings.
        if (coins > 0 && evt.UserId.Length > 0) {
            _giftsTop.Add(evt.UserId, sender, coins, sequence);
            _topGifter.Add(evt.UserId, sender, coins, sequence);
        }
        // The threshold is read from the current settings, so a change to it affects only later
        // gifts.
        if (QualifiesForLatestGift(evt.Count, evt.CoinsPerGift,
            _settings.Widgets[LiveOverlayWidgets.LatestGift].LatestMinCoins)) {
            _latestGift = new LiveOverlayLatestGiftItem(
                sequence, at, sender, evt.GiftId, gift, evt.Count, evt.CoinsPerGift, coins,
                evt.IsSimulation);
        }
        _gifts.Enqueue(new LiveOverlayGiftItem(
            sequence, at, sender, evt.GiftId, gift, evt.Count, evt.CoinsPerGift, evt.IsSimulation));
        while (_gifts.Count > MaxGiftItems) _gifts.Dequeue();
        // The shared sequence ties this event's jar entries together; trimming and JarItems
        // compare sequences to join a seed entry with its overflow.
        ApplyJar(sequence, at, evt.GiftId, gift, JarDrops(evt.Count, evt.CoinsPerGift),
                 JarScale(evt.CoinsPerGift), evt.CoinsPerGift);
    }

    /// <summary>
    /// Archives drops that left the visible tail, grouped by exact gift identity and coin value.
    /// Once the reserve is full, new identities fold into one anonymous entry. Separate drop ids
    /// are kept per scale up to the archive cap.
    /// </summary>
    private void StoreOlderDrops(JarEntry item, int count)
    {
        // Example: a gift with an empty id, name Rose and 1 coin per gift gets the key
        // name:Rose:1; a null coin value leaves the part after the final colon empty.
        var key = item.GiftId.Length > 0 ? "id:" + item.GiftId : string.Concat("name:", item.GiftName);
        key = $"{key}:{item.CoinsPerGift?.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // Once 2048 keys exist, any unseen identity maps to the empty key, and that entry collects
        // all such drops without a name.
        if (!_jarReserve.ContainsKey(key) && _jarReserve.Count >= 2048) key = "";
        var reserved = _jarReserve.GetValueOrDefault(key);
        var scale = LiveOverlayJar.ClampScale(item.Scale);
        var separate = reserved?.SeparateDrops;
        // Separate ids are kept only for named keys whose recorded scale is unset or matches, so
        // one entry never mixes scales.
        if (key.Length > 0 && (reserved is null || reserved.Scale == 0 || reserved.Scale == scale)) {
            // The per-scale budget limits how many ids are recorded; drops beyond it are still
            // counted but get no separate id. Example: with 760 ids already stored for a scale,
            // archiving 20 drops records 8.
            var stored = Math.Min(count, MaxArchivedJarDropsPerScale - _jarStoredSeparate[scale]);
            if (stored > 0) {
                // Ids run on from the entry's FirstDrop and are appended after any ids already
                // held for the same key.
                separate = [.. separate ?? [], .. Enumerable.Range(0, stored).Select(i => item.FirstDrop + i)];
                _jarStoredSeparate[scale] += stored;
            }
        }
        // Entries without a name have a blank gift id and name and no coin value. An existing
        // entry adds to its count with checked arithmetic, so an overflowing total throws
        // OverflowException, and takes this scale if none was set yet.
        _jarReserve[key] = reserved is null
            ? new JarReserveItem(
                key.Length == 0 ? "" : item.GiftId, key.Length == 0 ? "" : item.GiftName,
                count, item.FirstDrop, scale, separate, key.Length == 0 ? null : item.CoinsPerGift)
            : reserved with {
                Count = checked(reserved.Count + count),
                Scale = reserved.Scale == 0 ? scale : reserved.Scale,
                SeparateDrops = separate,
            };
    }

    // One jar drop is one gift action. Drops past the visible capacity go to the tail, whose
    // oldest drops are archived once it exceeds its cap.
    private void ApplyJar(long sequence, long at, string giftId, string giftName, int drops, int scale, long coinsPerGift)
    {
        // A non-positive drop count changes nothing and uses up no drop ids.
        if (drops <= 0) return;
        // Ids for the whole event are reserved before the split, so the seed part and the tail
        // part of one event have contiguous ids.
        var first = _jarNextDrop;
        _jarNextDrop += drops;
        // Example: with 110 of 120 slots used and 24 drops, 10 go to the seed and 14 go to the
        // tail starting at first + 10. Once the seed is full, every later drop goes to the tail.
        var visible = Math.Min(drops, MaxJarItems - _jarOccupancy);
        if (visible > 0) {
            _jarSeed.Add(new JarEntry(sequence, at, giftId, giftName, visible, scale, first, coinsPerGift));
            _jarOccupancy += visible;
        }
        var later = drops - visible;
        if (later <= 0) return;
        _jarTail.Enqueue(new JarEntry(sequence, at, giftId, giftName, later, scale, first + visible, coinsPerGift));
        _jarTailDrops += later;
        // Example: a tail at 54 drops has an excess of 6; if the oldest entry has 20 drops and is
        // not attached, its first 6 drops are archived and it keeps 14.
        while (_jarTailDrops > MaxJarTailDrops) {
            var oldest = _jarTail.Peek();
            var excess = _jarTailDrops - MaxJarTailDrops;
            // The client coalesces a trailing seed entry and the first tail entry into one drop.
            // Keep this partial overlap together so no action is ever counted twice.
            var attachedBoundary = _jarSeed.Count > 0
                && _jarSeed[^1].Sequence == oldest.Sequence;
            // The whole entry is archived when it fits within the excess or is joined to the last
            // seed entry, which can leave the tail below its cap.
            if (oldest.Drops <= excess || attachedBoundary) {
                StoreOlderDrops(oldest, oldest.Drops);
                _jarTail.Dequeue();
                _jarTailDrops -= oldest.Drops;
            } else {
                StoreOlderDrops(oldest, excess);
                // JarEntry is a class, so these edits change the entry that is still in the queue.
                oldest.Drops -= excess;
                oldest.FirstDrop += excess;
                _jarTailDrops -= excess;
            }
        }
    }

    /// <summary>
    /// Drops and FirstDrop can be changed so that tail trimming can cut an entry from its front.
    /// </summary>
    private sealed class JarEntry(long sequence, long atMs, string giftId, string giftName, int drops, int scale,
                                  long firstDrop, long? coinsPerGift)
    {
        public long? CoinsPerGift { get; } = coinsPerGift;
        public long FirstDrop { get; set; } = firstDrop;
        public long Sequence { get; } = sequence;
        public long AtMs { get; } = atMs;
        public string GiftId { get; } = giftId;
        public string GiftName { get; } = giftName;
        public int Drops { get; set; } = drops;
        public int Scale { get; } = scale;
    }

    /// <summary>
    /// Seed items come first, then tail items. When the last seed entry and the first tail entry
    /// share a sequence and their ids meet, they are sent as one item with summed drops. Example:
    /// drops 100 to 119 and 120 to 123 of event 7 become one 24-drop item.
    /// </summary>
    private object[] JarItems()
    {
        var items = new List<object>(_jarSeed.Count + _jarTail.Count);
        var attachTail = false;
        if (_jarTail.TryPeek(out var firstTail) && _jarSeed.Count > 0) {
            var last = _jarSeed[^1];
            attachTail = last.Sequence == firstTail.Sequence && last.FirstDrop + last.Drops == firstTail.FirstDrop;
        }
        for (var i = 0; i < _jarSeed.Count; i++) {
            var item = _jarSeed[i];
            items.Add(new LiveOverlayJarItem(item.Sequence, item.AtMs, item.GiftId, item.GiftName,
                                             attachTail && i == _jarSeed.Count - 1 ? item.Drops + firstTail!.Drops : item.Drops, item.Scale,
                                             item.FirstDrop, item.CoinsPerGift));
        }
        var skipFirstTail = attachTail;
        foreach (var item in _jarTail) {
            if (skipFirstTail) {
                skipFirstTail = false;
                continue;
            }
            items.Add(new LiveOverlayJarItem(item.Sequence, item.AtMs, item.GiftId, item.GiftName,
                                             item.Drops, item.Scale, item.FirstDrop, item.CoinsPerGift));
        }
        return items.ToArray();
    }

    /// <summary>
    /// Messages that clean to empty text are dropped without using a sequence number; the feed
    /// keeps the newest MaxChatItems.
    /// </summary>
    private void ApplyChat(AcceptedLiveEvent evt, long at)
    {
        var text = LiveOverlayText.Clean(evt.Message, MaxChatTextLength);
        if (text.Length == 0) return;
        _chat.Enqueue(new LiveOverlayChatItem(++_sequence, at, Sender(evt), text, evt.IsSimulation) {
            UserId = evt.UserId, Handle = evt.Handle,
            IsFollower = evt.IsFollower, IsSuperfan = evt.IsSuperfan, IsModerator = evt.IsModerator,
        });
        while (_chat.Count > MaxChatItems) _chat.Dequeue();
    }

    /// <summary>
    /// Sender names are cleaned and capped at MaxSenderLength before they go into rankings or
    /// items.
    /// </summary>
    private static string Sender(AcceptedLiveEvent evt) =>
        LiveOverlayText.Clean(evt.UserName, MaxSenderLength);

    /// <summary>
    /// Only the front of each queue is checked, so pruning stops at the first entry still inside
    /// its window.
    /// </summary>
    private void PruneExpired(DateTimeOffset now)
    {
        var heartCutoff = (now - HeartRetention).ToUnixTimeMilliseconds();
        while (_hearts.TryPeek(out var h) && h.AtMs < heartCutoff) _hearts.Dequeue();
        var giftCutoff = (now - GiftRetention).ToUnixTimeMilliseconds();
        while (_gifts.TryPeek(out var g) && g.AtMs < giftCutoff) _gifts.Dequeue();
    }

    private void ClearAll()
    {
        foreach (var widget in LiveOverlayWidgets.All) ClearWidget(widget);
    }

    /// <summary>
    /// DualRanks has no case because it holds no state here; clearing it only raises its epoch.
    /// Example: an epoch of 1000 and a clock reading of 1000 give 1001.
    /// </summary>
    private void ClearWidget(string widget)
    {
        switch (widget) {
        case LiveOverlayWidgets.LikesTop: _likes.Clear(); break;
        case LiveOverlayWidgets.GiftsTop: _giftsTop.Clear(); break;
        case LiveOverlayWidgets.TopGifter: _topGifter.Clear(); break;
        case LiveOverlayWidgets.Hearts: _hearts.Clear(); break;
        case LiveOverlayWidgets.ChatFeed: _chat.Clear(); break;
        case LiveOverlayWidgets.GiftBoard: _gifts.Clear(); break;
        case LiveOverlayWidgets.LatestGift: _latestGift = null; break;
        case LiveOverlayWidgets.Jar:
            _jarSeed.Clear(); _jarTail.Clear(); _jarReserve.Clear();
            Array.Clear(_jarStoredSeparate);
            _jarOccupancy = 0; _jarTailDrops = 0; _jarNextDrop = 0; break;
        }
        // A clear that arrives in the same wall-clock millisecond must still raise the epoch.
        _epochs[widget] = Math.Max(_epochs[widget] + 1, _time.GetUtcNow().ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Runs before the lock in ResetWidget and Read.
    /// </summary>
    private static void RequireWidget(string widget)
    {
        if (!LiveOverlayWidgets.IsKnown(widget)) {
            throw new ArgumentException("Unknown overlay widget.", nameof(widget));
        }
    }

    /// <summary>
    /// Ranking of at most capacity users: a dictionary finds a user's entry for updates, and a
    /// sorted set keeps the order with the highest score first.
    /// </summary>
    private sealed class Ranking(int capacity)
    {
        private readonly Dictionary<string, Entry> _byUser = new(StringComparer.Ordinal);
        private readonly SortedSet<Entry> _order = new(EntryComparer.Instance);
        private long _nextToken;
        private int _capacity = capacity;

        public void Add(string userId, string name, long amount, long sequence)
        {
            if (_byUser.TryGetValue(userId, out var entry)) {
                // The entry is removed before its score changes, because the sorted set places
                // entries by score and would lose track of one changed in place.
                _order.Remove(entry);
                entry.Score = entry.Score > long.MaxValue - amount ? long.MaxValue : entry.Score + amount;
                entry.ReachedAt = sequence; // total order with an equal score
                // An empty cleaned name keeps the name the user already had.
                if (name.Length > 0) entry.Name = name;
                _order.Add(entry);
                return;
            }
            // At capacity, Max is the lowest-ranked entry. A newcomer whose amount does not beat
            // that score is dropped. Example: with the lowest at 50, a newcomer with 50 is dropped
            // and one with 51 evicts it.
            if (_byUser.Count >= _capacity) {
                var loser = _order.Max!;
                if (loser.Score >= amount) return;
                _order.Remove(loser);
                _byUser.Remove(loser.UserId);
            }
            // A token is issued once per entry and survives later adds; a user who is evicted and
            // added again gets a new token.
            entry = new Entry(userId) { Name = name, Score = amount, ReachedAt = sequence, Token = ++_nextToken };
            _byUser[userId] = entry;
            _order.Add(entry);
        }

        /// <summary>
        /// Min is the top-ranked entry; the result is null when the ranking is empty or when userId
        /// names someone else.
        /// </summary>
        public long? LeaderToken(string? userId)
        {
            return _order.Min is not { } entry || userId is not null && userId != entry.UserId
                ? null : entry.Token;
        }

        public bool IsVisible(string userId, int count) =>
            _order.Take(count).Any(entry => entry.UserId == userId);

        /// <summary>
        /// Ranks are 1-based positions in sorted order, and at most count rows are returned.
        /// </summary>
        public LiveOverlayRank[] Top(int count)
        {
            var rows = new List<LiveOverlayRank>(Math.Min(count, _order.Count));
            foreach (var entry in _order) {
                if (rows.Count >= count) break;
                rows.Add(new LiveOverlayRank(rows.Count + 1, entry.Name, entry.Score, entry.Token) {
                    UserId = entry.UserId,
                });
            }
            return rows.ToArray();
        }

        public List<SavedRank> SaveRows() => [
            .. _order.Select(r => new SavedRank(r.UserId, r.Name, r.Score, r.ReachedAt, r.Token)),
        ];
        /// <summary>
        /// Clears first, then reads at most capacity rows. Rows with a score or token below 1, or a
        /// user already loaded, are skipped but still count toward that limit. _nextToken rises to
        /// the largest loaded token, so new tokens carry on past it.
        /// </summary>
        public void LoadRows(List<SavedRank> rows)
        {
            Clear();
            foreach (var row in rows.Take(_capacity)) {
                if (row.Score < 1 || row.Token < 1 || _byUser.ContainsKey(row.User)) continue;
                var entry = new Entry(row.User) {
                    Name = row.Name, Score = row.Score, ReachedAt = row.At, Token = row.Token,
                };
                _byUser.Add(row.User, entry);
                _order.Add(entry);
                _nextToken = Math.Max(_nextToken, entry.Token);
            }
        }
        public void Clear() { _byUser.Clear(); _order.Clear(); _nextToken = 0; }

        private sealed class Entry(string userId)
        {
            public string UserId { get; } = userId;
            public long Token { get; init; }
            public string Name { get; set; } = string.Empty;
            public long Score { get; set; }
            public long ReachedAt { get; set; }
        }

        private sealed class EntryComparer : IComparer<Entry>
        {
            public static readonly EntryComparer Instance = new();
            /// <summary>
            /// Higher scores sort first. Equal scores put the earlier ReachedAt first, then order
            /// by user id, so two different users never compare equal and the set never drops one.
            /// Nulls sort last.
            /// </summary>
            public int Compare(Entry? x, Entry? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x is null) return 1;
                if (y is null) return -1;
                var byScore = y.Score.CompareTo(x.Score);
                if (byScore != 0) return byScore;
                var byReach = x.ReachedAt.CompareTo(y.ReachedAt);
                return byReach != 0 ? byReach : string.CompareOrdinal(x.UserId, y.UserId);
            }
        }
    }
    /// <summary>
    /// Saves the rankings, the jar seed, tail and reserve, the next drop id, the latest gift and
    /// the sequence counter; hearts, chat and the gift board are not saved. The reserve dictionary
    /// is a new copy that holds the same items.
    /// </summary>
    public SavedOverlays CaptureVisuals()
    {
        lock (_gate) return new(
            _sequence, _likes.SaveRows(), _giftsTop.SaveRows(), _topGifter.SaveRows(),
            _jarSeed.Select(SavedJar).ToList(), _jarTail.Select(SavedJar).ToList(),
            new Dictionary<string, JarReserveItem>(_jarReserve), _jarNextDrop, _latestGift);
    }
    /// <summary>
    /// Starts the given session, which clears everything and raises every epoch, then reloads the
    /// saved state; the nested lock in StartSession is reentrant on the same thread. Occupancy and
    /// tail totals are recounted from the restored entries.
    /// </summary>
    public void RestoreVisuals(string session, SavedOverlays saved)
    {
        lock (_gate) {
            StartSession(session);
            _sequence = saved.Sequence;
            _likes.LoadRows(saved.Likes); _giftsTop.LoadRows(saved.Gifts); _topGifter.LoadRows(saved.Leader);
            foreach (var j in saved.Seed) _jarSeed.Add(StoredJar(j));
            foreach (var j in saved.Tail) _jarTail.Enqueue(StoredJar(j));
            _jarOccupancy = _jarSeed.Sum(j => j.Drops); _jarTailDrops = _jarTail.Sum(j => j.Drops);
            // Separate drop ids are re-validated against the restored drop range and the per-scale cap.
            foreach (var pair in saved.Reserve) {
                var entry = pair.Value;
                // Example: with FirstDrop 10, NextDrop 15 and ids 9, 10, 10, 14, only 10 and 14
                // are kept, provided the scale still has budget left.
                if (entry.Scale is >= 1 and <= 4 && entry.SeparateDrops is { } drops) {
                    var room = MaxArchivedJarDropsPerScale - _jarStoredSeparate[entry.Scale];
                    var distinct = drops.Where(n => n >= entry.FirstDrop && n < saved.NextDrop)
                        .Distinct().Take(room).ToArray();
                    entry = entry with { SeparateDrops = distinct };
                    _jarStoredSeparate[entry.Scale] += distinct.Length;
                }
                _jarReserve[pair.Key] = entry;
            }
            // New drops get ids after the saved next drop id, following the restored ranges.
            _jarNextDrop = saved.NextDrop; _latestGift = saved.Latest;
        }
    }
    /// <summary>
    /// Turns an entry into the public jar item shape for saving; StoredJar turns it back.
    /// </summary>
    private static LiveOverlayJarItem SavedJar(JarEntry j) => new(
        j.Sequence, j.AtMs, j.GiftId, j.GiftName, j.Drops, j.Scale, j.FirstDrop, j.CoinsPerGift);
    private static JarEntry StoredJar(LiveOverlayJarItem j) => new(
        j.Sequence, j.AtMs, j.GiftId, j.GiftName, j.Drops, j.Scale, j.FirstDrop, j.CoinsPerGift);
}
