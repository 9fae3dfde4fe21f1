/*
 * Backs the rehearsal stack on the test page: the overlay rows a practice run shows, each a source
 * that RehearsalLayout.Link knows, added by its key or by a pasted overlay link. Every change is
 * saved at once through StudioRuntime.SaveRehearsal for the project the rows were loaded from; the
 * rows come from LoadRehearsal when the test page opens and after a project switch. Each row
 * previews its overlay page with practice=1 at its fractions of a 16:9 frame (9:16 when not
 * Landscape).
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed class RehearsalStackVm : ObservableObject
{
    private readonly StudioRuntime _runtime;
    private readonly Action<string, bool> _status;
    private RehearsalLayout _layout = new();
    private string _project = "";
    private string _source = LiveOverlayWidgets.All[0];
    private string _pastedLink = "";

    public RehearsalStackVm(StudioRuntime runtime, Action<string, bool> status)
    {
        _runtime = runtime;
        _status = status;
        AddCommand = new RelayCommand(_ => Add(Source), _ => Rows.Count < RehearsalLayout.MaxLayers);
        AddLinkCommand = new RelayCommand(_ => AddLink(), _ => Rows.Count < RehearsalLayout.MaxLayers);
        RemoveCommand = new RelayCommand(p =>
        {
            if (p is RehearsalRowVm row && _layout.Layers.Remove(row.Layer)) { Rows.Remove(row); Save(); }
        });
    }

    /// <summary>The keys Link accepts: the live widgets, the countdown, the wins and the five action screens.</summary>
    public IReadOnlyList<string> Sources { get; } =
        [.. LiveOverlayWidgets.All, "countdown", "wins", .. Enumerable.Range(1, 5).Select(n => "screen-" + n)];
    public ObservableCollection<RehearsalRowVm> Rows { get; } = [];
    public ICommand AddCommand { get; }
    public ICommand AddLinkCommand { get; }
    public ICommand RemoveCommand { get; }
    public string Source { get => _source; set => Set(ref _source, value); }
    public string PastedLink { get => _pastedLink; set => Set(ref _pastedLink, value ?? ""); }

    public bool Landscape
    {
        get => _layout.Landscape;
        set
        {
            if (value == _layout.Landscape) return;
            _layout.Landscape = value;
            Raise(); Raise(nameof(FrameWidth)); Raise(nameof(FrameHeight));
            foreach (var row in Rows) row.Reframe();
            Save();
        }
    }

    public double FrameWidth => Landscape ? 1600 : 900;
    public double FrameHeight => Landscape ? 900 : 1600;

    /// <summary>The project id is read with the stack, so later saves go to the project shown.</summary>
    public void Reload()
    {
        _project = _runtime.ActiveProjectId;
        _layout = _runtime.LoadRehearsal();
        Rows.Clear();
        foreach (var layer in _layout.Layers) Rows.Add(new RehearsalRowVm(this, layer, PreviewUrl(layer.Source)));
        RaiseAll();
    }

    /// <summary>Copies of one source step apart, so the new row is placed with the count already stacked.</summary>
    private void Add(string source)
    {
        if (Rows.Count >= RehearsalLayout.MaxLayers) { _status(Localization.T("reh_stack_full"), true); return; }
        var layer = RehearsalLayout.PlaceNew(source, _layout.Layers.Count(l => l.Source == source));
        _layout.Layers.Add(layer);
        Rows.Add(new RehearsalRowVm(this, layer, PreviewUrl(source)));
        Save();
    }

    /// <summary>A link that Identify does not name adds nothing and says so.</summary>
    private void AddLink()
    {
        if (RehearsalLayout.Identify(_runtime, PastedLink) is not { } source)
        { _status(Localization.T("reh_link_unknown"), true); return; }
        PastedLink = "";
        Add(source);
    }

    private string PreviewUrl(string source)
    {
        var link = RehearsalLayout.Link(_runtime, source) ?? "";
        return link + (link.Contains('?') ? "&" : "?") + "practice=1";
    }

    /// <summary>
    /// A save refused because another project is now active, or one that fails, shows the stack as
    /// it is stored.
    /// </summary>
    internal void Save()
    {
        try { if (_runtime.SaveRehearsal(_project, _layout)) return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { _status(Localization.T("reh_save_failed") + " " + ex.Message, true); }
        Reload();
    }
}

/// <summary>One row of the stack; its frame numbers are the layer's fractions of the stack's frame.</summary>
public sealed class RehearsalRowVm : ObservableObject
{
    private readonly RehearsalStackVm _stack;

    internal RehearsalRowVm(RehearsalStackVm stack, RehearsalLayer layer, string previewUrl)
    {
        _stack = stack;
        Layer = layer;
        PreviewUrl = previewUrl;
    }

    internal RehearsalLayer Layer { get; }
    public string Source => Layer.Source;
    public string PreviewUrl { get; }
    public bool Visible
    {
        get => Layer.Visible;
        set { if (value == Layer.Visible) return; Layer.Visible = value; Raise(); _stack.Save(); }
    }
    public double Left => Layer.X * _stack.FrameWidth;
    public double Top => Layer.Y * _stack.FrameHeight;
    public double Width => Layer.Width * _stack.FrameWidth;
    public double Height => Layer.Height * _stack.FrameHeight;

    internal void Reframe() => RaiseAll();
}
