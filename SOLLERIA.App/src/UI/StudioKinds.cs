/*
 * Named kinds the UI passes between its views and view models: the layers, handles and export
 * formats of the image creator, the tone of a dialog, the answer to an unsaved-changes prompt
 * and where an automatic save stands.
 */
namespace SOLLERIA.App.UI;

/// <summary>What an image layer draws.</summary>
public enum ImageLayerKind { Gift, Picture, Text }

/// <summary>The file format an image is exported in.</summary>
public enum ImageExportFormat { Jpeg, Png }

/// <summary>The part of a selected layer under the pointer: a corner, the body or nothing.</summary>
public enum ImageHandle { None, Body, TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>The look of a dialog's accent.</summary>
public enum DialogTone { Info, Warning, Danger, Error }

/// <summary>The answer to a prompt about unsaved changes.</summary>
public enum UnsavedChoice { Cancel, Save, Discard }

/// <summary>Where the last automatic save stands.</summary>
public enum AutoSaveState { Saved, Pending, Invalid, Failed }

/// <summary>The result codes of dialog buttons; the escape button's code is always 0.</summary>
public static class DialogButtonRole
{
    public const int Cancel = 0;
    public const int Primary = 1;
    public const int Destructive = 2;
}
