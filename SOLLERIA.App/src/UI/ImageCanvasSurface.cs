using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public sealed class ImageCanvasSurface : FrameworkElement
{
	/// <summary>
	/// Margin in pixels kept clear on each side when fitting the artwork.
	/// </summary>
	private const double Padding = 12;
	private const double HandleSize = 10;
	/// <summary>
	/// Half-width of the square around each corner that counts as a handle hit, in screen pixels,
	/// so the grab area stays 18 pixels wide at every zoom.
	/// </summary>
	private const double HandleHit = 9;
	/// <summary>
	/// Built once and frozen, so every instance shares the same brush.
	/// </summary>
	private static readonly Brush Checker = CreateChecker();

	/// <summary>
	/// Zoom as a percentage on top of the fit scale; coercion holds it between 25 and 400, so 500
	/// becomes 400.
	/// </summary>
	public static readonly DependencyProperty ViewZoomProperty =
		DependencyProperty.Register(nameof(ViewZoom), typeof(double), typeof(ImageCanvasSurface),
			new FrameworkPropertyMetadata(100d, OnViewZoomChanged, (_, value) => Math.Clamp((double)value, 25, 400)));
	/// <summary>
	/// Effective scale against document pixels, times 100, written only by UpdateTransform; with a
	/// fit of 0.5 and ViewZoom 200 it reads 100.
	/// </summary>
	private static readonly DependencyPropertyKey ZoomPercentPropertyKey =
		DependencyProperty.RegisterReadOnly(nameof(ZoomPercent), typeof(double), typeof(ImageCanvasSurface),
			new PropertyMetadata(100d));
	public static readonly DependencyProperty ZoomPercentProperty = ZoomPercentPropertyKey.DependencyProperty;

	public double ZoomPercent => (double)GetValue(ZoomPercentProperty);
	public double ViewZoom
	{
		get => (double)GetValue(ViewZoomProperty);
		set => SetValue(ViewZoomProperty, value);
	}

	/// <summary>
	/// Converts the anchor to document space with the old transform, applies the new zoom, then
	/// shifts the pan by how far that document point moved on screen. Example: anchor x 300, origin
	/// 100 and scale 1 give document x 200; at scale 1.2 with origin 80 it lands at 320, so the pan
	/// moves by -20. RefreshViewport then clamps the pan again, so near the artwork edge the point
	/// can still drift.
	/// </summary>
	private static void OnViewZoomChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		var surface = (ImageCanvasSurface)sender;
		// Without a cursor anchor the zoom centres on the middle of the control.
		var anchor = surface._zoomAnchor ?? new Point(surface.RenderSize.Width / 2, surface.RenderSize.Height / 2);
		var document = surface.ToDocument(anchor);
		surface.UpdateTransform();
		// Keep the artwork point under the anchor.
		var screen = surface.ToScreen(new Rect(document, new Size(0, 0))).Location;
		surface._pan += anchor - screen;
		surface.RefreshViewport();
	}
	/// <summary>
	/// SetCurrentValue changes the zoom without replacing a binding; if it is already 100 no change
	/// callback runs, which is why the pan reset and refresh happen here directly.
	/// </summary>
	public void FitArtwork()
	{
		SetCurrentValue(ViewZoomProperty, 100.0);
		_pan = new Vector(0, 0);
		RefreshViewport();
	}

	/// <summary>
	/// The chrome is drawn in screen coordinates from the new transform, and InvalidateVisual
	/// repaints the border and checker in OnRender.
	/// </summary>
	private void RefreshViewport()
	{
		UpdateTransform();
		DrawChrome();
		InvalidateVisual();
	}
	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		// Keep a running pan/zoom intact even if the pointer leaves the canvas.
		if (IsMouseCaptured) return;
		// Alt + wheel zooms around the cursor.
		if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) != 0)
		{
			// Set only for the duration of SetCurrentValue, whose change callback runs
			// synchronously and reads it.
			_zoomAnchor = e.GetPosition(this);
			// One notch of 120 multiplies the zoom by 1.2 and a notch back divides by 1.2; smaller
			// deltas give fractional powers.
			SetCurrentValue(ViewZoomProperty, ViewZoom * Math.Pow(1.2, e.Delta / 120d));
			_zoomAnchor = null;
			e.Handled = true;
		}
		else if (Keyboard.Modifiers == ModifierKeys.None)
		{
			// Plain wheel pans vertically, a convenient scroll-wheel reflex.
			_pan.Y += e.Delta * 0.48;
			// One notch moves 57.6 pixels; when the artwork fits vertically, the clamp in
			// UpdateTransform forces the pan back to 0, so the wheel has no visible effect.
			RefreshViewport();
			e.Handled = true;
		}
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.ChangedButton != MouseButton.Middle) return;
		// Keep a running pan/zoom intact even if the pointer leaves the canvas.
		if (IsMouseCaptured) return;
		// If capture fails no pan starts and the event stays unhandled.
		if (!CaptureMouse()) return;
		Focus();
		// The pan follows the pointer's offset from this point, added to the pan saved beside it.
		_panStart = e.GetPosition(this);
		_panAtStart = _pan;
		Cursor = Cursors.SizeAll;
		e.Handled = true;
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		// The HasValue check ignores a middle release whose press did not start a pan.
		if (e.ChangedButton != MouseButton.Middle || !_panStart.HasValue) return;
		// Releasing capture raises OnLostMouseCapture, which clears _panStart and ends the pan.
		ReleaseMouseCapture();
		e.Handled = true;
	}
	/// <summary>
	/// Holds the backdrop and layer visuals in document units under the zoom and pan transform.
	/// </summary>
	private readonly ContainerVisual _host = new();
	/// <summary>
	/// Selection outline and handles, drawn in screen units above the host.
	/// </summary>
	private readonly DrawingVisual _chrome = new();
	/// <summary>
	/// Maps each layer to its visual so moves and in-place rescales can find it without a rebuild.
	/// </summary>
	private readonly Dictionary<ImageLayer, ContainerVisual> _visuals = new();
	private double _scale = 1;

	public ImageCanvasSurface()
	{
		Focusable = true;
		ClipToBounds = true;
		// The host is child 0 and the chrome child 1 in GetVisualChild, so the chrome paints over
		// the artwork, and both paint over what OnRender draws.
		AddVisualChild(_host);
		AddVisualChild(_chrome);
		DataContextChanged += (_, e) => Attach(e.NewValue as ImageCreatorVm);
		// Unloaded detaches from the view model's events and a later Loaded attaches again.
		Unloaded += (_, _) => Attach(null);
		Loaded += (_, _) => Attach(DataContext as ImageCreatorVm);
	}

	protected override int VisualChildrenCount => 2;
	protected override Visual GetVisualChild(int index) => index == 0 ? _host : _chrome;

	private static Brush CreateChecker()
	{
		var group = new DrawingGroup();
		group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(255, 255, 255)), null, new RectangleGeometry(new Rect(0, 0, 20, 20))));
		var squares = new GeometryGroup();
		// Two squares on the diagonal of a 20-pixel tile give the alternating pattern once tiled.
		squares.Children.Add(new RectangleGeometry(new Rect(0, 0, HandleSize, HandleSize)));
		squares.Children.Add(new RectangleGeometry(new Rect(HandleSize, HandleSize, HandleSize, HandleSize)));
		group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(227, 231, 240)), null, squares));
		var brush = new DrawingBrush(group)
		{
			TileMode = TileMode.Tile,
			Viewport = new Rect(0, 0, 20, 20),
			ViewportUnits = BrushMappingMode.Absolute,
		};
		brush.Freeze();
		return brush;
	}

	private void Attach(ImageCreatorVm? vm)
	{
		// DataContextChanged and Loaded can both report the same view model; returning early
		// avoids subscribing twice.
		if (ReferenceEquals(_vm, vm)) return;
		if (_vm is not null)
		{
			_vm.SceneChanged -= OnSceneChanged;
			_vm.LayerMoved -= OnLayerMoved;
		}
		// Any drag or capture from the previous view model is dropped before the switch.
		EndDrag();
		_vm = vm;
		if (_vm is not null)
		{
			_vm.SceneChanged += OnSceneChanged;
			_vm.LayerMoved += OnLayerMoved;
		}
		Rebuild();
	}

	private void OnSceneChanged(object? sender, EventArgs e)
	{
		// Scaling a layer while dragging changes nothing that occupies the same
		// slot. Rebuilding the tree then would tear the visual out from under the
		// capture. Refresh it in place and keep the interaction alive.
		var layer = _dragLayer;
		if (layer is not null && ImageManipulation.IsCorner(_dragHandle)
			&& _visuals.TryGetValue(layer, out var existing))
		{
			var index = _host.Children.IndexOf(existing);
			// If the visual is no longer in the host, the in-place path is abandoned for a full
			// rebuild.
			if (index >= 0)
			{
				var rebuilt = ImageComposer.BuildLayerVisual(layer);
				ReplaceVisual(_host.Children, index, rebuilt);
				_visuals[layer] = rebuilt;
				DrawChrome();
				return;
			}
		}
		Rebuild();
	}

	/// <summary>Swaps one visual child for another without moving the slot.</summary>
	/// <remarks>Removing and re-adding would shift every sibling, which is hostile
	/// to a layer painted mid-drag. Replacing in place keeps z-order untouched.</remarks>
	public static void ReplaceVisual(VisualCollection children, int index, Visual replacement)
	{
		ArgumentNullException.ThrowIfNull(children);
		ArgumentNullException.ThrowIfNull(replacement);
		// The unsigned cast rejects negative indexes and indexes past the end with one comparison.
		if ((uint)index >= (uint)children.Count) throw new ArgumentOutOfRangeException(nameof(index));
		// The same visual is already in the slot, and removing it first would detach it for
		// nothing.
		if (ReferenceEquals(children[index], replacement)) return;
		children.RemoveAt(index);
		children.Insert(index, replacement);
	}

	private void OnLayerMoved(ImageLayer layer)
	{
		// Only the Offset changes: the layer visual sits in document units and the host transform
		// scales it, so a move needs no rebuild.
		if (_visuals.TryGetValue(layer, out var visual))
			visual.Offset = new Vector(layer.X, layer.Y);
		DrawChrome();
	}

	private void Rebuild()
	{
		// Both collections are cleared together so _visuals never points at a visual outside the
		// host.
		_host.Children.Clear();
		_visuals.Clear();
		if (_vm is not null)
		{
			var document = _vm.Document;
			var artwork = new Rect(0, 0, document.Width, document.Height);
			// Clipping in document units hides any part of a layer outside the artwork at every
			// zoom.
			_host.Clip = new RectangleGeometry(artwork);
			if (!document.Transparent)
			{
				// Flatten the background into the host so it is drawn like any other layer.
				var backdrop = new DrawingVisual();
				using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(new SolidColorBrush(document.Background), null, artwork);
				_host.Children.Add(backdrop);
			}
			// Layers[0] is the frontmost. Children draws in order, so walk it
			// backwards to leave the top layer last.
			foreach (var layer in document.Layers.Reverse())
			{
				var visual = ImageComposer.BuildLayerVisual(layer);
				_visuals[layer] = visual;
				_host.Children.Add(visual);
			}
		}
		UpdateTransform();
		InvalidateVisual();
		DrawChrome();
	}

	/// <summary>
	/// Asking for no size lets the parent decide the surface's extent; the artwork is fitted into
	/// whatever gets arranged.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => new Size(0, 0);

	protected override Size ArrangeOverride(Size finalSize)
	{
		// RenderSize still holds the old size during arrange, so the new size is passed
		// explicitly.
		UpdateTransform(finalSize);
		DrawChrome();
		return finalSize;
	}

	/// <summary>
	/// Example: a 824 by 624 control leaves 800 by 600; a 1600 by 900 document fits at min(1, 0.5,
	/// 0.667) = 0.5, and ViewZoom 200 makes the scale 1. The overflow is then 400 by 150, so the
	/// pan is clamped to ±400 and ±150, and the origin is (-388, -138) plus the pan.
	/// </summary>
	private void UpdateTransform(Size? size = null)
	{
		if (_vm is null) return;
		var actual = size ?? RenderSize;
		var document = _vm.Document;
		// The framing margin is fixed rather than resized, so the canvas occupies
		// a stable screen region.
		var canvasWidth = Math.Max(1, actual.Width - Padding * 2);
		var canvasHeight = Math.Max(1, actual.Height - Padding * 2);
		// Capping at 1 keeps small documents at actual size at 100 percent instead of enlarging
		// them to fill the view.
		var fit = Math.Min(1, Math.Min(canvasWidth / document.Width, canvasHeight / document.Height));
		_scale = fit * ViewZoom / 100;
		SetValue(ZoomPercentPropertyKey, _scale * 100);
		var overflowX = Math.Max(0, (document.Width * _scale - canvasWidth) / 2);
		var overflowY = Math.Max(0, (document.Height * _scale - canvasHeight) / 2);
		// When the scaled artwork fits on an axis its overflow is 0, so the pan on that axis snaps
		// back to 0 and the artwork stays centred.
		_pan = new Vector(Math.Clamp(_pan.X, -overflowX, overflowX), Math.Clamp(_pan.Y, -overflowY, overflowY));
		_origin = new Vector((actual.Width - document.Width * _scale) / 2, (actual.Height - document.Height * _scale) / 2) + _pan;
		_host.Transform = new MatrixTransform(_scale, 0, 0, _scale, _origin.X, _origin.Y);
	}

	protected override void OnRender(DrawingContext dc)
	{
		// Paint the scratch margin around the canvas so the artwork reads as an
		// actual artboard rather than a floating rectangle.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
		if (_vm is null) return;
		var bounds = new Rect(_origin.X, _origin.Y, _vm.Document.Width * _scale, _vm.Document.Height * _scale);
		if (_vm.Document.Transparent) dc.DrawRectangle(Checker, null, bounds);
		// The rectangle grows by half a pixel on each side so the 1-pixel pen lies just outside
		// the artwork.
		dc.DrawRectangle(null, new Pen(TryFindResource("Brush.CardBorder") as Brush ?? Brushes.LightGray, 1), new Rect(bounds.X - .5, bounds.Y - .5, bounds.Width + 1, bounds.Height + 1));
	}

	/// <summary>
	/// Same mapping as the host transform, so the chrome lines up with the layer visuals.
	/// </summary>
	private Rect ToScreen(Rect bounds) => new(bounds.X * _scale + _origin.X, bounds.Y * _scale + _origin.Y, bounds.Width * _scale, bounds.Height * _scale);

	private void DrawChrome()
	{
		// Opening the drawing replaces its previous content, so returning with no selection clears
		// the outline and handles.
		using var dc = _chrome.RenderOpen();
		var layer = _vm?.Selected;
		if (layer is null) return;
		var bounds = ToScreen(layer.Bounds);
		var accent = TryFindResource("Brush.Primary") as Brush ?? Brushes.RoyalBlue;
		// A wide white stroke under the thinner accent stroke keeps the outline visible on dark
		// and light artwork alike.
		dc.DrawRectangle(null, new Pen(Brushes.White, 3), bounds);
		dc.DrawRectangle(null, new Pen(accent, 1.5), bounds);
		var pen = new Pen(accent, 2);
		foreach (var handle in ImageManipulation.Corners)
		{
			var point = ImageManipulation.Corner(bounds, handle);
			// Rounding plus half a pixel snaps each handle to the pixel grid so its edges stay
			// crisp.
			var rect = new Rect(Math.Round(point.X - HandleSize / 2) + .5, Math.Round(point.Y - HandleSize / 2) + .5, HandleSize - 1, HandleSize - 1);
			dc.DrawRectangle(Brushes.White, pen, rect);
		}
	}

	private ImageCreatorVm? _vm;
	private ImageLayer? _dragLayer;
	private ImageHandle _dragHandle;
	/// <summary>
	/// Layer shape captured at drag start; scaling always starts from it and Escape restores it.
	/// </summary>
	private ImageLayerShape _dragShape;
	private Rect _dragBounds;
	/// <summary>
	/// Fixed corner opposite the dragged handle, in document units.
	/// </summary>
	private Point _dragAnchor;
	/// <summary>
	/// Pointer offset from the layer position or from the grabbed corner, subtracted on every move
	/// so the layer does not jump.
	/// </summary>
	private Vector _dragOffset;
	/// <summary>
	/// Screen position of the document's top-left corner, pan included.
	/// </summary>
	private Vector _origin;
	private Vector _pan;
	/// <summary>
	/// Set while a middle-button pan runs, null otherwise.
	/// </summary>
	private Point? _panStart;
	private Vector _panAtStart;
	/// <summary>
	/// Anchor handed from the wheel handler to OnViewZoomChanged; null means zoom around the
	/// centre.
	/// </summary>
	private Point? _zoomAnchor;

	/// <summary>
	/// Inverse of ToScreen; with origin 100 and scale 2, screen x 300 maps to document x 100.
	/// </summary>
	private Point ToDocument(Point point) => new((point.X - _origin.X) / _scale, (point.Y - _origin.Y) / _scale);

	private ImageHandle HitHandle(Point screen)
	{
		var layer = _vm?.Selected;
		if (layer is null) return ImageHandle.None;
		var bounds = ToScreen(layer.Bounds);
		foreach (var handle in ImageManipulation.Corners)
		{
			var corner = ImageManipulation.Corner(bounds, handle);
			// Distances are in screen pixels; when the corners of a tiny layer overlap, the first
			// corner in ImageManipulation.Corners wins.
			if (Math.Abs(screen.X - corner.X) <= HandleHit && Math.Abs(screen.Y - corner.Y) <= HandleHit) return handle;
		}
		return ImageHandle.None;
	}

	private static Cursor? CursorFor(ImageHandle handle) => handle switch
	{
		ImageHandle.TopLeft or ImageHandle.BottomRight => Cursors.SizeNWSE,
		ImageHandle.TopRight or ImageHandle.BottomLeft => Cursors.SizeNESW,
		ImageHandle.Body => Cursors.SizeAll,
		_ => null,
	};

	private void UpdateHoverCursor(Point screen)
	{
		var handle = HitHandle(screen);
		// Corner handles take priority over the layer body under the pointer.
		if (handle == ImageHandle.None && _vm?.Document.HitTest(ToDocument(screen)) is not null)
			handle = ImageHandle.Body;
		var cursor = CursorFor(handle);
		// Setting Cursor only when it differs avoids a property change on every mouse move.
		if (!ReferenceEquals(Cursor, cursor)) Cursor = cursor;
	}
	/// <summary>DrawingVisual hollows its transparent interior, and a hollow DrawingVisual
	/// no longer reports the pointer. The canvas must own every pixel it draws over.</summary>
	protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
		=> new PointHitTestResult(this, hitTestParameters.HitPoint);

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		if (_vm is null) return;
		Focus();
		// Marked handled even when nothing is hit, so the press goes no further up the route.
		e.Handled = true;
		// A second left press during a drag is ignored.
		if (_dragLayer is not null) return;
		var screen = e.GetPosition(this);
		var point = ToDocument(screen);
		var handle = HitHandle(screen);
		ImageLayer? layer;
		// With no handle hit, the press selects the layer under it, or clears the selection on
		// empty space, which starts no drag.
		if (handle == ImageHandle.None)
		{
			layer = _vm.Document.HitTest(point);
			_vm.Selected = layer;
			handle = layer is null ? ImageHandle.None : ImageHandle.Body;
		}
		else layer = _vm.Selected;
		// If capture fails, the selection change stands but no drag begins.
		if (layer is null || !CaptureMouse()) return;
		_dragLayer = layer;
		_dragHandle = handle;
		_dragShape = layer.CaptureShape();
		_dragBounds = layer.Bounds;
		if (handle == ImageHandle.Body)
		{
			// Keeps the grab point at the same place inside the layer while moving.
			_dragOffset = point - new Point(layer.X, layer.Y);
		}
		else
		{
			// The opposite corner is the scaling anchor. Grabbing a corner must
			// not jump the layer, so we remember where inside the handle we clicked.
			_dragAnchor = ImageManipulation.Anchor(_dragBounds, handle);
			_dragOffset = point - ImageManipulation.Corner(_dragBounds, handle);
		}
		Cursor = CursorFor(handle);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var screen = e.GetPosition(this);
		if (_panStart.HasValue)
		{
			_pan = _panAtStart + (screen - _panStart.Value);
			// Clamp while panning: pinning to box edges confines the artwork from
			// the first pixel, so geometry math never sees off-canvas coordinates.
			RefreshViewport();
			e.Handled = true;
			return;
		}
		var layer = _dragLayer;
		if (layer is null || _vm is null || !IsMouseCaptured)
		{
			UpdateHoverCursor(screen);
			return;
		}
		// Subtracting the grab offset turns the pointer into the layer's new position or the
		// dragged corner's new place.
		var point = ToDocument(screen) - _dragOffset;
		if (_dragHandle == ImageHandle.Body)
		{
			var clamped = _vm.Document.ClampPosition(layer, point.X, point.Y);
			layer.X = clamped.X;
			layer.Y = clamped.Y;
			return;
		}
		// Text and aspect-locked layers keep their proportions; other layers
		// scale freely.
		var (scaleX, scaleY) = ImageManipulation.CornerScale(_dragBounds, _dragHandle, point, layer.IsText || layer.KeepAspect);
		// Scaling always starts from the drag-start shape, so the factors are absolute rather than
		// compounded move after move.
		layer.ScaleFrom(_dragShape, scaleX, scaleY);
		var bounds = layer.Bounds;
		// After resizing, the layer is re-placed so its opposite corner stays at the anchor.
		var position = ImageManipulation.PlaceFromAnchor(_dragAnchor, _dragHandle, bounds.Width, bounds.Height);
		layer.X = position.X;
		layer.Y = position.Y;
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		if (_dragLayer is null) return;
		// Releasing capture in EndDrag also raises OnLostMouseCapture.
		EndDrag();
		UpdateHoverCursor(e.GetPosition(this));
		e.Handled = true;
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		// Keep the drag cursor while a capture is live so the grabbing feedback
		// survives brief pointer departures.
		if (_dragLayer is null) Cursor = null;
	}

	/// <summary>
	/// Capture lost for any reason ends both a pan and a drag, leaving the layer where it was last
	/// moved instead of restoring it.
	/// </summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		_panStart = null;
		ClearDrag();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Arrow keys pan from the keyboard.
		if (!IsMouseCaptured && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
		{
			// Each arrow press moves 40 pixels; with Ctrl held, or while the mouse is captured,
			// arrows fall through.
			var step = e.Key switch
			{
				System.Windows.Input.Key.Right => new Vector(40, 0),
				System.Windows.Input.Key.Left => new Vector(-40, 0),
				System.Windows.Input.Key.Down => new Vector(0, 40),
				System.Windows.Input.Key.Up => new Vector(0, -40),
				_ => new Vector(0, 0),
			};
			if (step.LengthSquared > 0)
			{
				_pan += step;
				RefreshViewport();
				e.Handled = true;
				return;
			}
		}
		// Escape cancels only during a left drag.
		if (e.Key != Key.Escape || _dragLayer is not { } layer) return;
		var shape = _dragShape;
		// Clearing first means any SceneChanged raised while restoring sees no drag and takes the
		// full rebuild path instead of the in-place swap.
		ClearDrag();
		layer.RestoreShape(shape);
		EndDrag();
		e.Handled = true;
	}

	/// <summary>
	/// Resets drag state without touching capture, so OnLostMouseCapture can call it; EndDrag adds
	/// the release.
	/// </summary>
	private void ClearDrag()
	{
		_dragLayer = null;
		_dragHandle = ImageHandle.None;
		Cursor = null;
	}

	private void EndDrag()
	{
		ClearDrag();
		if (IsMouseCaptured) ReleaseMouseCapture();
	}
}
