/*
 * The Backup tab: the mod backups ModBackupManager keeps, in the folder BackupSettings names. It
 * shows their count and size, removes backups past the retention time or without files, and moves
 * the backup folder: when backups exist, BackupDirectoryChangeDialog asks whether to move them to
 * the new folder or delete them first. The folder change holds for this run of the app; the
 * configured BackupSettings section sets it at start.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelleZa.Data.Models;
using PelleZa.Dialogs;
using PelleZa.Services;

namespace PelleZa.Controls;

public partial class BackupSyncControl : UserControl
{
    /// <summary>
    /// Both fields are filled by EnsureServices; they stay null while the app has no service
    /// provider or either service is missing.
    /// </summary>
    private ModBackupManager? _backups;
    private BackupSettings? _settings;

    public BackupSyncControl()
    {
        InitializeComponent();
        // The count and size are read again each time the tab becomes visible, so the summary
        // reflects changes made elsewhere.
        IsVisibleChanged += async (_, e) =>
        {
            if (e.NewValue is true)
                await RefreshAsync();
        };
    }

    /// <summary>
    /// Once both services are found, this returns true without touching them again. If either is
    /// missing, it returns false and the next call retries the lookup. Every handler calls this
    /// first, so the null-forgiving uses below rely on it.
    /// </summary>
    private bool EnsureServices()
    {
        if (_backups != null && _settings != null)
            return true;

        var services = (Application.Current as App)?.ServiceProvider;
        _backups = services?.GetService(typeof(ModBackupManager)) as ModBackupManager;
        _settings = services?.GetService(typeof(BackupSettings)) as BackupSettings;
        SettingsPanel.DataContext = _settings;
        return _backups != null && _settings != null;
    }

    private async Task RefreshAsync()
    {
        if (!EnsureServices())
            return;

        BackupDirectoryText.Text = _settings!.BackupDirectory;
        var count = await _backups!.GetBackupCountAsync();
        var size = await _backups.GetTotalBackupSizeAsync();
        // The size is in bytes and is shown in MB with at most one decimal. For example, 5,767,168
        // bytes gives 5.5 MB.
        SummaryText.Text = $"{count} backup(s), {size / 1024.0 / 1024.0:0.#} MB";
    }

    private async void ChangeDirectory_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureServices())
            return;

        var picker = new OpenFolderDialog { InitialDirectory = _settings!.BackupDirectory };
        if (picker.ShowDialog(Window.GetWindow(this)) != true)
            return;

        var oldDirectory = _settings.BackupDirectory;
        var newDirectory = picker.FolderName;
        // The paths are compared ignoring case, so picking C:\Backups when the current folder is
        // c:\backups does nothing.
        if (string.Equals(oldDirectory, newDirectory, StringComparison.OrdinalIgnoreCase))
            return;

        var count = await _backups!.GetBackupCountAsync();
        // With no backups, nothing needs moving, so the folder changes without showing the dialog.
        if (count > 0)
        {
            switch (BackupDirectoryChangeDialog.Show(count, Window.GetWindow(this)))
            {
                case BackupDirectoryChangeDialog.BackupDirectoryAction.Move:
                    // The move uses the old folder captured before the setting changes, so it
                    // reads from where the backups are now.
                    var moved = await _backups.MoveBackupsToNewDirectoryAsync(oldDirectory, newDirectory);
                    StatusText.Text = $"Moved {moved} backup(s) to {newDirectory}.";
                    break;
                case BackupDirectoryChangeDialog.BackupDirectoryAction.Clean:
                    var deleted = await _backups.CleanAllBackupsAsync();
                    StatusText.Text = $"Deleted {deleted} backup(s).";
                    break;
                // Closing or cancelling the dialog returns here, leaving the backup folder setting
                // as it was.
                default:
                    return;
            }
        }

        // This runs only after a move or clean has finished, or when there were no backups.
        _settings.BackupDirectory = newDirectory;
        await RefreshAsync();
    }

    private async void CleanupOld_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureServices())
            return;

        var removed = await _backups!.CleanupOldBackupsAsync();
        StatusText.Text = $"Removed {removed} old backup(s).";
        // Each cleanup ends with a refresh, so the summary shows the count and size after removal.
        await RefreshAsync();
    }

    private async void CleanupOrphaned_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureServices())
            return;

        var (records, files) = await _backups!.CleanupOrphanedBackupsAsync();
        StatusText.Text = $"Removed {records} record(s) without files and {files} folder(s) without records.";
        await RefreshAsync();
    }
}
