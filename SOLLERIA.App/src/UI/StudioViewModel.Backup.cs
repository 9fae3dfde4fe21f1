/*
 * The portable backup command. "restore" reads a backup file back in after unsaved edits are
 * settled: the archive is checked and staged, its media installed and its projects appended, and
 * the project list is rebuilt. Any other value saves a backup of the active project, or of every
 * project with "all", to a password-protected file. Work runs off the UI thread, and a second
 * backup can't start while one runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Input;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel
{
    private const string BackupFilter = "SOLLERIA backup (*.solleria)|*.solleria";

    private async Task RunBackupAsync(string? mode)
    {
        if (_backupBusy) return;
        var restore = mode == "restore";
        if (restore && !ConfirmPendingEdits("backup_flush")) return;
        FileDialog dialog = restore
            ? new OpenFileDialog { Filter = BackupFilter, CheckFileExists = true }
            : new SaveFileDialog { Filter = BackupFilter, FileName = "backup.solleria" };
        if (dialog.ShowDialog() != true) return;
        var file = dialog.FileName;
        if (BackupPassword(create: !restore) is not { } password) return;
        _backupBusy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            if (restore)
            {
                using var prepared = await Task.Run(() => PortableBackup.Prepare(file, password));
                await Task.Run(() => PortableBackup.InstallMedia(_rt, prepared));
                var projects = PortableBackup.RestoreProjects(_rt, prepared, bringTimer: false);
                SyncProjects();
                ShowStatus(Localization.F("backup_restored", projects.Count), false);
            }
            else
            {
                var manifest = PortableBackup.Capture(_rt, mode == "all");
                await Task.Run(() => PortableBackup.Export(_rt, manifest, file, password));
                ShowStatus(Localization.T("backup_saved"), false);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or ZipException or JsonException or InvalidOperationException or ArgumentException)
        {
            ShowStatus(Localization.T("backup_failed") + " " + ex.Message, true);
        }
        finally
        {
            _backupBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
