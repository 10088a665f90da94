/*
 * Tells the user that an operation needs Steam running and signed in. The operation text names
 * what was refused.
 */
using System.Windows;

namespace PelleZa.Dialogs;

public partial class SteamRequiredDialog : Window
{
    public SteamRequiredDialog(string operation)
    {
        InitializeComponent();
        OperationText.Text = operation;
        Owner = DialogOwner.Resolve();
    }
}
