/*
 * Backs the server listing dialog: every XAML binding resolves to a property on the dialog itself,
 * which raises its own change notifications through SetProperty and OnPropertyChanged. The
 * constructor resolves localization, seeds English and the PvP type, and then starts background
 * loads of the language list and the server groups from the discovery service. Map lookup and
 * auto-naming both ask the query service, taken from the application's service provider, to probe
 * the entered IP and game port. Group and editor actions call the discovery service at once. The
 * listing fields are only validated on Add and stay on the public properties once the dialog
 * closes with a true result, and editor actions need EditServerId and EditSteamId set first.
 */
using Microsoft.Extensions.Logging;
using PelleZa.Services.Localization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using PelleZa.Controls;
using PelleZa.DataContracts;
using PelleZa.Services;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog for adding a discovered DayZ server (manual entry including IP, port, and friendly name).
    /// </summary>
    public partial class AddDiscoveredServerDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Optional: every log call goes through ?., so the dialog works without a logger.
        /// </summary>
        private readonly ILogger<AddDiscoveredServerDialog>? _logger;
        /// <summary>
        /// Optional. When it is null, the language and group loads, group creation and all editor
        /// actions return without doing anything, leaving the English-only list and no groups.
        /// </summary>
        private readonly WebsiteServerDiscoveryService? _discoveryService;
        /// <summary>
        /// Null when the application or its provider supplies none; Localize then always returns
        /// the built-in fallback text.
        /// </summary>
        private readonly ILocalizationService? _localizationService;

        /// <summary>
        /// Row in the group combo box. A null Id is the "None" choice, and SelectedServerGroupId
        /// binds to Id through SelectedValuePath.
        /// </summary>
        public class ServerGroupItem
        {
            public int? Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Both dependencies default to null, so the dialog can be built with no arguments and then
        /// runs with no logging and no discovery calls.
        /// </summary>
        public AddDiscoveredServerDialog(
            ILogger<AddDiscoveredServerDialog>? logger = null,
            WebsiteServerDiscoveryService? discoveryService = null)
        {
            _logger = logger;
            _discoveryService = discoveryService;
            
            // Get localization service
            _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            
            // Named controls and AboutEditor exist only after InitializeComponent. Setting
            // DataContext to the dialog afterwards is what makes every binding in the XAML resolve
            // to the properties below.
            InitializeComponent();
            DataContext = this;
            
            // Default server type to PvP
            _serverType = Localize("Discover_Filter_Type_PvP", "PvP");
            
            // Ensure English is in languages list
            var englishLabel = Localize("Common_Language_English", "English");
            // English is added before it is selected, so the SelectedLanguage setter finds it in
            // the list and the combo box has an item to show while the real list loads.
            if (!Languages.Contains(englishLabel))
                Languages.Add(englishLabel);
            SelectedLanguage = englishLabel;
            
            // Load languages and server groups on initialization
            _ = LoadLanguagesAsync();
            // Both loads are fire-and-forget: the constructor returns before they finish, so the
            // lists may fill after the window is shown, and each load catches its own service
            // failures.
            _ = LoadServerGroupsAsync();
        }

        /// <summary>
        /// Fills MapName, and an empty FriendlyName, from a live query of the entered address. It
        /// never closes the dialog and never changes the IP or port.
        /// </summary>
        private async void LookupMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling before validating means the finally block re-enables the button on
                // every path, including the early returns just below.
                if (LookupMapButton != null)
                {
                    LookupMapButton.IsEnabled = false;
                }

                // Checked before the port so that a blank IP is reported first, matching the order
                // in Add_Click.
                if (string.IsNullOrWhiteSpace(ServerIp))
                {
                    DialogHelper.ShowWarning("Message_AddDiscoveredServer_ServerIpRequired", "Title_MapLookup");
                    return;
                }

                // Same range check as Add_Click: "0", "70000" or "abc" all fail here before any
                // network call is made.
                if (!int.TryParse(ServerPort, out var gamePort) || gamePort < 1 || gamePort > 65535)
                {
                    DialogHelper.ShowWarning("Message_AddDiscoveredServer_GamePortInvalid", "Title_MapLookup");
                    return;
                }

                // Resolved on each click instead of being injected. A missing registration shows
                // an error and returns with the fields untouched.
                var queryService = ((App)Application.Current).ServiceProvider?.GetService(typeof(DayZQueryService)) as DayZQueryService;
                if (queryService == null)
                {
                    DialogHelper.ShowError("Message_AddDiscoveredServer_MapLookupUnavailable", "Title_MapLookup");
                    return;
                }

                // Bounds the resolve call to 15 seconds through the token passed to it; the using
                // disposes the source when the handler ends.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));

                // Returns the resolved query port, if any, together with the query data. Only the
                // data decides success; the port is used just for the mismatch log below.
                var (resolvedQueryPort, resultData) = await queryService.TryResolveQueryPortAsync(ServerIp.Trim(), gamePort, cts.Token);
                var data = resultData;

                // No data at all produces a warning and leaves every field as it was.
                if (data == null)
                {
                    DialogHelper.ShowWarning("Message_AddDiscoveredServer_MapLookupFailed", "Title_MapLookup");
                    return;
                }

                // A non-empty ErrorType means the query answered with an error. ErrorType and
                // Error are both placed into the formatted message.
                if (!string.IsNullOrEmpty(data.ErrorType))
                {
                    DialogHelper.ShowWarning(
                        string.Format(Localize("Message_AddDiscoveredServer_MapLookupError_Format", "Map lookup failed: {0}\n\n{1}"), data.ErrorType, data.Error),
                        "Title_MapLookup");
                    return;
                }

                var map = (data.Map ?? string.Empty).Trim();
                // Only a non-blank map overwrites MapName, so a server that reports none keeps
                // whatever the user typed and only an information box is shown.
                if (!string.IsNullOrWhiteSpace(map))
                {
                    MapName = map;
                }
                else
                {
                    DialogHelper.ShowMessage("Message_AddDiscoveredServer_MapLookupNoMap", "Title_MapLookup", icon: MessageBoxImage.Information);
                }

                // Optionally prefill name if empty.
                if (string.IsNullOrWhiteSpace(FriendlyName) && !string.IsNullOrWhiteSpace(data.ServerName))
                {
                    // Reached only when FriendlyName was blank, so a name the user entered is
                    // never overwritten. The trimmed value is not cut to 127 characters here;
                    // Add_Click checks the length later.
                    FriendlyName = data.ServerName.Trim();
                }

                // Logs only. It fires when a query port was resolved but the answering server
                // reports a different game port, after MapName and FriendlyName have already been
                // taken from that server.
                if (resolvedQueryPort is int resolved && data.ServerPort != gamePort)
                {
                    _logger?.LogWarning(
                        "Map lookup returned a server whose reported game port {ReportedGamePort} did not match user-entered game port {GamePort} (IP={Ip}, QueryPort={QueryPort})",
                        data.ServerPort,
                        gamePort,
                        ServerIp.Trim(),
                        resolved);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown during validation or the query ends here, and its message
                // is shown. The button is still re-enabled by the finally block.
                _logger?.LogWarning(ex, "Map lookup failed in AddDiscoveredServerDialog");
                DialogHelper.ShowWarning(
                    string.Format(Localize("Message_AddDiscoveredServer_MapLookupException_Format", "Map lookup failed: {0}"), ex.Message),
                    "Title_MapLookup");
            }
            finally
            {
                if (LookupMapButton != null)
                {
                    LookupMapButton.IsEnabled = true;
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Replaces the seeded language list with the service's list and keeps the current choice
        /// where possible: first the same entry matched case-insensitively, then English, then the
        /// first entry.
        /// </summary>
        private async Task LoadLanguagesAsync()
        {
            if (_discoveryService != null)
            {
                try
                {
                    var languages = await _discoveryService.GetSupportedLanguagesAsync();

                    // Update Languages collection on UI thread, but do NOT reset SelectedLanguage here
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Read before Clear, so the choice made before the load, whether seeded or
                        // picked by the user, can be matched again in the new list.
                        var currentLanguage = SelectedLanguage;
                        Languages.Clear();
                        foreach (var lang in languages)
                        {
                            Languages.Add(lang);
                        }

                        // Only validate/set SelectedLanguage if it's not set or not in the list
                        if (Languages.Count > 0)
                        {
                            if (Languages.Any(l => string.Equals(l, currentLanguage, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Takes the list's own spelling, so "english" becomes "English" if
                                // that is how the service returns it. The field is written
                                // directly to skip the setter's checks and deferred update, and
                                // the combo box is set synchronously instead.
                                _selectedLanguage = Languages.First(l => string.Equals(l, currentLanguage, StringComparison.OrdinalIgnoreCase));
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                    LanguageComboBox.SelectedItem = _selectedLanguage;
                            }
                            else if (Languages.Any(l => string.Equals(l, Localize("Common_Language_English", "English"), StringComparison.OrdinalIgnoreCase)))
                            {
                                // Fall back to English if current language not available
                                _selectedLanguage = Languages.First(l => string.Equals(l, Localize("Common_Language_English", "English"), StringComparison.OrdinalIgnoreCase));
                                // The English fallback uses the same localized label the
                                // constructor seeded, compared case-insensitively.
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                    LanguageComboBox.SelectedItem = _selectedLanguage;
                            }
                            else
                            {
                                // Last resort: use first language
                                _selectedLanguage = Languages[0];
                                // Reached only when the service list contains neither the earlier
                                // choice nor English. An empty service list skips all three
                                // branches and leaves the list empty.
                                OnPropertyChanged(nameof(SelectedLanguage));
                                if (LanguageComboBox != null)
                                    LanguageComboBox.SelectedItem = Languages[0];
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The catch also covers failures inside the dispatcher callback. The list is
                    // reset to English alone only when it is empty or lacks English; otherwise the
                    // current entries and choice stay.
                    _logger?.LogWarning(ex, "Failed to load languages");
                    // Keep English as fallback
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var englishLabel = Localize("Common_Language_English", "English");
                        // Dispatcher.Invoke runs this synchronously on the UI thread, so the reset
                        // is finished before the load method returns.
                        if (Languages.Count == 0 || !Languages.Contains(englishLabel))
                        {
                            Languages.Clear();
                            Languages.Add(englishLabel);
                            _selectedLanguage = englishLabel;
                            OnPropertyChanged(nameof(SelectedLanguage));
                            if (LanguageComboBox != null)
                            {
                                LanguageComboBox.SelectedItem = englishLabel;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds ServerGroups with a "None" entry (null Id) first, followed by the service's
        /// groups sorted by GroupName. On failure the list is left as it was, which is empty unless
        /// it was filled earlier.
        /// </summary>
        private async Task LoadServerGroupsAsync()
        {
            if (_discoveryService != null)
            {
                try
                {
                    var groups = await _discoveryService.GetServerGroupsAsync();

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ServerGroups.Clear();
                        // The null-Id item lets the combo box show "None" for the default
                        // SelectedServerGroupId of null.
                        ServerGroups.Add(new ServerGroupItem { Id = null, Name = Localize("Common_Option_None", "None") });
                        foreach (var grp in groups.OrderBy(g => g.GroupName))
                        {
                            ServerGroups.Add(new ServerGroupItem { Id = grp.Id, Name = grp.GroupName });
                        }

                        // Set default to null (None)
                        if (SelectedServerGroupId == null)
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

        private bool _isCreatingGroup;

        /// <summary>
        /// Text of the inline new-group box. It is cleared when the box is opened, when it is
        /// cancelled and after a group is created.
        /// </summary>
        private string _newGroupName = string.Empty;
        public string NewGroupName
        {
            get => _newGroupName;
            set => SetProperty(ref _newGroupName, value);
        }

        /// <summary>
        /// Shows the inline group-name row instead of a separate window. Nothing is created until
        /// Create is clicked or Enter is pressed.
        /// </summary>
        private void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            NewGroupName = string.Empty;
            if (NewGroupInputPanel != null)
                NewGroupInputPanel.Visibility = Visibility.Visible;
            NewGroupNameTextBox?.Focus();
        }

        private void NewGroupNameTextBox_KeyDown(object sender, WpfKeyEventArgs e)
        {
            // Marking the key handled stops the routed KeyDown from bubbling further up the
            // window.
            if (e.Key == WpfKey.Enter)
            {
                e.Handled = true;
                // Fire-and-forget is acceptable here because CreateGroupAsync catches service
                // exceptions itself.
                _ = CreateGroupAsync();
            }
            else if (e.Key == WpfKey.Escape)
            {
                e.Handled = true;
                CancelNewGroup();
            }
        }

        private void CancelNewGroup_Click(object sender, RoutedEventArgs e)
        {
            CancelNewGroup();
        }

        /// <summary>
        /// Hides the row and clears its text. The group selection is left as it is.
        /// </summary>
        private void CancelNewGroup()
        {
            if (NewGroupInputPanel != null)
                NewGroupInputPanel.Visibility = Visibility.Collapsed;
            NewGroupName = string.Empty;
        }

        private async void CreateGroupButton_Click(object sender, RoutedEventArgs e)
        {
            await CreateGroupAsync();
        }

        /// <summary>
        /// Trims the typed name, rejects a blank one, creates the group on the server and, on
        /// success, appends and selects it. The new item goes at the end rather than into sorted
        /// order, so it sits after the alphabetical list until the next load.
        /// </summary>
        private async Task CreateGroupAsync()
        {
            if (_isCreatingGroup)
                return;

            var name = (NewGroupName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_GroupNameRequired", "Dialog_AddDiscoveredServer_ServerGroup_Label");
                NewGroupNameTextBox?.Focus();
                return;
            }

            // Without a discovery service the action silently does nothing, and the row stays
            // open.
            if (_discoveryService == null)
                return;

            try
            {
                _isCreatingGroup = true;
                if (CreateGroupButton != null)
                {
                    // Disabled while the request is pending so a second click cannot send a
                    // duplicate create; the finally block always re-enables it.
                    CreateGroupButton.IsEnabled = false;
                }

                var created = await _discoveryService.CreateServerGroupAsync(name, null);
                if (created != null)
                {
                    var item = new ServerGroupItem { Id = created.Id, Name = created.GroupName };
                    ServerGroups.Add(item);
                    // Selecting by Id works because an item with that Id was just added to the
                    // bound ItemsSource.
                    SelectedServerGroupId = created.Id;
                    CancelNewGroup();
                    return;
                }

                // A null result and an exception show the same warning. The row stays open with
                // the typed text, so the user can retry.
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_GroupCreateFailed", "Dialog_AddDiscoveredServer_ServerGroup_Label");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create Discovery server group");
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_GroupCreateFailed", "Dialog_AddDiscoveredServer_ServerGroup_Label");
            }
            finally
            {
                _isCreatingGroup = false;
                if (CreateGroupButton != null)
                {
                    CreateGroupButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Validates the IP, then the port, then the name, in that order, focusing the first
        /// failing box. Only when every check passes does it set DialogResult to true and close.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ServerIp))
            {
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_ServerIpRequired", "Title_ValidationError");
                ServerIpTextBox.Focus();
                return;
            }

            // The empty check comes first, but TryParse alone would also reject blank text. For
            // example "2302" passes, while "65536" and "-1" fail the range.
            if (string.IsNullOrWhiteSpace(ServerPort) || !int.TryParse(ServerPort, out var gamePort) || gamePort < 1 || gamePort > 65535)
            {
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_GamePortInvalid", "Title_ValidationError");
                ServerPortTextBox.Focus();
                return;
            }

            // If auto-fill is enabled, query server name instead of validating friendly name
            if (AutoName)
            {
                // With AutoName on, the friendly-name checks are skipped entirely. Add_Click
                // returns at once, and the dialog closes later, when QueryServerNameAsync
                // finishes.
                _ = QueryServerNameAsync();
                return;
            }

            if (string.IsNullOrWhiteSpace(FriendlyName))
            {
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_FriendlyNameRequired", "Title_ValidationError");
                FriendlyNameTextBox.Focus();
                return;
            }

            // The TextBox MaxLength of 127 only limits typing. This check covers values set from
            // code, such as a long server name filled in by the map lookup.
            if (FriendlyName.Length > 127)
            {
                DialogHelper.ShowWarning("Message_AddDiscoveredServer_FriendlyNameTooLong", "Title_ValidationError");
                FriendlyNameTextBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Always ends by closing the dialog with DialogResult true. On success FriendlyName
        /// becomes the queried name cut to 127 characters; on any failure a warning is shown and
        /// the name keeps its earlier value, which may be empty.
        /// </summary>
        private async Task QueryServerNameAsync()
        {
            try
            {
                // Get DayZQueryService from ServiceProvider
                var queryService = ((App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(DayZQueryService)) as DayZQueryService;
                // A missing query service still accepts the entry, with whatever FriendlyName
                // already holds.
                if (queryService == null)
                {
                    DialogHelper.ShowWarning("Message_AddDiscoveredServer_QueryServiceUnavailable", "Title_ServiceUnavailable");
                    // Still allow adding with empty/default name
                    DialogResult = true;
                    Close();
                    return;
                }

                // Parses ServerPort again, after Add_Click has already validated it. The value is
                // the game port that is passed to the resolver.
                if (!int.TryParse(ServerPort, out var queryPort) || queryPort < 1 || queryPort > 65535)
                {
                    DialogHelper.ShowWarning("Message_AddDiscoveredServer_GamePortInvalid", "Title_ValidationError");
                    DialogResult = true;
                    Close();
                    return;
                }

                // A 10-second limit, shorter than the 15 seconds used by the map lookup.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                var (_, resultData) = await queryService.TryResolveQueryPortAsync(ServerIp.Trim(), queryPort, cts.Token);
                var data = resultData;
                // A name is taken only when data came back with no ErrorType and a non-blank
                // ServerName. For example, a trimmed 140-character name keeps its first 127
                // characters.
                if (data != null && string.IsNullOrEmpty(data.ErrorType) && !string.IsNullOrWhiteSpace(data.ServerName))
                {
                    // Set the friendly name to the queried server name
                    var queriedName = data.ServerName.Trim();
                    // Ensure it doesn't exceed the max length
                    FriendlyName = queriedName.Length > 127 ? queriedName.Substring(0, 127) : queriedName;
                }
                else
                {
                    // If query failed, show a warning but still allow adding
                    if (data != null && !string.IsNullOrEmpty(data.ErrorType))
                    {
                        // Shows the server-reported error type and detail, formatted the same way
                        // as in the map lookup.
                        DialogHelper.ShowWarning(
                            string.Format(Localize("Message_AddDiscoveredServer_QueryFailed_Format", "Failed to query server: {0}\n\n{1}"), data.ErrorType, data.Error),
                            "Title_QueryFailed");
                    }
                    else
                    {
                        // Reached when no data came back, or when the data had no error but a
                        // blank ServerName.
                        DialogHelper.ShowWarning(
                            "Message_AddDiscoveredServer_QueryNoName",
                            "Title_QueryFailed");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and shown, and the finally block still accepts and
                // closes the dialog.
                _logger?.LogError(ex, "Error querying server name in AddDiscoveredServerDialog");
                DialogHelper.ShowWarning(
                    string.Format(Localize("Message_AddDiscoveredServer_QueryException_Format", "Error querying server: {0}"), ex.Message),
                    "Common_Error");
            }
            finally
            {
                // Allow dialog to close
                DialogResult = true;
                // Runs on every path, including the early returns above, so an auto-named entry is
                // accepted whatever the query result.
                Close();
            }
        }

        /// <summary>
        /// Loads editors for the server after it's been added (for owner only).
        /// </summary>
        public async System.Threading.Tasks.Task LoadEditorsAsync()
        {
            // Needs EditServerId above zero and a non-zero EditSteamId set beforehand; otherwise
            // it returns and Editors stays as it is.
            if (_discoveryService == null || _editServerId <= 0 || _editSteamId == 0)
                return;

            try
            {
                var editors = await _discoveryService.GetServerEditorsAsync(_editServerId, _editSteamId);
                if (editors != null)
                {
                    // Replaces the whole collection, which raises PropertyChanged for Editors so
                    // the ItemsControl rebinds. A null result keeps the current list.
                    Editors = new ObservableCollection<EditorItem>(editors);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to load editors");
            }
        }

        /// <summary>
        /// Sends the trimmed Steam ID as text, with no numeric check here. A missing name is sent
        /// as an empty string.
        /// </summary>
        private async void AddEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_discoveryService == null)
                return;

            var steamId = NewEditorSteamId?.Trim();
            var name = NewEditorName?.Trim();

            if (string.IsNullOrWhiteSpace(steamId))
            {
                DialogHelper.ShowWarning("Steam ID is required.", "Add Editor");
                return;
            }

            try
            {
                // Uses EditServerId and EditSteamId from edit mode. The editor is added locally
                // only when the service returns it, and the inputs are cleared only then, so a
                // failure keeps them for a retry.
                var editor = await _discoveryService.AddServerEditorAsync(_editServerId, steamId, name ?? "", _editSteamId);
                if (editor != null)
                {
                    Editors.Add(editor);
                    NewEditorName = string.Empty;
                    NewEditorSteamId = string.Empty;
                }
                else
                {
                    DialogHelper.ShowWarning("Failed to add editor. The Steam ID may already be an editor.", "Add Editor");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to add editor");
                DialogHelper.ShowError("Failed to add editor.", "Add Editor");
            }
        }

        /// <summary>
        /// The Remove button's Tag carries the row's Id from the item template. A Tag that is not a
        /// boxed int ends the handler silently.
        /// </summary>
        private async void RemoveEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_discoveryService == null || sender is not Button button)
                return;

            if (button.Tag is not int editorId)
                return;

            try
            {
                // The row is removed locally only on a true result. A false result or an exception
                // leaves the list unchanged, and only the exception is logged.
                var success = await _discoveryService.RemoveServerEditorAsync(_editServerId, editorId, _editSteamId);
                if (success)
                {
                    var editor = Editors.FirstOrDefault(x => x.Id == editorId);
                    if (editor != null)
                    {
                        Editors.Remove(editor);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to remove editor");
            }
        }

        /// <summary>
        /// A false DialogResult tells the caller that nothing should be saved.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Window.DragMove may only be called while the left button is down, hence the check.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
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

        private string _serverIp = string.Empty;
        /// <summary>
        /// The port box starts at 2302, which already passes the 1 to 65535 check.
        /// </summary>
        private string _serverPort = "2302";
        private string _friendlyName = string.Empty;
        private string _websiteUrl = string.Empty;
        private string _discordInvite = string.Empty;
        private string _serverType = string.Empty;
        private string _selectedLanguage = string.Empty;

        /// <summary>
        /// When true, Add_Click skips the name checks and fills FriendlyName from a live query
        /// before closing.
        /// </summary>
        private bool _autoName = false;
        public bool AutoName
        {
            get => _autoName;
            set => SetProperty(ref _autoName, value);
        }

        private ObservableCollection<string> _languages = new();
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

        /// <summary>
        /// Not stored on the dialog: reads and writes the Markdown editor directly, so it raises no
        /// PropertyChanged. It reads as empty, and drops writes, while the editor does not exist.
        /// </summary>
        public string AboutText
        {
            get => AboutEditor?.MarkdownText ?? string.Empty;
            set
            {
                if (AboutEditor != null)
                    AboutEditor.MarkdownText = value ?? string.Empty;
            }
        }

        public string WebsiteUrl
        {
            get => _websiteUrl;
            // Null is stored as empty, so readers never see null here. DiscordInvite, ServerType
            // and MapName do the same; ServerIp and FriendlyName do not.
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

        private bool _hasAiEncounters = false;
        public bool HasAiEncounters
        {
            get => _hasAiEncounters;
            set => SetProperty(ref _hasAiEncounters, value);
        }

        private bool _isRoleplay = false;
        public bool IsRoleplay
        {
            get => _isRoleplay;
            set => SetProperty(ref _isRoleplay, value);
        }

        private DateTime? _wipeDate = null;
        /// <summary>
        /// Keeps WipeDateText in step by writing its field directly, formatted as dd/MM/yyyy with
        /// the invariant culture, and raising its change. This avoids running the text setter's
        /// parsing again.
        /// </summary>
        public DateTime? WipeDate
        {
            get => _wipeDate;
            set
            {
                SetProperty(ref _wipeDate, value);
                var newText = value?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
                if (_wipeDateText != newText)
                {
                    _wipeDateText = newText;
                    OnPropertyChanged(nameof(WipeDateText));
                }
            }
        }

        private string _wipeDateText = string.Empty;
        /// <summary>
        /// Bound with LostFocus, so it parses when the user leaves the box. Blank text clears
        /// WipeDate, text matching one of the three formats sets it, and anything else is kept as
        /// text while WipeDate keeps its previous value.
        /// </summary>
        public string WipeDateText
        {
            get => _wipeDateText;
            set
            {
                // Returning on an unchanged value stops the round trip when the binding writes the
                // same text back.
                if (!SetProperty(ref _wipeDateText, value ?? string.Empty))
                    return;

                var trimmed = _wipeDateText.Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    // Passing WipeDateText as the name means the date change is announced under
                    // the text's name, followed by the explicit WipeDate notification.
                    SetProperty(ref _wipeDate, null, nameof(WipeDateText));
                    OnPropertyChanged(nameof(WipeDate));
                    return;
                }

                // A single-digit day and month, or a year-first ISO entry, also parse. The stored
                // text is not rewritten into dd/MM/yyyy form.
                if (DateTime.TryParseExact(trimmed,
                        new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" },
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsed))
                {
                    SetProperty(ref _wipeDate, parsed, nameof(WipeDateText));
                    OnPropertyChanged(nameof(WipeDate));
                }
            }
        }

        /// <summary>
        /// Holds the chosen language label. Null or empty writes are ignored, so an empty selection
        /// pushed by the combo box cannot wipe the stored choice.
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // Only skip if the value is null or empty
                if (string.IsNullOrEmpty(value))
                    return;

                // If Languages collection is empty, still set the value (we'll validate later when Languages loads)
                // Only validate if Languages collection has items
                if (Languages.Count == 0 || Languages.Any(l => string.Equals(l, value, StringComparison.OrdinalIgnoreCase)))
                {
                    if (_selectedLanguage != value)
                    {
                        // The combo box update is deferred to Loaded priority so it runs after
                        // pending binding work, and it is skipped when the box already shows the
                        // value.
                        _selectedLanguage = value;
                        OnPropertyChanged(nameof(SelectedLanguage));
                        // Force the combo box to update its selection immediately via dispatcher after binding has applied
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (LanguageComboBox != null)
                            {
                                // Only set if SelectedItem doesn't already match our value
                                var currentSelection = LanguageComboBox.SelectedItem as string;
                                if (currentSelection != value)
                                {
                                    LanguageComboBox.SelectedItem = value;
                                }
                            }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
                else
                {
                    // Value not found in list - log and fall back to English or the first language
                    _logger?.LogWarning("Language '{Language}' not found in supported languages list. Using fallback.", value);
                    // An unknown value while the list is filled falls back to English, matched
                    // case-insensitively, or else to the first entry. For example, "Klingon"
                    // against a list without English selects the list's first item.
                    var englishLabel = Localize("Common_Language_English", "English");
                    var fallbackLanguage = Languages.Any(l => string.Equals(l, englishLabel, StringComparison.OrdinalIgnoreCase))
                        ? Languages.First(l => string.Equals(l, englishLabel, StringComparison.OrdinalIgnoreCase))
                        : (Languages.Count > 0 ? Languages[0] : englishLabel);
                    
                    if (_selectedLanguage != fallbackLanguage)
                    {
                        _selectedLanguage = fallbackLanguage;
                        OnPropertyChanged(nameof(SelectedLanguage));
                        // Ensure ComboBox shows the fallback selection
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (LanguageComboBox != null)
                            {
                                LanguageComboBox.SelectedItem = fallbackLanguage;
                            }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
            }
        }

        /// <summary>
        /// Replacing the collection raises a change, but LoadLanguagesAsync refills the existing
        /// instance instead.
        /// </summary>
        public ObservableCollection<string> Languages
        {
            get => _languages;
            set => SetProperty(ref _languages, value);
        }

        private string _mapName = string.Empty;
        public string MapName
        {
            get => _mapName;
            set => SetProperty(ref _mapName, value ?? string.Empty);
        }

        private int? _selectedServerGroupId = null;
        /// <summary>
        /// Null means the "None" item. It is bound through SelectedValue to ServerGroupItem.Id.
        /// </summary>
        public int? SelectedServerGroupId
        {
            get => _selectedServerGroupId;
            set => SetProperty(ref _selectedServerGroupId, value);
        }

        private ObservableCollection<ServerGroupItem> _serverGroups = new();
        public ObservableCollection<ServerGroupItem> ServerGroups
        {
            get => _serverGroups;
            set => SetProperty(ref _serverGroups, value);
        }

        private string _rebootTimeLocal = string.Empty;
        public string RebootTimeLocal
        {
            get => _rebootTimeLocal;
            set => SetProperty(ref _rebootTimeLocal, value ?? string.Empty);
        }

        private string _rebootIntervalMinutes = string.Empty;
        public string RebootIntervalMinutes
        {
            get => _rebootIntervalMinutes;
            set => SetProperty(ref _rebootIntervalMinutes, value ?? string.Empty);
        }

        private ObservableCollection<EditorItem> _editors = new();
        public ObservableCollection<EditorItem> Editors
        {
            get => _editors;
            set => SetProperty(ref _editors, value);
        }

        /// <summary>
        /// Raises ShowEditors as well, since that property is computed from this one.
        /// </summary>
        private bool _isServerOwner = false;
        public bool IsServerOwner
        {
            get => _isServerOwner;
            set
            {
                SetProperty(ref _isServerOwner, value);
                OnPropertyChanged(nameof(ShowEditors));
            }
        }

        /// <summary>
        /// The editors section is visible only when edit mode and ownership are both set; each of
        /// their setters raises this change.
        /// </summary>
        public bool ShowEditors => IsEditMode && IsServerOwner;

        private string _newEditorName = string.Empty;
        public string NewEditorName
        {
            get => _newEditorName;
            set => SetProperty(ref _newEditorName, value);
        }

        private string _newEditorSteamId = string.Empty;
        public string NewEditorSteamId
        {
            get => _newEditorSteamId;
            set => SetProperty(ref _newEditorSteamId, value);
        }

        /// <summary>
        /// Plain field without change notification. It, and EditSteamId below, must be set before
        /// LoadEditorsAsync or the editor buttons, because those pass both values to the service.
        /// </summary>
        private int _editServerId = 0;
        public int EditServerId
        {
            get => _editServerId;
            set => _editServerId = value;
        }

        private ulong _editSteamId = 0;
        public ulong EditSteamId
        {
            get => _editSteamId;
            set => _editSteamId = value;
        }

        /// <summary>
        /// Raises AddButtonText and ShowEditors too, since both are computed from it. The equality
        /// check stops repeated notifications.
        /// </summary>
        private bool _isEditMode = false;
        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                if (_isEditMode != value)
                {
                    _isEditMode = value;
                    OnPropertyChanged(nameof(IsEditMode));
                    OnPropertyChanged(nameof(AddButtonText));
                    OnPropertyChanged(nameof(ShowEditors));
                }
            }
        }

        /// <summary>
        /// Recomputed on each read, so the button label follows IsEditMode through the notification
        /// raised in its setter.
        /// </summary>
        public string AddButtonText => IsEditMode 
            ? Localize("Dialog_AddDiscoveredServer_Button_Update", "Update Server")
            : Localize("Common_Button_AddServer", "Add Server");

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Public, so other code can raise a change, for example for the computed properties.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals, so strings compare by content and nullable values by value.
        /// It returns whether anything changed, which lets WipeDateText stop early.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Returns the localized text only when it is non-blank and differs from the key. A missing
        /// service, a blank result or the key echoed back all give the fallback.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
                return fallback;

            var localized = _localizationService.GetString(key);
            if (!string.IsNullOrWhiteSpace(localized) && localized != key)
                return localized;

            return fallback;
        }
    }
}
