/*
 * Describes catalogue entries by id and text keys with store flags, and per-game entitlements with
 * ownership, expiry, revocation and kind.
 */
using System;

namespace SOLLERIA.App.Services;

public sealed record GameCatalogueEntry(string Id, string TitleKey, string DescriptionKey, bool IsFree = false, bool IsNew = false, bool IsPopular = false, bool IsReleased = true);
public sealed record GameEntitlement(string GameId, bool Owned = false, DateTimeOffset? ExpiresAt = null, bool Revoked = false, string? Kind = null);
