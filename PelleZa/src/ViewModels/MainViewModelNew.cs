/*
 * Backs the main server-list window: it keeps the saved servers as display rows in an observable
 * collection behind a filtered view, and exposes commands that add, edit, import, export, remove,
 * refresh, share and launch them. LoadServersAsync fills the rows from the database, and three
 * feeds then patch them live, all marshalled to the UI dispatcher: ping results, A2S data events
 * from the data mixer, and the bulk refresh callbacks. A 500 ms countdown timer starts
 * RefreshAllServersAsync once the configured interval has passed, and a one-second clock timer
 * refreshes the relative-time text. InitializeAsync must run after construction to load the rows
 * and start the background ping tasks. Dispose unhooks the events and cancels those tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Launcher;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;
using PelleZa.Commands;
using PelleZa.Mixers;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Dialogs;

namespace PelleZa.ViewModels
{
    /// <summary>
    /// Main view model that uses services instead of repositories directly.
    /// </summary>
    public class MainViewModelNew : INotifyPropertyChanged, IDisposable
    {
        // Services (no repositories!)
        private readonly ServerManagementService _serverManagementService;
        private readonly IDialogService _dialogService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<MainViewModelNew> _logger;
        /// <summary>
        /// Used as a locator for services that only single commands need, such as dialogs,
        /// importers, exporters and settings. Where GetService is used, a missing registration
        /// gives null and the code then shows a message or skips the step. GetRequiredService
        /// throws instead.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly PingService _pingService;
        /// <summary>
        /// Runs the named background ping tasks started in InitializeAsync and cancels all of them
        /// in Dispose.
        /// </summary>
        private readonly IBackgroundTaskCoordinator _taskCoordinator;
        private readonly IDatabaseInitializationService _dbInitService;
        private readonly ILauncherService _launcherService;
        /// <summary>
        /// Source of the ServerDataUpdated events that carry A2S results. OnServerDataUpdated
        /// handles them, and Dispose unsubscribes.
        /// </summary>
        private readonly IDataMixer _dataMixer;
        /// <summary>
        /// Its Status gates the launch, load and mod-update commands and the Steam-dependent
        /// options in the add and edit dialogs. Its StatusChanged event makes the commands
        /// re-evaluate whether they can run.
        /// </summary>
        private readonly SteamStatusService _steamStatusService;

        // Ticks once per second to drive the live relative-time columns (LastSeen, LastPlayedAt).
        private readonly DispatcherTimer _serverClockTimer;

        // UI State
        private bool _isLoading;
        private bool _isLaunching;
        private bool _isRefreshing;
        /// <summary>
        /// RefreshCurrentIndex and RefreshTotal track bulk-refresh progress. While RefreshTotal is
        /// above zero, OnServerDataUpdated also leaves the status line to the bulk refresh.
        /// </summary>
        private int _refreshCurrentIndex;
        private int _refreshTotal;
        /// <summary>
        /// The ping and A2S counters, error counts and averages are diagnostics only. The handlers
        /// update the averages in their finally blocks as running means.
        /// </summary>
        private int _pingUpdateCount;
        private int _a2sUpdateCount;
        private int _pingErrorCount;
        private int _a2sErrorCount;
        /// <summary>
        /// Fraction from 0.0 to 1.0 of the refresh interval that has passed since the countdown
        /// last restarted. The 500 ms countdown tick sets it.
        /// </summary>
        private double _serverRefreshProgress;
        /// <summary>
        /// Created later, on the UI thread, by InitializeServerRefreshCountdownAsync, so it stays
        /// null until the interval setting has been read.
        /// </summary>
        private DispatcherTimer? _serverRefreshCountdownTimer;
        /// <summary>
        /// Localized labels for dialog choices, resolved once in the constructor. The Is...Option
        /// helpers compare dialog selections against these labels and against the English
        /// fallbacks, so a selection matches in either form.
        /// </summary>
        private readonly string _defaultOption;
        private readonly string _newOption;
        private readonly string _thisServerOption;
        private readonly string _thisServerOnlyOption;
        private readonly string _useDefaultOption;
        private readonly string _manualOption;
        private readonly string _autoUpdateOption;
        private readonly string _autoSkipOption;
        private readonly string _dayZVersionExperimentalOption;
        private readonly string _dayZVersionInternalOption;

        // Selection
        private ServerDisplayDto? _selectedServer;

        // Sorting
        private readonly ICollectionView _serversView;

        // Command guards
        private DateTime _lastLaunchRequestUtc = DateTime.MinValue;
        /// <summary>
        /// Shared by launch and load: a request that comes within 10 seconds of the last accepted
        /// one is refused.
        /// </summary>
        private static readonly TimeSpan LaunchDebounceWindow = TimeSpan.FromSeconds(10);

        private string _statusMessage = string.Empty;
        private string _searchText = string.Empty;
        private string _refreshProgress = string.Empty;

        private DateTime _lastPingUpdate = DateTime.MinValue;
        private DateTime _lastA2SUpdate = DateTime.MinValue;
        private TimeSpan _averagePingUpdateTime = TimeSpan.Zero;
        private TimeSpan _averageA2SUpdateTime = TimeSpan.Zero;

        // Server refresh timer and countdown
        private DateTime _lastServerRefresh = DateTime.UtcNow;
        /// <summary>
        /// Seconds between automatic refreshes. It is 30 until the settings are read and is never
        /// set below 30. The countdown measures from _lastServerRefresh above, which restarts when
        /// a bulk or single refresh starts or ends and each time an A2S result arrives.
        /// </summary>
        private int _serverRefreshIntervalSeconds = 30;
        private string _serverRefreshTooltip = string.Empty;

        /// <summary>
        /// Resolves the option labels, wires the filtered view, builds the commands, subscribes to
        /// ping, A2S and Steam events, starts the clock timer and queues the countdown setup on the
        /// thread pool. Nothing is loaded here; the owner calls InitializeAsync afterwards. Only
        /// Dispose removes these subscriptions.
        /// </summary>
        public MainViewModelNew(
            ServerManagementService serverManagementService,
            IDialogService dialogService,
            ILocalizationService localizationService,
            ILogger<MainViewModelNew> logger,
            IServiceProvider serviceProvider,
            PingService pingService,
            IBackgroundTaskCoordinator taskCoordinator,
            IDatabaseInitializationService dbInitService,
            ILauncherService launcherService,
            IDataMixer dataMixer,
            SteamStatusService steamStatusService)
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
            // Only this dependency is null-checked. The command predicates built below read its
            // Status on every requery, so a null would otherwise surface later as an exception
            // during requery.
            _steamStatusService = steamStatusService ?? throw new ArgumentNullException(nameof(steamStatusService));
            _defaultOption = Localize("Common_Option_Default", "Default");
            _newOption = Localize("Common_Option_New", "New...");
            _thisServerOption = Localize("Common_Option_ThisServer", "This Server");
            _thisServerOnlyOption = Localize("Common_Option_ThisServerOnly", "This Server Only");
            _useDefaultOption = Localize("Common_Option_UseDefault", "Use Default");
            _manualOption = Localize("Settings_FixMods_Manual", "Manual");
            _autoUpdateOption = Localize("Settings_FixMods_AutoUpdate", "Auto Update");
            _autoSkipOption = Localize("Settings_FixMods_AutoSkip", "Auto Skip");
            _dayZVersionExperimentalOption = Localize("DayZVersion_Experimental", "Experimental");
            _dayZVersionInternalOption = Localize("DayZVersion_Internal", "Internal");

            // Initialize collections
            Servers = new ObservableCollection<ServerDisplayDto>();
            // The list binds to this default view through SortedServers. FilterServer runs for
            // every row each time the view is refreshed, and SearchText refreshes it on every
            // change.
            _serversView = CollectionViewSource.GetDefaultView(Servers);
            _serversView.Filter = FilterServer;

            // Initialize commands
            StatusMessage = Localize("ServerList_Status_Ready", "Ready");
            ServerRefreshTooltip = Localize("Status_RefreshNextCalculating", "Next refresh: calculating...");
            // Launch, load and mod-update can only run while Steam is online, and launch also
            // needs no launch to be in progress. The predicates are re-read after
            // CommandManager.InvalidateRequerySuggested, which the code calls after each relevant
            // state change.
            LoadServersCommand = new RelayCommand(async () => await LoadServersAsync());
            // Adding is disabled while IsLoading is set, so a second add cannot start while a
            // load, add, update, remove or launch holds the flag.
            AddServerCommand = new RelayCommand(AddServer, () => !IsLoading);
            ImportServerCommand = new RelayCommand(async () => await ImportServerAsync());
            RefreshAllServersCommand = new RelayCommand(async () => await RefreshAllServersAsync());
            RemoveServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await RemoveServerAsync(server), (server) => server != null);
            RefreshServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await RefreshServerAsync(server!), (server) => server != null);
            EditServerCommand = new RelayCommand<ServerDisplayDto>(EditServer, (server) => server != null);
            ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
            CopyServerInfoCommand = new RelayCommand<ServerDisplayDto>(CopyServerInfo, (server) => server != null);
            LaunchServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await LaunchServerAsync(server!), (server) => server != null && !IsLaunching && _steamStatusService.Status == SteamStatus.Online);
            LoadServerCommand = new RelayCommand<ServerDisplayDto>(async (server) => await LoadServerAsync(server!), (server) => server != null && _steamStatusService.Status == SteamStatus.Online);
            UpdateServerModsCommand = new RelayCommand<ServerDisplayDto>(async (server) => await UpdateServerModsAsync(server!), (server) => server != null && _steamStatusService.Status == SteamStatus.Online);
            ShowServerDetailsCommand = new RelayCommand<ServerDisplayDto>(ShowServerDetails, (server) => server != null);
            ExportServerToClipboardCommand = new RelayCommand<ServerDisplayDto>(ExportServerToClipboard, (server) => server != null);
            ExportServerToFileCommand = new RelayCommand<ServerDisplayDto>(async (server) => await ExportServerToFileAsync(server), (server) => server != null);
            ExportServerAsUrlCommand = new RelayCommand<ServerDisplayDto>(ExportServerAsUrl, (server) => server != null);
            AddToDiscoveryCommand = new RelayCommand<ServerDisplayDto>(async (server) => await AddToDiscoveryAsync(server), s => s != null);

            // Subscribe to service events
            _pingService.OnPingUpdated += OnPingUpdated;
            _dataMixer.ServerDataUpdated += OnServerDataUpdated;
            _steamStatusService.StatusChanged += OnSteamStatusChanged;

            // Drive the live relative-time columns (LastSeen, LastPlayedAt). Only recreates the
            // display strings; the refreshed/pinged data itself is unchanged.
            _serverClockTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Each tick only asks every row to re-raise its relative-time text; the refreshed and
            // pinged data is untouched. Background priority lets input and rendering go first.
            _serverClockTimer.Tick += (_, _) =>
            {
                foreach (var server in Servers)
                {
                    server.NotifyClockTick();
                }
            };
            _serverClockTimer.Start();

            // Subscribe to import notifier events
            try
            {
                // GetService returns null when the notifier isn't registered. When it is
                // registered, every change it announces reloads the list through OnServersChanged.
                if (_serviceProvider.GetService(typeof(ServerChangeNotifier)) is ServerChangeNotifier notifier)
                {
                    notifier.ServersChanged += OnServersChanged;
                }
            }
            catch { /* notifier optional */ }

            // Initialize timer
            _ = Task.Run(async () => await InitializeServerRefreshCountdownAsync());
        }

        // Properties
        public ObservableCollection<ServerDisplayDto> Servers { get; }

        /// <summary>
        /// Each change to a non-null row starts a ping in the background, so the selected row's
        /// latency is fresh. Setting the same row again does nothing, because SetProperty then
        /// returns false.
        /// </summary>
        public ServerDisplayDto? SelectedServer
        {
            get => _selectedServer;
            set
            {
                if (SetProperty(ref _selectedServer, value))
                {
                    if (value != null)
                    {
                        _ = Task.Run(async () => await PingServerAsync(value));
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the filtered default view. A change event for it is raised after merges and live
        /// updates so bindings re-read it.
        /// </summary>
        public ICollectionView SortedServers => _serversView;

        /// <summary>
        /// A blank search shows every row. Otherwise the trimmed query is matched
        /// case-insensitively as a substring of the name fields, address, map and about text, then
        /// against each mod's name, and finally as a plain substring of each nonzero workshop ID.
        /// Example: the query ' 4123 ' trims to '4123' and matches a mod whose ID is 941235.
        /// </summary>
        private bool FilterServer(object item)
        {
            if (item is not ServerDisplayDto d)
            {
                return false;
            }

            var q = SearchText;
            if (string.IsNullOrWhiteSpace(q))
            {
                return true;
            }

            q = q.Trim();

            bool Contains(string? s) =>
                !string.IsNullOrEmpty(s) && s.Contains(q, StringComparison.OrdinalIgnoreCase);

            if (Contains(d.Name) || Contains(d.ServerName) || Contains(d.DisplayName) || Contains(d.IpAddress) || Contains(d.MapName) || Contains(d.AboutText))
            {
                return true;
            }

            var mods = d.Mods;
            if (mods != null)
            {
                foreach (var m in mods)
                {
                    if (m == null)
                    {
                        continue;
                    }

                    if (Contains(m.Name))
                    {
                        return true;
                    }

                    // ID 0 is skipped, so a mod with no ID cannot match a query such as '0'.
                    if (m.WorkshopId != 0UL && m.WorkshopId.ToString().Contains(q, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Also raises a change for IsBusy, which is derived from this flag and IsRefreshing.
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

        /// <summary>
        /// Forces a command requery because LaunchServerCommand's predicate reads IsLaunching.
        /// Without it the launch button would not re-enable when the window monitor clears the flag
        /// from its own task.
        /// </summary>
        public bool IsLaunching
        {
            get => _isLaunching;
            set
            {
                if (SetProperty(ref _isLaunching, value))
                {
                    OnPropertyChanged(nameof(IsBusy));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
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
        /// Launching is not part of this flag; it has its own IsLaunching property.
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
        /// Example: index 3 of total 12 gives 'Refreshing server 3 of 12...' or its localized form.
        /// A total of 0 clears the text, which is the state between bulk refreshes.
        /// </summary>
        private void UpdateRefreshProgress()
        {
            if (RefreshTotal > 0)
            {
                RefreshProgress = string.Format(
                    Localize("Status_RefreshProgress_Format", "Refreshing server {0} of {1}..."),
                    RefreshCurrentIndex,
                    RefreshTotal);
            }
            else
            {
                RefreshProgress = string.Empty;
            }
        }

        /// <summary>
        /// Refreshing the view runs FilterServer again over every row, so the list narrows as the
        /// user types.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    _serversView.Refresh();
                }
            }
        }

        /// <summary>
        /// Each real change also recomputes the tooltip, so the countdown text follows every tick
        /// that moves the progress.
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
        /// While any refresh is running, the tooltip says a refresh is in progress. Otherwise the
        /// remaining time is the interval minus the elapsed time, floored at zero. Under 60 seconds
        /// it shows whole seconds; F0 rounds, so 59.6 shows as 60. From 60 up it splits into
        /// minutes and seconds: 125 remaining gives 2m 5s. Zero remaining reads as refreshing now.
        /// </summary>
        private void UpdateServerRefreshTooltip()
        {
            if (IsRefreshing || Servers.Any(s => s.IsRefreshing))
            {
                ServerRefreshTooltip = Localize("Status_RefreshInProgress", "Refresh in progress...");
                return;
            }

            var secondsSinceLastRefresh = (DateTime.UtcNow - _lastServerRefresh).TotalSeconds;
            var secondsUntilNextRefresh = Math.Max(0, _serverRefreshIntervalSeconds - secondsSinceLastRefresh);

            if (secondsUntilNextRefresh <= 0)
            {
                ServerRefreshTooltip = Localize("Status_RefreshingNow", "Refreshing now...");
            }
            else if (secondsUntilNextRefresh < 60)
            {
                ServerRefreshTooltip = string.Format(
                    Localize("Status_RefreshNextSeconds_Format", "Next refresh in {0} seconds"),
                    secondsUntilNextRefresh.ToString("F0"));
            }
            else
            {
                var minutes = (int)(secondsUntilNextRefresh / 60);
                var seconds = (int)(secondsUntilNextRefresh % 60);
                ServerRefreshTooltip = string.Format(
                    Localize("Status_RefreshNextMinutes_Format", "Next refresh in {0}m {1}s"),
                    minutes,
                    seconds);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, started from the constructor. It reads the interval from
        /// the UpdateTimers key and falls back to the RefreshIntervalSeconds key (default '30').
        /// The timer is created inside Dispatcher.Invoke because a DispatcherTimer ticks on the
        /// dispatcher of the thread that created it.
        /// </summary>
        private async Task InitializeServerRefreshCountdownAsync()
        {
            try
            {
                var settingsService = _serviceProvider?.GetService<PelleZa.Services.SettingsService>();
                if (settingsService != null)
                {
                    var intervalString = await settingsService.GetSettingAsync("UpdateTimers.ServerRefreshIntervalSeconds", "");
                    if (string.IsNullOrEmpty(intervalString))
                    {
                        intervalString = await settingsService.GetSettingAsync("RefreshIntervalSeconds", "30");
                    }

                    // Values below 30 and unparsable text both become 30: '45' gives 45, while
                    // '10' or 'abc' give 30. Without a settings service the field keeps its
                    // initial 30.
                    if (int.TryParse(intervalString, out var interval) && interval >= 30)
                    {
                        _serverRefreshIntervalSeconds = interval;
                    }
                    else
                    {
                        _serverRefreshIntervalSeconds = 30;
                    }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    _serverRefreshCountdownTimer = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(500)
                    };
                    _serverRefreshCountdownTimer.Tick += (s, e) => UpdateServerRefreshCountdown();
                    _serverRefreshCountdownTimer.Start();
                    // The countdown starts at this moment, so the first automatic refresh comes
                    // one full interval after setup.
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
        /// Called every 500 ms. While any refresh is running it only updates the tooltip, so a
        /// second automatic refresh cannot start. Otherwise progress is the elapsed time divided by
        /// the interval, capped at 1: 15 s of a 30 s interval gives 0.5.
        /// </summary>
        private void UpdateServerRefreshCountdown()
        {
            if (IsRefreshing || Servers.Any(s => s.IsRefreshing))
            {
                UpdateServerRefreshTooltip();
                return;
            }

            var secondsSinceLastRefresh = (DateTime.UtcNow - _lastServerRefresh).TotalSeconds;
            var progress = Math.Min(1.0, secondsSinceLastRefresh / _serverRefreshIntervalSeconds);
            ServerRefreshProgress = progress;

            // At 1.0 a bulk refresh starts without being awaited. RefreshAllServersAsync sets
            // IsRefreshing and restarts the countdown before its first await, so the next tick
            // sees a refresh in progress and does not fire again.
            if (progress >= 1.0)
            {
                _ = RefreshAllServersAsync();
            }
        }

        // Commands
        public ICommand LoadServersCommand { get; }
        public ICommand AddServerCommand { get; }
        public ICommand ImportServerCommand { get; }
        public ICommand RefreshAllServersCommand { get; }
        public ICommand RemoveServerCommand { get; }
        public ICommand RefreshServerCommand { get; }
        public ICommand EditServerCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand CopyServerInfoCommand { get; }
        public ICommand LaunchServerCommand { get; }
        public ICommand LoadServerCommand { get; }
        public ICommand UpdateServerModsCommand { get; }
        public ICommand ShowServerDetailsCommand { get; }
        public ICommand ExportServerToClipboardCommand { get; }
        public ICommand ExportServerToFileCommand { get; }
        public ICommand ExportServerAsUrlCommand { get; }
        public ICommand AddToDiscoveryCommand { get; }

        /// <summary>
        /// Initialize the ViewModel by loading data
        /// </summary>
        public async Task InitializeAsync()
        {
            // Must run once after construction. It loads the rows and schedules a startup A2S
            // refresh two seconds later unless the a2s subsystem is disabled. It then starts the
            // periodic and immediate ping tasks through the coordinator, which Dispose can cancel.
            // Errors are logged and rethrown to the caller.
            var initStartTime = DateTime.UtcNow;
            try
            {
                // 1. Check whether the database has been initialized
                if (!_dbInitService.IsInitialized)
                {
                    // The initialization check only logs. Loading goes ahead either way and relies
                    // on LoadServersAsync's own error handling.
                    _logger.LogInformation("Waiting for database initialization...");
                }

                // 2. Load servers from database
                await LoadServersAsync();

                // Trigger A2S refresh on startup to update server data (runs in background, doesn't block UI).
                // The A2S subsystem can be switched off without a rebuild with WELVAREN_DISABLE=a2s.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(2000); // Small delay to let UI load first

                        if (App.SubsystemDisabled("a2s"))
                        {
                            _logger.LogWarning("Startup A2S refresh SKIPPED by WELVAREN_DISABLE=a2s");
                            return;
                        }

                        _logger.LogInformation("Triggering A2S refresh on startup to update server data");
                        await RefreshAllServersAsync();
                        _logger.LogInformation("Startup A2S refresh completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during startup A2S refresh");
                    }
                });

                // 3. Start background pinging via coordinator
                await _taskCoordinator.StartTaskAsync("PeriodicPing", async ct =>
                {
                    // Both ping tasks begin by pinging every row. Only the periodic one repeats,
                    // every 10 seconds, until the coordinator cancels its token.
                    await StartPeriodicPingAsync(ct);
                });

                // 4. Start immediate ping via coordinator
                await _taskCoordinator.StartTaskAsync("ImmediatePing", async ct =>
                {
                    await PingAllServersImmediatelyAsync(ct);
                });

                var initDuration = (DateTime.UtcNow - initStartTime).TotalMilliseconds;
                _logger.LogInformation("ViewModel InitializeAsync finished.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during ViewModel InitializeAsync.");
                throw;
            }
        }


        /// <summary>
        /// Import flow: the paste dialog supplies JSON, ParseExportFile identifies its type, and
        /// only 'Server' exports continue. The importer parses the data and checks for a duplicate;
        /// a duplicate with a known entry only offers to launch that entry and never imports.
        /// Otherwise the details dialog previews the server, and only after confirmation is it
        /// imported and the list reloaded. A missing service or a cancelled dialog ends the flow,
        /// with a message or silently.
        /// </summary>
        private async Task ImportServerAsync()
        {
            try
            {
                var importDialog = new Dialogs.BaseImportDialog
                {
                    Owner = Application.Current.MainWindow
                };
                if (importDialog.ShowDialog() != true)
                {
                    return;
                }

                var jsonContent = importDialog.JsonContent;
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    _dialogService.ShowMessage("Message_NoJsonContent", "Message_ImportError");
                    return;
                }

                var importService = _serviceProvider?.GetService<ServerImportExportService>();
                if (importService == null)
                {
                    _dialogService.ShowMessage("Message_ImportServiceUnavailable", "Common_Error");
                    return;
                }

                // The export type decides the branch, and the display name and raw data are handed
                // on to the importer as they are.
                var (exportType, displayName, exportData) = importService.ParseExportFile(jsonContent);

                if (exportType != "Server")
                {
                    _dialogService.ShowError(string.Format(Localize("Message_UnsupportedExportType", "Unsupported export type: {0}"), exportType), "Message_ImportError", MessageBoxButton.OK);
                    return;
                }

                var serverImporter = _serviceProvider?.GetService<ServerImporter>();
                if (serverImporter == null)
                {
                    _dialogService.ShowMessage("Message_ServerImporterUnavailable", "Common_Error");
                    return;
                }
                
                var parsedResult = await serverImporter.ParseImportDataAsync(exportData, displayName);
                var context = new ImportContext { AdditionalData =  parsedResult.AdditionalData};
                // The duplicate check receives the parsed profile together with a context that
                // carries the importer's additional data.
                var duplicateCheck = await serverImporter.CheckForDuplicatesAsync(parsedResult.Profile, context);
                
                if (duplicateCheck.IsDuplicate && duplicateCheck.ExistingProfile != null)
                {
                    var existingServer = duplicateCheck.ExistingProfile;
                    var duplicateDialog = new Dialogs.ServerDuplicateDialog
                    {
                        Owner = Application.Current.MainWindow
                    };
                    
                    if (duplicateDialog.ShowDialog() == true && duplicateDialog.ShouldLaunch)
                    {
                        // If no row has the existing entry's Id, the list is reloaded once and
                        // searched again. If it is still missing, nothing is launched.
                        var serverDisplayDto = Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                        if (serverDisplayDto != null)
                        {
                            await LaunchServerAsync(serverDisplayDto);
                        }
                        else
                        {
                            await LoadServersAsync();
                            var refreshed = Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                            if (refreshed != null)
                            {
                                await LaunchServerAsync(refreshed);
                            }
                        }
                    }
                    return;
                }
                
                // The address, ports and version for the preview dialog come only from
                // ServerImportAdditionalData. Any other shape stops the import with a message.
                var serverData = parsedResult.AdditionalData as ServerImportAdditionalData;
                if (serverData == null)
                {
                    _dialogService.ShowMessage("Message_InvalidServerImportData", "Common_Error");
                    return;
                }

                var dataMixer = _serviceProvider?.GetService<IDataMixer>();
                var steamWorkshopApiService = _serviceProvider?.GetService<SteamWorkshopApiService>();
                var serverModIntegrationService = _serviceProvider?.GetService<ServerModIntegrationService>();
                var serverDetailsDialogLogger = _serviceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<Dialogs.ServerDetailsDialog>>();
                
                // The details dialog is built from the imported address, ports and version plus
                // the mixer, workshop and mod services. Its result decides whether the import goes
                // ahead.
                var serverDetailsDialog = new ServerDetailsDialog(
                    serverData.IpAddress,
                    serverData.GamePort,
                    serverData.QueryPort,
                    serverData.DayZVersionType,
                    true,
                    null,
                    serverDetailsDialogLogger,
                    dataMixer,
                    steamWorkshopApiService,
                    serverModIntegrationService)
                {
                    Owner = Application.Current.MainWindow
                };
                
                if (serverDetailsDialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    // UpdateIfExists false leaves existing entries untouched. This inner catch
                    // reports failures of the import step itself, while parse and dialog failures
                    // reach the outer catch.
                    var importOptions = new ImportOptions { UpdateIfExists = false };
                    await serverImporter.ImportAsync(parsedResult, importOptions);
                    
                    await LoadServersAsync();
                    
                    _dialogService.ShowMessage("Message_ServerImported", "Message_ImportComplete");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import server");
                    _dialogService.ShowError(string.Format(Localize("Message_FailedToImportServer", "Failed to import server: {0}"), ex.Message), "Message_ImportError", MessageBoxButton.OK);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing server");
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorImportingServer", "Error importing server: {0}"), ex.Message), "Common_Error");
            }
        }

        /// <summary>
        /// When Steam is offline the user may still continue, but profile overrides are turned off
        /// in the dialog. SaveProfileOverrideAsync depends on resolving a Steam account. The
        /// dialog's values are handed to AddNewServerAsync without awaiting, and that method shows
        /// its own errors.
        /// </summary>
        private void AddServer()
        {
            try
            {
                _logger.LogInformation("AddServer command executed.");

                var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
                if (steamStatusService.Status != SteamStatus.Online)
                {
                    var result = DialogHelper.ShowWarning("Dialog_SteamRequired_Message", "Dialog_SteamRequired_Title", MessageBoxButton.OKCancel);

                    if (result == MessageBoxResult.Cancel)
                    {
                        _logger.LogInformation("Add Server cancelled - user will connect to Steam first");
                        return;
                    }

                    _logger.LogInformation("User chose to continue without Steam - profile overrides will be disabled");
                }

                var validationService = _serviceProvider.GetRequiredService<ValidationService>();
                var securityService = _serviceProvider.GetRequiredService<SecurityService>();
                var dialogLogger = _serviceProvider.GetRequiredService<ILogger<Dialogs.AddServerDialog>>();

                var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
                var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                var serverDiscoveryService = _serviceProvider.GetRequiredService<ServerDiscoveryService>();
                var dataMixer = _serviceProvider.GetRequiredService<IDataMixer>();
                
                var addServerDialog = new Dialogs.AddServerDialog(validationService, securityService, _serviceProvider, dialogLogger, profileOverrideService, serverGroupService, serverDiscoveryService, dataMixer)
                {
                    Owner = Application.Current.MainWindow
                };

                if (steamStatusService.Status != SteamStatus.Online)
                {
                    addServerDialog.EnableProfileOverride = false;
                }

                if (addServerDialog.ShowDialog() == true)
                {
                    // The version comes from the server the dialog discovered. A server typed in
                    // manually counts as Retail.
                    var dayZVersionType = addServerDialog.DiscoveredServer?.Version ?? DayZVersionType.Retail;
                    _ = AddNewServerAsync(
                        addServerDialog.IpAddress,
                        addServerDialog.GamePort,
                        addServerDialog.QueryPort,
                        dayZVersionType,
                        addServerDialog.ServerName,
                        addServerDialog.AllowNameOverride,
                        addServerDialog.UseDiscoverName,
                        addServerDialog.SelectedServerGroupOption,
                        addServerDialog.EnableProfileOverride,
                        addServerDialog.SelectedPlayerNameOption,
                        addServerDialog.SelectedDayZProfileOption,
                        addServerDialog.ProfileTarget,
                        addServerDialog.EnableModFixBehaviorOverride,
                        addServerDialog.SelectedFixModsBehaviorOption,
                        addServerDialog.AutoLaunchAfterFix,
                        addServerDialog.SelectedModFixBehaviorTargetOption);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddServer command: {Message}", ex.Message);

                // The dialog service is resolved again here, and ?. skips the message when it
                // isn't registered.
                var dialogService = _serviceProvider.GetService<Services.Contracts.IDialogService>();
                dialogService?.ShowError(
                    string.Format(_localizationService.GetString("Message_ErrorOpeningAddServerDialog"), ex.Message),
                    "Common_Error",
                    MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Saves the new entry, optionally assigns a group, adds a display row, and then applies
        /// the profile and mod-fix overrides. A null result from the service is reported as 'may
        /// already exist'. IsLoading covers the whole sequence, and finally clears it even on the
        /// early return in the mod-fix branch.
        /// </summary>
        public async Task AddNewServerAsync(
            string ipAddress,
            int gamePort,
            int queryPort,
            DayZVersionType dayZVersionType,
            string serverName = "",
            bool allowNameOverride = true,
            bool useDiscoverName = false,
            string? selectedServerGroupOption = null,
            bool enableProfileOverride = false,
            string? playerNameOption = null,
            string? dayZProfileOption = null,
            ProfileTarget profileTarget = ProfileTarget.All,
            bool enableModFixBehaviorOverride = false,
            string? fixModsBehaviorOption = null,
            bool autoLaunchAfterFix = false,
            string? modFixBehaviorTargetOption = null)
        {
            IsLoading = true;
            StatusMessage = string.Format(Localize("Status_AddingServer", "Adding server {0}:{1}..."), ipAddress, gamePort);
            try
            {
                var newServer = await _serverManagementService.AddServerAsync(ipAddress, gamePort, queryPort, serverName, allowNameOverride, dayZVersionType, discoveredServerId: null, useDiscoverName: useDiscoverName);

                if (newServer != null)
                {
                    // Group assignment is skipped for an empty choice or 'Default'. A group name
                    // that can't be found leaves the server in its initial group without a
                    // message.
                    if (!string.IsNullOrEmpty(selectedServerGroupOption) && !IsDefaultOption(selectedServerGroupOption))
                    {
                        var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                        var group = await serverGroupService.GetGroupByNameAsync(selectedServerGroupOption);
                        if (group != null)
                        {
                            newServer.GroupId = group.Id;
                            await _serverManagementService.UpdateServerGroupAsync(newServer.Id, group.Id);

                            // Without an explicit profile override the server relies on its
                            // group's overrides. The call below only checks for them and logs.
                            if (!enableProfileOverride)
                            {
                                await InheritGroupProfileOverridesAsync(newServer.Id, group.Id);
                            }
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The row is built here rather than through CreateServerDisplayDto. Mods,
                        // AllowNameOverride, UseDiscoverName, QueryLatencyMs and
                        // DiscoveredServerId keep their defaults until the next LoadServersAsync
                        // fills them from the database.
                        Servers.Add(new ServerDisplayDto
                        {
                            Id = newServer.Id,
                            Name = newServer.Name,
                            IpAddress = newServer.IpAddress,
                            GamePort = newServer.GamePort,
                            QueryPort = newServer.QueryPort,
                            PlayerCount = newServer.PlayerCount,
                            MaxPlayers = newServer.MaxPlayers,
                            QueueCount = newServer.QueueCount,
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
                            ServerType = newServer.ServerType,
                            IsRoleplay = newServer.IsRoleplay,
                            WipeDate = newServer.WipeDate,
                            RequiredDlcFlags = newServer.RequiredDlcFlags,
                            LastReachableAt = newServer.LastReachableAt,
                            Password = newServer.Password,
                            DayZVersionType = newServer.DayZVersionType,
                            ServerTime = newServer.ServerTime,
                            TimeAcceleration = newServer.TimeAcceleration,
                            NightTimeAcceleration = newServer.NightTimeAcceleration,
                            GroupId = newServer.GroupId,
                        });
                    });
                    // Refreshing the view applies the current search filter to the new row.
                    _serversView.Refresh();

                    _logger.LogDebug("Server {ServerName} added successfully.", newServer.Name);
                    _logger.LogInformation("Server added: {ServerName} ({IpAddress}:{GamePort})", newServer.Name, newServer.IpAddress, newServer.GamePort);

                    if (enableProfileOverride)
                    {
                        await SaveProfileOverrideAsync(newServer.Id, playerNameOption, dayZProfileOption, profileTarget);
                    }
                    // The mod-fix behavior is written directly to the database: to the server row
                    // when the target is 'This Server', otherwise to the group named by the target
                    // option.
                    if (enableModFixBehaviorOverride)
                    {
                        // 'Use Default' and unrecognized options resolve to null, which stores no
                        // override.
                        var fixModsBehaviorOverride = ResolveFixModsBehaviorOption(fixModsBehaviorOption);
                        var contextFactory = _serviceProvider.GetRequiredService<IDbContextFactory<WelvarenDbContext>>();
                        using var context = await contextFactory.CreateDbContextAsync();

                            if (IsThisServerOption(modFixBehaviorTargetOption))
                            {
                                var serverEntity = await context.Servers.FirstOrDefaultAsync(s => s.Id == newServer.Id);
                                if (serverEntity != null)
                                {
                                    serverEntity.FixModsBehaviorOverride = fixModsBehaviorOverride;
                                    serverEntity.AutoLaunchAfterFix = autoLaunchAfterFix;
                                    await context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                                // An empty target ends AddNewServerAsync here. The server and its
                                // group assignment are already saved, and finally still clears
                                // IsLoading.
                                if (string.IsNullOrWhiteSpace(modFixBehaviorTargetOption))
                                {
                                    _logger.LogWarning("Mod fix behavior target option was empty; skipping group override save.");
                                    return;
                                }

                                var group = await serverGroupService.GetGroupByNameAsync(modFixBehaviorTargetOption);
                                if (group != null)
                                {
                                    var groupEntity = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == group.Id);
                                    if (groupEntity != null)
                                    {
                                        groupEntity.FixModsBehaviorOverride = fixModsBehaviorOverride;
                                        groupEntity.AutoLaunchAfterFix = autoLaunchAfterFix;
                                        await context.SaveChangesAsync();
                                    }
                                }
                            }
                        
                    }
                }
                else
                {
                    StatusMessage = Localize("Message_Discover_AddServerExists", "Failed to add server. It may already exist.");
                    _dialogService.ShowMessage("Message_FailedToAddServer", "Common_Error");
                    _logger.LogWarning("Failed to add server {IpAddress}:{GamePort}. It may already exist.", ipAddress, gamePort);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding new server {IpAddress}:{GamePort}.", ipAddress, gamePort);
                StatusMessage = string.Format(Localize("Message_ErrorAddingServer", "Error adding server: {0}"), ex.Message);
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorAddingServer", "Error adding server: {0}"), ex.Message), "Common_Error");
            }
            finally
            {
                IsLoading = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Reads all servers, skips local-launch rows, and merges the rest into Servers by Id on
        /// the UI thread. Enrichment from the discovery directory then runs in the background
        /// without blocking: address changes are offered through dialogs, and website, invite and
        /// about fields are copied onto matching rows. The status text reports the row count.
        /// </summary>
        public async Task LoadServersAsync()
        {
            IsLoading = true;
            StatusMessage = Localize("Status_LoadingServers", "Loading servers from database...");
            try
            {
                var servers = await _serverManagementService.GetAllServersAsync();

                var serverDisplayDtos = new System.Collections.Generic.List<ServerDisplayDto>();
                foreach (var server in servers)
                {
                    if (server.IpAddress == "127.0.0.1" && server.GamePort == 0)
                    {
                        _logger.LogDebug("Filtered out local launch server: ID={ServerId}, Name={Name}", server.Id, server.Name);
                        continue;
                    }

                    serverDisplayDtos.Add(CreateServerDisplayDto(server));
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Keyed by Id. UpdateServerDisplayDto copies every field from a fresh row onto
                    // a matching existing one, so existing row objects can be updated in place
                    // rather than replaced.
                    PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
                        Servers,
                        serverDisplayDtos,
                        s => s.Id,
                        UpdateServerDisplayDto);
                    OnPropertyChanged(nameof(SortedServers));
                });

                // The enrichment reads the directory data stored in the database. Its errors are
                // logged as warnings and never reach the load result.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var discoverService = _serviceProvider?.GetService<PelleZa.Services.WebsiteServerDiscoveryService>();
                        if (discoverService != null)
                        {
                            var discoveredServers = await discoverService.GetDiscoveredServersFromDatabaseAsync();
                            if (discoveredServers != null && discoveredServers.Count > 0)
                            {
                                var addressChanges = await _serverManagementService.SyncEnrichmentFromDiscoverAsync(discoveredServers);
                                if (addressChanges.Count > 0)
                                {
                                    // The address-change dialogs run inside one dispatcher
                                    // callback, handled in order with one modal dialog at a time.
                                    // A server marked as suppressed is skipped, and the suppress
                                    // choice is saved before the update choice is applied. Only
                                    // the IP and game port change; the query port stays as stored.
                                    await await Application.Current.Dispatcher.InvokeAsync(async () =>
                                    {
                                        foreach (var change in addressChanges)
                                        {
                                            if (await _serverManagementService.IsAddressChangeSuppressedAsync(change.ServerId))
                                                continue;

                                            var dialog = new ServerAddressChangedDialog
                                            {
                                                ServerName = change.ServerName,
                                                OldAddress = $"{change.OldIp}:{change.OldPort}",
                                                NewAddress = $"{change.NewIp}:{change.NewPort}"
                                            };
                                            dialog.ShowDialog();

                                            if (dialog.SuppressFutureChanges)
                                            {
                                                await _serverManagementService.SuppressAddressChangeAsync(change.ServerId);
                                            }

                                            if (dialog.UserChoseUpdate)
                                            {
                                                await _serverManagementService.UpdateServerAddressAsync(change.ServerId, change.NewIp, change.NewPort);
                                                var serverDto = Servers.FirstOrDefault(s => s.Id == change.ServerId);
                                                if (serverDto != null)
                                                {
                                                    serverDto.IpAddress = change.NewIp;
                                                    serverDto.GamePort = change.NewPort;
                                                }
                                            }
                                        }
                                    });
                                }

                                // Rows match directory entries by IP and game port. The
                                // directory's values replace the local ones, with null becoming
                                // empty, so a field that is blank in the directory is cleared
                                // here. A row counts as enriched when it ends up with a website or
                                // an invite, and the debug log records only links that were newly
                                // gained.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    int enrichedCount = 0;
                                    foreach (var server in Servers)
                                    {
                                        var match = discoveredServers.FirstOrDefault(ds =>
                                            ds.ServerIp == server.IpAddress &&
                                            ds.ServerPort == server.GamePort);
                                        if (match != null)
                                        {
                                            bool hadWebsite = !string.IsNullOrWhiteSpace(server.WebsiteUrl);
                                            bool hadDiscord = !string.IsNullOrWhiteSpace(server.DiscordInvite);

                                            server.WebsiteUrl = match.WebsiteUrl ?? string.Empty;
                                            server.DiscordInvite = match.DiscordInvite ?? string.Empty;
                                            server.AboutText = match.AboutText ?? string.Empty;

                                            bool nowHasWebsite = !string.IsNullOrWhiteSpace(server.WebsiteUrl);
                                            bool nowHasDiscord = !string.IsNullOrWhiteSpace(server.DiscordInvite);

                                            if (nowHasWebsite || nowHasDiscord)
                                            {
                                                enrichedCount++;
                                            }

                                            if ((!hadWebsite && nowHasWebsite) || (!hadDiscord && nowHasDiscord))
                                            {
                                                _logger.LogDebug("Enriched server {ServerName} ({Ip}:{Port}) - Website: {HasWebsite}, Discord: {HasDiscord}",
                                                    server.Name, server.IpAddress, server.GamePort, nowHasWebsite, nowHasDiscord);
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
                    catch (Exception discoverEx)
                    {
                        _logger.LogWarning(discoverEx, "Failed to populate Discover data for servers");
                    }
                });

                // Servers.Count is read after the merge. The background enrichment changes fields
                // but never the number of rows.
                if (Servers.Count == 0)
                {
                    StatusMessage = Localize("Status_NoServersFound", "No servers found. Add some servers to get started.");
                }
                else
                {
                    StatusMessage = string.Format(Localize("Status_LoadedServers", "Loaded {0} servers."), Servers.Count);
                    _logger.LogDebug("LoadServersAsync finished. Loaded {ServerCount} servers.", Servers.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading servers from database.");
                StatusMessage = string.Format(Localize("Message_ErrorLoadingServers", "Error loading servers: {0}"), ex.Message);
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorLoadingServers", "Error loading servers: {0}"), ex.Message), "Common_Error");
            }
            finally
            {
                IsLoading = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Maps a stored server to a row. IsFavorite is always false, null link texts become empty,
        /// and mods are copied into new model objects with the workshop ID cast to ulong. Select
        /// requires ServerMods to be non-null on the entity.
        /// </summary>
        private static ServerDisplayDto CreateServerDisplayDto(Data.Entities.Server server) => new()
        {
            Id = server.Id,
            Name = server.Name,
            IpAddress = server.IpAddress,
            GamePort = server.GamePort,
            QueryPort = server.QueryPort,
            PlayerCount = server.PlayerCount,
            MaxPlayers = server.MaxPlayers,
            QueueCount = server.QueueCount,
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
            AllowNameOverride = server.AllowNameOverride,
            UseDiscoverName = server.UseDiscoverName,
            WebsiteUrl = server.WebsiteUrl ?? string.Empty,
            DiscordInvite = server.DiscordInvite ?? string.Empty,
            AboutText = server.AboutText ?? string.Empty,
            ServerVersion = server.ServerVersion,
            Environment = server.Environment,
            Visibility = server.Visibility,
            Keywords = server.Keywords,
            ServerType = server.ServerType,
            IsRoleplay = server.IsRoleplay,
            WipeDate = server.WipeDate,
            LastReachableAt = server.LastReachableAt,
            Password = server.Password,
            DayZVersionType = server.DayZVersionType,
            RequiredDlcFlags = server.RequiredDlcFlags,
            ServerTime = server.ServerTime,
            TimeAcceleration = server.TimeAcceleration,
            NightTimeAcceleration = server.NightTimeAcceleration,
            GroupId = server.GroupId,
            DiscoveredServerId = server.DiscoveredServerId,
            Mods = server.ServerMods.Select(sm => new Models.ServerMod { WorkshopId = (ulong)sm.WorkshopId, Name = sm.Name, ModHash = sm.ModHash }).ToList()
        };

        /// <summary>
        /// Copies every field except Id from source to target. Mods receives the source list
        /// itself, not a copy. Fields not listed here, such as IsRefreshing, SteamId and GameId,
        /// keep the target's current values.
        /// </summary>
        private static void UpdateServerDisplayDto(ServerDisplayDto target, ServerDisplayDto source)
        {
            target.Name = source.Name;
            target.IpAddress = source.IpAddress;
            target.GamePort = source.GamePort;
            target.QueryPort = source.QueryPort;
            target.PlayerCount = source.PlayerCount;
            target.MaxPlayers = source.MaxPlayers;
            target.QueueCount = source.QueueCount;
            target.PingMs = source.PingMs;
            target.QueryLatencyMs = source.QueryLatencyMs;
            target.MapName = source.MapName;
            target.IsOnline = source.IsOnline;
            target.IsFavorite = source.IsFavorite;
            target.LastSeen = source.LastSeen;
            target.LastPlayedAt = source.LastPlayedAt;
            target.RebootIntervalMinutes = source.RebootIntervalMinutes;
            target.RebootBaseTimeLocal = source.RebootBaseTimeLocal;
            target.ShowRebootAsCountdown = source.ShowRebootAsCountdown;
            target.AllowNameOverride = source.AllowNameOverride;
            target.UseDiscoverName = source.UseDiscoverName;
            target.WebsiteUrl = source.WebsiteUrl;
            target.DiscordInvite = source.DiscordInvite;
            target.AboutText = source.AboutText;
            target.ServerVersion = source.ServerVersion;
            target.Environment = source.Environment;
            target.Visibility = source.Visibility;
            target.Keywords = source.Keywords;
            target.ServerType = source.ServerType;
            target.IsRoleplay = source.IsRoleplay;
            target.WipeDate = source.WipeDate;
            target.LastReachableAt = source.LastReachableAt;
            target.Password = source.Password;
            target.DayZVersionType = source.DayZVersionType;
            target.RequiredDlcFlags = source.RequiredDlcFlags;
            target.ServerTime = source.ServerTime;
            target.TimeAcceleration = source.TimeAcceleration;
            target.NightTimeAcceleration = source.NightTimeAcceleration;
            target.GroupId = source.GroupId;
            target.DiscoveredServerId = source.DiscoveredServerId;
            target.Mods = source.Mods;
        }

        #region Command Implementations

        /// <summary>
        /// Asks for confirmation with the server's name inserted into the localized message. The
        /// entry is deleted from the database first, and the row is dropped only when that
        /// succeeds, so a failed delete leaves the list unchanged.
        /// </summary>
        private async Task RemoveServerAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            var confirmMessage = _localizationService.GetString("Message_ConfirmDeleteServer");
            var confirmTitle = _localizationService.GetString("Message_ConfirmDelete");
            
            if (_dialogService.ShowConfirmation(string.Format(confirmMessage, server.Name), confirmTitle))
            {
                IsLoading = true;
                StatusMessage = string.Format(Localize("Status_RemovingServer", "Removing server {0}..."), server.Name);

                try
                {
                    var success = await _serverManagementService.RemoveServerAsync(server.Id);
                    if (success)
                    {
                        // Removal runs on the UI thread because Servers is bound to the view.
                        var removed = Application.Current.Dispatcher.Invoke(() => Servers.Remove(server));
                        OnPropertyChanged(nameof(SortedServers));
                        StatusMessage = Localize("Status_ServerRemoved", "Server removed.");
                        _logger.LogInformation("Server {ServerName} removed successfully.", server.Name);
                    }
                    else
                    {
                        _dialogService.ShowMessage("Message_FailedToRemoveServer", "Common_Error");
                        _logger.LogWarning("Failed to remove server {ServerId}.", server.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error removing server {ServerName}.", server.Name);
                    _dialogService.ShowMessage(string.Format(Localize("Message_ErrorRemovingServer", "Error removing server: {0}"), ex.Message), "Common_Error");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Marks every row as refreshing, refreshes a snapshot of the IDs through the service with
        /// two callbacks, and clears any remaining flags at the end. Both callbacks are posted to
        /// the dispatcher at Background priority. The data callback clears each row's flag as its
        /// result arrives and copies the fields. The finally block restarts the countdown and
        /// resets the progress.
        /// </summary>
        private async Task RefreshAllServersAsync()
        {
            IsRefreshing = true;
            RefreshCurrentIndex = 0;
            RefreshTotal = 0;
            RefreshProgress = string.Empty;
            StatusMessage = Localize("Status_RefreshStarting", "Starting server refresh...");
            // Restarting the countdown before the first await keeps the 500 ms tick from starting
            // another bulk refresh meanwhile.
            _lastServerRefresh = DateTime.UtcNow;
            ServerRefreshProgress = 0;

            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var server in Servers)
                {
                    server.IsRefreshing = true;
                }
            });
            try
            {
                // The ID list is a snapshot, so rows added during the refresh are not queried in
                // this pass.
                var serverIds = Servers.Select(s => s.Id).ToList();
                var serverCount = serverIds.Count;
                RefreshTotal = serverCount;
                StatusMessage = string.Format(Localize("Status_FoundServersToRefresh", "Found {0} servers to refresh."), serverCount);

                // Receives the service's current and total counts, and its text replaces the
                // status line while the refresh runs.
                Action<int, int> reportProgress = (current, total) =>
                {
                    Application.Current.Dispatcher.InvokeAsync(
                        () =>
                        {
                            RefreshCurrentIndex = current;
                            RefreshTotal = total;
                            UpdateRefreshProgress();
                            StatusMessage = RefreshProgress;
                        }, 
                        DispatcherPriority.Background);
                };

                Action<int, DataContracts.ServerData> onServerDataFetched = (serverId, serverData) =>
                {
                    Application.Current.Dispatcher.InvokeAsync(
                        () =>
                        {
                            var serverDto = Servers.FirstOrDefault(s => s.Id == serverId);
                            if (serverDto != null)
                            {
                                serverDto.IsRefreshing = false;

                                // A server counts as online when its result carries no error text.
                                // The player, max and queue counts change only for online results,
                                // so an unreachable server keeps its last known numbers.
                                var isOnline = string.IsNullOrEmpty(serverData.Error);

                                // As in the live update path, the name is replaced only when the
                                // row allows name overrides and does not use the directory name.
                                if (!serverDto.UseDiscoverName && serverDto.AllowNameOverride && !string.IsNullOrEmpty(serverData.ServerName))
                                {
                                    serverDto.Name = serverData.ServerName;
                                }
                                serverDto.MapName = serverData.Map;

                                if (isOnline)
                                {
                                    serverDto.PlayerCount = serverData.Players;
                                    serverDto.MaxPlayers = serverData.MaxPlayers;
                                    serverDto.QueueCount = serverData.Queue;
                                }

                                serverDto.ServerVersion = serverData.Version;
                                serverDto.QueryLatencyMs = serverData.QueryLatencyMs;
                                serverDto.IsOnline = isOnline;
                                var pingHalfSeconds = (double)serverData.QueryLatencyMs / 1000.0;
                                // LastSeen is the result's timestamp minus half the query latency.
                                // For 120 ms the code computes 0.12 s, halves it to 0.06 s and
                                // subtracts that from the timestamp.
                                serverDto.LastSeen = serverData.Timestamp.AddSeconds(-pingHalfSeconds / 2.0);
                                serverDto.Environment = serverData.Environment;
                                serverDto.Keywords = serverData.Keywords;
                                serverDto.SteamId = (long)serverData.SteamId;
                                // In-game time and the two accelerations are written only when
                                // present. Empty text or 0 keeps the previous value.
                                if (!string.IsNullOrEmpty(serverData.InGameTime))
                                {
                                    serverDto.ServerTime = serverData.InGameTime;
                                }
                                if (serverData.TimeAcceleration != 0)
                                {
                                    serverDto.TimeAcceleration = (float)serverData.TimeAcceleration;
                                }
                                if (serverData.NightTimeAcceleration != 0)
                                {
                                    serverDto.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                                }

                                // DLC flags are taken only from an online result that included a
                                // mod list.
                                if (isOnline && serverData.ModListAvailable)
                                {
                                    serverDto.RequiredDlcFlags = serverData.RequiredDlcFlags;
                                }
                            }
                        }, 
                        DispatcherPriority.Background);
                };

                // The service drives the pass and calls both callbacks. Any exception it throws
                // lands in the catch below, which clears every row's flag.
                await _serverManagementService.RefreshServersByIdsAsync(serverIds, progressCallback: reportProgress, serverUpdatedCallback: onServerDataFetched);

                StatusMessage = string.Format(Localize("Status_RefreshComplete", "Refresh complete. {0} servers updated."), serverCount);
                
                RefreshCurrentIndex = 0;
                RefreshTotal = 0;
                RefreshProgress = string.Empty;
                
                _logger.LogInformation("RefreshAllServersAsync finished.");

                // Rows whose data callback has not cleared their flag are cleared here, so no row
                // stays marked as refreshing after the pass.
                Application.Current.Dispatcher.Invoke(() =>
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
                StatusMessage = string.Format(Localize("Message_ErrorRefreshingAllServers", "Error refreshing servers: {0}"), ex.Message);
                
                RefreshCurrentIndex = 0;
                RefreshTotal = 0;
                RefreshProgress = string.Empty;
                
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorRefreshingAllServers", "Error refreshing all servers: {0}"), ex.Message), "Common_Error");
                
                // The error path clears every row's flag unconditionally and requeries commands,
                // so no row is left in the refreshing state.
                Application.Current.Dispatcher.Invoke(() =>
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
                // Runs on every path: clears the flag and restarts the countdown from now, so the
                // next automatic refresh comes one full interval after this one ends.
                IsRefreshing = false;
                _lastServerRefresh = DateTime.UtcNow;
                ServerRefreshProgress = 0;
                UpdateServerRefreshTooltip();
            }
        }

        /// <summary>
        /// Refreshes one server through the service, reads it back from the database and copies the
        /// stored fields onto the row. It also sets the shared IsRefreshing, which pauses the
        /// countdown, and restarts the countdown.
        /// </summary>
        private async Task RefreshServerAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            IsRefreshing = true;
            StatusMessage = string.Format(Localize("Status_RefreshingServer", "Refreshing server {0}..."), server.Name);
            server.IsRefreshing = true;
            _lastServerRefresh = DateTime.UtcNow;
            ServerRefreshProgress = 0;
            try
            {
                await _serverManagementService.RefreshServerAsync(server.Id);

                // Values are read back from the database rather than from the refresh call, so the
                // row shows what was stored. If the read returns null, only the row's flag is
                // cleared.
                var updatedServer = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (updatedServer != null)
                {
                    server.Name = updatedServer.Name;
                    server.PlayerCount = updatedServer.PlayerCount;
                    server.MaxPlayers = updatedServer.MaxPlayers;
                    server.PingMs = updatedServer.PingMs;
                    server.MapName = updatedServer.MapName;
                    server.IsOnline = updatedServer.IsOnline;
                    server.LastSeen = updatedServer.LastQueriedAt;
                    server.ServerVersion = updatedServer.ServerVersion;
                    server.Environment = updatedServer.Environment;
                    server.Visibility = updatedServer.Visibility;
                    server.Keywords = updatedServer.Keywords;
                    server.Password = updatedServer.Password;
                    server.ServerTime = updatedServer.ServerTime;
                    server.TimeAcceleration = updatedServer.TimeAcceleration;
                    server.NightTimeAcceleration = updatedServer.NightTimeAcceleration;
                    server.RequiredDlcFlags = updatedServer.RequiredDlcFlags;
                    server.RebootIntervalMinutes = updatedServer.RebootIntervalMinutes;
                    server.RebootBaseTimeLocal = updatedServer.RebootBaseTimeLocal;
                    server.WebsiteUrl = updatedServer.WebsiteUrl ?? string.Empty;
                    server.DiscordInvite = updatedServer.DiscordInvite ?? string.Empty;
                    server.AboutText = updatedServer.AboutText ?? string.Empty;
                    server.ShowRebootAsCountdown = updatedServer.ShowRebootAsCountdown;
                    server.IsRefreshing = false;
                }
                else
                {
                    server.IsRefreshing = false;
                }

                StatusMessage = string.Format(Localize("Status_RefreshServerSuccess_Format", "Successfully refreshed server: {0}"), server.Name);
                _logger.LogDebug("Server {ServerName} refreshed successfully.", server.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error refreshing server {ServerName}.", server.Name);
                
                StatusMessage = string.Format(Localize("Message_ErrorRefreshingServer", "Error refreshing server: {0}"), ex.Message);
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorRefreshingServer", "Error refreshing server: {0}"), ex.Message), "Common_Error");
                
                server.IsRefreshing = false;
            }
            finally
            {
                IsRefreshing = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Loads the stored entity, not the row, so the dialog edits database values. As when
        /// adding, an offline Steam lets the user continue with profile overrides turned off. The
        /// save runs in UpdateServerAsync without awaiting.
        /// </summary>
        private async void EditServer(ServerDisplayDto? server)
        {
            _logger.LogInformation("EditServer command executed for server {ServerName}.", server?.Name);

            if (server == null)
            {
                return;
            }

            var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
            if (steamStatusService.Status != SteamStatus.Online)
            {
                var result = DialogHelper.ShowWarning(
                    Localize("Dialog_SteamRequired_Message", "Steam is required to edit server profiles."),
                    "Title_SteamConnectionRequired",
                    MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    _logger.LogInformation("Edit Server cancelled - user will connect to Steam first");
                    return;
                }

                _logger.LogInformation("User chose to continue without Steam - profile overrides will be disabled");
            }

            var validationService = _serviceProvider.GetRequiredService<ValidationService>();
            var securityService = _serviceProvider.GetRequiredService<SecurityService>();

            // A server deleted since the row was loaded ends the edit with only a log entry.
            var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
            if (serverEntity == null)
            {
                _logger.LogError("Failed to load server {ServerId} from database for editing.", server.Id);
                return;
            }

            var editDialogLogger = _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PelleZa.Dialogs.EditServerDialog>>();
            var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
            var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
            var serverDiscoveryService = _serviceProvider.GetRequiredService<ServerDiscoveryService>();
            var dataMixer = _serviceProvider.GetRequiredService<IDataMixer>();
            
            var editDialog = new EditServerDialog(serverEntity, validationService, securityService, _serviceProvider, editDialogLogger, profileOverrideService, serverGroupService, serverDiscoveryService, dataMixer)
            {
                Owner = Application.Current.MainWindow
            };

            if (steamStatusService.Status != SteamStatus.Online)
            {
                editDialog.EnableProfileOverride = false;
            }

            if (editDialog.ShowDialog() == true)
            {
                _ = UpdateServerAsync(serverEntity, editDialog);
            }
        }

        /// <summary>
        /// Shares a saved server to the discovery directory. It needs Steam online and a nonzero
        /// current Steam ID. The directory client is authenticated before the dialog opens, so a
        /// failed sign-in never shows the form. The dialog is pre-filled from the row, with 'PvE'
        /// as the server type when none is set.
        /// </summary>
        private async Task AddToDiscoveryAsync(ServerDisplayDto? server)
        {
            _logger.LogInformation("AddToDiscovery command executed for server {ServerName}.", server?.Name);

            if (server == null) return;

            var steamId = _steamStatusService.CurrentSteamId;
            if (_steamStatusService.Status != SteamStatus.Online || steamId == 0)
            {
                _dialogService.ShowError("Message_Discover_AddServer_SteamRequired", "Title_SteamNotAvailable", MessageBoxButton.OK);
                return;
            }

            var discoveryService = _serviceProvider.GetRequiredService<PelleZa.Services.WebsiteServerDiscoveryService>();

            // Ensure we have an authenticated client BEFORE showing the dialog.
            var authResult = await discoveryService.EnsureDiscoveryClientAuthAsync(steamId);
            // A failed authentication returns here without any message of its own.
            if (!authResult)
            {
                return;
            }

            var addDialog = new Dialogs.AddDiscoveredServerDialog(_serviceProvider.GetService<Microsoft.Extensions.Logging.ILogger<Dialogs.AddDiscoveredServerDialog>>(), discoveryService)
            {
                Owner = Application.Current.MainWindow,
                ServerIp = server.IpAddress ?? string.Empty,
                ServerPort = server.GamePort.ToString(),
                FriendlyName = server.Name ?? string.Empty,
                MapName = server.MapName ?? string.Empty,
                ServerType = string.IsNullOrWhiteSpace(server.ServerType) ? "PvE" : server.ServerType,
                IsRoleplay = server.IsRoleplay,
                WebsiteUrl = server.WebsiteUrl ?? string.Empty,
                DiscordInvite = server.DiscordInvite ?? string.Empty,
                AboutText = server.AboutText ?? string.Empty
            };

            if (addDialog.ShowDialog() != true)
            {
                return;
            }

            // The port is edited as text, so it is parsed again and must be in 1..65535. '0',
            // '70000' and 'abc' are all rejected.
            if (!int.TryParse(addDialog.ServerPort, out var gamePort) || gamePort < 1 || gamePort > 65535)
            {
                _dialogService.ShowError("Message_Discover_InvalidGamePort", "Title_ValidationError", MessageBoxButton.OK);
                return;
            }

            try
            {
                // Optional texts are trimmed. Map, reboot time and reboot interval become null
                // when blank; about, website and invite become empty. The wipe date is converted
                // to UTC and sent as Unix milliseconds. The Steam ID used for authentication is
                // passed along.
                var result = await discoveryService.AddServerFromClientAsync(
                    addDialog.ServerIp.Trim(),
                    gamePort,
                    addDialog.FriendlyName.Trim(),
                    string.IsNullOrWhiteSpace(addDialog.MapName) ? null : addDialog.MapName.Trim(),
                    string.IsNullOrWhiteSpace(addDialog.AboutText) ? string.Empty : addDialog.AboutText.Trim(),
                    string.IsNullOrWhiteSpace(addDialog.WebsiteUrl) ? string.Empty : addDialog.WebsiteUrl.Trim(),
                    string.IsNullOrWhiteSpace(addDialog.DiscordInvite) ? string.Empty : addDialog.DiscordInvite.Trim(),
                    addDialog.ServerType,
                    addDialog.HasAiEncounters,
                    addDialog.IsRoleplay,
                    addDialog.WipeDate.HasValue ? new DateTimeOffset(addDialog.WipeDate.Value.ToUniversalTime()).ToUnixTimeMilliseconds() : null,
                    addDialog.SelectedLanguage,
                    addDialog.SelectedServerGroupId,
                    string.IsNullOrWhiteSpace(addDialog.RebootTimeLocal) ? null : addDialog.RebootTimeLocal.Trim(),
                    string.IsNullOrWhiteSpace(addDialog.RebootIntervalMinutes) ? null : addDialog.RebootIntervalMinutes.Trim(),
                    steamId: steamId);

                // Verified and unverified additions both count as success and differ only in the
                // message shown.
                if (result.Success)
                {
                    var message = result.Verified 
                        ? Localize("Message_ServerAdded_Verified", "Server added and verified.")
                        : Localize("Message_ServerAdded_LiveNotVerified", "Server added, but it could not be verified live.");
                    _dialogService.ShowMessage(message, "Title_ServerAdded");
                }
                else
                {
                    var errorMsg = result.ErrorMessage ?? Localize("Common_Message_UnknownError", "Unknown error");
                    // An error that mentions 'blacklisted', in any case, is shown as it is under
                    // the group-assignment title. Every other error is wrapped in the generic
                    // failure text.
                    if (errorMsg.Contains("blacklisted", StringComparison.OrdinalIgnoreCase))
                    {
                        _dialogService.ShowError(errorMsg, "Title_CannotAssignGroup", MessageBoxButton.OK);
                    }
                    else
                    {
                        _dialogService.ShowError(string.Format(Localize("Message_ServerAddFailed_Format", "Failed to add server: {0}"), errorMsg), "Common_Error", MessageBoxButton.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add saved server to Discovery.");
                _dialogService.ShowError(string.Format(Localize("Message_ServerAddFailed_Format", "Failed to add server: {0}"), ex.Message), "Common_Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Applies an accepted edit in stages: core fields through the service, then the reboot
        /// schedule, overlay, type flags, mod-fix override, group and profile override, and finally
        /// a reload of the whole list. Everything after the service update needs it to return a
        /// server; a null result shows a failure message and stops there.
        /// </summary>
        private async Task UpdateServerAsync(Data.Entities.Server server, EditServerDialog dialog)
        {
            IsLoading = true;
            StatusMessage = string.Format(Localize("Status_UpdatingServer", "Updating server {0}..."), dialog.ServerName);
            try
            {
                server.Name = dialog.ServerName;
                server.IpAddress = dialog.IpAddress;
                server.GamePort = dialog.GamePort;
                server.QueryPort = dialog.QueryPort;
                server.AllowNameOverride = dialog.AllowNameOverride;
                server.UseDiscoverName = dialog.UseDiscoverName;
                server.TrackDiscoveryAddress = dialog.TrackDiscoveryAddress;
                server.Password = dialog.ServerPassword ?? string.Empty;

                // The selection is matched against the localized and English labels. Anything
                // other than Experimental or Internal counts as Retail.
                if (IsDayZVersionExperimental(dialog.SelectedDayZVersionOption))
                    server.DayZVersionType = DayZVersionType.Experimental;
                else if (IsDayZVersionInternal(dialog.SelectedDayZVersionOption))
                    server.DayZVersionType = DayZVersionType.Internal;
                else
                    server.DayZVersionType = DayZVersionType.Retail;

                // 'Default' puts the server in group 1, which other code treats as no real group
                // because it checks GroupId > 1. A named group that can't be found leaves GroupId
                // unchanged.
                if (!IsDefaultOption(dialog.SelectedServerGroupOption))
                {
                    var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                    var group = await serverGroupService.GetGroupByNameAsync(dialog.SelectedServerGroupOption);
                    if (group != null)
                    {
                        server.GroupId = group.Id;
                    }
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
                    server.DayZVersionType,
                    server.UseDiscoverName);

                if (updatedServer != null)
                {
                    // A blank base time becomes null. The interval must parse as a positive
                    // integer, so '90' gives 90 while '0', '-5' or text give null.
                    var baseTime = string.IsNullOrWhiteSpace(dialog.RebootBaseTimeLocal)
                        ? null
                        : dialog.RebootBaseTimeLocal.Trim();

                    int? freqMinutes = null;
                    if (!string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutesText) &&
                        int.TryParse(dialog.RebootIntervalMinutesText.Trim(), out var mins) && mins > 0)
                    {
                        freqMinutes = mins;
                    }

                    await _serverManagementService.UpdateServerRebootScheduleAsync(
                        updatedServer.Id,
                        baseTime,
                        freqMinutes,
                        dialog.ShowRebootAsCountdown);

                    // Re-anchor the overlay's baked countdown target to the saved schedule so
                    // the new countdown appears immediately, without waiting for the next poll
                    // cycle (which only refreshes targets for servers marked for polling).
                    var overlayController = _serviceProvider.GetService<PelleZa.Overlay.OverlayController>();
                    overlayController?.UpdateRebootSchedule(updatedServer.Id, ServerManagementService.ConvertLocalTimeToUtcBase(baseTime), freqMinutes);

                    var contextFactory = _serviceProvider.GetRequiredService<IDbContextFactory<WelvarenDbContext>>();
                    // One context serves all the direct writes that follow. Each block saves at
                    // once, so earlier writes stay saved if a later one throws.
                    using (var context = await contextFactory.CreateDbContextAsync())
                    {
                        var serverEntity = await context.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                        if (serverEntity != null)
                        {
                            // ServerType and IsRoleplay are copied from the entity loaded for the
                            // dialog to both the stored row and the display row. This method never
                            // changes those values itself.
                            serverEntity.ServerType = server.ServerType ?? string.Empty;
                            serverEntity.IsRoleplay = server.IsRoleplay;
                            await context.SaveChangesAsync();
                        }

                        var serverDisplayDto = Servers.FirstOrDefault(d => d.Id == updatedServer.Id);
                        if (serverDisplayDto != null)
                        {
                            serverDisplayDto.ServerType = server.ServerType ?? string.Empty;
                            serverDisplayDto.IsRoleplay = server.IsRoleplay;
                        }

                        // Three outcomes. 'This Server' stores the behavior on the server. A group
                        // target stores it on that group and clears the server's own override.
                        // Turning the override off clears the server's override and, when the
                        // server is in a real group (Id above 1), the group's as well.
                        if (dialog.EnableModFixBehaviorOverride)
                        {
                            var fixModsBehaviorOverride = ResolveFixModsBehaviorOption(dialog.SelectedFixModsBehaviorOption);

                            if (IsThisServerOption(dialog.SelectedModFixBehaviorTargetOption))
                            {
                                var serverBehaviorEntity = await context.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                                if (serverBehaviorEntity != null)
                                {
                                    serverBehaviorEntity.FixModsBehaviorOverride = fixModsBehaviorOverride;
                                    serverBehaviorEntity.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                                    await context.SaveChangesAsync();
                                    updatedServer.FixModsBehaviorOverride = fixModsBehaviorOverride;
                                    updatedServer.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                                }
                            }
                            else
                            {
                                var serverGroupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                                var group = await serverGroupService.GetGroupByNameAsync(dialog.SelectedModFixBehaviorTargetOption);
                                if (group != null)
                                {
                                    var groupEntity = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == group.Id);
                                    if (groupEntity != null)
                                    {
                                        groupEntity.FixModsBehaviorOverride = fixModsBehaviorOverride;
                                        groupEntity.AutoLaunchAfterFix = dialog.AutoLaunchAfterFix;
                                        await context.SaveChangesAsync();
                                    }
                                }

                                var serverBehaviorEntity = await context.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                                if (serverBehaviorEntity != null)
                                {
                                    serverBehaviorEntity.FixModsBehaviorOverride = null;
                                    serverBehaviorEntity.AutoLaunchAfterFix = false;
                                    await context.SaveChangesAsync();
                                    updatedServer.FixModsBehaviorOverride = null;
                                    updatedServer.AutoLaunchAfterFix = false;
                                }
                            }
                        }
                        else
                        {
                            var serverBehaviorEntity = await context.Servers.FirstOrDefaultAsync(s => s.Id == updatedServer.Id);
                            if (serverBehaviorEntity != null)
                            {
                                serverBehaviorEntity.FixModsBehaviorOverride = null;
                                serverBehaviorEntity.AutoLaunchAfterFix = false;
                                await context.SaveChangesAsync();
                                updatedServer.FixModsBehaviorOverride = null;
                                updatedServer.AutoLaunchAfterFix = false;
                            }

                            if (updatedServer.GroupId > 1)
                            {
                                var groupEntity = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == updatedServer.GroupId);
                                if (groupEntity != null)
                                {
                                    groupEntity.FixModsBehaviorOverride = null;
                                    groupEntity.AutoLaunchAfterFix = false;
                                    await context.SaveChangesAsync();
                                }
                            }
                        }

                        // server.GroupId holds the dialog's choice and updatedServer.GroupId the
                        // stored value. The service is called only when the two differ.
                        if (server.GroupId != updatedServer.GroupId)
                        {
                            updatedServer.GroupId = server.GroupId;
                            await _serverManagementService.UpdateServerGroupAsync(updatedServer.Id, server.GroupId);
                        }
                    }

                    // Turning the profile override off deletes the current account's override for
                    // this server. The account comes from the live Steam ID when the API
                    // initializes, otherwise from the most recently used cached account. With
                    // neither, nothing is deleted.
                    if (dialog.EnableProfileOverride)
                    {
                        await SaveProfileOverrideAsync(updatedServer.Id, dialog.SelectedPlayerNameOption, dialog.SelectedDayZProfileOption, dialog.ProfileTarget);
                    }
                    else
                    {
                        var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
                        var customSteamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
                        var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
                        SteamAccount? currentSteamAccount = null;
                        var steamId = await customSteamworksService.InitializeAsync() ? customSteamworksService.GetCurrentUserSteamID64() : 0;
                        if (steamId > 0)
                        {
                            currentSteamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                        }
                        else
                        {
                            currentSteamAccount = await steamAccountService.GetMostRecentSteamAccountAsync();
                        }
                        if (currentSteamAccount != null)
                        {
                            await profileOverrideService.DeleteOverrideAsync(currentSteamAccount.Id, updatedServer.Id);
                        }
                    }

                    StatusMessage = string.Format(Localize("Status_SuccessfullyUpdatedServer", "Server updated: {0}"), updatedServer.Name);
                    _logger.LogInformation("Server {ServerName} updated successfully.", updatedServer.Name);
                    // A full reload picks up every stored change, including the ones not copied
                    // onto the row above.
                    await LoadServersAsync();
                }
                else
                {
                    StatusMessage = Localize("Status_UpdateServerFailed", "Failed to update server.");
                    _dialogService.ShowMessage("Message_FailedToUpdateServer", "Common_Error");
                    _logger.LogWarning("Failed to update server ID {ServerId}.", server.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating server ID {ServerId}.", server.Id);
                StatusMessage = string.Format(Localize("Message_ErrorUpdatingServer", "Error updating server: {0}"), ex.Message);
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorUpdatingServer", "Error updating server: {0}"), ex.Message), "Common_Error");
            }
            finally
            {
                IsLoading = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Copies only the IP address, without any port.
        /// </summary>
        private void CopyServerInfo(ServerDisplayDto? server)
        {
            if (server == null) return;
            Clipboard.SetText(server.IpAddress);
        }

        /// <summary>
        /// If the row has no about text, it first tries to fill it from the directory data stored
        /// in the database, matching IP and game port. Errors in that lookup are ignored so the
        /// dialog still opens.
        /// </summary>
        private async void ShowServerDetails(ServerDisplayDto? server)
        {
            if (server == null) return;

            if (string.IsNullOrEmpty(server.AboutText))
            {
                try
                {
                    var discoverService = _serviceProvider?.GetService<PelleZa.Services.WebsiteServerDiscoveryService>();
                    if (discoverService != null)
                    {
                        var discoveredServers = await discoverService.GetDiscoveredServersFromDatabaseAsync();
                        var discoverMatch = discoveredServers.FirstOrDefault(s =>
                            s.ServerIp == server.IpAddress &&
                            s.ServerPort == server.GamePort);

                        if (discoverMatch != null)
                        {
                            if (!string.IsNullOrEmpty(discoverMatch.AboutText))
                            {
                                server.AboutText = discoverMatch.AboutText;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            try
            {
                var steamWorkshopApiService = _serviceProvider?.GetService<SteamWorkshopApiService>();
                var serverModIntegrationService = _serviceProvider?.GetService<ServerModIntegrationService>();
                var serverDetailsDialogLogger = _serviceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<ServerDetailsDialog>>();
                
                var serverDetailsDialog = new ServerDetailsDialog(server, serverDetailsDialogLogger, steamWorkshopApiService, serverModIntegrationService)
                {
                    Owner = Application.Current.MainWindow
                };

                serverDetailsDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing server details for server {ServerId}", server.Id);
                _dialogService.ShowMessage(string.Format(_localizationService.GetString("Message_ErrorShowingServerDetails"), ex.Message), "Common_Error");
            }
        }

        /// <summary>
        /// Exports the stored entity rather than the row. A server with a password asks for
        /// confirmation first, and declining cancels the export. The exporter prepares the data and
        /// generates JSON, which is formatted and placed on the clipboard.
        /// </summary>
        private async void ExportServerToClipboard(ServerDisplayDto? server)
        {
            if (server == null) return;

            try
            {
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _dialogService.ShowMessage("Message_ServerNotFound", "Common_Error");
                    return;
                }

                if (!string.IsNullOrEmpty(serverEntity.Password))
                {
                    if (!DialogHelper.ShowConfirmation(
                        "Message_ExportServerWithPasswordConfirm",
                        "Title_ExportServerWithPassword"))
                    {
                        return;
                    }
                }

                var serverExporter = _serviceProvider?.GetService<ServerExporter>();
                var serverImportExportService = _serviceProvider?.GetService<ServerImportExportService>();
                
                if (serverExporter == null || serverImportExportService == null)
                {
                    _dialogService.ShowMessage("Message_ExportServiceUnavailable", "Common_Error");
                    return;
                }
                
                var exportData = await serverExporter.PrepareExportAsync(serverEntity);
                var json = await serverExporter.GenerateJsonAsync(exportData);
                var formattedJson = serverImportExportService.FormatJson(json);
                Clipboard.SetText(formattedJson);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting server to clipboard");
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorExportingServer", "Error exporting server: {0}"), ex.Message), "Common_Error");
            }
        }

        /// <summary>
        /// Same export as the clipboard path, but written to a file chosen in a save dialog. The
        /// dialog starts in the last export directory with a name suggested from the server's name,
        /// IP and game port. .zmb is the default extension, and JSON and all-files filters are also
        /// offered.
        /// </summary>
        private async Task ExportServerToFileAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            try
            {
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _dialogService.ShowMessage("Message_ServerNotFound", "Common_Error");
                    return;
                }

                if (!string.IsNullOrEmpty(serverEntity.Password))
                {
                    if (!DialogHelper.ShowConfirmation(
                        "Message_ExportServerWithPasswordConfirm",
                        "Title_ExportServerWithPassword"))
                    {
                        return;
                    }
                }

                var serverExporter = _serviceProvider?.GetService<ServerExporter>();
                var serverImportExportService = _serviceProvider?.GetService<ServerImportExportService>();
                
                if (serverExporter == null || serverImportExportService == null)
                {
                    _dialogService.ShowMessage("Message_ExportServiceUnavailable", "Common_Error");
                    return;
                }
                
                var exportData = await serverExporter.PrepareExportAsync(serverEntity);
                var json = await serverExporter.GenerateJsonAsync(exportData);
                var formattedJson = serverImportExportService.FormatJson(json);

                // The suggested name and starting folder both come from the import/export service.
                // The file is written only when the dialog returns true.
                var fileName = serverImportExportService.GetDefaultExportFileName(serverEntity.Name, serverEntity.IpAddress, serverEntity.GamePort);
                var initialDirectory = serverImportExportService.GetLastExportDirectory();
                var initialPath = Path.Combine(initialDirectory, fileName);

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = fileName,
                    InitialDirectory = initialDirectory,
                    Filter = Localize("ServerExport_SaveDialog_Filter", "Welvaren Server (*.zmb)|*.zmb|JSON Files (*.json)|*.json|All Files (*.*)|*.*"),
                    DefaultExt = "zmb"
                };

                if (dialog.ShowDialog() == true)
                {
                    await serverImportExportService.SaveToFileAsync(dialog.FileName, formattedJson);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting server to file");
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorExportingServer", "Error exporting server: {0}"), ex.Message), "Common_Error");
            }
        }

        private async void ExportServerAsUrl(ServerDisplayDto? server)
        {
            if (server == null) return;

            try
            {
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _dialogService.ShowMessage("Message_ServerNotFound", "Common_Error");
                    return;
                }

                var serverImportExportService = _serviceProvider?.GetService<ServerImportExportService>();
                
                if (serverImportExportService == null)
                {
                    _dialogService.ShowMessage("Message_ExportServiceUnavailable", "Common_Error");
                    return;
                }
                
                var encodedPassword = !string.IsNullOrEmpty(serverEntity.Password) ? serverImportExportService.EncodePassword(serverEntity.Password) : null;

                var sb = new System.Text.StringBuilder();
                sb.Append("zmb://server?");
                sb.Append($"ip={Uri.EscapeDataString(serverEntity.IpAddress)}");
                sb.Append($"&gamePort={serverEntity.GamePort}");
                sb.Append($"&queryPort={serverEntity.QueryPort}");
                
                if (!string.IsNullOrEmpty(encodedPassword))
                {
                    sb.Append($"&password={Uri.EscapeDataString(encodedPassword)}");
                }
                
                sb.Append($"&version={Uri.EscapeDataString(serverEntity.DayZVersionType.ToString())}");

                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting server as URL");
                _dialogService.ShowMessage(string.Format(Localize("Message_ErrorExportingServer", "Error exporting server: {0}"), ex.Message), "Common_Error");
            }
        }

        /// <summary>
        /// Launch sequence: the Steam check, then the debounce, then the launcher service.
        /// IsLoading covers the pre-launch work. After a successful launch IsLaunching stays set
        /// until the window monitor finishes, which keeps the launch command disabled while the
        /// game starts. A false return from the service means a pre-launch check stopped the
        /// launch, and it is reported as cancelled rather than as an error.
        /// </summary>
        public async Task LaunchServerAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            if (_steamStatusService.Status != SteamStatus.Online)
            {
                DialogHelper.ShowMessage(
                    "Message_SteamConnectionRequired_Message",
                    "Message_SteamConnectionRequired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The debounce runs after the Steam check, so a request refused for Steam does not
            // start the 10-second window.
            if (IsLaunchDebounced())
            {
                StatusMessage = Localize("Status_LaunchDebounced", "Launch already requested. Please wait a moment.");
                return;
            }

            IsLoading = true;
            IsLaunching = true;
            var launchTimer = Stopwatch.StartNew();
            bool handedOffToMonitor = false;
            StatusMessage = string.Format(Localize("Status_LaunchingDayZ", "Launching DayZ for {0}..."), server.Name);

            try
            {
                // The launcher receives the stored entity rather than the row. A server that is
                // missing from the database ends the launch with a message, and finally clears
                // both flags.
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _logger.LogError("Failed to load server {ServerId} from database for launching.", server.Id);
                    _dialogService.ShowMessage("Message_FailedToLoadServerInfoForLaunching", "Common_Error");
                    return;
                }

                var launched = await _launcherService.LaunchDayZAsync(serverEntity, true, false);
                if (!launched)
                {
                    StatusMessage = Localize("Status_LaunchCancelled", "Launch cancelled.");
                    _logger.LogInformation("Launch of {ServerName} cancelled at a pre-launch check.", server.Name);
                    return;
                }

                // Time spent on pre-launch work, measured by the same stopwatch that the window
                // monitor continues from.
                var preLaunchMs = launchTimer.ElapsedMilliseconds;
                _logger.LogInformation("Launch timing: our pre-launch work took {PreLaunchMs} ms for server {ServerName}.", preLaunchMs, server.Name);

                // Only the row's LastPlayedAt is set here, so the new relative time appears on the
                // next clock tick.
                server.LastPlayedAt = DateTime.UtcNow;

                StatusMessage = string.Format(Localize("Status_DayZLaunchedSuccessfully", "Launched DayZ for {0}."), server.Name);
                _logger.LogInformation("DayZ launched successfully for server {ServerName}.", server.Name);

                // Not awaited. The monitor runs on the thread pool and clears IsLaunching itself,
                // and the flag below tells finally to leave it set.
                MonitorDayZWindowAsync(launchTimer, preLaunchMs, server.Name);
                handedOffToMonitor = true;
            }
            catch (ModNotInstalledException ex)
            {
                _logger.LogWarning(ex, "Required mod not installed for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_MissingMods"), ex.Message),
                    "Message_MissingMods");
                StatusMessage = Localize("Status_LaunchFailedMissingMods", "Launch failed - missing mods");
            }
            catch (ModVersionMismatchException ex)
            {
                _logger.LogWarning(ex, "Mod version mismatch for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_ModVersionMismatch"), ex.Message),
                    "Message_ModVersionMismatch");
                StatusMessage = Localize("Status_LaunchFailedModVersion", "Launch failed - mod version mismatch");
            }
            catch (ModHashMismatchException ex)
            {
                _logger.LogWarning(ex, "Mod hash mismatch for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_ModHashMismatch"), ex.Message),
                    "Message_ModHashMismatch");
                StatusMessage = Localize("Status_LaunchFailedModHash", "Launch failed - mod hash mismatch");
            }
            catch (DayZNotFoundException ex)
            {
                _logger.LogWarning(ex, "DayZ installation not found.");
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_DayZNotFound"), ex.Message),
                    "Message_DayZNotFound");
                StatusMessage = Localize("Status_LaunchFailedDayZNotFound", "Launch failed - DayZ not found");
            }
            catch (JunctionCreationException ex)
            {
                _logger.LogError(ex, "Failed to create mod junctions for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_JunctionCreationFailed"), ex.Message),
                    "Message_JunctionCreationFailed");
                StatusMessage = Localize("Status_LaunchFailedJunction", "Launch failed - junction creation error");
            }
            catch (LauncherException ex)
            {
                _logger.LogError(ex, "Launcher error for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ"), ex.Message),
                    "Message_LaunchError");
                StatusMessage = Localize("Status_LaunchFailed", "Launch failed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error launching DayZ for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_UnexpectedErrorLaunchingDayZ"), ex.Message),
                    "Common_Error");
                StatusMessage = Localize("Status_LaunchFailedUnexpected", "Launch failed - unexpected error");
            }
            finally
            {
                IsLoading = false;
                // Every path that did not reach the monitor, including early returns and
                // exceptions, clears IsLaunching here.
                if (!handedOffToMonitor)
                {
                    IsLaunching = false;
                }
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Polls every 500 ms, for up to 60 seconds, for the game window and logs the timing. The
        /// time returned is measured from the stopwatch started before the pre-launch work: 9000 ms
        /// in total with 1500 ms of pre-launch work logs a 7500 ms gap. IsLaunching is always
        /// cleared on the UI thread at the end.
        /// </summary>
        private void MonitorDayZWindowAsync(Stopwatch launchTimer, long preLaunchMs, string serverName)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var dayzMs = await DayZLaunchWatcher.WaitForWindowAsync(
                        launchTimer,
                        timeout: TimeSpan.FromSeconds(60),
                        pollInterval: TimeSpan.FromMilliseconds(500));

                    if (dayzMs.HasValue)
                    {
                        var ms = (long)dayzMs.Value.TotalMilliseconds;
                        _logger.LogInformation(
                            "Launch timing: DayZ window appeared {TotalMs} ms after Launch ({GapMs} ms after our work handed off) for server {ServerName}.",
                            ms, ms - preLaunchMs, serverName);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Launch timing: DayZ window not detected within 60s for server {ServerName}; clearing launching state.",
                            serverName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error while waiting for the DayZ window for server {ServerName}.", serverName);
                }
                finally
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => IsLaunching = false);
                }
            });
        }

        /// <summary>
        /// Prepares the server's mods without launching. A true result from PrepareServerModsAsync
        /// reports the mods as up to date, and false reports that preparation finished. A version
        /// mismatch gets its own message, and any other failure gets a generic one. No debounce
        /// applies here.
        /// </summary>
        public async Task UpdateServerModsAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            if (_steamStatusService.Status != SteamStatus.Online)
            {
                DialogHelper.ShowMessage(
                    "Message_SteamConnectionRequired_Message",
                    "Message_SteamConnectionRequired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            IsLoading = true;
            StatusMessage = string.Format(
                Localize("Status_UpdatingServerMods_Format", "Checking mods for {0}..."),
                server.Name);

            try
            {
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _logger.LogError("Failed to load server {ServerId} from database for mod preparation.", server.Id);
                    _dialogService.ShowMessage("Message_FailedToLoadServerInfoForLaunching", "Common_Error");
                    return;
                }

                var installed = await _launcherService.PrepareServerModsAsync(serverEntity);
                StatusMessage = string.Format(
                    installed
                        ? Localize("Status_ServerModsUpToDate_Format", "Mods are up to date for {0}.")
                        : Localize("Status_ServerModsPrepared_Format", "Mod preparation finished for {0}."),
                    server.Name);
            }
            catch (ModVersionMismatchException ex)
            {
                _logger.LogWarning(ex, "Mod version mismatch preparing mods for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLaunchDayZ_ModVersionMismatch"), ex.Message),
                    "Message_ModVersionMismatch");
                StatusMessage = Localize("Status_LaunchFailedModVersion", "Launch failed - mod version mismatch");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error preparing mods for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_UnexpectedErrorLaunchingDayZ"), ex.Message),
                    "Common_Error");
                StatusMessage = Localize("Status_ServerModsPrepareFailed", "Mod preparation failed");
            }
            finally
            {
                IsLoading = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Calls the launcher's load path instead of its launch path. It shares the launch debounce
        /// window, so a load within 10 seconds of a launch, or the reverse, is refused. Unlike
        /// launch, it never sets IsLaunching.
        /// </summary>
        public async Task LoadServerAsync(ServerDisplayDto? server)
        {
            if (server == null) return;

            if (_steamStatusService.Status != SteamStatus.Online)
            {
                DialogHelper.ShowMessage(
                    "Message_SteamConnectionRequired_Message",
                    "Message_SteamConnectionRequired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (IsLaunchDebounced())
            {
                StatusMessage = Localize("Status_LaunchDebounced", "Launch already requested. Please wait a moment.");
                return;
            }

            IsLoading = true;
            StatusMessage = string.Format(Localize("Status_LoadingDayZ", "Loading DayZ for {0}..."), server.Name);

            try
            {
                var serverEntity = await _serverManagementService.GetServerByIdAsync(server.Id);
                if (serverEntity == null)
                {
                    _logger.LogError("Failed to load server {ServerId} from database for loading.", server.Id);
                    _dialogService.ShowMessage("Message_FailedToLoadServerInfoForLoading", "Common_Error");
                    return;
                }

                await _launcherService.LoadDayZAsync(serverEntity, true, false);

                StatusMessage = string.Format(Localize("Status_DayZLoadedSuccessfully", "Loaded DayZ for {0}."), server.Name);
                _logger.LogInformation("DayZ loaded successfully for server {ServerName} (no connection).", server.Name);
            }
            catch (DayZNotFoundException ex)
            {
                _logger.LogWarning(ex, "DayZ installation not found.");
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_CannotLoadDayZ_DayZNotFound"), ex.Message),
                    "Message_DayZNotFound");
                StatusMessage = Localize("Status_LoadFailedDayZNotFound", "Load failed - DayZ not found");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error loading DayZ for server {ServerName}.", server.Name);
                _dialogService.ShowMessage(
                    string.Format(_localizationService.GetString("Message_UnexpectedErrorLoadingDayZ"), ex.Message),
                    "Common_Error");
                StatusMessage = Localize("Status_LoadFailedUnexpected", "Load failed - unexpected error");
            }
            finally
            {
                IsLoading = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
        
        #endregion

        #region Background Tasks

        /// <summary>
        /// Each round takes a snapshot of the rows' IPs and names, pings all of them concurrently
        /// with a 3000 ms timeout each, passes every result to OnPingUpdated, and then waits 10
        /// seconds. The snapshot has one entry per row, so rows that share an IP are pinged once
        /// each. Cancelling the token makes the delay throw OperationCanceledException, which ends
        /// the loop quietly.
        /// </summary>
        private async Task StartPeriodicPingAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var servers = Application.Current.Dispatcher.Invoke(() => Servers.Select(s => new PelleZa.Models.ServerInfo
                    {
                        IpAddress = s.IpAddress,
                        Name = s.Name
                    }).ToList());

                    if (servers.Count > 0)
                    {
                        await Task.WhenAll(servers.Select(async server =>
                        {
                            try
                            {
                                // ConfigureAwait(false) keeps each continuation off the UI thread.
                                // OnPingUpdated does its own marshalling to the dispatcher.
                                var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 3000).ConfigureAwait(false);
                                OnPingUpdated(server.IpAddress, pingResult);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Error pinging server {ServerName} during periodic ping", server.Name);
                            }
                        })).ConfigureAwait(false);
                    }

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
        /// Hands the stop to the ping service and logs failures instead of throwing. The loop above
        /// stops through its cancellation token.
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
        /// Serializes the ping and A2S handlers, which can run on many thread-pool threads at once.
        /// </summary>
        private readonly object _updateLock = new();

        /// <summary>
        /// Applies a ping result to every row with that IP. A success writes the latency. A failure
        /// writes -1 only when the row already had a negative value, so a known good ping survives
        /// a lost probe. The UI changes run synchronously on the dispatcher while the lock is held,
        /// and the database writes follow on a background task.
        /// </summary>
        private void OnPingUpdated(string ipAddress, PingResult pingResult)
        {
            var handlerStartTime = DateTime.UtcNow;
            lock (_updateLock)
            {
                try
                {
                    // Rows are matched by IP alone, so all rows on the same host share one result.
                    var matchingServers = Servers.Where(s => s.IpAddress == ipAddress).ToList();
                    if (matchingServers.Any())
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var serverDto in matchingServers)
                            {
                                var oldPingMs = serverDto.PingMs;

                                if (pingResult.IsSuccess)
                                {
                                    serverDto.PingMs = pingResult.LatencyMs;
                                }
                                else if (oldPingMs < 0)
                                {
                                    serverDto.PingMs = -1;
                                }
                            }

                            LastPingUpdate = DateTime.UtcNow;
                            PingUpdateCount++;

                            // SelectedServer is one of the rows already updated above whenever its
                            // IP matches. This repeats the write and raises a change for
                            // SelectedServer so bindings to the selection refresh.
                            if (SelectedServer != null && SelectedServer.IpAddress == ipAddress)
                            {
                                var oldPingMs = SelectedServer.PingMs;

                                if (pingResult.IsSuccess)
                                {
                                    SelectedServer.PingMs = pingResult.LatencyMs;
                                }
                                else if (oldPingMs < 0)
                                {
                                    SelectedServer.PingMs = -1;
                                }

                                OnPropertyChanged(nameof(SelectedServer));
                            }

                            OnPropertyChanged(nameof(SortedServers));
                        });

                        // The database writes run in the background, outside the lock, one row at
                        // a time. A failure is logged and never undoes the UI update.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                foreach (var serverDto in matchingServers)
                                {
                                    await UpdateServerPingInDatabaseAsync(serverDto.Id, pingResult);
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
                    // A running mean of handler time. With 3 updates, an old average of 2 ms and a
                    // new 5 ms, the result is (2×2 + 5) / 3 = 3 ms.
                    var handlerDuration = DateTime.UtcNow - handlerStartTime;
                    if (PingUpdateCount > 0)
                    {
                        AveragePingUpdateTime = TimeSpan.FromTicks(
                            (AveragePingUpdateTime.Ticks * (PingUpdateCount - 1) + handlerDuration.Ticks) / PingUpdateCount);
                    }
                }
            }
        }

        /// <summary>
        /// Logs and swallows errors, so one failed write does not stop the loop over the matching
        /// rows.
        /// </summary>
        private async Task UpdateServerPingInDatabaseAsync(int serverId, PingResult pingResult)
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
        /// <summary>
        /// Requeries commands on the UI thread, because launch, load and mod-update availability
        /// depend on Steam status.
        /// </summary>
        private void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reloads on the thread pool. LoadServersAsync marshals its collection changes to the
        /// dispatcher itself.
        /// </summary>
        private void OnServersChanged(object? sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try { await LoadServersAsync(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to refresh server list after server change"); }
            });
        }

        /// <summary>
        /// Applies an A2S result to every row that matches both the IP and the query port. Unlike
        /// the bulk refresh callback, the name changes only when the row allows overrides and does
        /// not use the directory name, and the time fields are written even when empty or zero.
        /// Each result restarts the automatic refresh countdown. The UI work is queued
        /// asynchronously, and the database writes follow in the background.
        /// </summary>
        private void OnServerDataUpdated(object? sender, ServerDataRefreshEventArgs e)
        {
            var handlerStartTime = DateTime.UtcNow;
            lock (_updateLock)
            {
                try
                {
                    // We need to find the server by Endpoint. The ServerDisplayDto has IpAddress and QueryPort.
                    var matchingServers = Servers.Where(s => s.IpAddress == e.Endpoint.IpAddress && s.QueryPort == e.Endpoint.QueryPort).ToList();
                    
                    if (matchingServers.Any())
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            foreach (var serverDto in matchingServers)
                            {
                                serverDto.IsRefreshing = false;

                                // A bulk refresh owns the status line while RefreshTotal is
                                // positive, so a single update reports itself only outside a bulk
                                // refresh. A row with no name is shown as ip:port.
                                if (RefreshTotal <= 0)
                                {
                                    var serverDisplayName = serverDto.Name ?? $"{serverDto.IpAddress}:{serverDto.GamePort}";
                                    StatusMessage = string.Format(
                                        Localize("Status_ServerUpdated_Format", "Updated {0}"),
                                        serverDisplayName);
                                }
                                UpdateServerRefreshTooltip();

                                if (!serverDto.UseDiscoverName && serverDto.AllowNameOverride && !string.IsNullOrEmpty(e.ServerData.ServerName))
                                {
                                    serverDto.Name = e.ServerData.ServerName;
                                }
                                serverDto.MapName = e.ServerData.Map;
                                serverDto.ServerVersion = e.ServerData.Version;
                                
                                serverDto.QueryLatencyMs = e.ServerData.QueryLatencyMs;

                                var isOnline = string.IsNullOrEmpty(e.ServerData.Error);
                                if (isOnline)
                                {
                                    serverDto.PlayerCount = e.ServerData.Players;
                                    serverDto.MaxPlayers = e.ServerData.MaxPlayers;
                                    serverDto.QueueCount = e.ServerData.Queue;
                                }

                                try
                                {
                                    // Rich presence receives the player count through a throttled
                                    // call. A missing service or an error there never affects the
                                    // row update.
                                    if (_serviceProvider.GetService(typeof(DiscordRichPresenceService)) is DiscordRichPresenceService richPresenceService)
                                    {
                                        _ = richPresenceService.UpdatePlayingPlayersThrottledAsync(serverDto.Id, e.ServerData.Players);
                                    }
                                }
                                catch { }

                                // An online server whose ping is still unknown (negative) is
                                // pinged at once.
                                if (isOnline && serverDto.PingMs < 0)
                                {
                                    _ = Task.Run(async () => await PingServerAsync(serverDto));
                                }

                                serverDto.IsOnline = isOnline;

                                var a2sHalfSeconds = (double)e.ServerData.QueryLatencyMs / 1000.0;
                                serverDto.LastSeen = e.ServerData.Timestamp.AddSeconds(-a2sHalfSeconds / 2.0);
                                // Each arriving result restarts the countdown, so steady A2S
                                // traffic keeps postponing the automatic bulk refresh.
                                _lastServerRefresh = DateTime.UtcNow;
                                ServerRefreshProgress = 0;
                                UpdateServerRefreshTooltip();
                                
                                serverDto.Environment = e.ServerData.Environment;
                                serverDto.Keywords = e.ServerData.Keywords;
                                serverDto.SteamId = (long)e.ServerData.SteamId;
                                serverDto.GameId = (long)e.ServerData.GameId;
                                serverDto.ServerTime = e.ServerData.InGameTime;
                                serverDto.TimeAcceleration = (float)e.ServerData.TimeAcceleration;
                                serverDto.NightTimeAcceleration = (float)e.ServerData.NightTimeAcceleration;

                                if (isOnline && e.ServerData.ModListAvailable)
                                {
                                    serverDto.RequiredDlcFlags = e.ServerData.RequiredDlcFlags;
                                }
                            }
                            
                            LastA2SUpdate = DateTime.UtcNow;

                            // The selected row gets the same updates again, followed by a change
                            // event for SelectedServer so bindings to the selection refresh.
                            if (SelectedServer != null && SelectedServer.IpAddress == e.Endpoint.IpAddress && SelectedServer.QueryPort == e.Endpoint.QueryPort)
                            {
                                if (!SelectedServer.UseDiscoverName && SelectedServer.AllowNameOverride && !string.IsNullOrEmpty(e.ServerData.ServerName))
                                {
                                    SelectedServer.Name = e.ServerData.ServerName;
                                }
                                SelectedServer.MapName = e.ServerData.Map;
                                SelectedServer.ServerVersion = e.ServerData.Version;
                                
                                SelectedServer.QueryLatencyMs = e.ServerData.QueryLatencyMs;

                                var isOnline = string.IsNullOrEmpty(e.ServerData.Error);
                                if (isOnline)
                                {
                                    SelectedServer.PlayerCount = e.ServerData.Players;
                                    SelectedServer.MaxPlayers = e.ServerData.MaxPlayers;
                                    SelectedServer.QueueCount = e.ServerData.Queue;
                                }

                                if (isOnline && SelectedServer.PingMs < 0)
                                {
                                    _ = Task.Run(async () => await PingServerAsync(SelectedServer));
                                }

                                SelectedServer.IsOnline = isOnline;
                                var a2sHalfSeconds = (double)e.ServerData.QueryLatencyMs / 1000.0;
                                SelectedServer.LastSeen = e.ServerData.Timestamp.AddSeconds(-a2sHalfSeconds / 2.0);
                                
                                SelectedServer.Environment = e.ServerData.Environment;
                                SelectedServer.Keywords = e.ServerData.Keywords;
                                SelectedServer.SteamId = (long)e.ServerData.SteamId;
                                SelectedServer.GameId = (long)e.ServerData.GameId;
                                SelectedServer.ServerTime = e.ServerData.InGameTime;
                                SelectedServer.TimeAcceleration = (float)e.ServerData.TimeAcceleration;
                                SelectedServer.NightTimeAcceleration = (float)e.ServerData.NightTimeAcceleration;

                                if (isOnline && e.ServerData.ModListAvailable)
                                {
                                    SelectedServer.RequiredDlcFlags = e.ServerData.RequiredDlcFlags;
                                }

                                OnPropertyChanged(nameof(SelectedServer));
                            }

                            OnPropertyChanged(nameof(SortedServers));
                        });
                        A2SUpdateCount++;

                        // The database writes run in the background, one row at a time. A failure
                        // is logged and the rows keep their new values.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                foreach (var serverDto in matchingServers)
                                {
                                    await UpdateServerA2SDataInDatabaseAsync(serverDto.Id, e.ServerData);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error saving A2S data to database for servers {IpAddress}:{QueryPort}", e.Endpoint.IpAddress, e.Endpoint.QueryPort);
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
                    var handlerDuration = DateTime.UtcNow - handlerStartTime;
                    if (A2SUpdateCount > 0)
                    {
                        // Same running mean as the ping handler: (old average × (count − 1) + this
                        // duration) / count.
                        AverageA2SUpdateTime = TimeSpan.FromTicks(
                            (AverageA2SUpdateTime.Ticks * (A2SUpdateCount - 1) + handlerDuration.Ticks) / A2SUpdateCount);
                    }
                }
            }
        }
        /// <summary>
        /// Logs and swallows errors per server, like the ping writer.
        /// </summary>
        private async Task UpdateServerA2SDataInDatabaseAsync(int serverId, DataContracts.ServerData serverData)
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

        /// <summary>
        /// A single on-demand ping with a 3000 ms timeout, applied through the same handler as the
        /// periodic pings. Errors are only logged.
        /// </summary>
        public async Task PingServerAsync(ServerDisplayDto server)
        {
            try
            {
                var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 3000);
                OnPingUpdated(server.IpAddress, pingResult);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error pinging server {ServerName}", server.Name);
            }
        }

        /// <summary>
        /// One concurrent pass over a snapshot of all rows, the same as one periodic round but
        /// without the loop or the 10-second wait.
        /// </summary>
        private async Task PingAllServersImmediatelyAsync(CancellationToken cancellationToken)
        {
            try
            {
                var servers = Servers.Select(s => new PelleZa.Models.ServerInfo
                {
                    IpAddress = s.IpAddress,
                    Name = s.Name
                }).ToList();

                if (servers.Count > 0)
                {
                    await Task.WhenAll(servers.Select(async server =>
                    {
                        try
                        {
                            var pingResult = await _pingService.MeasurePingAsync(server.IpAddress, 3000).ConfigureAwait(false);
                            OnPingUpdated(server.IpAddress, pingResult);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error pinging server {ServerName} during immediate ping", server.Name);
                        }
                    })).ConfigureAwait(false);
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

        #region IDisposable

        private bool _disposed;

        /// <summary>
        /// Unhooks every subscription made in the constructor, cancels the coordinator's tasks and
        /// stops the clock timer. Errors are logged. _disposed is set in finally, so a second call
        /// returns at once even after a failure.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            try
            {
                _pingService.OnPingUpdated -= OnPingUpdated;
                _dataMixer.ServerDataUpdated -= OnServerDataUpdated;
                _steamStatusService.StatusChanged -= OnSteamStatusChanged;
                try
                {
                    if (_serviceProvider.GetService(typeof(ServerChangeNotifier)) is ServerChangeNotifier notifier)
                    {
                        notifier.ServersChanged -= OnServersChanged;
                    }
                }
                catch { }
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

        #endregion

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the property name when this is called from a setter.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resolves the current Steam account, maps the dialog options to override values, and
        /// saves either a group override or a server override. The account comes from the live ID
        /// when the API initializes, with the record created if needed, otherwise from the most
        /// recent cached account. Failures are logged and never thrown.
        /// </summary>
        private async Task SaveProfileOverrideAsync(int serverId, string? playerNameOption, string? dayZProfileOption, ProfileTarget profileTarget)
        {
            try
            {
                var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();
                var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
                var customSteamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
                var steamDetectionService = _serviceProvider.GetRequiredService<SteamDetectionService>();

                // A failed initialization gives 0, which selects the cached-account path below.
                var steamId = await customSteamworksService.InitializeAsync() ? customSteamworksService.GetCurrentUserSteamID64() : 0;
                
                SteamAccount? currentSteamAccount;
                
                if (steamId > 0)
                {
                    // The detection service's user id is stored with the account. When it returns
                    // null, the localized 'Unknown' label is used instead.
                    var steamUserId = steamDetectionService.GetSteamUserId(steamId) ?? Localize("Common_Unknown", "Unknown");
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

                if (currentSteamAccount == null)
                {
                    _logger.LogWarning("Failed to resolve Steam account, skipping profile override save");
                    return;
                }

                string? usernameOverride = null;
                int? playerNameId = null;
                
                // Player name: an empty option or Default means no override, 'New...' stores the
                // literal 'NewPlayer', and any other option stores that name. playerNameId stays
                // null on every path here.
                if (!string.IsNullOrEmpty(playerNameOption) && !IsDefaultOption(playerNameOption))
                {
                    if (IsNewOption(playerNameOption))
                    {
                        usernameOverride = "NewPlayer";
                    }
                    else
                    {
                        usernameOverride = playerNameOption;
                    }
                }

                string? profilePathOverride = null;
                // Profile: an empty option or Default means none, 'This Server Only' stores
                // 'Enhanced', and any other option is stored as 'Group:' plus the option text, for
                // example 'Group:Alpha'.
                if (!string.IsNullOrEmpty(dayZProfileOption) && !IsDefaultOption(dayZProfileOption))
                {
                    if (IsThisServerOnlyOption(dayZProfileOption))
                    {
                        profilePathOverride = "Enhanced";
                    }
                    else
                    {
                        profilePathOverride = $"Group:{dayZProfileOption}";
                    }
                }

                bool success;
                // ProfileTarget.All saves on the server's group and needs a real group (Id above
                // 1). A server in group 1, or one that can't be loaded, saves nothing and logs a
                // warning. Any other target saves a per-server override.
                if (profileTarget == ProfileTarget.All)
                {
                    var groupService = _serviceProvider.GetRequiredService<ServerGroupService>();
                    var server = await _serverManagementService.GetServerByIdAsync(serverId);
                    
                    if (server != null && server.GroupId > 1)
                    {
                        success = await profileOverrideService.SaveGroupOverrideAsync(
                            currentSteamAccount.Id,
                            server.GroupId,
                            usernameOverride,
                            profilePathOverride,
                            playerNameId,
                            profileTarget);
                    }
                    else
                    {
                        _logger.LogWarning("Cannot save group override: server {ServerId} is not in a valid group", serverId);
                        success = false;
                    }
                }
                else
                {
                    success = await profileOverrideService.SaveOverrideAsync(
                        currentSteamAccount.Id,
                        serverId,
                        usernameOverride,
                        profilePathOverride,
                        playerNameId,
                        profileTarget);
                }

                if (success)
                {
                    _logger.LogInformation("Profile override saved for server {ServerId} and Steam account {SteamAccountId}", 
                        serverId, currentSteamAccount.Id);
                }
                else
                {
                    _logger.LogWarning("Failed to save profile override for server {ServerId} and Steam account {SteamAccountId}", 
                        serverId, currentSteamAccount.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving profile override for server {ServerId}", serverId);
            }
        }

        /// <summary>
        /// Only reports. It reads the current Steam ID without initializing the API first, returns
        /// quietly on 0 or an unknown account, and logs when the group has overrides. It neither
        /// creates nor copies anything.
        /// </summary>
        private async Task InheritGroupProfileOverridesAsync(int serverId, int groupId)
        {
            try
            {
                var steamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
                var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
                var profileOverrideService = _serviceProvider.GetRequiredService<ServerProfileOverrideService>();

                var steamId = steamworksService.GetCurrentUserSteamID64();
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
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// Callers use the result so their side effects run only on real changes.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A blank result, or one equal to the key itself, is treated as missing and the fallback
        /// is returned, so an untranslated key never appears as raw text. Example: if GetString
        /// returns 'Status_LoadingServers' unchanged, the caller gets 'Loading servers from
        /// database...'.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            var value = _localizationService.GetString(key);
            if (!string.IsNullOrWhiteSpace(value) && value != key)
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Only accepted requests move the timestamp. Example: accepted at 0 s, refused at 4 s,
        /// accepted again at 10 s, because the window is measured from the 0 s request and 10 is
        /// not under 10.
        /// </summary>
        private bool IsLaunchDebounced()
        {
            var now = DateTime.UtcNow;
            if (now - _lastLaunchRequestUtc < LaunchDebounceWindow)
            {
                return true;
            }

            _lastLaunchRequestUtc = now;
            return false;
        }

        /// <summary>
        /// A case-insensitive match against the localized label, or failing that the English
        /// fallback. Blank input never matches. So 'DEFAULT' matches Default in any UI language,
        /// and the translated label matches as well.
        /// </summary>
        private bool MatchesOption(string? value, string? localized, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(localized) &&
                value.Equals(localized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return value.Equals(fallback, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDefaultOption(string? value)
        {
            return MatchesOption(value, _defaultOption, "Default");
        }

        private bool IsNewOption(string? value)
        {
            return MatchesOption(value, _newOption, "New...");
        }

        private bool IsThisServerOption(string? value)
        {
            return MatchesOption(value, _thisServerOption, "This Server");
        }

        private bool IsThisServerOnlyOption(string? value)
        {
            return MatchesOption(value, _thisServerOnlyOption, "This Server Only");
        }

        private bool IsDayZVersionExperimental(string? value)
        {
            return MatchesOption(value, _dayZVersionExperimentalOption, "Experimental");
        }

        private bool IsDayZVersionInternal(string? value)
        {
            return MatchesOption(value, _dayZVersionInternalOption, "Internal");
        }

        /// <summary>
        /// Maps the three behavior labels to enum values. 'Use Default', a blank option and any
        /// unknown text all give null, which means no override is stored.
        /// </summary>
        private FixModsBehavior? ResolveFixModsBehaviorOption(string? option)
        {
            if (MatchesOption(option, _manualOption, "Manual"))
            {
                return FixModsBehavior.Manual;
            }

            if (MatchesOption(option, _autoUpdateOption, "Auto Update"))
            {
                return FixModsBehavior.AutoUpdate;
            }

            if (MatchesOption(option, _autoSkipOption, "Auto Skip"))
            {
                return FixModsBehavior.AutoSkip;
            }

            if (MatchesOption(option, _useDefaultOption, "Use Default"))
            {
                return null;
            }

            return null;
        }

        #endregion
    }
}
