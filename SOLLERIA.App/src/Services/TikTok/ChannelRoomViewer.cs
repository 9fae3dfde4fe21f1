/*
 * Runs a hidden, muted browser on the UI dispatcher, proves which live room a channel page shows,
 * and turns that room's chat socket traffic into decoded live events. ListenAsync starts a
 * ViewingSession, waits for the first room answer from either the page or the caller's public
 * lookup, reports it through found, then drains a bounded frame channel through ReadFeedAsync,
 * which decodes each frame and passes it to ChannelSocket for dispatch. The session fills that
 * channel from DevTools socket events, tagging each frame with the room id parsed from its socket
 * address. Fail ends a session by faulting both the room task and the channel, so the reader
 * surfaces a ChannelFailure. ListenAsync marshals every call into a session onto the dispatcher,
 * and starting a new listen closes the previous session.
 */
namespace SOLLERIA.App.Services.TikTok;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SOLLERIA.App.Services.TikTok.Wire;
using SOLLERIA.Core;
internal sealed partial class ChannelRoomViewer
{
    /// <summary>
    /// Dispatcher that owns the browser; sessions are started, confirmed and closed only through
    /// it.
    /// </summary>
    private Dispatcher _dispatcher;
    /// <summary>
    /// The single open session; a new ListenAsync closes it before replacing it.
    /// </summary>
    private ViewingSession? _openView;

    public ChannelRoomViewer(Dispatcher ui) { _dispatcher = ui; }

    /// <summary>
    /// A null result from ReadSocketRoom never equals a long, so unparseable addresses give false.
    /// </summary>
    internal static bool IsRoomSocket(string address, long room) =>
        ReadSocketRoom(address) == room;

    // Browser proof of the exact channel chat socket request.
    internal static long? ReadSocketRoom(string address)
    {
        // Accepts only a secure websocket on port 443, with no user info, under the site's domain,
        // on the chat path, and with at least one query character after the '?'.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != "wss" || uri.Port != 443 || uri.UserInfo.Length != 0 ||
            !uri.IdnHost.EndsWith(".tiktok.com", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.StartsWith("/webcast/im/", StringComparison.Ordinal) ||
            uri.Query.Length <= 1) return null;
        return ReadRoomId(uri);
    }

    /// <summary>
    /// Same checks as ReadSocketRoom for the HTTPS polling endpoint, except the path must equal the
    /// fetch path exactly, with trailing slashes ignored.
    /// </summary>
    internal static long? ReadPollRoom(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
            uri.UserInfo.Length != 0 ||
            !uri.IdnHost.EndsWith(".tiktok.com", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.TrimEnd('/').Equals("/webcast/im/fetch", StringComparison.Ordinal) ||
            uri.Query.Length <= 1) return null;
        return ReadRoomId(uri);
    }

    private static long? ReadRoomId(Uri uri)
    {
        long? room = null;
        // Query starts with '?', so the span skips it; Split yields ranges into that span, which
        // the next line slices back into text.
        foreach (var part in uri.Query.AsSpan(1).Split('&'))
        {
            var value = uri.Query.AsSpan(1)[part];
            if (value.StartsWith("room_id=", StringComparison.Ordinal))
            {
                // A repeated room_id rejects the whole address. NumberStyles.None refuses signs
                // and spaces, TryParse refuses overflow, and zero is refused too: "a=1&room_id=42"
                // gives 42, while "room_id=42&room_id=42" and "room_id=+42" give null.
                if (room is not null ||
                    !long.TryParse(value[8..], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var id) ||
                    id <= 0) return null;
                room = id;
            }
        }
        return room;
    }

