/*
 * Downloads small participant photos on one background loop and serves them under random per-entry
 * tokens. Offer creates or refreshes a (project, user) entry and queues its download. LoadAsync
 * stores the result only if that same entry object is still in the dictionary, so work for an
 * evicted or cleared entry is dropped. PathFor and Read look entries up under the shared _gate
 * lock, first by participant and then by token.
 */
using System.Threading.Channels;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

/// <summary>Keeps compact participant photos beside the local overlay for one displayed rank.</summary>
internal sealed class RankPortraitCache : IAsyncDisposable
{
    /// <summary>
    /// Once this many entries exist, Offer evicts the least recently touched one before adding
    /// another.
    /// </summary>
    private const int Capacity = 64;
    private const int MaxPhotoBytes = 48 * 1024;
    private readonly Func<Uri, CancellationToken, Task<byte[]>> _download;
    private readonly object _gate = new();
    private readonly Dictionary<(string Project, string User), Entry> _entries = [];
    /// <summary>
    /// The queue holds at most 24 jobs; when it is full, TryWrite fails instead of waiting, and the
    /// entry stays unqueued.
    /// </summary>
    private readonly Channel<(Entry Entry, Uri Source)> _pending = Channel.CreateBounded<(Entry, Uri)>(
        new BoundedChannelOptions(24) { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;

    public RankPortraitCache(Func<Uri, CancellationToken, Task<byte[]>>? download = null)
    {
        // A caller-supplied delegate replaces the default download-and-thumbnail path.
        _download = download ?? DownloadSmallPortraitAsync;
        _worker = Task.Run(LoadAsync);
    }

    private static async Task<byte[]> DownloadSmallPortraitAsync(Uri source, CancellationToken cancellation) =>
        GiftCatalogue.DecodeThumbnail(
            await GiftCatalogue.DownloadAsync(source, 512 * 1024, true, cancellation), 96);

    public void Offer(string? project, string? user, string? reference)
    {
        // References that do not form an absolute URI after ChatSpeechIdentity.SafeAvatarOrEmpty
        // are ignored without creating an entry.
        if (!Uri.TryCreate(ChatSpeechIdentity.SafeAvatarOrEmpty(reference), UriKind.Absolute, out var source)) return;
        lock (_gate)
        {
            var key = (project, user);
            var now = DateTimeOffset.UtcNow;
            if (_entries.TryGetValue(key, out var entry))
            {
                // Every offer refreshes Touched, even when no download follows, so participants
                // who are still being offered survive eviction.
                entry.Touched = now;
                // A new download is queued only when the entry has no photo, nothing queued, and
                // no failure cooldown still running.
                if (entry.Pending || entry.Photo is not null || entry.RetryAt > now) return;
            }
            else
            {
                if (_entries.Count >= Capacity)
                {
                    var stale = _entries.MinBy(pair => pair.Value.Touched).Key;
                    _entries.Remove(stale);
                }
                _entries[key] = entry = new Entry(project, user, now);
            }
            // If the queue was full, Pending stays false, so the next Offer for this participant
            // tries to queue it again.
            entry.Pending = _pending.Writer.TryWrite((entry, source));
        }
    }

    /// <summary>Returns the private bounded sidecar URL for a participant already on this rank.</summary>
    public string? PathFor(string? project, string? user, bool allowPending = false)
    {
        // With allowPending, the URL is returned before the photo arrives; Read gives null for it
        // until then.
        lock (_gate)
            return _entries.TryGetValue((project, user), out var entry) &&
                (entry.Photo is not null || allowPending)
                ? "avatar-icons/" + entry.Token + ".png"
                : null;
    }

    /// <summary>Serves an unguessable URL independent of the mutable ranking rows it was copied from.</summary>
    public byte[]? Read(string? project, string? token)
    {
        // Only a 32-digit hex token in "N" form is looked up; anything else returns null without
        // taking the lock.
        if (!Guid.TryParseExact(token, "N", out _)) return null;
        lock (_gate)
            return _entries.Values.FirstOrDefault(entry => entry.Project == project && entry.Token == token)?.Photo;
    }

    /// <summary>Drops participant media when its project becomes inactive.</summary>
    public void Clear()
    {
        lock (_gate) _entries.Clear();
    }

    private bool IsCurrent(Entry entry) =>
        _entries.TryGetValue((entry.Project, entry.User), out var current) && ReferenceEquals(current, entry);

    private async Task LoadAsync()
    {
        // Cancelling _stop ends this loop by throwing out of ReadAllAsync.
        await foreach (var work in _pending.Reader.ReadAllAsync(_stop.Token))
        {
            byte[]? photo = null;
            try
            {
                photo = await _download(work.Source, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failed profile picture must not disturb the attributed badge/name.
            }
            // The download runs outside the lock; the result is applied only if Offer or Clear has
            // not replaced or removed the entry in the meantime.
            lock (_gate)
                if (IsCurrent(work.Entry))
                {
                    work.Entry.Pending = false;
                    if (photo is not null) { work.Entry.Photo = photo; work.Entry.RetryAt = default; }
                    else work.Entry.RetryAt = DateTimeOffset.UtcNow.AddMinutes(15);
                }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer stops new jobs, and cancelling stops the job in flight; _stop is
        // disposed only after the worker has finished.
        _pending.Writer.TryComplete();
        _stop.Cancel();
        try { await _worker; }
        catch (OperationCanceledException) { }
        _stop.Dispose();
    }

    private sealed class Entry(string? project, string? user, DateTimeOffset now)
    {
        public string? Project { get; } = project;
        public string? User { get; } = user;
        public string Token { get; } = Guid.NewGuid().ToString("N");
        public DateTimeOffset Touched { get; set; } = now;
        public DateTimeOffset RetryAt { get; set; }
        public bool Pending { get; set; }
        public byte[]? Photo { get; set; }
    }
}
