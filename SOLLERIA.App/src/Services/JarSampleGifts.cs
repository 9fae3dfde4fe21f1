/*
 * Builds a short list of sample gifts, at most six, by taking the rose gift when present and then
 * the cheapest gifts from four coin bands, each coin value used once. Sequence gives a fixed
 * fourteen-step order of indexes into that list.
 */
namespace SOLLERIA.App.Services;

/// <summary>
/// Deterministic sample gift composition. It never performs I/O.
/// </summary>
public static class JarSampleGifts
{
    public const string RoseId = "5655";
    public const int MaxSamples = 6;

    /// <summary>
    /// Band quotas add up to six, so with the rose present the cap is reached before the top band
    /// contributes.
    /// </summary>
    private static readonly (long Min, long Max, int Quota)[] Bands =
    [
        (1L, 9L, 2),
        (10L, 99L, 2),
        (100L, 999L, 1),
        (1000L, long.MaxValue, 1),
    ];

    public static IReadOnlyList<GiftEntry> Select(IReadOnlyList<GiftEntry>? gifts)
    {
        if (gifts is null || gifts.Count == 0) return Array.Empty<GiftEntry>();
        // Filtering keeps gifts with all-digit ids of up to 128 characters, positive coins and an
        // allowed image; duplicate ids keep their first occurrence, then sorting puts the cheapest
        // first, with ties broken by id length then ordinal id.
        var candidates = gifts
            .Where(g => g.Id.Length is > 0 and <= 128 &&
                        g.Id.All(char.IsAsciiDigit) && g.Coins > 0 &&
                        GiftCatalogue.IsAllowedImage(g.ImageUrl))
            .GroupBy(g => g.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(g => g.Coins)
            .ThenBy(g => g.Id.Length)
            .ThenBy(g => g.Id, StringComparer.Ordinal)
            .ToList();

        var selected = new List<GiftEntry>(MaxSamples);
        var values = new HashSet<long>();
        var rose = candidates.FirstOrDefault(g => g.Id == RoseId);
        // The rose takes no band quota, but its coin value still blocks other gifts with the same
        // price.
        if (rose is not null) { selected.Add(rose); values.Add(rose.Coins); }
        foreach (var (min, max, quota) in Bands)
        {
            var count = 0;
            foreach (var gift in candidates)
            {
                if (selected.Count >= MaxSamples) break;
                if (count >= quota) break;
                if (gift.Coins < min || gift.Coins > max) continue;
                if (!values.Add(gift.Coins)) continue;
                selected.Add(gift);
                count++;
            }
        }
        return selected;
    }

    public static int[] Sequence(int sampleCount)
    {
        if (sampleCount <= 0) return Array.Empty<int>();
        ReadOnlySpan<int> cyclic = [0, 1, 0, 2, 0, 3, 1, 0, 1, 4, 0, 0, 1, 5];
        // Indexes wrap with the modulus; for a count of 3 the result is
        // 0,1,0,2,0,0,1,0,1,1,0,0,1,2.
        return cyclic.ToArray().Select(index => index % sampleCount).ToArray();
    }
}
