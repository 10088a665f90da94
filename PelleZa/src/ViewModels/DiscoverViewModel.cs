/*
 * Drives the Discover tab. It keeps a local copy of the discovery service's servers in
 * DiscoveredServers and narrows it into FilteredServers through the search and filter properties.
 * Fetched data is written to the local database and read back with database IDs. It then gets list
 * memberships attached and is merged into the bound collections on the UI dispatcher. LoadAsync
 * has to run first: it shows the cached list, starts a background sync, and starts a 60-second
 * timer that repeats the admin check and a quiet refresh. The admin flags and the Steam ID cached
 * by CheckAdminPermissionsAsync decide which commands are enabled, and each admin action confirms
 * sign-in and permission again before it calls the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Commands;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Helpers;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for the Discover tab that lists discovered servers
/// </summary>
public class DiscoverViewModel : INotifyPropertyChanged
{
    private readonly ILogger<DiscoverViewModel> _logger;
    private readonly WebsiteServerDiscoveryService _discoveryService;
    private readonly ServerManagementService _serverManagementService;
    private readonly IDialogService _dialogService;
    private readonly CustomSteamworksService _steamworksService;
    private readonly IServiceProvider _serviceProvider;
    private readonly SteamStatusService _steamStatusService;
    private readonly ILocalizationService _localizationService;
    private bool _isLoading;
    private string _statusMessage = string.Empty;
    private string _searchText = string.Empty;
    private string _selectedServerType = string.Empty;
    private string _selectedLanguage = string.Empty;
    private string _selectedGroup = string.Empty;
    private string _selectedMap = string.Empty;
    private string _selectedListId = string.Empty;
    /// <summary>
    /// Localized text for the "All" choice. Every Selected* filter starts at this value, and
    /// IsAllFilter compares against it, so a filter equal to it adds no restriction in
    /// ApplyFilters.
    /// </summary>
    private string _allFilterLabel = string.Empty;
    /// <summary>
    /// Server IDs of the list chosen in SelectedListId, set through SetActiveListServerIds. While a
    /// list is selected, a null or empty set makes ApplyFilters show no servers at all, not every
    /// server.
    /// </summary>
    private HashSet<int>? _activeListServerIds;

    /// <summary>
    /// Interval of the auto-poll timer. Each tick re-checks admin status and then runs a quiet
    /// refresh, so a role change or new server shows up within about a minute without user action.
    /// </summary>
    private static readonly TimeSpan AutoPollInterval = TimeSpan.FromSeconds(60);
    private bool _showVerifiedOnly;
    private bool _showAiEncountersOnly;
    private bool _hasAdminPermissions;
    private bool _isSuperUser;
    private bool _isAdmin;
    private bool _discoveryAuthRequired;
    /// <summary>
    /// Steam ID captured by the last CheckAdminPermissionsAsync run. It stays zero until that first
    /// run. CanEditServer and the ownership test in EditServerAsync read this cached value rather
    /// than calling GetEffectiveSteamId again.
    /// </summary>
    private ulong _currentSteamId;
    /// <summary>
    /// Created once by EnsureAutoPollStarted and never stopped or replaced in this class, so
    /// calling LoadAsync again reuses the same timer.
    /// </summary>
    private DispatcherTimer? _autoPollTimer;
    /// <summary>
    /// True while a timer tick's work is running. The async tick handler hands control back to the
    /// dispatcher at its first await, so without this flag a slow refresh could overlap the next
    /// tick and run two refreshes at once.
    /// </summary>
    private bool _isAutoPolling;
    private bool _showBlacklist;

    /// <summary>
    /// The Steam service and the service provider are optional and are stored with null-forgiving
    /// operators, so both fields can really be null. Code below checks _steamworksService or uses
    /// ?. before using them. With no provider, _localizationService is null and Localize returns
    /// the English fallback strings.
    /// </summary>
    public DiscoverViewModel(
        ILogger<DiscoverViewModel> logger,
        WebsiteServerDiscoveryService discoveryService,
        ServerManagementService serverManagementService,
        IDialogService dialogService,
        CustomSteamworksService? steamworksService = null,
        IServiceProvider? serviceProvider = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _discoveryService = discoveryService ?? throw new ArgumentNullException(nameof(discoveryService));
        _serverManagementService = serverManagementService ?? throw new ArgumentNullException(nameof(serverManagementService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _steamworksService = steamworksService!;
        _serviceProvider = serviceProvider!;
        _steamStatusService = serviceProvider?.GetService<SteamStatusService>()!;
        _localizationService = serviceProvider?.GetService<ILocalizationService>()!;

        // The All label is resolved before the filters are set. That way every Selected* property
        // starts equal to it, and ApplyFilters filters nothing until the user picks a concrete
        // value.
        _allFilterLabel = Localize("Common_Filter_All", "All");
        _selectedServerType = _allFilterLabel;
        _selectedLanguage = _allFilterLabel;
        _selectedGroup = _allFilterLabel;
        _selectedMap = _allFilterLabel;
        _selectedListId = _allFilterLabel;
        _statusMessage = Localize("ServerList_Status_Ready", "Ready");

        // DiscoveredServers holds the full synced list and FilteredServers holds the subset
        // ApplyFilters derives from it. Both are created once and afterwards only updated in
        // place, so UI bindings to these instances stay valid for the life of the view model.
        DiscoveredServers = new System.Collections.ObjectModel.ObservableCollection<DiscoveredServer>();
        FilteredServers = new System.Collections.ObjectModel.ObservableCollection<DiscoveredServer>();
        BlacklistItems = new System.Collections.ObjectModel.ObservableCollection<BlacklistItem>();
        BlacklistItems = new System.Collections.ObjectModel.ObservableCollection<BlacklistItem>();

        // Uses the non-quiet overload, so a manual refresh shows the busy indicator and status
        // text, and can show an error dialog when it fails.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(), logger: _logger);
        ForceUpdateAllCommand = new AsyncRelayCommand(ForceUpdateAllAsync, logger: _logger);
        AddToServersCommand = new AsyncRelayCommand<DiscoveredServer>(
            AddToServersAsync, 
            server => server != null, 
            _logger);
        ShowServerInfoCommand = new RelayCommand<DiscoveredServer>(
            ShowServerInfo, 
            server => server != null);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
        AddServerCommand = new AsyncRelayCommand(AddServerAsync, logger: _logger);
        // Enabled for admins, creators, owners and flagged editors through CanEditServer. For
        // non-admins this depends on _currentSteamId, which stays zero until
        // CheckAdminPermissionsAsync has run, so the command is disabled for them before
        // LoadAsync.
        EditServerCommand = new AsyncRelayCommand<DiscoveredServer>(
            EditServerAsync, 
            server => server != null && CanEditServer(server), 
            _logger);
        // Admin-only commands are also enabled when CanAttemptAdminActions holds, so a stale false
        // HasAdminPermissions does not disable them. The handler then confirms admin status with
        // the service before doing anything.
        VerifyServerCommand = new AsyncRelayCommand<DiscoveredServer>(
            VerifyServerAsync, 
            server => server != null && (HasAdminPermissions || CanAttemptAdminActions),
            _logger);
        // Reporting is open to any user with a server selected. ReportServerAsync itself requires
        // a Steam ID and a Discovery sign-in.
        ReportServerCommand = new AsyncRelayCommand<DiscoveredServer>(
            ReportServerAsync,
            server => server != null,
            _logger);
        // Only a non-null server is required to enable this command; BlacklistCreatorAsync checks
        // Steam, sign-in and admin status itself before it calls the service.
        BlacklistCreatorCommand = new AsyncRelayCommand<DiscoveredServer>(
            BlacklistCreatorAsync, 
            server => server != null,
            _logger);
        BlacklistIpCommand = new AsyncRelayCommand<DiscoveredServer>(
            BlacklistIpAsync, 
            server => server != null && (HasAdminPermissions || CanAttemptAdminActions),
            _logger);
        DeleteServerCommand = new AsyncRelayCommand<DiscoveredServer>(
            DeleteServerAsync, 
            server => server != null && (HasAdminPermissions || CanAttemptAdminActions),
            _logger);
        PublishServerCommand = new AsyncRelayCommand<DiscoveredServer>(
            PublishServerAsync, 
            server => server != null && (HasAdminPermissions || CanAttemptAdminActions),
            _logger);
        UpdateServerNameCommand = new AsyncRelayCommand<DiscoveredServer>(
            UpdateServerNameAsync,
            server => server != null && CanEditServer(server),
            _logger);
        ViewBlacklistCommand = new AsyncRelayCommand(
            async () => 
            {
                // Toggles the blacklist panel. Opening it loads entries; closing it leaves the
                // last loaded items in BlacklistItems.
                SetProperty(ref _showBlacklist, !_showBlacklist, nameof(ShowBlacklist));
                if (ShowBlacklist)
                {
                    await ViewBlacklistAsync();
                }
            },
            () => HasAdminPermissions || CanAttemptAdminActions,
            _logger);
        // Removing blacklist entries needs IsSuperUser rather than HasAdminPermissions, a stricter
        // gate than the other admin commands, though CanAttemptAdminActions still enables it so
        // the service can decide.
        RemoveBlacklistItemCommand = new AsyncRelayCommand<BlacklistItem>(
            RemoveBlacklistItemAsync,
            item => item != null && (IsSuperUser || CanAttemptAdminActions),
            _logger);
        ManageListsGroupsCommand = new AsyncRelayCommand(
            ManageListsGroupsAsync,
            () => HasAdminPermissions || CanAttemptAdminActions,
            _logger);
        // Enabled only while DiscoveryAuthRequired is true. Its setter calls
        // CommandManager.InvalidateRequerySuggested, so the button appears and disappears as that
        // flag changes.
        SignInToDiscoveryCommand = new AsyncRelayCommand(SignInToDiscoveryAsync,
            () => DiscoveryAuthRequired,
            _logger);
        ShowServerListsCommand = new AsyncRelayCommand(ShowServerListsAsync, logger: _logger);
    }

    public System.Collections.ObjectModel.ObservableCollection<DiscoveredServer> DiscoveredServers { get; }
    public System.Collections.ObjectModel.ObservableCollection<DiscoveredServer> FilteredServers { get; }
    public System.Collections.ObjectModel.ObservableCollection<BlacklistItem> BlacklistItems { get; }
    
    public bool ShowBlacklist
    {
        get => _showBlacklist;
        set
        {
            // SetProperty returns false when the value did not change, so setting true twice does
            // not start a second load from here.
            if (SetProperty(ref _showBlacklist, value))
            {
                if (value)
                {
                    // Fire-and-forget: the setter cannot await. ViewBlacklistAsync catches its own
                    // errors and reports them through dialogs.
                    _ = ViewBlacklistAsync();
                }
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Every change, including each keystroke, re-runs ApplyFilters over the whole
            // DiscoveredServers list.
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedServerType
    {
        get => _selectedServerType;
        set
        {
            // A null or whitespace value is stored as the All label. For example, a combo box
            // cleared to null leaves this filter reading All, which keeps it off.
            if (SetProperty(ref _selectedServerType, string.IsNullOrWhiteSpace(value) ? _allFilterLabel : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (SetProperty(ref _selectedLanguage, string.IsNullOrWhiteSpace(value) ? _allFilterLabel : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (SetProperty(ref _selectedGroup, string.IsNullOrWhiteSpace(value) ? _allFilterLabel : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedMap
    {
        get => _selectedMap;
        set
        {
            if (SetProperty(ref _selectedMap, string.IsNullOrWhiteSpace(value) ? _allFilterLabel : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedListId
    {
        get => _selectedListId;
        // This setter only stores the value and does not call ApplyFilters. The list filter takes
        // effect on the next ApplyFilters call, such as the one SetActiveListServerIds makes.
        set => SetProperty(ref _selectedListId, string.IsNullOrWhiteSpace(value) ? _allFilterLabel : value);
    }

    /// <summary>
    /// Stores the caller's set by reference and re-filters. Later changes the caller makes to that
    /// same set are seen by the next ApplyFilters run.
    /// </summary>
    public void SetActiveListServerIds(HashSet<int>? serverIds)
    {
        _activeListServerIds = serverIds;
        ApplyFilters();
    }

    /// <summary>
    /// Choices of the type, language, group and map filters: the All label, then each value the
    /// loaded servers carry (for groups both group fields, as ApplyFilters matches either).
    /// SyncDiscoveredServers raises them again after each merge.
    /// </summary>
    public List<string> ServerTypeOptions => FilterOptions(s => [s.ServerType]);
    public List<string> LanguageOptions => FilterOptions(s => [s.Language]);
    public List<string> GroupOptions => FilterOptions(s => [s.ServerGroup, s.ClientGroup]);
    public List<string> MapOptions => FilterOptions(s => [s.MapName]);

    private List<string> FilterOptions(Func<DiscoveredServer, string?[]> values) =>
        [_allFilterLabel, .. DiscoveredServers.SelectMany(values).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Choices of the list filter: an All entry, then the signed-in user's lists. LoadServerListsAsync
    /// merges them in by ListId, so the list chosen in SelectedListId stays chosen across reloads.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<WebsiteServerDiscoveryService.DiscoverServerListInfo> ServerLists { get; } = new();

    public async Task LoadServerListsAsync()
    {
        ulong steamId = GetEffectiveSteamId();
        var lists = steamId == 0 ? null : await _discoveryService.GetClientServerListsAsync(steamId);
        var all = new WebsiteServerDiscoveryService.DiscoverServerListInfo { ListId = _allFilterLabel, ListName = _allFilterLabel };
        PelleZa.Helpers.CollectionSyncHelper.SyncByKey(ServerLists, [all, .. lists ?? []], l => l.ListId, (_, _) => { });
    }

    /// <summary>
    /// Called once SelectedListId has changed: takes the ids of the chosen list through the
    /// discovery service and hands them to SetActiveListServerIds; the All entry lifts the filter.
    /// </summary>
    public async Task ApplySelectedListAsync()
    {
        var entries = IsAllFilter(SelectedListId) ? null : await _discoveryService.GetServerListEntriesAsync(SelectedListId, GetEffectiveSteamId());
        SetActiveListServerIds(entries?.ServerIds?.ToHashSet());
    }

    public bool ShowVerifiedOnly
    {
        get => _showVerifiedOnly;
        set
        {
            if (SetProperty(ref _showVerifiedOnly, value))
            {
                ApplyFilters();
            }
        }
    }

    public bool ShowAiEncountersOnly
    {
        get => _showAiEncountersOnly;
        set
        {
            if (SetProperty(ref _showAiEncountersOnly, value))
            {
                ApplyFilters();
            }
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ForceUpdateAllCommand { get; }
    public ICommand PublishServerCommand { get; }
    public ICommand AddToServersCommand { get; }
    public ICommand ShowServerInfoCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand AddServerCommand { get; }
    public ICommand EditServerCommand { get; }
    public ICommand VerifyServerCommand { get; }
    public ICommand ReportServerCommand { get; }
    public ICommand BlacklistCreatorCommand { get; }
    public ICommand BlacklistIpCommand { get; }
    public ICommand DeleteServerCommand { get; }
    public ICommand UpdateServerNameCommand { get; }
    public ICommand ViewBlacklistCommand { get; }
    public ICommand RemoveBlacklistItemCommand { get; }
    public ICommand SignInToDiscoveryCommand { get; }
    public ICommand ShowServerListsCommand { get; }

    public bool HasAdminPermissions
    {
        get => _hasAdminPermissions;
        // Private setters: only CheckAdminPermissionsAsync, EnsureAdminPermissionsAsync and
        // ClearAdminFlags change the role flags.
        private set => SetProperty(ref _hasAdminPermissions, value);
    }

    public bool IsSuperUser
    {
        get => _isSuperUser;
        private set => SetProperty(ref _isSuperUser, value);
    }

    public bool IsAdmin
    {
        get => _isAdmin;
        private set => SetProperty(ref _isAdmin, value);
    }

    public bool DiscoveryAuthRequired
    {
        get => _discoveryAuthRequired;
        private set
        {
            if (SetProperty(ref _discoveryAuthRequired, value))
            {
                // SignInToDiscoveryCommand's CanExecute reads this flag, so commands that use
                // CommandManager are asked to re-evaluate whenever it changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Whether admin actions can still be attempted despite cached auth state being false.
    /// When Steamworks is initialized and a valid Steam ID is available, we allow
    /// admin actions even if the cached HasAdminPermissions is false. The actual
    /// service call will definitively confirm or deny admin access.
    /// </summary>
    private bool CanAttemptAdminActions =>
        _steamworksService != null
        && _steamworksService.IsInitialized
        && GetEffectiveSteamId() != 0;

    /// <summary>
    /// Returns the Steam ID to use for Discovery. If the signed-in Steam account differs
    /// from the one the Steamworks session is bound to, the signed-in account wins.
    /// </summary>
    public ulong GetEffectiveSteamId()
    {
        // Resolves the ID like this. With bound A and signed-in B, both non-zero and different, it
        // logs a warning and returns B. With bound 0 and signed-in B, it returns B. With bound A
        // and signed-in 0, it returns A. With both 0, it returns 0, which every caller treats as
        // no Steam identity.
        ulong boundId = _steamworksService != null && _steamworksService.IsInitialized
            ? _steamworksService.GetCurrentUserSteamID64()
            : 0UL;
        // Read even when Steamworks is not initialized, so a signed-in account can still provide
        // an ID in that case.
        ulong activeId = _steamworksService?.GetActiveSteamIdFromRegistry() ?? 0UL;

        if (activeId != 0 && boundId != 0 && activeId != boundId)
        {
            _logger.LogWarning("Steam account switched since startup: Steamworks session is bound to {BoundId} but Steam is signed in as {ActiveId}; using the signed-in account for Discovery", boundId, activeId);
            return activeId;
        }

        if (boundId == 0)
        {
            return activeId;
        }

        return boundId;
    }

    #region Auto-Poll Timer

    private void EnsureAutoPollStarted()
    {
        // Makes the method idempotent, so LoadAsync can call it on every visit to the tab.
        if (_autoPollTimer != null)
        {
            return;
        }
        // A DispatcherTimer raises Tick on the UI thread, so the handler may touch the bound
        // collections directly. Background priority keeps ticks behind input and rendering work.
        _autoPollTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = AutoPollInterval
        };
        _autoPollTimer.Tick += async (_, _) =>
        {
            if (_isAutoPolling)
            {
                return;
            }
            _isAutoPolling = true;
            try
            {
                // Re-check admin status each cycle so a role change is picked up automatically
                try { await CheckAdminPermissionsAsync(); } catch { /* non-fatal */ }
                // Quiet mode leaves IsLoading and StatusMessage alone and shows no dialog on
                // failure, so the view does not flash a loading screen every minute.
                await RefreshAsync(quiet: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Discovery auto-poll tick failed (will retry next interval)");
            }
            finally
            {
                _isAutoPolling = false;
            }
        };
        _autoPollTimer.Start();
        _logger.LogInformation("Discovery auto-poll started ({Seconds}s interval)", (int)AutoPollInterval.TotalSeconds);
    }

    /// <summary>
    /// Runs on a thread-pool thread, started by LoadAsync. It differs from RefreshAsync in two
    /// ways: non-admins only sync when a new export is available or the cache is empty, and it does
    /// not push enrichment data to the local servers list.
    /// </summary>
    private async Task BackgroundRefreshAsync()
    {
        // Re-check admin status each background cycle
        try { await CheckAdminPermissionsAsync(); } catch { /* non-fatal */ }
        IsLoading = true;
        StatusMessage = Localize("Discover_Status_Syncing", "Syncing discovered servers...");

        try
        {
            bool syncSuccess = false;
            List<DiscoveredServer> servers;

            // Admins with Steam running get the full server list from the admin API. That result
            // is then saved and purged so the database matches it exactly.
            if (HasAdminPermissions && _steamworksService != null && _steamworksService.IsInitialized)
            {
                ulong steamId = GetEffectiveSteamId();
                if (steamId != 0)
                {
                    var (success, serversFromApi) = await _discoveryService.TryGetAllServersFromApiAsync(steamId);
                    servers = serversFromApi;
                    if (!success)
                    {
                        // If the admin API call fails, it falls back to the standard sync for this
                        // Steam ID and then reads whatever the database holds.
                        syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: false, steamId: steamId);
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                    else
                    {
                        // Save and get fresh data from database (which has IDs)
                        syncSuccess = await _discoveryService.SaveAllServersToDatabaseAsync(servers);
                        // Remove servers that no longer exist on Discover
                        await _discoveryService.PurgeDiscoveredServersNotInListAsync(servers);
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                }
                else
                {
                    // Admin flag set but no usable ID: this path runs an anonymous, non-forced
                    // sync.
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: false);
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }
            else
            {
                // The database is read first, both to detect an empty cache and as the result when
                // nothing needs syncing.
                var cachedServers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                bool hasCache = cachedServers.Count > 0;
                ulong steamId = GetEffectiveSteamId();
                if (await _discoveryService.IsNewExportAvailableAsync(steamId == 0 ? null : steamId) || !hasCache)
                {
                    // forceFullSync is !hasCache: an empty cache forces a full sync, and otherwise a
                    // normal sync runs because a new export was reported. For example, on a first
                    // run with 0 cached servers the sync is forced even if no new export is
                    // flagged.
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(!hasCache, steamId == 0 ? null : steamId);
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
                else
                {
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }

            // Populate server list memberships before dispatching to UI
            await PopulateServerListMembershipsAsync(servers);

            // Update UI on the dispatcher thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The collections are bound to the UI, and this method runs off the UI thread, so
                // the merge and the re-filter are marshalled through Dispatcher.Invoke.
                SyncDiscoveredServers(servers);
                ApplyFilters();
            });

            // Reports the count read back from the database. The wording depends only on whether a
            // sync was attempted and succeeded.
            StatusMessage = syncSuccess
                ? string.Format(Localize("Discover_Status_SyncedAndLoaded_Format", "Synced and loaded {0} discovered servers"), servers.Count)
                : string.Format(Localize("Discover_Status_Loaded_Format", "Loaded {0} discovered servers"), servers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background refresh failed for discovered servers");
            // On failure the collections keep whatever LoadAsync already showed from the cache.
            StatusMessage = Localize("Discover_Status_BackgroundSyncFailed", "Background sync failed (showing cached data)");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    /// <summary>
    /// Call order matters. The admin check fills _currentSteamId and the role flags first, so the
    /// cached list is filtered and enabled correctly. Then the cached list is shown, then a
    /// background sync is queued, the poll timer is started, and the list filter's lists are loaded.
    /// </summary>
    public async Task LoadAsync()
    {
        // Re-check admin status each time the Discover tab is opened
        await CheckAdminPermissionsAsync();

        try
        {
            // Instantly load from cached database
            List<DiscoveredServer>? cachedServers;
            try
            {
                // The cached database read returns quickly, so the tab shows the last known
                // servers before any network sync has finished.
                cachedServers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                // Memberships are only looked up when there is something to attach them to. A null
                // result is passed on as an empty list below.
                if (cachedServers != null && cachedServers.Count > 0)
                {
                    // Populate list memberships before showing cached data
                    try
                    {
                        await PopulateServerListMembershipsAsync(cachedServers);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                        // On a membership failure every server gets an empty ListNames, so the
                        // view never shows half-filled membership data.
                        foreach (var s in cachedServers)
                        {
                            s.ListNames = new List<string>();
                        }
                    }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    SyncDiscoveredServers(cachedServers ?? new List<DiscoveredServer>());
                    ApplyFilters();
                });
                // Shows the cached count. A null result is reported as 0.
                StatusMessage = string.Format(Localize("Discover_Status_LoadedCached_Format", "Loaded {0} discovered servers (cached)"), cachedServers?.Count ?? 0);
            }
            catch (Exception)
            {
                // Continue with background sync
            }
        }
        finally
        {
            IsLoading = false;
        }

        // Start automatic background sync + periodic polling
        _ = Task.Run(async () => { try { await BackgroundRefreshAsync(); } catch { } });
        // Runs after the background refresh is queued. The timer's first tick comes one interval
        // later, and repeated LoadAsync calls return early inside EnsureAutoPollStarted.
        EnsureAutoPollStarted();
        await LoadServerListsAsync();
    }

    /// <summary>
    /// allowPrompt is passed on to the service; every caller in this class uses the default false.
    /// On any path all role flags end up set, and commands are asked to re-query.
    /// </summary>
    private async Task CheckAdminPermissionsAsync(bool allowPrompt = false)
    {
        if (_steamworksService == null)
        {
            _logger.LogWarning("Admin permissions not checked: no Steam service available");
            // Without the Steam service there is no identity to check, so admin flags are cleared
            // and the sign-in banner stays hidden.
            ClearAdminFlags(authRequired: false);
            return;
        }

        try
        {
            ulong steamId = GetEffectiveSteamId();
            // Cached for CanEditServer and for the error path below. It is updated before the
            // service call, so a later failure still knows which ID was in use.
            _currentSteamId = steamId;

            if (steamId == 0)
            {
                // No Steam ID: no admin rights and no sign-in banner, because signing in needs an
                // ID.
                HasAdminPermissions = false;
                IsSuperUser = false;
                IsAdmin = false;
                DiscoveryAuthRequired = false;
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // A non-null response is authoritative for all three role flags.
            var response = await _discoveryService.CheckAdminPermissionsAsync(steamId, allowPrompt);
            if (response != null)
            {
                HasAdminPermissions = response.HasAdminPermissions;
                IsSuperUser = response.IsSuperUser;
                IsAdmin = response.IsAdmin;
                // Only surface the "Sign in to Discovery" banner when the user lacks
                // admin permissions, has no Discovery sign-in yet and is eligible for one.
                bool needsAuth = !response.HasAdminPermissions
                    && !await _discoveryService.HasDiscoveryClientAuthAsync(steamId)
                    && await _discoveryService.IsEligibleForAdminAuthAsync(steamId);
                // The && chain stops at the first false. Admins make no further calls, and the
                // eligibility check only runs when no Discovery sign-in exists. For example, a
                // non-admin who is already signed in gets false after two calls.
                DiscoveryAuthRequired = needsAuth;
            }
            else
            {
                // A null response clears the roles. The banner then appears whenever no sign-in is
                // stored, without the eligibility check used above.
                HasAdminPermissions = false;
                IsSuperUser = false;
                IsAdmin = false;
                bool hasAuth = await _discoveryService.HasDiscoveryClientAuthAsync(steamId);
                DiscoveryAuthRequired = !hasAuth;
            }

            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            // If the service throws, roles are cleared. The banner is shown only if an ID was
            // captured and no sign-in exists. A failure during that second lookup leaves the
            // banner hidden.
            _logger.LogError(ex, "Failed to check admin permissions");
            bool needsAuth = false;
            try
            {
                if (_currentSteamId != 0)
                {
                    bool hasAuth = await _discoveryService.HasDiscoveryClientAuthAsync(_currentSteamId);
                    needsAuth = !hasAuth;
                }
            }
            catch (Exception authEx)
            {
                _logger.LogDebug(authEx, "Could not determine Discovery sign-in state after a failed permissions check");
            }
            ClearAdminFlags(needsAuth);
        }
    }

    /// <summary>
    /// Shared reset used when the check cannot complete. Clearing all three flags together keeps
    /// role-gated commands consistent with one another.
    /// </summary>
    private void ClearAdminFlags(bool authRequired)
    {
        HasAdminPermissions = false;
        IsSuperUser = false;
        IsAdmin = false;
        DiscoveryAuthRequired = authRequired;
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SignInToDiscoveryAsync()
    {
        // Sign-in is tied to a Steam ID, so without one the flow stops with an error dialog.
        ulong steamId = GetEffectiveSteamId();
        if (steamId == 0)
        {
            _dialogService.ShowError("Message_Discover_SteamIdUnavailable", "Common_Error");
            return;
        }

        try
        {
            StatusMessage = Localize("Discover_Status_SigningIn", "Waiting for Steam sign-in in your browser...");
            // The status text is set first because the service flow waits for the user to finish
            // in the browser.
            bool ok = await _discoveryService.EnsureDiscoveryClientAuthAsync(steamId);
            // Re-checking after sign-in refreshes the role flags and usually clears
            // DiscoveryAuthRequired, which disables this command again.
            await CheckAdminPermissionsAsync();
            StatusMessage = ok
                ? Localize("Discover_Status_SignedIn", "Signed in to Discovery")
                : Localize("Discover_Status_SignInFailed", "Discovery sign-in was not completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Discovery sign-in failed");
            StatusMessage = Localize("Discover_Status_SignInFailed", "Discovery sign-in was not completed");
        }
    }

    // Ensures admin role flags are fresh before gating admin-only controls.
    // Admin status can change without the client being restarted, so HasAdminPermissions may be stale.
    private async Task<bool> EnsureAdminPermissionsAsync()
    {
        // A cached true is trusted without a call. Only a false value leads to a fresh check,
        // which lets a newly granted role work without restarting the app.
        if (HasAdminPermissions)
        {
            return true;
        }
        // Without Steamworks or an ID there is nothing to check with, so this returns false
        // without a service call.
        if (!CanAttemptAdminActions)
        {
            return false;
        }
        try
        {
            ulong steamId = GetEffectiveSteamId();
            if (steamId == 0)
            {
                return false;
            }
            var response = await _discoveryService.CheckAdminPermissionsAsync(steamId);
            // A null response leaves the flags as they were, so a false stays false. This method
            // only ever sets flags from a response and never clears them on failure.
            if (response != null)
            {
                HasAdminPermissions = response.HasAdminPermissions;
                IsSuperUser = response.IsSuperUser;
                IsAdmin = response.IsAdmin;
                CommandManager.InvalidateRequerySuggested();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to ensure admin permissions");
        }

        // The result is whatever the flag holds after the attempt, including the unchanged cached
        // value if the call threw.
        return HasAdminPermissions;
    }
    
    /// <summary>
    /// Check if the current user can edit this server (admin, super user, owner or editor)
    /// </summary>
    public bool CanEditServer(DiscoveredServer server)
    {
        // Checks run in this order: admin, then creator, then owner, then the editor flag set by
        // the service. Steam IDs are compared as decimal strings after trimming. For example, a
        // stored creator ID with a trailing space still matches the cached ID once trimmed.
        if (server == null)
            return false;
            
        // Admin or super user can edit any server
        if (HasAdminPermissions)
            return true;

        // With no cached ID (before the first admin check, or with no Steam), only admins can
        // edit.
        if (_currentSteamId == 0)
            return false;

        // Check if user is the owner (exact match after trimming whitespace)
        string currentSteamIdString = _currentSteamId.ToString();
        
        // Check AddedBySteamId (the user who added the server)
        bool isAddedBy = server.AddedBySteamId?.Trim() == currentSteamIdString;
        if (isAddedBy)
            return true;

        // Check OwnerSteamId
        bool isOwner = server.OwnerSteamId?.Trim() == currentSteamIdString;
        if (isOwner)
            return true;

        // Editors are flagged by the service
        return server.IsCurrentUserEditor;
    }

    /// <summary>
    /// Shows the discover auth dialog and returns true if the user completed auth.
    /// </summary>
    private bool PromptDiscoveryAuth()
    {
        return Dialogs.DiscoverAuthDialog.ShowDialogAndGetResult();
    }

    /// <summary>
    /// Ensures discover client auth exists for the given Steam ID.
    /// If no auth exists, prompts the user first, then runs the auth flow.
    /// Returns true if auth is ready (or was successfully established).
    /// </summary>
    private async Task<bool> EnsureDiscoveryClientAuthAsync(ulong steamId)
    {
        // The prompt only appears when no sign-in is stored. If the user dismisses it, this
        // returns false without an error dialog, and the caller simply stops.
        if (!await _discoveryService.HasDiscoveryClientAuthAsync(steamId) && !PromptDiscoveryAuth())
        {
            return false;
        }
        // Runs even when a sign-in already exists, so the service gets the chance to confirm or
        // renew it before the caller's request.
        bool authOk = await _discoveryService.EnsureDiscoveryClientAuthAsync(steamId);
        if (!authOk)
        {
            // Only a failed attempt shows an error; a declined prompt does not.
            _dialogService.ShowError("Message_Discover_AuthFailed", "Dialog_DiscoverAuth_Title");
        }
        return authOk;
    }

    /// <summary>
    /// Refreshes a server's display name from a live query. It needs a Steam ID, edit rights and a
    /// Discovery sign-in, in that order, and only then queries the server and sends the new name to
    /// the service.
    /// </summary>
    private async Task UpdateServerNameAsync(DiscoveredServer? server)
    {
        if (server == null)
            return;
        
        try
        {
            // Get Steam ID for authentication
            ulong? steamId = null;
            // Updating the name requires a non-zero Steam ID from an initialized Steamworks
            // session; 0 is turned into null so one check covers both cases.
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                steamId = GetEffectiveSteamId();
                if (steamId == 0)
                    steamId = null;
            }
            
            if (steamId == null)
            {
                _dialogService.ShowError("Message_Discover_UpdateName_SteamRequired", "Title_SteamNotAvailable");
                return;
            }
            
            // Check permissions
            if (!CanEditServer(server))
            {
                // Checked here as well as in the command's CanExecute, because the handler can
                // also be reached when CanExecute was not re-evaluated.
                _dialogService.ShowError("Message_Discover_UpdateName_PermissionDenied", "Title_PermissionDenied");
                return;
            }
            
            // Ensure discover client auth exists (shows dialog if not)
            if (!await EnsureDiscoveryClientAuthAsync(steamId.Value))
            {
                return;
            }
            
            // Show loading message
            _dialogService.ShowMessage("Message_Discover_QueryingServerName", "Title_UpdatingName");
            
            // Query the server
            var app = (App)Application.Current;
            // Resolved from the App's service provider rather than the injected _serviceProvider,
            // so this works even when the view model was built without one.
            var queryService = app.ServiceProvider?.GetService(typeof(DayZQueryService)) as DayZQueryService;
            
            if (queryService == null)
            {
                _dialogService.ShowError("Message_Discover_QueryServiceUnavailable", "Title_ServiceUnavailable");
                return;
            }
            
            // Query the server using TryResolveQueryPortAsync
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The 10-second token bounds the whole port-resolution query. Only the query result is
            // used; the resolved port is discarded.
            var (_, queryResult) = await queryService.TryResolveQueryPortAsync(server.ServerIp, server.ServerPort, cts.Token);
            
            // Get the new server name from query result
            if (queryResult != null && string.IsNullOrEmpty(queryResult.ErrorType) && !string.IsNullOrWhiteSpace(queryResult.ServerName))
            {
                // A name is taken only when the query reported no error type and returned
                // non-blank text.
                string newName = queryResult.ServerName.Trim();
                
                // Validate length
                if (newName.Length > 127)
                {
                    // Names longer than 127 characters are cut. For example, a 150-character name
                    // keeps its first 127 characters.
                    newName = newName.Substring(0, 127);
                }
                
                    // Update name via API
                    if (_discoveryService != null)
                    {
                        // Sends the server's database ID, the new name and the caller's Steam ID.
                        // A false result is shown as a failed update.
                        bool success = await _discoveryService.UpdateServerNameAsync(server.Id, newName, steamId.Value);
                        
                        if (success)
                        {
                            // Update the server object
                            server.FriendlyName = newName;
                            // The bound object is updated first, and the following refresh then
                            // reloads the stored data from the database.
                            server.LastNameUpdateAttempt = DateTime.UtcNow;
                            
                            // Refresh to show updated name
                            await RefreshAsync();
                            
                            _dialogService.ShowMessage(string.Format(Localize("Message_Discover_NameUpdated_Format", "Server name updated successfully to: {0}"), newName), "Title_NameUpdated");
                        }
                        else
                        {
                            _dialogService.ShowError("Message_Discover_UpdateNameFailed", "Title_UpdateFailed");
                        }
                    }
            }
            else
            {
                // Distinguishes a query that reported an error type, whose error type and error
                // text are shown, from a query that returned nothing usable.
                if (queryResult != null && !string.IsNullOrEmpty(queryResult.ErrorType))
                {
                    _dialogService.ShowError(string.Format(Localize("Message_Discover_QueryFailed_Format", "Failed to query server: {0}\n\n{1}"), queryResult.ErrorType, queryResult.Error), "Title_QueryFailed");
                }
                else
                {
                    _dialogService.ShowError("Message_Discover_QueryFailed_NoResponse", "Title_QueryFailed");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the query call, ends here with a generic
            // error dialog.
            _logger.LogError(ex, "Error updating Discover server name for {ServerId}", server.Id);
            _dialogService.ShowError(string.Format(Localize("Message_Discover_UpdateNameError_Format", "Error updating server name: {0}"), ex.Message), "Common_Error");
        }
    }

    private async Task RefreshAsync()
    {
        // Parameterless form used by commands and after user actions: always the visible,
        // non-quiet refresh.
        await RefreshAsync(quiet: false);
    }

    /// <summary>
    /// Refreshes the discovered server list. When quiet is true, the UI busy
    /// indicator and status text are not changed - used by the auto-poll timer
    /// to avoid flashing the "Loading discovered servers..." screen every 60s.
    /// </summary>
    private async Task RefreshAsync(bool quiet)
    {
        // Used by commands and by the timer. Every path syncs and reads servers from the database,
        // attaches list memberships and pushes enrichment to the local servers list, which may
        // prompt about address changes. It then merges the result into the bound collections. In
        // quiet mode only logging reports failures.
        if (!quiet)
        {
            IsLoading = true;
            StatusMessage = Localize("Discover_Status_Loading", "Loading discovered servers...");
        }

        try
        {
            bool syncSuccess = false;
            List<DiscoveredServer> servers;

            // Same admin branch as BackgroundRefreshAsync: full API fetch, save, purge, then
            // re-read the database for IDs; the standard sync is the fallback.
            if (HasAdminPermissions && _steamworksService != null && _steamworksService.IsInitialized)
            {
                ulong steamId = GetEffectiveSteamId();
                if (steamId != 0)
                {
                    _logger.LogInformation("Admin user detected, fetching all servers from API");
                    var (success, serversFromApi) = await _discoveryService.TryGetAllServersFromApiAsync(steamId);
                    servers = serversFromApi;
                    if (!success)
                    {
                        _logger.LogWarning("TryGetAllServersFromApiAsync failed, falling back to standard sync");
                        syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: false, steamId: steamId);
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                    else
                    {
                        // Save admin API results to database first
                        syncSuccess = await _discoveryService.SaveAllServersToDatabaseAsync(servers);

                        // Remove servers that no longer exist on Discover
                        await _discoveryService.PurgeDiscoveredServersNotInListAsync(servers);

                        // Now retrieve fresh data from database which has proper IDs
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                }
                else
                {
                    // Admin flag set but no usable ID: a plain sync with no Steam ID.
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: false);
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }
            else
            {
                // Non-admins always run a normal sync here, unlike BackgroundRefreshAsync, which
                // first asks whether a new export exists. A zero ID is sent as null.
                ulong steamId = GetEffectiveSteamId();
                syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: false, steamId: steamId == 0 ? null : steamId);
                if (!syncSuccess)
                {
                    _logger.LogWarning("Sync failed, loading from database anyway");
                }
                // The database is read even when the sync failed, so the view still shows cached
                // servers.
                servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
            }
            
            // Populate server list memberships before dispatching to UI
            try
            {
                // Membership lookup failures are contained so they never block showing the list.
                await PopulateServerListMembershipsAsync(servers);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                foreach (var s in servers)
                {
                    s.ListNames = new List<string>();
                }
            }

            // Sync enrichment data from Discover to the local servers list and handle address changes
            if (servers.Count > 0)
            {
                try
                {
                    // Pushes Discover data into the user's own servers list. The returned address
                    // changes are then offered to the user one by one.
                    var addressChanges = await _serverManagementService.SyncEnrichmentFromDiscoverAsync(servers);
                    await HandleAddressChangesAsync(addressChanges);
                }
                catch (Exception ex)
                {
                    // Enrichment is a side effect; if it fails, the refresh still goes on to
                    // update the UI.
                    _logger.LogWarning(ex, "Failed to sync enrichment data from Discover to servers list");
                }
            }

            // Update UI on the dispatcher thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke is a no-op hop when already on the UI thread, as after a timer
                // tick or a command, and marshals the update when called from elsewhere.
                SyncDiscoveredServers(servers);
                ApplyFilters();
            });

            if (!quiet)
            {
                // The count comes from the database read; the wording only reflects whether the
                // sync step reported success.
                StatusMessage = syncSuccess
                    ? string.Format(Localize("Discover_Status_SyncedAndLoaded_Format", "Synced and loaded {0} discovered servers"), servers.Count)
                    : string.Format(Localize("Discover_Status_LoadedSyncMayHaveFailed_Format", "Loaded {0} discovered servers (sync may have failed)"), servers.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh discovered servers");
            // Quiet refreshes fail silently apart from the log entry, so the timer never opens a
            // dialog.
            if (!quiet)
            {
                StatusMessage = Localize("Discover_Status_RefreshFailed", "Failed to refresh discovered servers");
                _dialogService.ShowError("Message_Discover_RefreshFailed", "Common_Error");
            }
        }
        finally
        {
            if (!quiet)
            {
                // IsLoading is only cleared by the refresh that set it; a quiet refresh never
                // touches it, so it cannot end another operation's busy state.
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds FilteredServers from DiscoveredServers by chaining lazy Where filters for search,
    /// type, language, group, map, verified, AI encounters and list membership. The chain is
    /// materialized once and merged into FilteredServers by Id, which keeps existing item instances
    /// in place.
    /// </summary>
    public void ApplyFilters()
    {
        // With nothing loaded, filtering is skipped and the filtered view is simply emptied.
        if (DiscoveredServers.Count == 0)
        {
            FilteredServers.Clear();
            return;
        }

        IEnumerable<DiscoveredServer> filtered = DiscoveredServers;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Lowercased once for case-insensitive substring tests. Example: typing "UK" gives
            // "uk" for the text fields and "gb" for the exact country-code comparison, so a UK
            // server matches by country and any name containing "uk" still matches too.
            string searchLower = SearchText.ToLowerInvariant();
            // Country codes are ISO 3166-1 alpha-2, where the UK is GB
            string countryQuery = searchLower == "uk" ? "gb" : searchLower;
            // A server passes if any one field matches. ServerIp and ModsSearchText are compared
            // without lowercasing the field itself, and the country code needs an exact match
            // rather than a substring.
            filtered = filtered.Where(s =>
                s.FriendlyName.ToLowerInvariant().Contains(searchLower) ||
                s.ServerIp.Contains(searchLower) ||
                (s.AboutText != null && s.AboutText.ToLowerInvariant().Contains(searchLower)) ||
                (s.ServerGroup != null && s.ServerGroup.ToLowerInvariant().Contains(searchLower)) ||
                (!string.IsNullOrEmpty(s.CountryCode) && s.CountryCode.ToLowerInvariant() == countryQuery) ||
                (!string.IsNullOrEmpty(s.ModsSearchText) && s.ModsSearchText.Contains(searchLower)));
        }

        // A filter equal to the All label (or blank) is skipped. Otherwise only servers with a
        // non-empty value that matches ignoring case remain, so servers with no value set are
        // excluded once a concrete value is chosen.
        string? serverTypeFilter = SelectedServerType?.Trim();
        if (!IsAllFilter(serverTypeFilter))
        {
            filtered = filtered.Where(s => !string.IsNullOrEmpty(s.ServerType) && s.ServerType.Equals(serverTypeFilter!, StringComparison.OrdinalIgnoreCase));
        }

        string? languageFilter = SelectedLanguage?.Trim();
        if (!IsAllFilter(languageFilter))
        {
            filtered = filtered.Where(s => !string.IsNullOrEmpty(s.Language) && s.Language.Equals(languageFilter!, StringComparison.OrdinalIgnoreCase));
        }

        string? groupFilter = SelectedGroup?.Trim();
        if (!IsAllFilter(groupFilter))
        {
            // A group choice matches either the server group or the client group. For example,
            // selecting a group shows servers carrying that name in either field.
            filtered = filtered.Where(s => 
                (!string.IsNullOrEmpty(s.ServerGroup) && s.ServerGroup.Equals(groupFilter!, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(s.ClientGroup) && s.ClientGroup.Equals(groupFilter!, StringComparison.OrdinalIgnoreCase)));
        }

        string? mapFilter = SelectedMap?.Trim();
        if (!IsAllFilter(mapFilter))
        {
            filtered = filtered.Where(s => !string.IsNullOrEmpty(s.MapName) && s.MapName.Equals(mapFilter!, StringComparison.OrdinalIgnoreCase));
        }

        // The boolean toggles only narrow the list; switching them off restores the other filters'
        // result.
        if (ShowVerifiedOnly)
        {
            filtered = filtered.Where(s => s.IsVerified);
        }

        if (ShowAiEncountersOnly)
        {
            filtered = filtered.Where(s => s.HasAiEncounters);
        }

        // When a list is selected, a null or empty membership set gives an empty result rather
        // than all servers.
        if (!IsAllFilter(SelectedListId))
        {
            if (_activeListServerIds != null && _activeListServerIds.Count > 0)
            {
                filtered = filtered.Where(s => _activeListServerIds.Contains(s.Id));
            }
            else
            {
                // Selected list has no loaded membership data yet, so show an empty result set.
                filtered = filtered.Take(0);
            }
        }

        // Materialized once, so the lazy Where chain runs a single pass before the merge.
        var filteredServersList = filtered.ToList();
        // Sync filtered servers instead of recreating
        PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
            FilteredServers,
            filteredServersList,
            s => s.Id, // Use ID as key for DiscoveredServer
            (_, _) => { });
    }

    /// <summary>
    /// Merges fresh data into DiscoveredServers keyed on Id, with UpdateDiscoveredServer as the
    /// per-item copy. Keeping instances lets selections and bindings survive a refresh. It then
    /// starts a background pass that flags servers already in the user's list.
    /// </summary>
    private void SyncDiscoveredServers(IEnumerable<DiscoveredServer> servers)
    {
        PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
            DiscoveredServers,
            servers,
            s => s.Id,
            UpdateDiscoveredServer); // Use ID as key for DiscoveredServer
        // The filters offer the values the merged servers carry.
        foreach (var options in new[] { nameof(ServerTypeOptions), nameof(LanguageOptions), nameof(GroupOptions), nameof(MapOptions) })
            OnPropertyChanged(options);
        // Fire-and-forget: the merge does not wait for the local servers query.
        // MarkAddedFlagsAsync catches its own errors.
        _ = MarkAddedFlagsAsync();
    }

    /// <summary>
    /// Sets IsInMyServers on every discovered server by comparing its address and game port against
    /// the user's saved servers.
    /// </summary>
    private async Task MarkAddedFlagsAsync()
    {
        try
        {
            var ourServers = await _serverManagementService.GetAllServersAsync();
            // The key is the IP, a colon and the game port, compared ignoring case. A discovered
            // server counts as added only if both parts equal those of a saved server.
            var addedKeys = new HashSet<string>(
                ourServers.Select(s => $"{s.IpAddress}:{s.GamePort}"),
                StringComparer.OrdinalIgnoreCase);
            // The flags are written on the UI thread because the items are bound to the view.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var d in DiscoveredServers)
                {
                    d.IsInMyServers = addedKeys.Contains($"{d.ServerIp}:{d.ServerPort}");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Marking already-added discovered servers failed");
        }
    }

    /// <summary>
    /// Copies the synced fields onto the existing instance so bindings keep pointing at the same
    /// object. Fields not listed here, such as IsInMyServers, keep the values already on the
    /// target.
    /// </summary>
    private static void UpdateDiscoveredServer(DiscoveredServer target, DiscoveredServer source)
    {
        target.ServerIp = source.ServerIp;
        target.ServerPort = source.ServerPort;
        target.FriendlyName = source.FriendlyName;
        target.AboutText = source.AboutText;
        target.WebsiteUrl = source.WebsiteUrl;
        target.DiscordInvite = source.DiscordInvite;
        target.ServerType = source.ServerType;
        target.HasAiEncounters = source.HasAiEncounters;
        target.Language = source.Language;
        target.ServerGroup = source.ServerGroup;
        target.ClientGroup = source.ClientGroup;
        target.MapName = source.MapName;
        target.IsVerified = source.IsVerified;
        target.IsLive = source.IsLive;
        target.AddedDate = source.AddedDate;
        target.UpdatedDate = source.UpdatedDate;
        target.VerifiedAt = source.VerifiedAt;
        target.LastSyncedAt = source.LastSyncedAt;
        target.AddedBySteamId = source.AddedBySteamId;
        target.LastOnlineAt = source.LastOnlineAt;
        target.ConsecutiveOfflineDays = source.ConsecutiveOfflineDays;
        target.RebootTimeUtc = source.RebootTimeUtc;
        target.RebootIntervalMinutes = source.RebootIntervalMinutes;
        target.RequiredDlcFlags = source.RequiredDlcFlags;
        target.ListNames = source.ListNames;
        target.OwnerSteamId = source.OwnerSteamId;
        target.IsCurrentUserEditor = source.IsCurrentUserEditor;
        target.IsRoleplay = source.IsRoleplay;
        target.WipeDate = source.WipeDate;
    }

    /// <summary>
    /// Adds a new server to Discovery. It checks the Steam ID, collects data in a dialog, checks
    /// the port and sign-in, then calls the service and refreshes on success.
    /// </summary>
    private async Task AddServerAsync()
    {
        try
        {
            ulong? steamId = null;
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                steamId = GetEffectiveSteamId();
                if (steamId == 0) steamId = null;
            }

            if (steamId == null)
            {
                _dialogService.ShowError("Message_Discover_AddServer_SteamRequired", "Title_SteamNotAvailable");
                return;
            }

            // The dialog's logger comes from the App's provider; the dialog is created with a null
            // logger if none is registered.
            var logger = ((App)Application.Current).ServiceProvider?.GetService<ILogger<Dialogs.AddDiscoveredServerDialog>>();
            var dialog = new Dialogs.AddDiscoveredServerDialog(logger, _discoveryService);

            // Cancelling the dialog ends the flow before any sign-in prompt or network call.
            if (dialog.ShowDialog() != true) return;

            // The game port must parse as an integer from 1 to 65535. For example, "0", "70000"
            // and "abc" are all rejected before sign-in.
            if (!int.TryParse(dialog.ServerPort, out int serverPort) || serverPort < 1 || serverPort > 65535)
            {
                _dialogService.ShowError("Message_Discover_InvalidGamePort", "Title_ValidationError");
                return;
            }

            // Ensure discover client auth exists (shows dialog if not)
            if (!await EnsureDiscoveryClientAuthAsync(steamId.Value))
            {
                return;
            }

            // The busy state begins only after validation and sign-in, so a cancelled dialog or
            // prompt leaves the view idle.
            IsLoading = true;
            StatusMessage = Localize("Discover_Status_AddingServer", "Adding server...");

            try
            {
                // Optional text fields are sent as empty strings when blank, while map and reboot
                // fields become null. The local wipe date is converted to UTC and sent as Unix
                // milliseconds. For example, midnight local time in a UTC+2 zone is sent as 22:00
                // UTC on the previous day.
                var result = await _discoveryService.AddServerFromClientAsync(
                    serverIp: dialog.ServerIp.Trim(),
                    serverPort: serverPort,
                    serverName: dialog.FriendlyName.Trim(),
                    mapName: string.IsNullOrWhiteSpace(dialog.MapName) ? null : dialog.MapName.Trim(),
                    about: string.IsNullOrWhiteSpace(dialog.AboutText) ? string.Empty : dialog.AboutText.Trim(),
                    website: string.IsNullOrWhiteSpace(dialog.WebsiteUrl) ? string.Empty : dialog.WebsiteUrl.Trim(),
                    discord: string.IsNullOrWhiteSpace(dialog.DiscordInvite) ? string.Empty : dialog.DiscordInvite.Trim(),
                    serverType: dialog.ServerType,
                    hasAiEncounters: dialog.HasAiEncounters,
                    isRoleplay: dialog.IsRoleplay,
                    wipeDate: dialog.WipeDate.HasValue
                        ? new DateTimeOffset(dialog.WipeDate.Value.ToUniversalTime()).ToUnixTimeMilliseconds()
                        : null,
                    selectedLanguage: dialog.SelectedLanguage,
                    serverGroupId: dialog.SelectedServerGroupId,
                    rebootTimeLocal: string.IsNullOrWhiteSpace(dialog.RebootTimeLocal) ? null : dialog.RebootTimeLocal.Trim(),
                    rebootIntervalMinutes: string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutes) ? null : dialog.RebootIntervalMinutes.Trim(),
                    steamId: steamId);

                if (result.Success)
                {
                    // A successful add may still be unverified, so the message tells the user
                    // which case occurred.
                    var message = result.Verified
                        ? Localize("Message_ServerAdded_Verified", "Server added and verified.")
                        : Localize("Message_ServerAdded_LiveNotVerified", "Server added, but it could not be verified live.");
                    _dialogService.ShowMessage(message, "Title_ServerAdded");
                    await RefreshAsync();
                }
                else
                {
                    var errorMessage = result.ErrorMessage ?? Localize("Common_Message_UnknownError", "Unknown error");
                    // Errors whose text mentions "blacklisted" are shown as-is under the
                    // group-assignment title; all others are wrapped in the generic add-failed
                    // format.
                    if (errorMessage.Contains("blacklisted", StringComparison.OrdinalIgnoreCase))
                    {
                        _dialogService.ShowError(errorMessage, "Title_CannotAssignGroup");
                    }
                    else
                    {
                        _dialogService.ShowError(string.Format(Localize("Message_ServerAddFailed_Format", "Failed to add server: {0}"), errorMessage), "Common_Error");
                    }
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            // Catches failures before or after the inner block, such as dialog creation, and
            // clears IsLoading so the view never stays busy.
            _logger.LogError(ex, "Failed to add server");
            _dialogService.ShowError("Message_Discover_AddServerFailedRetry", "Common_Error");
            IsLoading = false;
        }
    }

    /// <summary>
    /// Shows one modal dialog per address change on the UI dispatcher. A change is skipped if the
    /// user has suppressed that server, and the user's choice can save the new address, suppress
    /// future prompts, or both.
    /// </summary>
    private async Task HandleAddressChangesAsync(List<DiscoverAddressChange> changes)
    {
        if (changes.Count == 0)
        {
            return;
        }
        await await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            foreach (var change in changes)
            {
                // Suppressed servers are skipped without a dialog.
                if (await _serverManagementService.IsAddressChangeSuppressedAsync(change.ServerId))
                {
                    continue;
                }
                var dialog = new Dialogs.ServerAddressChangedDialog
                {
                    ServerName = change.ServerName,
                    OldAddress = $"{change.OldIp}:{change.OldPort}",
                    NewAddress = $"{change.NewIp}:{change.NewPort}"
                };
                dialog.ShowDialog();
                // Suppression and the address update are independent, so the user can accept this
                // change and also silence later ones.
                if (dialog.SuppressFutureChanges)
                {
                    await _serverManagementService.SuppressAddressChangeAsync(change.ServerId);
                }
                if (dialog.UserChoseUpdate)
                {
                    await _serverManagementService.UpdateServerAddressAsync(
                        change.ServerId, change.NewIp, change.NewPort);
                }
            }
        });
    }

    /// <summary>
    /// Copies a discovered server into the user's own servers list. It skips existing entries,
    /// resolves the query port by a live query, then copies the reboot schedule and group.
    /// </summary>
    private async Task AddToServersAsync(DiscoveredServer? discoveredServer)
    {
        try
        {
            StatusMessage = Localize("ServerList_Status_AddingServer", "Adding server...");

            // Check if server already exists
            var existingServers = await _serverManagementService.GetAllServersAsync();
            // An exact match on IP and game port means the server is already present, and the
            // method returns quietly with the status reset.
            var existing = existingServers.FirstOrDefault(s => 
                s.IpAddress == discoveredServer!.ServerIp && 
                s.GamePort == discoveredServer.ServerPort);

            if (existing != null)
            {
                StatusMessage = Localize("ServerList_Status_Ready", "Ready");
                return;
            }

            // Resolve query port by actually querying the server (tries multiple ports)
            int queryPort = discoveredServer!.ServerPort + 1; // Fallback default
            // The default query port is game port + 1 (for example 27016 gives 27017). It is used
            // when no query service is registered, when the query fails, or when it times out.
            // Data from a successful query is passed along so the new entry starts filled.
            DataContracts.ServerData? prefetchedData = null;

            // Resolved from the injected provider; with no provider the default port is used.
            var queryService = _serviceProvider?.GetService<DayZQueryService>();
            if (queryService != null)
            {
                try
                {
                    // Port resolution may try several ports; 15 seconds caps the total wait.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                    var (resolvedQueryPort, resolvedData) = await queryService.TryResolveQueryPortAsync(
                        discoveredServer.ServerIp,
                        discoveredServer.ServerPort,
                        cts.Token);

                    // Only a resolved port replaces the default; a query without one leaves both
                    // the port and the prefetched data unset.
                    if (resolvedQueryPort.HasValue)
                    {
                        queryPort = resolvedQueryPort.Value;
                        prefetchedData = resolvedData;
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("Query port resolution timed out for {Ip}:{Port}, falling back to gamePort+1",
                        discoveredServer.ServerIp, discoveredServer.ServerPort);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to resolve query port for {Ip}:{Port}, falling back to gamePort+1",
                        discoveredServer.ServerIp, discoveredServer.ServerPort);
                }
            }

            // The server is saved as verified because it came from Discover, with the Retail
            // version type and monitoring off.
            var addedServer = await _serverManagementService.AddServerAsync(
                discoveredServer.ServerIp, 
                discoveredServer.ServerPort,
                queryPort, // Use resolved query port (may differ from gamePort + 1)
                discoveredServer.FriendlyName,
                true, // Verified (from Discover)
                DayZVersionType.Retail, // Default to Retail (server type from Discover is not the version type)
                discoveredServer.WebsiteUrl,
                discoveredServer.DiscordInvite,
                discoveredServer.AboutText,
                false, // Don't start monitoring immediately
                discoveredServerId: discoveredServer.Id, // Discover's server ID
                prefetchedServerData: prefetchedData); // Pass the query data we already fetched
            
            // A null result means the server was not added, which is reported below as the server
            // already existing.
            if (addedServer != null)
            {
                // Copy reboot schedule and interval from Discover so the scheduler can use it
                if (discoveredServer.RebootTimeUtc != null || discoveredServer.RebootIntervalMinutes != null)
                {
                    // Convert Discover UTC timestamp to local HH:mm
                    string? rebootTimeLocal = null;
                    if (discoveredServer.RebootTimeUtc != null)
                    {
                        // Discover stores the reboot time in UTC; the local servers list takes
                        // local "HH:mm". For example, 03:00 UTC in a UTC+1 zone becomes "04:00".
                        rebootTimeLocal = discoveredServer.RebootTimeUtc.Value.ToLocalTime().ToString("HH:mm");
                    }
                    // Runs when either the time or the interval is present. The interval is copied
                    // unchanged, and the last argument is sent as null.
                    await _serverManagementService.UpdateServerRebootScheduleAsync(
                        addedServer.Id,
                        rebootTimeLocal,
                        discoveredServer.RebootIntervalMinutes,
                        null);
                }

                // Assign the discover server group as local group (create locally if needed)
                if (!string.IsNullOrWhiteSpace(discoveredServer.ServerGroup))
                {
                    try
                    {
                        var serverGroupService = _serviceProvider?.GetService<ServerGroupService>();
                        if (serverGroupService != null)
                        {
                            // Groups are matched by name and created locally when missing, so
                            // repeated adds from the same Discover group share one local group.
                            var group = await serverGroupService.GetGroupByNameAsync(discoveredServer.ServerGroup);
                            if (group == null)
                            {
                                group = await serverGroupService.CreateServerGroupAsync(discoveredServer.ServerGroup);
                            }
                            if (group != null)
                            {
                                await _serverManagementService.UpdateServerGroupAsync(addedServer.Id, group.Id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed group assignment is only logged; the server stays added without
                        // a group.
                        _logger.LogWarning(ex, "Failed to assign server group '{GroupName}' to server", discoveredServer.ServerGroup);
                    }
                }

                StatusMessage = Localize("ServerList_Status_Ready", "Ready");
                // On success the status simply returns to Ready, with no confirmation dialog.
                return;
            }
            
            StatusMessage = Localize("ServerList_Status_Ready", "Ready");
            _dialogService.ShowError("Message_Discover_AddServerExists", "Common_Error");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add discovered server");
            StatusMessage = Localize("ServerList_Status_Ready", "Ready");
            _dialogService.ShowError("Message_Discover_AddServerToListFailed", "Common_Error");
        }
    }

    /// <summary>
    /// Edits a server in Discovery. It fills the shared add dialog in edit mode and waits for its
    /// lookups before setting selections, then sends only the editable fields to the service and
    /// refreshes.
    /// </summary>
    private async Task EditServerAsync(DiscoveredServer? server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            // Get Steam ID for authentication
            ulong? steamId = null;
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                steamId = GetEffectiveSteamId();
                if (steamId == 0)
                    steamId = null;
            }
            
            if (steamId == null)
            {
                _dialogService.ShowError("Message_Discover_EditServer_SteamRequired", "Title_SteamNotAvailable");
                return;
            }

            // Check permissions
            if (!CanEditServer(server))
            {
                _dialogService.ShowError("Message_Discover_EditServer_PermissionDenied", "Title_PermissionDenied");
                return;
            }

            // Create edit dialog with server data
            var logger = ((App)Application.Current).ServiceProvider?.GetService<ILogger<Dialogs.AddDiscoveredServerDialog>>();
            var dialog = new Dialogs.AddDiscoveredServerDialog(logger, _discoveryService);

            // Set edit mode properties
            dialog.IsEditMode = true;
            // The same dialog class as for adding. Edit mode, the title and the fields are set
            // before it is shown.
            dialog.Title = Localize("Dialog_AddDiscoveredServer_EditTitle", "Edit Server in Discovery");

            // Populate form with server data
            dialog.ServerIp = server.ServerIp;
            dialog.ServerPort = server.ServerPort.ToString();
            dialog.FriendlyName = server.FriendlyName;
            dialog.AboutText = server.AboutText ?? string.Empty;
            dialog.WebsiteUrl = server.WebsiteUrl ?? string.Empty;
            dialog.DiscordInvite = server.DiscordInvite ?? string.Empty;
            dialog.ServerType = server.ServerType;
            dialog.HasAiEncounters = server.HasAiEncounters;
            dialog.IsRoleplay = server.IsRoleplay;
            dialog.WipeDate = server.WipeDate;
            dialog.MapName = server.MapName;
            
            // Wait until the language and group collections are populated (needed for SelectedItem bindings)
            var readyDeadline = DateTime.UtcNow.AddSeconds(5);
            // The language and group lists are filled by the dialog itself. This polls every 50
            // ms, for at most 5 seconds (100 polls), until each holds more than one entry, so the
            // selections set below can bind to existing items.
            while ((dialog.Languages.Count <= 1 || dialog.ServerGroups.Count <= 1) && DateTime.UtcNow < readyDeadline)
            {
                await Task.Delay(50);
            }
            
            // Fetch fresh server data including current group from API
            int? serverGroupId = null;
            try
            {
                // Fetches the latest data so the server's current group can be read.
                // GetServerGroupId is only consulted after a successful fetch. Any failure falls
                // back to matching the cached group name.
                var (success, freshServers) = await _discoveryService.TryGetAllServersFromApiAsync(steamId.Value);
                if (success)
                {
                    serverGroupId = _discoveryService.GetServerGroupId(server.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch fresh server data for editing, using cached data");
            }

            // Set the server group ID after dialog is ready (needed for SelectedItem binding)
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Selection order: an ID from the fresh fetch, then a case-insensitive, trimmed
                // name match against the dialog's groups, then no group.
                if (serverGroupId.HasValue)
                {
                    dialog.SelectedServerGroupId = serverGroupId;
                }
                else if (!string.IsNullOrWhiteSpace(server.ServerGroup))
                {
                    var matchingGroup = dialog.ServerGroups.FirstOrDefault(g =>
                        !string.IsNullOrWhiteSpace(g.Name)
                        && g.Name.Trim().Equals(server.ServerGroup.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (matchingGroup != null)
                    {
                        dialog.SelectedServerGroupId = matchingGroup.Id;
                    }
                    else
                    {
                        dialog.SelectedServerGroupId = null;
                    }
                }
                else
                {
                    dialog.SelectedServerGroupId = null;
                }
            });

            // Set language if available
            Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty resolved language falls back to "English" when the list offers it, and
                // otherwise to the first entry.
                var resolvedLanguage = ResolveLanguageSelection(server.Language, dialog.Languages);
                if (!string.IsNullOrWhiteSpace(resolvedLanguage))
                {
                    dialog.SelectedLanguage = resolvedLanguage;
                }
                else if (dialog.Languages.Contains("English"))
                {
                    dialog.SelectedLanguage = "English";
                }
                else if (dialog.Languages.Count > 0)
                {
                    dialog.SelectedLanguage = dialog.Languages[0];
                }
                
                // Set reboot settings if available
                if (server.RebootTimeUtc.HasValue)
                {
                    // The stored UTC reboot time is shown in local "HH:mm". Missing values clear
                    // the fields so stale text never carries over.
                    var localTime = server.RebootTimeUtc.Value.ToLocalTime();
                    dialog.RebootTimeLocal = localTime.ToString("HH:mm");
                }
                else
                {
                    dialog.RebootTimeLocal = string.Empty;
                }
                
                if (server.RebootIntervalMinutes.HasValue)
                {
                    dialog.RebootIntervalMinutes = server.RebootIntervalMinutes.Value.ToString();
                }
                else
                {
                    dialog.RebootIntervalMinutes = string.Empty;
                }
            });

            // Disable editing of IP and Port since we're editing
            dialog.ServerIpTextBox.IsReadOnly = true;
            // Address and port identify the server being edited and are sent only as the server
            // ID, so they are locked.
            dialog.ServerPortTextBox.IsReadOnly = true;

            // These values let the dialog act for this server and Steam ID on its own, such as
            // when loading editors.
            dialog.EditServerId = server.Id;
            dialog.EditSteamId = steamId.Value;

            // Populate editors section if admin or owner
            string currentSteamIdStr = _currentSteamId.ToString();
            // Only the creator, the owner or an admin can manage the editors list; flagged editors
            // can edit the server but not its editors.
            bool isOwnerOrAdmin = string.Equals(server.AddedBySteamId?.Trim(), currentSteamIdStr, StringComparison.Ordinal)
                || string.Equals(server.OwnerSteamId?.Trim(), currentSteamIdStr, StringComparison.Ordinal)
                || HasAdminPermissions;
            dialog.IsServerOwner = isOwnerOrAdmin;
            if (isOwnerOrAdmin)
            {
                // Fire-and-forget: editors load while the dialog is being prepared.
                _ = dialog.LoadEditorsAsync();
            }

            // Wait (up to 2 seconds) for the dialog's Loaded event before showing it
            bool dialogLoaded = false;
            // Polls every 50 ms, for up to 2 seconds, for the Loaded event. Each pass runs an
            // empty dispatcher call at Background priority so queued higher-priority work, such as
            // bindings, runs before the dialog opens.
            dialog.Loaded += (s, e) => dialogLoaded = true;

            var loadedDeadline = DateTime.UtcNow.AddSeconds(2);
            while (!dialogLoaded && DateTime.UtcNow < loadedDeadline)
            {
                await Task.Delay(50);
                // Give the dispatcher time to process pending work
                Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }

            // Cancelling the dialog discards all edits; nothing has been sent yet.
            if (dialog.ShowDialog() != true) return;

            // Validate port
            if (!int.TryParse(dialog.ServerPort, out var serverPort) || serverPort < 1 || serverPort > 65535)
            {
                // The port is re-checked even though its text box is read-only, because the
                // dialog's value is parsed here.
                _dialogService.ShowError("Message_Discover_InvalidGamePort", "Title_ValidationError");
                return;
            }

            // Ensure discover client auth exists (shows dialog if not)
            if (!await EnsureDiscoveryClientAuthAsync(steamId.Value))
            {
                return;
            }

            IsLoading = true;
            StatusMessage = Localize("Discover_Status_UpdatingServer", "Updating server...");

            try
            {
                // Unlike adding, blank optional fields are sent as null, not as empty strings.
                // Address and port are not sent; the server is identified by its ID.
                var result = await _discoveryService.UpdateServerFromClientAsync(
                    serverId: server.Id,
                    serverName: dialog.FriendlyName.Trim(),
                    mapName: string.IsNullOrWhiteSpace(dialog.MapName) ? null : dialog.MapName.Trim(),
                    about: string.IsNullOrWhiteSpace(dialog.AboutText) ? null : dialog.AboutText.Trim(),
                    website: string.IsNullOrWhiteSpace(dialog.WebsiteUrl) ? null : dialog.WebsiteUrl.Trim(),
                    discord: string.IsNullOrWhiteSpace(dialog.DiscordInvite) ? null : dialog.DiscordInvite.Trim(),
                    serverType: dialog.ServerType,
                    hasAiEncounters: dialog.HasAiEncounters,
                    isRoleplay: dialog.IsRoleplay,
                    wipeDate: dialog.WipeDate.HasValue
                        ? new DateTimeOffset(dialog.WipeDate.Value.ToUniversalTime()).ToUnixTimeMilliseconds()
                        : null,
                    selectedLanguage: dialog.SelectedLanguage,
                    serverGroupId: dialog.SelectedServerGroupId,
                    rebootTimeLocal: string.IsNullOrWhiteSpace(dialog.RebootTimeLocal) ? null : dialog.RebootTimeLocal.Trim(),
                    rebootIntervalMinutes: string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutes) ? null : dialog.RebootIntervalMinutes.Trim(),
                    steamId: steamId);

                if (result.Success)
                {
                    // A successful update triggers a visible refresh so the edited values come
                    // back from the database.
                    _dialogService.ShowMessage("Message_Discover_ServerUpdated", "Title_ServerUpdated");
                    await RefreshAsync();
                }
                else
                {
                    var errorMessage = result.ErrorMessage ?? Localize("Common_Message_UnknownError", "Unknown error");
                    if (errorMessage.Contains("blacklisted", StringComparison.OrdinalIgnoreCase))
                    {
                        _dialogService.ShowError(errorMessage, "Title_CannotAssignGroup");
                    }
                    else
                    {
                        _dialogService.ShowError(string.Format(Localize("Message_Discover_UpdateServerFailed_Format", "Failed to update server: {0}"), errorMessage), "Common_Error");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures of the update call end here; failures while preparing the dialog are
                // handled by the outer catch.
                _logger.LogError(ex, "Failed to update server");
                _dialogService.ShowError("Message_Discover_UpdateServerFailed", "Common_Error");
            }
            finally
            {
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            // Also clears IsLoading, so the view cannot stay busy if preparation throws.
            _logger.LogError(ex, "Failed to edit server");
            _dialogService.ShowError("Message_Discover_EditServerFailed", "Common_Error");
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resolves the preferred language selection from the server's language and the available list.
    /// </summary>
    private static string? ResolveLanguageSelection(string? language, IReadOnlyCollection<string> availableLanguages)
    {
        // Picks an entry from the available languages in this order: exact match ignoring case,
        // then a match on normalized forms, then any normalized entry starting with "english" when
        // the normalized input is English, then the normalized input itself. An empty list just
        // returns the normalized input. A blank or unnormalizable input returns an empty string,
        // which makes the caller use its fallbacks.
        if (availableLanguages.Count == 0)
        {
            return LanguageDisplayHelper.Normalize(language);
        }

        // The exact match returns the list's own spelling, so the dialog's SelectedItem binding
        // finds the same string.
        if (!string.IsNullOrWhiteSpace(language))
        {
            var exactMatch = availableLanguages.FirstOrDefault(l =>
                string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exactMatch))
            {
                return exactMatch;
            }
        }

        // Normalizing both sides lets differently written names for the same language match.
        var normalized = LanguageDisplayHelper.Normalize(language);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var normalizedMatch = availableLanguages.FirstOrDefault(l =>
            string.Equals(LanguageDisplayHelper.Normalize(l), normalized, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(normalizedMatch))
        {
            return normalizedMatch;
        }

        if (normalized.Equals("english", StringComparison.OrdinalIgnoreCase))
        {
            var englishMatch = availableLanguages.FirstOrDefault(l =>
                LanguageDisplayHelper.Normalize(l).StartsWith("english", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(englishMatch))
            {
                return englishMatch;
            }
        }

        // May return a value that is not in the list; the caller sets it on the dialog anyway.
        return normalized;
    }

    /// <summary>
    /// Forces a full sync that skips the timestamp check, then reloads from the database, attaches
    /// memberships, pushes enrichment and prompts about address changes like RefreshAsync. Unlike
    /// that method, it also warns when the result is empty or only cached.
    /// </summary>
    private async Task ForceUpdateAllAsync()
    {
        IsLoading = true;
        StatusMessage = Localize("Discover_Status_ForceUpdatingAll", "Force updating all servers from website...");

        try
        {
            // Force update - bypass timestamp check
            ulong steamId = GetEffectiveSteamId();
            // A zero Steam ID is sent as null, so the sync runs anonymously.
            var syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceFullSync: true, steamId: steamId == 0 ? null : steamId);
            
            // Add delay before reload
            await Task.Delay(500);
            
            // Reload from database
            var servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
            
            // Populate server list memberships before dispatching to UI
            try
            {
                await PopulateServerListMembershipsAsync(servers);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                foreach (var s in servers)
                {
                    s.ListNames = new List<string>();
                }
            }

            // Sync enrichment data from Discover to the local servers list
            if (servers.Count > 0)
            {
                try
                {
                    var addressChanges = await _serverManagementService.SyncEnrichmentFromDiscoverAsync(servers);
                    await HandleAddressChangesAsync(addressChanges);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to sync enrichment data from Discover to servers list");
                }
            }

            // Update UI on the dispatcher thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                SyncDiscoveredServers(servers);
                ApplyFilters();
            });

            // Outcomes: a sync success with 0 servers warns; a success with servers reports the
            // count; a failure with cached servers warns and shows them; a failure with an empty
            // database shows an error.
            if (syncSuccess)
            {
                if (servers.Count == 0)
                {
                    StatusMessage = Localize("Discover_Status_SyncNoServers", "Sync succeeded but no servers found");
                    _dialogService.ShowWarning("Message_Discover_SyncNoServers", "Title_NoServers");
                }
                else
                {
                    StatusMessage = string.Format(Localize("Discover_Status_ForceUpdated_Format", "Force updated: {0} discovered servers synced"), servers.Count);
                }
            }
            else if (servers.Count > 0)
            {
                StatusMessage = string.Format(Localize("Discover_Status_LoadedFromDbSyncFailed_Format", "Loaded {0} servers from database (sync failed)"), servers.Count);
                _dialogService.ShowWarning("Message_Discover_SyncFailedShowingCache", "Title_SyncFailed");
            }
            else
            {
                StatusMessage = Localize("Discover_Status_NoServersSyncFailed", "No servers found - sync failed and database is empty");
                _dialogService.ShowError("Message_Discover_SyncFailedNoServers", "Title_SyncFailed_NoServers");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to force update discovered servers");
            StatusMessage = Localize("Discover_Status_ForceUpdateFailed", "Failed to force update discovered servers");
            _dialogService.ShowError("Message_Discover_ForceUpdateFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Toggles verification. It checks Steam, the ID, sign-in and fresh admin status, then asks for
    /// confirmation, then calls verify or unverify on the service, then refreshes.
    /// </summary>
    private async Task VerifyServerAsync(DiscoveredServer? server)
    {
        if (server == null)
        {
            return;
        }

        // The direction is taken from the state when the command starts. For example, a verified
        // server is unverified even if a refresh during the checks below changes the flag.
        bool unverify = server.IsVerified;

        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        // Ensure discover client auth exists (shows dialog if not)
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        // Refresh admin role before allowing verify actions
        if (!await EnsureAdminPermissionsAsync())
        {
            // Admin status is confirmed with the service after sign-in, so a role granted since
            // startup is accepted.
            _dialogService.ShowError("Message_Discover_VerifyFailed_Permission", "Title_PermissionDenied");
            return;
        }

        // The confirmation text and title follow the chosen direction.
        string confirmMessage = unverify
            ? string.Format(Localize("Message_Discover_UnverifyConfirm_Format", "Remove verification from '{0}'?"), server.FriendlyName)
            : string.Format(Localize("Message_Discover_VerifyConfirm_Format", "Verify server '{0}'?"), server.FriendlyName);
        if (!_dialogService.ShowConfirmation(confirmMessage, unverify ? "Title_UnverifyServer" : "Title_VerifyServer"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = unverify
            ? Localize("Discover_Status_UnverifyingServer", "Removing verification...")
            : Localize("Discover_Status_VerifyingServer", "Verifying server...");

        try
        {
            bool success;
            if (unverify)
            {
                // Both service calls take the server's database ID and the caller's Steam ID.
                success = await _discoveryService.UnverifyServerAsync(server.Id, steamId);
            }
            else
            {
                success = await _discoveryService.VerifyServerAsync(server.Id, steamId);
            }

            if (success)
            {
                _dialogService.ShowMessage(unverify ? "Message_Discover_UnverifySuccess" : "Message_Discover_VerifySuccess", "Common_Success");
                await RefreshAsync();
            }
            else
            {
                // A false result with confirmed admin permissions is not a permission
                // issue; refresh so the UI reflects the current state.
                if (HasAdminPermissions)
                {
                    // With admin rights confirmed, a false result is shown as not-found and the
                    // list is refreshed to match the server's state.
                    _dialogService.ShowError("Message_Discover_VerifyFailed_NotFound", "Common_Error");
                    await RefreshAsync();
                }
                else
                {
                    _dialogService.ShowError("Message_Discover_VerifyFailed_Permission", "Title_PermissionDenied");
                }
            }
        }
        catch (InvalidOperationException ioEx) when (ioEx.Message.Contains("already verified", StringComparison.OrdinalIgnoreCase))
        {
            // An "already verified" error from the service is shown as information, not as a
            // failure.
            _logger.LogInformation("Server is already verified: {Error}", ioEx.Message);
            _dialogService.ShowMessage("Message_Discover_AlreadyVerified", "Title_AlreadyVerified");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify server");
            _dialogService.ShowError(string.Format(Localize("Message_Discover_VerifyFailed_Format", "Failed to verify server: {0}"), ex.Message), "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Blacklists the Steam ID that created the server. It requires Steam, an ID, a Discovery
    /// sign-in and confirmed admin status before asking for confirmation.
    /// </summary>
    private async Task BlacklistCreatorAsync(DiscoveredServer? server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        // Ensure discover client auth exists (shows dialog if not)
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        // Refresh admin role before allowing blacklist actions
        if (!await EnsureAdminPermissionsAsync())
        {
            _dialogService.ShowError("Message_Discover_DeleteFailedPermission", "Common_Error");
            return;
        }

        // Refresh admin role before allowing blacklist actions
        if (!await EnsureAdminPermissionsAsync())
        {
            _dialogService.ShowError("Message_Discover_LoadBlacklistFailedPermission", "Common_Error");
            return;
        }

        // Creators without a recorded Steam ID cannot be blacklisted, and the flow stops here.
        if (string.IsNullOrWhiteSpace(server!.AddedBySteamId))
        {
            _dialogService.ShowError("Message_Discover_CreatorSteamIdUnavailable", "Title_NotAvailable");
            return;
        }

        if (!_dialogService.ShowConfirmation(string.Format(Localize("Message_Discover_BlacklistSteamIdConfirm_Format", "Blacklist Steam ID {0} (creator of server '{1}')?"), server.AddedBySteamId, server.FriendlyName), "Title_BlacklistSteamId"))
        {
            return;
        }

        // Ensure discover client auth exists before retrying
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        // No reason is collected, so the service always receives an empty reason.
        string? reason = null;

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_BlacklistingSteamId", "Blacklisting Steam ID...");

        try
        {
            // The entity type strings tell the service which kind of value is being blacklisted:
            // "steam_user" here and "server_ip" for addresses.
            var success = await _discoveryService.BlacklistEntityAsync("steam_user", server.AddedBySteamId, reason ?? string.Empty, steamId);

            if (success)
            {
                _dialogService.ShowMessage("Message_Discover_SteamIdBlacklisted", "Common_Success");
            }
            else
            {
                _dialogService.ShowError("Message_Discover_BlacklistSteamIdFailed", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to blacklist Steam ID");
            _dialogService.ShowError("Message_Discover_BlacklistSteamIdFailedRetry", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Blacklists the server's IP after confirmation and sign-in. Unlike the creator blacklist,
    /// this method does not re-check admin status; the service's result decides.
    /// </summary>
    private async Task BlacklistIpAsync(DiscoveredServer? server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        // Confirmation comes before sign-in, so declining never opens a sign-in prompt.
        if (!_dialogService.ShowConfirmation(string.Format(Localize("Message_Discover_BlacklistIpConfirm_Format", "Blacklist IP {0} (server '{1}')?"), server!.ServerIp, server.FriendlyName), "Title_BlacklistIp"))
        {
            return;
        }

        // Ensure discover client auth exists (shows dialog if not)
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        // Ensure discover client auth exists before retrying
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        string? reason = null;

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_BlacklistingIp", "Blacklisting IP...");

        try
        {
            // Only the IP is blacklisted, not the port, so every server on that address is
            // covered.
            var success = await _discoveryService.BlacklistEntityAsync("server_ip", server.ServerIp, reason ?? string.Empty, steamId);

            if (success)
            {
                _dialogService.ShowMessage("Message_Discover_IpBlacklisted", "Common_Success");
            }
            else
            {
                _dialogService.ShowError("Message_Discover_BlacklistIpFailed", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to blacklist IP");
            _dialogService.ShowError("Message_Discover_BlacklistIpFailedRetry", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads the blacklist into BlacklistItems after Steam and sign-in checks. A null result means
    /// the service refused the request.
    /// </summary>
    private async Task ViewBlacklistAsync()
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        // Ensure discover client auth exists (shows dialog if not)
        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_LoadingBlacklist", "Loading blacklist...");

        try
        {
            // The service returns null when it refuses; an empty list is a valid result with no
            // entries.
            var blacklist = await _discoveryService.GetBlacklistAsync(steamId);

            // A null result is treated as a permission/authorization problem
            if (blacklist == null)
            {
                _dialogService.ShowError("Message_Discover_LoadBlacklistFailedPermission", "Common_Error");
                return;
            }

            // Update UI on the dispatcher thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Merged by entry Id and copied field by field, so open views keep their item
                // instances.
                PelleZa.Helpers.CollectionSyncHelper.SyncByKey(
                    BlacklistItems,
                    blacklist,
                    b => b.Id,
                    (target, source) =>
                    {
                        target.EntityType = source.EntityType;
                        target.EntityValue = source.EntityValue;
                        target.Reason = source.Reason;
                        target.BlacklistedBySteamId = source.BlacklistedBySteamId;
                        target.BlacklistedByName = source.BlacklistedByName;
                        target.BlacklistedAt = source.BlacklistedAt;
                    });
            });
            
            // Reports the number of entries returned by the service.
            StatusMessage = string.Format(Localize("Discover_Status_LoadedBlacklist_Format", "Loaded {0} blacklist item(s)"), blacklist.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load blacklist");
            _dialogService.ShowError("Message_Discover_LoadBlacklistFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    public ICommand ManageListsGroupsCommand { get; }

    /// <summary>
    /// Opens the admin lists-and-groups dialog with data fetched up front. When the dialog reports
    /// changes, the whole tab is reloaded.
    /// </summary>
    private async Task ManageListsGroupsAsync()
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        if (!await EnsureAdminPermissionsAsync())
        {
            _dialogService.ShowError("Message_Discover_AdminRequired", "Title_PermissionDenied");
            return;
        }

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_LoadingListsGroups", "Loading lists and groups...");

        try
        {
            // The two loads run one after the other; a null from either is turned into an empty
            // list for the dialog.
            var lists = await _discoveryService.GetAllListsAdminAsync(steamId);
            var groups = await _discoveryService.GetAllGroupsAdminAsync(steamId);

            bool? dialogResult = null;
            // The dialog is built and shown on the UI thread with the main window as owner; its
            // result is captured for the decision below.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var logger = _serviceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<Dialogs.AdminListsGroupsDialog>>();
                var dialog = new Dialogs.AdminListsGroupsDialog(
                    logger,
                    _discoveryService,
                    _dialogService,
                    lists ?? new List<AdminListInfo>(),
                    groups ?? new List<AdminGroupInfo>())
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dialogResult = dialog.ShowDialog();
            });

            // Only a true dialog result triggers a reload; cancel or close leaves the view as it
            // is.
            if (dialogResult == true)
            {
                // Reload after a short delay so group/list membership changes made in the dialog are picked up.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    // The reload waits 500 ms and then runs the full LoadAsync on the dispatcher,
                    // which re-checks admin status, reshows the cache and queues a new background
                    // sync. The timer is not duplicated.
                    await Application.Current.Dispatcher.InvokeAsync(async () => await LoadAsync());
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load lists and groups for admin management");
            _dialogService.ShowError("Message_Discover_LoadListsGroupsFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the shared server lists dialog for the signed-in account, then reloads the list
    /// filter's choices, as lists may have been created, subscribed to or deleted there.
    /// </summary>
    private async Task ShowServerListsAsync()
    {
        ulong steamId = GetEffectiveSteamId();
        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        new Dialogs.DiscoverServerListsDialog(_discoveryService, steamId, HasAdminPermissions)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
        await LoadServerListsAsync();
    }

    /// <summary>
    /// Removes one blacklist entry after confirmation and sign-in. On success the item is removed
    /// from BlacklistItems without reloading the whole list.
    /// </summary>
    private async Task RemoveBlacklistItemAsync(BlacklistItem? item)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        // Confirmation dialog
        string itemDescription = $"{item!.EntityType}: {item.EntityValue}";
        // The entry is described as type and value, for example a Steam user entry with its ID.
        if (!_dialogService.ShowConfirmation(string.Format(Localize("Message_Discover_RemoveBlacklistConfirm_Format", "Remove blacklist entry for {0}?"), itemDescription), "Title_RemoveBlacklistEntry"))
        {
            return;
        }

        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_RemovingBlacklistEntry", "Removing blacklist entry...");

        try
        {
            // Identified by the entry's own Id; the service decides whether the caller may remove
            // it.
            var success = await _discoveryService.RemoveBlacklistItemAsync(item.Id, steamId);

            if (success)
            {
                // Update UI on the dispatcher thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Removed locally on the UI thread; the rest of the loaded blacklist stays as
                    // is.
                    BlacklistItems.Remove(item);
                });

                _dialogService.ShowMessage("Message_Discover_BlacklistRemoved", "Common_Success");
                StatusMessage = Localize("Discover_Status_BlacklistEntryRemoved", "Blacklist entry removed");
            }
            else
            {
                // A false result is reported as a permission problem.
                _dialogService.ShowError("Message_Discover_RemoveBlacklistFailedPermission", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove blacklist entry");
            _dialogService.ShowError("Message_Discover_RemoveBlacklistFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Publishes a server so every user can see it. It asks for confirmation, ensures sign-in,
    /// calls the service and refreshes on success.
    /// </summary>
    private async Task PublishServerAsync(DiscoveredServer? server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        if (!_dialogService.ShowConfirmation(string.Format(Localize("Message_Discover_PublishConfirm_Format", "Publish server '{0}'? This will make it visible to all users."), server!.FriendlyName), "Title_PublishServer"))
        {
            return;
        }

        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_PublishingServer", "Publishing server...");

        try
        {
            // Permission is decided by the service; this method does not call
            // EnsureAdminPermissionsAsync.
            var success = await _discoveryService.PublishServerAsync(server.Id, steamId);

            if (success)
            {
                _dialogService.ShowMessage("Message_Discover_PublishSuccess", "Common_Success");
                await RefreshAsync();
            }
            else
            {
                // Show permission error dialog
                _dialogService.ShowError("Message_Discover_PublishFailedPermission", "Common_Error");
                
                // If admin but still failed, refresh the server list
                if (HasAdminPermissions)
                {
                    // An admin whose publish still fails gets a refresh, so the list shows the
                    // server's current state.
                    await RefreshAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish server");
            _dialogService.ShowError("Message_Discover_PublishFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Deletes a server from Discovery after confirmation and sign-in, then refreshes so the
    /// removed entry leaves the list.
    /// </summary>
    private async Task DeleteServerAsync(DiscoveredServer? server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
            return;
        }

        ulong steamId = GetEffectiveSteamId();

        if (steamId == 0)
        {
            _dialogService.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
            return;
        }

        if (!_dialogService.ShowConfirmation(string.Format(Localize("Message_Discover_DeleteConfirm_Format", "Delete server '{0}'? This cannot be undone."), server!.FriendlyName), "Title_DeleteServer"))
        {
            return;
        }

        if (!await EnsureDiscoveryClientAuthAsync(steamId))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = Localize("Discover_Status_DeletingServer", "Deleting server...");

        try
        {
            // Uses the database ID; a false result is treated as missing permission.
            var success = await _discoveryService.DeleteServerAsync(server.Id, steamId);

            if (success)
            {
                _dialogService.ShowMessage("Message_Discover_DeleteSuccess", "Common_Success");
                await RefreshAsync();
            }
            else
            {
                // Show permission error dialog
                _dialogService.ShowError("Message_Discover_DeleteFailedPermission", "Common_Error");
                
                // If admin but still failed, refresh the server list
                if (HasAdminPermissions)
                {
                    // As with publishing, an admin whose delete fails still gets a refresh so the
                    // list matches the service.
                    await RefreshAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete server");
            _dialogService.ShowError("Message_Discover_DeleteFailed", "Common_Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fills and shows the read-only info dialog. Flags are turned into localized Yes/No text, and
    /// admin-only timestamps are added when HasAdminPermissions is set.
    /// </summary>
    private void ShowServerInfo(DiscoveredServer server)
    {
        try
        {
            var dialog = new Dialogs.ServerInfoDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // Localized once and reused for every flag field below.
            var yesText = Localize("Common_Button_Yes", "Yes");
            var noText = Localize("Common_Button_No", "No");
            var noneText = Localize("Common_Option_None", "None");

            dialog.ServerName = server.FriendlyName;
            dialog.ServerAddress = $"{server.ServerIp}:{server.ServerPort}";
            dialog.ServerType = server.ServerType ?? string.Empty;
            // The language is shown normalized, so stored variants appear in one consistent form.
            dialog.ServerLanguage = LanguageDisplayHelper.Normalize(server.Language);
            dialog.HasAiEncounters = server.HasAiEncounters ? yesText : noText;
            dialog.IsVerified = server.IsVerified ? yesText : noText;
            dialog.ServerGroup = string.IsNullOrWhiteSpace(server.ServerGroup) ? noneText : server.ServerGroup;
            dialog.IsServerVerified = server.IsVerified;
            dialog.WebsiteUrl = server.WebsiteUrl ?? string.Empty;
            dialog.DiscordInvite = server.DiscordInvite ?? string.Empty;
            dialog.AboutText = server.AboutText ?? string.Empty;

            // The cached admin flag decides whether creation details are shown; the service is not
            // called here.
            if (HasAdminPermissions)
            {
                dialog.ShowAdminDetails = true;
                // Dates use the fixed "yyyy-MM-dd HH:mm:ss" pattern and are labelled UTC, with one
                // detail per line.
                var adminDetails = string.Format(
                    Localize("Discover_Admin_Added_Format", "Added: {0} UTC"),
                    server.AddedDate.ToString("yyyy-MM-dd HH:mm:ss")) + "\n";
                if (!string.IsNullOrEmpty(server.AddedBySteamId))
                {
                    adminDetails += string.Format(
                        Localize("Discover_Admin_AddedBy_Format", "Added By Steam ID: {0}"),
                        server.AddedBySteamId) + "\n";
                }
                adminDetails += string.Format(
                    Localize("Discover_Admin_LastUpdated_Format", "Last Updated: {0} UTC"),
                    server.UpdatedDate.ToString("yyyy-MM-dd HH:mm:ss")) + "\n";
                if (server.IsVerified)
                {
                    // The verification time is listed only for verified servers that have one.
                    if (server.VerifiedAt.HasValue)
                    {
                        adminDetails += string.Format(
                            Localize("Discover_Admin_VerifiedAt_Format", "Verified At: {0} UTC"),
                            server.VerifiedAt.Value.ToString("yyyy-MM-dd HH:mm:ss")) + "\n";
                    }
                }
                dialog.AdminDetails = adminDetails;
            }
            else
            {
                dialog.ShowAdminDetails = false;
            }

            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show server info");
            _dialogService.ShowError("Message_Discover_ShowInfoFailed", "Common_Error");
        }
    }

    /// <summary>
    /// Populates ListNames for each server by querying the client's server lists.
    /// Never throws - any failure results in empty ListNames and no exception propagated.
    /// </summary>
    public async Task PopulateServerListMembershipsAsync(List<DiscoveredServer> servers)
    {
        try
        {
            // Without Steam or an ID this returns early and leaves ListNames as they were, unlike
            // the empty-result path below, which clears them.
            if (_steamworksService == null || !_steamworksService.IsInitialized)
            {
                return;
            }

            ulong steamId = GetEffectiveSteamId();
            if (steamId == 0)
            {
                return;
            }

            // First gets the lists visible to this Steam ID; then each list's entries are fetched
            // one by one.
            var adminInfo = await _discoveryService.GetClientServerListsAsync(steamId);
            // No lists: every server gets an empty ListNames so stale memberships are not shown.
            if (adminInfo == null || adminInfo.Count == 0)
            {
                foreach (var s in servers)
                {
                    s.ListNames = new List<string>();
                }
                return;
            }

            // Every server gets an empty name list first, so servers in no list end up with an
            // empty ListNames rather than null.
            var serverListMap = new Dictionary<int, List<string>>();
            foreach (var s in servers)
            {
                serverListMap[s.Id] = new List<string>();
            }

            foreach (var list in adminInfo)
            {
                try
                {
                    // One service call per list. A failure for one list is skipped, so the other
                    // lists still contribute names.
                    var entries = await _discoveryService.GetServerListEntriesAsync(list.ListId, steamId);
                    if (entries?.ServerIds != null)
                    {
                        // The admin alias, when set, is shown instead of the list's own name.
                        var displayName = !string.IsNullOrWhiteSpace(list.AdminAlias)
                            ? list.AdminAlias
                            : list.ListName;

                        // IDs not present in the current server set are ignored. A server in two
                        // lists gets both names, in the order the lists were returned.
                        foreach (var serverId in entries.ServerIds)
                        {
                            if (serverListMap.TryGetValue(serverId, out var names))
                            {
                                names.Add(displayName);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Assigns the collected name lists back onto the server objects, which the caller then
            // merges into the bound collection.
            foreach (var s in servers)
            {
                if (serverListMap.TryGetValue(s.Id, out var names))
                {
                    s.ListNames = names;
                }
                else
                {
                    s.ListNames = new List<string>();
                }
            }
        }
        catch (Exception)
        {
            // Any other failure empties every ListNames, so the method never throws to its caller.
            foreach (var s in servers)
            {
                s.ListNames = new List<string>();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters raise change notifications
    /// without naming themselves.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns and notifies only when the value differs according to object.Equals. The bool result
    /// lets setters re-filter or re-query only on a real change.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Sends a user report for a server. It needs a Steam ID and a Discovery sign-in, then collects
    /// a category and details in a dialog.
    /// </summary>
    private async Task ReportServerAsync(DiscoveredServer? server)
    {
        if (server == null) return;

        var steamId = GetEffectiveSteamId();
        if (steamId == 0)
        {
            _dialogService.ShowError(
                Localize("Message_Discover_AddServer_SteamRequired", "Sign in to Steam to report a server."),
                Localize("Title_SteamNotAvailable", "Steam not available"));
            return;
        }

        // Calls the service directly rather than the private wrapper, so no prompt or error dialog
        // appears; a failed sign-in just ends the flow.
        if (!await _discoveryService.EnsureDiscoveryClientAuthAsync(steamId))
            return;

        var dialog = new Dialogs.ReportServerDialog(server.FriendlyName ?? string.Empty)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true)
            return;

        // This method has no try/catch, so an exception from the dialog or the report call reaches
        // the command that invoked it.
        var success = await _discoveryService.ReportServerAsync(
            server.Id,
            dialog.SelectedCategory,
            dialog.Details,
            steamId);

        if (success)
        {
            _dialogService.ShowMessage(
                Localize("Message_ReportServer_Success",
                    "Thanks — your report has been sent to the moderators."),
                Localize("Title_ReportServer", "Report server"));
        }
        else
        {
            _dialogService.ShowError(
                Localize("Message_ReportServer_Failed",
                    "Couldn't send your report. Please check your connection and try again."),
                Localize("Title_ReportServer", "Report server"));
        }
    }

    /// <summary>
    /// Returns the fallback when there is no localization service, when the lookup is blank, or
    /// when it returns the key itself. For example, a missing "Discover_Status_Loading" entry that
    /// comes back as the key shows "Loading discovered servers...".
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null)
        {
            return fallback;
        }

        var value = _localizationService.GetString(key);
        return string.IsNullOrWhiteSpace(value) || value == key ? fallback : value;
    }

    /// <summary>
    /// Null or whitespace counts as All. Otherwise the trimmed value is compared, ignoring case,
    /// with the localized All label, or with "All" when that label is blank. For example, " ALL "
    /// matches a label of "All".
    /// </summary>
    private bool IsAllFilter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        string trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(_allFilterLabel))
        {
            return trimmed.Equals("All", StringComparison.OrdinalIgnoreCase);
        }

        return trimmed.Equals(_allFilterLabel, StringComparison.OrdinalIgnoreCase);
    }
}
