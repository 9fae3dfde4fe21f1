/*
 * The HTTP polling side of a viewing session: when the page falls back to polling the chat fetch
 * address instead of a socket, each poll body for the session's room goes into the same frame
 * channel as socket frames, marked as a poll body. One body is read at a time; a body over 1 MiB
 * or a full channel fails the session like an oversized socket frame.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace SOLLERIA.App.Services.TikTok;

internal sealed partial class ChannelRoomViewer
{
    private sealed partial class ViewingSession
    {
        private async void ReadPollResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (_closing || _pollReadInProgress || e.Response.StatusCode != 200) return;
            var room = ReadPollRoom(e.Request.Uri);
            if (room is null || (_verifiedRoom is not null && room != _verifiedRoom.Id)) return;
            _pollReadInProgress = true;
            try
            {
                using var body = await e.Response.GetContentAsync();
                if (_closing || body is null) return;
                if (!_recordedPoll)
                {
                    _recordedPoll = true;
                    LiveReceiverTrace.Record("browser-event-poll");
                }
                var bytes = await TikTokChannelSource.ReadLimitedAsync(body, 1048576, _reading.Token);
                if (!_frames.TryWrite(new RoomFrame(room.Value, bytes, IsPoll: true))) Fail();
            }
            catch (InvalidDataException) { Fail(); }
            catch (Exception error) when (error is IOException or COMException or OperationCanceledException) { }
            finally { _pollReadInProgress = false; }
        }
    }
}