    private static bool IsSelectedPage(string address, string handle)
    {
        var identity = "/@" + handle + "/live";
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps && uri.IdnHost == "www.tiktok.com" &&
            uri.Port == 443 && uri.UserInfo.Length == 0 &&
            uri.AbsolutePath.TrimEnd('/').Equals(identity,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False until a first blank time exists; with first = 1000, now = 4999 gives false and now =
    /// 5000 gives true.
    /// </summary>
    internal static bool BlankPageExpired(long? firstBlankMs, long nowMs) =>
        firstBlankMs is long first && nowMs - first >= 4000;

    // Feed evidence and room metadata are independent producers.
    // The page can identify the exact retained room; its completed public current-room body can
    // arrive after hidden playback has already produced verified feed.
    public async Task ListenAsync(string handle, Action<ChannelRoom> found,
        Action<ChannelRoom> connected,
        Func<LiveEvent, Task> deliver, CancellationToken token,
        Task<ChannelRoom>? publicRoom = null)
    {
        // Writes use TryWrite from the UI thread, so a full 24-frame queue fails the session
        // instead of blocking the dispatcher. Disabling synchronous continuations keeps the reader
        // off the writer's thread.
        var inbox = Channel.CreateBounded<RoomFrame>(new BoundedChannelOptions(24)
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        });

        var view = new ViewingSession(_dispatcher, handle, inbox.Writer, publicRoom);
        try
        {
            // Closes any previous session before registering and starting this one; WaitAsync lets
            // cancellation stop the wait even if the dispatcher is busy.
            await _dispatcher.InvokeAsync(() =>
            {
                _openView?.Close();
                _openView = view;
                view.Start();
            }, DispatcherPriority.Normal, token).Task.WaitAsync(token).ConfigureAwait(false);

            // found runs before any frame is read, so callers learn the room even if the feed
            // never becomes active.
            var room = await WaitForFeedRoomAsync(view.Room, publicRoom, token)
                .ConfigureAwait(false);
            found(room);
            // ReadFeedAsync runs off the UI thread, so feed confirmation is posted back to the
            // dispatcher.
            await ReadFeedAsync(inbox.Reader, room, connected, deliver,
                () => _dispatcher.BeginInvoke(() => view.ConfirmFeed(room)), token)
                .ConfigureAwait(false);
        }
        finally
        {
            // The posted close clears _openView only if no newer session has replaced it, and is
            // skipped once the dispatcher is shutting down.
            inbox.Writer.TryComplete();
            if (!_dispatcher.HasShutdownStarted)
                _dispatcher.BeginInvoke(() =>
                {
                    if (ReferenceEquals(_openView, view)) _openView = null;
                    view.Close();
                });
        }
    }

    /// <summary>
    /// Without a public lookup only the page room counts. Otherwise the first task to finish wins,
    /// with the page task preferred if both are done. A faulted winner throws even if the other
    /// task would have succeeded.
    /// </summary>
    internal static async Task<ChannelRoom> WaitForFeedRoomAsync(
        Task<ChannelRoom> pageRoom, Task<ChannelRoom>? publicRoom, CancellationToken token)
    {
        if (publicRoom is null)
            return await pageRoom.WaitAsync(token).ConfigureAwait(false);

        await Task.WhenAny(pageRoom, publicRoom).WaitAsync(token).ConfigureAwait(false);
        return await (pageRoom.IsCompleted ? pageRoom : publicRoom).WaitAsync(token)
            .ConfigureAwait(false);
    }

    internal static async Task ReadFeedAsync(ChannelReader<RoomFrame> inbox,
        ChannelRoom room, Action<ChannelRoom> connected,
        Func<LiveEvent, Task> deliver, Action confirmFeed, CancellationToken token)
    {
        // active makes connected fire once, on the first dispatched response; pollPrimed marks
        // that the first poll body was consumed.
        var active = false;
        var pollPrimed = false;
        await foreach (var packet in inbox.ReadAllAsync(token).ConfigureAwait(false))
        {
            // Frames carry the room of the socket they came from, so traffic for other rooms is
            // dropped here.
            if (packet.RoomId != room.Id) continue;
            WebcastResponse response;
            try
            {
                var payload = packet.Bytes;
                if (!packet.IsPoll)
                {
                    // Socket frames are wrapped; only a non-empty "msg" payload is decoded, and
                    // other push frames are skipped.
                    var frame = ChannelEvents.Read<WebcastPushFrame>(packet.Bytes);
                    if (frame.PayloadType != "msg" || frame.Payload.Length == 0) continue;
                    payload = frame.Payload;
                }
                response = await ChannelSocket.DecodeResponseAsync(
                    payload, token).ConfigureAwait(false);
            }
            catch (Exception payloadFailure) when (
                payloadFailure is ProtoBuf.ProtoException or IOException or OverflowException)
            {
                // A malformed payload skips that frame rather than ending the feed.
                continue;
            }

            // Only poll bodies reach this branch, and only the first one is skipped; socket frames
            // always dispatch.
            if (packet.IsPoll && !pollPrimed)
            {
                // The primer establishes the boundary. Its retained messages may belong
                // to the previous cycle.
                pollPrimed = true;
            }
            else
            {
                // Every dispatched response re-arms the session's 55-second watchdog through
                // ConfirmFeed, so a feed stays alive only while responses keep arriving.
                confirmFeed();
                if (!active) { active = true; connected(room); }

                var terminal = await ChannelSocket.DispatchAsync(
                    response, room, deliver, token).ConfigureAwait(false);
                // A terminal response ends listening normally, without a failure.
                if (terminal) return;
            }
        }
        // Reached when the channel completes without an error; a channel completed by Fail throws
        // its error from ReadAllAsync instead.
        throw new ChannelFailure(ChannelState.Reconnecting, room: room);
    }

    /// <summary>
    /// IsPoll marks raw poll bodies, which skip the push-frame unwrapping in ReadFeedAsync.
    /// </summary>
    internal sealed record RoomFrame(long RoomId, byte[] Bytes, bool IsPoll = false);

    private sealed partial class ViewingSession
    {
        private Dispatcher _dispatcher;
        private string _handle;
        private ChannelWriter<RoomFrame> _frames;
        private Task<ChannelRoom>? _publicRoom;
        private readonly BackgroundLiveBrowser _browser = new();
        /// <summary>
        /// Asynchronous continuations keep the awaiting listener from running inline on the
        /// dispatcher when the room is set.
        /// </summary>
        private readonly TaskCompletionSource<ChannelRoom> _room =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Maps DevTools request ids of accepted chat sockets to the room id parsed from their
        /// address; capped at 8 entries.
        /// </summary>
        private readonly Dictionary<string, long> _sockets =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Set by page extraction or feed confirmation; once set, sockets and frames for any other
        /// room are ignored.
        /// </summary>
        private ChannelRoom? _verifiedRoom;
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();
        private bool _navigationComplete;
        private bool _feedConfirmed;
        private bool _recordedPoll;
        /// <summary>
        /// Elapsed ms when a completed page was first seen without a live shell; cleared by
        /// navigation or any non-blank read.
        /// </summary>
        private bool _recordedSocket; private long? _firstBlankMs;
        private bool _closing, _pollReadInProgress, _roomReadInProgress;
        private readonly CancellationTokenSource _reading = new();
        private DispatcherTimer? _idle, _roomLookup;
        private CoreWebView2DevToolsProtocolEventReceiver? _opened, _frame, _ended;

        public ViewingSession(Dispatcher dispatcher, string handle,
            ChannelWriter<RoomFrame> input,
            Task<ChannelRoom>? publicRoom)
        {
            _dispatcher = dispatcher; _handle = handle; _frames = input; _publicRoom = publicRoom; }

        internal Task<ChannelRoom> Room => _room.Task;

        /// <summary>
        /// Order matters: the watchdog starts before the browser opens, handlers attach before
        /// Network.enable, and navigation starts only after enable, so the page's first sockets are
        /// seen.
        /// </summary>
        internal async void Start()
        {
            try
            {
                // Until a room is verified or the feed confirmed, 18 seconds without either fails
                // the session, including a slow browser start.
                _idle = new DispatcherTimer(TimeSpan.FromSeconds(18),
                    DispatcherPriority.Background, (_, _) => Fail(), _dispatcher);
                _idle.Start();

                var profile = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "SOLLERIA", "PublicLiveViewer");
                var core = await _browser.OpenAsync(profile);
                // If the browser opens as null, the watchdog still runs and fails the session
                // after 18 seconds.
                if (_closing || core is null) return; LiveReceiverTrace.Record("browser-ready");
                Trace.TraceInformation("TikTok guest browser ready at {0} ms.",
                    _elapsed.ElapsedMilliseconds);

                // The page is muted and gets no host objects, web messages, permissions, downloads
                // or new windows.
                core.IsMuted = true;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.PermissionRequested += (_, e) =>
                    e.State = CoreWebView2PermissionState.Deny;
                core.DownloadStarting += (_, e) => e.Cancel = true;
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.WebResourceResponseReceived += ReadPollResponse;
                // Any navigation off this handle's live page is cancelled; an allowed one resets
                // completion and the blank-page timer.
                core.NavigationStarting += (_, e) =>
                {
                    e.Cancel = !IsSelectedPage(e.Uri, _handle);
                    if (e.Cancel) return;
                    _navigationComplete = false;
                    _firstBlankMs = null;
                };
                core.DOMContentLoaded += (_, _) => ReadPageRoomAsync(core);
                // Cancelled navigations are ignored, including those refused in
                // NavigationStarting.
                core.NavigationCompleted += (_, e) =>
                {
                    if (_closing || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                        return;
                    LiveReceiverTrace.Record("browser-page-http", e.HttpStatusCode);
                    Trace.TraceInformation("TikTok guest page HTTP {0}, success {1}, at {2} ms.",
                        e.HttpStatusCode, e.IsSuccess, _elapsed.ElapsedMilliseconds);
                    // 401 and 403 fail as Restricted and 429 as Busy, each with a one-minute span;
                    // any other unsuccessful load uses the default failure.
                    if (e.HttpStatusCode is 401 or 403)
                    {
                        Fail(new ChannelFailure(ChannelState.Restricted, TimeSpan.FromMinutes(1)));
                        return;
                    }
                    if (e.HttpStatusCode == 429)
                    {
                        Fail(new ChannelFailure(ChannelState.Busy, TimeSpan.FromMinutes(1)));
                        return;
                    }
                    if (!e.IsSuccess)
                    {
                        Fail();
                        return;
                    }
                    // Hydration may finish without firing DOMContentLoaded again.
                    // Also run the retained-room extractor here.
                    if (IsSelectedPage(core.Source, _handle))
                    {
                        // The blank-page check only counts once the load has completed.
                        _navigationComplete = true;
                        if (_verifiedRoom is null) _ = ReadPageRoomAsync(core);
                    }
                };
                core.ProcessFailed += (_, e) =>
                {
                    // Only an exited browser or renderer process fails the session; other failure
                    // kinds are ignored.
                    if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                        or CoreWebView2ProcessFailedKind.RenderProcessExited)
                        Fail();
                };

                // Creation registers chat sockets, frames are forwarded, and closure unregisters
                // them.
                _opened = core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated");
                _frame = core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived");
                _ended = core.GetDevToolsProtocolEventReceiver("Network.webSocketClosed");
                _opened.DevToolsProtocolEventReceived += OnSocketOpened;
                _frame.DevToolsProtocolEventReceived += OnFrame;
                _ended.DevToolsProtocolEventReceived += OnSocketClosed;
                await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                if (_closing) return;
                // Retries page extraction every second until a room is verified or the session
                // fails.
                _roomLookup = new DispatcherTimer(TimeSpan.FromSeconds(1),
                    DispatcherPriority.Background, (_, _) => ReadPageRoomAsync(core), _dispatcher);
                _roomLookup.Start();
                core.Navigate("https://www.tiktok.com/@" +
                    Uri.EscapeDataString(_handle) + "/live");
            }
            // Browser absence is a deterministic environment boundary, not a room change.
            catch (WebView2RuntimeNotFoundException)
            {
                // A missing runtime reports WebViewMissing rather than the default room failure.
                if (!_closing)
                    Fail(new ChannelFailure(ChannelState.WebViewMissing, TimeSpan.FromMinutes(1)));
            }
            catch (Exception anyError) when (anyError is not OutOfMemoryException and
                not AccessViolationException)
            {
                // Out-of-memory and access violations are not caught here.
                if (!_closing) Fail();
            }
        }

        /// <summary>
        /// The timer, DOMContentLoaded and NavigationCompleted all call this, so
        /// _roomReadInProgress keeps one script in flight. The script returns a trimmed copy of the
        /// page state, "no-live-shell" when the loaded page has none of the listed elements, or
        /// null. Results arrive JSON-encoded, hence the quoted comparisons below.
        /// </summary>
        private async Task ReadPageRoomAsync(CoreWebView2 core)
        {
            if (_closing || _roomReadInProgress || _verifiedRoom is not null ||
                !IsSelectedPage(core.Source, _handle)) return;
            _roomReadInProgress = true;
            try
            {
                var encoded = await core.ExecuteScriptAsync("""
(() => {
    const text = document.getElementById('SIGI_STATE')?.textContent;
    if (!text || text.length > 4000000) {
        const shell = document.querySelector('video, #SIGI_STATE, #__UNIVERSAL_DATA_FOR_REHYDRATION__, [data-e2e="live-room-content"]');
        return document.readyState === 'complete' && !shell ? 'no-live-shell' : null;
    }
    const info = JSON.parse(text).LiveRoom?.liveRoomUserInfo;
    if (!info?.user) return null;
    const { uniqueId, nickname, roomId, status, avatarThumb, avatarMedium, avatarLarger } = info.user;
    return {LiveRoom:{liveRoomUserInfo:{user:{uniqueId,nickname,roomId,status,avatarThumb,avatarMedium,avatarLarger},
        liveRoom:{status:info.liveRoom?.status,liveSubOnly:info.liveRoom?.liveSubOnly}}}};
})()
""");
                // ExecuteScriptAsync can return after the page or room state changed.
                // Do not let that stale result cancel a successful subsequent retry.
                if (_closing || _verifiedRoom is not null ||
                    !IsSelectedPage(core.Source, _handle)) return;
                // A blank page fails only after navigation completed, 4 seconds passed since it
                // was first seen, and the public lookup has not succeeded: first seen at 3000 ms,
                // a read at 7000 ms fails.
                if (encoded == "\"no-live-shell\"")
                {
                    if (_navigationComplete)
                    {
                        var now = _elapsed.ElapsedMilliseconds;
                        if (_firstBlankMs is null)
                        {
                            LiveReceiverTrace.Record("browser-page-without-live-shell");
                        }

                        _firstBlankMs ??= now;
                        if (_publicRoom?.IsCompletedSuccessfully != true && BlankPageExpired(_firstBlankMs, now))
                        {
                            Trace.TraceInformation(
                                "TikTok guest page had no live content at {0} ms.", now);
                            Fail();
                        }
                    }
                    return;
                }
                // Any non-blank answer restarts the blank-page clock.
                _firstBlankMs = null;
                // TikTok can transiently omit live metadata.
                if (encoded.Length > 32768 || encoded == "null") return;

                // A RoomDataUnavailable failure from parsing leaves _verifiedRoom unset, so the
                // next timer tick retries.
                _verifiedRoom = TikTokChannelSource.ParseLivePageRoom(
                    Encoding.UTF8.GetBytes(encoded), _handle);
                LiveReceiverTrace.Record("browser-room-verified-from-page");
                Trace.TraceInformation("TikTok guest room verified at {0} ms.",
                    _elapsed.ElapsedMilliseconds);
                _roomLookup?.Stop();
                // Gives the feed a full fresh 18 seconds from verification while it is still
                // unconfirmed.
                if (!_feedConfirmed && _idle?.IsEnabled == true)
                {
                    _idle.Stop();
                    _idle.Interval = TimeSpan.FromSeconds(18);
                    _idle.Start();
                }
                // TrySetResult because Fail may already have faulted the task.
                _room.TrySetResult(_verifiedRoom);
            }
            // Honest rejection is not a blank load; let ordinary socket evidence disambiguate.
            catch (ChannelFailure error) when (
                error.State == ChannelState.RoomDataUnavailable) { return; }
            catch (ChannelFailure error) { if (!_closing) Fail(error); }
            catch (Exception error) when (error is InvalidOperationException or
                System.Runtime.InteropServices.COMException) { }
            finally { _roomReadInProgress = false; }
        }

        /// <summary>
        /// Registers a socket only if its address passes ReadSocketRoom, matches any verified room,
        /// and fewer than 8 are tracked; the trace is recorded once.
        /// </summary>
        private void OnSocketOpened(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (_closing) return;
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = document.RootElement;
            var key = root.GetProperty("requestId").GetString();
            var discoveredRoom = ReadSocketRoom(root.GetProperty("url").GetString() ?? "");
            if (key is null || discoveredRoom is null ||
                (_verifiedRoom is not null && discoveredRoom.Value != _verifiedRoom.Id) ||
                _sockets.Count >= 8) return;
            _sockets[key] = discoveredRoom.Value;
            if (!_recordedSocket)
            {
                _recordedSocket = true;
                LiveReceiverTrace.Record("browser-event-socket-created");
            }
        }

        private void OnSocketClosed(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (_closing) return;
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            if (document.RootElement.GetProperty("requestId").GetString() is {} key)
            {
                _sockets.Remove(key);
            }
        }

        /// <summary>
        /// An event over 1,500,000 characters, a frame over 1 MiB, a full or completed queue, or
        /// malformed event data all fail the session. Opcode 2 is a binary websocket frame; others
        /// are ignored.
        /// </summary>
        private void OnFrame(object? sender,
            CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (_closing || _sockets.Count == 0) return;
            var json = e.ParameterObjectAsJson;
            if (json.Length > 1500000)
            {
                Fail();
                return;
            }
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                var key = root.GetProperty("requestId").GetString();
                if (key is null || !_sockets.TryGetValue(key, out var room) ||
                    (_verifiedRoom is not null && room != _verifiedRoom.Id)) return;
                var response = root.GetProperty("response");
                if (response.GetProperty("opcode").GetInt32() != 2) return;
                var data = response.GetProperty("payloadData").GetString();
                if (string.IsNullOrEmpty(data)) return;
                var bytes = Convert.FromBase64String(data);
                if (bytes.Length > 1048576 ||
                    !_frames.TryWrite(new RoomFrame(room, bytes)))
                {
                    Fail();
                    return;
                }
            }
            catch (Exception malformed) when (malformed is FormatException or
                JsonException or InvalidOperationException or KeyNotFoundException)
            {
                Fail();
            }
        }

