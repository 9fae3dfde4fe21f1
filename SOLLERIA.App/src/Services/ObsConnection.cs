/*
 * Runs one request against OBS through its WebSocket protocol (version 5) at the settings' URL:
 * it reads the Hello message, answers its authentication challenge with the saved password
 * (base64 SHA-256 of the base64 SHA-256 of password and salt, followed by the challenge), waits
 * for Identified and then sends the request. "scene" switches the program scene; "source" looks
 * the source up in the scene and shows it.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

internal static class ObsConnection
{
    /// <summary>
    /// Any kind other than "scene" takes the source path, and args must serialize to a JSON object
    /// holding the fields those OBS requests read.
    /// </summary>
    public static async Task ExecuteAsync(StudioSettings settings, string kind, object args, CancellationToken token)
    {
        // The ten-second limit covers the whole exchange, from connecting to the last response,
        // and the caller's token can still cancel it sooner.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(settings.ObsUrl), timeout.Token);
        var hello = await ReceiveAsync(socket, timeout.Token);
        var identify = new JsonObject { ["rpcVersion"] = 1 };
        // Without an authentication block in Hello, Identify is sent with no authentication field.
        if (hello["d"]?["authentication"] is { } auth)
        {
            string hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            identify["authentication"] = hash(hash(settings.ObsPassword + (string?)auth["salt"]) + (string?)auth["challenge"]);
        }
        await SendAsync(socket, 1, identify, timeout.Token);
        // Op 2 is Identified; any other reply, such as a refused password, throws.
        if ((int?)(await ReceiveAsync(socket, timeout.Token))["op"] != 2) throw new InvalidOperationException("OBS refused the connection.");
        var data = JsonSerializer.SerializeToNode(args)!.AsObject();
        if (kind == "scene")
        {
            await RequestAsync(socket, "SetCurrentProgramScene", data, timeout.Token);
            return;
        }
        // For a source, the same data first finds the item id; sceneName and the id are
        // deep-cloned because a JsonNode can belong to only one parent.
        var item = await RequestAsync(socket, "GetSceneItemId", data, timeout.Token);
        await RequestAsync(socket, "SetSceneItemEnabled", new JsonObject
        {
            ["sceneName"] = data["sceneName"]?.DeepClone(),
            ["sceneItemId"] = item?["sceneItemId"]?.DeepClone(),
            ["sceneItemEnabled"] = true,
        }, timeout.Token);
    }

    private static async Task<JsonNode?> RequestAsync(ClientWebSocket socket, string type, JsonObject data, CancellationToken token)
    {
        // A fresh id lets the loop below tell this request's response apart from events and other
        // responses.
        var id = Guid.NewGuid().ToString("N");
        await SendAsync(socket, 6, new JsonObject { ["requestType"] = type, ["requestId"] = id, ["requestData"] = data }, token);
        while (true)
        {
            var message = await ReceiveAsync(socket, token);
            // Messages that are not op 7 responses carrying this id are skipped, not treated as
            // errors.
            if ((int?)message["op"] != 7 || (string?)message["d"]?["requestId"] != id) continue;
            var status = message["d"]!["requestStatus"];
            // A result that is missing or false throws with OBS's comment, or with the request
            // type when there is none.
            if ((bool?)status?["result"] != true)
                throw new InvalidOperationException("OBS: " + ((string?)status?["comment"] ?? type + " failed."));
            return message["d"]!["responseData"];
        }
    }

    private static Task SendAsync(ClientWebSocket socket, int op, JsonObject data, CancellationToken token) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = data }.ToJsonString()),
            WebSocketMessageType.Text, true, token);

    private static async Task<JsonNode> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        ValueWebSocketReceiveResult part;
        do
        {
            part = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (part.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("OBS closed the connection.");
            // A message is assembled from frames until EndOfMessage, and is refused once it would
            // exceed 1 MiB.
            if (message.Length + part.Count > 1024 * 1024) throw new InvalidDataException("OBS message too large.");
            message.Write(buffer, 0, part.Count);
        }
        while (!part.EndOfMessage);
        return JsonNode.Parse(message.ToArray()) ?? throw new InvalidDataException("Empty OBS message.");
    }
}
