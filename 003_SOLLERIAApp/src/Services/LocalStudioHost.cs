/*
 * The studio's local HTTP server on 127.0.0.1 at the port saved in the settings. It takes live
 * events from outside tools at /api/events and harness actions at /harness/action, both checked
 * against the profile's write key, and answers
 * overlay pages: the effects they should play at /overlay/effects and the completion of a played
 * effect at /overlay/complete, both checked against the read key.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed class LocalStudioHost : IAsyncDisposable
{
    private readonly StudioRuntime _runtime;
    private WebApplication? _app;

    public LocalStudioHost(StudioRuntime runtime) => _runtime = runtime;

    private int _port;

    /// <summary>The port in use while running, otherwise the saved one.</summary>
    public int Port => _app is null ? _runtime.Document.Configuration.Settings.Port : _port;
    public bool Running => _app is not null;

    public async Task StartAsync()
    {
        if (_app is not null) return;
        _port = _runtime.Document.Configuration.Settings.Port;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, _port));
        var app = builder.Build();
        app.MapPost("/api/events", async (HttpContext context) =>
        {
            if (!HasKey(context, _runtime.Document.WriteKey)) return Results.Unauthorized();
            LiveEvent? evt;
            try { evt = await JsonSerializer.DeserializeAsync<LiveEvent>(context.Request.Body, Json, context.RequestAborted); }
            catch (JsonException) { return Results.BadRequest(); }
            if (evt is null) return Results.BadRequest();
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
            if (body?.Action is null) return Results.BadRequest();
            try { _runtime.HarnessAction(body.Action, body.Count, body.Sender); }
            catch (ArgumentException) { return Results.BadRequest(); }
            return Results.NoContent();
        });
        app.MapGet("/overlay/effects", (HttpContext context) =>
            HasKey(context, _runtime.Document.ReadKey) ? Results.Json(_runtime.ActiveEffects(), Json) : Results.Unauthorized());
        app.MapPost("/overlay/complete", (HttpContext context, string id, string token) =>
            !HasKey(context, _runtime.Document.ReadKey) ? Results.Unauthorized()
                : _runtime.CompletePlayback(id, token) switch
                {
                    PlaybackCompletionResult.Completed => Results.NoContent(),
                    PlaybackCompletionResult.Unauthorized => Results.Unauthorized(),
                    _ => Results.NotFound(),
                });
        await app.StartAsync();
        _app = app;
    }

    private sealed record HarnessRequest(string? Action, int Count = 1, ViewerIdentity? Sender = null);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The key comes as the "key" query value or as a bearer token.</summary>
    private static bool HasKey(HttpContext context, string? expected)
    {
        var given = context.Request.Query["key"].ToString();
        var header = context.Request.Headers.Authorization.ToString();
        if (given.Length == 0 && header.StartsWith("Bearer ", StringComparison.Ordinal)) given = header[7..];
        return !string.IsNullOrEmpty(expected) && given == expected;
    }

    public async ValueTask DisposeAsync()
    {
        var app = _app;
        _app = null;
        if (app is not null) await app.DisposeAsync();
    }
}
