/*
 * Ranking rows (rank, name, score, token) grouped under a metric; the user id stays out of JSON.
 */
using System.Text.Json.Serialization;

namespace SOLLERIA.Core;

public sealed record LiveOverlayRank(int Rank, string Name, long Score, long Token){
    [JsonIgnore] public string UserId{get;init;}="";
}
public sealed record LiveOverlayRankGroup(string Metric, IReadOnlyList<LiveOverlayRank> Ranks);
