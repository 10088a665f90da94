/*
 * Asks whether to launch a server that is already in the list. Launch sets ShouldLaunch and
 * DialogResult to true, and Cancel sets both to false. Enter and Escape trigger those buttons, and
 * closing the window any other way leaves ShouldLaunch false.
 */
using System.Windows;

namespace PelleZa.Dialogs
{
    public partial class ServerDuplicateDialog : Window
    {
        public bool ShouldLaunch { get; private set; }

        public ServerDuplicateDialog()
        {
            InitializeComponent();
        }

        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            ShouldLaunch = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ShouldLaunch = false;
            DialogResult = false;
            Close();
        }
    }
}
