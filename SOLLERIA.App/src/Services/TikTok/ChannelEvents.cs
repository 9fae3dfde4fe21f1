/*
 * Turns decoded platform push messages into LiveEvent values. Read and Write wrap protobuf-net
 * over a byte array. Decode reads the payload type named in the envelope and drops history, empty,
 * off-room and incomplete messages. It fills one event with the sender's identity and badges and
 * builds an id from the room and either the message or the gift group. The event comes out through
 * result, and the return value is true only for a control message with action 3 for this room or
 * for no room.
 */
using SOLLERIA.Core;
using Wire = SOLLERIA.App.Services.TikTok.Wire;

namespace SOLLERIA.App.Services.TikTok;

#region TikTok WebSocket push data (wire.proto v6699 subset)

internal static class ChannelEvents
{
    internal static T Read<T>(byte[] body)
    {
        // The stream is read-only over the caller's array, and protobuf-net reads the whole body
        // as one message of T.
        using var stream = new MemoryStream(body, writable: false);
        return ProtoBuf.Serializer.Deserialize<T>(stream);
    }

    internal static byte[] Write<T>(T message)
    {
        using var stream = new MemoryStream(); ProtoBuf.Serializer.Serialize(stream, message); return stream.ToArray();
    }

    private static bool IsFestCampaignPrompt(string comment)
    {
        // The floating prompt "ส่งใจส้ม คะแนนโหวต และ ของขวัญ FEST" is display text, not a
        // viewer's command. Only this exact normalized title is ignored; other "ส่งใจส้ม"
        // comments remain real votes.
        if (!comment.AsSpan().TrimStart().StartsWith("ส่งใจส้ม", StringComparison.Ordinal)) return false;
        // Splitting on null separators splits on any whitespace, and removing empty entries before
        // the join collapses runs of spaces, so leading, trailing or doubled spaces still match
        // the title.
        var normalized = string.Join(' ', comment.Split(
            (char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Equals("ส่งใจส้ม คะแนนโหวต และ ของขวัญ FEST",
                                 StringComparison.OrdinalIgnoreCase);
    }

    internal static bool Decode(Wire.WebcastMessage message, long room, out LiveEvent? result)
    {
        result = null;
        // Protect away/reconnect and moderation-backlog replay from the current active session.
        if (message.IsHistory || message.Payload.Length == 0) return false;

        Wire.CommonMessageData? common;
        Wire.UserIdentity? user;
        var evt = new LiveEvent { IsSimulation = false };
        var groupId = 0UL;

        switch (message.Type)
        {
            case "WebcastControlMessage":
            {
                var control = Read<Wire.WebcastControlMessage>(message.Payload);
                return control.Action == 3
                    && (control.Common?.RoomId is null or 0 || control.Common.RoomId == room);
            }
            case "WebcastChatMessage":
            {
                var chat = Read<Wire.WebcastChatMessage>(message.Payload);
                if (string.IsNullOrWhiteSpace(chat.Comment) || IsFestCampaignPrompt(chat.Comment)) return false;
                common = chat.Common; user = chat.User;
                evt.Kind = TriggerKind.Chat; evt.Message = chat.Comment;
                break;
            }
            case "WebcastLikeMessage":
            {
                var like = Read<Wire.WebcastLikeMessage>(message.Payload);
                if (like.LikeCount <= 0) return false;
                common = like.Common; user = like.User;
                evt.Kind = TriggerKind.Like; evt.Count = like.LikeCount;
                break;
            }
            case "WebcastGiftMessage":
            {
                var gift = Read<Wire.WebcastGiftMessage>(message.Payload);
                // Gifts of type 1 pass only on the message with RepeatEnd 1, and then carry their
                // GroupId into the event id.
                if (gift.GiftId <= 0 || (gift.GiftDetails?.GiftType == 1 && gift.RepeatEnd != 1))
                    return false;
                common = gift.Common; user = gift.User;
                evt.Kind = TriggerKind.Gift;
                evt.GiftId = gift.GiftId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                evt.GiftName = gift.GiftDetails?.GiftName ?? "";
                // Negative diamond counts clamp to 0, and a RepeatCount of 0 still counts as one
                // gift.
                evt.CoinsPerGift = Math.Max(0, gift.GiftDetails?.DiamondCount ?? 0);
                evt.Count = Math.Max(1, gift.RepeatCount);
                if (gift.GiftDetails is { } catalogue)
                    evt.ReceivedGiftImage = GiftCatalogue.LiveImage(catalogue.Image)
                        ?? GiftCatalogue.LiveImage(catalogue.Icon) ?? "";
                if (gift.GiftDetails?.GiftType == 1) groupId = gift.GroupId;
                break;
            }
            case "WebcastSocialMessage":
            {
                var social = Read<Wire.WebcastSocialMessage>(message.Payload);
                // Action 1 becomes Follow and actions 2 to 5 become Share; any other action is
                // dropped.
                if (social.Action is < 1 or > 5) return false;
                common = social.Common; user = social.User;
                evt.Kind = social.Action == 1 ? TriggerKind.Follow : TriggerKind.Share;
                break;
            }
            case "WebcastSubNotifyMessage":
            case "WebcastSubscriptionNotifyMessage":
            {
                var subscription = Read<Wire.WebcastSubscriptionNotifyMessage>(message.Payload);
                common = subscription.Common; user = subscription.User;
                evt.Kind = TriggerKind.Subscription;
                break;
            }
            default:
                return false;
        }

        // The common room is present on ordinary messages, but a user-level club/subscription
        // push can arrive without it. If both rooms are present, room isolation still applies.
        if (user is null || common?.RoomId is > 0 and var eventRoom && eventRoom != room) return false;

        // Normalise the full handle before it enters any overlay/sound identity suppression.
        evt.Handle = ChatSpeechIdentity.TryNormalizeHandle(user.UniqueId, out var handle)
            || ChatSpeechIdentity.TryNormalizeHandle(user.DisplayId, out handle)
            ? handle : "";
        // The numeric user id is preferred; without it the normalized handle stands in, and an
        // event with neither is dropped.
        evt.UserId = user.UserId > 0
            ? user.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : evt.Handle;
        if (evt.UserId.Length == 0) return false;
        evt.UserName = LiveOverlayText.Clean(user.Nickname, 40);
        // The display name falls back to the handle, then to the user id.
        if (evt.UserName.Length == 0) evt.UserName = evt.Handle.Length > 0 ? evt.Handle : evt.UserId;
        // Thumbnail URLs are tried before medium ones, and the first one that SafeAvatarOrEmpty
        // leaves non-empty wins.
        evt.AvatarUrl = (user.AvatarThumb?.UrlList ?? [])
            .Concat(user.AvatarMedium?.UrlList ?? [])
            .Select(ChatSpeechIdentity.SafeAvatarOrEmpty)
            .FirstOrDefault(url => url.Length > 0) ?? "";
        evt.IsFollower = user.FollowInfo?.FollowStatus is 1 or 2;
        // A present Team decides the level on its own, even when it is sleeping; the club is read
        // only when there is no team. Levels outside 1 to 999 become 0.
        evt.FanClubLevel = user.Team is { } team
            ? team is { Sleeping: false, Level: > 0 and <= 999 } ? (int)team.Level : 0
            : user.Club?.Data is { Status: 1 } club && club.Level is > 0 and <= 999
                ? club.Level : 0;
        evt.IsSuperfan = user.SubscribeInfo?.IsSubscribe ?? false;
        evt.IsModerator = user.UserAttr?.IsAdmin ?? false;
        evt.IsAdmin = user.UserAttr?.IsSuperAdmin ?? false;

        // The envelope's MsgId wins over the common one; only grouped gifts may go without any
        // message id.
        var messageId = message.MsgId > 0 ? message.MsgId : common?.MsgId ?? 0;
        if (groupId == 0 && messageId <= 0) return false;
        // Example: a chat with message id 42 in room 5 gets "tt:5:Chat:42", while a grouped gift's
        // id depends on user, gift and group rather than on any message id.
        evt.Id = groupId > 0
            ? $"tt:{room}:gift:{evt.UserId}:{evt.GiftId}:{groupId}"
            : $"tt:{room}:{evt.Kind}:{messageId}";
        result = evt;
        return false;
    }
}
#endregion
