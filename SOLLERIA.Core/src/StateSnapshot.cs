/*
 * Positional records holding saved rankings, viewer totals, countdown progress and overlay
 * contents, with SavedOverlays nesting the rank lists.
 */
using System.Collections.Generic;

namespace SOLLERIA.Core;

public sealed record SavedRank(string User, string Name, long Score, long At, long Token);

public sealed record SavedViewer(string User, string Name, long Coins, long Points);

public sealed record SavedCountdown(CountdownState State, long RemainingMs, long CoinRemainder);

/// <summary>
/// Record equality compares these collections by reference, not by contents.
/// </summary>
public sealed record SavedOverlays(
    long Sequence,
    List<SavedRank> Likes,
    List<SavedRank> Gifts,
    List<SavedRank> Leader,
    List<LiveOverlayJarItem> Seed,
    List<LiveOverlayJarItem> Tail,
    Dictionary<string, JarReserveItem> Reserve,
    long NextDrop,
    LiveOverlayLatestGiftItem Latest
);
