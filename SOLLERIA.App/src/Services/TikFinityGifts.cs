/*
 * Records for a single gift and a coin-valued group of gift ids.
 */
using System.Text.Json;

namespace SOLLERIA.App.Services
{
    public sealed record GiftEntry(string Id, string Name, long Coins, string? ImageUrl, int Type);

    internal sealed record GiftFamily(long Coins, string[] Ids);
}
