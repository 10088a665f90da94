/*
 * Shows progress while the update checker downloads and stages an app update, starting as soon as
 * the window loads. The window is its own binding source. Window_Loaded drives StatusText,
 * CloseButtonText and CanClose through three outcomes: staged, not staged, or an exception. The
 * close button stays disabled until one of these is reached. The target version is fixed at
 * construction and shown through VersionLine.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class UpdateProgressDialog : Window, INotifyPropertyChanged
{
    private readonly UpdateCheckerService _updateCheckerService;
    private readonly string _targetVersion;
    private readonly ILocalizationService? _localizationService;
    private string _statusText = string.Empty;
    private bool _canClose;
    private string _closeButtonText = string.Empty;

    public UpdateProgressDialog(UpdateCheckerService updateCheckerService, string targetVersion)
    {
        _updateCheckerService = updateCheckerService;
        // Resolved before the text fields below are set, because Localize depends on it; a null
        // result falls back to the English strings.
        _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
        // A blank version shows the localized "Unknown"; otherwise it is trimmed, so " 2.1 "
        // becomes "2.1".
        _targetVersion = string.IsNullOrWhiteSpace(targetVersion) ? Localize("Common_Unknown", "Unknown") : targetVersion.Trim();
        _statusText = Localize("Dialog_UpdateProgress_Status_Preparing", "Preparing update...");
        _closeButtonText = Localize("Common_Button_Close", "Close");
        // The fields are set directly before InitializeComponent and DataContext, so the first
        // binding pass already reads them and needs no notifications.
        InitializeComponent();
        DataContext = this;

        // Keep modal behavior when parent windows show native alert dialogs.
        try
        {
            // Reactivates the window whenever it loses activation, swallowing any failure.
            Deactivated += (_, __) =>
            {
                try { Activate(); } catch { }
            };
        }
        catch { }
    }

    public string VersionLine
    {
        // Computed on every read and never announced through PropertyChanged; it depends only on
        // the fixed _targetVersion and the current translation.
        get => string.Format(
            Localize("Dialog_UpdateProgress_Target_Format", "Target version: {0}"),
            _targetVersion);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool CanClose
    {
        get => _canClose;
        private set => SetProperty(ref _canClose, value);
    }

    public string CloseButtonText
    {
        get => _closeButtonText;
        private set => SetProperty(ref _closeButtonText, value);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disables the close button for the whole download, so the dialog cannot be dismissed
            // through it mid-download.
            CanClose = false;
            CloseButtonText = Localize("Dialog_UpdateProgress_Button_PleaseWait", "Please wait...");
            StatusText = Localize("Dialog_UpdateProgress_Status_Downloading", "Downloading update...");

            // ConfigureAwait(true) keeps the continuation on the UI thread that raised Loaded,
            // where the following property updates run.
            var staged = await _updateCheckerService.DownloadAndScheduleUpdateAsync().ConfigureAwait(true);
            // A false result means nothing was staged, so the user sees the failure text and can
            // close the dialog.
            if (!staged)
            {
                StatusText = Localize("Dialog_UpdateProgress_Status_Failed", "Update failed.");
                CloseButtonText = Localize("Common_Button_Close", "Close");
                CanClose = true;
                return;
            }

            StatusText = Localize("Dialog_UpdateProgress_Status_Staged", "Update staged. Please restart the app.");
            CloseButtonText = Localize("Common_Button_Close", "Close");
            CanClose = true;
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user, so a thrown "timeout" reads "Update
            // error: timeout".
            StatusText = string.Format(
                Localize("Dialog_UpdateProgress_Status_Error_Format", "Update error: {0}"),
                ex.Message);
            CloseButtonText = Localize("Common_Button_Close", "Close");
            CanClose = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Close failures are swallowed so the click handler never throws.
        try { Close(); } catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise no notification.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private string Localize(string key, string fallback = "")
    {
        if (_localizationService is null)
        {
            return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
        }

        var value = _localizationService.GetString(key);
        return string.IsNullOrWhiteSpace(value) || value == key
            ? (string.IsNullOrWhiteSpace(fallback) ? key : fallback)
            : value;
    }
}
