/*
 * Fetches gift icons on a single background worker that reads numeric ids from a bounded queue, so
 * callers never wait on the network. TryEnqueue and the worker share one per-id table, guarded by
 * one lock, that holds the earliest Unix-millisecond time each id may be queued again. An id stays
 * reserved while it is queued or being fetched, then waits five minutes after its attempt ends,
 * whatever the result. DisposeAsync blocks new ids, cancels the worker and waits for it before
 * releasing the cancellation source.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace SOLLERIA.App.Services;

/// <summary>Runs Gift-Wall icon fetches outside the live event callback.</summary>
public sealed class LiveGiftIconWarmer : IAsyncDisposable
{
    /// <summary>
    /// TryWrite fails once this many ids are waiting, so a burst of gifts drops the extra requests
    /// instead of blocking the caller.
    /// </summary>
    public const int MaxQueued = 16;
    public const int MaxTracked = 256;
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    // Catalogue ids are decimal strings; longer input is rejected.
    private const int MaxIdLength = 20;

    private readonly Func<string, CancellationToken, Task<bool>> _fetch;
    private readonly TimeProvider _time;
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(MaxQueued)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, long> _nextAttemptMs = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private Task? _worker;
    private bool _stopped;

    public LiveGiftIconWarmer(Func<string, CancellationToken, Task<bool>> fetch, TimeProvider? timeProvider = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _time = timeProvider ?? TimeProvider.System;
    }

    public bool TryEnqueue(string giftId)
    {
        if (!IsCatalogueIdShape(giftId)) return false;

        var key = giftId;
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_gate)
        {
            if (_stopped) return false;
            // A reserved key holds long.MaxValue, so an id that is already queued or being fetched
            // is refused until its attempt ends.
            if (_nextAttemptMs.TryGetValue(key, out var notBefore) && now < notBefore) return false;
            if (!_nextAttemptMs.ContainsKey(key) && _nextAttemptMs.Count >= MaxTracked)
            {
                // Only entries whose wait has passed are removed, and reserved entries never are,
                // so while 256 ids are reserved every new id is refused.
                foreach (var expired in _nextAttemptMs.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
                    _nextAttemptMs.Remove(expired);
                if (_nextAttemptMs.Count >= MaxTracked) return false;
            }
            if (!_queue.Writer.TryWrite(key)) return false;
            // Reserve the key until the worker completes this exact attempt.
            _nextAttemptMs[key] = long.MaxValue;
            // The worker is started under the lock, so DisposeAsync sees any worker that exists
            // and waits for it.
            _worker ??= Task.Run(RunAsync);
            return true;
        }
    }

    private static bool IsCatalogueIdShape(string? id) =>
        id is { Length: > 0 and <= MaxIdLength } && id.All(char.IsAsciiDigit);

    private async Task RunAsync()
    {
        try
        {
            await foreach (var id in _queue.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                try
                {
                    await _fetch(id, _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Treat exceptions as a negative result below. Disposal
                    // cancellation is the only way out of the worker.
                }

                // Replaces the reservation with the current time plus five minutes, so with now =
                // 1,000,000 ms the same id is accepted again from 1,300,000 ms.
                lock (_gate)
                    _nextAttemptMs[id] = _time.GetUtcNow().Add(RetryAfter).ToUnixTimeMilliseconds();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Normal application shutdown.
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? worker;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            worker = _worker;
            _queue.Writer.TryComplete();
        }

        // Cancelling stops the running fetch and the read loop at once, instead of letting the
        // worker work through the ids still queued.
        _stop.Cancel();

        // Ordinary worker faults are contained; disposal itself must remain safe.
        if (worker is not null)
            await worker.ConfigureAwait(false);
        // The source is disposed only after the worker has finished, so no fetch is still using
        // its token.
        _stop.Dispose();
    }
}
