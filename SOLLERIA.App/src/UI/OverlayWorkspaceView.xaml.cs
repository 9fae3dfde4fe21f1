/*
 * Shows a WebView2 preview of the overlay page, relays sample-alert requests into it, fits the
 * preview height to the viewport in jar mode and lets caption rows be reordered by drag and drop.
 * When the DataContext changes, the view subscribes to the view model's PropertyChanged and
 * SampleRequested events. Property changes feed SyncBrowser, which creates, renavigates or closes
 * the browser, and QueueFit, which runs one height recalculation per dispatcher turn. SyncBrowser,
 * SendSample, CloseBrowser and the WebView2 event handlers share the browser, its URI and the
 * ready and pending flags. A sample requested before the page finishes loading is held and then
 * posted from NavigationCompleted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SOLLERIA.App.UI;

/// <summary>Native overlay mockup activated by the Overlay rail.</summary>
public partial class OverlayWorkspaceView : UserControl
{
    /// <summary>
    /// In jar mode, FitPreview clamps the preview height to between MinJarPreviewHeight and this
    /// full height.
    /// </summary>
    private const double FullPreviewHeight = 440;
    private const double MinJarPreviewHeight = 260;
    /// <summary>
    /// Matches the StackPanel's 44 bottom margin and is reserved below the preview together with
    /// the note's height and top margin.
    /// </summary>
    private const double CardAndPageBottom = 44;

    private OverlayWorkspaceVm? _vm;
    private bool _fitQueued;
    private WebView2CompositionControl? _browser;
    private Uri? _previewUri;
    private bool _documentReady;
    private bool _pendingSample;
    private bool _previewUnavailable;
    /// <summary>
    /// Where the left button went down on a drag handle, in this view's coordinates.
    /// </summary>
    private System.Windows.Point _boardDragStart;

    public OverlayWorkspaceView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            QueueFit();
            SyncBrowser();
        };
        IsVisibleChanged += (_, _) => SyncBrowser();
        Unloaded += (_, _) => CloseBrowser();
        PageScroll.SizeChanged += (_, _) => QueueFit();
    }

    private void BeginBoardDrag(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        _boardDragStart = e.GetPosition(this);

    /// <summary>
    /// A drag starts only after the pointer passes the system drag distance on either axis, and the
    /// row view model itself is the drag payload.
    /// </summary>
    private void MoveBoardDrag(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed
            || sender is not FrameworkElement { DataContext: OverlayCaptionRowVm row }) return;
        var distance = e.GetPosition(this) - _boardDragStart;
        if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        DragDrop.DoDragDrop((DependencyObject)sender, row, System.Windows.DragDropEffects.Move);
    }

    private void DropBoardRow(object sender, System.Windows.DragEventArgs e)
    {
        // The drop is ignored unless both the target row and the dragged payload are caption rows.
        if (sender is not FrameworkElement { DataContext: OverlayCaptionRowVm target }
            || e.Data.GetData(typeof(OverlayCaptionRowVm)) is not OverlayCaptionRowVm source) return;
        _vm?.MoveGift(source, target);
        e.Handled = true;
    }

    private void OpenJarSizes(object sender, RoutedEventArgs e)
    {
        if (_vm is not { IsJar: true }) return;
        var dialog = new JarSizeWindow(_vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching the old view model stops its events from driving this view after the
        // DataContext is replaced.
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.SampleRequested -= SendSample;
        }
        _vm = e.NewValue as OverlayWorkspaceVm;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmChanged;
            _vm.SampleRequested += SendSample;
        }
        SyncBrowser();
        QueueFit();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty property name means every property may have changed, so the view both refits
        // and resyncs.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(OverlayWorkspaceVm.IsJar))
            QueueFit();
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(OverlayWorkspaceVm.ThemeId)
                or nameof(OverlayWorkspaceVm.Url)
                or nameof(OverlayWorkspaceVm.ShowingLiveJar))
            SyncBrowser();
    }

    private async void SyncBrowser()
    {
        // Clearing the unavailable flag here means WebView2 creation is tried again the next time
        // the preview is shown.
        if (!IsLoaded || !IsVisible || _vm == null || _vm.ShowingJarSample)
        {
            CloseBrowser();
            _previewUnavailable = false;
            BrowserUnavailable.Visibility = Visibility.Collapsed;
            return;
        }
        if (_previewUnavailable)
        {
            BrowserUnavailable.Visibility = Visibility.Visible;
            return;
        }
        // For example, a theme id "a b" becomes theme=a%20b, while the live jar URL is used
        // unchanged.
        var uri = new Uri(_vm.ShowingLiveJar
            ? _vm.Url
            : $"{_vm.Url}?preview=1&editor=1&theme={Uri.EscapeDataString(_vm.ThemeId)}");
        // Uri equality skips reloading when an unrelated change resolves to the same address.
        if (_previewUri == uri) return;
        _previewUri = uri;
        _documentReady = false;
        _pendingSample = false;

        if (_browser != null)
        {
            // If initialization is still pending, CoreWebView2 is null and this call does nothing,
            // because the pending initialization navigates to the updated _previewUri.
            _browser.CoreWebView2?.Navigate(uri.AbsoluteUri);
            return;
        }
        var browser = PreviewBrowser(System.Drawing.Color.FromArgb(27, 33, 64));
        _browser = browser;
        BrowserSlot.Children.Add(browser);
        try
        {
            await browser.EnsureCoreWebView2Async();
            // Reference comparison catches the case where CloseBrowser, or a later SyncBrowser,
            // replaced this instance during the await.
            if (_browser != browser || _previewUri == null) return; // UI closed before WebView2 finished initializing.
            var core = browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Only the exact current preview URI may load. Frame navigations are cancelled, and
            // new-window requests are marked handled.
            core.NavigationStarting += (_, e) =>
                e.Cancel = !string.Equals(e.Uri, _previewUri?.AbsoluteUri, StringComparison.Ordinal);
            core.FrameNavigationStarting += (_, e) => e.Cancel = true;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.NavigationCompleted += (_, e) =>
            {
                // Completions from a discarded browser or a superseded URI are ignored, and a
                // failed load leaves the native illustration visible.
                if (_browser != browser || core.Source != _previewUri?.AbsoluteUri) return;
                _documentReady = e.IsSuccess;
                SampleIllustration.Visibility = _documentReady ? Visibility.Collapsed : Visibility.Visible;
                if (_documentReady && _pendingSample) SendSample();
            };
            // Uses _previewUri as it stands after the await, so a change made during
            // initialization is not lost.
            core.Navigate(_previewUri.AbsoluteUri);
        }
        catch (Exception ex) when (PreviewUnavailable(ex))
        {
            // Keep the native event/caption editor usable on machines without WebView2.
            if (_browser == browser)
            {
                // This flag keeps later syncs showing the message until a hide or a switch to the
                // jar sample resets it.
                _previewUnavailable = true;
                CloseBrowser();
                BrowserUnavailable.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// A preview browser only displays content: it runs in private mode, takes no focus and
    /// receives no mouse input. The overlays and test pages share its user data folder, so both
    /// make it here with the same options.
    /// </summary>
    internal static WebView2CompositionControl PreviewBrowser(System.Drawing.Color background) => new()
    {
        CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLLERIA", "OverlayPreview"),
            IsInPrivateModeEnabled = true,
        },
        DefaultBackgroundColor = background,
        Focusable = false,
        IsHitTestVisible = false,
    };

    /// <summary>The failures that mean WebView2 can't show a preview on this machine.</summary>
    internal static bool PreviewUnavailable(Exception ex) => ex is
        WebView2RuntimeNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException
        or OperationCanceledException or DllNotFoundException or COMException or ArgumentException;

    private void SendSample()
    {
        var core = _browser?.CoreWebView2;
        // Without a browser the request is dropped rather than queued.
        if (core == null || !_documentReady || core.Source != _previewUri?.AbsoluteUri)
        {
            if (_browser != null) _pendingSample = true;
            return;
        }
        _pendingSample = false;
        core.PostWebMessageAsString("play-sample");
    }

    private void CloseBrowser()
    {
        var browser = _browser;
        // Nulling the fields before the early return lets this method run twice safely, and makes
        // in-flight handlers see a mismatch.
        _browser = null;
        _previewUri = null;
        _documentReady = _pendingSample = false;
        if (browser == null) return;
        BrowserSlot.Children.Remove(browser);
        browser.Dispose();
        SampleIllustration.Visibility = Visibility.Visible;
    }

    private void PreviewChatRowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            OverlayPreviewMotion.PreviewFade(element, 195);
    }

    private void QueueFit()
    {
        // Multiple size or property changes before the dispatcher runs collapse into one
        // FitPreview at Loaded priority, after layout.
        if (_fitQueued) return;
        _fitQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, FitPreview);
    }

    private void FitPreview()
    {
        // The flag is reset first so changes made during fitting can queue another pass.
        _fitQueued = false;
        if (!IsLoaded || PageScroll.Content is not UIElement content) return;
        var target = FullPreviewHeight;
        if (_vm?.IsJar == true)
        {
            // Example: viewport 700, top 24, note 20 plus margin 8 plus 44 gives 604, clamped to
            // 440. A viewport of 300 gives 204, raised to 260.
            var top = PreviewFrame.TranslatePoint(new System.Windows.Point(), content).Y;
            var reservedBelowPreview = PreviewNote.ActualHeight + PreviewNote.Margin.Top + CardAndPageBottom;
            target = Math.Clamp(
                PageScroll.ViewportHeight - top - reservedBelowPreview,
                MinJarPreviewHeight,
                FullPreviewHeight);
        }
        // Changes of half a pixel or less are skipped so they do not trigger another layout pass.
        if (Math.Abs(PreviewFrame.Height - target) > .5) PreviewFrame.Height = target;
    }
}
