/*
 * Turns stored overlay settings into a complete copy where every value is in range.
 * LiveOverlaySettings.Normalized goes through the widget ids in LiveOverlayWidgets.All, gives each
 * missing widget default settings, normalizes each one, and then replaces any theme not offered
 * for that id. Widget normalization clamps numbers, picks strings from allowed lists, checks
 * colours against the schema palette, removes duplicate caption and viewer-colour entries, and
 * keeps only the leader text roles that were set. ChatNameColor and GetLeaderText then read these
 * values when drawing.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace SOLLERIA.Core;

public sealed class LiveOverlaySettings
{
    public Dictionary<string,LiveOverlayWidgetSettings> Widgets{get;set;}=new();

    /// <summary>
    /// Only ids in LiveOverlayWidgets.All reach the result, so stored widgets with other ids are
    /// dropped; a null Widgets dictionary gives all-default widgets.
    /// </summary>
    public LiveOverlaySettings Normalized(){
        var widgets=new Dictionary<string,LiveOverlayWidgetSettings>(StringComparer.Ordinal);
        foreach(var id in LiveOverlayWidgets.All){
            LiveOverlayWidgetSettings? settings=null;
            // The lookup uses whatever comparer the stored dictionary carries; when Widgets is
            // null or the id is absent, settings stays null and defaults are used.
            Widgets?.TryGetValue(id,out settings);
            var normalized=(settings??new()).Normalized();
            // The theme has already passed the global KnownThemes check, so this second check is
            // per widget: a theme known overall but not offered for "top-gifter" becomes
            // "emerald", and on any other widget it becomes "pearl".
            if(!LiveOverlaySchema.ThemesFor(id).Contains(normalized.Theme,StringComparer.Ordinal))normalized.Theme=id=="top-gifter"?"emerald":"pearl";
            widgets[id]=normalized;
        }
        return new(){Widgets=widgets};
    }
}

public sealed record LiveOverlayLeaderTextStyle(string Font,int SizePercent,string Color,int OutlineWidth,string OutlineColor){
    /// <summary>
    /// Each part falls back on its own: an unknown font or a colour that NormalizeColor rejects
    /// takes the fallback's value, so SizePercent 200 becomes 160 and OutlineWidth -1 becomes 0;
    /// colours here need not be in LiveOverlaySchema.Colors.
    /// </summary>
    internal LiveOverlayLeaderTextStyle Normalized(LiveOverlayLeaderTextStyle fallback)=>new(LiveOverlaySchema.Fonts.Contains(Font,StringComparer.Ordinal)?Font:fallback.Font,Math.Clamp(SizePercent,LiveOverlaySchema.MinTextSizePercent,LiveOverlaySchema.MaxTextSizePercent),CountdownPreferences.NormalizeColor(Color)??fallback.Color,Math.Clamp(OutlineWidth,0,LiveOverlaySchema.MaxStrokeWidth),CountdownPreferences.NormalizeColor(OutlineColor)??fallback.OutlineColor);
    /// <summary>
    /// Keys that NormalizeLeaderText keeps from LeaderText; a style under any other key is dropped.
    /// </summary>
    public static readonly string[]Roles=["title","name","coins","badge","initials"];
}

/// <summary>One widget's complete appearance/content.</summary>
public sealed class LiveOverlayWidgetSettings
{
    /// <summary>
    /// Shared by BoardEffect, whose fallback is "none", and by caption effects, whose fallback
    /// "inherit" is not in this list.
    /// </summary>
    public static readonly string[] BoardEffects=["none","stars","shine","turn"];
    public const int MaxChatViewerColors=64;
    public string Theme{get;set;}="pearl";
    public string Title{get;set;}=string.Empty;
    public string TitleFont{get;set;}="rounded";
    public string NameFont{get;set;}="sans";
    public int TitleSizePercent{get;set;}=100;
    public int NameSizePercent{get;set;}=100;
    public string TitleColor{get;set;}="#FFFFFF";
    public string NameColor{get;set;}="#FFFFFF";
    public string AccentColor{get;set;}="#FF729E";
    public string PanelColor{get;set;}="#263155";
    public string StrokeColor{get;set;}="#14182B";
    public bool StrokeEnabled{get;set;}=true;
    public int StrokeWidth{get;set;}=LiveOverlaySchema.DefaultStrokeWidth;
    public bool ScoreBesideName{get;set;}
    public int RankNameLength{get;set;}=18;
    public List<JarSizeTier>JarSizeTiers{get;set;}=JarSizing.Defaults();
    public int JarSeparateFromCoins{get;set;}=10;
    /// <summary>
    /// Normalized clears this whenever GroupAllGifts is set, so at most one grouping mode is on.
    /// </summary>
    public bool GroupSmallGifts{get;set;}
    public bool GroupAllGifts{get;set;}
    public bool ChatPortraits{get;set;}=true;
    public Dictionary<string,string>ChatRoleColors{get;set;}=new(StringComparer.Ordinal);
    public List<LiveChatNameColor>ChatViewerColors{get;set;}=[];
    public static IReadOnlyList<string>ChatColorRoles{get;}=["everyone","follower","moderator","superfan"];
    /// <summary>
    /// The order is: a per-viewer entry first, then moderator, superfan and follower, then
    /// everyone; a viewer who is both moderator and follower gets the moderator colour if one is
    /// set.
    /// </summary>
    public string ChatNameColor(LiveOverlayChatItem message){
        // When both the entry and the message have a user id, only an exact id match counts;
        // otherwise the handles are compared ignoring case.
        var viewer=ChatViewerColors.FirstOrDefault(viewer=>viewer.UserId.Length>0&&message.UserId.Length>0?viewer.UserId==message.UserId:string.Equals(viewer.Handle,message.Handle,StringComparison.OrdinalIgnoreCase));
        if(viewer is not null)return viewer.Color;
        if(message.IsModerator&&ChatRoleColors.TryGetValue("moderator",out var moderator))return moderator;
        if(message.IsSuperfan&&ChatRoleColors.TryGetValue("superfan",out var superfan))return superfan;
        if(message.IsFollower&&ChatRoleColors.TryGetValue("follower",out var follower))return follower;
        // Returns null if no "everyone" colour is stored.
        return ChatRoleColors.GetValueOrDefault("everyone")!;
    }
    static Dictionary<string,string>NormalizeChatRoleColors(Dictionary<string,string>?colors){
        var result=new Dictionary<string,string>(StringComparer.Ordinal);
        // Only the four known roles are read; a role whose colour NormalizeColor rejects is left
        // out, and a null dictionary gives an empty result.
        foreach(var role in ChatColorRoles)if(CountdownPreferences.NormalizeColor(colors?.GetValueOrDefault(role))is{}color)result.Add(role,color);
        return result;
    }
    static List<LiveChatNameColor> NormalizeChatViewerColors(List<LiveChatNameColor>?colors){
        List<LiveChatNameColor> result=[];
        HashSet<string>keys=new(StringComparer.Ordinal);
        foreach(var entry in colors??[]){
            // Caps the accepted entries at 64; later entries are ignored.
            if(result.Count==MaxChatViewerColors)break;
            if(entry is null||!ChatSpeechIdentity.TryNormalizeHandle(entry.Handle,out var key))continue;
            // The colour is checked before the handle is recorded, so an entry with a bad colour
            // does not block a later valid entry for the same handle; for duplicates, the first
            // valid entry wins.
            if(CountdownPreferences.NormalizeColor(entry.Color) is not {}color||!keys.Add(key))continue;
            // The stored handle is the normalized key from TryNormalizeHandle, and the user id is
            // cleaned with a limit of 256.
            result.Add(new(key,LiveOverlayText.Clean(entry.UserId,256),color));
        }
        return result;
    }
    public bool LeaderPortrait{get;set;}=true;
    public bool LeaderFrame{get;set;}=true;
    public bool LeaderBadge{get;set;}=true;
    public bool LeaderCoins{get;set;}=true;
    public bool LeaderGlint{get;set;}=true;
    public Dictionary<string,LiveOverlayLeaderTextStyle>LeaderText{get;set;}=new(StringComparer.Ordinal);
    public string BoardLayout{get;set;}=null!;
    /// <summary>
    /// Uses a stored style for the role if there is one; otherwise it builds one from the widget
    /// fields. A null LeaderText is handled.
    /// </summary>
    public LiveOverlayLeaderTextStyle GetLeaderText(string role)=>LeaderText?.GetValueOrDefault(role)??DefaultLeaderText(role);
    /// <summary>
    /// "title" uses the title font, size and colour; "coins" uses the name font and size with the
    /// accent colour; "badge" and "initials" use fixed serif palettes that change with the theme;
    /// "name" and any other role use the name settings.
    /// </summary>
    LiveOverlayLeaderTextStyle DefaultLeaderText(string role){
        // With StrokeEnabled false and StrokeWidth 3, the outline width is 0.
        var stroke=StrokeEnabled?StrokeWidth:0;
        return role switch{
            "title"=>new(TitleFont,TitleSizePercent,TitleColor,stroke,StrokeColor),
            "coins"=>new(NameFont,NameSizePercent,AccentColor,stroke,StrokeColor),
            "badge"=>Theme switch{"cherry"=>new("serif",100,"#FFE3DD",1,"#804052"),"phoenix"=>new("serif",100,"#FFE09B",1,"#501B0E"),_=>new("serif",100,"#F9E4A0",1,"#283629")},
            "initials"=>new("serif",100,Theme=="cherry"?"#FFF3E8":"#FFF5D8",0,StrokeColor),
            _=>new(NameFont,NameSizePercent,NameColor,stroke,StrokeColor)};
    }
    Dictionary<string,LiveOverlayLeaderTextStyle>NormalizeLeaderText(){
        var result=new Dictionary<string,LiveOverlayLeaderTextStyle>(StringComparer.Ordinal);
        // Keeps only roles that were set, each normalized against the default built from this
        // instance's own fields at call time.
        foreach(var role in LiveOverlayLeaderTextStyle.Roles)if(LeaderText?.GetValueOrDefault(role) is {}style)result[role]=style.Normalized(DefaultLeaderText(role));
        return result;
    }
    public int BoardSlots{get;set;}=4;
    public string BoardEffect{get;set;}="none";
    public List<LiveOverlayCaptionItem>CaptionItems{get;set;}=[];
    public int CaptionRotationSeconds{get;set;}=LiveOverlaySchema.DefaultRotationSeconds;
    public string CaptionAnimation{get;set;}="fade";
    public int LatestMinCoins{get;set;} = LiveOverlaySchema.DefaultLatestMinCoins;
    public int LatestSeconds{get;set;}=LiveOverlaySchema.DefaultLatestSeconds;
    public string LatestAnimation{get;set;}="mole";

    /// <summary>
    /// Captions are built first because the BoardLayout fallback depends on how many survive.
    /// </summary>
    public LiveOverlayWidgetSettings Normalized(){
        List<LiveOverlayCaptionItem>captions=[];
        HashSet<string>giftIds=new(StringComparer.Ordinal);
        foreach(var item in CaptionItems??[]){
            // At most 48 caption items are kept.
            if(captions.Count>=LiveOverlaySchema.MaxCaptionItems)break;
            if(item is null)continue;
            var giftId=(item.GiftId??string.Empty).Trim();
            // The trimmed gift id must be 1 to 128 characters with no control characters and not
            // seen before, so " rose " after "rose" is dropped.
            if(giftId.Length is 0 or > LiveOverlaySchema.MaxGiftIdLength || giftId.Any(char.IsControl) || !giftIds.Add(giftId))continue;
            captions.Add(new(){GiftId=giftId,Caption=LiveOverlayText.Clean(item.Caption,LiveOverlaySchema.MaxCaptionLength),Effect=Pick(item.Effect,BoardEffects,"inherit")});
        }
        // StrokeWidth stays at least 1 even when the stroke is off; valid jar tiers are copied
        // into a new list; an unknown BoardLayout becomes "vertical" with no captions and "single"
        // otherwise; "pop" and "fade" are mapped to "ribbon" and "lantern" before the allowed
        // check; LatestSeconds 30 becomes 15.
        var normalized=new LiveOverlayWidgetSettings{
            Theme=Pick(Theme,LiveOverlaySchema.KnownThemes,"pearl"),Title=LiveOverlayText.Clean(Title,LiveOverlaySchema.MaxTitleLength),
            TitleFont=Pick(TitleFont,LiveOverlaySchema.Fonts,"rounded"),NameFont=Pick(NameFont,LiveOverlaySchema.Fonts,"sans"),
            TitleSizePercent=Math.Clamp(TitleSizePercent,LiveOverlaySchema.MinTextSizePercent,LiveOverlaySchema.MaxTextSizePercent),NameSizePercent=Math.Clamp(NameSizePercent,LiveOverlaySchema.MinTextSizePercent,LiveOverlaySchema.MaxTextSizePercent),
            TitleColor=Color(TitleColor,"#FFFFFF"),NameColor=Color(NameColor,"#FFFFFF"),AccentColor=Color(AccentColor,"#FF729E"),
            PanelColor=Color(PanelColor,"#263155"),StrokeColor=Color(StrokeColor,"#14182B"),StrokeEnabled=StrokeEnabled,StrokeWidth=Math.Clamp(StrokeWidth,LiveOverlaySchema.MinStrokeWidth,LiveOverlaySchema.MaxStrokeWidth),
            ScoreBesideName=ScoreBesideName,RankNameLength=Math.Clamp(RankNameLength,LiveOverlaySchema.MinRankNameLength,LiveOverlaySchema.MaxRankNameLength),
            GroupSmallGifts=GroupSmallGifts&&!GroupAllGifts,
            JarSizeTiers=JarSizing.IsValid(JarSizeTiers)?JarSizeTiers.ToList():JarSizing.Defaults(),
            JarSeparateFromCoins=Math.Clamp(JarSeparateFromCoins,1,1000000),
            GroupAllGifts=GroupAllGifts,
            ChatPortraits=ChatPortraits,ChatRoleColors=NormalizeChatRoleColors(ChatRoleColors),
            ChatViewerColors=NormalizeChatViewerColors(ChatViewerColors),
            LeaderPortrait=LeaderPortrait,LeaderFrame=LeaderFrame,
            LeaderBadge=LeaderBadge,LeaderCoins=LeaderCoins,LeaderGlint=LeaderGlint,
            LeaderText=LeaderText,
            BoardLayout=BoardLayout is "single" or "vertical" or "horizontal"?BoardLayout:(captions.Count==0?"vertical":"single"),
            BoardSlots=Math.Clamp(BoardSlots,1,8),BoardEffect=Pick(BoardEffect,BoardEffects,"none"),
            CaptionItems=captions,
            CaptionRotationSeconds=Math.Clamp(CaptionRotationSeconds,LiveOverlaySchema.MinRotationSeconds,LiveOverlaySchema.MaxRotationSeconds),CaptionAnimation=Pick(CaptionAnimation,LiveOverlaySchema.CaptionAnimations,"fade"),
            LatestMinCoins=Math.Clamp(LatestMinCoins,LiveOverlaySchema.MinLatestMinCoins,LiveOverlaySchema.MaxLatestMinCoins),LatestSeconds=Math.Clamp(LatestSeconds,LiveOverlaySchema.MinLatestSeconds,LiveOverlaySchema.MaxLatestSeconds),
            LatestAnimation=LatestAnimation switch{"pop"=>"ribbon","fade"=>"lantern",_=>Pick(LatestAnimation,LiveOverlaySchema.LatestAnimations,"mole")}};
        normalized.LeaderText=normalized.NormalizeLeaderText();
        return normalized;
    }
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Pearl" is not "pearl"; a null value gives the
    /// fallback.
    /// </summary>
    static string Pick(string value,IReadOnlyList<string>allowed,string fallback)=>value is not null&&allowed.Contains(value,StringComparer.Ordinal)?value:fallback;
    static string Color(string value,string fallback){
        var normalized=CountdownPreferences.NormalizeColor(value);
        // The colour must pass NormalizeColor and also be in the LiveOverlaySchema.Colors palette;
        // otherwise the given fallback is used.
        return normalized is not null&&LiveOverlaySchema.Colors.Contains(normalized,StringComparer.Ordinal)?normalized:fallback;
    }
}
