/*
 * The contract between ChannelConnection and a live-channel receiver, the states a channel can be
 * in, and the small helpers ChannelConnection leans on: the background host's warm-up gate, the
 * captcha back-off memory and the classification of unexpected receiver errors. A receiver only
 * has to listen; the offline and blocked hooks wait by default, so the connection's loop paces
 * its next attempt, and a receiver that needs no warm-up ignores the warm-up gate.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services.TikTok;

internal enum ChannelState
{
    Idle, Connecting, Requesting, Observing, Active, Live, Offline, NotBroadcasting, NotFound,
    Missing, Removed, InvalidHandle, Busy, Restricted, CaptchaChallenge, Unavailable,
    RoomDataUnavailable, FeedUnavailable, GuestSessionUnavailable, WebViewMissing, ReceiverError,
    Reconnecting, RestartRequired, RetryGuestSocket, RetryVerifiedWebSocket, Closed,
    UnsupportedMobileVersion,
}

/// <summary>A receiver for one channel's live room.</summary>
internal interface IChannelSource : IDisposable
{
    /// <summary>
    /// Finds the handle's room, reports it through found and connected, and sends its events to
    /// deliver until the feed ends, the token is cancelled or a ChannelFailure is thrown.
    /// </summary>
    Task ListenAsync(string handle, Action<ChannelRoom> found, Action<ChannelRoom> connected,
        Func<LiveEvent, Task> deliver, CancellationToken token);

    /// <summary>A task the source awaits before opening, or null when the host is warm.</summary>
    void SetWarmupBlock(Task? block) { }

    /// <summary>Called after the room went away; returns when the next attempt may start.</summary>
    Task OnChannelOfflineAsync(ChannelRoom room, CancellationToken token)
        => Task.Delay(ChannelConnection.NormalRetry, token);

    /// <summary>Called after a captcha; returns once the room's block has run out.</summary>
    Task OnChannelBlockedAsync(ChannelRoom room, TimeSpan blockedFor, CancellationToken token)
        => Task.Delay(blockedFor, token);
}

/// <summary>
/// Receiver kinds that ChannelConnection treats apart. The guest socket of TikTokChannelSource
/// retries inside the source itself, so no receiver in this program is one of them.
/// </summary>
internal interface ExternalPipe { }
internal interface SoulExternalPipe { }
internal interface MySelfReceiver { }

/// <summary>The shared background browser host's warm-up gate.</summary>
internal sealed class BackgroundLiveHost
{
    public static BackgroundLiveHost Instance { get; } = new();
    private readonly TaskCompletionSource _warm = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool IsWarm => _warm.Task.IsCompleted;
    public Task WarmupBlock => _warm.Task;
    public void MarkWarm() => _warm.TrySetResult();
}

/// <summary>
/// Remembers captcha challenges per room: the room's hint is used when given, otherwise the wait
/// doubles from one minute for each challenge that comes within the previous block's span.
/// </summary>
internal static class SoulCaptcha
{
    private static readonly ConcurrentDictionary<long, (long At, TimeSpan Wait)> Rooms = new();

    public static TimeSpan Observe(long roomId, TimeSpan? retryAfter, long timestamp,
        Func<long, TimeSpan> elapsedSince)
    {
        var wait = retryAfter ?? TimeSpan.FromMinutes(1);
        if (retryAfter is null && Rooms.TryGetValue(roomId, out var last)
            && elapsedSince(last.At) < last.Wait + last.Wait)
            wait = last.Wait + last.Wait;
        Rooms[roomId] = (timestamp, wait);
        return wait;
    }
}

/// <summary>Names the state an unexpected receiver error leaves the channel in.</summary>
internal static class YouTubeChannelRules
{
    public static ChannelState Classify(Exception error) => error switch
    {
        HttpRequestException or TimeoutException => ChannelState.Unavailable,
        WebSocketException => ChannelState.FeedUnavailable,
        _ => ChannelState.ReceiverError,
    };
}
