/*
 * Tells the user a game update is waiting and asks what to do: start the update in Steam (offered
 * only when the caller allows it), launch anyway, or cancel. Closing the window any other way
 * counts as Cancel.
 */
using System.Windows;

namespace PelleZa.Dialogs;

public partial class DayZUpdateDialog : Window
{
    private DayZUpdateDialogResult _result = DayZUpdateDialogResult.Cancel;

    public DayZUpdateDialog(string message, string title, bool allowStartUpdate)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        StartUpdateButton.Visibility = allowStartUpdate ? Visibility.Visible : Visibility.Collapsed;
    }

    public static DayZUpdateDialogResult Show(string message, string title, bool allowStartUpdate)
    {
        var dialog = new DayZUpdateDialog(message, title, allowStartUpdate);
        dialog.Owner = DialogOwner.Resolve();
        dialog.ShowDialog();
        return dialog._result;
    }

    private void StartUpdate_Click(object sender, RoutedEventArgs e)
    {
        _result = DayZUpdateDialogResult.StartUpdate;
        DialogResult = true;
    }

    private void LaunchAnyway_Click(object sender, RoutedEventArgs e)
    {
        _result = DayZUpdateDialogResult.LaunchAnyway;
        DialogResult = true;
    }
}
