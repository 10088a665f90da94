/*
 * A modal prompt used when the backup directory changes asks whether existing backups should be
 * moved, deleted, or left by keeping the current directory. Three RelayCommands bound from the
 * XAML each record a BackupDirectoryAction, set DialogResult and close the window. The static Show
 * method picks an owner window, shows the dialog topmost, and turns any result other than true
 * into Cancel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelleZa.Commands;

namespace PelleZa.Dialogs
{
    public partial class BackupDirectoryChangeDialog : Window
    {
        public string Title { get; set; } = "Existing Backups Found";
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// The default is Cancel, so closing the window by any route other than the three commands
        /// still reads as Cancel.
        /// </summary>
        public BackupDirectoryAction SelectedAction { get; private set; } = BackupDirectoryAction.Cancel;
        public ICommand MoveCommand { get; }
        public ICommand CleanCommand { get; }
        public ICommand CancelCommand { get; }

        public enum BackupDirectoryAction
        {
            Move,
            Clean,
            Cancel
        }

        public BackupDirectoryChangeDialog(int backupCount)
        {
            InitializeComponent();
            DataContext = this;
            
            // For example, a backupCount of 3 gives "You have 3 backup(s) in the current
            // directory." followed by the question and the three options.
            Message = $"You have {backupCount} backup(s) in the current directory.\n\n" +
                     "What would you like to do?\n\n" +
                     "• Move: Move all backups to the new location (recommended)\n" +
                     "• Clean: Delete all backups from disk and database\n" +
                     "• Cancel: Keep current directory";

            MoveCommand = new RelayCommand(() =>
            {
                SelectedAction = BackupDirectoryAction.Move;
                // Move and Clean make ShowDialog return true, and Cancel makes it return false.
                DialogResult = true;
                Close();
            });

            CleanCommand = new RelayCommand(() =>
            {
                SelectedAction = BackupDirectoryAction.Clean;
                DialogResult = true;
                Close();
            });

            CancelCommand = new RelayCommand(() =>
            {
                SelectedAction = BackupDirectoryAction.Cancel;
                DialogResult = false;
                Close();
            });
        }

        /// <summary>
        /// The result is Move or Clean only when the matching command set DialogResult to true.
        /// Every other outcome gives Cancel.
        /// </summary>
        public static BackupDirectoryAction? Show(int backupCount, Window? owner = null)
        {
            var dialog = new BackupDirectoryChangeDialog(backupCount);
            if (owner != null)
                dialog.Owner = owner;
            else
            {
                // WPF throws when the main window is not a valid owner, for example when it is
                // this dialog or has not been shown yet. In that case the fallback uses the active
                // window, or else the first open window.
                try
                {
                    dialog.Owner = Application.Current.MainWindow;
                }
                catch
                {
                    dialog.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? 
                                   Application.Current.Windows.OfType<Window>().FirstOrDefault();
                }
            }
            dialog.Topmost = true;
            return dialog.ShowDialog() == true ? dialog.SelectedAction : BackupDirectoryAction.Cancel;
        }
    }
}
