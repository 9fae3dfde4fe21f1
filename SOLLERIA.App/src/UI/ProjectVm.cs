/*
 * Holds a project's fixed id and a renamable name that notifies bindings when it changes.
 */
namespace SOLLERIA.App.UI;

public sealed class ProjectVm : ObservableObject
{
    public ProjectVm(string id, string name) { _name = name; Id = id; }
    public string Id { get; }
    private string _name;
    public string Name { get => _name; set => Set(ref _name, value); }
}
