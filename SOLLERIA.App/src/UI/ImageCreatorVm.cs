/*
 * Composes an image from a stack of layers on a preset-sized canvas and keeps that stack saved as
 * a draft for the project it belongs to. Edits run through QueueDraft, which restarts a 550 ms
 * timer; when it ticks, or on Dispose, FlushDraft writes the preset, background, selection and
 * every layer to the runtime as an ImageDraft. ProjectChanged clears the scene and bumps a
 * generation counter. Each async load captures that counter before awaiting and drops its result
 * if the counter has moved. RestoreDraftAsync rebuilds the scene once per project while
 * _restoringDraft silences draft saves and per-layer events. SceneChanged requests a full
 * re-render and LayerMoved a position-only one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>
/// Holds one ImageDocument plus the selection. Disposing it flushes any pending draft and detaches
/// the layer handlers it attached.
/// </summary>
public sealed class ImageCreatorVm : ObservableObject, IDisposable
{
    private string? _draftProject; // the project this document belongs to — a later project never inherits it
    /// <summary>
    /// Acts as a debounce: each QueueDraft restarts it, so a save happens only after 550 ms with no
    /// further edits. It ticks on the dispatcher thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _draftTimer = new()
        { Interval = TimeSpan.FromMilliseconds(550) };
    /// <summary>
    /// Incremented by ProjectChanged. Async restores and inserts compare a captured copy after each
    /// await and abandon their work when it differs.
    /// </summary>
    private int _draftGeneration;
    /// <summary>
    /// _pendingDraft marks unsaved edits. _openedDraft lets RestoreDraftAsync run once until the
    /// next ProjectChanged. _restoringDraft blocks QueueDraft, MarkChanged and OnLayerChanged while
    /// a scene is being rebuilt.
    /// </summary>
    private bool _pendingDraft, _openedDraft, _restoringDraft;
    private readonly StudioRuntime _runtime;
    private readonly GiftPickerVm _picker;
    /// <summary>
    /// Receives a message and a flag; failures pass true and a finished export passes false.
    /// </summary>
    private readonly Action<string, bool> _status;
    private ImageLayer? _selected;
    private ImageCanvasPreset _preset;
    private bool _busy, _fontsLoaded, _disposed;
    private string _fontNotice = "", _exportName = "solleria-image";
    public bool CanEditDraft => !_restoringDraft;

    /// <summary>
    /// Stop followed by Start restarts the interval, so a burst of edits collapses into one save.
    /// Nothing is queued during a restore or after disposal.
    /// </summary>
    private void QueueDraft()
    {
        if (_restoringDraft || _disposed) return;
        _pendingDraft = true;
        _draftTimer.Stop();
        _draftTimer.Start();
    }

    /// <summary>
    /// Returns true when nothing is pending or a restore is running, and false when the runtime
    /// rejects the save or an I/O, access or cryptographic error occurs. On failure _pendingDraft
    /// stays set, so the next flush tries again.
    /// </summary>
    public bool FlushDraft()
    {
        // Stopping first keeps a queued tick from saving a second time right after an explicit
        // flush.
        _draftTimer.Stop();
        if (!_pendingDraft || _restoringDraft) return true;
        try
        {
            var model = new ImageDraft
            {
                Preset = Preset.Key,
                Background = BackgroundHex,
                Transparent = IsTransparent,
                Selected = Selected == null ? -1 : Document.Layers.IndexOf(Selected)
            };
            foreach (var layer in Document.Layers)
                model.Layers.Add(new ImageDraftLayer
                {
                    Kind = layer.Kind,
                    Name = layer.IsText ? "" : layer.DisplayName,
                    Media = layer.MediaReference,
                    GiftId = layer.SourceGift,
                    X = layer.X,
                    Y = layer.Y,
                    Width = layer.Width,
                    Height = layer.Height,
                    KeepAspect = layer.KeepAspect,
                    Text = layer.Text,
                    FontSize = layer.FontSize,
                    Font = layer.FontKey,
                    Bold = layer.Bold,
                    Fill = layer.FillHex,
                    OutlineOn = layer.OutlineEnabled,
                    Outline = layer.OutlineHex,
                    OutlineWidth = layer.OutlineWidth,
                    ShadowOn = layer.ShadowEnabled,
                    Shadow = layer.ShadowHex,
                    ShadowX = layer.ShadowX,
                    ShadowY = layer.ShadowY,
                    ShadowBlur = layer.ShadowBlur
                });
            // Writes to _draftProject rather than the runtime's current project, so the draft
            // lands in the project this scene was loaded for.
            if (!_runtime.SaveImageDraft(_draftProject, model)) return false;
            _pendingDraft = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Only the three listed exception types are reported here; any other exception
            // propagates to the caller.
            _status(Localization.T("status_save_failed"), true);
            return false;
        }
    }

    /// <summary>Resets the scene to the active project's state.</summary>
    public void ProjectChanged()
    {
        _draftGeneration++; // an image load from the previous project cannot modify this one
        _draftTimer.Stop();
        _pendingDraft = false;
        // While the flag is set, clearing the layers and resetting Selected queue no draft.
        // Without it, an empty scene would be saved into the new project.
        _restoringDraft = true;
        // Clear raises a Reset notification without OldItems, so OnLayersChanged cannot
        // unsubscribe these layers and it is done here.
        foreach (var layer in Document.Layers) layer.VisualChanged -= OnLayerChanged;
        Document.Layers.Clear();
        _preset = Presets[0];
        Document.Resize(_preset.Width, _preset.Height);
        Document.Transparent = true;
        Document.Background = System.Windows.Media.Colors.White;
        Selected = null;
        // The draft target switches to the new project only after the old scene is gone.
        _draftProject = _runtime.ActiveProjectId;
        // Clearing _openedDraft lets the next OpenDraft restore the new project's draft.
        _openedDraft = _restoringDraft = false;
        RaiseAll();
        SceneChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lets UI callers start the restore without awaiting it.
    /// </summary>
    public async void OpenDraft() => await RestoreDraftAsync();

    /// <summary>Rebuilds the scene once from the saved draft of the active project.</summary>
    internal async Task RestoreDraftAsync()
    {
        // The flag is set before loading, so a project with no draft is not asked again until
        // ProjectChanged.
        if (_openedDraft || _disposed) return;
        _openedDraft = true;
        var draft = _runtime.LoadImageDraft();
        if (draft == null) return;
        // Captured before the first await and checked after each image load.
        var generation = _draftGeneration;
        _restoringDraft = true;
        Raise(nameof(CanEditDraft));
        try
        {
            // An unknown preset key falls back to the first preset, portrait 1080x1920.
            _preset = Presets.FirstOrDefault(preset => preset.Key == draft.Preset) ?? Presets[0];
            Document.Resize(_preset.Width, _preset.Height);
            Document.Transparent = draft.Transparent;
            // An unparsable colour leaves the current background in place.
            if (ImageColors.TryParse(draft.Background, out var background)) Document.Background = background;
            // At most 64 entries are read, the same cap CanInsert enforces. A missing list counts
            // as empty.
            foreach (var data in (draft.Layers ?? new List<ImageDraftLayer>()).Take(64))
            {
                // Null entries and kinds outside the enum are skipped, so later layers shift down
                // one index.
                if (data == null || !Enum.IsDefined(data.Kind)) continue;
                System.Windows.Media.Imaging.BitmapSource? bitmap = null;
                // Only non-text layers whose reference parses with a PNG, JPEG, WebP or GIF
                // extension get a bitmap. The rest reach ForBitmap with null.
                if (data.Kind != ImageLayerKind.Text
                    && MediaCatalog.TryParseReference(data.Media, out var reference)
                    && reference.Extension is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif")
                {
                    var media = _runtime.Media.InspectPreview(data.Media);
                    if (media != null && media.State == MediaPreviewState.Ready)
                    {
                        try
                        {
                            // Decodes off the UI thread, using the same argument as on insert: 512
                            // for gift tiles, 2048 for pictures.
                            bitmap = await Task.Run(() => ImageBitmaps.Load(media.Path, data.Kind == ImageLayerKind.Gift ? 512 : 2048));
                        }
                        catch (Exception ex) when (ImageBitmaps.IsLoadFailure(ex)) { }
                    }
                }

                // If the project changed or the model was disposed during the load, the restore
                // stops without touching the document. ProjectChanged has already reset the flags.
                if (_disposed || generation != _draftGeneration) return;
                // The cost is 4 bytes per pixel, computed in long: 2048x2048 gives 16,777,216.
                // Over budget, the layer is still added, but without its bitmap.
                if (bitmap != null && !Document.CanAdd((long)bitmap.PixelWidth * bitmap.PixelHeight * 4)) bitmap = null;
                var layer = data.Kind == ImageLayerKind.Text
                    ? ImageLayer.ForText(data.Text ?? "")
                    : ImageLayer.ForBitmap(data.Kind, data.Name ?? "", bitmap, data.Width, data.Height);
                layer.MediaReference = data.Media ?? "";
                layer.SourceGift = data.GiftId ?? "";
                layer.X = data.X;
                layer.Y = data.Y;
                layer.KeepAspect = data.KeepAspect;
                layer.FontKey = data.Font;
                layer.FontSize = data.FontSize;
                layer.Bold = data.Bold;
                layer.FillHex = data.Fill;
                layer.OutlineEnabled = data.OutlineOn;
                layer.OutlineHex = data.Outline;
                layer.OutlineWidth = data.OutlineWidth;
                layer.ShadowEnabled = data.ShadowOn;
                layer.ShadowHex = data.Shadow;
                layer.ShadowX = data.ShadowX;
                layer.ShadowY = data.ShadowY;
                layer.ShadowBlur = data.ShadowBlur;
                Document.KeepReachable(layer);
                Document.Layers.Add(layer);
            }

            // The saved index is read against the rebuilt list; -1 or an index past its end leaves
            // nothing selected.
            Selected = draft.Selected >= 0 && draft.Selected < Document.Layers.Count ? Document.Layers[draft.Selected] : null;
        }
        finally
        {
            // Only the run that still owns the scene clears the flag. It then raises a single
            // SceneChanged for the whole batch of added layers.
            if (generation == _draftGeneration && !_disposed)
            {
                _restoringDraft = false;
                RaiseAll();
                SceneChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Raised for any change that needs a full re-render of the canvas.
    /// </summary>
    public event EventHandler? SceneChanged;

    /// <summary>A layer moved interactively — re-render without resetting the layer list.</summary>
    public event Action<ImageLayer>? LayerMoved;

    public ImageDocument Document { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<ImageFontChoice> FontChoices { get; } = new();

    /// <summary>
    /// Builds the three presets, loads the bundled fonts and wires the draft timer, the
    /// layer-collection handler and the commands.
    /// </summary>
    public ImageCreatorVm(StudioRuntime runtime, GiftPickerVm picker, Action<string, bool> status)
    {
        _runtime = runtime;
        _picker = picker;
        _status = status;
        Presets =
        [
            new ImageCanvasPreset("portrait", 1080, 1920),
            new ImageCanvasPreset("square", 1080, 1080),
            new ImageCanvasPreset("landscape", 1920, 1080)
        ];
        _draftProject = runtime.ActiveProjectId;
        _draftTimer.Tick += (_, _) => FlushDraft();
        _preset = Presets[0];
        Document.Resize(_preset.Width, _preset.Height);
        foreach (var font in ImageFonts.Bundled) FontChoices.Add(font);
        // Every add, remove or move in the stack passes through OnLayersChanged, which manages
        // layer handlers and queues a draft.
        Document.Layers.CollectionChanged += OnLayersChanged;
        // CanExecute results are refreshed through InvalidateRequerySuggested, called when IsBusy,
        // Selected or the stack changes.
        AddGiftCommand = new RelayCommand(_ => AddGift(), _ => CanInsert);
        // The returned task is discarded; AddImageAsync resets IsBusy in its own finally block.
        AddImageCommand = new RelayCommand(_ => { _ = AddImageAsync(); }, _ => CanInsert);
        AddTextCommand = new RelayCommand(_ => AddText(), _ => CanInsert);
        // MoveUp steps the selected layer toward index 0 and MoveDown steps it away from it.
        MoveUpCommand = new RelayCommand(_ => MoveSelected(-1), _ => CanMove(-1));
        MoveDownCommand = new RelayCommand(_ => MoveSelected(1), _ => CanMove(1));
        RemoveCommand = new RelayCommand(_ => RemoveSelected(), _ => Selected != null);
        ExportPngCommand = new RelayCommand(_ => { _ = ExportAsync(ImageExportFormat.Png); }, _ => CanExport);
        ExportJpgCommand = new RelayCommand(_ => { _ = ExportAsync(ImageExportFormat.Jpeg); }, _ => CanExport);
    }

    public IReadOnlyList<ImageCanvasPreset> Presets { get; }

    public ICommand AddGiftCommand { get; }

    public ICommand AddImageCommand { get; }

    public ICommand AddTextCommand { get; }

    public ICommand MoveUpCommand { get; }

    public ICommand MoveDownCommand { get; }

    public ICommand RemoveCommand { get; }

    public ICommand ExportPngCommand { get; }

    public ICommand ExportJpgCommand { get; }

    public bool IsBusy
    {
        get => _busy;
        // Invalidating the commands lets CanInsert and CanExport reflect the busy state
        // immediately.
        private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// New layers are blocked during async work and once the stack holds 64 layers.
    /// </summary>
    private bool CanInsert => !IsBusy && Document.Layers.Count < 64;

    private bool CanExport => !IsBusy && Document.Layers.Count > 0;

    public ImageLayer? Selected
    {
        get => _selected;
        set
        {
            // The selection is part of the draft, so a change queues a save and refreshes every
            // property that depends on it.
            if (!Set(ref _selected, value)) return;
            QueueDraft();
            Raise(nameof(HasSelection));
            Raise(nameof(IsTextSelected));
            Raise(nameof(IsImageSelected));
            Raise(nameof(SelectedFont));
            UpdateFontNotice();
            CommandManager.InvalidateRequerySuggested();
            SceneChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HasSelection => Selected != null;

    public bool IsTextSelected => Selected is { IsText: true };

    public bool IsImageSelected => Selected is { IsText: false };

    public string FontNotice
    {
        get => _fontNotice;
        private set => Set(ref _fontNotice, value);
    }

    /// <summary>Font of the selected text layer; setting it schedules a re-render.</summary>
    public ImageFontChoice? SelectedFont
    {
        // Returns null when the layer's font key is not in FontChoices, for example a machine font
        // before EnsureFonts has run.
        get
        {
            var layer = Selected;
            if (layer == null || !layer.IsText) return null;
            return FontChoices.FirstOrDefault(font => font.Key == layer.FontKey);
        }
        set
        {
            if (value == null || Selected is not { IsText: true } layer) return;
            layer.FontKey = value.Key;
            Raise(nameof(SelectedFont));
        }
    }

    public ImageCanvasPreset Preset
    {
        get => _preset;
        set
        {
            // A null preset is ignored. An actual change resizes the canvas before the scene is
            // re-rendered.
            if (value == null || !Set(ref _preset, value)) return;
            Document.Resize(value.Width, value.Height);
            MarkChanged();
        }
    }

    public bool IsTransparent
    {
        get => Document.Transparent;
        set
        {
            if (Document.Transparent == value) return;
            Document.Transparent = value;
            Raise(nameof(IsTransparent));
            MarkChanged();
        }
    }

    public string BackgroundHex
    {
        get => ImageColors.ToHex(Document.Background);
        set
        {
            if (ImageColors.TryParse(value, out var color))
            {
                // FromRgb discards any alpha in the input, so the background is always opaque;
                // transparency is controlled only by IsTransparent.
                color = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
                if (color != Document.Background)
                {
                    Document.Background = color;
                    MarkChanged();
                }
            }

            // Raised even for invalid input, so a bound field re-reads and shows the current
            // colour.
            Raise(nameof(BackgroundHex));
        }
    }

    /// <summary>
    /// The bundled typefaces always sit at the front of the picker; the machine's own
    /// fonts join once, on the first call.
    /// </summary>
    public void EnsureFonts()
    {
        if (_fontsLoaded) return;
        _fontsLoaded = true;
        // An ordinal key set stops machine fonts from duplicating the bundled entries already in
        // the list.
        var known = FontChoices.Select(font => font.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var font in ImageFonts.LoadAll())
            if (known.Add(font.Key)) FontChoices.Add(font);
        // The selection may now resolve against the enlarged font list.
        Raise(nameof(SelectedFont));
    }

    /// <summary>
    /// Re-reads localized labels for presets, layers and the font notice.
    /// </summary>
    public void RefreshLocalized()
    {
        foreach (var preset in Presets) preset.RefreshLocalized();
        foreach (var layer in Document.Layers) layer.RefreshLocalized();
        UpdateFontNotice();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Flushing happens before _disposed is set, so pending edits are still written.
        FlushDraft();
        _draftTimer.Stop();
        _disposed = true;
        Document.Layers.CollectionChanged -= OnLayersChanged;
        foreach (var layer in Document.Layers) layer.VisualChanged -= OnLayerChanged;
    }

    /// <summary>
    /// Detaches handlers from removed layers and attaches them to added ones.
    /// </summary>
    private void OnLayersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (ImageLayer layer in e.OldItems) layer.VisualChanged -= OnLayerChanged;
        if (e.NewItems != null)
            foreach (ImageLayer layer in e.NewItems)
            {
                // Unsubscribing first keeps a single handler even if a notification lists a layer
                // that is already subscribed.
                layer.VisualChanged -= OnLayerChanged;
                layer.VisualChanged += OnLayerChanged;
            }

        CommandManager.InvalidateRequerySuggested();
        // Any stack change queues a draft and a full re-render.
        MarkChanged();
    }

    /// <summary>
    /// Position-only changes raise LayerMoved instead of SceneChanged, so the layer list is not
    /// rebuilt. Other changes refresh the font notice when they affect the selected layer.
    /// </summary>
    private void OnLayerChanged(ImageLayer layer, bool positionOnly)
    {
        if (_restoringDraft) return; // a restore batches its changes into one final event
        QueueDraft();
        Document.KeepReachable(layer);
        if (positionOnly)
        {
            LayerMoved?.Invoke(layer);
            return;
        }

        if (ReferenceEquals(layer, Selected)) UpdateFontNotice();
        SceneChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MarkChanged()
    {
        if (_restoringDraft) return;
        QueueDraft();
        SceneChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateFontNotice()
    {
        // The notice is empty unless a text layer is selected and its resolved font cannot draw
        // all of its text in the current weight.
        if (Selected is not { IsText: true } layer)
        {
            FontNotice = "";
            return;
        }

        var font = ImageFonts.Resolve(layer.FontKey);
        FontNotice = ImageFonts.CoversText(font, layer.RenderText, layer.Bold)
            ? ""
            : Localization.F("img_font_fallback", font.Label);
    }

    private void Insert(ImageLayer layer)
    {
        // Centres the layer, then clamps it. Example: a 256x256 layer on a 1080x1920 canvas starts
        // at (412, 832).
        var position = Document.ClampPosition(layer, (Document.Width - layer.Width) / 2,
            (Document.Height - layer.Height) / 2);
        layer.X = position.X;
        layer.Y = position.Y;
        // New layers go in at index 0 and become the selection.
        Document.Layers.Insert(0, layer);
        Selected = layer;
    }

    /// <summary>Scales a bitmap to occupy roughly the given share of the canvas's short side.</summary>
    private (double Width, double Height) FitSize(System.Windows.Media.Imaging.BitmapSource bitmap, double share)
    {
        // Never scales a bitmap up, and neither side goes below 8. Example: canvas 1080x1920 with
        // share 0.35 gives a target of 378, and a 512x256 bitmap scales by 0.738 to 378x189.
        var target = Math.Min(Document.Width, Document.Height) * share;
        var scale = Math.Min(1d, target / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        return (Math.Max(8, Math.Round(bitmap.PixelWidth * scale)), Math.Max(8, Math.Round(bitmap.PixelHeight * scale)));
    }

    private void AddText()
    {
        if (!CanInsert) return;
        Insert(ImageLayer.ForText(Localization.T("img_text_default")));
    }

    private void AddGift()
    {
        if (!CanInsert) return;
        // The picker's callback starts the insert without awaiting it.
        _picker.Open("", (id, name) => _ = InsertGiftAsync(id, name), false, false);
    }

    /// <summary>
    /// A gift layer draws the picker's cached tile, imported as managed media. With
    /// no cached image the layer is a labelled placeholder instead.
    /// </summary>
    private async Task InsertGiftAsync(string id, string name)
    {
        // An empty id, or another operation still running, means no insert.
        if (id.Length == 0 || IsBusy) return;
        var generation = _draftGeneration;
        IsBusy = true;
        try
        {
            System.Windows.Media.Imaging.BitmapSource? bitmap = null;
            var reference = "";
            var cached = await _picker.GetLocalImagePathAsync(id);
            if (cached != null)
            {
                try
                {
                    reference = await _runtime.ImportMediaAsync(cached);
                    var managed = _runtime.Media.InspectPreview(reference);
                    // Only a Ready preview is decoded; any other state leaves the bitmap null.
                    if (managed.State == MediaPreviewState.Ready) bitmap = await Task.Run(() => ImageBitmaps.Load(managed.Path, 512));
                }
                catch (Exception ex) when (ImageBitmaps.IsLoadFailure(ex)) { bitmap = null; }
            }

            if (_disposed || _draftGeneration != generation) return;
            // A layer without a bitmap counts as zero bytes against the budget.
            if (!Document.CanAdd(bitmap == null ? 0 : (long)bitmap.PixelWidth * 4 * bitmap.PixelHeight))
            {
                _status(Localization.T("img_limit_reached"), true);
                return;
            }

            var label = name.Length > 0 ? name : Localization.F("img_gift_fallback_name", id);
            // A layer without a tile becomes a 256x256 box labelled with the gift name or the
            // fallback text.
            var (width, height) = bitmap != null ? FitSize(bitmap, 0.35) : (256d, 256d);
            var layer = ImageLayer.ForBitmap(ImageLayerKind.Gift, label, bitmap, width, height);
            layer.MediaReference = reference;
            layer.SourceGift = id;
            Insert(layer);
            // The placeholder is still inserted, and the user is warned afterwards.
            if (bitmap == null) _status(Localization.T("img_gift_unavailable"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddImageAsync()
    {
        if (!CanInsert) return;
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = Localization.T("img_choose_image"),
            Filter = Localization.T("img_image_filter") + "|*.png;*.jpg;*.jpeg;*.webp;*.gif",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;
        var picked = dialog.FileName;
        var generation = _draftGeneration;
        IsBusy = true;
        try
        {
            // Probing first means a file that fails here is never imported into managed media.
            await Task.Run(() => ImageBitmaps.Probe(picked));
            var reference = await _runtime.ImportMediaAsync(picked);
            var managed = _runtime.Media.InspectPreview(reference);
            // A managed copy that is not ready is raised as an I/O failure and handled with the
            // other load errors.
            if (managed.State != MediaPreviewState.Ready) throw new IOException("Managed image is unavailable.");
            var bitmap = await Task.Run(() => ImageBitmaps.Load(managed.Path, 2048));
            if (_disposed || _draftGeneration != generation) return;
            if (!Document.CanAdd((long)bitmap.PixelWidth * 4 * bitmap.PixelHeight))
            {
                _status(Localization.T("img_limit_reached"), true);
                return;
            }
            var name = MediaCatalog.TryParseReference(reference, out var metadata)
                ? metadata.DisplayName
                : System.IO.Path.GetFileName(picked);
            // Pictures take up to 70% of the canvas's short side, twice the share given to gift
            // tiles.
            var (width, height) = FitSize(bitmap, 0.7);
            var layer = ImageLayer.ForBitmap(ImageLayerKind.Picture, name, bitmap, width, height);
            layer.MediaReference = reference;
            Insert(layer);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ImageBitmaps.IsLoadFailure(ex))
        {
            // A full disk gets its own message; other load failures share the generic import
            // message.
            _status(Localization.T(MediaCatalog.IsDiskFull(ex) ? "media_disk_full" : "img_import_failed"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanMove(int delta)
    {
        if (Selected == null) return false;
        var index = Document.Layers.IndexOf(Selected);
        // With three layers and the first one selected, CanMove(-1) is false and CanMove(1) is
        // true.
        return index >= 0 && index + delta >= 0 && index + delta < Document.Layers.Count;
    }

    private void MoveSelected(int delta)
    {
        var layer = Selected; if (layer == null) return;
        var index = Document.Layers.IndexOf(layer);
        if (index >= 0) MoveLayerTo(layer, index + delta);
    }

    /// <summary>Moves a layer to the given stack position, keeping the current selection.</summary>
    public bool MoveLayerTo(ImageLayer layer, int index)
    {
        var selected = Selected;
        if (!Document.MoveLayerTo(layer, index)) return false;
        if (!ReferenceEquals(Selected, selected)) Selected = selected;
        CommandManager.InvalidateRequerySuggested();
        return true;
    }

    private void RemoveSelected()
    {
        var layer = Selected;
        if (layer == null) return;
        if (!StudioDialog.Confirm(Localization.T("img_remove_title"),
            Localization.F("img_remove_message", layer.DisplayName),
            Localization.T("img_remove_confirm"), DialogTone.Danger,
            null, null)) return;
        var index = Document.Layers.IndexOf(layer);
        Document.Layers.Remove(layer);
        // Selects the layer now at the removed index, or the last layer. Removing index 2 of three
        // layers selects the new index 1.
        Selected = Document.Layers.Count == 0 ? null : Document.Layers[Math.Min(index, Document.Layers.Count - 1)];
    }

    private async Task ExportAsync(ImageExportFormat format)
    {
        if (!CanExport) return;
        // Layers without a bitmap would export as placeholders, so the user must confirm first.
        if (Document.Layers.Any(layer => layer.IsPlaceholder))
        {
            if (!StudioDialog.Confirm(Localization.T("img_placeholder_title"),
                Localization.T("img_placeholder_message"), Localization.T("img_placeholder_confirm"),
                DialogTone.Warning, null, null)) return;
        }

        var png = format == ImageExportFormat.Png;
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = Localization.T(png ? "img_export_png" : "img_export_jpg"),
            FileName = _exportName,
            Filter = png ? "PNG (*.png)|*.png" : "JPEG (*.jpg)|*.jpg;*.jpeg",
            DefaultExt = png ? ".png" : ".jpg",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true) return;
        var target = ImageComposer.NormalizeExportPath(dialog.FileName, format);
        // The dialog's overwrite prompt covered only the typed name. If normalisation changed the
        // path to an existing file, a second confirmation is needed.
        if (!string.Equals(target, dialog.FileName, StringComparison.OrdinalIgnoreCase)
            && System.IO.File.Exists(target))
        {
            if (!StudioDialog.Confirm(Localization.T("img_overwrite_title"),
                Localization.F("img_overwrite_message", System.IO.Path.GetFileName(target)),
                Localization.T("img_overwrite_confirm"), DialogTone.Warning,
                null, null)) return;
        }

        IsBusy = true;
        try
        {
            // Rendering runs on the calling thread; only writing the file moves to a worker.
            var pixels = ImageComposer.Render(Document, format);
            await Task.Run(() => ImageComposer.WriteFile(pixels, format, target));
            // The last exported name becomes the default for the next export.
            _exportName = System.IO.Path.GetFileNameWithoutExtension(target);
            _status(Localization.F("img_export_done", System.IO.Path.GetFileName(target)), false);
        }
        catch (Exception ex) when (ImageBitmaps.IsLoadFailure(ex))
        {
            _status(Localization.T("img_export_failed"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
