/*
 * Turns gift events into queued sound playback. GiftSoundSettings cleans a saved rule list and
 * picks one rule for each incoming gift. The chosen clip goes through Queue into a bounded
 * single-reader channel, and a worker started in the constructor drains it. PlayClipAsync plays
 * each clip on a fresh MediaPlayer. Stop and DisposeAsync share a generation counter and a
 * cancellation source with the worker, so queued clips are dropped and the current one is ended.
 */
using System.Threading.Channels;
using System.Windows.Threading;
using System.Windows.Media;
using MediaPlayer = System.Windows.Media.MediaPlayer;

namespace SOLLERIA.App.Services;

public sealed record GiftSoundRule(string Kind, string GiftId, string Label, int Coins, string Media, string Sound, int Volume = 80, bool Repeat = true, int StartMs = 0, int EndMs = 0)
{
    /// <summary>
    /// Duplicate detection uses this key, so two gift rules collide only on the same id, and coin
    /// rules only on the same amount. Any kind other than gift or coins yields a single "all" key.
    /// </summary>
    public string Key => Kind == "gift" ? "gift:" + GiftId : Kind == "coins" ? $"coins:{Coins}" : "all";
}

public sealed class GiftSoundSettings
{
    public const int MaxRules = 64;
    public bool Enabled { get; set; }
    public List<GiftSoundRule> Rules { get; set; } = [];
    /// <summary>
    /// Returns a new settings object and leaves this one unchanged. Rules are kept in their
    /// original order, and the first valid rule for each key wins.
    /// </summary>
    public GiftSoundSettings Normalize()
    {
        GiftSoundSettings result = new() { Enabled = Enabled };
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in Rules ?? [])
        {
            // Stops after 64 accepted rules, so invalid rules later in the list never count toward
            // the cap.
            if (result.Rules.Count == MaxRules) break;
            if (rule is null || rule.Kind is not ("gift" or "coins" or "all") ||
                (rule.Kind == "gift" && (string.IsNullOrEmpty(rule.GiftId) || rule.GiftId.Length > 64 || !rule.GiftId.All(char.IsAsciiDigit))) ||
                (rule.Kind == "coins" && rule.Coins is < 1 or > 1000000) ||
                !MediaCatalog.TryParseReference(rule.Media, out var media) || media.Extension is not (".mp3" or ".wav") ||
                !keys.Add(rule.Key)) continue;
            // An end time is kept only when it is after the clamped start; otherwise it becomes 0.
            // For example, StartMs 1000 with EndMs 500 gives EndMs 0.
            result.Rules.Add(rule with { Label = SOLLERIA.Core.LiveOverlayText.Clean(rule.Label, MaxRules), Sound = SOLLERIA.Core.LiveOverlayText.Clean(rule.Sound, MaxRules), Volume = Math.Clamp(rule.Volume, 0, 100), StartMs = Math.Max(0, rule.StartMs), EndMs = rule.EndMs > Math.Max(0, rule.StartMs) ? rule.EndMs : 0 });
        }
        return result;
    }
    /// <summary>
    /// Lookup order is exact gift id, then the caller's alias test, then the exact coin value, then
    /// the catch-all rule. It returns null when sounds are disabled or nothing matches.
    /// </summary>
    public GiftSoundRule? Resolve(string giftId, long coins, Func<string, string, long, bool> matchAlias)
        => !Enabled ? null : Rules.FirstOrDefault(rule => rule.Kind == "gift" && rule.GiftId == giftId) ??
            Rules.FirstOrDefault(rule => rule.Kind == "gift" && matchAlias(rule.GiftId, giftId, coins)) ??
            Rules.FirstOrDefault(rule => rule.Kind == "coins" && rule.Coins == coins) ??
            Rules.FirstOrDefault(rule => rule.Kind == "all");
}

