/*
 * Wraps one EventRule for editing. The constructor copies its fields into text and link state,
 * trigger-dependent flags decide which condition inputs apply, and ToModel validates through the
 * IDataErrorInfo indexer before building a new EventRule. Action links are kept as an ordered id
 * list plus a mirrored single id. Names come from a resolver delegate supplied by the caller, so
 * labels follow renames when RefreshActionName is called. Gift identity has a third, unconfirmed
 * state besides specific and any. ActionChoiceVm is a picker row whose selection change goes to a
 * callback that can refuse it.
 */
using System.Globalization;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

/// <summary>
/// One event rule on the Events page. It references ORDERED, reusable actions —
/// the single ActionId becomes a one-element ActionIds list, and saving writes
/// both for backward compatibility.
///
/// Gift identity follows a live TikTok gift catalog: GiftId is the key,
/// GiftName is only the label.
/// A saved/imported rule may carry BOTH, name-only, or neither (any gift).
/// The VM distinguishes "typed name only" from "confirmed any gift" via a
/// private _giftConfirmed flag.
/// </summary>
public sealed class RuleVm : ObservableObject, System.ComponentModel.IDataErrorInfo
{
    /// <summary>
    /// Upper limit on distinct linked actions, checked in ToModel.
    /// </summary>
    public const int MaxActions = 20;

    /// <summary>
    /// Null strings become "", a null ActionIds list becomes empty, and null entries in it become
    /// "". Threshold is written with invariant culture, cooldowns go through NumberInput.Format,
    /// and a blank Id gets a fresh GUID. The gift confirmation flag keeps its true default here.
    /// </summary>
    public RuleVm(EventRule r, System.Func<string, string> actionName) { _actionName = actionName; _actionId = r.ActionId ?? ""; _giftName = r.GiftName ?? ""; _giftId = r.GiftId ?? ""; _actionIds = (r.ActionIds ?? new List<string>()).Select(id => id ?? "").ToList(); _command = r.CommandText ?? ""; _match = r.Match; _thresholdText = r.Threshold.ToString(CultureInfo.InvariantCulture); _cooldownText = NumberInput.Format(r.CooldownSeconds); _userCooldownText = NumberInput.Format(r.UserCooldownSeconds); Id = string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString("N") : r.Id; _name = r.Name ?? ""; _enabled = r.Enabled; _trigger = r.Trigger; }

    private readonly System.Func<string, string> _actionName;   // id -> current action name
    private string _name;
    private bool _enabled;
    private TriggerKind _trigger;
    private string _actionId;        // legacy / primary action link (always ActionIds[0] when non-empty)
    private string _giftName;
    private string _giftId;
    private string _command;
    private CommandMatch _match;
    private string _thresholdText;
    private string _cooldownText;
    private string _userCooldownText;
    /// <summary>
    /// As loaded from a rule, the list may hold duplicates or empty entries; SetActionIds drops
    /// both.
    /// </summary>
    private System.Collections.Generic.List<string> _actionIds;
    // Loaded strings and clones are chosen values by definition; only the
    // explicit "Off → Gift" transition below can create an unconfirmed name.
    private bool _giftConfirmed = true;

    public string Id { get; }

    public string Name
    {
        get => _name;
        set { if (Set(ref _name, value)) Raise(nameof(DisplayName)); }
    }

    /// <summary>Shown in card/detail headers; falls back to "(untitled)".</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Localization.T("events_untitled") : Name;

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    public TriggerKind Trigger
    {
        get => _trigger;
        set
        {
            // An unchanged trigger returns early, so reselecting the same trigger never resets the
            // gift choice.
            if (_trigger == value) return;
            // An imported/saved typed-name-only gift remains confirmed. A brand
            // new Gift rule starts unconfirmed until the creator picks "any" or
            // an exact catalog entry from the picker.
            if (value == TriggerKind.Gift && GiftId.Length == 0 && GiftName.Length == 0)
                _giftConfirmed = false;
            // Switching away from Gift leaves the flag as it is; a later switch back with both
            // gift fields empty clears it again.
            Set(ref _trigger, value);
            // RaiseAll refreshes every binding, because the Show flags, labels, icon and
            // validation results all depend on the trigger.
            RaiseAll();
        }
    }

    /// <summary>
    /// True once the creator made an explicit gift-identity choice: typed a
    /// name, picked a live-catalog entry, or picked "any". A Gift rule starts
    /// unconfirmed until then, so a brand-new rule is never silently "any gift".
    /// </summary>
    public bool IsGiftChoiceConfirmed
    {
        get => _giftConfirmed;
        // Only the two gift-choice properties read the flag directly, so only they are re-raised.
        set { if (Set(ref _giftConfirmed, value)) { Raise(nameof(GiftSummary)); Raise(nameof(NeedsGiftChoice)); } }
    }

