/*
 * Lets the user add, rename and delete player names and open the selected account's profile
 * folder. The name handlers work through a SettingsViewModel resolved from the app's service
 * provider on first load and set as the DataContext of NamesHost only, while the folder button
 * reads the control's own DataContext as a ProfileManagementViewModel. Each row handler passes its
 * PlayerName to the view model's commands or rename method.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelleZa.Data.Entities;
using PelleZa.ViewModels;

namespace PelleZa.Controls;

public partial class ProfileManagementControl : UserControl
{
    private SettingsViewModel? _names;

    public ProfileManagementControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire more than once, so the guard resolves the view model (and lists the names)
    /// only once; if resolution fails, every name handler returns early.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_names != null)
            return;

        _names = (System.Windows.Application.Current as App)?.ServiceProvider?.GetService(typeof(SettingsViewModel)) as SettingsViewModel;
        if (_names != null)
        {
            NamesHost.DataContext = _names;
            _ = _names.LoadPlayerNamesAsync();
        }
    }

    private void DeleteName_Click(object sender, RoutedEventArgs e)
    {
        if (_names == null)
            return;

        var pn = (sender as FrameworkElement)?.DataContext as PlayerName;
        if (pn == null)
            return;

        // The delete command takes no parameter and acts on SelectedPlayerName, so the clicked
        // row's name is selected first.
        _names.SelectedPlayerName = pn;
        if (_names.DeletePlayerNameCommand?.CanExecute(null) == true)
            _names.DeletePlayerNameCommand.Execute(null);
    }

    /// <summary>Persist inline edits when focus leaves the row.</summary>
    private async void AltName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_names == null)
            return;

        if (sender is not TextBox tb)
            return;

        var pn = tb.DataContext as PlayerName;
        if (pn == null)
            return;

        // The row's text box binds one way, so typed edits reach the model only through this call;
        // as an async void handler, any exception from the rename is not caught here.
        await _names.RenamePlayerNameAsync(pn, tb.Text);
    }

    private void OpenProfileFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing when there is no path or the directory is missing; opening through the
            // shell shows the folder, and any launch failure is swallowed.
            var path = (DataContext as ProfileManagementViewModel)?.SelectedAccountDefaultProfilePath;
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
        }
    }

    private void AddName_Click(object sender, RoutedEventArgs e)
    {
        if (_names == null)
            return;

        var text = NewNameBox.Text?.Trim();
        if (string.IsNullOrEmpty(text))
            return;

        // Clears the selection and sets the text the create command reads. The box is emptied even
        // when the command cannot execute, so rejected text is lost.
        _names.SelectedPlayerName = null;
        _names.NewPlayerNameText = text;
        if (_names.CreatePlayerNameCommand?.CanExecute(null) == true)
            _names.CreatePlayerNameCommand.Execute(null);

        NewNameBox.Clear();
    }
}
