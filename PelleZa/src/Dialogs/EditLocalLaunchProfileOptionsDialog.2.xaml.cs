/*
 * Edits one local launch profile in two layers: fields stored on the profile itself (game version,
 * extra arguments, mod update policy, auto-launch) and a per-Steam-account override (player name,
 * DayZ profile path, target) tied to the profile's local launch server entry. The constructor
 * fills fixed option lists from the profile. It then calls LoadProfileOptions, which blocks while
 * it fetches groups and player names, and LoadProfileOverrideSettings, which runs asynchronously
 * and selects the saved override values. OkButton_Click writes the profile and persists it first,
 * then resolves the same local server and saves the override. When optional services are null, the
 * override features are skipped or report an error instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Services;

namespace PelleZa.Dialogs
{
    public partial class EditLocalLaunchProfileOptionsDialog : Window, INotifyPropertyChanged
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<EditLocalLaunchProfileOptionsDialog> _logger;
        /// <summary>
        /// These four services may be null. Each method checks the ones it needs and then returns
        /// early, skips a step or shows a message.
        /// </summary>
        private readonly ServerProfileOverrideService? _serverProfileOverrideService;
        private readonly ServerGroupService? _serverGroupService;
        private readonly SteamAccountService? _steamAccountService;
        private readonly CustomSteamworksService? _customSteamworksService;
        private readonly LocalLaunchProfileService _profileService;

        /// <summary>
        /// The same object the caller passed in. OkButton_Click assigns its fields directly, so the
        /// caller's instance changes as soon as OK is pressed, even if a later step fails.
        /// </summary>
        public LocalLaunchProfile Profile { get; }

        // Settings properties
        public System.Collections.ObjectModel.ObservableCollection<string> DayZVersionOptions { get; } = new();
        /// <summary>
        /// Holds one of the DayZVersionOptions strings. OkButton_Click turns it into a
        /// DayZVersionType with a case-insensitive Enum.TryParse, so each entry must match an enum
        /// member name.
        /// </summary>
        private string _selectedDayZVersionOption = "Retail";
        public string SelectedDayZVersionOption
        {
            get => _selectedDayZVersionOption;
            set => SetProperty(ref _selectedDayZVersionOption, value);
        }

        private string _extraArgs = string.Empty;
        public string ExtraArgs
        {
            get => _extraArgs;
            set => SetProperty(ref _extraArgs, value);
        }

        // Profile options
        public System.Collections.ObjectModel.ObservableCollection<string> ServerGroupOptions { get; } = new();
        /// <summary>
        /// OkButton_Click treats an empty value or "Default" as no group and stores a null
        /// ServerGroupId. Any other value is looked up by group name.
        /// </summary>
        private string _selectedServerGroupOption = "Default";
        public string SelectedServerGroupOption
        {
            get => _selectedServerGroupOption;
            set => SetProperty(ref _selectedServerGroupOption, value);
        }

        /// <summary>
        /// Bound to the new-group text box. It is cleared when the input panel opens and after a
        /// group is created.
        /// </summary>
        private string _newGroupName = string.Empty;
        public string NewGroupName
        {
            get => _newGroupName;
            set => SetProperty(ref _newGroupName, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> PlayerNameOptions { get; } = new();
        /// <summary>
        /// "Default" and "New..." are placeholder entries. Any other string is matched against
        /// stored player names on save, and if nothing matches it is kept as a free-text username
        /// override.
        /// </summary>
        private string _selectedPlayerNameOption = "Default";
        public string SelectedPlayerNameOption
        {
            get => _selectedPlayerNameOption;
            set => SetProperty(ref _selectedPlayerNameOption, value);
        }

        private string _newPlayerName = string.Empty;
        public string NewPlayerName
        {
            get => _newPlayerName;
            set => SetProperty(ref _newPlayerName, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> DayZProfileOptions { get; } = new();
        /// <summary>
        /// Saved as a profile path override: "Default" gives none, "This Server Only" gives
        /// "Enhanced", and any other value gives "Group:" followed by that value.
        /// </summary>
        private string _selectedDayZProfileOption = "Default";
        public string SelectedDayZProfileOption
        {
            get => _selectedDayZProfileOption;
            set => SetProperty(ref _selectedDayZProfileOption, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> ProfileTargetOptions { get; } = new();
        /// <summary>
        /// Only "All Profiles" maps to ProfileTarget.AllServers. Every other entry, including group
        /// names, saves as ThisServer.
        /// </summary>
        private string _selectedProfileTargetOption = "This Profile";
        public string SelectedProfileTargetOption
        {
            get => _selectedProfileTargetOption;
            set => SetProperty(ref _selectedProfileTargetOption, value);
        }

        // Advanced options
        private bool _autoLaunchAfterFix = false;
        public bool AutoLaunchAfterFix
        {
            get => _autoLaunchAfterFix;
            set => SetProperty(ref _autoLaunchAfterFix, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> ModUpdateOptions { get; } = new();
        /// <summary>
        /// "Use Default" maps to a null FixModsBehaviorOverride, which leaves the profile without
        /// its own mod update policy.
        /// </summary>
        private string _selectedModUpdateOption = "Use Default";
        public string SelectedModUpdateOption
        {
            get => _selectedModUpdateOption;
            set => SetProperty(ref _selectedModUpdateOption, value);
        }

        /// <summary>
        /// Profile, profile service, service provider and logger are required and throw
        /// ArgumentNullException when null. The remaining services are optional and only limit
        /// which features work.
        /// </summary>
        public EditLocalLaunchProfileOptionsDialog(LocalLaunchProfile profile, LocalLaunchProfileService profileService, IServiceProvider serviceProvider, ILogger<EditLocalLaunchProfileOptionsDialog> logger, ServerGroupService? serverGroupService = null, ServerProfileOverrideService? serverProfileOverrideService = null, SteamAccountService? steamAccountService = null, CustomSteamworksService? customSteamworksService = null)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serverGroupService = serverGroupService;
            _serverProfileOverrideService = serverProfileOverrideService;
            _steamAccountService = steamAccountService;
            _customSteamworksService = customSteamworksService;
            
            InitializeComponent();
            
            // Makes the dialog its own binding source, so the properties above are what the XAML
            // bindings read and write.
            DataContext = this;

            // The list is rebuilt from scratch, and the switch below maps the stored enum to its
            // label. Any value other than the three named members falls back to "Retail".
            DayZVersionOptions.Clear();
            DayZVersionOptions.Add("Retail");
            DayZVersionOptions.Add("Experimental");
            DayZVersionOptions.Add("Internal");
            
            // Initialize with profile values
            SelectedDayZVersionOption = Profile.DayZVersionType switch
            {
                DayZVersionType.Retail => "Retail",
                DayZVersionType.Experimental => "Experimental",
                DayZVersionType.Internal => "Internal",
                _ => "Retail"
            };

            ModUpdateOptions.Clear();
            ModUpdateOptions.Add("Use Default");
            ModUpdateOptions.Add("Manual");
            ModUpdateOptions.Add("Auto Update");
            ModUpdateOptions.Add("Auto Skip");

            // A null override falls to "Use Default". For example, AutoSkip selects "Auto Skip",
            // matching the reverse mapping in OkButton_Click.
            FixModsBehavior? initialUpdatePolicy = Profile.FixModsBehaviorOverride;
            SelectedModUpdateOption = initialUpdatePolicy switch
            {
                FixModsBehavior.Manual => "Manual",
                FixModsBehavior.AutoUpdate => "Auto Update",
                FixModsBehavior.AutoSkip => "Auto Skip",
                _ => "Use Default"
            };
            AutoLaunchAfterFix = Profile.AutoLaunchAfterFix;

            // These two entries are the fallback. LoadProfileOptions rebuilds the list with the
            // same two entries first, so the "This Profile" selection stays valid.
            ProfileTargetOptions.Clear();
            ProfileTargetOptions.Add("This Profile");
            ProfileTargetOptions.Add("All Profiles");

            // A null ExtraArgs on the profile is shown as an empty text box.
            ExtraArgs = Profile.ExtraArgs ?? string.Empty;

            // LoadProfileOptions finishes before LoadProfileOverrideSettings starts. The override
            // loader is async void, so the constructor returns at its first await and the saved
            // selections appear later.
            LoadProfileOptions();
            LoadProfileOverrideSettings();
        }

        private void LoadProfileOptions()
        {
            // Both services are needed to build the lists. Without them ServerGroupOptions,
            // PlayerNameOptions and DayZProfileOptions stay empty, and ProfileTargetOptions keeps
            // only the constructor's two entries.
            if (_serverGroupService == null || _serverProfileOverrideService == null)
                return;
            try
            {
                var groupsTask = _serverGroupService.GetAllServerGroupsAsync();
                var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
                // Task.WaitAll blocks the constructor's thread until both queries finish. A
                // failure in either surfaces as an AggregateException, which the catch below logs.
                System.Threading.Tasks.Task.WaitAll(groupsTask, playerNamesTask);
                var groups = groupsTask.Result;
                var playerNames = playerNamesTask.Result;
                
                // Dispatcher.Invoke runs the list updates on the UI dispatcher thread and waits
                // for them to finish. If the caller is already on that thread, the delegate runs
                // inline.
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    ServerGroupOptions.Clear();
                    foreach (var g in groups)
                        ServerGroupOptions.Add(g.GroupName);
                    // "New Group..." must stay the last entry, because CreateNewGroupAsync inserts
                    // new groups at Count - 1, just before it.
                    ServerGroupOptions.Add("New Group...");
                    
                    PlayerNameOptions.Clear();
                    PlayerNameOptions.Add("Default");
                    foreach (var pn in playerNames)
                        PlayerNameOptions.Add(pn.Name);
                    // "New..." is kept last for the same reason: CreateNewPlayerNameAsync inserts
                    // new names just before it.
                    PlayerNameOptions.Add("New...");
                    
                    DayZProfileOptions.Clear();
                    // Group names listed after the two fixed entries are saved as "Group:<name>"
                    // path overrides and are split back out when loading.
                    DayZProfileOptions.Add("Default");
                    DayZProfileOptions.Add("This Server Only");
                    foreach (var g in groups)
                        DayZProfileOptions.Add(g.GroupName);
                    
                    // Group names are appended to the target list as well. On save they map to
                    // ThisServer, the same as "This Profile".
                    ProfileTargetOptions.Clear();
                    ProfileTargetOptions.Add("This Profile");
                    ProfileTargetOptions.Add("All Profiles");
                    foreach (var g in groups)
                        ProfileTargetOptions.Add(g.GroupName);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load profile options");
            }
        }

        /// <summary>
        /// Needs all four services and returns silently if any is null. Because it is async void,
        /// every exception must be caught here, since no caller can observe it.
        /// </summary>
        private async void LoadProfileOverrideSettings()
        {
            if (_serverGroupService == null || _serverProfileOverrideService == null || _steamAccountService == null || _customSteamworksService == null)
                return;

            try
            {
                // Load server group
                if (Profile.ServerGroupId.HasValue && Profile.ServerGroupId.Value > 1)
                {
                    var group = await _serverGroupService.GetGroupByIdAsync(Profile.ServerGroupId.Value);
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        SelectedServerGroupOption = group?.GroupName ?? "Default";
                    });
                }

                // Get or create the local launch server for override lookup
                var localServer = await _profileService.GetOrCreateLocalLaunchServerAsync(Profile.Id, Profile.Name);
                if (localServer == null)
                    return;

                // Load overrides if Steam account is available
                var steamId = _customSteamworksService.GetCurrentUserSteamID64();
                if (steamId != 0)
                {
                    var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                    if (steamAccount != null)
                    {
                        // Overrides are keyed by the pair of Steam account Id and local server Id.
                        // SaveOverrideAsync in OkButton_Click writes with the same pair.
                        var override_ = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, localServer.Id);
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            if (override_ != null)
                            {
                                // Precedence is the free-text UsernameOverride first, then the
                                // linked PlayerName record's Name, then "Default".
                                if (!string.IsNullOrEmpty(override_.UsernameOverride))
                                    SelectedPlayerNameOption = override_.UsernameOverride;
                                else if (override_.PlayerName != null)
                                    SelectedPlayerNameOption = override_.PlayerName.Name;
                                else
                                    SelectedPlayerNameOption = "Default";
                                
                                // Reverses the save mapping: "Group:Alpha" selects "Alpha", and
                                // any other non-empty path, such as the "Enhanced" written for
                                // "This Server Only", selects "This Server Only".
                                if (!string.IsNullOrEmpty(override_.ProfilePathOverride))
                                {
                                    if (override_.ProfilePathOverride.StartsWith("Group:"))
                                        SelectedDayZProfileOption = override_.ProfilePathOverride.Substring("Group:".Length);
                                    else
                                        SelectedDayZProfileOption = "This Server Only";
                                }
                                else
                                    SelectedDayZProfileOption = "Default";
                                
                                // AllServers is shown as "All Profiles". Every other target is
                                // shown as "This Profile".
                                SelectedProfileTargetOption = override_.ProfileTarget == ProfileTarget.AllServers ? "All Profiles" : "This Profile";
                            }
                            else
                            {
                                // No stored override resets all three selections to their neutral
                                // values.
                                SelectedPlayerNameOption = "Default";
                                SelectedDayZProfileOption = "Default";
                                SelectedProfileTargetOption = "This Profile";
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load profile override settings");
            }
        }

        /// <summary>
        /// Only the left button starts a drag, because Window.DragMove requires the left mouse
        /// button to be pressed.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal. A minimized window goes to maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the ShowDialog caller that nothing was saved from this
            // dialog.
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Saving happens in order: the profile fields are set and persisted through UpdateAsync,
        /// then the override is saved. If the override step throws, the profile update is already
        /// stored and the dialog stays open showing the error.
        /// </summary>
        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save settings
                var versionType = Enum.TryParse<DayZVersionType>(SelectedDayZVersionOption, true, out var parsed)
                    ? parsed
                    : DayZVersionType.Retail;
                // versionType comes from the case-insensitive parse above. "Experimental" gives
                // DayZVersionType.Experimental, and an unparsable string falls back to Retail.
                Profile.DayZVersionType = versionType;
                Profile.ExtraArgs = ExtraArgs ?? string.Empty;

                // Save profile options
                int? serverGroupId = null;
                // If the service is null or the name lookup returns nothing, serverGroupId stays
                // null. The profile's existing group is then cleared rather than kept.
                if (!string.IsNullOrEmpty(SelectedServerGroupOption) && SelectedServerGroupOption != "Default" && _serverGroupService != null)
                {
                    var group = await _serverGroupService.GetGroupByNameAsync(SelectedServerGroupOption);
                    serverGroupId = group?.Id;
                }
                Profile.ServerGroupId = serverGroupId;

                // Update mod update behavior override
                FixModsBehavior? fixModsBehavior = SelectedModUpdateOption switch
                {
                    "Manual" => FixModsBehavior.Manual,
                    "Auto Update" => FixModsBehavior.AutoUpdate,
                    "Auto Skip" => FixModsBehavior.AutoSkip,
                    _ => null
                };
                // Unknown strings and "Use Default" both give null, which removes any stored
                // override.
                Profile.FixModsBehaviorOverride = fixModsBehavior;

                Profile.AutoLaunchAfterFix = AutoLaunchAfterFix;

                // Persisted before the local server lookup, so the profile changes survive even if
                // the steps below stop early.
                await _profileService.UpdateAsync(Profile);

                // The same get-or-create call as in LoadProfileOverrideSettings, so the Id matches
                // the one used to load the override.
                var localServer = await _profileService.GetOrCreateLocalLaunchServerAsync(Profile.Id, Profile.Name);
                if (localServer == null)
                {
                    // The profile update above is already saved at this point, yet the dialog
                    // reports false to its caller.
                    _logger.LogError("Failed to get or create local launch server entry");
                    DialogResult = false;
                    Close();
                    return;
                }

                if (_serverProfileOverrideService != null && _steamAccountService != null && _customSteamworksService != null)
                {
                    var steamId = _customSteamworksService.GetCurrentUserSteamID64();
                    // With no Steam user or no stored account, the override is left untouched and
                    // the dialog still closes with true.
                    if (steamId != 0)
                    {
                        var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                        if (steamAccount != null)
                        {
                            string? usernameOverride = null;
                            int? playerNameId = null;
                            // A name matching a stored PlayerName is saved by its Id. Any other
                            // text is saved as usernameOverride. "Default" and "New..." leave both
                            // null.
                            if (!string.IsNullOrEmpty(SelectedPlayerNameOption) && SelectedPlayerNameOption != "Default" && SelectedPlayerNameOption != "New...")
                            {
                                var playerNames = (await _serverProfileOverrideService.GetPlayerNamesAsync()).ToList();
                                var existingPlayerName = playerNames.FirstOrDefault(pn => pn.Name == SelectedPlayerNameOption);
                                if (existingPlayerName != null)
                                    playerNameId = existingPlayerName.Id;
                                else
                                    usernameOverride = SelectedPlayerNameOption;
                            }
                            
                            string? profilePathOverride = null;
                            // Example: "This Server Only" stores "Enhanced", and a group named
                            // "Alpha" stores "Group:Alpha". LoadProfileOverrideSettings reverses
                            // these exact forms.
                            if (!string.IsNullOrEmpty(SelectedDayZProfileOption) && SelectedDayZProfileOption != "Default")
                            {
                                if (SelectedDayZProfileOption == "This Server Only")
                                    profilePathOverride = "Enhanced";
                                else
                                    profilePathOverride = $"Group:{SelectedDayZProfileOption}";
                            }
                            
                            var profileTarget = SelectedProfileTargetOption == "All Profiles" 
                                ? ProfileTarget.AllServers 
                                : ProfileTarget.ThisServer;

                            // Null arguments carry the "Default" choices, so the service receives
                            // the full state of the override rather than only changed parts.
                            await _serverProfileOverrideService.SaveOverrideAsync(
                                steamAccount.Id,
                                localServer.Id,
                                usernameOverride,
                                profilePathOverride,
                                playerNameId,
                                profileTarget);
                        }
                    }
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open after an error so the user can retry or cancel.
                _logger.LogError(ex, "Failed to save profile options");
                StyledMessageDialog.Show($"Failed to save profile options: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Choosing the "New Group..." placeholder opens the inline name input. Any other choice
        /// hides it.
        /// </summary>
        private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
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

        /// <summary>
        /// Enter creates the group. Escape hides the input and sets the selection back to
        /// "Default".
        /// </summary>
        private async void NewGroupNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await CreateNewGroupAsync();
            }
            else if (e.Key == Key.Escape)
            {
                NewGroupInputPanel.Visibility = Visibility.Collapsed;
                SelectedServerGroupOption = "Default";
            }
        }

        private async System.Threading.Tasks.Task CreateNewGroupAsync()
        {
            // Whitespace-only input is rejected first. The trimmed name must be at most 64
            // characters, so a 70-character name is refused before any service call.
            if (string.IsNullOrWhiteSpace(NewGroupName))
            {
                StyledMessageDialog.Show("Please enter a group name.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NewGroupNameTextBox.Focus();
                return;
            }

            string groupName = NewGroupName.Trim();
            if (groupName.Length > 64)
            {
                StyledMessageDialog.Show("Group name must be 64 characters or less.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NewGroupNameTextBox.Focus();
                return;
            }

            if (_serverGroupService == null)
            {
                StyledMessageDialog.Show("Server group service not available.", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The returned group is used directly for display. Its GroupName is what gets
                // added to the three lists below.
                var newGroup = await _serverGroupService.CreateServerGroupAsync(groupName);

                // Update UI on dispatcher thread
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    // Inserts before the trailing "New Group..." entry. For example, ["A", "New
                    // Group..."] becomes ["A", "B", "New Group..."], and the new group is then
                    // selected.
                    ServerGroupOptions.Insert(ServerGroupOptions.Count - 1, newGroup.GroupName);
                    SelectedServerGroupOption = newGroup.GroupName;

                    // These lists have no trailing placeholder, so the new name is simply appended
                    // at the end.
                    DayZProfileOptions.Add(newGroup.GroupName);
                    ProfileTargetOptions.Add(newGroup.GroupName);

                    NewGroupInputPanel.Visibility = Visibility.Collapsed;
                    NewGroupName = string.Empty;
                });

                _logger.LogInformation("Created new server group: {GroupName}", newGroup.GroupName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating new server group");
                StyledMessageDialog.Show($"Failed to create server group: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                NewGroupNameTextBox.Focus();
            }
        }

        /// <summary>
        /// Same pattern as the group selector: the "New..." placeholder opens the inline
        /// player-name input.
        /// </summary>
        private void PlayerNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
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

        private void NewPlayerNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The task is discarded rather than awaited. CreateNewPlayerNameAsync catches its
                // own exceptions, so failures are still logged and shown.
                _ = CreateNewPlayerNameAsync();
            }
        }

        private async System.Threading.Tasks.Task CreateNewPlayerNameAsync()
        {
            // A null value is treated as empty, and the text is trimmed before checking. For
            // example, "  Bob  " becomes "Bob", and the 24-character limit applies after trimming.
            string name = (NewPlayerName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                StyledMessageDialog.Show("Player name cannot be empty.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (name.Length > 24)
            {
                StyledMessageDialog.Show("Player name cannot exceed 24 characters.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All three services are required even though the Steam account is only checked for
            // existence. It is not passed to CreatePlayerNameAsync.
            if (_serverProfileOverrideService == null || _steamAccountService == null || _customSteamworksService == null)
            {
                StyledMessageDialog.Show("Services not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var steamId = _customSteamworksService.GetCurrentUserSteamID64();
                if (steamId == 0)
                {
                    StyledMessageDialog.Show("Steam account not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                if (steamAccount == null)
                {
                    StyledMessageDialog.Show("Steam account not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A null result leaves the list and selection unchanged and shows no message.
                var createdName = await _serverProfileOverrideService.CreatePlayerNameAsync(name);
                if (createdName != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        // The Contains check prevents a duplicate entry. A new name goes just
                        // before the trailing "New..." placeholder and is then selected.
                        if (!PlayerNameOptions.Contains(name))
                        {
                            var insertIndex = PlayerNameOptions.Count - 1;
                            PlayerNameOptions.Insert(insertIndex, name);
                        }
                        SelectedPlayerNameOption = name;
                        NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                        NewPlayerName = string.Empty;
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create player name");
                StyledMessageDialog.Show($"Failed to create player name: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ProfileTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters need not pass it
        /// explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no event when the value is unchanged. Assigning the same string
        /// again therefore does not notify bindings. Otherwise it stores the value, raises
        /// PropertyChanged and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

    }
}
