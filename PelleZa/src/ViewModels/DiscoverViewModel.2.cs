/*
 * Backs a WPF view that lists community game servers taken from a website, caches them in a local
 * database and filters them for display. Data flows from WebsiteServerDiscoveryService into
 * DiscoveredServers. PopulateServerListMembershipsAsync then adds the user's list names, and
 * ApplyFilters narrows the rows into FilteredServers; every filter setter reruns it. LoadAsync
 * shows the cached rows first and then starts a background sync, while RefreshAsync and
 * ForceUpdateAllAsync sync in the foreground. CheckAdminPermissionsAsync sets the Steam account's
 * permission flags, which choose the sync path and gate the edit, verify, blacklist, publish and
 * delete commands.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Dialogs;
using SteamProfileChangedEventArgs = PelleZa.Services.SteamProfileChangedEventArgs;

namespace PelleZa.ViewModels;

/// <summary>
/// Both collections hold the same DiscoveredServer objects: DiscoveredServers is the full set from
/// the last load, and FilteredServers is the visible subset, rebuilt from scratch on each
/// ApplyFilters call rather than updated in place.
/// </summary>
public class DiscoverViewModel : INotifyPropertyChanged
{
    private readonly ILogger<DiscoverViewModel> _logger;
    private readonly WebsiteServerDiscoveryService _discoveryService;
    private readonly ServerManagementService _serverManagementService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Optional. When it is null or not initialized, each Steam-bound action shows an error or
    /// stops early, and CheckAdminPermissionsAsync clears all three permission flags, so the view
    /// runs in non-admin mode.
    /// </summary>
    private readonly CustomSteamworksService? _steamworksService;
    /// <summary>
    /// Used to resolve SteamStatusService, ServerGroupService and dialog loggers on demand; when it
    /// is null, those extras are skipped, such as group assignment and the app-wide reload in
    /// AddToServersAsync.
    /// </summary>
    private readonly System.IServiceProvider? _serviceProvider;
    private readonly SteamStatusService? _steamStatusService;

    private bool _isLoading;
    private string _statusMessage = "Ready";
    private string _searchText = string.Empty;
    /// <summary>
    /// The literal "All" in these selector fields is the no-filter value that ApplyFilters checks
    /// for. The setters map null back to it, except SelectedGroup, whose null ApplyFilters itself
    /// treats as "All".
    /// </summary>
    private string _selectedServerType = "All";
    private string _selectedLanguage = "All";
    private string _selectedGroup = "All";
    private string _selectedMap = "All";
    private string _selectedListId = "All";
    /// <summary>
    /// Only read while SelectedListId is not "All". In that case null and an empty set both hide
    /// every server, so a list with no members shows an empty grid rather than the full one.
    /// </summary>
    private HashSet<int>? _activeListServerIds; // Server IDs in the selected list
    private bool _showVerifiedOnly;
    private bool _showAiEncountersOnly;
    private bool _hasAdminPermissions;
    private bool _isSuperUser;
    private bool _isAdmin;
    /// <summary>
    /// Written by CheckAdminPermissionsAsync once Steam is initialized; CanEditServer compares it
    /// with a server's AddedBySteamId, and zero means no known account.
    /// </summary>
    private ulong _currentSteamId;
    private bool _showBlacklist;

    /// <summary>
    /// The four required services throw ArgumentNullException when missing. The Steam service and
    /// the provider may be null, which leaves every Steam-bound action unavailable.
    /// </summary>
    public DiscoverViewModel(
        ILogger<DiscoverViewModel> logger,
        WebsiteServerDiscoveryService discoveryService,
        ServerManagementService serverManagementService,
        IDialogService dialogService,
        CustomSteamworksService? steamworksService = null,
        System.IServiceProvider? serviceProvider = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _discoveryService = discoveryService ?? throw new ArgumentNullException(nameof(discoveryService));
        _serverManagementService = serverManagementService ?? throw new ArgumentNullException(nameof(serverManagementService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _steamworksService = steamworksService;
        _serviceProvider = serviceProvider;
        // GetService returns null when SteamStatusService is not registered; in that case no
        // profile-change subscription is made below.
        _steamStatusService = serviceProvider?.GetService<SteamStatusService>();

        // The getter-only collection properties are assigned only in this constructor; later
        // updates clear and refill them, so bindings to them stay attached to the same instances.
        DiscoveredServers = new ObservableCollection<DiscoveredServer>();
        FilteredServers = new ObservableCollection<DiscoveredServer>();
        BlacklistItems = new ObservableCollection<DataContracts.BlacklistItem>();
        BlacklistItems = new ObservableCollection<DataContracts.BlacklistItem>();

        // Each command wraps an async method in an async lambda. Several CanExecute predicates
        // read HasAdminPermissions or IsSuperUser, which is why permission changes are followed by
        // CommandManager.InvalidateRequerySuggested, prompting WPF to re-query command state.
        RefreshCommand = new RelayCommand(async () => await RefreshAsync());
        ForceUpdateAllCommand = new RelayCommand(async () => await ForceUpdateAllAsync());
        AddToServersCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await AddToServersAsync(server),
            (server) => server != null);
        ShowServerInfoCommand = new RelayCommand<DiscoveredServer>(
            (server) => ShowServerInfo(server),
            (server) => server != null);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
        AddServerCommand = new RelayCommand(async () => await AddServerAsync());
        // Editing is allowed for admins and for the account that added the server, through the
        // same CanEditServer check that EditServerAsync repeats before opening the dialog.
        EditServerCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await EditServerAsync(server),
            (server) => server != null && CanEditServer(server));
        VerifyServerCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await VerifyServerAsync(server),
            (server) => server != null && HasAdminPermissions);
        BlacklistCreatorCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await BlacklistCreatorAsync(server),
            (server) => server != null);
        BlacklistIpCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await BlacklistIpAsync(server),
            (server) => server != null && HasAdminPermissions);
        // Deleting servers and removing blacklist entries need the stricter IsSuperUser flag.
        // Verify, IP blacklist, publish, the blacklist view and list management need
        // HasAdminPermissions, while blacklisting a creator only needs a selected server.
        DeleteServerCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await DeleteServerAsync(server),
            (server) => server != null && IsSuperUser);
        PublishServerCommand = new RelayCommand<DiscoveredServer>(
            async (server) => await PublishServerAsync(server),
            (server) => server != null && HasAdminPermissions);
        // Toggles the blacklist panel; turning it off leaves BlacklistItems as they are, so
        // reopening shows the old rows until the new load finishes.
        ViewBlacklistCommand = new RelayCommand(
            async () => 
            {
                ShowBlacklist = !ShowBlacklist;
                if (ShowBlacklist)
                {
                    await ViewBlacklistAsync();
                }
            },
            () => HasAdminPermissions);
        RemoveBlacklistItemCommand = new RelayCommand<DataContracts.BlacklistItem>(
            async (item) => await RemoveBlacklistItemAsync(item),
            (item) => item != null && IsSuperUser);
            
        ManageListsGroupsCommand = new RelayCommand(
            async () => await ManageListsGroupsAsync(),
            () => HasAdminPermissions);
        
        // Subscribe to Steam profile changes to refresh admin status
        if (_steamStatusService != null)
        {
            // OnSteamProfileChanged also reloads the server list, so switching accounts changes
            // both which commands are enabled and which sync path the reload takes.
            _steamStatusService.ProfileChanged += OnSteamProfileChanged;
        }
    }

    public ObservableCollection<DiscoveredServer> DiscoveredServers { get; }
    public ObservableCollection<DiscoveredServer> FilteredServers { get; }
    public ObservableCollection<DataContracts.BlacklistItem> BlacklistItems { get; }
    
    /// <summary>
    /// Setting this to true, whether from a binding or from ViewBlacklistCommand, starts
    /// ViewBlacklistAsync without awaiting it. The setter returns before the load finishes, and
    /// that method reports its own errors in dialogs.
    /// </summary>
    public bool ShowBlacklist
    {
        get => _showBlacklist;
        set
        {
            if (SetProperty(ref _showBlacklist, value) && value)
            {
                _ = ViewBlacklistAsync();
            }
        }
    }

    /// <summary>
    /// Unlike the other filter selectors, this setter does not rerun ApplyFilters. The list filter
    /// takes effect when SetActiveListServerIds, or any other filter change, next triggers a pass.
    /// </summary>
    public string SelectedListId
    {
        get => _selectedListId;
        set => SetProperty(ref _selectedListId, value ?? "All");
    }

    /// <summary>
    /// Takes the member IDs of the selected list and refilters at once. The set is stored by
    /// reference, so later changes to that same set show up in the next filter pass.
    /// </summary>
    public void SetActiveListServerIds(HashSet<int>? serverIds)
    {
        _activeListServerIds = serverIds;
        ApplyFilters();
    }

    /// <summary>
    /// Each long operation sets this to true and clears it in its finally. Overlapping operations
    /// are not counted, so whichever finishes first clears it.
    /// </summary>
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

    /// <summary>
    /// Search refilters only when the text actually changes, because SetProperty returns false for
    /// an equal value. ClearSearchCommand on an already empty box therefore does nothing.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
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
            if (SetProperty(ref _selectedServerType, value ?? "All"))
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
            if (SetProperty(ref _selectedLanguage, value ?? "All"))
            {
                ApplyFilters();
            }
        }
    }

    /// <summary>
    /// There is no null coalescing here, and ApplyFilters treats a null group as "All". The
    /// selected group is matched against each server's ClientGroup, not its ServerGroup.
    /// </summary>
    public string SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (SetProperty(ref _selectedGroup, value))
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
            if (SetProperty(ref _selectedMap, value ?? "All"))
            {
                ApplyFilters();
            }
        }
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
    public ICommand BlacklistCreatorCommand { get; }
    public ICommand BlacklistIpCommand { get; }
    public ICommand DeleteServerCommand { get; }
    public ICommand ViewBlacklistCommand { get; }
    public ICommand RemoveBlacklistItemCommand { get; }
    public ICommand ManageListsGroupsCommand { get; }
    
    /// <summary>
    /// These are private setters: only CheckAdminPermissionsAsync changes the three permission
    /// flags, and each of its failure paths sets all of them to false together.
    /// </summary>
    public bool HasAdminPermissions
    {
        get => _hasAdminPermissions;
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

    /// <summary>
    /// Loads in two phases: the cached database rows appear first, then a fire-and-forget
    /// background sync replaces them. Permissions are checked up front so command availability is
    /// settled before any rows appear. A failed database read is swallowed, leaving the previous
    /// rows, and the background sync still starts; IsLoading is set false here before that phase
    /// sets it true again.
    /// </summary>
    public async Task LoadAsync()
    {
        await CheckAdminPermissionsAsync();
        
        try
        {
            // FAST PATH: Load whatever we had last from the local database
            List<DiscoveredServer>? cached;
            try
            {
                cached = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                
                // Populate ListNames from DiscoverServerLists before mapping
                if (cached != null && cached.Count > 0)
                {
                    try
                    {
                        // Memberships are filled before the rows reach the collection. If that
                        // fails, each server gets an empty ListNames, so every row carries a list
                        // rather than a stale or missing one.
                        await PopulateServerListMembershipsAsync(cached);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                        // Initialize empty lists so filter works
                        foreach (var server in cached)
                        {
                            server.ListNames = new List<string>();
                        }
                    }
                }
                
                // Collections bound to WPF must be changed on the UI thread, so the clear, refill
                // and refilter run through the dispatcher. Invoke blocks until all three are done.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DiscoveredServers.Clear();
                    if (cached != null)
                    {
                        foreach (var server in cached)
                        {
                            DiscoveredServers.Add(server);
                        }
                    }
                    ApplyFilters();
                });

                // When cached is null the count falls back to 0, giving "Loaded 0 discovered
                // servers (cached)".
                StatusMessage = $"Loaded {cached?.Count ?? 0} discovered servers (cached)";
            }
            catch (Exception)
            {
                // DB read failed — continue to background sync regardless
            }
        }
        finally
        {
            IsLoading = false;
        }

        // BACKGROUND: refresh from the website without blocking the UI
        _ = Task.Run(async () =>
        {
            try
            {
                await BackgroundRefreshAsync();
            }
            catch
            {
                // Background polling fails silently — never surface errors to the user
            }
        });
    }

    /// <summary>
    /// Background counterpart of RefreshAsync with the same admin branch. It differs in three ways:
    /// regular users resync only when the website reports a new export or the cache is empty, no
    /// enrichment sync is done, and failures update only the status line, never a dialog.
    /// </summary>
    private async Task BackgroundRefreshAsync()
    {
        try
        {
            // Rechecked because the account may have changed since LoadAsync started. An error
            // here is ignored, and the flags keep whatever CheckAdminPermissionsAsync last set.
            await CheckAdminPermissionsAsync();
        }
        catch { }
        
        IsLoading = true;
        StatusMessage = "Syncing discovered servers...";
        try
        {
            // Stays false on the quiet path where nothing is fetched, so the status then reads
            // "Loaded N" rather than "Synced and loaded N".
            bool   syncSuccess = false;
            List<DiscoveredServer> servers;
            
            // Admin users: fetch all servers and update/insert them, purge deleted
            if (HasAdminPermissions && _steamworksService != null && _steamworksService.IsInitialized)
            {
                // A zero Steam ID means no signed-in account, so the admin endpoint is skipped and
                // the standard sync runs instead.
                var steamId = _steamworksService.GetCurrentUserSteamID64();
                if (steamId != 0)
                {
                    // On success the API list becomes the stored set: it is saved, servers missing
                    // from it are purged, and the table is reread so the UI shows database rows
                    // rather than the raw API objects.
                    var (apiSuccess, allServersFromApi) = await _discoveryService.TryGetAllServersFromApiAsync(steamId);
                    servers = allServersFromApi;
                    
                    // If the admin fetch fails, the standard sync runs with forceUpdate false and
                    // the database is reread, so admins still get the public data.
                    if (!apiSuccess)
                    {
                        // Fallback to normal API method
                        syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(false, default);
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                    else
                    {
                        // Save/update all servers from API
                        syncSuccess = await _discoveryService.SaveAllServersToDatabaseAsync(servers);
                        await _discoveryService.PurgeDiscoveredServersNotInListAsync(servers);
                        // Reload from database to ensure we have the latest data
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                }
                else
                {
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(false, default);
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }
            else
            {
                // Check whether a new export exists first
                var cached    = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                var hasCache  = cached.Count > 0;
                // Asks the website whether a newer export exists, so an up-to-date cache costs one
                // check instead of a sync.
                var hasNew    = await _discoveryService.IsNewExportAvailableAsync();

                // Three outcomes. An empty cache forces a full sync (forceUpdate true). A cache of
                // 10 rows plus a new export syncs without forcing. A cache with no new export only
                // rereads the database.
                if (hasNew || !hasCache)
                {
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(
                        forceUpdate: !hasCache);
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
                else
                {
                    // Nothing new, just refresh from DB quietly
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }

            // Populate server list memberships from the website's server lists
            await PopulateServerListMembershipsAsync(servers);
            
            // Update UI
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DiscoveredServers.Clear();
                foreach (var server in servers)
                {
                    DiscoveredServers.Add(server);
                }
                ApplyFilters();
            });

            // syncSuccess only picks the wording; both messages use the row count read back from
            // the database.
            StatusMessage = syncSuccess
                ? $"Synced and loaded {servers.Count} discovered servers"
                : $"Loaded {servers.Count} discovered servers";
        }
        catch (Exception ex)
        {
            // No dialog — user already has data on screen
            _logger.LogError(ex, "Background refresh failed for discovered servers");
            // No dialog is shown from this background path; the rows already on screen stay unless
            // the failure happened during the swap itself.
            StatusMessage = "Background sync failed (showing cached data)";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// Sets the three permission flags from the website's answer for the current Steam ID, then
    /// asks WPF to re-query command state. A zero ID, a null response or an exception each yields
    /// all-false flags, so an unknown state is treated as non-admin. The early return for an
    /// uninitialized Steam service clears the flags without calling InvalidateRequerySuggested.
    /// </summary>
    private async Task CheckAdminPermissionsAsync()
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            HasAdminPermissions = false;
            IsSuperUser = false;
            IsAdmin = false;
            return;
        }
        
        try
        {
            var steamId = _steamworksService.GetCurrentUserSteamID64();
            // Stored before the zero check so CanEditServer sees zero for a signed-out account and
            // refuses ownership-based edits.
            _currentSteamId = steamId;
            if (steamId == 0)
            {
                HasAdminPermissions = false;
                IsSuperUser = false;
                IsAdmin = false;
                CommandManager.InvalidateRequerySuggested();
                return;
            }
            
            // The response's three flags are copied as they are; HasAdminPermissions, IsSuperUser
            // and IsAdmin are separate values from the website and are not derived from one
            // another here.
            var response = await _discoveryService.CheckAdminPermissionsAsync(steamId);
            
            if (response != null)
            {
                HasAdminPermissions = response.HasAdminPermissions;
                IsSuperUser = response.IsSuperUser;
                IsAdmin = response.IsAdmin;
            }
            else
            {
                HasAdminPermissions = false;
                IsSuperUser = false;
                IsAdmin = false;
            }
            
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check admin permissions");
            HasAdminPermissions = false;
            IsSuperUser = false;
            IsAdmin = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

	/// <summary>
	/// Admins may edit any row. A non-admin may edit only rows whose trimmed AddedBySteamId text
	/// equals the current ID written in decimal; for example, " 12345 " matches ID 12345 but
	/// "012345" does not. A zero current ID or a blank creator ID denies a non-admin.
	/// </summary>
	private bool CanEditServer(DiscoveredServer server)
	{
		if (server == null)
			return false;

		// Site-wide admins can edit everything
		if (HasAdminPermissions)
			return true;

		if (_currentSteamId == 0)
			return false;

		if (string.IsNullOrWhiteSpace(server.AddedBySteamId))
			return false;

		// Ordinal is faster than culture-aware comparison and exact for decimal ID strings.
		return string.Equals(
			server.AddedBySteamId.Trim(),
			_currentSteamId.ToString(),
			StringComparison.Ordinal);
	}

    /// <summary>
    /// Foreground reload, used by RefreshCommand, after adding, editing, verifying, publishing or
    /// deleting, and after a Steam profile change. Unlike the background path, it always syncs
    /// regular users, pushes enrichment data into the local servers table and reports a total
    /// failure in an error dialog. The rows on screen are replaced only after the sync, membership
    /// and enrichment steps have finished.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading discovered servers...";
        
        try
        {
            bool syncSuccess;
            List<DiscoveredServer> servers;
            
            // Admin users: fetch all servers and update/insert them, purge deleted
            if (HasAdminPermissions && _steamworksService != null && _steamworksService.IsInitialized)
            {
                var steamId = _steamworksService.GetCurrentUserSteamID64();
                if (steamId != 0)
                {
                    _logger.LogInformation("Admin user detected, fetching all servers from API");
                    // Same admin flow as in BackgroundRefreshAsync: save the API list, purge
                    // servers not in it and reread; the fallback is logged as a warning.
                    var (apiSuccess, allServersFromApi) = await _discoveryService.TryGetAllServersFromApiAsync(steamId);
                    servers = allServersFromApi;
                    
                    if (!apiSuccess)
                    {
                        // Fallback to normal API method
                        _logger.LogWarning("TryGetAllServersFromApiAsync failed, falling back to standard sync");
                        syncSuccess = await _discoveryService.SyncDiscoveredServersAsync();
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                    else
                    {
                        // Save/update all servers from API
                        syncSuccess = await _discoveryService.SaveAllServersToDatabaseAsync(servers);
                        
                        // Purge servers not in the fetched list (from DiscoverServers only)
                        await _discoveryService.PurgeDiscoveredServersNotInListAsync(servers);
                        
                        // Reload from database to ensure we have the latest data
                        servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                    }
                }
                else
                {
                    syncSuccess = await _discoveryService.SyncDiscoveredServersAsync();
                    servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
                }
            }
            else
            {
                // Regular users: use standard public endpoint
                syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceUpdate: false);
                
                // A failed regular sync is logged but not fatal. The database still supplies
                // whatever was stored before, and the final status notes that the sync may have
                // failed.
                if (!syncSuccess)
                {
                    _logger.LogWarning("Sync failed, loading from database anyway");
                }
                
                servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
            }
            
            // Populate server list memberships from the website's server lists
            try
            {
                // Membership failures are isolated, so an outage of the list service still lets
                // the rows load.
                await PopulateServerListMembershipsAsync(servers);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                // Initialize empty lists so filter works
                foreach (var server in servers)
                {
                    server.ListNames = new List<string>();
                }
            }
            
            // Sync enrichment data (AI, mods, language) to servers table
            if (servers.Count > 0)
            {
                // Skipped for an empty result, so an empty load passes nothing to the servers
                // table. Errors here are logged but do not abort the refresh.
                try
                {
                    await _serverManagementService.SyncEnrichmentFromDiscoverAsync(servers);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to sync enrichment data from Discover to servers list");
                    // Don't fail the whole operation, just log the warning
                }
            }
            
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DiscoveredServers.Clear();
                foreach (var server in servers)
                {
                    DiscoveredServers.Add(server);
                }
                ApplyFilters();
            });
            
            StatusMessage = syncSuccess 
                ? $"Synced and loaded {servers.Count} discovered servers" 
                : $"Loaded {servers.Count} discovered servers (sync may have failed)";
        }
        catch (Exception ex)
        {
            // The status line and a dialog both report the failure, and the finally still clears
            // IsLoading.
            _logger.LogError(ex, "Failed to refresh discovered servers");
            StatusMessage = "Failed to refresh discovered servers";
            _dialogService.ShowError($"Failed to refresh discovered servers. Please try again later.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds FilteredServers from DiscoveredServers by chaining deferred LINQ Where clauses, so
    /// a server must pass every active filter; nothing is evaluated until the foreach at the end.
    /// Selector comparisons are trimmed and case-insensitive, and a server with an empty field
    /// never matches a non-"All" selector for that field. Loaders call it inside Dispatcher.Invoke
    /// because it changes a bound collection.
    /// </summary>
    public void ApplyFilters()
    {
        // Cleared first, so with no discovered servers the early return leaves an empty view
        // rather than stale rows.
        FilteredServers.Clear();
        
        if (DiscoveredServers.Count == 0)
        {
            return;
        }
        
        var filtered = DiscoveredServers.AsEnumerable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is lowered once: "Chern" becomes "chern" and matches a FriendlyName
            // of "Chernarus PvE" after that is lowered too. ServerIp is matched as a substring
            // without lowering, so "192.168" finds every address containing it.
            var searchLower = SearchText.ToLowerInvariant();
            filtered = filtered.Where(s =>
                s.FriendlyName.ToLowerInvariant().Contains(searchLower) ||
                s.ServerIp.Contains(searchLower) ||
                (s.AboutText != null && s.AboutText.ToLowerInvariant().Contains(searchLower)) ||
                (s.ServerGroup != null && s.ServerGroup.ToLowerInvariant().Contains(searchLower)));
        }

        // Apply server type filter
        var serverTypeFilter = SelectedServerType?.Trim() ?? "All";
        // For example, a SelectedServerType of " pvp " trims to "pvp" and keeps servers whose
        // ServerType is "PvP"; a server with no ServerType is dropped.
        if (serverTypeFilter != "All" && !string.IsNullOrEmpty(serverTypeFilter))
        {
            filtered = filtered.Where(s =>
                !string.IsNullOrEmpty(s.ServerType) &&
                s.ServerType.Equals(serverTypeFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Apply language filter
        var languageFilter = SelectedLanguage?.Trim() ?? "All";
        if (languageFilter != "All" && !string.IsNullOrEmpty(languageFilter))
        {
            filtered = filtered.Where(s =>
                !string.IsNullOrEmpty(s.Language) &&
                s.Language.Equals(languageFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Apply group filter
        var groupFilter = SelectedGroup?.Trim() ?? "All";
        if (groupFilter != "All" && !string.IsNullOrEmpty(groupFilter))
        {
            filtered = filtered.Where(s =>
                !string.IsNullOrEmpty(s.ClientGroup) &&
                s.ClientGroup.Equals(groupFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Apply map filter
        var mapFilter = SelectedMap?.Trim() ?? "All";
        if (mapFilter != "All" && !string.IsNullOrEmpty(mapFilter))
        {
            filtered = filtered.Where(s =>
                !string.IsNullOrEmpty(s.MapName) &&
                s.MapName.Equals(mapFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Apply verified only filter
        if (ShowVerifiedOnly)
        {
            filtered = filtered.Where(s => s.IsVerified);
        }

        // Apply AI encounters only filter
        if (ShowAiEncountersOnly)
        {
            filtered = filtered.Where(s => s.HasAiEncounters);
        }
        
        // Apply server identity filter - show all servers in the selected list
        if (SelectedListId != "All" && !string.IsNullOrWhiteSpace(SelectedListId))
        {
            // The set is read during the foreach below, within this same call. For example, IDs
            // {3, 7} keep only servers 3 and 7, and only if they also passed the earlier filters.
            if (_activeListServerIds != null && _activeListServerIds.Count > 0)
            {
                // Show all servers that are in the selected list (regardless of SourceType)
                filtered = filtered.Where(s => _activeListServerIds.Contains(s.Id));
            }
            else
            {
                // Selected list but no servers found — show nothing, not everything
                filtered = filtered.Take(0);
            }
        }

        // Enumeration happens here: each chained predicate runs once per server, in
        // DiscoveredServers order.
        foreach (var server in filtered)
        {
            FilteredServers.Add(server);
        }
    }

    /// <summary>
    /// Collects a new server from AddDiscoveredServerDialog, submits it to the website under the
    /// signed-in Steam ID and, on success, reloads through RefreshAsync. Steam must be available,
    /// and the port must parse within 1 to 65535. Blank website, Discord and about text are sent as
    /// empty strings, while blank map and reboot fields are sent as null.
    /// </summary>
    private async Task AddServerAsync()
    {
        try
        {
            // Get current user's Steam ID
            ulong? currentSteamId = null;
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                currentSteamId = _steamworksService.GetCurrentUserSteamID64();
                // The service reports a missing account as zero. It is mapped to null so one check
                // below covers both a missing Steam service and a signed-out user.
                if (currentSteamId == 0)
                {
                    currentSteamId = null;
                }
            }
            
            if (currentSteamId == null)
            {
                _dialogService.ShowError("Steam must be running and you must be logged in to add servers. Please ensure Steam is running and try again.", "Steam Not Available");
                return;
            }
            
            // The dialog's logger comes from the App's service provider rather than the injected
            // one, and may be null.
            var dialog = new AddDiscoveredServerDialog(
                ((App)System.Windows.Application.Current).ServiceProvider?.GetService<ILogger<AddDiscoveredServerDialog>>(),
                _discoveryService);
            
            // The port is checked after the dialog closes: "abc", "0" and "70000" are rejected
            // with an error and no request is sent, while "2302" passes.
            if (dialog.ShowDialog() == true)
            {
                // Validate port
                if (!int.TryParse(dialog.ServerPort, out var port) || port < 1 || port > 65535)
                {
                    _dialogService.ShowError("Invalid game port. Please enter a number between 1 and 65535.", "Validation Error");
                    return;
                }

                IsLoading = true;
                StatusMessage = "Adding server...";

                try
                {
                    // Convert empty/whitespace strings to null or empty for optional fields
                    var websiteUrl = string.IsNullOrWhiteSpace(dialog.WebsiteUrl) ? null : dialog.WebsiteUrl.Trim();
                    var discordInvite = string.IsNullOrWhiteSpace(dialog.DiscordInvite) ? null : dialog.DiscordInvite.Trim();
                    var aboutText = string.IsNullOrWhiteSpace(dialog.AboutText) ? string.Empty : dialog.AboutText.Trim();
                    var mapName = string.IsNullOrWhiteSpace(dialog.MapName) ? null : dialog.MapName.Trim();
                    var rebootTimeLocal = string.IsNullOrWhiteSpace(dialog.RebootTimeLocal) ? null : dialog.RebootTimeLocal.Trim();
                    var rebootIntervalMinutes = string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutes) ? null : dialog.RebootIntervalMinutes.Trim();
                    
                    var result = await _discoveryService.AddServerFromClientAsync(
                        dialog.ServerIp.Trim(),
                        port,
                        dialog.FriendlyName.Trim(),
                        mapName,
                        aboutText,
                        websiteUrl ?? string.Empty,
                        discordInvite ?? string.Empty,
                        dialog.ServerType,
                        dialog.HasAiEncounters,
                        dialog.SelectedLanguage,
                        dialog.SelectedServerGroupId,
                        rebootTimeLocal,
                        rebootIntervalMinutes,
                        steamId: currentSteamId);

                    // result.Verified only changes the wording of the success message.
                    if (result.Success)
                    {
                        _dialogService.ShowMessage($"Server added successfully! {(result.Verified ? "Server is verified." : "Server is live but not yet verified.")}", "Server Added");
                        await RefreshAsync();
                    }
                    else
                    {
                        // Errors mentioning "blacklisted", in any case, are shown as they are
                        // under a group-assignment title; other errors are prefixed with "Failed
                        // to add server:".
                        var errorMessage = result.ErrorMessage ?? "Unknown error";
                        // Check if this is a blacklist-related error
                        if (errorMessage.Contains("blacklisted", StringComparison.OrdinalIgnoreCase))
                        {
                            _dialogService.ShowError(errorMessage, "Cannot Assign Group");
                        }
                        else
                        {
                            _dialogService.ShowError($"Failed to add server: {errorMessage}", "Error");
                        }
                    }
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add server");
            _dialogService.ShowError("Failed to add server. Please try again.", "Error");
            // IsLoading is reset here as well because an exception thrown before the inner try,
            // such as from the dialog, skips the inner finally.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies a discovered server into the user's own servers list, then applies its reboot
    /// schedule and group and asks the main window's view model to reload. A server whose IP and
    /// game port already exist in that list is skipped without a message. Errors in the group step
    /// or the reload only log a warning, while errors before that show an error dialog.
    /// </summary>
    private async Task AddToServersAsync(DiscoveredServer discoveredServer)
    {
        try
        {
            // Check if server already exists in servers list
            var existingServers = await _serverManagementService.GetAllServersAsync();
            // Duplicates are found by exact string equality on the IP plus equal game port.
            var existing = existingServers.FirstOrDefault(s => 
                s.IpAddress == discoveredServer.ServerIp && s.GamePort == discoveredServer.ServerPort);

            if (existing != null)
            {
                // Server already exists, nothing to add
                return;
            }

            // Add server to servers list
            // RCON port: 2303 for the default game port 2302, otherwise the game port
            var rconPort = discoveredServer.ServerPort == 2302 ? 2303 : discoveredServer.ServerPort;
            
            // Add the server
            var addedServer = await _serverManagementService.AddServerAsync(
                discoveredServer.ServerIp,
                discoveredServer.ServerPort,
                rconPort,
                discoveredServer.FriendlyName,
                autoDiscover: true,
                versionType: DayZVersionType.Retail,
                websiteUrl: discoveredServer.WebsiteUrl,
                discordInvite: discoveredServer.DiscordInvite,
                aboutText: discoveredServer.AboutText);

            // A null result ends the method before the schedule, group and reload steps.
            if (addedServer == null)
            {
                _dialogService.ShowError("Failed to add server. It may already exist.", "Error");
                return;
            }
            
            // After adding, update reboot schedule if it exists
            if (addedServer != null && 
                (discoveredServer.RebootTimeUtc != null || discoveredServer.RebootIntervalMinutes != null))
            {
                string? rebootTimeLocal = null;
                // The stored UTC reboot time becomes a local "HH:mm" string; on a machine at
                // UTC+2, 03:00 UTC becomes "05:00". The interval is passed unchanged, and either
                // value may be null.
                if (discoveredServer.RebootTimeUtc != null)
                {
                    var localTime = discoveredServer.RebootTimeUtc.Value.ToLocalTime();
                    rebootTimeLocal = localTime.ToString("HH:mm");
                }
                
                await _serverManagementService.UpdateServerRebootScheduleAsync(
                    addedServer.Id,
                    rebootTimeLocal,
                    discoveredServer.RebootIntervalMinutes);
            }
            
            // After adding, assign server group if it exists
            if (addedServer != null && !string.IsNullOrWhiteSpace(discoveredServer.ServerGroup))
            {
                try
                {
                    // ServerGroupService is resolved on demand; without a provider or a
                    // registration, the group step is skipped silently.
                    var serverGroupService = _serviceProvider?.GetService<ServerGroupService>();
                    if (serverGroupService != null)
                    {
                        // Check if group exists, create if not
                        var group = await serverGroupService.GetGroupByNameAsync(discoveredServer.ServerGroup);
                        if (group == null)
                        {
                            // Groups are matched by name and created when missing, so the local
                            // group names follow the ServerGroup text from the discovery data.
                            group = await serverGroupService.CreateServerGroupAsync(discoveredServer.ServerGroup);
                        }
                        
                        if (group != null)
                        {
                            // The assignment uses the Id of the local group returned by the group
                            // service.
                            await _serverManagementService.UpdateServerGroupAsync(addedServer.Id, group.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to assign server group '{GroupName}' to server", discoveredServer.ServerGroup);
                }
            }
            
            // Refresh the Dashboard and current ServersView so the new server appears across the app
            try
            {
                // The main window's view model is found through its DataContext; if either is
                // absent or of another type, nothing reloads. LoadServersAsync runs on the thread
                // pool, so the dispatcher call returns at once.
                if (_serviceProvider != null)
                {
                    // Refresh Dashboard using Dispatcher (synchronizes with UI thread)
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var mainWindow = System.Windows.Application.Current.MainWindow;
                        var mainVm = mainWindow?.DataContext as MainViewModelNew;
                        
                        if (mainVm != null)
                        {
                            // Refresh servers in background so dashboard and server view are up to date
                            _ = Task.Run(async () => await mainVm.LoadServersAsync());
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to refresh server list after adding server");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add discovered server");
            _dialogService.ShowError("Failed to add server to your list.", "Error");
        }
    }

    /// <summary>
    /// Opens AddDiscoveredServerDialog in edit mode, prefilled from the selected row, then sends
    /// the changes to the website and reloads on success. It waits for the dialog's language and
    /// group lists to fill before choosing selections. The IP and port boxes are read-only, and the
    /// update call sends only server.Id to identify the server. Blank optional fields are sent as
    /// null, unlike AddServerAsync, which sends some as empty strings.
    /// </summary>
    private async Task EditServerAsync(DiscoveredServer server)
    {
        try
        {
            // Get current user's Steam ID
            ulong? currentSteamId = null;
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                currentSteamId = _steamworksService.GetCurrentUserSteamID64();
                if (currentSteamId == 0)
                {
                    currentSteamId = null;
                }
            }
            
            // Updates are sent with the current Steam ID, so editing is refused up front when no
            // account is available, before the ownership check.
            if (currentSteamId == null)
            {
                _dialogService.ShowError("Steam must be running and you must be logged in to edit servers. Please ensure Steam is running and try again.", "Steam Not Available");
                return;
            }
            
            // Check if user can edit this server (only admins or server adder)
            if (!CanEditServer(server))
            {
                _dialogService.ShowError("You can only edit servers that were added by your Steam account (unless you are an admin).", "Permission Denied");
                return;
            }

            var dialog = new AddDiscoveredServerDialog(
                ((App)System.Windows.Application.Current).ServiceProvider?.GetService<ILogger<AddDiscoveredServerDialog>>(),
                _discoveryService);
            
            // Populate dialog with existing server data BEFORE showing
            dialog.IsEditMode = true;
            dialog.Title = "Edit Server in Discovery";
            
            // Set all properties immediately - must be done before Dispatcher operations
            dialog.ServerIp = server.ServerIp;
            // The port is shown as text and parsed again after the dialog closes, even though its
            // box is read-only.
            dialog.ServerPort = server.ServerPort.ToString();
            dialog.FriendlyName = server.FriendlyName;
            dialog.AboutText = server.AboutText ?? string.Empty;
            dialog.WebsiteUrl = server.WebsiteUrl ?? string.Empty;
            dialog.DiscordInvite = server.DiscordInvite ?? string.Empty;
            dialog.ServerType = server.ServerType;
            dialog.HasAiEncounters = server.HasAiEncounters;
            dialog.MapName = server.MapName;
            
            // Wait for API data and server groups to load if needed
            var timeout = DateTime.UtcNow.AddSeconds(5);
            // Polls every 50 ms for up to 5 seconds until both Languages and ServerGroups hold
            // more than one entry, so the matching below runs against loaded lists. On timeout it
            // continues with whatever is there.
            while ((dialog.Languages.Count <= 1 || dialog.ServerGroups.Count <= 1) && DateTime.UtcNow < timeout)
            {
                await Task.Delay(50);
            }
            
            // Automatically fetch server_group_id from stored data
            int? serverGroupId = null;
            try
            {
                if (currentSteamId.HasValue)
                {
                    // Only this call's success flag is used: the returned list is discarded, and
                    // the group ID is then read through GetServerGroupId for this server's Id. Any
                    // error falls back to matching by group name below.
                    var (apiSuccess, allServersFromApi) = await _discoveryService.TryGetAllServersFromApiAsync(currentSteamId.Value);
                    if (apiSuccess)
                    {
                        serverGroupId = _discoveryService.GetServerGroupId(server.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch fresh server data for editing, using cached data");
            }
            
            // Set server group after groups are loaded - use Dispatcher to ensure UI is ready
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Selection order: first an ID from the service, then a trimmed, case-insensitive
                // name match against the dialog's groups, else no group. For example, a
                // ServerGroup of " EU Network " selects a dialog group named "eu network".
                if (serverGroupId.HasValue)
                {
                    // Prefer the ID we already found — avoid a redundant API scan
                    dialog.SelectedServerGroupId = serverGroupId;
                }
                else if (!string.IsNullOrWhiteSpace(server.ServerGroup))
                {
                    var matchingGroup = dialog.ServerGroups.FirstOrDefault(g => 
                        !string.IsNullOrWhiteSpace(g.Name) && 
                        g.Name.Trim().Equals(server.ServerGroup.Trim(), StringComparison.OrdinalIgnoreCase));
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
            
            // Set language after languages are loaded - handle missing languages gracefully
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Language fallback: the server's own language if offered, else "English", else
                // the first entry. With an empty list the current selection is left unchanged.
                if (dialog.Languages.Contains(server.Language))
                {
                    dialog.SelectedLanguage = server.Language;
                }
                else if (dialog.Languages.Contains("English"))
                {
                    dialog.SelectedLanguage = "English";
                }
                else if (dialog.Languages.Count > 0)
                {
                    dialog.SelectedLanguage = dialog.Languages[0];
                }

                // Populate reboot schedule if it exists
                if (server.RebootTimeUtc.HasValue)
                {
                    // The reboot time is converted from UTC to local "HH:mm" as in
                    // AddToServersAsync; empty strings are set explicitly when there is no
                    // schedule.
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
            
            // Ensure IP and Port remain disabled (can't be changed when editing)
            dialog.ServerIpTextBox.IsReadOnly = true;
            dialog.ServerPortTextBox.IsReadOnly = true;
            
            // Wait for dialog to be fully loaded and data populated before showing
            var dialogLoaded = false;
            // Loaded fires when WPF first lays out the window; the handler only sets a local flag
            // that the loop below reads.
            dialog.Loaded += (s, e) => { dialogLoaded = true; };
            
            // Give the dialog time to fully initialize and populate data
            // Wait for both the dialog to load AND data to be populated
            var dialogTimeout = DateTime.UtcNow.AddSeconds(2);
            // Waits up to 2 seconds in 50 ms steps, each step also invoking an empty action on the
            // dispatcher at Background priority. The dialog is shown once Loaded has fired or the
            // time runs out.
            while (!dialogLoaded && DateTime.UtcNow < dialogTimeout)
            {
                await Task.Delay(50);
                System.Windows.Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }

            if (dialog.ShowDialog() == true)
            {
                // Validate and parse port
                if (!int.TryParse(dialog.ServerPort, out var port) || port < 1 || port > 65535)
                {
                    _dialogService.ShowError("Invalid game port. Please enter a number between 1 and 65535.", "Validation Error");
                    return;
                }

                IsLoading = true;
                StatusMessage = "Updating server...";

                try
                {
                    // The server is named by Id only; IP and port are not sent, so the read-only
                    // boxes only mirror the stored values.
                    var result = await _discoveryService.UpdateServerFromClientAsync(
                        server.Id,
                        dialog.FriendlyName.Trim(),
                        string.IsNullOrWhiteSpace(dialog.MapName) ? null : dialog.MapName.Trim(),
                        string.IsNullOrWhiteSpace(dialog.AboutText) ? null : dialog.AboutText.Trim(),
                        string.IsNullOrWhiteSpace(dialog.WebsiteUrl) ? null : dialog.WebsiteUrl.Trim(),
                        string.IsNullOrWhiteSpace(dialog.DiscordInvite) ? null : dialog.DiscordInvite.Trim(),
                        dialog.ServerType,
                        dialog.HasAiEncounters,
                        dialog.SelectedLanguage,
                        dialog.SelectedServerGroupId,
                        string.IsNullOrWhiteSpace(dialog.RebootTimeLocal) ? null : dialog.RebootTimeLocal.Trim(),
                        string.IsNullOrWhiteSpace(dialog.RebootIntervalMinutes) ? null : dialog.RebootIntervalMinutes.Trim(),
                        steamId: currentSteamId);

                    if (result.Success)
                    {
                        _dialogService.ShowMessage("Server updated successfully!", "Server Updated");
                        await RefreshAsync();
                    }
                    else
                    {
                        // The same "blacklisted" handling as in AddServerAsync, with "Failed to
                        // update server:" as the prefix for other errors.
                        var errorMessage = result.ErrorMessage ?? "Unknown error";
                        // Check if this is a blacklist-related error
                        if (errorMessage.Contains("blacklisted", StringComparison.OrdinalIgnoreCase))
                        {
                            _dialogService.ShowError(errorMessage, "Cannot Assign Group");
                        }
                        else
                        {
                            _dialogService.ShowError($"Failed to update server: {errorMessage}", "Error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to update server");
                    _dialogService.ShowError("Failed to update server. Please try again.", "Error");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to edit server");
            _dialogService.ShowError("Failed to edit server. Please try again.", "Error");
            // As in AddServerAsync, the outer catch resets IsLoading in case the inner finally
            // never ran.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Forces a full sync from the website, rereads the database, refreshes memberships and
    /// enrichment, then shows the rows. Four outcomes: success with rows only sets a status;
    /// success with no rows warns that the system may be empty; failure with rows warns that cached
    /// data is shown; failure with no rows shows an error listing possible causes.
    /// </summary>
    private async Task ForceUpdateAllAsync()
    {
        IsLoading = true;
        StatusMessage = "Force updating all servers from website...";
        
        try
        {
            var syncSuccess = await _discoveryService.SyncDiscoveredServersAsync(forceUpdate: true);
            
            // Give database a moment to commit the changes
            await Task.Delay(500);
            
            var servers = await _discoveryService.GetDiscoveredServersFromDatabaseAsync();
            
            // Populate server list memberships from the website's server lists
            try
            {
                await PopulateServerListMembershipsAsync(servers);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to populate list memberships, continuing anyway");
                // Initialize empty lists so filter works
                foreach (var server in servers)
                {
                    server.ListNames = new List<string>();
                }
            }
            
            // Sync enrichment data (AI, mods, language) to servers table
            if (servers.Count > 0)
            {
                try
                {
                    await _serverManagementService.SyncEnrichmentFromDiscoverAsync(servers);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to sync enrichment data from Discover to servers list");
                    // Don't fail the whole operation, just log the warning
                }
            }
            
            // The rows are swapped in before the outcome dialogs, so they are already visible when
            // a warning or error appears.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DiscoveredServers.Clear();
                foreach (var server in servers)
                {
                    DiscoveredServers.Add(server);
                }
                ApplyFilters();
            });
            
            if (syncSuccess)
            {
                if (servers.Count == 0)
                {
                    StatusMessage = "Sync succeeded but no servers found";
                    _dialogService.ShowWarning("Sync completed successfully, but no servers were found. This might mean there are no servers in the discovery system yet.", "No Servers");
                }
                else
                {
                    StatusMessage = $"Force updated: {servers.Count} discovered servers synced";
                }
            }
            else
            {
                if (servers.Count > 0)
                {
                    StatusMessage = $"Loaded {servers.Count} servers from database (sync failed)";
                    _dialogService.ShowWarning("Sync failed, but showing servers from local database cache. The servers may be out of date.", "Sync Failed");
                }
                else
                {
                    StatusMessage = "No servers found - sync failed and database is empty";
                    _dialogService.ShowError("No servers found. The sync failed and your local database is empty.\n\nPossible causes:\n• Network connectivity issue\n• Website API is unavailable\n• Authentication failed\n• No servers exist in the discovery system yet\n\nCheck the logs for more details and try again later.", "Sync Failed - No Servers");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to force update discovered servers");
            StatusMessage = "Failed to force update discovered servers";
            _dialogService.ShowError("Failed to force update discovered servers. Please try again later.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Asks the website, after a confirmation, to mark a server verified under the current Steam
    /// ID. A false result is explained by role: admins get a generic failure plus a reload, and
    /// others are told admin rights are needed. An InvalidOperationException whose message contains
    /// "already verified" is treated as information rather than an error.
    /// </summary>
    private async Task VerifyServerAsync(DiscoveredServer server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // Confirm action
        if (!_dialogService.ShowConfirmation($"Verify server '{server.FriendlyName}'?", "Verify Server"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Verifying server...";

        try
        {
            var success = await _discoveryService.VerifyServerAsync(server.Id, steamId);
            if (success)
            {
                _dialogService.ShowMessage("Server verified successfully.", "Success");
                await RefreshAsync();
            }
            else
            {
                // Admins: report the failure and refresh
                // Non-admins: explain permission requirement
                if (HasAdminPermissions)
                {
                    _dialogService.ShowError("Failed to verify server. The server may not exist or there may be a server error.", "Error");
                    // Still refresh to show current state
                    await RefreshAsync();
                }
                else
                {
                    _dialogService.ShowError("Failed to verify server. Admin permissions are required to verify servers.", "Permission Denied");
                }
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already verified", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Server is already verified: {Error}", ex.Message);
            _dialogService.ShowMessage("This server is already verified.", "Already Verified");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify server");
            // Other exceptions show their message text to the user, unlike most handlers in this
            // class, which show a fixed sentence.
            _dialogService.ShowError($"Failed to verify server: {ex.Message}", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Blacklists the Steam account recorded as the server's creator, sending the entity type
    /// "steam_user", that ID as text, a null reason and the current user's ID. No reload follows,
    /// so the row stays visible until the next refresh. The command has no admin gate; the
    /// website's answer decides, and a false result is shown as a possible permission or duplicate
    /// problem.
    /// </summary>
    private async Task BlacklistCreatorAsync(DiscoveredServer server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // Without a stored creator ID there is nothing to blacklist, so the method stops before
        // asking for confirmation.
        if (string.IsNullOrWhiteSpace(server.AddedBySteamId))
        {
            _dialogService.ShowError("Creator Steam ID is not available for this server.", "Not Available");
            return;
        }

        // Confirm action
        if (!_dialogService.ShowConfirmation($"Blacklist Steam ID {server.AddedBySteamId} (creator of server '{server.FriendlyName}')?", "Blacklist Steam ID"))
        {
            return;
        }

        // Reason removed - no longer prompting user
        string? reason = null;

        IsLoading = true;
        StatusMessage = "Blacklisting Steam ID...";

        try
        {
            // The entity type tags "steam_user" here and "server_ip" in BlacklistIpAsync are
            // passed to the service as they are and select what kind of value is blacklisted.
            var success = await _discoveryService.BlacklistEntityAsync("steam_user", server.AddedBySteamId, reason, steamId);
            if (success)
            {
                _dialogService.ShowMessage("Steam ID blacklisted successfully.", "Success");
            }
            else
            {
                _dialogService.ShowError("Failed to blacklist Steam ID. You may not have admin permissions or it may already be blacklisted.", "Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to blacklist Steam ID");
            _dialogService.ShowError("Failed to blacklist Steam ID. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Same flow as BlacklistCreatorAsync, but with the entity type "server_ip" and the server's IP
    /// as the value; this command is only enabled for admins, and no reload follows here either.
    /// </summary>
    private async Task BlacklistIpAsync(DiscoveredServer server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // Confirm action
        if (!_dialogService.ShowConfirmation($"Blacklist IP {server.ServerIp} (server '{server.FriendlyName}')?", "Blacklist IP"))
        {
            return;
        }

        // Reason removed - no longer prompting user
        string? reason = null;

        IsLoading = true;
        StatusMessage = "Blacklisting IP...";

        try
        {
            var success = await _discoveryService.BlacklistEntityAsync("server_ip", server.ServerIp, reason, steamId);
            if (success)
            {
                _dialogService.ShowMessage("IP blacklisted successfully.", "Success");
            }
            else
            {
                _dialogService.ShowError("Failed to blacklist IP. You may not have admin permissions or it may already be blacklisted.", "Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to blacklist IP");
            _dialogService.ShowError("Failed to blacklist IP. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads blacklist entries into BlacklistItems and replaces the previous rows on the
    /// dispatcher. A null result is shown as a likely permission refusal and keeps the old rows;
    /// the finally still clears IsLoading after that early return.
    /// </summary>
    private async Task ViewBlacklistAsync()
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading blacklist...";

        try
        {
            var blacklist = await _discoveryService.GetBlacklistAsync(steamId);
            if (blacklist == null)
            {
                _dialogService.ShowError("Failed to load blacklist. You may not have admin permissions.", "Error");
                return;
            }

            // Update UI on dispatcher thread
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BlacklistItems.Clear();
                foreach (var item in blacklist)
                {
                    BlacklistItems.Add(item);
                }
            });

            StatusMessage = $"Loaded {blacklist.Count} blacklist item(s)";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load blacklist");
            _dialogService.ShowError("Failed to load blacklist. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads every list and group through the admin endpoints, opens AdminListsGroupsDialog modally
    /// over the main window and reloads after an OK result. The first check repeats the command's
    /// CanExecute condition.
    /// </summary>
    private async Task ManageListsGroupsAsync()
    {
        if (!HasAdminPermissions)
        {
            _dialogService.ShowError("Admin permissions required to manage lists and groups.", "Permission Denied");
            return;
        }

        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading lists and groups...";

        try
        {
            // Lists and groups are fetched one after the other, and a null from either becomes an
            // empty list, so the dialog still opens.
            var lists = await _discoveryService.GetAllListsAdminAsync(steamId);
            var groups = await _discoveryService.GetAllGroupsAdminAsync(steamId);

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new AdminListsGroupsDialog(
                    _serviceProvider?.GetService<ILogger<AdminListsGroupsDialog>>(),
                    _discoveryService,
                    _dialogService,
                    lists ?? new List<AdminListInfo>(),
                    groups ?? new List<AdminGroupInfo>())
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // ShowDialog runs inside Dispatcher.Invoke, so this method stays inside its try
                // block until the dialog closes, and IsLoading stays true while the dialog is
                // open.
                var dialogResult = dialog.ShowDialog();
                
                // Refresh the discoveries list after dialog closes to reflect any changes
                if (dialogResult == true)
                {
                    // The reload waits 500 ms on the thread pool and then runs LoadAsync on the UI
                    // thread, which shows cached rows and starts another background sync.
                    _ = Task.Run(async () =>
                    {
                        // Small delay to ensure database changes are committed
                        await Task.Delay(500);
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            await LoadAsync();
                        });
                    });
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load lists and groups for admin management");
            _dialogService.ShowError("Failed to load lists and groups. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Deletes one blacklist entry by its Id after confirmation. On success it removes that same
    /// object from BlacklistItems instead of reloading the list; a false result leaves the local
    /// list unchanged.
    /// </summary>
    private async Task RemoveBlacklistItemAsync(DataContracts.BlacklistItem item)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // The confirmation names the type and value, for example "steam_user: 12345".
        var itemDescription = $"{item.EntityType}: {item.EntityValue}";
        if (!_dialogService.ShowConfirmation($"Remove blacklist entry for {itemDescription}?", "Remove Blacklist Entry"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Removing blacklist entry...";

        try
        {
            var success = await _discoveryService.RemoveBlacklistItemAsync(item.Id, steamId);
            if (success)
            {
                // Update UI on dispatcher thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    BlacklistItems.Remove(item);
                });
                _dialogService.ShowMessage("Blacklist entry removed successfully.", "Success");
                StatusMessage = "Blacklist entry removed";
            }
            else
            {
                _dialogService.ShowError("Failed to remove blacklist entry. You may not have admin permissions or it may not exist.", "Error");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove blacklist entry");
            _dialogService.ShowError("Failed to remove blacklist entry. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Publishes a server under the current Steam ID, after a confirmation warning that it becomes
    /// visible to all users. Success reloads; on failure only admins get a reload, and non-admins
    /// keep the current rows.
    /// </summary>
    private async Task PublishServerAsync(DiscoveredServer server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // Confirm action
        if (!_dialogService.ShowConfirmation($"Publish server '{server.FriendlyName}'? This will make it visible to all users.", "Publish Server"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Publishing server...";

        try
        {
            var success = await _discoveryService.PublishServerAsync(server.Id, steamId);
            if (success)
            {
                _dialogService.ShowMessage("Server published successfully.", "Success");
                await RefreshAsync();
            }
            else
            {
                _dialogService.ShowError("Failed to publish server. You may not have permission.", "Error");
                // Still refresh to show current state
                if (HasAdminPermissions)
                {
                    await RefreshAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish server");
            _dialogService.ShowError("Failed to publish server. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Same flow as PublishServerAsync but irreversible, and its command is gated on IsSuperUser.
    /// The row leaves the view only through the RefreshAsync that follows, not by a local removal.
    /// </summary>
    private async Task DeleteServerAsync(DiscoveredServer server)
    {
        if (_steamworksService == null || !_steamworksService.IsInitialized)
        {
            _dialogService.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
            return;
        }

        var steamId = _steamworksService.GetCurrentUserSteamID64();
        if (steamId == 0)
        {
            _dialogService.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
            return;
        }

        // Confirm action
        if (!_dialogService.ShowConfirmation($"Delete server '{server.FriendlyName}'? This cannot be undone.", "Delete Server"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Deleting server...";

        try
        {
            // The server is identified to the website by its Id only.
            var success = await _discoveryService.DeleteServerAsync(server.Id, steamId);
            if (success)
            {
                _dialogService.ShowMessage("Server deleted successfully.", "Success");
                await RefreshAsync();
            }
            else
            {
                _dialogService.ShowError("Failed to delete server. The server may not exist or you may not have admin permissions.", "Error");
                // Still refresh to show current state
                if (HasAdminPermissions)
                {
                    await RefreshAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete server");
            _dialogService.ShowError("Failed to delete server. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fills ServerInfoDialog from one row and shows it modally. Missing text fields become empty
    /// strings, or "None" for the group, and booleans become "Yes" or "No"; the raw verified flag
    /// is passed as well.
    /// </summary>
    private void ShowServerInfo(DiscoveredServer server)
{
    try
    {
        var dialog = new ServerInfoDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        dialog.ServerName    = server.FriendlyName;
        dialog.ServerAddress = $"{server.ServerIp}:{server.ServerPort}";
        dialog.ServerType    = server.ServerType ?? string.Empty;
        dialog.Language      = server.Language ?? string.Empty;
        dialog.HasAiEncounters = server.HasAiEncounters ? "Yes" : "No";
        dialog.IsVerified      = server.IsVerified ? "Yes" : "No";
        dialog.ServerGroup     = server.ServerGroup ?? "None";
        dialog.IsServerVerified = server.IsVerified;
        dialog.WebsiteUrl   = server.WebsiteUrl    ?? string.Empty;
        dialog.DiscordInvite = server.DiscordInvite ?? string.Empty;
        dialog.AboutText    = server.AboutText     ?? string.Empty;

        // Admins also get a multi-line details block. Timestamps are printed with a UTC label and
        // no conversion, and the lines for creator ID, verification time and offline streak are
        // left out when those values are missing or zero.
        if (HasAdminPermissions)
        {
            dialog.ShowAdminDetails = true;
            var admin = $"Added: {server.AddedDate:yyyy-MM-dd HH:mm:ss} UTC\n";
            if (!string.IsNullOrEmpty(server.AddedBySteamId))
                admin += $"Added By Steam ID: {server.AddedBySteamId}\n";
            admin += $"Last Updated: {server.UpdatedDate:yyyy-MM-dd HH:mm:ss} UTC\n";
            if (server.IsVerified && server.VerifiedAt.HasValue)
                admin += $"Verified At: {server.VerifiedAt.Value:yyyy-MM-dd HH:mm:ss} UTC\n";
            if (server.LastOnlineAt.HasValue)
            {
                // For example, a LastOnlineAt 36 hours ago gives 1.5 with the F1 format, shown as
                // "(1.5 days ago)".
                var daysAgo = (DateTime.UtcNow - server.LastOnlineAt.Value).TotalDays;
                admin += $"Last Seen Online: {server.LastOnlineAt.Value:yyyy-MM-dd HH:mm:ss} UTC ({daysAgo:F1} days ago)\n";
            }
            else
            {
                admin += "Last Seen Online: Never\n";
            }
            if (server.ConsecutiveOfflineDays > 0)
                admin += $"Consecutive Days Offline: {server.ConsecutiveOfflineDays}\n";

            dialog.AdminDetails = admin;
        }
        else
        {
            dialog.ShowAdminDetails = false;
        }

        // ShowDialog blocks until the dialog closes; any exception while building or showing it is
        // logged and reported in an error dialog.
        dialog.ShowDialog();
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Failed to show server info");
        _dialogService.ShowError("Failed to display server information.", "Error");
    }
}

    /// <summary>
    /// Fetches the current user's server lists from the website and populates
    /// each DiscoveredServer.ListNames list with the names of the lists
    /// that contain that server.
    /// </summary>
    public async Task PopulateServerListMembershipsAsync(List<DiscoveredServer> servers)
    {
        // With no Steam service or a zero ID, the method returns early and leaves each ListNames
        // as it was; callers that need a value set empty lists themselves.
        try
        {
            if (_steamworksService == null || !_steamworksService.IsInitialized)
            {
                return;
            }

            var steamId = _steamworksService.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                return;
            }

            // Get client's server lists
            var serverListsResult = await _discoveryService.GetClientServerListsAsync(steamId);

            // A null or empty answer resets every server to an empty ListNames, so no names from
            // an earlier account or load remain.
            if (serverListsResult == null || serverListsResult.Count == 0)
            {
                // Clear list memberships if no lists found
                foreach (var server in servers)
                    server.ListNames = new List<string>();
                return;
            }

            // Build server ID → list names map
            var serverListMap = new Dictionary<int, List<string>>();
            // Seeding one empty list per loaded server ID means IDs from the website that are not
            // among the loaded servers are ignored; servers that share an Id end up sharing one
            // list object.
            foreach (var server in servers)
                serverListMap[server.Id] = new List<string>();
            
            foreach (var list in serverListsResult)
            {
                try
                {
                    // Fetch server IDs for this list
                    var listEntries = await _discoveryService.GetServerListEntriesAsync(
                        list.ListId, steamId);
                    // A list whose entries come back null, or whose lookup throws, is skipped, so
                    // one broken list does not block the others.
                    if (listEntries?.ServerIds == null)
                        continue;

                    // Example: servers 1 and 2 are loaded; list "A" holds IDs 2 and 9, and list
                    // "B" with alias "Fav" holds 2. Server 1 gets [], server 2 gets ["A", "Fav"],
                    // and 9 is ignored. An admin alias, when set, replaces the list's own name.
                    var displayName = !string.IsNullOrWhiteSpace(list.AdminAlias)
                        ? list.AdminAlias
                        : list.ListName;

                    // Add display name to ListNames for each matching server
                    foreach (var serverId in listEntries.ServerIds)
                    {
                        if (serverListMap.TryGetValue(serverId, out var listNames))
                        {
                            listNames.Add(displayName);
                        }
                    }
                }
                catch (Exception)
                {
                    // Skip lists whose entries cannot be resolved
                }
            }

            // Assign list names back to each server
            foreach (var server in servers)
            {
                // Because of the seeding above, TryGetValue finds an entry for every server here,
                // so each server receives the list built for its Id.
                if (serverListMap.TryGetValue(server.Id, out var listNames))
                    server.ListNames = listNames;
                else
                    server.ListNames = new List<string>();
            }
        }
        catch (Exception)
        {
            // Ensure every server has an empty list — filter depends on it
            foreach (var server in servers)
                server.ListNames = new List<string>();
        }
    }

    // Standard INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns true only when the value changed, after raising PropertyChanged; the filter setters
    /// use that result so equal assignments skip ApplyFilters. Equality uses
    /// EqualityComparer&lt;T&gt;.Default, so strings compare by ordinal value.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    
    /// <summary>
    /// This handler is async void because it handles an event. Permissions are rechecked before
    /// RefreshAsync so the reload takes the admin or regular branch for the new account; both
    /// awaited methods handle errors in their own try blocks.
    /// </summary>
    private async void OnSteamProfileChanged(object? sender, SteamProfileChangedEventArgs e)
    {
        _logger.LogInformation(
            "Steam profile changed detected, refreshing admin permissions. Previous ID: {PreviousId}, New ID: {NewId}",
            e.PreviousSteamId, e.NewSteamId);
        
        // Refresh admin permissions
        await CheckAdminPermissionsAsync();
        
        // Reload servers to refresh Discover tab
        await RefreshAsync();
        
        // Notify commands that admin permissions may have changed
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}
