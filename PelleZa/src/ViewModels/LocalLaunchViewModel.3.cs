/*
 * Backs a WPF view of local DayZ launch profiles. It lists stored profiles as templates, each
 * followed by its children, then fixed profiles. Selecting a profile loads its mode, override
 * options and ordered mod list, and SaveSelectedProfileAsync writes edits back through
 * LocalLaunchProfileService. A load-version counter and the _isLoadingProfile flag keep property
 * writes made during a load from counting as edits, while MarkAsModified and the ProfileMods
 * CollectionChanged handler set HasUnsavedChanges for real edits. Leaving a profile with unsaved
 * changes asks to save, discard or cancel, and the switch only proceeds once a save has cleared
 * that flag. Launch, export, import and Workshop install read the stored row or the ProfileMods
 * order, report through StatusMessage, and update collections through the application Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using FluentValidation;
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

namespace PelleZa.ViewModels;

/// <summary>
/// Command predicates built in the constructor stay current without extra wiring, because every
/// property change made through SetProperty also asks WPF to requery CanExecute.
/// </summary>
public class LocalLaunchViewModel : INotifyPropertyChanged
{
    private readonly ILogger<LocalLaunchViewModel> _logger;
    private readonly LocalLaunchProfileService _profiles;
    private readonly IDbContextFactory<WelvarenDbContext> _dbFactory;
    private readonly SteamWorkshopApiService _steamApi;
    private readonly ISteamWorkshopDownloader _downloader;
    private readonly Services.Launcher.ILauncherService _launcher;
    private readonly IDialogService _dialogService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The four nullable services are optional constructor arguments. If the group or override
    /// service is null, the override option lists stay empty. If any of the four is null,
    /// LoadServerOverrideInfoAsync resets the override selections to their defaults.
    /// </summary>
    private readonly ServerGroupService? _serverGroupService;
    private readonly ServerProfileOverrideService? _serverProfileOverrideService;
    private readonly SteamAccountService? _steamAccountService;
    private readonly CustomSteamworksService? _customSteamworksService;
    private readonly ProfileImportExportService _importExportService;
    private readonly OfflineProfileExporter _offlineExporter;
    private readonly OfflineProfileImporter _offlineImporter;

    private LocalLaunchProfileListItem? _selectedProfile;
    /// <summary>
    /// Set by MarkAsModified and cleared by loads, successful saves and deletion; the
    /// SelectedProfile setter reads it to decide whether to prompt before switching.
    /// </summary>
    private bool _hasUnsavedChanges;

    public LocalLaunchProfileListItem? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Returns before any prompt or load when the value equals the current selection.
            if (_selectedProfile == value) return;
            
            _logger.LogDebug("SelectedProfile setter called. Current: {CurrentId} ({CurrentName}), New: {NewId} ({NewName}), HasUnsavedChanges: {HasUnsaved}, StackTrace: {StackTrace}",
                _selectedProfile?.Id, _selectedProfile?.Name, value?.Id, value?.Name, HasUnsavedChanges,
                string.Join("\n", Environment.StackTrace.Split('\n').Take(5)));
            
            // Check for unsaved changes before switching profiles
            if (_selectedProfile != null && HasUnsavedChanges)
            {
                _logger.LogWarning("SelectedProfile setter: Unsaved changes detected when switching from {CurrentId} to {NewId}. Showing warning dialog.",
                    _selectedProfile.Id, value?.Id);
                // Yes saves and then switches, No discards and switches, and Cancel keeps the
                // current profile.
                var result = DialogHelper.ShowMessage(
                    "You have unsaved changes to the current profile. Do you want to save them before switching?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Yes)
                {
                    // Save current profile before switching
                    _logger.LogDebug("User chose to save before switching");
                    // Not awaited. The setter returns at once, and SaveAndSwitchProfileAsync
                    // assigns the backing field itself only if the save leaves HasUnsavedChanges
                    // false. A rejected or failed save therefore keeps the current profile
                    // selected.
                    _ = SaveAndSwitchProfileAsync(value);
                    return; // Don't set SelectedProfile yet - will be set after save
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    _logger.LogDebug("User cancelled profile switch");
                    // User cancelled - don't switch profiles
                    return;
                }
                else
                {
                    _logger.LogDebug("User chose to discard changes and continue");
                    // User chose to discard - continue with profile switch
                    // HasUnsavedChanges will be reset in LoadSelectedProfileAsync
                }
            }
            
            // SetProperty raises PropertyChanged for SelectedProfile. The load below is not
            // awaited, so the editor fields fill in later, and a later selection supersedes this
            // load through _loadVersion.
            if (SetProperty(ref _selectedProfile, value))
            {
                _logger.LogDebug("SelectedProfile changed to {ProfileId} ({ProfileName}), loading profile data",
                    value?.Id, value?.Name);
                _ = LoadSelectedProfileAsync();
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(CanEditMode));
            }
        }
    }
    
    /// <summary>
    /// Completes a switch that the SelectedProfile setter deferred. SaveSelectedProfileAsync clears
    /// HasUnsavedChanges only after the mods are written. If the flag is still set (blank name,
    /// refused mode, missing row or an exception), this method stops and the old profile stays
    /// selected. It writes the backing field directly under the SelectedProfile name, so the
    /// unsaved-changes prompt in the setter is not shown again. It awaits the load before raising
    /// the dependent notifications.
    /// </summary>
    private async Task SaveAndSwitchProfileAsync(LocalLaunchProfileListItem? newProfile)
    {
        await SaveSelectedProfileAsync();
        if (HasUnsavedChanges)
            return;
        HasUnsavedChanges = false;
        if (SetProperty(ref _selectedProfile, newProfile, nameof(SelectedProfile)))
        {
            await LoadSelectedProfileAsync();
            OnPropertyChanged(nameof(HasSelectedProfile));
            OnPropertyChanged(nameof(CanEditMode));
            OnPropertyChanged(nameof(ModeOptions));
        }
    }

    public bool HasSelectedProfile => SelectedProfile != null;
    
    /// <summary>
    /// Returns true if the mode dropdown can be edited. Templates with children cannot change mode.
    /// </summary>
    public bool CanEditMode => 
        SelectedProfile != null && 
        !SelectedProfile.IsChild && 
        (!SelectedProfile.IsTemplate || SelectedProfile.Children.Count == 0);
    
    /// <summary>
    /// Returns true if the selected profile has unsaved changes.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set => SetProperty(ref _hasUnsavedChanges, value);
    }

    /// <summary>
    /// Profiles is the full flat list built by LoadProfilesAsync. FilteredProfiles is the subset
    /// matching ProfileSearchText, rebuilt by ApplyProfileFilter whenever the search text or
    /// Profiles changes.
    /// </summary>
    public ObservableCollection<LocalLaunchProfileListItem> Profiles { get; } = new();
    public ObservableCollection<LocalLaunchProfileListItem> FilteredProfiles { get; } = new();

    private string _profileName = string.Empty;
    public string ProfileName
    {
        get => _profileName;
        set
        {
            if (SetProperty(ref _profileName, value))
                MarkAsModified();
        }
    }

    /// <summary>
    /// Changing the selection only marks the profile modified; SaveSelectedProfileAsync writes
    /// DayZVersionType from the stored row, and launching also reads it from there.
    /// </summary>
    public ObservableCollection<string> DayZVersionOptions { get; } = new() { "Retail", "Experimental", "Internal" };

    private string _selectedDayZVersionOption = "Retail";
    public string SelectedDayZVersionOption
    {
        get => _selectedDayZVersionOption;
        set
        {
            if (SetProperty(ref _selectedDayZVersionOption, value))
                MarkAsModified();
        }
    }

    /// <summary>
    /// LoadSelectedProfileAsync clears and refills this same collection in place. It offers Child
    /// alone, Template alone, or Fixed and Template, depending on the selected profile.
    /// </summary>
    private ObservableCollection<string> _modeOptions = new() { MODE_FIXED, MODE_TEMPLATE };
    public ObservableCollection<string> ModeOptions
    {
        get
        {
            _logger.LogDebug("ModeOptions GET: Returning collection with {Count} items: [{Items}]", 
                _modeOptions.Count, string.Join(", ", _modeOptions));
            return _modeOptions;
        }
        private set
        {
            _logger.LogDebug("ModeOptions SET: Setting new collection with {Count} items: [{Items}]", 
                value?.Count ?? 0, value != null ? string.Join(", ", value) : "NULL");
            // A null assignment falls back to the default Fixed and Template pair, which keeps the
            // property from returning null.
            SetProperty(ref _modeOptions, value ?? new ObservableCollection<string> { MODE_FIXED, MODE_TEMPLATE });
        }
    }

    /// <summary>
    /// These are the exact strings shown in the mode list. SaveSelectedProfileAsync compares
    /// SelectedModeOption with them ignoring case, while LoadSelectedProfileAsync matches them
    /// ordinally.
    /// </summary>
    private const string MODE_FIXED = "Fixed";
    private const string MODE_TEMPLATE = "Template";
    private const string MODE_CHILD = "Child";
    
    private string _selectedModeOption = MODE_FIXED;
    public string SelectedModeOption
    {
        get => _selectedModeOption;
        set
        {
            var changed = SetProperty(ref _selectedModeOption, value);
            // If SetProperty returned false but we're loading, still raise PropertyChanged
            // This ensures the UI updates even if the value was already set (from LoadSelectedProfileAsync)
            if (!changed && _isLoadingProfile)
            {
                OnPropertyChanged(nameof(SelectedModeOption));
            }
            // Only user edits mark the profile modified; a value written by a load does not.
            if (changed && !_isLoadingProfile)
                MarkAsModified();
        }
    }

    private string _extraArgs = string.Empty;
    public string ExtraArgs
    {
        get => _extraArgs;
        set
        {
            if (SetProperty(ref _extraArgs, value))
                MarkAsModified();
        }
    }

    private string _statusMessage = "Create a Local Profile to launch DayZ without connecting to a server.";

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
            // The list is re-filtered on every change, and clearing the text restores every item
            // from Profiles.
            if (SetProperty(ref _profileSearchText, value))
                ApplyProfileFilter();
        }
    }

    private LocalLaunchProfileListItem? _selectedProfileForContextMenu;
    public LocalLaunchProfileListItem? SelectedProfileForContextMenu
    {
        get => _selectedProfileForContextMenu;
        set => SetProperty(ref _selectedProfileForContextMenu, value);
    }

    /// <summary>
    /// Reflects the item the context menu was opened on, not SelectedProfile.
    /// </summary>
    public bool IsTemplate => SelectedProfileForContextMenu?.IsTemplate == true;

    /// <summary>
    /// AllInstalledMods holds every installed mod with a positive Workshop ID.
    /// FilteredInstalledMods is its search-filtered view, capped at 250 entries. ProfileMods is the
    /// ordered mod list of the selected profile, which saving and launching read in order.
    /// </summary>
    public ObservableCollection<InstalledModListItem> AllInstalledMods { get; } = new();
    public ObservableCollection<InstalledModListItem> FilteredInstalledMods { get; } = new();
    public ObservableCollection<LocalLaunchModItemViewModel> ProfileMods { get; } = new();

    /// <summary>
    /// The option lists here are filled by LoadProfileOverrideOptionsAsync, and the selected values
    /// are set from stored data by LoadServerOverrideInfoAsync. User changes only mark the profile
    /// modified.
    /// </summary>
    public ObservableCollection<string> ServerGroupOptions { get; } = new();
    private string _selectedServerGroupOption = "Default";
    public string SelectedServerGroupOption
    {
        get => _selectedServerGroupOption;
        set
        {
            if (SetProperty(ref _selectedServerGroupOption, value))
                MarkAsModified();
        }
    }

    public ObservableCollection<string> PlayerNameOptions { get; } = new();
    private string _selectedPlayerNameOption = "Default";
    public string SelectedPlayerNameOption
    {
        get => _selectedPlayerNameOption;
        set
        {
            if (SetProperty(ref _selectedPlayerNameOption, value))
                MarkAsModified();
        }
    }

    public ObservableCollection<string> DayZProfileOptions { get; } = new();
    private string _selectedDayZProfileOption = "Default";
    public string SelectedDayZProfileOption
    {
        get => _selectedDayZProfileOption;
        set
        {
            if (SetProperty(ref _selectedDayZProfileOption, value))
                MarkAsModified();
        }
    }

    public ObservableCollection<string> ProfileTargetOptions { get; } = new();
    private string _selectedProfileTargetOption = "This Server";
    public string SelectedProfileTargetOption
    {
        get => _selectedProfileTargetOption;
        set
        {
            if (SetProperty(ref _selectedProfileTargetOption, value))
                MarkAsModified();
        }
    }

    /// <summary>
    /// These labels must equal the strings LoadServerOverrideInfoAsync produces from
    /// FixModsBehavior for the stored setting to show as selected.
    /// </summary>
    public ObservableCollection<string> ModUpdateOptions { get; } = new() { "Use Default", "Manual", "Auto Update", "Auto Skip" };
    private string _selectedModUpdateOption = "Use Default";
    public string SelectedModUpdateOption
    {
        get => _selectedModUpdateOption;
        set
        {
            if (SetProperty(ref _selectedModUpdateOption, value))
                MarkAsModified();
        }
    }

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
                OnPropertyChanged(nameof(CanAddSelectedInstalledMod));
        }
    }

    /// <summary>
    /// Gates AddSelectedInstalledModCommand. The chosen mod may already be in the profile;
    /// AddSelectedInstalledMod checks that case and reports it in StatusMessage.
    /// </summary>
    public bool CanAddSelectedInstalledMod => HasSelectedProfile && SelectedInstalledMod != null;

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

    public bool HasSelectedProfileMod => SelectedProfileMod != null;
    public bool CanRemoveSelectedProfileMod => HasSelectedProfileMod && SelectedProfileMod?.IsFromParent != true; // Can't delete parent mods in child profile

    /// <summary>
    /// Set from the stored profile during a load; SaveSelectedProfileAsync carries the stored
    /// AutoLaunchAfterFix over rather than this value.
    /// </summary>
    private bool _autoLaunchAfterFix;
    public bool AutoLaunchAfterFix
    {
        get => _autoLaunchAfterFix;
        set
        {
            if (SetProperty(ref _autoLaunchAfterFix, value))
                MarkAsModified();
        }
    }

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
    public ICommand ClearProfileSearchCommand { get; }
    public ICommand ClearInstalledModSearchCommand { get; }

    public ICommand OpenOptionsDialogCommand { get; }

    /// <summary>
    /// Services after offlineImporter default to null, so the view model can be built without the
    /// server-override features.
    /// </summary>
    public LocalLaunchViewModel(
        ILogger<LocalLaunchViewModel> logger,
        LocalLaunchProfileService profiles,
        IDbContextFactory<WelvarenDbContext> dbFactory,
        SteamWorkshopApiService steamApi,
        ISteamWorkshopDownloader downloader,
        Services.Launcher.ILauncherService launcher,
        IDialogService dialogService,
        IServiceProvider serviceProvider,
        ProfileImportExportService importExportService,
        OfflineProfileExporter offlineExporter,
        OfflineProfileImporter offlineImporter,
        ServerGroupService? serverGroupService = null,
        ServerProfileOverrideService? serverProfileOverrideService = null,
        SteamAccountService? steamAccountService = null,
        CustomSteamworksService? customSteamworksService = null)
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

        // This list holds just these two entries, which LoadServerOverrideInfoAsync maps from
        // ProfileTarget.AllProfiles and every other target.
        ProfileTargetOptions.Add("This Server");
        ProfileTargetOptions.Add("All Profiles");

        // Commands given a predicate are re-evaluated whenever SetProperty changes a value,
        // because it calls CommandManager.InvalidateRequerySuggested.
        NewProfileCommand = new AsyncRelayCommand(NewProfileAsync, logger: _logger);
        DeleteProfileCommand = new AsyncRelayCommand(DeleteSelectedProfileAsync, () => HasSelectedProfile, logger: _logger);
        SaveProfileCommand = new AsyncRelayCommand(SaveSelectedProfileAsync, () => HasSelectedProfile, logger: _logger);
        LaunchLocalCommand = new AsyncRelayCommand(LaunchLocalAsync, () => HasSelectedProfile, logger: _logger);
        ExportCommand = new AsyncRelayCommand(ExportSelectedAsync, () => HasSelectedProfile, logger: _logger);
        ImportCommand = new AsyncRelayCommand(ImportAsync, logger: _logger);
        InstallWorkshopIdCommand = new AsyncRelayCommand(InstallWorkshopIdAsync, logger: _logger);
        AddSelectedInstalledModCommand = new RelayCommand(AddSelectedInstalledMod, () => CanAddSelectedInstalledMod);
        RemoveSelectedProfileModCommand = new RelayCommand(RemoveSelectedProfileMod, () => CanRemoveSelectedProfileMod);
        AutoOrderCommand = new RelayCommand(AutoOrder, () => HasSelectedProfile);
        CreateChildCommand = new AsyncRelayCommand(CreateChildAsync, () => HasSelectedProfile && SelectedProfile?.IsTemplate == true, logger: _logger);
        ClearProfileSearchCommand = new RelayCommand(() => ProfileSearchText = string.Empty);
        ClearInstalledModSearchCommand = new RelayCommand(() => InstalledModSearchText = string.Empty);
        OpenOptionsDialogCommand = new AsyncRelayCommand(OpenOptionsDialogAsync, () => HasSelectedProfile, logger: _logger);

        // Not awaited, so the constructor returns before any data arrives. LoadAsync catches its
        // own exceptions and reports them in StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Runs the steps one after another. Profiles load first, which auto-selects the first visible
    /// profile and starts its load. Installed mods and then the override option lists follow.
    /// LoadProfilesAsync and LoadProfileOverrideOptionsAsync handle their own errors, so only a
    /// failure in the installed-mods step reaches the catch below, and that skips the override
    /// options.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            StatusMessage = "Loading local profiles and installed mods...";
            await LoadProfilesAsync();
            await LoadInstalledModsAsync();
            await LoadProfileOverrideOptionsAsync();
            StatusMessage = "Ready.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load Local mode data");
            StatusMessage = $"Load failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Rebuilds Profiles as one flat list: each top-level template by name, directly followed by
    /// its own children by name, then all fixed profiles by name. For example, templates B and A,
    /// where A has children Z and Y, plus fixed profile C, give A, Y, Z, B, C. Orphaned children
    /// are deleted in the database before the read. Errors are logged and shown in StatusMessage
    /// rather than thrown.
    /// </summary>
    public async Task LoadProfilesAsync()
    {
        _logger.LogInformation("LoadProfilesAsync START. StackTrace: {StackTrace}",
            string.Join("\n", Environment.StackTrace.Split('\n').Take(3)));
        try
        {
            // Remove orphaned child profiles
            // This fixes any legacy data from before cascade delete was working
            var orphanedCount = await _profiles.DeleteOrphanedChildrenAsync();
            if (orphanedCount > 0)
            {
                _logger.LogInformation("LoadProfilesAsync: Cleaned up {Count} orphaned child profiles", orphanedCount);
            }
            
            var all = await _profiles.GetAllAsync();
            _logger.LogDebug("LoadProfilesAsync: Loaded {Count} profiles from database", all.Count);
            // Collection edits and the auto-selection run through the Dispatcher, so they happen
            // on the UI thread whichever thread the awaits resumed on.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Profiles.Clear();

                // A profile with a ParentTemplateId counts as a child even when IsTemplate is set,
                // which matches the child-first rule in LoadSelectedProfileAsync.
                var templates = all.Where(p => p.IsTemplate && !p.ParentTemplateId.HasValue).ToList();
                var children = all.Where(p => p.ParentTemplateId.HasValue).ToList();
                var fixedProfiles = all.Where(p => !p.IsTemplate && !p.ParentTemplateId.HasValue).ToList();
                
                _logger.LogDebug("LoadProfilesAsync: Profile breakdown: {TemplateCount} templates, {ChildCount} children, {FixedCount} fixed",
                    templates.Count, children.Count, fixedProfiles.Count);

                foreach (var template in templates.OrderBy(t => t.Name))
                {
                    // Add template first, then add children as separate items
                    var templateItem = new LocalLaunchProfileListItem
                    {
                        Id = template.Id,
                        Name = template.Name,
                        IsTemplate = true,
                        IsChild = false
                    };
                    var templateChildren = children.Where(c => c.ParentTemplateId == template.Id).OrderBy(c => c.Name).ToList();
                    _logger.LogDebug("LoadProfilesAsync: Template {TemplateId} ({TemplateName}) has {ChildCount} children: {ChildNames}",
                        template.Id, template.Name, templateChildren.Count, string.Join(", ", templateChildren.Select(c => c.Name)));
                    foreach (var child in templateChildren)
                    {
                        // Each child item is stored under templateItem.Children, which
                        // CanEditMode, deletion, export and rename read. The same object is also
                        // added to Profiles right after its template.
                        templateItem.Children.Add(new LocalLaunchProfileListItem
                        {
                            Id = child.Id,
                            Name = child.Name,
                            IsTemplate = false,
                            IsChild = true,
                            ParentName = template.Name
                        });
                    }
                    Profiles.Add(templateItem);
                    // Add children as separate items in the collection for ItemsSource
                    foreach (var child in templateItem.Children)
                    {
                        Profiles.Add(child);
                    }
                }

                foreach (var profile in fixedProfiles.OrderBy(f => f.Name))
                {
                    Profiles.Add(new LocalLaunchProfileListItem
                    {
                        Id = profile.Id,
                        Name = profile.Name,
                        IsTemplate = false,
                        IsChild = false
                    });
                }
                
                _logger.LogDebug("Added {TotalCount} items to Profiles collection", Profiles.Count);

                ApplyProfileFilter();
                
                _logger.LogDebug("FilteredProfiles now contains {FilteredCount} items", FilteredProfiles.Count);

                // Auto-selects only when nothing is selected, so a reload keeps the existing
                // SelectedProfile object. Callers that need a new item pick it from
                // FilteredProfiles by Id afterwards. Assigning here starts
                // LoadSelectedProfileAsync through the setter.
                if (FilteredProfiles.Count > 0 && SelectedProfile is null)
                    SelectedProfile = FilteredProfiles.First();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load profiles");
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = $"Failed to load profiles: {ex.Message}";
            });
        }
    }

    /// <summary>
    /// Matches the trimmed term case-insensitively against each name, and for child items also
    /// against the parent's name, so searching a template's name keeps its children visible. An
    /// empty or whitespace term copies every item. The order follows Profiles.
    /// </summary>
    private void ApplyProfileFilter()
    {
        var term = (ProfileSearchText ?? string.Empty).Trim();
        var filtered = Profiles.AsEnumerable();

        if (!string.IsNullOrEmpty(term))
        {
            filtered = filtered.Where(p =>
                p.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (p.IsChild && !string.IsNullOrEmpty(p.ParentName) && p.ParentName.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        FilteredProfiles.Clear();
        var count = 0;
        foreach (var item in filtered)
        {
            FilteredProfiles.Add(item);
            count++;
        }
    }

    /// <summary>
    /// Reads installed mods without change tracking, skips Workshop IDs of zero or less, and sorts
    /// by Steam name. A mod with no Steam name shows its ID instead, e.g. a mod with ID 12345 is
    /// listed as 12345.
    /// </summary>
    private async Task LoadInstalledModsAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var mods = await db.InstalledMods
            .AsNoTracking()
            .Where(m => m.WorkshopId > 0)
            .OrderBy(m => m.SteamName)
            .Select(m => new InstalledModListItem
            {
                WorkshopId = m.WorkshopId,
                DisplayName = !string.IsNullOrEmpty(m.SteamName) ? m.SteamName : m.WorkshopId.ToString()
            })
            .ToListAsync();

        Application.Current.Dispatcher.Invoke(() =>
        {
            AllInstalledMods.Clear();
            foreach (var item in mods)
                AllInstalledMods.Add(item);

            ApplyInstalledModFilter();
        });
    }
    
    /// <summary>
    /// Does nothing unless both the group and override services were supplied. Groups and player
    /// names are fetched concurrently, and the two later awaits only unwrap results that are
    /// already complete. PlayerNameOptions is framed by Default and New..., and DayZProfileOptions
    /// starts with Default and This Server Only followed by the group names.
    /// LoadServerOverrideInfoAsync selects from these same values.
    /// </summary>
    private async Task LoadProfileOverrideOptionsAsync()
    {
        if (_serverGroupService == null || _serverProfileOverrideService == null)
            return;
        
        try
        {
            // Load server groups and player names in parallel
            var groupsTask = _serverGroupService.GetAllServerGroupsAsync();
            var playerNamesTask = _serverProfileOverrideService.GetPlayerNamesAsync();
            
            await Task.WhenAll(groupsTask, playerNamesTask);
            
            var groups = await groupsTask;
            var playerNames = await playerNamesTask;
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                ServerGroupOptions.Clear();
                foreach (var group in groups)
                {
                    ServerGroupOptions.Add(group.GroupName);
                }
                
                PlayerNameOptions.Clear();
                PlayerNameOptions.Add("Default");
                foreach (var playerName in playerNames)
                {
                    PlayerNameOptions.Add(playerName.Name);
                }
                PlayerNameOptions.Add("New...");
                
                DayZProfileOptions.Clear();
                DayZProfileOptions.Add("Default");
                DayZProfileOptions.Add("This Server Only");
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
    /// Sets the override selections for the selected profile. With no selection, or any of the four
    /// optional services missing, every option falls back to its default. Otherwise the server
    /// group and mod-update behaviour come from the profile row. Player name, DayZ profile and
    /// target come from the override stored for the current Steam user on the profile's local
    /// launch server. When called from LoadSelectedProfileAsync, _isLoadingProfile is still set, so
    /// these assignments do not mark the profile modified.
    /// </summary>
    private async Task LoadServerOverrideInfoAsync()
    {
        if (SelectedProfile == null || _serverGroupService == null || _serverProfileOverrideService == null || _steamAccountService == null || _customSteamworksService == null)
        {
            // Set defaults
            SelectedServerGroupOption = "Default";
            SelectedPlayerNameOption = "Default";
            SelectedDayZProfileOption = "Default";
            SelectedProfileTargetOption = "This Server";
            SelectedModUpdateOption = "Use Default";
            AutoLaunchAfterFix = false;
            return;
        }
        
        try
        {
            // Get the full profile entity to check ServerGroupId
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile == null)
                return;
            
            // Set ServerGroup option
            if (profile.ServerGroupId.HasValue && profile.ServerGroupId.Value > 1)
            {
                // Default group is ID 1
                var group = await _serverGroupService.GetGroupByIdAsync(profile.ServerGroupId.Value);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SelectedServerGroupOption = group?.GroupName ?? "Default";
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SelectedServerGroupOption = "Default";
                });
            }
            
            // Set FixModsBehavior option
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (profile.FixModsBehaviorOverride.HasValue)
                {
                    SelectedModUpdateOption = profile.FixModsBehaviorOverride.Value switch
                    {
                        Data.Enums.FixModsBehavior.Manual => "Manual",
                        Data.Enums.FixModsBehavior.AutoUpdate => "Auto Update",
                        Data.Enums.FixModsBehavior.AutoSkip => "Auto Skip",
                        _ => "Use Default"
                    };
                }
                else
                {
                    SelectedModUpdateOption = "Use Default";
                }
                
                AutoLaunchAfterFix = profile.AutoLaunchAfterFix;
            });
            
            // Get the local launch server
            var localServer = await _profiles.GetOrCreateLocalLaunchServerAsync(profile.Id, profile.Name);
            if (localServer == null)
                return;
            
            // Get current user's Steam account
            var currentSteamId = _customSteamworksService.GetCurrentUserSteamID64();
            if (currentSteamId != 0)
            {
                var steamAccount = await _steamAccountService.GetSteamAccountBySteamIdAsync(currentSteamId);
                if (steamAccount != null)
                {
                    // Get existing override for this server profile and account
                    var override_ = await _serverProfileOverrideService.GetOverrideAsync(steamAccount.Id, localServer.Id);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (override_ != null)
                        {
                            // Set PlayerName option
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
                                SelectedPlayerNameOption = "Default";
                            }
                            
                            // Set DayZ Profile option
                            if (!string.IsNullOrEmpty(override_.ProfilePathOverride))
                            {
                        // Check if it's a group or "This Server Only"
                        if (override_.ProfilePathOverride.StartsWith("Group:"))
                        {
                            // For example, a stored Group:Alpha selects Alpha, because
                            // Substring(6) drops the six-character prefix. Any other non-empty
                            // path selects This Server Only.
                            SelectedDayZProfileOption = override_.ProfilePathOverride.Substring(6); // Remove "Group:" prefix
                        }
                        else
                        {
                            SelectedDayZProfileOption = "This Server Only";
                        }
                            }
                            else
                            {
                                SelectedDayZProfileOption = "Default";
                            }
                            
                            // Set Profile Target option
                            SelectedProfileTargetOption = override_.ProfileTarget == ProfileTarget.AllProfiles 
                                ? "All Profiles" 
                                : "This Server";
                        }
                        else
                        {
                            // Without a stored override, the three per-user options return to
                            // their defaults.
                            SelectedPlayerNameOption = "Default";
                            SelectedDayZProfileOption = "Default";
                            SelectedProfileTargetOption = "This Server";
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
    /// Matches the trimmed term case-insensitively against the display name or the decimal Workshop
    /// ID, so typing 123 finds every ID containing those digits. At most the first 250 matches are
    /// shown, in AllInstalledMods order, so a mod past that limit only appears once the search is
    /// narrowed.
    /// </summary>
    private void ApplyInstalledModFilter()
    {
        var term = (InstalledModSearchText ?? string.Empty).Trim();
        var filtered = AllInstalledMods.AsEnumerable();

        if (!string.IsNullOrEmpty(term))
        {
            filtered = filtered.Where(m =>
                m.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                m.WorkshopId.ToString().Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        FilteredInstalledMods.Clear();
        foreach (var item in filtered.Take(250))
            FilteredInstalledMods.Add(item);
    }

    /// <summary>
    /// _isLoadingProfile suppresses MarkAsModified and makes SelectedModeOption notify even when
    /// its value is unchanged. _loadVersion rises with every LoadSelectedProfileAsync call, so an
    /// older load that resumes after an await sees a newer number and stops without touching the
    /// editor.
    /// </summary>
    private bool _isLoadingProfile = false;
    private int _loadVersion;
    
    /// <summary>
    /// Fills the editor from the stored row of SelectedProfile in three stages: name and mode, then
    /// override options, then the mod list via PopulateProfileModsAsync. Example: selecting A and
    /// then quickly B gives versions 1 and 2. When A's database read returns, 1 no longer equals 2,
    /// so A's load returns and only B's values appear. A missing row also returns early and leaves
    /// the previous editor values in place.
    /// </summary>
    private async Task LoadSelectedProfileAsync()
    {
        if (SelectedProfile is null)
            return;

        var version = ++_loadVersion;
        try
        {
            // Set before the first await so that every property assignment during the load is
            // ignored by MarkAsModified. The finally block clears it even on failure or an early
            // return, unless a newer load has started.
            _isLoadingProfile = true;
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile is null || version != _loadVersion)
                return;

            // Unsubscribe from CollectionChanged during loading to prevent HasUnsavedChanges from being set
            ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;

            ProfileName = profile.Name;
            
            // Check if this is a child profile FIRST, before checking IsTemplate
            // Child profiles might have IsTemplate=True or False, but MODE_CHILD should always take precedence
            var isChild = profile.ParentTemplateId.HasValue;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Priority: Child profile > Template > Fixed
                // Child profiles should ALWAYS show MODE_CHILD, regardless of IsTemplate value
                string modeToSet;
                bool hasChildren;
                if (isChild)
                {
                    modeToSet = MODE_CHILD;
                    hasChildren = false;
                }
                else
                {
                    modeToSet = profile.IsTemplate ? MODE_TEMPLATE : MODE_FIXED;
                    // Validate mode is set correctly
                    if (string.IsNullOrWhiteSpace(modeToSet))
                    {
                        modeToSet = MODE_FIXED;
                        _logger.LogWarning("LoadSelectedProfileAsync: Profile {ProfileId} had no mode, defaulting to Fixed", profile.Id);
                    }
                    // hasChildren reads the list item's Children rather than the database, so it
                    // reflects the last LoadProfilesAsync.
                    hasChildren = SelectedProfile?.Children.Count > 0;
                }
                
                _logger.LogInformation("LoadSelectedProfileAsync: About to set mode. ProfileId={ProfileId}, IsTemplate={IsTemplate}, IsChild={IsChild}, modeToSet='{Mode}', hasChildren={HasChildren}",
                    profile.Id, profile.IsTemplate, isChild, modeToSet, hasChildren);
                
                // Ensure ModeOptions includes MODE_CHILD for child profiles
                ModeOptions.Clear();
                if (isChild)
                {
                    ModeOptions.Add(MODE_CHILD);
                }
                else if (hasChildren && profile.IsTemplate)
                {
                    // Templates with children: only show Template mode (can't change to Fixed)
                    ModeOptions.Add(MODE_TEMPLATE);
                }
                else
                {
                    // Normal profiles or templates without children: show Fixed and Template
                    ModeOptions.Add(MODE_FIXED);
                    ModeOptions.Add(MODE_TEMPLATE);
                }
                
                _logger.LogDebug("LoadSelectedProfileAsync: ModeOptions updated. Count={Count}, Contents=[{Options}], modeToSet='{Mode}'",
                    ModeOptions.Count, string.Join(", ", ModeOptions), modeToSet);
                
                // Find exact match to ensure correct value - search in ModeOptions
                var exactMatch = ModeOptions.FirstOrDefault(m => string.Equals(m, modeToSet, StringComparison.Ordinal));
                if (exactMatch == null)
                {
                    _logger.LogError("LoadSelectedProfileAsync: Mode '{Mode}' not found in ModeOptions!", modeToSet);
                    exactMatch = modeToSet; // Fallback
                }
                
                // Always raise PropertyChanged for ModeOptions so UI updates immediately
                // PropertyChanged triggers UI binding to re-fetch ModeOptions, which will include the correct items
                OnPropertyChanged(nameof(ModeOptions));
                
                // MarkAsModified is skipped while loading
                SelectedModeOption = exactMatch;
                _logger.LogDebug("LoadSelectedProfileAsync: Set SelectedModeOption to '{Value}'", exactMatch);
                
                // Update CanEditMode after setting modes
                OnPropertyChanged(nameof(CanEditMode));
                
                _logger.LogInformation("LoadSelectedProfileAsync: Mode setup complete. _selectedModeOption='{Final}' (Get returns '{GetReturn}'), ModeOptions=[{Options}]",
                    _selectedModeOption, SelectedModeOption, string.Join(", ", ModeOptions));
            });

            // Load server override info if profile has a local launch server
            await LoadServerOverrideInfoAsync();

            // Rechecked after this await for the same reason as the first read: a newer selection
            // abandons this load before it fills ProfileMods.
            var mods = await _profiles.GetModsAsync(profile.Id);
            if (version != _loadVersion)
                return;
            await PopulateProfileModsAsync(mods);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load selected local profile");
            StatusMessage = $"Failed to load profile: {ex.Message}";
        }
        finally
        {
            // Only the newest load clears the flag. An abandoned older load therefore cannot
            // restart change tracking while the newer one is still writing properties.
            if (version == _loadVersion)
                _isLoadingProfile = false;
        }
    }

    /// <summary>
    /// Builds ProfileMods by merging the profile's saved mods with its parent template's mods.
    /// Saved mods come first in SortOrder, each flagged IsFromParent when the parent also lists it.
    /// Parent mods the child has not saved follow, in the parent's SortOrder. Example: parent P1,
    /// P2 and saved C1, P2 give C1, P2 (from parent), P1 (from parent). A child with no saved mods
    /// shows the parent's list; for a non-child profile the parent list is empty, so only its saved
    /// mods appear.
    /// </summary>
    private async Task PopulateProfileModsAsync(List<LocalLaunchProfileMod> mods)
    {
        // Reads the current version without incrementing it, so this method is abandoned if
        // another LoadSelectedProfileAsync starts while the names are being fetched.
        var version = _loadVersion;
        // Load parent template mods if this is a child profile
        var parentMods = new List<LocalLaunchProfileMod>();
        if (SelectedProfile?.IsChild == true)
        {
            parentMods = await _profiles.GetParentTemplateModsAsync(SelectedProfile.Id);
        }
        
        // Names for all IDs are read in one query; a mod missing from InstalledMods shows its
        // numeric ID instead.
        using var db = await _dbFactory.CreateDbContextAsync();
        var allModIds = parentMods.Select(m => m.WorkshopId).Concat(mods.Select(m => m.WorkshopId)).Distinct().ToList();
        var installedNames = await db.InstalledMods
            .AsNoTracking()
            .Where(m => allModIds.Contains(m.WorkshopId))
            .ToDictionaryAsync(m => m.WorkshopId, m => m.SteamName ?? m.WorkshopId.ToString());
        if (version != _loadVersion)
            return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            ProfileMods.Clear();
            
            // Track which mod IDs are from parent (so we can distinguish them from child's own mods)
            var parentModIds = new HashSet<long>(parentMods.Select(m => m.WorkshopId));
            
            _logger.LogInformation("LoadSelectedProfileAsync - Profile has {ModCount} saved mods, {ParentModCount} parent mods",
                mods.Count, parentMods.Count);
            
            // If the profile has its own saved mods, use those in order and append parent mods that are missing
            // Otherwise use the parent template mods
            if (mods.Any())
            {
                // Child profile has saved mods - use them in order, mark parent mods separately
                var orderedMods = mods.OrderBy(m => m.SortOrder).ToList();
                _logger.LogInformation("LoadSelectedProfileAsync - Loading saved mods in order: {Mods}", 
                    string.Join(", ", orderedMods.Select((m, i) => $"{i}:{m.WorkshopId}(IsBase:{m.IsBase})")));
                
                var isChildProfile = SelectedProfile?.IsChild == true;
                foreach (var m in orderedMods)
                {
                    var isFromParent = parentModIds.Contains(m.WorkshopId);
                    ProfileMods.Add(new LocalLaunchModItemViewModel
                    {
                        WorkshopId = m.WorkshopId,
                        DisplayName = installedNames.TryGetValue(m.WorkshopId, out var name) ? name : m.WorkshopId.ToString(),
                        IsBase = m.IsBase,
                        IsFromParent = isFromParent, // Mark as parent mod if it exists in parent template
                        IsChildProfile = isChildProfile // Mark if this is a child profile
                    });
                }
                
                // Add any parent mods that are NOT in the child's saved mods (these are inherited and should be ordered correctly)
                var savedModIds = new HashSet<long>(mods.Select(m => m.WorkshopId));
                foreach (var m in parentMods.OrderBy(m => m.SortOrder))
                {
                    if (!savedModIds.Contains(m.WorkshopId))
                    {
                        ProfileMods.Add(new LocalLaunchModItemViewModel
                        {
                            WorkshopId = m.WorkshopId,
                            DisplayName = installedNames.TryGetValue(m.WorkshopId, out var name) ? name : m.WorkshopId.ToString(),
                            IsBase = m.IsBase,
                            IsFromParent = true,
                            IsChildProfile = false // Parent mods themselves are not child profiles
                        });
                    }
                }
            }
            else
            {
                // Child profile has no saved mods - use parent template mods
                var isChildProfile = SelectedProfile?.IsChild == true;
                foreach (var m in parentMods.OrderBy(m => m.SortOrder))
                {
                    ProfileMods.Add(new LocalLaunchModItemViewModel
                    {
                        WorkshopId = m.WorkshopId,
                        DisplayName = installedNames.TryGetValue(m.WorkshopId, out var name) ? name : m.WorkshopId.ToString(),
                        IsBase = m.IsBase,
                        IsFromParent = true, // Parent template mods always have IsFromParent = true
                        IsChildProfile = isChildProfile // Mark if this is a child profile
                    });
                }
            }

            // Re-subscribe to CollectionChanged after loading is complete
            ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;
            // The removal just before this line keeps repeated loads from attaching the handler
            // twice.
            ProfileMods.CollectionChanged += OnProfileModsCollectionChanged;
            
            // Ensure HasUnsavedChanges is false after loading
            HasUnsavedChanges = false;
        });
        // This method ends change suppression itself, so edits made after the mod list appears are
        // tracked again.
        _isLoadingProfile = false;
    }
    
    /// <summary>
    /// Marks the profile modified when a mod is added, removed, moved or replaced while a profile
    /// is selected. Reset, which Clear raises, is ignored, so clearing the list alone never counts
    /// as an edit.
    /// </summary>
    private void OnProfileModsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (HasSelectedProfile && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            MarkAsModified();
        }
    }

    /// <summary>
    /// Asks for a name, prefilled with DayZ Editor, and rejects blank input. It then creates the
    /// profile, clears the search and reloads, so the new item is in FilteredProfiles before it is
    /// selected by Id. Selecting it goes through the SelectedProfile setter, so pending edits on
    /// the current profile still raise the save prompt. InvalidOperationException from the service
    /// is shown as a validation message; other failures are logged and shown as errors.
    /// </summary>
    private async Task NewProfileAsync()
    {
        var dialog = new InputDialog("New Local Profile", "Enter profile name:", "DayZ Editor")
        {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true)
            return;

        var name = (dialog.Answer ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Profile name cannot be empty.", "Validation");
            return;
        }

        try
        {
            var created = await _profiles.CreateAsync(name);
            // Clear any existing search text so the new profile appears in the list
            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == created.Id);
            StatusMessage = $"Created local profile: {name}";
        }
        catch (InvalidOperationException ex)
        {
            _dialogService.ShowMessage(ex.Message, "Validation Error");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create profile");
            _dialogService.ShowError($"Failed to create profile: {ex.Message}", "Error");
        }
    }

    private async Task DeleteSelectedProfileAsync()
    {
        if (SelectedProfile is null)
            return;

        // The confirmation text counts the list item's children, e.g. a template with two children
        // asks to delete the profile and its 2 child profile(s).
        var hasChildren = SelectedProfile.Children?.Count > 0;
        var message = hasChildren 
            ? $"Delete local profile '{SelectedProfile.Name}' and its {SelectedProfile.Children?.Count ?? 0} child profile(s)?"
            : $"Delete local profile '{SelectedProfile.Name}'?";

        if (DialogHelper.ShowMessage(message, "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // Counted before the delete and reload, because SelectedProfile is null afterwards.
            var childCount = SelectedProfile.Children?.Count ?? 0;
            await _profiles.DeleteAsync(SelectedProfile.Id);
            // Cleared first so the reload's auto-select picks the first remaining profile. The
            // deleted profile's pending edits are dropped first, so this assignment shows no
            // unsaved-changes prompt.
            HasUnsavedChanges = false;
            SelectedProfile = null;
            ProfileMods.Clear();
            await LoadProfilesAsync();
            StatusMessage = hasChildren 
                ? $"Profile and {childCount} child profile(s) deleted." 
                : "Profile deleted.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete profile");
            _dialogService.ShowError($"Failed to delete profile: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Writes the selected profile's name, mode and mod list. The stored row is read first, and
    /// every other column (version type, server links, fix behaviour, auto-launch, extra arguments)
    /// is copied from it, with ProfilePathOverride written as null. Child profiles must stay in
    /// Child mode and keep their stored IsTemplate. A template with listed children cannot be saved
    /// as Fixed. A refused mode is reset and the method returns with HasUnsavedChanges still set,
    /// which SaveAndSwitchProfileAsync relies on to cancel a pending switch.
    /// </summary>
    private async Task SaveSelectedProfileAsync()
    {
        if (SelectedProfile is null)
        {
            _logger.LogWarning("SaveSelectedProfileAsync called but SelectedProfile is null");
            return;
        }

        // Blank names are refused before any database work; the trimmed name is what is stored and
        // compared in the rename step below.
        var name = (ProfileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Profile name cannot be empty.", "Validation");
            return;
        }

        _logger.LogInformation("SaveSelectedProfileAsync START: ProfileId={ProfileId}, CurrentName={CurrentName}, NewName={NewName}, HasUnsavedChanges={HasUnsaved}, IsTemplate={IsTemplate}, ChildrenCount={ChildrenCount}",
            SelectedProfile.Id, SelectedProfile.Name, name, HasUnsavedChanges, SelectedProfile.IsTemplate, SelectedProfile.Children.Count);

        try
        {
            // Get current profile from DB to check current IsTemplate value BEFORE update
            var currentProfile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            // A row missing from the database ends the save with only a log entry, leaving
            // HasUnsavedChanges set.
            if (currentProfile == null)
            {
                _logger.LogError("SaveSelectedProfileAsync: Current profile {ProfileId} not found in database", SelectedProfile.Id);
                return;
            }
            
            _logger.LogDebug("SaveSelectedProfileAsync: Loaded current profile from DB - Name={Name}, IsTemplate={IsTemplate}, ParentTemplateId={ParentTemplateId}",
                currentProfile.Name, currentProfile.IsTemplate, currentProfile.ParentTemplateId);
            
            // Check if this profile has children in the database
            var allProfiles = await _profiles.GetAllAsync();
            var actualChildren = allProfiles.Where(p => p.ParentTemplateId == currentProfile.Id).ToList();

            _logger.LogDebug("SaveSelectedProfileAsync: Found {ChildCount} children in database for template {TemplateId}",
                actualChildren.Count, currentProfile.Id);

            if (SelectedProfile.IsChild)
            {
                if (!string.Equals(SelectedModeOption, MODE_CHILD, StringComparison.OrdinalIgnoreCase))
                {
                    _dialogService.ShowMessage("Child profiles cannot change their mode.", "Validation");
                    // Setting the mode back goes through the normal setter, which marks the
                    // profile modified if it was not already, so the save stays pending.
                    SelectedModeOption = MODE_CHILD;
                    return;
                }

                // Child saves keep the stored IsTemplate rather than deriving it from the mode.
                var isTemplate = currentProfile.IsTemplate;
                await _profiles.UpdateAsync(new LocalLaunchProfile
                {
                    Id = SelectedProfile.Id,
                    Name = name,
                    DayZVersionType = currentProfile.DayZVersionType,
                    IsTemplate = isTemplate,
                    ParentTemplateId = currentProfile.ParentTemplateId,
                    ServerId = currentProfile.ServerId,
                    ServerGroupId = currentProfile.ServerGroupId,
                    FixModsBehaviorOverride = currentProfile.FixModsBehaviorOverride,
                    AutoLaunchAfterFix = currentProfile.AutoLaunchAfterFix,
                    ExtraArgs = currentProfile.ExtraArgs ?? string.Empty,
                    ProfilePathOverride = null
                });
            }
            else
            {
                // Example: a template listed with two children and set to Fixed is refused and
                // reset to Template, while the same template with no children may switch to Fixed.
                if (currentProfile.IsTemplate && SelectedProfile.Children.Count > 0 &&
                    string.Equals(SelectedModeOption, MODE_FIXED, StringComparison.OrdinalIgnoreCase))
                {
                    _dialogService.ShowMessage(
                        "Templates with children cannot be changed to Fixed mode. Remove all children first.",
                        "Validation");
                    SelectedModeOption = MODE_TEMPLATE;
                    return;
                }

                // Any mode other than Template, compared ignoring case, saves as IsTemplate false.
                var isTemplate = string.Equals(SelectedModeOption, MODE_TEMPLATE, StringComparison.OrdinalIgnoreCase);
                // If user selected Template mode, we should persist IsTemplate=true
                await _profiles.UpdateAsync(new LocalLaunchProfile
                {
                    Id = SelectedProfile.Id,
                    Name = name,
                    DayZVersionType = currentProfile.DayZVersionType,
                    IsTemplate = isTemplate,
                    ParentTemplateId = currentProfile.ParentTemplateId,
                    ServerId = currentProfile.ServerId,
                    ServerGroupId = currentProfile.ServerGroupId,
                    FixModsBehaviorOverride = currentProfile.FixModsBehaviorOverride,
                    AutoLaunchAfterFix = currentProfile.AutoLaunchAfterFix,
                    ExtraArgs = currentProfile.ExtraArgs ?? string.Empty,
                    ProfilePathOverride = null
                });
                
                // Update SelectedProfile.IsTemplate to match the new value
                SelectedProfile.IsTemplate = isTemplate;
                _logger.LogDebug("SaveSelectedProfileAsync: Updated SelectedProfile.IsTemplate to {IsTemplate}", isTemplate);
                
                // Force UI refresh - CanExecute checks HasSelectedProfile which doesn't change,
                // so we need to explicitly refresh commands
                CommandManager.InvalidateRequerySuggested();
                
                // Raise PropertyChanged for SelectedProfile to ensure UI binding updates
                OnPropertyChanged(nameof(SelectedProfile));
            }

            // Position in ProfileMods is the saved order. Inherited parent mods are sent too, each
            // paired with its IsFromParent flag.
            var orderedModIds = ProfileMods
                .Select((m, index) => new { m.WorkshopId, m.IsFromParent, Index = index })
                .ToList();
            var modIdsWithParent = orderedModIds.Select(m => (m.WorkshopId, m.IsFromParent)).ToList();
            
            _logger.LogInformation("SaveSelectedProfileAsync - Saving {Count} mods in order: {Mods}", 
                modIdsWithParent.Count,
                string.Join(", ", modIdsWithParent.Select((m, i) => $"{i}:{m.WorkshopId}(parent:{m.IsFromParent})")));
            
            // Replaces the whole stored list with the current one, so removals and reorders made
            // in the view are saved in one call.
            await _profiles.ReplaceModsAsync(SelectedProfile.Id, modIdsWithParent);
            
            // Re-fetch profile and children from database to ensure we have latest state
            var updatedAllProfiles = await _profiles.GetAllAsync();
            var updatedActualChildren = updatedAllProfiles.Where(p => p.ParentTemplateId == SelectedProfile.Id).ToList();
            
            _logger.LogInformation("SaveSelectedProfileAsync: After update - Found {ChildCount} children in database for template {TemplateId}",
                updatedActualChildren.Count, SelectedProfile.Id);

            // Clear HasUnsavedChanges BEFORE any name updates to prevent confirmation dialogs
            _logger.LogInformation("SaveSelectedProfileAsync: Setting HasUnsavedChanges = false (before name update)");
            HasUnsavedChanges = false;
            
            // SelectedProfile.Name still holds the last stored name here, so comparing it with the
            // trimmed editor text detects a rename. For example, Old to New updates the item and
            // the ParentName of each of its children.
            var oldName = SelectedProfile.Name;
            if (oldName != name)
            {
                _logger.LogDebug("SaveSelectedProfileAsync: Name changed from '{OldName}' to '{NewName}', updating children's ParentName",
                    oldName, name);
                var selectedProfileId = SelectedProfile.Id;
                // Update selected profile name
                SelectedProfile.Name = name;
                // Update children list items
                foreach (var child in SelectedProfile.Children)
                {
                    child.ParentName = name;
                    _logger.LogDebug("SaveSelectedProfileAsync: Updated child {ChildId} ({ChildName}) ParentName to '{NewParentName}'",
                        child.Id, child.Name, name);
                }
                // Also update any child items in the Profiles ObservableCollection
                var childIds = new HashSet<int>(SelectedProfile.Children.Select(c => c.Id));
                foreach (var profile in Profiles)
                {
                    if (profile.IsChild && childIds.Contains(profile.Id))
                    {
                        profile.ParentName = name;
                        _logger.LogDebug("SaveSelectedProfileAsync: Updated child item {ChildId} in Profiles list ParentName to '{NewParentName}'",
                            profile.Id, name);
                    }
                }
                // ApplyProfileFilter may modify FilteredProfiles collection, which could trigger SelectedProfile setter
                _logger.LogDebug("SaveSelectedProfileAsync: Name changed, calling ApplyProfileFilter");
                // Re-filtering is needed because a renamed item may now match, or stop matching,
                // ProfileSearchText.
                ApplyProfileFilter();
                
                // Check if SelectedProfile was changed by ApplyProfileFilter and restore it if needed
                // Find by ID to ensure we're restoring the correct profile
                var currentSelected = SelectedProfile;
                // The restore only succeeds while the profile is still in FilteredProfiles;
                // otherwise SelectedProfile is left as it is.
                if (currentSelected == null || currentSelected.Id != selectedProfileId)
                {
                    _logger.LogWarning("SaveSelectedProfileAsync: SelectedProfile was lost after filter, restoring by ID {ProfileId}",
                        selectedProfileId);
                    // Find the profile in FilteredProfiles by ID and restore it
                    // This prevents confirmation dialog which doesn't get handled in async context
                    var profileToRestore = FilteredProfiles.FirstOrDefault(p => p.Id == selectedProfileId);
                    if (profileToRestore != null)
                    {
                        // Temporarily clear HasUnsavedChanges to prevent confirmation dialog
                        var hadUnsavedChanges = HasUnsavedChanges;
                        HasUnsavedChanges = false;
                        SelectedProfile = profileToRestore;
                        HasUnsavedChanges = hadUnsavedChanges;
                        _logger.LogDebug("SaveSelectedProfileAsync: Restored SelectedProfile to {ProfileId} ({ProfileName})",
                            profileToRestore.Id, profileToRestore.Name);
                    }
                }
            }
            else
            {
                _logger.LogDebug("SaveSelectedProfileAsync: Name unchanged, no need to update children");
            }
            
            StatusMessage = "Saved.";
            _logger.LogInformation("SaveSelectedProfileAsync END: Successfully saved profile {ProfileId}", SelectedProfile.Id);
        }
        catch (InvalidOperationException ex)
        {
            // In both failure paths HasUnsavedChanges keeps its value, so a switch waiting on this
            // save is abandoned.
            _dialogService.ShowMessage(ex.Message, "Validation Error");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save profile");
            _dialogService.ShowError($"Failed to save profile: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Follows the same flow as NewProfileAsync, but creates a child under the selected template. A
    /// selection that is not a template returns silently, a guard alongside the command's
    /// CanExecute predicate.
    /// </summary>
    private async Task CreateChildAsync()
    {
        if (SelectedProfile is null) return;
        
        // Only allow creating children from templates
        if (!SelectedProfile.IsTemplate)
            return;

        var dialog = new InputDialog("Create Child Profile", "Enter child profile name:", "") 
        { 
            Owner = Application.Current.MainWindow 
        };
        if (dialog.ShowDialog() != true)
            return;

        var name = (dialog.Answer ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _dialogService.ShowMessage("Profile name cannot be empty.", "Validation");
            return;
        }

        try
        {
            var created = await _profiles.CreateChildAsync(SelectedProfile.Id, name);
            // Clear any existing search text so the new profile appears in the list
            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == created.Id);
            StatusMessage = $"Created child profile: {name}";
        }
        catch (InvalidOperationException ex)
        {
            _dialogService.ShowMessage(ex.Message, "Validation Error");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create child profile");
            _dialogService.ShowError($"Failed to create child profile: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Requires Steam to report Online, then saves the editor so the launch uses what is shown.
    /// Failures in that save are reported, but the launch still continues from the stored row. DayZ
    /// version and extra arguments come from that row. The mod order comes from ProfileMods,
    /// inherited parent mods included, with non-positive IDs dropped.
    /// </summary>
    private async Task LaunchLocalAsync()
    {
        if (SelectedProfile is null)
            return;

        // Check if Steam is running first
        var steamService = _serviceProvider.GetRequiredService<SteamStatusService>();
        // The Steam status service is resolved from the service provider on each launch.
        if (steamService.Status != SteamStatus.Online)
        {
            DialogHelper.ShowWarning(
                "Steam must be connected to launch DayZ.\n\nPlease connect to Steam and try again.",
                "Steam Connection Required");
            return;
        }

        await SaveSelectedProfileAsync();

        var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
        if (profile is null)
            return;

        var dayZVersion = profile.DayZVersionType;
        var extraArgs = profile.ExtraArgs ?? string.Empty;

        var orderedIds = ProfileMods
            .Select(m => m.WorkshopId)
            .Where(id => id > 0)
            .ToList();

        // An empty mod list asks for confirmation; declining stops before the local launch server
        // is looked up or created.
        if (orderedIds.Count == 0)
        {
            var proceed = DialogHelper.ShowConfirmation(
                "This profile has no mods selected. Launch anyway?",
                "No Mods");
            if (!proceed)
                return;
        }

        // Ensure local launch server exists and get its ID
        var localServer = await _profiles.GetOrCreateLocalLaunchServerAsync(profile.Id, profile.Name);
        // A null server passes a null target ID to the launcher.
        var targetServerId = localServer?.Id;

        StatusMessage = "Launching local DayZ...";
        try
        {
            await _launcher.LaunchLocalAsync(dayZVersion, orderedIds, extraArgs, targetServerId: targetServerId);
            StatusMessage = "Launch started.";
        }
        catch (Exception ex)
        {
            // Launch errors are shown both in StatusMessage and in a dialog.
            _logger.LogError(ex, "Failed to launch local DayZ");
            StatusMessage = $"Launch failed: {ex.Message}";
            DialogHelper.ShowError($"Failed to launch DayZ: {ex.Message}", "Launch Error");
        }
    }

    /// <summary>
    /// Loads the stored profile and, for a template with listed children, each child's stored row;
    /// children missing from the database are skipped. The options dialog chooses which children to
    /// include, whether to include the template, and whether to convert to Fixed. The exporter
    /// turns these choices into JSON, which is formatted and handed to BaseExportDialog, starting
    /// in the last export directory. StatusMessage reports completion once that dialog closes,
    /// whatever its result.
    /// </summary>
    private async Task ExportSelectedAsync()
    {
        if (SelectedProfile is null)
            return;

        try
        {
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile is null)
                return;

            // Get children if this is a template
            List<LocalLaunchProfile>? children = null;
            if (profile.IsTemplate && SelectedProfile.Children.Any())
            {
                children = new List<LocalLaunchProfile>();
                foreach (var childItem in SelectedProfile.Children)
                {
                    var childProfile = await _profiles.GetByIdAsync(childItem.Id);
                    if (childProfile != null)
                        children.Add(childProfile);
                }
            }

            var exportDialog = new OfflineExportOptionsDialog(profile, children)
            {
                Owner = Application.Current.MainWindow
            };
            var dialogResult = exportDialog.ShowDialog();
            if (dialogResult != true)
                return;

            PelleZa.Services.OfflineExportOptions exportOptions = new()
            {
                SelectedChildren = exportDialog.GetSelectedChildren(),
                IncludeTemplate = exportDialog.GetIncludeTemplate(),
                ConvertToFixed = exportDialog.GetConvertToFixed()
            };

            // PrepareExportAsync receives the stored template row and the chosen options; the
            // child rows collected above only feed the options dialog.
            var exportData = await _offlineExporter.PrepareExportAsync(profile, exportOptions);
            var jsonContent = await _offlineExporter.GenerateJsonAsync(exportData);
            var formattedJson = _importExportService.FormatJson(jsonContent);

            var baseDialog = new PelleZa.Dialogs.BaseExportDialog
            {
                Owner = Application.Current.MainWindow,
                JsonContent = formattedJson,
                DefaultFileName = profile.Name,
                LastExportDirectory = _importExportService.GetLastExportDirectory()
            };
            baseDialog.ShowDialog();

            StatusMessage = "Export completed.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export profile");
            _dialogService.ShowError($"Export failed: {ex.Message}", "Export Error");
        }
    }

    /// <summary>
    /// Opens the per-profile options editor on the stored row and passes the same optional services
    /// held here, any of which may be null. A logger is taken from ILoggerFactory if one is
    /// registered, otherwise from ILogger&lt;T&gt;. If neither exists, the thrown
    /// InvalidOperationException is caught below and shown as a message. When the dialog returns
    /// true, the selected profile is fully reloaded so the editor and override options show the
    /// saved values.
    /// </summary>
    private async Task OpenOptionsDialogAsync()
    {
        if (SelectedProfile is null)
            return;

        try
        {
            _logger.LogInformation("Opening options dialog for profile ID {ProfileId}", SelectedProfile.Id);
            
            var profile = await _profiles.GetByIdAsync(SelectedProfile.Id);
            if (profile is null)
            {
                return;
            }

            _logger.LogInformation("Creating dialog instance for profile {ProfileName}", profile.Name);

            // Manually create the dialog instead of using ActivatorUtilities
            var loggerFactory = _serviceProvider.GetService(typeof(Microsoft.Extensions.Logging.ILoggerFactory)) as Microsoft.Extensions.Logging.ILoggerFactory;
            var dialogLogger = loggerFactory?.CreateLogger<EditLocalLaunchProfileOptionsDialog>()
                ?? _serviceProvider.GetService(typeof(Microsoft.Extensions.Logging.ILogger<EditLocalLaunchProfileOptionsDialog>)) as Microsoft.Extensions.Logging.ILogger<EditLocalLaunchProfileOptionsDialog>
                ?? throw new InvalidOperationException("Logger not available");
            
            // Use the instance fields instead of resolving from service provider again
            var dialog = new EditLocalLaunchProfileOptionsDialog(
                profile,
                _profiles, // Use instance field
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
            if (result == true)
            {
                // Reload profile to get updated options
                await LoadSelectedProfileAsync();
                StatusMessage = "Options saved.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open options dialog");
            _dialogService.ShowMessage($"Failed to open options dialog: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Takes JSON from the import dialog and parses the envelope, accepting only the Offline export
    /// type. It parses the payload for its version, checks for duplicates, and lets the preview
    /// dialog choose Import, Update or Add as New before importing. Afterwards the search is
    /// cleared and the list reloaded, so the imported item can be selected by Id.
    /// </summary>
    private async Task ImportAsync()
    {
        try
        {
            var baseDialog = new BaseImportDialog { Owner = Application.Current.MainWindow };
            if (baseDialog.ShowDialog() != true)
                return;

            var jsonContent = baseDialog.JsonContent;
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                _dialogService.ShowMessage("No JSON content provided.", "Import Error");
                return;
            }

            // Parse export file
            var (exportType, version, dataElement) = _importExportService.ParseExportFile(jsonContent);

            if (exportType != "Offline")
            {
                _dialogService.ShowError($"Unsupported export type: {exportType}", "Import Error");
                return;
            }

            // Parse and validate
            var importResult = await _offlineImporter.ParseImportDataAsync(dataElement, version);

            // Check for duplicates
            var importContext = new ImportContext { AdditionalData = importResult.AdditionalData };
            // The duplicate check result is shown in the preview; the action chosen there decides
            // how an existing match is handled.
            var duplicateCheck = await _offlineImporter.CheckForDuplicatesAsync(importResult.Profile, importContext);

            // Show preview dialog
            var previewDialog = new OfflineImportPreviewDialog(importResult, duplicateCheck, _dbFactory)
            {
                Owner = Application.Current.MainWindow
            };
            var dialogResult = previewDialog.ShowDialog();
            if (dialogResult != true)
                return;

            var importOptions = new ImportOptions();

            // Import and Update differ only in UpdateIfExists. AddAsNew also renames the profile
            // before importing. Any other action returns without importing.
            switch (previewDialog.SelectedAction)
            {
                case ImportAction.Import:
                    importOptions.UpdateIfExists = false;
                    importOptions.AddAsNew = false;
                    break;
                case ImportAction.Update:
                    importOptions.UpdateIfExists = true;
                    importOptions.AddAsNew = false;
                    break;
                case ImportAction.AddAsNew:
                    importOptions.UpdateIfExists = false;
                    importOptions.AddAsNew = true;
                    // Generate unique name
                    var existingProfiles = await _profiles.GetAllAsync();
                    var baseName = importResult.Profile.Name;
                    var newName = baseName;
                    var counter = 1;
                    // Name clashes are checked case-insensitively only among siblings: profiles
                    // with the same parent template, or top-level profiles when there is none.
                    // Example: with Base and Base (1) taken, the loop tries Base (1) with counter
                    // 2, then Base (2), which is free.
                    if (importResult.Profile.ParentTemplateId != null)
                    {
                        while (existingProfiles.Any(p => p.ParentTemplateId == importResult.Profile.ParentTemplateId && 
                            p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = $"{baseName} ({counter})";
                            counter++;
                        }
                    }
                    else
                    {
                        while (existingProfiles.Any(p => p.ParentTemplateId == null && 
                            p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = $"{baseName} ({counter})";
                            counter++;
                        }
                    }
                    importResult.Profile.Name = newName;
                    break;
                default:
                    return;
            }

            var imported = await _offlineImporter.ImportAsync(importResult, importOptions);

            ProfileSearchText = string.Empty;
            await LoadProfilesAsync();
            SelectedProfile = FilteredProfiles.FirstOrDefault(p => p.Id == imported.Id);
            StatusMessage = "Imported profile.";
        }
        catch (Exception ex)
        {
            // The log records the full inner exception. The dialog text adds up to two levels of
            // inner exception messages below the main one.
            _logger.LogError(ex, "Failed to import profile. Inner exception: {InnerException}", ex.InnerException?.ToString() ?? "None");
            var errorMessage = $"Import failed: {ex.Message}";
            if (ex.InnerException != null)
            {
                errorMessage += $"\n\nInner Exception: {ex.InnerException.Message}";
                if (ex.InnerException.InnerException != null)
                {
                    errorMessage += $"\n\n{ex.InnerException.InnerException.Message}";
                }
            }
            _dialogService.ShowError(errorMessage, "Import Error");
        }
    }

    private async Task InstallWorkshopIdAsync()
    {
        // ulong.TryParse refuses text that is empty, non-numeric or negative, and zero is refused
        // explicitly.
        if (!ulong.TryParse((InstallWorkshopIdText ?? string.Empty).Trim(), out var workshopId) || workshopId == 0)
        {
            _dialogService.ShowMessage("Enter a valid Workshop ID.", "Validation");
            return;
        }

        StatusMessage = $"Fetching Steam info for {workshopId}...";

        // The ID is cast to long for the Steam API. A failed or empty lookup falls back to the ID
        // itself as the name.
        var modDetails = await _steamApi.GetModDetailsAsync((long)workshopId);
        var definitionName = modDetails?.SteamName ?? workshopId.ToString();

        StatusMessage = $"Installing {definitionName}...";

        // Progress<T> posts each report to the synchronization context it was created on, so
        // StatusMessage updates there as the download advances.
        var progress = new Progress<DownloadStatus>(s =>
        {
            StatusMessage = $"{s.ItemName}: {s.ProgressPercentage}% - {s.StatusMessage}";
        });

        // Local mode should NOT require server folder for downloads
        var result = await _downloader.DownloadOrUpdateAsync(
            workshopId,
            definitionName,
            serverFolder: null,
            progress: progress);

        // On failure the typed ID is kept; on success the installed-mod lists are reloaded and the
        // input is cleared.
        if (!result.Success)
        {
            _dialogService.ShowMessage(
                $"Install failed: {result.ErrorMessage ?? "Unknown error"}",
                "Steam Workshop");
            StatusMessage = "Install failed.";
            return;
        }

        StatusMessage = "Install completed. Refreshing installed mods...";
        await LoadInstalledModsAsync();
        InstallWorkshopIdText = string.Empty;
        StatusMessage = "Install complete.";
    }

    private void AddSelectedInstalledMod()
    {
        if (SelectedInstalledMod is null)
            return;

        var id = SelectedInstalledMod.WorkshopId;
        // Duplicates are detected by Workshop ID against every entry in ProfileMods, inherited
        // parent mods included.
        if (ProfileMods.Any(m => m.WorkshopId == id))
        {
            StatusMessage = "Mod already in profile.";
            return;
        }

        var isChildProfile = SelectedProfile?.IsChild == true;
        // New entries are appended at the end, marked as base and as the profile's own rather than
        // inherited.
        ProfileMods.Add(new LocalLaunchModItemViewModel
        {
            WorkshopId = id,
            DisplayName = SelectedInstalledMod.DisplayName,
            IsBase = true,
            IsFromParent = false, // Newly added mods are not from parent
            IsChildProfile = isChildProfile
        });
        MarkAsModified();
    }

    /// <summary>
    /// Moves a profile mod from one position to another (for drag and drop).
    /// </summary>
    public void MoveProfileMod(LocalLaunchModItemViewModel dropped, LocalLaunchModItemViewModel target)
    {
        if (dropped is null) return;
        if (target is null) return;
        if (ReferenceEquals(dropped, target)) return;

        // ObservableCollection.Move removes the item and reinserts it at the target's former
        // index, so dragging down lands after the target and dragging up lands before it. Example:
        // in A, B, C, D, dropping A on C gives B, C, A, D, and dropping D on B gives A, D, B, C.
        // Inherited parent mods can be moved like any other.
        var oldIndex = ProfileMods.IndexOf(dropped);
        var newIndex = ProfileMods.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0) return;

        ProfileMods.Move(oldIndex, newIndex);
        MarkAsModified();
    }

    private void RemoveSelectedProfileMod()
    {
        if (SelectedProfileMod is null)
            return;
        
        // Don't allow removal of parent mods in child profile
        if (SelectedProfileMod.IsFromParent)
            return;

        // Parent mods are kept, matching CanRemoveSelectedProfileMod. Clearing the selection
        // afterwards disables the remove command until another mod is picked.
        ProfileMods.Remove(SelectedProfileMod);
        SelectedProfileMod = null;
        MarkAsModified();
    }
    
    /// <summary>
    /// Sets HasUnsavedChanges once per editing session. It does nothing while a load is in progress
    /// or when no profile is selected, and only loads, successful saves and deletion clear the flag
    /// again.
    /// </summary>
    private void MarkAsModified()
    {
        if (_isLoadingProfile)
            return; // Don't mark as modified while loading
        
        if (HasSelectedProfile && !HasUnsavedChanges)
        {
            _logger.LogDebug("MarkAsModified: Setting HasUnsavedChanges = true for profile {ProfileId} ({ProfileName}). StackTrace: {StackTrace}",
                SelectedProfile?.Id, SelectedProfile?.Name,
                string.Join("\n", Environment.StackTrace.Split('\n').Take(3)));
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Sorts by three keys: base mods before non-base, then a name priority, then display name. The
    /// priority is -100 for exactly CF, -90 for names containing framework, -80 for names
    /// containing core, and 0 otherwise. Example: base Zeta, CF and Hardcore Pack with non-base
    /// Alpha become CF, Hardcore Pack, Zeta, Alpha, since core matches anywhere in a name. The
    /// handler is detached while the list is rebuilt so each Add raises no change, and a single
    /// MarkAsModified follows.
    /// </summary>
    private void AutoOrder()
    {
        // Unsubscribe during reorder
        ProfileMods.CollectionChanged -= OnProfileModsCollectionChanged;

        // Priority-based sorting: Only CF (top), frameworks (top), cores (top), rest stay in place
        // Base mods always come first, then special mods (CF/frameworks/cores), then others
        var sorted = ProfileMods
            .OrderBy(m => m.IsBase ? 0 : 1) // Base mods first
            .ThenBy(m =>
            {
                // Special priority for CF, frameworks, cores (check these FIRST)
                var name = (m.DisplayName ?? string.Empty).Trim();
                if (string.Equals(name, "CF", StringComparison.OrdinalIgnoreCase))
                    return -100; // CF goes to very top (highest priority)
                if (name.Contains("framework", StringComparison.OrdinalIgnoreCase))
                    return -90; // Frameworks go right below CF
                if (name.Contains("core", StringComparison.OrdinalIgnoreCase))
                    return -80; // Cores go right below frameworks
                return 0; // All other mods keep their relative order
            })
            .ThenBy(m => m.DisplayName) // Maintain alphabetical order within same priority
            .ToList();

        ProfileMods.Clear();
        foreach (var item in sorted)
            ProfileMods.Add(item);

        ProfileMods.CollectionChanged += OnProfileModsCollectionChanged;
        MarkAsModified();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the default equality comparer finds the values equal.
    /// Otherwise it stores the value, notifies under the caller's property name, and asks WPF to
    /// requery every command's CanExecute.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        CommandManager.InvalidateRequerySuggested();
        return true;
    }
}
