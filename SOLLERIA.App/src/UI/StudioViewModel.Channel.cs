/*
 * Shows the live channel's state and room avatar in a badge, and lets the user swap the file
 * behind one media use or behind every use of the same file. A channel status first passes a
 * handle check. It then updates the gift picker, the toasts and the labels, and starts a
 * cancellable avatar download whose result is kept only if that status is still current.
 * `_avatarLoad` ties each download to the status that started it. Replacing media runs picker
 * dialog, file dialog, optional confirmation, import and rewrite in that order, then reloads only
 * the panels whose media kinds moved. `_libraryBusy` blocks a second replacement while one runs.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;

namespace SOLLERIA.App.UI;

#pragma warning disable MVVMTK0034
public sealed partial class StudioViewModel
{
    // Applies a channel status on the UI thread and loads the room avatar for the badge.
    private async void ApplyChannelStatusCore(ChannelStatus status)
    {
        // Statuses from an older handle, or those arriving after the channel closed, are dropped
        // so they cannot overwrite the current badge.
        if (_channelClosed || status.Handle != _channelHandle)
        {
            return;
        }

        _channel = status;
        // The gift picker gets the room id only while live. Any other state, or a live status
        // without a room, passes 0.
        GiftPicker.SetLiveRoom(status.State == ChannelState.Live ? status.Room?.Id ?? 0L : 0L);
        // Cancels the previous status's avatar download and clears its image so a stale avatar
        // never shows beside the new state.
        _avatarLoad?.Cancel();
        ChannelAvatar = null;
        if (status.State == ChannelState.Live)
        {
            // `_notified` latches after one notice. For example, Live → Reconnecting shows the
            // notice, a following Offline shows nothing more, and the next Live resets the latch
            // and clears the toast.
            _notified = false;
            ShowChannelToast("");
        }
        else if (status.State != ChannelState.Idle && !_notified)
        {
            _notified = true;
            ShowChannelToast(StateKey(status.State) + "_notice");
        }
        RefreshChannelLabels();
        var room = status.Room;
        if (string.IsNullOrEmpty(room?.Avatar))
        {
            return;
        }

        // The timeout cancels the token on its own, so a slow server ends in
        // OperationCanceledException, which is caught below.
        // The local is what the lambda and the finally block compare against, since
        // `_avatarLoad` may be replaced by a newer status meanwhile.
        using var load = new CancellationTokenSource(SpeechAvatarTimeout);
        _avatarLoad = load;
        try
        {
            // Task.Run keeps the download and decode off the UI thread. The await then resumes on
            // the calling context before the image is assigned.
            var image = await Task.Run(() => GetAvatarAsync(
                room.Avatar!, load.Token), load.Token);
            // A newer status replaces `_channel`, so the reference check discards an avatar that
            // finishes after the channel moved on.
            if (!_channelClosed && ReferenceEquals(_channel, status) && !load.IsCancellationRequested)
            {
                ChannelAvatar = image;
                Raise(nameof(ChannelAvatar));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or IOException or NotSupportedException or InvalidOperationException
                                   or ArgumentException or COMException)
        {
            // Preview-only image load (network/decode/native). Each failure mode leaves the
            // channel readable and the badge falls back to the room title without an avatar.
        }
        finally
        {
            // The field is cleared only if no newer load has taken it over.
            if (ReferenceEquals(_avatarLoad, load))
            {
                _avatarLoad = null;
            }
        }
    }

    // Downloads a small image only: non-image responses, oversized bodies and unsupported formats yield null.
    private static async Task<ImageSource?> GetAvatarAsync(string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead lets the header checks reject a response before any body is
        // downloaded.
        using var response = await SpeechAvatarClient.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode
            || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
        {
            return null;
        }
        // The limit is 524,288 bytes. A missing Content-Length compares false and falls through to
        // the streaming cap below.
        if (response.Content.Headers.ContentLength > SpeechAvatarMaxBytes)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            // The cap also holds for bodies without a declared length. With 516,096 bytes
            // buffered, a further 16,384-byte read gives 532,480, which is more than 524,288, so
            // the method returns null. A body of exactly 524,288 bytes is accepted.
            if (buffer.Length + read > SpeechAvatarMaxBytes)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer exposes the whole backing array, which can be longer than the data, so the
        // span is cut to Length.
        if (!IsSupportedAvatarImage(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)))
        {
            return null;
        }

        // The stream must be rewound after writing, or the decoder would start reading at the end.
        buffer.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes completely inside EndInit, so the image no longer needs the buffer once
        // it is disposed on return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Only the width is set, so the decoder scales the height to keep the aspect ratio.
        image.DecodePixelWidth = 96;
        image.StreamSource = buffer;
        image.EndInit();
        // Freezing lets the image be used on the UI thread although it was built on a pool thread.
        image.Freeze();
        return image;
    }

    // Replaces the file behind one slot or behind every slot that shares a source file.
    private async Task ReplaceMediaAsync()
    {
        if (_libraryBusy || !ConfirmPendingEdits("lib_flush"))
        {
            return;
        }

        // Uses are grouped by Key ignoring case, so two uses whose keys differ only in case form
        // one entry labelled with the first use's file name and a count of 2.
        var files = ProjectMedia.List(_rt).GroupBy(u => u.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new LibraryFile(Localization.F("lib_file", g.First().FileName, g.Count()), g.ToArray()))
            .OrderBy(g => g.Label).ToArray();
        if (files.Length == 0)
        {
            StudioDialog.Inform(Localization.T("lib_title"), Localization.T("lib_empty"), DialogTone.Info, null);
            return;
        }

        var dlg = new StudioDialogWindow(Localization.T("lib_title"), Localization.T("lib_help"), DialogTone.Info, null, null);
        var combo = new ComboBox { ItemsSource = files, DisplayMemberPath = "Label", Margin = new Thickness(0, 4, 0, 8) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) };
        status.SetResourceReference(FrameworkElement.StyleProperty, "Caption");
        var list = new ListBox { MaxHeight = 200, MinHeight = 68 };
        list.SetResourceReference(FrameworkElement.StyleProperty, "CardList");
        list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "CardItem");
        list.SetResourceReference(ItemsControl.ItemTemplateProperty, "MediaUseRowTemplate");
        list.SetResourceReference(Control.BackgroundProperty, "Brush.Card");
        list.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        AutomationProperties.SetName(combo, Localization.T("lib_file_label"));
        AutomationProperties.SetName(list, Localization.T("lib_uses"));
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is LibraryFile f)
            {
                list.ItemsSource = f.Uses.Select(u => new LibraryRow(u.Label, u)).ToArray();
                list.SelectedIndex = 0;
                // The image caption appears only when every use is an image kind. Any mix falls to
                // the audio caption.
                status.Text = f.Uses.All(u => u.Accepts(".png"))
                    ? Localization.T("lib_scope_image") : Localization.T("lib_scope_audio");
            }
        };

        dlg.AddField(combo);
        dlg.AddField(status);
        dlg.AddField(list);
        // Setting the index after the handler is attached fills the list for the first file. The
        // check above ensures there is one.
        combo.SelectedIndex = 0;
        dlg.AddButton(Localization.T("common_cancel"), 0, "SecondaryButton", true, true);
        dlg.AddButton(Localization.T("lib_every"), 2, "SecondaryButton");
        dlg.AddButton(Localization.T("lib_here"), 1, "PrimaryButton");
        var choice = dlg.Run(null);
        // Results are 0 for cancel, 2 for every use and 1 for this use only. A missing selection
        // also aborts.
        if (choice == 0 || list.SelectedItem is not LibraryRow row || combo.SelectedItem is not LibraryFile file)
        {
            return;
        }

        var impacted = choice is 2 ? file.Uses : [row.Use];
        // An extension is offered only if every impacted use accepts it. For example, impacted
        // [Art, SoundPad] share none, so the filter is empty and the incompatibility notice is
        // shown.
        var filter = string.Join(";", ProjectMedia.Offered(impacted).Select(e => "*" + e));
        if (filter.Length == 0)
        {
            StudioDialog.Inform(Localization.T("lib_title"), Localization.T("lib_incompatible"), DialogTone.Info, null);
            return;
        }

        var picked = new OpenFileDialog { Title = Localization.T("lib_choose"), Filter = $"{Localization.T("lib_file_label")}|{filter}", CheckFileExists = true };
        if (picked.ShowDialog() != true)
        {
            return;
        }
        // Confirmation is asked only when replacing more than one use. "Every" on a file with a
        // single use goes straight through.
        if (choice is 2 && impacted.Length > 1 && !StudioDialog.Confirm(
                Localization.T("lib_every"), Localization.F("lib_confirm", Path.GetFileName(picked.FileName), impacted.Length),
                Localization.T("lib_every"), DialogTone.Warning, null, impacted.Select(WhereUsed)))
        {
            return;
        }

        _libraryBusy = true;
        // Forces commands to requery CanExecute so bindings see the busy flag at once.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var replacement = await _rt.ImportMediaAsync(picked.FileName);
            var moved = ProjectMedia.Replace(_rt, row.Use, replacement, choice is 2);
            // An empty result reports "lib_changed" as an error and makes no panel updates. The
            // finally block still clears the busy flag.
            if (moved.Length == 0)
            {
                ShowStatusKey("lib_changed", true);
                return;
            }

            // The visible slots follow the rewritten project files.
            // Each action-step use is matched to its action by Owner and its step by Slot. A use with no
            // matching action or step is skipped by the null-conditional calls.
            foreach (var use in moved.Where(u => u.Kind is MediaUseKind.ActionImage or MediaUseKind.ActionAudio or MediaUseKind.ActionVideo))
            {
                var action = Actions.FirstOrDefault(a => a.Id == use.Owner);
                action?.Steps.FirstOrDefault(s => s.Id == use.Slot)?.SetStoredMedia(replacement);
            }
            if (moved.Any(u => u.Kind == MediaUseKind.SoundPad))
            {
                Soundboard.Reload();
            }

            if (moved.Any(u => u.Kind == MediaUseKind.GiftSound))
            {
                GiftSounds.Reload();
            }

            if (moved.Any(u => u.Kind == MediaUseKind.Art))
            {
                ImageCreator.ProjectChanged();
            }

            ShowStatus(Localization.F("lib_done", moved.Length), false);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            // Failures from both the import and the rewrite land here. A full disk gets its own
            // message.
            ShowStatusKey(MediaCatalog.IsDiskFull(ex) ? "media_disk_full" : "media_import_failed", true);
        }
        finally
        {
            _libraryBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
