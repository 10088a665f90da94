/*
 * Backs a WPF view of installed mods. LoadModsAsync pulls mods from the synchronization service
 * into Mods. ApplyFiltersAndCategorizeAsync then narrows them by SearchText into FilteredMods and
 * groups them by SelectedFilter and server usage into CategorizedMods. Commands scan, validate,
 * refresh, update, show server usage for, or uninstall one mod or the selected mods. Most of that
 * work runs on thread-pool tasks and routes collection changes and dialogs through
 * Application.Current.Dispatcher. A 500 ms DispatcherTimer fills a countdown bar and starts
 * ScanModsAsync once the configured interval passes; each scan or manual operation restarts the
 * countdown through _lastModRefresh. Uninstall-queue, bulk Steam, batch uninstall and mod-change
 * events feed status text and list removals, and Dispose detaches the subscriptions made in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Commands;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Dialogs;
using PelleZa.Events;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using System.Windows.Threading;

namespace PelleZa.ViewModels
{
    /// <summary>
    /// ViewModel for mod display functionality
    /// </summary>
    public class ModDisplayViewModel : INotifyPropertyChanged
    {
        private readonly ILogger<ModDisplayViewModel> _logger;
        private readonly ModSynchronizationService _modSyncService;
        private readonly ModUninstallQueueService _uninstallQueueService;
        private readonly BulkSteamOperationsService _bulkSteamService;
        private readonly BatchUninstallService _batchUninstallService;
        private readonly SteamStatusService _steamStatusService;
        private readonly IDatabaseContextRunner _database;
        private readonly IServiceProvider _serviceProvider;
        private readonly ThreadSafeDialogService _dialogService;
        private readonly IEventBus _eventBus;
        /// <summary>
        /// Master list of every installed mod. LoadModsAsync clears and refills this same instance
        /// on the dispatcher, and the other collections are derived from it.
        /// </summary>
        private ObservableCollection<ModDisplayDto> _mods;
        /// <summary>
        /// Subset of Mods whose name or author matches SearchText. ApplyFiltersAndCategorizeAsync
        /// rebuilds it in place, and OnUninstallStatusChanged removes entries from it.
        /// </summary>
        private ObservableCollection<ModDisplayDto> _filteredMods;
        /// <summary>
        /// Groups keyed by a header label, such as "Out Of Date", holding the name-sorted mods of
        /// that group. CategorizeInstalledModsAsync rebuilds it, and empty groups are left out.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>> _categorizedMods;
        /// <summary>
        /// Multi-selection from the view. The constructor hooks this instance's CollectionChanged
        /// so that HasSelectedMods follows adds, removes and clears.
        /// </summary>
        private ObservableCollection<ModDisplayDto> _selectedMods;
        private string _searchText = string.Empty;
        /// <summary>
        /// "All" matches the first FilterOptions entry. No case in the filter switch handles it, so
        /// it leaves the list unfiltered.
        /// </summary>
        private string _selectedFilter = "All";
        private int _modCount;
        private string _statusMessage = "Ready";
        private bool _isLoading;
        private bool _hasSelectedMods;
        /// <summary>
        /// Fraction from 0.0 to 1.0 of the refresh interval that has elapsed.
        /// UpdateModRefreshCountdown sets it, and scans and manual operations reset it to 0.
        /// </summary>
        private double _modRefreshProgress;
        /// <summary>
        /// Start point of the refresh countdown, in UTC. Scans, validation, refreshes and updates
        /// reset it, which restarts the progress bar and postpones the automatic scan.
        /// </summary>
        private DateTime _lastModRefresh = DateTime.UtcNow;
        /// <summary>
        /// Length of the automatic-refresh interval in minutes. It stays 5 until
        /// InitializeModRefreshCountdownAsync reads a setting of 1 or more.
        /// </summary>
        private int _modRefreshIntervalMinutes = 5;
        /// <summary>
        /// Created on the dispatcher inside InitializeModRefreshCountdownAsync. It is null until
        /// that background task has run, which is why Dispose stops it with a null-conditional
        /// call.
        /// </summary>
        private DispatcherTimer _modRefreshCountdownTimer;
        private string _modRefreshTooltip = "Next refresh: calculating...";
        private ModDisplayDto _selectedMod;

        /// <summary>
        /// Raised by OnPropertyChanged for every property change, including the forced FilteredMods
        /// notification after a rebuild.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any null dependency throws ArgumentNullException. The initial load and the countdown
        /// setup are started as unawaited tasks, so the constructor returns before any mod data is
        /// present.
        /// </summary>
        public ModDisplayViewModel(
            ILogger<ModDisplayViewModel> logger,
            ModSynchronizationService modSyncService,
            ModUninstallQueueService uninstallQueueService,
            BulkSteamOperationsService bulkSteamService,
            BatchUninstallService batchUninstallService,
            SteamStatusService steamStatusService,
            IDatabaseContextRunner database,
            IServiceProvider serviceProvider,
            ThreadSafeDialogService dialogService,
            IEventBus eventBus)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));
            _uninstallQueueService = uninstallQueueService ?? throw new ArgumentNullException(nameof(uninstallQueueService));
            _bulkSteamService = bulkSteamService ?? throw new ArgumentNullException(nameof(bulkSteamService));
            _batchUninstallService = batchUninstallService ?? throw new ArgumentNullException(nameof(batchUninstallService));
            _steamStatusService = steamStatusService ?? throw new ArgumentNullException(nameof(steamStatusService));
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));

            // Initialize collections
            _mods = new ObservableCollection<ModDisplayDto>();
            _filteredMods = new ObservableCollection<ModDisplayDto>();
            _categorizedMods = new ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>>();
            _selectedMods = new ObservableCollection<ModDisplayDto>();
            // Adding, removing or clearing items in this initial collection updates
            // HasSelectedMods. A collection assigned later through the SelectedMods setter is
            // checked once inside the setter.
            _selectedMods.CollectionChanged += (sender, e) => UpdateHasSelectedMods();

            // Subscribe to queue status changes on the singleton service.
            // Unsubscribed in Dispose() to prevent leaks when the view is closed.
            _uninstallQueueService.StatusChanged += OnUninstallStatusChanged;

            // Subscribe to Steam Workshop bulk operation events
            _bulkSteamService.ProgressChanged += OnBulkOperationProgressChanged;
            // Both bulk handlers only post status text to the dispatcher. OnBulkOperationCompleted
            // also clears the selection when at least one item succeeded.
            _bulkSteamService.OperationCompleted += OnBulkOperationCompleted;

            // Initialize commands
            ScanModsCommand = new AsyncRelayCommand(async () => await ScanModsAsync(), null, _logger);
            ValidateAllModsCommand = new AsyncRelayCommand(async () => await ValidateAllModsAsync(), null, _logger);
            ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
            OpenInSteamWorkshopCommand = new RelayCommand<ModDisplayDto>(OpenInSteamWorkshop);
            UninstallModCommand = new AsyncRelayCommand<ModDisplayDto>(async (mod) => await UninstallModAsync(mod), null, _logger);
            BulkUninstallModsCommand = new AsyncRelayCommand<IEnumerable<ModDisplayDto>>(async (mods) => await BulkUninstallModsAsync(mods), null, _logger);

            // Initialize bulk operation commands
            BulkUninstallCommand = new AsyncRelayCommand(async () => await BulkUninstallSelectedAsync(), CanExecuteBulkOperation, _logger);
            BatchUninstallCommand = new AsyncRelayCommand(async () => await BatchUninstallSelectedAsync(), CanExecuteBulkOperation, _logger);
            BulkValidateCommand = new AsyncRelayCommand(async () => await BulkValidateSelectedAsync(), CanExecuteBulkOperation, _logger);
            BulkReinstallCommand = new AsyncRelayCommand(async () => await BulkReinstallSelectedAsync(), CanExecuteBulkOperation, _logger);
            // The parameter is the mod the context menu was opened on. When it is null,
            // ShowServerUsageAsync falls back to the whole selection.
            ShowServerUsageCommand = new AsyncRelayCommand<ModDisplayDto>(async (contextMod) => await ShowServerUsageAsync(contextMod), null, _logger);

            // UpdateModAsync returns the task of its background update, so the command completes
            // only after backup, download and refresh finish.
            UpdateModCommand = new AsyncRelayCommand<ModDisplayDto>(async (mod) => await UpdateModAsync(mod), null, _logger);
            RefreshModStatusCommand = new AsyncRelayCommand<ModDisplayDto>(async (mod) => await RefreshModStatusAsync(mod), null, _logger);

            // Initialize filter options
            FilterOptions = new ObservableCollection<string> { "All", "Out of Date", "Up to Date", "Unused" };

            // Load initial data
            _ = Task.Run(async () =>
            {
                // The first load starts one second after construction.
                await Task.Delay(1000);
                await LoadModsAsync();
                // ScanModsAsync ends with its own LoadModsAsync, so at startup the list is filled
                // once from stored data and again after the scan.
                await ScanModsAsync(); // Automatically scan for installed mods on startup
            });

            // Initialize mod refresh countdown
            _ = Task.Run(async () => await InitializeModRefreshCountdownAsync());

            // Subscribe to global mod change events so completed downloads or publish/backup
            // actions that mutate local mods trigger a refresh of the installed mods list.
            try
            {
                // GetService returns null for an unregistered type, so the pattern match skips
                // subscribing. The empty catch keeps a resolution failure from aborting
                // construction.
                if (_serviceProvider.GetService(typeof(ModChangeNotifier)) is ModChangeNotifier modChangeNotifier)
                {
                    modChangeNotifier.ModsChanged += OnModsChanged;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called by ModChangeNotifier on whatever thread raises ModsChanged. It reloads off the
        /// calling thread and drops any exception, although LoadModsAsync already catches its own
        /// errors.
        /// </summary>
        private void OnModsChanged(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await LoadModsAsync();
                }
                catch
                {
                }
            });
        }

        #region Properties

        /// <summary>
        /// All mods (unfiltered)
        /// </summary>
        public ObservableCollection<ModDisplayDto> Mods
        {
            get => _mods;
            // Assigning a new collection raises PropertyChanged. The loaders mutate the existing
            // instance and do not assign a new one.
            set => SetProperty(ref _mods, value);
        }

        /// <summary>
        /// Filtered and searched mods
        /// </summary>
        public ObservableCollection<ModDisplayDto> FilteredMods
        {
            get => _filteredMods;
            set => SetProperty(ref _filteredMods, value);
        }

        /// <summary>
        /// Categorized mods for grouped display
        /// </summary>
        public ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>> CategorizedMods
        {
            get => _categorizedMods;
            set => SetProperty(ref _categorizedMods, value);
        }

        /// <summary>
        /// Search text for filtering mods
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns false when the text is unchanged, so only real edits
                // refilter. Each edit starts its own unawaited refilter, and whichever run reaches
                // the dispatcher last decides what FilteredMods shows.
                if (SetProperty(ref _searchText, value))
                {
                    _ = Task.Run(async () => await ApplyFiltersAndCategorizeAsync());
                }
            }
        }

        /// <summary>
        /// Currently selected filter
        /// </summary>
        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                // A filter change reruns the whole pipeline, including the two database lookups in
                // CategorizeInstalledModsAsync, and not only the final status filter.
                if (SetProperty(ref _selectedFilter, value))
                {
                    _ = Task.Run(async () => await ApplyFiltersAndCategorizeAsync());
                }
            }
        }

        /// <summary>
        /// Status message for UI feedback
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Number of mods currently displayed
        /// </summary>
        public int ModCount
        {
            get => _modCount;
            set => SetProperty(ref _modCount, value);
        }

        /// <summary>
        /// Progress value for the mod refresh countdown (0.0 to 1.0)
        /// Used to display a progress bar showing time until next refresh
        /// </summary>
        public double ModRefreshProgress
        {
            get => _modRefreshProgress;
            set
            {
                // The timer changes the progress about every 500 ms, so the tooltip text is
                // rebuilt at the same rate.
                if (SetProperty(ref _modRefreshProgress, value))
                {
                    UpdateModRefreshTooltip();
                }
            }
        }

        /// <summary>
        /// Tooltip text showing time until next automatic mod refresh
        /// </summary>
        public string ModRefreshTooltip
        {
            get => _modRefreshTooltip;
            set => SetProperty(ref _modRefreshTooltip, value);
        }

        /// <summary>
        /// Updates the tooltip based on remaining time until refresh
        /// </summary>
        private void UpdateModRefreshTooltip()
        {
            // IsLoading takes precedence, so during any load, scan or validation the tooltip shows
            // a fixed message and no time.
            if (IsLoading)
            {
                ModRefreshTooltip = "Refresh in progress...";
                return;
            }

            var timeSinceLastRefresh = DateTime.UtcNow - _lastModRefresh;
            var minutesSinceRefresh = timeSinceLastRefresh.TotalMinutes;
            // Math.Max clamps the remaining time at 0 once the interval has passed. For example,
            // with a 5-minute interval and 3.25 minutes elapsed, 1.75 minutes remain.
            var remainingMinutes = Math.Max(0, _modRefreshIntervalMinutes - minutesSinceRefresh);

            if (remainingMinutes <= 0)
            {
                ModRefreshTooltip = "Refreshing now...";
            }
            else if (remainingMinutes < 1)
            {
                // Below one minute the text is whole seconds, truncated. For example, 0.5 minutes
                // remaining gives "Next refresh in 30 seconds".
                var seconds = (int)(remainingMinutes * 60);
                ModRefreshTooltip = $"Next refresh in {seconds} seconds";
            }
            else
            {
                var minutes = (int)remainingMinutes;
                // Continuing the 1.75-minute example: minutes is 1 and seconds is (int)(0.75 × 60)
                // = 45, giving "Next refresh in 1m 45s".
                var seconds = (int)((remainingMinutes - minutes) * 60);
                if (seconds > 0)
                {
                    ModRefreshTooltip = $"Next refresh in {minutes}m {seconds}s";
                }
                else
                {
                    // Only reached when the seconds part truncates to 0. For example, 2.0 minutes
                    // gives "2 minutes" and 1.0 gives "1 minute".
                    ModRefreshTooltip = $"Next refresh in {minutes} minute{(minutes != 1 ? "s" : "")}";
                }
            }
        }

        /// <summary>
        /// Initializes the countdown timer for mod refresh
        /// </summary>
        private async Task InitializeModRefreshCountdownAsync()
        {
            // Runs once from the constructor on a thread-pool task. Any failure is logged and
            // leaves the timer unstarted, so the countdown and automatic scans do not run.
            try
            {
                // Load the refresh interval from settings
                var settingsService = _serviceProvider.GetService<SettingsService>();
                if (settingsService != null)
                {
                    // The key is read with "5" as its default.
                    var intervalStr = await settingsService.GetSettingAsync("UpdateTimers.ModUpdateCheckIntervalMinutes", "5");
                    // Text that does not parse, or a value below 1, falls back to 5 minutes. For
                    // example, "0" or "abc" gives 5 and "10" gives 10. If no SettingsService is
                    // registered, the field keeps its initial 5.
                    if (int.TryParse(intervalStr, out var interval) && interval >= 1)
                    {
                        _modRefreshIntervalMinutes = interval;
                    }
                    else
                    {
                        _modRefreshIntervalMinutes = 5;
                    }
                }

                // Initialize and start the countdown timer
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The timer is built inside the dispatcher callback because a DispatcherTimer
                    // ticks on the dispatcher thread that created it. That lets the Tick handler
                    // set bound properties directly.
                    _modRefreshCountdownTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(500) // Update every 500ms for smooth animation
                    };
                    // The lambda keeps the timer's Tick tied to this instance until Dispose stops
                    // the timer.
                    _modRefreshCountdownTimer.Tick += (s, e) => UpdateModRefreshCountdown();
                    _modRefreshCountdownTimer.Start();

                    // Initialize the last refresh time to now
                    _lastModRefresh = DateTime.UtcNow;
                    // Fills the tooltip right away instead of waiting for the first tick.
                    UpdateModRefreshTooltip();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing mod refresh countdown timer");
            }
        }

        /// <summary>
        /// Updates the countdown progress based on time remaining
        /// </summary>
        private void UpdateModRefreshCountdown()
        {
            // While IsLoading is true, progress is frozen and no scan can be triggered from here,
            // so a running operation is not overlapped by an automatic scan.
            if (IsLoading)
            {
                UpdateModRefreshTooltip();
                return;
            }

            var timeSinceLastRefresh = DateTime.UtcNow - _lastModRefresh;
            var minutesSinceRefresh = timeSinceLastRefresh.TotalMinutes;

            // Calculate progress (0 = just refreshed, 1 = about to refresh)
            var progress = Math.Min(1.0, minutesSinceRefresh / _modRefreshIntervalMinutes);
            // For example, with a 5-minute interval and 2.5 minutes elapsed, progress is 0.5.
            // Math.Min caps it at 1.0 once the interval has passed.
            ModRefreshProgress = progress;

            // If countdown is at 100%, trigger a refresh
            if (progress >= 1.0)
            {
                // The scan is started without awaiting, from the UI thread. ScanModsAsync moves
                // _lastModRefresh to now before its first await, so the next tick computes
                // progress near 0 and does not start a second scan.
                _ = ScanModsAsync(); // This will reset the countdown when it completes
            }
        }

        /// <summary>
        /// Whether a load operation is in progress
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            // Set by LoadModsAsync, ScanModsAsync and ValidateAllModsAsync.
            // CanExecuteBulkOperation and the countdown methods read it.
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Mod currently selected by the user in the list
        /// </summary>
        public ModDisplayDto SelectedMod
        {
            get => _selectedMod;
            // Only stores the single selection. The bulk commands read SelectedMods, not this.
            set => SetProperty(ref _selectedMod, value);
        }

        /// <summary>
        /// Currently selected mods for bulk operations
        /// </summary>
        public ObservableCollection<ModDisplayDto> SelectedMods
        {
            get => _selectedMods;
            set
            {
                if (SetProperty(ref _selectedMods, value))
                {
                    // A new collection gets its HasSelectedMods value here, because the
                    // constructor's CollectionChanged hook stays on the original collection.
                    UpdateHasSelectedMods();
                }
            }
        }

        /// <summary>
        /// Whether any mods are currently selected
        /// </summary>
        public bool HasSelectedMods
        {
            get => _hasSelectedMods;
            // Kept in step with SelectedMods by UpdateHasSelectedMods. It gates the bulk commands
            // and is also checked at the top of each bulk method.
            set => SetProperty(ref _hasSelectedMods, value);
        }

        /// <summary>
        /// Available filter options
        /// </summary>
        public ObservableCollection<string> FilterOptions { get; }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is assigned once in the constructor and is read-only afterwards.
        /// </summary>
        public ICommand ScanModsCommand { get; }
        public ICommand ValidateAllModsCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand OpenInSteamWorkshopCommand { get; }
        public ICommand UninstallModCommand { get; }
        public ICommand BulkUninstallModsCommand { get; }

        // Bulk operation commands
        public ICommand BulkUninstallCommand { get; }
        public ICommand BatchUninstallCommand { get; }
        public ICommand BulkValidateCommand { get; }
        public ICommand BulkReinstallCommand { get; }
        public ICommand ShowServerUsageCommand { get; }

        public ICommand UpdateModCommand { get; }
        public ICommand RefreshModStatusCommand { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Load all mods from the database
        /// </summary>
        public async Task LoadModsAsync()
        {
            // Can be called from the UI thread or a background thread. Collection changes go
            // through the dispatcher, and the service call runs on whichever thread calls this.
            try
            {
                // When this runs inside ScanModsAsync, ValidateAllModsAsync or another operation,
                // its finally sets IsLoading back to false before the caller finishes.
                IsLoading = true;
                StatusMessage = "Loading installed mods...";
                _logger.LogInformation("Loading installed mods for display.");

                // The synchronization service returns the stored display data. This method does no
                // scanning and no Steam query.
                var installedMods = await _modSyncService.GetAllModsAsync();
                // The ObservableCollection is bound to WPF controls, so it is cleared and refilled
                // on the dispatcher thread.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Mods.Clear();
                    foreach (var mod in installedMods)
                    {
                        Mods.Add(mod);
                    }
                    // Counts every loaded mod, not the filtered subset.
                    ModCount = Mods.Count;
                });

                // Rebuilds FilteredMods and CategorizedMods from the new Mods and reapplies
                // update, server and offline-profile categorization to the reloaded mods.
                await ApplyFiltersAndCategorizeAsync();
                // This runs after categorization, so it replaces the "Displaying X of Y" text that
                // categorization set.
                StatusMessage = $"Loaded {ModCount} installed mods.";
                _logger.LogInformation("Successfully loaded {ModCount} installed mods.", ModCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading mods.");
                StatusMessage = "Error loading mods.";
            }
            finally
            {
                // The finally clears the flag even when loading fails.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Scan for mods and check for updates
        /// </summary>
        public async Task ScanModsAsync()
        {
            // Runs from the refresh command, at startup, from the countdown, and as the fallback
            // after a failed post-update refresh.
            try
            {
                // Reset countdown when scan starts
                _lastModRefresh = DateTime.UtcNow;
                // Restarting the countdown before anything else keeps the 500 ms timer from
                // starting a second scan while this one runs.
                ModRefreshProgress = 0.0;
                UpdateModRefreshTooltip();

                IsLoading = true;
                StatusMessage = "Scanning for installed mods...";
                _logger.LogInformation("Starting mod scan.");

                // First, update all mods to show "Scanning" status
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var mod in Mods)
                    {
                        // Mods in an uninstall or in a download, install, queue, unsubscribe or
                        // clean-up state keep their status. Only idle mods are shown as Scanning.
                        if (!mod.UninstallStatus.HasValue &&
                            mod.SyncStatus != ModSyncStatus.Downloading &&
                            mod.SyncStatus != ModSyncStatus.Installing &&
                            mod.SyncStatus != ModSyncStatus.Queued &&
                            mod.SyncStatus != ModSyncStatus.Unsubscribing &&
                            mod.SyncStatus != ModSyncStatus.CleaningUp &&
                            mod.SyncStatus != ModSyncStatus.BatchUninstallQueued)
                        {
                            mod.SyncStatus = ModSyncStatus.Scanning;
                            mod.UpdateStatusMessage();
                        }
                    }
                });

                // Scan local mods
                await _modSyncService.ScanLocalModsAsync(message =>
                {
                    // Progress messages are posted without waiting, so the scan does not block on
                    // the UI thread.
                    _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        StatusMessage = message;
                    });
                });

                // Only check for Steam updates if Steam is online
                if (_steamStatusService.Status == SteamStatus.Online)
                {
                    // Reached only when Steam reports Online. Otherwise the update check is
                    // skipped silently and only the local scan's results are shown.
                    StatusMessage = "Checking for mod updates...";
                    _logger.LogInformation("Checking for Steam Workshop updates.");
                    await _modSyncService.CheckForSteamUpdatesAsync();
                }

                // Reload display
                await LoadModsAsync();
                // Replaces the "Loaded N installed mods" text that LoadModsAsync has just set.
                StatusMessage = "Mod scan and update check completed.";
                _logger.LogInformation("Mod scan and update check completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during mod scan and update process: {ErrorMessage}", ex.Message);
                StatusMessage = "Error during mod scan.";

                // Reset any mods that were stuck in scanning or validating state back to unknown
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Only mods in Scanning or Validating are set back to Unknown. Mods in other
                    // states keep whatever the failed scan left.
                    foreach (var mod in Mods.Where(m => m.SyncStatus == ModSyncStatus.Validating || m.SyncStatus == ModSyncStatus.Scanning))
                    {
                        mod.SyncStatus = ModSyncStatus.Unknown;
                        mod.UpdateStatusMessage();
                    }
                });
            }
            finally
            {
                // LoadModsAsync may already have cleared the flag. Setting it again here covers
                // paths where the exception came before the reload.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Validate all mods with full validation (hash calculation, A2S verification, Steam checks)
        /// </summary>
        public async Task ValidateAllModsAsync()
        {
            // Check if Steam is online before validating
            if (_steamStatusService.Status != SteamStatus.Online)
            {
                // Returns before IsLoading is touched and before any mod status changes, so an
                // offline attempt leaves the list as it was.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _dialogService.ShowWarning(
                        "Steam must be connected to validate mods.\n\n" +
                        "Mod validation requires Steam to verify mod files and check for updates. " +
                        "Please connect to Steam and try again.",
                        "Steam Connection Required");
                });
                return;
            }

            try
            {
                // The confirmation is shown on the dispatcher, and its MessageBoxResult is
                // returned to this thread through the awaited operation.
                var result = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    return _dialogService.ShowConfirmation(
                        "This will validate all mods with full hash calculation, A2S verification, and Steam checks. " +
                        "This process can take several minutes depending on the number of mods. Continue?",
                        "Validate All Mods",
                        MessageBoxButton.YesNo);
                });

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                IsLoading = true;
                StatusMessage = "Validating all mods...";

                // Update all mods to Validating status with message
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Unlike the scan, every mod is marked Validating, including ones that are
                    // queued or downloading. The reload afterwards replaces those statuses.
                    foreach (var mod in Mods)
                    {
                        mod.SyncStatus = ModSyncStatus.Validating;
                        mod.UpdateStatusMessage();
                    }
                });

                _logger.LogInformation("Starting full validation of all mods.");

                // Use the new ValidateAllModsAsync method which does full validation
                await Task.Run(async () =>
                {
                    // Task.Run keeps the service's validation work off whichever thread invoked
                    // the command. Progress messages reach StatusMessage through posted dispatcher
                    // calls.
                    await _modSyncService.ValidateAllModsAsync(message =>
                    {
                        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            StatusMessage = message;
                        });
                    });
                });

                // Reload display
                await LoadModsAsync();
                // Set after the reload, so it replaces LoadModsAsync's count message.
                StatusMessage = "Mod validation completed.";
                _logger.LogInformation("Mod validation completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during mod validation: {ErrorMessage}", ex.Message);
                StatusMessage = "Error during mod validation.";

                // Reset any mods that were stuck in validating state back to unknown
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Only Validating mods are reset to Unknown. The Scanning state is not touched
                    // here because validation never sets it.
                    foreach (var mod in Mods.Where(m => m.SyncStatus == ModSyncStatus.Validating))
                    {
                        mod.SyncStatus = ModSyncStatus.Unknown;
                        mod.UpdateStatusMessage();
                    }
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Apply filters and categorize mods
        /// </summary>
        private async Task ApplyFiltersAndCategorizeAsync()
        {
            // Copies Mods on the dispatcher so the filtering below, which runs on the caller's
            // thread, does not enumerate a collection the UI thread may be changing.
            var modsSnapshot = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Mods.ToList());
            var filteredMods = modsSnapshot.AsEnumerable();

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search ignores case through lower-invariant comparison. For example, "ace"
                // matches a DisplayName of "ACE Mod" or a SteamAuthor of "Ace Team".
                var searchLower = SearchText.ToLowerInvariant();
                // A null DisplayName or SteamAuthor counts as no match for that field, and a mod
                // matches when either field contains the text.
                filteredMods = filteredMods.Where(m =>
                    (m.DisplayName?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                    (m.SteamAuthor?.ToLowerInvariant().Contains(searchLower) ?? false)
                );
            }

            // Materialized once so that FilteredMods and the categorization below work from the
            // same snapshot.
            var filteredModsList = filteredMods.ToList();

            // Update FilteredMods collection
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Cleared and refilled in place, so bindings keep the same collection
                    // instance.
                    FilteredMods.Clear();
                    foreach (var mod in filteredModsList)
                    {
                        FilteredMods.Add(mod);
                    }
                    // The event is raised although the instance is unchanged, so views bound to
                    // the property itself re-read it.
                    OnPropertyChanged(nameof(FilteredMods));
                }
                catch (Exception ex)
                {
                    // A failure here is logged and categorization still runs on the filtered list.
                    _logger?.LogError(ex, "Error updating FilteredMods collection");
                }
            });

            // Categorize the filtered installed mods
            await CategorizeInstalledModsAsync(filteredModsList);
        }

        /// <summary>
        /// Categorize installed mods based on server usage and offline launch profile usage
        /// </summary>
        private async Task CategorizeInstalledModsAsync(List<ModDisplayDto> mods)
        {
            try
            {
                // Categorization sets status and flags on the same DTO instances that Mods holds,
                // so every view bound to those mods shows the new status.
                StatusMessage = "Categorizing mods...";
                _logger.LogInformation("Categorizing {ModCount} mods.", mods.Count);

                // Get server mod associations and offline profile usage from database
                var serverUsage = await GetModServerUsageAsync(mods.Select(m => m.WorkshopId));
                // Positive Workshop IDs found in any local launch profile. This only decides
                // IsOfflineUsed on mods that end up Unused.
                var offlineProfileModIds = await GetOfflineProfileModUsageAsync(mods.Select(m => m.WorkshopId));

                // Categorize each mod
                foreach (var mod in mods)
                {
                    // Mods queued for or in the middle of an update keep their status.
                    if (mod.SyncStatus == ModSyncStatus.Queued || mod.SyncStatus == ModSyncStatus.Downloading)
                    {
                        // Queued and Downloading mods keep their status and all their flags, which
                        // lets an update in progress in UpdateModAsync survive a refilter.
                        continue;
                    }

                    // Reset all status flags
                    mod.IsOutdated = false;
                    mod.IsUpToDate = false;
                    mod.IsUnused = false;
                    mod.IsOfflineUsed = false;

                    // Precedence: an available update wins over server usage, server usage makes a
                    // mod UpToDate, and everything else is Unused. Use in an offline launch
                    // profile does not change the category; it only sets IsOfflineUsed on Unused
                    // mods. SyncStatus is overwritten for every other mod in the list.
                    if (mod.HasUpdate)
                    {
                        // Mod has an update available - it's outdated
                        mod.SyncStatus = ModSyncStatus.Outdated;
                        // HasUpdate wins over everything, so a mod that servers use but that has
                        // an update still shows as Outdated.
                        mod.IsOutdated = true;
                    }
                    else if (serverUsage.TryGetValue(mod.WorkshopId, out var servers) && servers.Any())
                    {
                        // Mod is up to date and used by servers
                        mod.SyncStatus = ModSyncStatus.UpToDate;
                        // A dictionary entry with an empty server list does not count, because of
                        // the Any check.
                        mod.IsUpToDate = true;
                    }
                    else
                    {
                        // Mod is up to date but not used
                        mod.SyncStatus = ModSyncStatus.Unused;
                        mod.IsUnused = true;
                        // For example, a mod with no update, no server rows, and a row in a local
                        // launch profile gets SyncStatus Unused with IsUnused and IsOfflineUsed
                        // both true.
                        mod.IsOfflineUsed = offlineProfileModIds.Contains(mod.WorkshopId);
                    }

                    // Update the status message based on the new SyncStatus
                    mod.UpdateStatusMessage();
                }

                // Apply the current filter
                var filteredMods = mods;
                // For example, with "Unused" selected and 10 matching mods of which 3 are Unused,
                // filteredMods holds 3. "All" keeps every categorized mod, including Queued and
                // Downloading ones.
                switch (SelectedFilter)
                {
                    case "Out of Date":
                        // Each filter keeps one status only, so the Queued and Downloading groups
                        // below can only fill under "All".
                        filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.Outdated).ToList();
                        break;
                    case "Up to Date":
                        filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.UpToDate).ToList();
                        break;
                    case "Unused":
                        filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.Unused).ToList();
                        break;
                }

                // Group mods into categories
                var outOfDateMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Outdated).OrderBy(m => m.DisplayName).ToList();
                var upToDateMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.UpToDate).OrderBy(m => m.DisplayName).ToList();
                var unusedMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Unused).OrderBy(m => m.DisplayName).ToList();
                // Only mods skipped above can be Queued or Downloading here, since every other mod
                // was given one of the three category statuses.
                var queuedMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Queued).OrderBy(m => m.DisplayName).ToList();
                var downloadingMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Downloading).OrderBy(m => m.DisplayName).ToList();

                // Create categorized structure
                var categorized = new List<KeyValuePair<string, IEnumerable<ModDisplayDto>>>();

                // Empty groups are omitted, and the order of these checks sets the order of the
                // headers: Out Of Date, Up to Date, Unused, Queued for Update, Downloading.
                if (outOfDateMods.Any())
                    categorized.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>("Out Of Date", outOfDateMods));

                if (upToDateMods.Any())
                    categorized.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>("Up to Date", upToDateMods));

                if (unusedMods.Any())
                    categorized.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>("Unused", unusedMods));

                if (queuedMods.Any())
                    categorized.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>("Queued for Update", queuedMods));

                if (downloadingMods.Any())
                    categorized.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>("Downloading", downloadingMods));

                // Replaced in place on the dispatcher so the grouped view sees a clear followed by
                // one add per group.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CategorizedMods.Clear();
                    foreach (var group in categorized)
                    {
                        CategorizedMods.Add(group);
                    }
                });

                // For example, 40 visible mods after search and filter out of 120 loaded gives
                // "Displaying 40 of 120 mods."
                StatusMessage = $"Displaying {filteredMods.Count} of {Mods.Count} mods.";
            }
            catch (Exception ex)
            {
                // On failure CategorizedMods keeps its previous groups, while the mods may already
                // have partly updated status.
                _logger.LogError(ex, "Error categorizing installed mods.");
                StatusMessage = "Error categorizing mods.";
            }
        }

        /// <summary>
        /// Get server usage information for mods
        /// </summary>
        private async Task<Dictionary<long, List<Server>>> GetModServerUsageAsync(IEnumerable<long> workshopIds)
        {
            // ExecuteAsync runs the lambda with a database context and returns its result.
            return await _database.ExecuteAsync(async db =>
            {
                // EF Core turns Contains on the ID list into an IN query. Include loads each row's
                // Server so the dictionary values hold whole Server entities.
                var serverMods = await db.ServerMods
                    .Where(sm => workshopIds.Contains(sm.WorkshopId))
                    .Include(sm => sm.Server)
                    .ToListAsync();

                // Rows are grouped by WorkshopId. For example, three ServerMods rows for ID 42 on
                // servers A, B and C give the entry 42 → [A, B, C].
                return serverMods
                    .GroupBy(x => x.WorkshopId)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Server).ToList());
            });
        }

        private async Task<HashSet<long>> GetOfflineProfileModUsageAsync(IEnumerable<long> workshopIds)
        {
            // Zero and negative IDs are dropped and duplicates collapse in the set before the
            // query.
            var ids = workshopIds.Where(x => x > 0).ToHashSet();
            if (ids.Count == 0)
            {
                // When no positive IDs remain, an empty set is returned without touching the
                // database.
                return new HashSet<long>();
            }

            // AsNoTracking and Distinct keep this a read-only projection of unique IDs into a
            // HashSet for Contains lookups.
            return await _database.ExecuteAsync(async db =>
                await db.LocalLaunchProfileMods
                    .AsNoTracking()
                    .Where(m => ids.Contains(m.WorkshopId))
                    .Select(m => m.WorkshopId)
                    .Distinct()
                    .ToHashSetAsync());
        }

        /// <summary>
        /// Open mod in Steam Workshop page
        /// </summary>
        private void OpenInSteamWorkshop(ModDisplayDto mod)
        {
            // The log line uses a null-conditional access, so it runs even for a null mod before
            // the guard below.
            _logger.LogInformation("[MOD_VIEWMODEL] OpenInSteamWorkshop called for mod: {ModName}", mod?.DisplayName);

            if (mod == null) return;

            try
            {
                _logger.LogInformation("Opening mod {ModName} (ID: {WorkshopId}) in Steam Workshop.", mod.DisplayName, mod.WorkshopId);
                var url = $"steam://url/CommunityFilePage/{mod.WorkshopId}";
                _logger.LogInformation("[MOD_VIEWMODEL] Starting process with URL: {Url}", url);

                // UseShellExecute must be true for a URI to be opened by the shell instead of
                // being run as an executable path. In .NET Core and later it defaults to false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

                _logger.LogInformation("[MOD_VIEWMODEL] Process started successfully");
            }
            catch (Exception ex)
            {
                // Errors from a missing protocol handler or a failed start are logged and shown in
                // the status bar, and nothing is rethrown.
                _logger.LogError(ex, "Error opening mod {ModName} in Steam Workshop.", mod.DisplayName);
                StatusMessage = "Error opening Steam Workshop.";
            }
        }

        /// <summary>
        /// Uninstall a mod using the queue service
        /// </summary>
        private async Task UninstallModAsync(ModDisplayDto mod)
        {
            // A null mod returns without status text.
            if (mod == null) return;

            try
            {
                // A non-null result means the queue already tracks this WorkshopId in some state,
                // and no second request is made.
                var statusResult = _uninstallQueueService.GetModStatus(mod.WorkshopId);
                if (statusResult != null)
                {
                    _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already {Status}",
                        mod.DisplayName, mod.WorkshopId, statusResult);
                    // The status is shown in lowercase. For example, an enum value of Processing
                    // would read "is already processing".
                    StatusMessage = $"Mod {mod.DisplayName} is already {statusResult.Value.ToString().ToLower()}";
                    return;
                }

                // Check if mod is in use by servers before uninstalling
                var (isInUse, servers) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                // The server-usage warning is asked only for mods that servers use. A mod no
                // server uses is queued without any confirmation.
                if (isInUse)
                {
                    // For example, servers ["Alpha", "Beta"] join to "Alpha\n• Beta", and the
                    // message adds the first bullet, so each server name sits on its own bulleted
                    // line.
                    var serverList = string.Join("\n• ", servers);
                    var warningMessage = $"⚠️ WARNING: This mod is currently being used by the following servers:\n\n" +
                                       $"• {serverList}\n\n" +
                                       $"Uninstalling this mod will:\n" +
                                       $"• Break server functionality for these servers\n" +
                                       $"• Remove the mod from your local installation\n" +
                                       $"• Unsubscribe from Steam Workshop\n\n" +
                                       $"Are you sure you want to continue?";

                    var dialogResult = _dialogService.ShowWarning(
                        warningMessage,
                        "Mod In Use - Confirm Uninstall",
                        MessageBoxButton.YesNo);

                    // Any answer other than Yes, including closing the dialog, cancels the
                    // uninstall.
                    if (dialogResult != MessageBoxResult.Yes)
                    {
                        _logger.LogInformation("User cancelled uninstall of mod {ModName} due to server usage warning", mod.DisplayName);
                        StatusMessage = "Uninstall cancelled - mod is in use by servers";
                        return;
                    }
                }

                // Queuing only records the request. Progress and removal from the list come later
                // through OnUninstallStatusChanged.
                if (_uninstallQueueService.QueueModForUninstall(mod, "User requested uninstall"))
                {
                    _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for uninstall", mod.DisplayName, mod.WorkshopId);
                    StatusMessage = $"Queued {mod.DisplayName} for uninstall";
                }
                else
                {
                    _logger.LogWarning("Failed to queue mod {ModName} (ID: {WorkshopId}) for uninstall", mod.DisplayName, mod.WorkshopId);
                    StatusMessage = $"Failed to queue mod for uninstall";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error queuing mod {ModName} for uninstall", mod.DisplayName);
                StatusMessage = $"Error queuing mod for uninstall";
            }
        }

        /// <summary>
        /// Bulk uninstall multiple mods using the passed collection
        /// </summary>
        private Task BulkUninstallModsAsync(IEnumerable<ModDisplayDto> mods)
        {
            // All work here is synchronous, and the method returns a completed Task so it fits
            // AsyncRelayCommand. A null or empty collection does nothing.
            if (mods == null)
                return Task.CompletedTask;

            // Materialized once so that the count, the loop and the error log see the same items.
            var selectedModsList = mods.ToList();
            if (!selectedModsList.Any())
                return Task.CompletedTask;

            try
            {
                _logger.LogInformation("Starting bulk uninstall of {Count} mods", selectedModsList.Count);
                StatusMessage = $"Queuing {selectedModsList.Count} mods for uninstall...";

                var queuedCount = 0;
                var alreadyQueuedCount = 0;

                // No server-usage check or confirmation is made on this path. Each mod is only
                // checked against the queue and then queued.
                foreach (var mod in selectedModsList)
                {
                    var existingStatus = _uninstallQueueService.GetModStatus(mod.WorkshopId);
                    if (existingStatus != null)
                    {
                        alreadyQueuedCount++;
                        continue;
                    }

                    if (_uninstallQueueService.QueueModForUninstall(mod, "Bulk uninstall"))
                    {
                        queuedCount++;
                    }
                    else
                    {
                        // A refused queue request is counted together with mods that were already
                        // queued.
                        alreadyQueuedCount++;
                    }
                }

                _logger.LogInformation("Bulk uninstall queued {QueuedCount} mods, skipped {SkippedCount} mods",
                    queuedCount, alreadyQueuedCount);
                // For example, 5 mods with 3 queued and 2 skipped give "Queued 3 mods for
                // uninstall (2 already queued)". With nothing skipped the bracket is left out.
                StatusMessage = $"Queued {queuedCount} mods for uninstall" + (alreadyQueuedCount > 0 ? $" ({alreadyQueuedCount} already queued)" : "");
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so mods already queued stay queued while the rest
                // are not.
                _logger.LogError(ex, "Error during bulk uninstall of {Count} mods", selectedModsList.Count);
                StatusMessage = "Error queuing mods for bulk uninstall";
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Update HasSelectedMods property based on current selection
        /// </summary>
        private void UpdateHasSelectedMods()
        {
            // With a null collection the lifted comparison null > 0 is false, so HasSelectedMods
            // becomes false. InvalidateRequerySuggested then asks WPF to re-check command states.
            var hasMods = SelectedMods?.Count > 0;
            HasSelectedMods = hasMods;
            _logger.LogInformation("[BULK_COMMANDS] HasSelectedMods updated to {HasSelectedMods} (Count: {Count})", hasMods, SelectedMods?.Count ?? 0);
            // Force command re-evaluation
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Check if bulk operations can be executed
        /// </summary>
        private bool CanExecuteBulkOperation()
        {
            // Both conditions are read at evaluation time, and each evaluation writes an
            // information log line.
            var canExecute = HasSelectedMods && !IsLoading;
            _logger.LogInformation("[BULK_COMMANDS] CanExecuteBulkOperation: {CanExecute} (HasSelectedMods: {HasSelectedMods}, IsLoading: {IsLoading})",
                canExecute, HasSelectedMods, IsLoading);
            return canExecute;
        }

        /// <summary>
        /// Handle bulk operation progress changes
        /// </summary>
        private void OnBulkOperationProgressChanged(object sender, BulkOperationProgressEventArgs e)
        {
            // The service may raise this on any thread, so the status text is posted to the
            // dispatcher without blocking the raiser.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Percentage uses one decimal. For example, "Unsubscribe - 3/10 (30.0%) -
                    // Success: 3, Failed: 0".
                    StatusMessage = $"{e.Progress.CurrentOperation} - {e.Progress.CompletedItems}/{e.Progress.TotalItems} " +
                                  $"({e.Progress.Percentage:F1}%) - Success: {e.Progress.SuccessfulItems}, Failed: {e.Progress.FailedItems}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling bulk operation progress change");
                }
            });
        }

        /// <summary>
        /// Handle bulk operation completion
        /// </summary>
        private void OnBulkOperationCompleted(object sender, BulkOperationCompletedEventArgs e)
        {
            // The completion text is posted to the dispatcher, like the progress handler.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    StatusMessage = $"Bulk operation completed: {e.Result.SuccessfulItems.Count} successful, {e.Result.FailedItems.Count} failed " +
                                  $"in {e.Result.Duration.TotalSeconds:F1}s";

                    // Clear selections after successful operations
                    if (e.Result.SuccessfulItems.Count > 0)
                    {
                        // Clearing fires CollectionChanged, which sets HasSelectedMods to false
                        // and disables the bulk commands. If every item failed, the selection
                        // stays so it can be retried.
                        SelectedMods.Clear();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling bulk operation completion");
                }
            });
        }

        /// <summary>
        /// Handle mod uninstall status changes
        /// </summary>
        private void OnUninstallStatusChanged(object sender, ModUninstallStatusChangedEventArgs e)
        {
            // The async lambda runs on the dispatcher, so Mods and FilteredMods are changed on the
            // UI thread. Its awaits resume there too.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Mods are matched by WorkshopId. A request for a mod no longer in Mods is
                    // ignored without a log entry.
                    var mod = Mods.FirstOrDefault(m => m.WorkshopId == e.Request.WorkshopId);
                    if (mod != null)
                    {
                        // Update mod status based on uninstall status
                        mod.UninstallStatus = e.Request.Status;
                        // Every status change, not only the final one, updates the mod's own
                        // message so the row shows queue progress.
                        mod.UpdateStatusMessage();

                        // If uninstall completed successfully, remove the mod from display
                        if (e.Request.Status == ModUninstallStatus.Completed && e.Request.Success)
                        {
                            // Only a completed and successful request removes the mod. A Completed
                            // request without Success keeps the row with its new status.
                            Mods.Remove(mod);
                            FilteredMods.Remove(mod);
                            // Re-running the filters rebuilds the category groups so the removed
                            // mod disappears from the grouped view too.
                            await ApplyFiltersAndCategorizeAsync();
                            StatusMessage = $"Completed uninstall of {mod.DisplayName}";
                        }
                        else if (e.Request.Status == ModUninstallStatus.Failed)
                        {
                            // The queue's error text is shown, and the mod stays in the list with
                            // its Failed uninstall status.
                            StatusMessage = $"Failed to uninstall {mod.DisplayName}: {e.Request.ErrorMessage}";
                        }

                        _logger.LogInformation("Updated uninstall status for mod {WorkshopId} to {Status}",
                            e.Request.WorkshopId, e.Request.Status);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling uninstall status change for mod {WorkshopId}", e.Request.WorkshopId);
                }
            });
        }

        /// <summary>
        /// Bulk uninstall selected mods
        /// </summary>
        private async Task BulkUninstallSelectedAsync()
        {
            _logger.LogInformation("[BULK_UNINSTALL] BulkUninstallSelectedAsync called");

            // Checked again here because the command can also be executed directly, bypassing
            // CanExecute.
            if (!HasSelectedMods)
            {
                _logger.LogWarning("[BULK_UNINSTALL] No selected mods, returning");
                return;
            }

            try
            {
                // A snapshot of the selection, so selection changes during the awaits below do not
                // change which mods are processed.
                var selectedModsList = SelectedMods.ToList();
                _logger.LogInformation("[BULK_UNINSTALL] Starting bulk uninstall of {Count} selected mods", selectedModsList.Count);
                StatusMessage = $"Preparing bulk uninstall of {selectedModsList.Count} mods...";

                // Check which mods are in use by servers
                var modsInUse = new List<(ModDisplayDto Mod, List<string> Servers)>();
                // A set, so a server used by several selected mods is listed once. For example,
                // mods X on {A, B} and Y on {B} give affected servers A and B.
                var totalServersAffected = new HashSet<string>();

                foreach (var mod in selectedModsList)
                {
                    // One awaited usage query per mod, run one after another.
                    var (isInUse, servers) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                    if (isInUse)
                    {
                        modsInUse.Add((mod, servers));
                        totalServersAffected.UnionWith(servers);
                    }
                }

                // Show appropriate warning based on server usage
                if (modsInUse.Any())
                {
                    var serverList = string.Join("\n• ", totalServersAffected);
                    // For example, "X (used by 2 server(s))\n• Y (used by 1 server(s))". The
                    // message adds the leading bullet.
                    var modNames = string.Join("\n• ", modsInUse.Select(m => $"{m.Mod.DisplayName} (used by {m.Servers.Count} server(s))"));

                    var warningMessage = $"⚠️ WARNING: You are about to uninstall {selectedModsList.Count} mods.\n\n" +
                                       $"The following {modsInUse.Count} mod(s) are currently being used by servers:\n\n" +
                                       $"{modNames}\n\n" +
                                       $"Affected servers:\n• {serverList}\n\n" +
                                       $"Uninstalling these mods will:\n" +
                                       $"• Break server functionality for these servers\n" +
                                       $"• Remove the mods from your local installation\n" +
                                       $"• Unsubscribe from Steam Workshop\n" +
                                       $"• Require reinstalling to play on those servers again\n\n" +
                                       $"Are you sure you want to continue?";

                    // Every path to queuing passes through a Yes/No dialog. This branch lists the
                    // servers that use the mods; the else branch shows a plain confirmation.
                    var dialogResult = _dialogService.ShowWarning(
                        warningMessage,
                        "Bulk Uninstall - Mods In Use",
                        MessageBoxButton.YesNo);

                    if (dialogResult != MessageBoxResult.Yes)
                    {
                        _logger.LogInformation("User cancelled bulk uninstall due to server usage warning");
                        StatusMessage = "Bulk uninstall cancelled - mods are in use by servers";
                        return;
                    }
                }
                else
                {
                    // Standard confirmation for mods not in use
                    var confirmationMessage = $"Are you sure you want to uninstall {selectedModsList.Count} mods?\n\n" +
                                            $"This will:\n" +
                                            $"• Remove the mods from your local installation\n" +
                                            $"• Unsubscribe from Steam Workshop\n\n" +
                                            $"This action cannot be undone.";

                    var dialogResult = _dialogService.ShowWarning(
                        confirmationMessage,
                        "Bulk Uninstall Confirmation",
                        MessageBoxButton.YesNo);

                    if (dialogResult != MessageBoxResult.Yes)
                    {
                        _logger.LogInformation("User cancelled bulk uninstall");
                        StatusMessage = "Bulk uninstall cancelled";
                        return;
                    }
                }

                var queuedCount = 0;
                var alreadyQueuedCount = 0;

                // The queue check happens only after confirmation, so mods already queued were
                // still counted in the dialog's total.
                foreach (var mod in selectedModsList)
                {
                    var existingStatus = _uninstallQueueService.GetModStatus(mod.WorkshopId);
                    if (existingStatus != null)
                    {
                        _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already {Status}",
                            mod.DisplayName, mod.WorkshopId, existingStatus);
                        alreadyQueuedCount++;
                        continue;
                    }

                    // A refused queue request is neither counted nor logged here, unlike in
                    // BulkUninstallModsAsync.
                    if (_uninstallQueueService.QueueModForUninstall(mod, "Bulk uninstall"))
                    {
                        queuedCount++;
                        _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for bulk uninstall", mod.DisplayName, mod.WorkshopId);
                    }
                }

                // For example, 4 selected mods with 3 queued and 1 already queued give "Queued 3
                // mods for uninstall (1 already queued)". When nothing was queued, the skipped
                // count is not shown.
                if (queuedCount > 0)
                {
                    StatusMessage = $"Queued {queuedCount} mods for uninstall";
                    if (alreadyQueuedCount > 0)
                    {
                        StatusMessage += $" ({alreadyQueuedCount} already queued)";
                    }
                }
                else
                {
                    StatusMessage = "No mods were queued for uninstall";
                }

                _logger.LogInformation("Bulk uninstall queuing completed: {QueuedCount} queued, {AlreadyQueuedCount} already queued",
                    queuedCount, alreadyQueuedCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bulk uninstall of selected mods");
                StatusMessage = "Error during bulk uninstall operation";
            }
        }

        /// <summary>
        /// Bulk validate selected mods
        /// </summary>
        private async Task BulkValidateSelectedAsync()
        {
            // Despite the name, this refreshes each selected mod's status through
            // RefreshModStatusAsync rather than running full validation.
            if (!HasSelectedMods) return;

            // Check if Steam is online before validating mods
            if (_steamStatusService.Status != SteamStatus.Online)
            {
                // The Steam check runs once here and again inside each RefreshModStatusAsync call.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _dialogService.ShowWarning(
                        "Steam must be connected to validate mods.\n\n" +
                        "Mod validation requires Steam to verify mod files and check for updates. " +
                        "Please connect to Steam and try again.",
                        "Steam Connection Required");
                });
                return;
            }

            try
            {
                // Reset countdown when bulk operation starts
                _lastModRefresh = DateTime.UtcNow;
                // Restarts the countdown so an automatic scan does not start during this loop,
                // since IsLoading is set only briefly by each reload.
                ModRefreshProgress = 0.0;

                // A snapshot of the selection, so the loop is not affected by changes to
                // SelectedMods while it awaits.
                var selectedModsList = SelectedMods.ToList();
                var totalMods = selectedModsList.Count;

                _logger.LogInformation("Starting refresh status for {Count} selected mods", totalMods);
                StatusMessage = $"Refreshing status for {totalMods} mods...";

                var successCount = 0;
                var failCount = 0;

                // Refresh status for each selected mod sequentially to avoid overwhelming Steam
                for (int i = 0; i < selectedModsList.Count; i++)
                {
                    // Mods are refreshed one at a time. Each refresh also calls LoadModsAsync, so
                    // the whole list reloads once per selected mod.
                    var mod = selectedModsList[i];

                    try
                    {
                        StatusMessage = $"Refreshing {mod.DisplayName} ({i + 1}/{totalMods})...";

                        // Refresh the status for this mod
                        await RefreshModStatusAsync(mod);
                        // RefreshModStatusAsync catches its own exceptions and marks the mod
                        // Unknown, so a mod can count as succeeded here even when its refresh
                        // ended in error.
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error refreshing status for mod {ModName}", mod.DisplayName);
                        failCount++;
                    }
                }

                _logger.LogInformation("Refresh status completed: {SuccessCount} succeeded, {FailCount} failed",
                    successCount, failCount);
                // For example, 5 selected mods give "Refresh completed: 5 succeeded, 0 failed"
                // unless an exception escaped a call.
                StatusMessage = $"Refresh completed: {successCount} succeeded, {failCount} failed";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bulk refresh status of selected mods");
                StatusMessage = "Error during bulk refresh status operation";
            }
        }

        /// <summary>
        /// Bulk reinstall (re-download/update) selected mods
        /// </summary>
        private async Task BulkReinstallSelectedAsync()
        {
            // Like the other bulk methods, an empty selection returns at once.
            if (!HasSelectedMods) return;

            // Check if Steam is online before updating mods
            if (_steamStatusService.Status != SteamStatus.Online)
            {
                // Checked once up front. UpdateModAsync repeats the check for each mod.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _dialogService.ShowWarning(
                        "Steam must be connected to update mods.\n\n" +
                        "Mod updates require Steam to download the latest versions from the Workshop. " +
                        "Please connect to Steam and try again.",
                        "Steam Connection Required");
                });
                return;
            }

            try
            {
                // Reset countdown when bulk operation starts
                _lastModRefresh = DateTime.UtcNow;
                ModRefreshProgress = 0.0;

                // A snapshot, so selection changes during the sequential updates do not change the
                // work list.
                var selectedModsList = SelectedMods.ToList();
                var totalMods = selectedModsList.Count;
                var successCount = 0;
                var failCount = 0;

                _logger.LogInformation("Starting bulk reinstall/update of {Count} selected mods", totalMods);
                StatusMessage = $"Starting reinstall/update of {totalMods} mods...";

                // Process each selected mod sequentially to avoid overwhelming the system
                for (int i = 0; i < selectedModsList.Count; i++)
                {
                    // Each mod is updated and awaited before the next one starts.
                    var mod = selectedModsList[i];

                    try
                    {
                        // Can be replaced by the status messages that UpdateModAsync posts for the
                        // same mod.
                        StatusMessage = $"Reinstalling/updating {mod.DisplayName} ({i + 1}/{totalMods})...";

                        // Update this specific mod
                        await UpdateModAsync(mod);
                        // UpdateModAsync catches its failures and marks the DTO Error instead of
                        // throwing, so the status is read after the await to count failures.
                        if (mod.SyncStatus == ModSyncStatus.Error)
                        {
                            failCount++;
                            continue;
                        }
                        successCount++;

                        _logger.LogInformation("Successfully reinstalled/updated mod {ModName} (ID: {WorkshopId})",
                            mod.DisplayName, mod.WorkshopId);
                    }
                    catch (Exception ex)
                    {
                        // Catches exceptions raised by UpdateModAsync before its background task
                        // starts, such as an error from the synchronous offline-warning call.
                        failCount++;
                        _logger.LogError(ex, "Error reinstalling/updating mod {ModName} (ID: {WorkshopId})",
                            mod.DisplayName, mod.WorkshopId);
                    }
                }

                // Refresh the mod list to show updated status
                await LoadModsAsync();

                // The final reload comes before this summary, so the summary replaces
                // LoadModsAsync's count message.
                _logger.LogInformation("Bulk reinstall completed: {SuccessCount} successful, {FailCount} failed",
                    successCount, failCount);
                StatusMessage = $"Reinstall complete: {successCount} successful, {failCount} failed";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bulk reinstall of selected mods");
                StatusMessage = "Error during bulk reinstall operation";
            }
        }

        /// <summary>
        /// Show server usage for selected mods
        /// </summary>
        private async Task ShowServerUsageAsync(ModDisplayDto? contextMod = null)
        {
            // Get mods to check - either the context mod or all selected mods
            var modsToCheck = contextMod != null
                ? new List<ModDisplayDto> { contextMod }
                : SelectedMods.ToList();

            // Returns without a dialog when there is no context mod and nothing is selected.
            if (modsToCheck.Count == 0) return;

            try
            {
                _logger.LogInformation("Analyzing server usage for {Count} selected mods", modsToCheck.Count);

                // Create a list to hold all mod usage information
                var modUsageItems = new ObservableCollection<ModUsageItem>();

                // Check each mod's usage
                foreach (var mod in modsToCheck)
                {
                    // The usage queries run one after another, one per mod, before the dialog
                    // opens.
                    var (isInUse, servers) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                    var usageItem = new ModUsageItem { ModName = mod.DisplayName };

                    // A mod counts as used only when the flag is set and the list has at least one
                    // server name.
                    if (isInUse && servers.Any())
                    {
                        usageItem.UsageStatus = $"Used by {servers.Count} server(s):";
                        // The list of server names is copied into an ObservableCollection for the
                        // dialog.
                        usageItem.Servers = new ObservableCollection<string>(servers);
                    }
                    else
                    {
                        usageItem.UsageStatus = "Not used by any servers";
                    }

                    modUsageItems.Add(usageItem);
                }

                // Show usage information to user
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The dialog is opened on the dispatcher with the main window as owner, after
                    // every mod's usage has been collected.
                    PelleZa.Dialogs.ServerUsageDialog.Show(System.Windows.Application.Current.MainWindow, modUsageItems);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing server usage for selected mods");
                StatusMessage = "Error analyzing server usage";
            }
        }

        /// <summary>
        /// Refresh status for a single mod
        /// </summary>
        private async Task RefreshModStatusAsync(ModDisplayDto mod)
        {
            // A null mod returns without a message or dialog.
            if (mod == null) return;

            // Check if Steam is online before refreshing mod status
            if (_steamStatusService.Status != SteamStatus.Online)
            {
                // When Steam is offline, each call shows this warning. Called from
                // BulkValidateSelectedAsync, that can mean one warning per selected mod if Steam
                // goes offline during the loop.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _dialogService.ShowWarning(
                        "Steam must be connected to refresh mod status.\n\n" +
                        "Mod status refresh requires Steam to verify mod information. " +
                        "Please connect to Steam and try again.",
                        "Steam Connection Required");
                });
                return;
            }

            try
            {
                _logger.LogInformation("Refreshing status for mod {ModName} (ID: {WorkshopId})",
                    mod.DisplayName, mod.WorkshopId);

                // Reset countdown when manual refresh starts
                _lastModRefresh = DateTime.UtcNow;
                // Restarts the automatic-refresh countdown, like the other manual operations.
                ModRefreshProgress = 0.0;

                // Set the mod to validating status
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The Validating status and message are set on the dispatcher before the
                    // service call, so the row shows the refresh in progress.
                    mod.SyncStatus = ModSyncStatus.Validating;
                    mod.UpdateStatusMessage();
                    StatusMessage = $"Refreshing status for {mod.DisplayName}...";
                });

                // Refresh the single mod using the existing service method
                await _modSyncService.RefreshSingleModAsync(mod.WorkshopId);

                // Reload the mod display to show the updated status
                await LoadModsAsync();

                // Set after the reload, so it replaces LoadModsAsync's count message for this
                // refresh.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StatusMessage = $"Status refreshed for {mod.DisplayName}";
                });

                _logger.LogInformation("Successfully refreshed status for mod {ModName}", mod.DisplayName);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown on the mod itself, and nothing is rethrown to the
                // caller.
                _logger.LogError(ex, "Error refreshing status for mod {ModName}: {Message}",
                    mod.DisplayName, ex.Message);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Unknown replaces the Validating status set above so the row does not stay in
                    // an in-progress state.
                    mod.SyncStatus = ModSyncStatus.Unknown;
                    mod.UpdateStatusMessage();
                    StatusMessage = $"Error refreshing status for {mod.DisplayName}";
                });
            }
        }

        /// <summary>
        /// Update a single mod by re-downloading it
        /// </summary>
        private Task UpdateModAsync(ModDisplayDto mod)
        {
            // Returns a completed task for a null mod or when Steam is offline. Otherwise it
            // returns the background task that performs the whole update.
            if (mod == null) return Task.CompletedTask;

            // Check if Steam is online before updating mod
            if (_steamStatusService.Status != SteamStatus.Online)
            {
                // Dispatcher.Invoke is synchronous, so the caller waits until the warning is
                // dismissed. On the UI thread it runs inline.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _dialogService.ShowWarning(
                        "Steam must be connected to update mods.\n\n" +
                        "Mod updates require Steam to download the latest versions from the Workshop. " +
                        "Please connect to Steam and try again.",
                        "Steam Connection Required");
                });
                return Task.CompletedTask;
            }

            // Reset countdown when manual refresh starts
            _lastModRefresh = DateTime.UtcNow;
            // Restarts the automatic-refresh countdown before the background update begins.
            ModRefreshProgress = 0.0;

            // Start the update process on a background thread to avoid blocking the UI
            var updateTask = Task.Run(async () =>
            {
                // Every step below runs inside this try. Any exception ends in the Error status
                // set in the catch instead of escaping the returned task.
                try
                {
                    _logger.LogInformation("Starting update for mod {ModName} (ID: {WorkshopId}).",
                        mod.DisplayName, mod.WorkshopId);

                    // Update UI to show queued status
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Queued, and later Downloading, make CategorizeInstalledModsAsync skip
                        // this mod, so refilters during the update keep its progress status.
                        mod.SyncStatus = ModSyncStatus.Queued;
                        mod.IsQueued = true;
                        mod.StatusMessage = "Queued for update...";
                        StatusMessage = $"Updating {mod.DisplayName}...";
                    });

                    // Get the mod update service
                    var modUpdateService = _serviceProvider.GetRequiredService<IModUpdateService>();
                    // GetRequiredService throws when a service is not registered. The outer catch
                    // turns that into an Error status for this mod.
                    var backupManager = _serviceProvider.GetRequiredService<ModBackupManager>();

                    // Check if Steam API is available
                    if (!await modUpdateService.IsSteamApiAvailableAsync())
                    {
                        // When the Steam API is not available, the update stops here before any
                        // backup or download.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            mod.SyncStatus = ModSyncStatus.Error;
                            mod.StatusMessage = "Steam API not available";
                            StatusMessage = $"Update failed - Steam API not available";
                        });
                        return;
                    }

                    _logger.LogInformation("Creating backup for mod {ModName} before update.", mod.DisplayName);
                    // A progress message is set on the mod while the backup runs.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        mod.StatusMessage = "Creating backup...";
                    });

                    // Create backup before updating
                    var backupResult = await backupManager.CreateBackupAsync(
                        mod.WorkshopId,
                        mod.InstallationPath,
                        mod.ModHash,
                        description: "Pre-update backup");

                    // A failed backup whose message contains "disabled", ignoring case, is treated
                    // as a skipped backup and the update continues. Any other failed backup stops
                    // the update before anything is downloaded.
                    if (!backupResult.Success)
                    {
                        if (backupResult.Message?.Contains("disabled", StringComparison.OrdinalIgnoreCase) ?? false)
                        {
                            _logger.LogInformation("Backup skipped for mod {ModName}: {Message}. Continuing with update.",
                                mod.DisplayName, backupResult.Message);
                        }
                        else
                        {
                            // The backup manager's message is logged and shown on the mod.
                            _logger.LogError("Failed to create backup for mod {ModName}: {Error}",
                                mod.DisplayName, backupResult.Message);
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                mod.SyncStatus = ModSyncStatus.Error;
                                mod.StatusMessage = $"Backup failed: {backupResult.Message}";
                                StatusMessage = $"Update failed - backup creation failed.";
                            });
                            // Returning here leaves the mod marked Error and skips the post-update
                            // refresh.
                            return;
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Backup created successfully for mod {ModName}.", mod.DisplayName);
                    }

                    // Update UI to downloading status
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Moving from Queued to Downloading keeps the mod excluded from
                        // recategorization, since CategorizeInstalledModsAsync skips both
                        // statuses.
                        mod.SyncStatus = ModSyncStatus.Downloading;
                        mod.IsDownloading = true;
                        mod.IsQueued = false;
                        mod.StatusMessage = "Downloading update...";
                    });

                    // Create progress reporter to update UI during download
                    var progress = new Progress<ModUpdateProgress>(updateProgress =>
                    {
                        // Progress<T> posts to the synchronization context captured when it was
                        // created. Inside Task.Run there is none, so callbacks arrive on the
                        // thread pool and are marshalled here with a blocking Invoke.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Update mod status message with progress information
                            mod.StatusMessage = $"{updateProgress.Phase}: {updateProgress.Status}";
                            // For example, Phase "Download", Status "Receiving", Percentage 42 and
                            // FormattedProgress "12 MB / 30 MB" give "Download: Receiving (42%) -
                            // 12 MB / 30 MB". A zero percentage or an empty progress string is
                            // left out.
                            if (updateProgress.Percentage > 0)
                            {
                                mod.StatusMessage += $" ({updateProgress.Percentage}%)";
                            }
                            if (!string.IsNullOrEmpty(updateProgress.FormattedProgress))
                            {
                                mod.StatusMessage += $" - {updateProgress.FormattedProgress}";
                            }
                        });
                    });

                    // Perform the actual update
                    var success = await modUpdateService.UpdateModAsync(
                        mod.WorkshopId,
                        mod.SteamName,
                        mod.InstallationPath,
                        progress);

                    // The update service reports its result as a boolean, and both outcomes go on
                    // to the refresh step below.
                    if (success)
                    {
                        _logger.LogInformation("Successfully updated mod {ModName}.", mod.DisplayName);
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // The status and flags are set so the row shows UpToDate right away,
                            // before the refresh below.
                            mod.SyncStatus = ModSyncStatus.UpToDate;
                            mod.IsDownloading = false;
                            mod.StatusMessage = "Update completed successfully";
                            mod.HasUpdate = false;
                            mod.IsOutdated = false;
                            mod.IsUpToDate = true;
                            StatusMessage = $"Successfully updated {mod.DisplayName}";
                        });
                    }
                    else
                    {
                        _logger.LogError("Failed to update mod {ModName}.", mod.DisplayName);
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // A false result marks the mod Error. BulkReinstallSelectedAsync reads
                            // that status to count the failure.
                            mod.SyncStatus = ModSyncStatus.Error;
                            mod.IsDownloading = false;
                            mod.StatusMessage = "Update failed";
                            StatusMessage = $"Failed to update {mod.DisplayName}";
                        });
                    }

                    // Refresh the mod after update
                    await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            // InvokeAsync with an async lambda returns an operation whose result
                            // is the lambda's Task, so the double await waits for the refresh and
                            // reload to finish, not only for the lambda to start.
                            StatusMessage = $"Refreshing {mod.DisplayName}...";
                            await _modSyncService.RefreshSingleModAsync(mod.WorkshopId);
                            await LoadModsAsync();
                            StatusMessage = $"Successfully updated {mod.DisplayName}";
                        }
                        catch (Exception refreshEx)
                        {
                            _logger.LogError(refreshEx, "Error refreshing mod {ModName} after update", mod.DisplayName);
                            // If refreshing the one mod fails, a full scan rebuilds all statuses
                            // instead.
                            await ScanModsAsync();
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating mod {ModName}: {Message}", mod.DisplayName, ex.Message);
                    // Clears both progress flags and shows the exception text on the mod itself.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        mod.SyncStatus = ModSyncStatus.Error;
                        mod.IsDownloading = false;
                        mod.IsQueued = false;
                        mod.StatusMessage = $"Error: {ex.Message}";
                        StatusMessage = $"Error updating {mod.DisplayName}";
                    });
                }
            });

            // Awaiting this task covers the backup, the download and the follow-up refresh.
            return updateTask;
        }

        #endregion

        #region Property Change Notification

        /// <summary>
        /// Returns true only when the value changed and PropertyChanged was raised. Several setters
        /// run extra work only when it returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The type's default equality comparer decides. For collection properties that means
            // reference equality, so assigning the same instance does nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips the event when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Release resources held by the view model. In particular, unsubscribe from
        /// shared services so the singletons don't keep roots to this instance after
        /// the view is closed.
        /// </summary>
        public void Dispose()
        {
            // The class lists only INotifyPropertyChanged among its interfaces, so this runs only
            // when a caller invokes it directly.
            try
            {
                // Unsubscribe from the shared mod-change notifier we subscribed to
                // in the constructor. Without this the singleton keeps a reference
                // alive for the lifetime of the app.
                try
                {
                    // Resolves the notifier again and removes the same handler the constructor
                    // added. A missing registration or a resolution error is ignored.
                    if (_serviceProvider.GetService(typeof(ModChangeNotifier)) is ModChangeNotifier modChangeNotifier)
                    {
                        modChangeNotifier.ModsChanged -= OnModsChanged;
                    }
                }
                catch
                {
                }

                // Removes the handlers the constructor attached to the uninstall queue and bulk
                // Steam services.
                if (_uninstallQueueService != null)
                {
                    _uninstallQueueService.StatusChanged -= OnUninstallStatusChanged;
                }

                if (_bulkSteamService != null)
                {
                    _bulkSteamService.ProgressChanged -= OnBulkOperationProgressChanged;
                    _bulkSteamService.OperationCompleted -= OnBulkOperationCompleted;
                }

                // Stopping the timer ends the countdown ticks and the automatic scans. The timer
                // stays null if countdown setup never finished.
                _modRefreshCountdownTimer?.Stop();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error disposing ModDisplayViewModel");
            }
        }

        #endregion

        #region Batch Uninstall Methods

        /// <summary>
        /// Fast batch uninstall selected mods using the new optimized batch service
        /// </summary>
        private async Task BatchUninstallSelectedAsync()
        {
            if (!HasSelectedMods)
            {
                return;
            }

            // When Steam operations are blocked, a modal dialog naming the operation and the
            // number of selected mods is shown, and nothing is uninstalled. The reason returned in
            // the out variable is not used here.
            if (!_steamStatusService.CanPerformSteamOperations(out var steamBlockReason))
            {
                new Dialogs.SteamRequiredDialog($"Batch uninstall of {SelectedMods.Count} mods").ShowDialog();
                return;
            }

            try
            {
                // A snapshot of the selection, so the usage check and the batch both work on the
                // same mods.
                var selectedModsList = SelectedMods.ToList();

                // Sanity check: if any selected mod is currently in use by a server, warn the
                // user before tearing the whole batch away (mirrors the single / bulk uninstall
                // confirmation flows).
                try
                {
                    var modsInUse = new List<(ModDisplayDto Mod, List<string> Servers)>();
                    var totalServersAffected = new HashSet<string>();
                    foreach (var mod in selectedModsList)
                    {
                        var (isInUse, servers) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                        // Unlike the bulk uninstall flow, a mod counts as in use only when its
                        // server list is non-empty.
                        if (isInUse && servers.Any())
                        {
                            modsInUse.Add((mod, servers));
                            totalServersAffected.UnionWith(servers);
                        }
                    }

                    if (modsInUse.Any())
                    {
                        var serverList = string.Join("\n• ", totalServersAffected);
                        var modNames = string.Join("\n• ",
                            modsInUse.Select(m => $"{m.Mod.DisplayName} (used by {m.Servers.Count} server(s))"));

                        var warningMessage = $"⚠️ WARNING: You are about to uninstall {selectedModsList.Count} mods.\n\n" +
                                           $"The following {modsInUse.Count} mod(s) are currently being used by servers:\n\n" +
                                           $"{modNames}\n\n" +
                                           $"Affected servers:\n• {serverList}\n\n" +
                                           $"Uninstalling these mods will:\n" +
                                           $"• Break server functionality for these servers\n" +
                                           $"• Unsubscribe from Steam Workshop\n\n" +
                                           $"Are you sure you want to continue?";

                        // Only the server-usage case asks for confirmation. Without mods in use,
                        // the batch starts without a dialog.
                        var dialogResult = _dialogService.ShowWarning(
                            warningMessage,
                            "Fast Batch Uninstall - Mods In Use",
                            MessageBoxButton.YesNo);

                        if (dialogResult != MessageBoxResult.Yes)
                        {
                            _logger.LogInformation("User cancelled fast batch uninstall due to server usage warning");
                            StatusMessage = "Fast batch uninstall cancelled - mods are in use by servers";
                            return;
                        }
                    }
                }
                catch (Exception usageEx)
                {
                    // Do not block the uninstall entirely if the sanity check itself fails.
                    _logger.LogWarning(usageEx, "Failed to evaluate server usage sanity check for fast batch uninstall; continuing without warning");
                }

                // Reached after a Yes answer, when no mod is in use, or after a failed usage check
                // that was logged as a warning.
                _logger.LogInformation("Starting batch uninstall of {Count} selected mods", selectedModsList.Count);
                StatusMessage = $"Starting fast batch uninstall of {selectedModsList.Count} mods...";

                // Subscribe to batch events - ensure we unsubscribe in all paths
                _batchUninstallService.ProgressChanged += OnBatchUninstallProgressChanged;
                // The handlers are attached per call and removed in the finally, so progress
                // events reach this instance only while its batch runs.
                _batchUninstallService.BatchCompleted += OnBatchUninstallCompleted;

                var result = await _batchUninstallService.BatchUninstallAsync(selectedModsList);

                // Only a successful batch reloads the list. After a partial failure the displayed
                // mods stay as they were.
                if (result.IsSuccess)
                {
                    _logger.LogInformation("Batch uninstall completed successfully: {Completed}/{Total} mods",
                        result.CompletedMods, result.TotalMods);
                    // Repeats the text that OnBatchUninstallCompleted may already have set, then
                    // LoadModsAsync replaces it with the count message.
                    StatusMessage = $"Batch uninstall completed: {result.CompletedMods}/{result.TotalMods} mods";

                    // Refresh the mod list
                    await LoadModsAsync();
                }
                else
                {
                    _logger.LogWarning("Batch uninstall completed with issues: {Completed}/{Total} mods, {Failed} failed",
                        result.CompletedMods, result.TotalMods, result.FailedMods);
                    StatusMessage = $"Batch uninstall completed with issues: {result.CompletedMods}/{result.TotalMods} mods, {result.FailedMods} failed";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during batch uninstall of selected mods");
                StatusMessage = "Error during batch uninstall operation";
            }
            finally
            {
                // Always unsubscribe from events to prevent memory leaks
                _batchUninstallService.ProgressChanged -= OnBatchUninstallProgressChanged;
                // The finally runs on success, failure and exception, so the batch service keeps
                // no handler pointing at this instance.
                _batchUninstallService.BatchCompleted -= OnBatchUninstallCompleted;
            }
        }

        /// <summary>
        /// Handle batch uninstall progress events
        /// </summary>
        private void OnBatchUninstallProgressChanged(object sender, BatchUninstallProgressEventArgs e)
        {
            // Dispatcher.Invoke is synchronous, so the batch service's raising thread waits until
            // the status text is set. For example, "Unsubscribe: Working (3/10)".
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = $"{e.Progress.Phase}: {e.Progress.StatusMessage} ({e.Progress.ProcessedMods}/{e.Progress.TotalMods})";
            });
        }

        /// <summary>
        /// Handle batch uninstall completion events
        /// </summary>
        private void OnBatchUninstallCompleted(object sender, BatchUninstallCompletedEventArgs e)
        {
            // The success and partial-failure texts match the ones BatchUninstallSelectedAsync
            // sets after its await.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.Result.IsSuccess)
                {
                    StatusMessage = $"Batch uninstall completed: {e.Result.CompletedMods}/{e.Result.TotalMods} mods";
                }
                else
                {
                    StatusMessage = $"Batch uninstall completed with issues: {e.Result.CompletedMods}/{e.Result.TotalMods} mods, {e.Result.FailedMods} failed";
                }
            });
        }

        #endregion
    }
}
