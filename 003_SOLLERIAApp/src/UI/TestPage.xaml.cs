/*
 * WPF code-behind for the test page: it loads its markup and fills each rehearsal preview cell with
 * the row's practice overlay page, in WebView2 as the overlays page's preview does.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SOLLERIA.App.UI;

public partial class TestPage : UserControl {
    public TestPage() {
        InitializeComponent();
    }

    /// <summary>A cell gets its browser once; it only displays, taking no focus or mouse input.</summary>
    private async void ShowPreview(object sender, RoutedEventArgs e) {
        if (sender is not Border { Child: null, DataContext: RehearsalRowVm row } cell) return;
        var browser = new WebView2CompositionControl {
            CreationProperties = new CoreWebView2CreationProperties {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLLERIA", "OverlayPreview"),
                IsInPrivateModeEnabled = true,
            },
            DefaultBackgroundColor = System.Drawing.Color.Transparent,
            Focusable = false,
            IsHitTestVisible = false,
        };
        cell.Child = browser;
        try {
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.Navigate(row.PreviewUrl);
        }
        catch (Exception ex) when (ex is
            WebView2RuntimeNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException
            or OperationCanceledException or DllNotFoundException or COMException or ArgumentException) {
            // Without WebView2 the cell names its source instead.
            cell.Child = new TextBlock { Text = row.Source, Foreground = Brushes.White, FontSize = 48 };
        }
    }
}
