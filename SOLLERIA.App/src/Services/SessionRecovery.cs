/*
 * Saves the running live session as a protected JSON checkpoint in the store directory and
 * restores it after a restart, with an exclusively opened lock file so each store directory has
 * one owner. Open takes that lease; Pending reads back a checkpoint for the active project,
 * Continue restores the engine and portraits from it, and WarmRestoredJar caches gift icons in the
 * background. Observe starts a 4-second timer that calls FlushAsync, which serializes writes with
 * _writer and replaces the file under the _commit lock. Discard and EndSession take the same lock,
 * and DisposeAsync stops both background tasks, does a final flush when observing, then releases
 * the lease.
 */
using System.IO;
using System.Security.Cryptography;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed class SessionRecovery : IAsyncDisposable
{
    private readonly StudioRuntime _runtime;
    private readonly string _file;
    /// <summary>
    /// Held open with FileShare.None for the object's lifetime and closed only in DisposeAsync.
    /// </summary>
    private readonly FileStream _lease;
    private readonly SemaphoreSlim _writer = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private int _generation;
    /// <summary>
    /// Once set, FlushAsync no longer writes the checkpoint.
    /// </summary>
    private bool _ended;
    private Task? _loop;
    private Task? _restoreImages;
    private int _dirty;
    private long _timerVersion;
    private readonly object _commit = new();
    /// <summary>
    /// 96 MiB, 100,663,296 bytes, bounds both the file read in Pending and the protected bytes
    /// written in FlushAsync.
    /// </summary>
    private const int MaxFile = 96 * 1024 * 1024;
    private SessionRecovery(StudioRuntime runtime, FileStream lease) =>
        (_runtime, _lease, _file) =
            (runtime, lease, Path.Combine(runtime.Store.DirectoryPath, "live-session.dpapi"));

    /// <summary>
    /// Returns null on IOException, such as another process holding the lock file; other exceptions
    /// propagate.
    /// </summary>
    internal static SessionRecovery? Open(StudioRuntime runtime)
    {
        string lockPath = Path.Combine(runtime.Store.DirectoryPath, "live-session.lock");
        try
        {
            FileStream lease = new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new SessionRecovery(runtime, lease);
        }
        catch (IOException) { return null; }
    }

    public LiveSessionCheckpoint? Pending()
    {
        FileInfo info = new(_file);
        // Missing files, links and oversized files are ignored rather than read.
        if (!info.Exists || info.LinkTarget is not null || info.Length > MaxFile) return null;
        byte[] protectedState = File.ReadAllBytes(_file);
        byte[] payload = WindowsProtection.Unprotect(protectedState);
        try
        {
            LiveSessionCheckpoint? state =
                System.Text.Json.JsonSerializer.Deserialize<LiveSessionCheckpoint>(payload);
            // Checkpoints from another project or without activity are ignored; the decrypted
            // bytes are zeroed in every case.
            return state?.ProjectId == _runtime.ActiveProjectId && state.HasActivity ? state : null;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    public void Discard()
    {
        lock (_commit)
        {
            _generation++;
            File.Delete(_file);
        }
    }


    /// <summary>
    /// Unlike Discard, also blocks every later flush, including the one in DisposeAsync.
    /// </summary>
    internal void EndSession()
    {
        lock (_commit)
        {
            _ended = true;
            _generation++;
            File.Delete(_file);
        }
    }

    /// <summary>
    /// Portraits are restored only after the engine accepts the run; a rejected run changes nothing
    /// here.
    /// </summary>
    public bool Continue(LiveSessionCheckpoint state)
    {
        if (!_runtime.Engine.RestoreRun(state, _runtime.ActiveProjectId,
            _runtime.LiveOverlays, _runtime.Countdown)) return false;
        _runtime.LeaderAvatar.Restore(_runtime.LiveOverlays.CurrentLeaderKey(
            state.ProjectId, null, null), state.LeaderPortrait);
        _runtime.LatestAvatar.Restore(_runtime.LiveOverlays.CurrentLatestGiftKey(
            state.ProjectId), state.LatestPortrait);
        return true;
    }

    public void WarmRestoredJar(LiveSessionCheckpoint state)
    {
        // Gift IDs from seed, tail and reserve entries, skipping empty ones and de-duplicated by
        // ordinal comparison.
        string[] ids = state.Overlays.Seed.Select(g => g.GiftId)
            .Concat(state.Overlays.Tail.Select(g => g.GiftId))
            .Concat(state.Overlays.Reserve.Values.Select(g => g.GiftId))
            .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToArray();
        // Only the first call starts the task; IDs passed on later calls are not fetched.
        _restoreImages ??= Task.Run(async () =>
        {
            try
            {
                foreach (string id in ids)
                {
                    _stop.Token.ThrowIfCancellationRequested();
                    // An icon is fetched when no cached thumbnail exists, including when the
                    // catalogue is null.
                    if (_runtime.LiveGiftCatalogue?.TryGetCachedThumbnail(id) is null)
                        await _runtime.CacheLiveGiftIconAsync(id, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        });
    }

    /// <summary>
    /// Runs once; repeated calls return without subscribing again.
    /// </summary>
    public void Observe()
    {
        if (_loop is not null) return;
        _timerVersion = _runtime.Countdown.GetSnapshot().Version;
        _runtime.Engine.Changed += MarkDirty;
        _loop = Task.Run(async () =>
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(4));
            try
            {
                while (await timer.WaitForNextTickAsync(_stop.Token)) await FlushAsync();
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        });
    }

    internal void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    /// <summary>
    /// Returns without taking the writer lock when there is nothing active to save or when
    /// WindowsProtection reports IsVolatile.
    /// </summary>
    public async Task FlushAsync()
    {
        if (_runtime.Engine.CaptureRun(_runtime.ActiveProjectId, _runtime.LiveOverlays, _runtime.Countdown) is not { } state || !state.HasActivity ||
            WindowsProtection.IsVolatile) return;
        await _writer.WaitAsync().ConfigureAwait(false);
        try
        {
            int generation = Volatile.Read(ref _generation);
            string projectId = _runtime.ActiveProjectId;
            // The run is captured again inside the writer lock, so the checkpoint above serves
            // only as a gate.
            state = _runtime.Engine.CaptureRun(projectId, _runtime.LiveOverlays, _runtime.Countdown) with
            {
                LeaderPortrait = _runtime.LeaderAvatar.Capture(_runtime.LiveOverlays.CurrentLeaderKey(projectId, null, null)),
                LatestPortrait = _runtime.LatestAvatar.Capture(_runtime.LiveOverlays.CurrentLatestGiftKey(projectId))
            };
            byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state);
            byte[] protectedState = WindowsProtection.Protect(bytes);
            CryptographicOperations.ZeroMemory(bytes);
            // Checked before touching disk, so an oversized checkpoint never replaces the existing
            // file.
            if (protectedState.LongLength > MaxFile)
                throw new InvalidOperationException("The recovery checkpoint is too large.");
            lock (_commit)
            {
                if (_ended) return;
                // Writing to a temporary file and moving it over the target means a reader sees
                // either the old or the new whole file.
                string temporary = _file + ".tmp";
                File.WriteAllBytes(temporary, protectedState);
                File.Move(temporary, _file, true);
                if (generation != _generation) File.Delete(_file);
            }
        }
        finally { _writer.Release(); }
    }

    /// <summary>
    /// Order matters: no new changes are observed, both background tasks end, one last flush runs
    /// if Observe was called, and the lease is released last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _runtime.Engine.Changed -= MarkDirty;
        _stop.Cancel();
        try
        {
            if (_loop is not null) await _loop.ConfigureAwait(false);
            if (_restoreImages is not null) await _restoreImages.ConfigureAwait(false);
            if (_loop is not null) await FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            _stop.Dispose();
            _writer.Dispose();
            _lease.Dispose();
        }
    }
}

internal sealed class SingleStudioInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private readonly RegisteredWaitHandle _listener;

    private SingleStudioInstance(Mutex mutex, EventWaitHandle activation, Action onActivation)
    {
        _mutex = mutex;
        _activation = activation;
        _listener = ThreadPool.RegisterWaitForSingleObject(
            activation,
            (_, _) => onActivation(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    internal static SingleStudioInstance? TryAcquire(string name, Action onActivation)
    {
        Mutex mutex = new(false, name);
        EventWaitHandle? activation = null;
        bool owns = false;
        bool transferred = false;
        try
        {
            activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
            try { owns = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns)
            {
                activation.Set();
                return null;
            }
            SingleStudioInstance instance = new(mutex, activation, onActivation);
            transferred = true;
            return instance;
        }
        finally
        {
            if (!transferred)
            {
                if (owns) mutex.ReleaseMutex();
                activation?.Dispose();
                mutex.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _listener.Unregister(null);
        _activation.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
