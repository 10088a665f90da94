/*
 * Holds the form state for a server entry: address, game port, friendly name, descriptive text,
 * links, server type, language, map, group and reboot schedule. The window binds to itself through
 * DataContext, and the setters raise PropertyChanged through SetProperty. The constructor seeds
 * English as the language and starts two unawaited loads that rebuild Languages and ServerGroups
 * on the UI dispatcher from the website discovery service. The map lookup resolves a query port
 * through DayZQueryService and fills MapName, and fills FriendlyName when it is blank. Add checks
 * the IP, port and name, then closes with DialogResult true, leaving the entered values on the
 * public properties.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PelleZa.Models;
using PelleZa.Services;
using Microsoft.Extensions.Logging;
using DataContracts = PelleZa.DataContracts;

namespace PelleZa.Dialogs
{
    public partial class AddDiscoveredServerDialog : INotifyPropertyChanged
    {
        /// <summary>
        /// May be null because the constructor accepts a null logger, so every use here goes
        /// through the null-conditional operator.
        /// </summary>
        private readonly ILogger<AddDiscoveredServerDialog> _logger;
        /// <summary>
        /// May be null. Both load methods check for null and skip their work, which leaves the
        /// seeded English list and an empty group list in place.
        /// </summary>
        private readonly WebsiteServerDiscoveryService _discoveryService;
        private string _serverIp = string.Empty;
        /// <summary>
        /// Held as text so the box can show anything the user types. It is parsed and range-checked
        /// (1–65535) only in LookupMap_Click and Add_Click.
        /// </summary>
        private string _serverPort = "2302";
        private string _friendlyName = string.Empty;
        private string _aboutText = string.Empty;
        private string _websiteUrl = string.Empty;
        private string _discordInvite = string.Empty;
        private string _serverType = "PvP";
        private bool _hasAiEncounters;
        private string _selectedLanguage = "English";
        /// <summary>
        /// Seeded with English so the constructor's first SelectedLanguage assignment passes the
        /// membership check before the remote list arrives.
        /// </summary>
        private ObservableCollection<string> _languages = new ObservableCollection<string> { "English" };
        private string _mapName = string.Empty;
        /// <summary>
        /// Null stands for the "None" entry that LoadServerGroupsAsync puts first in ServerGroups.
        /// </summary>
        private int? _selectedServerGroupId = null;
        private ObservableCollection<ServerGroupItem> _serverGroups = new ObservableCollection<ServerGroupItem>();
        private string _rebootTimeLocal = string.Empty;
        private string _rebootIntervalMinutes = string.Empty;
        private bool _isEditMode = false;

        /// <summary>
        /// Unlike most string properties here, ServerIp, ServerPort and FriendlyName store null as
        /// given. Add_Click still handles it, because IsNullOrWhiteSpace and int.TryParse both
        /// treat null as invalid.
        /// </summary>
        public string ServerIp
        {
            get => _serverIp;
            set => SetProperty(ref _serverIp, value);
        }

        public string ServerPort
        {
            get => _serverPort;
            set => SetProperty(ref _serverPort, value);
        }

        public string FriendlyName
        {
            get => _friendlyName;
            set => SetProperty(ref _friendlyName, value);
        }

        public string AboutText
        {
            get => _aboutText;
            // Null is stored as an empty string, so readers of AboutText and the similar
            // properties below never receive null.
            set => SetProperty(ref _aboutText, value ?? string.Empty);
        }

        public string WebsiteUrl
        {
            get => _websiteUrl;
            set => SetProperty(ref _websiteUrl, value ?? string.Empty);
        }

        public string DiscordInvite
        {
            get => _discordInvite;
            set => SetProperty(ref _discordInvite, value ?? string.Empty);
        }

        public string ServerType
        {
            get => _serverType;
            set => SetProperty(ref _serverType, value ?? string.Empty);
        }

        public bool HasAiEncounters
        {
            get => _hasAiEncounters;
            set => SetProperty(ref _hasAiEncounters, value);
        }


        /// <summary>
        /// Null or empty input is ignored and the old value is kept. An empty Languages list
        /// accepts any value. Otherwise only a listed value is taken; anything else falls back to
        /// English if listed, or else to the first entry. For example, with {"German","French"},
        /// setting "Spanish" logs a warning and selects "German".
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                // Only set if it's in the list (or list is empty, allowing any value)
                if (Languages.Count == 0 || Languages.Contains(value))
                {
                    if (_selectedLanguage != value)
                    {
                        _selectedLanguage = value;
                        OnPropertyChanged();
                        
                        // Update UI to reflect the set value
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (LanguageComboBox != null && LanguageComboBox.SelectedItem as string != value)
                            {
                                LanguageComboBox.SelectedItem = value;
                            }
                        }), DispatcherPriority.Loaded);
                    }
                }
                else
                {
                    // Value not in list - log warning and use fallback
                    _logger?.LogWarning("Language '{Language}' not found in supported languages list. Using fallback.", value);
                    
                    // Fallback: Use "English" if available, otherwise use first available
                    var fallbackLanguage = Languages.Contains("English") 
                        ? "English" 
                        : (Languages.Count > 0 ? Languages[0] : "English");
                    
                    // If the current value already equals the fallback, nothing is raised and the
                    // combo box is left as it is.
                    if (_selectedLanguage != fallbackLanguage)
                    {
                        _selectedLanguage = fallbackLanguage;
                        OnPropertyChanged();
                        
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (LanguageComboBox != null)
                            {
                                LanguageComboBox.SelectedItem = fallbackLanguage;
                            }
                        }), DispatcherPriority.Loaded);
                    }
                }
            }
        }

        public ObservableCollection<string> Languages
        {
            get => _languages;
            // Replacing the collection changes what later SelectedLanguage assignments are checked
            // against. The current selection is not re-validated.
            set => SetProperty(ref _languages, value);
        }

        public string MapName
        {
            get => _mapName;
            set => SetProperty(ref _mapName, value ?? string.Empty);
        }

        public int? SelectedServerGroupId
        {
            get => _selectedServerGroupId;
            set => SetProperty(ref _selectedServerGroupId, value);
        }

        public string RebootTimeLocal
        {
            get => _rebootTimeLocal;
            set => SetProperty(ref _rebootTimeLocal, value ?? string.Empty);
        }

        public string RebootIntervalMinutes
        {
            get => _rebootIntervalMinutes;
            set => SetProperty(ref _rebootIntervalMinutes, value ?? string.Empty);
        }

        public ObservableCollection<ServerGroupItem> ServerGroups
        {
            get => _serverGroups;
            set => SetProperty(ref _serverGroups, value);
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                // AddButtonText is computed from IsEditMode, so its change is raised here by hand;
                // bindings on the button label would not refresh otherwise.
                if (_isEditMode != value)
                {
                    _isEditMode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AddButtonText));
                }
            }
        }

        public string AddButtonText => IsEditMode ? "Update Server" : "Add Server";

        /// <summary>
        /// Row type for the group picker; an Id of null marks the "None" row.
        /// </summary>
        public class ServerGroupItem
        {
            public int? Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Both dependencies are optional and are stored even when null; later code checks them
        /// before use. InitializeComponent runs before DataContext is set, so the named controls
        /// exist when the bindings resolve.
        /// </summary>
        public AddDiscoveredServerDialog(ILogger<AddDiscoveredServerDialog>? logger = null, WebsiteServerDiscoveryService? discoveryService = null)
        {
            _logger = logger!;
            _discoveryService = discoveryService!;

            InitializeComponent();
            DataContext = this;

            // Default to English if not already set
            if (!Languages.Contains("English"))
            {
                Languages.Add("English");
            }
            SelectedLanguage = "English"; // Default to English
            
            // Load languages from website discovery service
            _ = LoadLanguagesAsync();
            
            // Load server groups from website discovery service
            _ = LoadServerGroupsAsync();
        }

        /// <summary>
        /// Disables the lookup button for the whole operation. The finally block turns it back on
        /// after every early return and after errors.
        /// </summary>
        private async void LookupMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LookupMapButton != null) LookupMapButton.IsEnabled = false;

                if (string.IsNullOrWhiteSpace(ServerIp))
                {
                    StyledMessageDialog.Show("Please enter a server IP address first.", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Same port rule as Add_Click. "0", "70000" or non-numeric text stop the lookup
                // before any network call.
                if (!int.TryParse(ServerPort, out var gamePort) || gamePort < 1 || gamePort > 65535)
                {
                    StyledMessageDialog.Show("Please enter a valid game port (1-65535) first.", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The query service is resolved from the application's service provider on each
                // click rather than injected; if it is not registered, the user is told and
                // nothing else happens.
                var app = (App)Application.Current;
                var dayz = app.ServiceProvider?.GetService(typeof(DayZQueryService)) as DayZQueryService;
                if (dayz == null)
                {
                    StyledMessageDialog.Show("Map lookup is not available right now (query service not initialized). Please restart the app.", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The 15-second token bounds the resolve call, and the source is disposed once the
                // block ends.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    var (queryPort, probe) = await dayz.TryResolveQueryPortAsync(ServerIp.Trim(), gamePort, cts.Token);
                    // A null probe means no usable answer came back. A non-null probe with
                    // ErrorType set carries its own error text, which is shown instead.
                    if (probe == null)
                    {
                        StyledMessageDialog.Show("Unable to query this server for map information. Ensure the server is online and A2S ports are reachable.", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (!string.IsNullOrEmpty(probe.ErrorType))
                    {
                        StyledMessageDialog.Show($"Map lookup failed: {probe.ErrorType}\n\n{probe.Error}", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // MapName is overwritten only with a non-blank trimmed value, so an empty
                    // answer keeps whatever the user had typed.
                    var map = (probe.Map ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(map))
                    {
                        MapName = map;
                    }
                    else
                    {
                        StyledMessageDialog.Show("Server responded, but did not include a map name.", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    // Friendly name can be set if empty
                    if (string.IsNullOrWhiteSpace(FriendlyName) && !string.IsNullOrWhiteSpace(probe.ServerName))
                    {
                        FriendlyName = probe.ServerName.Trim();
                    }

                    // Only logs the mismatch. For example, entering 2302 and getting a reply
                    // reporting 2402 still fills MapName and FriendlyName from that reply.
                    if (queryPort.HasValue && probe.ServerPort != gamePort)
                    {
                        _logger?.LogWarning("Map lookup returned a server whose reported game port {ReportedGamePort} did not match user-entered game port {GamePort} (IP={Ip}, QueryPort={QueryPort})", probe.ServerPort, gamePort, ServerIp.Trim(), queryPort.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Map lookup failed in AddDiscoveredServerDialog");
                StyledMessageDialog.Show($"Map lookup failed: {ex.Message}", "Map Lookup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (LookupMapButton != null) LookupMapButton.IsEnabled = true;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }


        /// <summary>
        /// Does nothing when no discovery service was given. The fetched list is applied on the UI
        /// dispatcher because Languages is bound to the combo box.
        /// </summary>
        private async Task LoadLanguagesAsync()
        {
            if (_discoveryService != null)
            {
                try
                {
                    var languages = await _discoveryService.GetSupportedLanguagesAsync();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The selection is captured before Clear so it can be restored if the new
                        // list still contains it.
                        var currentLanguage = SelectedLanguage;
                        Languages.Clear();
                        foreach (var language in languages)
                        {
                            Languages.Add(language);
                        }
                        
                        // Restore selected language if it exists, otherwise default to English
                        if (Languages.Count > 0)
                        {
                            if (Languages.Contains(currentLanguage))
                            {
                                _selectedLanguage = currentLanguage;
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                {
                                    LanguageComboBox.SelectedItem = currentLanguage;
                                }
                            }
                            else if (Languages.Contains("English"))
                            {
                                _selectedLanguage = "English";
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                {
                                    LanguageComboBox.SelectedItem = "English";
                                }
                            }
                            else if (Languages.Count > 0)
                            {
                                _selectedLanguage = Languages[0];
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                {
                                    LanguageComboBox.SelectedItem = Languages[0];
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Use default languages on error - fallback to just English
                    _logger?.LogWarning(ex, "Failed to load languages");
                    // On failure, the list is reset to English only when it is empty or lacks
                    // English; otherwise the existing entries and selection are kept.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (Languages.Count == 0 || !Languages.Contains("English"))
                        {
                            Languages.Clear();
                            Languages.Add("English");
                            _selectedLanguage = "English";
                            OnPropertyChanged(nameof(SelectedLanguage));
                            if (LanguageComboBox != null)
                            {
                                LanguageComboBox.SelectedItem = "English";
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch with "None" first, then the groups sorted by GroupName
        /// using the default string comparer. If the call fails, the error is only logged and
        /// ServerGroups keeps its previous contents.
        /// </summary>
        private async Task LoadServerGroupsAsync()
        {
            if (_discoveryService != null)
            {
                try
                {
                    var groups = await _discoveryService.GetServerGroupsAsync();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ServerGroups.Clear();
                        // Add "None" option
                        ServerGroups.Add(new ServerGroupItem { Id = null, Name = "None" });
                        
                        foreach (var group in groups.OrderBy(g => g.GroupName))
                        {
                            ServerGroups.Add(new ServerGroupItem { Id = group.Id, Name = group.GroupName });
                        }
                        
                        // Set default to "None" if nothing is selected
                        if (!SelectedServerGroupId.HasValue)
                        {
                            var noneItem = ServerGroups.FirstOrDefault(g => g.Id == null);
                            if (noneItem != null)
                            {
                                SelectedServerGroupId = null;
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to load server groups");
                }
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, moving focus to the offending box.
        /// Setting DialogResult is valid only when the window was shown with ShowDialog.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(ServerIp))
            {
                StyledMessageDialog.Show("Please enter a server IP address.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                ServerIpTextBox.Focus();
                return;
            }

            if (!int.TryParse(ServerPort, out var gamePort) || gamePort < 1 || gamePort > 65535)
            {
                StyledMessageDialog.Show("Please enter a valid game port (1-65535).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                ServerPortTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(FriendlyName))
            {
                StyledMessageDialog.Show("Please enter a friendly name for the server.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                FriendlyNameTextBox.Focus();
                return;
            }

            // The length counts UTF-16 characters of the untrimmed text, so leading or trailing
            // spaces count toward the limit of 64.
            if (FriendlyName.Length > 64)
            {
                StyledMessageDialog.Show("Friendly name must be 64 characters or less.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                FriendlyNameTextBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A false result tells the opener that nothing should be saved; the close button below
        /// does the same.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove requires the left button to be down, so other buttons are ignored
            // here.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Callers outside a property
        /// setter, such as the load methods, pass nameof explicitly.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so value types are boxed and null equals null. An unchanged
        /// value raises no notification, and the method returns false.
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
    }
}
