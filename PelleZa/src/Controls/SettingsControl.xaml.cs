/*
 * Code-behind for the settings view. When its SettingsViewModel arrives (the window sets it after
 * the control has loaded), it starts a background refresh of the backup size and watches the
 * view model's add-group flag to show or hide the inline new-group panel; when it loads, it gives
 * the preferences sections their own resolved view model. The view model flag,
 * the server group combo box handler and the textbox key handler all set the panel's visibility. A
 * sentinel group with Id -1 opens the panel and Escape closes it. Buttons open three modal dialogs
 * owned by the hosting window, and leaving the display name field saves it asynchronously.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelleZa.ViewModels;

namespace PelleZa.Controls;

public partial class SettingsControl : UserControl
{
    /// <summary>
    /// Guards against the SelectionChanged that fires when the sentinel selection is reset to null.
    /// It is set before the deferred reset and cleared only after the reset assignment has raised
    /// its event.
    /// </summary>
    private bool _isHandlingNewGroupSelection;

    public SettingsControl()
    {
        InitializeComponent();
        Loaded += SettingsControl_Loaded;
        DataContextChanged += SettingsControl_DataContextChanged;
    }

    private void SettingsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is SettingsViewModel viewModel)
        {
            // Runs the refresh on a thread-pool thread without awaiting it, so loading is not held
            // up and its exceptions are not observed here.
            _ = Task.Run(async () => await viewModel.RefreshBackupSizeAsync());

            viewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(SettingsViewModel.IsAddingNewServerGroup))
                {
                    // Opening the panel also clears any earlier name, so the textbox starts empty
                    // each time.
                    if (viewModel.IsAddingNewServerGroup)
                    {
                        NewServerGroupInputPanel.Visibility = Visibility.Visible;
                        NewServerGroupNameTextBox.Focus();
                        viewModel.NewServerGroupName = string.Empty;
                    }
                    else
                    {
                        NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
                    }
                }
            };
        }
    }

    private void SettingsControl_Loaded(object sender, RoutedEventArgs e)
    {
        // PreferencesViewModel carries the language, appearance, overlay and
        // game resolution properties. Resolve it from the service provider and
        // assign it as the DataContext of those sections.
        try
        {
            var app = (App)Application.Current;
            // GetService returns null for an unregistered type. In that case the sections keep the
            // inherited DataContext.
            var prefs = app.ServiceProvider?.GetService(typeof(PreferencesViewModel));
            if (prefs != null)
            {
                LanguageGroup.DataContext = prefs;
                AppearanceGroup.DataContext = prefs;
                OverlayGroup.DataContext = prefs;
                GameResolutionRow.DataContext = prefs;
            }
        }
        catch
        {
            // ServiceProvider missing in design-time or tests — leave the
            // inherited DataContext in place.
        }
    }

    private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel) return;
        if (sender is not ComboBox comboBox) return;

        if (_isHandlingNewGroupSelection) return;

        if (comboBox.SelectedItem is Data.Entities.ServerGroup group)
        {
            // Id -1 marks the "New group..." entry rather than a stored group.
            if (group.Id == -1)
            {
                // "New group..." sentinel was picked. Switch the panel into
                // edit mode and prepare a clean textbox.
                _isHandlingNewGroupSelection = true;
                NewServerGroupInputPanel.Visibility = Visibility.Visible;
                NewServerGroupNameTextBox.Focus();
                viewModel.NewServerGroupName = string.Empty;

                // Clear the dropdown selection afterwards so picking the
                // sentinel again raises SelectionChanged.
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        comboBox.SelectedItem = null;
                        _isHandlingNewGroupSelection = false;
                    }));
            }
            else
            {
                NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
            }
        }
        else if (comboBox.SelectedItem == null && !viewModel.IsAddingNewServerGroup)
        {
            NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void NewServerGroupNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel) return;

        if (e.Key == Key.Enter)
        {
            // Checking CanExecute first makes Enter do nothing while the command is disabled.
            if (viewModel.CreateServerGroupCommand.CanExecute(null))
            {
                viewModel.CreateServerGroupCommand.Execute(null);
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Escape hides the panel and resets the name and selection locally, without changing
            // IsAddingNewServerGroup.
            NewServerGroupInputPanel.Visibility = Visibility.Collapsed;
            viewModel.NewServerGroupName = string.Empty;
            ServerGroupComboBox.SelectedItem = null;
        }
    }

    private void ServerGroupNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Selecting all on load lets typing replace the existing text at once.
            tb.Focus();
            tb.SelectAll();
        }
    }

    private void NewServerGroupNameTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.Focus();
            tb.SelectAll();
        }
    }

    private void OpenTranslationEditor_Click(object sender, RoutedEventArgs e)
    {
        // Each dialog is modal and owned by the window hosting this control, so it stays above
        // that window and blocks it until closed.
        var dlg = new PelleZa.Dialogs.TranslationEditorWindow
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void OpenThemeCreator_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PelleZa.Dialogs.ThemeCreatorWindow(null)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void OpenOverlayDesigner_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PelleZa.Dialogs.OverlayDesignerWindow
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private async void AccountDisplayName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel)
        {
            // Saves whatever the view model holds when focus leaves. As an async void handler, an
            // exception from the save surfaces on the dispatcher instead of returning to a caller.
            await viewModel.SaveAccountDisplayNameAsync();
        }
    }
}
