/*
 * Sends a webhook step: the URL must pass WebhookPolicy for the step's scope, the body is the
 * step's JSON with the event's placeholders filled in, and redirects are not followed. A public
 * webhook connects only when every address its host resolves to is public, so DNS can't point it
 * back into the local network. Calls to the studio's own host carry the write key and project.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

internal static class SafeWebhook
{
    public const string ProjectHeader = "X-SOLLERIA-Project";
    private static readonly HttpClient Local = Create(null);
    private static readonly HttpClient Public = Create(ConnectPublicAsync);

    private static HttpClient Create(Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? connect)
    {
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
        if (connect is not null) handler.ConnectCallback = connect;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    private static async ValueTask<Stream> ConnectPublicAsync(SocketsHttpConnectionContext connection, CancellationToken token)
    {
        var addresses = await Dns.GetHostAddressesAsync(connection.DnsEndPoint.Host, token);
        if (addresses.Length == 0 || addresses.Any(ip => !WebhookPolicy.IsPublicAddress(ip)))
            throw new InvalidOperationException("Public webhooks must target a public address.");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(addresses, connection.DnsEndPoint.Port, token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    public static async Task SendAsync(ActionStep step, LiveEvent context, CancellationToken token,
        string? writeKey = null, string? projectId = null)
    {
        var uri = WebhookPolicy.ValidateUri(step.Url, step.Scope);
        using var request = new HttpRequestMessage(new HttpMethod(step.HttpMethod), uri);
        if (step.HttpMethod is not ("GET" or "HEAD"))
            request.Content = new StringContent(PayloadTemplate.RenderJson(step.BodyJson, context), Encoding.UTF8, "application/json");
        if (writeKey is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", writeKey);
        if (projectId is not null) request.Headers.Add(ProjectHeader, projectId);
        using var response = await (step.Scope == DestinationScope.Public ? Public : Local).SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }
}
