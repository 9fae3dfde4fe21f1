/*
 * Adds a downloadable, hash-checked mini-game to the studio's main window. Attach runs once: it
 * starts the FarmRules host, sets the cover image, registers a settings hook and installs the
 * catalogue card's launcher. The launcher awaits ReadyAsync, where FarmPackage reloads or
 * downloads the package. It then opens one WebView2 window whose requests are answered from that
 * package and whose web messages carry settings that resize the window and are saved to disk. A
 * one-second timer and the main window's Closed event close the game when paid access ends, the
 * project generation changes, or the studio exits.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SOLLERIA.App;
using Localization = SOLLERIA.App.Localization;
using SOLLERIA.App.Services;
using SOLLERIA.App.UI;

static class FarmLauncher
{
    static Stream Asset(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

    /// <summary>
    /// Locals such as game, busy and runningFarm are captured by the closures below, so they act as
    /// shared state for the launcher, the timer and the web view handlers for the life of the main
    /// window.
    /// </summary>
    internal static void Attach(StudioRuntime runtime, StudioViewModel vm, MainWindow home, Func<string, CancellationToken, Task<byte[]>> download, string dataRoot)
    {
        var library = runtime.GameLibrary;
        var root = Path.Combine(runtime.Store.DirectoryPath, "games", "farm-208");
        Directory.CreateDirectory(root);
        IDisposable? boardHost = null;
        // If Serve throws IOException the studio keeps running with only a status message, and
        // boardHost stays null, which the null-conditional dispose on close tolerates.
        try { boardHost = FarmRules.Serve(runtime); }
        catch (IOException) { vm.ShowStatus("พอร์ต 47869 ถูกใช้อยู่ โอเวอร์เลย์ฟาร์มยังใช้ไม่ได้ กรุณาเปิดโปรแกรมอีกครั้ง", true); }
        home.Closed += delegate { boardHost?.Dispose(); };
        bool check = false, restore = false, phonePatch = false;
        var cover = new System.Windows.Media.Imaging.BitmapImage();
        using (var boxArt = Asset("Cover"))
        {
            // OnLoad decodes the whole image during EndInit, which lets the using block dispose
            // the resource stream right after; Freeze makes the bitmap read-only and usable from
            // any thread.
            cover.BeginInit(); cover.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            cover.StreamSource = boxArt; cover.EndInit(); cover.Freeze();
        }
        home.Resources["FarmCover"] = cover;
        FarmRules? rules = null;
        FarmBridge? runningFarm = null;
        // Evaluated on every call rather than cached, so each gate below sees access changes as
        // they happen.
        bool IsAvailable() => library.CanRunPaidModule("farm-208");
        void MountTest()
        {
            if (!IsAvailable()) return;
            var stage = (Grid)((Border)home.Content).Child;
            // The rules panel is added to the stage grid at most once while it stays parented
            // there; its test callbacks report false when no game window is open.
            if (rules?.Parent == stage) return;
            rules = new FarmRules(runtime, vm.GiftPicker)
            {
                TestEffect = id => runningFarm?.TryTest(id) == true,
                TestDraft = value => runningFarm?.TryTestDraft(value) == true
            };
            stage.Children.Add(rules);
        }
        vm.RegisterFarmSettings(MountTest);
        var package = new FarmPackage(dataRoot);
        var farmCard = vm.CatalogueGames.Single(g => g.Id == "farm-208");
        var closing = new CancellationTokenSource();
        home.Closed += delegate { closing.Cancel(); };
        bool busy = false;
        farmCard.InstallLabel = Localization.T("farm_download");
        // Returns true only when access is granted, the studio is not closing and the package
        // bytes are verified. While a download runs, busy makes any other caller return false
        // instead of starting a second one.
        async Task<bool> ReadyAsync()
        {
            if (busy || !IsAvailable() || closing.IsCancellationRequested) return false;
            busy = true;
            try
            {
                // On success the finally block clears the card's install label; on failure it
                // restores the download label.
                if (!package.Ready)
                {
                    farmCard.InstallLabel = Localization.T("farm_downloading");
                    // The linked source cancels on studio close or after two minutes, whichever
                    // comes first; the cancellation lands in the catch below.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
                    timeout.CancelAfter(TimeSpan.FromMinutes(2));
                    await package.EnsureAsync(download, timeout.Token);
                    // Access or shutdown may have changed during the download, so both are checked
                    // again before reporting success.
                    if (!IsAvailable() || closing.IsCancellationRequested) return false;
                    vm.ShowStatus("ติดตั้งไทยบ้านฟาร์มเรียบร้อยแล้ว", false);
                }
                return IsAvailable() && !closing.IsCancellationRequested;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or HttpRequestException)
            { vm.ShowStatus("ดาวน์โหลดไทยบ้านฟาร์มไม่สำเร็จ ตรวจอินเทอร์เน็ตและสิทธิ์แล้วลองใหม่", true); return false; }
            finally { busy = false; farmCard.InstallLabel = package.Ready ? null : Localization.T("farm_download"); }
        }
        async void StartupLoad()
        {
            await ReadyAsync();
        }
        // Only a package already on disk is verified at startup; a first download waits until the
        // user launches the game.
        if (package.Exists && IsAvailable()) home.Loaded += (_, _) => StartupLoad();
        Window? game = null;
        vm.PreviewLauncher = async card =>
        {
            if (card.Id != "farm-208" || !IsAvailable()) return;
            // A second launch while the window exists restores and focuses it instead of opening
            // another.
            if (game != null)
            {
                if (game.WindowState == WindowState.Minimized) game.WindowState = WindowState.Normal;
                game.Activate();
                return;
            }
            // game is checked again because another launch may have opened a window while this one
            // awaited ReadyAsync.
            if (!await ReadyAsync() || game != null) return;
            var web = new WebView2 { CreationProperties = new CoreWebView2CreationProperties
            { UserDataFolder = Path.Combine(root, "Browser"), IsInPrivateModeEnabled = true } };
            var win = game = new Window { Title = "SOLLERIA • ไทยบ้านฟาร์ม", Width = 1152, Height = 740, MinWidth = 320, MinHeight = 450, Content = web, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // The timer compares against this snapshot, so switching projects closes the game.
            long gameGeneration = runtime.ProjectGeneration;
            FarmBridge? bridge = null;
            var accessWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Polled once a second; the Closed handler then stops this timer.
            accessWatch.Tick += delegate { if (!IsAvailable() || gameGeneration != runtime.ProjectGeneration) win.Close(); };
            accessWatch.Start();
            // Clearing runningFarm and game makes the test callbacks return false and lets the
            // next launch open a fresh window.
            win.Closed += delegate
            {
                accessWatch.Stop();
                runningFarm = null;
                bridge?.Dispose();
                web.Dispose();
                game = null;
                card.IsRunning = false;
            };
            try
            {
                win.Show(); card.IsRunning = true;
                await web.EnsureCoreWebView2Async();
                var core = web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsWebMessageEnabled = true;
                // Check mode keeps its own settings file, and the geometry file name is derived
                // from whichever file is chosen.
                var config = Path.Combine(root, check ? "check-settings.json" : "settings.json");
                // Upper bound for each slot of the 20-entry settings array; every slot must also
                // be at least zero.
                int[] limits = { 100, 100, 100, 1, 2, 1, 12, 4, 1, 1, 1000, 999999, 1, 0xE03F, 0x71FC0, 3, 3, 180, 600, 1 };
                // Upgrades shorter arrays by appending defaults, then validates, returning null
                // for malformed JSON or any out-of-range value. Example: a 10-entry array gains
                // 170 and then 10; slot 10 is rescaled as round(170/17)=10, times 10 is 100,
                // within the clamp of 50..300; then 1, the four-value block, 100, 8 and 1 follow,
                // reaching 20 entries.
                int[]? ReadPrefs(string json)
                {
                    try
                    {
                        var value = JsonSerializer.Deserialize<int[]>(json);
                        if (value is { Length: 10 }) value = [.. value, 170];
                        if (value is { Length: 11 }) value = [.. value, 10];
                        if (value is { Length: 12 }) { value[10] = Math.Clamp((int)Math.Round(value[10] / 17d) * 10, 50, 300); value = [.. value, 1]; }
                        if (value is { Length: 13 }) value = [.. value, 0x3F, 0x1FC0, 2, 0];
                        if (value is { Length: 17 }) value = [.. value, 100];
                        if (value is { Length: 18 }) value = [.. value, 8];
                        if (value is { Length: 19 }) value = [.. value, 1];
                        if (value is { Length: var n } && n == limits.Length)
                        {
                            // Rounds to the nearest multiple of 50, halves upward: 130 becomes 150
                            // and 124 becomes 100.
                            int phone = value[10];
                            if (phone is >= 50 and <= 1000) value[10] = (phone + 25) / 50 * 50;
                        }
                        // Besides the per-slot bounds, slots 13 and 14 must be non-zero and use
                        // only bits set in their limits, slot 17 must be at least 40 and slot 18
                        // at least 1.
                        return value is { Length: var n2 } && n2 == limits.Length && value[10] >= 50
                            && value[18] >= 1 && value[17] >= 40 && value[13] > 0 && value[14] > 0
                            && (value[13] & ~0xE03F) == 0 && (value[14] & ~0x71FC0) == 0
                            && value.Select((v, i) => v >= 0 && v <= limits[i]).All(v => v) ? value : null;
                    }
                    catch (JsonException) { return null; }
                }
                // -1 means no layout has been applied yet, so the first ApplyWindow always runs.
                int lastMode = -1, lastSize = -1;
                var geometry = config + ".window";
                int customWidth = 1152, customHeight = 740;
                // Stored as "width,height" and clamped to 320..7680 by 450..4320; any other
                // content keeps 1152x740.
                if ((!check || restore) && File.Exists(geometry))
                {
                    var parts = File.ReadAllText(geometry).Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var width)
                        && int.TryParse(parts[1], out var height)) { customWidth = Math.Clamp(width, 320, 7680); customHeight = Math.Clamp(height, 450, 4320); }
                }
                // Records the size only while the bordered custom preset (mode 0, size 0) shows in
                // the normal state, so preset or maximised sizes never overwrite it. Write
                // failures only go to the trace.
                void SaveCustomWindow()
                {
                    if (lastMode != 0 || lastSize != 0 || win.WindowState != WindowState.Normal) return;
                    customWidth = (int)win.ActualWidth; customHeight = (int)win.ActualHeight;
                    try { File.WriteAllText(geometry, $"{customWidth},{customHeight}"); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Trace.WriteLine(ex.Message); }
                }
                win.Closing += (_, _) => SaveCustomWindow();
                var prefs = new[] { 75, 70, 55, 1, 1, 0, 0, 2, 0, 1, 100, 10, 1, 0xE03F, 0x71FC0, 2, 0, 100, 8, 1 };
                if ((!check || restore) && File.Exists(config)) prefs = ReadPrefs(File.ReadAllText(config)) ?? prefs;
                // Does nothing when mode and size are unchanged, so messages that change other
                // slots leave the window alone; before switching, it saves the current custom
                // size.
                void ApplyWindow(int[] p)
                {
                    int mode = p[5], size = p[6];
                    if (lastMode == mode && lastSize == size) return;
                    SaveCustomWindow();
                    var area = SystemParameters.WorkArea;
                    // Borderless full screen: the style is changed in the normal state and only
                    // then maximised.
                    if (mode == 1)
                    {
                        win.WindowState = WindowState.Normal; win.WindowStyle = WindowStyle.None; win.ResizeMode = ResizeMode.NoResize;
                        win.WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        win.WindowState = WindowState.Normal; win.WindowStyle = WindowStyle.SingleBorderWindow; win.ResizeMode = ResizeMode.CanResize;
                        // Index 0 is the user's own outer window size; the others are content
                        // sizes that get the frame added below.
                        var presets = new[] { (customWidth, customHeight), (960, 600), (1152, 740), (1280, 720), (1600, 900),
                            (1920, 1080), (2560, 1440), (405, 720), (540, 960), (720, 1280), (1080, 1920), (720, 720), (1080, 1080) };
                        if (size >= 0)
                        {
                            var chosen = presets[size];
                            win.UpdateLayout();
                            // The frame is the window chrome around the web view, measured after
                            // UpdateLayout; it is zero for index 0 because that size already
                            // includes the chrome.
                            double frameWidth = size == 0 ? 0 : Math.Max(0, win.ActualWidth - web.ActualWidth);
                            double frameHeight = size == 0 ? 0 : Math.Max(0, win.ActualHeight - web.ActualHeight);
                            // Scales content down, never up, to fit the work area. Example:
                            // 1920x1080 with a 16x39 frame on a 1536x824 area gives fit
                            // min(1520/1920, 785/1080) = 0.727, so the window becomes 1412x824 and
                            // is then centred.
                            double fit = Math.Min(1, Math.Min((area.Width - frameWidth) / chosen.Item1, (area.Height - frameHeight) / chosen.Item2));
                            win.Width = Math.Round(chosen.Item1 * fit + frameWidth);
                            win.Height = Math.Round(chosen.Item2 * fit + frameHeight);
                            win.Left = area.Left + (area.Width - win.Width) / 2;
                            win.Top = area.Top + (area.Height - win.Height) / 2;
                        }
                    }
                    lastMode = mode; lastSize = size;
                }
                ApplyWindow(prefs);
                // Runs before page scripts on every document load, so the page starts from
                // window.farmPrefs.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.farmPrefs=" + JsonSerializer.Serialize(prefs));
                if (check) await core.AddScriptToExecuteOnDocumentCreatedAsync("window.farmLocalChecks=true");
                core.WebMessageReceived += (_, e) =>
                {
                    var p = ReadPrefs(e.WebMessageAsJson);
                    if (p == null) return;
                    ApplyWindow(p);
                    // Writing a side file and moving it over the settings file leaves the old file
                    // intact if the write fails.
                    try { File.WriteAllText(config + ".new", JsonSerializer.Serialize(p)); File.Move(config + ".new", config, true); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show("บันทึกค่าภาพและเสียงไม่ได้"); }
                };
                core.NewWindowRequested += (_, e) => e.Handled = true;
                bool first = true;
                // Only the first navigation, to the local game address, may proceed, and only with
                // access; later ones are cancelled.
                core.NavigationStarting += (_, e) => { e.Cancel = !first || !IsAvailable(); first = false; };
                // RunContinuationsAsynchronously keeps the awaiting launcher from resuming inside
                // the NavigationCompleted handler.
                var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                core.NavigationCompleted += (_, e) => ready.TrySetResult(e.IsSuccess);
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (_, e) =>
                {
                    // After access ends every request gets 403. The three known addresses are
                    // served from the verified package or the embedded icon; other http or https
                    // addresses get 404, and other schemes are left to the browser.
                    if (!IsAvailable())
                    { e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", ""); return; }
                    // The policy allows scripts from the page's origin and inline code, images
                    // only as data URLs or the icon address, and blocks everything else by
                    // default.
                    if (e.Request.Uri == "https://farm.solleria.invalid/")
                        e.Response = core.Environment.CreateWebResourceResponse(package.Read("Farm"), 200, "OK",
                            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; script-src 'self' 'unsafe-inline'; style-src 'unsafe-inline'; img-src data: https://farm.solleria.invalid/icons.png; font-src data:; media-src data:");
                    else if (e.Request.Uri == "https://farm.solleria.invalid/icons.png")
                        e.Response = core.Environment.CreateWebResourceResponse(Asset("Icons"), 200, "OK", "Content-Type: image/png");
                    else if (e.Request.Uri == "https://farm.solleria.invalid/traffic.js")
                        e.Response = core.Environment.CreateWebResourceResponse(package.Read("Traffic"), 200, "OK", "Content-Type: application/javascript");
                    else if (e.Request.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                };
                // runningFarm exposes this bridge to the rules panel's test callbacks.
                runningFarm = bridge = new FarmBridge(runtime, core, IsAvailable);
                if (phonePatch)
                {
                    win.Width = 430; win.Height = 800;
                    await core.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia",
                        JsonSerializer.Serialize(new { features = new[] { new { name = "prefers-reduced-motion", value = "reduce" } } }));
                }
                core.Navigate("https://farm.solleria.invalid/");
                // A failed navigation, or none finished within 15 seconds (WaitAsync then throws
                // TimeoutException), ends in the catch below.
                if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(15))) throw new IOException("โหลดฉากไม่สำเร็จ");
            }
            catch (Exception ex)
            {
                // Acts only while this window is still the current game; one that has already
                // closed has cleared game, so nothing is reported.
                if (game == win) { win.Close(); File.WriteAllText(Path.Combine(root, "error.txt"), ex.ToString()); MessageBox.Show("เปิดฟาร์มไม่สำเร็จ " + ex.Message); }
            }
        };
        home.Closed += delegate { game?.Close(); };
    }
}
/// <summary>
/// Holds the package bytes only after their SHA-256 hash matched the expected value; Read serves
/// nothing before that.
/// </summary>
sealed class FarmPackage(string root)
{
    readonly string file = Path.Combine(root, "games", "farm-208", "game.pack");
    byte[]? verified;
    public bool Exists => File.Exists(file);
    /// <summary>
    /// Ready is in memory only: a valid file on disk still needs EnsureAsync to load it.
    /// </summary>
    public bool Ready => verified != null;
    static bool Valid(byte[] data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)) == "B943B954F9CE49AA5888CCB7701CE972136438A34C5C342FCB8245E6B9F593FC";
    public async Task EnsureAsync(Func<string, CancellationToken, Task<byte[]>> download, CancellationToken ct)
    {
        if (Ready) return;
        // A local file over 32,000,000 bytes or with a wrong hash is ignored and fetched again.
        if (Exists && new FileInfo(file).Length <= 32000000L)
        {
            var local = await File.ReadAllBytesAsync(file, ct);
            if (Valid(local)) { verified = local; return; }
        }
        // The callback receives the expected hash and returns the whole package, which is checked
        // again before anything is written.
        var bytes = await download("B943B954F9CE49AA5888CCB7701CE972136438A34C5C342FCB8245E6B9F593FC", ct);
        if (!Valid(bytes)) throw new InvalidDataException("Invalid farm package");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The temporary file is moved over the target only after a full write; the finally removes
        // it if the move never happened.
        var temp = file + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, bytes, ct);
            // Cancellation after the write still stops before the move, keeping the old file.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, file, true);
            verified = bytes;
        }
        finally { File.Delete(temp); }
    }
    /// <summary>
    /// Opens a fresh read-only archive over the verified bytes on each call and returns the named
    /// entry fully decompressed into a new stream at position 0, which the caller owns. Throws
    /// InvalidOperationException before verification and InvalidDataException for a missing entry.
    /// </summary>
    public Stream Read(string name)
    {
        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(verified ??
            throw new InvalidOperationException(), false), System.IO.Compression.ZipArchiveMode.Read);
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException();
        using var source = entry.Open();
        var output = new MemoryStream((int)entry.Length);
        source.CopyTo(output);
        output.Position = 0;
        return output;
    }
}
