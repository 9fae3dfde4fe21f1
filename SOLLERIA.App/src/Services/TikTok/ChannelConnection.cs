/*
 * Runs one live-channel receiver at a time and reports its state as ChannelStatus changes. Select
 * cancels the running attempt and queues a new task that first awaits the previous one, so runs
 * never overlap. RunAsync then loops over source attempts and sends observation, failure and error
 * states through one deduplicating publish. For each outcome it chooses either a retry delay or a
 * source hook. Events reach the deliver callback only while their attempt is still live, and
 * DisposeAsync cancels, waits for the queued work and then disposes the source.
 */
using SOLLERIA.Core;

namespace SOLLERIA.App.Services.TikTok;

internal sealed record ChannelRoom(long Id, string DisplayName, string Avatar);
internal sealed record ChannelStatus(string Handle, ChannelState State, ChannelRoom? Room = null);

/// <summary>A failure carrying the identity state machine's next instruction.</summary>
internal sealed class ChannelFailure : Exception
{
    public ChannelFailure(ChannelState state, TimeSpan? retryAfter = null, ChannelRoom? room = null,
                          bool retryGuestSocket = false)
    {
        State = state;
        Room = room;
        RetryAfter = retryAfter;
        RetryGuestSocket = retryGuestSocket;
    }
    public ChannelState State { get; }
    public ChannelRoom? Room { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>Guest mode only: retry the socket again after the exact retention delay.</summary>
    internal bool RetryGuestSocket { get; }
}

/// <summary>
/// The receiver owner chosen by the channel's identity state machine. On a handle change the
/// previous consumer is cancelled and cannot resume, reconnect or send after cancellation.
/// </summary>
internal sealed class ChannelConnection : IAsyncDisposable
{
    /// <summary>
    /// NormalRetry follows errors and plain exits; FreshFeedRetry is used once after a plain exit
    /// that had seen an active feed.
    /// </summary>
    internal static readonly TimeSpan NormalRetry = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan FreshFeedRetry = TimeSpan.FromSeconds(1);
    private IChannelSource _source;
    private Func<LiveEvent, CancellationToken, Task> _deliver;
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    /// <summary>
    /// The token source of the newest selection, cleared by that selection's task when it ends
    /// unless a later Select has replaced it.
    /// </summary>
    private CancellationTokenSource? _current;
    private Task _work = Task.CompletedTask;
    private bool _closed;

    public ChannelConnection(IChannelSource source,
                             Func<LiveEvent, CancellationToken, Task> deliver,
                             TimeProvider? clock = null)
    { _source = source; _deliver = deliver; _clock = clock ?? TimeProvider.System; }

    public event Action<ChannelStatus>? Changed;

