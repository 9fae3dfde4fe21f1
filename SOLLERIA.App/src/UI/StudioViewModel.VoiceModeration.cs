/*
 * Handles the moderation half of the speech settings: command-prefix skips, which viewers are
 * read, viewer lookup and the block list. The setters funnel into MarkSpeechChanged.
 * ApplySpeechModeration copies these fields into each draft RefreshSpeechDraft builds, and
 * LoadSpeechModeration fills them from saved settings. A lookup tries recent chat viewers from the
 * engine, then the block list, then a cancellable profile request, and holds any match as a
 * preview until the host confirms or cancels. Blocking and unblocking save at once instead of
 * waiting for the debounce.
 */
using SOLLERIA.App.Services;
using System;
using SOLLERIA.Core;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel
{
    public ICommand FindSpeechViewerCommand { get; private set; } = null!;
    public ICommand ConfirmSpeechBlockCommand { get; private set; } = null!;
    public ICommand CancelSpeechBlockCommand { get; private set; } = null!;
    public ICommand UnblockSpeechViewerCommand { get; private set; } = null!;

    public bool SpeechSkipBang
    {
        get => _speechSkipBang;
        // Set reports a change only when the value differs, so re-assigning the same value does
        // not dirty the page.
        set { if (Set(ref _speechSkipBang, value)) MarkSpeechChanged(); }
    }

    public bool SpeechSkipSlash
    {
        get => _speechSkipSlash;
        set { if (Set(ref _speechSkipSlash, value)) MarkSpeechChanged(); }
    }

    public bool SpeechSkipStar
    {
        get => _speechSkipStar;
        set { if (Set(ref _speechSkipStar, value)) MarkSpeechChanged(); }
    }

    /// <summary>
    /// Audience setters also refresh the role-availability and "no audience" flags through
    /// OnSpeechAudienceChanged.
    /// </summary>
    public bool SpeechReadEveryone { get => _speechReadEveryone; set { if (Set(ref _speechReadEveryone, value)) OnSpeechAudienceChanged(); } }
    public bool SpeechTeam { get => _speechReadTeam; set { if (Set(ref _speechReadTeam, value)) OnSpeechAudienceChanged(); } }
    public string TeamLevel
    {
        get => _speechMinimumTeamLevel.ToString();
        set
        {
            // Accepts whole numbers from 1 to 999. Input such as "0", "abc" or "1000" re-raises
            // the property so the bound box shows the stored level again.
            if (int.TryParse(value, out var next) && next is >= 1 and <= 999) { if (Set(ref _speechMinimumTeamLevel, next)) OnSpeechAudienceChanged(); }
            else Raise(nameof(TeamLevel));
        }
    }
    public bool SpeechReadFollowers { get => _speechReadFollowers; set { if (Set(ref _speechReadFollowers, value)) OnSpeechAudienceChanged(); } }
    public bool SpeechReadSuperfans { get => _speechReadSuperfans; set { if (Set(ref _speechReadSuperfans, value)) OnSpeechAudienceChanged(); } }
    public bool SpeechReadModerators { get => _speechReadModerators; set { if (Set(ref _speechReadModerators, value)) OnSpeechAudienceChanged(); } }
    // Reading everyone makes the audience roles redundant.
    public bool CanChooseSpeechRoles => !_speechReadEveryone;
    /// <summary>
    /// True only when every audience switch is off. The minimum team level plays no part.
    /// </summary>
    public bool ShowSpeechAudienceNone => !_speechReadTeam && !_speechReadEveryone
        && !_speechReadFollowers && !_speechReadSuperfans && !_speechReadModerators;

    public string SpeechLookupText
    {
        get => _speechLookupText;
        set
        {
            // New lookup text drops the old preview and status, so a viewer found for earlier text
            // cannot be confirmed.
            if (!Set(ref _speechLookupText, value ?? "")) return;
            ClearSpeechPreview();
            SetSpeechLookupStatus(null);
        }
    }

    public bool HasSpeechLookupStatus => _speechLookupKey is not null;
    public bool SpeechLookupIsError => _speechLookupIsError;
    public string SpeechLookupStatusText => _speechLookupKey is { } key ? Localization.T(key) : "";
    public bool HasSpeechPreview => _speechPreviewViewer is not null;
    public string SpeechPreviewHandle => _speechPreviewViewer is { } v ? "@" + v.Handle : "";
    public string SpeechPreviewName => _speechPreviewViewer is not { } viewer ? ""
        : viewer.DisplayName.Length > 0 ? viewer.DisplayName : "@" + viewer.Handle;
    public string SpeechPreviewInitials => _speechPreviewViewer is { } viewer
        ? SpeechInitials(viewer.DisplayName, viewer.Handle) : "";
    public ImageSource? SpeechPreviewAvatar => _speechPreviewAvatar;
    public bool HasSpeechPreviewAvatar => _speechPreviewAvatar is not null;
    public bool HasNoSpeechBlockedViewers => SpeechBlockedViewers.Count == 0;
    // Live preview of the exact text the engine would hand to TTS, done by
    // the same ChatSpeechFilter.Prepare the engine runs, so the host never
    // sees a rule the audience does not get. Shown only when it differs.
    public string VoicePreparedText
    {
        get
        {
            // Returns nothing while the term list is invalid, because the draft's terms then do
            // not match the text.
            if (!_speechTermsValid) return "";
            var preview = ChatSpeechFilter.Prepare(_voiceText, _speechDraft);
            // The comparison uses the trimmed input, so trimming alone never produces a preview
            // line.
            return preview.IsAccepted && preview.Text != _voiceText.Trim()
                ? Localization.F("voice_will_read", preview.Text)
                : "";
        }
    }

    /// <summary>
    /// Takes the first text element rather than the first char, so an emoji or a letter with
    /// combining marks stays whole. A blank display name falls back to the untrimmed handle, and
    /// both empty gives "?". Example: ("  anna ", "x") gives "A".
    /// </summary>
    internal static string SpeechInitials(string displayName, string handle)
    {
        var source = displayName.Trim().Length > 0 ? displayName.Trim() : handle;
        return source.Length == 0
            ? "?"
            : StringInfo.GetNextTextElement(source, 0).ToUpperInvariant();
    }

    private void InitializeSpeechModeration()
    {
        FindSpeechViewerCommand = new RelayCommand(
            _ => _ = FindSpeechViewerAsync(),
            _ => _speechLookupText.Trim().Length > 0);
        ConfirmSpeechBlockCommand = new RelayCommand(_ => ConfirmSpeechBlock(), _ => _speechPreviewViewer is not null);
        CancelSpeechBlockCommand = new RelayCommand(_ =>
        {
            ClearSpeechPreview();
            SetSpeechLookupStatus(null);
        }, _ => _speechPreviewViewer is not null);
        // Enabled only when the command parameter is a blocked-viewer row.
        UnblockSpeechViewerCommand = new RelayCommand(row =>
            UnblockSpeechViewer(row as SpeechBlockedViewerRow), row => row is SpeechBlockedViewerRow);
    }

    private void LoadSpeechModeration(ChatSpeechSettings saved)
    {
        _speechSkipBang = saved.SkipBangPrefix;
        _speechSkipSlash = saved.SkipSlashPrefix;
        _speechSkipStar = saved.SkipStarPrefix;
        _speechReadTeam = saved.ReadTeam;
        _speechMinimumTeamLevel = saved.MinimumTeamLevel;
        _speechReadEveryone = saved.ReadEveryone;
        _speechReadFollowers = saved.ReadFollowers;
        _speechReadSuperfans = saved.ReadSuperfans;
        _speechReadModerators = saved.ReadModerators;
        // Rows hold copies, so list edits do not change the loaded settings object.
        SpeechBlockedViewers.Clear();
        foreach (var viewer in saved.BlockedViewers)
            SpeechBlockedViewers.Add(new SpeechBlockedViewerRow(viewer.Copy()));
        foreach (var property in new[]
        {
            nameof(SpeechTeam), nameof(TeamLevel), nameof(SpeechSkipBang), nameof(SpeechSkipSlash),
            nameof(SpeechSkipStar), nameof(SpeechReadEveryone), nameof(SpeechReadFollowers),
            nameof(SpeechReadSuperfans), nameof(SpeechReadModerators), nameof(CanChooseSpeechRoles),
            nameof(ShowSpeechAudienceNone), nameof(HasNoSpeechBlockedViewers)
        }) Raise(property);
    }

    private void ApplySpeechModeration(ChatSpeechSettings draft)
    {
        draft.SkipBangPrefix = _speechSkipBang;
        draft.SkipSlashPrefix = _speechSkipSlash;
        draft.SkipStarPrefix = _speechSkipStar;
        draft.ReadTeam = _speechReadTeam;
        draft.MinimumTeamLevel = _speechMinimumTeamLevel;
        draft.ReadEveryone = _speechReadEveryone;
        draft.ReadFollowers = _speechReadFollowers;
        draft.ReadSuperfans = _speechReadSuperfans;
        draft.ReadModerators = _speechReadModerators;
        // The copies keep the draft independent of later row changes.
        draft.BlockedViewers = SpeechBlockedViewers.Select(row => row.Viewer.Copy()).ToList();
    }

    private void OnSpeechAudienceChanged()
    {
        Raise(nameof(CanChooseSpeechRoles));
        Raise(nameof(ShowSpeechAudienceNone));
        MarkSpeechChanged();
    }

    /// <summary>
    /// Any earlier preview is cleared first. An invalid handle stops with an error, and a handle
    /// found among recent viewers skips the network.
    /// </summary>
    private async Task FindSpeechViewerAsync()
    {
        ClearSpeechPreview();
        if (!ChatSpeechIdentity.TryNormalizeHandle(_speechLookupText, out var handle))
        {
            SetSpeechLookupStatus("speech_lookup_invalid", true);
            return;
        }
        if (_rt.Engine.FindRecentViewer(handle) is { } recent)
        {
            ShowSpeechViewer(recent);
            return;
        }
        // This checks by handle only; ShowSpeechViewer also matches by user id.
        if (SpeechBlockedViewers.Any(row => row.Viewer.Handle == handle))
        {
            SetSpeechLookupStatus("speech_lookup_already");
            return;
        }

        var source = new CancellationTokenSource();
        try
        {
            // A cancel or a newer lookup replaces this field, and that makes the reference check
            // below drop the result.
            _speechProfileCts = source;
            SetSpeechLookupStatus(SpeechLookupSearchingKey);
            TikTokProfileLookupResult? result = null;
            // Cancellation and the listed network errors leave result null, which is reported as
            // "failed" unless a recent viewer turns up.
            try { result = await SpeechProfileLookup(handle, source.Token); }
            catch (OperationCanceledException) { }
            catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or IOException
                or InvalidOperationException) { }
            // The lookup was cancelled or the view model disposed while the
            // profile request was in flight.
            if (!ReferenceEquals(_speechProfileCts, source) || _voiceDisposed) return;
            _speechProfileCts = null;
            // Recent viewers are checked again because the viewer may have chatted during the
            // request, and chat data is preferred over the public profile. A profile is accepted
            // only when its handle matches exactly.
            if (_rt.Engine.FindRecentViewer(handle) is { } viewer)
                ShowSpeechViewer(viewer);
            else if (result is { Status: TikTokProfileLookupStatus.Found, Viewer: { } found }
                && found.Handle == handle)
                ShowSpeechViewer(found, "speech_lookup_public_note");
            else if (result?.Status == TikTokProfileLookupStatus.NotFound)
                SetSpeechLookupStatus("speech_lookup_missing", true);
            else SetSpeechLookupStatus("speech_lookup_failed", true);
        }
        finally { source.Dispose(); }
    }

    /// <summary>
    /// A match is by handle, or by user id when the user id is non-empty, so empty ids never count
    /// as a match.
    /// </summary>
    private void ShowSpeechViewer(ChatSpeechViewer viewer, string? noteKey = null)
    {
        // A viewer matching a blocked handle or user id is already blocked.
        if (SpeechBlockedViewers.Any(row => row.Viewer.Handle == viewer.Handle
            || viewer.UserId.Length > 0 && row.Viewer.UserId == viewer.UserId))
        {
            SetSpeechLookupStatus("speech_lookup_already");
            return;
        }
        SetSpeechLookupStatus(noteKey);
        _speechPreviewViewer = viewer;
        RaiseSpeechPreview();
        // The avatar loads in the background; the preview appears before it arrives.
        if (viewer.AvatarUrl.Length > 0) _ = LoadSpeechAvatarAsync(viewer);
    }

    /// <summary>
    /// Clearing the field first makes the pending FindSpeechViewerAsync discard its result. The
    /// status is cleared only if it still says "searching".
    /// </summary>
    private void CancelSpeechProfileLookup()
    {
        var source = _speechProfileCts;
        if (source == null) return;
        _speechProfileCts = null;
        source.Cancel();
        if (_speechLookupKey == SpeechLookupSearchingKey) SetSpeechLookupStatus(null);
    }

    private void ConfirmSpeechBlock()
    {
        if (_speechPreviewViewer is not { } viewer) return;
        // Validate against a copy, never mutate the working list in place;
        // if anything refuses, the view model keeps its previous list.
        var copy = new ChatSpeechSettings
        {
            BlockedViewers = SpeechBlockedViewers.Select(row => row.Viewer.Copy()).ToList()
        };
        // TryBlock runs on the copy. On success the new entry is read from the end of the copy's
        // list, then added to the rows.
        var blockResult = ChatSpeechIdentity.TryBlock(copy, viewer);
        if (blockResult != ChatSpeechBlockResult.Added)
        {
            ClearSpeechPreview();
            // An already-blocked viewer is shown as a plain note; a full list or a refused viewer
            // is shown as an error.
            SetSpeechLookupStatus(blockResult switch
            {
                ChatSpeechBlockResult.AlreadyBlocked => "speech_lookup_already",
                ChatSpeechBlockResult.ListFull => "speech_lookup_full",
                _ => "speech_lookup_invalid"
            }, blockResult != ChatSpeechBlockResult.AlreadyBlocked);
            return;
        }
        SpeechBlockedViewers.Add(new SpeechBlockedViewerRow(copy.BlockedViewers[^1]));
        Raise(nameof(HasNoSpeechBlockedViewers));
        ClearSpeechPreview();
        // The field is set directly, which skips the setter's clearing, already done here, and the
        // change is raised by hand.
        _speechLookupText = "";
        Raise(nameof(SpeechLookupText));
        SetSpeechLookupStatus(null);
        // Marking rebuilds the draft with the new rows before the immediate commit. The commit
        // then stops the timer this call just started.
        MarkSpeechChanged();
        CommitChatSpeech();
    }

    private void UnblockSpeechViewer(SpeechBlockedViewerRow? row)
    {
        // Remove returns false for a row that is no longer listed, for example after a second
        // click, and then nothing is saved.
        if (row == null || !SpeechBlockedViewers.Remove(row)) return;
        Raise(nameof(HasNoSpeechBlockedViewers));
        MarkSpeechChanged();
        CommitChatSpeech();
    }
}
