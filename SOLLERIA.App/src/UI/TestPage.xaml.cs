/*
 * WPF code-behind for the test page: it loads its markup and fills each rehearsal preview cell with
 * the row's practice overlay page, in the overlays page's preview browser.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public partial class TestPage : UserControl {
    public TestPage() {
        InitializeComponent();
    }

    /// <summary>A cell gets its browser once; it only displays, taking no focus or mouse input.</summary>
    private async void ShowPreview(object sender, RoutedEventArgs e) {
        if (sender is not Border { Child: null, DataContext: RehearsalRowVm row } cell) return;
        var browser = OverlayWorkspaceView.PreviewBrowser(System.Drawing.Color.Transparent);
        cell.Child = browser;
        try {
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.Navigate(row.PreviewUrl);
        }
        catch (Exception ex) when (OverlayWorkspaceView.PreviewUnavailable(ex)) {
            // Without WebView2 the cell names its source instead.
            cell.Child = new TextBlock { Text = row.Source, Foreground = Brushes.White, FontSize = 48 };
        }
    }
}