    /// <summary>Changes the configured channel. Empty handle performs no connection.</summary>
    public void Select(string handle)
    {
        lock (_gate)
        {
            if (_closed) return;
            // Cancelling the old run first lets the awaited prior task unwind quickly, so the new
            // handle starts soon after.
            _current?.Cancel();
            var cancel = new CancellationTokenSource();
            var prior = _work;
            _current = cancel;
            _work = Task.Run(async () =>
            {
                try
                {
                    // A host reload by this same ordered task is released by RunAsync itself and
                    // is immediately followed by the newly selected channel's connection attempt.
                    try { await prior.ConfigureAwait(false); }
                    catch (Exception) { /* the previous selection's outcome does not gate this one */ }
                    if (handle.Length > 0) await RunAsync(handle, cancel.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Only the selection that still owns _current clears it, so a newer
                    // selection's source is never dropped.
                    lock (_gate) if (ReferenceEquals(_current, cancel)) _current = null;
                    cancel.Dispose();
                }
            });
        }
    }

    private async Task RunAsync(string handle, CancellationToken token)
    {
        ChannelStatus? previous = null;
        ChannelRoom? lastVerifiedRoom = null;
        var allowFreshRetry = false;
        var allowGuestRetry = false;
        while (!token.IsCancellationRequested)
        {
            var host = BackgroundLiveHost.Instance;
            // For this source type the warmup block is refreshed on every pass and cleared once
            // the host reports it is warm.
            if (_source is ExternalPipe) _source.SetWarmupBlock(host.IsWarm ? null : host.WarmupBlock);

            CancellationTokenSource attempt;
            lock (_gate)
            {
                if (token.IsCancellationRequested) break;
                // The selection's own source is reused while it is still current; otherwise a
                // linked source is made so this attempt can be disposed separately.
                attempt = token == _current?.Token
                    ? _current
                    : CancellationTokenSource.CreateLinkedTokenSource(token);
            }
            var attemptToken = attempt.Token;

            void publish(ChannelStatus status)
            {
                lock (_gate)
                {
                    // The only publication site: the status observed by the UI, Diagnostics and
                    // (when identity activation assigns one) the receiver is the tuple broadcast here.
                    if (token.IsCancellationRequested || status.Equals(previous)) return;
                    // Records compare by value, so publishing Connecting for the same handle and
                    // room twice raises Changed only once.
                    previous = status;
                    Changed?.Invoke(status);
                }
            }

            var firstEvent = true;
            void publishObservation(ChannelRoom room, bool active)
            {
                lock (_gate)
                {
                    if (attemptToken.IsCancellationRequested) return;
                    lastVerifiedRoom = room;
                    if (active)
                    {
                        // Fresh frames are an identity/activation fact only. They are not counted.
                        LiveReceiverTrace.Record("feed-active");
                        // An active feed earns one 1-second retry after the next plain exit and
                        // one guest-socket retry.
                        allowFreshRetry = true;
                        allowGuestRetry = true;
                    }
                    publish(new ChannelStatus(
                        handle, active ? ChannelState.Live : ChannelState.Connecting, room));
                }
            }

            Task deliver(LiveEvent evt)
            {
                lock (_gate)
                {
                    if (attemptToken.IsCancellationRequested) return Task.CompletedTask;
                    if (firstEvent) { firstEvent = false; LiveReceiverTrace.Record("first-live-event"); }
                    return _deliver(evt, attemptToken);       // the event queue; dedup lives there
                }
            }

            TimeSpan delay = NormalRetry;
            Func<Task>? hook = null;
            try
            {
                await _source.ListenAsync(
                    handle,
                    room => publishObservation(room, false),
                    room => publishObservation(room, true),
                    deliver, attempt.Token).ConfigureAwait(false);
                delay = TimeSpan.Zero; // a normal observation exit re-enters from verification
            }
            catch (ChannelFailure failure)
            {
                // A failure without its own room falls back to the last room seen by an
                // observation callback in this run.
                var room = failure.Room ?? lastVerifiedRoom;
                if (token.IsCancellationRequested) break;
                // Every failure is published; the hooks are awaited after the attempt is closed so
                // a cancellation while waiting ends the run quietly.
                delay = failure.RetryAfter ?? NormalRetry;
                switch (failure.State)
                {
                    case ChannelState.InvalidHandle:
                    case ChannelState.Missing:
                    case ChannelState.Removed:
                    case ChannelState.Offline:
                    case ChannelState.NotBroadcasting:
                        lock (_gate)
                        {
                            // break here leaves the switch, not the loop, so the attempt then
                            // falls through to the retry delay.
                            if (attempt.Token.IsCancellationRequested) break;
                            publish(new ChannelStatus(handle, failure.State, room));
                        }
                        // The next attempt starts as soon as the source's offline hook returns.
                        if (room is not null) hook = () => _source.OnChannelOfflineAsync(room, token);
                        break;
                    case ChannelState.CaptchaChallenge:
                        lock (_gate)
                        {
                            if (attempt.Token.IsCancellationRequested) break;
                            publish(new ChannelStatus(handle, ChannelState.CaptchaChallenge, room));
                        }
                        if (room is null) break;
                        // The retry hint, the clock's timestamp and its elapsed-time function are
                        // passed in; the returned blockedUntil goes to the source's blocked hook.
                        var blockedUntil = SoulCaptcha.Observe(room.Id, failure.RetryAfter,
                            _clock.GetTimestamp(), _clock.GetElapsedTime);
                        hook = () => _source.OnChannelBlockedAsync(room, blockedUntil, token);
                        break;
                    case ChannelState.RetryGuestSocket:
                        // The guest retry is granted once per active-feed observation: the flag is
                        // cleared here and set again only by another active frame.
                        publish(new ChannelStatus(handle, ChannelState.RetryGuestSocket, lastVerifiedRoom));
                        if (_source is ExternalPipe && allowGuestRetry)
                        {
                            allowGuestRetry = false;
                            continue;
                        }
                        break;
                    case ChannelState.RetryVerifiedWebSocket:
                        // A verified socket retry is handed to the offline hook only for sources
                        // other than these two, and only once some room has been observed.
                        publish(new ChannelStatus(handle, failure.State, room));
                        if (_source is not MySelfReceiver && _source is not SoulExternalPipe && lastVerifiedRoom is { } seen)
                            hook = () => _source.OnChannelOfflineAsync(seen, token);
                        break;
                    default:
                        publish(new ChannelStatus(handle, failure.State, room));
                        break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any other error ends this attempt with a classified state and keeps the 5-second
                // delay, since delay was never cleared.
                var state = YouTubeChannelRules.Classify(exception);
                LiveReceiverTrace.Record($"inactive:{exception.GetType().Name}");
                publish(new ChannelStatus(handle, state, lastVerifiedRoom));
            }
            finally
            {
                // The current selection's source is disposed by Select's task, so only a linked
                // source made for this attempt is disposed here.
                if (!ReferenceEquals(attempt, token == _current?.Token ? _current : null))
                    attempt.Dispose();
            }

            if (delay == TimeSpan.Zero && allowFreshRetry)
            {
                allowFreshRetry = false;
                delay = FreshFeedRetry;
            }
            else if (delay == TimeSpan.Zero)
            {
                delay = NormalRetry;
            }
            try { await (hook?.Invoke() ?? Task.Delay(delay, token)).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task work;
        lock (_gate)
        {
            // A second dispose returns at once; the first marks the connection closed under the
            // lock, so any later Select returns without queuing work.
            if (_closed) return;
            _closed = true;
            _current?.Cancel();
            work = _work;
        }
        // The source is disposed even when the awaited work faulted or was cancelled.
        try { await work.ConfigureAwait(false); } finally { _source.Dispose(); }
    }
}
