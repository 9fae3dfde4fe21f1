/*
 * The studio's local HTTP server on 127.0.0.1 at the port saved in the settings. It takes live
 * events from outside tools at /api/events and harness actions at /harness/action, both checked
 * against the profile's write key, and answers
 * overlay pages: the pages themselves (one embedded page that polls the JSON routes beside it),
 * the effects they should play at /overlay/effects, their media at /overlay/media/{id} and the
 * completion of a played effect at /overlay/complete, all checked against the read key. A state
 * route given practice=1 reads the rehearsal session instead of the live one.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

/// <summary>
/// Holds at most one running web app: StartAsync builds and starts it, DisposeAsync stops it, and
/// Running and Port both read whether _app is set.
/// </summary>
public sealed class LocalStudioHost : IAsyncDisposable
{
    private readonly StudioRuntime _runtime;
    private WebApplication? _app;

    public LocalStudioHost(StudioRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// Captured when the server starts, so Port keeps reporting the bound port even if the saved
    /// setting changes while it runs.
    /// </summary>
    private int _port;

    /// <summary>The port in use while running, otherwise the saved one.</summary>
    public int Port => _app is null ? _runtime.Document.Configuration.Settings.Port : _port;
    public bool Running => _app is not null;

    public async Task StartAsync()
    {
        // A call while an app is already held returns at once, without building or binding a
        // second one.
        if (_app is not null) return;
        _port = _runtime.Document.Configuration.Settings.Port;
        var builder = WebApplication.CreateSlimBuilder();
        // Binding to the loopback address means only processes on this machine can reach these
        // routes.
        builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, _port));
        var app = builder.Build();
        app.MapPost("/api/events", async (HttpContext context) =>
        {
            // Every key check reads the current document's key on each request, so a changed key
            // applies without a restart.
            if (!HasKey(context, _runtime.Document.WriteKey)) return Results.Unauthorized();
            LiveEvent? evt;
            // Malformed JSON gives 400, and so does a body that is the JSON literal null, which
            // deserializes to null.
            try { evt = await JsonSerializer.DeserializeAsync<LiveEvent>(context.Request.Body, Json, context.RequestAborted); }
            catch (JsonException) { return Results.BadRequest(); }
            if (evt is null) return Results.BadRequest();
            // The engine's result goes back through the same options, so its enum values are
            // written as their names.
            return Results.Json(await _runtime.Engine.ProcessAsync(evt, context.RequestAborted), Json);
        });
        app.MapPost("/harness/action", async (HttpContext context) =>
        {
            if (!HasKey(context, _runtime.Document.WriteKey)) return Results.Unauthorized();
            // An action sent for another project than the active one is stale and is dropped.
            if (context.Request.Headers[SafeWebhook.ProjectHeader] is { Count: > 0 } project
                && project.ToString() != _runtime.ActiveProjectId) return Results.Conflict();
            HarnessRequest? body;
            try { body = await JsonSerializer.DeserializeAsync<HarnessRequest>(context.Request.Body, Json, context.RequestAborted); }
            catch (JsonException) { return Results.BadRequest(); }
            // Count and Sender take their record defaults (1 and null) when the body omits them;
            // only a missing action is refused here.
            if (body?.Action is null) return Results.BadRequest();
            // HarnessAction's ArgumentException becomes 400; success answers 204 with no body.
            try { _runtime.HarnessAction(body.Action, body.Count, body.Sender); }
            catch (ArgumentException) { return Results.BadRequest(); }
            return Results.NoContent();
        });
        app.MapGet("/overlay/effects", (HttpContext context) =>
            HasKey(context, _runtime.Document.ReadKey) ? Results.Json(_runtime.ActiveEffects(), Json) : Results.Unauthorized());
        // Media is served with the read key; when an effect and token are given, only while that
        // effect's playback token still holds.
        app.MapGet("/overlay/media/{id}", (HttpContext context, string id, string? effect, string? token) =>
            !HasKey(context, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : effect is not null && _runtime.VerifyPlayback(effect, token!) != PlaybackCompletionResult.Completed ? Results.NotFound()
                : _runtime.Media.TryGet(id, out var file, out var type) ? Results.File(file, type, enableRangeProcessing: true)
                : Results.NotFound());
        // The project segment is not checked here; the key is tested before the widget, so a wrong
        // key with an unknown widget gives 401, not 404.
        app.MapGet("/overlay/live/{project}/{key}/{widget}.html", (string project, string key, string widget) =>
            Page(key, LiveOverlayWidgets.IsKnown(widget)));
        app.MapGet("/overlay/live/{project}/{key}/{widget}.json", (HttpContext context, string project, string key, string widget, long after = 0) =>
        {
            // after defaults to 0 when the query omits it and is handed to Read unchanged.
            if (!Matches(key, _runtime.Document.ReadKey)) return Results.Unauthorized();
            if (!LiveOverlayWidgets.IsKnown(widget)) return Results.NotFound();
            var practice = IsPractice(context);
            // practice=1 reads the rehearsal store; a null state from either store becomes 404.
            var state = (practice ? _runtime.Practice.Overlays : _runtime.LiveOverlays).Read(project, widget, after);
            if (state is null) return Results.NotFound();
            // Only the latest-gift and top-gifter widgets get a single portrait, taken from the
            // current latest-gift or leader key; practice reads never get one.
            var portrait = practice ? null : widget switch
            {
                "latest-gift" => _runtime.LiveOverlays.CurrentLatestGiftKey(project) is { } latest ? _runtime.LatestAvatar.PathFor(latest) : null,
                "top-gifter" => _runtime.LiveOverlays.CurrentLeaderKey(project) is { } leader ? _runtime.LeaderAvatar.PathFor(leader) : null,
                _ => null,
            };
            // Rank rows and chat lines carry their viewer's portrait under the row's token or sequence.
            var portraits = practice ? [] : state.Items
                .SelectMany(item => item is LiveOverlayRankGroup group ? group.Ranks.Cast<object>() : [item])
                .Select(item => item switch
                {
                    LiveOverlayRank rank => ("r" + rank.Token, _runtime.RankAvatars.PathFor(project, rank.UserId)),
                    LiveOverlayChatItem chat => ("c" + chat.Sequence, _runtime.RankAvatars.PathFor(project, chat.UserId)),
                    _ => ("", null),
                })
                .Where(row => row.Item2 is not null).DistinctBy(row => row.Item1)
                .ToDictionary(row => row.Item1, row => row.Item2!);
            // The body is always an object with state, portrait and portraits; portrait may be
            // null and portraits empty.
            return Results.Json(new { state, portrait, portraits }, Json);
        });
        // The three avatar stores are tried in order (rank, latest gift, leader) and the first PNG
        // found is served.
        app.MapGet("/overlay/live/{project}/{key}/avatar-icons/{token}.png", (string project, string key, string token) =>
            !Matches(key, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : (_runtime.RankAvatars.Read(project, token) ?? _runtime.LatestAvatar.Read(project, token)
                    ?? _runtime.LeaderAvatar.Read(project, token)) is { } png ? Results.Bytes(png, "image/png")
                : Results.NotFound());
        // When the gift catalogue is null or has no cached thumbnail, the result is 404.
        app.MapGet("/overlay/live/{project}/{key}/gift-icons/{gift}.png", (string project, string key, string gift) =>
            !Matches(key, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : _runtime.LiveGiftCatalogue?.TryGetCachedThumbnail(gift) is { } icon ? Results.File(icon, "image/png")
                : Results.NotFound());
        app.MapGet("/overlay/wins/{project}/{key}/wins.html", (string project, string key) => Page(key));
        // Wins are served only for the active project; any other project id gives 404 even with
        // the right key.
        app.MapGet("/overlay/wins/{project}/{key}/wins.json", (string project, string key) =>
            !Matches(key, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : project != _runtime.ActiveProjectId ? Results.NotFound()
                : Results.Json(_runtime.LoadWins(), Json));
        app.MapGet("/overlay/countdown/{key}/countdown.html", (string key) => Page(key));
        // In practice mode only the snapshot comes from the rehearsal countdown; the look is
        // always the document's.
        app.MapGet("/overlay/countdown/{key}/countdown.json", (HttpContext context, string key) =>
            !Matches(key, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : Results.Json(new
                {
                    snapshot = (IsPractice(context) ? _runtime.Practice.Countdown : _runtime.Countdown).GetSnapshot(),
                    look = _runtime.Document.Countdown,
                }, Json));
        // The int route constraint keeps non-numeric screens from matching at all; numbers outside
        // 1 to 5 give 404 after the key check.
        app.MapGet("/overlay/actions/{project}/{key}/screen-{screen:int}.html", (string project, string key, int screen) =>
            Page(key, screen is >= 1 and <= 5));
        // Literal routes such as /overlay/effects take precedence over this parameter route; here
        // the key comes only from the query string, and any kind other than "actions" or a state
        // kind gives 404.
        app.MapGet("/overlay/{kind}", (HttpContext context, string kind) =>
            Page(context.Request.Query["key"].ToString(), kind is "actions" || StateKinds.Contains(kind)));
        // A kind with no saved preference gets a fresh OverlayPreference, and practice reads send
        // an empty chat list.
        app.MapGet("/overlay/state/{kind}", (HttpContext context, string kind) =>
        {
            if (!HasKey(context, _runtime.Document.ReadKey)) return Results.Unauthorized();
            if (!StateKinds.Contains(kind)) return Results.NotFound();
            var practice = IsPractice(context);
            return Results.Json(new
            {
                snapshot = (practice ? _runtime.Practice.Engine : _runtime.Engine).GetSnapshot(),
                look = _runtime.Document.Overlays.GetValueOrDefault(kind) ?? new OverlayPreference(),
                chat = practice ? Array.Empty<string>() : _runtime.ChatOutbox.ToArray(),
            }, Json);
        });
        // id and token are required query values; Completed maps to 204, Unauthorized to 401 and
        // every other result to 404.
        app.MapPost("/overlay/complete", (HttpContext context, string id, string token) =>
            !HasKey(context, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : _runtime.CompletePlayback(id, token) switch
                {
                    PlaybackCompletionResult.Completed => Results.NoContent(),
                    PlaybackCompletionResult.Unauthorized => Results.Unauthorized(),
                    _ => Results.NotFound(),
                });
        // _app is set only after the start succeeds, so a failed bind leaves Running false and a
        // later call can try again.
        await app.StartAsync();
        _app = app;
    }

    private sealed record HarnessRequest(string? Action, int Count = 1, ViewerIdentity? Sender = null);

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; the converter writes and
    /// reads enums as names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Shared by the generic page route and the state route, so a kind served as a page can also be
    /// read as state.
    /// </summary>
    private static readonly string[] StateKinds = ["likes", "coins", "latest", "supporters", "chat"];

    /// <summary>The one overlay page, shipped as an embedded resource; it reads its own address.</summary>
    private static readonly Lazy<byte[]> OverlayPage = new(() =>
    {
        // The resource is read once on first use and the same bytes answer every page route.
        using var stream = typeof(LocalStudioHost).Assembly.GetManifestResourceStream("SOLLERIA.Overlay.overlay.html")!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    });

    /// <summary>
    /// The key is checked before known, so an unknown page requested with a wrong key gives 401.
    /// </summary>
    private IResult Page(string key, bool known = true) =>
        !Matches(key, _runtime.Document.ReadKey) ? Results.Unauthorized()
            : known ? Results.Bytes(OverlayPage.Value, "text/html; charset=utf-8") : Results.NotFound();

    /// <summary>
    /// Only the exact value "1" selects practice; "true" or "yes" read the live session.
    /// </summary>
    private static bool IsPractice(HttpContext context) => context.Request.Query["practice"] == "1";

    /// <summary>
    /// A null or empty expected key refuses every request, including one whose given key is also
    /// empty.
    /// </summary>
    private static bool Matches(string given, string? expected) => !string.IsNullOrEmpty(expected) && given == expected;

    /// <summary>The key comes as the "key" query value or as a bearer token.</summary>
    private static bool HasKey(HttpContext context, string? expected)
    {
        // The query key wins; the Authorization header is read only when the query key is empty,
        // so "Bearer abc" yields "abc" and a lowercase "bearer" prefix is not recognized.
        var given = context.Request.Query["key"].ToString();
        var header = context.Request.Headers.Authorization.ToString();
        if (given.Length == 0 && header.StartsWith("Bearer ", StringComparison.Ordinal)) given = header[7..];
        return !string.IsNullOrEmpty(expected) && given == expected;
    }

    /// <summary>
    /// _app is cleared before the await, so Running turns false at once and a second dispose does
    /// nothing; StartAsync can afterwards start a fresh app.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var app = _app;
        _app = null;
        if (app is not null) await app.DisposeAsync();
    }
}
