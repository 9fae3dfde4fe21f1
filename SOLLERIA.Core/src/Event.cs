namespace SOLLERIA.Core;

/// <summary>An accepted live event: the detector's signal plus the ingress-stamped <see cref="At"/>.</summary>
/// <param name="AvatarUrl">Avatar URL as captured at ingress (empty when the envelope carried none).</param>
/// <param name="Handle">Display handle as captured at ingress; empty when the envelope carried none.</param>
/// <param name="IsFollower">Following state at ingress; false when the envelope carried none.</param>
/// <param name="IsSuperfan">Superfan membership at ingress; false when the envelope carried none.</param>
/// <param name="IsModerator">Moderator status at ingress; false when the envelope carried none.</param>
public sealed record AcceptedLiveEvent(
    string SessionId,
    string EventId,
    TriggerKind Kind,
    string UserId,
    string UserName,
    string GiftId,
    string GiftName,
    long Count,
    long CoinsPerGift,
    string Message,
    bool IsSimulation,
    DateTimeOffset At,
    string AvatarUrl = "",
    string Handle = "",
    bool IsFollower = false,
    bool IsSuperfan = false,
    bool IsModerator = false);

/// <summary>Key of one latest-gift entry.</summary>
public readonly record struct LatestGiftKey(string Project, long Epoch, long Sequence);
