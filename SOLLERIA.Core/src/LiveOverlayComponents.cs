/*
 * Immutable records for overlay events; JsonIgnore on the chat item's init-only properties keeps
 * System.Text.Json output to the positional fields.
 */
using System.Text.Json.Serialization;

namespace SOLLERIA.Core;

public sealed record LiveOverlayHeartItem(long Sequence, long AtMs, int Count);
public sealed record LiveChatNameColor(string Handle, string UserId, string Color);

/// <summary>聊天项。只输出前端渲染真正要用的几个字段，干净、好核查：</summary>
public sealed record LiveOverlayChatItem(
    long Sequence, long AtMs, string Sender, string Text, bool Simulated)
{
    // 下面这些是识别端附带的、本地记分/查重用的字段，不进前端 payload
    [JsonIgnore]
    public string UserId { get; init; } = "";
    /// <summary>
    /// Defaults to empty, not null, when the creator omits it.
    /// </summary>
    [JsonIgnore]
    public string Handle { get; init; } = "";
    /// <summary>
    /// Flags default to false and, being ignored, stay false after deserializing.
    /// </summary>
    [JsonIgnore]
    public bool IsFollower { get; init; }
    [JsonIgnore]
    public bool IsSuperfan { get; init; }
    [JsonIgnore]
    public bool IsModerator { get; init; }
}

/// <summary>礼物项。</summary>
public sealed record LiveOverlayGiftItem(
    long Sequence, long AtMs, string Sender,
    string GiftId, string GiftName, long Count, long CoinsPerGift, bool Simulated);
