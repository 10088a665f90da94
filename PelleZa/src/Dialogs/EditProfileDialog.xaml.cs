/*
 * Lets the user edit an account's display name, plus the default player name and profile folder of
 * the account's first profile, in a window that binds to itself. The constructor copies the
 * current values into three notifying properties. Save_Click checks them and closes with
 * DialogResult true. Cancel and the title-bar close button close with false. The edited values
 * stay in these properties for whoever opened the dialog, and BrowseFolderButton_Click can fill
 * the path from a folder picker.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services;

namespace PelleZa.Dialogs;

/// <summary>
/// Interaction logic for EditProfileDialog.xaml
/// </summary>
public partial class EditProfileDialog : Window, INotifyPropertyChanged
{
    private readonly SteamAccountService _steamAccountService;
    private readonly ILogger<EditProfileDialog> _logger;
    private readonly SteamAccount _account;
    /// <summary>
    /// Holds the first entry of the account's profile collection, or null when the collection is
    /// null or empty; it is set once, in the constructor.
    /// </summary>
    private readonly SteamAccountProfile? _profile;

    private string _displayName = string.Empty;
    private string _defaultPlayerName = string.Empty;
    private string _defaultProfilePath = string.Empty;

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public string DefaultPlayerName
    {
        get => _defaultPlayerName;
        set => SetProperty(ref _defaultPlayerName, value);
    }

    public string DefaultProfilePath
    {
        get => _defaultProfilePath;
        set => SetProperty(ref _defaultProfilePath, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Raises PropertyChanged only when object.Equals sees a different value, so assigning an equal
    /// string again fires no event and returns false.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (object.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public EditProfileDialog(
        SteamAccount account,
        SteamAccountService steamAccountService,
        ILogger<EditProfileDialog> logger)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        InitializeComponent();
        // DataContext points at this window before the properties are assigned, so the bindings
        // also receive the change notifications from the assignments below.
        DataContext = this;

        // Load display name
        DisplayName = _account.DisplayName ?? string.Empty;

        // Load profile data
        _profile = _account.SteamAccountProfiles?.FirstOrDefault();
        // Null profile fields become empty strings, so the bound text boxes never receive null.
        if (_profile != null)
        {
            DefaultPlayerName = _profile.DefaultUsername ?? string.Empty;
            DefaultProfilePath = _profile.DefaultProfilePath ?? string.Empty;
        }
        else
        {
            // These assignments equal the initial empty values, so SetProperty raises no event
            // here.
            DefaultPlayerName = string.Empty;
            DefaultProfilePath = string.Empty;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validate display name
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            DialogHelper.ShowWarning("Display Name cannot be empty.",
                "Validation Error", MessageBoxButton.OK);
            DisplayNameTextBox.Focus();
            return;
        }

        // Validate Default Player Name if provided
        if (!string.IsNullOrWhiteSpace(DefaultPlayerName) && DefaultPlayerName.Length > 24)
        {
            // Length counts UTF-16 characters: a 25-character name is rejected and a 24-character
            // one passes, while blank or whitespace-only names skip this check.
            DialogHelper.ShowWarning("Default Player Name must be 24 characters or less.",
                "Validation Error", MessageBoxButton.OK);
            DefaultPlayerNameTextBox.Focus();
            return;
        }

        // Validate profile path format if provided
        if (!string.IsNullOrWhiteSpace(DefaultProfilePath))
        {
            // GetFullPath is called only for any exception it may throw. Its result is discarded
            // and the folder's existence is not checked, so a well-formed path to a missing folder
            // still passes.
            try
            {
                // Check that the path is well-formed
                var fullPath = System.IO.Path.GetFullPath(DefaultProfilePath);
            }
            catch (System.Exception ex)
            {
                // The exception message is shown, focus moves to the path box and the dialog stays
                // open.
                DialogHelper.ShowWarning($"Invalid profile path: {ex.Message}",
                    "Validation Error", MessageBoxButton.OK);
                DefaultProfilePathTextBox.Focus();
                return;
            }
        }

        // Reached only when all three checks pass; true signals the opener to take the edited
        // values.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The Windows Forms picker is disposed by the using declaration when the handler returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select DayZ Profile Directory",
            ShowNewFolderButton = true
        };

        // If we have a current path, set it as the initial directory
        if (!string.IsNullOrWhiteSpace(DefaultProfilePath))
        {
            // The picker starts in the current folder only if it resolves and exists. Any error
            // from GetFullPath is swallowed, and the picker opens at its default location.
            try
            {
                var fullPath = System.IO.Path.GetFullPath(DefaultProfilePath);
                if (System.IO.Directory.Exists(fullPath))
                {
                    dialog.SelectedPath = fullPath;
                }
            }
            catch
            {
                // Ignore invalid paths
            }
        }

        // Only an OK result replaces the path, and the bound text box updates through
        // PropertyChanged.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            DefaultProfilePath = dialog.SelectedPath;
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held down, so other buttons are ignored.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Gives the same result as Cancel: typed edits remain in the properties, but the dialog
        // reports false.
        DialogResult = false;
        Close();
    }
}