internal sealed partial class GiftSoundPlayer : IAsyncDisposable
{
    internal const int MaxRepeats = 32;
    private readonly Dispatcher? _dispatcher = System.Windows.Application.Current?.Dispatcher;
    /// <summary>
    /// Holds at most 24 pending clips.
    /// </summary>
    private readonly Channel<QueuedClip> _clips = Channel.CreateBounded<QueuedClip>(new BoundedChannelOptions(24) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private readonly MediaCatalog _media;
    /// <summary>
    /// Each queued clip records this value when it is queued, and Stop increments it.
    /// </summary>
    private int _generation;
    private MediaPlayer? _playing;
    private TaskCompletionSource? _ended;

    public GiftSoundPlayer(MediaCatalog media)
    {
        _media = media;
        _worker = Task.Run(PlayQueueAsync);
    }

    /// <summary>
    /// Returns false when there is no WPF dispatcher or the channel is full. TryWrite does not wait
    /// for space. A percent of 80 becomes volume 0.8, and the count is clamped to 1..32.
    /// </summary>
    public bool Queue(string filename, int percent, long count, int start, int end) => _dispatcher is not null && _clips.Writer.TryWrite(new(Volatile.Read(ref _generation), filename, Math.Clamp(percent, 0, 100) / 100d, (int)Math.Clamp(count, 1, MaxRepeats), start, end));

    public void Stop()
    {
        Interlocked.Increment(ref _generation);
        if (_dispatcher is null || _dispatcher.HasShutdownStarted) return;
        // The player must be touched on the dispatcher thread, so calls from other threads are
        // marshalled there.
        if (_dispatcher.CheckAccess()) EndPlaying();
        else _ = _dispatcher.InvokeAsync(EndPlaying);
    }

    private void EndPlaying()
    {
        _playing?.Close();
        // Completing the pending task releases the await in PlayClipAsync.
        _ended?.TrySetResult();
    }

    private async Task PlayClipAsync(QueuedClip clip, string filename)
    {
        // Skips clips queued before the most recent Stop.
        if (clip.Generation != Volatile.Read(ref _generation) || _stop.IsCancellationRequested) return;
        var player = _playing = new MediaPlayer();
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        clock.Tick += (_, _) =>
        {
            if (player.Position.TotalMilliseconds >= clip.End) EndPlaying();
        };
        var ended = _ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // Gives the file 10 seconds to open. After it opens, the MediaOpened handler replaces this
        // timeout.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        player.MediaOpened += (_, _) =>
        {
            if (ended.Task.IsCompleted) return;
            if (player.NaturalDuration.HasTimeSpan && clip.Start >= player.NaturalDuration.TimeSpan.TotalMilliseconds) { ended.TrySetResult(); return; }
            var duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalMilliseconds : 3600000d;
            var playableEnd = clip.End > clip.Start ? Math.Min(duration, clip.End) : duration;
            // The timeout becomes the playable span plus 2 s, clamped to 2 s..1 h. For example,
            // start 1000, end 5000 and duration 8000 give 6000 ms.
            deadline.CancelAfter(TimeSpan.FromMilliseconds(Math.Clamp(playableEnd - clip.Start + 2000, 2000, 3600000)));
            if (clip.Start > 0) player.Position = TimeSpan.FromMilliseconds(clip.Start);
            player.Volume = clip.Volume;
            player.Play();
            // Only trimmed clips need the 20 ms position poll.
            if (clip.End > clip.Start) clock.Start();
        };
        player.MediaEnded += (_, _) => ended.TrySetResult();
        player.MediaFailed += (_, _) => ended.TrySetResult();
        try
        {
            player.Open(new Uri(filename));
            await ended.Task.WaitAsync(deadline.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or InvalidOperationException or ArgumentException) { }
        finally { clock.Stop(); player.Close(); _playing = null; _ended = null; }
    }

    /// <summary>
    /// The worker: resolves each clip's media to its stored file and plays it on the dispatcher as
    /// many times as the clip repeats, until a Stop moves the generation on.
    /// </summary>
    private async Task PlayQueueAsync()
    {
        try
        {
            await foreach (var clip in _clips.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                string filename;
                try { if (!_media.TryGet(_media.Resolve(clip.Media, _stop.Token), out filename, out _)) continue; }
                catch (ArgumentException) { continue; }
                for (var i = 0; i < clip.Repeats && clip.Generation == Volatile.Read(ref _generation); i++)
                    await _dispatcher!.InvokeAsync(() => PlayClipAsync(clip, filename)).Task.Unwrap().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _clips.Writer.TryComplete();
        _stop.Cancel();
        // The token source is disposed only after the worker finishes, because the linked deadline
        // sources depend on it.
        await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }

    private sealed record QueuedClip(int Generation, string Media, double Volume, int Repeats, int Start, int End);
}
