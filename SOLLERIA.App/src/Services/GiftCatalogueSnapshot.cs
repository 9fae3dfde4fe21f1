/*
 * Holds one fetched gift catalogue: its fetch time, source, room check and gifts, plus internal
 * init-only lookup data.
 */
using System.Net.Http.Json;

namespace SOLLERIA.App.Services
{
    public sealed record GiftCatalogueSnapshot(DateTimeOffset FetchedAt, string Source, bool RoomVerified, IReadOnlyList<GiftEntry> Gifts)
    {
        internal bool HasRoomList { get; init; }
        /// <summary>
        /// The empty defaults let readers skip null checks when a snapshot is built without these.
        /// </summary>
        internal IReadOnlySet<string> PreferredIds { get; init; } = new HashSet<string>();
        internal int PickerCount { get; init; }
        internal IReadOnlySet<string> ActiveThaiIds { get; init; } = new HashSet<string>();
        internal IReadOnlyDictionary<string, GiftFamily> Families { get; init; } = new Dictionary<string, GiftFamily>();
    }
}
