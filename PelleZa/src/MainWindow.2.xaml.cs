using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using System.Windows;
using MahApps.Metro.Controls;
using PelleZa.Services;
using PelleZa.ViewModels;
using PelleZa.Controls;
using PelleZa.Views;
using PelleZa.Services.UI;
using PelleZa.Services.Contracts;
using PelleZa.Dialogs;

namespace PelleZa;

// Use MahApps MetroWindow as the base class
public partial class MainWindow : MetroWindow
{
    private readonly MainViewModelNew _viewModel;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MainWindow> _logger;
    private SteamStatusService _steamStatusService = null!;
    private SteamAccountService _steamAccountService = null!;
    private IDisposable? _windowPlacementSubscription;
    private bool _closeConfirmed;

    // Simple constructor that works with the App's startup process
    public MainWindow(
        MainViewModelNew viewModel,
        IServiceProvider serviceProvider,
        ILogger<MainWindow> logger)
    {
        _logger = logger;
        InitializeComponent();

        _viewModel = viewModel;
        _serviceProvider = serviceProvider;

        // Set the data context to our view model
        DataContext = _viewModel;

        // Set basic window properties
        Title = "PelleZa - DayZ Manager";
        Visibility = Visibility.Visible;
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;

        // Add event handler for loaded event
        Loaded += MainWindow_Loaded;

        _logger.LogInformation("MainWindow constructor finished.");
    }
    
    // Handle window loaded event
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so every failure has to be caught here. Otherwise it would go
        // to the dispatcher unhandled.
        try
        {
            // Re-assert the window title
            Title = "PelleZa - DayZ Manager";

            // Initialize the view model
            await _viewModel.InitializeAsync();
            
            // Set up ModDisplayPanel DataContext with its own ViewModel
            if (ModDisplayPanel != null)
            {
                var modDisplayViewModel = _serviceProvider.GetRequiredService<ModDisplayViewModel>();
                ModDisplayPanel.DataContext = modDisplayViewModel;
                _logger.LogInformation("ModDisplayPanel DataContext set to ModDisplayViewModel");
            }
            
            // Set up SettingsControl DataContext with its own SettingsViewModel
            if (SettingsControl != null)
            {
                var settingsViewModel = _serviceProvider.GetRequiredService<SettingsViewModel>();
                SettingsControl.DataContext = settingsViewModel;
                _logger.LogInformation("SettingsControl DataContext set to SettingsViewModel");
            }
            
            // Set up PreferencesControl DataContext with its own PreferencesViewModel
            if (PreferencesControl != null)
            {
                var preferencesViewModel = _serviceProvider.GetRequiredService<PreferencesViewModel>();
                PreferencesControl.DataContext = preferencesViewModel;
                _logger.LogInformation("PreferencesControl DataContext set to PreferencesViewModel");
            }
            
            // Set up LocalLaunchControl DataContext with its own LocalLaunchViewModel
            if (LocalLaunchControl != null)
            {
                var localLaunchViewModel = _serviceProvider.GetRequiredService<LocalLaunchViewModel>();
                LocalLaunchControl.DataContext = localLaunchViewModel;
                _logger.LogInformation("LocalLaunchControl DataContext set to LocalLaunchViewModel");
            }
            
            // Set up MaintenanceControl DataContext with its own MaintenanceViewModel
            if (MaintenanceControl != null)
            {
                var maintenanceViewModel = _serviceProvider.GetRequiredService<MaintenanceViewModel>();
                MaintenanceControl.DataContext = maintenanceViewModel;
                _logger.LogInformation("MaintenanceControl DataContext set to MaintenanceViewModel");
            }
            
            // Set up ProfileManagementControl DataContext with its own ProfileManagementViewModel
            if (ProfileManagementControl != null)
            {
                var profileManagementViewModel = _serviceProvider.GetRequiredService<ProfileManagementViewModel>();
                ProfileManagementControl.DataContext = profileManagementViewModel;
                _logger.LogInformation("ProfileManagementControl DataContext set to ProfileManagementViewModel");
            }
            
            // Set up AboutControl DataContext with its own AboutViewModel
            if (AboutControl != null)
            {
                var aboutViewModel = _serviceProvider.GetRequiredService<AboutViewModel>();
                AboutControl.DataContext = aboutViewModel;
                _logger.LogInformation("AboutControl DataContext set to AboutViewModel");
            }

            // Initialize Steam status control and profile indicator
            if (SteamStatusControl != null)
            {
                _steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
                _steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
                var logger = _serviceProvider.GetRequiredService<ILogger<Controls.SteamStatusControl>>();
                // Optional services use GetService and may be passed on as null.
                var customSteamworksService = _serviceProvider.GetService<CustomSteamworksService>();
                var disconnectionService = _serviceProvider.GetService<SteamDisconnectionService>();
                SteamStatusControl.Initialize(logger, _steamStatusService, _steamAccountService, customSteamworksService, disconnectionService);
                
                // Subscribe to Steam status changes to update profile indicator
                _steamStatusService.StatusChanged += OnSteamStatusChanged;
                
                // Update profile indicator on startup
                _ = Task.Run(async () => await UpdateCurrentProfileIndicatorAsync());
                
                _logger.LogInformation("Steam status control and profile indicator initialized");
            }

            // Attach window placement service for responsive sizing
            try
            {
                var placement = _serviceProvider.GetRequiredService<WindowPlacementService>();
                // Loaded can fire more than once for a window. The previous placement subscription
                // is disposed so only one stays attached.
                _windowPlacementSubscription?.Dispose();
                _windowPlacementSubscription = placement.Attach(this);
            }
            catch (Exception ex)
            {
                // GetRequiredService throws when the service is not registered. That case is
                // logged at debug level and startup continues without placement handling.
                _logger.LogDebug(ex, "WindowPlacementService not available; skipping window clamping");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during ViewModel initialization in MainWindow_Loaded.");
            
            // Show error to user using the existing DialogService
            var dialogService = _serviceProvider.GetRequiredService<IDialogService>();
            dialogService.ShowMessage($"A critical error occurred during startup: {ex.Message}", "Startup Error");
            
            // Close the application as this is a critical failure
            Application.Current.Shutdown();
        }
        
        _logger.LogInformation("MainWindow_Loaded event finished.");
    }

