/*
 * Holds the data shapes of the studio: a session checkpoint record, the math that places media on
 * a stage, and mutable step, action, rule, event and settings classes. MediaPlacement clamps scale
 * and position percentages and fits media into the stage without changing its aspect ratio. Each
 * mutable class has a Clone that copies field by field and turns null strings into empty ones.
 * ActionDefinition.Clone clones its steps one by one, and EventRule.GetActionIds decides which
 * action ids a rule fires.
 */
using System.Text.Json.Serialization;

namespace SOLLERIA.Core;

/// <summary>
/// Snapshot of one live session for later resuming, with counters, seen entries, viewers, leftover
/// amounts, cooldown times, overlay and countdown state, and the pause flag.
/// </summary>
public sealed record LiveSessionCheckpoint(
    string ProjectId,
    string SessionId,
    DateTimeOffset SavedAt,
    long Likes,
    long Coins,
    long Gifts,
    long Follows,
    string LatestGift,
    string LatestUser,
    string[] Seen,
    List<SavedViewer> Viewers,
    Dictionary<string, long> Remainders,
    Dictionary<string, DateTimeOffset> Cooldowns,
    SavedOverlays Overlays,
    SavedCountdown Countdown,
    bool Paused)
{
    /// <summary>
    /// Counters alone do not count as activity: Likes of 500 with an empty Seen and a stopped
    /// countdown gives false.
    /// </summary>
    public bool HasActivity => Seen.Length > 0 || Countdown.State != CountdownState.Idle;

    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless an object
    /// initializer sets it.
    /// </summary>
    public byte[]? LeaderPortrait { get; init; }

    public byte[]? LatestPortrait { get; init; }
}

/// <summary>
/// A box in stage units; Fit returns the all-zero default when it cannot fit.
/// </summary>
public readonly record struct MediaRect(double X, double Y, double Width, double Height);

public static class MediaPlacement
{
    /// <summary>
    /// Scale is a percent of the stage, from 10 to 100; positions are percents from 0 to 100, where
    /// 50 centres the media.
    /// </summary>
    public const double MinScalePercent = 10;
    public const double MaxScalePercent = 100;
    public const double DefaultScalePercent = 100;
    public const double MinPosition = 0;
    public const double MaxPosition = 100;
    public const double DefaultPosition = 50;

    /// <summary>
    /// NaN or infinity gives the default of 100; other values are clamped, so 5 becomes 10 and 150
    /// becomes 100.
    /// </summary>
    public static double NormalizeScale(double value)
    {
        return double.IsFinite(value)
            ? Math.Clamp(value, MinScalePercent, MaxScalePercent)
            : DefaultScalePercent;
    }

    /// <summary>
    /// NaN or infinity gives the centre value of 50; other values are clamped to the range 0 to
    /// 100.
    /// </summary>
    public static double NormalizePosition(double value)
    {
        return double.IsFinite(value)
            ? Math.Clamp(value, MinPosition, MaxPosition)
            : DefaultPosition;
    }

    /// <summary>
    /// The scaled stage forms a box, the media is fitted inside that box, and one position fraction
    /// places both the box in the stage and the media in the box. For example, a 1920x1080 stage,
    /// 1000x1000 media, scale 50 and position 50/50 give the rect 690, 270, 540, 540.
    /// </summary>
    public static MediaRect Fit(
        double stageWidth,
        double stageHeight,
        double naturalWidth,
        double naturalHeight,
        double scalePercent,
        double positionX,
        double positionY)
    {
        // Any zero or negative size returns the all-zero rect, which also avoids dividing by zero
        // below.
        if (stageWidth <= 0 || stageHeight <= 0 || naturalWidth <= 0 || naturalHeight <= 0)
        {
            return default;
        }

        // Turns the percent into a fraction, so 10 to 100 becomes 0.1 to 1.
        var scale = NormalizeScale(scalePercent) / 100;
        var x = NormalizePosition(positionX) / MaxPosition;
        var y = NormalizePosition(positionY) / MaxPosition;
        var maxWidth = stageWidth * scale;
        var maxHeight = stageHeight * scale;
        // The smaller ratio keeps the aspect ratio inside the box. It can be above 1, so small
        // media is enlarged.
        var factor = Math.Min(maxWidth / naturalWidth, maxHeight / naturalHeight);
        var width = naturalWidth * factor;
        var height = naturalHeight * factor;

        // The two terms add up to (stage - media) * fraction, so a fraction of 0 puts the media
        // flush left or top and 1 puts it flush right or bottom.
        return new MediaRect(
            X: (stageWidth - maxWidth) * x + (maxWidth - width) * x,
            Y: (stageHeight - maxHeight) * y + (maxHeight - height) * y,
            Width: width,
            Height: height);
    }
}

