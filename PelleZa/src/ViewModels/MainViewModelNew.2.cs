/*
 * Main-window view model for a list of game servers: it loads server rows from the database into
 * Servers, shows them filtered and sorted through SortedServers, and backs the add, import, edit,
 * remove, refresh, export, launch and load commands. Live data reaches the rows by three routes:
 * ping results, A2S results from the data mixer event, and the callbacks of a bulk refresh. Each
 * route marshals row edits onto the UI dispatcher, and the ping and A2S handlers also write
 * results back through ServerManagementService on the thread pool. A 500 ms countdown timer starts
 * a full refresh once the configured interval has passed, and a one-second timer ticks each row's
 * clock. InitializeAsync must be called after construction to load the rows and start the ping
 * tasks; Dispose detaches the events, cancels those tasks and stops both timers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelleZa.Dialogs;
using PelleZa.Models;
using PelleZa.DataContracts;
using PelleZa.Database;
using PelleZa.Mixers;
using PelleZa.Events;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;
using PelleZa.Services.Launcher;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PelleZa.ViewModels;

/// <summary>
/// Implements IDisposable because it subscribes to two service events and owns two dispatcher
/// timers, all of which Dispose releases. Implements INotifyPropertyChanged so WPF bindings follow
/// its state and the per-row collection.
/// </summary>
public class MainViewModelNew : INotifyPropertyChanged, IDisposable
{
    private readonly ServerManagementService _serverManagementService;
    private readonly IDialogService _dialogService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger<MainViewModelNew> _logger;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly PelleZa.Services.PingService _pingService;
    private readonly PelleZa.Services.IBackgroundTaskCoordinator _taskCoordinator;
    private readonly PelleZa.Services.IDatabaseInitializationService _dbInitService;
    private readonly PelleZa.Services.Launcher.ILauncherService _launcherService;
    private readonly IDataMixer _dataMixer;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Ticks once a second at Background priority and calls NotifyClockTick on every row, including
    /// rows hidden by the search filter. It is created and started in the constructor and stopped
    /// in Dispose.
    /// </summary>
    private readonly DispatcherTimer _serverClockTimer;
    
    /// <summary>
    /// IsLoading and IsRefreshing are combined into IsBusy. AddServerCommand is enabled only while
    /// both are false. IsRefreshing, or any row with IsRefreshing set, also pauses the countdown in
    /// UpdateServerRefreshCountdown.
    /// </summary>
    private bool _isLoading = false;
    private bool _isRefreshing = false;
    private string _statusMessage = "Ready";
    private string _searchText = string.Empty;
    /// <summary>
    /// Progress of a bulk refresh. RefreshCurrentIndex and RefreshTotal are set from the service's
    /// progress callback, and RefreshProgress is the text built from them. A total of 0 means no
    /// refresh is running, and the text is empty.
    /// </summary>
    private int _refreshCurrentIndex = 0;
    private int _refreshTotal = 0;
    private string _refreshProgress = string.Empty;
    /// <summary>
    /// Diagnostic figures written only by OnPingUpdated and OnServerDataUpdated under _updateLock.
    /// The averages are running means over the matching update counts.
    /// </summary>
    private DateTime _lastPingUpdate = DateTime.MinValue;
    private DateTime _lastA2SUpdate = DateTime.MinValue;
    private int _pingUpdateCount = 0;
    private int _a2sUpdateCount = 0;
    private int _pingErrorCount = 0;
    private int _a2sErrorCount = 0;
    private TimeSpan _averagePingUpdateTime = TimeSpan.Zero;
    private TimeSpan _averageA2SUpdateTime = TimeSpan.Zero;
    
    private double _serverRefreshProgress = 0.0;
    /// <summary>
    /// Baseline for the auto-refresh countdown, in UTC. It is reset when the countdown timer is
    /// created, at the start and end of every bulk or single refresh, and on every A2S update.
    /// Progress is measured from this moment.
    /// </summary>
    private DateTime _lastServerRefresh = DateTime.UtcNow;
    /// <summary>
    /// Seconds between automatic full refreshes. InitializeServerRefreshCountdownAsync replaces it
    /// from settings, but never with a value below 30.
    /// </summary>
    private int _serverRefreshIntervalSeconds = 30;
    /// <summary>
    /// Nullable because it is created later inside Dispatcher.Invoke by
    /// InitializeServerRefreshCountdownAsync. Dispose therefore stops it with a null-conditional
    /// call.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _serverRefreshCountdownTimer;
    private string _serverRefreshTooltip = "Next refresh: calculating...";

    /// <summary>
    /// Taken by both OnPingUpdated and OnServerDataUpdated, so that two handlers running on
    /// different threads do not interleave their reads of Servers or their updates to the counters
    /// and averages.
    /// </summary>
    private readonly object _updateLock = new object();
    
    private ServerDisplayDto? _selectedServer;
    /// <summary>
    /// Set in Dispose's finally block. A second Dispose call returns at once, even if the first one
    /// failed partway.
    /// </summary>
    private bool _disposed = false;

    /// <summary>
    /// Stores the injected services, builds every command, subscribes to the ping and data-mixer
    /// events, starts the clock timer, and starts the countdown setup on the thread pool. It loads
    /// no data; InitializeAsync does that.
    /// </summary>
    public MainViewModelNew(
        ServerManagementService serverManagementService,
        IDialogService dialogService,
        ILocalizationService localizationService,
        ILogger<MainViewModelNew> logger,
        System.IServiceProvider serviceProvider,
        PelleZa.Services.PingService pingService,
        PelleZa.Services.IBackgroundTaskCoordinator taskCoordinator,
        PelleZa.Services.IDatabaseInitializationService dbInitService,
        PelleZa.Services.Launcher.ILauncherService launcherService,
        IDataMixer dataMixer,
        IEventBus eventBus)
    {
        _logger = logger;
        _serverManagementService = serverManagementService;
        _dialogService = dialogService;
        _localizationService = localizationService;
        _serviceProvider = serviceProvider;
        _pingService = pingService;
        _taskCoordinator = taskCoordinator;
        _dbInitService = dbInitService;
        _launcherService = launcherService;
        _dataMixer = dataMixer;
        _eventBus = eventBus;

        // Created before the commands and timers are built, because their handlers read Servers.
        Servers = new ObservableCollection<ServerDisplayDto>();

        // Each async command wraps a method that catches its own exceptions, so a failure shows up
        // as a message rather than escaping the lambda. Commands built without a can-execute
        // delegate are always enabled.
        LoadServersCommand = new RelayCommand(async () => await LoadServersAsync());
        // The can-execute check reads IsLoading and IsRefreshing. The busy methods call
        // CommandManager.InvalidateRequerySuggested in their finally blocks, which asks WPF to
        // query command states again, so the button re-enables once work ends.
        AddServerCommand = new RelayCommand(AddServer, () => !IsLoading && !IsRefreshing);
        ImportServerCommand = new RelayCommand(async () => await ImportServerAsync());
        RefreshAllServersCommand = new RelayCommand(async () => await RefreshAllServersAsync());
        // The row commands are enabled only for a non-null parameter. The target methods still
        // check for null, because they can also be called directly.
        RemoveServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await RemoveServerAsync(server), (server) => server != null);
        RefreshServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await RefreshServerAsync(server), (server) => server != null);
        EditServerCommand = new RelayCommand<ServerDisplayDto>(EditServer, (server) => server != null);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
        CopyServerInfoCommand = new RelayCommand<ServerDisplayDto>(CopyServerInfo, (server) => server != null);
        LaunchServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await LaunchServerAsync(server), (server) => server != null);
        LoadServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await LoadServerAsync(server), (server) => server != null);
        ShowServerDetailsCommand = new RelayCommand<ServerDisplayDto>(ShowServerDetails, (server) => server != null);
        ExportServerToClipboardCommand = new RelayCommand<ServerDisplayDto>(ExportServerToClipboard, (server) => server != null);
        ExportServerToFileCommand = new RelayCommand<ServerDisplayDto>(async (server) => await ExportServerToFileAsync(server), (server) => server != null);
        ExportServerAsUrlCommand = new RelayCommand<ServerDisplayDto>(ExportServerAsUrl, (server) => server != null);

        // Both handlers marshal their row edits to the UI dispatcher themselves, so the services
        // may raise these events from any thread. Dispose detaches both handlers.
        _pingService.OnPingUpdated += OnPingUpdated;
        _dataMixer.ServerDataUpdated += OnServerDataUpdated;

        _serverClockTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Only notifies the rows. Each row decides what clock-based values to raise, such as a
        // reboot countdown.
        _serverClockTimer.Tick += (_, _) =>
        {
            foreach (var d in Servers)
                d.NotifyClockTick();
        };
        _serverClockTimer.Start();

        // Fire-and-forget on the thread pool: the method reads settings asynchronously and then
        // creates the countdown timer through Dispatcher.Invoke. Its own try/catch logs failures,
        // so the constructor never observes them.
        _ = Task.Run(async () => await InitializeServerRefreshCountdownAsync());
    }

    /// <summary>
    /// Master list of rows. It is cleared and refilled by LoadServersAsync, and rows are added or
    /// removed by the add and remove paths. Each of these changes goes through the UI dispatcher.
    /// SortedServers is computed from it.
    /// </summary>
    public ObservableCollection<ServerDisplayDto> Servers { get; }

    public ServerDisplayDto? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Only a real change of selection triggers work, because SetProperty returns false
            // when the same row is set again. The ping runs on the thread pool, and its result
            // comes back through OnPingUpdated, which updates the row and raises a change for
            // SelectedServer.
            if (SetProperty(ref _selectedServer, value))
            {
                if (value != null)
                {
                    _ = Task.Run(async () => await PingServerAsync(value));
                }
                UpdateDataMixerServerStatuses();
            }
        }
    }

    /// <summary>
    /// Recomputed on every read and never cached. Bindings read it again only when a
    /// PropertyChanged for SortedServers is raised, which happens on search edits, adds, removes,
    /// reloads and every ping or A2S update.
    /// </summary>
    public IEnumerable<ServerDisplayDto> SortedServers
    {
        get
        {
            var filtered = Servers.AsEnumerable();

            // An empty or whitespace-only search returns all rows. Otherwise only Name is
            // searched, with a case-insensitive substring match: "alpha" matches "Alpha PvE #2",
            // but an IP address typed as a search term matches nothing unless it appears in the
            // name.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                filtered = filtered.Where(s => s.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Sorted by Name with the default string comparer, ascending. Rows with equal names
            // keep their order from Servers.
            return filtered.OrderBy(s => s.Name);
        }
    }

    #region UI State Properties

    /// <summary>
    /// Also raises IsBusy, because IsBusy has no setter of its own and bindings would otherwise
    /// miss the change.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            if (SetProperty(ref _isRefreshing, value))
            {
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    /// <summary>
    /// True while a load, add, remove, edit, launch or any refresh is running.
    /// </summary>
    public bool IsBusy => IsLoading || IsRefreshing;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public int RefreshCurrentIndex
    {
        get => _refreshCurrentIndex;
        set => SetProperty(ref _refreshCurrentIndex, value);
    }

    public int RefreshTotal
    {
        get => _refreshTotal;
        set => SetProperty(ref _refreshTotal, value);
    }

    public string RefreshProgress
    {
        get => _refreshProgress;
        set => SetProperty(ref _refreshProgress, value);
    }

    public DateTime LastPingUpdate
    {
        get => _lastPingUpdate;
        set => SetProperty(ref _lastPingUpdate, value);
    }

    public DateTime LastA2SUpdate
    {
        get => _lastA2SUpdate;
        set => SetProperty(ref _lastA2SUpdate, value);
    }

    public int PingUpdateCount
    {
        get => _pingUpdateCount;
        set => SetProperty(ref _pingUpdateCount, value);
    }

    public int A2SUpdateCount
    {
        get => _a2sUpdateCount;
        set => SetProperty(ref _a2sUpdateCount, value);
    }

    public int PingErrorCount
    {
        get => _pingErrorCount;
        set => SetProperty(ref _pingErrorCount, value);
    }

    public int A2SErrorCount
    {
        get => _a2sErrorCount;
        set => SetProperty(ref _a2sErrorCount, value);
    }

    public TimeSpan AveragePingUpdateTime
    {
        get => _averagePingUpdateTime;
        set => SetProperty(ref _averagePingUpdateTime, value);
    }

    public TimeSpan AverageA2SUpdateTime
    {
        get => _averageA2SUpdateTime;
        set => SetProperty(ref _averageA2SUpdateTime, value);
    }

    /// <summary>
    /// Builds the progress text from the two counters. For example, index 3 and total 10 give
    /// "Refreshing server 3 of 10...", while a total of 0 clears the text. OnServerDataUpdated
    /// checks this text to decide whether it may overwrite StatusMessage.
    /// </summary>
    private void UpdateRefreshProgress()
    {
        if (RefreshTotal > 0)
        {
            RefreshProgress = $"Refreshing server {RefreshCurrentIndex} of {RefreshTotal}...";
        }
        else
        {
            RefreshProgress = string.Empty;
        }
    }


    /// <summary>
    /// Search filter bound to the UI. ClearSearchCommand sets it back to an empty string.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // SortedServers has no backing field, so this explicit notification is what makes
                // the filtered list refresh as the user types.
                OnPropertyChanged(nameof(SortedServers));
            }
        }
    }
    #endregion

    #region Commands
    public System.Windows.Input.ICommand LoadServersCommand { get; }
    public System.Windows.Input.ICommand AddServerCommand { get; }
    public System.Windows.Input.ICommand ImportServerCommand { get; }
    public System.Windows.Input.ICommand RefreshAllServersCommand { get; }
    public System.Windows.Input.ICommand RemoveServerCommand { get; }
    public System.Windows.Input.ICommand RefreshServerCommand { get; }
    public System.Windows.Input.ICommand EditServerCommand { get; }
    public System.Windows.Input.ICommand ClearSearchCommand { get; }
    public System.Windows.Input.ICommand CopyServerInfoCommand { get; }
    public System.Windows.Input.ICommand LaunchServerCommand { get; }
    public System.Windows.Input.ICommand LoadServerCommand { get; }
    public System.Windows.Input.ICommand ShowServerDetailsCommand { get; }
    public System.Windows.Input.ICommand ExportServerToClipboardCommand { get; }
    public System.Windows.Input.ICommand ExportServerToFileCommand { get; }
    public System.Windows.Input.ICommand ExportServerAsUrlCommand { get; }
    #endregion

    /// <summary>
    /// Start-up sequence, called after construction. It loads the rows, schedules a delayed full
    /// A2S refresh, then registers the periodic and one-shot ping tasks with the coordinator. Any
    /// failure is logged and rethrown to the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        var initStartTime = DateTime.UtcNow;
        
        try
        {
            // Only writes a log line; the load below does not wait on this flag.
            if (!_dbInitService.IsInitialized)
            {
                _logger.LogInformation("Waiting for database initialization...");
            }
            
            // Must run first: the ping tasks registered below build their list of addresses from
            // Servers when they run, so the rows need to exist. It also clears IsLoading and
            // re-queries the command states when it finishes.
            await LoadServersAsync();
            
            // Only writes log lines and returns a completed task. Automatic refreshes are started
            // by UpdateServerRefreshCountdown.
            await StartDataMixerPeriodicRefreshAsync();
            
            // Not awaited, so InitializeAsync continues at once. The 2000 ms delay puts the first
            // full refresh after the load and ping registration. Errors are logged inside the
            // task, because nothing observes it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000);
                    _logger.LogInformation("Triggering A2S refresh on startup to update server data");
                    await RefreshAllServersAsync();
                    _logger.LogInformation("Startup A2S refresh completed");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during startup A2S refresh");
                }
            });

            // The coordinator supplies the cancellation token. StartPeriodicPingAsync loops until
            // that token is cancelled, which Dispose triggers through CancelAllTasks.
            await _taskCoordinator.StartTaskAsync("PeriodicPing", async (ct) => await StartPeriodicPingAsync(ct));
            
            // A single round of pings over the current rows, so ping values appear before the
            // first periodic round completes.
            await _taskCoordinator.StartTaskAsync("ImmediatePing", async (ct) => await PingAllServersImmediatelyAsync(ct));
            
            var initDuration = (DateTime.UtcNow - initStartTime).TotalMilliseconds;
            _logger.LogInformation("ViewModel InitializeAsync finished.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during ViewModel InitializeAsync.");
            // Rethrows after logging, so the caller can treat start-up as failed.
            throw;
        }
    }

    /// <summary>
    /// Import flow: read JSON from a dialog, check that it is a server export, parse it, and check
    /// for a duplicate. A duplicate can be launched instead of imported. A new server is previewed
    /// in ServerDetailsDialog and imported only if the user confirms. All errors end in a message
    /// box.
    /// </summary>
    private async Task ImportServerAsync()
    {
        try
        {
            var dialog = new BaseImportDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // ShowDialog returns a nullable bool, and anything other than true (cancel or close)
            // ends the import silently.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var jsonContent = dialog.JsonContent;
            // An empty or whitespace-only paste is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                _dialogService.ShowMessage("Message_NoJsonContent", "Message_ImportError");
                return;
            }

            // GetService returns null when the type is not registered, so a missing service
            // becomes a message rather than an exception. The null-conditional also covers a null
            // provider.
            var importService = _serviceProvider?.GetService<ServerImportExportService>();
            
            if (importService == null)
            {
                _dialogService.ShowMessage("Import service not available.", "Error");
                return;
            }

            // Parses the export wrapper into a type tag, a format version and the payload element.
            // Only the tag "Server" continues. Any other tag, for example "Group", is put into the
            // localized "unsupported" message.
            var (dataType, version, dataElement) = importService.ParseExportFile(jsonContent);

            if (dataType != "Server")
            {
                _dialogService.ShowError(string.Format(_localizationService.GetString("Message_UnsupportedExportType"), dataType), "Message_ImportError");
                return;
            }

            var serverImporter = _serviceProvider?.GetService<ServerImporter>();
            if (serverImporter == null)
            {
                _dialogService.ShowMessage("Message_ServerImporterUnavailable", "Common_Message_Error_Title");
                return;
            }

            // The version read from the file is passed on so the importer can read the payload in
            // that format.
            var importResult = await serverImporter.ParseImportDataAsync(dataElement, version);

            var importContext = new ImportContext { AdditionalData = importResult.AdditionalData };
            // The context carries the importer's additional data, so the duplicate check can use
            // fields beyond the profile itself.
            var duplicateCheck = await serverImporter.CheckForDuplicatesAsync(importResult.Profile, importContext);

            // Both conditions must hold. A result flagged as duplicate but without an existing
            // profile falls through to the import path below.
            if (duplicateCheck.IsDuplicate && duplicateCheck.ExistingProfile != null)
            {
                var existingServer = duplicateCheck.ExistingProfile;
                var duplicateDialog = new ServerDuplicateDialog
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // Nothing is imported on this path. The user can only launch the existing server,
                // and declining ends the method.
                if (duplicateDialog.ShowDialog() == true && duplicateDialog.ShouldLaunch)
                {
                    // Looks the existing server up by Id among the loaded rows. If it is not
                    // loaded, the list is reloaded and searched once more. If it is still missing,
                    // nothing is launched and no message is shown.
                    var serverDisplayDto = Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                    if (serverDisplayDto != null)
                    {
                        await LaunchServerAsync(serverDisplayDto);
                    }
                    else
                    {
                        await LoadServersAsync();
                        var reloadedServer = Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                        if (reloadedServer != null)
                        {
                            await LaunchServerAsync(reloadedServer);
                        }
                    }
                }
            }
            else
            {
                // The additional data must be the server-specific type. A different type gives
                // null here, and the import stops with an error message.
                var serverImportData = importResult.AdditionalData as ServerImportAdditionalData;
                if (serverImportData == null)
                {
                    _dialogService.ShowMessage("Message_InvalidServerImportData", "Common_Message_Error_Title");
                    return;
                }

                var ipAddress = serverImportData.IpAddress;
                var gamePort = serverImportData.GamePort;
                var queryPort = serverImportData.QueryPort;
                var dayZVersionType = serverImportData.DayZVersionType;
                // These optional services are resolved with GetService and may be null. They are
                // passed to the dialog as they are.
                var dataMixer = _serviceProvider?.GetService<IDataMixer>();
                var steamWorkshopApiService = _serviceProvider?.GetService<SteamWorkshopApiService>();
                var serverModIntegration = _serviceProvider?.GetService<ServerModIntegrationService>();
                var dialogLogger = _serviceProvider?.GetService<ILogger<ServerDetailsDialog>>();

                // Previews the endpoint from the import data before anything is written. The
                // import below runs only if this dialog returns true.
                var details = new ServerDetailsDialog(
                    ipAddress,
                    gamePort,
                    queryPort,
                    dayZVersionType,
                    true,
                    logger: dialogLogger,
                    dataMixer: dataMixer,
                    steamWorkshopApiService: steamWorkshopApiService,
                    serverModIntegrationService: serverModIntegration)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                if (details.ShowDialog() == true)
                {
                    try
                    {
                        // UpdateIfExists is false, so this import does not overwrite an existing
                        // record. Duplicates were already handled above.
                        var options = new ImportOptions { UpdateIfExists = false };
                        await serverImporter.ImportAsync(importResult, options);
                        // Reloads the list so the new server appears with its database Id and all
                        // mapped fields, instead of building a row by hand.
                        await LoadServersAsync();
                        _dialogService.ShowMessage("Server imported successfully.", "Import Complete");

                    }
                    catch (Exception ex)
                    {
                        // This inner catch reports a failed write with the localized
                        // import-failure text. Earlier errors reach the outer catch and get the
                        // generic message.
                        _logger.LogError(ex, "Failed to import server");
                        _dialogService.ShowError(string.Format(_localizationService.GetString("Message_FailedToImportServer"), ex.Message), "Message_ImportError");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing server");
            _dialogService.ShowMessage($"Error importing server: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Command handler for adding a server. It checks the Steam status, opens AddServerDialog with
    /// its services, and passes the dialog's choices to AddNewServerAsync. Errors while resolving
    /// services or opening the dialog are logged and shown.
    /// </summary>
    private void AddServer()
    {
        try
        {
            _logger.LogInformation("AddServer command executed.");

            var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
            // When Steam is not online, the user is warned with OK and Cancel. Cancel aborts the
            // add. OK continues, but the profile override is turned off in the dialog further
            // down.
            if (steamStatusService.Status != SteamStatus.Online)
            {
                var result = DialogHelper.ShowWarning(
                    "Dialog_SteamRequired_Message",
                    "Dialog_SteamRequired_Title",
                    System.Windows.MessageBoxButton.OKCancel
                );

                if (result == System.Windows.MessageBoxResult.Cancel)
                {
                    _logger.LogInformation("Add Server cancelled - user will connect to Steam first");
                    return;
                }

                _logger.LogInformation("User chose to continue without Steam - profile overrides will be disabled");
            }

            // GetRequiredService throws if a type is not registered. The exception lands in the
            // catch below and is shown as an error opening the dialog.
            var validationService = _serviceProvider.GetRequiredService<ValidationService>();
            var securityService = _serviceProvider.GetRequiredService<SecurityService>();
            var logger = _serviceProvider.GetRequiredService<ILogger<AddServerDialog>>();
            var serverProfileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
            var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
            var serverDiscoveryService = _serviceProvider.GetRequiredService<ServerDiscoveryService>();
            var dataMixer = _serviceProvider.GetRequiredService<IDataMixer>();

            var dialog = new AddServerDialog(validationService, securityService, _serviceProvider, logger, serverProfileOverrideService, serverGroupService, serverDiscoveryService, dataMixer)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // Profile overrides are disabled before the dialog is shown, so the user cannot save
            // one without a Steam ID.
            if (steamStatusService.Status != SteamStatus.Online)
            {
                dialog.EnableProfileOverride = false;
            }

            if (dialog.ShowDialog() == true)
            {
                // Uses the version of a server found through discovery in the dialog. It falls
                // back to Retail when no server was discovered.
                var dayZVersionType = dialog.DiscoveredServer?.Version ?? DayZVersionType.Retail;
                
                // Not awaited: AddServer returns as soon as the dialog closes. AddNewServerAsync
                // catches and reports its own errors, and it manages IsLoading itself.
                AddNewServerAsync(
                    dialog.IpAddress,
                    dialog.GamePort,
                    dialog.QueryPort,
                    dayZVersionType,
                    dialog.ServerName,
                    dialog.AllowNameOverride,
                    dialog.SelectedServerGroupOption,
                    dialog.EnableProfileOverride,
                    dialog.SelectedPlayerNameOption,
                    dialog.SelectedDayZProfileOption,
                    dialog.ProfileTarget,
                    enableModFixBehaviorOverride: dialog.EnableModFixBehaviorOverride,
                    fixModsBehaviorOption: dialog.SelectedFixModsBehaviorOption,
                    autoLaunchAfterFix: dialog.AutoLaunchAfterFix,
                    modFixBehaviorTargetOption: dialog.SelectedModFixBehaviorTargetOption);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AddServer command: {Message}", ex.Message);

            // Resolves the dialog service again. If it is not registered, the error is only
            // logged.
            var dialogService = _serviceProvider.GetService<IDialogService>();
            dialogService?.ShowError(string.Format(_localizationService.GetString("Message_ErrorOpeningAddServerDialog"), ex.Message), "Common_Message_Error_Title");
        }
    }

    /// <summary>
    /// Creates the server record, then applies optional settings in order: server group, the new
    /// row in Servers, profile override, and mod-fix behavior override. A null result from the
    /// service is treated as a failure to add. IsLoading is cleared in the finally block on every
    /// exit, including the early return in the mod-fix branch.
    /// </summary>
    public async Task AddNewServerAsync(string ipAddress, int gamePort, int queryPort, DayZVersionType dayZVersionType, string serverName = "", 
        bool allowNameOverride = true, string? selectedServerGroupOption = null, bool enableProfileOverride = false, 
        string? playerNameOption = null, string? dayZProfileOption = null, ProfileTarget profileTarget = ProfileTarget.All,
        bool enableModFixBehaviorOverride = false, string? fixModsBehaviorOption = null, bool autoLaunchAfterFix = false,
        string? modFixBehaviorTargetOption = null)
    {
        IsLoading = true;
        StatusMessage = $"Adding server {ipAddress}:{gamePort}...";
        try
        {
            // Returns the saved entity, or null when the service refuses the add. The user sees
            // that case as "may already exist".
            var newServer = await _serverManagementService.AddServerAsync(ipAddress, gamePort, queryPort, serverName, allowNameOverride, dayZVersionType);

            if (newServer != null)
            {
                // A null, empty or "Default" option leaves the group the service assigned. A name
                // that matches no group is skipped without a message.
                if (!string.IsNullOrEmpty(selectedServerGroupOption) && selectedServerGroupOption != "Default")
                {
                    var groupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                    var group = await groupService.GetGroupByNameAsync(selectedServerGroupOption);
                    if (group != null)
                    {
                        // Updates the in-memory entity as well as the database, so the new row and
                        // the group check in the mod-fix branch both see the new group.
                        newServer.GroupId = group.Id;
                        await _serverManagementService.UpdateServerGroupAsync(newServer.Id, group.Id);
                        
                        // Without a server-specific override, the group's profile overrides are
                        // only checked and logged. Nothing is copied to the server.
                        if (!enableProfileOverride)
                        {
                            await InheritGroupProfileOverridesAsync(newServer.Id, group.Id);
                        }
                    }
                }

                // Invoke blocks until the row is added on the UI thread, so the notification below
                // reflects the new row. The new row always starts with IsFavorite set to false.
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    Servers.Add(new ServerDisplayDto {
                        Id = newServer.Id,
                        Name = newServer.Name,
                        IpAddress = newServer.IpAddress,
                        GamePort = newServer.GamePort,
                        QueryPort = newServer.QueryPort,
                        PlayerCount = newServer.PlayerCount,
                        MaxPlayers = newServer.MaxPlayers,
                        PingMs = newServer.PingMs,
                        MapName = newServer.MapName,
                        IsOnline = newServer.IsOnline,
                        IsFavorite = false,
                        LastSeen = newServer.LastQueriedAt,
                        LastPlayedAt = newServer.LastPlayed,
                        RebootIntervalMinutes = newServer.RebootIntervalMinutes,
                        RebootBaseTimeLocal = newServer.RebootBaseTimeLocal,
                        WebsiteUrl = newServer.WebsiteUrl ?? string.Empty,
                        DiscordInvite = newServer.DiscordInvite ?? string.Empty,
                        AboutText = newServer.AboutText ?? string.Empty,
                        ShowRebootAsCountdown = newServer.ShowRebootAsCountdown,
                        ServerVersion = newServer.ServerVersion,
                        Environment = newServer.Environment,
                        Visibility = newServer.Visibility,
                        Keywords = newServer.Keywords,
                        Password = newServer.Password,
                        DayZVersionType = newServer.DayZVersionType,
                        ServerTime = newServer.ServerTime,
                        TimeAcceleration = newServer.TimeAcceleration,
                        NightTimeAcceleration = newServer.NightTimeAcceleration,
                        GroupId = newServer.GroupId
                    });
                });
                OnPropertyChanged(nameof(SortedServers));
                _logger.LogDebug("Server {ServerName} added successfully.", newServer.Name);

                _logger.LogInformation("Server added: {ServerName} ({IpAddress}:{GamePort})", newServer.Name, newServer.IpAddress, newServer.GamePort);

                // Runs after the row exists. SaveProfileOverrideAsync logs its own failures and
                // never throws, so a failure here does not undo the add.
                if (enableProfileOverride)
                {
                    await SaveProfileOverrideAsync(newServer.Id, playerNameOption, dayZProfileOption, profileTarget);
                }

                if (enableModFixBehaviorOverride)
                {
                    // Maps the dialog's display text to the enum. Any other text, including null,
                    // maps to null. For example, "Auto Update" becomes FixModsBehavior.AutoUpdate,
                    // while "Ask Me" becomes null.
                    FixModsBehavior? fixModsBehaviorValue = fixModsBehaviorOption switch
                    {
                        "Manual" => FixModsBehavior.Manual,
                        "Auto Update" => FixModsBehavior.AutoUpdate,
                        "Auto Skip" => FixModsBehavior.AutoSkip,
                        _ => null
                    };

                    // A short-lived context from the factory, disposed when the method ends. It is
                    // separate from the context ServerManagementService uses, so entities are read
                    // again here by Id.
                    using var modFixDbContext = await _serviceProvider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<PelleZa.Data.WelvarenDbContext>>().CreateDbContextAsync();

                    // "This Server" stores the behavior on the server's own row and leaves every
                    // group untouched.
                    if (modFixBehaviorTargetOption == "This Server")
                    {
                        var serverToUpdate = await modFixDbContext.Servers.FirstOrDefaultAsync(s => s.Id == newServer.Id);
                        if (serverToUpdate != null)
                        {
                            serverToUpdate.FixModsBehaviorOverride = fixModsBehaviorValue;
                            serverToUpdate.AutoLaunchAfterFix = autoLaunchAfterFix;
                            await modFixDbContext.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        // Any other target text is taken as a group name.
                        var settingKey = modFixBehaviorTargetOption;
                        if (string.IsNullOrWhiteSpace(settingKey))
                        {
                            _logger.LogWarning("Mod fix behavior target option was empty; skipping group override save.");
                            // Returns from the whole method, not just this branch. The server and
                            // its row are already saved, and the finally block still clears
                            // IsLoading.
                            return;
                        }
                        var group = await _serviceProvider.GetRequiredService<ServerGroupService>().GetGroupByNameAsync(settingKey);
                        if (group != null)
                        {
                            var groupToUpdate = await modFixDbContext.ServerGroups.FirstOrDefaultAsync(g => g.Id == group.Id);
                            if (groupToUpdate != null)
                            {
                                groupToUpdate.FixModsBehaviorOverride = fixModsBehaviorValue;
                                groupToUpdate.AutoLaunchAfterFix = autoLaunchAfterFix;
                                await modFixDbContext.SaveChangesAsync();
                            }
                        }

                        // The server's own override is cleared, so the behavior stored on the
                        // target group applies to it.
                        var server = await modFixDbContext.Servers.FirstOrDefaultAsync(s => s.Id == newServer.Id);
                        if (server != null)
                        {
                            server.FixModsBehaviorOverride = null;
                            server.AutoLaunchAfterFix = false;
                            await modFixDbContext.SaveChangesAsync();
                        }

                        // Example: the server sits in group 3 and the target names group 5. Group
                        // 5 gets the value, the server's override is cleared, and group 3's
                        // override is cleared too. If the target name resolves to group 3, nothing
                        // more is cleared. If the name matches no group, group?.Id is null, so
                        // group 3 is still cleared. Group 1 is never cleared here.
                        if (newServer.GroupId > 1 && newServer.GroupId != group?.Id)
                        {
                            var serverGroup = await modFixDbContext.ServerGroups.FirstOrDefaultAsync(g => g.Id == newServer.GroupId);
                            if (serverGroup != null)
                            {
                                serverGroup.FixModsBehaviorOverride = null;
                                serverGroup.AutoLaunchAfterFix = false;
                                await modFixDbContext.SaveChangesAsync();
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached only when AddServerAsync returned null.
                StatusMessage = "Failed to add server. It may already exist.";
                _dialogService.ShowMessage("Message_FailedToAddServer", "Common_Message_Error_Title");
                _logger.LogWarning("Failed to add server {IpAddress}:{GamePort}. It may already exist.", ipAddress, gamePort);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding new server {IpAddress}:{GamePort}.", ipAddress, gamePort);
            StatusMessage = $"Error adding server: {ex.Message}";
            _dialogService.ShowMessage($"Error adding server: {ex.Message}", "Error");
        }
        finally
        {
            // Runs on every exit path, including the early return above, so IsLoading never stays
            // set.
            IsLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Reads every server from the database, rebuilds Servers on the UI thread, then starts a
    /// background task that fills in website, Discord and about text from stored discovery data.
    /// IsLoading is set for the whole call and cleared in the outer finally.
    /// </summary>
    public async Task LoadServersAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading servers from database...";

        try
        {
            try
            {
                // The database read happens before Invoke, so the UI thread is blocked only while
                // the rows are rebuilt.
                List<PelleZa.Data.Entities.Server> serversFromDb = await _serverManagementService.GetAllServersAsync();

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The rows are replaced with new objects. Per-row live values such as PingMs
                    // and IsRefreshing start again from the database values or their defaults.
                    Servers.Clear();
                    foreach (var server in serversFromDb)
                    {
                        // Records with the loopback address and game port 0 are not shown. They
                        // stay in the database and are only skipped when the list is built.
                        if (server.IpAddress == "127.0.0.1" && server.GamePort == 0)
                        {
                            _logger.LogDebug("Filtered out local launch server: ID={ServerId}, Name={Name}", server.Id, server.Name);
                            continue;
                        }

                        // Maps the entity to a row, turning null link and about fields into empty
                        // strings. The mod list is converted too, with each WorkshopId cast to
                        // ulong.
                        var displayDto = new ServerDisplayDto
                        {
                            Id = server.Id,
                            Name = server.Name,
                            IpAddress = server.IpAddress,
                            GamePort = server.GamePort,
                            QueryPort = server.QueryPort,
                            PlayerCount = server.PlayerCount,
                            MaxPlayers = server.MaxPlayers,
                            PingMs = server.PingMs,
                            QueryLatencyMs = server.QueryLatencyMs,
                            MapName = server.MapName,
                            IsOnline = server.IsOnline,
                            IsFavorite = false,
                            LastSeen = server.LastQueriedAt,
                            LastPlayedAt = server.LastPlayed,
                            RebootIntervalMinutes = server.RebootIntervalMinutes,
                            RebootBaseTimeLocal = server.RebootBaseTimeLocal,
                            ShowRebootAsCountdown = server.ShowRebootAsCountdown,
                            WebsiteUrl = server.WebsiteUrl ?? string.Empty,
                            DiscordInvite = server.DiscordInvite ?? string.Empty,
                            AboutText = server.AboutText ?? string.Empty,
                            ServerVersion = server.ServerVersion,
                            Environment = server.Environment,
                            Visibility = server.Visibility,
                            Keywords = server.Keywords,
                            Password = server.Password,
                            DayZVersionType = server.DayZVersionType,
                            ServerTime = server.ServerTime,
                            TimeAcceleration = server.TimeAcceleration,
                            NightTimeAcceleration = server.NightTimeAcceleration,
                            GroupId = server.GroupId,
                            Mods = server.ServerMods.Select(sm => new PelleZa.Models.ServerMod
                            {
                                WorkshopId = (ulong)sm.WorkshopId,
                                Name = sm.Name,
                                ModHash = sm.ModHash
                            }).ToList()
                        };
                        Servers.Add(displayDto);
                    }
                    OnPropertyChanged(nameof(SortedServers));
                    
                });

                // Not awaited. The method sets its status and returns while the enrichment
                // continues. Any failure inside is only logged as a warning, and the rows built
                // above remain as loaded.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var websiteDiscoveryService = _serviceProvider?.GetService<WebsiteServerDiscoveryService>();
                        if (websiteDiscoveryService != null)
                        {
                            var discoveredServers = await websiteDiscoveryService.GetDiscoveredServersFromDatabaseAsync();
                            
                            if (discoveredServers != null && discoveredServers.Count > 0)
                            {
                                // The discovered data is saved to the database first, then copied
                                // onto the rows on the UI thread.
                                await _serverManagementService.SyncEnrichmentFromDiscoverAsync(discoveredServers);

                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var enrichedCount = 0;
                                    foreach (var server in Servers)
                                    {
                                        // Matches a discovered entry by IP address and game port;
                                        // the query port is not compared. For each row, the first
                                        // matching entry wins.
                                        var discoveredServer = discoveredServers.FirstOrDefault(ds => 
                                            ds.ServerIp == server.IpAddress && ds.ServerPort == server.GamePort);
                                        
                                        if (discoveredServer != null)
                                        {
                                            var hadWebsite = !string.IsNullOrWhiteSpace(server.WebsiteUrl);
                                            var hadDiscord = !string.IsNullOrWhiteSpace(server.DiscordInvite);
                                            
                                            // The row takes the discovered values even when they
                                            // are empty. A discovered entry without a website
                                            // clears a website the row had before.
                                            server.WebsiteUrl = discoveredServer.WebsiteUrl ?? string.Empty;
                                            server.DiscordInvite = discoveredServer.DiscordInvite ?? string.Empty;
                                            server.AboutText = discoveredServer.AboutText ?? string.Empty;
                                            
                                            var hasWebsite = !string.IsNullOrWhiteSpace(server.WebsiteUrl);
                                            var hasDiscord = !string.IsNullOrWhiteSpace(server.DiscordInvite);
                                            
                                            // Counts rows that have at least one link after the
                                            // copy, whether or not the link is new.
                                            if (hasWebsite || hasDiscord)
                                            {
                                                enrichedCount++;
                                            }
                                            
                                            // Logs only rows that gained a link they did not have
                                            // before.
                                            if ((!hadWebsite && hasWebsite) || (!hadDiscord && hasDiscord))
                                            {
                                                _logger.LogDebug("Enriched server {ServerName} ({Ip}:{Port}) - Website: {HasWebsite}, Discord: {HasDiscord}", 
                                                    server.Name, server.IpAddress, server.GamePort, hasWebsite, hasDiscord);
                                            }
                                        }
                                    }
                                    
                                    if (enrichedCount > 0)
                                    {
                                        _logger.LogInformation("Enriched {EnrichedCount} servers with Discover data (Website/Discord links)", enrichedCount);
                                    }
                                });
                            }
                            else
                            {
                                _logger.LogDebug("No discovered servers in database to enrich from. User may need to visit Discover tab first.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to populate Discover data for servers");
                    }
                });

                // Invoke above ran synchronously, so Count reflects the rebuilt list. This return
                // still passes through the finally block.
                if (Servers.Count == 0)
                {
                    StatusMessage = "No servers found. Add some servers to get started.";
                    return;
                }

                StatusMessage = $"Loaded {Servers.Count} servers.";
                _logger.LogDebug("LoadServersAsync finished. Loaded {ServerCount} servers.", Servers.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading servers from database.");
                StatusMessage = $"Error loading servers: {ex.Message}";
                _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorLoadingServers"), ex.Message), "Common_Message_Error_Title");
            }
        }
        finally
        {
            IsLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Asks for confirmation, with the server name inserted into the localized text, then deletes
    /// through the service. Declining does nothing and does not touch IsLoading.
    /// </summary>
    private async Task RemoveServerAsync(ServerDisplayDto? server)
    {
        if (server == null) return;

        string confirmFormat = _localizationService.GetString("Message_ConfirmDeleteServer");
        string title = _localizationService.GetString("Message_ConfirmDelete");

        if (_dialogService.ShowConfirmation(string.Format(confirmFormat, server.Name), title))
        {
            IsLoading = true;
            StatusMessage = $"Removing server {server.Name}...";
            try
            {
                var success = await _serverManagementService.RemoveServerAsync(server.Id);
                if (success)
                {
                    // The row is removed only after the service reports success. Remove matches
                    // the given row object, which must be one held in Servers.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => Servers.Remove(server));
                    OnPropertyChanged(nameof(SortedServers));
                    StatusMessage = "Server removed.";
                    _logger.LogInformation("Server {ServerName} removed successfully.", server.Name);
                }
                else
                {
                    _dialogService.ShowMessage("Message_FailedToRemoveServer", "Common_Message_Error_Title");
                    _logger.LogWarning("Failed to remove server {ServerId}.", server.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing server {ServerName}.", server.Name);
                _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorRemovingServer"), ex.Message), "Common_Message_Error_Title");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Fraction of the countdown interval that has elapsed, from 0.0 to 1.0, written by
    /// UpdateServerRefreshCountdown. Each change also rebuilds the tooltip, so the tooltip text
    /// updates at the timer's rate.
    /// </summary>
    public double ServerRefreshProgress
    {
        get => _serverRefreshProgress;
        set
        {
            if (SetProperty(ref _serverRefreshProgress, value))
            {
                OnPropertyChanged(nameof(ServerRefreshProgress));
                UpdateServerRefreshTooltip();
            }
        }
    }

    public string ServerRefreshTooltip
    {
        get => _serverRefreshTooltip;
        set => SetProperty(ref _serverRefreshTooltip, value);
    }

    /// <summary>
    /// Builds the hover text for the countdown. "Refresh in progress..." is shown while any refresh
    /// runs; otherwise the text gives the time left until the next automatic refresh.
    /// </summary>
    private void UpdateServerRefreshTooltip()
    {
        if (IsRefreshing || Servers.Any(s => s.IsRefreshing))
        {
            ServerRefreshTooltip = "Refresh in progress...";
            return;
        }

        // Example with a 30-second interval: 12.4 s elapsed leaves 17.6 s, shown as "Next refresh
        // in 18 seconds" because F0 rounds. With a 300-second interval and 100 s elapsed, 200 s
        // are left, shown as "Next refresh in 3m 20s".
        var timeSinceLastRefresh = (DateTime.UtcNow - _lastServerRefresh).TotalSeconds;
        var remainingSeconds = Math.Max(0, _serverRefreshIntervalSeconds - timeSinceLastRefresh);
        
        // Max clamps the value at 0, so this branch covers the moment the interval has run out and
        // the refresh is about to start.
        if (remainingSeconds <= 0)
        {
            ServerRefreshTooltip = "Refreshing now...";
        }
        else if (remainingSeconds < 60)
        {
            ServerRefreshTooltip = $"Next refresh in {remainingSeconds:F0} seconds";
        }
        else
        {
            var minutes = (int)(remainingSeconds / 60);
            var seconds = (int)(remainingSeconds % 60);
            ServerRefreshTooltip = $"Next refresh in {minutes}m {seconds}s";
        }
    }

    /// <summary>
    /// Reads the refresh interval from settings, then creates and starts the 500 ms countdown timer
    /// on the UI thread. Errors are logged, and in that case no countdown timer exists.
    /// </summary>
    private async Task InitializeServerRefreshCountdownAsync()
    {
        try
        {
            var settingsService = _serviceProvider?.GetService<PelleZa.Services.SettingsService>();
            if (settingsService != null)
            {
                // The newer key is tried first, with an empty default. If it is empty, the older
                // key is read, with the default "30".
                var intervalSetting = await settingsService.GetSettingAsync("UpdateTimers.ServerRefreshIntervalSeconds", "");
                if (string.IsNullOrEmpty(intervalSetting))
                {
                    intervalSetting = await settingsService.GetSettingAsync("RefreshIntervalSeconds", "30");
                }
                // Non-numeric text and values below 30 fall back to 30. For example, "45" gives
                // 45, while "10" or "abc" give 30. Without a settings service, the field keeps its
                // initial 30.
                if (int.TryParse(intervalSetting, out var interval) && interval >= 30)
                {
                    _serverRefreshIntervalSeconds = interval;
                }
                else
                {
                    _serverRefreshIntervalSeconds = 30;
                }
            }

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it. It is
            // created inside Invoke so it ticks on the UI thread, not on the thread-pool thread
            // running this method.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _serverRefreshCountdownTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                _serverRefreshCountdownTimer.Tick += (s, e) => UpdateServerRefreshCountdown();
                _serverRefreshCountdownTimer.Start();
                
                // Starts the countdown from now, so the first automatic refresh comes one full
                // interval after the timer starts.
                _lastServerRefresh = DateTime.UtcNow;
                UpdateServerRefreshTooltip();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing server refresh countdown timer");
        }
    }

    /// <summary>
    /// Timer tick, every 500 ms. It updates the progress fraction and starts a full refresh once
    /// the interval has elapsed. It only refreshes the tooltip while any refresh is running.
    /// </summary>
    private void UpdateServerRefreshCountdown()
    {
        if (IsRefreshing || Servers.Any(s => s.IsRefreshing))
        {
            UpdateServerRefreshTooltip();
            return;
        }

        var now = DateTime.UtcNow;
        var timeSinceRefresh = (now - _lastServerRefresh).TotalSeconds;
        // Example: 15 s after the baseline with a 30 s interval gives 0.5. Min caps the value at
        // 1.0, even when the tick comes late.
        var progress = Math.Min(1.0, timeSinceRefresh / _serverRefreshIntervalSeconds);
        ServerRefreshProgress = progress;

        if (progress >= 1.0)
        {
            // Not awaited. The refresh sets IsRefreshing and resets the baseline before its first
            // await, so the next tick sees a refresh in progress and does not start a second one.
            _ = RefreshAllServersAsync();
        }
    }

    /// <summary>
    /// Full refresh of all rows. The rows are marked as refreshing, their ids are passed to the
    /// service with a progress callback and a per-server callback, and afterwards the flags,
    /// counters and countdown baseline are reset. On failure, every flag is cleared and an error
    /// dialog is shown.
    /// </summary>
    private async Task RefreshAllServersAsync()
    {
        // These resets run synchronously before the first await. They are what lock out the
        // countdown timer and the Add command while the refresh is running.
        IsRefreshing = true;
        RefreshCurrentIndex = 0;
        RefreshTotal = 0;
        RefreshProgress = string.Empty;
        StatusMessage = "Starting server refresh...";
        _lastServerRefresh = DateTime.UtcNow;
        ServerRefreshProgress = 0.0;
        
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var server in Servers)
            {
                server.IsRefreshing = true;
            }
        });

        try
        {
            // The id list is taken when the refresh starts. Rows added during the refresh are not
            // refreshed in this round.
            var serverIds = Servers.Select(s => s.Id).ToList();
            var serverCount = serverIds.Count;
            
            RefreshTotal = serverCount;
            StatusMessage = $"Found {serverCount} servers to refresh. Starting refresh...";

            // The service calls this with the current position and total, which are marshalled to
            // the UI thread. The progress text then also becomes the status message.
            Action<int, int> progressCallback = (current, total) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    RefreshCurrentIndex = current;
                    RefreshTotal = total;
                    UpdateRefreshProgress();
                    StatusMessage = RefreshProgress;
                });
            };

            // Applies one server's query result to its row. An id that no longer has a row is
            // ignored. The row's IsRefreshing flag is cleared first, so its spinner stops as soon
            // as its own data arrives.
            Action<int, PelleZa.DataContracts.ServerData> serverUpdatedCallback = (serverId, serverData) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var serverToUpdate = Servers.FirstOrDefault(s => s.Id == serverId);
                    if (serverToUpdate != null)
                    {
                        serverToUpdate.IsRefreshing = false;
                        
                        // An empty name in the result keeps the name the row already has.
                        if (!string.IsNullOrEmpty(serverData.ServerName))
                        {
                            serverToUpdate.Name = serverData.ServerName;
                        }
                        serverToUpdate.MapName = serverData.Map;
                        serverToUpdate.PlayerCount = serverData.Players;
                        serverToUpdate.MaxPlayers = serverData.MaxPlayers;
                        serverToUpdate.ServerVersion = serverData.Version;
                        serverToUpdate.QueryLatencyMs = serverData.QueryLatencyMs;
                        // The server counts as online exactly when the result carries no error
                        // text.
                        var isOnline = string.IsNullOrEmpty(serverData.Error);
                        serverToUpdate.IsOnline = isOnline;
                        // LastSeen is moved back by half the query latency to estimate when the
                        // server answered. For example, QueryLatencyMs 200 with Timestamp
                        // 12:00:00.300 gives 12:00:00.200.
                        var latencySec = serverData.QueryLatencyMs / 1000.0;
                        serverToUpdate.LastSeen = serverData.Timestamp.AddSeconds(-latencySec / 2.0);
                        serverToUpdate.Environment = serverData.Environment;
                        serverToUpdate.Keywords = serverData.Keywords;
                        serverToUpdate.SteamId = (long)serverData.SteamId;
                        
                        // An empty in-game time and acceleration values of zero keep the row's
                        // previous values. OnServerDataUpdated, by contrast, overwrites them.
                        if (!string.IsNullOrEmpty(serverData.InGameTime))
                        {
                            serverToUpdate.ServerTime = serverData.InGameTime;
                        }
                        if (serverData.TimeAcceleration != 0.0)
                        {
                            serverToUpdate.TimeAcceleration = (float)serverData.TimeAcceleration;
                        }
                        if (serverData.NightTimeAcceleration != 0.0)
                        {
                            serverToUpdate.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                        }
                    }
                });
            };

            // Both callbacks fire while this await is pending.
            await _serverManagementService.RefreshServersByIdsAsync(serverIds, progressCallback, serverUpdatedCallback);
            
            // serverCount is the number of ids handed to the service.
            StatusMessage = $"Refresh complete. Successfully refreshed {serverCount} servers.";
            RefreshCurrentIndex = 0;
            RefreshTotal = 0;
            RefreshProgress = string.Empty;
            
            _logger.LogInformation("RefreshAllServersAsync finished.");

            // Clears the flag on rows for which no per-server callback arrived, so no row is left
            // showing a spinner.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var server in Servers)
                {
                    if (server.IsRefreshing)
                    {
                        server.IsRefreshing = false;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing all servers.");
            StatusMessage = $"Error refreshing all servers: {ex.Message}";
            RefreshCurrentIndex = 0;
            RefreshTotal = 0;
            RefreshProgress = string.Empty;
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorRefreshingAllServers"), ex.Message), "Common_Message_Error_Title");
            
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var server in Servers)
                {
                    server.IsRefreshing = false;
                }
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            });
        }
        finally
        {
            // Also runs after an error. Resetting the baseline here means the next automatic
            // refresh comes one full interval after this refresh ended, not after it started.
            IsRefreshing = false;
            _lastServerRefresh = DateTime.UtcNow;
            ServerRefreshProgress = 0.0;
            UpdateServerRefreshTooltip();
        }
    }

    /// <summary>
    /// Refreshes one server through the service, then reads the record back from the database and
    /// copies its fields onto the row. It sets the global IsRefreshing, which pauses the countdown
    /// and disables Add until it finishes.
    /// </summary>
    private async Task RefreshServerAsync(ServerDisplayDto? server)
    {
        if (server == null) return;

        IsRefreshing = true;
        StatusMessage = $"Refreshing server {server.Name}...";
        server.IsRefreshing = true;
        // A manual refresh also restarts the countdown.
        _lastServerRefresh = DateTime.UtcNow;
        ServerRefreshProgress = 0.0;
        
        try
        {
            await _serverManagementService.RefreshServerAsync(server.Id);

            // The row is filled from the stored record rather than from the refresh result. It
            // shows what the service saved, including the ping, reboot and link fields.
            var refreshedServer = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (refreshedServer != null)
            {
                server.Name = refreshedServer.Name;
                server.PlayerCount = refreshedServer.PlayerCount;
                server.MaxPlayers = refreshedServer.MaxPlayers;
                server.PingMs = refreshedServer.PingMs;
                server.MapName = refreshedServer.MapName;
                server.IsOnline = refreshedServer.IsOnline;
                server.LastSeen = refreshedServer.LastQueriedAt;
                server.ServerVersion = refreshedServer.ServerVersion;
                server.Environment = refreshedServer.Environment;
                server.Visibility = refreshedServer.Visibility;
                server.Keywords = refreshedServer.Keywords;
                server.Password = refreshedServer.Password;
                server.ServerTime = refreshedServer.ServerTime;
                server.TimeAcceleration = refreshedServer.TimeAcceleration;
                server.NightTimeAcceleration = refreshedServer.NightTimeAcceleration;
                server.RebootIntervalMinutes = refreshedServer.RebootIntervalMinutes;
                server.RebootBaseTimeLocal = refreshedServer.RebootBaseTimeLocal;
                server.WebsiteUrl = refreshedServer.WebsiteUrl ?? string.Empty;
                server.DiscordInvite = refreshedServer.DiscordInvite ?? string.Empty;
                server.AboutText = refreshedServer.AboutText ?? string.Empty;
                server.ShowRebootAsCountdown = refreshedServer.ShowRebootAsCountdown;
                server.IsRefreshing = false;
            }
            else
            {
                server.IsRefreshing = false;
            }

            StatusMessage = $"Successfully refreshed server: {server.Name}";
            _logger.LogDebug("Server {ServerName} refreshed successfully.", server.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing server {ServerName}.", server.Name);
            StatusMessage = $"Error refreshing server: {ex.Message}";
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorRefreshingServer"), ex.Message), "Common_Message_Error_Title");
            server.IsRefreshing = false;
        }
        finally
        {
            IsRefreshing = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// async void because it is a command handler. Exceptions thrown outside the awaited call are
    /// not caught here. It checks Steam, loads the entity, opens EditServerDialog, and on OK starts
    /// UpdateServerAsync without awaiting it.
    /// </summary>
    private async void EditServer(ServerDisplayDto? server)
    {
        _logger.LogInformation("EditServer command executed for server {ServerName}.", server?.Name);
        if (server == null) return;

        var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
        // Same OK/Cancel choice as AddServer: Cancel aborts, and OK opens the dialog with profile
        // overrides switched off.
        if (steamStatusService.Status != SteamStatus.Online)
        {
            var result = DialogHelper.ShowWarning(
                "Steam must be connected to use Profile Override settings.\n\nProfile Override settings require a Steam ID to save correctly.\n\nClick 'Cancel' to connect to Steam first, or 'OK' to continue without Profile Override settings.",
                "Steam Connection Required for Profile Overrides",
                System.Windows.MessageBoxButton.OKCancel
            );

            if (result == System.Windows.MessageBoxResult.Cancel)
            {
                _logger.LogInformation("Edit Server cancelled - user will connect to Steam first");
                return;
            }

            _logger.LogInformation("User chose to continue without Steam - profile overrides will be disabled");
        }

        var validationService = _serviceProvider.GetRequiredService<ValidationService>();
        var securityService = _serviceProvider.GetRequiredService<SecurityService>();

        var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);

        // A missing record is only logged. The user sees no dialog.
        if (serverEntity == null)
        {
            _logger.LogError("Failed to load server {ServerId} from database for editing.", server.Id);
            return;
        }

        var dialog = new PelleZa.Dialogs.EditServerDialog(
            serverEntity,
            validationService,
            securityService,
            _serviceProvider,
            _serviceProvider.GetRequiredService<ILogger<PelleZa.Dialogs.EditServerDialog>>(),
            _serviceProvider.GetRequiredService<ServerProfileOverrideService>(),
            _serviceProvider.GetRequiredService<ServerGroupService>())
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (steamStatusService.Status != SteamStatus.Online)
        {
            dialog.EnableProfileOverride = false;
        }

        if (dialog.ShowDialog() == true)
        {
            // Not awaited. UpdateServerAsync reports its own errors and manages IsLoading.
            _ = UpdateServerAsync(serverEntity, dialog);
        }
    }

    /// <summary>
    /// Writes the dialog's edits back in stages: core fields through the service, then the reboot
    /// schedule, the mod-fix behavior, the group, and the profile override. At the end the whole
    /// list is reloaded. A null result from the core update stops everything after it and shows a
    /// failure message.
    /// </summary>
    private async Task UpdateServerAsync(PelleZa.Data.Entities.Server server, PelleZa.Dialogs.EditServerDialog dialog)
    {
        IsLoading = true;
        StatusMessage = $"Updating server {dialog.ServerName}...";

        try
        {
            // Updates the entity loaded in EditServer. Its values are then passed to the service
            // field by field.
            server.Name = dialog.ServerName;
            server.IpAddress = dialog.IpAddress;
            server.GamePort = dialog.GamePort;
            server.QueryPort = dialog.QueryPort;
            server.AllowNameOverride = dialog.AllowNameOverride;
            server.Password = dialog.ServerPassword ?? string.Empty;

            // Any option text other than "Experimental" or "Internal", including null, becomes
            // Retail.
            var selectedVersionText = dialog.SelectedDayZVersionOption;
            if (selectedVersionText == "Experimental")
                server.DayZVersionType = DayZVersionType.Experimental;
            else if (selectedVersionText == "Internal")
                server.DayZVersionType = DayZVersionType.Internal;
            else
                server.DayZVersionType = DayZVersionType.Retail;

            // Group 1 is used for "Default" and for a group name that no longer resolves. Other
            // code in this class treats GroupId > 1 as "in a real group".
            if (dialog.SelectedServerGroupOption != "Default")
            {
                var groupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                var groupToSelect = await groupService.GetGroupByNameAsync(dialog.SelectedServerGroupOption);
                server.GroupId = groupToSelect?.Id ?? 1;
            }
            else
            {
                server.GroupId = 1;
            }

            var updatedServer = await _serverManagementService.UpdateServerAsync(
                server.Id,
                server.Name,
                server.IpAddress,
                server.GamePort,
                server.QueryPort,
                server.AllowNameOverride,
                server.Password,
                server.DayZVersionType
            );

            if (updatedServer != null)
            {
                // A blank reboot time becomes null; otherwise the text is trimmed.
                var rebootTime = string.IsNullOrWhiteSpace(dialog.RebootBaseTimeLocal) ? null : dialog.RebootBaseTimeLocal.Trim();
                int? rebootMinutes = null;

                // Only a positive whole number is kept. For example, " 90 " gives 90, while "0",
                // "-5" and "abc" give null.
                if (!string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutesText) &&
                    int.TryParse(dialog.RebootIntervalMinutesText.Trim(), out var parsedMinutes) && parsedMinutes > 0)
                {
                    rebootMinutes = parsedMinutes;
                }

                await _serverManagementService.UpdateServerRebootScheduleAsync(
                    updatedServer.Id,
                    rebootTime,
                    rebootMinutes,
                    dialog.ShowRebootAsCountdown);

                using var dbContext = await _serviceProvider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<PelleZa.Data.WelvarenDbContext>>().CreateDbContextAsync();

                // Same mapping and target rules as in AddNewServerAsync. Each database change is
                // mirrored onto updatedServer, so the in-memory entity matches what was saved.
                if (dialog.EnableModFixBehaviorOverride)
                {
                    FixModsBehavior? fixModsBehaviorValue = dialog.SelectedFixModsBehaviorOption switch
                    {
                        "Manual" => FixModsBehavior.Manual,
                        "Auto Update" => FixModsBehavior.AutoUpdate,
                        "Auto Skip" => FixModsBehavior.AutoSkip,
                        _ => null
                    };

                    if (dialog.SelectedModFixBehaviorTargetOption == "This Server")
                    {
                        var serverToUpdate = await dbContext.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                        if (serverToUpdate != null)
                        {
                            serverToUpdate.FixModsBehaviorOverride = fixModsBehaviorValue;
                            serverToUpdate.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                            await dbContext.SaveChangesAsync();

                            updatedServer.FixModsBehaviorOverride = fixModsBehaviorValue;
                            updatedServer.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                        }
                    }
                    else
                    {
                        var settingKey = dialog.SelectedModFixBehaviorTargetOption;
                        var group = await _serviceProvider.GetRequiredService<ServerGroupService>().GetGroupByNameAsync(settingKey);
                        if (group != null)
                        {
                            var groupToUpdate = await dbContext.ServerGroups.FirstOrDefaultAsync(g => g.Id == group.Id);
                            if (groupToUpdate != null)
                            {
                                groupToUpdate.FixModsBehaviorOverride = fixModsBehaviorValue;
                                groupToUpdate.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                                await dbContext.SaveChangesAsync();
                            }
                        }

                        var serverToReset = await dbContext.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                        if (serverToReset != null)
                        {
                            serverToReset.FixModsBehaviorOverride = null;
                            serverToReset.AutoLaunchAfterFix = false;
                            await dbContext.SaveChangesAsync();
                            updatedServer.FixModsBehaviorOverride = null;
                            updatedServer.AutoLaunchAfterFix = false;
                        }
                    }
                }
                else
                {
                    var serverToReset = await dbContext.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                    if (serverToReset != null)
                    {
                        serverToReset.FixModsBehaviorOverride = null;
                        serverToReset.AutoLaunchAfterFix = false;
                        await dbContext.SaveChangesAsync();
                        updatedServer.FixModsBehaviorOverride = null;
                        updatedServer.AutoLaunchAfterFix = false;
                    }

                    if (updatedServer.GroupId > 1)
                    {
                        var serverGroup = await dbContext.ServerGroups.FirstOrDefaultAsync(g => g.Id == updatedServer.GroupId);
                        if (serverGroup != null)
                        {
                            serverGroup.FixModsBehaviorOverride = null;
                            serverGroup.AutoLaunchAfterFix = false;
                            await dbContext.SaveChangesAsync();
                        }
                    }
                }

                // The core update call above takes no group, so a changed group is saved here in a
                // separate call.
                if (server.GroupId != updatedServer.GroupId)
                {
                    updatedServer.GroupId = server.GroupId;
                    await _serverManagementService.UpdateServerGroupAsync(updatedServer.Id, server.GroupId);
                }

                if (dialog.EnableProfileOverride)
                {
                    await SaveProfileOverrideAsync(updatedServer.Id, dialog.SelectedPlayerNameOption, dialog.SelectedDayZProfileOption, dialog.ProfileTarget);
                }
                else
                {
                    // Override switched off: the override is deleted for the current Steam user.
                    // If no Steam ID is available, the most recently used account is used instead.
                    // With no account at all, nothing is deleted.
                    var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
                    var customSteamworks = _serviceProvider.GetRequiredService<CustomSteamworksService>();
                    var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();

                    PelleZa.Data.Entities.SteamAccount? steamAccount = null;
                    var isSteamAvailable = await customSteamworks.InitializeAsync();
                    // An id of 0 means Steam could not be initialized.
                    var steamId = isSteamAvailable ? customSteamworks.GetCurrentUserSteamID64() : 0UL;

                    if (steamId > 0)
                    {
                        steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                    }
                    else
                    {
                        steamAccount = await steamAccountService.GetMostRecentSteamAccountAsync();
                    }

                    if (steamAccount != null)
                    {
                        await profileOverrideService.DeleteOverrideAsync(steamAccount.Id, updatedServer.Id);
                    }
                }

                StatusMessage = $"Successfully updated server: {updatedServer.Name}";
                _logger.LogInformation("Server {ServerName} updated successfully.", updatedServer.Name);
                // Rebuilds every row from the database, so the edited row shows all saved changes.
                await LoadServersAsync();
            }
            else
            {
                StatusMessage = "Failed to update server.";
                _dialogService.ShowMessage("Message_FailedToUpdateServer", "Common_Message_Error_Title");
                _logger.LogWarning("Failed to update server ID {ServerId}.", server.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating server ID {ServerId}.", server.Id);
            StatusMessage = $"Error updating server: {ex.Message}";
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorUpdatingServer"), ex.Message), "Common_Message_Error_Title");
        }
        finally
        {
            IsLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Puts only the IP address on the clipboard, without any port.
    /// </summary>
    private void CopyServerInfo(ServerDisplayDto? server)
    {
        if (server == null) return;
        System.Windows.Clipboard.SetText(server.IpAddress);
    }

    /// <summary>
    /// Opens the details dialog for the row object itself, not for a fresh database read. The
    /// optional services may be null and are passed as they are.
    /// </summary>
    private void ShowServerDetails(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            var steamWorkshopApiService = _serviceProvider.GetService<SteamWorkshopApiService>();
            var serverModIntegrationService = _serviceProvider.GetService<ServerModIntegrationService>();
            var logger = _serviceProvider.GetService<ILogger<PelleZa.Dialogs.ServerDetailsDialog>>();
            
            var dialog = new PelleZa.Dialogs.ServerDetailsDialog(server, logger, steamWorkshopApiService, serverModIntegrationService)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing server details for server {ServerId}", server.Id);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorShowingServerDetails"), ex.Message), "Common_Message_Error_Title");
        }
    }

    /// <summary>
    /// async void command handler. It reads the record again from the database, asks before
    /// exporting a password, and puts the formatted JSON export on the clipboard. Errors after the
    /// first await are caught and shown.
    /// </summary>
    private async void ExportServerToClipboard(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _dialogService.ShowMessage("Server not found.", "Error");
                return;
            }

            // An empty or null password skips the question. Declining cancels the export without a
            // message.
            if (!string.IsNullOrEmpty(serverEntity.Password))
            {
                if (!DialogHelper.ShowConfirmation("This server has a password set. The password will be included in the export. Continue?", "Export Server with Password"))
                {
                    return;
                }
            }

            var exporter = _serviceProvider?.GetService<ServerExporter>();
            var importExportService = _serviceProvider?.GetService<ServerImportExportService>();
            
            if (exporter == null || importExportService == null)
            {
                _dialogService.ShowMessage("Export service not available.", "Error");
                return;
            }

            // Export pipeline: build the export model, serialize it to JSON, then format the text.
            // Both this command and the file export use these same three steps.
            var exportData = await exporter.PrepareExportAsync(serverEntity);
            var jsonContent = await exporter.GenerateJsonAsync(exportData);
            var formattedJson = importExportService.FormatJson(jsonContent);

            System.Windows.Clipboard.SetText(formattedJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting server to clipboard");
            _dialogService.ShowMessage($"Error exporting server: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Same export as the clipboard version, but saved to a file chosen in a save dialog that opens
    /// in the last export folder with a suggested file name.
    /// </summary>
    private async Task ExportServerToFileAsync(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _dialogService.ShowMessage("Server not found.", "Error");
                return;
            }

            if (!string.IsNullOrEmpty(serverEntity.Password))
            {
                if (!DialogHelper.ShowConfirmation("This server has a password set. The password will be included in the export. Continue?", "Export Server with Password"))
                {
                    return;
                }
            }

            var exporter = _serviceProvider?.GetService<ServerExporter>();
            var importExportService = _serviceProvider?.GetService<ServerImportExportService>();
            
            if (exporter == null || importExportService == null)
            {
                _dialogService.ShowMessage("Export service not available.", "Error");
                return;
            }

            var exportData = await exporter.PrepareExportAsync(serverEntity);
            var jsonContent = await exporter.GenerateJsonAsync(exportData);
            var formattedJson = importExportService.FormatJson(jsonContent);

            var defaultFileName = importExportService.GetDefaultExportFileName(
                serverEntity.Name,
                serverEntity.IpAddress,
                serverEntity.GamePort);
            var lastExportDir = importExportService.GetLastExportDirectory();
            var initialFilePath = System.IO.Path.Combine(lastExportDir, defaultFileName);

            // The first filter (*.zmb) is the default, and DefaultExt adds .zmb when the user
            // types a name without an extension.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                InitialDirectory = lastExportDir,
                Filter = "Welvaren Server (*.zmb)|*.zmb|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = "zmb"
            };

            // Cancelling the save dialog ends the export without a message.
            if (saveFileDialog.ShowDialog() == true)
            {
                await importExportService.SaveToFileAsync(saveFileDialog.FileName, formattedJson);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting server to file");
            _dialogService.ShowMessage($"Error exporting server: {ex.Message}", "Error");
        }
    }

    private async void ExportServerAsUrl(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _dialogService.ShowMessage("Server not found.", "Error");
                return;
            }

            var importExportService = _serviceProvider?.GetService<ServerImportExportService>();
            
            if (importExportService == null)
            {
                _dialogService.ShowMessage("Export service not available.", "Error");
                return;
            }

            // No confirmation is asked here. A non-empty password is included in whatever form
            // EncodePassword returns, and an empty one leaves the parameter out.
            var encodedPassword = !string.IsNullOrEmpty(serverEntity.Password)
                ? importExportService.EncodePassword(serverEntity.Password)
                : null;

            var urlBuilder = new System.Text.StringBuilder();
            urlBuilder.Append("zmb://server?");
            // The IP, password and version text are escaped with Uri.EscapeDataString. The ports
            // are integers and go in as they are.
            urlBuilder.Append($"ip={Uri.EscapeDataString(serverEntity.IpAddress)}");
            urlBuilder.Append($"&gamePort={serverEntity.GamePort}");
            urlBuilder.Append($"&queryPort={serverEntity.QueryPort}");
            if (!string.IsNullOrEmpty(encodedPassword))
            {
                urlBuilder.Append($"&password={Uri.EscapeDataString(encodedPassword)}");
            }
            urlBuilder.Append($"&version={Uri.EscapeDataString(serverEntity.DayZVersionType.ToString())}");

            System.Windows.Clipboard.SetText(urlBuilder.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting server as URL");
            _dialogService.ShowMessage($"Error exporting server: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Launches the game client for a row. Steam must be online, and this is a hard stop, not an
    /// OK/Cancel choice. The server record is read again from the database, and each known launcher
    /// exception is turned into its own localized message and status text. IsLoading is cleared in
    /// the finally block.
    /// </summary>
    public async Task LaunchServerAsync(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
        if (steamStatusService.Status != SteamStatus.Online)
        {
            DialogHelper.ShowMessage("Message_SteamConnectionRequired_Message", "Message_SteamConnectionRequired", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        IsLoading = true;
        StatusMessage = $"Launching DayZ for {server.Name}...";

        try
        {
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _logger.LogError("Failed to load server {ServerId} from database for launching.", server.Id);
                _dialogService.ShowMessage("Message_FailedToLoadServerInfoForLaunching", "Common_Message_Error_Title");
                return;
            }

            // The freshly loaded entity is passed, so the launcher sees the saved settings rather
            // than the row's display copy.
            await _launcherService.LaunchDayZAsync(serverEntity, fallbackUsername: true);
            
            // Only the row is updated, in UTC. This method does not save the time to the database.
            server.LastPlayedAt = DateTime.UtcNow;
            
            StatusMessage = $"DayZ launched successfully for {server.Name}";
            _logger.LogInformation("DayZ launched successfully for server {ServerName}.", server.Name);
        }
        catch (PelleZa.Services.Launcher.ModNotInstalledException ex)
        {
            _logger.LogWarning(ex, "Required mod not installed for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_MissingMods"), ex.Message), "Message_MissingMods");
            StatusMessage = $"Launch failed - missing mods";
        }
        catch (PelleZa.Services.Launcher.ModVersionMismatchException ex)
        {
            _logger.LogWarning(ex, "Mod version mismatch for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_ModVersionMismatch"), ex.Message), "Message_ModVersionMismatch");
            StatusMessage = $"Launch failed - mod version mismatch";
        }
        catch (PelleZa.Services.Launcher.ModHashMismatchException ex)
        {
            _logger.LogWarning(ex, "Mod hash mismatch for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_ModHashMismatch"), ex.Message), "Message_ModHashMismatch");
            StatusMessage = $"Launch failed - mod hash mismatch";
        }
        catch (PelleZa.Services.Launcher.DayZNotFoundException ex)
        {
            _logger.LogWarning(ex, "DayZ installation not found.");
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_DayZNotFound"), ex.Message), "Message_DayZNotFound");
            StatusMessage = $"Launch failed - DayZ not found";
        }
        catch (PelleZa.Services.Launcher.JunctionCreationException ex)
        {
            _logger.LogError(ex, "Failed to create mod junctions for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_JunctionCreationFailed"), ex.Message), "Message_JunctionCreationFailed");
            StatusMessage = $"Launch failed - junction creation error";
        }
        catch (PelleZa.Services.Launcher.LauncherException ex)
        {
            _logger.LogError(ex, "Launcher error for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLaunchDayZ"), ex.Message), "Message_LaunchError");
            StatusMessage = $"Launch failed";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error launching DayZ for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_UnexpectedErrorLaunchingDayZ"), ex.Message), "Common_Message_Error_Title");
            StatusMessage = $"Launch failed - unexpected error";
        }
        finally
        {
            IsLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Same steps as LaunchServerAsync, but calls LoadDayZAsync, which starts the client for the
    /// server without connecting. Only a missing installation gets its own message; every other
    /// error shares the unexpected-error text.
    /// </summary>
    public async Task LoadServerAsync(ServerDisplayDto? server)
    {
        if (server == null)
        {
            return;
        }

        var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
        if (steamStatusService.Status != SteamStatus.Online)
        {
            DialogHelper.ShowMessage("Message_SteamConnectionRequired_Message", "Message_SteamConnectionRequired", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        IsLoading = true;
        StatusMessage = $"Loading DayZ for {server.Name} (no connection)...";

        try
        {
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _logger.LogError("Failed to load server {ServerId} from database for loading.", server.Id);
                _dialogService.ShowMessage("Message_FailedToLoadServerInfoForLoading", "Common_Message_Error_Title");
                return;
            }

            await _launcherService.LoadDayZAsync(serverEntity, fallbackUsername: true);
            
            StatusMessage = $"DayZ loaded successfully for {server.Name} (no connection)";
            _logger.LogInformation("DayZ loaded successfully for server {ServerName} (no connection).", server.Name);
        }
        catch (PelleZa.Services.Launcher.DayZNotFoundException ex)
        {
            _logger.LogWarning(ex, "DayZ installation not found.");
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_CannotLoadDayZ_DayZNotFound"), ex.Message), "Message_DayZNotFound");
            StatusMessage = $"Load failed - DayZ not found";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error loading DayZ for server {ServerName}.", server.Name);
            _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_UnexpectedErrorLoadingDayZ"), ex.Message), "Common_Message_Error_Title");
            StatusMessage = $"Load failed - unexpected error";
        }
        finally
        {
            IsLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    #region Ping Functionality
    /// <summary>
    /// Runs under the coordinator until its token is cancelled. Each round reads the current rows,
    /// pings every address in parallel with the value 5000 passed to MeasurePingAsync, sends each
    /// result to OnPingUpdated, then waits 10 seconds.
    /// </summary>
    private async Task StartPeriodicPingAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The address list is rebuilt every round, so added or removed rows are picked up
                // on the next pass.
                var serverInfos = Servers.Select(s => new PelleZa.Models.ServerInfo
                {
                    IpAddress = s.IpAddress,
                    Name = s.Name
                }).ToList();

                if (serverInfos.Count > 0)
                {
                    var pingTasks = serverInfos.Select(async server =>
                    {
                        try
                        {
                            // Results are handled directly through OnPingUpdated, the same handler
                            // the ping service's event calls.
                            var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 5000).ConfigureAwait(false);
                            OnPingUpdated(server.IpAddress, pingResult);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error pinging server {ServerName} during periodic ping", server.Name);
                        }
                    });

                    // Each ping task catches its own errors, so one unreachable server neither
                    // fails the round nor stops the loop.
                    await Task.WhenAll(pingTasks).ConfigureAwait(false);
                }

                // Cancelling the token ends the wait with OperationCanceledException, which the
                // empty catch below treats as a normal stop.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during periodic ping");
        }
    }

    /// <summary>
    /// Asks the ping service to stop its own periodic pinging. Any error is logged and not
    /// rethrown.
    /// </summary>
    private void StopPeriodicPing()
    {
        try
        {
            _pingService.StopPeriodicPing();
            _logger.LogInformation("Stopped periodic ping");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping periodic ping");
        }
    }

    /// <summary>
    /// Applies one ping result to every row with that IP address, on the UI thread, then saves it
    /// for each of those rows on the thread pool. It runs under _updateLock and counts updates,
    /// errors and the average handling time.
    /// </summary>
    private void OnPingUpdated(string ipAddress, Services.PingResult pingResult)
    {
        var updateStartTime = DateTime.UtcNow;
        lock (_updateLock)
        {
            try
            {
                // Several rows can share an IP address with different ports. All of them get the
                // same ping value.
                var matchingServers = Servers.Where(s => s.IpAddress == ipAddress).ToList();
                if (matchingServers.Any())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var serverToUpdate in matchingServers)
                        {
                            // A failed ping is stored as -1.
                            var newPing = pingResult.IsSuccess ? pingResult.LatencyMs : -1;
                            
                            serverToUpdate.PingMs = newPing;
                        }
                        
                        LastPingUpdate = DateTime.UtcNow;
                        PingUpdateCount++;
                        
                        // SelectedServer normally refers to one of the rows just updated. Raising
                        // its change makes bindings to the details pane read the new value.
                        if (SelectedServer != null && SelectedServer.IpAddress == ipAddress)
                        {
                            var newPing = pingResult.IsSuccess ? pingResult.LatencyMs : -1;
                            SelectedServer.PingMs = newPing;

                            OnPropertyChanged(nameof(SelectedServer));
                        }
                        
                        OnPropertyChanged(nameof(SortedServers));
                    });

                    // Not awaited. The database writes run one after another for the matched rows,
                    // and each failure is logged inside UpdateServerPingInDatabaseAsync.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var server in matchingServers)
                            {
                                await UpdateServerPingInDatabaseAsync(server.Id, pingResult);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error saving ping data to database for servers with IP {IpAddress}", ipAddress);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                PingErrorCount++;
                _logger.LogError(ex, "Error handling ping update for {IpAddress}", ipAddress);
            }
            finally
            {
                var updateDuration = DateTime.UtcNow - updateStartTime;
                if (PingUpdateCount > 0)
                {
                    // Running mean over the updates counted so far. For example, an average of 4
                    // ms, a count that has just reached 3, and a new duration of 10 ms give (4 × 2
                    // + 10) / 3 = 6 ms.
                    AveragePingUpdateTime = TimeSpan.FromTicks((AveragePingUpdateTime.Ticks * (PingUpdateCount - 1) + updateDuration.Ticks) / PingUpdateCount);
                }
            }
        }
    }
    
    /// <summary>
    /// Saves one ping result through the service. Any error is logged and not rethrown, so one
    /// failed write does not stop the other rows.
    /// </summary>
    private async Task UpdateServerPingInDatabaseAsync(int serverId, Services.PingResult pingResult)
    {
        try
        {
            await _serverManagementService.UpdateServerPingAsync(serverId, pingResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating server ping in database for server ID {ServerId}", serverId);
        }
    }
    #endregion

    #region Server Refresh Progress Event Handlers
    /// <summary>
    /// Handles one A2S result from the data mixer. Rows matching the endpoint's IP and query port
    /// are updated on the UI thread and the result is saved on the thread pool. The handler runs
    /// under _updateLock and keeps the A2S counters and average handling time.
    /// </summary>
    private void OnServerDataUpdated(object? sender, ServerDataRefreshEventArgs e)
    {
        var updateStartTime = DateTime.UtcNow;
        lock (_updateLock)
        {
            try
            {
                // The match uses the query port, not the game port, because that is what the
                // event's endpoint carries.
                var matchingServers = Servers.Where(s => 
                    s.IpAddress == e.Endpoint.IpAddress && 
                    s.QueryPort == e.Endpoint.QueryPort).ToList();
                
                if (matchingServers.Any())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var serverToUpdate in matchingServers)
                        {
                            serverToUpdate.IsRefreshing = false;
                            
                            // While a bulk refresh is running, RefreshProgress holds its
                            // "Refreshing server" text. The per-server status is then suppressed
                            // so it does not overwrite that progress text.
                            if (string.IsNullOrEmpty(RefreshProgress) || !RefreshProgress.Contains("Refreshing server"))
                            {
                                var serverDisplayName = serverToUpdate.Name ?? $"{serverToUpdate.IpAddress}:{serverToUpdate.GamePort}";
                                StatusMessage = $"Updated {serverDisplayName}";
                            }
                            UpdateServerRefreshTooltip();
                            
                            var serverData = e.ServerData;
                            
                            if (!string.IsNullOrEmpty(serverData.ServerName))
                            {
                                serverToUpdate.Name = serverData.ServerName;
                            }
                            serverToUpdate.MapName = serverData.Map;
                            serverToUpdate.PlayerCount = serverData.Players;
                            serverToUpdate.MaxPlayers = serverData.MaxPlayers;
                            serverToUpdate.ServerVersion = serverData.Version;
                            serverToUpdate.QueryLatencyMs = serverData.QueryLatencyMs;
                            var isOnline = string.IsNullOrEmpty(serverData.Error);
                            serverToUpdate.IsOnline = isOnline;
                            var latencySec = serverData.QueryLatencyMs / 1000.0;
                            // Same half-latency adjustment as in the bulk refresh callback. For
                            // example, 300 ms of latency moves LastSeen back 0.15 s.
                            serverToUpdate.LastSeen = serverData.Timestamp.AddSeconds(-latencySec / 2.0);
                            // Every A2S update restarts the countdown, so a steady stream of
                            // updates delays the next automatic refresh.
                            _lastServerRefresh = DateTime.UtcNow;
                            ServerRefreshProgress = 0.0;
                            UpdateServerRefreshTooltip();
                            serverToUpdate.Environment = serverData.Environment;
                            serverToUpdate.Keywords = serverData.Keywords;
                            serverToUpdate.SteamId = (long)serverData.SteamId;
                            serverToUpdate.GameId = (long)serverData.GameId;
                            // Unlike the bulk callback, these values are overwritten even when
                            // they are empty or zero.
                            serverToUpdate.ServerTime = serverData.InGameTime;
                            serverToUpdate.TimeAcceleration = (float)serverData.TimeAcceleration;
                            serverToUpdate.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                        }
                        
                        LastA2SUpdate = DateTime.UtcNow;
                        A2SUpdateCount++;
                        
                        // Raises a change for SelectedServer when it is the server just updated,
                        // so bindings to the details pane read the new values.
                        if (SelectedServer != null && SelectedServer.IpAddress == e.Endpoint.IpAddress && SelectedServer.QueryPort == e.Endpoint.QueryPort)
                        {
                            var serverData = e.ServerData;
                            
                            if (!string.IsNullOrEmpty(serverData.ServerName))
                            {
                                SelectedServer.Name = serverData.ServerName;
                            }
                            SelectedServer.MapName = serverData.Map;
                            SelectedServer.PlayerCount = serverData.Players;
                            SelectedServer.MaxPlayers = serverData.MaxPlayers;
                            SelectedServer.ServerVersion = serverData.Version;
                            SelectedServer.QueryLatencyMs = serverData.QueryLatencyMs;
                            var isOnline = string.IsNullOrEmpty(serverData.Error);
                            SelectedServer.IsOnline = isOnline;
                            var latencySec = serverData.QueryLatencyMs / 1000.0;
                            SelectedServer.LastSeen = serverData.Timestamp.AddSeconds(-latencySec / 2.0);

                            SelectedServer.Environment = serverData.Environment;
                            SelectedServer.Keywords = serverData.Keywords;
                            SelectedServer.SteamId = (long)serverData.SteamId;
                            SelectedServer.GameId = (long)serverData.GameId;
                            SelectedServer.ServerTime = serverData.InGameTime;
                            SelectedServer.TimeAcceleration = (float)serverData.TimeAcceleration;
                            SelectedServer.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;

                            OnPropertyChanged(nameof(SelectedServer));
                        }

                        OnPropertyChanged(nameof(SortedServers));
                    });

                    // Not awaited. The saves run one after another for each matched row.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var server in matchingServers)
                            {
                                await UpdateServerA2SDataInDatabaseAsync(server.Id, e.ServerData);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error saving A2S data to database for servers {IpAddress}:{QueryPort}", 
                                e.Endpoint.IpAddress, e.Endpoint.QueryPort);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                A2SErrorCount++;
                _logger.LogError(ex, "Error handling A2S data update for {IpAddress}:{QueryPort}", e.Endpoint.IpAddress, e.Endpoint.QueryPort);
            }
            finally
            {
                var updateDuration = DateTime.UtcNow - updateStartTime;
                if (A2SUpdateCount > 0)
                {
                    // Same running-mean formula as the ping average, using A2SUpdateCount.
                    AverageA2SUpdateTime = TimeSpan.FromTicks((AverageA2SUpdateTime.Ticks * (A2SUpdateCount - 1) + updateDuration.Ticks) / A2SUpdateCount);
                }
            }
        }
    }
    
    /// <summary>
    /// Saves one A2S result through the service. Any error is logged and not rethrown.
    /// </summary>
    private async Task UpdateServerA2SDataInDatabaseAsync(int serverId, ServerData serverData)
    {
        try
        {
            await _serverManagementService.UpdateServerA2SDataAsync(serverId, serverData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating server A2S data in database for server ID {ServerId}", serverId);
        }
    }
    #endregion

    #region DataMixer Integration
    private Task StartDataMixerPeriodicRefreshAsync()
    {
        try
        {
            _logger.LogInformation("Starting DataMixer periodic refresh for {ServerCount} servers", Servers.Count);
            
            _logger.LogInformation("Server initialization complete (using single timer mechanism)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting DataMixer periodic refresh");
        }
        
        return Task.CompletedTask;
    }
    
    private void UpdateDataMixerServerStatuses()
    {
    }

    /// <summary>
    /// Pings one server and sends the result through OnPingUpdated, like the ping loops do. Errors
    /// are logged, not thrown. SelectedServer calls it on the thread pool.
    /// </summary>
    public async Task PingServerAsync(ServerDisplayDto server)
    {
        try
        {
            var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 5000);
            
            OnPingUpdated(server.IpAddress, pingResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pinging server {ServerName}", server.Name);
        }
    }

    /// <summary>
    /// A single ping round over the current rows with the same steps as the periodic loop, but
    /// without the 10-second wait and without looping.
    /// </summary>
    private async Task PingAllServersImmediatelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var serverInfos = Servers.Select(s => new PelleZa.Models.ServerInfo
            {
                IpAddress = s.IpAddress,
                Name = s.Name
            }).ToList();

            if (serverInfos.Count > 0)
            {
                var pingTasks = serverInfos.Select(async server =>
                {
                    try
                    {
                        var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 5000).ConfigureAwait(false);
                        OnPingUpdated(server.IpAddress, pingResult);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error pinging server {ServerName} during immediate ping", server.Name);
                    }
                });

                await Task.WhenAll(pingTasks).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during immediate ping operation");
        }
    }
    #endregion

    /// <summary>
    /// Detaches both event handlers, cancels every coordinator task (which ends the periodic ping
    /// loop), and stops both timers. Errors are logged. _disposed is set even after an error, so a
    /// second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        try
        {
            _pingService.OnPingUpdated -= OnPingUpdated;
            _dataMixer.ServerDataUpdated -= OnServerDataUpdated;

            _taskCoordinator.CancelAllTasks();
            _serverClockTimer.Stop();
            _serverRefreshCountdownTimer?.Stop();

            _logger.LogInformation("MainViewModelNew disposed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during MainViewModelNew disposal");
        }
        finally
        {
            _disposed = true;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// CallerMemberName fills in the calling property's name. Calls that name a computed property,
    /// such as nameof(IsBusy), pass that name explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Saves a profile override for the current Steam account, for the server or its group
    /// depending on profileTarget. Option texts from the dialog are turned into override values
    /// first. Every failure ends in a log entry only, and nothing is thrown to the caller.
    /// </summary>
    private async Task SaveProfileOverrideAsync(int serverId, string? playerNameOption, string? dayZProfileOption, ProfileTarget profileTarget)
    {
        try
        {
            var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
            var customSteamworks = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamStatusService = _serviceProvider.GetRequiredService<SteamDetectionService>();

            // Steam is initialized here first. An id of 0 means no current user, and the method
            // then falls back to the most recently used account.
            var isSteamAvailable = await customSteamworks.InitializeAsync();
            var steamId = isSteamAvailable ? customSteamworks.GetCurrentUserSteamID64() : 0UL;
            PelleZa.Data.Entities.SteamAccount? currentSteamAccount;

            if (steamId > 0)
            {
                // A missing Steam user id is stored as "Unknown" when the account is created.
                var steamUserId = steamStatusService.GetSteamUserId(steamId) ?? "Unknown";
                currentSteamAccount = await steamAccountService.GetOrCreateSteamAccountAsync(steamId, steamUserId);
            }
            else
            {
                currentSteamAccount = await steamAccountService.GetMostRecentSteamAccountAsync();
                if (currentSteamAccount == null)
                {
                    _logger.LogWarning("No Steam account available (API not initialized and no cached accounts found), skipping profile override save");
                    return;
                }
            }
            
            // Also covers GetOrCreateSteamAccountAsync returning null.
            if (currentSteamAccount == null)
            {
                _logger.LogWarning("Failed to resolve Steam account, skipping profile override save");
                return;
            }

            string? usernameOverride = null;
            int? playerNameId = null;
            // Null, empty or "Default" means no name override. "New..." stores the literal
            // "NewPlayer", and any other text is used as the name itself. playerNameId is never
            // assigned in this method, so null is always passed.
            if (!string.IsNullOrEmpty(playerNameOption) && playerNameOption != "Default")
            {
                if (playerNameOption == "New...")
                {
                    usernameOverride = "NewPlayer";
                }
                else
                {
                    usernameOverride = playerNameOption;
                }
            }

            string? profilePathOverride = null;
            // "This Server Only" maps to "Enhanced", and any other non-default text is prefixed.
            // For example, "Alpha" becomes "Group:Alpha".
            if (!string.IsNullOrEmpty(dayZProfileOption) && dayZProfileOption != "Default")
            {
                if (dayZProfileOption == "This Server Only")
                {
                    profilePathOverride = "Enhanced";
                }
                else
                {
                    profilePathOverride = $"Group:{dayZProfileOption}";
                }
            }

            bool success;
            // A group override needs the server to be in a group above 1. Otherwise the save is
            // skipped and logged as a failure.
            if (profileTarget == ProfileTarget.MyGroup)
            {
                var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                var server = await _serverManagementService.GetServerByIdAsync(serverId);
                if (server != null && server.GroupId > 1)
                {
                    success = await profileOverrideService.SaveGroupOverrideAsync(currentSteamAccount.Id, server.GroupId, usernameOverride, profilePathOverride, playerNameId, profileTarget);
                }
                else
                {
                    _logger.LogWarning("Cannot save group override: server {ServerId} is not in a valid group", serverId);
                    success = false;
                }
            }
            else
            {
                success = await profileOverrideService.SaveOverrideAsync(currentSteamAccount.Id, serverId, usernameOverride, profilePathOverride, playerNameId, profileTarget);
            }

            if (success)
            {
                _logger.LogInformation("Profile override saved for server {ServerId} and Steam account {SteamAccountId}", serverId, currentSteamAccount.Id);
            }
            else
            {
                _logger.LogWarning("Failed to save profile override for server {ServerId} and Steam account {SteamAccountId}", serverId, currentSteamAccount.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving profile override for server {ServerId}", serverId);
        }
    }

    /// <summary>
    /// Only checks whether the current Steam user has profile overrides for the group, and logs
    /// that the server will use them. It writes nothing. Steam is not initialized here, and a Steam
    /// ID of 0 or an unknown account ends the check quietly.
    /// </summary>
    private async Task InheritGroupProfileOverridesAsync(int serverId, int groupId)
    {
        try
        {
            var customSteamworks = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
            var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();

            var steamId = customSteamworks.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                return;
            }

            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
            if (steamAccount == null)
            {
                return;
            }

            var groupOverrides = await profileOverrideService.GetGroupOverridesAsync(steamAccount.Id, groupId);
            if (groupOverrides != null && groupOverrides.Any())
            {
                _logger.LogInformation("Server {ServerId} will inherit group profile overrides from group {GroupId} (no server-specific override created)", serverId, groupId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking group profile overrides for server {ServerId} and group {GroupId}", serverId, groupId);
        }
    }

    /// <summary>
    /// Returns false without notifying when the new value equals the old one under the default
    /// equality comparer. Callers use that result to skip their extra notifications and side
    /// effects, such as the ping on selection or the IsBusy change.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
