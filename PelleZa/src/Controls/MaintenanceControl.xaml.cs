/*
 * Code-behind for the maintenance panel. It shows the logs folder and the storage root under
 * App.AppDataPath and runs the view model's scan the first time the panel becomes visible. It also
 * opens those folders in the shell and copies the newest log file's path to the clipboard. Status
 * messages go to MaintenanceViewModel.StatusMessage when that view model is the DataContext.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelleZa.ViewModels;

namespace PelleZa.Controls
{
    public partial class MaintenanceControl : UserControl
    {
        /// <summary>
        /// Set once a scan has been attempted, so later loads or visibility changes do not scan
        /// again.
        /// </summary>
        private bool _hasScanned;

        public MaintenanceControl()
        {
            InitializeComponent();
        }

        private static string LogsFolder => Path.Combine(App.AppDataPath, "logs");

        private static string StorageRoot => App.AppDataPath;

        private void MaintenanceControl_Loaded(object sender, RoutedEventArgs e)
        {
            LogsPathText.Text = LogsFolder;
            StoragePathText.Text = StorageRoot;

            // Scan once on first show.
            IsVisibleChanged -= MaintenanceControl_IsVisibleChanged;
            // Removing before adding stops a repeated Loaded from attaching the handler twice.
            IsVisibleChanged += MaintenanceControl_IsVisibleChanged;

            // IsVisibleChanged does not fire when the panel is already visible at load, so that
            // case scans here.
            if (IsVisible)
                ScanOnce();
        }

        private void MaintenanceControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true)
                ScanOnce();
        }

        private void ScanOnce()
        {
            // If the DataContext is not yet a MaintenanceViewModel, the flag stays false, so a
            // later show can still scan.
            if (_hasScanned || DataContext is not MaintenanceViewModel vm)
                return;

            _hasScanned = true;

            if (vm.ScanCommand?.CanExecute(null) == true)
                vm.ScanCommand.Execute(null);
        }

        private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenInShell(LogsFolder);
        }

        private void ChangeStorage_Click(object sender, RoutedEventArgs e)
        {
            OpenInShell(StorageRoot);
        }

        private void CopyLatestLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dir = new DirectoryInfo(LogsFolder);
                if (!dir.Exists)
                {
                    SetStatus("No logs found yet.");
                    return;
                }

                // Picks the .log file with the latest write time from the top level of the folder;
                // subfolders are not searched.
                var latest = dir
                    .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();

                if (latest == null)
                {
                    SetStatus("No logs found yet.");
                    return;
                }

                Clipboard.SetText(latest.FullName);
                SetStatus($"Copied path to latest log: {latest.Name}");
            }
            catch (Exception ex)
            {
                SetStatus($"Could not copy log path: {ex.Message}");
            }
        }

        private void SetStatus(string message)
        {
            if (DataContext is MaintenanceViewModel vm)
                vm.StatusMessage = message;
        }

        /// <summary>
        /// Opens a folder in Explorer, creating it first when missing.
        /// </summary>
        private static void OpenInShell(string path)
        {
            try
            {
                // A path that is not an existing folder is replaced by its parent, which is
                // created if missing. A missing logs folder therefore opens App.AppDataPath.
                var target = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(target))
                    return;

                if (!Directory.Exists(target))
                    Directory.CreateDirectory(target);

                // With UseShellExecute set, a folder path opens in the system's file browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Shell launch is best-effort.
            }
        }
    }
}
