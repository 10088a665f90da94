/*
 * The Servers tab: the saved servers of MainViewModelNew (its DataContext, inherited from the main
 * window) with search, column sorting, the view model's commands and the selected server's details.
 */
using System.Windows.Controls;

namespace PelleZa.Controls;

public partial class ServerListControl : UserControl
{
    public ServerListControl()
    {
        InitializeComponent();
    }
}
