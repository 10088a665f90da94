/*
 * Edits one saved Server entry in a WPF window that acts as its own binding source, with change
 * notifications raised through SetProperty and OnPropertyChanged. The constructor copies the
 * server's fields into dialog properties and builds localized option lists. It then starts
 * background loads for overlay overrides, player names and groups, existing profile overrides and
 * the first-run badge, and each load pushes its results back through the dispatcher. Save_Click
 * sanitizes and validates the address and runs server discovery again only when the address
 * changed. It then checks the reboot schedule, writes overlay settings and closes with
 * DialogResult true, leaving the other edited values on the dialog's public properties. Small
 * event handlers keep the password controls, the new player name input and the new group input in
 * step with their option lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Mixers;
using PelleZa.Overlay;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Edit server dialog with enhanced validation and discovery.
    /// </summary>
    public partial class EditServerDialog : Window, INotifyPropertyChanged
    {
        private readonly ValidationService _validationService;
        private readonly SecurityService _securityService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<EditServerDialog> _logger;
        private readonly ServerProfileOverrideService _serverProfileOverrideService;
        private readonly ServerGroupService _serverGroupService;
        private readonly ServerDiscoveryService _serverDiscoveryService;
        private readonly IDataMixer _dataMixer;
        /// <summary>
        /// The address as loaded, before any edit. Save_Click compares the edited address against
        /// it, ignoring case, to decide whether discovery must run again. A null server address is
        /// stored as empty text.
        /// </summary>
        private readonly string _originalServerAddress;
        /// <summary>
        /// Resolved with GetService, so it may be null. InitPortsNewBadgeAsync returns at once when
        /// it is, and the badge stays hidden.
        /// </summary>
        private readonly SettingsService? _settingsService;
        /// <summary>
        /// Optional as well. Without it the overlay fields keep their initial values, and
        /// Save_Click skips writing them.
        /// </summary>
        private readonly OverlaySettingsService? _overlaySettings;
        /// <summary>
        /// Taken from the application's service provider rather than the injected one. When it is
        /// absent, Localize returns every fallback text.
        /// </summary>
        private readonly ILocalizationService? _localizationService;
        /// <summary>
        /// Toggled by AdvancedSettingsButton_Click. The advanced panel's visibility binds to it
        /// through the BooleanToVisibility converter.
        /// </summary>
        private bool _showAdvancedSettings = false;

        public bool ShowAdvancedSettings
        {
            get => _showAdvancedSettings;
            set => SetProperty(ref _showAdvancedSettings, value);
        }

        /// <summary>
        /// These localized texts are built once in the constructor. They serve both as combo items
        /// and as the values that index properties and selection handlers compare against, so a
        /// selection is identified by its text.
        /// </summary>
        private readonly string _optionDefault;
        private readonly string _optionNew;
        private readonly string _optionNewGroup;
        private readonly string _optionUseDefault;
        private readonly string _optionManual;
        private readonly string _optionAutoUpdate;
        private readonly string _optionAutoSkip;
        private readonly string _optionThisServer;
        private readonly string _optionThisServerOnly;
        private readonly string _optionRetail;
        private readonly string _optionExperimental;
        private readonly string _optionInternal;

        /// <summary>
        /// The entity being edited. The constructor reads from it, and the overlay calls, profile
        /// lookups and IsLinkedToDiscovery key on its Id, GroupId and DiscoveredServerId.
        /// </summary>
        public Server Server { get; }
        /// <summary>
        /// These plain properties raise no change notification. Save_Click reads them and rewrites
        /// several of them (address, name and ports) from discovery results.
        /// </summary>
        public string ServerAddress { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int GamePort { get; set; } = 2302;
        public int QueryPort { get; set; } = 2303;
        public bool AllowNameOverride { get; set; } = true;
        public bool UseDiscoverName { get; set; } = false;
        /// <summary>
        /// Seeded from Server.Password and pushed into the PasswordBox by the constructor.
        /// Save_Click reads the box back into this property because the box is not data-bound.
        /// </summary>
        public string ServerPassword { get; set; } = string.Empty;
        /// <summary>
        /// Holds the reboot base time as local HH:mm text, converted from the stored UTC value by
        /// ConvertUtcBaseTimeToLocal.
        /// </summary>
        public string RebootBaseTimeLocal { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text so that an empty box means no schedule. Save_Click parses it and requires a
        /// positive whole number.
        /// </summary>
        public string RebootIntervalMinutesText { get; set; } = string.Empty;
        private string _overlayTemplateOverride = string.Empty;
        public string OverlayTemplateOverride
        {
            get => _overlayTemplateOverride;
            set => SetProperty(ref _overlayTemplateOverride, value);
        }

        private string _overlayEffectiveHint = string.Empty;
        public string OverlayEffectiveHint
        {
            get => _overlayEffectiveHint;
            set => SetProperty(ref _overlayEffectiveHint, value);
        }

        /// <summary>
        /// Combo index for a three-state override: 0 is use default (null), 1 is on (true) and 2 is
        /// off (false). LoadOverlayOverrideAsync and Save_Click convert between the index and the
        /// nullable value.
        /// </summary>
        private int _overlayEnableIndex;
        public int OverlayEnableIndex
        {
            get => _overlayEnableIndex;
            set => SetProperty(ref _overlayEnableIndex, value);
        }

        private int _overlayRebootWarnColourIndex;
        public int OverlayRebootWarnColourIndex
        {
            get => _overlayRebootWarnColourIndex;
            set => SetProperty(ref _overlayRebootWarnColourIndex, value);
        }

        private int _overlayRebootWarnSoundIndex;
        public int OverlayRebootWarnSoundIndex
        {
            get => _overlayRebootWarnSoundIndex;
            set => SetProperty(ref _overlayRebootWarnSoundIndex, value);
        }

        private string _overlayRebootWarnMinutesText = string.Empty;
        public string OverlayRebootWarnMinutesText
        {
            get => _overlayRebootWarnMinutesText;
            // A null value is stored as empty text, so Save_Click's int.TryParse sees empty input,
            // and empty input yields no override.
            set => SetProperty(ref _overlayRebootWarnMinutesText, value ?? string.Empty);
        }

        /// <summary>
        /// One backing field serves both radio-button properties, so they can never both be true.
        /// Each setter raises change events for both names so the other radio button refreshes too.
        /// </summary>
        private bool _showRebootAsCountdown;

        public bool ShowRebootAsTime
        {
            get => !_showRebootAsCountdown;
            set
            {
                // Comparing the derived value first means that setting the current state again
                // raises no events.
                if (ShowRebootAsTime == value) return;
                _showRebootAsCountdown = !value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowRebootAsCountdown));
            }
        }

        public bool ShowRebootAsCountdown
        {
            get => _showRebootAsCountdown;
            set
            {
                if (_showRebootAsCountdown == value) return;
                _showRebootAsCountdown = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowRebootAsTime));
            }
        }
        public ObservableCollection<string> DayZVersionOptions { get; set; } = new();
        /// <summary>
        /// Holds the localized build text rather than an enum value. DayZBuildIndex maps it to and
        /// from the combo position.
        /// </summary>
        private string _selectedDayZVersionOption = string.Empty;
        public string SelectedDayZVersionOption
        {
            get => _selectedDayZVersionOption;
            set
            {
                // SetProperty returns true only on a real change, and only then is the dependent
                // DayZBuildIndex refreshed.
                if (SetProperty(ref _selectedDayZVersionOption, value))
                {
                    OnPropertyChanged(nameof(DayZBuildIndex));
                }
            }
        }

        // Profile Override Properties
        private ObservableCollection<string> _serverGroupOptions = new();
        public ObservableCollection<string> ServerGroupOptions
        {
            get => _serverGroupOptions;
            set => SetProperty(ref _serverGroupOptions, value);
        }

        /// <summary>
        /// Text of the chosen group. Picking the New Group entry opens the inline input panel
        /// through ServerGroupComboBox_SelectionChanged.
        /// </summary>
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

        private string _newPlayerName = string.Empty;
        public string NewPlayerName
        {
            get => _newPlayerName;
            set => SetProperty(ref _newPlayerName, value);
        }

        /// <summary>
        /// Set to true only by LoadExistingProfileOverridesAsync, and only when an override exists
        /// and Steam reports Online. It also enables the player name, DayZ profile and target
        /// combos.
        /// </summary>
        private bool _enableProfileOverride = false;
        public bool EnableProfileOverride
        {
            get => _enableProfileOverride;
            set => SetProperty(ref _enableProfileOverride, value);
        }

        /// <summary>
        /// ProfileTargetComboBox_SelectionChanged keeps this in step with
        /// SelectedProfileTargetOption: This Server gives Specific, and any group name gives All.
        /// </summary>
        public ProfileTarget ProfileTarget { get; set; } = ProfileTarget.All; // All or Specific

        private ObservableCollection<string> _playerNameOptions = new();
        public ObservableCollection<string> PlayerNameOptions
        {
            get => _playerNameOptions;
            set => SetProperty(ref _playerNameOptions, value);
        }

        private string _selectedPlayerNameOption = string.Empty;
        public string SelectedPlayerNameOption
        {
            get => _selectedPlayerNameOption;
            set => SetProperty(ref _selectedPlayerNameOption, value);
        }

        private ObservableCollection<string> _dayZProfileOptions = new();
        public ObservableCollection<string> DayZProfileOptions
        {
            get => _dayZProfileOptions;
            set => SetProperty(ref _dayZProfileOptions, value);
        }

        private string _selectedDayZProfileOption = string.Empty;
        public string SelectedDayZProfileOption
        {
            get => _selectedDayZProfileOption;
            set => SetProperty(ref _selectedDayZProfileOption, value);
        }

        private ObservableCollection<string> _profileTargetOptions = new();
        public ObservableCollection<string> ProfileTargetOptions
        {
            get => _profileTargetOptions;
            set => SetProperty(ref _profileTargetOptions, value);
        }

        private string _selectedProfileTargetOption = string.Empty;
        public string SelectedProfileTargetOption
        {
            get => _selectedProfileTargetOption;
            set => SetProperty(ref _selectedProfileTargetOption, value);
        }

        // Properties to store the actual values after resolution
        public string? UsernameOverride { get; set; }
        public string? ProfilePathOverride { get; set; }
        public int? PlayerNameId { get; set; }

        /// <summary>
        /// Whether the server or its group carries a mod-fix override. ModFixModeIndex reads 0
        /// whenever this is false, whatever option text is selected. It also enables the Launch
        /// after fixing mods box.
        /// </summary>
        private bool _enableModFixBehaviorOverride;
        public bool EnableModFixBehaviorOverride
        {
            get => _enableModFixBehaviorOverride;
            set
            {
                if (SetProperty(ref _enableModFixBehaviorOverride, value))
                {
                    OnPropertyChanged(nameof(ModFixModeIndex));
                }
            }
        }

        private ObservableCollection<string> _fixModsBehaviorOptions = new();
        public ObservableCollection<string> FixModsBehaviorOptions
        {
            get => _fixModsBehaviorOptions;
            set => SetProperty(ref _fixModsBehaviorOptions, value);
        }

        /// <summary>
        /// Chosen mod-fix option text. Changing it refreshes ModFixModeIndex, which is the property
        /// the combo binds to.
        /// </summary>
        private string _selectedFixModsBehaviorOption = string.Empty;
        public string SelectedFixModsBehaviorOption
        {
            get => _selectedFixModsBehaviorOption;
            set
            {
                if (SetProperty(ref _selectedFixModsBehaviorOption, value))
                {
                    OnPropertyChanged(nameof(ModFixModeIndex));
                }
            }
        }

        private bool _autoLaunchAfterFix;
        public bool AutoLaunchAfterFix
        {
            get => _autoLaunchAfterFix;
            set => SetProperty(ref _autoLaunchAfterFix, value);
        }

        private ObservableCollection<string> _modFixBehaviorTargetOptions = new();
        public ObservableCollection<string> ModFixBehaviorTargetOptions
        {
            get => _modFixBehaviorTargetOptions;
            set => SetProperty(ref _modFixBehaviorTargetOptions, value);
        }

        /// <summary>
        /// Where the shown mod-fix override comes from: This Server, or the group's name when the
        /// constructor's background lookup found the override on the group.
        /// </summary>
        private string _selectedModFixBehaviorTargetOption = string.Empty;
        public string SelectedModFixBehaviorTargetOption
        {
            get => _selectedModFixBehaviorTargetOption;
            set => SetProperty(ref _selectedModFixBehaviorTargetOption, value);

        }

        private bool _trackDiscoveryAddress;
        public bool TrackDiscoveryAddress
        {
            get => _trackDiscoveryAddress;
            set => SetProperty(ref _trackDiscoveryAddress, value);
        }

        /// <summary>
        /// A lifted comparison: with no Server, or a DiscoveredServerId of zero or less, this is
        /// false. A false value disables the Track discovery address check box.
        /// </summary>
        public bool IsLinkedToDiscovery => Server?.DiscoveredServerId > 0;

        /// <summary>
        /// Drives the NEW badge next to Ports. Only InitPortsNewBadgeAsync sets it, on the first
        /// opening.
        /// </summary>
        private bool _showPortsNewBadge;
        public bool ShowPortsNewBadge
        {
            get => _showPortsNewBadge;
            set => SetProperty(ref _showPortsNewBadge, value);
        }

        /// <summary>
        /// Maps two flags onto the three Name Source items. Index 0 clears both flags, 1 sets only
        /// AllowNameOverride, and 2 sets only UseDiscoverName. Reading prefers UseDiscoverName, so
        /// a server loaded with both flags true shows index 2. The flags are plain properties, so
        /// the constructor raises this property's change itself after copying them.
        /// </summary>
        public int NameSourceIndex
        {
            get => UseDiscoverName ? 2 : (AllowNameOverride ? 1 : 0);
            set
            {
                UseDiscoverName = value == 2;
                AllowNameOverride = value == 1;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Compares the selected text against the localized options: Experimental gives 1, Internal
        /// gives 2, and anything else, including empty text, gives 0 (Retail). Setting an
        /// out-of-range value such as 5 falls to the default branch and selects Retail.
        /// </summary>
        public int DayZBuildIndex
        {
            get => SelectedDayZVersionOption == _optionExperimental
                ? 1
                : SelectedDayZVersionOption == _optionInternal
                    ? 2
                    : 0;
            set
            {
                SelectedDayZVersionOption = value switch
                {
                    2 => _optionInternal,
                    1 => _optionExperimental,
                    _ => _optionRetail
                };
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The XAML items run Use Default, Auto Update, Manual, Auto Skip, so index 2 is Manual.
        /// The mapping goes through the option texts, not through positions in
        /// FixModsBehaviorOptions. Setting 0 clears the override flag and selects Use Default, and
        /// any other index sets the flag. Every set also resets the target to This Server.
        /// </summary>
        public int ModFixModeIndex
        {
            get
            {
                if (!EnableModFixBehaviorOverride) return 0;
                if (SelectedFixModsBehaviorOption == _optionAutoUpdate) return 1;
                if (SelectedFixModsBehaviorOption == _optionManual) return 2;
                if (SelectedFixModsBehaviorOption == _optionAutoSkip) return 3;
                return 0;
            }
            set
            {
                // The flag is set before the option text, so the second refresh of ModFixModeIndex
                // sees both new values.
                EnableModFixBehaviorOverride = value != 0;
                SelectedFixModsBehaviorOption = value switch
                {
                    1 => _optionAutoUpdate,
                    2 => _optionManual,
                    3 => _optionAutoSkip,
                    _ => _optionUseDefault
                };
                SelectedModFixBehaviorTargetOption = _optionThisServer;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each dependency must be non-null, or an ArgumentNullException is thrown before any
        /// control exists. Option texts are localized before InitializeComponent and before the
        /// lists and selections built from them. Fields are then copied from Server, overlay values
        /// load in the background, and build and mod-fix options are set. Last, the computed index
        /// properties are announced.
        /// </summary>
        public EditServerDialog(Server server,
            ValidationService validationService,
            SecurityService securityService,
            IServiceProvider serviceProvider,
            ILogger<EditServerDialog> logger,
            ServerProfileOverrideService serverProfileOverrideService,
            ServerGroupService serverGroupService,
            ServerDiscoveryService serverDiscoveryService,
            IDataMixer dataMixer)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
            _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serverProfileOverrideService = serverProfileOverrideService ?? throw new ArgumentNullException(nameof(serverProfileOverrideService));
            _serverGroupService = serverGroupService ?? throw new ArgumentNullException(nameof(serverGroupService));
            _serverDiscoveryService = serverDiscoveryService ?? throw new ArgumentNullException(nameof(serverDiscoveryService));
            _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
            // Captured from the entity rather than from the text box, so later edits cannot move
            // the baseline.
            _originalServerAddress = server.IpAddress ?? string.Empty;
            _settingsService = serviceProvider.GetService<SettingsService>();
            _overlaySettings = serviceProvider.GetService<OverlaySettingsService>();
            // Localize reads this field, so it must be set before the option strings below are
            // computed.
            _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            _optionDefault = Localize("Common_Option_Default", "Default");
            _optionNew = Localize("Common_Option_New", "New...");
            _optionNewGroup = Localize("Common_Option_NewGroup", "New Group...");
            _optionUseDefault = Localize("Common_Option_UseDefault", "Use Default");
            _optionManual = Localize("Settings_FixMods_Manual", "Manual");
            _optionAutoUpdate = Localize("Settings_FixMods_AutoUpdate", "Auto Update");
            _optionAutoSkip = Localize("Settings_FixMods_AutoSkip", "Auto Skip");
            _optionThisServer = Localize("Common_Option_ThisServer", "This Server");
            _optionThisServerOnly = Localize("Common_Option_ThisServerOnly", "This Server Only");
            _optionRetail = Localize("About_Track_Retail", "Retail");
            _optionExperimental = Localize("DayZVersion_Experimental", "Experimental");
            _optionInternal = Localize("DayZVersion_Internal", "Internal");

            InitializeComponent();
            // The window binds to its own properties.
            DataContext = this;

            IpAddress = Server.IpAddress;
            GamePort = Server.GamePort;
            QueryPort = Server.QueryPort;
            ServerName = Server.Name;
            AllowNameOverride = Server.AllowNameOverride;
            UseDiscoverName = Server.UseDiscoverName;
            TrackDiscoveryAddress = Server.TrackDiscoveryAddress;
            ServerPassword = Server.Password ?? string.Empty;
            // The stored value is UTC; the box shows local time, and an unparseable stored value
            // shows as empty.
            RebootBaseTimeLocal = ConvertUtcBaseTimeToLocal(Server.RebootBaseTimeLocal);
            RebootIntervalMinutesText = Server.RebootIntervalMinutes?.ToString() ?? string.Empty;
            // Assigned through the notifying property so both radio buttons pick up the stored
            // choice.
            ShowRebootAsCountdown = Server.ShowRebootAsCountdown;
            // Not awaited. The overlay fields fill in whenever the load completes, and the method
            // logs its own failures.
            _ = LoadOverlayOverrideAsync();

            DayZVersionOptions.Clear();
            DayZVersionOptions.Add(_optionRetail);
            DayZVersionOptions.Add(_optionExperimental);
            DayZVersionOptions.Add(_optionInternal);
            // Unknown enum values fall back to Retail, which matches DayZBuildIndex's default of
            // 0.
            SelectedDayZVersionOption = Server.DayZVersionType switch
            {
                DayZVersionType.Retail => _optionRetail,
                DayZVersionType.Experimental => _optionExperimental,
                DayZVersionType.Internal => _optionInternal,
                _ => _optionRetail
            };

            // ServerAddress is the edited field. IpAddress keeps the loaded value until Save_Click
            // copies the validated address into it.
            ServerAddress = IpAddress;
            // Seeds placeholder items now and starts the database load that replaces them.
            LoadProfileOptions();
            // PasswordBox.Password is not a dependency property, so it is set in code rather than
            // bound.
            ServerPasswordBox.Password = ServerPassword;

            // Load Fix Mods Behavior Overrides
            FixModsBehaviorOptions.Clear();
            FixModsBehaviorOptions.Add(_optionUseDefault);
            FixModsBehaviorOptions.Add(_optionManual);
            FixModsBehaviorOptions.Add(_optionAutoUpdate);
            FixModsBehaviorOptions.Add(_optionAutoSkip);

            ModFixBehaviorTargetOptions.Clear();
            ModFixBehaviorTargetOptions.Add(_optionThisServer);

            // A server-level override wins. The group's override is looked up only when the server
            // has none.
            if (Server.FixModsBehaviorOverride.HasValue)
            {
                EnableModFixBehaviorOverride = true;
                SelectedFixModsBehaviorOption = Server.FixModsBehaviorOverride.Value switch
                {
                    FixModsBehavior.Manual => _optionManual,
                    FixModsBehavior.AutoUpdate => _optionAutoUpdate,
                    FixModsBehavior.AutoSkip => _optionAutoSkip,
                    _ => _optionUseDefault
                };
                SelectedModFixBehaviorTargetOption = _optionThisServer;
                AutoLaunchAfterFix = Server.AutoLaunchAfterFix;
            }
            else if (Server.GroupId > 1)
            {
                // Group ids of 1 or less skip this branch and use the defaults in the final else.
                // The lookup runs on a thread-pool thread with its own short-lived DbContext.
                // Every property change is marshalled back with Dispatcher.Invoke because the
                // bound properties belong to the UI thread.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var context = await _serviceProvider.GetRequiredService<IDbContextFactory<WelvarenDbContext>>().CreateDbContextAsync();
                        var group = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == Server.GroupId);
                        if (group != null && group.FixModsBehaviorOverride.HasValue)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnableModFixBehaviorOverride = true;
                                SelectedFixModsBehaviorOption = group.FixModsBehaviorOverride.Value switch
                                {
                                    FixModsBehavior.Manual => _optionManual,
                                    FixModsBehavior.AutoUpdate => _optionAutoUpdate,
                                    FixModsBehavior.AutoSkip => _optionAutoSkip,
                                    _ => _optionUseDefault
                                };
                                // The target shows the group's name so the combo makes clear that
                                // the value came from the group.
                                SelectedModFixBehaviorTargetOption = group.GroupName;
                                AutoLaunchAfterFix = group.AutoLaunchAfterFix;
                            });
                        }
                        else
                        {
                            // A group with no override, or a group that cannot be found, gives the
                            // same defaults as a server without a group.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnableModFixBehaviorOverride = false;
                                SelectedFixModsBehaviorOption = _optionUseDefault;
                                SelectedModFixBehaviorTargetOption = _optionThisServer;
                                AutoLaunchAfterFix = false;
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Any database failure is swallowed, and the dialog shows the defaults
                        // rather than an error.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            EnableModFixBehaviorOverride = false;
                            SelectedFixModsBehaviorOption = _optionUseDefault;
                            SelectedModFixBehaviorTargetOption = _optionThisServer;
                            AutoLaunchAfterFix = false;
                        });
                    }
                });
            }
            else
            {
                EnableModFixBehaviorOverride = false;
                SelectedFixModsBehaviorOption = _optionUseDefault;
                SelectedModFixBehaviorTargetOption = _optionThisServer;
                AutoLaunchAfterFix = false;
            }

            // NameSourceIndex depends on plain properties that raise no events. The other computed
            // values are announced as well so their combos show the loaded state.
            OnPropertyChanged(nameof(NameSourceIndex));
            OnPropertyChanged(nameof(ModFixModeIndex));
            OnPropertyChanged(nameof(DayZBuildIndex));
            OnPropertyChanged(nameof(IsLinkedToDiscovery));
            // Started last because it affects only the badge.
            _ = InitPortsNewBadgeAsync();

        }

        /// <summary>
        /// Shows the NEW badge the first time the dialog is opened. The stored flag is created as
        /// false when missing. Any value other than true, ignoring case, counts as the first time,
        /// for example False or an empty value. The badge is set on the UI thread, and the flag is
        /// then saved as true, so later openings skip it. Any failure is swallowed and leaves the
        /// badge hidden.
        /// </summary>
        private async Task InitPortsNewBadgeAsync()
        {
            if (_settingsService == null) return;
            var isFirstTime = false;
            try
            {
                var existing = await _settingsService.GetOrCreateSettingAsync("Seen.QueryPortField", "false", "AM-13: user has opened the server-edit dialog and seen the query-port field");
                isFirstTime = !string.Equals(existing, "true", StringComparison.OrdinalIgnoreCase);
                if (isFirstTime)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => ShowPortsNewBadge = true);
                    await _settingsService.SetSettingAsync("Seen.QueryPortField", "true", "AM-13: user has opened the server-edit dialog and seen the query-port field");
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the server's overlay overrides plus the resolved template, then applies them all
        /// in one dispatcher call. Each nullable switch becomes a combo index: null gives 0, true
        /// gives 1 and false gives 2. A null minute count becomes empty text. Errors are logged at
        /// debug level, and the fields keep their initial values.
        /// </summary>
        private async Task LoadOverlayOverrideAsync()
        {
            if (_overlaySettings == null) return;
            try
            {
                var overrideTemplate = await _overlaySettings.GetServerTemplateAsync(Server.Id);
                // The resolved value feeds only the hint text under the template box, not the
                // editable override.
                var effective = await _overlaySettings.ResolveTemplateAsync(Server.Id, Server.GroupId);
                var enabled = await _overlaySettings.GetServerEnabledAsync(Server.Id);
                var warnColour = await _overlaySettings.GetServerRebootWarnColourAsync(Server.Id);
                var warnSound = await _overlaySettings.GetServerRebootWarnSoundAsync(Server.Id);
                int? warnMinutes = await _overlaySettings.GetServerRebootWarnMinutesAsync(Server.Id);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OverlayTemplateOverride = overrideTemplate;
                    OverlayEnableIndex = !enabled.HasValue ? 0 : (enabled.Value ? 1 : 2);
                    OverlayRebootWarnColourIndex = !warnColour.HasValue ? 0 : (warnColour.Value ? 1 : 2);
                    OverlayRebootWarnSoundIndex = !warnSound.HasValue ? 0 : (warnSound.Value ? 1 : 2);
                    OverlayRebootWarnMinutesText = warnMinutes?.ToString() ?? string.Empty;
                    // Without a translation, an effective value of T makes the hint read Currently
                    // showing: T.
                    OverlayEffectiveHint = string.Format(Localize("Dialog_EditServer_Overlay_Effective", "Currently showing: {0}"), effective);
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to load overlay template override for server {ServerId}", Server.Id);
            }
        }

        /// <summary>
        /// Loads profile options including existing player names, server groups, and current server profile override.
        /// </summary>
        private void LoadProfileOptions()
        {
            try
            {
                _logger.LogDebug("Loading profile options for EditServerDialog");

                // Placeholder lists let the combos show the Default and New entries at once,
                // before the database answers.
                ServerGroupOptions.Clear();
                ServerGroupOptions.Add(_optionDefault);
                ServerGroupOptions.Add(_optionNewGroup);

                PlayerNameOptions.Clear();
                PlayerNameOptions.Add(_optionDefault);
                PlayerNameOptions.Add(_optionNew);

                DayZProfileOptions.Clear();
                DayZProfileOptions.Add(_optionDefault);
                DayZProfileOptions.Add(_optionThisServerOnly);

                ProfileTargetOptions.Clear();
                ProfileTargetOptions.Add(_optionThisServer);

                // The database load runs off the UI thread and is not awaited. It has its own
                // catch, so this method's catch covers only the synchronous setup above.
                _ = Task.Run(async () =>
                {
                    await LoadProfileOptionsAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing profile options");
                DialogHelper.ShowError(string.Format(Localize("Message_FailedToInitializeProfileOptions", "Failed to initialize profile options: {0}"), ex.Message), Localize("Title_LoadingError", "Loading Error"));
            }
        }

        /// <summary>
        /// Asynchronously loads profile options from the database.
        /// </summary>
        private async Task LoadProfileOptionsAsync()
        {
            try
            {
                _logger.LogDebug("Loading profile options asynchronously");

                // Load player names
                var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
                // Both queries start before either is awaited, so they run at the same time.
                var serverGroupsTask = _serverGroupService.GetAllServerGroupsAsync();

                // Wait for database operations
                await Task.WhenAll(playerNamesTask, serverGroupsTask);

                // The tasks are already complete after WhenAll, so these awaits only unwrap the
                // results or rethrow a failure.
                var playerNames = await playerNamesTask;
                var serverGroups = await serverGroupsTask;

                // Update UI on main thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Clear and update server group options
                    ServerGroupOptions.Clear();
                    // The rebuilt group list holds the stored group names followed by the New
                    // Group entry. That entry must stay last because CreateNewGroupAsync inserts
                    // before the final item.
                    foreach (var group in serverGroups)
                    {
                        ServerGroupOptions.Add(group.GroupName);
                    }
                    ServerGroupOptions.Add(_optionNewGroup);

                    // Set current server group selection if applicable
                    if (Server.GroupId > 1)
                    {
                        // The mod-fix target list gains the group name only when the group is
                        // found. An unknown GroupId leaves the list as the constructor set it.
                        var currentGroup = serverGroups.FirstOrDefault(g => g.Id == Server.GroupId);
                        if (currentGroup != null)
                        {
                            SelectedServerGroupOption = currentGroup.GroupName;
                            ModFixBehaviorTargetOptions.Clear();
                            ModFixBehaviorTargetOptions.Add(_optionThisServer);
                            ModFixBehaviorTargetOptions.Add(currentGroup.GroupName);
                        }
                    }
                    else
                    {
                        ModFixBehaviorTargetOptions.Clear();
                        ModFixBehaviorTargetOptions.Add(_optionThisServer);
                    }

                    // Default comes first, then the stored names, then New last.
                    // CreateNewPlayerNameAsync inserts just before that trailing New entry.
                    PlayerNameOptions.Clear();
                    PlayerNameOptions.Add(_optionDefault);

                    foreach (var playerName in playerNames)
                    {
                        PlayerNameOptions.Add(playerName.Name);
                    }

                    PlayerNameOptions.Add(_optionNew);

                    DayZProfileOptions.Clear();
                    DayZProfileOptions.Add(_optionDefault);
                    DayZProfileOptions.Add(_optionThisServerOnly);

                    // Group names are added here and to the target list below so that an override
                    // can reuse a group's profile or apply to a whole group.
                    foreach (var group in serverGroups)
                    {
                        DayZProfileOptions.Add(group.GroupName);
                    }

                    ProfileTargetOptions.Clear();
                    ProfileTargetOptions.Add(_optionThisServer);

                    foreach (var group in serverGroups)
                    {
                        ProfileTargetOptions.Add(group.GroupName);
                    }
                });

                // Load existing profile overrides
                await LoadExistingProfileOverridesAsync();

                // Reached only after the lists are filled and the existing overrides are applied,
                // so selections taken from overrides already match list items. With 3 names and 2
                // groups, the log reports those two counts.
                _logger.LogDebug("Successfully loaded {PlayerNameCount} player names and {GroupCount} server groups",
                    playerNames.Count, serverGroups.Count);
            }
            catch (Exception ex)
            {
                // Errors from the two queries or from the UI rebuild land here and are shown on
                // the UI thread. The override load catches its own errors and never reaches this
                // catch.
                _logger.LogError(ex, "Error loading profile options");
                // Update UI with error
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogHelper.ShowError(string.Format(Localize("Message_FailedToLoadProfileOptions", "Failed to load profile options: {0}"), ex.Message), Localize("Title_LoadingError", "Loading Error"));
                });
            }
        }

        /// <summary>
        /// Loads existing profile overrides for the current Steam account and current server/group.
        /// </summary>
        private async Task LoadExistingProfileOverridesAsync()
        {
            try
            {
                // Get current Steam account
                var steamService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
                var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();

                // A Steam ID of 0 is treated as no signed-in user, and nothing is loaded.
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

                // Check for existing server-specific override
                var existingOverride = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, Server.Id);

                // A server-level override takes precedence. The group override is consulted only
                // when none exists and the server belongs to a group (GroupId above 1).
                if (existingOverride != null)
                {
                    // Target text: This Server for a Specific override. For All it is the group's
                    // name, falling back to This Server when the group cannot be found.
                    string profileTargetOption = _optionThisServer;
                    if (existingOverride.ProfileTarget == ProfileTarget.All)
                    {
                        var currentGroup = await _serverGroupService.GetGroupByIdAsync(Server.GroupId);
                        profileTargetOption = currentGroup?.GroupName ?? _optionThisServer;
                    }

                    // Update UI on main thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only allow enabling if Steam client is ready
                        var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
                        // Unless Steam is Online, the override stays disabled and the return skips
                        // every selection below, so the combos keep their defaults.
                        if (steamStatusService.Status == SteamStatus.Online)
                        {
                            EnableProfileOverride = true;
                        }
                        else
                        {
                            EnableProfileOverride = false;
                            return;
                        }

                        // Set player name selection
                        if (!string.IsNullOrEmpty(existingOverride.UsernameOverride))
                        {
                            SelectedPlayerNameOption = existingOverride.UsernameOverride;
                        }
                        else if (existingOverride.PlayerName != null)
                        {
                            SelectedPlayerNameOption = existingOverride.PlayerName.Name;
                        }

                        // Set DayZ profile selection
                        if (!string.IsNullOrEmpty(existingOverride.ProfilePathOverride))
                        {
                            // A profile path of the form Group:name refers to a group's profile.
                            // The six prefix characters are cut off, so Group:EU selects EU. Any
                            // other non-empty path selects This Server Only, and an empty path
                            // leaves the selection unchanged.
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

                        // Set profile target selection
                        ProfileTarget = existingOverride.ProfileTarget;
                        // ProfileTarget is set first. When the combo's selection actually changes,
                        // ProfileTargetComboBox_SelectionChanged derives it again from the text,
                        // so a group name yields All and This Server yields Specific.
                        SelectedProfileTargetOption = profileTargetOption;

                        _logger.LogDebug("Loaded existing server profile override for server {ServerId}: PlayerName={PlayerName}, DayZProfile={DayZProfile}, Target={Target}",
                            Server.Id, SelectedPlayerNameOption, SelectedDayZProfileOption, SelectedProfileTargetOption);
                    });
                }
                else if (Server.GroupId > 1)
                {
                    // Check for group override if no server override exists
                    var groupOverride = await _serverProfileOverrideService.GetGroupOverrideAsync(steamAccount.Id, Server.GroupId);

                    // Same mapping as the server override, except that the target text is always
                    // the group's name (or This Server if the group is gone) and there is no
                    // PlayerName fallback.
                    if (groupOverride != null)
                    {
                        var currentGroup = await _serverGroupService.GetGroupByIdAsync(Server.GroupId);
                        var profileTargetOption = currentGroup?.GroupName ?? _optionThisServer;

                        // Update UI on main thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Only allow enabling if Steam client is ready
                            var steamStatusService = _serviceProvider.GetRequiredService<SteamStatusService>();
                            if (steamStatusService.Status == SteamStatus.Online)
                            {
                                EnableProfileOverride = true;
                            }
                            else
                            {
                                EnableProfileOverride = false;
                                return;
                            }

                            // Set player name selection
                            if (!string.IsNullOrEmpty(groupOverride.UsernameOverride))
                            {
                                SelectedPlayerNameOption = groupOverride.UsernameOverride;
                            }

                            // Set DayZ profile selection
                            if (!string.IsNullOrEmpty(groupOverride.ProfilePathOverride))
                            {
                                if (groupOverride.ProfilePathOverride.StartsWith("Group:", StringComparison.Ordinal))
                                {
                                    var groupName = groupOverride.ProfilePathOverride.Substring(6);
                                    SelectedDayZProfileOption = groupName;
                                }
                                else
                                {
                                    SelectedDayZProfileOption = _optionThisServerOnly;
                                }
                            }

                            // Set profile target selection
                            ProfileTarget = groupOverride.ProfileTarget;
                            SelectedProfileTargetOption = profileTargetOption;

                            _logger.LogDebug("Loaded existing group profile override for server {ServerId}: PlayerName={PlayerName}, DayZProfile={DayZProfile}, Target={Target}",
                                Server.Id, SelectedPlayerNameOption, SelectedDayZProfileOption, SelectedProfileTargetOption);
                        });
                    }
                    else
                    {
                        _logger.LogDebug("No existing profile override found for server {ServerId} or group {GroupId}",
                        Server.Id, Server.GroupId);
                    }
                }
                else
                {
                    _logger.LogDebug("No existing profile override found for server {ServerId}", Server.Id);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. The dialog stays usable, with no override shown.
                _logger.LogError(ex, "Error loading existing profile overrides for server {ServerId}", Server.Id);
            }
        }

        /// <summary>
        /// An async void click handler, so every failure has to be caught inside it; the outer
        /// catch reports anything the steps below let through. Each validation failure shows a
        /// warning and returns without closing. DialogResult is left unset and the dialog stays
        /// open for correction.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sanitize inputs
                ServerAddress = _securityService.SanitizeInput(ServerAddress);
                ServerName = _securityService.SanitizeInput(ServerName);
                IpAddress = _securityService.SanitizeInput(IpAddress);

                // Validate Server Address (DNS or IP)
                if (!string.IsNullOrWhiteSpace(ServerAddress))
                {
                    // An empty address skips this check and the copy below. IpAddress then keeps
                    // the value loaded from the server and is validated next.
                    var serverAddressValidation = _validationService.ValidateDnsOrIp(ServerAddress);
                    if (!serverAddressValidation.IsValid)
                    {
                        DialogHelper.ShowWarning(string.Format(Localize("Message_EditServer_ServerAddressError_Format", "Server Address Error: {0}"), serverAddressValidation.ErrorMessage), "Title_ValidationError");
                        ServerAddressTextBox.Focus();
                        return;
                    }

                    // Update IpAddress from ServerAddress
                    IpAddress = ServerAddress.Trim();
                }

                // Validate IP Address (could be DNS or IP)
                var ipValidation = _validationService.ValidateDnsOrIp(IpAddress);
                // This check also runs when ServerAddress was blank, so the stored address must
                // still be valid for the save to go ahead.
                if (!ipValidation.IsValid)
                {
                    DialogHelper.ShowWarning(string.Format(Localize("Message_EditServer_IpAddressError_Format", "IP Address Error: {0}"), ipValidation.ErrorMessage), "Title_ValidationError");
                    ServerAddressTextBox.Focus();
                    return;
                }

                // Perform server discovery to auto-populate ports and verify server
                if (!string.Equals(IpAddress, _originalServerAddress, StringComparison.OrdinalIgnoreCase))
                {
                    // Discovery runs only when the address differs from the loaded one, ignoring
                    // case. Editing example.com to Example.com skips it and keeps the ports as
                    // typed.
                    try
                    {
                        var discoveryResult = await _serverDiscoveryService.DiscoverServersAsync(IpAddress);

                        if (!discoveryResult.Success)
                        {
                            DialogHelper.ShowError(discoveryResult.ErrorMessage ?? Localize("Message_FailedToDiscoverServers", "Failed to discover servers"), "Title_DiscoveryError");
                            return;
                        }

                        // Handle discovery results
                        if (discoveryResult.AutoAddServer != null)
                        {
                            // An AutoAddServer result is checked before the server count, so it is
                            // used even when Servers also has entries.
                            IpAddress = discoveryResult.AutoAddServer.IpAddress;
                            GamePort = discoveryResult.AutoAddServer.GamePort;
                            QueryPort = discoveryResult.AutoAddServer.QueryPort;

                            // Update name if not manually specified
                            if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                            {
                                // A typed name always stays. A blank name is filled only while the
                                // name source is Allow Override (index 1), the only index that
                                // sets AllowNameOverride.
                                ServerName = discoveryResult.AutoAddServer.ServerName;
                            }
                        }
                        else if (discoveryResult.AllowManualAdd && discoveryResult.ManualAddInfo != null)
                        {
                            // An offline server needs explicit consent. Yes takes the manual-add
                            // address and ports, and No abandons the save.
                            var result = StyledMessageDialog.Show(
                                discoveryResult.WarningMessage ?? Localize("Message_ServerNotFound_AddAnyway", "Server not found in Steam API. Add anyway?"),
                                Localize("Title_OfflineServer", "Offline Server"),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            if (result == MessageBoxResult.Yes)
                            {
                                IpAddress = discoveryResult.ManualAddInfo.IpAddress;
                                GamePort = discoveryResult.ManualAddInfo.GamePort;
                                QueryPort = discoveryResult.ManualAddInfo.QueryPort;
                            }
                            else
                            {
                                return; // User cancelled
                            }
                        }
                        else if (discoveryResult.Servers.Count > 1)
                        {
                            // Multiple servers found, show selection dialog to pick preferred server
                            var selectionDialog = new ServerSelectionDialog(
                                _serviceProvider.GetRequiredService<ILogger<ServerSelectionDialog>>(),
                                _dataMixer,
                                _serviceProvider,
                                _serviceProvider.GetService<IModAvailabilityService>(),
                                _localizationService);
                            // Several matches at one address let the user choose one. Closing or
                            // cancelling the picker abandons the save.
                            selectionDialog.LoadServers(discoveryResult.Servers);

                            var dialogResult = selectionDialog.ShowDialog();
                            if (dialogResult == true && selectionDialog.SelectedServerInfo != null)
                            {
                                IpAddress = selectionDialog.SelectedServerInfo.IpAddress;
                                GamePort = selectionDialog.SelectedServerInfo.GamePort;
                                QueryPort = selectionDialog.SelectedServerInfo.QueryPort;

                                // Update name if not manually specified
                                if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                                {
                                    ServerName = selectionDialog.SelectedServerInfo.ServerName;
                                }
                            }
                            else
                            {
                                return; // User cancelled selection
                            }
                        }
                        else if (discoveryResult.Servers.Count == 0)
                        {
                            DialogHelper.ShowError(Localize("Message_NoDayZServersFound", "No servers found at this address"), Localize("Title_NoServersFound", "No Servers Found"));
                            return;
                        }
                        else
                        {
                            // Single server found, use its info
                            var server = discoveryResult.Servers[0];
                            // Exactly one match, because zero and more than one are handled above.
                            IpAddress = server.IpAddress;
                            GamePort = server.GamePort;
                            QueryPort = server.QueryPort;

                            // Update name if not manually specified
                            if (string.IsNullOrWhiteSpace(ServerName) && AllowNameOverride)
                            {
                                ServerName = server.ServerName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A discovery exception stops the save and shows its message, and the
                        // dialog stays open.
                        _logger.LogError(ex, "Error during server discovery");
                        DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToDiscoverServersError"), ex.Message) : $"Failed to discover servers: {ex.Message}", "Title_DiscoveryError");
                        return;
                    }
                }

                // The name is validated after discovery because discovery may have filled in a
                // blank name.
                var nameValidation = _validationService.ValidateServerName(ServerName);
                if (!nameValidation.IsValid)
                {
                    DialogHelper.ShowWarning(string.Format(Localize("Message_EditServer_ServerNameError_Format", "Server Name Error: {0}"), nameValidation.ErrorMessage), "Title_ValidationError");
                    ServerNameTextBox.Focus();
                    return;
                }

                // The reboot fields are all or nothing: both empty means no schedule, and only one
                // filled is rejected. For example, 06:00 with 240 passes. An empty interval, a
                // base time of abc, or an interval of 0 fails.
                var rebootBase = (RebootBaseTimeLocal ?? string.Empty).Trim();
                var rebootIntervalText = (RebootIntervalMinutesText ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(rebootBase) || !string.IsNullOrEmpty(rebootIntervalText))
                {
                    if (string.IsNullOrEmpty(rebootBase) || string.IsNullOrEmpty(rebootIntervalText))
                    {
                        DialogHelper.ShowWarning("Message_EditServer_RebootBothRequired", "Title_ValidationError");
                        return;
                    }

                    if (!TimeSpan.TryParse(rebootBase, System.Globalization.CultureInfo.InvariantCulture, out _))
                    {
                        DialogHelper.ShowWarning("Message_EditServer_RebootBaseTimeInvalid", "Title_ValidationError");
                        return;
                    }

                    // The parsed values are only checked. The text fields keep what the user
                    // typed.
                    if (!int.TryParse(rebootIntervalText, out var rebootInterval) || rebootInterval <= 0)
                    {
                        DialogHelper.ShowWarning("Message_EditServer_RebootIntervalInvalid", "Title_ValidationError");
                        return;
                    }
                }

                // Read from the box because its Password is not bound; a null becomes empty text.
                ServerPassword = ServerPasswordBox.Password ?? string.Empty;

                // Overlay settings are written here, before the dialog closes, unlike the server
                // fields, which stay on this dialog's properties.
                if (_overlaySettings != null)
                {
                    try
                    {
                        await _overlaySettings.SetServerTemplateAsync(Server.Id, (OverlayTemplateOverride ?? string.Empty).Trim());
                        // Index 1 gives true, index 2 gives false, and index 0 gives null, which
                        // means use the default.
                        bool? enabled = OverlayEnableIndex == 1 ? true : (OverlayEnableIndex == 2 ? false : null);
                        await _overlaySettings.SetServerEnabledAsync(Server.Id, enabled);
                        bool? warnColour = OverlayRebootWarnColourIndex == 1 ? true : (OverlayRebootWarnColourIndex == 2 ? false : null);
                        bool? warnSound = OverlayRebootWarnSoundIndex == 1 ? true : (OverlayRebootWarnSoundIndex == 2 ? false : null);
                        // Warning minutes must parse as a positive integer. A value of 10 stores
                        // 10, while 0, -5, text or an empty box store null.
                        int? warnMinutes = int.TryParse(OverlayRebootWarnMinutesText, out int wm) && wm > 0 ? (int?)wm : null;
                        await _overlaySettings.SetServerRebootWarnColourAsync(Server.Id, warnColour);
                        await _overlaySettings.SetServerRebootWarnSoundAsync(Server.Id, warnSound);
                        await _overlaySettings.SetServerRebootWarnMinutesAsync(Server.Id, warnMinutes);
                        // Applied only when an OverlayController is registered.
                        _serviceProvider.GetService<PelleZa.Overlay.OverlayController>()?.ApplyCurrentSettings();
                    }
                    catch (Exception ex)
                    {
                        // Overlay failures are logged as warnings and do not block the save.
                        _logger.LogWarning(ex, "Failed to save overlay template override for server {ServerId}", Server.Id);
                    }
                }

                // DialogResult true tells the code that called ShowDialog that the edit was
                // accepted.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving server details");
                DialogHelper.ShowError(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToSaveServerDetailsError"), ex.Message) : $"Failed to save server details: {ex.Message}", "Title_SaveError");
            }
        }

        /// <summary>
        /// Turns a stored UTC time of day into local HH:mm text using today's date, so today's
        /// offset applies. At UTC+1, 05:30 becomes 06:30, and 23:30 wraps to 00:30 because only the
        /// time is formatted. Blank or unparseable input gives empty text, which the dialog treats
        /// as no schedule.
        /// </summary>
        private static string ConvertUtcBaseTimeToLocal(string? utcBaseTime)
        {
            if (string.IsNullOrWhiteSpace(utcBaseTime))
                return string.Empty;

            if (!TimeSpan.TryParse(utcBaseTime.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var utcTimeOfDay))
                return string.Empty;

            var utcDate = DateTime.UtcNow.Date;
            var utcDateTime = utcDate.Add(utcTimeOfDay);
            var localDateTime = utcDateTime.ToLocalTime();
            return localDateTime.ToString("HH:mm");
        }

        /// <summary>
        /// Returns the translation for a key, or the fallback when there is no service or the
        /// result is blank. A result equal to the key itself also counts as missing, so GetString
        /// returning Common_Option_New yields New... instead.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null) return fallback;
            var value = _localizationService.GetString(key);
            if (!string.IsNullOrWhiteSpace(value) && value != key) return value;
            return fallback;
        }

        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Keep both controls in sync before toggling visibility
            ServerPasswordVisibleTextBox.Text = ServerPasswordBox.Password ?? string.Empty;
            ServerPasswordVisibleTextBox.Visibility = Visibility.Visible;
            ServerPasswordBox.Visibility = Visibility.Collapsed;
            // Focus goes to the text box with the caret at the end, so typing continues the
            // password.
            ServerPasswordVisibleTextBox.Focus();
            ServerPasswordVisibleTextBox.CaretIndex = ServerPasswordVisibleTextBox.Text.Length;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            // Keep both controls in sync before toggling visibility
            ServerPasswordBox.Password = ServerPasswordVisibleTextBox.Text ?? string.Empty;
            ServerPasswordBox.Visibility = Visibility.Visible;
            ServerPasswordVisibleTextBox.Visibility = Visibility.Collapsed;
            ServerPasswordBox.Focus();
        }

        /// <summary>
        /// Re-entry guard. Writing one control's text fires the other control's change handler, and
        /// without this flag the two handlers would keep copying into each other.
        /// </summary>
        private bool _syncingPassword;
        /// <summary>
        /// Mirrors PasswordBox edits into the visible text box, but only while that box is showing.
        /// The caret keeps its position, clamped to the new length: a caret at 8 with new text of
        /// length 5 lands at 5.
        /// </summary>
        private void ServerPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPassword) return;
            if (ServerPasswordVisibleTextBox.Visibility == Visibility.Visible)
            {
                _syncingPassword = true;
                var caret = ServerPasswordVisibleTextBox.CaretIndex;
                ServerPasswordVisibleTextBox.Text = ServerPasswordBox.Password ?? string.Empty;
                ServerPasswordVisibleTextBox.CaretIndex = Math.Min(caret, ServerPasswordVisibleTextBox.Text.Length);
                _syncingPassword = false;
            }
        }

        /// <summary>
        /// Mirrors edits in the visible text box back into the PasswordBox, which Save_Click reads.
        /// Ignored while the PasswordBox is the active control.
        /// </summary>
        private void ServerPasswordVisibleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncingPassword) return;
            if (ServerPasswordBox.Visibility == Visibility.Visible) return; // Only when visible text box is active
            _syncingPassword = true;
            ServerPasswordBox.Password = ServerPasswordVisibleTextBox.Text ?? string.Empty;
            _syncingPassword = false;
        }

        private void ServerAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Each click flips the bound flag, showing or hiding the advanced panel.
        /// </summary>
        private void AdvancedSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowAdvancedSettings = !ShowAdvancedSettings;
        }

        /// <summary>
        /// The designer is scoped to this server's Id, so it needs a saved server with a positive
        /// Id; otherwise the click does nothing. It opens modally, owned by this dialog.
        /// </summary>
        private void OpenOverlayDesigner_Click(object sender, RoutedEventArgs e)
        {
            if (Server == null || Server.Id <= 0) return;
            var win = new OverlayDesignerWindow
            {
                Owner = this,
                ScopeKind = OverlayDesignerWindow.OverlayScopeKind.Server,
                ScopeId = Server.Id
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Save_Click is the only place in this dialog that writes overlay settings, so cancelling
        /// leaves them as they were.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This Server means Specific. Anything else, which can only be a group name, means All.
        /// </summary>
        private void ProfileTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Update ProfileTarget based on selection
            if (SelectedProfileTargetOption == _optionThisServer)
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

        /// <summary>
        /// Choosing the New entry opens the inline input with an empty name. Any other choice hides
        /// the input.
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
        /// Enter creates the name. Escape hides the input and returns the selection to Default.
        /// </summary>
        private async void NewPlayerNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await CreateNewPlayerNameAsync();
            }
            else if (e.Key == Key.Escape)
            {
                NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                SelectedPlayerNameOption = _optionDefault;
            }
        }

        /// <summary>
        /// The name must be non-blank and at most 24 characters after trimming, so a 25-character
        /// name is rejected and the panel stays open. On success the new name is inserted before
        /// the trailing New entry and selected. A null result is handled by selecting the typed
        /// name without adding it to the list. Failures show an error and return focus to the
        /// input.
        /// </summary>
        private async Task CreateNewPlayerNameAsync()
        {
            if (string.IsNullOrWhiteSpace(NewPlayerName))
            {
                DialogHelper.ShowWarning("Message_EditServer_PlayerNameRequired", "Title_ValidationError");
                NewPlayerNameTextBox.Focus();
                return;
            }

            var trimmedName = NewPlayerName.Trim();
            if (trimmedName.Length > 24)
            {
                DialogHelper.ShowWarning("Message_EditServer_PlayerNameTooLong", "Title_ValidationError");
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
                    NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;

                    _logger.LogInformation("Created new player name: {PlayerName}", playerName.Name);
                }
                else
                {
                    // Name already exists, select it
                    SelectedPlayerNameOption = trimmedName;
                    NewPlayerNameInputPanel.Visibility = Visibility.Collapsed;
                    _logger.LogDebug("Player name already exists: {PlayerName}", trimmedName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating new player name");
                DialogHelper.ShowError(string.Format(Localize("Message_EditServer_CreatePlayerNameFailed_Format", "Failed to create player name: {0}"), ex.Message), Localize("Common_Error", "Error"));
                NewPlayerNameTextBox.Focus();
            }
        }

        /// <summary>
        /// Choosing the New Group entry opens the inline group input with an empty name. Any other
        /// choice hides the input.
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
        /// Enter creates the group. Escape hides the input and sets the selection back to Default.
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
        /// Same flow as CreateNewPlayerNameAsync but with a 64-character limit, so a 65-character
        /// name is rejected. The created group's name is inserted into the group list just before
        /// New Group and selected. It is also added to the DayZ profile and Apply Profile To lists.
        /// There is no null branch, so the service's result is used directly.
        /// </summary>
        private async Task CreateNewGroupAsync()
        {
            if (string.IsNullOrWhiteSpace(NewGroupName))
            {
                DialogHelper.ShowWarning("Message_EditServer_GroupNameRequired", "Title_ValidationError");
                NewGroupNameTextBox.Focus();
                return;
            }

            var trimmedName = NewGroupName.Trim();
            if (trimmedName.Length > 64)
            {
                DialogHelper.ShowWarning("Message_EditServer_GroupNameTooLong", "Title_ValidationError");
                NewGroupNameTextBox.Focus();
                return;
            }

            try
            {
                var serverGroup = await _serverGroupService.CreateServerGroupAsync(trimmedName);
                ServerGroupOptions.Insert(ServerGroupOptions.Count - 1, serverGroup.GroupName);
                SelectedServerGroupOption = serverGroup.GroupName;
                DayZProfileOptions.Add(serverGroup.GroupName);
                ProfileTargetOptions.Add(serverGroup.GroupName);
                NewGroupInputPanel.Visibility = Visibility.Collapsed;
                _logger.LogInformation("Created new server group: {GroupName}", serverGroup.GroupName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating new server group");
                DialogHelper.ShowError(string.Format(Localize("Message_EditServer_CreateServerGroupFailed_Format", "Failed to create server group: {0}"), ex.Message), Localize("Common_Error", "Error"));
                NewGroupNameTextBox.Focus();
            }
        }


        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and notifies only when the value differs according to Equals. It returns whether
        /// the value changed, so setters such as SelectedDayZVersionOption raise dependent
        /// properties only on a real change.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #region Custom Title Bar Event Handlers

        /// <summary>
        /// DragMove requires the left button to be held down, hence the check.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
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
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Closing through the title bar counts as a cancel, the same as Cancel_Click.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
