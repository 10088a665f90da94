/*
 * Drives a WPF screen of installed workshop mods: a master Mods list loaded through
 * ModSynchronizationService feeds a searched, filtered and sorted FilteredMods list, grouped
 * CategorizedMods, count tiles and commands for scanning, validation, update and uninstall. Most
 * paths end in LoadModsAsync, which merges fresh records into Mods on the dispatcher and then
 * recomputes every mod's status from server and offline-profile usage in the database. Work runs
 * on thread-pool tasks, while collection changes go through Application.Current.Dispatcher. A 500
 * ms timer drives the auto-scan countdown, a debounced folder watcher triggers rescans, and
 * service events feed uninstall and bulk progress back into rows and StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Commands;
using PelleZa.Data.DTOs;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Shared;
using PelleZa.Dialogs;
using PelleZa.Database;
using PelleZa.Services.Localization;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for displaying and managing installed Steam Workshop mods.
/// </summary>
public class ModDisplayViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The injected services are required and null-checked in the constructor; only
    /// _localizationService is optional and is resolved from the provider, so every Localize call
    /// falls back to its English default when no localization service is registered.
    /// </summary>
    private readonly ILogger<ModDisplayViewModel> _logger;
    private readonly ModSynchronizationService _modSyncService;
    private readonly ModUninstallQueueService _uninstallQueueService;
    private readonly BulkSteamOperationsService _bulkSteamService;
    private readonly BatchUninstallService _batchUninstallService;
    private readonly SteamStatusService _steamStatusService;
    private readonly IDatabaseContextRunner _database;
    private readonly IServiceProvider _serviceProvider;
    private readonly ThreadSafeDialogService _dialogService;
    private readonly ILocalizationService? _localizationService;
    /// <summary>
    /// Master list of every installed mod as loaded from the sync service; the filtered list, the
    /// category groups and the count tiles are all derived from it, and fresh data is merged into
    /// it by WorkshopId rather than by replacing the collection.
    /// </summary>
    private ObservableCollection<ModDisplayDto> _mods;
    /// <summary>
    /// Subset of Mods currently shown after search text and status filter; it holds the same DTO
    /// instances as Mods, and its default collection view carries the sort descriptions set by
    /// ApplySortDescriptions.
    /// </summary>
    private ObservableCollection<ModDisplayDto> _filteredMods = new();
    /// <summary>
    /// Status groups as label and list pairs, rebuilt from scratch on the dispatcher by
    /// CategorizeInstalledModsAsync; a group appears only when it has at least one mod.
    /// </summary>
    private ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>> _categorizedMods = new();
    /// <summary>
    /// Rows chosen for the bulk commands; the CollectionChanged handler attached in the constructor
    /// keeps HasSelectedMods and the bulk commands' CanExecute in step with it.
    /// </summary>
    private ObservableCollection<ModDisplayDto> _selectedMods;
    private int _modCount;
    private string _searchText = string.Empty;
    private string _selectedFilter = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isLoading;
    private string _modCountText = string.Empty;
    /// <summary>
    /// UTC moment the countdown measures from; every scan, single refresh, bulk refresh, update and
    /// reinstall resets it, so manual actions also push the next automatic scan a full interval
    /// away.
    /// </summary>
    private DateTime _lastModRefresh = DateTime.UtcNow;
    /// <summary>
    /// Minutes between automatic scans; 5 until InitializeModRefreshCountdownAsync reads the
    /// setting, and only values of 1 or more are accepted there, so the progress division in
    /// UpdateModRefreshCountdown never divides by zero.
    /// </summary>
    private int _modRefreshIntervalMinutes = 5;
    private double _modRefreshProgress;
    /// <summary>
    /// Created on the UI thread because a DispatcherTimer ticks on the dispatcher it was built on;
    /// it stays null when initialization fails, and then the automatic scan never fires.
    /// </summary>
    private DispatcherTimer? _modRefreshCountdownTimer;
    private string _diskUsedText = "—";
    private int _installedCount;
    private int _upToDateCount;
    private int _outOfDateCount;
    private int _unusedCount;
    /// <summary>
    /// Together with _sortAscending this is the whole sort state; SetSortCommand changes both and
    /// ApplySortDescriptions turns them into SortDescriptions on the FilteredMods view.
    /// </summary>
    private ModSortField _sortField;
    /// <summary>
    /// Created at most once, by the first SetupWorkshopWatcher call that finds an existing workshop
    /// folder; later calls return early while it is set.
    /// </summary>
    private FileSystemWatcher? _workshopWatcher;
    /// <summary>
    /// Restarted on every folder event, so a burst of creates, deletes or renames yields a single
    /// tick three seconds after the last event.
    /// </summary>
    private DispatcherTimer? _workshopWatchDebounce;
    private bool _sortAscending = true;
    private ModDisplayDto _selectedMod;
    private bool _hasSelectedMods;
    private string _modRefreshTooltip = string.Empty;
    /// <summary>
    /// Localized once in the constructor and used both as filter option text and as group headings,
    /// so a language change after construction does not alter them; the filter helpers compare
    /// SelectedFilter against these exact strings.
    /// </summary>
    private readonly string _filterAllLabel;
    private readonly string _filterOutOfDateLabel;
    private readonly string _filterUpToDateLabel;
    private readonly string _filterUnusedLabel;
    private readonly string _categoryQueuedLabel;
    private readonly string _categoryDownloadingLabel;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModDisplayViewModel"/> class.
    /// </summary>
    /// <param name="logger">The logger for this view model.</param>
    /// <param name="modSyncService">The mod synchronization service.</param>
    /// <param name="uninstallQueueService">The uninstall queue service.</param>
    /// <param name="bulkSteamService">The bulk Steam operations service.</param>
    /// <param name="database">The database context runner.</param>
    /// <param name="serviceProvider">The service provider for dependency resolution.</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public ModDisplayViewModel(
        ILogger<ModDisplayViewModel> logger,
        ModSynchronizationService modSyncService,
        ModUninstallQueueService uninstallQueueService,
        BulkSteamOperationsService bulkSteamService,
        BatchUninstallService batchUninstallService,
        SteamStatusService steamStatusService,
        IDatabaseContextRunner database,
        IServiceProvider serviceProvider,
        ThreadSafeDialogService dialogService)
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
        // GetService returns null when no localization service is registered, and Localize then
        // returns the English fallbacks, so none of the labels below can end up empty.
        _localizationService = serviceProvider.GetService<ILocalizationService>();
        _filterAllLabel = Localize("Common_Filter_All", "All");
        _filterOutOfDateLabel = Localize("ModDisplay_Filter_OutOfDate", "Out of Date");
        _filterUpToDateLabel = Localize("ModDisplay_Filter_UpToDate", "Up to Date");
        _filterUnusedLabel = Localize("ModDisplay_Filter_Unused", "Unused");
        _categoryQueuedLabel = Localize("ModDisplay_Status_QueuedForUpdate", "Queued for Update");
        _categoryDownloadingLabel = Localize("ModDisplay_Status_Downloading", "Downloading");

        _mods = new ObservableCollection<ModDisplayDto>();
        _filteredMods = new ObservableCollection<ModDisplayDto>();
        _categorizedMods = new ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>>();
        _selectedMods = new ObservableCollection<ModDisplayDto>();
        // Only the collection created here gets this handler; adds and removes from the selection
        // recompute HasSelectedMods and make WPF re-query the bulk commands.
        _selectedMods.CollectionChanged += (_, _) => UpdateHasSelectedMods();

        // Re-scan installed mods when the running Steam installation root changes.
        PelleZa.Shared.WellKnownPaths.RunningSteamRootChanged += OnRunningSteamRootChanged;

        // Subscribe to uninstall queue service events
        _uninstallQueueService.StatusChanged += OnUninstallStatusChanged;
        
        // Subscribe to bulk Steam operations service events
        _bulkSteamService.ProgressChanged += OnBulkOperationProgressChanged;
        // Bulk service events arrive on whatever thread the service raises them from; both
        // handlers post to the dispatcher before touching StatusMessage or SelectedMods.
        _bulkSteamService.OperationCompleted += OnBulkOperationCompleted;

        // Initialize commands
        ScanModsCommand = new AsyncRelayCommand(async () => await ScanModsAsync(), null, _logger);
        // Only the four selection-based bulk commands get a CanExecute predicate,
        // CanExecuteBulkOperation, which needs a selection and no load in progress; the other
        // commands are always enabled and their methods guard null arguments themselves.
        ValidateAllModsCommand = new AsyncRelayCommand(async () => await ValidateAllModsAsync(), null, _logger);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
        OpenInSteamWorkshopCommand = new RelayCommand<ModDisplayDto>(OpenInSteamWorkshop);
        UninstallModCommand = new AsyncRelayCommand<ModDisplayDto>(async mod => await UninstallModAsync(mod), null, _logger);
        BulkUninstallModsCommand = new AsyncRelayCommand<IEnumerable<ModDisplayDto>>(async mods => await BulkUninstallModsAsync(mods), null, _logger);
        BulkUninstallCommand = new AsyncRelayCommand(async () => await BulkUninstallSelectedAsync(), CanExecuteBulkOperation, _logger);
        BatchUninstallCommand = new AsyncRelayCommand(async () => await BatchUninstallSelectedAsync(), CanExecuteBulkOperation, _logger);
        BulkValidateCommand = new AsyncRelayCommand(async () => await BulkValidateSelectedAsync(), CanExecuteBulkOperation, _logger);
        BulkReinstallCommand = new AsyncRelayCommand(async () => await BulkReinstallSelectedAsync(), CanExecuteBulkOperation, _logger);
        ShowServerUsageCommand = new AsyncRelayCommand<ModDisplayDto?>(async contextMod => await ShowServerUsageAsync(contextMod), null, _logger);
        UpdateModCommand = new AsyncRelayCommand<ModDisplayDto>(async mod => await UpdateModAsync(mod), null, _logger);
        RefreshModStatusCommand = new AsyncRelayCommand<ModDisplayDto>(async mod => await RefreshModStatusAsync(mod), null, _logger);
        SetSortCommand = new RelayCommand<string?>(key =>
        {
            // Any key other than the three known ones, including null, falls back to Name sorting,
            // so the view can pass any parameter without error.
            var field = key switch
            {
                "status" => ModSortField.Status,
                "size" => ModSortField.Size,
                "date" => ModSortField.Date,
                _ => ModSortField.Name,
            };

            // Picking the active column flips the direction; picking another column starts
            // ascending, except Date, which starts descending so the newest mods come first.
            // Example: Size ascending, then "size" gives Size descending, then "date" gives Date
            // descending.
            if (_sortField == field)
            {
                _sortAscending = !_sortAscending;
            }
            else
            {
                _sortField = field;
                _sortAscending = field != ModSortField.Date;
            }

            // The IsSort flags and SortAscending have no backing fields or setters, so bound
            // toggles only update through these explicit notifications.
            OnPropertyChanged(nameof(IsSortName));
            OnPropertyChanged(nameof(IsSortStatus));
            OnPropertyChanged(nameof(IsSortSize));
            OnPropertyChanged(nameof(IsSortDate));
            OnPropertyChanged(nameof(SortAscending));
            // The collection view and its SortDescriptions belong to the UI thread, so the re-sort
            // runs synchronously on the dispatcher whichever thread executes the command.
            Application.Current.Dispatcher.Invoke(ApplySortDescriptions);
        });
        DeleteUnusedCommand = new AsyncRelayCommand(async () => await DeleteUnusedAsync(), null, _logger);
        SetStatusFilterCommand = new RelayCommand<string?>(key =>
        {
            // Keys map to label text because SelectedFilter stores the label itself and the filter
            // helpers compare against it; unknown or null keys select All.
            var selected = key switch
            {
                "uptodate" => _filterUpToDateLabel,
                "outofdate" => _filterOutOfDateLabel,
                "unused" => _filterUnusedLabel,
                _ => _filterAllLabel,
            };

            // Choosing the filter that is already active toggles back to All, while All itself
            // stays selected. Example: with Unused active, "unused" selects All, and "uptodate"
            // then selects Up to Date.
            SelectedFilter = SelectedFilter == selected && selected != _filterAllLabel
                ? _filterAllLabel
                : selected;
        });

        // Initialize filter options with localized labels
        FilterOptions = new ObservableCollection<string>
        {
            _filterAllLabel,
            _filterOutOfDateLabel,
            _filterUpToDateLabel,
            _filterUnusedLabel
        };
        // The first option is the All label; since the field starts empty this counts as a change
        // and already schedules a categorization pass over the still empty Mods list.
        SelectedFilter = FilterOptions.FirstOrDefault() ?? string.Empty;
        StatusMessage = Localize("ServerList_Status_Ready", "Ready");
        ModRefreshTooltip = Localize("Status_RefreshNextCalculating", "Next refresh: calculating...");

        // Load initial data on background thread, then scan for updates
        Task.Run(async () =>
        {
            // After a one second wait for the window to settle, LoadModsAsync shows the stored
            // mods first, then ScanModsAsync rescans disk, checks Steam for updates and loads
            // again. Nothing awaits this task, so failures are only logged.
            try
            {
                // Small delay to allow UI to fully initialize
                await Task.Delay(1000);
                
                // First load from database
                await LoadModsAsync();

                // Then perform initial scan and update check
                await ScanModsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed during initial mod load/scan");
            }
        });

        // Initialize mod refresh countdown timer
        Task.Run(async () => await InitializeModRefreshCountdownAsync());

        try
        {
            // The notifier is optional; when it is not registered, or resolving it throws, the
            // list refreshes only through its own commands, the countdown timer and the folder
            // watcher.
            var notifier = _serviceProvider.GetService(typeof(PelleZa.Services.ModChangeNotifier)) as PelleZa.Services.ModChangeNotifier;
            if (notifier != null)
            {
                notifier.ModsChanged += OnModsChanged;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reloads from stored data only, with no disk or Steam scan, on a thread-pool task so the
    /// raising thread is not held; any exception is swallowed inside the task.
    /// BulkReinstallSelectedAsync detaches this handler for the length of its loop.
    /// </summary>
    private void OnModsChanged(object? sender, EventArgs e)
    {
        // Fire and forget — reload collections on background thread
        Task.Run(async () =>
        {
            try
            {
                await LoadModsAsync();
            }
            catch { }
        });
    }

    /// <summary>
    /// Gets or sets the collection of installed mods.
    /// </summary>
    public ObservableCollection<ModDisplayDto> Mods
    {
        get => _mods;
        set => SetProperty(ref _mods, value);
    }

    /// <summary>
    /// Gets the collection of filtered mods based on search and filter criteria.
    /// </summary>
    public ObservableCollection<ModDisplayDto> FilteredMods
    {
        get => _filteredMods;
        set => SetProperty(ref _filteredMods, value);
    }

    public ObservableCollection<KeyValuePair<string, IEnumerable<ModDisplayDto>>> CategorizedMods
    {
        get => _categorizedMods;
        set => SetProperty(ref _categorizedMods, value);
    }

    /// <summary>
    /// Gets or sets the current search text.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Only a real change, as decided by SetProperty, starts a background run of
            // ApplyFiltersAndCategorizeAsync; the run reads SearchText when it executes, so quick
            // typing can start several runs that each use the latest text.
            if (SetProperty(ref _searchText, value))
            {
                // Trigger background categorization on search change
                Task.Run(async () => await ApplyFiltersAndCategorizeAsync());
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected filter option.
    /// </summary>
    public string SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (SetProperty(ref _selectedFilter, value))
            {
                // The IsFilter flags are computed from SelectedFilter and have no setters, so they
                // are raised here for bound toggle buttons before the background recategorization
                // starts.
                OnPropertyChanged(nameof(IsFilterUpToDate));
                OnPropertyChanged(nameof(IsFilterOutOfDate));
                OnPropertyChanged(nameof(IsFilterUnused));
                OnPropertyChanged(nameof(IsFilterAll));
                
                // Trigger background categorization on filter change
                Task.Run(async () => await ApplyFiltersAndCategorizeAsync());
            }
        }
    }

    /// <summary>
    /// Gets or sets the status message.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Gets or sets the mod count.
    /// </summary>
    public int ModCount
    {
        get => _modCount;
        set
        {
            // ModCountText is derived, so it is recomputed only when the count actually changes.
            if (SetProperty(ref _modCount, value))
            {
                UpdateModCountText();
            }
        }
    }

    /// <summary>
    /// Gets or sets the mod count display text.
    /// </summary>
    public string ModCountText
    {
        get => _modCountText;
        private set => SetProperty(ref _modCountText, value);
    }

    public int InstalledCount
    {
        get => _installedCount;
        private set => SetProperty(ref _installedCount, value);
    }

    public int UpToDateCount
    {
        get => _upToDateCount;
        private set => SetProperty(ref _upToDateCount, value);
    }

    public int OutOfDateCount
    {
        get => _outOfDateCount;
        private set => SetProperty(ref _outOfDateCount, value);
    }

    public int UnusedCount
    {
        get => _unusedCount;
        private set => SetProperty(ref _unusedCount, value);
    }

    public string DiskUsedText
    {
        get => _diskUsedText;
        private set => SetProperty(ref _diskUsedText, value);
    }

    public bool IsFilterUpToDate => IsUpToDateFilter(SelectedFilter);
    public bool IsFilterOutOfDate => IsOutOfDateFilter(SelectedFilter);
    public bool IsFilterUnused => IsUnusedFilter(SelectedFilter);
    /// <summary>
    /// All is the fallback: it is true whenever none of the three status filters matches, including
    /// an empty or unrecognized SelectedFilter.
    /// </summary>
    public bool IsFilterAll => !IsFilterUpToDate && !IsFilterOutOfDate && !IsFilterUnused;

    public bool IsSortName => _sortField == ModSortField.Name;
    public bool IsSortStatus => _sortField == ModSortField.Status;
    public bool IsSortSize => _sortField == ModSortField.Size;
    public bool IsSortDate => _sortField == ModSortField.Date;
    public bool SortAscending => _sortAscending;

    public ICommand SetSortCommand { get; private set; }
    public ICommand SetStatusFilterCommand { get; private set; }
    public ICommand DeleteUnusedCommand { get; private set; }

    private void UpdateModKpis()
    {
        // Counts cover all of Mods, not the filtered list, so the tiles ignore search text and the
        // status filter. They read SyncStatus from the latest categorization pass; a row in
        // another state, such as Scanning, counts only toward InstalledCount.
        var all = Mods;
        InstalledCount = all.Count;
        UpToDateCount = all.Count(m => m.SyncStatus == ModSyncStatus.UpToDate);
        OutOfDateCount = all.Count(m => m.SyncStatus == ModSyncStatus.Outdated);
        UnusedCount = all.Count(m => m.SyncStatus == ModSyncStatus.Unused);
        DiskUsedText = FormatDiskSize(all.Sum(m => m.FileSizeBytes));
    }

    /// <summary>
    /// Megabytes here are 1,048,576 bytes. Example: 524,288,000 bytes gives 500 MB; 3,221,225,472
    /// bytes is 3072 MB, which is at least 1024, so it shows as 3.0 GB. Zero or negative totals
    /// show as 0 MB.
    /// </summary>
    private static string FormatDiskSize(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        var mb = bytes / 1048576.0;
        if (mb < 1024) return $"{mb:0} MB";
        return $"{mb / 1024.0:0.0} GB";
    }

    private List<ModDisplayDto> FilterModsForDisplay(IEnumerable<ModDisplayDto> src)
    {
        IEnumerable<ModDisplayDto> filtered = src.AsEnumerable();

        // The search is case-insensitive on display name and author, and a plain substring match
        // on the decimal workshop id, so "1234" matches id 512345. A null name or author never
        // matches. The status filter applies on top; with All nothing more is removed, and the
        // result is materialized so later changes to Mods do not alter it.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.ToLowerInvariant();
            filtered = filtered.Where(m =>
                (m.DisplayName?.ToLowerInvariant().Contains(search) ?? false) ||
                (m.SteamAuthor?.ToLowerInvariant().Contains(search) ?? false) ||
                m.WorkshopId.ToString().Contains(search));
        }

        if (IsOutOfDateFilter(SelectedFilter))
        {
            filtered = filtered.Where(m => m.SyncStatus == ModSyncStatus.Outdated);
        }
        else if (IsUpToDateFilter(SelectedFilter))
        {
            filtered = filtered.Where(m => m.SyncStatus == ModSyncStatus.UpToDate);
        }
        else if (IsUnusedFilter(SelectedFilter))
        {
            filtered = filtered.Where(m => m.SyncStatus == ModSyncStatus.Unused);
        }

        return filtered.ToList();
    }

    private void ApplySortDescriptions()
    {
        // GetDefaultView returns the shared view that item controls bound to FilteredMods use, so
        // the descriptions set here order every one of those controls.
        var view = CollectionViewSource.GetDefaultView(FilteredMods);
        if (view is null)
        {
            return;
        }

        var direction = _sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        // The name tiebreaker is always ascending, whatever the chosen direction. Example: Size
        // descending lists the largest mods first and mods of equal size from A to Z.
        var nameSort = new SortDescription(nameof(ModDisplayDto.DisplayName), ListSortDirection.Ascending);

        // DeferRefresh collects the clear and the adds into one re-sort when the using block ends,
        // instead of one re-sort per change.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            switch (_sortField)
            {
                case ModSortField.Size:
                    view.SortDescriptions.Add(new SortDescription(nameof(ModDisplayDto.FileSizeBytes), direction));
                    view.SortDescriptions.Add(nameSort);
                    break;
                case ModSortField.Status:
                    view.SortDescriptions.Add(new SortDescription(nameof(ModDisplayDto.StatusSortRank), direction));
                    view.SortDescriptions.Add(nameSort);
                    break;
                case ModSortField.Date:
                    view.SortDescriptions.Add(new SortDescription(nameof(ModDisplayDto.LastUpdatedDate), direction));
                    view.SortDescriptions.Add(nameSort);
                    break;
                default:
                    view.SortDescriptions.Add(new SortDescription(nameof(ModDisplayDto.DisplayName), direction));
                    break;
            }
        }
    }

    private async Task DeleteUnusedAsync()
    {
        // Relies on SyncStatus from the last categorization pass, where Unused means no pending
        // update, no server row and no offline launch profile entry for the mod.
        var unused = Mods.Where(m => m.SyncStatus == ModSyncStatus.Unused).ToList();
        if (unused.Count == 0)
        {
            StatusMessage = Localize("Status_ModDisplay_NoUnused", "No unused mods to delete");
            return;
        }

        var message = string.Format(
            Localize("Message_ModDisplay_DeleteUnused_Confirm_Format", "Delete {0} unused mod(s)? They are used by no server."),
            unused.Count);
        // Only Yes proceeds; any other result, including closing the dialog, leaves the mods
        // alone. The confirmation lives here because BulkUninstallModsAsync never asks.
        var result = _dialogService.ShowWarning(message, "Title_ModDisplay_DeleteUnused", MessageBoxButton.YesNo);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await BulkUninstallModsAsync(unused);
    }

    /// <summary>
    /// Gets or sets the progress percentage for the mod refresh countdown.
    /// </summary>
    public double ModRefreshProgress
    {
        get => _modRefreshProgress;
        set
            {
                // Every progress change, about every 500 ms from the countdown timer, also
                // rebuilds the tooltip text.
                if (SetProperty(ref _modRefreshProgress, value))
                    {
                        UpdateModRefreshTooltip();
                    }
        }
    }

    /// <summary>
    /// Gets the dynamic tooltip for refresh progress bar showing time until next refresh.
    /// </summary>
    public string ModRefreshTooltip
    {
        get => _modRefreshTooltip;
        set => SetProperty(ref _modRefreshTooltip, value);
    }

    private void UpdateModRefreshTooltip()
    {
        // IsLoading is checked first so that during a load or scan the tooltip says a refresh is
        // running instead of showing a countdown that is not advancing.
        if (IsLoading)
        {
            ModRefreshTooltip = Localize("Status_RefreshInProgress", "Refresh in progress...");
            return;
        }

        var now = DateTime.UtcNow;
        var timeSinceLastRefresh = now - _lastModRefresh;
        var timeSinceMinutes = timeSinceLastRefresh.TotalMinutes;
        // Remaining minutes, floored at zero. Example with a 5 minute interval: after 3.5 minutes
        // 1.5 remain, shown as "1m 30s"; after 4.6 minutes 0.4 remain, shown as "24 seconds";
        // after exactly 3 minutes 2.0 remain, seconds is 0, and the whole-minute wording "2
        // minutes" is used.
        var timeRemaining = Math.Max(0, _modRefreshIntervalMinutes - timeSinceMinutes);

        if (timeRemaining <= 0)
        {
            ModRefreshTooltip = Localize("Status_RefreshingNow", "Refreshing now...");
            return;
        }

        if (timeRemaining < 1)
        {
            var secondsLeft = (int)(timeRemaining * 60);
            ModRefreshTooltip = string.Format(
                Localize("Status_RefreshNextSeconds_Format", "Next refresh in {0} seconds"),
                secondsLeft);
            return;
        }

        var minutes = (int)timeRemaining;
        var seconds = (int)((timeRemaining - minutes) * 60);

        // The minutes-and-seconds wording is used only when seconds is non-zero; otherwise the
        // whole-minute wording below picks singular for exactly one minute.
        if (seconds > 0)
        {
            ModRefreshTooltip = string.Format(
                Localize("Status_RefreshNextMinutes_Format", "Next refresh in {0}m {1}s"),
                minutes,
                seconds);
            return;
        }

        ModRefreshTooltip = minutes == 1
            ? string.Format(Localize("Status_RefreshNextMinute_Format", "Next refresh in {0} minute"), minutes)
            : string.Format(Localize("Status_RefreshNextMinutesOnly_Format", "Next refresh in {0} minutes"), minutes);
    }

    /// <summary>
    /// Initializes the mod refresh countdown timer (runs on background thread).
    /// </summary>
    private async Task InitializeModRefreshCountdownAsync()
    {
        try
        {
            // Load mod update check interval setting (background thread)
            var settingsService = _serviceProvider?.GetService<SettingsService>();
            if (settingsService != null)
            {
                // The interval is stored as a string setting; non-numeric values and values below
                // 1 fall back to 5. Example: "10" gives 10 minutes, while "0" or "abc" gives 5.
                // When SettingsService is not registered the field keeps its current value.
                var intervalStr = await settingsService.GetSettingAsync("UpdateTimers.ModUpdateCheckIntervalMinutes", "5");
                if (int.TryParse(intervalStr, out var interval) && interval >= 1)
                {
                    _modRefreshIntervalMinutes = interval;
                }
                else
                {
                    _modRefreshIntervalMinutes = 5; // Default
                }
            }

            // Marshal UI thread interaction back to WPF context for the timer
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Initialize countdown timer - check every 500ms for smooth progress
                _modRefreshCountdownTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                // Each tick, every 500 ms at Background priority so it stays behind input and
                // rendering, recomputes progress and may start a scan.
                _modRefreshCountdownTimer.Tick += (_, _) => UpdateModRefreshCountdown();
                _modRefreshCountdownTimer.Start();
                
                // The countdown starts here, so the first automatic scan comes one interval after
                // the timer is created unless a scan or refresh resets it first.
                _lastModRefresh = DateTime.UtcNow;
                UpdateModRefreshTooltip();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing mod refresh countdown timer");
        }
    }

    /// <summary>
    /// Updates the mod refresh countdown display.
    /// </summary>
    private void UpdateModRefreshCountdown()
    {
        // During a load or scan the progress bar holds still and no new scan is triggered; only
        // the tooltip text is refreshed.
        if (IsLoading)
        {
            // Only refresh the tooltip while loading/scanning
            UpdateModRefreshTooltip();
            return;
        }

        var now = DateTime.UtcNow;
        var timeSinceLastRefresh = now - _lastModRefresh;
        var timeSinceMinutes = timeSinceLastRefresh.TotalMinutes;
        
        // Calculate how full the progress bar should be (0% = right after refresh, 100% = time to refresh)
        var progressPercentage = Math.Min(1.0, timeSinceMinutes / _modRefreshIntervalMinutes);
        // Progress is elapsed time over the interval, capped at 1.0. Example: 2.5 minutes into a 5
        // minute interval gives 0.5.
        ModRefreshProgress = progressPercentage;
        
        // Fire auto-refresh when bar reaches 100%
        if (progressPercentage >= 1.0)
        {
            // The task is not awaited; ScanModsAsync resets _lastModRefresh and sets IsLoading
            // before its first await, so the next tick sees either a fresh countdown or a load in
            // progress and does not start a second scan.
            ScanModsAsync();
        }
    }

    /// <summary>
    /// Gets or sets the loading state.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Gets or sets the selected mods for bulk operations.
    /// </summary>
    public ObservableCollection<ModDisplayDto> SelectedMods
    {
        get => _selectedMods;
        set
        {
            // Replacing the collection re-evaluates HasSelectedMods for the new collection right
            // away.
            if (SetProperty(ref _selectedMods, value))
            {
                UpdateHasSelectedMods();
            }
        }
    }

    public ModDisplayDto SelectedMod
    {
        get => _selectedMod;
        set => SetProperty(ref _selectedMod, value);
    }

    /// <summary>
    /// Gets a value indicating whether there are selected mods.
    /// </summary>
    public bool HasSelectedMods
    {
        get => _hasSelectedMods;
        set => SetProperty(ref _hasSelectedMods, value);
    }

    /// <summary>
    /// Gets the filter options.
    /// </summary>
    public ObservableCollection<string> FilterOptions { get; }

    /// <summary>
    /// Gets the command to scan for mods.
    /// </summary>
    public ICommand ScanModsCommand { get; }

    /// <summary>
    /// Gets the command to validate all mods.
    /// </summary>
    public ICommand ValidateAllModsCommand { get; }

    /// <summary>
    /// Gets the command to clear search text.
    /// </summary>
    public ICommand ClearSearchCommand { get; }

    /// <summary>
    /// Gets the command to open mod in Steam Workshop.
    /// </summary>
    public ICommand OpenInSteamWorkshopCommand { get; }

    /// <summary>
    /// Gets the command to uninstall a single mod.
    /// </summary>
    public ICommand UninstallModCommand { get; }

    /// <summary>
    /// Gets the command to bulk uninstall multiple mods.
    /// </summary>
    public ICommand BulkUninstallModsCommand { get; }

    /// <summary>
    /// Gets the command to bulk uninstall selected mods.
    /// </summary>
    public ICommand BulkUninstallCommand { get; }

    /// <summary>
    /// Gets the command for the fast batch uninstall of selected mods.
    /// </summary>
    public ICommand BatchUninstallCommand { get; }

    /// <summary>
    /// Gets the command to bulk validate selected mods.
    /// </summary>
    public ICommand BulkValidateCommand { get; }

    /// <summary>
    /// Gets the command to bulk reinstall/update selected mods.
    /// </summary>
    public ICommand BulkReinstallCommand { get; }

    /// <summary>
    /// Gets the command to show server usage analysis for selected mods.
    /// </summary>
    public ICommand ShowServerUsageCommand { get; }

    /// <summary>
    /// Gets the command to update a mod.
    /// </summary>
    public ICommand UpdateModCommand { get; }

    /// <summary>
    /// Gets the command to refresh the status of a mod.
    /// </summary>
    public ICommand RefreshModStatusCommand { get; }

    /// <summary>
    /// Loads all locally recorded installed mods (no Steam or health verification).
    /// Used on startup and after mod changes.
    /// </summary>
    public async Task LoadModsAsync()
    {
        // Reads recorded mods from the sync service with no Steam or disk check, merges them into
        // Mods on the dispatcher, then recomputes statuses, the filtered list and the tiles.
        // IsLoading is cleared in finally even on failure, so the countdown and the bulk commands
        // resume.
        try
        {
            IsLoading = true;
            StatusMessage = Localize("Status_ModDisplay_LoadingMods", "Loading installed mods...");
            _logger.LogInformation("Loading installed mods for display.");

            // The service call runs on whatever thread called LoadModsAsync; only the merge below
            // is marshalled, because changes to a bound ObservableCollection must happen on the UI
            // thread.
            var installedMods = await _modSyncService.GetAllModsAsync();

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // SyncByKey matches entries by WorkshopId and is given UpdateModDisplayDto as the
                // merge callback, which copies fresh values onto the existing target DTO instead
                // of creating a new one.
                PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
                    Mods,
                    installedMods,
                    m => m.WorkshopId,
                    UpdateModDisplayDto);
                ModCount = Mods.Count;
            });

            // Categorization must follow the merge because it overwrites SyncStatus from HasUpdate
            // and usage data, and the filter step after it depends on those statuses.
            await ApplyFiltersAndCategorizeAsync();

            StatusMessage = string.Format(Localize("Status_ModDisplay_LoadedMods_Format", "Loaded {0} installed mods."), ModCount);
            _logger.LogInformation("Successfully loaded {ModCount} installed mods.", ModCount);

            // Called after every successful load because the watcher needs an installation path
            // from a loaded mod; once a watcher exists it returns immediately.
            SetupWorkshopWatcher();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading mods.");
            StatusMessage = Localize("Status_ModDisplay_LoadModsError", "Error loading mods.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void SetupWorkshopWatcher()
    {
        try
        {
            if (_workshopWatcher != null) return;

            string? workshopDir = null;
            // The watched folder is the parent of the first mod installation path whose parent
            // exists. Trailing separators are trimmed first so GetDirectoryName returns the real
            // parent: for X\content\A\42\ it yields X\content\A rather than X\content\A\42.
            foreach (var mod in _mods)
            {
                if (!string.IsNullOrWhiteSpace(mod.InstallationPath))
                {
                    var parent = Path.GetDirectoryName(mod.InstallationPath.TrimEnd('\\', '/'));
                    if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                    {
                        workshopDir = parent;
                        break;
                    }
                }
            }

            // With no mods, or no existing parent folder, no watcher is created and the next load
            // tries again.
            if (workshopDir == null) return;

            // The debounce timer is built on the UI thread so its ticks run on the dispatcher,
            // alongside the code that changes Mods and IsLoading.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _workshopWatchDebounce = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(3),
                };
                _workshopWatchDebounce.Tick += OnWorkshopWatchDebounceTick;
            });

            // Setting this environment variable to exactly "1" skips the watcher; the debounce
            // timer above is still created, _workshopWatcher stays null, and each later load
            // repeats this check.
            const string disableWatcherEnvVar = "WELVAREN_NO_WORKSHOP_WATCH";
            if (Environment.GetEnvironmentVariable(disableWatcherEnvVar) == "1")
            {
                _logger.LogWarning("Workshop folder watcher DISABLED by " + disableWatcherEnvVar + "=1");
                return;
            }

            // Only directory name changes are reported, across all subfolders, so adding, removing
            // or renaming a mod folder or a folder inside it raises events while changes to files
            // alone do not.
            _workshopWatcher = new FileSystemWatcher(workshopDir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.DirectoryName,
            };
            _workshopWatcher.Created += OnWorkshopDirChanged;
            _workshopWatcher.Deleted += OnWorkshopDirChanged;
            _workshopWatcher.Renamed += OnWorkshopDirChanged;
            _workshopWatcher.EnableRaisingEvents = true;

            _logger.LogInformation("Workshop folder watcher active on {Dir}", workshopDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not start Workshop folder watcher; periodic refresh still covers changes.");
        }
    }

    private void OnWorkshopDirChanged(object sender, FileSystemEventArgs e)
    {
        // FileSystemWatcher raises its events on thread-pool threads, so the restart is posted to
        // the dispatcher that owns the timer. Stop followed by Start resets the three second
        // interval, so a burst of events gives one tick once things go quiet.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _workshopWatchDebounce?.Stop();
            _workshopWatchDebounce?.Start();
        });
    }

    private void OnWorkshopWatchDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so it acts as a one-shot: it fires again only after a new folder event
        // restarts it.
        _workshopWatchDebounce?.Stop();

        // Skip if we are already mid-load/scan; another trigger will come around again.
        if (IsLoading) return;

        // Skip if downloads are active — they already trigger their own refresh.
        var downloader = _serviceProvider.GetService<SteamWorkshopDownloader>();
        // The rescan is skipped while downloads run or while any row shows an uninstall state or
        // an in-flight sync state; such skipped changes are picked up by a later folder event or
        // the periodic scan.
        if (downloader != null && downloader.HasActiveDownloads)
        {
            _logger.LogDebug("Workshop folder changed while a download is active - not rescanning.");
            return;
        }

        // Skip if a per-mod operation is in-flight (uninstall/queued/delta) — those go through their
        // own refresh path which fires ModsChanged. Re-scanning here would just thrash the spinners.
        foreach (var m in Mods)
        {
            // A row with any uninstall status, even Completed or Failed, blocks the rescan, as
            // does any of the listed in-progress sync states.
            if (m.UninstallStatus.HasValue) return;
            switch (m.SyncStatus)
            {
                case ModSyncStatus.Downloading:
                case ModSyncStatus.Installing:
                case ModSyncStatus.Queued:
                case ModSyncStatus.Unsubscribing:
                case ModSyncStatus.CleaningUp:
                case ModSyncStatus.BatchUninstallQueued:
                    return;
            }
        }

        _logger.LogInformation("Workshop folder change detected — refreshing mod list.");
        // The discarded task is acceptable because ScanModsAsync catches its own exceptions.
        _ = ScanModsAsync();
    }

    /// <summary>
    /// Scans for mods and checks for updates in a background thread.
    /// </summary>
    public async Task ScanModsAsync()
    {
        try
        {
            // Resetting the countdown first means a manual or watcher-triggered scan also restarts
            // the interval, and the timer sees a fresh start on its next tick.
            _lastModRefresh = DateTime.UtcNow;
            ModRefreshProgress = 0.0;
            UpdateModRefreshTooltip();

            IsLoading = true;
            StatusMessage = Localize("Status_ModDisplay_ScanningMods", "Scanning for installed mods...");
            _logger.LogInformation("Starting mod scan.");

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Only reset mods that are truly idle. Preserve in-flight statuses set by the
                // uninstall queue or an active per-mod operation so the UI spinner doesn't revert
                // to a static icon the moment we re-enter the scan path.
                foreach (ModDisplayDto mod in Mods)
                {
                    // Idle rows are marked Scanning for the duration; rows with any uninstall
                    // status or an in-flight sync state keep theirs so their progress display is
                    // not overwritten. The Scanning marks are replaced by the categorization in
                    // the closing LoadModsAsync, or reset to Unknown on error.
                    if (mod.UninstallStatus.HasValue)
                    {
                        continue;
                    }

                    switch (mod.SyncStatus)
                    {
                        case ModSyncStatus.Downloading:
                        case ModSyncStatus.Installing:
                        case ModSyncStatus.Queued:
                        case ModSyncStatus.Unsubscribing:
                        case ModSyncStatus.CleaningUp:
                        case ModSyncStatus.BatchUninstallQueued:
                            continue;
                    }

                    mod.SyncStatus = ModSyncStatus.Scanning;
                    mod.UpdateStatusMessage();
                }
            });

            // Runs off the UI thread so the UI stays responsive while the scan is in flight.
            await Task.Run(async () =>
            {
                // The progress callback posts each message to the dispatcher without waiting, so
                // the scan thread is never blocked by the UI.
                await _modSyncService.ScanLocalModsAsync(message =>
                {
                    _ = Application.Current.Dispatcher.InvokeAsync(() => StatusMessage = message);
                }, null);
            });

            // The update check runs only while the Steam status service reports Online; otherwise
            // the scan completes with local data only.
            if (_steamStatusService.Status == SteamStatus.Online)
            {
                StatusMessage = Localize("Status_ModDisplay_CheckingUpdates", "Checking for mod updates...");
                _logger.LogInformation("Checking for Steam Workshop updates.");

                await Task.Run(async () =>
                {
                    await _modSyncService.CheckForSteamUpdatesAsync();
                });
            }

            // Reloading after the scan brings what the scan and update check stored into Mods and
            // recategorizes every row.
            await LoadModsAsync();

            StatusMessage = Localize("Status_ModDisplay_ScanComplete", "Mod scan and update check completed.");
            _logger.LogInformation("Mod scan and update check completed successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during mod scan and update process: {ErrorMessage}", ex.Message);
            StatusMessage = Localize("Status_ModDisplay_ScanError", "Error during mod scan.");

            // Reset any mods that were stuck in Scanning state back to a neutral status so
            // the UI doesn't continue to show an infinite spinner after the scan has ended.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Any row still in Scanning after a failure goes to Unknown so no row keeps a
                // spinner once the scan has ended.
                foreach (var mod in Mods.Where(m => m.SyncStatus == ModSyncStatus.Scanning))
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
    /// Validates all mods with full verification including A2S and Steam API checks.
    /// </summary>
    public async Task ValidateAllModsAsync()
    {
        // Full validation needs Steam online; when it is not, a warning appears and nothing else
        // changes, including IsLoading.
        if (_steamStatusService.Status != SteamStatus.Online)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                 _dialogService.ShowWarning("Message_ModDisplay_SteamRequired_Validate", "Title_SteamConnectionRequired");
            });
            return;
        }

        try
        {
            // The confirmation runs through the dispatcher and its result is handed back here, so
            // this method works whichever thread calls it.
            var result = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                return _dialogService.ShowConfirmation(
                    Localize("Message_ModDisplay_ValidateAllConfirm", "This will validate all mods with full hash calculation, A2S verification, and Steam checks. This process can take several minutes depending on the number of mods. Continue?"),
                    Localize("ModDisplay_Button_ValidateAll", "Validate All Mods"),
                    MessageBoxButton.YesNo);
            });

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            IsLoading = true;

            StatusMessage = Localize("Status_ModDisplay_ValidatingAll", "Validating all mods...");

            // Every row, including ones in uninstall or download states, is marked Validating; the
            // categorization in the LoadModsAsync that follows sets the final statuses.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var mod in Mods)
                {
                    mod.SyncStatus = ModSyncStatus.Validating;
                    mod.UpdateStatusMessage();
                }
            });

            _logger.LogInformation("Starting full validation of all mods.");

            await Task.Run(async () =>
            {
                await _modSyncService.ValidateAllModsAsync(message =>
                {
                    _ = Application.Current.Dispatcher.InvokeAsync(() => StatusMessage = message);
                });
            });

            await LoadModsAsync();

            StatusMessage = Localize("Status_ModDisplay_ValidationComplete", "Mod validation completed.");
            _logger.LogInformation("Mod validation completed successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during mod validation: {ErrorMessage}", ex.Message);
            StatusMessage = Localize("Status_ModDisplay_ValidationError", "Error during mod validation.");

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                 // After a failure only rows still marked Validating are reset to Unknown; rows
                 // already recategorized keep their status.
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

    private async Task ApplyFiltersAndCategorizeAsync()
    {
        // Categorization runs over a snapshot list so its loops are not affected by Mods changing
        // during the awaits, while the DTOs are shared with Mods, so status changes land on the
        // displayed rows.
        var snapshot = await Application.Current.Dispatcher.InvokeAsync(() => Mods.ToList());
        await CategorizeInstalledModsAsync(snapshot);

        // Filtering must come after categorization because the status filter reads the SyncStatus
        // values that pass just set.
        var visible = FilterModsForDisplay(snapshot);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var selected = SelectedMod;

                // The entries in visible are the same instances as in Mods, so the merge callback
                // has nothing to copy; syncing adds and removes rows in FilteredMods rather than
                // assigning a new collection, so the same collection view and its sort stay in
                // use.
                PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
                    FilteredMods,
                    visible,
                    m => m.WorkshopId,
                    (_, __) => { });

                // Tiles are recomputed from the statuses just set, and the sort is reapplied on
                // the same view on every pass.
                UpdateModKpis();
                ApplySortDescriptions();

                // A selected mod that the search or filter now hides is deselected, so SelectedMod
                // never points at a row absent from FilteredMods.
                if (selected != null && !FilteredMods.Contains(selected))
                {
                    SelectedMod = null;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error updating FilteredMods collection");
            }
        });
    }

    private async Task CategorizeInstalledModsAsync(List<ModDisplayDto> mods)
    {
        // Called only from ApplyFiltersAndCategorizeAsync with all of Mods. On error the previous
        // groups stay in place and the caller still filters using whatever statuses were set
        // before the failure.
        try
        {
            StatusMessage = Localize("Status_ModDisplay_Categorizing", "Categorizing mods...");
            _logger.LogInformation("Categorizing {ModCount} mods.", mods.Count);

            // Both usage sets are fetched once per pass for all ids together, rather than one
            // query per mod.
            var serverUsage = await GetModServerUsageAsync(mods.Select(m => m.WorkshopId));
            var offlineProfileUsage = await GetOfflineProfileModUsageAsync(mods.Select(m => m.WorkshopId));

            foreach (var mod in mods)
            {
                // Rows in an in-flight state keep their status so the Queued and Downloading
                // groups and the folder watcher still see it.
                switch (mod.SyncStatus)
                {
                    case ModSyncStatus.Downloading:
                    case ModSyncStatus.Installing:
                    case ModSyncStatus.Queued:
                    case ModSyncStatus.Unsubscribing:
                    case ModSyncStatus.CleaningUp:
                    case ModSyncStatus.BatchUninstallQueued:
                        continue;
                }

                // Flags are cleared first so a mod that moved to another category does not keep
                // its previous flag.
                mod.IsOutdated = false;
                mod.IsUpToDate = false;
                mod.IsUnused = false;
                mod.IsOfflineUsed = false;

                // A pending update always wins: such a mod is Outdated even if no server uses it.
                // Otherwise at least one server row or any offline launch profile entry makes it
                // UpToDate, and neither makes it Unused. Example: a mod without an update that
                // appears only in a local launch profile becomes UpToDate with IsOfflineUsed set.
                if (mod.HasUpdate)
                {
                    mod.SyncStatus = ModSyncStatus.Outdated;
                    mod.IsOutdated = true;
                }
                else
                {
                    // The dictionary only holds ids that had server rows, so TryGetValue handles
                    // the rest, and Any() treats an empty server list as no usage.
                    var usedByServer = serverUsage.TryGetValue(mod.WorkshopId, out var servers) && servers.Any();
                    var usedOffline = offlineProfileUsage.Contains(mod.WorkshopId);
                    mod.IsOfflineUsed = usedOffline;

                    if (usedByServer || usedOffline)
                    {
                        mod.SyncStatus = ModSyncStatus.UpToDate;
                        mod.IsUpToDate = true;
                    }
                    else
                    {
                        mod.SyncStatus = ModSyncStatus.Unused;
                        mod.IsUnused = true;
                    }
                }

                mod.UpdateStatusMessage();
            }

            // Apply selected filter
            // We Query from 'mods' (all fetched) instead of 'Mods' to ensure categorization is complete.
            var filteredMods = mods;

            // The same status filter as FilterModsForDisplay but without the search text, so the
            // groups ignore what is typed in the search box.
            if (IsOutOfDateFilter(SelectedFilter))
            {
                filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.Outdated).ToList();
            }
            else if (IsUpToDateFilter(SelectedFilter))
            {
                filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.UpToDate).ToList();
            }
            else if (IsUnusedFilter(SelectedFilter))
            {
                filteredMods = mods.Where(m => m.SyncStatus == ModSyncStatus.Unused).ToList();
            }
            

            // Perform Categorization
            var outOfDateMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Outdated)
                                    .OrderBy(m => m.DisplayName)
                                    .ToList();
            
            // Each group is ordered by DisplayName with the default string comparer, independent
            // of the sort chosen for the flat list.
            var upToDateMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.UpToDate)
                                    .OrderBy(m => m.DisplayName)
                                    .ToList();

            var unusedMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Unused)
                                    .OrderBy(m => m.DisplayName)
                                    .ToList();

            var queuedForUpdateMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Queued)
                                    .OrderBy(m => m.DisplayName)
                                    .ToList();

            var downloadingMods = filteredMods.Where(m => m.SyncStatus == ModSyncStatus.Downloading)
                                    .OrderBy(m => m.DisplayName)
                                    .ToList();

            // Groups are added in a fixed order, Out of Date, Up to Date, Unused, Queued,
            // Downloading, and empty ones are left out, so an active status filter yields at most
            // its own group.
            var categoryGroups = new List<KeyValuePair<string, IEnumerable<ModDisplayDto>>>();
            if (outOfDateMods.Any())
            {
                categoryGroups.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>(_filterOutOfDateLabel, outOfDateMods));
            }

            if (upToDateMods.Any())
            {
                categoryGroups.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>(_filterUpToDateLabel, upToDateMods));
            }

            if (unusedMods.Any())
            {
                categoryGroups.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>(_filterUnusedLabel, unusedMods));
            }

            if (queuedForUpdateMods.Any())
            {
                categoryGroups.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>(_categoryQueuedLabel, queuedForUpdateMods));
            }

            if (downloadingMods.Any())
            {
                categoryGroups.Add(new KeyValuePair<string, IEnumerable<ModDisplayDto>>(_categoryDownloadingLabel, downloadingMods));
            }

            // CategorizedMods is cleared and refilled on the dispatcher because this method can
            // run on the thread pool while the collection is bound to the UI.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CategorizedMods.Clear();
                foreach (var group in categoryGroups)
                {
                    CategorizedMods.Add(group);
                }
            });

            // The shown count ignores search text: with 40 mods, 12 of them Unused and the Unused
            // filter active, it reads "Displaying 12 of 40 mods." even when the search hides some
            // of those 12.
            StatusMessage = string.Format(Localize("Status_ModDisplay_DisplayCount_Format", "Displaying {0} of {1} mods."), filteredMods.Count, Mods.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error categorizing installed mods.");
            StatusMessage = Localize("Status_ModDisplay_CategorizeError", "Error categorizing mods.");
        }
    }

    private async Task<Dictionary<long, List<Server>>> GetModServerUsageAsync(IEnumerable<long> workshopIds)
    {
        // One query loads every ServerMods row for the given ids together with its Server, then
        // groups them in memory by WorkshopId; ids with no rows do not appear in the dictionary.
        return await _database.ExecuteAsync(async db =>
        {
            var allUsage = await db.ServerMods
                .Where(sm => workshopIds.Contains(sm.WorkshopId))
                .Include(sm => sm.Server)
                .ToListAsync();

            return allUsage
                .GroupBy(x => x.WorkshopId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Server).ToList());
        });
    }

    private async Task<HashSet<long>> GetOfflineProfileModUsageAsync(IEnumerable<long> workshopIds)
    {
        // Zero and negative ids are dropped and duplicates merged; an empty set returns at once
        // without a database call.
        var ids = workshopIds.Where(x => x > 0).ToHashSet();
        if (ids.Count == 0)
        {
            return new HashSet<long>();
        }

        return await _database.ExecuteAsync(async db =>
        {
            // AsNoTracking because only ids are read, and Distinct lets the database remove ids
            // listed in several profiles before the set is built.
            return await db.LocalLaunchProfileMods
                .AsNoTracking()
                .Where(m => ids.Contains(m.WorkshopId))
                .Select(m => m.WorkshopId)
                .Distinct()
                .ToHashSetAsync();
        });
    }

    private void OpenInSteamWorkshop(ModDisplayDto? mod)
    {
        _logger.LogInformation("[MOD_VIEWMODEL] OpenInSteamWorkshop called for mod: {ModName}", mod?.DisplayName);

        // A null parameter only produces the log line above and no action.
        if (mod == null)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Opening mod {ModName} (ID: {WorkshopId}) in Steam Workshop.", mod.DisplayName, mod.WorkshopId);

            // Use steam:// protocol
            var workshopUrl = $"steam://url/CommunityFilePage/{mod.WorkshopId}";
            
            _logger.LogInformation("[MOD_VIEWMODEL] Starting process with URL: {Url}", workshopUrl);
            
            Process.Start(new ProcessStartInfo
            {
                FileName = workshopUrl,
                UseShellExecute = true
            });
            
            _logger.LogInformation("[MOD_VIEWMODEL] Process started successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening mod {ModName} in Steam Workshop.", mod.DisplayName);
            StatusMessage = Localize("Status_ModDisplay_OpenWorkshopError", "Error opening Steam Workshop.");
        }
    }

    private async Task UninstallModAsync(ModDisplayDto mod)
    {
        if (mod == null)
        {
            return;
        }

        try
        {
            // Check if queued
            var currentStatus = _uninstallQueueService.GetModStatus(mod.WorkshopId);
            // Any existing queue entry, whatever its state, blocks a second request; the state is
            // named in the status line through LocalizeUninstallStatus.
            if (currentStatus.HasValue)
            {
                _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already {Status}", 
                    mod.DisplayName, mod.WorkshopId, currentStatus.Value);
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_ModAlreadyInStatus_Format", "Mod {0} is already {1}"),
                    mod.DisplayName,
                    LocalizeUninstallStatus(currentStatus.Value));
                return;
            }

            // Sanity check: Check if mod is in use by any servers
            var (isInUse, serversUsingMod) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
            if (isInUse)
            {
                // Servers are joined with a newline and bullet while the format supplies the first
                // bullet, so ["A", "B"] becomes "• A\n• B".
                var serverList = string.Join("\n• ", serversUsingMod);
                var warningMessage = string.Format(
                    Localize("Message_ModDisplay_ModInUse_Format", "⚠️ WARNING: This mod is currently being used by the following servers:\n\n• {0}\n\nUninstalling this mod will:\n• Break server functionality for these servers\n• Remove the mod from your local installation\n• Unsubscribe from Steam Workshop\n\nAre you sure you want to continue?"),
                    serverList);

                var result = _dialogService.ShowWarning(warningMessage, "Title_ModInUseConfirmUninstall", MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                {
                    _logger.LogInformation("User cancelled uninstall of mod {ModName} due to server usage warning", mod.DisplayName);
                    StatusMessage = Localize("Status_ModDisplay_UninstallCancelledInUse", "Uninstall cancelled - mod is in use by servers");
                    return;
                }
            }

            // Queue the mod for uninstall with real-time status updates
            if (_uninstallQueueService.QueueModForUninstall(
                mod,
                Localize("ModDisplay_UninstallReason_UserRequested", "User requested uninstall")))
            {
                // Queuing only schedules the work; the row's uninstall state and its removal from
                // the list arrive later through StatusChanged and OnUninstallStatusChanged.
                _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for uninstall", mod.DisplayName, mod.WorkshopId);
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_QueuedUninstall_Format", "Queued {0} for uninstall"),
                    mod.DisplayName);
            }
            else
            {
                _logger.LogWarning("Failed to queue mod {ModName} (ID: {WorkshopId}) for uninstall", mod.DisplayName, mod.WorkshopId);
                StatusMessage = Localize("Status_ModDisplay_QueueUninstallFailed", "Failed to queue mod for uninstall");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error queuing mod {ModName} for uninstall", mod.DisplayName);
            StatusMessage = Localize("Status_ModDisplay_QueueUninstallError", "Error queuing mod for uninstall");
        }
    }

    private Task BulkUninstallModsAsync(IEnumerable<ModDisplayDto> mods)
    {
        // Asks nothing itself: DeleteUnusedAsync confirms before calling it, while
        // BulkUninstallModsCommand calls it directly. All work is synchronous and the returned
        // task is always already completed.
        if (mods == null)
        {
            return Task.CompletedTask;
        }

        // The input is materialized once so a lazy sequence is not enumerated more than once.
        var modList = mods.ToList();
        if (!modList.Any())
        {
            return Task.CompletedTask;
        }
        try
        {
            _logger.LogInformation("Starting bulk uninstall of {Count} mods", modList.Count);
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_BulkQueueStarting_Format", "Queuing {0} mods for uninstall..."),
                modList.Count);

            var queuedCount = 0;
            var skippedCount = 0;
            
            foreach (var mod in modList)
            {
                var currentStatus = _uninstallQueueService.GetModStatus(mod.WorkshopId);
                // Mods already holding a queue entry are skipped rather than queued twice.
                if (currentStatus.HasValue)
                {
                    // Already in the uninstall queue; leave it as it is
                    skippedCount++;
                    continue;
                }
                
                if (_uninstallQueueService.QueueModForUninstall(mod, Localize("ModDisplay_UninstallReason_Bulk", "Bulk uninstall")))
                {
                    queuedCount++;
                }
                else
                {
                    skippedCount++;
                }
            }

            _logger.LogInformation("Bulk uninstall queued {QueuedCount} mods, skipped {SkippedCount} mods", queuedCount, skippedCount);
            // The skipped count merges mods already queued with mods the queue refused, and the
            // message reports all of them as already queued. Example: 5 mods, 1 already queued and
            // 1 refused gives "Queued 3 mods for uninstall (2 already queued)".
            StatusMessage = skippedCount > 0
                ? string.Format(
                    Localize("Status_ModDisplay_BulkQueuedWithSkipped_Format", "Queued {0} mods for uninstall ({1} already queued)"),
                    queuedCount,
                    skippedCount)
                : string.Format(
                    Localize("Status_ModDisplay_BulkQueued_Format", "Queued {0} mods for uninstall"),
                    queuedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bulk uninstall of {Count} mods", modList.Count);
            StatusMessage = Localize("Status_ModDisplay_BulkQueueError", "Error queuing mods for bulk uninstall");
        }

        return Task.CompletedTask;
    }

    private void UpdateHasSelectedMods()
    {
        // With a null collection the lifted comparison null > 0 is false, so no selection is
        // reported.
        var hasSelection = SelectedMods?.Count > 0;
        HasSelectedMods = hasSelection;
        _logger.LogInformation("[BULK_COMMANDS] HasSelectedMods updated to {HasSelectedMods} (Count: {Count})", hasSelection, SelectedMods?.Count ?? 0);
        // InvalidateRequerySuggested makes WPF call CanExecuteBulkOperation again so the bulk
        // buttons enable or disable right away.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Copies the values the sync service supplies onto an existing row; WorkshopId is not copied
    /// because it is the key the match was made on, and any member not assigned here keeps its
    /// current value on the target.
    /// </summary>
    private static void UpdateModDisplayDto(ModDisplayDto target, ModDisplayDto source)
    {
        target.ModName = source.ModName;
        target.SteamName = source.SteamName;
        target.SteamAuthor = source.SteamAuthor;
        target.SteamDescription = source.SteamDescription;
        target.SteamVersion = source.SteamVersion;
        target.SteamFileSize = source.SteamFileSize;
        target.SteamLastUpdated = source.SteamLastUpdated;
        target.InstallationPath = source.InstallationPath;
        target.ModHash = source.ModHash;
        target.RequiredModHash = source.RequiredModHash;
        target.LocalFileSize = source.LocalFileSize;
        target.DirectoryLastWriteTime = source.DirectoryLastWriteTime;
        target.IsInstalled = source.IsInstalled;
        target.HasUpdate = source.HasUpdate;
        target.IsDownloading = source.IsDownloading;
        target.IsRequired = source.IsRequired;
        target.IsMismatched = source.IsMismatched;
        target.IsMissing = source.IsMissing;
        target.IsOutdated = source.IsOutdated;
        target.IsUpToDate = source.IsUpToDate;
        target.IsQueued = source.IsQueued;
        target.IsUnused = source.IsUnused;
        target.IsOfflineUsed = source.IsOfflineUsed;
        target.UninstallStatus = source.UninstallStatus;
        target.SyncStatus = source.SyncStatus;
        target.StatusMessage = source.StatusMessage;
        target.ErrorMessage = source.ErrorMessage;
        target.LastChecked = source.LastChecked;
        target.ServerUsageCount = source.ServerUsageCount;
        target.UsingServerNames = source.UsingServerNames;
    }


    private bool CanExecuteBulkOperation()
    {
        // Bulk operations need a selection and no load in progress; the bulk methods repeat the
        // selection check because they can also be reached without going through CanExecute.
        var canExecute = HasSelectedMods && !IsLoading;
        _logger.LogInformation("[BULK_COMMANDS] CanExecuteBulkOperation: {CanExecute} (HasSelectedMods: {HasSelectedMods}, IsLoading: {IsLoading})", 
            canExecute, HasSelectedMods, IsLoading);
        return canExecute;
    }

    private void OnBulkOperationProgressChanged(object? sender, BulkOperationProgressEventArgs e)
    {
        // Progress is posted to the dispatcher without waiting; the percentage shows one decimal,
        // for example "Validate - 3/8 (37.5%) - Success: 3, Failed: 0".
        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_BulkOperationProgress_Format", "{0} - {1}/{2} ({3:F1}%) - Success: {4}, Failed: {5}"),
                    e.Progress.CurrentOperation,
                    e.Progress.CompletedItems,
                    e.Progress.TotalItems,
                    e.Progress.Percentage,
                    e.Progress.SuccessfulItems,
                    e.Progress.FailedItems);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling bulk operation progress change");
            }
        });
    }

    private void OnBulkOperationCompleted(object? sender, BulkOperationCompletedEventArgs e)
    {
        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_BulkOperationCompleted_Format", "Bulk operation completed: {0} successful, {1} failed in {2:F1}s"),
                    e.Result.SuccessfulItems.Count, 
                    e.Result.FailedItems.Count, 
                    e.Result.Duration.TotalSeconds);

                // Clear selection after successful operations
                if (e.Result.SuccessfulItems.Count > 0)
                {
                    // The selection is kept when nothing succeeded, so the same mods can be
                    // retried; any success clears it.
                    SelectedMods.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling bulk operation completion");
            }
        });
    }

    private void OnUninstallStatusChanged(object? sender, ModUninstallStatusChangedEventArgs e)
    {
        // Execute on UI thread - using InvokeAsync so we don't block the background queue
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // The handler returns at once so the queue is not held up; the async lambda continues
            // on the dispatcher after ApplyFiltersAndCategorizeAsync.
            try
            {
                // Find the mod in the collection
                var mod = Mods.FirstOrDefault(m => m.WorkshopId == e.Request.WorkshopId);
                // Events for mods no longer in the list, such as ones already removed, are
                // ignored.
                if (mod != null)
                {
                    mod.UninstallStatus = e.Request.Status;
                    mod.UpdateStatusMessage();
                    
                    // If the uninstall completed successfully, remove from list immediately
                    if (e.Request.Status == ModUninstallStatus.Completed && e.Request.Success)
                    {
                        // A completed and successful uninstall removes the row from both lists at
                        // once instead of waiting for a reload, then recomputes categories and
                        // tiles.
                        Mods.Remove(mod);
                        FilteredMods.Remove(mod);
                        // Re-apply category filters
                        await ApplyFiltersAndCategorizeAsync();
                        StatusMessage = string.Format(
                            Localize("Status_ModDisplay_UninstallCompleted_Format", "Completed uninstall of {0}"),
                            mod.DisplayName);
                        return;
                    }

                    // Update status message based on uninstall status
                    if (e.Request.Status == ModUninstallStatus.Failed && e.Request.OwnedByAnotherAccount)
                    {
                        // A failure flagged OwnedByAnotherAccount also opens a dialog with the
                        // service's error text; other failures only update the status line, and
                        // the row keeps its Failed uninstall status.
                        StatusMessage = string.Format(
                            Localize("Status_ModDisplay_UninstallOtherAccount_Format", "{0} belongs to another Steam account"),
                            mod.DisplayName);
                        _dialogService.ShowWarning(
                            e.Request.ErrorMessage ?? string.Empty,
                            Localize("ModDisplay_UninstallOtherAccount_Title", "Cannot remove this mod"),
                            MessageBoxButton.OK);
                    }
                    else if (e.Request.Status == ModUninstallStatus.Failed)
                    {
                        StatusMessage = string.Format(
                            Localize("Status_ModDisplay_UninstallFailed_Format", "Failed to uninstall {0}: {1}"),
                            mod.DisplayName,
                            e.Request.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling uninstall status change for mod {WorkshopId}", e.Request.WorkshopId);
            }
        });
    }

    /// <summary>
    /// Bulk uninstalls all selected mods.
    /// </summary>
    private async Task BulkUninstallSelectedAsync()
    {
        _logger.LogInformation("[BULK_UNINSTALL] BulkUninstallSelectedAsync called");
        
        // Repeats the CanExecute selection check because the method can be reached while the
        // selection is empty.
        if (!HasSelectedMods)
        {
            _logger.LogWarning("[BULK_UNINSTALL] No selected mods, returning");
            return;
        }

        try
        {
            // The selection is copied so that dialogs and awaits cannot change which mods get
            // processed.
            var selectedModsList = SelectedMods.ToList();
            _logger.LogInformation("[BULK_UNINSTALL] Starting bulk uninstall of {Count} selected mods", selectedModsList.Count);
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_BulkUninstallPreparing_Format", "Preparing bulk uninstall of {0} mods..."),
                selectedModsList.Count);

            // Sanity check: Check if any mods are in use by servers
            var modsInUse = new List<(ModDisplayDto Mod, List<string> Servers)>();
            var totalServersAffected = new HashSet<string>();

            // Each mod is checked in turn with one IsModInUseAsync call, so large selections take
            // longer before any dialog appears. The HashSet lists a server once even when several
            // mods use it: two mods both used by S1 and S2 report two mods and two servers.
            foreach (var mod in selectedModsList)
            {
                var (isInUse, serversUsingMod) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                if (isInUse)
                {
                    modsInUse.Add((mod, serversUsingMod));
                    foreach (var server in serversUsingMod)
                    {
                        totalServersAffected.Add(server);
                    }
                }
            }

            // Show warning if any mods are in use by servers
            if (modsInUse.Any())
            {
                var serverList = string.Join("\n• ", totalServersAffected);
                var modList = string.Join("\n• ", modsInUse.Select(m => $"{m.Mod.DisplayName} (used by {m.Servers.Count} server(s))"));
                
                var warningMessage = string.Format(
                    Localize("Message_ModDisplay_BulkUninstall_ModInUse_Format", "⚠️ WARNING: You are about to uninstall {0} mods.\n\nThe following {1} mod(s) are currently being used by servers:\n\n{2}\n\nAffected servers:\n• {3}\n\nUninstalling these mods will:\n• Break server functionality for these servers\n• Remove the mods from your local installation\n• Unsubscribe from Steam Workshop\n• Require reinstalling to play on those servers again\n\nAre you sure you want to continue?"),
                    selectedModsList.Count,
                    modsInUse.Count,
                    modList,
                    serverList);

                    // Either this usage warning or the plain confirmation below is shown; only Yes
                    // continues to the queuing loop.
                    var result = _dialogService.ShowWarning(
                        warningMessage,
                        "Title_BulkUninstall_ModsInUse",
                        MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                {
                    _logger.LogInformation("User cancelled bulk uninstall due to server usage warning");
                    StatusMessage = Localize("Status_ModDisplay_BulkUninstallCancelledInUse", "Bulk uninstall cancelled - mods are in use by servers");
                    return;
                }
            }
            else
            {
                // Show standard confirmation for mods not in use
                var message = string.Format(
                    Localize("Message_ModDisplay_BulkUninstall_Confirm_Format", "Are you sure you want to uninstall {0} mods?\n\nThis will:\n• Remove the mods from your local installation\n• Unsubscribe from Steam Workshop\n\nThis action cannot be undone."),
                    selectedModsList.Count);

                var result = _dialogService.ShowWarning(
                    message,
                    "Title_BulkUninstall_Confirm",
                    MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                {
                    _logger.LogInformation("User cancelled bulk uninstall");
                    StatusMessage = Localize("Status_ModDisplay_BulkUninstallCancelled", "Bulk uninstall cancelled");
                    return;
                }
            }


            var queuedCount = 0;
            var alreadyQueuedCount = 0;

            // Already queued mods are counted and skipped; a mod the queue refuses is counted
            // nowhere. Example: 4 selected, 1 already queued and 1 refused gives "Queued 2 mods
            // for uninstall (1 already queued)".
            foreach (var mod in selectedModsList)
            {
                // Check if already queued
                var currentStatus = _uninstallQueueService.GetModStatus(mod.WorkshopId);
                if (currentStatus.HasValue)
                {
                    _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already {Status}", 
                        mod.DisplayName, mod.WorkshopId, currentStatus.Value);
                    alreadyQueuedCount++;
                    continue;
                }

                // Queue the mod with real-time status updates
                if (_uninstallQueueService.QueueModForUninstall(
                    mod,
                    Localize("ModDisplay_UninstallReason_Bulk", "Bulk uninstall")))
                {
                    queuedCount++;
                    _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for bulk uninstall", mod.DisplayName, mod.WorkshopId);
                }
            }

            // When nothing was queued the plain no-queue message is used even if some mods were
            // already queued.
            if (queuedCount > 0)
            {
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_BulkQueued_Format", "Queued {0} mods for uninstall"),
                    queuedCount);
                
                if (alreadyQueuedCount > 0)
                {
                    StatusMessage = string.Format(
                        Localize("Status_ModDisplay_BulkQueuedWithSkipped_Format", "Queued {0} mods for uninstall ({1} already queued)"),
                        queuedCount,
                        alreadyQueuedCount);
                }
            }
            else
            {
                StatusMessage = Localize("Status_ModDisplay_BulkUninstallNoneQueued", "No mods were queued for uninstall");
            }

            _logger.LogInformation("Bulk uninstall queuing completed: {QueuedCount} queued, {AlreadyQueuedCount} already queued", 
                queuedCount, alreadyQueuedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bulk uninstall of selected mods");
            StatusMessage = Localize("Status_ModDisplay_BulkUninstallError", "Error during bulk uninstall operation");
        }
    }

    /// <summary>
    /// Bulk validates all selected mods.
    /// </summary>
    private async Task BulkValidateSelectedAsync()
    {
        // Runs RefreshModStatusAsync for each selected mod in order; each of those calls reloads
        // the whole list through LoadModsAsync, so a selection of n mods causes n reloads.
        if (!HasSelectedMods)
        {
            return;
        }

        // Steam must be online; otherwise a warning appears and the method stops before any row
        // changes.
        if (_steamStatusService.Status != SteamStatus.Online)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                 _dialogService.ShowWarning("Message_ModDisplay_SteamRequired_Validate", "Title_SteamConnectionRequired");
            });
            return;
        }

        try
        {
            // The countdown is reset so the automatic scan waits a full interval from the start of
            // this run.
            _lastModRefresh = DateTime.UtcNow;
            ModRefreshProgress = 0.0;

            var selectedModsList = SelectedMods.ToList();
            var totalMods = selectedModsList.Count;
            _logger.LogInformation("Starting refresh status for {Count} selected mods", totalMods);
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_BulkRefreshStarting_Format", "Refreshing status for {0} mods..."),
                totalMods);

            var successCount = 0;
            var failCount = 0;

            for (int i = 0; i < selectedModsList.Count; i++)
            {
                var mod = selectedModsList[i];
                try
                {
                    StatusMessage = string.Format(
                        Localize("Status_ModDisplay_BulkRefreshItem_Format", "Refreshing {0} ({1}/{2})..."),
                        mod.DisplayName,
                        i + 1,
                        totalMods);
                    // RefreshModStatusAsync catches its own errors and marks that row Unknown, so
                    // the catch here only sees exceptions that escape it.
                    await RefreshModStatusAsync(mod);
                    if (mod.SyncStatus == ModSyncStatus.Unknown)
                    {
                        failCount++;
                        continue;
                    }
                    successCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error refreshing status for mod {ModName}", mod.DisplayName);
                    failCount++;
                }
            }

            _logger.LogInformation("Refresh status completed: {SuccessCount} succeeded, {FailCount} failed", successCount, failCount);
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_BulkRefreshCompleted_Format", "Refresh completed: {0} succeeded, {1} failed"),
                successCount,
                failCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bulk refresh status of selected mods");
            StatusMessage = Localize("Status_ModDisplay_BulkRefreshError", "Error during bulk refresh status operation");
        }
    }

    /// <summary>
    /// Bulk reinstalls/updates all selected mods.
    /// </summary>
    private async Task BulkReinstallSelectedAsync()
    {
        if (!HasSelectedMods)
        {
            return;
        }

        if (_steamStatusService.Status != SteamStatus.Online)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _dialogService.ShowWarning("Message_ModDisplay_SteamRequired_Update", "Title_SteamConnectionRequired");
            });
            return;
        }

        var selectedModsList = SelectedMods.ToList();
        var totalMods = selectedModsList.Count;
        var successCount = 0;
        var failCount = 0;

        // OnModsChanged is detached for the whole loop so change notifications during the updates
        // do not each trigger a reload; it is reattached in finally, and one LoadModsAsync runs at
        // the end.
        var notifier = _serviceProvider.GetService(typeof(PelleZa.Services.ModChangeNotifier)) as PelleZa.Services.ModChangeNotifier;
        if (notifier != null)
        {
            notifier.ModsChanged -= OnModsChanged;
        }

        try
        {
            // Reset auto-refresh countdown timer
            _lastModRefresh = DateTime.UtcNow;
            ModRefreshProgress = 0.0;

            _logger.LogInformation("Starting bulk reinstall/update of {Count} selected mods", totalMods);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_BulkReinstallStarting_Format", "Starting reinstall/update of {0} mods..."),
                    totalMods);

                // All selected rows show Queued up front so the waiting ones are visible;
                // UpdateModCoreAsync then moves each through its own states.
                foreach (var mod in selectedModsList)
                {
                    mod.SyncStatus = ModSyncStatus.Queued;
                    mod.IsQueued = true;
                    mod.StatusMessage = Localize("ModDisplay_Status_WaitingToProcess", "Waiting to process...");
                    mod.UpdateStatusMessage();
                }
            });

            await Task.Run(async () =>
            {
                // Mods are updated one at a time on a thread-pool task; the counters are captured
                // by the lambda and read only after the awaited Task.Run has finished.
                for (int i = 0; i < selectedModsList.Count; i++)
                {
                    var mod = selectedModsList[i];
                    try
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            StatusMessage = string.Format(
                                Localize("Status_ModDisplay_BulkReinstallItem_Format", "Reinstalling/updating {0} ({1}/{2})..."),
                                mod.DisplayName,
                                i + 1,
                                totalMods);
                        });

                        // Skip reloading for each item in batch, we'll reload at the end
                        await UpdateModCoreAsync(mod, skipReloadAfterUpdate: true);
                        // A mod counts as successful only when UpdateModCoreAsync returns without
                        // throwing and without leaving the row in Error; its API, backup and
                        // download failure paths set Error and return normally.
                        if (mod.SyncStatus == ModSyncStatus.Error)
                        {
                            failCount++;
                            continue;
                        }
                        successCount++;
                        _logger.LogInformation("Successfully reinstalled/updated mod {ModName} (ID: {WorkshopId})", mod.DisplayName, mod.WorkshopId);
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        _logger.LogError(ex, "Error reinstalling/updating mod {ModName} (ID: {WorkshopId})", mod.DisplayName, mod.WorkshopId);
                    }
                }
            });

            _logger.LogInformation("Bulk reinstall completed: {SuccessCount} successful, {FailCount} failed", successCount, failCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bulk reinstall of selected mods");
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatusMessage = Localize("Status_ModDisplay_BulkReinstallError", "Error during bulk reinstall operation");
            });
        }
        finally
        {
            // Re-subscribe to mod changes notifier
            if (notifier != null)
            {
                // Reattached in finally so an error in the loop cannot leave the list without
                // change notifications.
                notifier.ModsChanged += OnModsChanged;
            }
        }

        // One single reload at the end of the entire bulk operation
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // The final reload runs even after an error in the loop, and its completion message
            // replaces the error text set in the catch.
            await LoadModsAsync();
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_BulkReinstallCompleted_Format", "Reinstall complete: {0} successful, {1} failed"),
                successCount,
                failCount);
        });
    }

    /// <summary>
    /// Shows server usage analysis for the selected mods.
    /// </summary>
    private async Task ShowServerUsageAsync(ModDisplayDto? contextMod = null)
    {
        // A mod passed as the command parameter takes precedence over the selection; with neither,
        // nothing is shown.
        var modsToAnalyze = contextMod != null
            ? new List<ModDisplayDto> { contextMod }
            : SelectedMods.ToList();

        if (modsToAnalyze.Count == 0)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Analyzing server usage for {Count} selected mods", modsToAnalyze.Count);

            var modUsageItems = new ObservableCollection<ModUsageItem>();

            foreach (var mod in modsToAnalyze)
            {
                // One IsModInUseAsync call per mod, awaited in turn.
                var (isInUse, serversUsingMod) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                
                var item = new ModUsageItem
                {
                    ModName = mod.DisplayName
                };

                if (isInUse && serversUsingMod.Any())
                {
                    // Singular and plural wording are chosen by count; mods used by no server get
                    // the not-used text and no server list.
                    item.UsageStatus = serversUsingMod.Count == 1
                        ? string.Format(Localize("ModDisplay_ServerUsage_UsedByOneLabel_Format", "Used by {0} server:"), serversUsingMod.Count)
                        : string.Format(Localize("ModDisplay_ServerUsage_UsedByManyLabel_Format", "Used by {0} servers:"), serversUsingMod.Count);
                    item.Servers = new ObservableCollection<string>(serversUsingMod);
                }
                else
                {
                    item.UsageStatus = Localize("ModDisplay_ServerUsageTooltip_NotUsed", "Not used by any servers");
                }

                modUsageItems.Add(item);
            }

            // Show the server usage dialog
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The dialog is opened on the dispatcher with the main window as owner, since this
                // method may resume off the UI thread.
                ServerUsageDialog.Show(Application.Current.MainWindow, modUsageItems);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error analyzing server usage for selected mods");
            StatusMessage = Localize("Status_ModDisplay_ServerUsageError", "Error analyzing server usage");
        }
    }

    /// <summary>
    /// Refreshes the status of a single mod.
    /// </summary>
    /// <param name="mod">The mod to refresh.</param>
    private async Task RefreshModStatusAsync(ModDisplayDto? mod)
    {
        if (mod == null)
        {
            return;
        }

        // A single refresh also needs Steam online; otherwise a warning appears and the row keeps
        // its state.
        if (_steamStatusService.Status != SteamStatus.Online)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                 _dialogService.ShowWarning("Message_ModDisplay_SteamRequired_Refresh", "Title_SteamConnectionRequired");
            });
            return;
        }

        try
        {
            _logger.LogInformation("Refreshing status for mod {ModName} (ID: {WorkshopId})", mod.DisplayName, mod.WorkshopId);

            // Resetting the countdown keeps the automatic scan from starting right after this
            // refresh.
            _lastModRefresh = DateTime.UtcNow;
            ModRefreshProgress = 0.0;

            // Set validating status
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The row shows Validating until the reload below recategorizes it;
                // RefreshSingleModAsync updates the stored record for this id and LoadModsAsync
                // brings it into Mods.
                mod.SyncStatus = ModSyncStatus.Validating;
                mod.UpdateStatusMessage();
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_RefreshStatusStarting_Format", "Refreshing status for {0}..."),
                    mod.DisplayName);
            });

            // Call the service to refresh the single mod
            await _modSyncService.RefreshSingleModAsync(mod.WorkshopId);

            // Reload mods to reflect updated status
            await LoadModsAsync();

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_RefreshStatusComplete_Format", "Status refreshed for {0}"),
                    mod.DisplayName);
            });

            _logger.LogInformation("Successfully refreshed status for mod {ModName}", mod.DisplayName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing status for mod {ModName}: {Message}", mod.DisplayName, ex.Message);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // On failure the row is set to Unknown and the list is not reloaded.
                mod.SyncStatus = ModSyncStatus.Unknown;
                mod.UpdateStatusMessage();
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_RefreshStatusError_Format", "Error refreshing status for {0}"),
                    mod.DisplayName);
            });
        }
    }

    /// <summary>
    /// Core logic for updating a single mod (block).
    /// </summary>
    private async Task UpdateModCoreAsync(ModDisplayDto mod, bool skipReloadAfterUpdate = false)
    {
        // Steps run in a fixed order: mark queued, require the Steam API, back up, download with
        // progress, set the final row state, then unless skipReloadAfterUpdate is true refresh
        // this mod and reload. API and backup failures set Error and return normally, while
        // exceptions thrown by the services propagate to the caller.
        if (mod == null)
        {
            return;
        }

        _logger.LogInformation("Starting update for mod {ModName} (ID: {WorkshopId}).", mod.DisplayName, mod.WorkshopId);

        // Set queued status
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            mod.SyncStatus = ModSyncStatus.Queued;
            mod.IsQueued = true;
            mod.StatusMessage = Localize("ModDisplay_Status_QueuedForUpdate", "Queued for update...");
            StatusMessage = string.Format(
                Localize("Status_ModDisplay_UpdatingMod_Format", "Updating {0}..."),
                mod.DisplayName);
        });

        // Both services are resolved per call and GetRequiredService throws when either is not
        // registered, before any backup or download starts.
        var modUpdateService = _serviceProvider.GetRequiredService<IModUpdateService>();
        var backupManager = _serviceProvider.GetRequiredService<ModBackupManager>();

        // Check if Steam API is available
        if (!await modUpdateService.IsSteamApiAvailableAsync())
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                mod.SyncStatus = ModSyncStatus.Error;
                mod.StatusMessage = Localize("ModDisplay_Status_SteamApiUnavailable", "Steam API not available");
                StatusMessage = Localize("Status_ModDisplay_UpdateSteamApiUnavailable", "Update failed - Steam API not available");
            });
            return;
        }

        // Create backup before update
        _logger.LogInformation("Creating backup for mod {ModName} before update.", mod.DisplayName);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            mod.StatusMessage = Localize("ModDisplay_Status_CreatingBackup", "Creating backup...");
        });

        // The backup uses the current InstallationPath and ModHash, taken before the download
        // replaces the files.
        var backupResult = await backupManager.CreateBackupAsync(
            mod.WorkshopId,
            mod.InstallationPath,
            mod.ModHash,
            Localize("ModDisplay_BackupReason_PreUpdate", "Pre-update backup"));

        // A failed backup aborts the update unless its message contains "disabled", ignoring case,
        // in which case the update continues without one. Example: "Backups are disabled"
        // continues, "Disk full" sets the row to Error and stops.
        if (!backupResult.Success)
        {
            // Check if backups are disabled - this is acceptable and should continue
            if (backupResult.Message?.Contains("disabled", StringComparison.OrdinalIgnoreCase) == true)
            {
                _logger.LogInformation("Backup skipped for mod {ModName}: {Message}. Continuing with update.", mod.DisplayName, backupResult.Message);
            }
            else
            {
                _logger.LogError("Failed to create backup for mod {ModName}: {Error}", mod.DisplayName, backupResult.Message);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    mod.SyncStatus = ModSyncStatus.Error;
                    mod.StatusMessage = string.Format(Localize("ModDisplay_Status_BackupFailed_Format", "Backup failed: {0}"), backupResult.Message);
                    StatusMessage = Localize("Status_ModDisplay_UpdateBackupFailed", "Update failed - backup creation failed.");
                });
                return;
            }
        }
        else
        {
            _logger.LogInformation("Backup created successfully for mod {ModName}.", mod.DisplayName);
        }

        // Set downloading status
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // From here the row shows Downloading, with IsQueued cleared so it leaves the queued
            // state.
            mod.SyncStatus = ModSyncStatus.Downloading;
            mod.IsDownloading = true;
            mod.IsQueued = false;
            mod.StatusMessage = Localize("ModDisplay_Status_DownloadingUpdate", "Downloading update...");
        });

        // Create progress reporter
        var progress = new Progress<ModUpdateProgress>(updateProgress =>
        {
            // Progress<T> posts callbacks to the SynchronizationContext current when it was built,
            // and this method often runs on the thread pool, so the callback marshals to the
            // dispatcher itself with a blocking Invoke.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Example: Phase "Download", Status "Receiving", Percentage 42 and
                // FormattedProgress "10 / 24 MB" give "Download: Receiving (42%) - 10 / 24 MB"; a
                // zero percentage and empty formatted progress are left out.
                mod.StatusMessage = updateProgress.Phase + ": " + updateProgress.Status;
                if (updateProgress.Percentage > 0)
                {
                    mod.StatusMessage += $" ({updateProgress.Percentage}%)";
                }
                if (!string.IsNullOrEmpty(updateProgress.FormattedProgress))
                {
                    mod.StatusMessage += " - " + updateProgress.FormattedProgress;
                }
            });
        });

        // Perform the update
        var updateSuccess = await modUpdateService.UpdateModAsync(
            mod.WorkshopId,
            mod.SteamName,
            mod.InstallationPath,
            progress);

        // On success the row is set UpToDate and its update flags are cleared right away, so the
        // list shows the result even when skipReloadAfterUpdate is true.
        if (updateSuccess)
        {
            _logger.LogInformation("Successfully updated mod {ModName}.", mod.DisplayName);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                mod.SyncStatus = ModSyncStatus.UpToDate;
                mod.IsDownloading = false;
                mod.StatusMessage = Localize("ModDisplay_Status_UpdateCompleted", "Update completed successfully");
                mod.HasUpdate = false;
                mod.IsOutdated = false;
                mod.IsUpToDate = true;
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_UpdateSuccess_Format", "Successfully updated {0}"),
                    mod.DisplayName);
            });
        }
        else
        {
            _logger.LogError("Failed to update mod {ModName}.", mod.DisplayName);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // On failure the row shows Error while HasUpdate keeps its previous value.
                mod.SyncStatus = ModSyncStatus.Error;
                mod.IsDownloading = false;
                mod.StatusMessage = Localize("Title_UpdateFailed", "Update Failed");
                StatusMessage = string.Format(
                    Localize("Status_ModDisplay_UpdateFailed_Format", "Failed to update {0}"),
                    mod.DisplayName);
            });
        }

        // Reload mods to get updated status
        if (!skipReloadAfterUpdate)
        {
            // The async lambda is dispatched as a Func<Task>, and awaiting the dispatcher
            // operation yields its inner task without awaiting it, so this method can return while
            // the refresh and reload are still running.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    StatusMessage = string.Format(
                        Localize("Status_ModDisplay_RefreshingMod_Format", "Refreshing {0}..."),
                        mod.DisplayName);

                    // Refresh only this mod
                    await _modSyncService.RefreshSingleModAsync(mod.WorkshopId);
                    await LoadModsAsync();

                    StatusMessage = string.Format(
                        Localize("Status_ModDisplay_UpdateSuccess_Format", "Successfully updated {0}"),
                        mod.DisplayName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error refreshing mod {ModName} after update", mod.DisplayName);
                    // When the single-mod refresh fails, a full ScanModsAsync rebuilds the list
                    // instead.
                    await ScanModsAsync();
                }
            });
        }
    }

    /// <summary>
    /// Updates a mod by re-downloading it.
    /// </summary>
    private Task UpdateModAsync(ModDisplayDto mod)
    {
        // Returns an already completed task after starting UpdateModCoreAsync on the thread pool,
        // so the command finishes before the update does; errors from that task are caught there
        // and shown on the row.
        if (mod == null)
        {
            return Task.CompletedTask;
        }

        if (_steamStatusService.Status != SteamStatus.Online)
        {
            // The Steam check runs before anything starts; Dispatcher.Invoke runs inline when
            // already on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _dialogService.ShowWarning("Message_ModDisplay_SteamRequired_Update", "Title_SteamConnectionRequired");
            });
            return Task.CompletedTask;
        }

        // Reset auto-refresh countdown timer
        _lastModRefresh = DateTime.UtcNow;
        // The countdown is reset before the background update starts so an automatic scan does not
        // begin alongside it.
        ModRefreshProgress = 0.0;

        // Execute in background thread
        _ = Task.Run(async () =>
        {
            try
            {
                await UpdateModCoreAsync(mod);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating mod {ModName}: {Message}", mod.DisplayName, ex.Message);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    mod.SyncStatus = ModSyncStatus.Error;
                    mod.IsDownloading = false;
                    mod.IsQueued = false;
                    mod.StatusMessage = string.Format(
                        Localize("ModDisplay_Status_Error_Format", "Error: {0}"),
                        ex.Message);
                    StatusMessage = string.Format(
                        Localize("Status_ModDisplay_UpdateError_Format", "Error updating {0}"),
                        mod.DisplayName);
                });
            }
        });

        return Task.CompletedTask;
    }


    /// <summary>
    /// Sets the property value and raises the PropertyChanged event if the value has changed.
    /// </summary>
    /// <typeparam name="T">The type of the property.</typeparam>
    /// <param name="field">Reference to the backing field.</param>
    /// <param name="value">The new value.</param>
    /// <param name="propertyName">The name of the property.</param>
    /// <returns>True if the value was changed, otherwise false.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // EqualityComparer<T>.Default compares strings and numbers by value and collections or
        // DTOs by reference, so assigning a new collection instance always notifies, while
        // reassigning an equal string does not.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Handlers run on the caller's thread; many setters here are called from thread-pool code
        // and rely on WPF bindings marshalling scalar property changes to the UI thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnRunningSteamRootChanged(object? sender, EventArgs e)
    {
        // A change of Steam root reloads from stored data through LoadModsAsync rather than
        // running a disk scan; the null-conditional on Application.Current skips the reload when
        // no application object exists.
        _logger.LogInformation(
            "Running Steam installation changed to '{Root}'; re-scanning installed mods",
            PelleZa.Shared.WellKnownPaths.RunningLinuxSteamRoot);

        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await LoadModsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Re-scan after Steam root change failed");
            }
        });
    }

    /// <summary>
    /// Releases all resources used by the ModDisplayViewModel.
    /// </summary>
    public void Dispose()
    {
        // The static event handler is removed first so the static event stops keeping this
        // instance reachable; each unsubscription sits in its own try so one failure does not stop
        // the rest.
        try
        {
            PelleZa.Shared.WellKnownPaths.RunningSteamRootChanged -= OnRunningSteamRootChanged;
        }
        catch { }

        try
        {
            try
            {
                // The notifier is resolved again to detach OnModsChanged; removing a handler that
                // is not attached has no effect.
                var notifier = _serviceProvider.GetService(typeof(PelleZa.Services.ModChangeNotifier)) as PelleZa.Services.ModChangeNotifier;
                if (notifier != null)
                {
                    notifier.ModsChanged -= OnModsChanged;
                }
            }
            catch { }

            // Unsubscribe from uninstall queue service events
            if (_uninstallQueueService != null)
            {
                _uninstallQueueService.StatusChanged -= OnUninstallStatusChanged;
            }

            // Unsubscribe from bulk Steam operations service events
            if (_bulkSteamService != null)
            {
                _bulkSteamService.ProgressChanged -= OnBulkOperationProgressChanged;
                _bulkSteamService.OperationCompleted -= OnBulkOperationCompleted;
            }

            _modRefreshCountdownTimer?.Stop();
            _workshopWatchDebounce?.Stop();
            if (_workshopWatcher != null)
            {
                _workshopWatcher.EnableRaisingEvents = false;
                _workshopWatcher.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error disposing ModDisplayViewModel");
        }
    }

    /// <summary>
    /// Fast batch uninstall of the selected mods.
    /// </summary>
    private async Task BatchUninstallSelectedAsync()
    {
        // The fast path hands the whole selection to BatchUninstallService in one call instead of
        // queuing mods one by one.
        if (!HasSelectedMods)
        {
            return;
        }

        // This path asks CanPerformSteamOperations rather than checking for Online directly, and
        // on refusal shows a modal SteamRequiredDialog.
        if (!_steamStatusService.CanPerformSteamOperations(out _))
        {
            var steamDialog = new SteamRequiredDialog(
                string.Format(Localize("Message_ModDisplay_SteamRequired_BatchUninstall_Format", "Batch uninstall of {0} mods"), SelectedMods.Count));
            steamDialog.ShowDialog();
            return;
        }

        try
        {
            var selectedModsList = SelectedMods.ToList();

            // The usage check has its own try: if it throws, the warning is skipped and the
            // uninstall proceeds. Only an explicit non-Yes answer cancels, and when no selected
            // mod is in use there is no confirmation at all.
            try
            {
                var modsInUse = new List<(ModDisplayDto Mod, List<string> Servers)>();
                var totalServersAffected = new HashSet<string>();

                foreach (var mod in selectedModsList)
                {
                    var (isInUse, servers) = await _modSyncService.IsModInUseAsync(mod.WorkshopId);
                    // A mod counts as in use only when the service both flags it and lists at
                    // least one server.
                    if (isInUse && servers.Any())
                    {
                        modsInUse.Add((mod, servers));
                        foreach (var server in servers)
                        {
                            totalServersAffected.Add(server);
                        }
                    }
                }

                if (modsInUse.Any())
                {
                    var serverList = string.Join("\n• ", totalServersAffected);
                    var modList = string.Join("\n• ", modsInUse.Select(m => $"{m.Mod.DisplayName} (used by {m.Servers.Count} server(s))"));

                    var warningMessage = string.Format(
                        Localize("Message_ModDisplay_BulkUninstallFast_ModInUse_Format", "⚠️ WARNING: You are about to uninstall {0} mods.\n\nThe following {1} mod(s) are currently being used by servers:\n\n{2}\n\nAffected servers:\n• {3}\n\nUninstalling these mods will:\n• Break server functionality for these servers\n• Unsubscribe from Steam Workshop\n\nAre you sure you want to continue?"),
                        selectedModsList.Count,
                        modsInUse.Count,
                        modList,
                        serverList);

                    var result = _dialogService.ShowWarning(warningMessage, "Title_BulkUninstallFast_ModsInUse", MessageBoxButton.YesNo);
                    if (result != MessageBoxResult.Yes)
                    {
                        _logger.LogInformation("User cancelled fast batch uninstall due to server usage warning");
                        StatusMessage = Localize("Status_ModDisplay_FastBatchCancelledInUse", "Fast batch uninstall cancelled - mods are in use by servers");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to evaluate server usage sanity check for fast batch uninstall; continuing without warning");
            }

            _logger.LogInformation("Starting batch uninstall of {Count} selected mods", selectedModsList.Count);
            StatusMessage = string.Format(Localize("Status_ModDisplay_FastBatchStarting_Format", "Starting fast batch uninstall of {0} mods..."), selectedModsList.Count);

            // Subscribe to batch events to update status
            _batchUninstallService.BatchCompleted += OnBatchUninstallCompleted;

            // OnBatchUninstallCompleted is attached only for this call and detached in finally,
            // also after a cancel, where removing an unattached handler does nothing. The event
            // and the returned result both set StatusMessage to the same text.
            var batchResult = await _batchUninstallService.BatchUninstallAsync(selectedModsList);

            // Only a fully successful batch reloads the list; after a partial failure the rows
            // stay as they are until a later load.
            if (batchResult.IsSuccess)
            {
                _logger.LogInformation("Batch uninstall completed successfully: {Completed}/{Total} mods",
                    batchResult.CompletedMods, batchResult.TotalMods);
                StatusMessage = string.Format(Localize("Status_ModDisplay_BatchUninstallCompleted_Format", "Batch uninstall completed: {0}/{1} mods"), batchResult.CompletedMods, batchResult.TotalMods);
                await LoadModsAsync();
            }
            else
            {
                _logger.LogWarning("Batch uninstall completed with issues: {Completed}/{Total} mods, {Failed} failed",
                    batchResult.CompletedMods, batchResult.TotalMods, batchResult.FailedMods);
                StatusMessage = string.Format(Localize("Status_ModDisplay_BatchUninstallIssues_Format", "Batch uninstall completed with issues: {0}/{1} mods, {2} failed"), batchResult.CompletedMods, batchResult.TotalMods, batchResult.FailedMods);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during batch uninstall of selected mods");
            StatusMessage = Localize("Status_ModDisplay_BatchUninstallError", "Error during batch uninstall operation");
        }
        finally
        {
            _batchUninstallService.BatchCompleted -= OnBatchUninstallCompleted;
        }
    }

    private void OnBatchUninstallCompleted(object? sender, BatchUninstallCompletedEventArgs e)
    {
        // Invoke blocks the raising thread until the status text has been set on the dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (e.Result.IsSuccess)
            {
                StatusMessage = string.Format(Localize("Status_ModDisplay_BatchUninstallCompleted_Format", "Batch uninstall completed: {0}/{1} mods"), e.Result.CompletedMods, e.Result.TotalMods);
            }
            else
            {
                StatusMessage = string.Format(Localize("Status_ModDisplay_BatchUninstallIssues_Format", "Batch uninstall completed with issues: {0}/{1} mods, {2} failed"), e.Result.CompletedMods, e.Result.TotalMods, e.Result.FailedMods);
            }
        });
    }
    /// <summary>
    /// Falls back when no service is registered, when the lookup is blank, or when it returns the
    /// key itself. Example: GetString("ModDisplay_Filter_Unused") returning that same key yields
    /// "Unused".
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService is null)
        {
            return fallback;
        }

        var localized = _localizationService.GetString(key);
        return string.IsNullOrWhiteSpace(localized) || localized == key ? fallback : localized;
    }

    private void UpdateModCountText()
    {
        // Example: ModCount 1 gives "(1 mod)", while 0 or 7 give "(0 mods)" and "(7 mods)".
        var format = ModCount == 1
            ? Localize("ModDisplay_ModCount_Singular_Format", "({0} mod)")
            : Localize("ModDisplay_ModCount_Plural_Format", "({0} mods)");
        ModCountText = string.Format(format, ModCount);
    }

    private bool MatchesFilter(string? value, string localized, string fallback)
    {
        // A value matches either the localized label or the English fallback, ignoring case, so
        // "unused" selects the Unused filter in any language. Blank values match nothing, which
        // leaves IsFilterAll true.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(localized) && value.Equals(localized, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return value.Equals(fallback, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsOutOfDateFilter(string? value) => MatchesFilter(value, _filterOutOfDateLabel, "Out of Date");
    private bool IsUpToDateFilter(string? value) => MatchesFilter(value, _filterUpToDateLabel, "Up to Date");
    private bool IsUnusedFilter(string? value) => MatchesFilter(value, _filterUnusedLabel, "Unused");

    /// <summary>
    /// Any status without a case here is shown by its enum name.
    /// </summary>
    private string LocalizeUninstallStatus(ModUninstallStatus status) => status switch
    {
        ModUninstallStatus.Queued => Localize("ModDisplay_Status_Queued", "Queued"),
        ModUninstallStatus.Processing => Localize("ModDisplay_UninstallStatus_Processing", "Processing"),
        ModUninstallStatus.Deleting => Localize("ModDisplay_UninstallStatus_Deleting", "Deleting"),
        ModUninstallStatus.Completed => Localize("ModDisplay_UninstallStatus_Completed", "Completed"),
        ModUninstallStatus.Failed => Localize("ModDisplay_UninstallStatus_Failed", "Failed"),
        ModUninstallStatus.Cancelled => Localize("ModDisplay_UninstallStatus_Cancelled", "Cancelled"),
        _ => status.ToString(),
    };
}
