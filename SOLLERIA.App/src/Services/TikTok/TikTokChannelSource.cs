/*
 * Finds a creator's live room through the platform's public room lookups, gets a guest session
 * cookie and listens to the room's chat socket. Along the way it turns HTTP statuses, handshake
 * headers and room documents into ChannelFailure states. Without a viewer, ListenAsync runs
 * lookup, guest bootstrap and socket connect in sequence under one opening budget. With a viewer,
 * ListenToFirstFeedAsync runs the browser viewer and the native socket side by side; an owner flag
 * set under a lock picks one feed, and Forward drops events from the other. One cookie container
 * is shared by the HTTP client, each socket and the guest store, so the cookie that bootstrap
 * obtains is the one the socket sends and the one saved once the socket confirms the room.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services.TikTok;

/// <summary>
/// Owns the guest HttpClient; Dispose releases that client but not the viewer passed in.
/// </summary>
internal sealed class TikTokChannelSource : IChannelSource, IDisposable
{
    private static readonly Uri Site = new("https://www.tiktok.com/");
    /// <summary>
    /// PrepareGuestAsync checks this https form of the socket path for a ttwid cookie to decide
    /// whether the bootstrap page fetch can be skipped.
    /// </summary>
    private static readonly Uri SocketCookieScope = new("https://webcast-ws.tiktok.com/webcast/im/ws_proxy/ws_reuse_supplement/");
    private const string Agent = "SOLLERIA/0.3.9";
    private readonly HttpClient _guestClient;
    private readonly ChannelRoomViewer? _viewer;
    private readonly LiveGuestStore? _guestStore;
    /// <summary>
    /// Shared by the HTTP handler and each socket opened here: bootstrap responses fill it and
    /// socket handshakes read from it.
    /// </summary>
    private readonly CookieContainer _guestCookies = new();
    /// <summary>
    /// With a profile directory, saved cookies are restored before the client is built, so the
    /// first bootstrap check can already find a guest cookie and skip the page fetch.
    /// </summary>
    public TikTokChannelSource(
        ChannelRoomViewer? viewer = null,
        string? profileDirectory = null)
    {
        _viewer = viewer;
        if (profileDirectory is not null)
        {
            _guestStore = new LiveGuestStore(profileDirectory);
            _guestStore.Restore(_guestCookies);
        }
        _guestClient = CreateClient(_guestCookies);
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches CheckHttp and becomes Unavailable,
    /// because IsSuccessStatusCode covers only 200 to 299; ConnectTimeout caps each connection
    /// attempt at 7 seconds.
    /// </summary>
    private static HttpClient CreateClient(CookieContainer cookies)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = cookies,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(7),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        });
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Agent);
        return client;
    }

    /// <summary>
    /// Without a viewer, room lookup, guest bootstrap and socket connect share one 15-second
    /// budget, while the chat run afterwards is bounded only by the caller's token; found is
    /// reported before the bootstrap starts.
    /// </summary>
    public async Task ListenAsync(string handle, Action<ChannelRoom> found, Action<ChannelRoom> connected, Func<LiveEvent, Task> deliver, CancellationToken token)
    {
        if (_viewer is not null)
        {
            await ListenWithViewerAsync(handle, found, connected, deliver, token).ConfigureAwait(false);
            return;
        }
        using var opening = CancellationTokenSource.CreateLinkedTokenSource(token);
        opening.CancelAfter(TimeSpan.FromSeconds(15));
        var room = await FindRoomAsync(_guestClient, handle, opening.Token).ConfigureAwait(false);
        found(room);
        await PrepareGuestAsync(_guestClient, _guestCookies, handle, opening.Token).ConfigureAwait(false);
        await ListenToRoomAsync(room, _guestCookies, connected, deliver, opening.Token, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Races the browser viewer against the guest socket feed. A verified public
    /// room lookup is shared with the viewer.
    /// </summary>
    private async Task ListenWithViewerAsync(string handle, Action<ChannelRoom> found, Action<ChannelRoom> connected, Func<LiveEvent, Task> deliver, CancellationToken token)
    {
        // The guest bootstrap starts at once, capped at 6 seconds, so it overlaps the room lookup
        // and the browser start; the native feed awaits it later.
        using var guestOpening = CancellationTokenSource.CreateLinkedTokenSource(token);
        guestOpening.CancelAfter(TimeSpan.FromSeconds(6));
        var guest = PrepareGuestAsync(_guestClient, _guestCookies, handle, guestOpening.Token);
        // Completed by the public lookup below and passed to the viewer as a task, so the viewer
        // can receive a verified room.
        var verifiedRoom = new TaskCompletionSource<ChannelRoom>(TaskCreationOptions.RunContinuationsAsynchronously);
        async Task observeAsync(Action<ChannelRoom> identified, Action<ChannelRoom> active, Func<LiveEvent, Task> send, CancellationToken browserToken)
        {
            await _viewer!.ListenAsync(handle, identified, active, send, browserToken, verifiedRoom.Task)
                .ConfigureAwait(false);
        }
        // Waits for the bootstrap started above, so a failed bootstrap ends the native feed with
        // that error, then allows the socket one retry; each attempt has 6 seconds to connect, and
        // a retry after a rejected guest cookie first reruns the bootstrap under its own 6-second
        // cap.
        async Task receiveAsync(ChannelRoom room, Action<ChannelRoom> active,
            Func<LiveEvent, Task> send, CancellationToken nativeToken)
        {
            LiveReceiverTrace.Record("room-waiting-for-guest");
            await guest.WaitAsync(nativeToken).ConfigureAwait(false);
            LiveReceiverTrace.Record("guest-ready-for-room");
            await ListenWithOneGuestRetryAsync(async attemptToken =>
            {
                using var setup = CancellationTokenSource.CreateLinkedTokenSource(attemptToken);
                setup.CancelAfter(TimeSpan.FromSeconds(6));
                await ListenToRoomAsync(room, _guestCookies, active, send, setup.Token, attemptToken).ConfigureAwait(false);
            }, TimeProvider.System, nativeToken, async retryToken =>
            {
                using var setup = CancellationTokenSource.CreateLinkedTokenSource(retryToken);
                setup.CancelAfter(TimeSpan.FromSeconds(6));
                await PrepareGuestAsync(_guestClient, _guestCookies, handle, setup.Token).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        // A lookup that finishes after its token is cancelled is discarded rather than published;
        // TrySetResult keeps the first published room if this runs more than once.
        async Task<ChannelRoom> findPublicRoomAsync(CancellationToken lookupToken)
        {
            var lookedUp = await FindWebcastRoomAsync(_guestClient, handle, lookupToken)
                .ConfigureAwait(false);
            lookupToken.ThrowIfCancellationRequested();
            LiveReceiverTrace.Record("public-room-verified");
            verifiedRoom.TrySetResult(lookedUp);
            return lookedUp;
        }
        try
        {
            await ListenToFirstFeedAsync(observeAsync, receiveAsync, found, connected,
                deliver, token, findPublicRoomAsync).ConfigureAwait(false);
        }
        finally
        {
            // Stops an unfinished bootstrap and awaits it, swallowing its expected failures so the
            // task's outcome is observed here rather than left unobserved.
            guestOpening.Cancel();
            try { await guest.ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or ChannelFailure or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Runs listen, and runs it once more only if the first failure carries RetryGuestSocket; any
    /// other failure, and any failure of the second run, propagates. Example: a retryable failure
    /// with RetryAfter of 20 seconds waits 20 seconds before the second attempt, and one without
    /// RetryAfter waits NormalRetry.
    /// </summary>
    internal static async Task ListenWithOneGuestRetryAsync(
        Func<CancellationToken, Task> listen, TimeProvider time, CancellationToken token,
        Func<CancellationToken, Task>? prepareGuest = null)
    {
        try
        {
            await listen(token).ConfigureAwait(false);
        }
        catch (ChannelFailure failure) when (failure.RetryGuestSocket)
        {
            if (failure.State == ChannelState.GuestSessionUnavailable && prepareGuest is not null
                && failure.RetryAfter is null)
            {
                LiveReceiverTrace.Record("first-guest-renewal");
                // Renew the guest session while the fixed backoff runs.
                var backoff = Task.Delay(ChannelConnection.FreshFeedRetry, time, token);
                // The backoff is already running, so renewal and delay overlap and the second
                // listen waits for whichever finishes last; a failed renewal propagates and skips
                // the second attempt.
                await prepareGuest(token).ConfigureAwait(false);
                await backoff.ConfigureAwait(false);
            }
            else
            {
                await Task.Delay(failure.RetryAfter ?? ChannelConnection.NormalRetry, time,
                    token).ConfigureAwait(false);
            }
            // Second and final attempt; its failure is not caught here.
            await listen(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fetches the creator's live page only for its response headers, so the handler stores any
    /// Set-Cookie values in the shared container; the body is never read.
    /// </summary>
    internal static async Task PrepareGuestAsync(HttpClient client, CookieContainer cookies, string handle,
        CancellationToken token)
    {
        // A ttwid cookie already present for the socket address, including one restored from the
        // guest store, makes the bootstrap a no-op.
        if (cookies.GetCookies(SocketCookieScope)["ttwid"] is not null) return;
        var started = System.Diagnostics.Stopwatch.StartNew();
        var page = new Uri(Site, "/@" + Uri.EscapeDataString(handle) + "/live");
        using var response = await client.GetAsync(page, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        LiveReceiverTrace.Record("guest-bootstrap-http", (int)response.StatusCode);
        System.Diagnostics.Trace.TraceInformation("TikTok guest bootstrap HTTP {0} at {1} ms.",
            (int)response.StatusCode, started.ElapsedMilliseconds);
        // Checked after tracing, so a rejected bootstrap still records its HTTP code before it
        // becomes NotFound, Busy, Restricted or Unavailable.
        CheckHttp(response);
    }

    /// <summary>
    /// Runs the browser and native feeds side by side. The first accepted feed wins.
    /// </summary>
    internal static async Task ListenToFirstFeedAsync(
        Func<Action<ChannelRoom>, Action<ChannelRoom>, Func<LiveEvent, Task>, CancellationToken, Task> observe,
        Func<ChannelRoom, Action<ChannelRoom>, Func<LiveEvent, Task>, CancellationToken, Task> receive,
        Action<ChannelRoom> found,
        Action<ChannelRoom> connected,
        Func<LiveEvent, Task> deliver,
        CancellationToken token,
        Func<CancellationToken, Task<ChannelRoom>>? findRoom = null)
    {
        // The two feeds get separate linked sources so each can be stopped on its own, the browser
        // with a grace period when the native feed wins.
        using var native = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var browser = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Carries the browser's identified room to the native feed; it is faulted when the browser
        // feed ends first, so a native feed still waiting for a room stops.
        var roomReady = new TaskCompletionSource<ChannelRoom>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A native result may identify a room before its feed begins, but only the
        // completed feed can win. The two feeds must never both forward chat.
        var roomAnnounced = 0;
        // 0 means no feed owns the chat, 1 the native feed and 2 the browser feed; it is written
        // under selection and read lock-free through Volatile in Forward.
        var owner = 0;
        ChannelRoom? browserStandby = null;
        ChannelRoom? nativeRoom = null;
        var selection = new object();
        // found is reported once, even though both feeds may identify a room.
        void AnnounceRoom(ChannelRoom room)
        {
            if (Interlocked.CompareExchange(ref roomAnnounced, 1, 0) == 0) found(room);
        }
        // The first accepted feed becomes owner and is reported through connected; a later
        // confirmation returns inside the lock without calling connected, except that a browser
        // confirmation still records itself as standby.
        void ConfirmOwner(int path, ChannelRoom room)
        {
            lock (selection)
            {
                // Drops confirmations after the caller cancelled or from a cancelled feed; a
                // native room must match the browser's identified room. Example: the browser
                // identified room 10 and the native feed confirms room 11, so the native
                // confirmation is dropped.
                if (token.IsCancellationRequested || path == 2 && browser.IsCancellationRequested
                    || path == 1 && (native.IsCancellationRequested
                        || roomReady.Task.IsCompletedSuccessfully
                            && roomReady.Task.Result.Id != room.Id)) return;
                // A confirmed browser room is kept as a standby for the native feed.
                if (path == 2) browserStandby = room;
                if (owner != 0) return;
                Volatile.Write(ref owner, path);
                LiveReceiverTrace.Record(path == 2 ? "browser-feed-won" : "native-feed-won");
                if (path == 1)
                {
                    nativeRoom = room;
                    // A native win gives the browser 5 seconds before cancellation, a window in
                    // which it can still confirm and become the standby used if the native feed
                    // later fails.
                    browser.CancelAfter(TimeSpan.FromSeconds(5));
                }
            }
            // A browser win stops the native feed at once, without the grace period the browser
            // gets.
            if (path == 2) native.Cancel();
            connected(room);
        }
        // Events from a feed that does not currently own the chat are dropped; owner can change
        // later, so the check runs for each event.
        Task Forward(int path, LiveEvent evt) =>
            Volatile.Read(ref owner) == path && !token.IsCancellationRequested
                ? deliver(evt) : Task.CompletedTask;
        async Task observeBrowser()
        {
            // The browser's identified room is both announced and offered to the native feed
            // through roomReady.
            await observe(room => { AnnounceRoom(room); roomReady.TrySetResult(room); },
                room => ConfirmOwner(2, room), evt => Forward(2, evt), browser.Token).ConfigureAwait(false);
        }
        async Task listenNative()
        {
            // With no findRoom, the native feed has no room source of its own and waits for the
            // browser to identify one.
            ChannelRoom nativeIdentity;
            if (findRoom is null)
            {
                nativeIdentity = await roomReady.Task.WaitAsync(native.Token).ConfigureAwait(false);
            }
            else
            {
                // With a public lookup, the browser's room and the lookup race in
                // FindRoomForNativeAsync.
                nativeIdentity = await FindRoomForNativeAsync(roomReady.Task, findRoom, native.Token).ConfigureAwait(false);
            }
            AnnounceRoom(nativeIdentity);
            await receive(nativeIdentity, confirmed => ConfirmOwner(1, confirmed), evt => Forward(1, evt), native.Token).ConfigureAwait(false);
        }

        // ResultAsync turns each feed into a task that completes with its exception or null, so
        // the waits below yield failures as values that can be compared.
        var browserResult = ResultAsync(observeBrowser());
        var nativeResult = ResultAsync(listenNative());
        await Task.WhenAny(browserResult, nativeResult).ConfigureAwait(false);
        // Taken when the browser ended first or both ended; the native branch is taken only when
        // the native feed ended and owns the chat, otherwise nothing is done until both finish.
        if (browserResult.IsCompleted)
        {
            var failure = await browserResult.ConfigureAwait(false);
            // A definitive browser verdict ends the native attempt unless it already
            // owns the feed.
            if (Volatile.Read(ref owner) != 1 && failure is ChannelFailure
                { State: ChannelState.Offline or ChannelState.Restricted
                    or ChannelState.UnsupportedMobileVersion })
                native.Cancel();
            // Releases a native feed still waiting for a room with the browser's failure, or with
            // FeedUnavailable if the browser ended without error; reading Exception marks the
            // fault as observed.
            if (roomReady.TrySetException(failure ?? new ChannelFailure(ChannelState.FeedUnavailable)))
                _ = roomReady.Task.Exception;
        }
        else if (nativeResult.IsCompleted && Volatile.Read(ref owner) == 1)
        {
            // Example: the owning native socket drops with an IOException while the browser is
            // still inside its 5-second grace period: the grace timer is cleared, and a browser
            // standby for the same room takes ownership.
            var failure = await nativeResult.ConfigureAwait(false);
            // Socket errors, cancellations and FeedUnavailable count as recoverable; any other
            // native failure, such as Restricted or Busy, stops the browser as well.
            var recoverable = failure is ChannelFailure { State: ChannelState.FeedUnavailable }
                or WebSocketException or IOException or OperationCanceledException;
            if (recoverable && !token.IsCancellationRequested && !browser.IsCancellationRequested)
            {
                ChannelRoom? room;
                lock (selection)
                {
                    // InfiniteTimeSpan disables the pending 5-second cancellation, keeping the
                    // browser alive now that it may take over.
                    browser.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                    room = browserStandby;
                    // With no standby yet, owner returns to 0, so a later browser confirmation can
                    // still win through ConfirmOwner.
                    if (room is null)
                    {
                        Volatile.Write(ref owner, 0);
                    }
                    else if (room.Id == nativeRoom?.Id)
                    {
                        Volatile.Write(ref owner, 2);
                    }
                }
                if (room is not null)
                {
                    // A standby for the same room is reported as the new owner; a standby for
                    // another room cannot take over, so the browser is stopped and owner stays 1.
                    if (room.Id == nativeRoom?.Id)
                    {
                        connected(room);
                    }
                    else
                    {
                        browser.Cancel();
                    }
                }
            }
            else browser.Cancel();
        }
        // results[0] is the native outcome and results[1] the browser outcome.
        var results = await Task.WhenAll(nativeResult, browserResult).ConfigureAwait(false);
        // Caller cancellation takes precedence over any feed error.
        token.ThrowIfCancellationRequested();
        // The owner's outcome is reported. With no owner, a native guest-session failure beats a
        // browser that ended cleanly or with a generic failure, and a native Busy beats the
        // browser when its RetryAfter is longer: native 90 seconds against browser 60 seconds
        // reports the native failure. Otherwise the browser's error is used, then the native one.
        var error = Volatile.Read(ref owner) switch
        {
            1 => results[0],
            2 => results[1],
            _ when results[0] is ChannelFailure { State: ChannelState.GuestSessionUnavailable }
                && results[1] is null or ChannelFailure
                    { State: ChannelState.RestartRequired or ChannelState.FeedUnavailable
                        or ChannelState.Unavailable } => results[0],
            _ when results[0] is ChannelFailure { State: ChannelState.Busy } nativeBusy
                && nativeBusy.RetryAfter is { } nativeRetry
                && nativeRetry > ((results[1] as ChannelFailure)?.RetryAfter ?? TimeSpan.Zero) => results[0],
            _ => results[1] ?? results[0],
        };
        // Rethrows with the original stack trace; a null outcome returns normally.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Races the room the browser identified against a public lookup capped at 6 seconds, tied to
    /// the native feed's token.
    /// </summary>
    private static async Task<ChannelRoom> FindRoomForNativeAsync(Task<ChannelRoom> browserRoom,
        Func<CancellationToken, Task<ChannelRoom>> findRoom, CancellationToken token)
    {
        using var lookup = CancellationTokenSource.CreateLinkedTokenSource(token);
        lookup.CancelAfter(TimeSpan.FromSeconds(6));
        var publicRoom = findRoom(lookup.Token);
        try
        {
            // A room identified by the browser first is used directly. Status verdicts
            // from the public lookup remain authoritative; other lookup failures fall
            // back to the browser's room.
            if (await Task.WhenAny(browserRoom, publicRoom).WaitAsync(token).ConfigureAwait(false) == browserRoom
                && browserRoom.IsCompletedSuccessfully)
                return await browserRoom.ConfigureAwait(false);
            try { return await publicRoom.WaitAsync(token).ConfigureAwait(false); }
            catch (ChannelFailure failure) when (failure.State is ChannelState.Offline or ChannelState.Restricted
                or ChannelState.UnsupportedMobileVersion) { throw; }
            catch (Exception ex) when (ex is ChannelFailure or HttpRequestException or OperationCanceledException)
            {
                // Falls back to the browser's room, which throws the browser's failure if
                // roomReady was faulted.
                return await browserRoom.WaitAsync(token).ConfigureAwait(false);
            }
        }
        finally
        {
            lookup.Cancel();
            // The lookup may still fault after this method returns; the continuation reads its
            // exception so the fault is observed.
            _ = publicRoom.ContinueWith(static task => _ = task.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Every exception except OutOfMemoryException and AccessViolationException, cancellations
    /// included, is returned instead of thrown.
    /// </summary>
    internal static async Task<Exception?> ResultAsync(Task connection)
    {
        try { await connection.ConfigureAwait(false); return null; }
        catch (Exception error) when (error is not OutOfMemoryException and not AccessViolationException) { return error; }
    }

    /// <summary>
    /// opening bounds only the connect handshake, while token bounds the whole run; the filters
    /// below compare them to tell a handshake timeout from the caller stopping.
    /// </summary>
    private async Task ListenToRoomAsync(ChannelRoom room, CookieContainer cookies, Action<ChannelRoom> connected, Func<LiveEvent, Task> deliver, CancellationToken opening, CancellationToken token)
    {
        var handshakeClock = System.Diagnostics.Stopwatch.StartNew();
        // The room Id is formatted with the invariant culture, so the query does not depend on the
        // current culture.
        var destination = new Uri("wss://webcast-ws.tiktok.com/webcast/im/ws_proxy/ws_reuse_supplement/?" +
            "version_code=180800&device_platform=web&app_name=tiktok_web&aid=1988&live_id=12" +
            "&identity=audience&client_enter=1&ws_direct=1&sup_ws_ds_opt=1&update_version_code=2.0.0" +
            "&compress=gzip&app_language=en&webcast_language=en&cookie_enabled=true" +
            "&history_comment_count=0&heartbeat_duration=10000&resp_content_type=protobuf" +
            "&did_rule=3&room_id=" + room.Id.ToString(CultureInfo.InvariantCulture));
        using var socket = new ClientWebSocket();
        // The shared container supplies cookies for the handshake, including the guest cookie from
        // bootstrap.
        socket.Options.Cookies = cookies;
        socket.Options.SetRequestHeader("Origin", Site.GetLeftPart(UriPartial.Authority));
        socket.Options.SetRequestHeader("User-Agent", Agent);
        // Makes HttpStatusCode and HttpResponseHeaders available after a failed handshake; the
        // catch filters below depend on them.
        socket.Options.CollectHttpResponseDetails = true;
        // CookieContainer matches cookies by http-style addresses, so the wss address is rewritten
        // to https for cookie lookups.
        var cookieAddress = new UriBuilder(destination) { Scheme = Uri.UriSchemeHttps }.Uri;
        // Do not emit cookie values; just whether one was present for the attempt.
        LiveReceiverTrace.Record("native-handshake-guest-cookie-present",
            cookies.GetCookies(cookieAddress)["ttwid"] is null ? 0 : 1);
        // A timeout of the opening token while the caller's token is still live becomes
        // FeedUnavailable carrying the room.
        try { await socket.ConnectAsync(destination, opening).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new ChannelFailure(ChannelState.FeedUnavailable, null, room); }
        catch (WebSocketException) when (socket.HttpStatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        { throw new ChannelFailure(ChannelState.Restricted, TimeSpan.FromMinutes(1)); }
        catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.TooManyRequests)
        {
            // Defaults to one minute; a parsable Retry-After header replaces it.
            var wait = TimeSpan.FromMinutes(1);
            if (socket.HttpResponseHeaders?.TryGetValue("Retry-After", out var values) == true
                && RetryConditionHeaderValue.TryParse(values.FirstOrDefault(), out var retry))
            {
                wait = RetryDelay(retry);
            }
            throw new ChannelFailure(ChannelState.Busy, wait);
        }
        catch (WebSocketException)
        {
            // Other handshake failures are classified from the handshake-msg and handshake-status
            // headers; a missing or non-numeric status, or one with a sign or spaces, reads as 0
            // because NumberStyles.None accepts digits only.
            var reason = socket.HttpResponseHeaders?.TryGetValue("handshake-msg", out var messages) == true
                ? messages.FirstOrDefault() : null;
            var status = socket.HttpResponseHeaders?.TryGetValue("handshake-status", out var statuses) == true
                && int.TryParse(statuses.FirstOrDefault(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var code) ? code : 0;
            // Only the explicit missing-cookie rejection clears the guest session.
            if (GuestCookieRejected(status, reason))
            {
                // No cookie value, host, or login detail enters the trace.
                var cookie = cookies.GetCookies(cookieAddress)["ttwid"];
                if (cookie is not null) cookie.Expired = true;
                _guestStore?.Forget();
                LiveReceiverTrace.Record("native-missing-guest-cookie", status);
                System.Diagnostics.Trace.TraceInformation(
                    "TikTok guest session cookie was rejected (handshake {0}).", status);
                // A Retry-After on the rejection is passed on, which per MissingGuestFailure
                // suppresses the guest rotation.
                TimeSpan? requestedWait = socket.HttpResponseHeaders?.TryGetValue(
                    "Retry-After", out var waitValues) == true
                    && RetryConditionHeaderValue.TryParse(waitValues.FirstOrDefault(), out var retry)
                    ? RetryDelay(retry) : null;
                throw MissingGuestFailure(room, socket.HttpStatusCode, requestedWait);
            }
            // Any other handshake rejection is FeedUnavailable; the last argument records whether
            // the handshake answered 200.
            throw new ChannelFailure(ChannelState.FeedUnavailable,
                null, room, socket.HttpStatusCode == HttpStatusCode.OK);
        }
        finally
        {
            // Runs on success and failure alike, so each handshake leaves its HTTP code in the
            // trace.
            LiveReceiverTrace.Record("native-handshake-http", (int)socket.HttpStatusCode);
            System.Diagnostics.Trace.TraceInformation("TikTok guest socket HTTP {0}, state {1}, at {2} ms.",
                (int)socket.HttpStatusCode, socket.State, handshakeClock.ElapsedMilliseconds);
        }
        try
        {
            // The guest cookie is saved only once the socket confirms the room, so this path does
            // not persist a session that never connected.
            await ChannelSocket.RunAsync(socket, room, verified =>
            {
                _guestStore?.Remember(cookies.GetCookies(cookieAddress)["ttwid"]);
                connected(verified);
            }, deliver, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation the caller did not request is reported as FeedUnavailable with the
            // room.
            throw new ChannelFailure(ChannelState.FeedUnavailable, null, room);
        }
    }

    /// <summary>
    /// The last argument is true only for a 200 handshake with no requested wait.
    /// </summary>
    internal static ChannelFailure MissingGuestFailure(
        ChannelRoom room, HttpStatusCode response, TimeSpan? requestedWait)
    {
        // A requested wait suppresses the one-time guest rotation.
        return new ChannelFailure(ChannelState.GuestSessionUnavailable,
            requestedWait,
            room,
            response == HttpStatusCode.OK && requestedWait is null);
    }
    /// <summary>
    /// Matches a 417 handshake status whose message, 1 to 256 characters long, names a missing
    /// cookie in any letter case. Example: 417 with "Missing Cookie" is true; the same message with
    /// status 0, or a 300-character message, is false.
    /// </summary>
    internal static bool GuestCookieRejected(int status, string? reason) =>
        status == 417 && reason is { Length: > 0 and <= 256 }
        && (reason.Contains("cookie not present", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("cookie not found", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("cookie not exist", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("missing cookie", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tries the webcast lookup first; only a RoomDataUnavailable verdict falls back to the second
    /// API, so Offline, Restricted and HTTP failures end the lookup.
    /// </summary>
    private static async Task<ChannelRoom> FindRoomAsync(HttpClient client, string handle, CancellationToken token)
    {
        try
        {
            return await FindWebcastRoomAsync(client, handle, token).ConfigureAwait(false);
        }
        catch (ChannelFailure failure) when (failure.State == ChannelState.RoomDataUnavailable)
        {
            var escaped = Uri.EscapeDataString(handle);
            var renderedApi = new Uri(Site, "api-live/user/room/?aid=1988&app_name=tiktok_web" +
                "&device_platform=web_pc&user_is_login=false&sourceType=54&uniqueId=" + escaped);
            return ParseRoom(await FetchRoomAsync(client, renderedApi, token), handle);
        }
    }

    private static async Task<ChannelRoom> FindWebcastRoomAsync(HttpClient client, string handle, CancellationToken token)
    {
        var escaped = Uri.EscapeDataString(handle);
        var webcastApi = new Uri("https://webcast.tiktok.com/webcast/room/info_by_user/?aid=1988" +
            "&app_name=tiktok_web&unique_id=" + escaped);
        return ParseWebcastRoom(await FetchRoomAsync(client, webcastApi, token).ConfigureAwait(false), handle);
    }

    /// <summary>
    /// Statuses are checked before the body is read, so error bodies are not read; accepted bodies
    /// are capped at 512 KiB.
    /// </summary>
    internal static async Task<byte[]> FetchRoomAsync(HttpClient client, Uri address, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        CheckHttp(response);
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        return await ReadLimitedAsync(stream, 512 * 1024, token);
    }

    /// <summary>
    /// Turns a malformed room document into a room-data failure without including its content.
    /// </summary>
    private static JsonDocument RoomDocument(byte[] bytes)
    {
        // Any JSON syntax error, including an empty body, becomes RoomDataUnavailable.
        try { return JsonDocument.Parse(bytes); }
        catch (JsonException) { throw new ChannelFailure(ChannelState.RoomDataUnavailable); }
    }

    internal static ChannelRoom ParseWebcastRoom(byte[] bytes, string handle)
    {
        using var document = RoomDocument(bytes);
        var root = document.RootElement;
        var data = Field(root, "data");
        // Restriction markers are checked before status_code, so a restricted room reports
        // Restricted even when the document would otherwise be rejected; a non-empty prompts
        // string counts as a restriction.
        if (IsEnabled(Field(Field(data, "age_restricted"), "restricted"))
            || IsEnabled(Field(data, "live_sub_only")) || IsEnabled(Field(data, "liveSubOnly"))
            || Field(data, "prompts") is { ValueKind: JsonValueKind.String } && Value(Field(data, "prompts")).Length > 0)
        {
            throw new ChannelFailure(ChannelState.Restricted, TimeSpan.FromMinutes(1));
        }
        // A missing status_code reads as null, which also fails this test.
        if (Number(Field(root, "status_code")) != 0 || data.ValueKind != JsonValueKind.Object)
        {
            throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        }
        var owner = Field(data, "owner");
        var displayId = Value(Field(owner, "display_id"));
        if (displayId.Length == 0) displayId = Value(Field(owner, "unique_id"));
        // The owner must match the requested handle ignoring case; an empty display_id falls back
        // to unique_id.
        if (!string.Equals(displayId, handle, StringComparison.OrdinalIgnoreCase))
            throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        // Status 4 is reported as Offline; a room is accepted only with status 2 and a positive
        // Id, read from id_str before id. Example: status 2 with id_str "5100" gives room 5100.
        var status = Number(Field(data, "status"));
        if (status == 4) throw new ChannelFailure(ChannelState.Offline);
        var roomId = Number(Field(data, "id_str")) ?? Number(Field(data, "id"));
        if (status != 2 || roomId is null or <= 0) throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        // An empty sanitized nickname falls back to "@" plus the handle.
        var nickname = ChatSpeechIdentity.SafeDisplayName(Value(Field(owner, "nickname")));
        return new ChannelRoom(roomId.Value, nickname.Length > 0 ? nickname : "@" + handle,
            ReadAvatar(owner, "avatar_thumb", "avatar_medium", "avatar_large"));
    }

    /// <summary>
    /// Delta wins, then an absolute date minus the current UTC time, then one minute. Example:
    /// Retry-After: 30 gives 30 seconds, and a missing header gives one minute.
    /// </summary>
    private static TimeSpan RetryDelay(RetryConditionHeaderValue? retry) =>
        retry?.Delta ?? retry?.Date - DateTimeOffset.UtcNow ?? TimeSpan.FromMinutes(1);

    /// <summary>
    /// Checks run in order: 404 is NotFound, 429 is Busy with its Retry-After, 401 or 403 is
    /// Restricted for one minute, then any other non-2xx status is Unavailable.
    /// </summary>
    internal static void CheckHttp(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.NotFound) throw new ChannelFailure(ChannelState.NotFound);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new ChannelFailure(ChannelState.Busy, RetryDelay(response.Headers.RetryAfter));
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ChannelFailure(ChannelState.Restricted, TimeSpan.FromMinutes(1));
        if (!response.IsSuccessStatusCode) throw new ChannelFailure(ChannelState.Unavailable);
    }

    /// <summary>
    /// The size is checked before each write, so the output never grows past limit. Example: with a
    /// 512 KiB limit, a body of exactly 524,288 bytes is returned, and one more byte throws
    /// InvalidDataException.
    /// </summary>
    internal static async Task<byte[]> ReadLimitedAsync(Stream stream, int limit, CancellationToken token)
    {
        using var output = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(block, token)) > 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException("Response exceeds limit.");
            output.Write(block, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Reads the second API's format: statusCode 19881007 is reported as NotFound, and any other
    /// non-zero or missing statusCode as Unavailable.
    /// </summary>
    internal static ChannelRoom ParseRoom(byte[] bytes, string handle)
    {
        using var document = RoomDocument(bytes);
        var root = document.RootElement;
        var statusCode = Number(Field(root, "statusCode"));
        if (statusCode == 19881007) throw new ChannelFailure(ChannelState.NotFound);
        if (statusCode != 0) throw new ChannelFailure(ChannelState.Unavailable);
        var data = Field(root, "data");
        var user = Field(data, "user");
        if (user.ValueKind != JsonValueKind.Object) throw new ChannelFailure(ChannelState.Unavailable);
        var uniqueId = Value(Field(user, "uniqueId"));
        // Unlike the webcast parser, an absent uniqueId is accepted; only a different one is
        // rejected.
        if (uniqueId.Length > 0 && !string.Equals(uniqueId, handle, StringComparison.OrdinalIgnoreCase))
            throw new ChannelFailure(ChannelState.Unavailable);
        var roomId = Number(Field(user, "roomId"));
        // liveRoom.status is preferred over user.status; a roomId of 0 or status 4 is Offline,
        // otherwise status 2 and a positive roomId are required.
        var status = Number(Field(Field(data, "liveRoom"), "status")) ?? Number(Field(user, "status"));
        if (status == 4 || roomId == 0) throw new ChannelFailure(ChannelState.Offline);
        if (roomId is null or <= 0 || status != 2) throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        var nickname = ChatSpeechIdentity.SafeDisplayName(Value(Field(user, "nickname")));
        return new ChannelRoom(roomId.Value, nickname.Length > 0 ? nickname : "@" + handle,
            ReadAvatar(user, "avatarThumb", "avatarMedium", "avatarLarger"));
    }

    /// <summary>
    /// Reads a live-page state document at LiveRoom.liveRoomUserInfo and validates it like
    /// ParseRoom, without the statusCode envelope.
    /// </summary>
    internal static ChannelRoom ParseLivePageRoom(byte[] bytes, string handle)
    {
        using var document = RoomDocument(bytes);
        var liveRoom = Field(Field(document.RootElement, "LiveRoom"), "liveRoomUserInfo");
        return ParseRoomIdentity(Field(liveRoom, "user"), Field(liveRoom, "liveRoom"), handle);
    }

    private static ChannelRoom ParseRoomIdentity(JsonElement user, JsonElement liveRoom, string handle)
    {
        // Here uniqueId is required, since an empty one fails the match; Offline is decided before
        // liveSubOnly, so an offline restricted room reports Offline.
        if (!string.Equals(Value(Field(user, "uniqueId")), handle, StringComparison.OrdinalIgnoreCase))
            throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        var roomId = Number(Field(user, "roomId"));
        var status = Number(Field(liveRoom, "status")) ?? Number(Field(user, "status"));
        if (status == 4 || roomId == 0) throw new ChannelFailure(ChannelState.Offline);
        if (IsEnabled(Field(liveRoom, "liveSubOnly"))) throw new ChannelFailure(ChannelState.Restricted, TimeSpan.FromMinutes(1));
        if (roomId is null or <= 0 || status != 2) throw new ChannelFailure(ChannelState.RoomDataUnavailable);
        var displayName = ChatSpeechIdentity.SafeDisplayName(Value(Field(user, "nickname")));
        return new ChannelRoom(roomId.Value, displayName.Length > 0 ? displayName : "@" + handle,
            ReadAvatar(user, "avatarThumb", "avatarMedium", "avatarLarger"));
    }

    /// <summary>
    /// Accepts JSON true, or anything Number reads as 1, such as 1 or "1".
    /// </summary>
    private static bool IsEnabled(JsonElement field) => field.ValueKind is JsonValueKind.True || Number(field) == 1;
    /// <summary>
    /// Returns an Undefined element when the parent is not an object or lacks the field, so chained
    /// lookups never throw.
    /// </summary>
    private static JsonElement Field(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var field) ? field : default;
    /// <summary>
    /// Numbers keep their raw text so Number can parse them; any other kind gives an empty string.
    /// </summary>
    private static string Value(JsonElement field) => field.ValueKind switch { JsonValueKind.String => field.GetString() ?? "", JsonValueKind.Number => field.GetRawText(), _ => "" };
    /// <summary>
    /// Parses integer text from strings or JSON numbers; fractions, booleans and missing fields
    /// give null. Example: "7" and 7 both give 7, while 7.5 gives null.
    /// </summary>
    private static long? Number(JsonElement value) => long.TryParse(Value(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
    /// <summary>
    /// Tries each key in order and stops at the first usable URL: the field itself if it is a
    /// string, else the first entry of its urlList or url_list array that SafeAvatarOrEmpty
    /// accepts; with none, the result is empty.
    /// </summary>
    private static string ReadAvatar(JsonElement user, params string[] keys)
    {
        var result = "";
        foreach (var key in keys)
        {
            var image = Field(user, key);
            var urls = Field(image, "urlList");
            if (urls.ValueKind != JsonValueKind.Array) urls = Field(image, "url_list");
            result = ChatSpeechIdentity.SafeAvatarOrEmpty(Value(image));
            if (result.Length == 0 && urls.ValueKind == JsonValueKind.Array)
                result = urls.EnumerateArray()
                    .Select(item => ChatSpeechIdentity.SafeAvatarOrEmpty(Value(item)))
                    .FirstOrDefault(url => url.Length > 0) ?? "";
            if (result.Length > 0) break;
        }
        return result;
    }

    public void Dispose() => _guestClient.Dispose();
}
