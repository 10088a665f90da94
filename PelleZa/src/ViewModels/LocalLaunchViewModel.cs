/*
 * Runs the offline-launch screen. It loads local launch profiles into a flat list, where each
 * template row is followed by its child rows, and loads the selected profile's fields, mode,
 * override options, overlay settings and ordered mod list into bindable properties. Edits set a
 * shared unsaved-changes flag, which stays off while `_isLoadingProfile` is set, and switching
 * profiles with pending edits asks to save, discard or cancel. Saving writes the mod list in the
 * exact order of ProfileMods, and launching, drag-and-drop and auto-ordering all rely on that
 * order. Launching saves first, then keeps the launch command disabled until a background watcher
 * sees the game window or gives up.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PelleZa.Commands;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Launcher;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using PelleZa.Overlay;

namespace PelleZa.ViewModels;

/// <summary>
/// Implements INotifyPropertyChanged by hand. Every property setter goes through SetProperty, which
/// also asks WPF to re-query all command CanExecute predicates, so command enablement follows state
/// changes without explicit per-command notifications.
/// </summary>
public class LocalLaunchViewModel : INotifyPropertyChanged
{
    private readonly ILogger<LocalLaunchViewModel> _logger;
    /// <summary>
    /// Profile store used for nearly every read and write here. Edits read the profile back by id
    /// rather than trusting the list item, because list items carry only display data such as name,
    /// flags, counts and children.
    /// </summary>
    private readonly LocalLaunchProfileService _profiles;
    private readonly IDbContextFactory<WelvarenDbContext> _dbFactory;
    private readonly SteamWorkshopApiService _steamApi;
    private readonly ISteamWorkshopDownloader _downloader;
    private readonly ILauncherService _launcher;
    private readonly IDialogService _dialogService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// These four services may be null because the constructor gives them null defaults. Override
    /// options are skipped, and override info is reset to defaults, when any service they need is
    /// missing.
    /// </summary>
    private readonly ServerGroupService _serverGroupService;
    private readonly ServerProfileOverrideService _serverProfileOverrideService;
    private readonly SteamAccountService _steamAccountService;
    private readonly CustomSteamworksService _customSteamworksService;
    private readonly ProfileImportExportService _importExportService;
    private readonly OfflineProfileExporter _offlineExporter;
    private readonly OfflineProfileImporter _offlineImporter;
    /// <summary>
    /// Resolved optionally from the service provider. When it is absent, Localize returns each
    /// fallback text and LocalizeOrKey returns the raw key.
    /// </summary>
    private readonly PelleZa.Services.Localization.ILocalizationService _localizationService;
    /// <summary>
    /// The list item being edited. It changes only through the SelectedProfile setter or
    /// SaveAndSwitchProfileAsync, so the unsaved-changes prompt and the profile load stay in step
    /// with it.
    /// </summary>
    private LocalLaunchProfileListItem? _selectedProfile;
    private LocalLaunchProfileListItem? _selectedProfileForContextMenu;
    private bool _isLaunching;
    /// <summary>
    /// Set by MarkAsModified on the first edit. It is cleared after a save, after a profile's mods
    /// finish populating. The profile-switch prompt reads it.
    /// </summary>
    private bool _hasUnsavedChanges;
    /// <summary>
    /// A launch request within 10 seconds of the last accepted one is refused. See
    /// IsLaunchDebounced for the timing rule.
    /// </summary>
    private static readonly TimeSpan LaunchDebounceWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// True while a stored profile is being pushed into the form. MarkAsModified returns early
    /// while it is set, so filling the form is never counted as a user edit.
    /// </summary>
    private bool _isLoadingProfile;
    private int _profileLoadVersion;
    /// <summary>
    /// Mode strings are not localized, unlike the option strings below. They are matched ordinally
    /// when looked up in ModeOptions and case-insensitively when a profile is saved.
    /// </summary>
    private const string MODE_FIXED = "Fixed";
    private const string MODE_TEMPLATE = "Template";
    private const string MODE_CHILD = "Child";
    /// <summary>
    /// MinValue makes the first launch request always pass the debounce check.
    /// </summary>
    private DateTime _lastLaunchRequestUtc = DateTime.MinValue;

    /// <summary>
    /// Localized display strings, filled once by InitializeLocalizedOptions. The option properties
    /// store and compare these exact strings, so stored enums and overrides are mapped to and from
    /// them by string equality.
    /// </summary>
    private string _defaultOption = string.Empty;
    private string _newOption = string.Empty;
    private string _useDefaultOption = string.Empty;
    private string _manualOption = string.Empty;
    private string _autoUpdateOption = string.Empty;
    private string _autoSkipOption = string.Empty;
    private string _thisServerOption = string.Empty;
    private string _allProfilesOption = string.Empty;
    private string _thisServerOnlyOption = string.Empty;
    private string _retailOption = string.Empty;
    private string _experimentalOption = string.Empty;
    private string _internalOption = string.Empty;

    /// <summary>
    /// The last four parameters are optional and default to null. Construction starts the first
    /// data load without waiting for it.
    /// </summary>
    public LocalLaunchViewModel(
        ILogger<LocalLaunchViewModel> logger,
        LocalLaunchProfileService profiles,
        IDbContextFactory<WelvarenDbContext> dbFactory,
        SteamWorkshopApiService steamApi,
        ISteamWorkshopDownloader downloader,
        ILauncherService launcher,
        IDialogService dialogService,
        IServiceProvider serviceProvider,
        ProfileImportExportService importExportService,
        OfflineProfileExporter offlineExporter,
        OfflineProfileImporter offlineImporter,
        ServerGroupService? serverGroupService = null,
        ServerProfileOverrideService? serverProfileOverrideService = null,
        SteamAccountService? steamAccountService = null,
        CustomSteamworksService? customSteamworksService = null
    )
    {
        _logger = logger;
        _profiles = profiles;
        _dbFactory = dbFactory;
        _steamApi = steamApi;
        _downloader = downloader;
        _launcher = launcher;
        _dialogService = dialogService;
        _serviceProvider = serviceProvider;
        _importExportService = importExportService;
        _offlineExporter = offlineExporter;
        _offlineImporter = offlineImporter;
        _serverGroupService = serverGroupService;
        _serverProfileOverrideService = serverProfileOverrideService;
        _steamAccountService = steamAccountService;
        _customSteamworksService = customSteamworksService;
        // Resolved with GetService rather than injected, so a missing registration gives null
        // instead of failing construction.
        _localizationService = serviceProvider.GetService<PelleZa.Services.Localization.ILocalizationService>();
        // Must run before anything reads the option fields, because the option lists and their
        // default selections are built from them.
        InitializeLocalizedOptions();

        StatusMessage = Localize("LocalLaunch_Status_Initial", "Create a Local Profile to launch DayZ without connecting to a server.");

        // Each CanExecute lambda reads current state when WPF re-queries it. The
        // InvalidateRequerySuggested call in SetProperty is what makes WPF re-run them after a
        // change.
        NewProfileCommand = new AsyncRelayCommand(NewProfileAsync, logger: _logger);
        DeleteProfileCommand = new AsyncRelayCommand(DeleteSelectedProfileAsync, () => HasSelectedProfile, logger: _logger);
        SaveProfileCommand = new AsyncRelayCommand(SaveSelectedProfileAsync, () => HasSelectedProfile, logger: _logger);
        // Disabled while IsLaunching is true. That flag stays set until the background window
        // monitor finishes, not just until the launch call returns.
        LaunchLocalCommand = new AsyncRelayCommand(LaunchLocalAsync, () => HasSelectedProfile && !IsLaunching, logger: _logger);
        ExportCommand = new AsyncRelayCommand(ExportSelectedAsync, () => HasSelectedProfile, logger: _logger);
        ImportCommand = new AsyncRelayCommand(ImportAsync, logger: _logger);
        InstallWorkshopIdCommand = new AsyncRelayCommand(InstallWorkshopIdAsync, logger: _logger);
        // Enabled only when a profile and an installed mod are both selected.
        // CanAddSelectedInstalledMod is re-raised whenever either changes.
        AddSelectedInstalledModCommand = new RelayCommand(AddSelectedInstalledMod, () => CanAddSelectedInstalledMod);
        AddLocalModCommand = new RelayCommand(AddLocalMod, () => HasSelectedProfile);
        RemoveSelectedProfileModCommand = new RelayCommand(RemoveSelectedProfileMod, () => CanRemoveSelectedProfileMod);
        AutoOrderCommand = new RelayCommand(AutoOrder, () => HasSelectedProfile);
        // Child creation is offered only for rows flagged as templates. CreateChildAsync repeats
        // both checks before showing its dialog.
        CreateChildCommand = new AsyncRelayCommand(CreateChildAsync, () => HasSelectedProfile && (SelectedProfile?.IsTemplate ?? false), logger: _logger);
        ClearProfileSearchCommand = new RelayCommand(() => ProfileSearchText = string.Empty);
        ClearInstalledModSearchCommand = new RelayCommand(() => InstalledModSearchText = string.Empty);
        OpenOptionsDialogCommand = new AsyncRelayCommand(OpenOptionsDialogAsync, () => HasSelectedProfile, logger: _logger);
        // Takes the clicked row as its parameter, so a favourite can be toggled on any row, not
        // only the selected one.
        ToggleFavouriteCommand = new AsyncRelayCommand<LocalLaunchProfileListItem?>(ToggleFavouriteAsync, logger: _logger);
        DuplicateProfileCommand = new AsyncRelayCommand(DuplicateProfileAsync, () => HasSelectedProfile, logger: _logger);
        InsertOverlayTokenCommand = new RelayCommand<object?>(InsertOverlayToken);

        // Fire-and-forget. The constructor returns before profiles and mods are loaded, and
        // LoadAsync reports failures through StatusMessage rather than throwing.
        _ = LoadAsync();
    }

    /// <summary>Flat list used for selection binding. One entry per template or standalone profile.</summary>
    public ObservableCollection<LocalLaunchProfileListItem> Profiles { get; } = new();

    /// <summary>What the list actually shows — Profiles filtered by ProfileSearchText;
    /// a child also matches when its parent's name matches.</summary>
    public ObservableCollection<LocalLaunchProfileListItem> FilteredProfiles { get; } = new();

    private string _profileName = string.Empty;
    /// <summary>
    /// Edits only the form copy of the name. The list item's Name and its children's ParentName are
    /// updated by SaveSelectedProfileAsync after a successful save.
    /// </summary>
    public string ProfileName
    {
        get => _profileName;
        set
        {
            if (SetProperty(ref _profileName, value))
            {
                MarkAsModified();
            }
        }
    }

    public ObservableCollection<string> DayZVersionOptions { get; } = new();
    private string _selectedDayZVersionOption = string.Empty;
    /// <summary>
    /// Holds one of the three localized branch strings. A change re-raises the three IsBranch flags
    /// so the bound radio buttons stay mutually exclusive.
    /// </summary>
    public string SelectedDayZVersionOption
    {
        get => _selectedDayZVersionOption;
        set
        {
            if (SetProperty(ref _selectedDayZVersionOption, value))
            {
                OnPropertyChanged(nameof(IsBranchRetail));
                OnPropertyChanged(nameof(IsBranchExperimental));
                OnPropertyChanged(nameof(IsBranchInternal));
                MarkAsModified();
            }
        }
    }

    public bool IsBranchRetail
    {
        // Radio-button adapter. Setting true selects the branch. Setting false is ignored, because
        // the other button's true assignment already replaces the selection.
        get => _selectedDayZVersionOption == _retailOption;
        set { if (value) SelectedDayZVersionOption = _retailOption; }
    }

    public bool IsBranchExperimental
    {
        get => _selectedDayZVersionOption == _experimentalOption;
        set { if (value) SelectedDayZVersionOption = _experimentalOption; }
    }

    public bool IsBranchInternal
    {
        get => _selectedDayZVersionOption == _internalOption;
        set { if (value) SelectedDayZVersionOption = _internalOption; }
    }
    /// <summary>
    /// Rebuilt in place by LoadSelectedProfileAsync: [Child] for a child, [Template] for a template
    /// that has child rows, and [Fixed, Template] otherwise.
    /// </summary>
    private ObservableCollection<string> _modeOptions = new() { MODE_FIXED, MODE_TEMPLATE };
    public ObservableCollection<string> ModeOptions
    {
        get
        {
            // Logs at debug level on every read, including each binding refresh.
            _logger.LogDebug("ModeOptions GET: Returning collection with {Count} items: [{Items}]", _modeOptions.Count, string.Join(", ", _modeOptions));
            return _modeOptions;
        }
        private set
        {
            _logger.LogDebug("ModeOptions SET: Setting new collection with {Count} items: [{Items}]", value?.Count ?? 0, value != null ? string.Join(", ", value) : "NULL");
            // A null assignment falls back to the [Fixed, Template] pair, so bindings never see a
            // null collection.
            SetProperty(ref _modeOptions, value ?? new() { MODE_FIXED, MODE_TEMPLATE });
        }
    }

    private string _selectedModeOption = MODE_FIXED;
    /// <summary>
    /// Saving reads this string to decide the IsTemplate flag. The load path assigns it without
    /// marking the profile modified.
    /// </summary>
    public string SelectedModeOption
    {
        get => _selectedModeOption;
        set
        {
            bool changed = SetProperty(ref _selectedModeOption, value);
            if (!changed && _isLoadingProfile)
            {
                // Property already has the target value (SetProperty returned false), but UI may not have updated yet.
                // Notify property changed so ComboBox selects the correct value from ModeOptions.
                OnPropertyChanged(nameof(SelectedModeOption));
            }
            // Only a change made outside a load marks the profile modified. The load path's own
            // assignment does not.
            if (changed && !_isLoadingProfile)
            {
                MarkAsModified();
            }
        }
    }

    private string _extraArgs = string.Empty;
    public string ExtraArgs
    {
        get => _extraArgs;
        set
        {
            // Free-form argument text. It is stored as-is on save, and the launch uses the stored
            // copy read back after saving.
            if (SetProperty(ref _extraArgs, value))
            {
                MarkAsModified();
            }
        }
    }

    private string _statusMessage = string.Empty;
    /// <summary>
    /// Plain status line. Unlike the editable fields, it never touches the unsaved-changes flag.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private string _profileSearchText = string.Empty;
    public string ProfileSearchText
    {
        get => _profileSearchText;
        set
        {
            // Each change rebuilds FilteredProfiles from Profiles, so typing filters the list
            // immediately.
            if (SetProperty(ref _profileSearchText, value))
            {
                ApplyProfileFilter();
            }
        }
    }

    /// <summary>
    /// The row the context menu was opened on. IsTemplate below reads this row, not
    /// SelectedProfile.
    /// </summary>
    public LocalLaunchProfileListItem? SelectedProfileForContextMenu
    {
        get => _selectedProfileForContextMenu;
        set => SetProperty(ref _selectedProfileForContextMenu, value);
    }

    public bool IsTemplate => SelectedProfileForContextMenu?.IsTemplate ?? false;

    /// <summary>
    /// Switching goes through an unsaved-changes prompt. Yes saves through
    /// SaveAndSwitchProfileAsync and returns at once; Cancel keeps the old profile; No discards the
    /// edits and switches. A completed switch starts LoadSelectedProfileAsync without awaiting it.
    /// </summary>
    public LocalLaunchProfileListItem? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Check if value actually changed using object reference (not Id) to detect when LoadProfilesAsync created new instance
            if (ReferenceEquals(_selectedProfile, value))
            {
                return; // No change at all
            }

            _logger.LogDebug("SelectedProfile setter called. Current: {CurrentId} ({CurrentName}), New: {NewId} ({NewName}), HasUnsavedChanges: {HasUnsaved}, StackTrace: {StackTrace}",
                _selectedProfile?.Id, _selectedProfile?.Name, value?.Id, value?.Name, HasUnsavedChanges,
                string.Join("\n", Environment.StackTrace.Split('\n').Take(5)));

            // Check for unsaved changes BEFORE switching (but only if we're actually switching to a different profile)
            // Only show warning if there are actual unsaved changes
            var hasUnsavedChanges = HasUnsavedChanges;
            if (_selectedProfile != null && hasUnsavedChanges)
            {
                _logger.LogWarning("SelectedProfile setter: Unsaved changes detected when switching from {CurrentId} to {NewId}. Showing warning dialog.",
                    _selectedProfile.Id, value?.Id);
                var result = DialogHelper.ShowMessage(
                    "Message_LocalLaunch_UnsavedChanges",
                    "Title_UnsavedChanges",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Save then switch
                    _logger.LogDebug("User chose to save before switching");
                    // Not awaited. The field is changed inside SaveAndSwitchProfileAsync once the
                    // save completes, so this setter returns without assigning anything.
                    _ = SaveAndSwitchProfileAsync(value);
                    return;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cancel switch — do NOT call SetProperty, keep old profile
                    _logger.LogDebug("User cancelled profile switch");
                    return;
                }
                _logger.LogDebug("User chose to discard changes and continue");
                // No = continue with switch (changes will be lost)
            }

            // Set the property (even if Id is the same, object reference might have changed after LoadProfilesAsync)
            if (SetProperty(ref _selectedProfile, value))
            {
                _logger.LogDebug("SelectedProfile changed to {ProfileId} ({ProfileName}), loading profile data", value?.Id, value?.Name);
                // Fire-and-forget. The form fields fill in asynchronously after the setter has
                // returned.
                _ = LoadSelectedProfileAsync();
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(CanEditMode));
                OnPropertyChanged(nameof(SelectedBasedOnText));
            }
        }
    }

    /// <summary>
    /// Saves the current profile, then assigns the new selection directly through SetProperty,
    /// bypassing the setter's prompt. A save that leaves changes pending, for example after an
    /// empty-name message, keeps the current profile.
    /// </summary>
    private async Task SaveAndSwitchProfileAsync(LocalLaunchProfileListItem? newProfile)
    {
        await SaveSelectedProfileAsync();
        if (HasUnsavedChanges)
            return;
        if (SetProperty(ref _selectedProfile, newProfile))
        {
            await LoadSelectedProfileAsync();
            OnPropertyChanged(nameof(HasSelectedProfile));
            OnPropertyChanged(nameof(CanEditMode));
            OnPropertyChanged(nameof(ModeOptions));
        }
    }

    /// <summary>
    /// Most command predicates and the Save, Delete and Export paths key off this.
    /// </summary>
    public bool HasSelectedProfile => SelectedProfile is not null;

    /// <summary>
    /// A change re-raises CanLaunchLocal and forces a command re-query. It is cleared in
    /// LaunchLocalAsync's finally block when the launch fails, or by the window monitor on the UI
    /// thread.
    /// </summary>
    public bool IsLaunching
    {
        get => _isLaunching;
        set
        {
            if (SetProperty(ref _isLaunching, value))
            {
                OnPropertyChanged(nameof(CanLaunchLocal));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Same rule as the LaunchLocalCommand predicate, exposed for bindings.
    /// </summary>
    public bool CanLaunchLocal => HasSelectedProfile && !IsLaunching;

    /// <summary>
    /// Empty unless the selection is a child with a known parent name. For example, a child of
    /// template Base shows the format string with Base in place of {0}.
    /// </summary>
    public string SelectedBasedOnText
    {
        get
        {
            if (SelectedProfile == null || !SelectedProfile.IsChild || string.IsNullOrEmpty(SelectedProfile.ParentName))
                return string.Empty;
            return string.Format(Localize("LocalLaunch_BasedOn_Format", "Based on {0} — inherits its mods, adds yours on top."), SelectedProfile.ParentName);
        }
    }

    /// <summary> Disable if none selected, or if Child — children can't switch to Template mode (keep Fixed base). </summary>
    public bool CanEditMode
    {
        get
        {
            if (SelectedProfile == null) return false;
            if (SelectedProfile.IsChild) return false; // Children cannot switch to Template mode (keep Fixed base)
            if (SelectedProfile.IsTemplate && SelectedProfile.Children.Count > 0) return false; // Templates with children cannot switch to Fixed
            return true;
        }
    }

    /// <summary>
    /// Private setter: only the edit, load and save paths here change it.
    /// </summary>
    public bool HasUnsavedChanges { get => _hasUnsavedChanges; private set => SetProperty(ref _hasUnsavedChanges, value); }

    #region Installed mods

    /// <summary>
    /// Holds only installed Workshop mods with a positive id, ordered by Steam name.
    /// FilteredInstalledMods is the visible, search-filtered subset.
    /// </summary>
    public ObservableCollection<InstalledModListItem> AllInstalledMods { get; } = new();
    public ObservableCollection<InstalledModListItem> FilteredInstalledMods { get; } = new();

    private string _installedModSearchText = string.Empty;
    public string InstalledModSearchText
    {
        get => _installedModSearchText;
        set
        {
            if (SetProperty(ref _installedModSearchText, value))
            {
                ApplyInstalledModFilter();
                OnPropertyChanged(nameof(CanAddSelectedInstalledMod));
            }
        }
    }

    private string _installWorkshopIdText = string.Empty;
    /// <summary>
    /// Raw text from the install box. InstallWorkshopIdAsync parses and validates it on use and
    /// clears it after a successful install.
    /// </summary>
    public string InstallWorkshopIdText
    {
        get => _installWorkshopIdText;
        set => SetProperty(ref _installWorkshopIdText, value);
    }

    private InstalledModListItem? _selectedInstalledMod;
    public InstalledModListItem? SelectedInstalledMod
    {
        get => _selectedInstalledMod;
        set
        {
            if (SetProperty(ref _selectedInstalledMod, value))
            {
                OnPropertyChanged(nameof(CanAddSelectedInstalledMod));
            }
        }
    }

    /// <summary>
    /// Re-raised by both SelectedInstalledMod and InstalledModSearchText changes, since the enabled
    /// state depends on both.
    /// </summary>
    public bool CanAddSelectedInstalledMod => HasSelectedProfile && SelectedInstalledMod is not null;

    #endregion

    #region Profile mods

    /// <summary>
    /// One ordered list holding own, inherited and local mods for the selected profile. Saving
    /// writes it in collection order, and launching passes it in the same order.
    /// </summary>
    public ObservableCollection<LocalLaunchModItemViewModel> ProfileMods { get; } = new();

    private LocalLaunchModItemViewModel? _selectedProfileMod;
    public LocalLaunchModItemViewModel? SelectedProfileMod
    {
        get => _selectedProfileMod;
        set
        {
            if (SetProperty(ref _selectedProfileMod, value))
            {
                OnPropertyChanged(nameof(HasSelectedProfileMod));
                OnPropertyChanged(nameof(CanRemoveSelectedProfileMod));
            }
        }
    }

    /// <summary>
    /// Drives the HasSelectedProfileMod and CanRemoveSelectedProfileMod notifications raised by the
    /// SelectedProfileMod setter.
    /// </summary>
    public bool HasSelectedProfileMod => SelectedProfileMod is not null;
    /// <summary>
    /// Inherited rows cannot be removed. RemoveSelectedProfileMod repeats the same check.
    /// </summary>
    public bool CanRemoveSelectedProfileMod => HasSelectedProfileMod && SelectedProfileMod?.IsFromParent != true;

    #endregion

    #region Dialog Options

    private bool _autoLaunchAfterFix;
    public ObservableCollection<string> ServerGroupOptions { get; } = new();
    private string _selectedServerGroupOption = string.Empty;
    public string SelectedServerGroupOption
    {
        get => _selectedServerGroupOption;
        set
        {
            if (SetProperty(ref _selectedServerGroupOption, value))
            {
                MarkAsModified();
            }
        }
    }

    /// <summary>
    /// Order is Default first, then stored player names, then New last. The constructor seeds only
    /// Default and New until the override options load.
    /// </summary>
    public ObservableCollection<string> PlayerNameOptions { get; } = new();
    private string _selectedPlayerNameOption = string.Empty;
    public string SelectedPlayerNameOption
    {
        get => _selectedPlayerNameOption;
        set
        {
            if (SetProperty(ref _selectedPlayerNameOption, value))
            {
                MarkAsModified();
            }
        }
    }

    /// <summary>
    /// Order is Default, this-server-only, then one entry per server group. A group override is
    /// shown as its bare group name.
    /// </summary>
    public ObservableCollection<string> DayZProfileOptions { get; } = new();
    private string _selectedDayZProfileOption = string.Empty;
    public string SelectedDayZProfileOption
    {
        get => _selectedDayZProfileOption;
        set
        {
            if (SetProperty(ref _selectedDayZProfileOption, value))
            {
                MarkAsModified();
            }
        }
    }

    /// <summary>
    /// Two choices mapped from ProfileTarget: AllProfiles shows the all-profiles string, and any
    /// other value shows this-server.
    /// </summary>
    public ObservableCollection<string> ProfileTargetOptions { get; } = new();
    private string _selectedProfileTargetOption = string.Empty;
    public string SelectedProfileTargetOption
    {
        get => _selectedProfileTargetOption;
        set
        {
            if (SetProperty(ref _selectedProfileTargetOption, value))
            {
                MarkAsModified();
            }
        }
    }

    /// <summary>
    /// Four choices. LoadServerOverrideInfoAsync maps Manual, AutoUpdate and AutoSkip to their
    /// strings and anything else to use-default.
    /// </summary>
    public ObservableCollection<string> ModUpdateOptions { get; } = new();
    private string _selectedModUpdateOption = string.Empty;
    public string SelectedModUpdateOption
    {
        get => _selectedModUpdateOption;
        set
        {
            if (SetProperty(ref _selectedModUpdateOption, value))
            {
                MarkAsModified();
            }
        }
    }

    /// <summary>
    /// Reflects the stored AutoLaunchAfterFix flag. It is reset to false when override info cannot
    /// be loaded.
    /// </summary>
    public bool AutoLaunchAfterFix
    {
        get => _autoLaunchAfterFix;
        set
        {
            if (SetProperty(ref _autoLaunchAfterFix, value))
            {
                MarkAsModified();
            }
        }
    }

    private bool _profileIsDiagnostics;
    /// <summary>The selected profile's Diag (DayZDiag_x64) flag.</summary>
    public bool ProfileIsDiagnostics
    {
        get => _profileIsDiagnostics;
        set
        {
            // Marks the profile modified only outside a load, so filling the checkbox from the
            // database is not counted as an edit.
            if (SetProperty(ref _profileIsDiagnostics, value) && !_isLoadingProfile)
                MarkAsModified();
        }
    }

    private bool? _isDiagnosticsAvailable;
    /// <summary>Whether DayZDiag_x64.exe exists in the detected retail DayZ install. Hides the Diag controls when false.</summary>
    public bool IsDiagnosticsAvailable
    {
        get
        {
            // Computed on first read and cached for this view model's lifetime. Adding or removing
            // the executable later is not seen by this instance.
            _isDiagnosticsAvailable ??= DetectDiagnosticsAvailable();
            return _isDiagnosticsAvailable.Value;
        }
    }

    /// <summary>
    /// Overlay settings are saved immediately on change and never set HasUnsavedChanges. The load
    /// path writes the backing field directly to avoid saving the value straight back.
    /// </summary>
    private bool _overlayEnabled;
    /// <summary>"Display my Local time in the game" for the selected profile; saved per profile.</summary>
    public bool OverlayEnabled
    {
        get => _overlayEnabled;
        set
        {
            // The pattern match captures the profile at the moment of change, so the save targets
            // that profile's id.
            if (SetProperty(ref _overlayEnabled, value) && !_isLoadingProfile && SelectedProfile is { } p)
                _ = SaveOverlayEnabledAsync(p.Id, value);
        }
    }

    private string _overlayTemplate = "{localtime}";
    /// <summary>Template text shown in place of the player name. Supports {localtime} and
    /// {localtime12}.</summary>
    public string OverlayTemplate
    {
        // Every change outside a load starts its own unawaited save for the currently selected
        // profile and refreshes the preview.
        get => _overlayTemplate;
        set
        {
            if (SetProperty(ref _overlayTemplate, value))
            {
                OnPropertyChanged(nameof(OverlayPreview));
                if (!_isLoadingProfile && SelectedProfile is { } p)
                    _ = SaveOverlayTemplateAsync(p.Id, value);
            }
        }
    }

    /// <summary>Preview string for the current template text, with dynamic tokens substituted
    /// client-side.</summary>
    public string OverlayPreview => RenderOverlayPreview(_overlayTemplate);

    /// <summary>
    /// Looked up from the service provider on each access. It is null when not registered, and
    /// every overlay method then does nothing.
    /// </summary>
    private OverlaySettingsService? OverlaySettings =>
        _serviceProvider.GetService(typeof(OverlaySettingsService)) as OverlaySettingsService;

    // Maps the selected branch option to a version type; an unknown option keeps the fallback.
    private DayZVersionType MapOptionToVersionType(string? option, DayZVersionType fallback) =>
        string.Equals(option, _experimentalOption, StringComparison.Ordinal) ? DayZVersionType.Experimental :
        string.Equals(option, _internalOption, StringComparison.Ordinal)     ? DayZVersionType.Internal :
        string.Equals(option, _retailOption, StringComparison.Ordinal)       ? DayZVersionType.Retail : fallback;

    /// <summary>
    /// Inverse of MapOptionToVersionType. Any value other than Experimental or Internal, including
    /// unknown enum values, shows as the Retail option.
    /// </summary>
    private string MapVersionTypeToOption(DayZVersionType t) =>
        t == DayZVersionType.Experimental ? _experimentalOption :
        t == DayZVersionType.Internal     ? _internalOption : _retailOption;

    /// <summary>Checks whether DayZDiag_x64.exe is present in the retail DayZ install,
    /// so the Diag controls are only offered when it exists.</summary>
    private bool DetectDiagnosticsAvailable()
    {
        // Any exception from the version service or the file checks falls into the catch and
        // reports unavailable.
        try
        {
            var versionService =
                _serviceProvider.GetService(typeof(DayZVersionService)) as DayZVersionService;
            // Only the Retail install path is checked, whatever branch the selected profile uses.
            var dayzFolder = versionService?.GetDayZInstallationPath(DayZVersionType.Retail);
            // The folder must exist and contain the diagnostics executable; a missing or empty
            // path fails the check.
            if (!string.IsNullOrEmpty(dayzFolder) && System.IO.Directory.Exists(dayzFolder)
                && System.IO.File.Exists(System.IO.Path.Combine(dayzFolder, "DayZDiag_x64.exe")))
            {
                return true;
            }
        }
        catch
        {
            // Detection failed — hide the controls rather than risk offering a dead toggle.
        }
        return false;
    }

    /// <summary>Read the profile's saved overlay settings and reflect them on the ViewModel
    /// so the UI controls hydrate.</summary>
    private async Task LoadOverlayForProfileAsync(int profileId)
    {
        try
        {
            var svc = OverlaySettings;
            if (svc is null)
            {
                return;
            }

            // Both reads complete before the UI update, so the three notifications below are
            // raised together on the dispatcher.
            var enabled = await svc.GetOfflineEnabledAsync(profileId);
            var tpl = await svc.ResolveOfflineTemplateAsync(profileId);

            // Backing fields are written directly instead of through the setters, which would
            // otherwise save the loaded values straight back.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (SelectedProfile?.Id != profileId) return;
                _overlayEnabled = enabled;
                OnPropertyChanged(nameof(OverlayEnabled));
                // A blank stored template is shown as the {localtime} default, matching the
                // field's initial value.
                _overlayTemplate = string.IsNullOrWhiteSpace(tpl) ? "{localtime}" : tpl;
                OnPropertyChanged(nameof(OverlayTemplate));
                OnPropertyChanged(nameof(OverlayPreview));
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to load offline overlay for profile {Id}", profileId);
        }
    }

    /// <summary>Persist the On/Off checkbox for the profile.</summary>
    private async Task SaveOverlayEnabledAsync(int profileId, bool enabled)
    {
        try
        {
            var svc = OverlaySettings;
            if (svc is not null)
            {
                // Failures are only logged. The checkbox keeps its new value even when storing it
                // failed.
                await svc.SetOfflineEnabledAsync(profileId, enabled);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Save offline overlay enabled failed");
        }
    }

    private async Task SaveOverlayTemplateAsync(int profileId, string tpl)
    {
        try
        {
            var svc = OverlaySettings;
            if (svc is not null)
            {
                await svc.SetOfflineTemplateAsync(profileId, tpl);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Save offline overlay template failed");
        }
    }


    /// <summary>Renders the template for preview: {localtime} as 24-hour time, {localtime12} as
    /// "h:mm AM/PM", {server} as the profile name; any other token becomes a dash.</summary>
    private string RenderOverlayPreview(string? tpl)
    {
        // Uses the local clock at render time. The preview refreshes only when OverlayPreview is
        // re-raised, not on a timer.
        var now = DateTime.Now;
        string time24 = now.ToString("HH:mm");
        // Converts hours 0–23 to 12-hour form, with hours 0 and 12 both becoming 12. For example,
        // 13:05 gives 1:05 PM and 00:30 gives 12:30 AM.
        int h12 = now.Hour % 12 == 0 ? 12 : now.Hour % 12;
        string time12 = $"{h12}:{now.ToString("mm")}{(now.Hour < 12 ? " AM" : " PM")}";

        string? server = SelectedProfile?.Name;

        // {localtime} is replaced before {localtime12}. They do not collide, because {localtime12}
        // has no closing brace right after localtime. With no selection, {server} becomes a dash.
        var preview = (tpl ?? string.Empty)
            .Replace("{localtime}", time24)
            .Replace("{localtime12}", time12)
            .Replace("{server}", server ?? "—");

        // Anything else still in braces becomes a dash.
        preview = Regex.Replace(preview, @"\{[^}]+\}", "—");

        // A template that renders to nothing or only whitespace is previewed as a single dash.
        return string.IsNullOrWhiteSpace(preview) ? "—" : preview;
    }

    #endregion

    #region Additional Commands
    public ICommand ToggleFavouriteCommand { get; }
    public ICommand DuplicateProfileCommand { get; }
    public ICommand InsertOverlayTokenCommand { get; }

    /// <summary>
    /// Persists the new value first, flips the row's flag, then reloads the whole list so
    /// favourites sort to the top of their group.
    /// </summary>
    private async Task ToggleFavouriteAsync(LocalLaunchProfileListItem? item)
    {
        if (item == null) return;
        try
        {
            bool newValue = !item.IsFavourite;
            // If the store throws, the row's flag is left unchanged and the error is only logged.
            await _profiles.SetFavouriteAsync(item.Id, newValue);
            item.IsFavourite = newValue;
            // Reload to re-sort favourites first
            await LoadProfilesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle favourite for profile {Id}", item.Id);
        }
    }

    private async Task DuplicateProfileAsync()
    {
        if (SelectedProfile == null) return;
        try
        {
            // The duplicate is selected by id after the reload. Selection goes through the
            // SelectedProfile setter, so pending edits trigger the usual prompt.
            var dup = await _profiles.DuplicateAsync(SelectedProfile.Id);
            await LoadProfilesAsync();
            if (dup != null)
            {
                // Searched in FilteredProfiles, so a duplicate hidden by the current search is not
                // selected.
                var match = FilteredProfiles.FirstOrDefault(p => p.Id == dup.Id);
                if (match != null) SelectedProfile = match;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to duplicate profile");
        }
    }

    /// <summary>
    /// Appends the token to the end of the template text. The assignment goes through
    /// OverlayTemplate, so the preview refreshes and the change is saved at once.
    /// </summary>
    private void InsertOverlayToken(object? token)
    {
        if (token is string t && !string.IsNullOrEmpty(t))
        {
            OverlayTemplate = (OverlayTemplate ?? string.Empty) + t;
        }
    }

    #endregion

    public ICommand NewProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand LaunchLocalCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand InstallWorkshopIdCommand { get; }
    public ICommand AddSelectedInstalledModCommand { get; }
    public ICommand RemoveSelectedProfileModCommand { get; }
    public ICommand AutoOrderCommand { get; }
    public ICommand CreateChildCommand { get; }
    public ICommand AddLocalModCommand { get; }
    public ICommand ClearProfileSearchCommand { get; }
    public ICommand ClearInstalledModSearchCommand { get; }
    public ICommand OpenOptionsDialogCommand { get; }

    #region Mod Parsing Helpers

    /// <summary>
    /// Accepts a folder as a mod if it has a meta.cpp, or failing that an addons subfolder with at
    /// least one .pbo at its top level. The display name is the quoted name from meta.cpp, e.g.
    /// name = "My Mod"; gives My Mod, otherwise the folder name.
    /// </summary>
    private static (bool IsValid, string DisplayName) ValidateAndParseModDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return (false, string.Empty);
        }

        // GetFileName returns an empty string for a path ending in a separator, and a null result
        // falls back to the full path.
        var folderName = Path.GetFileName(path) ?? path;
        var metaCppPath = Path.Combine(path, "meta.cpp");

        // Check for meta.cpp first (preferred validation)
        if (File.Exists(metaCppPath))
        {
            try
            {
                // A read failure is caught below and still accepts the folder, named after the
                // folder.
                var metaContent = File.ReadAllText(metaCppPath);
                // The pattern needs double quotes directly before a semicolon. Other spacing, or
                // an empty quoted name, fails to match and falls back to the folder name.
                var nameMatch = Regex.Match(metaContent, @"name\s*=\s*""([^""]+)"";");
                var displayName = nameMatch.Success ? nameMatch.Groups[1].Value : folderName;
                return (true, displayName);
            }
            catch
            {
                // If reading meta.cpp fails, still accept it and use the folder name
                return (true, folderName);
            }
        }

        // Fallback: Check for addons folder with .pbo files
        var addonsPath = Path.Combine(path, "addons");
        if (Directory.Exists(addonsPath))
        {
            try
            {
                // Only the top level of addons is searched, so .pbo files in deeper folders do not
                // count.
                var pboFiles = Directory.GetFiles(addonsPath, "*.pbo", SearchOption.TopDirectoryOnly);
                if (pboFiles.Length > 0)
                {
                    return (true, folderName);
                }
            }
            catch
            {
                // Directory access error, treat as invalid
            }
        }

        // If neither meta.cpp nor valid addons folder found, it's not a valid mod
        return (false, string.Empty);
    }

    #endregion


    #region Load

    /// <summary>
    /// Order matters: profiles first, which selects the first row and starts its load, then
    /// installed mods, then override options. An exception that escapes a step skips the remaining
    /// steps and is shown in StatusMessage.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Replaces the initial hint text set by the constructor until loading ends.
            StatusMessage = Localize("LocalLaunch_Status_Loading", "Loading local profiles and installed mods...");
            await LoadProfilesAsync();
            await LoadInstalledModsAsync();
            await LoadProfileOverrideOptionsAsync();
            StatusMessage = Localize("LocalLaunch_Status_Ready", "Ready.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load Local mode data");
            StatusMessage = string.Format(Localize("LocalLaunch_Status_LoadFailed_Format", "Load failed: {0}"), ex.Message);
        }
    }

    /// <summary>
    /// Returns the localized string for the given key, or the key itself if translation not found
    /// </summary>
    private string LocalizeOrKey(string key)
    {
        // Uses an empty fallback, so a missing translation returns the key itself; for example, an
        // unknown key K yields K.
        var translation = Localize(key, "");
        return string.IsNullOrWhiteSpace(translation) ? key : translation;
    }

    /// <summary>
    /// Returns the localized string for the given key, or the fallback if no translation is available
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        // Without a localization service, every lookup returns its fallback unchanged.
        if (_localizationService is null)
        {
            return fallback;
        }

        var translation = _localizationService.GetString(key);
        // A translation equal to its own key, or blank, is treated as missing and yields the
        // fallback.
        return !string.IsNullOrWhiteSpace(translation) && translation != key ? translation : fallback;
    }

    /// <summary>
    /// Runs before any profile is selected, so the Selected assignments below reach MarkAsModified
    /// with no selection and do not set HasUnsavedChanges.
    /// </summary>
    private void InitializeLocalizedOptions()
    {
        // Each option string is resolved once. A language change does not refresh these fields or
        // the lists built from them.
        _defaultOption = LocalizeOrKey("Common_Option_Default");
        _newOption = LocalizeOrKey("Common_Option_New");
        _useDefaultOption = LocalizeOrKey("Common_Option_UseDefault");
        _manualOption = LocalizeOrKey("Settings_FixMods_Manual");
        _autoUpdateOption = LocalizeOrKey("Settings_FixMods_AutoUpdate");
        _autoSkipOption = LocalizeOrKey("Settings_FixMods_AutoSkip");
        _thisServerOption = LocalizeOrKey("Common_Option_ThisServer");
        _allProfilesOption = LocalizeOrKey("Common_Option_AllProfiles");
        _thisServerOnlyOption = LocalizeOrKey("Common_Option_ThisServerOnly");
        _retailOption = LocalizeOrKey("About_Track_Retail");
        _experimentalOption = LocalizeOrKey("DayZVersion_Experimental");
        _internalOption = LocalizeOrKey("DayZVersion_Internal");

        PlayerNameOptions.Clear();
        PlayerNameOptions.Add(_defaultOption);
        PlayerNameOptions.Add(_newOption);
        SelectedPlayerNameOption = _defaultOption;

        DayZProfileOptions.Clear();
        DayZProfileOptions.Add(_defaultOption);
        DayZProfileOptions.Add(_thisServerOnlyOption);
        SelectedDayZProfileOption = _defaultOption;

        ProfileTargetOptions.Clear();
        ProfileTargetOptions.Add(_thisServerOption);
        ProfileTargetOptions.Add(_allProfilesOption);
        SelectedProfileTargetOption = _thisServerOption;

        ModUpdateOptions.Clear();
        ModUpdateOptions.Add(_useDefaultOption);
        ModUpdateOptions.Add(_manualOption);
        ModUpdateOptions.Add(_autoUpdateOption);
        ModUpdateOptions.Add(_autoSkipOption);
        SelectedModUpdateOption = _useDefaultOption;

        // Branch options are ordered Retail, Experimental, Internal, and Retail is preselected
        // until a profile loads.
        DayZVersionOptions.Clear();
        DayZVersionOptions.Add(_retailOption);
        DayZVersionOptions.Add(_experimentalOption);
        DayZVersionOptions.Add(_internalOption);
        SelectedDayZVersionOption = _retailOption;
    }

    /// <summary>
    /// Rebuilds the flat list: each top-level template, favourites first and then by name, directly
    /// followed by its children in the same order, then fixed standalone profiles in the same
    /// order. All collection changes happen on the UI thread.
    /// </summary>
    public async Task LoadProfilesAsync()
    {
        _logger.LogInformation("LoadProfilesAsync START. StackTrace: {StackTrace}", 
            string.Join("\n", Environment.StackTrace.Split('\n').Take(3)));
        try
        {
            // Clean up any orphaned children (children without valid parent templates)
            var orphanedCount = await _profiles.DeleteOrphanedChildrenAsync();
            if (orphanedCount > 0)
            {
                _logger.LogInformation("LoadProfilesAsync: Cleaned up {Count} orphaned child profiles", orphanedCount);
            }

            // Read after the orphan cleanup, so removed children are not in the result.
            var db = await _profiles.GetAllAsync();
            _logger.LogDebug("LoadProfilesAsync: Loaded {Count} profiles from database", db.Count);

            // Synchronous Invoke, so the collections are complete when this method returns.
            // NewProfileAsync and the other create paths rely on that when they search
            // FilteredProfiles right afterwards.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Profiles.Clear();

                // A profile with a parent id is always treated as a child here, even if it is also
                // flagged as a template, so it never gets its own template row.
                var templates = db.Where(p => p.IsTemplate && p.ParentTemplateId == null).ToList();
                // Children appear only under a top-level template with a matching id. A child
                // whose parent is itself a child is not listed at all.
                var children = db.Where(p => p.ParentTemplateId != null).ToList();
                var fixed_ = db.Where(p => !p.IsTemplate && p.ParentTemplateId == null).ToList();

                _logger.LogDebug("LoadProfilesAsync: Profile breakdown: {TemplateCount} templates, {ChildCount} children, {FixedCount} fixed",
                    templates.Count, children.Count, fixed_.Count);

                // Localized section labels for grouped profiles (templates/modpacks and fixed/standalone).
                string modpacksGroupName = Localize("LocalLaunch_Group_Modpacks", "Modpacks & variants");
                string standaloneGroupName = Localize("LocalLaunch_Group_Standalone", "Standalone");

                // Favourites sort first because true orders after false and the order is
                // descending; names then sort within each group.
                foreach (var template in templates.OrderByDescending(t => t.IsFavourite).ThenBy(t => t.Name))
                {
                    // New item objects are made on every load, so rows held from before a reload
                    // are no longer in Profiles.
                    var templateListItem = new LocalLaunchProfileListItem
                    {
                        Id = template.Id,
                        Name = template.Name,
                        IsTemplate = true,
                        IsChild = false,
                        IsFavourite = template.IsFavourite,
                        ModCount = template.Mods?.Count ?? 0,
                        LastLaunchedAt = template.LastLaunchedAt,
                        GroupName = modpacksGroupName
                    };

                    // Each template scans the whole children list, which keeps children grouped
                    // under the right template regardless of database order.
                    var templateChildren = children
                        .Where(c => c.ParentTemplateId == template.Id)
                        .OrderByDescending(c => c.IsFavourite)
                        .ThenBy(c => c.Name)
                        .ToList();

                    _logger.LogDebug("LoadProfilesAsync: Template {TemplateId} ({TemplateName}) has {ChildCount} children: {ChildNames}",
                        template.Id, template.Name, templateChildren.Count, string.Join(", ", templateChildren.Select(c => c.Name)));

                    foreach (var child in templateChildren)
                    {
                        templateListItem.Children.Add(new LocalLaunchProfileListItem
                        {
                            Id = child.Id,
                            Name = child.Name,
                            IsTemplate = false,
                            IsChild = true,
                            ParentName = template.Name,
                            IsFavourite = child.IsFavourite,
                            ModCount = child.Mods?.Count ?? 0,
                            LastLaunchedAt = child.LastLaunchedAt,
                            GroupName = modpacksGroupName
                        });
                    }

                    Profiles.Add(templateListItem);
                    // add its children directly after so bound ListView shows nested structure
                    // (ListView doesn't have TreeView nesting, so add children as separate rows after the template)
                    foreach (var childListItem in templateListItem.Children)
                    {
                        // The same instances sit in templateListItem.Children and in Profiles, so
                        // a change through one is visible through the other.
                        Profiles.Add(childListItem);
                    }
                }

                // Standalone profiles always come after every template block, whatever their names
                // or favourite flags.
                foreach (var standalone in fixed_.OrderByDescending(f => f.IsFavourite).ThenBy(f => f.Name))
                {
                    Profiles.Add(new LocalLaunchProfileListItem
                    {
                        Id = standalone.Id,
                        Name = standalone.Name,
                        IsTemplate = false,
                        IsChild = false,
                        IsFavourite = standalone.IsFavourite,
                        ModCount = standalone.Mods?.Count ?? 0,
                        LastLaunchedAt = standalone.LastLaunchedAt,
                        GroupName = standaloneGroupName
                    });
                }

                _logger.LogDebug("Added {TotalCount} items to Profiles collection", Profiles.Count);

                // Rebuild FilteredProfiles from Profiles
                ApplyProfileFilter();
                _logger.LogDebug("FilteredProfiles now contains {FilteredCount} items", FilteredProfiles.Count);

                // Auto-selects only when nothing is selected, as on first load or after a delete
                // cleared the selection. A non-null selection is rebound to its new row by id.
                if (FilteredProfiles.Count > 0 && SelectedProfile is null)
                {
                    SelectedProfile = FilteredProfiles.FirstOrDefault();
                }
                else if (SelectedProfile is not null && Profiles.FirstOrDefault(p => p.Id == SelectedProfile.Id) is { } reloaded)
                {
                    _selectedProfile = reloaded;
                    OnPropertyChanged(nameof(SelectedProfile));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load profiles");
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = string.Format(Localize("LocalLaunch_Status_LoadProfilesFailed_Format", "Failed to load profiles: {0}"), ex.Message);
            });
        }
    }

    /// <summary>
    /// Keeps rows whose name contains the trimmed term, ignoring case, plus children whose parent
    /// name contains it. For example, base keeps template Base and all its children but drops a
    /// standalone Raid. Order follows Profiles, so children stay after their template.
    /// </summary>
    private void ApplyProfileFilter()
    {
        var term = (ProfileSearchText ?? string.Empty).Trim();

        // Filter Profiles (already hierarchical: parents with children nested, siblings following)
        IEnumerable<LocalLaunchProfileListItem> sourceProfiles = Profiles;
        // An empty or whitespace-only term keeps every row.
        if (!string.IsNullOrEmpty(term))
        {
            // Keep profiles whose name matches, and children whose parent's name matches
            sourceProfiles = sourceProfiles.Where(p =>
                p.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (p.IsChild && !string.IsNullOrEmpty(p.ParentName) &&
                 p.ParentName.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        // Cleared and refilled rather than updated item by item. Callers that need a selection
        // afterwards re-find it by id.
        FilteredProfiles.Clear();
        int filteredCount = 0;
        foreach (var profile in sourceProfiles)
        {
            FilteredProfiles.Add(profile);
            filteredCount++;
        }
    }

    /// <summary>
    /// Mods with a non-positive Workshop id are excluded, and a missing Steam name shows as the
    /// numeric id. The query runs off the UI thread and the list updates on it.
    /// </summary>
    private async Task LoadInstalledModsAsync()
    {
        using WelvarenDbContext db = await _dbFactory.CreateDbContextAsync();
        var mods = await db.InstalledMods.AsNoTracking().Where(m => m.WorkshopId > 0)
            .OrderBy(m => m.SteamName)
            .Select(m => new InstalledModListItem
            {
                WorkshopId = m.WorkshopId,
                DisplayName = !string.IsNullOrEmpty(m.SteamName) ? m.SteamName! : m.WorkshopId.ToString()
            })

            .ToListAsync();
        // The filter is re-applied after the refill, so the current search text keeps working on
        // the new data.
        Application.Current.Dispatcher.Invoke(() =>
        {
            AllInstalledMods.Clear();

            foreach (var mod in mods)
            {
                AllInstalledMods.Add(mod);
            }

            ApplyInstalledModFilter();
        });
    }

    /// <summary>
    /// Skipped entirely when either optional service is missing, which leaves the two-entry lists
    /// built by the constructor.
    /// </summary>
    private async Task LoadProfileOverrideOptionsAsync()
    {
        if (_serverGroupService is null || _serverProfileOverrideService is null)
            return;

        try
        {
            // Both queries start before either is awaited, so they run concurrently. Awaiting the
            // finished tasks again only unwraps their results.
            var groupsTask = _serverGroupService.GetAllServerGroupsAsync();
            var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
            await Task.WhenAll(groupsTask, playerNamesTask);
            var groups = await groupsTask;
            var playerNames = await playerNamesTask;

            // Rebuilding the item lists does not change the selected strings, so a selection that
            // is not among the new items stays as stored.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ServerGroupOptions.Clear();
                foreach (var group in groups)
                {
                    ServerGroupOptions.Add(group.GroupName);
                }

                PlayerNameOptions.Clear();
                PlayerNameOptions.Add(_defaultOption);
                foreach (var playerName in playerNames)
                {
                    PlayerNameOptions.Add(playerName.Name);
                }
                PlayerNameOptions.Add(_newOption);

                DayZProfileOptions.Clear();
                DayZProfileOptions.Add(_defaultOption);
                DayZProfileOptions.Add(_thisServerOnlyOption);
                foreach (var group in groups)
                {
                    DayZProfileOptions.Add(group.GroupName);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load profile override options");
        }
    }

    /// <summary>
    /// Maps stored overrides to the option strings. Group and fix-mods values come from the profile
    /// record. Player name, profile path and target come from the override for the current Steam
    /// user on the profile's local server row.
    /// </summary>
    private async Task LoadServerOverrideInfoAsync()
    {
        if (SelectedProfile == null || _serverGroupService is null ||
            _serverProfileOverrideService is null || _steamAccountService is null ||
            _customSteamworksService is null)
        {
            // With no selection or a missing service, every option is reset to its default and
            // nothing is read.
            SelectedServerGroupOption = _defaultOption;
            SelectedPlayerNameOption = _defaultOption;
            SelectedDayZProfileOption = _defaultOption;
            SelectedProfileTargetOption = _thisServerOption;
            SelectedModUpdateOption = _useDefaultOption;
            AutoLaunchAfterFix = false;
            return;
        }

        try
        {
            // Re-read by id so the values reflect what is stored, not the form.
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile == null) return;

            // A group id of 1 or less, or none, shows the default option. A larger id whose group
            // no longer exists also falls back to default.
            if (profile.ServerGroupId.HasValue && profile.ServerGroupId.Value > 1)
            {
                var group = await _serverGroupService.GetGroupByIdAsync(profile.ServerGroupId.Value);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SelectedServerGroupOption = group?.GroupName ?? _defaultOption;
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SelectedServerGroupOption = _defaultOption;
                });
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Override values not listed here, including none, show use-default.
                SelectedModUpdateOption = profile.FixModsBehaviorOverride switch
                {
                    Data.Enums.FixModsBehavior.Manual => _manualOption,
                    Data.Enums.FixModsBehavior.AutoUpdate => _autoUpdateOption,
                    Data.Enums.FixModsBehavior.AutoSkip => _autoSkipOption,
                    _ => _useDefaultOption
                };
                AutoLaunchAfterFix = profile.AutoLaunchAfterFix;
            });

            // Need a Server row for ServerProfileOverride — creates one bearing the profile id
            // if it doesn't exist yet.
            var localServer = await _profiles.GetOrCreateLocalLaunchServerAsync(profile.Id, profile.Name);
            // Without a server row there is no override to read, so the player-name, profile and
            // target options keep their current values.
            if (localServer == null) return;

            // With no current Steam user (id 0) or no matching account, the player-name, profile
            // and target options keep their previous values.
            var currentSteamId64 = _customSteamworksService.GetCurrentUserSteamID64();
            if (currentSteamId64 != 0)
            {
                var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(currentSteamId64);
                if (steamAccount != null)
                {
                    // The override is keyed by account and server row, so each Steam account keeps
                    // its own settings per local profile.
                    var override_ = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, localServer.Id);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (override_ != null)
                        {
                            // Precedence: a free-text username override wins, then a linked player
                            // name, otherwise default.
                            if (!string.IsNullOrEmpty(override_.UsernameOverride))
                            {
                                SelectedPlayerNameOption = override_.UsernameOverride;
                            }
                            else if (override_.PlayerName != null)
                            {
                                SelectedPlayerNameOption = override_.PlayerName.Name;
                            }
                            else
                            {
                                SelectedPlayerNameOption = _defaultOption;
                            }

                            if (!string.IsNullOrEmpty(override_.ProfilePathOverride))
                            {
                                // A path stored with the Group: prefix names a group, and
                                // Substring(6) strips the six-character prefix, so Group:Alpha
                                // selects Alpha. Any other non-empty path shows as
                                // this-server-only.
                                if (override_.ProfilePathOverride.StartsWith("Group:", StringComparison.Ordinal))
                                {
                                    SelectedDayZProfileOption = override_.ProfilePathOverride.Substring(6);
                                }
                                else
                                {
                                    SelectedDayZProfileOption = _thisServerOnlyOption;
                                }
                            }
                            else
                            {
                                SelectedDayZProfileOption = _defaultOption;
                            }

                            SelectedProfileTargetOption = override_.ProfileTarget == Data.Entities.ProfileTarget.AllProfiles
                                ? _allProfilesOption
                                : _thisServerOption;
                        }
                        else
                        {
                            SelectedPlayerNameOption = _defaultOption;
                            SelectedDayZProfileOption = _defaultOption;
                            SelectedProfileTargetOption = _thisServerOption;
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load server override info");
        }
    }

    /// <summary>
    /// Matches the display name or the id text, ignoring case; for example, term 123 keeps every
    /// mod whose id contains 123. At most the first 250 matches are shown, in Steam-name order.
    /// </summary>
    private void ApplyInstalledModFilter()
    {
        var term = (InstalledModSearchText ?? string.Empty).Trim();

        IEnumerable<InstalledModListItem> source = AllInstalledMods;
        if (!string.IsNullOrEmpty(term))
        {
            // A null-free display name is assumed here; the load step always sets it to the Steam
            // name or the id text.
            source = source.Where(m =>
                m.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                m.WorkshopId.ToString().Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        FilteredInstalledMods.Clear();
        // The cap applies after filtering, so a narrower search can reach mods beyond the first
        // 250.
        foreach (var item in source.Take(250))
        {
            FilteredInstalledMods.Add(item);
        }
    }

    /// <summary>
    /// Pushes the stored profile into the form while the loading flag suppresses modification
    /// tracking. Order: basic fields, diagnostics, overlay (not awaited), mode list and mode,
    /// override options, then the mod list, whose population re-attaches the change handler and
    /// clears HasUnsavedChanges.
    /// </summary>
    private async Task LoadSelectedProfileAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var loadVersion = ++_profileLoadVersion;
        try
        {
            // Set before the first await, so every setter fired by this load sees it.
            _isLoadingProfile = true;
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            // Returning here still runs the finally block, which clears the loading flag unless a
            // newer load has started.
            if (profile is null || loadVersion != _profileLoadVersion)
            {
                return;
            }

            // Unsubscribe from collection events before loading to prevent marking as modified
            ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;

            // These setters call MarkAsModified, which returns early because the loading flag is
            // set.
            ProfileName = profile.Name;
            // Enum to localized string; unknown values show as Retail.
            SelectedDayZVersionOption = MapVersionTypeToOption(profile.DayZVersionType);

            ExtraArgs = profile.ExtraArgs ?? string.Empty;
            ProfileIsDiagnostics = profile.IsDiagnostics;
            // IsDiagnosticsAvailable is cached, so this only makes bindings re-read the cached
            // value.
            OnPropertyChanged(nameof(IsDiagnosticsAvailable));
            // Not awaited, so the overlay controls may update after the rest of the form.
            _ = LoadOverlayForProfileAsync(profile.Id);

            // Mode toggle: "Child" for child profiles, else Template/Fixed (reflects current server state).
            // Wrap set in Dispatcher.Invoke to ensure UI updates happen synchronously before we return.
            var isChild = profile.ParentTemplateId.HasValue;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Determine which mode to set first
                string modeToSet = isChild ? MODE_CHILD : (profile.IsTemplate ? MODE_TEMPLATE : MODE_FIXED);
                if (string.IsNullOrWhiteSpace(modeToSet))
                {
                    modeToSet = MODE_FIXED;
                    _logger.LogWarning("LoadSelectedProfileAsync: Profile {ProfileId} had no mode, defaulting to Fixed", profile.Id);
                }

                // Uses the list item's Children, not a database count, so it reflects the children
                // present at the last list load.
                var hasChildren = !isChild && SelectedProfile?.Children.Count > 0;

                _logger.LogInformation("LoadSelectedProfileAsync: About to set mode. ProfileId={ProfileId}, IsTemplate={IsTemplate}, IsChild={IsChild}, modeToSet='{Mode}', hasChildren={HasChildren}",
                    profile.Id, profile.IsTemplate, isChild, modeToSet, hasChildren);

                // Rebuild ModeOptions based on profile type
                ModeOptions.Clear();
                if (isChild)
                {
                    // A child sees only Child in the list, which matches CanEditMode returning
                    // false for children.
                    ModeOptions.Add(MODE_CHILD);
                }
                else if (hasChildren && profile.IsTemplate)
                {
                    ModeOptions.Add(MODE_TEMPLATE);
                }
                else
                {
                    ModeOptions.Add(MODE_FIXED);
                    ModeOptions.Add(MODE_TEMPLATE);
                }

                _logger.LogDebug("LoadSelectedProfileAsync: ModeOptions updated. Count={Count}, Contents=[{Options}], modeToSet='{Mode}'",
                    ModeOptions.Count, string.Join(", ", ModeOptions), modeToSet);

                // Ensure the option exists in ModeOptions (case-sensitive match)
                var matchingOption = ModeOptions.FirstOrDefault(m => string.Equals(m, modeToSet, StringComparison.Ordinal));
                // Each branch above includes the mode computed for its case.
                if (matchingOption == null)
                {
                    _logger.LogError("LoadSelectedProfileAsync: Mode '{Mode}' not found in ModeOptions!", modeToSet);
                    matchingOption = modeToSet; // Fallback - shouldn't happen but safe
                }

                // Notify UI that ModeOptions changed BEFORE setting SelectedModeOption
                // This ensures the ComboBox has the correct items when we set SelectedModeOption
                OnPropertyChanged(nameof(ModeOptions));
                
                // If the value equals the current one, the setter still re-raises the change
                // during a load, so the ComboBox picks it up from the rebuilt list.
                SelectedModeOption = matchingOption;

                _logger.LogDebug("LoadSelectedProfileAsync: Set SelectedModeOption to '{Value}'", matchingOption);

                OnPropertyChanged(nameof(CanEditMode));

                // Final verification
                _logger.LogInformation("LoadSelectedProfileAsync: Mode setup complete. _selectedModeOption='{Final}' (Get returns '{GetReturn}'), ModeOptions=[{Options}]",
                    _selectedModeOption, SelectedModeOption, string.Join(", ", ModeOptions));
            });

            // Runs after the mode is set and before the mods, still under the loading flag, so the
            // option assignments do not mark the profile modified.
            await LoadServerOverrideInfoAsync();

            var mods = await _profiles.GetModsAsync(profile.Id);
            if (loadVersion != _profileLoadVersion) return;
            await PopulateProfileModsAsync(mods);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load selected local profile");
            StatusMessage = string.Format(Localize("LocalLaunch_Status_LoadProfileFailed_Format", "Failed to load profile: {0}"), ex.Message);
        }
        finally
        {
            if (loadVersion == _profileLoadVersion) _isLoadingProfile = false;
        }
    }

    /// <summary>
    /// Builds ProfileMods from the profile's saved rows plus, for a child, its parent template's
    /// mods. For example, parent A,B,C and a child saved as B,X show B (inherited), X, then A and C
    /// appended as inherited in parent order.
    /// </summary>
    private async Task PopulateProfileModsAsync(List<LocalLaunchProfileMod> mods)
    {
        var loadVersion = _profileLoadVersion;
        List<LocalLaunchProfileMod> parentMods = new();
        // Only children read parent mods; for other profiles parentMods stays empty.
        if (SelectedProfile?.IsChild ?? false)
        {
            parentMods = await _profiles.GetParentTemplateModsAsync(SelectedProfile.Id);
        }

        using WelvarenDbContext db = await _dbFactory.CreateDbContextAsync();
        // One lookup covers both lists. Mods missing from InstalledMods show their numeric id.
        var allModIds = parentMods.Select(m => m.WorkshopId).Concat(mods.Select(m => m.WorkshopId)).Distinct().ToList();
        var installedNames = await db.InstalledMods.AsNoTracking()
            .Where(m => allModIds.Contains(m.WorkshopId))
            .ToDictionaryAsync(m => m.WorkshopId, m => m.SteamName ?? m.WorkshopId.ToString());
        if (loadVersion != _profileLoadVersion) return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            ProfileMods.Clear();

            var parentModIds = new HashSet<long>(parentMods.Select(m => m.WorkshopId));

            _logger.LogInformation("LoadSelectedProfileAsync - Profile has {ModCount} saved mods, {ParentModCount} parent mods",
                mods.Count, parentMods.Count);

            // A non-empty saved list means the profile's own order wins. An empty one means only
            // parent mods are shown.
            if (mods.Any())
            {
                // This profile has explicitly saved mods - load them in their exact saved order
                var orderedSavedMods = mods.OrderBy(m => m.SortOrder).ToList();
                _logger.LogInformation("LoadSelectedProfileAsync - Loading saved mods in order: {Mods}", 
                    string.Join(", ", orderedSavedMods.Select((m, i) => $"{i}:{m.WorkshopId}(IsBase:{m.IsBase})")));
                
                var isCurrentChild = SelectedProfile?.IsChild ?? false;
                foreach (var mod in orderedSavedMods)
                {
                    // Local mods (id 0) never count as inherited, even when the parent also has
                    // local mods.
                    var isFromParent = mod.WorkshopId > 0 && parentModIds.Contains(mod.WorkshopId);

                    // A Base mod that's no longer on the template/parent shouldn't appear on this child —
                    // it's stale (e.g. target servers were removed from the template). Drop it.
                    if (isCurrentChild && mod.IsBase && mod.WorkshopId > 0 && !isFromParent)
                    {
                        _logger.LogInformation("LoadSelectedProfileAsync - Dropping {WorkshopId}: removed from the parent template", mod.WorkshopId);
                        continue;
                    }

                    // Workshop rows take the installed Steam name. Local rows take the stored
                    // display name, then the folder name, then the id.
                    ProfileMods.Add(new LocalLaunchModItemViewModel
                    {
                        WorkshopId = mod.WorkshopId,
                        DisplayName = string.IsNullOrEmpty(mod.LocalModPath) ? (installedNames.TryGetValue(mod.WorkshopId, out var steamName) ? steamName : mod.WorkshopId.ToString()) : (mod.LocalModDisplayName ?? System.IO.Path.GetFileName(mod.LocalModPath) ?? mod.WorkshopId.ToString()),
                        IsBase = mod.IsBase,
                        IsFromParent = isFromParent,
                        IsChildProfile = isCurrentChild,
                        LocalModPath = mod.LocalModPath
                    });
                }
                // Contains every saved id, including any just dropped, so parent mods already on
                // the child are not appended twice.
                var savedModIds = new HashSet<long>(mods.Select(m => m.WorkshopId));
                // Parent mods missing from the child's saved list are appended at the end in the
                // parent's order, so a mod newly added to the template appears last on the child.
                foreach (var parentMod in parentMods.OrderBy(m => m.SortOrder))
                {
                    if (!savedModIds.Contains(parentMod.WorkshopId))
                    {
                        // Appended parent rows are flagged inherited, so they cannot be removed
                        // from the child.
                        ProfileMods.Add(new LocalLaunchModItemViewModel
                        {
                            WorkshopId = parentMod.WorkshopId,
                            DisplayName = string.IsNullOrEmpty(parentMod.LocalModPath) ? (installedNames.TryGetValue(parentMod.WorkshopId, out var steamName) ? steamName : parentMod.WorkshopId.ToString()) : (parentMod.LocalModDisplayName ?? System.IO.Path.GetFileName(parentMod.LocalModPath) ?? parentMod.WorkshopId.ToString()),
                            IsBase = parentMod.IsBase,
                            IsFromParent = true,
                            LocalModPath = parentMod.LocalModPath
                        });
                    }
                }
            }
            else
            {
                // This profile inherits everything from the parent template - load parent mods exactly
                var isCurrentChild = SelectedProfile?.IsChild ?? false;
                // For a non-child with no saved mods, parentMods is empty and the list stays
                // empty.
                foreach (var parentMod in parentMods.OrderBy(m => m.SortOrder))
                {
                    ProfileMods.Add(new LocalLaunchModItemViewModel
                    {
                        WorkshopId = parentMod.WorkshopId,
                        DisplayName = string.IsNullOrEmpty(parentMod.LocalModPath) ? (installedNames.TryGetValue(parentMod.WorkshopId, out var steamName) ? steamName : parentMod.WorkshopId.ToString()) : (parentMod.LocalModDisplayName ?? System.IO.Path.GetFileName(parentMod.LocalModPath) ?? parentMod.WorkshopId.ToString()),
                        IsBase = parentMod.IsBase,
                        IsFromParent = true,
                        IsChildProfile = isCurrentChild,
                        LocalModPath = parentMod.LocalModPath
                    });
                }
            }

            // Detaching before attaching keeps exactly one subscription, however many times this
            // runs.
            ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;
            ProfileMods.CollectionChanged += OnProfileModsCollectionChanged;
            // Cleared after the rebuild, so loading never leaves a pending change.
            HasUnsavedChanges = false;
        });

        // Cleared here as well as in LoadSelectedProfileAsync's finally block, so modification
        // tracking resumes as soon as the mod list is built.
        _isLoadingProfile = false; 
    }

    #endregion

    #region Commands

    /// <summary>
    /// Clears the search so the new row is in FilteredProfiles, reloads, then selects the row by
    /// id. An InvalidOperationException from the store is shown as a validation message, and any
    /// other error as an error dialog.
    /// </summary>
    private async Task NewProfileAsync()
    {
        var dialog = new InputDialog(
            Localize("LocalLaunch_NewProfile_Title", "New Local Profile"),
            Localize("LocalLaunch_NewProfile_Prompt", "Enter profile name:"),
            Localize("LocalLaunch_NewProfile_DefaultName", "DayZ Editor"),
            false) { Owner = Application.Current.MainWindow };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Surrounding whitespace is removed before validation and storage.
        var name = (dialog.Answer ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Message_LocalLaunch_ProfileNameEmpty", "Title_ValidationError");
            return;
        }

        try
        {
            var created = await _profiles.CreateAsync(name);
            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            // Goes through the SelectedProfile setter, so unsaved edits on the previous profile
            // trigger the prompt.
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == created.Id);
            StatusMessage = string.Format(Localize("LocalLaunch_Status_ProfileCreated_Format", "Created local profile: {0}"), name);
        }
        catch (InvalidOperationException ex)
        {
            _dialogService.ShowMessage(ex.Message, "Title_ValidationError");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create profile");
            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_CreateProfileFailed_Format", "Failed to create profile: {0}"), ex.Message), "Common_Error");
        }
    }

    private async Task DeleteSelectedProfileAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // The confirmation text includes the child count when the row has children.
        var result = DialogHelper.ShowMessage(
            SelectedProfile.Children?.Count > 0
                ? string.Format(Localize("LocalLaunch_ConfirmDelete_ProfileWithChildren_Format", "Delete local profile '{0}' and its {1} child profile(s)?"), SelectedProfile.Name, SelectedProfile.Children?.Count ?? 0)
                : string.Format(Localize("LocalLaunch_ConfirmDelete_Profile_Format", "Delete local profile '{0}'?"), SelectedProfile.Name),
            "Title_ConfirmDelete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var childCount = SelectedProfile.Children?.Count ?? 0;
            // Deletion is by id; the child-count text relies on the row's Children captured above.
            await _profiles.DeleteAsync(SelectedProfile.Id);
            // Clearing the selection before the reload lets LoadProfilesAsync auto-select the
            // first remaining row. The deleted profile's pending edits are dropped first, so no
            // unsaved-changes prompt is shown.
            HasUnsavedChanges = false;
            SelectedProfile = null;
            ProfileMods.Clear();
            // The reload also runs the orphan cleanup before rebuilding the list.
            await LoadProfilesAsync();
            StatusMessage = childCount > 0
                ? string.Format(Localize("LocalLaunch_Status_ProfileDeletedWithChildren_Format", "Profile and {0} child profile(s) deleted."), childCount)
                : Localize("LocalLaunch_Status_ProfileDeleted", "Profile deleted.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete profile");
            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_DeleteProfileFailed_Format", "Failed to delete profile: {0}"), ex.Message), "Common_Error");
        }
    }

    /// <summary>
    /// Validates the name, re-reads the stored record to keep fields the form does not edit, writes
    /// a fresh entity, then replaces the mod list in ProfileMods order and patches the list rows.
    /// Children keep Child mode and their stored IsTemplate, and a template with children cannot be
    /// saved as Fixed.
    /// </summary>
    private async Task SaveSelectedProfileAsync()
    {
        if (SelectedProfile is null)
        {
            _logger.LogWarning("SaveSelectedProfileAsync called but SelectedProfile is null");
            return;
        }

        // The trimmed name is what gets stored and compared against the row's current name.
        var name = (ProfileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Message_LocalLaunch_ProfileNameEmpty", "Title_ValidationError");
            return;
        }

        _logger.LogInformation("SaveSelectedProfileAsync START: ProfileId={ProfileId}, CurrentName={CurrentName}, NewName={NewName}, HasUnsavedChanges={HasUnsaved}, IsTemplate={IsTemplate}, ChildrenCount={ChildrenCount}",
            SelectedProfile.Id, SelectedProfile.Name, name, HasUnsavedChanges, SelectedProfile.IsTemplate, SelectedProfile.Children.Count);

        try
        {
            // Get current profile from database to preserve fields not in edit form
            var currentProfile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (currentProfile == null)
            {
                _logger.LogError("SaveSelectedProfileAsync: Current profile {ProfileId} not found in database", SelectedProfile.Id);
                return;
            }

            _logger.LogDebug("SaveSelectedProfileAsync: Loaded current profile from DB - Name={Name}, IsTemplate={IsTemplate}, ParentTemplateId={ParentTemplateId}",
                currentProfile.Name, currentProfile.IsTemplate, currentProfile.ParentTemplateId);

            // Check children before update (in case IsTemplate changes value)
            var childrenBeforeUpdate = (await _profiles.GetAllAsync())
                .Where(p => p.ParentTemplateId == currentProfile.Id)
                .ToList();

            _logger.LogDebug("SaveSelectedProfileAsync: Found {ChildCount} children in database for template {TemplateId}",
                childrenBeforeUpdate.Count, currentProfile.Id);

            // For children, the mode must stay Child
            if (SelectedProfile.IsChild)
            {
                // Rejects the save and restores Child mode; nothing is written.
                if (!string.Equals(SelectedModeOption, MODE_CHILD, StringComparison.OrdinalIgnoreCase))
                {
                    _dialogService.ShowMessage("Message_LocalLaunch_ChildCannotChangeMode", "Title_ValidationError");
                    SelectedModeOption = MODE_CHILD;
                    return;
                }

                // For children, IsTemplate should remain as it was (children can also be templates)
                var isTemplateChild = currentProfile.IsTemplate;
                // Server group, fix-mods behaviour and auto-launch come from the stored record.
                // Name, branch, extra args and diagnostics come from the form, and
                // ProfilePathOverride is written as null.
                var updatedChild = new LocalLaunchProfile
                {
                    Id = SelectedProfile.Id,
                    Name = name,
                    DayZVersionType = MapOptionToVersionType(SelectedDayZVersionOption, currentProfile.DayZVersionType),
                    IsTemplate = isTemplateChild, // Preserve current value (children can also have children)
                    ParentTemplateId = currentProfile.ParentTemplateId, // Preserve parent relationship
                    ServerId = currentProfile.ServerId, // Preserve ServerId
                    ServerGroupId = currentProfile.ServerGroupId, // Preserve ServerGroupId
                    FixModsBehaviorOverride = currentProfile.FixModsBehaviorOverride, // Preserve behavior override
                    AutoLaunchAfterFix = currentProfile.AutoLaunchAfterFix, // Preserve AutoLaunchAfterFix
                    ExtraArgs = ExtraArgs ?? string.Empty,
                    ProfilePathOverride = null,
                    IsDiagnostics = ProfileIsDiagnostics
                };
                // For a child, the row's IsTemplate is left unchanged because the stored value is
                // kept.
                await _profiles.UpdateAsync(updatedChild);
            }
            else
            {
                // Check mode changes
                if (currentProfile.IsTemplate && SelectedProfile.Children.Count > 0 && 
                    string.Equals(SelectedModeOption, MODE_FIXED, StringComparison.OrdinalIgnoreCase))
                {
                    // Blocks a template that still has children from becoming Fixed, and puts the
                    // mode back to Template.
                    _dialogService.ShowMessage("Message_LocalLaunch_TemplateHasChildren", "Title_ValidationError");
                    SelectedModeOption = MODE_TEMPLATE;
                    return;
                }

                // Update mode
                var isTemplate = string.Equals(SelectedModeOption, MODE_TEMPLATE, StringComparison.OrdinalIgnoreCase);
                // Any mode string other than Template, compared case-insensitively, saves as a
                // non-template.
                var updatedProfile = new LocalLaunchProfile
                {
                    Id = SelectedProfile.Id,
                    Name = name,
                    DayZVersionType = MapOptionToVersionType(SelectedDayZVersionOption, currentProfile.DayZVersionType),
                    IsTemplate = isTemplate,
                    ParentTemplateId = currentProfile.ParentTemplateId,
                    ServerId = currentProfile.ServerId,
                    ServerGroupId = currentProfile.ServerGroupId,
                    FixModsBehaviorOverride = currentProfile.FixModsBehaviorOverride,
                    AutoLaunchAfterFix = currentProfile.AutoLaunchAfterFix,
                    ExtraArgs = ExtraArgs ?? string.Empty,
                    ProfilePathOverride = null,
                    IsDiagnostics = ProfileIsDiagnostics
                };
                // ParentTemplateId is carried over, so a top-level profile stays top-level
                // whatever mode it is given.
                await _profiles.UpdateAsync(updatedProfile);
                // IsTemplate update: always sync
                SelectedProfile.IsTemplate = isTemplate;
                _logger.LogDebug("SaveSelectedProfileAsync: Updated SelectedProfile.IsTemplate to {IsTemplate}", isTemplate);
                // The row's IsTemplate may have changed, so CreateChildCommand's enablement must
                // be re-evaluated.
                CommandManager.InvalidateRequerySuggested();
                OnPropertyChanged(nameof(SelectedProfile));
            }

            // ProfileMods is now the single source of truth - all mods in one collection
            var allMods = ProfileMods.Select((m, index) => (m.WorkshopId, m.IsFromParent, m.LocalModPath, m.IsLocalMod ? m.DisplayName : null)).ToList();
            _logger.LogInformation("SaveSelectedProfileAsync - Saving {Count} mods in order: {Mods}", 
                allMods.Count, string.Join(", ", allMods.Select((m, i) => $"{i}:{m.WorkshopId}(parent:{m.IsFromParent})")));
            // Each tuple carries the id, the inherited flag, the local path, and a display name
            // only for local mods. The service receives them in list order, which becomes the
            // saved order.
            await _profiles.ReplaceModsAsync(SelectedProfile.Id, allMods);
            SelectedProfile.ModCount = allMods.Count;

            // Verify children after update
            var childrenAfterUpdate = (await _profiles.GetAllAsync())
                .Where(p => p.ParentTemplateId == SelectedProfile.Id)
                .ToList();

            _logger.LogInformation("SaveSelectedProfileAsync: After update - Found {ChildCount} children in database for template {TemplateId}",
                childrenAfterUpdate.Count, SelectedProfile.Id);

            _logger.LogInformation("SaveSelectedProfileAsync: Setting HasUnsavedChanges = false (before name update)");
            // Cleared before the rename step below, because that step may reselect the profile.
            HasUnsavedChanges = false;

            // The row still holds the pre-save name here, so comparing it detects a rename.
            var oldName = SelectedProfile.Name;
            // A rename updates the row and every child row's ParentName, so the based-on text and
            // the parent-name search reflect it without a reload.
            if (oldName != name)
            {
                _logger.LogDebug("SaveSelectedProfileAsync: Name changed from '{OldName}' to '{NewName}', updating children's ParentName", oldName, name);
                var selectedProfileId = SelectedProfile.Id;

                SelectedProfile.Name = name;

                // Update all loaded LocalLaunchProfileListItem children being edited
                foreach (var child in SelectedProfile.Children)
                {
                    child.ParentName = name;
                    _logger.LogDebug("SaveSelectedProfileAsync: Updated child {ChildId} ({ChildName}) ParentName to '{NewParentName}'",
                        child.Id, child.Name, name);
                }

                // Also update any LocalLaunchProfileListItem children in the Profiles list that aren't nested (add-ons after parent)
                var childIdsInSelected = new HashSet<int>(SelectedProfile.Children.Select(c => c.Id));
                // Children are the same objects in Profiles, so this loop re-assigns values
                // already set above.
                foreach (var profile in Profiles)
                {
                    if (profile.IsChild && childIdsInSelected.Contains(profile.Id))
                    {
                        profile.ParentName = name;
                        _logger.LogDebug("SaveSelectedProfileAsync: Updated child item {ChildId} in Profiles list ParentName to '{NewParentName}'",
                            profile.Id, name);
                    }
                }

                // Notify filter change so header shows updated name
                _logger.LogDebug("SaveSelectedProfileAsync: Name changed, calling ApplyProfileFilter");
                // Rebuilds FilteredProfiles so the renamed row shows or hides correctly under the
                // current search.
                ApplyProfileFilter();

                // Guard: verify SelectedProfile is still intact after filter refresh
                if (SelectedProfile == null || SelectedProfile.Id != selectedProfileId)
                {
                    _logger.LogWarning("SaveSelectedProfileAsync: SelectedProfile was lost after filter, restoring by ID {ProfileId}", selectedProfileId);
                    var restored = FilteredProfiles.FirstOrDefault(p => p.Id == selectedProfileId);
                    if (restored != null)
                    {
                        // Preserve HasUnsavedChanges - setting SelectedProfile can trigger LoadSelectedProfileAsync
                        var wasUnsaved = HasUnsavedChanges;
                        // Clearing the flag first also keeps the SelectedProfile setter from
                        // showing its unsaved-changes prompt.
                        HasUnsavedChanges = false;
                        SelectedProfile = restored;
                        HasUnsavedChanges = wasUnsaved;
                        _logger.LogDebug("SaveSelectedProfileAsync: Restored SelectedProfile to {ProfileId} ({ProfileName})", restored.Id, restored.Name);
                    }
                }
            }
            else
            {
                _logger.LogDebug("SaveSelectedProfileAsync: Name unchanged, no need to update children");
            }

            StatusMessage = Localize("LocalLaunch_Status_Saved", "Saved.");
            _logger.LogInformation("SaveSelectedProfileAsync END: Successfully saved profile {ProfileId}", SelectedProfile.Id);
        }
        catch (InvalidOperationException ex)
        {
            _dialogService.ShowMessage(ex.Message, "Title_ValidationError");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save profile");
            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_SaveFailed_Format", "Failed to save profile: {0}"), ex.Message), "Common_Error");
        }
    }

    /// <summary>
    /// Only templates may get children. After creation, the search is cleared, the list reloaded,
    /// and the new child row selected by id.
    /// </summary>
    private async Task CreateChildAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // Checked again here because the command can be invoked after the row's template flag
        // changed.
        if (!SelectedProfile.IsTemplate)
        {
            return;
        }

        var dialog = new InputDialog(
            Localize("LocalLaunch_CreateChild_Title", "Create Child Profile"),
            Localize("LocalLaunch_CreateChild_Prompt", "Enter child profile name:"),
            string.Empty,
            false) { Owner = Application.Current.MainWindow };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var name = (dialog.Answer ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Message_LocalLaunch_ProfileNameEmpty", "Title_ValidationError");
            return;
        }

        try
        {
            // The new child is created under the selected template's id, whatever the current
            // search shows.
            var created = await _profiles.CreateChildAsync(SelectedProfile.Id, name);
            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == created.Id);
            StatusMessage = string.Format(Localize("LocalLaunch_Status_ChildProfileCreated_Format", "Created child profile: {0}"), name);
        }
        catch (InvalidOperationException ex)
        {
            _dialogService.ShowMessage(ex.Message, "Title_ValidationError");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create child profile");
            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_CreateChildFailed_Format", "Failed to create child profile: {0}"), ex.Message), "Common_Error");
        }
    }

    /// <summary>
    /// Gate order: Steam must be online, then the debounce check, then the profile is saved and
    /// read back. Version, extra args and diagnostics come from the stored record, while the mods
    /// come from ProfileMods.
    /// </summary>
    private async Task LaunchLocalAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // Resolved at launch time; a missing registration throws out of the command.
        var steamStatus = _serviceProvider.GetRequiredService<SteamStatusService>();
        if (steamStatus.Status != SteamStatus.Online)
        {
            DialogHelper.ShowWarning(
                "Message_LocalLaunch_SteamRequired",
                "Title_SteamConnectionRequired");
            return;
        }

        // Checked after the Steam test, so a failed Steam check does not start the debounce
        // window.
        if (IsLaunchDebounced())
        {
            StatusMessage = Localize("LocalLaunch_Status_LaunchDebounced", "Launch already requested. Please wait a moment.");
            return;
        }

        // Makes the stored branch and arguments match the form. The launch continues even when the
        // save only showed a validation message.
        await SaveSelectedProfileAsync();

        // Read back the saved profile for version and extra arguments; the mod list comes from ProfileMods.
        var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
        // A profile deleted in the meantime ends the launch quietly.
        if (profile is null)
        {
            return;
        }

        var dayZVersion  = profile.DayZVersionType;
        var extraArgs    = profile.ExtraArgs ?? string.Empty;
        // Rows with id 0 that are not local mods are skipped, and the order is kept exactly as
        // listed.
        var orderedMods  = ProfileMods
            .Where(m => m.WorkshopId > 0 || m.IsLocalMod)
            .Select(m => new LaunchModEntry(m.WorkshopId, m.LocalModPath, m.DisplayName))
            .ToList();

        // An empty list asks for confirmation before launching.
        if (orderedMods.Count == 0)
        {
            if (!DialogHelper.ShowConfirmation(
                    "Message_LocalLaunch_NoModsConfirm",
                    "Title_NoMods"))
            {
                return;
            }
        }

        // Make sure the profile has its local server entry.
        var localServerId = (await _profiles.GetOrCreateLocalLaunchServerAsync(profile.Id, profile.Name))?.Id;

        StatusMessage = Localize("LocalLaunch_Status_Launching", "Launching local DayZ...");
        // Set before the launcher call so the command is disabled for the whole pre-launch phase.
        IsLaunching = true;
        // Started before the launcher call and passed to the monitor, so both timing logs share
        // one start point.
        var launchTimer = System.Diagnostics.Stopwatch.StartNew();
        bool handedOffToMonitor = false;
        try
        {
            // launchAsDiag is true only when the profile flag is set and the diagnostics
            // executable was detected.
            await _launcher.LaunchLocalAsync(
                dayZVersion,
                orderedMods,
                extraArgs,
                profilePathOverride: null,
                serverId: localServerId,
                localLaunchProfileId: profile.Id,
                localLaunchProfileName: profile.Name,
                diagnostics: profile.IsDiagnostics && IsDiagnosticsAvailable);
            var preLaunchMs = launchTimer.ElapsedMilliseconds;
            _logger.LogInformation(
                "Launch timing: our pre-launch work took {PreLaunchMs} ms for local profile {ProfileName}.",
                preLaunchMs, profile.Name);
            StatusMessage = Localize("LocalLaunch_Status_LaunchStarted", "Launch started.");
            // Not awaited. The row's timestamp is updated locally right afterwards, so the list
            // shows it without a reload.
            _ = _profiles.SetLastLaunchedAsync(profile.Id); // local mode: stamp last-launched directly

            // Searched in Profiles rather than FilteredProfiles, so a row hidden by the search
            // still gets the timestamp.
            var matchingProfile = Profiles.FirstOrDefault(p => p.Id == profile.Id);
            if (matchingProfile != null)
            {
                matchingProfile.LastLaunchedAt = DateTime.UtcNow;
            }

            // Keep the button disabled until DayZ's window is confirmed up (or 60s elapses) so a
            // second click can't start a duplicate launch.
            MonitorDayZWindowAsync(launchTimer, preLaunchMs, profile.Name);
            // From here the monitor is responsible for clearing IsLaunching, so the finally block
            // leaves it set.
            handedOffToMonitor = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch local DayZ");
            StatusMessage = string.Format(Localize("LocalLaunch_Status_LaunchFailed_Format", "Launch failed: {0}"), ex.Message);
            DialogHelper.ShowError(
                string.Format(Localize("Message_LocalLaunch_LaunchFailed_Format", "Failed to launch DayZ: {0}"), ex.Message), "Title_LaunchError");
        }
        finally
        {
            if (!handedOffToMonitor)
            {
                IsLaunching = false; // launch failed before we could hand off to the monitor
            }
        }
    }

    /// <summary>
    /// Background task: polls for DayZ's main window and re-enables the launch button once it
    /// appears (or after the timeout). Logs a stopwatch breakdown for diagnosing launch lag.
    /// </summary>
    private void MonitorDayZWindowAsync(System.Diagnostics.Stopwatch launchTimer, long preLaunchMs, string profileName)
    {
        // Runs on the thread pool so the wait never blocks the UI. IsLaunching is cleared on the
        // dispatcher in every outcome.
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits with a 60-second limit and a 500 ms span; a null result means the window
                // was not seen in time.
                var windowMs = await DayZLaunchWatcher.WaitForWindowAsync(
                    launchTimer, TimeSpan.FromSeconds(60), TimeSpan.FromMilliseconds(500));

                if (windowMs != null)
                {
                    var totalMs = (long)windowMs.Value.TotalMilliseconds;
                    // The gap is the wait after our own work. For example, a window at 5300 ms
                    // after 800 ms of pre-launch work gives 4500 ms.
                    _logger.LogInformation(
                        "Launch timing: DayZ window appeared {TotalMs} ms after Launch ({GapMs} ms after our work handed off) for local profile {ProfileName}.",
                        totalMs, totalMs - preLaunchMs, profileName);
                }
                else
                {
                    _logger.LogWarning(
                        "Launch timing: DayZ window not detected within 60s for local profile {ProfileName}; clearing launching state.",
                        profileName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while waiting for the DayZ window for local profile {ProfileName}.", profileName);
            }
            finally
            {
                // The finally block guarantees the launch command is re-enabled, even when waiting
                // throws.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLaunching = false;
                    return false;
                });
            }
        });
    }

    /// <summary>
    /// Refuses requests within 10 seconds of the last accepted one and records the time only on
    /// acceptance. For example: accepted at 0 s, refused at 4 s, accepted at 11 s. The window runs
    /// from acceptance, whatever the launch's outcome.
    /// </summary>
    private bool IsLaunchDebounced()
    {
        var now = DateTime.UtcNow;
        if (now - _lastLaunchRequestUtc < LaunchDebounceWindow)
        {
            return true;
        }

        _lastLaunchRequestUtc = now;
        return false;
    }

    /// <summary>
    /// Loads the stored profile and, for a template, each child by id. The options dialog picks the
    /// children, whether to include the template and whether to convert to Fixed, and the exporter
    /// turns that into formatted JSON shown in the export dialog.
    /// </summary>
    private async Task ExportSelectedAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        try
        {
            // Exports the stored state, so unsaved form edits are not included.
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile is null)
            {
                return;
            }

            // Get children if this is a template
            List<LocalLaunchProfile>? children = null;
            // Children come from the list row; an id whose profile no longer exists is skipped.
            if (profile.IsTemplate && SelectedProfile.Children.Any())
            {
                children = new List<LocalLaunchProfile>();
                foreach (var childItem in SelectedProfile.Children)
                {
                    var child = await _profiles.GetByIdAsync(childItem.Id);
                    if (child != null)
                    {
                        children.Add(child);
                    }
                }
            }

            // Show export options dialog
            var optionsDialog = new OfflineExportOptionsDialog(profile, children)
            {
                Owner = Application.Current.MainWindow
            };

            if (optionsDialog.ShowDialog() != true)
            {
                return;
            }

            // The dialog's three answers are copied into the options object the exporter consumes.
            var exportOptions = new OfflineExportOptions
            {
                SelectedChildren = optionsDialog.GetSelectedChildren(),
                IncludeTemplate = optionsDialog.GetIncludeTemplate(),
                ConvertToFixed = optionsDialog.GetConvertToFixed()
            };

            // Prepare export data
            var exportData = await _offlineExporter.PrepareExportAsync(profile, exportOptions);
            var json = await _offlineExporter.GenerateJsonAsync(exportData);
            // Formatting happens after generation, so the dialog shows indented JSON whatever the
            // generator produced.
            var formattedJson = _importExportService.FormatJson(json);

            var exportDialog = new BaseExportDialog
            {
                Owner = Application.Current.MainWindow,
                JsonContent = formattedJson,
                DefaultFileName = profile.Name,
                LastExportDirectory = _importExportService.GetLastExportDirectory()
            };

            exportDialog.ShowDialog();
            // Reported as completed once the dialog closes, whatever the user did in it.
            StatusMessage = Localize("LocalLaunch_Status_ExportCompleted", "Export completed.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export profile");
            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_ExportFailed_Format", "Export failed: {0}"), ex.Message), "Title_ExportError");
        }
    }

    private async Task OpenOptionsDialogAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Opening options dialog for profile ID {ProfileId}", SelectedProfile.Id);

            // The dialog edits the stored record, not the form copy.
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile is null)
            {
                return;
            }

            _logger.LogInformation("Creating dialog instance for profile {ProfileName}", profile.Name);

            // Prefers a logger from the factory, then a directly registered typed logger, and
            // throws if neither resolves. The catch below shows that as a message.
            var loggerFactory = _serviceProvider.GetService(typeof(Microsoft.Extensions.Logging.ILoggerFactory)) as Microsoft.Extensions.Logging.ILoggerFactory;
            var dialogLogger = loggerFactory?.CreateLogger<EditLocalLaunchProfileOptionsDialog>() 
                ?? _serviceProvider.GetService(typeof(Microsoft.Extensions.Logging.ILogger<EditLocalLaunchProfileOptionsDialog>)) as Microsoft.Extensions.Logging.ILogger<EditLocalLaunchProfileOptionsDialog>
                ?? throw new InvalidOperationException("Logger not available");

            // The optional services are passed through as they are, possibly null.
            var dialog = new EditLocalLaunchProfileOptionsDialog(
                profile,
                _profiles,
                _serviceProvider,
                dialogLogger,
                _serverGroupService,
                _serverProfileOverrideService,
                _steamAccountService,
                _customSteamworksService)
            {
                Owner = Application.Current.MainWindow
            };

            var result = dialog.ShowDialog();

            // Only an OK result reloads the form, which also replaces any unsaved edits in it with
            // stored values.
            if (result == true)
            {
                await LoadSelectedProfileAsync();
                StatusMessage = Localize("LocalLaunch_Status_OptionsSaved", "Options saved.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open options dialog");
            _dialogService.ShowMessage(
                string.Format(Localize("Message_LocalLaunch_OpenOptionsFailed_Format", "Failed to open options dialog: {0}"), ex.Message), "Common_Error");
        }
    }

    /// <summary>
    /// Four steps: get the JSON, parse it and reject anything not of type Offline, check for
    /// duplicates, then act on the preview dialog's choice. The imported profile is selected after
    /// a reload with the search cleared.
    /// </summary>
    private async Task ImportAsync()
    {
        try
        {

            // Step 1: Get JSON content
            var importDialog = new BaseImportDialog
            {
                Owner = Application.Current.MainWindow
            };

            if (importDialog.ShowDialog() != true)
            {
                return;
            }

            // Whitespace-only content is rejected before parsing.
            var jsonContent = importDialog.JsonContent;
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                _dialogService.ShowMessage("Message_LocalLaunch_NoJsonContent", "Title_ImportError");
                return;
            }

            // Step 2: Parse and validate
            var (type, unifiedVersion, dataElement) = _importExportService.ParseExportFile(jsonContent);
            // The type comparison is exact and case-sensitive.
            if (type != "Offline")
            {
                _dialogService.ShowError(
                    string.Format(Localize("Message_LocalLaunch_UnsupportedExportType_Format", "Unsupported export type: {0}"), type), "Title_ImportError");
                return;
            }

            // The version from the shared envelope is passed on, so the importer can read the data
            // element by that version.
            var importResult = await _offlineImporter.ParseImportDataAsync(dataElement, unifiedVersion);

            // Step 3: Check for duplicates - create context with additional data
            var context = new ImportContext
            {
                AdditionalData = importResult.AdditionalData
            };
            // The context carries the parsed extra data, so the duplicate check sees more than the
            // main profile.
            var duplicateCheck = await _offlineImporter.CheckForDuplicatesAsync(importResult.Profile, context);

            // Step 4: Show preview dialog
            var previewDialog = new OfflineImportPreviewDialog(importResult, duplicateCheck, _dbFactory)
            {
                Owner = Application.Current.MainWindow
            };

            if (previewDialog.ShowDialog() != true)
            {
                return;
            }

            // Import and Update differ only in UpdateIfExists; any other action returns without
            // importing.
            var action = previewDialog.SelectedAction;
            var importOptions = new ImportOptions();
            LocalLaunchProfile imported;

            switch (action)
            {
                case ImportAction.Import:
                    importOptions.UpdateIfExists = false;
                    importOptions.AddAsNew = false;
                    imported = await _offlineImporter.ImportAsync(importResult, importOptions);
                    break;

                case ImportAction.Update:
                    importOptions.UpdateIfExists = true;
                    importOptions.AddAsNew = false;
                    imported = await _offlineImporter.ImportAsync(importResult, importOptions);
                    break;

                case ImportAction.AddAsNew:
                    importOptions.UpdateIfExists = false;
                    importOptions.AddAsNew = true;

                    // Find unique name
                    var all = await _profiles.GetAllAsync();
                    var baseName = importResult.Profile.Name;
                    var newName = baseName;
                    var counter = 1;

                    // Uniqueness is checked case-insensitively among siblings: the same parent for
                    // a child, top-level profiles otherwise. For example, if Base is taken the
                    // result is Base (1), and if that is taken too, Base (2).
                    if (importResult.Profile.ParentTemplateId.HasValue)
                    {
                        while (all.Any(p => p.ParentTemplateId == importResult.Profile.ParentTemplateId &&
                                          p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = $"{baseName} ({counter})";
                            counter++;
                        }
                    }
                    else
                    {
                        while (all.Any(p => p.ParentTemplateId == null &&
                                          p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = $"{baseName} ({counter})";
                            counter++;
                        }
                    }

                    // The name is changed on the parsed result itself before it is passed to the
                    // importer.
                    importResult.Profile.Name = newName;
                    imported = await _offlineImporter.ImportAsync(importResult, importOptions);
                    break;

                default:
                    return;
            }

            // The search is cleared so the imported row is in FilteredProfiles for selection.
            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == imported.Id);
            StatusMessage = Localize("LocalLaunch_Status_ImportCompleted", "Imported profile.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import profile. Inner exception: {InnerException}", ex.InnerException?.ToString() ?? "None");

            var errorMessage = ex.Message;
            // Up to two levels of inner exception messages are appended to the dialog text.
            if (ex.InnerException != null)
            {
                errorMessage += $"\n\n" + string.Format(Localize("LocalLaunch_Import_InnerException_Format", "Inner Exception: {0}"), ex.InnerException.Message);
                if (ex.InnerException.InnerException != null)
                {
                    errorMessage += $"\n\n{ex.InnerException.InnerException.Message}";
                }
            }

            _dialogService.ShowError(
                string.Format(Localize("Message_LocalLaunch_ImportFailed_Format", "Import failed: {0}"), errorMessage), "Title_ImportError");
        }
    }

    /// <summary>
    /// Parses the box as an unsigned id, rejecting 0 and non-numbers. An installed mod is reused;
    /// otherwise a name is fetched within a 10-second limit, the mod is downloaded, the installed
    /// list refreshed, and the mod added to the selected profile.
    /// </summary>
    private async Task InstallWorkshopIdAsync()
    {
        // Surrounding whitespace is trimmed; signs, separators or text make the parse fail.
        if (!ulong.TryParse((InstallWorkshopIdText ?? string.Empty).Trim(), out var workshopId) || workshopId == 0)
        {
            _dialogService.ShowMessage("Message_LocalLaunch_WorkshopIdInvalid", "Title_ValidationError");
            return;
        }

        StatusMessage = string.Format(Localize("LocalLaunch_Status_FetchingSteamInfo_Format", "Fetching Steam info for {0}..."), workshopId);
        _logger.LogInformation("Offline: install by workshop id {WorkshopId} requested", workshopId);

        // Already installed mods skip the download and are added to the profile only when one is
        // selected.
        var existing = AllInstalledMods.FirstOrDefault(m => m.WorkshopId == (long)workshopId);
        if (existing is not null)
        {
            InstallWorkshopIdText = string.Empty;
            var addedExisting = HasSelectedProfile && AddModToProfile(existing.WorkshopId, existing.DisplayName);
            StatusMessage = string.Format(Localize(addedExisting ? "LocalLaunch_Status_AlreadyInstalledAdded_Format" : "LocalLaunch_Status_AlreadyInstalled_Format", addedExisting ? "{0} is already installed; added to the profile." : "{0} is already installed."), existing.DisplayName);
            _logger.LogInformation("Offline: {WorkshopId} already installed; added to profile: {Added}", workshopId, addedExisting);
            return;
        }

        // Never let a dead/slow Steam API call stop the install. It's only a name probe —
        // the actual download doesn't need it. Wait a few seconds, then install by id as-is.
        var detailsTask = _steamApi.GetModDetailsAsync((long)workshopId);
        // WhenAny returns whichever task finishes first; the details result is awaited only when
        // that task is the details call.
        PelleZa.DataContracts.SteamModDetails? details = await Task.WhenAny(detailsTask, Task.Delay(TimeSpan.FromSeconds(10))) == detailsTask
            ? await detailsTask
            : null;

        if (details is null)
        {
            _logger.LogWarning("Offline: Steam info for {WorkshopId} not available within 10 s; installing by id", workshopId);
        }

        // Without details, the numeric id is used as the name both for the download and for the
        // profile row.
        var name = details?.SteamName ?? workshopId.ToString();

        _logger.LogInformation("Offline: installing {WorkshopId} ({Name})", workshopId, name);
        StatusMessage = string.Format(Localize("LocalLaunch_Status_InstallingMod_Format", "Installing {0}..."), name);

        // Progress<T> posts reports to the synchronization context captured when it is
        // constructed, so StatusMessage updates are marshalled there.
        var progress = new Progress<DownloadStatus>(s =>
            StatusMessage = string.Format(Localize("LocalLaunch_Status_InstallProgress_Format", "{0}: {1}% - {2}"), s.ItemName, s.ProgressPercentage, s.StatusMessage));

        // The third argument is passed as null, and progress reports update the status line.
        var result = await _downloader.DownloadOrUpdateAsync(workshopId, name, null, progress: progress);
        // A failed download leaves the box text in place, so the same id can be retried.
        if (!result.Success)
        {
            var message = result.ErrorMessage ?? Localize("Common_Message_UnknownError", "Unknown error");
            _dialogService.ShowMessage(
                string.Format(Localize("Message_LocalLaunch_InstallFailed_Format", "Install failed: {0}"), message), "Title_SteamWorkshop");
            StatusMessage = Localize("LocalLaunch_Status_InstallFailed", "Install failed.");
            return;
        }

        StatusMessage = Localize("LocalLaunch_Status_InstallCompletedRefreshing", "Install completed. Refreshing installed mods...");
        // Reloaded before adding, so the new mod also appears in the installed list.
        await LoadInstalledModsAsync();
        InstallWorkshopIdText = string.Empty;

        // A refused add, for a mod already in the profile, still counts the install as complete.
        var added = HasSelectedProfile && AddModToProfile((long)workshopId, name);
        StatusMessage = added
            ? string.Format(Localize("LocalLaunch_Status_InstallCompleteAdded_Format", "{0} installed and added to the profile."), name)
            : Localize("LocalLaunch_Status_InstallComplete", "Install complete.");
    }

    private void AddSelectedInstalledMod()
    {
        if (SelectedInstalledMod is null)
        {
            return;
        }

        AddModToProfile(SelectedInstalledMod.WorkshopId, SelectedInstalledMod.DisplayName);
    }

    /// <summary>
    /// Refuses an id already in the list, inherited rows included. New rows are own Base mods
    /// appended at the end. Returns whether a row was added.
    /// </summary>
    private bool AddModToProfile(long workshopId, string displayName)
    {
        // The duplicate check compares only ids, so a local mod (id 0) already in the list blocks
        // adding an id-0 Workshop row.
        if (ProfileMods.Any(m => m.WorkshopId == workshopId))
        {
            StatusMessage = Localize("LocalLaunch_Status_ModAlreadyInProfile", "Mod already in profile.");
            return false;
        }

        // Recorded per row so the item view model can tell child-profile rows apart.
        var isCurrentChild = SelectedProfile?.IsChild ?? false;
        ProfileMods.Add(new LocalLaunchModItemViewModel
        {
            WorkshopId = workshopId,
            DisplayName = displayName,
            IsBase = true,
            IsFromParent = false,
            IsChildProfile = isCurrentChild
        });

        MarkAsModified();
        return true;
    }

    /// <summary>
    /// Local mods use id 0 and are deduplicated by path, ignoring case, since many of them can
    /// share that id.
    /// </summary>
    private void AddLocalMod()
    {
        if (!HasSelectedProfile)
        {
            return;
        }

        // Show folder browser for mod directory selection
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select a mod directory",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        // Used as returned by the dialog; it is both the dedupe key and the stored path.
        var path = dialog.SelectedPath;

        // Validate that selected directory is a valid mod folder
        var (isValid, displayName) = ValidateAndParseModDirectory(path);
        // Invalid folders get an explanation of the two accepted layouts and the path that failed.
        if (!isValid)
        {
            _dialogService.ShowMessage(
                $"The selected directory is not a valid DayZ mod.\n\n" +
                $"A mod directory must contain 'meta.cpp' or an 'addons' subfolder with at least one .pbo file.\n\n" +
                $"Path: {path}",
                "Title_ValidationError");
            return;
        }

        // Check if mod path already exists in profile
        if (ProfileMods.Any(m => string.Equals(m.LocalModPath, path, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = "Local mod already in profile.";
            return;
        }

        // Add local mod to profile with WorkshopId = 0 (local mod indicator)
        var isCurrentChild = SelectedProfile?.IsChild ?? false;
        // IsBase is false for local mods, so AutoOrder places them after all Base mods.
        ProfileMods.Add(new LocalLaunchModItemViewModel
        {
            WorkshopId = 0,
            DisplayName = displayName,
            IsBase = false,
            IsFromParent = false,
            IsChildProfile = isCurrentChild,
            LocalModPath = path
        });

        MarkAsModified();
        StatusMessage = $"Added local mod: {displayName}";
    }

    private void RemoveSelectedProfileMod()
    {
        if (SelectedProfileMod is null || SelectedProfileMod.IsFromParent)
        {
            return;
        }

        // SelectedProfileMod is cleared afterwards because the removed row is no longer in the
        // list.
        ProfileMods.Remove(SelectedProfileMod);
        SelectedProfileMod = null;
        MarkAsModified();
    }

    /// <summary>
    /// Reset is ignored because Clear raises it during population and in AutoOrder. Adds, removes
    /// and moves mark the profile modified.
    /// </summary>
    private void OnProfileModsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (HasSelectedProfile && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            MarkAsModified();
        }
    }

    /// <summary>
    /// Sets the flag once; later calls do nothing until a save or a load clears it.
    /// </summary>
    private void MarkAsModified()
    {
        // Don't mark as modified during profile load - it sets properties which would trigger this
        if (_isLoadingProfile)
        {
            return;
        }

        // With no selection, edits to the form never raise the flag.
        if (HasSelectedProfile && !HasUnsavedChanges)
        {
            _logger.LogDebug("MarkAsModified: Setting HasUnsavedChanges = true for profile {ProfileId} ({ProfileName}). StackTrace: {StackTrace}",
                SelectedProfile?.Id, SelectedProfile?.Name, string.Join("\n", Environment.StackTrace.Split('\n').Take(3)));
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Move a mod in <see cref="ProfileMods"/> by drag &amp; drop.
    /// <paramref name="dropped"/> is dropped onto <paramref name="target"/>; both are
    /// items of <see cref="ProfileMods"/>, and the save path writes
    /// items in collection order — so this is how the launch modlist is reordered.
    /// </summary>
    public void MoveProfileMod(LocalLaunchModItemViewModel? dropped, LocalLaunchModItemViewModel? target)
    {
        // Moving from index 1 to 3 in [A,B,C,D] gives [A,C,D,B]: the dropped item takes the
        // target's index and the items between shift by one.
        if (dropped is null || target is null || ReferenceEquals(dropped, target)) return;
        var from = ProfileMods.IndexOf(dropped);
        var to   = ProfileMods.IndexOf(target);
        // An item not in the list, such as one from a stale drag, is ignored.
        if (from < 0 || to < 0) return;
        ProfileMods.Move(from, to);
        MarkAsModified();
    }

    /// <summary>
    /// Sorts Base mods first, then by ModPriority, then by display name. The change handler is
    /// detached while the list is rebuilt.
    /// </summary>
    private void AutoOrder()
    {
        // Unsubscribe from collection change events while modifying to avoid thousands of events
        ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;

        // OrderBy is stable, so mods equal on all three keys keep their earlier relative order.
        // For example, non-base X, base core lib and base Alpha sort to core lib (-80), Alpha (0),
        // then X.
        var sorted = ProfileMods
            .OrderBy(m => m.IsBase ? 0 : 1)
            .ThenBy(m => ModPriority(m))
            .ThenBy(m => m.DisplayName)
            .ToList();

        // Clear raises Reset and the adds raise Add, but neither reaches the handler while it is
        // detached.
        ProfileMods.Clear();
        foreach (var m in sorted) ProfileMods.Add(m);
        ProfileMods.CollectionChanged += OnProfileModsCollectionChanged;
        MarkAsModified();
    }

    // Framework mods sort ahead of the mods that depend on them: CF first,
    // then names containing "framework", then names containing "core".
    private static int ModPriority(LocalLaunchModItemViewModel m)
    {
        // Checks run in order, so the exact name match gets -100, and a name containing both
        // framework and core gets -90.
        var n = (m.DisplayName ?? string.Empty).Trim();
        if (string.Equals(n, "CF", StringComparison.OrdinalIgnoreCase)) return -100; // CF must be FIRST
        if (n.Contains("framework", StringComparison.OrdinalIgnoreCase)) return -90;
        if (n.Contains("core", StringComparison.OrdinalIgnoreCase)) return -80;
        return 0;
    }

    #endregion

    #region INotifyPropertyChanged

    /// <summary>
    /// Raised by OnPropertyChanged for every property here; the Dispatcher.Invoke calls elsewhere
    /// keep list and most property changes on the UI thread.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false without notifying when the values are equal by the default comparer. On a
    /// change it notifies and asks WPF to re-query every command's CanExecute.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        CommandManager.InvalidateRequerySuggested();
        return true;
    }

    #endregion
}
