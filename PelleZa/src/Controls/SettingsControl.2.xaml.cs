using System;
using System.Threading.Tasks;
using PelleZa.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelleZa.Controls;

public partial class SettingsControl : UserControl
{
    /// <summary>
    /// True only between picking the "new" entry and the queued selection clear. While true,
    /// SelectionChanged for that combo box is ignored.
    /// </summary>
    private bool _isHandlingNewGroupSelection;
    private bool _isHandlingNewPlayerNameSelection;

    public SettingsControl()
    {
        InitializeComponent();
        Loaded += SettingsControl_Loaded;
    }

    private void SettingsControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Rafraîchir la taille du backup uniquement à l'ouverture de la page.
        if (DataContext is SettingsViewModel viewModel)
        {
            // Runs on a thread-pool thread and is not awaited, so loading the page does not wait
            // for the size to be computed.
            _ = Task.Run(async () => await viewModel.RefreshBackupSizeAsync());

            // Keeps the input panels in step with the view model flags, so code that sets
            // IsAddingNewServerGroup or IsAddingNewPlayerName shows or hides the matching panel.
            viewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(SettingsViewModel.IsAddingNewServerGroup))
                {
                    if (viewModel.IsAddingNewServerGroup)
                    {
                        NewServerGroupInputPanel.Visibility = Visibility.Visible;
                        NewServerGroupNameTextBox.Focus();
                        // Clears any name left over from the last time the panel was opened.
                        viewModel.NewServerGroupName = string.Empty;
                    }
                    else
                    {
                        NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
                    }
                }
                if (args.PropertyName == nameof(SettingsViewModel.IsAddingNewPlayerName))
                {
                    if (viewModel.IsAddingNewPlayerName)
                    {
                        NewPlayerNameInputPanel.Visibility = Visibility.Visible;
                        NewPlayerNameTextBox.Focus();
                        viewModel.NewPlayerNameText = string.Empty;
                    }
                    else
                    {
                        NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                    }
                }
            };
        }
    }

    /// <summary>
    /// Picking the entry with Id -1 opens the input panel and leaves nothing selected. Any other
    /// group hides the panel.
    /// </summary>
    private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        if (sender is not ComboBox comboBox)
        {
            return;
        }

        if (_isHandlingNewGroupSelection)
        {
            return;
        }

        if (comboBox.SelectedItem is PelleZa.Data.Entities.ServerGroup selectedGroup)
        {
            // Check if this is the special "New Group" item
            if (selectedGroup.Id == -1)
            {
                // Set before the deferred clear is queued, so the SelectionChanged it causes is
                // ignored and the panel stays open.
                _isHandlingNewGroupSelection = true;

                // Show the input panel
                NewServerGroupInputPanel.Visibility = Visibility.Visible;
                NewServerGroupNameTextBox.Focus();
                viewModel.NewServerGroupName = string.Empty;

                // Reset the selection to avoid re-triggering
                _ = Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        // Runs at Background priority, after the current SelectionChanged has
                        // finished. Clearing the selection raises SelectionChanged again, and that
                        // call returns early because the flag is still set. The flag is only reset
                        // after the clear.
                        comboBox.SelectedItem = null;
                        _isHandlingNewGroupSelection = false;
                    }));

                return;
            }

            // Normal group selected - hide the input panel
            NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Nothing selected and not adding a group - hide the input panel
            if (comboBox.SelectedItem is null && !viewModel.IsAddingNewServerGroup)
            {
                // A null selection only hides the panel when no group is being added. Otherwise
                // the panel opened through the view model would close.
                NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Same flow as for server groups: the entry with Id -1 opens the input panel, and the
    /// selection is then cleared.
    /// </summary>
    private void PlayerNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        if (sender is not ComboBox comboBox)
        {
            return;
        }

        if (_isHandlingNewPlayerNameSelection)
        {
            return;
        }

        if (comboBox.SelectedItem is PelleZa.Data.Entities.PlayerName selectedPlayerName)
        {
            // Check if this is the special "New Player Name" item
            if (selectedPlayerName.Id == -1)
            {
                _isHandlingNewPlayerNameSelection = true;

                // Show the input panel
                NewPlayerNameInputPanel.Visibility = Visibility.Visible;
                NewPlayerNameTextBox.Focus();
                viewModel.NewPlayerNameText = string.Empty;

                // Reset the selection to avoid re-triggering
                _ = Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        comboBox.SelectedItem = null;
                        _isHandlingNewPlayerNameSelection = false;
                    }));

                return;
            }

            // Normal player name selected - hide the input panel
            NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Nothing selected and not adding a player name - hide the input panel
            if (comboBox.SelectedItem is null && !viewModel.IsAddingNewPlayerName)
            {
                // A null selection only hides the panel when no player name is being added.
                NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
            }
        }
    }

    // IMPORTANT: Enter = create server group name, Escape = cancel

    private void NewServerGroupNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter creates the group through the view model command. Escape closes the panel, empties
        // the name and clears the selection.
        if (DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            // When the command cannot execute, Enter does nothing and the panel stays open with
            // its text.
            if (viewModel.CreateServerGroupCommand.CanExecute(null))
            {
                viewModel.CreateServerGroupCommand.Execute(null);
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Cancel and hide input panel
            NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
            viewModel.NewServerGroupName = string.Empty;
            // Clearing the selection raises SelectionChanged, which collapses the panel again
            // unless IsAddingNewServerGroup is still true.
            ServerGroupComboBox.SelectedItem = null;
        }
    }

    // IMPORTANT: Enter = create player name, Escape = cancel

    private void NewPlayerNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (viewModel.CreatePlayerNameCommand.CanExecute(null))
            {
                viewModel.CreatePlayerNameCommand.Execute(null);
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Cancel and hide input panel
            NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
            viewModel.NewPlayerNameText = string.Empty;
            // Clearing the selection raises SelectionChanged, which collapses the panel again
            // unless IsAddingNewPlayerName is still true.
            PlayerNameComboBox.SelectedItem = null;
        }
    }

    private void ServerGroupNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Focus();
            // Select all text so user can immediately start typing to replace, or press Enter to keep as is
            textBox.SelectAll();
        }
    }

    private void PlayerNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Focus();
            // Select all text so user can immediately start typing to replace, or press Enter to keep as is
            textBox.SelectAll();
        }
    }

    private void NewServerGroupNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    private void NewPlayerNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
