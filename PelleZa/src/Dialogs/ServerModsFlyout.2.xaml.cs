/*
 * A window listing one discovered server's mods. It uses a ServerModsFlyoutViewModel built from
 * the server row's view model as its DataContext, and handles title bar dragging, minimizing and
 * closing.
 */
using System.Windows;
using System.Windows.Input;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs;

public partial class ServerModsFlyout : Window
{
    public ServerModsFlyout(DiscoveredServerViewModel serverViewModel)
    {
        InitializeComponent();
        DataContext = new ServerModsFlyoutViewModel(serverViewModel);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
