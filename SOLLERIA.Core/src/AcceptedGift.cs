/*
 * Records an accepted gift event, marked as simulation unless set otherwise.
 */
namespace SOLLERIA.Core;

public sealed record AcceptedGift(
    string EventId,
    string GiftId,
    string GiftName,
    long Count,
    long CoinsPerGift)
{
    public bool IsSimulation { get; init; } = true;
}
