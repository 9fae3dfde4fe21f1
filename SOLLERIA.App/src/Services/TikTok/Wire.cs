/*
 * The subset of the platform's webcast protobuf messages that ChannelSocket, ChannelRoomViewer,
 * ChannelEvents and GiftCatalogue read and write, as protobuf-net contracts. Only the fields the
 * code touches are declared; protobuf-net skips the others on read. Field numbers follow the
 * protocol as it is publicly described; DisplayId, SubscribeInfo and Team have no number known
 * here and carry numbers of their own.
 */
using ProtoBuf;

// The level protobuf-net uses by default, stated here so the serializer needs no look at the
// assembly's other attributes.
[module: CompatibilityLevel(CompatibilityLevel.Level200)]

namespace SOLLERIA.App.Services.TikTok.Wire;

[ProtoContract]
internal sealed class WebcastPushFrame
{
    [ProtoMember(2)] public long LogId { get; set; }
    [ProtoMember(6)] public string PayloadEncoding { get; set; } = "";
    [ProtoMember(7)] public string PayloadType { get; set; } = "";
    [ProtoMember(8)] public byte[] Payload { get; set; } = [];
}

[ProtoContract]
internal sealed class WebcastImEnterRoomMessage
{
    [ProtoMember(1)] public long RoomId { get; set; }
    [ProtoMember(4)] public long LiveId { get; set; }
    [ProtoMember(5)] public string Identity { get; set; } = "";
    [ProtoMember(9)] public string FilterWelcomeMsg { get; set; } = "";
}

/// <summary>
/// RoomId is a ulong here but a long in WebcastImEnterRoomMessage; for room ids of zero or more,
/// both encode as the same varint bytes on the wire.
/// </summary>
[ProtoContract]
internal sealed class HeartbeatMessage
{
    [ProtoMember(1)] public ulong RoomId { get; set; }
}

/// <summary>
/// Each element of Messages is a WebcastMessage envelope of the kind ChannelEvents.Decode takes,
/// and protobuf-net appends every repeated field 1 it reads to this list.
/// </summary>
[ProtoContract]
internal sealed class WebcastResponse
{
    [ProtoMember(1)] public List<WebcastMessage> Messages { get; set; } = [];
    [ProtoMember(5)] public byte[] InternalExt { get; set; } = [];
    [ProtoMember(9)] public bool NeedsAck { get; set; }
}

/// <summary>
/// Type picks the payload contract that Decode reads from Payload, and an unknown Type is dropped.
/// A positive MsgId here wins over the one in the payload's Common.
/// </summary>
[ProtoContract]
internal sealed class WebcastMessage
{
    [ProtoMember(1)] public string Type { get; set; } = "";
    [ProtoMember(2)] public byte[] Payload { get; set; } = [];
    [ProtoMember(3)] public long MsgId { get; set; }
    [ProtoMember(6)] public bool IsHistory { get; set; }
}

/// <summary>
/// RoomId is nullable so a missing field 3 stays null. Decode treats null and 0 alike as no room:
/// the message is not filtered by room and, for a control message, matches any room.
/// </summary>
[ProtoContract]
internal sealed class CommonMessageData
{
    [ProtoMember(2)] public long MsgId { get; set; }
    [ProtoMember(3)] public long? RoomId { get; set; }
}

[ProtoContract]
internal sealed class Image
{
    [ProtoMember(1)] public List<string> UrlList { get; set; } = [];
    [ProtoMember(2)] public string Resource { get; set; } = "";
}

/// <summary>
/// A UserId of 0 makes Decode use the normalized handle instead. UniqueId is tried before
/// DisplayId, and a user with neither id nor handle is dropped.
/// </summary>
[ProtoContract]
internal sealed class UserIdentity
{
    [ProtoMember(1)] public long UserId { get; set; }
    [ProtoMember(3)] public string Nickname { get; set; } = "";
    [ProtoMember(9)] public Image? AvatarThumb { get; set; }
    [ProtoMember(10)] public Image? AvatarMedium { get; set; }
    [ProtoMember(22)] public FollowData? FollowInfo { get; set; }
    [ProtoMember(24)] public ClubMember? Club { get; set; }
    [ProtoMember(32)] public Attributes? UserAttr { get; set; }
    [ProtoMember(38)] public string UniqueId { get; set; } = "";
    [ProtoMember(1001)] public string DisplayId { get; set; } = "";
    [ProtoMember(1090)] public Subscription? SubscribeInfo { get; set; }
    [ProtoMember(1095)] public FanTeam? Team { get; set; }

