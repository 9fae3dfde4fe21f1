/*
 * Code-behind for an editor pane with a painting canvas and a layer list, adding keyboard
 * shortcuts and a hand-built drag-reorder for layer rows. A left press on a row arms it in
 * _rowPress. Moving past the system drag threshold turns it into a captured drag through
 * BeginRowDrag. Each later move auto-scrolls and re-aims the LayerInsertionAdorner line while
 * recording _rowGap. On release, the gap becomes a target index and the view model moves the
 * layer. Escape, lost capture, unload and an unseen button release go through CancelRowDrag, which
 * uses EndRowDrag to clear the cursor, the adorner and the capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace SOLLERIA.App.UI;

/// <summary>
/// Image Creator workspace: raster layers with painting tools in the
/// middle, and layer management plus artwork-fit actions on the right.
/// </summary>
public partial class ImageCreatorView
{
    /// <summary>
    /// Layer pressed for an armed row drag, or null. Armed on a quiet
    /// left-button press and only escalates to a real drag once the pointer
    /// travels past the system drag threshold.
    /// </summary>
    private ImageLayer? _rowPress;
    /// <summary>The layer being dragged, or null while no row drag is active.</summary>
    private ImageLayer? _rowDrag;
    /// <summary>Pointer position (in the layer list) when the row was pressed.</summary>
    private System.Windows.Point _rowPressPoint;
    /// <summary>
    /// Drop gap of an active row drag, as an insertion index 0..Count,
    /// or -1 when none.
    /// </summary>
    private int _rowGap = -1;
    /// <summary>Accent insertion line of an active row drag, or null.</summary>
    private LayerInsertionAdorner? _insertion;

    /// <summary>
    /// Edge band (in pixels) at the top and bottom of the layer list that
    /// triggers auto-scroll during a drag, so the layer stack can be reordered
    /// past the visible rows.
    /// </summary>
    private const double AutoScrollEdge = 18;

    public ImageCreatorView()
    {
        InitializeComponent();

        // Manual row drag-reorder: the stock ListBoxItem drag only picks
        // drags up from the bare item background (reliably only the bottom
        // cell), so move rows with our own gesture instead.
        LayerList.PreviewMouseLeftButtonDown += OnRowPress;
        // Preview (tunneling) handlers let the list see presses and moves before the row
        // containers inside it handle them.
        LayerList.PreviewMouseMove += OnRowMove;
        LayerList.PreviewMouseLeftButtonUp += OnRowRelease;
        LayerList.LostMouseCapture += delegate
        {
            // The IsMouseCaptured check ignores capture notifications while the list still holds
            // capture, so only a real loss to another element cancels the drag.
            if (_rowDrag is not null && !LayerList.IsMouseCaptured)
            {
                CancelRowDrag();
            }
        };
        // A live drag (and its capture) must not outlive the editor: a switch
        // unloads this control without a release to end it.
        Unloaded += delegate { CancelRowDrag(); };
    }

    /// <summary>
    /// Layer-panel field shortcuts, run in the tunneling phase so each row
    /// field is covered whether it is focused or hosts a dropdown. Enter
    /// commits a rename against the document right away — the same outcome as
    /// focus leaving the field, just without the extra click-away.
    /// </summary>
    private void OnFieldKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && _rowDrag is not null)
        {
            // Escape abandons an active row drag without moving the layer.
            CancelRowDrag();
            // Marking the key handled keeps Escape from also reaching the focused row or field.
            e.Handled = true;
            return;
        }
        // Delete removes the selected layer, but not while typing in a text
        // field or dropdown and not while a gesture owns the mouse.
        if (e.Key == System.Windows.Input.Key.Delete
            && System.Windows.Input.Keyboard.Modifiers is System.Windows.Input.ModifierKeys.None
            && System.Windows.Input.Mouse.Captured is null
            && e.OriginalSource is System.Windows.DependencyObject deleteSource
            && FindAncestor<TextBox>(deleteSource) is null
            && FindAncestor<ComboBox>(deleteSource) is null
            && Vm?.RemoveCommand is { } removeCommand
            && removeCommand.CanExecute(null))
        {
            // Handling the tunneling event first means the list and the focused row never also act
            // on this Delete.
            e.Handled = true;
            removeCommand.Execute(null);
            return;
        }
        if (e.Key == System.Windows.Input.Key.Enter &&
            e.OriginalSource is TextBox box && !box.AcceptsReturn)
        {
            // Pushes the text through its binding immediately; a box without a Text binding yields
            // null and nothing happens, and multi-line boxes are excluded so Enter still inserts a
            // newline there.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    /// <summary>
    /// Artwork fit: re-center and re-fit the artwork on the canvas (see
    /// <see cref="ImageCanvasSurface.FitArtwork"/>).
    /// </summary>
    private void FitArtwork(object sender, RoutedEventArgs e)
    {
        ArtworkCanvas.FitArtwork();
    }

    /// <summary>
    /// Null whenever the DataContext is not an ImageCreatorVm; each caller below checks for that
    /// before using it.
    /// </summary>
    private ImageCreatorVm? Vm => DataContext as ImageCreatorVm;

    /// <summary>Nearest ancestor of a known element type.</summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null && node is not T)
        {
            // Visuals are walked by visual parent, while content elements such as text runs have
            // none, so the logical parent is used for them; reaching the root yields null.
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return node as T;
    }

    private void OnRowPress(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any earlier armed press is dropped first, so a press outside a row leaves nothing armed.
        _rowPress = null;
        if (_rowDrag is not null)
        {
            return;
        }
        // The press is not marked handled, so normal row selection still happens; presses on a
        // row's inner text or icons resolve up to the enclosing item and its layer.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: ImageLayer layer })
        {
            _rowPress = layer;
            // Stored in list coordinates, the same space OnRowMove measures in.
            _rowPressPoint = e.GetPosition(LayerList);
        }
    }

    private void OnRowMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_rowPress is null && _rowDrag is null)
        {
            return;
        }
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            if (_rowDrag is not null)
            {
                // The button went up somewhere we never saw: cancel rather
                // than continue a drag nobody holds.
                CancelRowDrag();
            }
            _rowPress = null;
            return;
        }
        var point = e.GetPosition(LayerList);
        // Moves are consumed while a press is armed or a drag runs, so the rows below never see
        // them.
        e.Handled = true;
        // The press stays armed only while both axes are under their thresholds; passing either
        // one starts the drag.
        if (_rowDrag is null)
        {
            // Quiet jitter does not become a drag until the drag threshold.
            if (Math.Abs(point.Y - _rowPressPoint.Y) < SystemParameters.MinimumVerticalDragDistance
                && Math.Abs(point.X - _rowPressPoint.X) < SystemParameters.MinimumHorizontalDragDistance)
            {
                return;
            }
            // _rowPress cannot be null here, because the first check only lets a null press
            // through when a drag already exists.
            BeginRowDrag(_rowPress!);
            // BeginRowDrag refuses when there is no view model, fewer than two layers, or capture
            // is denied; the press is then disarmed and later moves exit at the first check.
            if (_rowDrag is null)
            {
                return;
            }
        }
        AutoScroll(point);
        UpdateRowGap(point);
    }

    /// <summary>
    /// Escalates an armed press into a drag: select the layer, seize the
    /// mouse, and set up the insertion-line adorner. Unlike a native ListBox
    /// item drag there is no OS drag-and-drop session involved, so a drop
    /// dragged out of the list still lands — the release is decided by this
    /// one captured gesture, whatever the pointer passes over on the way.
    /// </summary>
    private void BeginRowDrag(ImageLayer layer)
    {
        var vm = Vm;
        if (vm is null || vm.Document.Layers.Count < 2)
        {
            _rowPress = null;
            return;
        }
        // Capture keeps move and release events coming to the list after the pointer leaves it,
        // which is what lets an outside release still drop.
        if (!LayerList.CaptureMouse())
        {
            _rowPress = null;
            return;
        }
        _rowDrag = layer;
        _rowPress = null;
        if (!ReferenceEquals(vm.Selected, layer))
        {
            vm.Selected = layer;
        }
        // ForceCursor keeps the resize cursor over child rows that set their own; EndRowDrag
        // clears both values.
        LayerList.Cursor = System.Windows.Input.Cursors.SizeNS;
        LayerList.ForceCursor = true;
        var adornerLayer = AdornerLayer.GetAdornerLayer(LayerList);
        // Without an adorner layer the drag still works, only without a line; _insertion stays
        // null and Show is skipped.
        if (adornerLayer is not null)
        {
            _insertion = new LayerInsertionAdorner(LayerList);
            adornerLayer.Add(_insertion);
        }
    }

    private void OnRowRelease(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _rowPress = null;
        var layer = _rowDrag;
        if (layer is null)
        {
            return;
        }
        // Read before EndRowDrag, which resets _rowGap to -1.
        var gap = _rowGap;
        EndRowDrag();
        e.Handled = true;
        var vm = Vm;
        // A gap of -1 means no move ever found a visible row, so the drag ends with no change.
        if (vm is null || gap < 0)
        {
            return;
        }
        var from = vm.Document.Layers.IndexOf(layer);
        // -1 when the layer left the document during the drag.
        if (from < 0)
        {
            return;
        }
        // Ending past a gap after the dragged layer removes its own slot, so
        // shift that gap down one to land just past the dragged layer.
        var index = ImageManipulation.DropIndex(from, gap, vm.Document.Layers.Count);
        if (index != from)
        {
            vm.MoveLayerTo(layer, index);
        }
        // The collection rearranges under the selection; realize selection
        // and focus against the settled view model.
        LayerList.SelectedItem = vm.Selected;
        LayerList.ScrollIntoView(layer);
        // ContainerFromItem gives null for a row that is not realized, and focus is then skipped.
        if (LayerList.ItemContainerGenerator.ContainerFromItem(layer) is ListBoxItem item)
        {
            item.Focus();
        }
    }

    private void CancelRowDrag()
    {
        _rowPress = null;
        // With no drag running this only clears an armed press, so Unloaded and Escape can call it
        // at any time.
        if (_rowDrag is null)
        {
            return;
        }
        EndRowDrag();
    }

    private void EndRowDrag()
    {
        // Cleared before ReleaseMouseCapture so the LostMouseCapture handler it triggers finds no
        // drag and does not cancel again.
        _rowDrag = null;
        _rowGap = -1;
        // ClearValue rather than assigning a cursor restores whatever a style or parent would
        // supply.
        LayerList.ClearValue(FrameworkElement.CursorProperty);
        LayerList.ClearValue(FrameworkElement.ForceCursorProperty);
        if (_insertion is not null)
        {
            AdornerLayer.GetAdornerLayer(LayerList)?.Remove(_insertion);
            _insertion = null;
        }
        if (LayerList.IsMouseCaptured)
        {
            LayerList.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Auto-scroll: when the pointer hovers within a few pixels of the top or
    /// bottom edge of the layer list, nudge the inner ScrollViewer so the user
    /// can drag past the first or last visible row. Triggered on every drag
    /// move event while the drag is in progress; the ScrollViewer's own line
    /// step (one row per call) makes a press-and-hold glide smoothly enough.
    /// </summary>
    private void AutoScroll(System.Windows.Point point)
    {
        // The ScrollViewer is searched for in the list's template on each move; null when the
        // template provides none or is not yet applied.
        var viewer = FindDescendant<ScrollViewer>(LayerList);
        if (viewer is null)
        {
            return;
        }
        // Example: in a 300-pixel list, Y below 18 scrolls up one line and Y above 282 scrolls
        // down; since the mouse is captured, Y outside the list keeps scrolling too.
        if (point.Y < AutoScrollEdge)
        {
            viewer.LineUp();
        }
        else if (point.Y > LayerList.ActualHeight - AutoScrollEdge)
        {
            viewer.LineDown();
        }
    }

    /// <summary>
    /// Drop-target math used by <see cref="OnRowMove"/>: turn a pointer Y
    /// into the nearest insertion gap (0..Count in view order) and draw the
    /// accent insertion line there.
    /// </summary>
    private void UpdateRowGap(System.Windows.Point point)
    {
        // With no visible realized row the gap is -1, and the previous gap and line are kept.
        var (gap, y) = LayerInsertionAdorner.NearestGap(LayerList, point.Y);
        if (gap < 0)
        {
            return;
        }
        _rowGap = gap;
        _insertion?.Show(y);
    }

    /// <summary>Generic visual-tree descendant search; depth-first.</summary>
    private static T? FindDescendant<T>(DependencyObject node) where T : DependencyObject
    {
        // Each child's whole subtree is searched before its next sibling, so the first match in
        // that order wins.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T typed)
            {
                return typed;
            }
            if (FindDescendant<T>(child) is { } nested)
            {
                return nested;
            }
        }
        return default;
    }
}

/// <summary>
/// Adorner that draws an accent insertion line while a layer row is dragged
/// in the layer list. Hit-test invisible, so it never steals the pointer from
/// the ListBox that owns the drag.
/// </summary>
internal sealed class LayerInsertionAdorner : Adorner
{
    /// <summary>
    /// NaN means no line position yet; OnRender draws nothing until Show supplies one.
    /// </summary>
    private double _y = double.NaN;

    public LayerInsertionAdorner(UIElement adorned)
        : base(adorned)
    {
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Drop gap nearest a pointer Y, as an insertion index plus the list-space
    /// Y of its line: hovering above a row's middle aims at the gap before
    /// that row. Past the last row's middle the end gap (after the last
    /// visible row) is nearest.
    /// </summary>
    public static (int Gap, double Y) NearestGap(ListBox list, double y)
    {
        var count = list.Items.Count;
        var gap = -1;
        var gapY = 0.0;
        var lastEnd = 0.0;
        var last = -1;
        for (var index = 0; index < count; index++)
        {
            // Unrealized or hidden rows are skipped, so the gap only lands beside a visible row.
            if (list.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement element
                || !element.IsVisible)
            {
                continue;
            }
            var top = element.TranslatePoint(new Point(0, 0), list).Y;
            last = index;
            // Half the bottom margin places the line midway in the spacing between rows.
            lastEnd = top + element.ActualHeight + element.Margin.Bottom / 2;
            if (y < top + element.ActualHeight / 2)
            {
                gap = index;
                // Example: rows at top 0 and 30, 28 high, bottom margin 2: y=10 is above 14, so
                // gap 0 at Y -1, clamped to 1; y=20 gives gap 1 at Y 29; y=50 passes both middles
                // and falls to the end gap 2 at Y 30+28+1=59.
                gapY = top - element.Margin.Bottom / 2;
                break;
            }
        }
        if (last < 0)
        {
            return (-1, 0);
        }
        if (gap < 0)
        {
            gap = last + 1;
            gapY = lastEnd;
        }
        // Clamping keeps the line inside the list; Math.Max keeps the upper bound at least 1,
        // since Math.Clamp throws when the minimum exceeds the maximum.
        return (gap, Math.Clamp(gapY, 1, Math.Max(1, list.ActualHeight - 1)));
    }

    public void Show(double y)
    {
        // An unchanged position skips the repaint, since moves arrive far more often than the gap
        // changes.
        if (_y.Equals(y))
        {
            return;
        }
        _y = y;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (double.IsNaN(_y))
        {
            return;
        }
        // Falls back to RoyalBlue when no Brush.Primary resource can be found from the adorner.
        var accent = TryFindResource("Brush.Primary") as Brush ?? Brushes.RoyalBlue;
        var width = AdornedElement.RenderSize.Width;
        // Rounded to a whole pixel; the 2.5-high bar starts one pixel above it, inset 4 pixels
        // each side, with a white ring marker at the left end.
        var y = Math.Round(_y);
        dc.DrawRectangle(accent, null, new Rect(4, y - 1, Math.Max(0, width - 8), 2.5));
        dc.DrawEllipse(Brushes.White, new Pen(accent, 2), new Point(5, y + 0.25), 3.5, 3.5);
    }
}
