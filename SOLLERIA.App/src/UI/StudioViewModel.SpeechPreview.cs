/*
 * Shows a preview of a chat-speech viewer. It downloads the viewer's avatar in the background with
 * one shared HttpClient and publishes the image only if the preview still shows that same viewer.
 * Clearing the preview cancels pending lookups, resets its state and raises every bound preview
 * property. The file also decides when keypress editing is enabled, and defines media-library rows
 * that turn each media use into a localized location label and an icon resource.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, IDataErrorInfo, IDisposable
{
    private static readonly TimeSpan SpeechSaveDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan SpeechAvatarTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Lazy builds one client on first use. Redirects, cookies, proxy and credentials are off, and
    /// every request is capped by the four-second avatar timeout.
    /// </summary>
    private static readonly Lazy<HttpClient> SpeechAvatarClient = new(() =>
        new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            Credentials = null
        })
        {
            Timeout = SpeechAvatarTimeout
        });

    /// <summary>
    /// Falls back to SelectedStep when the parameter is not a step, and returns false while the
    /// action editor is closed or no step is available.
    /// </summary>
    private bool CanEditStepKeypress(object p)
    {
        if (!IsActionEditorOpen) return false;
        return (p as StepVm ?? SelectedStep)?.ShowKeypress == true;
    }

    private async Task LoadSpeechAvatarAsync(ChatSpeechViewer viewer)
    {
        var url = ChatSpeechIdentity.SafeAvatarOrEmpty(viewer.AvatarUrl);
        if (url.Length == 0) return;
        // Cancelling the previous token lets a newer request supersede an older one that is still
        // running.
        _speechAvatarCts?.Cancel();
        // The token cancels itself after four seconds, which bounds both the Task.Run start and
        // the download.
        using var cts = new CancellationTokenSource(SpeechAvatarTimeout);
        _speechAvatarCts = cts;
        ImageSource? image = null;
        // Any listed failure leaves image null, so the method returns without touching the
        // preview.
        try { image = await Task.Run(() => GetAvatarAsync(url, cts.Token), cts.Token); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or IOException or NotSupportedException or InvalidOperationException or ArgumentException
            or COMException) { }
        // Clears the shared field only if no newer request has replaced it, so a newer token stays
        // reachable for cancellation.
        if (ReferenceEquals(_speechAvatarCts, cts)) _speechAvatarCts = null;
        // The viewer check drops a result that arrives after the preview has moved to another
        // viewer or been cleared.
        if (image == null || _voiceDisposed || !ReferenceEquals(_speechPreviewViewer, viewer)) return;
        _speechPreviewAvatar = image;
        Raise(nameof(SpeechPreviewAvatar));
        Raise(nameof(HasSpeechPreviewAvatar));
    }

    /// <summary>
    /// Accepts data that begins with either fixed byte prefix, or that is longer than 12 bytes with
    /// "RIFF" at offset 0 and "WEBP" at offset 8.
    /// </summary>
    private static bool IsSupportedAvatarImage(ReadOnlySpan<byte> data) =>
        data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ||
        data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ||
        (data.Length > 12 && data[..4].SequenceEqual("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8));

    private void ClearSpeechPreview()
    {
        CancelSpeechProfileLookup();
        _speechAvatarCts?.Cancel(); _speechAvatarCts = null;
        // Skips notifications when nothing is shown, while the cancellations above always run.
        if (_speechPreviewViewer is null && _speechPreviewAvatar is null) return;
        _speechPreviewViewer = null; _speechPreviewAvatar = null; RaiseSpeechPreview();
    }

    private void RaiseSpeechPreview()
    {
        foreach (var name in new[]
        {
            nameof(HasSpeechPreview), nameof(SpeechPreviewHandle), nameof(SpeechPreviewName),
            nameof(SpeechPreviewInitials), nameof(SpeechPreviewAvatar), nameof(HasSpeechPreviewAvatar)
        }) Raise(name);
        // Makes WPF re-evaluate command enablement after the preview changes.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Stores the localization key and error flag, then raises all three derived properties so the
    /// bound text and error styling update together.
    /// </summary>
    private void SetSpeechLookupStatus(string key, bool isError = false)
    {
        _speechLookupKey = key;
        _speechLookupIsError = isError;
        Raise(nameof(HasSpeechLookupStatus));
        Raise(nameof(SpeechLookupIsError));
        Raise(nameof(SpeechLookupStatusText));
    }

    private sealed record LibraryFile(string Label, MediaUse[] Uses);
    private sealed record LibraryRow(string Label, MediaUse Use)
    {
        /// <summary>
        /// Use.Index is zero-based, so the screen label adds one; for example, index 0 is shown as
        /// 1.
        /// </summary>
        public string Context => Use.Kind switch
        {
            MediaUseKind.GiftSound => Localization.F("lib_location", Use.ProjectName, Localization.T("sound_enable")),
            MediaUseKind.SoundPad => Localization.F("lib_location", Use.ProjectName, Localization.T("lib_audio_pad")),
            MediaUseKind.Art => Localization.F("lib_location", Use.ProjectName, Localization.T("lib_image_editor")),
            _ => Localization.F("lib_screen", Use.ProjectName, Use.Screen, Use.Index + 1)
        };

        public object? Icon
        {
            get
            {
                var application = System.Windows.Application.Current;
                // All three audio kinds share the sound icon. Any kind not listed, including Art,
                // gets the image icon.
                var resource = Use.Kind switch
                {
                    MediaUseKind.ActionAudio or MediaUseKind.SoundPad or MediaUseKind.GiftSound =>
                        "Icon.Sound",
                    MediaUseKind.ActionVideo => "Icon.Play",
                    _ => "Icon.Image"
                };
                // TryFindResource returns null for a missing key, so the icon stays empty instead
                // of throwing.
                return application.TryFindResource(resource);
            }
        }
    }
}
