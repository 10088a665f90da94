/*
 * Collects a server address from the user, checks it, runs server discovery and hands the chosen
 * server's address, ports and name back to the caller as public properties. The text box is bound
 * to ServerAddress through DataContext = this. Add_Click is the single path through the dialog:
 * sanitize, split an optional port, validate host and port, discover, then pick a result from an
 * auto-add hit, a confirmed offline entry, a selection among several servers or the only one
 * found. On success it sets DialogResult to true and closes; any other outcome leaves the dialog
 * open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.DataContracts;
using PelleZa.Data.Entities;
using PelleZa.Mixers;

namespace PelleZa.Dialogs;

public partial class AddServerDialog : Window
{
    private readonly ValidationService _validationService;
    private readonly SecurityService _securityService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AddServerDialog> _logger;
    private readonly ServerDiscoveryService _serverDiscoveryService;
    private readonly IDataMixer _dataMixer;
    /// <summary>
    /// Resolved with GetService rather than injected, so it may be null; Localize and the other
    /// message paths fall back to English text in that case.
    /// </summary>
    private readonly ILocalizationService? _localizationService;

    public string ServerAddress { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public bool UseDiscoverName { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Default ports that callers see unless a discovery result overwrites GamePort and QueryPort.
    /// </summary>
    public int GamePort { get; set; } = 2302;
    public int QueryPort { get; set; } = 2303;
    /// <summary>
    /// When false, ServerName is never filled from a discovered server's name.
    /// </summary>
    public bool AllowNameOverride { get; set; } = true;

    /// <summary>
    /// The selected DiscoveredServer after discovery.
    /// </summary>
    public DiscoveredServerInfo? DiscoveredServer { get; set; }

    public string? SelectedServerGroupOption { get; set; }
    
    public bool EnableProfileOverride { get; set; }
    
    public string? SelectedPlayerNameOption { get; set; }
    
    public string? SelectedDayZProfileOption { get; set; }
    
    public ProfileTarget ProfileTarget { get; set; }
    
    // Mod Fix Behavior Options
    public bool EnableModFixBehaviorOverride { get; set; }
    
    public string? SelectedFixModsBehaviorOption { get; set; }
    
    public bool AutoLaunchAfterFix { get; set; }
    
    public string? SelectedModFixBehaviorTargetOption { get; set; }

    public AddServerDialog(
        ValidationService validationService,
        SecurityService securityService,
        IServiceProvider serviceProvider,
        ILogger<AddServerDialog> logger,
        ServerProfileOverrideService serverProfileOverrideService,
        ServerGroupService serverGroupService,
        ServerDiscoveryService serverDiscoveryService,
        IDataMixer dataMixer)
    {
        _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serverDiscoveryService = serverDiscoveryService ?? throw new ArgumentNullException(nameof(serverDiscoveryService));
        _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
        _localizationService = serviceProvider.GetService<ILocalizationService>();

        InitializeComponent();

        // Points the XAML binding at this instance, so the TextBox edits ServerAddress directly;
        // with UpdateSourceTrigger=PropertyChanged the property is current on every keystroke,
        // which the Enter shortcut relies on.
        DataContext = this;
        // Focus is set on Loaded because a control cannot take keyboard focus before its window is
        // loaded.
        Loaded += (_, _) => ServerAddressTextBox.Focus();
    }

    /// <summary>
    /// Localizes a string, falling back to the provided English text when the service or key is unavailable.
    /// </summary>
    private string Localize(string key, string fallback)
    {
        string? result = _localizationService?.GetString(key);
        // Both a missing service and a null or empty lookup result return the fallback.
        return string.IsNullOrEmpty(result) ? fallback : result!;
    }

    private void ServerAddressTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && AddServerButton.IsEnabled)
        {
            // Passes AddServerButton as sender so Add_Click finds the button and shows and
            // restores its loading state, the same as for a real click.
            Add_Click(AddServerButton, new RoutedEventArgs());
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Runs as async void, so every failure after validation must be caught here; the catch below
    /// handles discovery and child-dialog exceptions, while the early validation returns happen
    /// before any await.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // Sanitize the entered address
        ServerAddress = _securityService.SanitizeInput(ServerAddress);

        // Basic validation
        if (string.IsNullOrWhiteSpace(ServerAddress))
        {
            DialogHelper.ShowWarning("Message_PleaseEnterServerAddress", "Title_ValidationError");
            ServerAddressTextBox.Focus();
            return;
        }

        // Trimming after sanitizing means leading or trailing spaces never make the colon check
        // below reject an otherwise valid address.
        string input = ServerAddress.Trim();

        // Optional "IP:PORT" form — split an explicit port off the address.
        // A single colon means "host:port"; multiple colons is IPv6 (not supported here).
        string host = input;
        int? hintedPort = null;
        int colonCount = input.IndexOf(':');
        if (colonCount >= 0)
        {
            // A leading colon leaves no host, as in ":2302", and a second colon, as in "fe80::1"
            // where the first colon is at 4 and the last at 5, is rejected rather than split.
            if (colonCount == 0 || colonCount != input.LastIndexOf(':'))
            {
                DialogHelper.ShowWarning(
                    Localize("Message_InvalidIpPort", "That doesn't look like a valid address. Use an IP or DNS name, optionally with a port as IP:PORT (for example 203.0.113.5:2302)."),
                    Localize("Title_ValidationError", "Validation Error"));
                ServerAddressTextBox.Focus();
                return;
            }

            string hostPart = input.Substring(0, colonCount).Trim();
            string portPart = input.Substring(colonCount + 1).Trim();
            if (!int.TryParse(portPart, out int parsedPort))
            {
                DialogHelper.ShowWarning(
                    Localize("Message_InvalidPortNumber", "The port after the colon isn't a valid number. Use IP:PORT, for example 203.0.113.5:2302."),
                    Localize("Title_ValidationError", "Validation Error"));
                ServerAddressTextBox.Focus();
                return;
            }

            // Range rules for the port live in ValidationService; int.TryParse only guarantees it
            // is an integer.
            var portValidation = _validationService.ValidatePort(parsedPort, "port");
            if (!portValidation.IsValid)
            {
                DialogHelper.ShowWarning(
                    portValidation.ErrorMessage ?? Localize("Message_InvalidPortNumber", "Invalid port."),
                    Localize("Title_ValidationError", "Validation Error"));
                ServerAddressTextBox.Focus();
                return;
            }

            host = hostPart;
            hintedPort = parsedPort;
        }

        // Validate the host (IP or DNS name)
        var ipValidation = _validationService.ValidateDnsOrIp(host);
        if (!ipValidation.IsValid)
        {
            DialogHelper.ShowWarning(
                        _localizationService != null
                            ? string.Format(_localizationService.GetString("Message_ServerAddressError"), ipValidation.ErrorMessage)
                            : $"Server Address Error: {ipValidation.ErrorMessage}",
                        "Title_ValidationError");
            ServerAddressTextBox.Focus();
            return;
        }

        string dnsOrIp = host;
        bool portProvided = hintedPort.HasValue;
        // Stays null when no port was typed, letting the discovery service decide which ports to
        // look at.
        int? gamePort = hintedPort;

        // Show loading state on the Add button
        Button? addButton = sender as Button;
        object? originalContent = addButton?.Content;
        // Captured before the try so the finally block can restore the button on every exit,
        // whether success, error return or exception.
        bool wasEnabled = addButton?.IsEnabled ?? true;
        
        try
        {
            // Update button to show loading state
            if (addButton != null)
            {
                addButton.IsEnabled = false;
                addButton.Content = Localize("Dialog_AddServer_Discovering", "Discovering...");
            }
            
            // Discover servers first to get the actual server name and port information
            var discoveryResult = await _serverDiscoveryService.DiscoverServersAsync(dnsOrIp, gamePort);
            
            // On failure the dialog stays open so the user can correct the address.
            if (!discoveryResult.Success)
            {
                DialogHelper.ShowError(
                    discoveryResult.ErrorMessage ?? Localize("Message_FailedToDiscoverServers", "Failed to discover servers"),
                    "Title_DiscoveryError");
                return;
            }
            
            // If an explicit port was given but no server answered at it, just say so —
            // don't fall through to "server not found" prompts or the selection dialog.
            if (portProvided && discoveryResult.AutoAddServer == null)
            {
                DialogHelper.ShowError(
                    string.Format(
                        Localize("Message_ServerNotFoundAtPort", "Couldn't find a DayZ server at {0}:{1}.\n\nThe server may be offline, the network may be unreachable, or the IP and port may be incorrect. Double-check the address and try again."),
                        dnsOrIp,
                        gamePort!.Value),
                    Localize("Title_ServerNotFound", "Server Not Found"));
                return;
            }
            
            // If we found a server or manual add info, use those values
            if (discoveryResult.AutoAddServer != null)
            {
                DiscoveredServer = discoveryResult.AutoAddServer;
                IpAddress = DiscoveredServer.IpAddress;
                GamePort = DiscoveredServer.GamePort;
                QueryPort = DiscoveredServer.QueryPort;
                
                // A name the caller set beforehand is kept; the discovered name fills it only when
                // it is blank and overriding is allowed.
                if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                {
                    ServerName = DiscoveredServer.ServerName;
                }
                
                DialogResult = true;
                Close();
                return;
            }
            
            // Handle manual add case
            if (discoveryResult.AllowManualAdd && discoveryResult.ManualAddInfo != null)
            {
                var result = StyledMessageDialog.Show(
                    discoveryResult.WarningMessage ?? Localize("Message_ServerNotFound_AddAnyway", "Server not found in Steam API. Add anyway?"),
                    Localize("Title_OfflineServer", "Offline Server"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // ServerName is left untouched here, unlike the other success paths.
                    DiscoveredServer = discoveryResult.ManualAddInfo;
                    IpAddress = DiscoveredServer.IpAddress;
                    GamePort = DiscoveredServer.GamePort;
                    QueryPort = DiscoveredServer.QueryPort;
                    // Note: We don't set ServerName here as DiscoveredServer already contains proper info
                    DialogResult = true;
                    Close();
                    return;
                }
            }
            // For multiple servers found, show selection dialog
            else if (discoveryResult.Servers.Count > 1)
            {
                // The child dialog is built by hand from the container; GetRequiredService throws
                // if its logger is not registered, which the catch below reports, while the mod
                // availability service may be null.
                var serverSelectionDialog = new ServerSelectionDialog(
                    _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ServerSelectionDialog>>(),
                    _dataMixer,
                    _serviceProvider,
                    _serviceProvider.GetService<IModAvailabilityService>(),
                    _localizationService);
                serverSelectionDialog.LoadServers(discoveryResult.Servers);
                
                // Both an OK result and a non-null selection are required; cancelling the
                // selection returns to this dialog with nothing changed.
                if (serverSelectionDialog.ShowDialog() == true && serverSelectionDialog.SelectedServerInfo != null)
                {
                    DiscoveredServer = serverSelectionDialog.SelectedServerInfo;
                    IpAddress = DiscoveredServer.IpAddress;
                    GamePort = DiscoveredServer.GamePort;
                    QueryPort = DiscoveredServer.QueryPort;
                    
                    if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                    {
                        ServerName = DiscoveredServer.ServerName;
                    }
                    
                    DialogResult = true;
                    Close();
                    return;
                }
            }
            else if (discoveryResult.Servers.Count == 0)
            {
                DialogHelper.ShowError(
                    Localize("Message_NoDayZServersFound", "No servers found at this address"),
                    Localize("Title_NoServersFound", "No Servers Found"));
                return;
            }
            else
            {
                // Only one server found, ensure discovery results are properly set
                DiscoveredServer = discoveryResult.Servers[0];
                IpAddress = DiscoveredServer.IpAddress;
                GamePort = DiscoveredServer.GamePort;
                QueryPort = DiscoveredServer.QueryPort;
                
                if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                {
                    ServerName = DiscoveredServer.ServerName;
                }
                
                DialogResult = true;
                Close();
                return;
            }
            
            // If we reach here, user chose not to continue or no servers were selected
            return;
        }
        catch (Exception ex)
        {
            // Exceptions from discovery or the selection dialog are logged and reported, and the
            // dialog stays open for another attempt.
            _logger.LogError(ex, "Error during server discovery");
            DialogHelper.ShowError(_localizationService != null
                ? string.Format(_localizationService.GetString("Message_FailedToDiscoverServersError"), ex.Message)
                : $"Failed to discover servers: {ex.Message}", "Title_DiscoveryError");
            return;
        }
        finally
        {
            // Restore button state
            if (addButton != null)
            {
                // Also runs after Close on the success paths, so the button is restored even
                // though the window is closing.
                addButton.IsEnabled = wasEnabled;
                addButton.Content = originalContent;
            }
        }
    }
}
