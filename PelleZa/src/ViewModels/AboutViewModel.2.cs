/*
 * Shows the running app's version, a persisted "CheckForUpdates" toggle and update status for the
 * About page. The constructor reads the version and starts loading the toggle on a thread-pool
 * task. When an update checker is supplied, it runs a first check only after that load finishes,
 * then checks again every 30 seconds on a dispatcher timer. Toggle changes are saved through
 * SettingsService, and update results set IsUpdateAvailable and UpdateDownloadUrl, which gates the
 * copy command.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Services;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for the About page
/// </summary>
public class AboutViewModel : INotifyPropertyChanged
{
    private readonly SettingsService _settingsService;
    private readonly UpdateCheckerService? _updateCheckerService;
    private readonly ILogger<AboutViewModel> _logger;
    /// <summary>
    /// Account scope passed with each setting read and write made by this class.
    /// </summary>
    private int? _currentSteamAccountId;
    private string _version = string.Empty;
    private bool _checkForUpdates = true;
    private string? _updateDownloadUrl;
    private bool _isUpdateAvailable;


    public AboutViewModel(
        SettingsService settingsService,
        ILogger<AboutViewModel> logger,
        UpdateCheckerService? updateCheckerService = null)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _updateCheckerService = updateCheckerService;

        // Get application version
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        if (version != null)
        {
            Version = $"{version.Major}.{version.Minor}.{version.Build}";
        }
        else
        {
            // Fallback when the assembly has no version: the file's product version, or "Unknown"
            // if that is also missing.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            Version = fileVersionInfo.ProductVersion ?? "Unknown";
        }

        // Load settings asynchronously
        var loadSettingsTask = Task.Run(async () => await LoadSettingsAsync());

        // Initialize commands
        CopyUpdateUrlCommand = new RelayCommand(
            () => CopyUpdateUrl(),
            () => !string.IsNullOrEmpty(UpdateDownloadUrl));

        // Start update checking
        if (_updateCheckerService != null)
        {
            // The first check waits for the settings load so it sees the stored toggle; without
            // this it could run under the default true even when the user turned checks off.
            _ = Task.Run(async () => { await loadSettingsTask; await RefreshUpdateInfoAsync(); });

            // Polls every 30 seconds for the life of the app. This timer is never stopped; each
            // check is skipped while CheckForUpdates is off.
            var updateRefreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // Runs on the UI thread; the async lambda cannot surface exceptions, so
            // RefreshUpdateInfoAsync catches its own failures.
            updateRefreshTimer.Tick += async (s, e) => await RefreshUpdateInfoAsync();
            updateRefreshTimer.Start();
        }
    }

    /// <summary>
    /// Gets the application version
    /// </summary>
    public string Version
    {
        get => _version;
        set => SetProperty(ref _version, value);
    }

    /// <summary>
    /// Gets or sets whether to check for updates automatically
    /// </summary>
    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            // A save happens only on a real change. Loading also goes through this setter, so a
            // stored "false" flips the default true to false and writes "False" back once.
            if (SetProperty(ref _checkForUpdates, value))
            {
                // bool.ToString gives "True" or "False"; bool.TryParse in LoadSettingsAsync
                // ignores case, so the saved text reads back correctly.
                _ = Task.Run(async () => await SaveSettingAsync("CheckForUpdates", value.ToString(), "Enable automatic update checking", _currentSteamAccountId));
            }
        }
    }

    /// <summary>
    /// Gets whether a new update is available
    /// </summary>
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set => SetProperty(ref _isUpdateAvailable, value);
    }

    /// <summary>
    /// Gets the update download URL
    /// </summary>
    public string? UpdateDownloadUrl
    {
        get => _updateDownloadUrl;
        private set
        {
            if (SetProperty(ref _updateDownloadUrl, value))
            {
                // Asks WPF to re-query CanExecute so the copy command enables or disables with the
                // URL. BeginInvoke is used because this setter can run on a thread-pool thread
                // during the first check. It is skipped when there is no current Application.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested));
            }
        }
    }

    /// <summary>
    /// Command to copy the update URL to clipboard
    /// </summary>
    public ICommand CopyUpdateUrlCommand { get; }

    private async Task LoadSettingsAsync()
    {
        try
        {
            // Creates the setting with "true" if absent; a stored value that does not parse as a
            // bool leaves the current toggle unchanged.
            var checkForUpdates = await _settingsService.GetOrCreateSettingAsync("CheckForUpdates", "true", "Enable automatic update checking", _currentSteamAccountId);

            if (bool.TryParse(checkForUpdates, out bool updatesEnabled))
            {
                CheckForUpdates = updatesEnabled;
            }
        }
        catch (Exception ex)
        {
            // On failure the toggle keeps its default of true, so update checks continue.
            _logger.LogWarning(ex, "Failed to load About settings");
        }
    }

    private async Task SaveSettingAsync(string key, string value, string description, int? steamAccountId)
    {
        try
        {
            await _settingsService.SetSettingAsync(key, value, description, steamAccountId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save setting: {Key}", key);
        }
    }

    /// <summary>
    /// Refreshes update information from the UpdateCheckerService
    /// </summary>
    private async Task RefreshUpdateInfoAsync()
    {
        // With checks off, the last known badge and URL are left as they were rather than cleared.
        if (_updateCheckerService == null || !CheckForUpdates)
            return;

        try
        {
            var updateAvailable = await _updateCheckerService.CheckForUpdateAsync();
            // Both a positive result and version info are required to show the badge; any other
            // result clears the badge and the URL.
            if (updateAvailable && _updateCheckerService.LatestVersionInfo != null)
            {
                IsUpdateAvailable = true;
                UpdateDownloadUrl = _updateCheckerService.LatestVersionInfo.DownloadUrl;
            }
            else
            {
                // Clear badge if not available/detected
                IsUpdateAvailable = false;
                UpdateDownloadUrl = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh update info");
        }
    }

    /// <summary>
    /// Copies the update download URL to the clipboard
    /// </summary>
    private void CopyUpdateUrl()
    {
        try
        {
            // Checked again because the URL can be cleared by a refresh between CanExecute and
            // execution.
            if (!string.IsNullOrEmpty(UpdateDownloadUrl))
            {
                System.Windows.Clipboard.SetText(UpdateDownloadUrl);
                _logger.LogDebug("Copied update URL to clipboard: {Url}", UpdateDownloadUrl);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy update URL to clipboard");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // No PropertyChanged is raised and false is returned when the value is unchanged; callers
        // use that result to decide on side effects.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
