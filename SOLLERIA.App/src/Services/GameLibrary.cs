/*
 * Keeps the game catalogue and one immutable snapshot of grants, server time, Pro widget names and
 * online state. The snapshot is replaced whole with Volatile writes, so each call reads one
 * consistent view. Syncs, refreshes and revocation swap the snapshot; Access, CanRunPaidModule and
 * AllowsOverlay read it and judge expiry by server time plus monotonic elapsed time.
 */
namespace SOLLERIA.App.Services;

public sealed class GameLibrary
{
    private Snapshot _snapshot;
    private readonly Func<DateTimeOffset> _now;

    public IReadOnlyList<GameCatalogueEntry> Games { get; }

    public GameLibrary(IEnumerable<GameCatalogueEntry>? catalogue = null,
        IEnumerable<GameEntitlement>? entitlements = null, Func<DateTimeOffset>? now = null,
        DateTimeOffset? serverTime = null)
    {
        // With no catalogue supplied, the library holds one built-in harness entry.
        Games = Array.AsReadOnly((catalogue ?? [new GameCatalogueEntry("mz-harness",
            "library_harness_title", "library_harness_desc", true, true, false, true)]).ToArray());
        // The initial snapshot is offline, so it counts as fresh whatever its server time.
        _snapshot = NewSnapshot(entitlements ?? [], serverTime);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public GameAccess Access(string id)
    {
        var game = Games.FirstOrDefault(g => g.Id == id);
        if (game is null) return new GameAccess(GameAccessKind.Unavailable, false);
        var snapshot = Volatile.Read(ref _snapshot);
        // Paid games lock while an online snapshot is stale; free games skip this check. A missing
        // grant reaches Evaluate as null and comes back Revoked.
        if (!game.IsFree && !snapshot.Fresh) return new GameAccess(GameAccessKind.Locked, false);
        snapshot.Grants.TryGetValue(id, out var grant);
        return GameAccessPolicy.Evaluate(game, grant, snapshot.Now(_now));
    }

    internal void ReplaceEntitlements(IEnumerable<GameEntitlement> grants,
        DateTimeOffset? serverTime = null)
    {
        // The Pro widget set arrives only with an account sync — keep what the host
        // already knows so a routine entitlement refresh cannot un-gate a Pro widget.
        Volatile.Write(ref _snapshot,
            NewSnapshot(grants, serverTime) with { ProWidgets = Volatile.Read(ref _snapshot).ProWidgets });
    }

    /// <summary>
    /// Marks the snapshot online, so paid access now needs a server time less than 60 seconds old.
    /// </summary>
    internal void SyncAccount(StudioAccount account) => Volatile.Write(ref _snapshot, NewSnapshot(
        account.Games.Select(g => g.ToEntitlement()), account.ServerTime)
        with { ProWidgets = account.ProWidgets.ToArray(), Online = true });

    /// <summary>A paid module runs only while online, with a fresh grant for this
    /// released, non-free game.</summary>
    internal bool CanRunPaidModule(string gameId)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        return snapshot.Online && snapshot.Allows(gameId, _now)
            && Games.Any(game => game.Id == gameId && game.IsReleased && !game.IsFree);
    }

    /// <summary>Drops every grant and the server time, so paid games and Pro
    /// overlays are denied until the next account sync.</summary>
    internal void RevokePaidAccess()
    {
        var previous = Volatile.Read(ref _snapshot);
        // With Online set and no server time, Fresh turns false. Access then locks paid games and
        // Allows refuses every id, while the Pro widget names are kept.
        Volatile.Write(ref _snapshot,
            previous with { Grants = new Dictionary<string, GameEntitlement>(),
                Online = true, ServerTime = null });
    }

    internal bool AllowsOverlay(string widget, string? theme = null)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        // && binds tighter than ||, so a clear-glass jar always passes and any widget outside the
        // Pro set passes; a Pro widget needs an active "overlay-pro" grant. For example, with Pro
        // set ["timer"], "chat" passes.
        return widget == "jar" && theme == "clear-glass"
            || !snapshot.ProWidgets.Contains(widget, StringComparer.Ordinal)
            || snapshot.Allows("overlay-pro", _now);
    }

    private static Snapshot NewSnapshot(IEnumerable<GameEntitlement> grants,
        DateTimeOffset? serverTime) => new(
        grants.ToDictionary(grant => grant.GameId, StringComparer.Ordinal), serverTime,
        System.Diagnostics.Stopwatch.GetTimestamp(), [], false);

    public void EnsurePlayable(string id)
    {
        if (!Access(id).CanPlay) throw new InvalidOperationException("Game access is not active.");
    }

    private sealed record Snapshot(IReadOnlyDictionary<string, GameEntitlement> Grants,
        DateTimeOffset? ServerTime, long Timestamp, string[] ProWidgets, bool Online)
    {
        /// <summary>
        /// Offline snapshots are always fresh; online ones need a server time and under 60 seconds
        /// of monotonic time since they were built.
        /// </summary>
        internal bool Fresh => !Online || ServerTime is { } time &&
            System.Diagnostics.Stopwatch.GetElapsedTime(Timestamp) < TimeSpan.FromSeconds(60);

        /// <summary>
        /// A missing ExpiresAt compares false here, so such a grant passes only if owned.
        /// </summary>
        internal bool Allows(string id, Func<DateTimeOffset> now) =>
            Fresh && Grants.TryGetValue(id, out var grant) && !grant.Revoked
            && (grant.Owned || grant.ExpiresAt > Now(now));

        internal DateTimeOffset Now(Func<DateTimeOffset> localClock) => ServerTime is { } time
            // Expiry decisions ride network time plus this host's monotonic elapsed time,
            // so a machine clock turned back mid-session cannot stretch a pass.
            ? time + System.Diagnostics.Stopwatch.GetElapsedTime(Timestamp) : localClock();
    }
}
