/*
 * Keeps a bindable list of Steam accounts and a selected account in step with the database and
 * with the Steam status service. Every load first marks the active account through the account
 * service, using the status service's current ID. It then reads all accounts with their profiles,
 * sorted by display name, and refills the collection on the dispatcher thread. The load and
 * refresh commands and status-change events all go through that same load routine. The routine
 * also selects the account whose SteamId matches the running one when nothing is selected. Editing
 * reloads one account, shows a modal dialog, saves through the account service, then reloads and
 * reselects that account.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PelleZa.ViewModels;

public class ProfileManagementViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SteamAccountService _steamAccountService;
    private readonly SettingsService _settingsService;
    private readonly SteamStatusService _steamStatusService;
    private readonly ILogger<ProfileManagementViewModel> _logger;
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly IServiceProvider _serviceProvider;

    public event PropertyChangedEventHandler? PropertyChanged;
    private ObservableCollection<SteamAccount> _steamAccounts = new();
    private SteamAccount? _selectedAccount;
    /// <summary>
    /// Shown until the first load replaces it with "Loading profiles...".
    /// </summary>
    private string _statusMessage = "Ready";
    private bool _isLoading;

    public ProfileManagementViewModel(
        SteamAccountService steamAccountService,
        SettingsService settingsService,
        SteamStatusService steamStatusService,
        ILogger<ProfileManagementViewModel> logger,
        IDatabaseContextRunner databaseRunner,
        IServiceProvider serviceProvider)
    {
        _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _steamStatusService = steamStatusService ?? throw new ArgumentNullException(nameof(steamStatusService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));

        // No PropertyChanged handler can be attached yet, so this assignment notifies no view.
        SteamAccounts = new ObservableCollection<SteamAccount>();
        // Load and refresh are the same operation, so both commands wrap the same method.
        LoadProfilesCommand = new RelayCommand(async () => await LoadProfilesAsync());
        RefreshProfilesCommand = new RelayCommand(async () => await LoadProfilesAsync());
        // CanExecute only requires a non-null parameter; EditProfile uses the passed account just
        // for its Id and reloads the row itself.
        EditProfileCommand = new RelayCommand<SteamAccount>(EditProfile, account => account != null);
        // Availability depends on SelectedAccount, which is why the SelectedAccount setter asks
        // WPF to re-query CanExecute.
        CopySteamIdCommand = new RelayCommand(() => CopySteamId(), () => SelectedAccount != null && SelectedAccount.SteamId != 0);

        // Subscribe to Steam status changes for proper account detection
        _steamStatusService.StatusChanged += OnSteamStatusChanged;

        // Load initial data (non-blocking) after subscription
        _ = Task.Run(async () => await LoadProfilesAsync());
    }

    public ObservableCollection<SteamAccount> SteamAccounts
    {
        get => _steamAccounts;
        set => SetProperty(ref _steamAccounts, value);
    }

    public SteamAccount? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            if (SetProperty(ref _selectedAccount, value))
            {
                // Without this, WPF would not re-check CopySteamIdCommand's CanExecute when the
                // selection changes, and a bound button could keep a stale enabled state.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private void CopySteamId()
    {
        try
        {
            // Repeats the command's guard at the point of use; it also rejects negative IDs.
            // Clipboard access can throw when another process holds the clipboard, so failures are
            // only logged at debug level.
            if (SelectedAccount == null || SelectedAccount.SteamId <= 0) return;
            System.Windows.Clipboard.SetText(SelectedAccount.SteamId.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to copy Steam ID to clipboard");
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ICommand LoadProfilesCommand { get; }
    public ICommand RefreshProfilesCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand CopySteamIdCommand { get; }

    private async Task LoadProfilesAsync()
    {
        try
        {
            // These two setters run on the calling thread, which is a thread-pool thread for the
            // constructor's call; later UI updates go through the dispatcher.
            IsLoading = true;
            StatusMessage = "Loading profiles...";

            // Update active status first to ensure we show accurate current account
            var currentSteamId = _steamStatusService.CurrentSteamId;
            // The ID is read once and reused for the auto-selection below, so a status change
            // during this load does not change which account this pass selects.
            await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);

            // Load accounts using the database runner
            var accounts = await _databaseRunner.ExecuteAsync(async context =>
            {
                // Include brings each account's SteamAccountProfiles in the same query, and the
                // DisplayName ordering fixes the list order shown in the view.
                return await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .OrderBy(sa => sa.DisplayName)
                    .ToListAsync();
            });

            // Update UI on main thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Refilling the existing instance keeps views bound to SteamAccounts attached,
                // instead of swapping in a new collection.
                SteamAccounts.Clear();
                foreach (var account in accounts)
                {
                    SteamAccounts.Add(account);
                }

                // For example, three rows from the query give "Loaded 3 profile(s)".
                StatusMessage = $"Loaded {accounts.Count} profile(s)";

                // Auto-select current active account if not already selected
                if (SelectedAccount == null && currentSteamId > 0)
                {
                    var currentAccount = accounts.FirstOrDefault(a => a.SteamId == currentSteamId);
                    if (currentAccount != null)
                    {
                        SelectedAccount = currentAccount;
                        _logger.LogInformation("Auto-selected current Steam account: {DisplayName} ({SteamId})", 
                            currentAccount.DisplayName, currentAccount.SteamId);
                    }
                }
            });

            _logger.LogInformation("Loaded {Count} Steam profiles", accounts.Count);
            // Runs the same check off the dispatcher with a fresh CurrentSteamId read, so it can
            // still select an account if the ID changed during the load.
            await TryAutoSelectCurrentAccountAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including in the active-status update, ends here; the collection keeps
            // whatever it held before.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = "Error loading profiles";
            });
            _logger.LogError(ex, "Error loading Steam profiles");
        }
        finally
        {
            // Runs in finally so the loading flag is cleared on the UI thread whether the load
            // succeeded or failed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = false;
            });
        }
    }

    /// <summary>
    /// Exceptions are caught inside because this async void method has no task for a caller to
    /// observe failures on.
    /// </summary>
    private async void EditProfile(SteamAccount account)
    {
        try
        {
            _logger.LogInformation("Edit profile requested for account {AccountId} ({DisplayName})", account.Id, account.DisplayName);

            // Get fresh account data with profile information
            var accountWithProfile = await _databaseRunner.ExecuteAsync(async context =>
            {
                // Reloading by Id gives the dialog current data with its profiles loaded, rather
                // than the instance held by the list.
                return await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .FirstOrDefaultAsync(sa => sa.Id == account.Id);
            });

            if (accountWithProfile == null)
            {
                _logger.LogWarning("Account {AccountId} not found", account.Id);
                return;
            }

            // GetRequiredService throws if no logger for the dialog is registered; that exception
            // is caught and logged below.
            var editDialog = new EditProfileDialog(accountWithProfile, _steamAccountService, _serviceProvider.GetRequiredService<ILogger<EditProfileDialog>>())
            {
                Owner = Application.Current.MainWindow
            };

            // ShowDialog blocks until the dialog closes and returns a nullable bool; only true
            // saves, while false or null leaves everything unchanged.
            var result = editDialog.ShowDialog();
            if (result == true)
            {
                // Update the profile
                var success = await _steamAccountService.UpdateSteamAccountProfileAsync(
                    accountWithProfile.Id,
                    editDialog.DisplayName,
                    editDialog.DefaultPlayerName,
                    editDialog.DefaultProfilePath);

                // A false result from the service is only logged; the list is not reloaded.
                if (success)
                {
                    _logger.LogInformation("Successfully updated profile for account {AccountId}", accountWithProfile.Id);

                    // Refresh the profiles list and update UI
                    await LoadProfilesAsync();

                    // Ensure the UI updates on the main thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Find and select the updated account
                        var updatedAccount = SteamAccounts.FirstOrDefault(a => a.Id == accountWithProfile.Id);
                        // The reload refilled the collection, so the account is found again by Id
                        // rather than by reference.
                        if (updatedAccount != null)
                        {
                            SelectedAccount = updatedAccount;
                        }
                    });

                    // Refresh the profile indicator on the main window
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    // The cast yields null when the main window is not a MainWindow, and the
                    // refresh is then skipped.
                    mainWindow?.RefreshProfileIndicator();
                }
                else
                {
                    _logger.LogWarning("Failed to update profile for account {AccountId}", accountWithProfile.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error editing profile for account {AccountId}", account.Id);
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false without raising PropertyChanged when the value is unchanged, so callers
        // such as SelectedAccount can react only to real changes.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// LoadProfilesAsync repeats the active-status update below with its own read of
    /// CurrentSteamId.
    /// </summary>
    private async void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
    {
        try
        {
            // Update active status
            var currentSteamId = _steamStatusService.CurrentSteamId;
            await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);

            // Refresh the display
            await LoadProfilesAsync();

            // If Steam just came online and we don't have a selected account, try to detect it
            if (e.NewStatus == SteamStatus.Online && SelectedAccount == null)
            {
                _logger.LogDebug("Steam came online, attempting auto-selection");
                await TryAutoSelectCurrentAccountAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Steam status change");
        }
    }

    /// <summary>
    /// This completes synchronously and returns an already finished task. It copies SteamAccounts
    /// through the dispatcher, and the selection itself is also set through the dispatcher.
    /// </summary>
    private Task TryAutoSelectCurrentAccountAsync()
    {
        try
        {
            var currentSteamId = _steamStatusService.CurrentSteamId;
            // The snapshot is taken on the dispatcher so it does not enumerate the collection
            // while the UI thread is refilling it.
            var accounts = Application.Current.Dispatcher.Invoke(() => SteamAccounts.ToList());
            // For example, with a current ID of 0, a selection already present, or an empty
            // snapshot, nothing changes.
            if (currentSteamId > 0 && SelectedAccount == null && accounts.Any())
            {
                var currentAccount = accounts.FirstOrDefault(a => a.SteamId == currentSteamId);
                if (currentAccount != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectedAccount = currentAccount;
                    });
                    _logger.LogInformation("Auto-selected current Steam account: {DisplayName} ({SteamId})", 
                        currentAccount.DisplayName, currentAccount.SteamId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in TryAutoSelectCurrentAccountAsync");
        }

        // Callers that await this continue immediately, because no await occurs above.
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        try
        {
            // Unsubscribing stops the status service from holding this instance through its
            // handler and triggering further loads after disposal.
            _steamStatusService.StatusChanged -= OnSteamStatusChanged;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing ProfileManagementViewModel");
        }
    }
}
