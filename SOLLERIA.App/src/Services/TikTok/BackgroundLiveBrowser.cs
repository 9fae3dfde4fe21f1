/*
 * Creates a WebView2 browser for the live page inside a hidden native window, so pages can run
 * without any visible surface. OpenAsync builds the environment from a user-data folder, hosts a
 * controller under a message-only parent and returns its CoreWebView2. Dispose closes the
 * controller and the host, and any open still in flight then returns null.
 */
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace SOLLERIA.App.Services.TikTok
{
    /// <summary>
    /// A real WebView2 browser parked below a native message-only window.
    /// It has an ordinary non-zero window bound for Chromium; neither the child window nor the
    /// controller visual is connected to the composition tree or a desktop target.
    /// </summary>
    internal sealed class BackgroundLiveBrowser : IDisposable
    {
        /// <summary>
        /// The HWND_MESSAGE parent value, which makes the host window message-only.
        /// </summary>
        private static readonly nint MessageOnlyWindow = new(-3);
        private HwndSource? _host;
        private CoreWebView2Controller? _controller;
        private bool _disposed;

        internal async Task<CoreWebView2?> OpenAsync(string directory)
        {
            if (_disposed) return null;
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: directory).ConfigureAwait(true);
            // Dispose may run during either await, so the flag is checked again after each one
            // before anything is created or kept.
            if (_disposed) return null;

            var host = new HwndSource(new HwndSourceParameters("SOLLERIA LIVE")
            {
                ParentWindow = MessageOnlyWindow,
                WindowStyle = 0,
                Width = 680,
                Height = 580,
            });
            _host = host;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "SolleRiaPublicLive";

            var controller = await environment.CreateCoreWebView2ControllerAsync(
                host.Handle, options).ConfigureAwait(true);
            if (_disposed)
            {
                // The controller finished after Dispose had already run, so it is closed here
                // rather than stored.
                controller.Close();
                return null;
            }

            _controller = controller;
            controller.Bounds = new System.Drawing.Rectangle(0, 0, 680, 580);
            controller.IsVisible = false;
            return controller.CoreWebView2;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _controller?.Close();
            _host?.Dispose();
            _controller = null;
            _host = null;
        }
    }
}
