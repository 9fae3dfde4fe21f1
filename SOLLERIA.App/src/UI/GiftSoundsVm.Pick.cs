/*
 * Choosing the sound file of a gift sound rule, from disk or from the online library. A chosen
 * file is imported into the media store first, and a pick that finishes after a project switch
 * is dropped.
 */
using Microsoft.Win32;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed partial class GiftSoundsVm
{
    private async Task PickAsync(bool online)
    {
        var project = _project;
        _busy = true;
        try
        {
            string name, file;
            if (online)
            {
                if (await OnlineSoundPicker.ChooseAsync(_runtime, _lifetime.Token) is not { } picked) return;
                (name, file) = picked;
            }
            else
            {
                var dialog = new OpenFileDialog { Filter = Localization.T("kind_Audio") + "|" + "*.mp3;*.wav", CheckFileExists = true };
                if (dialog.ShowDialog() != true) return;
                name = Path.GetFileName(dialog.FileName);
                file = await _runtime.ImportMediaAsync(dialog.FileName);
            }
            if (_disposed || project != _project) return;
            _file = file;
            _sound = name;
            Raise(nameof(File)); Raise(nameof(HasFile)); Raise(nameof(SoundName));
        }
        catch (Exception error) when (OnlineSoundPicker.Recoverable(error) || error is ArgumentException)
        {
            if (!_disposed) _status(Localization.T(online ? "sound_online_error" : "status_import_failed"), true);
        }
        finally
        {
            _busy = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
}
