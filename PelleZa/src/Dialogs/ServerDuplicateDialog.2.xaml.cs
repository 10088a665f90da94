/*
 * A confirmation window whose Launch and Cancel buttons record the choice in ShouldLaunch and
 * DialogResult, then close it.
 */
using System.Windows;

namespace PelleZa.Dialogs;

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
