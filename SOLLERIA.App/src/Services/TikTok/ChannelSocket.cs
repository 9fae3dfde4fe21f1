/*
 * Runs one guest session over an open WebSocket: it sends a room-entry frame, starts a 10-second
 * heartbeat, then reads push frames, inflates and parses their payloads, acknowledges those that
 * ask, and hands decoded events to the caller. Reader and heartbeat share one linked cancellation
 * source, so whichever ends first stops the other. The connected callback fires once, on the first
 * message frame, and a room-closing event ends the run normally.
 */
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services.TikTok;

internal static class ChannelSocket
{
    internal static async Task RunAsync(WebSocket socket, ChannelRoom room, Action<ChannelRoom> connected, Func<LiveEvent, Task> deliver, CancellationToken token)
    {
        // Cancelling this source stops the reader and the heartbeat without touching the caller's
        // token.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Room entry, acknowledgements and heartbeats can send from different tasks, while a
        // WebSocket allows only one send in flight, so each frame waits here.
        using var sendLock = new SemaphoreSlim(1);
        async Task send(string type, byte[] payload, long id = 0)
        {
            byte[] bytes = ChannelEvents.Write(new Wire.WebcastPushFrame { LogId = id, PayloadEncoding = "pb", PayloadType = type, Payload = payload });
            await sendLock.WaitAsync(session.Token);
            try { await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Binary, true, session.Token); } finally { sendLock.Release(); }
        }
        await send("im_enter_room", ChannelEvents.Write(new Wire.WebcastImEnterRoomMessage { RoomId = room.Id, LiveId = 12, Identity = "audience", FilterWelcomeMsg = "0" }));
        Task heartbeat = HeartbeatAsync();
        bool active = false;
        // Until the first message frame arrives, the whole join must finish within 15 seconds. A
        // first message at second 20 therefore fails, even though no single wait passed 45
        // seconds.
        using var join = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        join.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            byte[] block = new byte[16 * 1024];
            while (!session.IsCancellationRequested)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(active ? session.Token : join.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(45));
                using var frameBytes = new MemoryStream();
                ValueWebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(block.AsMemory(), deadline.Token);
                    if (part.MessageType == WebSocketMessageType.Close) throw new ChannelFailure(ChannelState.Closed, room: room);
                    // Text frames, and messages over 1 MiB once reassembled, are rejected.
                    if (part.MessageType != WebSocketMessageType.Binary || frameBytes.Length + part.Count > 1024 * 1024) throw new InvalidDataException("Invalid room frame.");
                    frameBytes.Write(block, 0, part.Count);
                }
                while (!part.EndOfMessage);
                var frame = ChannelEvents.Read<Wire.WebcastPushFrame>(frameBytes.ToArray());
                // Frames of other types still restart the per-frame deadline but do not count as
                // joining.
                if (frame.PayloadType != "msg" || frame.Payload.Length == 0) continue;
                var response = await DecodeResponseAsync(frame.Payload, deadline.Token);
                // The acknowledgement echoes the frame's LogId with the response's InternalExt
                // block.
                if (response.NeedsAck) await send("ack", response.InternalExt, frame.LogId);
                if (!active)
                {
                    active = true;
                    connected(room);
                }
                // True means the room-closing marker was seen, which ends the run without error.
                if (await DispatchAsync(response, room, deliver, session.Token)) return;
            }
        }
        finally
        {
            // Cancelling first ends the heartbeat timer, so the await below completes and its
            // cancellation is swallowed.
            session.Cancel();
            try { await heartbeat; }
            catch (OperationCanceledException) when (session.IsCancellationRequested) { }
        }
        async Task HeartbeatAsync()
        {
            byte[] payload = ChannelEvents.Write(new Wire.HeartbeatMessage { RoomId = (ulong)room.Id });
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            // The first beat goes out 10 seconds after start. A failed send cancels the session,
            // which stops the receive loop too.
            try { while (await timer.WaitForNextTickAsync(session.Token)) await send("hb", payload); }
            finally { session.Cancel(); }
        }
    }
    internal static async Task<Wire.WebcastResponse> DecodeResponseAsync(byte[] bytes, CancellationToken token)
    {
        // Payloads starting with the gzip magic bytes are inflated with a 2 MiB cap; anything else
        // is parsed as is.
        if (bytes is [0x1f, 0x8b, ..])
        {
            using var input = new MemoryStream(bytes, false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            bytes = await TikTokChannelSource.ReadLimitedAsync(gzip, 2 * 1024 * 1024, token);
        }
        return ChannelEvents.Read<Wire.WebcastResponse>(bytes);
    }
    // Every event in a delivery is related input. A malformed body
    // must not hide the room-closing marker or discard the remaining batch.
    internal static async Task<bool> DispatchAsync(Wire.WebcastResponse batch, ChannelRoom room, Func<LiveEvent, Task> deliver, CancellationToken token)
    {
        // An exception thrown by deliver is not caught and aborts the rest of the batch.
        foreach (var message in batch.Messages)
        {
            token.ThrowIfCancellationRequested();
            LiveEvent? decoded;
            try
            {
                if (ChannelEvents.Decode(message, room.Id, out decoded)) return true;
            }
            catch (Exception ex) when (ex is ProtoBuf.ProtoException or EndOfStreamException or OverflowException or InvalidDataException)
            {
                continue;
            }
            if (decoded is not null) await deliver(decoded);
        }
        return false;
    }
}
