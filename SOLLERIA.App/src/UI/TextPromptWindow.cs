/*
 * Opens a one-line prompt capped at 80 characters, whose check accepts 1 to 80 characters without
 * control characters and otherwise returns an error message.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

/// <summary>Asks for one line of text.</summary>
public static class TextPromptWindow
{
    public static string? Ask(string title, string label, string initial) =>
        StudioDialog.Prompt(title, label, initial, value =>
            value.Length is >= 1 and <= 80 && !value.Any(char.IsControl) ? null : Localization.T("err_project_name"),
            null, 80);
}
