/*
 * Checks chat text against commands and checks a whole studio configuration before it is used.
 * CommandMatcher puts the message and the command through the same Unicode compatibility
 * normalization and trimming, then compares them case-insensitively in one of three modes.
 * ConfigurationValidator checks the actions and their steps, then the rules, then the global
 * settings. It throws an ArgumentException at the first limit that is broken, so one call reports
 * only one problem.
 */
using System.Text;

namespace SOLLERIA.Core;
internal static class CommandMatcher
{
    /// <summary>
    /// NFKC folds compatibility forms, so full-width letters compare equal to their ASCII
    /// counterparts. Text that Normalize rejects as invalid Unicode is still trimmed and used
    /// without normalization, so the match does not fail on it.
    /// </summary>
    public static string Normalize(string text) { if (string.IsNullOrEmpty(text)) return string.Empty; try { return text.Normalize(NormalizationForm.FormKC).Trim(); } catch (ArgumentException) { return text.Trim(); } }
    /// <summary>
    /// An empty command or message never matches. Prefix needs the command to end at a whitespace
    /// boundary: the command "!play" matches "!play song" and "!play", but not "!playlist". Unknown
    /// modes return false.
    /// </summary>
    public static bool IsMatch(string message, string command, CommandMatch mode) { var m = Normalize(message); var c = Normalize(command); if (c.Length == 0 || m.Length == 0) return false; return mode switch { CommandMatch.Exact => string.Equals(m, c, StringComparison.OrdinalIgnoreCase), CommandMatch.Prefix => m.StartsWith(c, StringComparison.OrdinalIgnoreCase) && (m.Length == c.Length || char.IsWhiteSpace(m[c.Length])), CommandMatch.Contains => m.Contains(c, StringComparison.OrdinalIgnoreCase), _ => false }; }
}

