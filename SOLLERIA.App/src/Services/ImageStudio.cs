/*
 * Draft model for an image composition, built from plain settable properties with defaults. A new
 * draft starts with the portrait preset, a transparent white background, no layers and Selected
 * set to -1. A single layer type carries the fields for every layer kind, including image, gift
 * and text styling, and each kind uses only the fields it needs.
 */
using SOLLERIA.App.UI;

namespace SOLLERIA.App.Services;

public sealed class ImageDraft { public string Preset { get; set; } = "portrait"; public bool Transparent { get; set; } = true; public string Background { get; set; } = "#FFFFFF"; public List<ImageDraftLayer> Layers { get; set; } = []; public int Selected { get; set; } = -1; }
public sealed class ImageDraftLayer { public ImageLayerKind Kind { get; set; } public string Name { get; set; } = ""; public string Media { get; set; } = ""; public double X { get; set; } public double Y { get; set; } public double Width { get; set; } public double Height { get; set; } public bool KeepAspect { get; set; } public string GiftId { get; set; } = ""; public string Text { get; set; } = ""; public string Font { get; set; } = ""; public bool Bold { get; set; } public double FontSize { get; set; } public string Fill { get; set; } = "#FFFFFF"; public bool OutlineOn { get; set; } public string Outline { get; set; } = "#1B2140"; public bool ShadowOn { get; set; } public string Shadow { get; set; } = "#80000000"; public double OutlineWidth { get; set; } public double ShadowX { get; set; } public double ShadowY { get; set; } public double ShadowBlur { get; set; } }
