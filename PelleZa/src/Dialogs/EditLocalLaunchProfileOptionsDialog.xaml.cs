/*
 * Edits one local launch profile plus the current Steam account's server override for that
 * profile's local launch server. The window is its own data context, so the XAML combo boxes bind
 * to the option lists and Selected… properties here, and SetProperty raises change notifications.
 * The constructor fills the lists with localized labels, loads groups and player names, and then
 * starts an async load of the saved override. Choices are held as display strings and only mapped
 * back to enums, ids and override strings when OK is pressed. That handler saves the profile first
 * and then the override. Inline panels let the user create a server group or player name, which is
 * inserted into the lists at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog for editing Local Launch profile options
    /// </summary>
    public partial class EditLocalLaunchProfileOptionsDialog : System.Windows.Window, INotifyPropertyChanged
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<EditLocalLaunchProfileOptionsDialog> _logger;
        private readonly ServerProfileOverrideService _serverProfileOverrideService;
        private readonly ServerGroupService _serverGroupService;
        private readonly SteamAccountService _steamAccountService;
        private readonly CustomSteamworksService _customSteamworksService;
        private readonly LocalLaunchProfileService _profileService;
        /// <summary>
        /// Fetched from the application's service provider rather than injected; when it is absent,
        /// Localize returns every fallback text unchanged.
        /// </summary>
        private readonly ILocalizationService? _localizationService;
        /// <summary>
        /// These labels are both the visible combo items and the markers compared against on save.
        /// Selections are matched by their displayed text, so mapping back to enums, ids and
        /// override strings depends on these exact strings.
        /// </summary>
        private readonly string _optionDefault;
        private readonly string _optionNew;
        private readonly string _optionNewGroup;
        private readonly string _optionUseDefault;
        private readonly string _optionManual;
        private readonly string _optionAutoUpdate;
        private readonly string _optionAutoSkip;
        private readonly string _optionThisProfile;
        private readonly string _optionAllProfiles;
        private readonly string _optionThisServer;
        private readonly string _optionThisServerOnly;
        private readonly string _optionRetail;
        private readonly string _optionExperimental;
        private readonly string _optionInternal;

        /// <summary>
        /// The entity is changed in place when OK is pressed and passed to UpdateAsync, so the
        /// caller's instance carries the new values afterwards.
        /// </summary>
        public LocalLaunchProfile Profile { get; }

        // DayZ Version options
        public ObservableCollection<string> DayZVersionOptions { get; } = new();
        private string _selectedDayZVersionOption = string.Empty;
        public string SelectedDayZVersionOption
        {
            get => _selectedDayZVersionOption;
            set => SetProperty(ref _selectedDayZVersionOption, value);
        }

        // Extra Args
        private string _extraArgs = string.Empty;
        public string ExtraArgs
        {
            get => _extraArgs;
            set => SetProperty(ref _extraArgs, value);
        }

        // Server Group options
        public ObservableCollection<string> ServerGroupOptions { get; } = new();
        private string _selectedServerGroupOption = string.Empty;
        public string SelectedServerGroupOption
        {
            get => _selectedServerGroupOption;
            set => SetProperty(ref _selectedServerGroupOption, value);
        }
        private string _newGroupName = string.Empty;
        public string NewGroupName
        {
            get => _newGroupName;
            set => SetProperty(ref _newGroupName, value);
        }

        // Player Name options
        public ObservableCollection<string> PlayerNameOptions { get; } = new();
        private string _selectedPlayerNameOption = string.Empty;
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

        // DayZ Profile options
        public ObservableCollection<string> DayZProfileOptions { get; } = new();
        private string _selectedDayZProfileOption = string.Empty;
        public string SelectedDayZProfileOption
        {
            get => _selectedDayZProfileOption;
            set => SetProperty(ref _selectedDayZProfileOption, value);
        }

        // Profile Target options
        public ObservableCollection<string> ProfileTargetOptions { get; } = new();
        private string _selectedProfileTargetOption = string.Empty;
        public string SelectedProfileTargetOption
        {
            get => _selectedProfileTargetOption;
            set => SetProperty(ref _selectedProfileTargetOption, value);
        }

        // Mod Update options (displayed text vs FixModsBehavior enum mapping)
        public ObservableCollection<string> ModUpdateOptions { get; } = new();
        /// <summary>
        /// Holds display text. OkButton_Click turns it into a nullable FixModsBehavior, where null
        /// stands for Use Default.
        /// </summary>
        private string _selectedModUpdateOption = string.Empty;
        public string SelectedModUpdateOption
        {
            get => _selectedModUpdateOption;
            set => SetProperty(ref _selectedModUpdateOption, value);
        }

        // Auto launch after fix mods
        private bool _autoLaunchAfterFix;
        public bool AutoLaunchAfterFix
        {
            get => _autoLaunchAfterFix;
            set => SetProperty(ref _autoLaunchAfterFix, value);
        }

        /// <summary>
        /// Profile, profile service, service provider and logger are required and throw
        /// ArgumentNullException when null. The four services after them are optional, and each
        /// loading or saving step checks the ones it needs and quietly skips its work when any is
        /// missing.
        /// </summary>
        public EditLocalLaunchProfileOptionsDialog(
            LocalLaunchProfile profile,
            LocalLaunchProfileService profileService,
            IServiceProvider serviceProvider,
            ILogger<EditLocalLaunchProfileOptionsDialog> logger,
            ServerGroupService? serverGroupService = null,
            ServerProfileOverrideService? serverProfileOverrideService = null,
            SteamAccountService? steamAccountService = null,
            CustomSteamworksService? customSteamworksService = null)
        {
            // Profile must be set before the switches below read its version and mod-update
            // settings.
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serverGroupService = serverGroupService;
            _serverProfileOverrideService = serverProfileOverrideService;
            _steamAccountService = steamAccountService;
            _customSteamworksService = customSteamworksService;

            // Get localization service
            _localizationService = (System.Windows.Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

            // Initialize localized option labels
            _optionDefault = Localize("Common_Option_Default", "Default");
            // The localization service is assigned just above these calls, so every label lookup
            // can use it.
            _optionNew = Localize("Common_Option_New", "New...");
            _optionNewGroup = Localize("Common_Option_NewGroup", "New Group...");
            _optionUseDefault = Localize("Common_Option_UseDefault", "Use Default");
            _optionManual = Localize("Settings_FixMods_Manual", "Manual");
            _optionAutoUpdate = Localize("Settings_FixMods_AutoUpdate", "Auto Update");
            _optionAutoSkip = Localize("Settings_FixMods_AutoSkip", "Auto Skip");
            _optionThisProfile = Localize("Common_Option_ThisProfile", "This Profile");
            _optionAllProfiles = Localize("Common_Option_AllProfiles", "All Profiles");
            _optionThisServer = Localize("Common_Option_ThisServer", "This Server");
            _optionThisServerOnly = Localize("Common_Option_ThisServerOnly", "This Server Only");
            _optionRetail = Localize("About_Track_Retail", "Retail");
            _optionExperimental = Localize("DayZVersion_Experimental", "Experimental");
            _optionInternal = Localize("DayZVersion_Internal", "Internal");

            // DataContext is set after InitializeComponent, so the bindings attach to this
            // instance and pick up the values assigned below through property change
            // notifications.
            InitializeComponent();
            DataContext = this;

            // DayZ Version options
            DayZVersionOptions.Clear();
            DayZVersionOptions.Add(_optionRetail);
            DayZVersionOptions.Add(_optionExperimental);
            DayZVersionOptions.Add(_optionInternal);
            // An unrecognised version value falls back to the Retail label, so on save the profile
            // is stored as Retail.
            SelectedDayZVersionOption = Profile.DayZVersionType switch
            {
                DayZVersionType.Retail => _optionRetail,
                DayZVersionType.Experimental => _optionExperimental,
                DayZVersionType.Internal => _optionInternal,
                _ => _optionRetail
            };

            // ModUpdate options
            ModUpdateOptions.Clear();
            ModUpdateOptions.Add(_optionUseDefault);
            ModUpdateOptions.Add(_optionManual);
            ModUpdateOptions.Add(_optionAutoUpdate);
            ModUpdateOptions.Add(_optionAutoSkip);

            // A null override or any value not listed selects Use Default. On save, that label
            // turns back into null.
            SelectedModUpdateOption = Profile.FixModsBehaviorOverride switch
            {
                FixModsBehavior.Manual => _optionManual,
                FixModsBehavior.AutoUpdate => _optionAutoUpdate,
                FixModsBehavior.AutoSkip => _optionAutoSkip,
                _ => _optionUseDefault
            };

            // Copies the flag into the bound property, so the checkbox shows the stored value
            // until OK writes it back.
            AutoLaunchAfterFix = Profile.AutoLaunchAfterFix;

            // ProfileTarget initial options (will be updated when groups load)
            ProfileTargetOptions.Clear();
            // This two-item list is what the user sees if loading the groups fails or the services
            // are missing; otherwise LoadProfileOptions rebuilds it with the group names appended.
            ProfileTargetOptions.Add(_optionThisProfile);
            ProfileTargetOptions.Add(_optionAllProfiles);

            // Load extra parameters
            ExtraArgs = Profile.ExtraArgs ?? string.Empty;

            // Load server group options and server-specific overrides
            LoadProfileOptions();
            // Must follow LoadProfileOptions, because it selects entries, such as group names,
            // that only exist after the lists have been filled.
            LoadProfileOverrideSettings();
        }

        /// <summary>
        /// Runs synchronously inside the constructor. It waits for both queries and then rebuilds
        /// the group, player name, DayZ profile and target lists from one shared group result.
        /// </summary>
        private void LoadProfileOptions()
        {
            // Both services are needed, so if either is missing, every list except the target list
            // stays empty.
            if (_serverGroupService == null || _serverProfileOverrideService == null)
                return;

            try
            {
                // Both queries are started before the wait, so they can run at the same time.
                var groupsTask = _serverGroupService.GetAllServerGroupsAsync();
                var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();

                // Blocks until both tasks finish. A failure in either one surfaces as an
                // exception, caught below, and the lists then stay as they were.
                Task.WaitAll(groupsTask, playerNamesTask);

                var groups = groupsTask.Result;
                var playerNames = playerNamesTask.Result;

                // Dispatcher.Invoke runs the delegate at once when called on the UI thread, which
                // the constructor is; the ObservableCollections must be changed on that thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Update Server Group options
                    ServerGroupOptions.Clear();
                    foreach (var group in groups)
                    {
                        ServerGroupOptions.Add(group.GroupName);
                    }
                    // The New Group label is kept last. ServerGroupComboBox_SelectionChanged
                    // watches for it, and CreateNewGroupAsync inserts new groups just before it.
                    ServerGroupOptions.Add(_optionNewGroup);

                    // Update Player Name options
                    PlayerNameOptions.Clear();
                    // Default comes first and New last. Neither label is saved as a name, because
                    // OkButton_Click treats both as no player name.
                    PlayerNameOptions.Add(_optionDefault);
                    foreach (var playerName in playerNames)
                    {
                        PlayerNameOptions.Add(playerName.Name);
                    }
                    PlayerNameOptions.Add(_optionNew);

                    // Update DayZ Profile options
                    DayZProfileOptions.Clear();
                    DayZProfileOptions.Add(_optionDefault);
                    // This label is saved as the profile path "Enhanced", and group entries are
                    // saved as "Group:" followed by the group name.
                    DayZProfileOptions.Add(_optionThisServerOnly);
                    foreach (var group in groups)
                    {
                        DayZProfileOptions.Add(group.GroupName);
                    }

                    // Update Profile Target options
                    ProfileTargetOptions.Clear();
                    // The first two entries map to ProfileTarget values on save. The group names
                    // added after them are saved as ThisProfile, because only the All Profiles
                    // label is checked.
                    ProfileTargetOptions.Add(_optionThisProfile);
                    ProfileTargetOptions.Add(_optionAllProfiles);
                    foreach (var group in groups)
                    {
                        ProfileTargetOptions.Add(group.GroupName);
                    }
                });
            }
            catch (Exception ex)
            {
                // Only logged. The dialog still opens with whatever the lists held before the
                // failure.
                _logger.LogError(ex, "Failed to load profile options");
            }
        }

        /// <summary>
        /// async void, started from the constructor. The code runs synchronously up to the first
        /// await, and the rest resumes later, so the selections can change after the window is
        /// already showing. Every early return leaves the player name, DayZ profile and target
        /// selections empty.
        /// </summary>
        private async void LoadProfileOverrideSettings()
        {
            // All four services are needed, because the override is keyed by Steam account id and
            // local server id.
            if (_serverGroupService == null || _serverProfileOverrideService == null || _steamAccountService == null || _customSteamworksService == null)
                return;

            try
            {
                // If the profile already has a ServerGroupId, resolve the group name immediately
                if (Profile.ServerGroupId.HasValue && Profile.ServerGroupId.Value > 1)
                {
                    // Only ids greater than 1 are looked up. A group that is not found shows the
                    // Default label, which OkButton_Click saves as a null ServerGroupId.
                    var profileGroup = await _serverGroupService.GetGroupByIdAsync(Profile.ServerGroupId.Value);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectedServerGroupOption = profileGroup?.GroupName ?? _optionDefault;
                    });
                }

                // The same call is made again on save, so both paths use the same local server
                // entry for this profile's id and name.
                var localServer = await _profileService.GetOrCreateLocalLaunchServerAsync(Profile.Id, Profile.Name);
                if (localServer == null)
                    return;

                // Zero means no current Steam user id is available; without one, no account and no
                // override can be found.
                var steamId64 = _customSteamworksService.GetCurrentUserSteamID64();
                if (steamId64 == 0)
                    return;

                var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId64);
                if (steamAccount == null)
                    return;

                // The saved override for this account and this local server; null when none has
                // been stored yet.
                var existingOverride = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, localServer.Id);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Delegates passed to Dispatcher.Invoke keep changes to the bound properties
                    // on the dispatcher thread, whatever thread the await resumed on.
                    if (existingOverride != null)
                    {
                        // Load UsernameOverride (priority) or PlayerName
                        if (!string.IsNullOrEmpty(existingOverride.UsernameOverride))
                        {
                            // A free-text username wins over a linked PlayerName record. This
                            // mirrors the save path, which writes a username only when the typed
                            // name has no stored record.
                            SelectedPlayerNameOption = existingOverride.UsernameOverride;
                        }
                        else if (existingOverride.PlayerName != null)
                        {
                            SelectedPlayerNameOption = existingOverride.PlayerName.Name;
                        }
                        else
                        {
                            SelectedPlayerNameOption = _optionDefault;
                        }

                        // Load ProfilePathOverride
                        if (!string.IsNullOrEmpty(existingOverride.ProfilePathOverride))
                        {
                            // Reverses the save format. For example, "Group:Friends" minus its
                            // six-character prefix selects "Friends", and any other non-empty
                            // path, such as "Enhanced", selects This Server Only.
                            if (existingOverride.ProfilePathOverride.StartsWith("Group:", StringComparison.Ordinal))
                            {
                                var groupName = existingOverride.ProfilePathOverride.Substring(6);
                                SelectedDayZProfileOption = groupName;
                            }
                            else
                            {
                                SelectedDayZProfileOption = _optionThisServerOnly;
                            }
                        }
                        else
                        {
                            SelectedDayZProfileOption = _optionDefault;
                        }

                        // Load ProfileTarget
                        SelectedProfileTargetOption = existingOverride.ProfileTarget == ProfileTarget.AllProfiles
                            ? _optionAllProfiles
                            : _optionThisProfile;
                    }
                    else
                    {
                        // Set defaults
                        SelectedPlayerNameOption = _optionDefault;
                        // With no override saved, the choices match what OkButton_Click stores as
                        // nulls and ThisProfile.
                        SelectedDayZProfileOption = _optionDefault;
                        SelectedProfileTargetOption = _optionThisProfile;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load profile override settings");
            }
        }

        /// <summary>
        /// DragMove needs the left button to be held down, so presses with other buttons are
        /// ignored.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Switches between Maximized and Normal; a Minimized window becomes Maximized.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// A false DialogResult tells the caller the edits were cancelled; nothing is written to
        /// the profile or the override.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Escape also runs this handler, because the Cancel button is marked IsCancel.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The steps run in order: it copies the choices onto Profile, saves it, then writes the
        /// account's override for the local server and closes with true. A failure anywhere leaves
        /// the dialog open with an error message. Steps already done stay done, and Profile may
        /// already have been changed in memory.
        /// </summary>
        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Update DayZVersionType
                var dayZVersionType = MapDayZVersionOption(SelectedDayZVersionOption);
                // MapDayZVersionOption compares case-insensitively and returns Retail for anything
                // it does not recognise.
                Profile.DayZVersionType = dayZVersionType;

                // Update extra parameters
                Profile.ExtraArgs = ExtraArgs ?? string.Empty;

                // Resolve ServerGroupId from selected group name
                int? selectedServerGroupId = null;
                // An empty selection or the Default label means no group. A name that is no longer
                // in the database also gives null, because group?.Id is null.
                if (!string.IsNullOrEmpty(SelectedServerGroupOption) && SelectedServerGroupOption != _optionDefault && _serverGroupService != null)
                {
                    var group = await _serverGroupService.GetGroupByNameAsync(SelectedServerGroupOption);
                    selectedServerGroupId = group?.Id;
                }
                // Keep LocalLaunchProfile.ServerGroupId in sync so it's always persisted on profile save
                Profile.ServerGroupId = selectedServerGroupId;

                // Update ModUpdate behavior — null when "Use Default" is selected
                var modUpdateValue = SelectedModUpdateOption switch
                {
                    var s when s == _optionManual => (FixModsBehavior?)FixModsBehavior.Manual,
                    var s when s == _optionAutoUpdate => (FixModsBehavior?)FixModsBehavior.AutoUpdate,
                    var s when s == _optionAutoSkip => (FixModsBehavior?)FixModsBehavior.AutoSkip,
                    _ => null
                };
                // The switch compares against the localized labels, so Use Default, or any
                // unmatched text, stores null.
                Profile.FixModsBehaviorOverride = modUpdateValue;

                // Persist auto launch after fix flag
                Profile.AutoLaunchAfterFix = AutoLaunchAfterFix;

                // The profile is saved before the override. If the later steps fail or return
                // early, these profile changes stay saved.
                await _profileService.UpdateAsync(Profile);

                // Save PlayerName override to LocalLaunchServer, and group override to Server if group is set
                var localServer = await _profileService.GetOrCreateLocalLaunchServerAsync(Profile.Id, Profile.Name);
                // Here the profile has already been saved, but the dialog reports false and no
                // override is written.
                if (localServer == null)
                {
                    // This path only logs the failure and shows the user no message.
                    _logger.LogError("Failed to get or create local launch server entry");
                    DialogResult = false;
                    Close();
                    return;
                }

                // If any service is missing, or no Steam id or account is found, the override is
                // skipped, yet the dialog still closes with true.
                if (_serverProfileOverrideService != null && _steamAccountService != null && _customSteamworksService != null)
                {
                    var steamId64 = _customSteamworksService.GetCurrentUserSteamID64();
                    if (steamId64 != 0)
                    {
                        var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId64);
                        if (steamAccount != null)
                        {
                            // Both values stay null for Default and New..., which clears any name
                            // override. Only one of the two is set at a time.
                            string? usernameOverride = null;
                            int? playerNameId = null;
                            if (!string.IsNullOrEmpty(SelectedPlayerNameOption) && SelectedPlayerNameOption != _optionDefault && SelectedPlayerNameOption != _optionNew)
                            {
                                var playerNames = await _serverProfileOverrideService.GetPlayerNamesAsync();
                                // Exact, case-sensitive name match. A selection with a stored
                                // record is saved by id; any other text, such as a username loaded
                                // from an older override, is saved as a free-text username.
                                var selectedPlayerName = playerNames.FirstOrDefault(pn => pn.Name == SelectedPlayerNameOption);
                                if (selectedPlayerName != null)
                                    playerNameId = selectedPlayerName.Id;
                                else
                                    usernameOverride = SelectedPlayerNameOption;
                            }

                            // Null for Default. This Server Only is written as "Enhanced", and a
                            // group as "Group:" plus its name, which is the format
                            // LoadProfileOverrideSettings reads back.
                            string? profilePathOverride = null;
                            if (!string.IsNullOrEmpty(SelectedDayZProfileOption) && SelectedDayZProfileOption != _optionDefault)
                            {
                                if (SelectedDayZProfileOption == _optionThisServerOnly)
                                    profilePathOverride = "Enhanced";
                                else
                                    profilePathOverride = "Group:" + SelectedDayZProfileOption;
                            }

                            // Only the All Profiles label maps to AllProfiles. This Profile and
                            // any group name from the Apply To list are stored as ThisProfile.
                            var profileTarget = SelectedProfileTargetOption == _optionAllProfiles
                                ? Data.Entities.ProfileTarget.AllProfiles
                                : Data.Entities.ProfileTarget.ThisProfile;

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

                // Reached only when the profile save succeeded; the override write may have been
                // skipped by the checks above.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open after the error, so the user can change the selections and
                // press OK again.
                _logger.LogError(ex, "Failed to save profile options");
                DialogHelper.ShowError(string.Format(Localize("Message_ProfileOptions_SaveFailed_Format", "Failed to save profile options: {0}"), ex.Message), "Common_Error");
            }
        }
        /// <summary>
        /// Shows the inline creation panel only while the New Group label is selected, and clears
        /// any earlier input each time it opens.
        /// </summary>
        private void ServerGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedServerGroupOption == _optionNewGroup)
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
        /// Enter creates the group. Escape hides the panel and selects the Default label, which
        /// OkButton_Click saves as no group.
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
                SelectedServerGroupOption = _optionDefault;
            }
        }

        /// <summary>
        /// Validates the trimmed name, creates the group, and then adds it to all three lists that
        /// hold group names, so it can be chosen at once in each one.
        /// </summary>
        private async Task CreateNewGroupAsync()
        {
            // Checked before trimming, so input made only of whitespace is rejected here rather
            // than reaching the length check.
            if (string.IsNullOrWhiteSpace(NewGroupName))
            {
                DialogHelper.ShowWarning("Message_ProfileOptions_GroupNameRequired", "Title_ValidationError");
                NewGroupNameTextBox.Focus();
                return;
            }

            var trimmedName = NewGroupName.Trim();
            // The limit applies after trimming. For example, "  Alpha  " becomes "Alpha" with 5
            // characters and passes, while a 70-character name is rejected.
            if (trimmedName.Length > 64)
            {
                DialogHelper.ShowWarning("Message_ProfileOptions_GroupNameTooLong", "Title_ValidationError");
                NewGroupNameTextBox.Focus();
                return;
            }

            if (_serverGroupService == null)
            {
                DialogHelper.ShowError("Message_ProfileOptions_GroupServiceUnavailable", "Common_Error");
                return;
            }

            try
            {
                // The group is saved right away, independent of OK. Cancelling the dialog later
                // does not remove it.
                var newGroup = await _serverGroupService.CreateServerGroupAsync(trimmedName);

                // Position Count - 1 keeps the New Group label last in the server group list; the
                // DayZ profile and target lists have no such label, so the group goes at their end.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Insert before the "New Group..." entry
                    ServerGroupOptions.Insert(ServerGroupOptions.Count - 1, newGroup.GroupName);
                    // Selecting the new group raises SelectionChanged; the name is no longer the
                    // New Group label, so the panel is collapsed.
                    SelectedServerGroupOption = newGroup.GroupName;

                    // Add to DayZ Profile options
                    DayZProfileOptions.Add(newGroup.GroupName);

                    // Add to Profile Target options
                    ProfileTargetOptions.Add(newGroup.GroupName);

                    NewGroupInputPanel.Visibility = Visibility.Collapsed;
                    NewGroupName = string.Empty;
                });

                // Logged only after the lists have been updated.
                _logger.LogInformation("Created new server group: {GroupName}", newGroup.GroupName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating new server group");
                DialogHelper.ShowError(string.Format(Localize("Message_ProfileOptions_CreateGroupFailed_Format", "Failed to create server group: {0}"), ex.Message), "Common_Error");
                NewGroupNameTextBox.Focus();
            }
        }

        /// <summary>
        /// Mirrors the group handler: the New label opens the inline panel and clears any earlier
        /// input.
        /// </summary>
        private void PlayerNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedPlayerNameOption == _optionNew)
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
        /// Only Enter is handled. The returned task is discarded, because CreateNewPlayerNameAsync
        /// catches and reports its own errors inside its try block.
        /// </summary>
        private void NewPlayerNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _ = CreateNewPlayerNameAsync();
            }
        }

        /// <summary>
        /// Creates a stored player name and selects it. On OK, the name is found in
        /// GetPlayerNamesAsync, so it is saved as a PlayerName id rather than as a free-text
        /// username.
        /// </summary>
        private async Task CreateNewPlayerNameAsync()
        {
            // A null input is treated as empty, so the whitespace check below catches it.
            var name = (NewPlayerName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                DialogHelper.ShowWarning("Message_ProfileOptions_PlayerNameEmpty", "Title_ValidationError");

                return;
            }
            // Counted after trimming. For example, a 25-character name is rejected, and a
            // 24-character one is accepted.
            if (name.Length > 24)
            {
                DialogHelper.ShowWarning("Message_ProfileOptions_PlayerNameTooLong", "Title_ValidationError");

                return;
            }

            // The same three services the save path uses for the override are required here, even
            // though only the override service creates the name.
            if (_serverProfileOverrideService == null || _steamAccountService == null || _customSteamworksService == null)
            {
                DialogHelper.ShowError("Message_ProfileOptions_ServicesUnavailable", "Common_Error");

                return;
            }

            try
            {
                // A Steam account must be found before a name is created, so the same account
                // checks the save path uses fail here first, with their own messages.
                var steamId64 = _customSteamworksService.GetCurrentUserSteamID64();
                if (steamId64 == 0)
                {
                    DialogHelper.ShowError("Message_ProfileOptions_SteamUnavailable", "Common_Error");

                    return;
                }
                var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId64);
                if (steamAccount == null)
                {
                    DialogHelper.ShowError("Message_ProfileOptions_SteamAccountNotFound", "Common_Error");
                    return;
                }

                var playerName = await _serverProfileOverrideService.CreatePlayerNameAsync(name);
                // A null result ends the method without any message and leaves the panel open.
                if (playerName == null)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The name is added only if it is not already in the list. Insert at Count - 1
                    // keeps the New label last.
                    if (!PlayerNameOptions.Contains(name))
                        PlayerNameOptions.Insert(PlayerNameOptions.Count - 1, name);

                    // Selecting the new name raises SelectionChanged, which collapses the panel as
                    // well.
                    SelectedPlayerNameOption = name;
                    NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                    NewPlayerName = string.Empty;
                });
            }
            catch (Exception ex)
            {
                // The failure message uses the same localization fallback as the other errors, so
                // English text appears when no translation exists.
                _logger.LogError(ex, "Failed to create player name");
                DialogHelper.ShowError(string.Format(Localize("Message_EditServer_CreatePlayerNameFailed_Format", "Failed to create player name: {0}"), ex.Message), "Common_Error");
            }
        }

        private void ProfileTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Raised by SetProperty for the bound Selected…, ExtraArgs, NewGroupName, NewPlayerName
        /// and AutoLaunchAfterFix properties.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters do not pass it by
        /// hand.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no event when the value is unchanged. For example, setting
        /// ExtraArgs to its current text does nothing, while new text updates the field and
        /// notifies the binding.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        /// <summary>
        /// Localization helper with fallback
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            // Without a localization service, every lookup returns its fallback text.
            if (_localizationService == null)
                return fallback;

            var value = _localizationService.GetString(key);
            // An empty result, or one equal to the key itself, counts as untranslated. For
            // example, GetString("Common_Option_New") returning "Common_Option_New" gives
            // "New...".
            return string.IsNullOrWhiteSpace(value) || value == key ? fallback : value;
        }

        /// <summary>
        /// Reverses the labels the constructor shows. Retail needs no check of its own, because it
        /// is also what any other input, including an empty string, returns.
        /// </summary>
        private DayZVersionType MapDayZVersionOption(string option)
        {
            if (string.Equals(option, _optionExperimental, StringComparison.OrdinalIgnoreCase))
                return DayZVersionType.Experimental;
            if (string.Equals(option, _optionInternal, StringComparison.OrdinalIgnoreCase))
                return DayZVersionType.Internal;
            return DayZVersionType.Retail;
        }
    }
}
