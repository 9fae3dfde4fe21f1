/*
 * Turns a catalogue entry and an optional grant into an access decision. It checks release, free
 * status, grant validity, ownership and then expiry, in that order, so an earlier check wins; for
 * example, an unreleased game is never playable even when owned.
 */
namespace SOLLERIA.App.Services;

public sealed record GameAccess(GameAccessKind Kind, bool CanPlay,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>
    /// Expired games stay listed even though they can't be played; Unreleased, Revoked and any kind
    /// not named here are left out.
    /// </summary>
    public bool InMyGames => Kind is GameAccessKind.Free or GameAccessKind.Owned
        or GameAccessKind.Trial or GameAccessKind.Expired or GameAccessKind.Pass;
}

/// <summary>Pure policy: entitlement facts in, access decision out, no I/O.</summary>
public static class GameAccessPolicy
{
    public static GameAccess Evaluate(GameCatalogueEntry game, GameEntitlement grant,
        DateTimeOffset now)
    {
        if (!game.IsReleased) return new GameAccess(GameAccessKind.Unreleased, false);
        if (game.IsFree) return new GameAccess(GameAccessKind.Free, true);
        if (grant is null || grant.GameId != game.Id || grant.Revoked)
            return new GameAccess(GameAccessKind.Revoked, false);
        if (grant.Owned) return new GameAccess(GameAccessKind.Owned, true);
        if (grant.ExpiresAt is { } at)
        {
            // An expiry exactly equal to now already counts as expired.
            if (at <= now) return new GameAccess(GameAccessKind.Expired, false, at);
            return new GameAccess(grant.Kind == "pass" ? GameAccessKind.Pass
                : GameAccessKind.Trial, true, at);
        }
        // A grant that is neither owned nor time-limited gives no access.
        return new GameAccess(GameAccessKind.Revoked, false);
    }
}
