/*
 * The studio's main window: a border around the stage grid, where the pages (MainWindow.xaml) and
 * add-ons such as the farm rules panel are placed, bound to the studio view model. It raises the
 * account menu's sign-out and admin requests for App, shows the signed-in account, and keeps the
 * folder that update downloads go to. It also owes the view model what only a window can do: a
 * close that pending edits can veto, the shown/minimised state, the keys pressed while a shortcut
 * is being recorded, and the global hotkeys (emergency stop on Ctrl+Shift+F12, which the soundboard
 * refuses to capture; the speech toggle; the win counter keys; the soundboard's shortcuts).
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using SOLLERIA.App.Services;
using SOLLERIA.App.UI;

namespace SOLLERIA.App;

public sealed partial class MainWindow : Window
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    // Ctrl+Shift+F12 in the soundboard's code layout (0x800 | modifiers << 8 | virtual key).
    internal const int EmergencyStopKey = 0x800 | (int)(ModifierKeys.Control | ModifierKeys.Shift) << 8 | 0x7B;
    private readonly StudioViewModel _vm;
    private readonly Dictionary<int, Action> _hotkeys = new();
    private IntPtr _hwnd;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public MainWindow(StudioViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        Closing += (_, e) => { if (!e.Cancel && !_vm.ConfirmPendingEdits("confirm_close_unsaved")) e.Cancel = true; };
        Closed += (_, _) => { UnregisterHotkeys(); _hwnd = IntPtr.Zero; };
        StateChanged += (_, _) => _vm.SetWindowShown(WindowState != WindowState.Minimized);
        PreviewKeyDown += OnPreviewKeyDown;
        SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwnd = source.Handle;
            source.AddHook(OnMessage);
            RegisterHotkeys();
        };
        _vm.Soundboard.ShortcutsChanged += (_, _) => RegisterHotkeys();
        _vm.Wins.KeysChanged += RegisterHotkeys;
        _vm.SpeechShortcutChanged += RegisterHotkeys;
        _vm.ProjectReloaded += (_, _) => RegisterHotkeys();
    }

    public event EventHandler? SignOutRequested;
    public event EventHandler? AdminRequested;
    public string? UpdateDirectory { get; private set; }

    public void InitializeUpdates(string directory) => UpdateDirectory = directory;

    internal void ShowAccount(StudioAccount account)
    {
        AccountName.Text = account.Name;
        AdminButton.Visibility = account.CanManage ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = Visibility.Visible;
    }

    public void RequestSignOut() => SignOutRequested?.Invoke(this, EventArgs.Empty);
    public void RequestAdmin() => AdminRequested?.Invoke(this, EventArgs.Empty);

    private void OnSignOut(object sender, RoutedEventArgs e) => RequestSignOut();
    private void OnAdmin(object sender, RoutedEventArgs e) => RequestAdmin();
    private void OnEmergencyStop(object sender, RoutedEventArgs e) => _vm.EmergencyStop();

    /// <summary>
    /// Sends keys to whichever shortcut is being recorded: an action step's keys, a soundboard
    /// chord, the speech toggle or a win counter key. A chord another shortcut already uses is
    /// refused with the owner's note.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm.HandleRecordingKey(e)) { e.Handled = true; return; }
        var key = KeyCapture.ActualKey(e);
        var modifiers = Keyboard.Modifiers;
        if (_vm.Soundboard.IsRecording)
        {
            _vm.Soundboard.RecordKey(key, modifiers);
            e.Handled = true;
            return;
        }
        if (!_vm.RecordingSpeechShortcut && _vm.Wins.Recording == 0) return;
        e.Handled = true;
        // Modifiers alone wait for the rest of the chord.
        if (KeyCapture.IsModifier(key) || e.IsRepeat) return;
        var code = SpeechToggleKeys.Capture(key, modifiers);
        var soundboardKeys = _vm.Soundboard.DesiredShortcutKeys;
        if (_vm.RecordingSpeechShortcut)
        {
            if (code == 0 || soundboardKeys.Contains(code) || code == _vm.Wins.PlusKey || code == _vm.Wins.MinusKey)
                _vm.SetSpeechShortcutNote("speech_key_taken");
            else _vm.StoreSpeechShortcut(code);
            return;
        }
        var other = _vm.Wins.Recording == 1 ? _vm.Wins.MinusKey : _vm.Wins.PlusKey;
        if (code == 0 || soundboardKeys.Contains(code) || code == other || code == _vm.SpeechShortcut) _vm.Wins.KeyError();
        else _vm.Wins.SetKey(_vm.Wins.Recording, code);
    }

    /// <summary>
    /// Registers every global hotkey again. While any shortcut is being recorded only the
    /// emergency stop stays registered, so the recorded chord reaches PreviewKeyDown.
    /// </summary>
    private void RegisterHotkeys()
    {
        if (_hwnd == IntPtr.Zero) return;
        UnregisterHotkeys();
        _vm.SetHotkeyRegistered(Register(EmergencyStopKey, _vm.EmergencyStop));
        if (_vm.Soundboard.IsRecording || _vm.RecordingSpeechShortcut || _vm.Wins.Recording != 0) return;
        if (_vm.SpeechShortcut != 0) Register(_vm.SpeechShortcut, () => _vm.SpeechAutoRead = !_vm.SpeechAutoRead);
        if (_vm.Wins.PlusKey != 0) Register(_vm.Wins.PlusKey, () => _vm.Wins.Add.Execute(null));
        if (_vm.Wins.MinusKey != 0) Register(_vm.Wins.MinusKey, () => _vm.Wins.Subtract.Execute(null));
        var conflicts = new List<int>();
        foreach (var code in _vm.Soundboard.DesiredShortcutKeys.Distinct().ToList())
            if (!Register(code, () => _vm.Soundboard.PlayShortcut(code))) conflicts.Add(code);
        _vm.Soundboard.ReportShortcutConflicts(conflicts);
    }

    private bool Register(int code, Action press)
    {
        var (modifiers, key) = SoundboardSettings.DecodeShortcut(code);
        if (key == Key.None) return false;
        var id = _hotkeys.Count + 1;
        if (!RegisterHotKey(_hwnd, id, (uint)modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key))) return false;
        _hotkeys[id] = press;
        return true;
    }

    private void UnregisterHotkeys()
    {
        foreach (var id in _hotkeys.Keys) UnregisterHotKey(_hwnd, id);
        _hotkeys.Clear();
    }

    private IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && _hotkeys.TryGetValue(wParam.ToInt32(), out var press))
        {
            press();
            handled = true;
        }
        return IntPtr.Zero;
    }
}