    /// <summary>True for a Gift rule with no confirmed gift choice yet (warning badge).</summary>
    public bool NeedsGiftChoice => ShowGift && !_giftConfirmed;

    /// <summary>True when this rule matches one specific gift, either by GiftId or name.</summary>
    public bool HasSpecificGift => GiftId.Trim().Length > 0 || GiftName.Trim().Length > 0;

    /// <summary>Summary for badges/pickers: a confirmed gift name+id, a bare id/name, or "any gift".</summary>
    public string GiftSummary
    {
        get
        {
            // Checks run in order. An unconfirmed choice wins even if a name is typed; after that,
            // no specific gift means any gift. Otherwise the trimmed name is preferred over the
            // id, so an empty name with id "5655" gives "#5655".
            if (!_giftConfirmed) return Localization.T("picker_none_yet");
            if (!HasSpecificGift) return Localization.T("events_any_gift");
            return GiftName.Trim().Length > 0 ? GiftName.Trim() : "#" + GiftId.Trim();
        }
    }

    /// <summary>Ordered action IDs, resolved from the new list or the legacy single link.</summary>
    public System.Collections.Generic.IReadOnlyList<string> EffectiveActionIds
    {
        get
        {
            // The list wins whenever it has entries, deduplicated by ordinal comparison in
            // first-seen order, so ["b","a","b"] gives ["b","a"]. The legacy single id is used
            // only when the list is empty, and each call builds a new array.
            if (_actionIds.Count > 0)
                return _actionIds.Distinct(System.StringComparer.Ordinal).ToArray();
            if (!string.IsNullOrEmpty(_actionId)) return new[] { _actionId };
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison, the same as the deduplication, so "A" and "a" are
    /// different actions.
    /// </summary>
    public bool UsesAction(string actionId)
        => EffectiveActionIds.Contains(actionId, StringComparer.Ordinal);

    /// <summary>Replace the ordered action list (deduplicated; keeps [0] mirrored into legacy ActionId).</summary>
    public void SetActionIds(System.Collections.Generic.IEnumerable<string> ids)
    {
        // Empty and null ids are dropped and duplicates removed, keeping first positions:
        // ["x","","y","x"] becomes ["x","y"] with _actionId "x". An empty input clears both.
        _actionIds = ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(System.StringComparer.Ordinal).ToList();
        _actionId = _actionIds.FirstOrDefault() ?? "";
        // EffectiveActionIds and ActionLabel are raised so the row's action names update.
        Raise(nameof(EffectiveActionIds)); Raise(nameof(ActionLabel));
    }
    public string GiftName
    {
        get => _giftName;
        // A null assignment is stored as "". Gift edits re-raise the condition label, the summary
        // and the specific-gift flag, which all read both gift fields.
        set { if (Set(ref _giftName, value ?? "")) { Raise(nameof(ConditionLabel)); Raise(nameof(GiftSummary)); Raise(nameof(HasSpecificGift)); } }
    }

    /// <summary>TikTok catalog id of the gift.</summary>
    public string GiftId
    {
        get => _giftId;
        // Mirrors GiftName: null becomes "" and the same three derived properties are re-raised.
        set { if (Set(ref _giftId, value ?? "")) { Raise(nameof(ConditionLabel)); Raise(nameof(GiftSummary)); Raise(nameof(HasSpecificGift)); } }
    }
    /// <summary>
    /// Condition edits re-raise ConditionLabel; the two cooldowns below do not appear in it, so
    /// they raise nothing extra.
    /// </summary>
    public string CommandText { get => _command; set { if (Set(ref _command, value)) Raise(nameof(ConditionLabel)); } }
    public CommandMatch Match { get => _match; set { if (Set(ref _match, value)) Raise(nameof(ConditionLabel)); } }
    public string ThresholdText { get => _thresholdText; set { if (Set(ref _thresholdText, value)) Raise(nameof(ConditionLabel)); } }
    public string CooldownText { get => _cooldownText; set => Set(ref _cooldownText, value); }
    public string UserCooldownText { get => _userCooldownText; set => Set(ref _userCooldownText, value); }

    // Only the pieces the current trigger actually uses, so the row never shows
    // a panel that silently does nothing.
    public bool ShowGift => Trigger == TriggerKind.Gift;
    /// <summary>
    /// Like and CoinTotal share the threshold input; ThresholdLabel switches its caption between
    /// coins and likes.
    /// </summary>
    public bool ShowThreshold => Trigger is TriggerKind.Like or TriggerKind.Coins;
    /// <summary>
    /// Comment and QuestionNickname share the command input, but only Comment requires it to be
    /// filled in.
    /// </summary>
    public bool ShowCommand => Trigger == TriggerKind.Chat;
    public string ThresholdLabel => Trigger == TriggerKind.Coins
        ? Localization.T("events_every_coins")
        : Localization.T("events_every_likes");

    /// <summary>
    /// The label key is "trigger_" plus the enum member name, so renaming a TriggerKind member
    /// needs a matching localization key.
    /// </summary>
    public string TriggerLabel => Localization.T("trigger_" + Trigger.ToString());

    public string ActionLabel
    {
        get
        {
            // Read once, because EffectiveActionIds builds a new array on every access.
            var ids = EffectiveActionIds;
            if (ids.Count == 0) return Localization.T("events_no_action");
            // Names are joined in link order. An id the resolver maps to null shows the
            // missing-action text instead of being dropped.
            return string.Join(", ", ids.Select(id => _actionName(id) ?? Localization.T("events_missing_action")));
        }
    }

    /// <summary>The card's trigger-kind glyph — a quick visual tag on the row.</summary>
    public string Icon => Trigger switch
    {
        TriggerKind.Gift => "Icon.Gift",
        TriggerKind.Like => "Icon.Heart",
        TriggerKind.Coins => "Icon.Coins",
        TriggerKind.Follow => "Icon.UserPlus",
        TriggerKind.Chat => "Icon.Chat",
        TriggerKind.Subscription => "Icon.Sparkle",
        TriggerKind.Custom => "Icon.Link",
        _ => "Icon.Custom",
    };

    /// <summary>Human-readable summary of the rule's trigger condition.</summary>
    public string ConditionLabel => Trigger switch
    {
        // Identity first (ID → name → any).
        TriggerKind.Gift => !string.IsNullOrWhiteSpace(GiftName) && !string.IsNullOrWhiteSpace(GiftId)
            ? GiftName + " · #" + GiftId
            : !string.IsNullOrWhiteSpace(GiftId) ? "#" + GiftId
            : string.IsNullOrWhiteSpace(GiftName) ? Localization.T("events_any_gift") : GiftName,
        TriggerKind.Like or TriggerKind.Coins => Localization.F("events_every_n", ThresholdText),
        TriggerKind.Chat =>
            string.IsNullOrWhiteSpace(CommandText) ? Localization.T("events_any_message") : CommandText,
        _ => Localization.T("events_condition_none"),
    };

    /// <summary>Language flip: re-raise every localized-string binding so the grid
    /// rows' triggers, conditions and no-action text recompute.</summary>
    public void RefreshLocalized() => RaiseAll();

    /// <summary>An action was deleted/renamed: refresh just the action summary.</summary>
    public void RefreshActionName() => Raise(nameof(ActionLabel));

    #region Validation

    /// <summary>
    /// Empty: rule-level problems such as too many actions are added in ToModel instead.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Threshold and gift checks apply only while that input is shown, so a Follow rule with
    /// ThresholdText "abc" still passes. Threshold must be an integer from 1 to 1,000,000,000,000.
    /// CommandText is required only for Comment, but its 200-character limit always applies. GiftId
    /// fails above 100 characters or with any control character.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(ThresholdText) => ShowThreshold && !NumberInput.TryLong(ThresholdText, 1, 1_000_000_000_000L, out _)
            ? NumberInput.IntegerError(1, 1_000_000_000_000L) : "",
        nameof(CooldownText) =>
            NumberInput.TryDouble(CooldownText, 0, 86400, out _) ? "" : NumberInput.RangeError(0, 86400),
        nameof(UserCooldownText) =>
            NumberInput.TryDouble(UserCooldownText, 0, 86400, out _) ? "" : NumberInput.RangeError(0, 86400),
        nameof(CommandText) => Trigger == TriggerKind.Chat && string.IsNullOrWhiteSpace(CommandText)
            ? Localization.T("err_command_required")
            : CommandText.Length > 200 ? Localization.F("err_too_long", 200) : "",
        nameof(Name) => Name.Length > 200 ? Localization.F("err_too_long", 200) : "",
        nameof(GiftId) => ShowGift && (GiftId.Length > 100 || GiftId.Any(char.IsControl))
            ? Localization.T("err_gift_id") : "",
        nameof(GiftName) => ShowGift && GiftName.Length > 200 ? Localization.F("err_too_long", 200) : "",
        _ => "",
    };

    /// <summary>Validated model, with each problem appended to errors as a full message.</summary>
    public EventRule? ToModel(List<string> errors)
    {
        // Only messages added by this call decide whether a model is returned, so one list can
        // gather errors for every rule.
        int before = errors.Count;
        // Each message reads "<display name> · <field label> — <message>".
        foreach (string p in new[] { nameof(Name), nameof(ThresholdText), nameof(CooldownText), nameof(UserCooldownText), nameof(CommandText), nameof(GiftId), nameof(GiftName) })
        {
            string msg = this[p];
            if (msg.Length > 0) errors.Add(DisplayName + " · " + Localization.T("field_" + p) + " — " + msg);
        }
        // Counts distinct ids, so duplicates in the raw list do not count toward MaxActions.
        if (EffectiveActionIds.Count > MaxActions)
            errors.Add(DisplayName + " · " + Localization.F("events_err_too_many_actions", MaxActions));
        if (errors.Count != before) return null;
        // For shown fields these parses cannot fail, since they were just validated. When the
        // threshold is hidden its parse result is unused because Threshold is saved as 1.
        NumberInput.TryLong(ThresholdText, 1, 1_000_000_000_000L, out long th);
        NumberInput.TryDouble(CooldownText, 0, 86400, out double cd);
        NumberInput.TryDouble(UserCooldownText, 0, 86400, out double uc);
        // Values for inputs the trigger does not use are cleared: gift and command become "" and
        // the threshold becomes 1, so a rule switched from Gift to Like keeps no old gift. Both
        // ActionId and a copy of the ActionIds list are written, and Match is saved whatever the
        // trigger.
        return new EventRule
        {
            Id = Id, Name = Name.Trim(), Enabled = Enabled, Trigger = Trigger,
            ActionId = _actionId, ActionIds = _actionIds.ToList(),
            GiftName = ShowGift ? GiftName.Trim() : "",
            GiftId = ShowGift ? GiftId.Trim() : "",
            CommandText = ShowCommand ? CommandText.Trim() : "",
            Match = Match,
            Threshold = ShowThreshold ? th : 1,
            CooldownSeconds = cd, UserCooldownSeconds = uc,
        };
    }
    #endregion

    /// <summary>A user-created copy: fresh ID and the given name, with the same
    /// referenced actions and condition.
    /// </summary>
    public RuleVm CloneAsNew(string name) => CloneWithId(Guid.NewGuid().ToString("N"), name);

    /// <summary>A working copy that keeps this rule's id and name.</summary>
    public RuleVm CloneDraft() => CloneWithId(Id, Name);

    private RuleVm CloneWithId(string id, string name)
    {
        // The threshold and cooldown texts are set after construction instead of through
        // EventRule, which would need parsed numbers; this way invalid text is copied as typed.
        var clone = new RuleVm(new EventRule
        {
            Id = id, Name = name, Enabled = Enabled, Trigger = Trigger,
            ActionId = _actionId, ActionIds = _actionIds.ToList(),
            GiftName = GiftName, GiftId = GiftId,
            CommandText = CommandText, Match = Match,
        }, _actionName);
        clone.ThresholdText = ThresholdText;
        clone.CooldownText = CooldownText;
        clone.UserCooldownText = UserCooldownText;
        // The constructor leaves the flag confirmed, so an unconfirmed Gift choice must be copied
        // explicitly; otherwise the copy would silently mean any gift.
        clone.IsGiftChoiceConfirmed = IsGiftChoiceConfirmed;
        return clone;
    }
}

/// <summary>One selectable action in an event rule's action picker.</summary>
public sealed class ActionChoiceVm : ObservableObject
{
    /// <summary>
    /// Called with the row and the requested state; returning false vetoes the change.
    /// </summary>
    private readonly System.Func<ActionChoiceVm, bool, bool> _onToggle;
    private bool _isSelected;
    private int _order;

    public ActionChoiceVm(ActionVm action, bool selected, System.Func<ActionChoiceVm, bool, bool> onToggle)
    {
        Action = action; _isSelected = selected; _onToggle = onToggle;
    }

    public ActionVm Action { get; }
    public string Id => Action.Id;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            // The callback is asked before anything is stored, so it still sees the old IsSelected
            // value.
            if (!_onToggle(this, value))
            {
                // Raised without a change so a bound checkbox that already flipped itself is
                // pulled back to the stored value.
                Raise(nameof(IsSelected));
                return;
            }
            _isSelected = value;
            Raise(nameof(IsSelected));
        }
    }

    public int Order
    {
        get => _order;
        set { if (Set(ref _order, value)) Raise(nameof(OrderText)); }
    }

    /// <summary>
    /// An order of 0 or below shows nothing, so unselected rows have no number.
    /// </summary>
    public string OrderText => _order > 0
        ? _order.ToString(CultureInfo.InvariantCulture) : "";
}
