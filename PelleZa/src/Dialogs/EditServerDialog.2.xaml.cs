/*
 * Backs a WPF window that edits one Server's connection details, reboot schedule, executable
 * version, profile override and mod-fix behavior, with the window itself as the binding
 * DataContext. The constructor copies the Server's values into bindable properties and fills the
 * fixed option lists. It then starts background loads whose results return to the UI thread
 * through the Dispatcher. One load reads the server's group for a mod-fix override. The other
 * fills the player name and group lists, then reads any stored profile override for the current
 * Steam account. Save_Click sanitizes and validates the form before setting DialogResult to true,
 * and leaves the edited values in the public properties; inline panels let the user create a
 * player name or server group without leaving the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Services;

namespace PelleZa.Dialogs;

/// <summary>
/// Dialog for creating new servers or editing existing ones
/// Handles server validation
/// </summary>
public partial class EditServerDialog : Window, INotifyPropertyChanged
{
    private readonly ValidationService _validationService;
    private readonly SecurityService _securityService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<EditServerDialog> _logger;
    private readonly ServerProfileOverrideService _serverProfileOverrideService;
    private readonly ServerGroupService _serverGroupService;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Each string-valued selection holds the display text of an option-list entry. The handlers in
    /// this class compare that text directly, for example against "New...", "New Group..." or "This
    /// Server", so these initial values match entries that the lists are filled with.
    /// </summary>
    private string _selectedDayZVersionOption = "Retail";
    /// <summary>
    /// Single backing field for both ShowRebootAsTime and ShowRebootAsCountdown, so the two
    /// properties are always opposites of each other.
    /// </summary>
    private bool _showRebootAsCountdown;
    private ObservableCollection<string> _serverGroupOptions = new();
    private string _selectedServerGroupOption = "Default"; // Default to "Default"
    private string _newGroupName = string.Empty;
    private string _newPlayerName = string.Empty;
    private ObservableCollection<string> _playerNameOptions = new();
    private string _selectedPlayerNameOption = "Default"; // Default to "Default"
    private ObservableCollection<string> _dayZProfileOptions = new();
    private string _selectedDayZProfileOption = "Default"; // Default to "Default"
    private ObservableCollection<string> _profileTargetOptions = new();
    private string _selectedProfileTargetOption = "This Server"; // Default to "This Server"
    private bool _enableProfileOverride;
    private bool _enableModFixBehaviorOverride;
    private ObservableCollection<string> _fixModsBehaviorOptions = new();
    private string _selectedFixModsBehaviorOption = "Use Default"; // Default to "Use Default"
    private bool _autoLaunchAfterFix;
    private ObservableCollection<string> _modFixBehaviorTargetOptions = new();
    private string _selectedModFixBehaviorTargetOption = "This Server"; // Default to "This Server"

    public Server Server { get; }
    // For ServerAddress binding (form input)
    public string ServerAddress { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// 2302 and 2303 are only initial values; the constructor replaces both with the Server's
    /// stored ports before the window is shown.
    /// </summary>
    public int GamePort { get; set; } = 2302;
    public int QueryPort { get; set; } = 2303;
    public bool AllowNameOverride { get; set; } = true;
    public string ServerPassword { get; set; } = string.Empty;
    public ObservableCollection<string> DayZVersionOptions { get; set; } = new();
    
    /// <summary>
    /// The reboot schedule is kept as raw text so Save_Click can accept both fields empty, or check
    /// both together. An empty interval text stands for a null RebootIntervalMinutes on the server.
    /// </summary>
    public string RebootBaseTimeLocal { get; set; } = string.Empty;
    public string RebootIntervalMinutesText { get; set; } = string.Empty;

    /// <summary>
    /// Inverse view of _showRebootAsCountdown, so two radio-style controls can bind to one flag.
    /// The setter compares against its own getter and, on a change, raises notifications for both
    /// property names so the paired control refreshes too.
    /// </summary>
    public bool ShowRebootAsTime
    {
        get => !_showRebootAsCountdown;
        set
        {
            if (ShowRebootAsTime != value)
            {
                _showRebootAsCountdown = !value;
                OnPropertyChanged(nameof(ShowRebootAsTime));
                OnPropertyChanged(nameof(ShowRebootAsCountdown));
            }
        }
    }

    public bool ShowRebootAsCountdown
    {
        get => _showRebootAsCountdown;
        set
        {
            // Writes the shared flag directly and, like ShowRebootAsTime, notifies both names, so
            // each of the two bindings sees every change.
            if (_showRebootAsCountdown != value)
            {
                _showRebootAsCountdown = value;
                OnPropertyChanged(nameof(ShowRebootAsCountdown));
                OnPropertyChanged(nameof(ShowRebootAsTime));
            }
        }
    }

    public string SelectedDayZVersionOption
    {
        get => _selectedDayZVersionOption;
        set => SetProperty(ref _selectedDayZVersionOption, value);
    }

    // Profile Settings
    public ObservableCollection<string> ServerGroupOptions
    {
        get => _serverGroupOptions;
        set => SetProperty(ref _serverGroupOptions, value);
    }

    public string SelectedServerGroupOption
    {
        get => _selectedServerGroupOption;
        set => SetProperty(ref _selectedServerGroupOption, value);
    }

    public string NewGroupName
    {
        get => _newGroupName;
        set => SetProperty(ref _newGroupName, value);
    }

    public string NewPlayerName
    {
        get => _newPlayerName;
        set => SetProperty(ref _newPlayerName, value);
    }

    public bool EnableProfileOverride
    {
        get => _enableProfileOverride;
        set => SetProperty(ref _enableProfileOverride, value);
    }

    /// <summary>
    /// Kept in step with SelectedProfileTargetOption by ProfileTargetComboBox_SelectionChanged, and
    /// set straight from a stored record when an existing override is loaded.
    /// </summary>
    public ProfileTarget ProfileTarget { get; set; } = ProfileTarget.Specific;

    public ObservableCollection<string> PlayerNameOptions
    {
        get => _playerNameOptions;
        set => SetProperty(ref _playerNameOptions, value);
    }

    public string SelectedPlayerNameOption
    {
        get => _selectedPlayerNameOption;
        set => SetProperty(ref _selectedPlayerNameOption, value);
    }

    public ObservableCollection<string> DayZProfileOptions
    {
        get => _dayZProfileOptions;
        set => SetProperty(ref _dayZProfileOptions, value);
    }

    public string SelectedDayZProfileOption
    {
        get => _selectedDayZProfileOption;
        set => SetProperty(ref _selectedDayZProfileOption, value);
    }

    public ObservableCollection<string> ProfileTargetOptions
    {
        get => _profileTargetOptions;
        set => SetProperty(ref _profileTargetOptions, value);
    }

    public string SelectedProfileTargetOption
    {
        get => _selectedProfileTargetOption;
        set => SetProperty(ref _selectedProfileTargetOption, value);
    }

    // Profile Override Results
    public string? UsernameOverride { get; set; }
    public string? ProfilePathOverride { get; set; }
    public int? PlayerNameId { get; set; }
    public bool EnableModFixBehaviorOverride
    {
        get => _enableModFixBehaviorOverride;
        set => SetProperty(ref _enableModFixBehaviorOverride, value);
    }

    public ObservableCollection<string> FixModsBehaviorOptions
    {
        get => _fixModsBehaviorOptions;
        set => SetProperty(ref _fixModsBehaviorOptions, value);
    }

    public string SelectedFixModsBehaviorOption
    {
        get => _selectedFixModsBehaviorOption;
        set => SetProperty(ref _selectedFixModsBehaviorOption, value);
    }

    public bool AutoLaunchAfterFix
    {
        get => _autoLaunchAfterFix;
        set => SetProperty(ref _autoLaunchAfterFix, value);
    }

    public ObservableCollection<string> ModFixBehaviorTargetOptions
    {
        get => _modFixBehaviorTargetOptions;
        set => SetProperty(ref _modFixBehaviorTargetOptions, value);
    }

    public string SelectedModFixBehaviorTargetOption
    {
        get => _selectedModFixBehaviorTargetOption;
        set => SetProperty(ref _selectedModFixBehaviorTargetOption, value);
    }

    public EditServerDialog(
        Server server,
        ValidationService validationService,
        SecurityService securityService,
        IServiceProvider serviceProvider,
        ILogger<EditServerDialog> logger,
        ServerProfileOverrideService serverProfileOverrideService,
        ServerGroupService serverGroupService)
    {
        // Each injected dependency is null-checked up front, so a missing argument fails here with
        // the parameter's name rather than later on first use.
        Server = server ?? throw new ArgumentNullException(nameof(server));
        _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serverProfileOverrideService = serverProfileOverrideService ?? throw new ArgumentNullException(nameof(serverProfileOverrideService));
        _serverGroupService = serverGroupService ?? throw new ArgumentNullException(nameof(serverGroupService));
        _settingsService = serviceProvider.GetService<SettingsService>()!;

        // InitializeComponent has to run before any named control, such as ServerPasswordBox, is
        // touched. Setting DataContext to this makes the window's own properties the binding
        // source for the XAML.
        InitializeComponent();
        DataContext = this;

        // Load existing server data
        IpAddress = Server.IpAddress;
        GamePort = Server.GamePort;
        QueryPort = Server.QueryPort;
        ServerName = Server.Name;
        AllowNameOverride = Server.AllowNameOverride;
        ServerPassword = Server.Password ?? string.Empty;
        RebootBaseTimeLocal = Server.RebootBaseTimeLocal ?? string.Empty;
        // A null interval becomes an empty string, which Save_Click treats as no schedule; a
        // stored 240 becomes the text "240".
        RebootIntervalMinutesText = Server.RebootIntervalMinutes?.ToString() ?? string.Empty;
        ShowRebootAsCountdown = Server.ShowRebootAsCountdown;
        
        // Initialize DayZ server executable options
        DayZVersionOptions.Clear();
        // These three entries are exactly the strings produced by the switch below, which maps
        // DayZVersionType to display text and falls back to "Retail" for any unlisted value.
        DayZVersionOptions.Add("Retail");
        DayZVersionOptions.Add("Experimental");
        DayZVersionOptions.Add("Internal");
        // Default to Retail if version isn't set
        SelectedDayZVersionOption = Server.DayZVersionType switch
        {
            DayZVersionType.Retail => "Retail",
            DayZVersionType.Experimental => "Experimental",
            DayZVersionType.Internal => "Internal",
            _ => "Retail"
        };
        
        // Initialize ServerAddress from existing server data
        ServerAddress = IpAddress;

        // Load profile options
        LoadProfileOptions();
        
        // Set password from server
        ServerPasswordBox.Password = ServerPassword;

        // Initialize Mod Fix Behavior options
        FixModsBehaviorOptions.Clear();
        // The display texts line up with the switch cases used when a stored FixModsBehavior is
        // loaded. "Use Default" stands for no override and is also the fallback for unlisted enum
        // values.
        FixModsBehaviorOptions.Add("Use Default");
        FixModsBehaviorOptions.Add("Manual");
        FixModsBehaviorOptions.Add("Auto Update");
        FixModsBehaviorOptions.Add("Auto Skip");

        ModFixBehaviorTargetOptions.Clear();
        // Starts with only "This Server"; LoadProfileOptionsAsync later adds the server's group
        // name once the groups have been read.
        ModFixBehaviorTargetOptions.Add("This Server");
        // Server groups will be added when LoadProfileOptions is called

        // Load existing profile override values if they exist
        if (Server.FixModsBehaviorOverride.HasValue)
        {
            // A value stored on the server itself wins over any group setting, so the group is not
            // queried in this branch.
            EnableModFixBehaviorOverride = true;
            SelectedFixModsBehaviorOption = Server.FixModsBehaviorOverride.Value switch
            {
                FixModsBehavior.Manual => "Manual",
                FixModsBehavior.AutoUpdate => "Auto Update",
                FixModsBehavior.AutoSkip => "Auto Skip",
                _ => "Use Default"
            };
            SelectedModFixBehaviorTargetOption = "This Server";
            AutoLaunchAfterFix = Server.AutoLaunchAfterFix;
        }
        else
        {
            // Check if server has a group with override
            if (Server.GroupId > 1)
            {
                // Fire-and-forget query on a thread-pool thread, so the constructor returns
                // without waiting for the database. It runs independently of
                // LoadProfileOptionsAsync, and either one may finish first. Every result path,
                // including a failure, writes through Dispatcher.Invoke so the bound properties
                // change on the UI thread.
                Task.Run(async () =>
                {
                    try
                    {
                        // A short-lived context from the factory is used because this code runs
                        // off the UI thread; the using declaration disposes it when the lambda
                        // ends.
                        var dbFactory = _serviceProvider.GetRequiredService<IDbContextFactory<WelvarenDbContext>>();
                        using var context = await dbFactory.CreateDbContextAsync();
                        var group = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == Server.GroupId);
                        
                        // The group's override is applied only when the group row exists and has a
                        // value; otherwise the fields reset to the no-override state.
                        if (group != null && group.FixModsBehaviorOverride.HasValue)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnableModFixBehaviorOverride = true;
                                SelectedFixModsBehaviorOption = group.FixModsBehaviorOverride.Value switch
                                {
                                    FixModsBehavior.Manual => "Manual",
                                    FixModsBehavior.AutoUpdate => "Auto Update",
                                    FixModsBehavior.AutoSkip => "Auto Skip",
                                    _ => "Use Default"
                                };
                                // Targets the group by name, matching the entry that
                                // LoadProfileOptionsAsync appends to ModFixBehaviorTargetOptions
                                // for this server's group.
                                SelectedModFixBehaviorTargetOption = group.GroupName;
                                AutoLaunchAfterFix = group.AutoLaunchAfterFix;
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnableModFixBehaviorOverride = false;
                                SelectedFixModsBehaviorOption = "Use Default";
                                SelectedModFixBehaviorTargetOption = "This Server";
                                AutoLaunchAfterFix = false;
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Any database error is swallowed, and the form falls back to the same
                        // no-override defaults as when the group has none.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            EnableModFixBehaviorOverride = false;
                            SelectedFixModsBehaviorOption = "Use Default";
                            SelectedModFixBehaviorTargetOption = "This Server";
                            AutoLaunchAfterFix = false;
                        });
                    }
                });
            }
            else
            {
                // A GroupId of 1 or lower skips the lookup entirely and shows the no-override
                // defaults at once.
                EnableModFixBehaviorOverride = false;
                SelectedFixModsBehaviorOption = "Use Default";
                SelectedModFixBehaviorTargetOption = "This Server";
                AutoLaunchAfterFix = false;
            }
        }
    }

    /// <summary>
    /// Initialize the profile option lists and start loading them from the database
    /// </summary>
    private void LoadProfileOptions()
    {
        // Placeholder entries give every combo box something to show before the database answers;
        // the asynchronous load later clears and rebuilds each list. The try covers only this
        // synchronous part, because the started task is discarded and handles its own errors.
        try
        {
            _logger.LogDebug("Loading profile options for EditServerDialog");
            
            // Initialize with default options
            ServerGroupOptions.Clear();
            ServerGroupOptions.Add("Default");
            ServerGroupOptions.Add("New Group...");
            
            PlayerNameOptions.Clear();
            PlayerNameOptions.Add("Default");
            PlayerNameOptions.Add("New...");

            DayZProfileOptions.Clear();
            DayZProfileOptions.Add("Default");
            DayZProfileOptions.Add("This Server Only");
            
            ProfileTargetOptions.Clear();
            ProfileTargetOptions.Add("This Server");
            
            // Load actual player names and server groups from database
            _ = Task.Run(async () => await LoadProfileOptionsAsync());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing profile options");
            DialogHelper.ShowError($"Failed to initialize profile options: {ex.Message}", "Loading Error", MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Load profile options asynchronously from the database
    /// </summary>
    private async Task LoadProfileOptionsAsync()
    {
        try
        {
            _logger.LogDebug("Loading profile options asynchronously");
            
            // Load player names and server groups using their respective services
            var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
            var serverGroupsTask = _serverGroupService.GetAllServerGroupsAsync();
            
            // Both service calls were started on the lines above, so the two queries overlap.
            // After WhenAll both tasks are complete, so the awaits that follow only unwrap
            // results. An exception from either query goes to the catch below.
            await Task.WhenAll(playerNamesTask, serverGroupsTask);
            
            var playerNames = await playerNamesTask;
            var serverGroups = await serverGroupsTask;
            
            // Update UI on main thread
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Update server group options
                ServerGroupOptions.Clear();
                // The loaded groups replace the placeholders, and "New Group..." is added again
                // last, so CreateNewGroupAsync can insert new names just before it.
                foreach (var group in serverGroups)
                {
                    ServerGroupOptions.Add(group.GroupName);
                }
                ServerGroupOptions.Add("New Group...");
                
                // Set current selection based on server's actual group
                if (Server.GroupId > 1)
                {
                    // Selects the server's group by id among the loaded groups and offers it as a
                    // mod-fix target. If no loaded group has that id, the selection and target
                    // list keep their earlier contents.
                    var currentGroup = serverGroups.FirstOrDefault(g => g.Id == Server.GroupId);
                    if (currentGroup != null)
                    {
                        SelectedServerGroupOption = currentGroup.GroupName;
                        ModFixBehaviorTargetOptions.Clear();
                        ModFixBehaviorTargetOptions.Add("This Server");
                        ModFixBehaviorTargetOptions.Add(currentGroup.GroupName);
                    }
                }
                else
                {
                    ModFixBehaviorTargetOptions.Clear();
                    ModFixBehaviorTargetOptions.Add("This Server");
                }
                
                // Update player name options
                PlayerNameOptions.Clear();
                // The order is fixed: "Default" first, then the stored names, then "New..." last.
                // CreateNewPlayerNameAsync relies on that order when it inserts at Count - 1.
                PlayerNameOptions.Add("Default");
                foreach (var playerName in playerNames)
                {
                    PlayerNameOptions.Add(playerName.Name);
                }
                PlayerNameOptions.Add("New...");
                
                // Update DayZ profile options
                DayZProfileOptions.Clear();
                // Unlike the group list, these two lists have no trailing sentinel entry, so
                // CreateNewGroupAsync simply appends new groups to them.
                DayZProfileOptions.Add("Default");
                DayZProfileOptions.Add("This Server Only");
                foreach (var group in serverGroups)
                {
                    DayZProfileOptions.Add(group.GroupName);
                }
                
                // Update profile target options
                ProfileTargetOptions.Clear();
                ProfileTargetOptions.Add("This Server");
                foreach (var group in serverGroups)
                {
                    ProfileTargetOptions.Add(group.GroupName);
                }
            });
            
            // Load existing override values (async)
            await LoadExistingProfileOverridesAsync();
            
            // Logged after LoadExistingProfileOverridesAsync, which is awaited only once the
            // Dispatcher update above has finished. The stored selections are therefore applied to
            // fully rebuilt lists.
            _logger.LogDebug("Successfully loaded {PlayerNameCount} player names and {GroupCount} server groups", 
                playerNames.Count, serverGroups.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading profile options");
            // Errors from either query or from the UI update land here. The message box is raised
            // through the Dispatcher because this method runs on a thread-pool thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogHelper.ShowError($"Failed to load profile options: {ex.Message}", "Loading Error", MessageBoxButton.OK);
            });
        }
    }

    /// <summary>
    /// Load existing profile override values from the database
    /// </summary>
    private async Task LoadExistingProfileOverridesAsync()
    {
        try
        {
            // Overrides are stored per Steam account, so the lookup needs the local Steam user's
            // ID and the matching account row. A zero ID or a missing account ends the load and
            // leaves the form at its defaults.
            var steamService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
            var steamId = steamService.GetCurrentUserSteamID64();
            
            if (steamId == 0)
            {
                _logger.LogDebug("No Steam ID detected, skipping profile override loading");
                return;
            }
            
            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
            if (steamAccount == null)
            {
                _logger.LogDebug("No Steam account found for Steam ID {SteamId}, skipping profile override loading", steamId);
                return;
            }
            
            // First check for server-specific override
            var existingOverride = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, Server.Id);
            // A server-specific override is checked first; the group override is read only when
            // none exists for this server.
            if (existingOverride != null)
            {
                // Determine the profile target option name
                string profileTargetOption = "This Server";
                // A ProfileTarget of All is shown as the server's group name, or as "This Server"
                // when the group is not found; Specific keeps "This Server".
                if (existingOverride.ProfileTarget == ProfileTarget.All)
                {
                    // For "All Servers", we need to find which group this server belongs to
                    var serverGroup = await _serverGroupService.GetGroupByIdAsync(Server.GroupId);
                    profileTargetOption = serverGroup?.GroupName ?? "This Server";
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only enable overrides if Steam is online
                    var steamStatus = _serviceProvider.GetRequiredService<SteamStatusService>();
                    // The Steam status is read on the UI thread when the values are applied. When
                    // it is anything but Online, the override switch is turned off and none of the
                    // stored values are shown.
                    if (steamStatus.Status == SteamStatus.Online)
                    {
                        EnableProfileOverride = true;
                    }
                    else
                    {
                        EnableProfileOverride = false;
                        return; // Don't load override values if Steam is offline
                    }
                    
                    // Set player name override
                    if (!string.IsNullOrEmpty(existingOverride.UsernameOverride))
                    {
                        // An explicit UsernameOverride takes precedence; the linked PlayerName
                        // entry's name is used only when that text is null or empty.
                        SelectedPlayerNameOption = existingOverride.UsernameOverride;
                    }
                    else if (existingOverride.PlayerName != null)
                    {
                        SelectedPlayerNameOption = existingOverride.PlayerName.Name;
                    }
                    
                    // Set DayZ profile override
                    if (!string.IsNullOrEmpty(existingOverride.ProfilePathOverride))
                    {
                        // "Group:" is six characters, so Substring(6) yields the group name; for
                        // example, "Group:EU" gives "EU". Any other non-empty path shows as "This
                        // Server Only", and an empty path leaves the selection unchanged.
                        if (existingOverride.ProfilePathOverride.StartsWith("Group:"))
                        {
                            var groupName = existingOverride.ProfilePathOverride.Substring(6);
                            SelectedDayZProfileOption = groupName;
                        }
                        else
                        {
                            SelectedDayZProfileOption = "This Server Only";
                        }
                    }
                    
                    // Set profile target
                    ProfileTarget = existingOverride.ProfileTarget;
                    // ProfileTarget comes straight from the stored record, while the combo text is
                    // the label worked out before the Dispatcher call.
                    SelectedProfileTargetOption = profileTargetOption;
                    
                    _logger.LogDebug("Loaded existing server profile override for server {ServerId}: PlayerName={PlayerName}, DayZProfile={DayZProfile}, Target={Target}", 
                        Server.Id, SelectedPlayerNameOption, SelectedDayZProfileOption, SelectedProfileTargetOption);
                });
            }
            else
            {
                // If no server-specific override, check for group override
                if (Server.GroupId > 1) // Skip Default group (ID 1)
                {
                    // Reached only for non-default groups, and looked up with the same Steam
                    // account id as the server-specific check.
                    var groupOverride = await _serverProfileOverrideService.GetGroupOverrideAsync(steamAccount.Id, Server.GroupId);
                    if (groupOverride != null)
                    {
                        // Determine the profile target option name for group overrides
                        string profileTargetOption = "This Server";
                        var serverGroup = await _serverGroupService.GetGroupByIdAsync(Server.GroupId);
                        // A group override always labels its target with the group name, whatever
                        // its stored ProfileTarget is, and falls back to "This Server" if the
                        // group is missing.
                        profileTargetOption = serverGroup?.GroupName ?? "This Server";

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Only enable overrides if Steam is online
                            var steamStatus = _serviceProvider.GetRequiredService<SteamStatusService>();
                            if (steamStatus.Status == SteamStatus.Online)
                            {
                                EnableProfileOverride = true;
                            }
                            else
                            {
                                EnableProfileOverride = false;
                                return; // Don't load override values if Steam is offline
                            }
                            
                            // Set player name override
                            if (!string.IsNullOrEmpty(groupOverride.UsernameOverride))
                            {
                                // Only UsernameOverride is consulted in this branch; unlike the
                                // server branch, there is no PlayerName fallback.
                                SelectedPlayerNameOption = groupOverride.UsernameOverride;
                            }
                            
                            // Set DayZ profile override
                            if (!string.IsNullOrEmpty(groupOverride.ProfilePathOverride))
                            {
                                // Same "Group:" prefix decoding as the server-specific branch: the
                                // text after the prefix is the group name, and any other non-empty
                                // path means "This Server Only".
                                if (groupOverride.ProfilePathOverride.StartsWith("Group:"))
                                {
                                    var groupName = groupOverride.ProfilePathOverride.Substring(6);
                                    SelectedDayZProfileOption = groupName;
                                }
                                else
                                {
                                    SelectedDayZProfileOption = "This Server Only";
                                }
                            }
                            
                            // Set profile target
                            ProfileTarget = groupOverride.ProfileTarget;
                            SelectedProfileTargetOption = profileTargetOption;
                            
                            _logger.LogDebug("Loaded existing group profile override for server {ServerId}: PlayerName={PlayerName}, DayZProfile={DayZProfile}, Target={Target}", 
                                Server.Id, SelectedPlayerNameOption, SelectedDayZProfileOption, SelectedProfileTargetOption);
                        });
                    }
                    else
                    {
                        _logger.LogDebug("No existing profile override found for server {ServerId} or group {GroupId}", Server.Id, Server.GroupId);
                    }
                }
                else
                {
                    _logger.LogDebug("No existing profile override found for server {ServerId}", Server.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the form keeps whatever selections were already in place,
            // with no message to the user.
            _logger.LogError(ex, "Error loading existing profile overrides for server {ServerId}", Server.Id);
        }
    }

    /// <summary>
    /// Sanitizes the three text fields, then validates them in a fixed order, stopping at the first
    /// failure with a warning and focus on the related box. The password is read from the
    /// PasswordBox only after every check passes, because its Password property is not bindable;
    /// the show/hide handlers keep it current.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Sanitize inputs
        ServerAddress = _securityService.SanitizeInput(ServerAddress);
        ServerName = _securityService.SanitizeInput(ServerName);
        IpAddress = _securityService.SanitizeInput(IpAddress);

        // Validate inputs - use ServerAddress if provided, otherwise IpAddress
        if (!string.IsNullOrWhiteSpace(ServerAddress))
        {
            // A non-blank ServerAddress is validated and then replaces IpAddress, trimmed. When
            // ServerAddress is blank, the IpAddress loaded from the server is validated instead.
            var addressValidation = _validationService.ValidateDnsOrIp(ServerAddress);
            if (!addressValidation.IsValid)
            {
                DialogHelper.ShowWarning($"Server Address Error: {addressValidation.ErrorMessage}", "Validation Error", MessageBoxButton.OK);
                ServerAddressTextBox.Focus();
                return;
            }
            // Use ServerAddress as the IP
            IpAddress = ServerAddress.Trim();
        }

        // Runs in both cases, so whatever ends up in IpAddress passes ValidateDnsOrIp. Focus goes
        // to the address box, because that is the field the user edits.
        var ipValidation = _validationService.ValidateDnsOrIp(IpAddress);
        if (!ipValidation.IsValid)
        {
            DialogHelper.ShowWarning($"IP Address Error: {ipValidation.ErrorMessage}", "Validation Error", MessageBoxButton.OK);
            ServerAddressTextBox.Focus();
            return;
        }

        var gamePortValidation = _validationService.ValidateGamePort(GamePort);
        if (!gamePortValidation.IsValid)
        {
            DialogHelper.ShowWarning($"Game Port Error: {gamePortValidation.ErrorMessage}", "Validation Error", MessageBoxButton.OK);
            GamePortTextBox.Focus();
            return;
        }

        var queryPortValidation = _validationService.ValidateQueryPort(QueryPort);
        if (!queryPortValidation.IsValid)
        {
            DialogHelper.ShowWarning($"Query Port Error: {queryPortValidation.ErrorMessage}", "Validation Error", MessageBoxButton.OK);
            QueryPortTextBox.Focus();
            return;
        }

        var nameValidation = _validationService.ValidateServerName(ServerName);
        if (!nameValidation.IsValid)
        {
            DialogHelper.ShowWarning($"Server Name Error: {nameValidation.ErrorMessage}", "Validation Error", MessageBoxButton.OK);
            ServerNameTextBox.Focus();
            return;
        }

        // Optional reboot schedule validation (enabled only when BOTH fields are set)
        var baseText = (RebootBaseTimeLocal ?? string.Empty).Trim();
        var intervalText = (RebootIntervalMinutesText ?? string.Empty).Trim();
        // Schedule rules: both fields empty means no tracking and passes, and exactly one filled
        // is rejected. Otherwise the base time must parse as a TimeSpan and the interval as an int
        // above zero. "04:00" with "240" passes, while "04:00" with "0" or "abc" fails. The parsed
        // values are discarded; only the text properties are kept.
        if (!string.IsNullOrEmpty(baseText) || !string.IsNullOrEmpty(intervalText))
        {
            if (string.IsNullOrEmpty(baseText) || string.IsNullOrEmpty(intervalText))
            {
                DialogHelper.ShowWarning("Reboot Tracking: please set BOTH base time (HH:mm) and frequency (minutes), or leave both empty.", "Validation Error", MessageBoxButton.OK);
                return;
            }

            if (!TimeSpan.TryParse(baseText, out _))
            {
                DialogHelper.ShowWarning("Reboot Tracking: base time must be in HH:mm format (example: 04:00).", "Validation Error", MessageBoxButton.OK);
                return;
            }

            if (!int.TryParse(intervalText, out var mins) || mins <= 0)
            {
                DialogHelper.ShowWarning("Reboot Tracking: frequency must be a positive number of minutes (example: 240).", "Validation Error", MessageBoxButton.OK);
                return;
            }
        }

        // Update the server password from the password box
        ServerPassword = ServerPasswordBox.Password ?? string.Empty;

        // Reached only when every check above passed. Setting DialogResult on a modal window makes
        // ShowDialog return true to the caller, which reads the sanitized properties.
        DialogResult = true;
        Close();
    }

    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // The text is copied while the plain box is still collapsed and the masked box is visible,
        // so the TextChanged handler returns early. Visibility is then swapped and the caret
        // placed after the last character.
        ServerPasswordVisibleTextBox.Text = ServerPasswordBox.Password ?? string.Empty;
        ServerPasswordVisibleTextBox.Visibility = Visibility.Visible;
        ServerPasswordBox.Visibility = Visibility.Collapsed;
        ServerPasswordVisibleTextBox.Focus();
        ServerPasswordVisibleTextBox.CaretIndex = ServerPasswordVisibleTextBox.Text.Length;
    }

    private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        // The password is written back while the plain box is still visible, so PasswordChanged
        // echoes the same text into it before the swap hides it. The masked box is then the one
        // shown and focused.
        ServerPasswordBox.Password = ServerPasswordVisibleTextBox.Text ?? string.Empty;
        ServerPasswordBox.Visibility = Visibility.Visible;
        ServerPasswordVisibleTextBox.Visibility = Visibility.Collapsed;
        ServerPasswordBox.Focus();
    }

    private void ServerPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Keep visible textbox in sync while it is shown
        if (ServerPasswordVisibleTextBox.Visibility == Visibility.Visible)
        {
            // This runs only while the plain box is shown, which is when its own TextChanged
            // handler has just set the password. Writing back the same text keeps the two boxes
            // equal and moves the caret to the end.
            ServerPasswordVisibleTextBox.Text = ServerPasswordBox.Password ?? string.Empty;
            ServerPasswordVisibleTextBox.CaretIndex = ServerPasswordVisibleTextBox.Text.Length;
        }
    }

    private void ServerPasswordVisibleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Keep masked box in sync when revealed
        if (ServerPasswordBox.Visibility == Visibility.Visible)
            return;

        // Reached only while the masked box is hidden, so text typed in the plain box becomes the
        // password that Save_Click reads.
        ServerPasswordBox.Password = ServerPasswordVisibleTextBox.Text ?? string.Empty;
    }

    private void ServerAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // False tells the ShowDialog caller that the edit was abandoned; nothing is sanitized or
        // validated on this path.
        DialogResult = false;
        Close();
    }

    private void ProfileTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // "This Server" means an override for this server only (Specific); any other entry is a
        // group name and maps to All.
        if (SelectedProfileTargetOption == "This Server")
        {
            ProfileTarget = ProfileTarget.Specific;
        }
        else
        {
            ProfileTarget = ProfileTarget.All;
        }
    }

    private void ModFixBehaviorTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }



    private void PlayerNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing the "New..." sentinel opens the inline input with an empty name, and any other
        // choice hides it.
        if (SelectedPlayerNameOption == "New...")
        {
            NewPlayerNameInputPanel.Visibility = Visibility.Visible;
            NewPlayerNameTextBox.Focus();
            NewPlayerName = string.Empty;
        }
        else
        {
            NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void CreatePlayerNameButton_Click(object sender, RoutedEventArgs e)
    {
        await CreateNewPlayerNameAsync();
    }

    private async void NewPlayerNameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter goes through the same path as the Create button; Escape hides the panel and moves
        // the selection back to "Default".
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await CreateNewPlayerNameAsync();
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
            SelectedPlayerNameOption = "Default";
        }
    }

    private async Task CreateNewPlayerNameAsync()
    {
        // Validate input
        if (string.IsNullOrWhiteSpace(NewPlayerName))
        {
            DialogHelper.ShowWarning("Please enter a player name.", "Validation Error", MessageBoxButton.OK);
            NewPlayerNameTextBox.Focus();
            return;
        }

        // Length is checked after trimming, so "  Survivor  " counts as 8 characters, while a name
        // still 25 characters long after trimming is rejected.
        var trimmedName = NewPlayerName.Trim();
        
        // Validate player name length (DayZ usernames are typically up to 24 characters)
        if (trimmedName.Length > 24)
        {
            DialogHelper.ShowWarning("Player name must be 24 characters or less.", "Validation Error", MessageBoxButton.OK);
            NewPlayerNameTextBox.Focus();
            return;
        }

        try
        {
            // Create new player name using ServerProfileOverrideService
            var playerName = await _serverProfileOverrideService.CreatePlayerNameAsync(trimmedName);

            // A non-null result is a newly stored name. It is inserted at Count - 1, just before
            // the trailing "New..."; for example, ["Default","A","New..."] receives it at index 2.
            // On null no entry is added, so the list gains no duplicate.
            if (playerName != null)
            {
                // Add to list and select it
                PlayerNameOptions.Insert(PlayerNameOptions.Count - 1, playerName.Name);
                SelectedPlayerNameOption = playerName.Name;
                NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                
                _logger.LogInformation("Created new player name: {PlayerName}", playerName.Name);
            }
            else
            {
                // Player name already exists, just select it
                SelectedPlayerNameOption = trimmedName;
                NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                _logger.LogDebug("Player name already exists: {PlayerName}", trimmedName);
            }
        }
        catch (Exception ex)
        {
            // Errors are reported and focus returns to the input, leaving the panel open for
            // another try.
            _logger.LogError(ex, "Error creating new player name");
            DialogHelper.ShowError($"Failed to create player name: {ex.Message}", "Error", MessageBoxButton.OK);
            NewPlayerNameTextBox.Focus();
        }
    }

    private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the player name panel: the "New Group..." sentinel opens the inline group input
        // with an empty name.
        if (SelectedServerGroupOption == "New Group...")
        {
            NewGroupInputPanel.Visibility = Visibility.Visible;
            NewGroupNameTextBox.Focus();
            NewGroupName = string.Empty;
        }
        else
        {
            NewGroupInputPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void CreateGroupButton_Click(object sender, RoutedEventArgs e)
    {
        await CreateNewGroupAsync();
    }

    private async void NewGroupNameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter creates the group; Escape closes the panel and returns the selection to
            // "Default".
            await CreateNewGroupAsync();
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            NewGroupInputPanel.Visibility = Visibility.Collapsed;
            SelectedServerGroupOption = "Default";
        }
    }

    private async Task CreateNewGroupAsync()
    {
        // Validate input
        if (string.IsNullOrWhiteSpace(NewGroupName))
        {
            DialogHelper.ShowWarning("Please enter a group name.", "Validation Error", MessageBoxButton.OK);
            NewGroupNameTextBox.Focus();
            return;
        }

        var trimmedName = NewGroupName.Trim();
        
        // Validate group name length
        if (trimmedName.Length > 64)
        {
            DialogHelper.ShowWarning("Group name must be 64 characters or less.", "Validation Error", MessageBoxButton.OK);
            NewGroupNameTextBox.Focus();
            return;
        }

        try
        {
            // Create new group using ServerGroupService
            var serverGroup = await _serverGroupService.CreateServerGroupAsync(trimmedName);

            // Add to list and select it
            ServerGroupOptions.Insert(ServerGroupOptions.Count - 1, serverGroup.GroupName);
            // The new name was inserted just above, before the "New Group..." entry, so it is
            // already in the list when it is selected here.
            SelectedServerGroupOption = serverGroup.GroupName;
            
            // Also add to DayZ Profile options so it can be used as a DayZ Profile override
            DayZProfileOptions.Add(serverGroup.GroupName);
            
            // Also add to Profile Target options so it can be used as a target
            ProfileTargetOptions.Add(serverGroup.GroupName);
            // Any exception from CreateServerGroupAsync skips all of these list updates, so the
            // three lists change only when creation succeeds.
            NewGroupInputPanel.Visibility = Visibility.Collapsed;
            
            _logger.LogInformation("Created new server group: {GroupName}", serverGroup.GroupName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating new server group");
            DialogHelper.ShowError($"Failed to create server group: {ex.Message}", "Error", MessageBoxButton.OK);
            NewGroupNameTextBox.Focus();
        }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Compares with object.Equals, so an equal value, including null against null, neither
        // writes nor notifies and returns false. CallerMemberName fills in the calling property's
        // name.
        if (Equals(field, value)) return false;
        
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    #endregion
    #region Title Bar Event Handlers

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is valid only while the left mouse button is held down, so other buttons are
        // ignored.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and normal, so the same button both maximizes and restores the
        // window.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The title-bar close reports the same false result as Cancel, so the caller cannot tell
        // the two apart.
        DialogResult = false;
        Close();
    }

    #endregion
}
