/*
 * Shows one mod's details with the window bound straight to the mod DTO, and routes its buttons.
 * Update and workshop actions run commands on a view model taken from the app's service provider.
 * Opening the folder is done here through the shell. Close only closes the window.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using PelleZa.Data.DTOs;
using PelleZa.Services;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs
{
    public partial class ModDetailsDialog : Window
    {
        private readonly ModDisplayDto _mod;
        /// <summary>
        /// Stays null when the app or its service provider can't supply the view model; the update
        /// and workshop buttons then do nothing.
        /// </summary>
        private readonly ModDisplayViewModel? _viewModel;

        public ModDetailsDialog(ModDisplayDto mod)
        {
            InitializeComponent();
            _mod = mod ?? throw new ArgumentNullException(nameof(mod));
            // The DTO itself is the binding source, so the XAML's InstallationPath binding reads
            // the mod's property directly.
            DataContext = _mod;
            // Setting the main window as owner lets the CenterOwner startup location place the
            // dialog over it.
            Owner = Application.Current?.MainWindow;

            _viewModel = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ModDisplayViewModel)) as ModDisplayViewModel;
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            var command = _viewModel?.UpdateModCommand;
            // CanExecute is checked against the same mod first, so a command the view model would
            // refuse is never run.
            if (command != null && command.CanExecute(_mod))
            {
                command.Execute(_mod);
            }
        }

        private void OpenWorkshop_Click(object sender, RoutedEventArgs e)
        {
            var command = _viewModel?.OpenInSteamWorkshopCommand;
            if (command != null && command.CanExecute(_mod))
            {
                command.Execute(_mod);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checking that the directory exists first turns a missing folder into a warning
                // rather than a shell failure; UseShellExecute lets the shell open the directory
                // with its default handler.
                if (!string.IsNullOrEmpty(_mod.InstallationPath) && System.IO.Directory.Exists(_mod.InstallationPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _mod.InstallationPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    DialogHelper.ShowWarning("Message_ModDisplay_ModFolderMissing", "Error");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"Failed to open folder:\n{ex.Message}", "Error");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
