/*
 * Presents a local game, using the executable's file name without extension when the game's name
 * is empty or blank.
 */
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed class GameVm
{
    public GameVm(LocalGame game) { Model = game; }

    public LocalGame Model { get; }
    public string Name => string.IsNullOrWhiteSpace(Model.Name)
        ? System.IO.Path.GetFileNameWithoutExtension(Model.Executable) : Model.Name;
    public string Executable => Model.Executable;
}
