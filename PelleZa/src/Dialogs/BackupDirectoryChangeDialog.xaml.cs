/*
 * Asks the user what to do with existing backups when the backup folder changes, and reports the
 * choice as a BackupDirectoryAction. The constructor builds a localized message with the backup
 * count and creates three commands; each command records its action, sets DialogResult and closes
 * the window. Show builds the dialog, attaches an owner when it can, runs it modally and turns the
 * outcome into an action.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PelleZa.Commands;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    public partial class BackupDirectoryChangeDialog : Window
    {
        /// <summary>
        /// Result of the backup directory change dialog.
        /// </summary>
        public enum BackupDirectoryAction
        {
            /// <summary>
            /// Move and Clean close the dialog with DialogResult true; Cancel closes it with false.
            /// </summary>
            Move,
            Clean,
            Cancel
        }

        private readonly ILocalizationService? _localizationService;

        /// <summary>
        /// Starts as Cancel, so closing the window by any route that runs no command still reports
        /// Cancel.
        /// </summary>
        public BackupDirectoryAction SelectedAction { get; private set; } = BackupDirectoryChangeDialog.BackupDirectoryAction.Cancel;

        public ICommand MoveCommand { get; }
        public ICommand CleanCommand { get; }
        public ICommand CancelCommand { get; }

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The XAML binds the buttons to these commands: Enter runs MoveCommand through the
        /// IsDefault button, and Escape runs CancelCommand through the IsCancel button.
        /// </summary>
        public BackupDirectoryChangeDialog(int backupCount)
        {
            InitializeComponent();

            // Set DataContext to self for XAML binding
            DataContext = this;

            // Get localization service from application host
            _localizationService = (Application.Current as App)?.ServiceProvider?
                .GetService(typeof(ILocalizationService)) as ILocalizationService;

            Title = Localize("Dialog_BackupDirectoryChange_Title", "Existing Backups Found");

            var messageFormat = Localize(
                "Dialog_BackupDirectoryChange_Message_Format",
                "You have {0} backup(s) in the current directory.\n\nWhat would you like to do?\n\n" +
                "- Move: Move all backups to the new location (recommended)\n" +
                "- Clean: Delete all backups from disk and database\n" +
                "- Cancel: Keep current directory");

            // The count fills {0}; for example, 3 gives "You have 3 backup(s) in the current
            // directory."
            Message = string.Format(messageFormat, backupCount);
            // Setup commands
            MoveCommand = new RelayCommand(() =>
            {
                // The action is recorded before DialogResult is set, so it is already in place
                // when ShowDialog returns in Show.
                SelectedAction = BackupDirectoryChangeDialog.BackupDirectoryAction.Move;
                DialogResult = true;
                Close();
            });

            CleanCommand = new RelayCommand(() =>
            {
                SelectedAction = BackupDirectoryChangeDialog.BackupDirectoryAction.Clean;
                DialogResult = true;
                Close();
            });

            CancelCommand = new RelayCommand(() =>
            {
                SelectedAction = BackupDirectoryChangeDialog.BackupDirectoryAction.Cancel;
                DialogResult = false;
                Close();
            });
        }

        /// <summary>
        /// Shows the dialog and returns the user's selected action.
        /// </summary>
        /// <param name="backupCount">Number of backups in the current directory.</param>
        /// <param name="owner">Owner window for the dialog.</param>
        /// <returns>The action selected by the user, or Cancel if canceled.</returns>
        public static BackupDirectoryAction? Show(int backupCount, Window? owner = null)
        {
            var dialog = new BackupDirectoryChangeDialog(backupCount);

            try
            {
                dialog.Owner = owner ?? Dialogs.DialogOwner.Resolve();
            }
            catch (InvalidOperationException)
            {
                // Window is closed, let it show without owner
            }

            var result = dialog.ShowDialog();
            // Any result other than true, such as closing from the title bar, maps to Cancel. In
            // practice a caller gets Move or Clean only after pressing that button.
            return result == true
                ? dialog.SelectedAction
                : BackupDirectoryChangeDialog.BackupDirectoryAction.Cancel;
        }

        /// <summary>
        /// Follows the same rule as the other dialogs: a missing service, a blank value or a value
        /// equal to the key all yield the fallback.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService is null)
            {
                return fallback;
            }

            var value = _localizationService.GetString(key);
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal) ? value : fallback;
        }
    }
}
