/*
 * Builds each dialog the same way: create a StudioDialogWindow, add buttons that each carry a
 * result code, run it, and map the returned code to the method's answer. In every dialog the
 * button marked escape has code 0, so it reads as cancel, stay or acknowledge. Prompt also checks
 * the typed value through the caller's validator before the confirm button is accepted. FindOwner
 * picks which window a dialog should sit over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>
/// A borderless, in-app dialog in place of the native MessageBox.
/// </summary>
public static class StudioDialog
{
    /// <summary>The active window other than the dialog itself, else the main
    /// window when it is loaded, visible and not the dialog.</summary>
    internal static Window FindOwner(Window self)
    {
        var app = Application.Current;
        if (app == null) return null;
        // Excludes the dialog itself, so a dialog never becomes its own owner; the first window
        // that is active, loaded and visible wins.
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsLoaded && w.IsVisible && w != self);
        if (active != null) return active;
        var main = app.MainWindow;
        // Null means no owner, as it also does when no Application exists.
        if (main == null || !main.IsLoaded || !main.IsVisible || main == self) return null;
        return main;
    }

    /// <summary>A yes/no question. Returns true for confirm.</summary>
    public static bool Confirm(string title, string message, string confirmText,
        DialogTone tone = DialogTone.Warning, string cancelText = null,
        IEnumerable<string> details = null)
    {
        // Warning and Danger make Cancel the default button, so Enter does not confirm a risky
        // question; any other tone defaults to confirm.
        bool danger = tone == DialogTone.Danger || tone == DialogTone.Warning;
        var dialog = new StudioDialogWindow(title, message, tone, details);
        dialog.AddButton(cancelText ?? Localization.T("common_cancel"), DialogButtonRole.Cancel, "SecondaryButton", isCancel: true, isDefault: danger);
        // Only Danger styles the confirm button as dangerous; Warning keeps the primary style.
        dialog.AddButton(confirmText, DialogButtonRole.Primary, tone == DialogTone.Danger ? "DangerButton" : "PrimaryButton", isDefault: !danger);
        // Any result other than 1 counts as declined.
        return dialog.Run() == DialogButtonRole.Primary;
    }

    /// <summary>A single acknowledgement.</summary>
    public static void Inform(string title, string message,
        DialogTone tone = DialogTone.Info, IEnumerable<string> details = null)
    {
        var dialog = new StudioDialogWindow(title, message, tone, details);
        // The one button is both the escape and the default, so Enter and Escape both acknowledge.
        dialog.AddButton(Localization.T("dialog_understood"), DialogButtonRole.Cancel, "PrimaryButton", isCancel: true, isDefault: true);
        dialog.Run();
    }

    /// <summary>Save changes before leaving? Cancel means the user stayed put.</summary>
    public static UnsavedChoice AskUnsaved(string title, string message, string saveText = null, string discardText = null)
    {
        var dialog = new StudioDialogWindow(title, message, DialogTone.Warning, iconKey: "Icon.Edit");
        // Stay is both default and escape, so no single key discards work.
        dialog.AddButton(Localization.T("dialog_stay"), DialogButtonRole.Cancel, "SecondaryButton", isCancel: true, isDefault: true);
        // Buttons are added as stay, discard, save, while their codes are 0, 2, 1; the switch
        // below maps by code, not by order.
        dialog.AddButton(discardText ?? Localization.T("dialog_discard"), DialogButtonRole.Destructive, "DangerButton");
        dialog.AddButton(saveText ?? Localization.T("dialog_save_continue"), DialogButtonRole.Primary, "PrimaryButton");
        // Any code other than 1 or 2 maps to Cancel.
        return dialog.Run() switch
        {
            DialogButtonRole.Primary => UnsavedChoice.Save,
            DialogButtonRole.Destructive => UnsavedChoice.Discard,
            _ => UnsavedChoice.Cancel,
        };
    }

    /// <summary>Ask for a single value.
    /// Returns the trimmed answer, or null if the user backed out. The
    /// validator's message is what they see, so state the rule there.</summary>
    public static string Prompt(string title, string label, string initial,
        Func<string, string> validate, string confirmText = null, int maxLength = 80)
    {
        var dialog = new StudioDialogWindow(title, null, DialogTone.Info);
        var input = dialog.AddInput(label, initial, maxLength);
        dialog.AddButton(Localization.T("common_cancel"), DialogButtonRole.Cancel, "SecondaryButton", isCancel: true);
        dialog.AddButton(confirmText ?? Localization.T("common_ok"), DialogButtonRole.Primary, "PrimaryButton", isDefault: true, accept: () =>
        {
            // The validator sees the trimmed text; a non-null message is shown through ShowError
            // and false is returned to refuse the click.
            string problem = validate(input.Text.Trim());
            if (problem == null) return true;
            dialog.ShowError(problem);
            return false;
        });
        // Trimmed again so the answer matches what was validated: "  Intro " returns "Intro".
        return dialog.Run() == DialogButtonRole.Primary ? input.Text.Trim() : null;
    }
}