/// <summary>
/// One step of an action. The fields for every kind of step sit side by side, each with its own
/// default.
/// </summary>
public sealed class ActionStep
{
    /// <summary>
    /// A new GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ActionKind Kind { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string HttpMethod { get; set; } = "POST";
    public string BodyJson { get; set; } = "{}";
    public DestinationScope Scope { get; set; }
    public string Keys { get; set; } = "SPACE";
    public int HoldMilliseconds { get; set; } = 100;
    public string TargetProcess { get; set; } = "";
    public string GameId { get; set; } = string.Empty;
    public string GameCommand { get; set; } = string.Empty;
    public string MediaPath { get; set; } = string.Empty;
    public double Volume { get; set; } = 0.8;
    public int AudioStartMs { get; set; }
    public int AudioEndMs { get; set; }
    public double DurationSeconds { get; set; } = 5;
    public bool UseNaturalVideoDuration { get; set; }
    /// <summary>
    /// Stored as set, without clamping. The MediaPlacement methods clamp the value when it is
    /// passed to them.
    /// </summary>
    public double MediaScalePercent { get; set; } = MediaPlacement.DefaultScalePercent;
    public double MediaPositionX { get; set; } = MediaPlacement.DefaultPosition;
    public double MediaPositionY { get; set; } = MediaPlacement.DefaultPosition;
    public int Screen { get; set; } = 1;
    public string SceneName { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string MinecraftCommand { get; set; } = string.Empty;
    public int Amount { get; set; } = 1;

    /// <summary>
    /// A null string becomes empty, not its default, so a null HttpMethod becomes "" rather than
    /// "POST".
    /// </summary>
    internal ActionStep Clone() => new()
    {
        Id = Id ?? string.Empty,
        Kind = Kind,
        Text = Text ?? string.Empty,
        Url = Url ?? string.Empty,
        HttpMethod = HttpMethod ?? string.Empty,
        BodyJson = BodyJson ?? string.Empty,
        Scope = Scope,
        Keys = Keys ?? string.Empty,
        HoldMilliseconds = HoldMilliseconds,
        TargetProcess = TargetProcess ?? string.Empty,
        GameId = GameId ?? string.Empty,
        GameCommand = GameCommand ?? string.Empty,
        MediaPath = MediaPath ?? string.Empty,
        Volume = Volume,
        AudioStartMs = AudioStartMs,
        AudioEndMs = AudioEndMs,
        DurationSeconds = DurationSeconds,
        UseNaturalVideoDuration = UseNaturalVideoDuration,
        MediaScalePercent = MediaScalePercent,
        MediaPositionX = MediaPositionX,
        MediaPositionY = MediaPositionY,
        Screen = Screen,
        SceneName = SceneName ?? string.Empty,
        SourceName = SourceName ?? string.Empty,
        MinecraftCommand = MinecraftCommand ?? string.Empty,
        Amount = Amount
    };
}

/// <summary>
/// A named action made of ordered steps, with global and per-user cooldowns and a points cost.
/// </summary>
public sealed class ActionDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public List<ActionStep> Steps { get; set; } = [];
    public double GlobalCooldownSeconds { get; set; }
    public double UserCooldownSeconds { get; set; }
    public bool RepeatWithCombo { get; set; }
    public bool SkipOnNext { get; set; }
    public int PointsCost { get; set; }

    /// <summary>
    /// A null Steps list becomes an empty list. A single null step throws ArgumentException, so no
    /// partial copy is returned.
    /// </summary>
    internal ActionDefinition Clone() => new()
    {
        Id = Id ?? string.Empty,
        Name = Name ?? string.Empty,
        Enabled = Enabled,
        Steps = (Steps ?? []).Select(s => s?.Clone() ?? throw new ArgumentException("Action step must not be null.")).ToList(),
        GlobalCooldownSeconds = GlobalCooldownSeconds,
        UserCooldownSeconds = UserCooldownSeconds,
        RepeatWithCombo = RepeatWithCombo,
        SkipOnNext = SkipOnNext,
        PointsCost = PointsCost
    };
}

