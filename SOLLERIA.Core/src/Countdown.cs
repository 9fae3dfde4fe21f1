/*
 * Keeps one countdown whose remaining time is stored as a TimeSpan plus a monotonic timestamp
 * anchor, so while running the live value is the stored time minus the ticks elapsed since the
 * anchor. Every public operation takes the same lock and first calls Observe, which folds elapsed
 * time into the stored value or turns a used-up counter into Expired; only then does it check the
 * state and change it. Gifts and manual adjustments both go through ApplyDelta, which clamps the
 * change and may expire the counter. CaptureRun and RestoreRun carry the state across a restart
 * using wall-clock time, and Format renders milliseconds as hours, minutes and seconds.
 */
using System.Globalization;

namespace SOLLERIA.Core;

/// <summary>
/// Server-authoritative countdown state machine: monotonic wall-clock
/// accounting run from <see cref="TimeProvider.GetTimestamp"/> ticks, so adding gift time to an
/// already-elapsed counter never needs recorded history. Each mutation re-anchors the running
/// counter and increments a version; the UI is a pure function of <see cref="GetSnapshot"/>.
///
/// Thread-safety: state lives under <see cref="_gate"/>, so host-event threads and the service
/// loop may call in freely. A duration changed through <see cref="Configure"/> is seeded only
/// while idle or on the next <see cref="Reset"/>, never retroactively into the running counter.
/// </summary>
public sealed class CountdownTimer
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private CountdownPreferences _preferences;
    private Dictionary<string, CountdownGiftRule> _giftRules;
    private CountdownState _state;
    /// <summary>
    /// While Running this is the remaining time as of _anchor; in every other state it is the exact
    /// remaining time.
    /// </summary>
    private TimeSpan _remaining;
    /// <summary>
    /// Timestamp from the time provider at which _remaining was last valid; it is only read while
    /// Running and is renewed by Start, Resume, RestoreRun and Observe with rebase.
    /// </summary>
    private long _anchor;
    /// <summary>
    /// Coins received toward the next threshold, carried between gifts so small gifts add up;
    /// Start, Reset and a change to the coin settings clear it.
    /// </summary>
    private long _coinRemainder;
    /// <summary>
    /// Incremented on every mutation and copied into each snapshot, so a differing value means
    /// state or time changed.
    /// </summary>
    private long _version;

    public CountdownTimer(CountdownPreferences? preferences = null, TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _preferences = (preferences ?? new()).Normalized();
        _giftRules = IndexRules(_preferences);
        _remaining = DurationOf(_preferences);
    }

    public CountdownSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // Observe with rebase false computes the live value without moving the anchor, but it
            // still expires a running counter whose time is used up, so reading a snapshot can
            // change the state and version.
            var remaining = Observe(false);
            // Round up to whole milliseconds so the renderer never reads "expired" early.
            long milliseconds = (remaining.Ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond;
            // Example of the rounding above: one tick left gives (1 + 9999) / 10000 = 1 ms, while
            // exactly 20000 ticks stays 2 ms.
            return new(_state, milliseconds, _version, _preferences.Style,
                _preferences.DigitColor, _preferences.PlateColor,
                _preferences.FrameColor, _preferences.StrokeColor, _preferences.GlowColor);
        }
    }

    /// <summary>
    /// Replaces behaviour preferences and the gift-rule index. A changed duration is
    /// seeded into the remaining time only while the counter is idle.
    /// </summary>
    public void Configure(CountdownPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Normalizing and indexing happen before the lock is taken, so a duplicate GiftId that
        // makes IndexRules throw leaves the current configuration untouched.
        var normalized = preferences.Normalized();
        var rules = IndexRules(normalized);
        lock (_gate)
        {
            // Re-anchor at the OLD rate first: a renormalized coin threshold changes how the
            // accumulated monotonic ticks convert into counter time.
            Observe(rebase: true);
            bool durationChanged = normalized.DurationSeconds != _preferences.DurationSeconds;
            bool coinChanged = normalized.CoinThreshold != _preferences.CoinThreshold
                || normalized.CoinSeconds != _preferences.CoinSeconds
                || normalized.GiftRulesEnabled != _preferences.GiftRulesEnabled;
            if (coinChanged) _coinRemainder = 0; // old progress is in the old threshold unit
            _preferences = normalized;
            _giftRules = rules;
            // A running, paused or expired counter keeps its current time; an expired one picks up
            // the new duration on its next Start, and any state does on Reset.
            if (_state == CountdownState.Idle && durationChanged) _remaining = DurationOf(normalized);
            _version++;
        }
    }

    /// <summary>Starts the counter; an expired counter starts a fresh run from the configured duration.</summary>
    /// <returns><c>false</c> when the state forbids it (running/paused) or the remaining time is zero.</returns>
    public bool Start()
    {
        lock (_gate)
        {
            Observe(rebase: true);
            // Observe has already turned a running counter whose time ran out into Expired, so
            // that case falls through and restarts from the full duration instead of returning
            // false.
            if (_state is CountdownState.Running or CountdownState.Paused) return false;
            if (_state is CountdownState.Expired) _remaining = DurationOf(_preferences);
            // An idle counter at zero, such as after Adjust drove it down, refuses to start.
            if (_remaining <= TimeSpan.Zero) return false;
            _coinRemainder = 0; // a new run starts a new coin window
            _anchor = _time.GetTimestamp();
            _state = CountdownState.Running;
            _version++;
            return true;
        }
    }

    /// <returns><c>false</c> unless the counter was running.</returns>
    public bool Pause()
    {
        lock (_gate)
        {
            // Rebasing freezes the exact remaining time at the pause instant; afterwards Observe
            // returns that stored value because the state is no longer Running.
            Observe(rebase: true);
            if (_state != CountdownState.Running) return false;
            _state = CountdownState.Paused;
            _version++;
            return true;
        }
    }

    /// <returns><c>false</c> unless the counter was paused (resume is never retroactive).</returns>
    public bool Resume()
    {
        lock (_gate)
        {
            Observe(rebase: true);
            if (_state != CountdownState.Paused) return false;
            _anchor = _time.GetTimestamp(); // fresh interval; the paused gap is never spent
            _state = CountdownState.Running;
            _version++;
            return true;
        }
    }

    /// <summary>Reverts to the configured duration in the idle state and discards coin progress.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            // No Observe is needed because state, remaining time and coin progress are all
            // overwritten; the anchor stays stale until Start renews it.
            _state = CountdownState.Idle;
            _remaining = DurationOf(_preferences);
            _coinRemainder = 0;
            _version++;
        }
    }

    /// <summary>Manual adjustment from the Control App.</summary>
    /// <returns><c>false</c> only while the counter is expired.</returns>
    public bool Adjust(long seconds)
    {
        lock (_gate)
        {
            // Rebasing first makes the delta apply to the time left right now; if that time has
            // run out the counter is expired and the adjustment is rejected.
            Observe(rebase: true);
            if (_state == CountdownState.Expired) return false;
            ApplyDelta(seconds);
            return true;
        }
    }

    /// <summary>Applies an already-committed gift; only a running or paused counter with gifts enabled takes gifts.</summary>
    public bool ApplyGift(AcceptedGift gift)
    {
        ArgumentNullException.ThrowIfNull(gift);
        lock (_gate)
        {
            Observe(rebase: true);
            // Observe may have just expired the counter, in which case the gift is rejected here.
            if (_state is not (CountdownState.Running or CountdownState.Paused) || !_preferences.GiftRulesEnabled) return false;
            // A gift with an empty id or no matching rule falls through to coin conversion.
            // Example: a 2-minute rule with a count of 3 adds ToSeconds(2, Minutes) * 3 = 360
            // seconds.
            if (gift.GiftId.Length > 0
                && _giftRules.TryGetValue(gift.GiftId, out var rule))
            {
                ApplyDelta(ToSeconds(rule.Amount, rule.Unit) * gift.Count);
                return true;
            }

            // Coin conversion is off when CoinSeconds is zero or negative, and a gift without coin
            // value adds nothing.
            if (_preferences.CoinSeconds <= 0 || gift.CoinsPerGift <= 0) return false;
            long coins = _coinRemainder + gift.Count * gift.CoinsPerGift;
            // Example: threshold 100 at 30 seconds each, 40 carried, and 3 gifts of 50 coins give
            // 190 coins, one threshold, 30 seconds added and 90 carried forward.
            long thresholds = coins / _preferences.CoinThreshold;
            _coinRemainder = coins % _preferences.CoinThreshold;
            // Coins below the threshold are still banked in _coinRemainder even though this
            // returns false.
            if (thresholds == 0) return false;
            ApplyDelta(thresholds * _preferences.CoinSeconds);
            return true;
        }
    }

    /// <summary>
    /// Re-anchors remaining time from the monotonic clock (skew guard). Returns
    /// the remaining time; when <paramref name="rebase"/> is set the anchor and remaining time
    /// both advance to the observation instant so elapsed time is spent exactly once.
    /// </summary>
    private TimeSpan Observe(bool rebase)
    {
        // Idle, paused and expired counters do not tick, so the stored value is already exact.
        if (_state != CountdownState.Running) return _remaining;
        long now = _time.GetTimestamp();
        // GetElapsedTime converts the timestamp difference with the provider's frequency, so
        // wall-clock changes do not affect it.
        var remaining = _remaining - _time.GetElapsedTime(_anchor, now);
        if (remaining <= TimeSpan.Zero)
        {
            Expire();
            return TimeSpan.Zero;
        }

        // Without rebasing, the same elapsed interval would be subtracted again on the next
        // observation; read-only callers pass false.
        if (rebase)
        {
            _remaining = remaining;
            _anchor = now;
        }

        return remaining;
    }

    /// <summary>Applies a bounded signed delta, clamping to [0, 100h].</summary>
    private void ApplyDelta(long seconds)
    {
        // Clamping the delta first keeps the tick multiplication in range; for example +500000
        // becomes +359999 seconds before conversion.
        long bounded = Math.Clamp(seconds, -MaxSeconds, MaxSeconds);
        var updated = _remaining + TimeSpan.FromTicks(bounded * TimeSpan.TicksPerSecond);
        // The sum is capped, so adding two hours to 99:00:00 leaves 99:59:59.
        if (updated > MaxRemaining) updated = MaxRemaining;
        // Example: 10 seconds left and a delta of -30 gives -20 seconds, so a running or paused
        // counter expires while an idle one holds at zero.
        if (updated <= TimeSpan.Zero)
        {
            if (_state == CountdownState.Idle)
            {
                _remaining = TimeSpan.Zero; // idle holds at zero; only a running counter detonates
                _version++;
            }
            else
            {
                Expire(); // the <= 0 branch fires the expiry effect
            }
            return;
        }

        _remaining = updated;
        _version++;
    }

    private void Expire()
    {
        // Once Expired, Adjust and ApplyGift reject work and Pause and Resume return false; only
        // Start, Reset or RestoreRun leave this state.
        _state = CountdownState.Expired;
        _remaining = TimeSpan.Zero;
        _version++;
    }

    /// <summary>
    /// Rules are keyed by exact, case-sensitive GiftId; ToDictionary throws if two rules share an
    /// id.
    /// </summary>
    private static Dictionary<string, CountdownGiftRule> IndexRules(CountdownPreferences preferences)
        => preferences.GiftRules.ToDictionary(r => r.GiftId, StringComparer.Ordinal);

    private static TimeSpan DurationOf(CountdownPreferences preferences)
        => TimeSpan.FromTicks(preferences.DurationSeconds * TimeSpan.TicksPerSecond);

    /// <summary>
    /// Persistence capture: the monotonic clock has no meaning across a restart,
    /// so the state and remaining time are observed now; the wall-clock gap while closed then
    /// spends the counter through <see cref="RestoreRun"/>.
    /// </summary>
    public SavedCountdown CaptureRun()
    {
        lock (_gate)
        {
            // GetSnapshot takes the same lock again, which Monitor allows on the owning thread, so
            // state, rounded-up milliseconds and coin remainder are read in one consistent step.
            var snapshot = GetSnapshot(); // observed under the gate
            return new(snapshot.State, snapshot.RemainingMilliseconds, _coinRemainder);
        }
    }

    /// <summary>
    /// Restores a captured run. A running counter is charged for the real time
    /// elapsed since <paramref name="capturedAt"/> on the wall clock; reaching zero restores it
    /// as expired. A paused counter resumes paused.
    /// </summary>
    public void RestoreRun(SavedCountdown saved, DateTimeOffset capturedAt)
    {
        lock (_gate)
        {
            // Saved values outside zero to MaxSeconds seconds are clamped before any elapsed time
            // is charged.
            long remainingMs = Math.Clamp(saved.RemainingMs, 0, MaxSeconds * 1000);
            if (saved.State == CountdownState.Running)
            {
                // A backwards wall clock charges nothing (skew guard).
                double elapsedMs = Math.Max(0, (_time.GetUtcNow() - capturedAt).TotalMilliseconds);
                // Example: 600000 ms saved while running and captured four minutes earlier
                // restores 360000 ms; anything at or past zero becomes zero.
                remainingMs = Math.Max(0, remainingMs - (long)elapsedMs);
            }

            _state = saved.State;
            // Only a running save that ran out becomes Expired; a paused or idle save keeps its
            // state even at zero.
            if (remainingMs == 0 && _state == CountdownState.Running) _state = CountdownState.Expired;
            _remaining = TimeSpan.FromMilliseconds(remainingMs);
            // Progress is clamped below the current threshold: a threshold of 100 turns a saved
            // 250 into 99, and a threshold of zero or less forces 0.
            _coinRemainder = Math.Clamp(saved.CoinRemainder, 0, Math.Max(0, _preferences.CoinThreshold - 1));
            // A restored running counter spends time from this instant, since the closed gap was
            // charged above.
            _anchor = _time.GetTimestamp();
            _version++;
        }
    }

    /// <summary>Formats remaining milliseconds as <c>HH:mm:ss</c>; negatives clamp to zero.</summary>
    public static string Format(long milliseconds)
    {
        // Milliseconds round up to whole seconds, so 1500 ms shows 00:00:02 and 3723000 ms shows
        // 01:02:03; the MaxSeconds cap keeps hours at two digits, at most 99:59:59.
        long total = Math.Clamp((Math.Max(0, milliseconds) + 999) / 1000, 0, MaxSeconds);
        return string.Create(CultureInfo.InvariantCulture, $"{total / 3600:00}:{total / 60 % 60:00}:{total % 60:00}");
    }

    /// <summary>Converts a stored unit amount to seconds for gift application.</summary>
    public static long ToSeconds(long amount, CountdownUnit unit) => unit switch
    {
        CountdownUnit.Minutes => amount * 60,
        CountdownUnit.Hours => amount * 3600,
        _ => amount,
    };

    /// <summary>Countdown ceiling (100h) as a <see cref="TimeSpan"/> for clamping.</summary>
    private static readonly TimeSpan MaxRemaining = TimeSpan.FromTicks(MaxSeconds * TimeSpan.TicksPerSecond);

    /// <summary>Largest representable remaining time (100h).</summary>
    public const long MaxSeconds = 359999;
}

/// <summary>Immutable countdown view for the presentation window and dashboard (sync integrity: one source of time).</summary>
public sealed record CountdownSnapshot(
    CountdownState State,
    long RemainingMilliseconds,
    long Version,
    CountdownStyle Style,
    string? DigitColor = null,
    string? PlateColor = null,
    string? FrameColor = null,
    string? StrokeColor = null,
    string? GlowColor = null)
{
    /// <summary>Remaining time rendered as the canonical <c>HH:mm:ss</c> display.</summary>
    public string Display => CountdownTimer.Format(RemainingMilliseconds);
}
