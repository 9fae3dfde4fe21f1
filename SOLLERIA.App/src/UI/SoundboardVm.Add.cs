/*
 * Adding a pad from a sound file on disk: the file is imported into the media store and becomes a
 * new selected pad, saved at once, unless the project changed or the 24-pad cap was reached
 * meanwhile.
 */
using System.Windows.Input;
using Microsoft.Win32;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed partial class SoundboardVm
{
    private async Task AddAsync()
    {
        var dialog = new OpenFileDialog { Filter = Localization.T("kind_Audio") + "|" + "*.mp3;*.wav", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        var project = _project;
        _importing = true;
        Raise(nameof(IsImporting));
        try
        {
            var reference = await _runtime.ImportMediaAsync(dialog.FileName);
            if (_disposed || project != _project || Pads.Count >= SoundboardSettings.MaxPads) return;
            var pad = new SoundPadVm(new(Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(dialog.FileName), reference));
            Pads.Add(pad);
            Selected = pad;
            Raise(nameof(HasPads));
            ScheduleSave();
            Flush();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (!_disposed) _status(Localization.T("status_import_failed"), true);
        }
        finally
        {
            _importing = false;
            Raise(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