/// <summary>
/// Links a trigger to one or more actions, with gift or command filters, a threshold and cooldowns.
/// </summary>
public sealed class EventRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public TriggerKind Trigger { get; set; }
    public string ActionId { get; set; } = string.Empty;
    public List<string> ActionIds { get; set; } = [];
    /// <summary>
    /// A non-empty ActionIds list wins and ActionId is ignored. Duplicates are removed by ordinal
    /// comparison in the order they first appear, so ["a","b","a"] gives ["a","b"]. Otherwise the
    /// result is ActionId alone, or an empty array when ActionId is empty.
    /// </summary>
    public IReadOnlyList<string> GetActionIds()
    {
        if (ActionIds is { Count: > 0 })
        {
            return ActionIds.Distinct(StringComparer.Ordinal).ToArray();
        }

        return string.IsNullOrEmpty(ActionId)
            ? Array.Empty<string>()
            : [ActionId];
    }
    public string GiftName { get; set; } = string.Empty;
    public string GiftId { get; set; } = string.Empty;
    public string CommandText { get; set; } = string.Empty;
    public CommandMatch Match { get; set; }
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public long Threshold { get; set; } = 1;
    public double CooldownSeconds { get; set; }
    public double UserCooldownSeconds { get; set; }

    /// <summary>
    /// A null ActionIds list becomes empty, and null entries in it become empty strings that are
    /// kept.
    /// </summary>
    internal EventRule Clone() => new()
    {
        Id = Id ?? string.Empty,
        Name = Name ?? string.Empty,
        Enabled = Enabled,
        Trigger = Trigger,
        ActionId = ActionId ?? string.Empty,
        ActionIds = ActionIds?.Select(id => id ?? string.Empty).ToList() ?? [],
        GiftName = GiftName ?? string.Empty,
        GiftId = GiftId ?? string.Empty,
        CommandText = CommandText ?? string.Empty,
        Match = Match,
        Threshold = Threshold,
        CooldownSeconds = CooldownSeconds,
        UserCooldownSeconds = UserCooldownSeconds
    };
}

/// <summary>
/// One viewer event, such as a gift, like, follow or chat message, either received live or
/// simulated.
/// </summary>
public sealed class LiveEvent
{
    public string Id { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public TriggerKind Kind { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    /// <summary>
    /// Left out of JSON serialization. Clone does not copy it either, so a clone has it empty.
    /// </summary>
    [JsonIgnore]
    public string ReceivedGiftImage { get; set; } = string.Empty;
    public bool IsFollower { get; set; }
    public int FanClubLevel { get; set; }
    public bool IsSuperfan { get; set; }
    public bool IsModerator { get; set; }
    public bool IsAdmin { get; set; }
    public string GiftName { get; set; } = string.Empty;
    public string GiftId { get; set; } = string.Empty;
    public long Count { get; set; } = 1;
    public long CoinsPerGift { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a real event must set it to false.
    /// </summary>
    public bool IsSimulation { get; set; } = true;

    internal LiveEvent Clone() => new()
    {
        Id = Id ?? string.Empty,
        SessionId = SessionId ?? string.Empty,
        Kind = Kind,
        UserId = UserId ?? string.Empty,
        UserName = UserName ?? string.Empty,
        AvatarUrl = AvatarReference.SafeOrEmpty(AvatarUrl),
        Handle = Handle ?? string.Empty,
        IsFollower = IsFollower,
        FanClubLevel = FanClubLevel,
        IsSuperfan = IsSuperfan,
        IsModerator = IsModerator,
        IsAdmin = IsAdmin,
        GiftName = GiftName ?? string.Empty,
        GiftId = GiftId ?? string.Empty,
        Count = Count,
        CoinsPerGift = CoinsPerGift,
        Message = Message ?? string.Empty,
        IsSimulation = IsSimulation
    };
}

/// <summary>
/// App settings: language, theme, port, like goal, and connection details for broadcast software
/// and a game server console.
/// </summary>
public sealed class StudioSettings
{
    public string Language { get; set; } = "th";
    public string Theme { get; set; } = "light";
    public int Port { get; set; } = 47865;
    public long LikeGoal { get; set; } = 1000;
    public string ObsUrl { get; set; } = "ws://127.0.0.1:4455";
    public string ObsPassword { get; set; } = string.Empty;
    public string RconHost { get; set; } = "127.0.0.1";
    public int RconPort { get; set; } = 25575;
    public string RconPassword { get; set; } = string.Empty;
    /// <summary>
    /// The setter swaps null for fresh defaults, so the property never returns null. Clone relies
    /// on this when it calls Copy.
    /// </summary>
    private ChatSpeechSettings _chatSpeech = new();

    public ChatSpeechSettings ChatSpeech
    {
        get => _chatSpeech;
        set => _chatSpeech = value ?? new ChatSpeechSettings();
    }

    /// <summary>
    /// Null strings become empty, and the chat speech settings get their own copy through Copy
    /// instead of being shared.
    /// </summary>
    internal StudioSettings Clone() => new()
    {
        Language = Language ?? string.Empty,
        Theme = Theme ?? string.Empty,
        Port = Port,
        LikeGoal = LikeGoal,
        ObsUrl = ObsUrl ?? string.Empty,
        ObsPassword = ObsPassword ?? string.Empty,
        RconHost = RconHost ?? string.Empty,
        RconPort = RconPort,
        RconPassword = RconPassword ?? string.Empty,
        ChatSpeech = ChatSpeech.Copy()
    };
}
