/*
 * Window listing a server's mods, whose data context is a ServerModsFlyoutViewModel built either
 * from a server row's view model or from a plain mod sequence. Workshop links open in the default
 * handler through the shell.
 */
using System.Windows;
using PelleZa.Dialogs;
using PelleZa.Models;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs
{
    public partial class ServerModsFlyout : Window
    {
        public ServerModsFlyout(DiscoveredServerViewModel serverViewModel)
        {
            InitializeComponent();
            DataContext = new ServerModsFlyoutViewModel(serverViewModel);
        }

        public ServerModsFlyout(System.Collections.Generic.IEnumerable<ServerMod> mods)
        {
            InitializeComponent();
            DataContext = new ServerModsFlyoutViewModel(mods);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ModWorkshopLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Launch failures are swallowed and the event is marked handled either way, so a
                // bad link simply does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }

            e.Handled = true;
        }
    }
}