        /// <summary>
        /// Returns early once Fail or Close has stopped the watchdog. A verified room differing
        /// from the feed room fails as ReceiverError; otherwise the feed room becomes verified,
        /// extraction stops and the watchdog restarts at 55 seconds.
        /// </summary>
        internal void ConfirmFeed(ChannelRoom room)
        {
            if (_closing || _idle is null || !_idle.IsEnabled) return;
            // A page room cannot supersede a different feed room.
            if (_verifiedRoom is { } feedRoom && feedRoom.Id != room.Id)
            {
                Fail(new ChannelFailure(ChannelState.ReceiverError, room: feedRoom));
                return;
            }
            _feedConfirmed = true;
            // Feed identity can prove the exact room without page extraction. Stop that
            // extractor before completing the receiver handoff.
            _verifiedRoom = room;
            _roomLookup?.Stop();
            _room.TrySetResult(room);
            _idle.Stop();
            _idle.Interval = TimeSpan.FromSeconds(55);
            _idle.Start();
        }

        /// <summary>
        /// The default error is RoomDataUnavailable before a room is verified and Reconnecting
        /// after. Reading Exception observes the faulted task when no one awaits it. Fail does not
        /// close the browser; Close does.
        /// </summary>
        private void Fail(ChannelFailure? error = null)
        {
            _idle?.Stop();
            _roomLookup?.Stop();
            error ??= _verifiedRoom is null
                ? new ChannelFailure(ChannelState.RoomDataUnavailable)
                : new ChannelFailure(ChannelState.Reconnecting, room: _verifiedRoom);
            LiveReceiverTrace.Record($"browser-stopped-{error.State}");
            if (_room.TrySetException(error)) _ = _room.Task.Exception;
            // Completing the queue keeps already-written frames readable.
            _frames.TryComplete(error);
        }

        /// <summary>
        /// Idempotent through _closing; unhooks the DevTools handlers before disposing the browser.
        /// </summary>
        internal void Close()
        {
            if (_closing) return;
            _closing = true;
            _room.TrySetCanceled();
            _frames.TryComplete(new OperationCanceledException());
            _reading.Cancel();
            _reading.Dispose();
            _idle?.Stop();
            _roomLookup?.Stop();
            if (_opened is not null)
                _opened.DevToolsProtocolEventReceived -= OnSocketOpened;
            if (_frame is not null)
            {
                _frame.DevToolsProtocolEventReceived -= OnFrame;
            }
            if (_ended is not null)
                _ended.DevToolsProtocolEventReceived -= OnSocketClosed;
            _opened = _frame = _ended = null;
            _browser.Dispose();
        }
    }
}
