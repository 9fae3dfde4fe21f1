/*
 * Holds the editable state of one trigger-to-action rule as raw text and flags, so half-typed or
 * invalid input can stay in the form and be reported through the IDataErrorInfo indexer. Each
 * setter stores its value through Set and, only when Set reports a change, raises the derived
 * labels and visibility flags that depend on it. ToModel runs the indexer over a fixed list of
 * fields, appends readable messages to a caller-owned list, and parses the text into a
 * GameEventBinding only when this rule added no message. Clone builds a new view model that shares
 * the same capability list and copies the current text as typed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed class GameBindingVm : ObservableObject, IDataErrorInfo
{
    /// <summary>
    /// Capability list that CommandId is looked up in on every access. Clones receive this same
    /// list reference.
    /// </summary>
    private readonly IReadOnlyList<GameCapability> _capabilities;
    private string _name;
    private string _thresholdText;
    private string _giftId;
    private string _giftName;
    private string _commandText;
    private string _commandId;
    private string _amountText;
    private string _cooldownText;
    private string _userCooldownText;
    private bool _enabled;
    /// <summary>
    /// False means the user switched to the Gift trigger and has not yet picked a gift. GiftSummary
    /// then shows the none-yet text instead of "any gift".
    /// </summary>
    private bool _giftConfirmed;
    private TriggerKind _trigger;
    private CommandMatch _match;

    public GameBindingVm(GameEventBinding b, IReadOnlyList<GameCapability> capabilities)
    {
        _capabilities = capabilities;
        // A missing or whitespace Id gets a fresh GUID in "N" format, which is 32 hex digits with
        // no hyphens.
        Id = string.IsNullOrWhiteSpace(b.Id) ? System.Guid.NewGuid().ToString("N") : b.Id;
        _name = b.Name ?? "";
        _enabled = b.Enabled;
        _trigger = b.Trigger;
        _match = b.Match;
        _thresholdText = b.Threshold.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _giftId = b.GiftId ?? "";
        _giftName = b.GiftName ?? "";
        _commandText = b.CommandText ?? "";
        _commandId = b.CommandId ?? "";
        _amountText = b.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _cooldownText = NumberInput.Format(b.CooldownSeconds);
        _userCooldownText = NumberInput.Format(b.UserCooldownSeconds);
        // Loaded rules count as confirmed, so a stored Gift rule with an empty gift reads as "any
        // gift".
        _giftConfirmed = true;
    }

    public string Id { get; }

    public string Name
    {
        get => _name;
        set { if (Set(ref _name, value ?? "")) Raise(nameof(DisplayName)); }
    }

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Localization.T("game_mapping_untitled") : Name;

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public TriggerKind Trigger
    {
        get => _trigger;
        set
        {
            if (_trigger == value) return;
            // The confirmed flag is cleared before RaiseAll so that NeedsGiftChoice and
            // GiftSummary are already current when notified. Switching away from Gift leaves the
            // flag as it is.
            if (value == TriggerKind.Gift && GiftId.Length == 0 && GiftName.Length == 0)
                _giftConfirmed = false;
            Set(ref _trigger, value);
            RaiseAll();
        }
    }

    public string ThresholdText
    {
        get => _thresholdText;
        set { if (Set(ref _thresholdText, value ?? "")) Raise(nameof(ConditionLabel)); }
    }

    public string GiftId
    {
        get => _giftId;
        set
        {
            // Returning early when nothing changed skips the three dependent notifications.
            if (!Set(ref _giftId, value ?? "")) return;
            Raise(nameof(ConditionLabel));
            Raise(nameof(GiftSummary));
            Raise(nameof(HasSpecificGift));
        }
    }

    public string GiftName
    {
        get => _giftName;
        set
        {
            if (!Set(ref _giftName, value ?? "")) return;
            Raise(nameof(ConditionLabel));
            Raise(nameof(GiftSummary));
            Raise(nameof(HasSpecificGift));
        }
    }

    public string CommandText
    {
        get => _commandText;
        set { if (Set(ref _commandText, value ?? "")) Raise(nameof(ConditionLabel)); }
    }

    public CommandMatch Match
    {
        get => _match;
        set => Set(ref _match, value);
    }

    public string CooldownText
    {
        get => _cooldownText;
        set => Set(ref _cooldownText, value ?? "");
    }

    public string UserCooldownText
    {
        get => _userCooldownText;
        set => Set(ref _userCooldownText, value ?? "");
    }

    public bool IsGiftChoiceConfirmed
    {
        get => _giftConfirmed;
        set { if (Set(ref _giftConfirmed, value)) { Raise(nameof(GiftSummary)); Raise(nameof(NeedsGiftChoice)); } }
    }

    public bool NeedsGiftChoice => ShowGift && !_giftConfirmed;
    /// <summary>
    /// Both values are trimmed, so a whitespace-only id or name counts as no specific gift.
    /// </summary>
    public bool HasSpecificGift => GiftId.Trim().Length > 0 || GiftName.Trim().Length > 0;
    public string GiftSummary
    {
        get
        {
            if (!_giftConfirmed) return Localization.T("picker_none_yet");
            if (!HasSpecificGift) return Localization.T("events_any_gift");
            // The name wins when present; with GiftId " 42 " and an empty name the summary is
            // "#42".
            return GiftName.Trim().Length > 0 ? GiftName.Trim() : "#" + GiftId.Trim();
        }
    }

    public string CommandId
    {
        get => _commandId;
        set
        {
            if (!Set(ref _commandId, value ?? "")) return;
            // A capability whose Minimum equals Maximum forces the amount; with min = max = 1,
            // AmountText becomes "1". If no capability matches, AmountText keeps its text.
            var cap = Capability;
            if (cap != null && cap.Minimum == cap.Maximum)
                AmountText = cap.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Raise(nameof(Capability));
            Raise(nameof(IsAmountEditable));
            Raise(nameof(AmountHint));
            Raise(nameof(CommandLabel));
            Raise(nameof(ResultLabel));
            Raise(nameof(AmountText));
        }
    }

    public string AmountText
    {
        get => _amountText;
        set { if (Set(ref _amountText, value ?? "")) Raise(nameof(ResultLabel)); }
    }

    /// <summary>
    /// Returns null when CommandId matches no capability, which the CommandId check reports as an
    /// error.
    /// </summary>
    public GameCapability? Capability => _capabilities.FirstOrDefault(c => c.Id == CommandId);
    /// <summary>
    /// Editable only when the range holds more than one value.
    /// </summary>
    public bool IsAmountEditable => Capability is { } cap && cap.Maximum > cap.Minimum;

    public string AmountHint => Capability is { } cap
        ? (cap.Minimum == cap.Maximum
            ? Localization.T("game_amount_fixed")
            : Localization.F("game_amount_range", cap.Minimum, cap.Maximum))
        : "";

    public bool ShowGift => Trigger == TriggerKind.Gift;
    public bool ShowThreshold => Trigger is TriggerKind.Like or TriggerKind.Coins;
    public bool ShowCommand => Trigger == TriggerKind.Chat;
    /// <summary>
    /// Any trigger other than Coin gets the likes label.
    /// </summary>
    public string ThresholdLabel => Trigger == TriggerKind.Coins ? Localization.T("events_every_coins") : Localization.T("events_every_likes");
    /// <summary>
    /// The key is built from the enum name, for example "trigger_Gift".
    /// </summary>
    public string TriggerLabel => Localization.T("trigger_" + Trigger);
    public string CommandLabel => Capability is { } cap ? Localization.T(cap.LabelKey) : Localization.T("game_command_unsupported");
    /// <summary>
    /// The amount is appended only when it can vary, giving "Label × 3" for AmountText "3".
    /// </summary>
    public string ResultLabel => Capability is { } cap && cap.Maximum > cap.Minimum
        ? CommandLabel + " × " + AmountText
        : CommandLabel;

    /// <summary>
    /// Keyword has no case of its own and falls through to the custom icon.
    /// </summary>
    public string Icon => Trigger switch
    {
        TriggerKind.Gift => "Icon.Gift",
        TriggerKind.Like => "Icon.Heart",
        TriggerKind.Coins => "Icon.Coins",
        TriggerKind.Follow => "Icon.UserPlus",
        TriggerKind.Chat => "Icon.Chat",
        TriggerKind.Subscription => "Icon.Sparkle",
        TriggerKind.Custom => "Icon.Link",
        _ => "Icon.Custom"
    };

    /// <summary>
    /// For Gift: name and id gives "Name · #Id", id only gives "#Id", name only gives the name, and
    /// neither gives "any gift". These values are tested with IsNullOrWhiteSpace but shown
    /// untrimmed.
    /// </summary>
    public string ConditionLabel => Trigger switch
    {
        TriggerKind.Gift => !string.IsNullOrWhiteSpace(GiftName) && !string.IsNullOrWhiteSpace(GiftId)
            ? GiftName + " · #" + GiftId
            : (!string.IsNullOrWhiteSpace(GiftId) ? "#" + GiftId : (string.IsNullOrWhiteSpace(GiftName) ? Localization.T("events_any_gift") : GiftName)),
        TriggerKind.Like or TriggerKind.Coins => Localization.F("events_every_n", ThresholdText),
        TriggerKind.Chat => string.IsNullOrWhiteSpace(CommandText) ? Localization.T("events_any_message") : CommandText,
        _ => Localization.T("events_condition_none")
    };

    /// <summary>
    /// Re-raises every property so localized labels re-read their text after a language change.
    /// </summary>
    public void RefreshLocalized() => RaiseAll();

    /// <summary>
    /// Returns no rule-level error; every message comes from the per-field indexer.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// The fields ToModel checks, in the order their messages are appended.
    /// </summary>
    private static readonly string[] ValidatedFields =
    {
        nameof(Name), nameof(ThresholdText), nameof(CommandId), nameof(AmountText),
        nameof(CommandText), nameof(GiftId), nameof(GiftName), nameof(CooldownText),
        nameof(UserCooldownText)
    };

    /// <summary>
    /// Unlisted fields map to "field_" plus the property name, for example "field_ThresholdText".
    /// </summary>
    private static string FieldLabelKey(string field) => field switch
    {
        nameof(AmountText) => "game_amount",
        nameof(CommandId) => "game_command",
        nameof(CooldownText) => "plain_repeat_gap",
        nameof(UserCooldownText) => "plain_repeat_gap_user",
        _ => "field_" + field
    };

    /// <summary>
    /// Returns an empty string when a field is valid or the name is unknown. The threshold and gift
    /// checks apply only while those inputs are visible for the current Trigger.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            switch (columnName)
            {
                case nameof(Name):
                    if (Name.Length > 200) return Localization.F("err_too_long", 200);
                    break;
                case nameof(ThresholdText):
                    if (ShowThreshold && !NumberInput.TryLong(ThresholdText, 1, 1000000000000, out _))
                        return NumberInput.IntegerError(1, 1000000000000);
                    break;
                case nameof(CommandId):
                    // Applies under every trigger, so a rule cannot be saved without a known
                    // command.
                    if (Capability == null) return Localization.T("game_err_command");
                    break;
                case nameof(AmountText):
                    // Skipped when no capability matches, because the CommandId check already
                    // reports that case.
                    if (Capability is { } cap && !NumberInput.TryInt(AmountText, cap.Minimum, cap.Maximum, out _))
                        return NumberInput.IntegerError(cap.Minimum, cap.Maximum);
                    break;
                case nameof(CommandText):
                    // Text is required only for ChatCommand; an empty Keyword text matches any
                    // message, as ConditionLabel shows.
                    if (Trigger == TriggerKind.Chat && string.IsNullOrWhiteSpace(CommandText))
                        return Localization.T("err_command_required");
                    if (CommandText.Length > 200) return Localization.F("err_too_long", 200);
                    break;
                case nameof(GiftId):
                    // Length is measured after trimming, but control characters are checked in the
                    // untrimmed text.
                    if (ShowGift && (GiftId.Trim().Length > 100 || GiftId.Any(char.IsControl)))
                        return Localization.T("err_gift_id");
                    break;
                case nameof(GiftName):
                    if (ShowGift && GiftName.Trim().Length > 200)
                        return Localization.F("err_too_long", 200);
                    break;
                case nameof(CooldownText):
                    // Cooldowns are seconds within 0 to 86400 inclusive, as passed to TryDouble.
                    if (!NumberInput.TryDouble(CooldownText, 0, 86400, out _))
                        return NumberInput.RangeError(0, 86400);
                    break;
                case nameof(UserCooldownText):
                    if (!NumberInput.TryDouble(UserCooldownText, 0, 86400, out _))
                        return NumberInput.RangeError(0, 86400);
                    break;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// The list may already hold messages from other rules. Comparing against the starting count
    /// means only this rule's own messages cause a null result.
    /// </summary>
    public GameEventBinding? ToModel(List<string> errors)
    {
        var preExisting = errors.Count;
        foreach (var field in ValidatedFields)
        {
            var message = this[field];
            if (message.Length > 0)
                errors.Add(DisplayName + " · " + Localization.T(FieldLabelKey(field)) + " — " + message);
        }

        if (errors.Count != preExisting) return null;

        // Validation has already passed, so the Try results are ignored. The threshold stays 1
        // when the trigger has no threshold input.
        long threshold = 1;
        if (ShowThreshold) NumberInput.TryLong(ThresholdText, 1, 1000000000000, out threshold);
        // Non-null here because a missing capability would have added a CommandId error and
        // returned above.
        var cap = Capability!;
        NumberInput.TryInt(AmountText, cap.Minimum, cap.Maximum, out var amount);
        NumberInput.TryDouble(CooldownText, 0, 86400, out var cooldown);
        NumberInput.TryDouble(UserCooldownText, 0, 86400, out var userCooldown);
        // Gift and command fields that do not belong to the trigger are stored empty, while Match
        // is kept for every trigger.
        return new GameEventBinding
        {
            Id = Id,
            Name = Name.Trim(),
            Enabled = Enabled,
            Trigger = Trigger,
            Threshold = threshold,
            GiftId = ShowGift ? GiftId.Trim() : "",
            GiftName = ShowGift ? GiftName.Trim() : "",
            CommandText = ShowCommand ? CommandText.Trim() : "",
            Match = Match,
            CommandId = CommandId,
            Amount = amount,
            CooldownSeconds = cooldown,
            UserCooldownSeconds = userCooldown
        };
    }

    public GameBindingVm Clone(bool newId, string? name = null)
    {
        // The binding passes no threshold, amount or cooldown values, so the constructor fills
        // those text fields from the binding's numeric defaults. The initializer below then
        // overwrites them with the source text.
        return new GameBindingVm(new GameEventBinding
        {
            Id = newId ? System.Guid.NewGuid().ToString("N") : Id,
            Name = name ?? Name,
            Enabled = Enabled,
            Trigger = Trigger,
            GiftId = GiftId,
            GiftName = GiftName,
            CommandText = CommandText,
            Match = Match,
            CommandId = CommandId
        }, _capabilities)
        {
            // Copying the text rather than parsed numbers keeps invalid input as typed. The
            // confirmed flag is copied last because the constructor always sets it to true.
            ThresholdText = ThresholdText,
            AmountText = AmountText,
            CooldownText = CooldownText,
            UserCooldownText = UserCooldownText,
            IsGiftChoiceConfirmed = IsGiftChoiceConfirmed
        };
    }
}
