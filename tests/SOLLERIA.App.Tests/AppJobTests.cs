using System.IO.Compression;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.App.Services.TikTok.Wire;
using SOLLERIA.Core;

namespace SOLLERIA.App.Tests;

public class AppJobTests
{
    private static readonly ChannelRoom Room = new(5, "Room", "");

    private static WebcastMessage Message(string type, object payload, long id = 0, bool history = false) =>
        new() { Type = type, Payload = ChannelEvents.Write(payload), MsgId = id, IsHistory = history };

    private static UserIdentity Viewer => new() { UserId = 7, UniqueId = "viewer_one", Nickname = "Viewer One" };

    private static async Task<List<LiveEvent>> FeedAsync(params WebcastMessage[] messages)
    {
        // The batch travels gzip-compressed, as the socket receives it.
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, leaveOpen: true))
            gzip.Write(ChannelEvents.Write(new WebcastResponse { Messages = [.. messages] }));
        var batch = await ChannelSocket.DecodeResponseAsync(packed.ToArray(), CancellationToken.None);
        var received = new List<LiveEvent>();
        Assert.False(await ChannelSocket.DispatchAsync(batch, Room, evt => { received.Add(evt); return Task.CompletedTask; }, CancellationToken.None));
        return received;
    }

    [Fact]
    public async Task Live_chat_reaches_the_studio_as_an_event_and_history_does_not()
    {
        var events = await FeedAsync(
            Message("WebcastChatMessage", new WebcastChatMessage { User = Viewer, Comment = "hello" }, id: 42),
            Message("WebcastChatMessage", new WebcastChatMessage { User = Viewer, Comment = "old" }, id: 41, history: true));

        var chat = Assert.Single(events);
        Assert.Equal((TriggerKind.Chat, "hello", "tt:5:Chat:42"), (chat.Kind, chat.Message, chat.Id));
        Assert.Equal(("7", "viewer_one", "Viewer One"), (chat.UserId, chat.Handle, chat.UserName));
    }

    [Fact]
    public async Task A_gift_streak_counts_once_when_it_ends_and_a_room_close_stops_the_feed()
    {
        WebcastGiftMessage streak(int end) => new()
        {
            GiftId = 5655, RepeatCount = 3, RepeatEnd = end, GroupId = 9, User = Viewer,
            GiftDetails = new() { GiftType = 1, GiftName = "Rose", DiamondCount = 1 },
        };
        var events = await FeedAsync(Message("WebcastGiftMessage", streak(0), 1), Message("WebcastGiftMessage", streak(1), 2));

        var gift = Assert.Single(events);
        Assert.Equal((TriggerKind.Gift, "5655", 3L, "tt:5:gift:7:5655:9"), (gift.Kind, gift.GiftId, gift.Count, gift.Id));

        var close = new WebcastResponse { Messages = [Message("WebcastControlMessage", new WebcastControlMessage { Action = 3 })] };
        Assert.True(await ChannelSocket.DispatchAsync(close, Room, _ => Task.CompletedTask, CancellationToken.None));
    }

    [Theory]
    [InlineData("Ctrl+Shift+F5", new byte[] { 0x11, 0x10, 0x74 })]
    [InlineData("SPACE", new byte[] { 0x20 })]
    [InlineData("Alt+numpad7", new byte[] { 0x12, 0x67 })]
    public void Keypress_steps_read_the_names_key_capture_writes(string keys, byte[] codes) =>
        Assert.Equal(codes, WindowsInput.ParseKeys(keys));

    [Theory]
    [InlineData("Ctrl+Ctrl")]
    [InlineData("F25")]
    [InlineData("Ctrl+")]
    public void Keypress_steps_refuse_keys_they_cannot_press(string keys) =>
        Assert.Throws<ArgumentException>(() => WindowsInput.ParseKeys(keys));
}