internal static class ConfigurationValidator
{
    private const int MaxActions = 500;
    private const int MaxRules = 1000;
    private const int MaxSteps = 50;
    /// <summary>
    /// One day, or 86,400 seconds, is the limit for every action and rule cooldown.
    /// </summary>
    private const double MaxCooldownSeconds = 24 * 60 * 60;
    private static readonly string[] Languages = ["th", "en", "zh-Hans", "vi"];
    private static readonly string[] Themes = ["light", "dark"];
    private static readonly string[] HttpMethods = ["GET", "POST", "PUT", "PATCH", "DELETE"];
    public static void Validate(StudioConfiguration configuration)
    {
        if (configuration.Actions.Count > MaxActions) Fail("Too many actions.");
        if (configuration.Rules.Count > MaxRules) Fail("Too many rules.");
        // Ordinal comparison keeps ids case-sensitive, so "a" and "A" count as two different ids.
        var actionIDs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in configuration.Actions)
        {
            RequireId(a.Id, "Action id"); if (!actionIDs.Add(a.Id)) Fail("Duplicate action id.");
            MaxLen(a.Name, 200, "Action name"); Cooldown(a.GlobalCooldownSeconds, "Action global cooldown"); Cooldown(a.UserCooldownSeconds, "Action user cooldown");
            if (a.PointsCost is < 0 or > 1_000_000_000) Fail("Action points cost is out of range.");
            if (a.Steps.Count > MaxSteps) Fail("Too many steps in action.");
            foreach (var step in a.Steps) ValidateStep(step);
        }
        var ruleIDs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in configuration.Rules)
        {
            RequireId(r.Id, "Rule id"); if (!ruleIDs.Add(r.Id)) Fail("Duplicate rule id.");
            MaxLen(r.Name, 200, "Rule name"); if (!Enum.IsDefined(r.Trigger)) Fail("Unknown rule trigger."); if (!Enum.IsDefined(r.Match)) Fail("Unknown command match mode.");
            // A null list fails before the loop reads it, because Fail always throws. Each listed
            // reference must be non-blank and at most 128 characters long.
            MaxLen(r.ActionId, 128, "Rule action id"); if (r.ActionIds == null || r.ActionIds.Count > 20) Fail("An event supports at most20 actions."); foreach (var id in r.ActionIds) { if (string.IsNullOrWhiteSpace(id)) Fail("Empty action reference."); MaxLen(id, 128, "Rule action id"); }
            MaxLen(r.GiftId, 128, "Gift id"); MaxLen(r.GiftName, 128, "Rule gift name"); MaxLen(r.CommandText, 200, "Rule command text"); if (r.Threshold is < 1 or > 1_000_000_000_000) Fail("Rule threshold is out of range.");
            Cooldown(r.CooldownSeconds, "Rule cooldown"); Cooldown(r.UserCooldownSeconds, "Rule user cooldown");
        }
        var s = configuration.Settings;
        // Ordinal lookup rejects case variants such as "EN" or "Dark".
        if (!Languages.Contains(s.Language, StringComparer.Ordinal)) Fail("Unsupported language.");
        if (!Themes.Contains(s.Theme, StringComparer.Ordinal)) Fail("Unsupported theme.");
        // Both the main port and the RCON port must be in 1..65535, and either one out of range
        // fails with the same message.
        if (s.Port is < 1 or > 65535 || s.RconPort is < 1 or > 65535) Fail("Port is out of range.");
        if (s.LikeGoal is < 0 or > 1_000_000_000_000) Fail("Like goal is out of range.");
        MaxLen(s.ObsUrl, 2048, "OBS URL"); MaxLen(s.RconHost, 255, "RCON host"); MaxLen(s.ObsPassword, 1024, "OBS password"); MaxLen(s.RconPassword, 1024, "RCON password");
        if (!s.ChatSpeech.IsValid()) Fail("Chat speech settings are invalid.");
    }
    private static void ValidateStep(ActionStep s)
    {
        MaxLen(s.Id, 128, "Step id"); if (!Enum.IsDefined(s.Kind)) Fail("Unknown step kind."); if (!Enum.IsDefined(s.Scope)) Fail("Unknown destination scope."); MaxLen(s.Text, 2000, "Step text"); MaxLen(s.Url, 2048, "Step URL"); MaxLen(s.BodyJson, 65536, "Step body"); MaxLen(s.Keys, 64, "Step keys"); MaxLen(s.TargetProcess, 260, "Step target process");
        MaxLen(s.GameId, 100, "Game id"); MaxLen(s.GameCommand, 100, "Game command");
        // Game commands get a tighter Amount range of 1..100 on top of the general 0..1,000,000
        // check below. An Amount of 0 passes the general check but fails here.
        if (s.Kind == ActionKind.GameCommand && (string.IsNullOrWhiteSpace(s.GameId) || string.IsNullOrWhiteSpace(s.GameCommand) || s.Amount is < 1 or > 100)) Fail("Invalid game command.");
        MaxLen(s.MediaPath, 1024, "Step media path"); MaxLen(s.SceneName, 256, "Step scene name"); MaxLen(s.SourceName, 256, "Step source name"); MaxLen(s.MinecraftCommand, 1000, "Step Minecraft command");
        // The method is upper-cased before the lookup, so "post" is accepted as POST.
        if (s.Kind == ActionKind.Webhook && !HttpMethods.Contains(s.HttpMethod.ToUpperInvariant(), StringComparer.Ordinal)) Fail("Unsupported HTTP method."); if (s.HoldMilliseconds is < 0 or > 10000) Fail("Hold duration is out of range.");
        // IsFinite runs first because the range patterns alone let NaN through, since every
        // comparison with NaN is false. The Screen range of 1..5 applies to every step kind.
        if (!double.IsFinite(s.Volume) || s.Volume is < 0 or > 1) Fail("Volume is out of range."); if (!double.IsFinite(s.DurationSeconds) || s.DurationSeconds is < 0 or > 3600) Fail("Duration is out of range."); if (s.Screen is < 1 or > 5) Fail("Screen must be between 1 and 5."); if (s.Amount is < 0 or > 1_000_000) Fail("Amount is out of range.");
    }
    private static void RequireId(string value, string what) { if (string.IsNullOrWhiteSpace(value)) Fail(what + " is required."); MaxLen(value, 128, what); }
    private static void MaxLen(string value, int max, string what) { if (value.Length > max) Fail(what + " is too long."); }
    private static void Cooldown(double value, string what) { if (!double.IsFinite(value) || value is < 0 or > MaxCooldownSeconds) Fail(what + " is out of range."); }
    /// <summary>
    /// Every check ends here, so validation stops at the first failure.
    /// </summary>
    private static void Fail(string message) => throw new ArgumentException(message);
}