    /// <summary>
    /// async void event handler; the try/catch keeps exceptions off the caller's thread.
    /// </summary>
    private async void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
    {
        try
        {
            await UpdateCurrentProfileIndicatorAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating current profile indicator");
        }
    }
    
    /// <summary>
    /// Public method to manually refresh the profile indicator (e.g., after profile selection)
    /// </summary>
    public void RefreshProfileIndicator()
    {
        // Safe to call from any thread. The update runs in the background and marshals its UI
        // writes itself.
        _ = Task.Run(async () => await UpdateCurrentProfileIndicatorAsync());
    }

    private async Task UpdateCurrentProfileIndicatorAsync()
    {
        // Guards calls made before Loaded resolved the services, or when the status control is
        // absent. In those cases the fields are still null despite null!.
        if (_steamStatusService == null || _steamAccountService == null || CurrentProfileText == null)
        {
            _logger.LogWarning("UpdateCurrentProfileIndicatorAsync: Missing dependencies");
            return;
        }

        try
        {
            var currentSteamId = _steamStatusService.CurrentSteamId;
            
            // First, update the stats for the current steam ID
            await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);
            
            var allAccounts = await _steamAccountService.GetAllSteamAccountsAsync();
            
            // If no accounts exist, don't show any indicator
            if (allAccounts.Count == 0)
            {
                Dispatcher.Invoke(() => CurrentProfileText.Visibility = Visibility.Collapsed);
                return;
            }
            
            // Match by SteamId
            var currentAccount = allAccounts.FirstOrDefault(a => a.SteamId == currentSteamId);
            
            // An ID of zero or less never shows a profile, even if a stored account carries that
            // ID.
            if (currentAccount != null && currentSteamId > 0)
            {
                // Found match - show the account profile
                Dispatcher.Invoke(() =>
                {
                    // A null display name shows as "Unknown" rather than an empty label.
                    CurrentProfileText.Text = currentAccount.DisplayName ?? "Unknown";
                    CurrentProfileText.Visibility = Visibility.Visible;
                });
            }
            else
            {
                // No current profile match or no Steam ID - hide entirely
                Dispatcher.Invoke(() => CurrentProfileText.Visibility = Visibility.Collapsed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating current profile indicator");
            // On error, hide the indicator instead of showing error states
            Dispatcher.Invoke(() => CurrentProfileText.Visibility = Visibility.Collapsed);
        }
    }

        protected override void OnClosing(CancelEventArgs e)
    {
        try
        {
            // Check if there are active Steam operations
            var uninstallQueue = _serviceProvider?.GetService<ModUninstallQueueService>();
            var fixQueue = _serviceProvider?.GetService<ModFixQueueService>();
            
            // A queue service that is not registered counts as idle, so only registered queues can
            // block closing.
            bool uninstallIsActive = uninstallQueue?.HasActiveOperations() ?? false;
            bool fixIsActive = fixQueue?.HasActiveOperations() ?? false;
            
            if (!_closeConfirmed && (uninstallIsActive || fixIsActive))
            {
                var queueCount = uninstallQueue?.GetQueueSize() ?? 0;
                var activeCount = uninstallQueue?.GetActiveOperationCount() ?? 0;
                var fixQueueCount = fixQueue?.GetQueueCount() ?? 0;
                var fixActiveCount = fixQueue?.GetActiveCount() ?? 0;
                
                // The counts from both queues are added together. For example, 2 queued uninstalls
                // and 1 queued fix with one active job in each gives "3 queued, 2 processing".
                var totalQueued = queueCount + fixQueueCount;
                var totalActive = activeCount + fixActiveCount;
                
                var warningDialog = new ShutdownWarningDialog(
                    $"{totalQueued} queued, {totalActive} processing\n\n" +
                    $"Closing now may cause partial operations and data loss.")
                {
                    Owner = this
                };
                
                warningDialog.ShowDialog();
                
                switch (warningDialog.Result)
                {
                    case ShutdownWarningDialog.ShutdownOption.CompleteAndQuit:
                        _logger.LogInformation("User chose to complete all queued operations before closing");
                        e.Cancel = true;
                        // Closing is cancelled first, and this task later calls Close() again. It
                        // is not awaited: OnClosing cannot be async, and the task catches its own
                        // exceptions. The repeated Close() runs OnClosing again, but the warning
                        // is skipped because the close was already confirmed.
                        WaitForOperationsAndCloseAsync();
                        break;
                    case ShutdownWarningDialog.ShutdownOption.JustQuit:
                        _logger.LogInformation("User chose to complete current operations before closing (abandoning remaining queue)");
                        e.Cancel = true;
                        // This also re-enters OnClosing through Close(), where the confirmed
                        // close skips the warning even if queued items remain.
                        WaitForCurrentOperationsAndCloseAsync();
                        break;
                    case ShutdownWarningDialog.ShutdownOption.Cancel:
                    // Closing the dialog any other way also keeps the window open.
                    default:
                        _logger.LogInformation("User cancelled close operation");
                        e.Cancel = true;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // If the check throws, e.Cancel keeps its current value, which is normally false, so
            // the window still closes.
            _logger.LogError(ex, "Error during window closing check");
        }
        
        // Runs for every option, so Closing subscribers see e.Cancel as set above.
        base.OnClosing(e);
    }

    private async Task WaitForOperationsAndCloseAsync()
    {
        try
        {
            var uninstallQueue = _serviceProvider?.GetService<ModUninstallQueueService>();
            var fixQueue = _serviceProvider?.GetService<ModFixQueueService>();

            // If neither queue service is registered, the window closes at once without waiting.
            if (uninstallQueue != null || fixQueue != null)
            {
                _logger.LogInformation("Waiting for all queued operations to complete before closing...");
                
                // Wait up to 5 minutes for operations to complete
                var maxWaitTime = TimeSpan.FromMinutes(5);
                var startTime = DateTime.UtcNow;
                
                // Polls once a second for at most 5 minutes, about 300 checks. The window closes
                // whether the queues drained or the limit ran out.
                while ((uninstallQueue?.HasActiveOperations() == true || fixQueue?.HasActiveOperations() == true) && 
                       (DateTime.UtcNow - startTime) < maxWaitTime)
                {
                    await Task.Delay(1000); // Check every second
                }
                
                bool queuesStillActive = uninstallQueue?.HasActiveOperations() == true || fixQueue?.HasActiveOperations() == true;
                if (queuesStillActive)
                {
                    _logger.LogWarning("Timeout waiting for all operations to complete, closing anyway");
                }
                else
                {
                    _logger.LogInformation("All queued operations completed, closing window");
                }
            }

            // Close the window on UI thread
            await Dispatcher.InvokeAsync(() => { _closeConfirmed = true; Close(); });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error waiting for operations to complete");
            // Close anyway if there's an error
            await Dispatcher.InvokeAsync(() => { _closeConfirmed = true; Close(); });
        }
    }

    private async Task WaitForCurrentOperationsAndCloseAsync()
    {
        try
        {
            var uninstallQueue = _serviceProvider?.GetService<ModUninstallQueueService>();
            var fixQueue = _serviceProvider?.GetService<ModFixQueueService>();

            if (uninstallQueue != null || fixQueue != null)
            {
                _logger.LogInformation("Waiting for currently processing operations to complete before closing...");
                
                // Wait up to 5 minutes for current operations to complete
                var maxWaitTime = TimeSpan.FromMinutes(5);
                var startTime = DateTime.UtcNow;
                
                // Unlike the full wait, this loop checks only work in progress. Queued uninstall
                // and fix jobs do not extend the wait. A null fixQueue makes the lifted comparison
                // false.
                while ((uninstallQueue?.IsProcessing() == true || (fixQueue?.GetActiveCount() > 0)) && 
                       (DateTime.UtcNow - startTime) < maxWaitTime)
                {
                    await Task.Delay(1000); // Check every second
                }
                
                bool currentOperationsStillActive = uninstallQueue?.IsProcessing() == true || fixQueue?.GetActiveCount() > 0;
                if (currentOperationsStillActive)
                {
                    _logger.LogWarning("Timeout waiting for current operations to complete, closing anyway");
                }
                else
                {
                    _logger.LogInformation("Currently processing operations completed, closing window (remaining queue abandoned)");
                }
            }

            // Close the window on UI thread
            await Dispatcher.InvokeAsync(() => { _closeConfirmed = true; Close(); });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error waiting for current operations to complete");
            // Close anyway if there's an error
            await Dispatcher.InvokeAsync(() => { _closeConfirmed = true; Close(); });
        }
    }

    private void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, such as lists and
        // combo boxes. This TabItem check ignores them.
        if (e.AddedItems != null && e.AddedItems.Count > 0 && e.AddedItems[0] is System.Windows.Controls.TabItem tabItem)
        {
            var headerText = tabItem.Header?.ToString();

            // Handle Settings tab activation - refresh server groups and load player names
            if (headerText == "Settings")
            {
                var settingsViewModel = SettingsControl?.DataContext as SettingsViewModel;
                if (settingsViewModel != null)
                {
                    // Use Dispatcher to ensure we're on the right thread
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await settingsViewModel.LoadServerGroupsAsync();
                            await settingsViewModel.LoadPlayerNamesAsync();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error loading settings data on Settings tab activation");
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }
    }
}
