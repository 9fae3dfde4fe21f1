/*
 * Numbers the live-stream event kinds that can start an action.
 */
namespace SOLLERIA.Core;

public enum TriggerKind
{
    Gift = 0,
    Like = 1,
    Coins = 2,
    Follow = 3,
    Chat = 4,
    Custom = 5,
    Subscription = 6,
    Share = 7,
}
