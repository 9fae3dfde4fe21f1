/*
 * Immutable canvas size with a key; Label looks up a localized format by key, and RefreshLocalized
 * tells bindings to read Label again.
 */
namespace SOLLERIA.App.UI;

public sealed class ImageCanvasPreset : ObservableObject
{
	public ImageCanvasPreset(string key, int width, int height)
	{
		Key = key; Width = width; Height = height;
	}
	public string Key { get; }
	public int Width { get; }
	public int Height { get; }
	public string Label => Localization.F("img_preset_" + Key, Width, Height);
	public void RefreshLocalized() => Raise(nameof(Label));
}
