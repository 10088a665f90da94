/*
 * Holds the state behind the About screen: the running version, a "running" line and a line of
 * release-track versions, release notes, update availability, and log submission for support. The
 * constructor reads the version, builds the display strings, wires the commands and starts loading
 * the update-check setting in the background. SetActive drives the periodic update refresh and the
 * release-notes load. Each refresh notifies ChannelVersions and rebuilds both version lines. The
 * state setters call CommandManager.InvalidateRequerySuggested so the commands' CanExecute checks
 * run again. All user-facing text goes through Localize, which falls back to built-in English.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Commands;

namespace PelleZa.ViewModels;

public class AboutViewModel : INotifyPropertyChanged
{
    private readonly SettingsService _settingsService;
    private readonly UpdateCheckerService? _updateCheckerService;
    private readonly ILocalizationService? _localizationService;
    private readonly ILogger<AboutViewModel> _logger;
    private int? _currentSteamAccountId;
    private string _updateDownloadUrl = null!;
    private bool _isUpdateAvailable;
    private string _availableVersion = null!;
    private bool _isUpdating;
    private string _version = string.Empty;
    private bool _checkForUpdates = true;
    /// <summary>
    /// Created on the first activation and kept for the view model's lifetime; it is only started
    /// and stopped after that.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Taken from the application's service provider rather than the constructor, so it may be
    /// null; in that case SubmitLogCommand can never execute and InstallId stays empty.
    /// </summary>
    private readonly LogSubmissionService? _logSubmission;
    private bool _isSubmittingLog;
    private string _runningVersionLine = string.Empty;
    private string _channelVersionsFormatted = string.Empty;
    private string _whatsNew = string.Empty;
    private string _installId = string.Empty;
    private string _submitLogStatus = string.Empty;

    public AboutViewModel(
        SettingsService settingsService,
        ILogger<AboutViewModel> logger,
        UpdateCheckerService? updateCheckerService = null,
        ILocalizationService? localizationService = null)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _updateCheckerService = updateCheckerService;
        _localizationService = localizationService;

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        if (version != null)
        {
            Version = $"{version.Major}.{version.Minor}.{version.Build}";
        }
        else
        {
            // Used only when the assembly has no version; it reads the product version from the
            // running executable's file, or from the base directory when no process path is known.
            var exePath = Environment.ProcessPath ?? AppContext.BaseDirectory;
            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            Version = fileVersionInfo.ProductVersion ?? Localize("Common_Unknown", "Unknown");
        }

        // Load CheckForUpdates setting asynchronously (don't block UI thread)
        _ = Task.Run(async () => await LoadSettingsAsync());
        
        // These CanExecute checks run again whenever RequerySuggested fires, which is why the
        // UpdateDownloadUrl, IsUpdateAvailable, IsUpdating and IsSubmittingLog setters invalidate
        // it.
        CopyUpdateUrlCommand = new RelayCommand(CopyUpdateUrl, () => !string.IsNullOrEmpty(UpdateDownloadUrl));
        UpdateCommand = new RelayCommand(async () => await UpdateAsync(), () => IsUpdateAvailable && !IsUpdating);
        _logSubmission = (System.Windows.Application.Current as App)?.ServiceProvider?.GetService(typeof(LogSubmissionService)) as LogSubmissionService;
        _installId = _logSubmission?.GetInstallId() ?? string.Empty;
        // Clipboard exceptions are swallowed here, so a failed copy is silent and is not logged.
        CopyInstallIdCommand = new RelayCommand(() => { try { if (!string.IsNullOrEmpty(InstallId)) System.Windows.Clipboard.SetText(InstallId); } catch { } }, () => !string.IsNullOrEmpty(InstallId));
        SubmitLogCommand = new RelayCommand(async () => await SubmitLogAsync(), () => _logSubmission != null && !IsSubmittingLog);
        // Runs before any update check, so the track line reflects whatever channel data the
        // checker already holds, and it is empty if there is none.
        BuildVersionDisplayStrings();
        WhatsNew = Localize("About_WhatsNew_Empty", "Release notes will appear here.");
    }

    /// <summary>Called when the About overlay becomes visible or hidden. When active, start refresh timer and load What's New; when hidden, stop timer.</summary>
    public void SetActive(bool active)
    {
        // Without an update checker, activation does nothing: no refresh, no timer, and WhatsNew
        // keeps its placeholder text.
        if (_updateCheckerService == null) return;
        if (active)
        {
            // The refresh and the release-notes load run as independent tasks with no ordering
            // between them.
            _ = RefreshUpdateInfoAsync();
            _ = Task.Run(async () => await LoadWhatsNewAsync());
            // The Tick handler is attached only once, when the timer is created, so repeated
            // show/hide cycles do not stack up duplicate handlers.
            if (_refreshTimer == null)
            {
                _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _refreshTimer.Tick += async (s, e) => await RefreshUpdateInfoAsync();
            }
            _refreshTimer.Start();
        }
        else
        {
            // Hiding only stops the timer; a refresh that is already running still completes and
            // updates the properties.
            _refreshTimer?.Stop();
        }
    }

    public string Version
    {
        get => _version;
        set => SetProperty(ref _version, value);
    }

    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            // Saves only on a real change, so assigning the same value again does not write the
            // setting.
            if (SetProperty(ref _checkForUpdates, value))
            {
                _ = Task.Run(async () => await SaveSettingAsync("CheckForUpdates", value.ToString(), "Enable automatic update checking", _currentSteamAccountId));
            }
        }
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string UpdateDownloadUrl
    {
        get => _updateDownloadUrl;
        private set
        {
            if (SetProperty(ref _updateDownloadUrl, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Channel versions (tracks) from discovery; empty if unavailable.</summary>
    public IReadOnlyList<ChannelVersionInfo> ChannelVersions => _updateCheckerService?.ChannelVersions ?? Array.Empty<ChannelVersionInfo>();

    /// <summary>First line for version display: "Running: Version (Track)".</summary>
    public string RunningVersionLine
    {
        get => _runningVersionLine;
        private set => SetProperty(ref _runningVersionLine, value);
    }

    /// <summary>Second line for version display: "Retail: 1.2.3 · Beta: 1.2.4 · Test: 1.2.5". Empty if no channel data.</summary>
    public string ChannelVersionsFormatted
    {
        get => _channelVersionsFormatted;
        private set => SetProperty(ref _channelVersionsFormatted, value);
    }

    /// <summary>Release notes text provided by the update checker.</summary>
    public string WhatsNew
    {
        get => _whatsNew;
        private set => SetProperty(ref _whatsNew, value);
    }

    private async Task LoadWhatsNewAsync()
    {
        try
        {
            var text = _updateCheckerService != null
                ? await _updateCheckerService.GetChangelogAsync()
                : null;
            // A null, empty or whitespace changelog shows the placeholder text; otherwise the text
            // is trimmed before display.
            WhatsNew = string.IsNullOrWhiteSpace(text)
                ? Localize("About_WhatsNew_Empty", "Release notes will appear here.")
                : text.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load What's new changelog");
            WhatsNew = Localize("About_WhatsNew_Empty", "Release notes will appear here.");
        }
    }

    public ICommand CopyUpdateUrlCommand { get; }
    public ICommand UpdateCommand { get; }
    /// <summary>Sends the latest log for support.</summary>
    public ICommand SubmitLogCommand { get; }
    /// <summary>Copies the Install ID to the clipboard.</summary>
    public ICommand CopyInstallIdCommand { get; }

    /// <summary>Per-install ID for support.</summary>
    public string InstallId
    {
        get => _installId;
        private set => SetProperty(ref _installId, value);
    }

    /// <summary>Feedback after Submit log (for UI).</summary>
    public string SubmitLogStatus
    {
        get => _submitLogStatus;
        private set => SetProperty(ref _submitLogStatus, value);
    }

    public bool IsSubmittingLog
    {
        get => _isSubmittingLog;
        private set
        {
            if (SetProperty(ref _isSubmittingLog, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task SubmitLogAsync()
    {
        if (_logSubmission == null) return;
        // Setting this first disables SubmitLogCommand, so the button cannot start a second
        // submission while one is in flight; the finally block re-enables it.
        IsSubmittingLog = true;
        SubmitLogStatus = Localize("About_SubmitLog_Sending", "Sending…");
        try
        {
            var result = await _logSubmission.SubmitCurrentLogAsync();
            // Any result not listed here, and any exception, gives the same generic failure
            // message.
            SubmitLogStatus = result switch
            {
                LogSubmitResult.Success => Localize("About_SubmitLog_Success", "Log sent — quote your Install ID in your ticket."),
                LogSubmitResult.NotEnabled => Localize("About_SubmitLog_NotEnabled", "Ask us to enable log submission first — open a Discord ticket with your Install ID."),
                LogSubmitResult.RateLimited => Localize("About_SubmitLog_RateLimited", "You've sent a log recently — please wait a little before sending another."),
                LogSubmitResult.NoLog => Localize("About_SubmitLog_NoLog", "There's no log to send yet."),
                _ => Localize("About_SubmitLog_Failed", "Couldn't send the log. Check your connection and try again."),
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Submit log failed");
            SubmitLogStatus = Localize("About_SubmitLog_Failed", "Couldn't send the log. Check your connection and try again.");
        }
        finally
        {
            IsSubmittingLog = false;
        }
    }

    public string AvailableVersion
    {
        get => _availableVersion;
        private set => SetProperty(ref _availableVersion, value);
    }

    public bool IsUpdating
    {
        get => _isUpdating;
        private set
        {
            if (SetProperty(ref _isUpdating, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                // UpdateButtonText is computed from IsUpdating, so its change has to be raised by
                // hand.
                OnPropertyChanged(nameof(UpdateButtonText));
            }
        }
    }

    public string UpdateButtonText =>
        IsUpdating
            ? Localize("About_UpdateButton_Updating", "Updating...")
            : Localize("About_UpdateButton_UpdateNow", "Update now");

    private async Task LoadSettingsAsync()
    {
        try
        {
            // Creates the setting with the value "true" if it is missing. A stored value that does
            // not parse as a boolean leaves CheckForUpdates at its current value.
            var checkForUpdatesStr = await _settingsService.GetOrCreateSettingAsync("CheckForUpdates", "true", 
                "Enable automatic update checking", _currentSteamAccountId);
            if (bool.TryParse(checkForUpdatesStr, out var checkForUpdates))
            {
                CheckForUpdates = checkForUpdates;
            }
        }
        catch (Exception ex)
        {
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

    private async Task RefreshUpdateInfoAsync()
    {
        if (_updateCheckerService == null) return;

        try
        {
            var hasUpdate = await _updateCheckerService.CheckForUpdateAsync();
            // An update is only reported when the checker also has version info, because the
            // version and the download URL are read from it.
            if (hasUpdate && _updateCheckerService.LatestVersionInfo != null)
            {
                IsUpdateAvailable = true;
                AvailableVersion = _updateCheckerService.LatestVersionInfo.Version;
                UpdateDownloadUrl = _updateCheckerService.LatestVersionInfo.DownloadUrl;
            }
            else
            {
                IsUpdateAvailable = false;
                // Clearing the URL also disables CopyUpdateUrlCommand through its CanExecute
                // check.
                AvailableVersion = null!;
                UpdateDownloadUrl = null!;
            }
            // ChannelVersions just passes through the checker's list, so bindings only see new
            // data when this change is raised after each check.
            OnPropertyChanged(nameof(ChannelVersions));
            BuildVersionDisplayStrings();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh update info");
        }
    }

    /// <summary>DayZ track for "Running" line: Retail | Beta | Test (localized).</summary>
    private static string TrackDisplayToTranslationKey(string trackDisplay)
    {
        // Empty input, "retail" and any unrecognised track name all map to the Retail label.
        if (string.IsNullOrEmpty(trackDisplay))
            return "About_Track_Retail";
        return trackDisplay.Trim().ToLowerInvariant() switch
        {
            "test" => "About_Track_Test",
            "beta" => "About_Track_Beta",
            _ => "About_Track_Retail"
        };
    }

    /// <summary>Ordering of tracks on About screen (most interesting first).</summary>
    private static int TrackDisplayOrder(string trackDisplay)
    {
        // Tracks are sorted release, beta, test, then everything else; "release" has no case of
        // its own in TrackDisplayToTranslationKey, so it is shown with the Retail label.
        return (trackDisplay?.Trim().ToLowerInvariant() ?? "") switch
        {
            "release" => 0,
            "beta" => 1,
            "test" => 2,
            _ => 3
        };
    }

    private void BuildVersionDisplayStrings()
    {
        var v = Version;
        var channels = ChannelVersions;
        var defaultTrackKey = "About_Track_Retail";
        // If the Retail key does not resolve, the built-in English track name is used.
        var defaultTrack = LocalizeTrack(defaultTrackKey);

        if (channels != null && channels.Count > 0 && !string.IsNullOrEmpty(v))
        {
            // Compares trimmed strings, ignoring case. With Version "1.4.2" and channels Test
            // 1.4.3 and Beta 1.4.2, the Beta entry matches and the line reads "Running: 1.4.2
            // (Beta)".
            var matching = channels.FirstOrDefault(c => string.Equals(c.Version?.Trim(), v.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matching != null)
                defaultTrack = LocalizeTrack(TrackDisplayToTranslationKey(matching.TrackDisplay));
            else
                defaultTrack = LocalizeTrack(defaultTrackKey);
        }
        else if (!string.IsNullOrEmpty(v))
        {
            defaultTrack = LocalizeTrack(defaultTrackKey);
        }

        RunningVersionLine = $"{Localize("About_RunningLabel", "Running: ")}{v} ({defaultTrack})";

        if (channels == null || channels.Count == 0)
        {
            ChannelVersionsFormatted = string.Empty;
            return;
        }

        // For the same channels this gives "Beta: 1.4.2 · Test: 1.4.3", because beta sorts before
        // test.
        var parts = channels
            .OrderBy(c => TrackDisplayOrder(c.TrackDisplay))
            .Select(c => LocalizeTrack(TrackDisplayToTranslationKey(c.TrackDisplay)) + ": " + c.Version);
        ChannelVersionsFormatted = string.Join(" · ", parts);
    }

    private void CopyUpdateUrl()
    {
        try
        {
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

    private async Task UpdateAsync()
    {
        // Guards against direct calls; the command's CanExecute already requires an available
        // update and no update in progress.
        if (_updateCheckerService == null || !IsUpdateAvailable)
            return;

        try
        {
            IsUpdating = true;
            _logger.LogInformation("User initiated update from About dialog");

            // Show progress dialog on UI thread (do not close About dialog)
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Falls back to the checker's latest version, then to a localized "Unknown",
                    // when no version has been recorded.
                    var newVersion = AvailableVersion ?? _updateCheckerService.LatestVersionInfo?.Version ?? Localize("Common_Unknown", "Unknown");
                    var progressDialog = new UpdateProgressDialog(_updateCheckerService, newVersion)
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    progressDialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to show update progress dialog (About)");
                    DialogHelper.ShowMessage(Localize("Message_UpdateFailedToStart", "Failed to start update."), Localize("Title_UpdateError", "Update Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during update");
            // Reached only if dispatching itself fails; errors while building or showing the
            // dialog are handled inside the dispatched lambda.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DialogHelper.ShowMessage(string.Format(Localize("Message_UpdateError_Format", "Update error: {0}"), ex.Message), Localize("Title_UpdateError", "Update Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            });
        }
        finally
        {
            IsUpdating = false;
        }
    }

    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null) return fallback;
        var resolved = _localizationService.GetString(key);
        // A translation is used only if it is non-blank and differs from the key; otherwise the
        // fallback is returned, so a lookup that echoes the key back still shows English.
        return !string.IsNullOrWhiteSpace(resolved) && resolved != key ? resolved : fallback;
    }

    private string LocalizeTrack(string key) => Localize(key, key.Substring("About_Track_".Length));

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns true only when the value actually changed; several setters rely on this to run their
    /// follow-up work once per change.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
