/*
 * Maps a coin value to a drawing size through an ascending ladder of tiers, and defines the
 * records that hold placed coins and overflow paths. IsValid enforces the shape that Resolve
 * relies on: not empty, a first threshold of 1, and strictly rising thresholds.
 */
namespace SOLLERIA.Core;

/// <param name="MinCoins">Inclusive threshold.</param>
/// <param name="Size">Drawing size at or above the threshold.</param>
public sealed record JarSizeTier(int MinCoins, int Size);

/// <summary>Validates escalating jar sizes and resolves one tier from a coin value.</summary>
public static class JarSizing
{
    public const int MinSize = 4;
    public const int MaxSize = 24;
    public const int MaxTiers = 32;

    /// <summary>Return the shipped fixed ladder of seven coin tiers.</summary>
    public static List<JarSizeTier> Defaults() => [new(1, 6), new(5, 8), new(16, 10), new(31, 12), new(101, 15), new(501, 18), new(3000, 22)];
    /// <summary>Check whether a replacement set starts at 1 and ascends safely.</summary>
    public static bool IsValid(IReadOnlyList<JarSizeTier> tiers)
    {
        // A null first element returns false here instead of throwing.
        if (tiers == null || tiers.Count > MaxTiers || tiers.Count == 0 || tiers[0]?.MinCoins != 1) return false;
        int previous = 0;
        foreach (var t in tiers) { if (t == null || t.MinCoins <= previous || t.MinCoins > 1_000_000 || t.Size is < MinSize or > MaxSize) return false; previous = t.MinCoins; }
        return true;
    }

    /// <summary>Select the greatest threshold that does not exceed the count.</summary>
    public static int Resolve(IReadOnlyList<JarSizeTier> tiers, long coinsPerGift)
    {
        // Scans from the highest tier down and stops at index 1, so any value below the second
        // threshold, including zero or a negative value, falls to the first tier. With the
        // defaults, 20 coins passes 3000, 501, 101 and 31, reaches 16 and gives size 10.
        for (int i = tiers.Count - 1; i > 0; i--)
            if (coinsPerGift >= tiers[i].MinCoins) return tiers[i].Size;
        return tiers[0].Size;
    }
}

public readonly record struct JarPlacement(long Number, int Scale, double X, double Y, double Radius, double Rotation);

public readonly record struct JarOverflowPath(double Radius, double StartX, double StartY, double LandX, double LandY, double LipX, double LipY, double EndX, double EndY);
