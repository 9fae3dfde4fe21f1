/*
 * Runs timed overlay effects and lets a client end audio and video effects early by presenting a
 * per-effect secret token. PlayAsync resolves the media, works out a lifetime, publishes an
 * OverlayEffect in Effects and waits until that lifetime passes or the matching playback
 * completes. RegisterPlayback issues the token and a completion task for each audio or video
 * effect. CompletePlayback checks the token through Check, then removes the playback and releases
 * the waiting PlayAsync. ForgetPlayback, Clear and PlayAsync's own cleanup cancel a pending
 * playback.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;
internal sealed class OverlayPlayback
{
    /// <summary>
    /// Caps Effects in PlayAsync and registered playbacks in RegisterPlayback, and limits how many
    /// effects ActiveEffects returns.
    /// </summary>
    internal const int MaxPendingPlaybacks = 50;
    private sealed record PendingPlayback(string Token, TaskCompletionSource Completion);
    private MediaCatalog mediaCatalog;
    /// <summary>
    /// Keyed by effect id and filled only for audio and video effects.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPlayback> _playbacks = new();
    public OverlayPlayback(MediaCatalog mediaCatalog)
    {
        this.mediaCatalog = mediaCatalog;
    }

    internal ConcurrentDictionary<string, OverlayEffect> Effects { get; } = new();
    internal async Task PlayAsync(ActionStep step, LiveEvent context, string text, CancellationToken cancellationToken)
    {
        // Only image, audio and video steps resolve media, and that work runs off the calling
        // thread; other kinds get an empty string.
        var media = step.Kind is ActionKind.Image or ActionKind.Audio or ActionKind.Video
            ? await Task.Run(() => mediaCatalog.Resolve(step.MediaPath, cancellationToken), cancellationToken)
            : "";
        var audioStart = step.Kind == ActionKind.Audio ? Math.Max(0, step.AudioStartMs) : 0;
        var audioEnd = step.Kind == ActionKind.Audio && step.AudioEndMs > audioStart ? step.AudioEndMs : 0;
        // Examples: audio from 1000 to 4000 ms gives 3 + 5 = 8 s; a start with no later end gives
        // 3600 s; natural-length video with 10 s gives 15 s, or 3600 s with 0; anything else is
        // clamped to 0.2–300 s.
        var duration = audioEnd > 0
            ? Math.Min((audioEnd - audioStart) / 1000d + 5, 3605)
            : audioStart > 0
                ? 3600
                : step.Kind == ActionKind.Video && step.UseNaturalVideoDuration
                    ? step.DurationSeconds > 0 ? Math.Min(step.DurationSeconds + 5, 3605) : 3600
                    : Math.Clamp(step.DurationSeconds, .2, 300);
        var id = Guid.NewGuid().ToString("N");
        if (Effects.Count >= MaxPendingPlaybacks)
            throw new InvalidOperationException("The overlay effect queue is full.");
        var playable = step.Kind is ActionKind.Audio or ActionKind.Video;
        string? completionToken = null;
        Task? completion = null;
        if (playable)
            (completionToken, completion) = RegisterPlayback(id);
        // Linked to the caller's token so the finally block can also stop the delay when
        // completion wins the race.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            Effects[id] = new OverlayEffect(id, step.Kind.ToString(), text, media, Math.Clamp(step.Volume, 0, 1), Math.Clamp(step.Screen, 1, 5),
                DateTimeOffset.UtcNow.AddSeconds(duration), completionToken, MediaPlacement.NormalizeScale(step.MediaScalePercent), MediaPlacement.NormalizePosition(step.MediaPositionX), MediaPlacement.NormalizePosition(step.MediaPositionY), context.IsSimulation, audioStart, audioEnd);
            var elapsed = Task.Delay(TimeSpan.FromSeconds(duration), stop.Token);
            if (completion is null)
                await elapsed;
            else
                await Task.WhenAny(elapsed, completion);
            // Without this, caller cancellation in the Task.WhenAny path would return normally
            // instead of throwing.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // Cancels the delay, removes the effect and cancels any pending completion, whichever
            // way the wait ended.
            stop.Cancel();
            Effects.TryRemove(id, out _);
            if (playable)
                ForgetPlayback(id);
        }
    }

    internal void Clear()
    {
        Effects.Clear();
        // Canceling pending completions wakes each PlayAsync waiting on them so its cleanup runs.
        CancelPlaybacks();
    }
    public IReadOnlyList<OverlayEffect> ActiveEffects()
    {
        var now = DateTimeOffset.UtcNow;
        // Drops expired entries first, so callers never see effects whose lifetime has passed.
        foreach (var pair in Effects)
            if (pair.Value.ExpiresAt <= now)
                Effects.TryRemove(pair.Key, out _);

        return Effects.Values.OrderBy(e => e.ExpiresAt).Take(MaxPendingPlaybacks).ToArray();
    }
    internal (string Token, Task Completion) RegisterPlayback(string effectId)
    {
        if (_playbacks.Count >= MaxPendingPlaybacks) throw new InvalidOperationException("The overlay effect queue is full.");
        // 32 random bytes give a 64-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Continuations run asynchronously so resolving the task does not run PlayAsync's cleanup
        // inline on the completing caller.
        var pending = new PendingPlayback(token, new(TaskCreationOptions.RunContinuationsAsynchronously));
        if (!_playbacks.TryAdd(effectId, pending)) throw new InvalidOperationException("Duplicate overlay effect.");
        return (token, pending.Completion.Task);
    }

    internal void ForgetPlayback(string effectId)
    {
        if (_playbacks.TryRemove(effectId, out var pending)) pending.Completion.TrySetCanceled();
    }

    private void CancelPlaybacks()
    {
        foreach (var id in _playbacks.Keys) ForgetPlayback(id);
    }
    public PlaybackCompletionResult VerifyPlayback(string effectId, string token)
        => Check(effectId, token, out _);
    public PlaybackCompletionResult CompletePlayback(string effectId, string token)
    {
        var result = Check(effectId, token, out var pending);
        if (result != PlaybackCompletionResult.Completed) return result;
        // Removes only if the entry is still this exact pending playback; if ForgetPlayback or
        // another completion removed it first, the result is NotFound.
        if (!_playbacks.TryRemove(new(effectId, pending!))) return PlaybackCompletionResult.NotFound;
        Effects.TryRemove(effectId, out _);
        pending!.Completion.TrySetResult();
        return PlaybackCompletionResult.Completed;
    }
    private PlaybackCompletionResult Check(string effectId, string token, out PendingPlayback? pending)
    {
        pending = null;

        // NotFound outcomes are decided before the token is looked at, so an unknown effect never
        // reports Unauthorized.
        if (string.IsNullOrEmpty(effectId) || !_playbacks.TryGetValue(effectId, out var current))
            return PlaybackCompletionResult.NotFound;
        if (!Effects.TryGetValue(effectId, out var effect)
            || effect.Kind is not ("Audio" or "Video") || effect.CompletionToken is null)
            return PlaybackCompletionResult.NotFound;
        // Null or overlong tokens are rejected before any byte comparison.
        if (token is null || token.Length > 128)
            return PlaybackCompletionResult.Unauthorized;
        // Compares in constant time; inputs of different lengths simply compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(current.Token)))
            return PlaybackCompletionResult.Unauthorized;
        pending = current;
        return PlaybackCompletionResult.Completed;
    }
}