    /// <summary>
    /// Decode counts FollowStatus 1 or 2 as a follower; any other value, or no FollowInfo, is not.
    /// </summary>
    [ProtoContract] internal sealed class FollowData { [ProtoMember(3)] public long FollowStatus { get; set; } }
    [ProtoContract] internal sealed class ClubMember { [ProtoMember(1)] public ClubData? Data { get; set; } }
    /// <summary>
    /// The club level counts only when Status is 1 and Level is 1 to 999, and only when the user
    /// has no Team.
    /// </summary>
    [ProtoContract] internal sealed class ClubData
    {
        [ProtoMember(2)] public int Level { get; set; }
        [ProtoMember(3)] public int Status { get; set; }
    }
    [ProtoContract] internal sealed class Attributes
    {
        [ProtoMember(2)] public bool IsAdmin { get; set; }
        [ProtoMember(3)] public bool IsSuperAdmin { get; set; }
    }
    [ProtoContract] internal sealed class Subscription { [ProtoMember(4)] public bool IsSubscribe { get; set; } }
    /// <summary>
    /// Level is a long here but is cast to int only after the 1 to 999 check, so the cast can't
    /// overflow. A sleeping team gives level 0.
    /// </summary>
    [ProtoContract] internal sealed class FanTeam
    {
        [ProtoMember(1)] public long Level { get; set; }
        [ProtoMember(2)] public bool Sleeping { get; set; }
    }
}

/// <summary>
/// Only Action 3 makes Decode return true; every other action returns false with no event.
/// </summary>
[ProtoContract]
internal sealed class WebcastControlMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public int Action { get; set; }
}

[ProtoContract]
internal sealed class WebcastChatMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public UserIdentity? User { get; set; }
    [ProtoMember(3)] public string Comment { get; set; } = "";
}

/// <summary>
/// A LikeCount of 0 or below drops the message, so every like event has a Count of at least 1.
/// </summary>
[ProtoContract]
internal sealed class WebcastLikeMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public int LikeCount { get; set; }
    [ProtoMember(5)] public UserIdentity? User { get; set; }
}

[ProtoContract]
internal sealed class WebcastSocialMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public UserIdentity? User { get; set; }
    /// <summary>
    /// Action 1 becomes Follow and 2 to 5 become Share; for example, Action 6 is dropped.
    /// </summary>
    [ProtoMember(4)] public long Action { get; set; }
}

/// <summary>
/// Both subscription type names in Decode are read through this one contract.
/// </summary>
[ProtoContract]
internal sealed class WebcastSubscriptionNotifyMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public UserIdentity? User { get; set; }
}

[ProtoContract]
internal sealed class WebcastGiftMessage
{
    [ProtoMember(1)] public CommonMessageData? Common { get; set; }
    [ProtoMember(2)] public long GiftId { get; set; }
    [ProtoMember(5)] public int RepeatCount { get; set; }
    [ProtoMember(7)] public UserIdentity? User { get; set; }
    [ProtoMember(9)] public int RepeatEnd { get; set; }
    /// <summary>
    /// GroupId goes into the event id only for gifts of GiftType 1, and only their RepeatEnd 1
    /// message passes, so a grouped gift yields one event whatever its message ids.
    /// </summary>
    [ProtoMember(11)] public ulong GroupId { get; set; }
    [ProtoMember(15)] public GiftDetail? GiftDetails { get; set; }

    [ProtoContract] internal sealed class GiftDetail
    {
        /// <summary>
        /// Decode tries Image before Icon through GiftCatalogue.LiveImage. DiamondCount below 0
        /// becomes 0 coins per gift.
        /// </summary>
        [ProtoMember(1)] public Image? Image { get; set; }
        [ProtoMember(11)] public int GiftType { get; set; }
        [ProtoMember(12)] public int DiamondCount { get; set; }
        [ProtoMember(16)] public string GiftName { get; set; } = "";
        [ProtoMember(21)] public Image? Icon { get; set; }
    }
}
