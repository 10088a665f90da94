/*
 * Close guard of the main window: shown while mod uninstalls or fixes are queued or running. The
 * user picks to finish all queued work before quitting, to finish only the running work, or to
 * stay. Closing the window any other way counts as Cancel.
 */
using System.Windows;

namespace PelleZa.Dialogs;

public partial class ShutdownWarningDialog : Window
{
    public enum ShutdownOption
    {
        CompleteAndQuit,
        JustQuit,
        Cancel
    }

    public ShutdownOption Result { get; private set; } = ShutdownOption.Cancel;

    public ShutdownWarningDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    private void CompleteAndQuit_Click(object sender, RoutedEventArgs e) => Choose(ShutdownOption.CompleteAndQuit);

    private void JustQuit_Click(object sender, RoutedEventArgs e) => Choose(ShutdownOption.JustQuit);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Choose(ShutdownOption.Cancel);

    private void Choose(ShutdownOption option)
    {
        Result = option;
        DialogResult = option != ShutdownOption.Cancel;
        Close();
    }
}
