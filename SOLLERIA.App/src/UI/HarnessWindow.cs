/*
 * The test-harness game's window. It shows the runtime's harness state (blocks, jumps, the viewer
 * whose gift moved it last, and the last key the window received with a key count) and redraws
 * whenever the runtime raises HarnessChanged. Keys pressed while it has focus are named through
 * KeyCapture.HarnessName and recorded on the runtime, so key-press actions can be checked here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed class HarnessWindow : Window
{
    private readonly StudioRuntime _rt;
    private readonly TextBlock _state = new() { FontSize = 22, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };

    public HarnessWindow(StudioRuntime runtime)
    {
        _rt = runtime;
        Title = Localization.T("library_harness_title");
        Width = 520;
        Height = 320;
        Content = _state;
        _rt.HarnessChanged += OnHarnessChanged;
        Closed += (_, _) => _rt.HarnessChanged -= OnHarnessChanged;
        Render();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (KeyCapture.HarnessName(e) is { } name) _rt.RecordHarnessKey(name);
        e.Handled = true;
    }

    // HarnessChanged is raised on whichever thread changed the state.
    private void OnHarnessChanged() => Dispatcher.BeginInvoke(Render);

    private void Render() => _state.Text =
        $"Blocks: {_rt.Blocks}\nJumps: {_rt.Jumps}\n" +
        $"Viewer: {_rt.HarnessViewer?.DisplayName ?? "—"}\n" +
        $"Keys: {_rt.HarnessKeyCount}  {_rt.HarnessLastKey}";
}
