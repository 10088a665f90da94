/*
 * Asks before the app signs in to the Discover service with the running Steam account. The
 * sign-in itself is done by the caller once this returns true.
 */
using System.Windows;

namespace PelleZa.Dialogs;

public partial class DiscoverAuthDialog : Window
{
    public DiscoverAuthDialog()
    {
        InitializeComponent();
    }

    /// <summary>True when the user agreed to sign in.</summary>
    public static bool ShowDialogAndGetResult()
    {
        var dialog = new DiscoverAuthDialog { Owner = DialogOwner.Resolve() };
        return dialog.ShowDialog() == true;
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
