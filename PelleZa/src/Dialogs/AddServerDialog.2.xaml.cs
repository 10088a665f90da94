/*
 * Collects a server address with an optional name, ports and per-server override choices, resolves
 * the address through server discovery, and closes with DialogResult true once a concrete server
 * endpoint has been picked. The window is its own binding source: the constructor sets DataContext
 * to itself and seeds each dropdown with fixed entries. A background task then rebuilds those
 * lists from the player names and server groups the services return, marshalling the edits back
 * through the dispatcher. Add_Click validates input, calls discovery and branches on the result,
 * leaving the outcome in DiscoveredServer, IpAddress, the ports and ServerName. Inline panels let
 * the user create player names and groups without leaving the dialog.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using PelleZa.DataContracts;
using PelleZa.Data.Entities;
using PelleZa.Mixers;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

/// <summary>
/// Interaction logic for AddServerDialog.xaml
/// </summary>
public partial class AddServerDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Required collaborators: each is null-checked in the constructor, so the methods below use
    /// them without further checks.
    /// </summary>
    private readonly ValidationService _validationService;
    private readonly SecurityService _securityService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AddServerDialog> _logger;
    private readonly ServerProfileOverrideService _serverProfileOverrideService;
    private readonly ServerGroupService _serverGroupService;
    private readonly ServerDiscoveryService _serverDiscoveryService;
    private readonly PelleZa.Mixers.IDataMixer _dataMixer;
    /// <summary>
    /// Optional. It is null when no localization service is registered, so every use has an English
    /// literal fallback.
    /// </summary>
    private readonly ILocalizationService? _localizationService;
    /// <summary>
    /// Set while Add_Click awaits discovery and cleared in its finally block. A second Add click or
    /// Enter press during that time returns at once instead of starting a parallel discovery.
    /// </summary>
    private bool _isDiscovering;

    /// <summary>
    /// These are plain auto-properties without change notification. Binding can write them from the
    /// UI, but values assigned in code, for example after discovery, are not pushed back to the
    /// controls.
    /// </summary>
    public string ServerAddress { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// These defaults are sent to discovery only when the ports panel is shown and the value is
    /// positive. After a successful add they hold the discovered server's ports instead.
    /// </summary>
    public int GamePort { get; set; } = 2302;
    public int QueryPort { get; set; } = 2303;
    public bool AllowNameOverride { get; set; } = true;
    /// <summary>
    /// Mirrored from the ports checkbox handlers. When false, Add_Click passes null for both ports
    /// whatever GamePort and QueryPort hold.
    /// </summary>
    public bool ShowPorts { get; set; } = false;
    /// <summary>
    /// Assigned by Add_Click only when a server is accepted. It stays null when the dialog is
    /// cancelled or discovery fails.
    /// </summary>
    public DiscoveredServerInfo? DiscoveredServer { get; set; }
    
    // Server Group properties
    private ObservableCollection<string> _serverGroupOptions = new ObservableCollection<string>();
    /// <summary>
    /// Option strings double as sentinels. The selection handlers compare against "New Group..."
    /// and "New..." by exact text, so renaming an entry in the lists must be matched in those
    /// comparisons.
    /// </summary>
    private string _selectedServerGroupOption = "Default";
    private string _newGroupName = string.Empty;
    private string _newPlayerName = string.Empty;
    
    /// <summary>
    /// Replacing a whole collection through its setter raises PropertyChanged. The loaders instead
    /// Clear and Add on the same instance and rely on the collection's own change notifications.
    /// </summary>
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
    private bool _enableProfileOverride = false;

    public bool EnableProfileOverride
    {
        get => _enableProfileOverride;
        set => SetProperty(ref _enableProfileOverride, value);
    }

    /// <summary>
    /// Derived from SelectedProfileTargetOption in ProfileTargetComboBox_SelectionChanged: Specific
    /// for "This Server", All for anything else.
    /// </summary>
    public ProfileTarget ProfileTarget { get; set; }

    private bool _enableModFixBehaviorOverride = false;
    private ObservableCollection<string> _fixModsBehaviorOptions = new ObservableCollection<string>();
    /// <summary>
    /// Matches the first entry the constructor puts into FixModsBehaviorOptions, so the combo
    /// starts on an item that exists in its list.
    /// </summary>
    private string _selectedFixModsBehaviorOption = "Use Default";
    private bool _autoLaunchAfterFix = false;
    private ObservableCollection<string> _modFixBehaviorTargetOptions = new ObservableCollection<string>();
    private string _selectedModFixBehaviorTargetOption = "This Server";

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
    
    // Player Name properties
    private ObservableCollection<string> _playerNameOptions = new ObservableCollection<string>();
    private string _selectedPlayerNameOption = "Default";
    
    // DayZ Profile properties
    private ObservableCollection<string> _dayZProfileOptions = new ObservableCollection<string>();
    private string _selectedDayZProfileOption = "Default";
    private ObservableCollection<string> _profileTargetOptions = new ObservableCollection<string>();
    private string _selectedProfileTargetOption = "All Profiles";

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
    
    public string? UsernameOverride { get; set; }
    public string? ProfilePathOverride { get; set; }
    public int? PlayerNameId { get; set; }

    /// <summary>
    /// Order matters here. InitializeComponent must run before DataContext is set and before any
    /// named control is touched. The fixed mod-fix options are filled before LoadProfileOptions
    /// starts the background load, which later rebuilds ModFixBehaviorTargetOptions with group
    /// names appended.
    /// </summary>
    public AddServerDialog(ValidationService validationService, SecurityService securityService, IServiceProvider serviceProvider, ILogger<AddServerDialog> logger, ServerProfileOverrideService serverProfileOverrideService, ServerGroupService serverGroupService, ServerDiscoveryService serverDiscoveryService, IDataMixer dataMixer)
    {
        _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serverProfileOverrideService = serverProfileOverrideService ?? throw new ArgumentNullException(nameof(serverProfileOverrideService));
        _serverGroupService = serverGroupService ?? throw new ArgumentNullException(nameof(serverGroupService));
        // GetService rather than GetRequiredService, so a missing registration yields null instead
        // of an exception.
        _localizationService = serviceProvider?.GetService<ILocalizationService>();
        _serverDiscoveryService = serverDiscoveryService ?? throw new ArgumentNullException(nameof(serverDiscoveryService));
        _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
        
        InitializeComponent();
        DataContext = this;
        
        FixModsBehaviorOptions.Clear();
        FixModsBehaviorOptions.Add("Use Default");
        FixModsBehaviorOptions.Add("Manual");
        FixModsBehaviorOptions.Add("Auto Update");
        FixModsBehaviorOptions.Add("Auto Skip");

        ModFixBehaviorTargetOptions.Clear();
        ModFixBehaviorTargetOptions.Add("This Server");

        LoadProfileOptions();
    }

    /// <summary>
    /// Seeds each dropdown synchronously so the window shows usable entries at once, then starts
    /// LoadProfileOptionsAsync without awaiting it. The catch here covers only the seeding and the
    /// Task.Run call; failures inside the background load are handled by that method itself.
    /// </summary>
    private void LoadProfileOptions()
    {
        try
        {
            _logger.LogDebug("Loading profile options for AddServerDialog");
            
            // Clear all collections first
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

            // Load data asynchronously
            _ = Task.Run(async () => await LoadProfileOptionsAsync());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing profile options");
            DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToInitializeProfileOptions"), ex.Message) : $"Failed to initialize profile options: {ex.Message}", "Title_LoadingError");
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread via Task.Run. Both service calls start before either is
    /// awaited, so they overlap, and the awaits after WhenAll only read finished results. Every
    /// collection edit goes through Dispatcher.Invoke because ObservableCollections bound to WPF
    /// controls must change on the UI thread. Invoke blocks this thread until that work finishes,
    /// so the debug log runs after the lists are populated.
    /// </summary>
    private async Task LoadProfileOptionsAsync()
    {
        try
        {
            _logger.LogDebug("Loading profile options asynchronously");

            // Load data in parallel
            var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
            var serverGroupsTask = _serverGroupService.GetAllServerGroupsAsync();

            // If either call throws, WhenAll rethrows and control jumps to the catch, leaving the
            // seeded entries from LoadProfileOptions in place.
            await Task.WhenAll(playerNamesTask, serverGroupsTask);

            var playerNames = await playerNamesTask;
            var serverGroups = await serverGroupsTask;

            // Update UI on main thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Populate ServerGroupOptions with existing server groups
                ServerGroupOptions.Clear();
                
                // Add existing server groups
                foreach (var group in serverGroups)
                {
                    // The rebuilt list holds each returned group name in service order, then the
                    // "New Group..." sentinel last. With groups A and B it becomes A, B, New
                    // Group.... CreateNewGroupAsync depends on the sentinel being the final item.
                    ServerGroupOptions.Add(group.GroupName);
                }
                
                // Add "New Group" option at the end
                ServerGroupOptions.Add("New Group...");

                // Populate PlayerNameOptions with existing player names
                PlayerNameOptions.Clear();
                
                // Add "Default" option first
                PlayerNameOptions.Add("Default");
                
                // Add existing player names
                foreach (var playerName in playerNames)
                {
                    // The player list becomes Default, then the stored names, then "New...". Names
                    // Ann and Bo give Default, Ann, Bo, New.... CreateNewPlayerNameAsync inserts
                    // before the last item to keep "New..." at the end.
                    PlayerNameOptions.Add(playerName.Name);
                }
                
                // Add "Create New" option at the end
                PlayerNameOptions.Add("New...");

                // Populate DayZProfileOptions with "Default", "This Server Only", and existing server groups
                DayZProfileOptions.Clear();
                
                // Add "Default" option first
                DayZProfileOptions.Add("Default");
                
                // Add "This Server Only" option
                DayZProfileOptions.Add("This Server Only");
                
                // Add existing server groups as DayZ profile options
                foreach (var group in serverGroups)
                {
                    // The DayZ profile choices are the two fixed entries followed by the group
                    // names, so groups start at index 2.
                    DayZProfileOptions.Add(group.GroupName);
                }

                // Populate ProfileTargetOptions with existing server groups
                ProfileTargetOptions.Clear();
                
                // Add the default option first
                ProfileTargetOptions.Add("This Server");
                
                // Add existing server groups as profile target options
                foreach (var group in serverGroups)
                {
                    // Both target lists share one shape: "This Server" first, then one entry per
                    // group. CreateNewGroupAsync appends to each when a group is created.
                    ProfileTargetOptions.Add(group.GroupName);
                }

                ModFixBehaviorTargetOptions.Clear();
                ModFixBehaviorTargetOptions.Add("This Server");
                foreach (var group in serverGroups)
                {
                    ModFixBehaviorTargetOptions.Add(group.GroupName);
                }
            });

            _logger.LogDebug("Successfully loaded {PlayerNameCount} player names and {GroupCount} server groups", 
                playerNames.Count, serverGroups.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading profile options");
            
            // Show error on main thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogHelper.ShowError($"Failed to load profile options: {ex.Message}", "Loading Error");
            });
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. Exceptions after the first await would
    /// not reach any caller, which is why discovery runs inside try/catch. Validation runs in a
    /// fixed order (address, ports, name), stops at the first failure and focuses the offending
    /// box.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_isDiscovering)
            return;

        // Sanitizing happens before the emptiness check, so input that sanitizes to blank is
        // rejected as missing. The null-forgiving operator assumes SanitizeInput returns non-null
        // for these inputs.
        ServerAddress = _securityService.SanitizeInput(ServerAddress)!;
        ServerName = _securityService.SanitizeInput(ServerName)!;

        // Validate server address (DNS name or IP address)
        if (string.IsNullOrWhiteSpace(ServerAddress))
        {
            DialogHelper.ShowWarning("Message_PleaseEnterServerAddress", "Title_ValidationError");
            ServerAddressTextBox.Focus();
            return;
        }

        // Accepts either a host name or an IP literal. On failure the result's ErrorMessage is
        // shown as part of the warning.
        var addressValidation = _validationService.ValidateDnsOrIp(ServerAddress);
        if (!addressValidation.IsValid)
        {
            DialogHelper.ShowWarning($"Server Address Error: {addressValidation.ErrorMessage}", "Validation Error");
            ServerAddressTextBox.Focus();
            return;
        }

        // Store validated server address for discovery
        var validatedAddress = ServerAddress.Trim();

        // Validate ports if ports are shown
        int? gamePortNullable = null;
        int? queryPortNullable = null;

        // Ports are checked and sent only when the ports panel is shown. A value of zero or below
        // counts as not given and leaves its nullable at null, letting discovery choose. For
        // example, ShowPorts true with GamePort 0 and QueryPort 2303 sends (null, 2303).
        if (ShowPorts)
        {
            // Validate game port
            if (GamePort > 0)
            {
                var gamePortValidation = _validationService.ValidateGamePort(GamePort);
                if (!gamePortValidation.IsValid)
                {
                    DialogHelper.ShowWarning(_localizationService != null ? string.Format(_localizationService.GetString("Message_GamePortError"), gamePortValidation.ErrorMessage) : $"Game Port Error: {gamePortValidation.ErrorMessage}", "Title_ValidationError");
                    GamePortTextBox.Focus();
                    return;
                }
                gamePortNullable = GamePort;
            }

            // Validate query port
            if (QueryPort > 0)
            {
                var queryPortValidation = _validationService.ValidateQueryPort(QueryPort);
                if (!queryPortValidation.IsValid)
                {
                    DialogHelper.ShowWarning(_localizationService != null ? string.Format(_localizationService.GetString("Message_QueryPortError"), queryPortValidation.ErrorMessage) : $"Query Port Error: {queryPortValidation.ErrorMessage}", "Title_ValidationError");
                    QueryPortTextBox.Focus();
                    return;
                }
                queryPortNullable = QueryPort;
            }
        }

        // Validate name if provided
        if (!string.IsNullOrWhiteSpace(ServerName))
        {
            // The name is optional. A blank name skips validation and may later be filled from the
            // discovered server.
            var nameValidation = _validationService.ValidateServerName(ServerName);
            if (!nameValidation.IsValid)
            {
                DialogHelper.ShowWarning($"Server Name Error: {nameValidation.ErrorMessage}", "Validation Error");
                ServerNameTextBox.Focus();
                return;
            }
        }

        // Perform server discovery
        var button = sender as Button;
        // Button text and enabled state are captured so the finally block can restore them. When
        // Enter in the address box triggers this handler, sender is the TextBox and the cast
        // yields null. The button is then left untouched, while _isDiscovering still blocks
        // re-entry.
        var originalContent = button?.Content?.ToString();
        var originalEnabled = button?.IsEnabled ?? true;
        // Set before the try so the finally block clears it on every path, including the early
        // returns inside the try.
        _isDiscovering = true;
        
        try
        {
            if (button != null)
            {
                button.IsEnabled = false;
                button.Content = "Discovering...";
            }

            var discoveryResult = await _serverDiscoveryService.DiscoverServersAsync(validatedAddress, gamePortNullable, queryPortNullable);

            // A failed result shows the service's message if there is one, else the localized
            // text, else the English literal.
            if (!discoveryResult.Success)
            {
                DialogHelper.ShowError(discoveryResult.ErrorMessage ?? _localizationService?.GetString("Message_FailedToDiscoverServers") ?? "Failed to discover servers", "Title_DiscoveryError");
                return;
            }

            // Handle discovery results
            if (discoveryResult.AutoAddServer != null)
            {
                // Direct IP connection - auto-add without selection, no modal dialog
                DiscoveredServer = discoveryResult.AutoAddServer;
                
                // Use discovered server's network parameters
                IpAddress = DiscoveredServer.IpAddress;
                // Branch order decides precedence: AutoAddServer wins over any Servers list, then
                // comes the manual-add offer, then the count checks. The public endpoint
                // properties are overwritten with the discovered values, so the address the user
                // typed is not what the result exposes.
                GamePort = DiscoveredServer.GamePort;
                QueryPort = DiscoveredServer.QueryPort;
                
                // Default name provided by user or discovered server's name if not manually provided
                if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                {
                    // The discovered name is used only when the user left the name blank and
                    // AllowNameOverride is true; a typed name always wins.
                    ServerName = DiscoveredServer.ServerName;
                }
                
                // In WPF, setting DialogResult requires the window to have been opened with
                // ShowDialog, and it also closes the window. The finally block still runs
                // afterwards and restores the button.
                DialogResult = true;
                Close();
            }
            else if (discoveryResult.AllowManualAdd && discoveryResult.ManualAddInfo != null)
            {
                // DNS server not found - ask user to confirm manual addition
                var message = discoveryResult.WarningMessage ?? "Server not found in Steam API. Add anyway?";
                // A No answer leaves the dialog open with nothing changed, so the user can edit
                // the address and try again. On Yes this branch copies the endpoint but leaves
                // ServerName as entered.
                var result = StyledMessageDialog.Show(message, "Offline Server", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    DiscoveredServer = discoveryResult.ManualAddInfo;
                    IpAddress = DiscoveredServer.IpAddress;
                    GamePort = DiscoveredServer.GamePort;
                    QueryPort = DiscoveredServer.QueryPort;
                    
                    DialogResult = true;
                    Close();
                }
            }
            else if (discoveryResult.Servers.Count > 1)
            {
                // Multiple DNS servers - show selection modal
                var selectionDialog = new ServerSelectionDialog(_serviceProvider.GetRequiredService<ILogger<ServerSelectionDialog>>(), _dataMixer, _serviceProvider, _serviceProvider.GetService<IModAvailabilityService>());
                // The selection dialog's dependencies come from the service provider.
                // IModAvailabilityService is fetched with GetService and may be null.
                selectionDialog.LoadServers(discoveryResult.Servers);
                
                var dialogResult = selectionDialog.ShowDialog();
                // Cancelling the selection dialog, or closing it without a pick, leaves this
                // dialog open and unchanged.
                if (dialogResult == true && selectionDialog.SelectedServerInfo != null)
                {
                    DiscoveredServer = selectionDialog.SelectedServerInfo;
                    IpAddress = DiscoveredServer.IpAddress;
                    GamePort = DiscoveredServer.GamePort;
                    QueryPort = DiscoveredServer.QueryPort;
                    
                    // Default name provided by user or discovered server's name if not manually provided
                    if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                    {
                        ServerName = DiscoveredServer.ServerName;
                    }
                    
                    DialogResult = true;
                    Close();
                }
            }
            else if (discoveryResult.Servers.Count == 0)
            {
                // Reached only when discovery succeeded but returned no auto-add server, no
                // manual-add offer and an empty list.
                DialogHelper.ShowError("No DayZ servers found at this address", "No Servers Found");
                return;
            }
            else
            {
                // Single server found (odd case - shouldn't happen with new logic, but handle as fallback)
                DiscoveredServer = discoveryResult.Servers[0];
                
                // Use discovered server's network parameters
                IpAddress = DiscoveredServer.IpAddress;
                // Exactly one listed server with no AutoAddServer lands here. It is accepted
                // without a selection dialog, the same way as the auto-add branch.
                GamePort = DiscoveredServer.GamePort;
                QueryPort = DiscoveredServer.QueryPort;
                
                // Default name provided by user or discovered server's name if not manually provided
                if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                {
                    ServerName = DiscoveredServer.ServerName;
                }
                
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during server discovery");
            // Exceptions from discovery or from opening the selection dialog land here, and the
            // dialog stays open for another attempt.
            DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToDiscoverServersError"), ex.Message) : $"Failed to discover servers: {ex.Message}", "Title_DiscoveryError");
        }
        finally
        {
            // Runs on every exit path, including after Close().
            _isDiscovering = false;
            if (button != null)
            {
                button.IsEnabled = originalEnabled;
                // Falls back to "Add Server" when the original content was null.
                button.Content = originalContent ?? "Add Server";
            }
        }
    }

    /// <summary>
    /// Enter reuses the full Add_Click path. The KeyEventArgs is passed as the RoutedEventArgs it
    /// derives from.
    /// </summary>
    private void ServerAddressTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Add_Click(sender, e);
        }
    }

    /// <summary>
    /// ShowPorts has no change notification, so these handlers copy the checkbox state into it.
    /// </summary>
    private void ShowPortsCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        ShowPorts = true;
    }

    private void ShowPortsCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        ShowPorts = false;
    }

    private void ServerAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }


    /// <summary>
    /// Same outcome as the title-bar close button: DialogResult false, and DiscoveredServer keeps
    /// whatever it held.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Compares by exact text, so every group name maps to All and only "This Server" maps to
    /// Specific.
    /// </summary>
    private void ProfileTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set ProfileTarget based on selection
        if (SelectedProfileTargetOption == "This Server")
        {
            ProfileTarget = ProfileTarget.Specific;
        }
        else
        {
            ProfileTarget = ProfileTarget.All;
        }
    }

    /// <summary>
    /// Opening the input panel clears NewPlayerName so an earlier draft is not reused. Any other
    /// choice hides the panel without touching the text.
    /// </summary>
    private void PlayerNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Show/hide the new name input panel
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

    /// <summary>
    /// Enter submits the draft. Escape hides the panel and sets the selection back to "Default".
    /// </summary>
    private async void NewPlayerNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await CreateNewPlayerNameAsync();
        }
        else if (e.Key == Key.Escape)
        {
            // Hide the input panel and reset selection to "Default"
            NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
            SelectedPlayerNameOption = "Default";
        }
    }

    /// <summary>
    /// Validates, then asks the service to create the name. A non-null result is a new entry and is
    /// inserted at Count - 1, just ahead of "New...", so Default, Ann, New... becomes Default, Ann,
    /// Zed, New.... A null result is treated as an already stored name: the trimmed text is
    /// selected and nothing is added.
    /// </summary>
    private async Task CreateNewPlayerNameAsync()
    {
        if (string.IsNullOrWhiteSpace(NewPlayerName))
        {
            DialogHelper.ShowWarning("Message_PleaseEnterPlayerName", "Title_ValidationError");
            NewPlayerNameTextBox.Focus();
            return;
        }

        var trimmedName = NewPlayerName.Trim();
        
        // Length is checked after trimming, so "  Bob  " counts as "Bob" with length 3. At most 24
        // characters are accepted.
        if (trimmedName.Length > 24)
        {
            DialogHelper.ShowWarning("Message_PlayerNameMaxLength", "Title_ValidationError");
            NewPlayerNameTextBox.Focus();
            return;
        }

        try
        {
            var playerName = await _serverProfileOverrideService.CreatePlayerNameAsync(trimmedName);
            
            if (playerName != null)
            {
                // Add to options and select it
                PlayerNameOptions.Insert(PlayerNameOptions.Count - 1, playerName.Name);
                SelectedPlayerNameOption = playerName.Name;
                
                // Hide the input panel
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
            _logger.LogError(ex, "Error creating new player name");
            DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToCreatePlayerName"), ex.Message) : $"Failed to create player name: {ex.Message}", "Common_Message_Error_Title");
            NewPlayerNameTextBox.Focus();
        }
    }

    private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Show/hide the new group input panel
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

    private async void NewGroupNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await CreateNewGroupAsync();
        }
        else if (e.Key == Key.Escape)
        {
            // Hide the input panel and reset selection to "Default"
            NewGroupInputPanel.Visibility = Visibility.Collapsed;
            SelectedServerGroupOption = "Default";
        }
    }

    /// <summary>
    /// Follows the same pattern as CreateNewPlayerNameAsync. The new group goes before "New
    /// Group..." in ServerGroupOptions and is appended to the end of the three other group-based
    /// lists, so every dropdown offers it at once.
    /// </summary>
    private async Task CreateNewGroupAsync()
    {
        if (string.IsNullOrWhiteSpace(NewGroupName))
        {
            DialogHelper.ShowWarning("Message_PleaseEnterGroupName", "Title_ValidationError");
            NewGroupNameTextBox.Focus();
            return;
        }

        var trimmedName = NewGroupName.Trim();
        
        // Checked after trimming, so surrounding spaces do not count toward the 64-character
        // limit.
        if (trimmedName.Length > 64)
        {
            DialogHelper.ShowWarning("Message_GroupNameMaxLength", "Title_ValidationError");
            NewGroupNameTextBox.Focus();
            return;
        }

        try
        {
            var serverGroup = await _serverGroupService.CreateServerGroupAsync(trimmedName);
            
            // Add to options and select it
            ServerGroupOptions.Insert(ServerGroupOptions.Count - 1, serverGroup.GroupName);
            SelectedServerGroupOption = serverGroup.GroupName;
            
            // Also add to DayZ profile options and profile target options
            DayZProfileOptions.Add(serverGroup.GroupName);
            ProfileTargetOptions.Add(serverGroup.GroupName);
            ModFixBehaviorTargetOptions.Add(serverGroup.GroupName);
            
            // Hide the input panel
            NewGroupInputPanel.Visibility = Visibility.Collapsed;
            
            _logger.LogInformation("Created new server group: {GroupName}", serverGroup.GroupName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating new server group");
            DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToCreateServerGroup"), ex.Message) : $"Failed to create server group: {ex.Message}", "Common_Message_Error_Title");
            NewGroupNameTextBox.Focus();
        }
    }

    /// <summary>
    /// Raised by SetProperty, so only the properties backed by fields through it notify the UI.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with object.Equals, so strings and boxed value types compare by value. An unchanged
    /// value returns false and raises no event. CallerMemberName supplies the calling property's
    /// name, so each setter passes just the field and the value.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;
        
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #region Drag & Control Buttons

    /// <summary>
    /// Lets the custom title bar move the window. DragMove is called only while the left button is
    /// down, since WPF requires the primary button pressed for it.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // From Normal or Minimized this maximizes; from Maximized it restores Normal.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Same result as Cancel_Click.
        DialogResult = false;
        Close();
    }

    #endregion
}
