/*
 * Small display types for the activity log, supporter leaderboard, read-aloud voice and output
 * pickers, and blocked-viewer rows. Both option classes compute Label on every read.
 * RefreshLocalized therefore only raises a change for Label, and bindings then fetch the current
 * text.
 */
using System.ComponentModel;

using SOLLERIA.App.Services;
using SOLLERIA.Core;

using Wpf = global::System.Windows;

namespace SOLLERIA.App.UI;

public sealed record ActivityItem(string Time, string Level, string Message, bool IsError, bool IsWarning);

/// <summary>One row in the top-supporter leaderboard.</summary>
public sealed record SupporterItem(string Name, string Coins, string Points);

/// <summary>A voice the read-aloud can use.</summary>
public sealed class SpeechVoiceOption(string id, string labelKey) : INotifyPropertyChanged
{
    private string _labelKey = labelKey;

    public string Id { get; } = id;

    /// <summary>
    /// Only the key is stored, so each read translates it into the current language.
    /// </summary>
    public string Label { get => Localization.T(_labelKey); }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RefreshLocalized() => PropertyChanged?.Invoke(this, new(nameof(Label)));
}

/// <summary>A place read-aloud can play.</summary>
public sealed class SpeechOutputOption(string id, Func<string> label) : INotifyPropertyChanged
{
    private Func<string> _label = label;

    public string Id { get; } = id;

    /// <summary>
    /// The delegate runs on each read, so the label can follow state kept outside this object.
    /// </summary>
    public string Label { get => _label(); }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RefreshLocalized() => PropertyChanged?.Invoke(this, new(nameof(Label)));
}

/// <summary>One @handle in the creator's blocklist, shaped for its repeater row.</summary>
public sealed class SpeechBlockedViewerRow(ChatSpeechBlockedViewer viewer)
{
    public ChatSpeechBlockedViewer Viewer { get; } = viewer;

    public string HandleText => "@" + Viewer.Handle;

    public string DisplayName => Viewer.DisplayName.Length > 0 ? Viewer.DisplayName : HandleText;

    public string Initials => StudioViewModel.SpeechInitials(Viewer.DisplayName, Viewer.Handle);
}
