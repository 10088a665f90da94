/*
 * Backs a view that lists the stored platform accounts with their profiles, loaded from the
 * database in display-name order, and keeps that list in step with the platform's sign-in status.
 * A load starts on a background task from the constructor and runs again on every refresh, status
 * change or saved edit. Each load marks the active account, queries the accounts, then refills the
 * collection and status text on the UI dispatcher. The selection drives the copy command and the
 * derived profile path, and the signed-in account is picked only while nothing is selected.
 * Dispose detaches the status-change handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Commands;

namespace PelleZa.ViewModels;

public class ProfileManagementViewModel : INotifyPropertyChanged, IDisposable {
    private readonly SteamAccountService _steamAccountService;
    private readonly SettingsService _settingsService;
    private readonly SteamStatusService _steamStatusService;
    private readonly ILogger<ProfileManagementViewModel> _logger;
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Resolved through the running App's service provider rather than injected, so it is null when
    /// no App or no service is available; Localize then returns the fallback text.
    /// </summary>
    private readonly ILocalizationService? _localizationService;

    private ObservableCollection<SteamAccount> _steamAccounts = [];

    private SteamAccount? _selectedAccount;
    private string _statusMessage = string.Empty;
    private bool _isLoading;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ProfileManagementViewModel(
        SteamAccountService steamAccountService,
        SettingsService settingsService,
        SteamStatusService steamStatusService,
        ILogger<ProfileManagementViewModel> logger,
        IDatabaseContextRunner databaseRunner,
        IServiceProvider serviceProvider) {
        _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _steamStatusService = steamStatusService ?? throw new ArgumentNullException(nameof(steamStatusService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _localizationService =
            (System.Windows.Application.Current as App)?.ServiceProvider
                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        SteamAccounts = [];
        StatusMessage = Localize("ServerList_Status_Ready", "Ready");

        // Both commands run the same load and have no can-execute condition, so they stay enabled
        // while IsLoading is true.
        LoadProfilesCommand = new RelayCommand(async () => await LoadProfilesAsync());
        RefreshProfilesCommand = new RelayCommand(async () => await LoadProfilesAsync());
        EditProfileCommand = new RelayCommand<SteamAccount>(EditProfile, account => account != null);
        // WPF re-checks this condition when the SelectedAccount setter calls
        // InvalidateRequerySuggested.
        CopySteamIdCommand = new RelayCommand(CopySteamId, () => SelectedAccount != null && SelectedAccount.SteamId != 0);

        _steamStatusService.StatusChanged += OnSteamStatusChanged;

        // The load runs on the thread pool and is not awaited, so its collection and selection
        // changes are wrapped in Dispatcher.Invoke. IsLoading and the first status text are set on
        // that background thread.
        _ = Task.Run(async () => await LoadProfilesAsync());
    }

    public ObservableCollection<SteamAccount> SteamAccounts {
        get => _steamAccounts;
        set => SetProperty(ref _steamAccounts, value);
    }

    public SteamAccount? SelectedAccount {
        get => _selectedAccount;
        set {
            // The follow-up runs only on a real change. The path notification is needed because
            // SelectedAccountDefaultProfilePath is derived from the selection and has no field of
            // its own.
            if (SetProperty(ref _selectedAccount, value)) {
                CommandManager.InvalidateRequerySuggested();
                OnPropertyChanged(nameof(SelectedAccountDefaultProfilePath));
            }
        }
    }

    public string SelectedAccountDefaultProfilePath {
        get {
            var account = SelectedAccount;
            // Only the first profile of the account is used, and a missing account, profile list
            // or profile gives an empty path.
            var path = account?.SteamAccountProfiles?.FirstOrDefault()?.DefaultProfilePath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
                return ProfilePaths.ProfilesRoot;
            // A blank path gives ProfilesRoot, and a relative path is joined to it, so "Main"
            // becomes ProfilesRoot\Main. A rooted path such as D:\Profiles\X is returned
            // unchanged.
            return Path.IsPathRooted(path) ? path : Path.Combine(ProfilePaths.ProfilesRoot, path);
        }
    }

    public string StatusMessage {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsLoading {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ICommand LoadProfilesCommand { get; }
    public ICommand RefreshProfilesCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand CopySteamIdCommand { get; }

    private void CopySteamId() {
        try {
            // Repeats the command's guard because Execute can be called directly, and it also
            // rejects negative IDs.
            if (SelectedAccount == null || SelectedAccount.SteamId <= 0)
                return;
            Clipboard.SetText(SelectedAccount.SteamId.ToString());
        }
        catch (Exception ex) {
            // Clipboard failures are logged at debug level and swallowed, so the command never
            // throws.
            _logger.LogDebug(ex, "Failed to copy Steam ID to clipboard");
        }
    }

    private async Task LoadProfilesAsync() {
        try {
            IsLoading = true;
            StatusMessage = Localize("Status_ProfileManagement_Loading", "Loading profiles...");

            // The ID is read once, so the active-status update and the auto-selection in this run
            // use the same value.
            var currentSteamId = _steamStatusService.CurrentSteamId;
            // The active flags are updated before the query, so the loaded entities already
            // reflect the current sign-in.
            await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);

            // Profiles are eager-loaded because the derived profile path reads them after the
            // context is gone.
            var accounts = await _databaseRunner.ExecuteAsync(async context =>
                await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .OrderBy(sa => sa.DisplayName)
                    .ToListAsync());

            // The collection is refilled in place so the bound instance stays the same. Every load
            // yields new entity instances, and SelectedAccount keeps pointing at the old one until
            // something re-selects it.
            Application.Current.Dispatcher.Invoke(() => {
                SteamAccounts.Clear();
                foreach (var account in accounts)
                    SteamAccounts.Add(account);

                // Only a count of exactly 1 uses the singular text, so an empty result reads
                // "Loaded 0 profiles."
                StatusMessage = accounts.Count == 1
                    ? string.Format(
                        Localize("Status_ProfileManagement_LoadedSingle_Format", "Loaded {0} profile."),
                        accounts.Count)
                    : string.Format(
                        Localize("Status_ProfileManagement_LoadedMultiple_Format", "Loaded {0} profiles."),
                        accounts.Count);

                // Auto-selection never replaces an existing choice and needs a positive ID.
                if (SelectedAccount == null && currentSteamId > 0) {
                    var currentAccount = accounts.FirstOrDefault(a => a.SteamId == currentSteamId);
                    if (currentAccount != null) {
                        SelectedAccount = currentAccount;
                        _logger.LogInformation("Auto-selected current Steam account: {DisplayName} ({SteamId})",
                            currentAccount.DisplayName, currentAccount.SteamId);
                    }
                }

                // Raised after every load, whether or not the selection changed.
                OnPropertyChanged(nameof(SelectedAccountDefaultProfilePath));
            });

            _logger.LogInformation("Loaded {Count} Steam profiles", accounts.Count);

            // This check reads the ID again, so it can still select an account when none was
            // chosen inside the dispatcher block above.
            await TryAutoSelectCurrentAccountAsync();
        }
        catch (Exception ex) {
            Application.Current.Dispatcher.Invoke(() => {
                StatusMessage = Localize("Status_ProfileManagement_LoadError", "Error loading profiles");
            });
            _logger.LogError(ex, "Error loading Steam profiles");
        }
        finally {
            // The finally block clears IsLoading on the dispatcher after both success and failure.
            Application.Current.Dispatcher.Invoke(() => {
                IsLoading = false;
            });
        }
    }

    /// <summary>
    /// Because this is async void, an escaping exception would not reach the caller, so the whole
    /// body sits inside the try block.
    /// </summary>
    private async void EditProfile(SteamAccount account) {
        try {
            _logger.LogInformation("Edit profile requested for account {AccountId} ({DisplayName})", account.Id,
                account.DisplayName);

            // The account is fetched fresh by Id instead of using the bound instance, so the
            // dialog gets the stored profile data with its profiles loaded.
            var accountWithProfile = await _databaseRunner.ExecuteAsync(async context =>
                await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .FirstOrDefaultAsync(sa => sa.Id == account.Id));

            if (accountWithProfile == null) {
                _logger.LogWarning("Account {AccountId} not found", account.Id);
                return;
            }

            var dialog = new EditProfileDialog(
                accountWithProfile,
                _steamAccountService,
                _serviceProvider.GetRequiredService<ILogger<EditProfileDialog>>()) {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // ShowDialog blocks until the window closes, and only a true result saves; false or
            // null discards the dialog values.
            var result = dialog.ShowDialog();

            if (result == true) {
                var success = await _steamAccountService.UpdateSteamAccountProfileAsync(
                    accountWithProfile.Id,
                    dialog.DisplayName,
                    dialog.DefaultPlayerName,
                    dialog.DefaultProfilePath
                );

                if (success) {
                    _logger.LogInformation("Successfully updated profile for account {AccountId}",
                        accountWithProfile.Id);
                    // The reload replaces every instance, so the account is re-selected by Id
                    // below to keep the edited one selected.
                    await LoadProfilesAsync();

                    Application.Current.Dispatcher.Invoke(() => {
                        var updatedAccount = SteamAccounts.FirstOrDefault(a => a.Id == accountWithProfile.Id);
                        if (updatedAccount != null)
                            SelectedAccount = updatedAccount;
                    });

                    // The indicator refresh is skipped when the main window is of another type.
                    if (Application.Current.MainWindow is MainWindow mainWindow)
                        mainWindow.RefreshProfileIndicator();
                }
                else {
                    _logger.LogWarning("Failed to update profile for account {AccountId}", accountWithProfile.Id);
                }
            }
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error editing profile for account {AccountId}", account.Id);
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) {
        // object.Equals handles null on either side. A false return tells callers that nothing
        // changed and no notification was raised.
        if (Equals(field, value)) {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private string Localize(string key, string fallback = "") {
        if (_localizationService is null)
            return fallback;

        var value = _localizationService.GetString(key);
        // A blank result, or the key echoed back, is treated as a missing entry. For example,
        // GetString("X") returning "X" yields the fallback.
        return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
    }

    /// <summary>
    /// As an async void event handler it runs on whichever thread raises StatusChanged, and all its
    /// exceptions are caught here.
    /// </summary>
    private async void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e) {
        try {
            var currentSteamId = _steamStatusService.CurrentSteamId;

            // LoadProfilesAsync repeats this update with its own fresh read of the ID.
            await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);
            await LoadProfilesAsync();

            // The load may already have selected the account; this extra attempt runs only after a
            // change to Online that leaves nothing selected.
            if (e.NewStatus == SteamStatus.Online && SelectedAccount == null) {
                _logger.LogDebug("Steam came online, attempting auto-selection");
                await TryAutoSelectCurrentAccountAsync();
            }
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error handling Steam status change");
        }
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task. SteamAccounts is copied and the
    /// selection is assigned through the dispatcher.
    /// </summary>
    private Task TryAutoSelectCurrentAccountAsync() {
        try {
            var currentSteamId = _steamStatusService.CurrentSteamId;

            var accounts = Application.Current.Dispatcher.Invoke(() => SteamAccounts.ToList());
            if (currentSteamId > 0 && SelectedAccount == null && accounts.Any()) {
                var currentAccount = accounts.FirstOrDefault(a => a.SteamId == currentSteamId);
                if (currentAccount != null) {
                    Application.Current.Dispatcher.Invoke(() => {
                        SelectedAccount = currentAccount;
                    });
                    _logger.LogInformation("Auto-selected current Steam account: {DisplayName} ({SteamId})",
                        currentAccount.DisplayName, currentAccount.SteamId);
                }
            }
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error in TryAutoSelectCurrentAccountAsync");
        }

        return Task.CompletedTask;
    }

    public void Dispose() {
        try {
            // Without this the service keeps a reference to the view model and keeps calling the
            // handler after disposal.
            _steamStatusService.StatusChanged -= OnSteamStatusChanged;
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error disposing ProfileManagementViewModel");
        }
    }
}
