/*
 * Accepts portrait offers for the current gift and keeps at most one pending load in a single-slot
 * channel that holds only the newest request. A background worker looks up the sender's handle
 * through the profile lookup or downloads the offered address. The worker publishes a picture only
 * if the request it loaded is still the pending one, so stale results are dropped. The offer
 * methods, Clear and the worker share _requested, _recent and _retryAfter under _offerGate, while
 * readers take _photo without the lock. PathFor and Read serve the picture under a random token,
 * Capture and Restore let a caller save and put back the bytes, and DisposeAsync completes the
 * channel, cancels the worker and awaits it.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

/// <summary>Caches the newest gift portrait and serves it as PNG.</summary>
internal sealed class LatestGiftAvatar : IAsyncDisposable
{
    /// <summary>
    /// 512 &lt;&lt; 10 is 524,288 bytes (512 KiB), which caps both downloads and restored pictures.
    /// </summary>
    internal const int MaxPortraitBytes = 512 << 10;
    /// <summary>
    /// Tells whether a key still belongs to the current gift; it is checked on offer, before and
    /// after each load, and on every read.
    /// </summary>
    private readonly Func<LatestGiftKey, bool> _current;
    private readonly Func<Uri, CancellationToken, Task<byte[]?>> _download;
    private readonly Func<string, string, CancellationToken, Task<string?>> _findProfile;
    private readonly Task _worker;
    private readonly Action? _photoChanged;
    /// <summary>
    /// Capacity one with DropOldest means a request written while another waits replaces it, so the
    /// worker sees only the latest one.
    /// </summary>
    private readonly Channel<Request> _jobs =
        Channel.CreateBounded<Request>(new BoundedChannelOptions(1)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly object _offerGate = new();
    /// <summary>
    /// Volatile so that PathFor, Read and Capture, which read without the lock, see the newest
    /// published photo.
    /// </summary>
    private volatile Photo? _photo;
    /// <summary>
    /// The request the worker should still honour; loaded results that no longer match it are
    /// discarded.
    /// </summary>
    private Request? _requested;
    private Request? _recent;
    private DateTimeOffset _retryAfter;

    public void OfferPortrait(LatestGiftKey key, string? reference, string? handle = null,
        string userId = "")
    {
        if (!_current(key)) return;
        Uri.TryCreate(ChatSpeechIdentity.SafeAvatarOrEmpty(reference),
            UriKind.Absolute, out var uri);
        ChatSpeechIdentity.TryNormalizeHandle(handle, out var normalized);
        if (uri is null && normalized.Length == 0) return;
        var job = new Request(key, uri, normalized, userId);
        lock (_offerGate)
        {
            // Nothing to do if the shown photo already belongs to this exact key.
            if (_photo is { } current && current.Key == key) return;
            if (_requested is { } requested && requested.Key == key)
            {
                // A pending request that already has a handle wins, and a new offer without a
                // handle adds nothing to it.
                if (requested.Handle.Length > 0 || normalized.Length == 0) return;
                // Keep the earlier image address when the newer offer only adds a handle.
                job = job with { Uri = uri ?? requested.Uri };
            }
            // Within the retry window, an offer is skipped if the last attempt for this key had a
            // handle or equals this one. For example, an address-only offer at 0 s blocks the same
            // offer until 15 s, but an offer that adds a handle still goes through.
            if (_recent is { } recent && recent.Key == key
                && _retryAfter > DateTimeOffset.UtcNow
                && (recent.Handle.Length > 0 || recent == job)) return;
            _recent = job;
            // An attempt with a handle blocks repeats for 60 seconds, and an address-only attempt
            // blocks them for 15 seconds.
            _retryAfter = DateTimeOffset.UtcNow.AddSeconds(normalized.Length == 0 ? 15 : 60);
            Queue(job);
        }
    }

    public LatestGiftAvatar(Func<LatestGiftKey, bool> current,
        Func<Uri, CancellationToken, Task<byte[]?>>? download = null,
        Action? photoChanged = null,
        Func<string, string, CancellationToken, Task<string?>>? findProfile = null)
    {
        _current = current;
        _photoChanged = photoChanged;
        _download = download ?? DownloadPortraitAsync;
        _findProfile = findProfile ?? TikTok.TikTokPublicPortrait.FindAsync;
        // The worker starts here and runs until DisposeAsync.
        _worker = Task.Run(LoadAsync);
    }

    internal static async Task<byte[]?> DownloadPortraitAsync(Uri uri, CancellationToken token)
        => GiftCatalogue.DecodeThumbnail(await GiftCatalogue.DownloadAsync(
            uri, MaxPortraitBytes, image: true, token).ConfigureAwait(false), 256);

    /// <summary>
    /// An unusable address clears the picture rather than keeping an old one. Unlike OfferPortrait,
    /// this method skips the _current check and the retry throttle.
    /// </summary>
    public void Offer(LatestGiftKey key, string? reference)
    {
        if (!Uri.TryCreate(ChatSpeechIdentity.SafeAvatarOrEmpty(reference),
            UriKind.Absolute, out var uri))
        { Clear(); return; }
        lock (_offerGate)
        {
            // With the same project, epoch and address, the bytes are reused and the photo is
            // rekeyed without a new download, and the pending request is dropped.
            if (_photo is { } current && current.Key.Project == key.Project
                && current.Key.Epoch == key.Epoch && Equals(current.Uri, uri))
            {
                _requested = null;
                _photo = current with { Key = key };
                return;
            }
            Queue(new(key, uri, "", ""));
        }
    }

    /// <summary>
    /// Callers hold _offerGate. Setting _requested before the write lets the worker recognise the
    /// job as the pending one.
    /// </summary>
    private void Queue(Request request)
    {
        _requested = request;
        _jobs.Writer.TryWrite(request);
    }

    /// <summary>
    /// Resetting _recent also lifts the throttle, so the next offer is tried at once.
    /// </summary>
    public void Clear()
    {
        lock (_offerGate)
        {
            _photo = null;
            _requested = null;
            _recent = null;
        }
    }

    public string? PathFor(LatestGiftKey key)
        => _photo is { } photo && photo.Key == key && _current(key)
            ? $"avatar-icons/{photo.Token}.png" : null;

    /// <summary>
    /// Matches on project and token rather than the full key, so a photo rekeyed by Offer keeps
    /// serving under its token.
    /// </summary>
    public byte[]? Read(string project, string token)
        => _photo is { } photo && photo.Key.Project == project && photo.Token == token
           && _current(photo.Key) ? photo.Png : null;

    internal byte[]? Capture(LatestGiftKey? key)
        => _photo is { } photo && photo.Key == key ? photo.Png : null;

    /// <summary>
    /// Only more than 8 and at most MaxPortraitBytes bytes whose first eight bytes equal the fixed
    /// header are accepted; anything else is ignored. The restored photo has no address, so Offer's
    /// address match cannot reuse it.
    /// </summary>
    internal void Restore(LatestGiftKey? key, byte[]? png)
    {
        if (key is not { } photoKey || png is not { Length: > 8 and <= MaxPortraitBytes }
            || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return;
        lock (_offerGate)
            _photo = new(photoKey, null, Guid.NewGuid().ToString("N"), png);
    }

    private async Task LoadAsync()
    {
        try
        {
            await foreach (var job in _jobs.Reader.ReadAllAsync(_stop.Token))
            {
                // Jobs that were superseded or are no longer current are skipped before any load.
                if (PendingKey(job) is not { } pending || !_current(pending)) continue;
                try
                {
                    if (await LoadPhotoAsync(job).ConfigureAwait(false) is not { } loaded) continue;
                    // Checked again after the await, because offers or Clear may have changed the
                    // state meanwhile.
                    if (PendingKey(job) is not { } key || !_current(key)) continue;
                    lock (_offerGate)
                    {
                        if (_requested is not { Key: var current }
                            || current != key || !SameSource(_requested, job))
                            continue;
                        var (source, png) = loaded;
                        _photo = new(current, source, Guid.NewGuid().ToString("N"), png);
                        _requested = null;
                    }
                    // The callback runs outside the lock.
                    _photoChanged?.Invoke();
                }
                finally
                {
                    // Frees the pending slot when this exact job ends without publishing,
                    // including when it throws, so OfferPortrait's pending check stops rejecting
                    // offers for its key.
                    lock (_offerGate) if (ReferenceEquals(_requested, job)) _requested = null;
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Tries the handle's profile picture first and falls back to the offered address; returns null
    /// if both fail.
    /// </summary>
    private async Task<(Uri Uri, byte[] Png)?> LoadPhotoAsync(Request job)
    {
        if (job.Handle.Length > 0)
        {
            string? providerUri = null;
            try
            {
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                providerUri = await _findProfile(job.Handle, job.UserId, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (IsImageFailure(ex)) { }
            // A profile address equal to the offered one is skipped here, because the fallback
            // below downloads it anyway.
            if (Uri.TryCreate(providerUri, UriKind.Absolute, out var profileUri) && profileUri != job.Uri
                && await TryDownloadAsync(profileUri).ConfigureAwait(false) is { } profile)
                return (profileUri, profile);
        }
        return job.Uri is { } uri && await TryDownloadAsync(uri).ConfigureAwait(false) is var png && png is not null
            ? (uri, png) : null;
    }

    /// <summary>
    /// Each download gets its own 4-second limit, which DisposeAsync can also cancel, and the
    /// expected failures give null.
    /// </summary>
    private async Task<byte[]?> TryDownloadAsync(Uri uri)
    {
        try
        {
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            return await _download(uri, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsImageFailure(ex)) { return null; }
    }

    /// <summary>
    /// Covers OperationCanceledException, so a timeout inside a load ends as no picture instead of
    /// stopping the worker.
    /// </summary>
    private static bool IsImageFailure(Exception ex)
        => ex is HttpRequestException or IOException or ArgumentException
                 or InvalidOperationException or OperationCanceledException;

    private static bool SameSource(Request left, Request right)
        => Equals(left.Uri, right.Uri) && left.Handle == right.Handle && left.UserId == right.UserId;

    /// <summary>
    /// Matches on project, epoch and source, and returns the pending request's key rather than the
    /// job's.
    /// </summary>
    private LatestGiftKey? PendingKey(Request job)
    {
        lock (_offerGate)
            return _requested is { Key: var key }
                   && key.Project == job.Key.Project && key.Epoch == job.Key.Epoch
                   && SameSource(_requested, job) ? _requested.Key : null;
    }

    /// <summary>
    /// Completing the channel stops new writes, and cancelling ends the worker's read. The token
    /// source is disposed only after the worker has finished with it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _jobs.Writer.TryComplete();
        await _stop.CancelAsync();
        await _worker;
        _stop.Dispose();
    }

    /// <summary>
    /// Records compare by value, which the throttle's recent == job check relies on.
    /// </summary>
    private sealed record Request(LatestGiftKey Key, Uri? Uri, string Handle, string UserId);
    private sealed record Photo(LatestGiftKey Key, Uri? Uri, string Token, byte[] Png);
}
