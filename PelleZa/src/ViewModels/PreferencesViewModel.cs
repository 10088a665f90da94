/*
 * Backs a preferences screen for interface language, formatting locale, 24-hour clock, colour
 * theme and game resolution. It exposes bindable properties and commands, and pushes each change
 * to the localization, locale, theme, settings and resolution services. The constructor wires
 * every command to a private async method, subscribes to theme changes, and starts InitializeAsync
 * on a thread-pool task, so properties hold their field defaults until loading finishes. Most
 * toggle and selection setters store the value through SetProperty. Only on a real change do they
 * start a fire-and-forget task that applies it to a service and writes a settings key. Language
 * lists are narrowed by FilterLanguagesWithTranslationsAsync, and the theme and translation
 * commands rebuild their collections after each dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using PelleZa.Commands;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for managing user preferences
/// </summary>
public class PreferencesViewModel : INotifyPropertyChanged
{
    private readonly ILogger<PreferencesViewModel> _logger;
    private readonly PelleZa.Services.Localization.ILocalizationService _localizationService;
    private readonly PelleZa.Services.Localization.ILocaleService _localeService;
    private readonly PelleZa.Services.Localization.ITranslationImportExportService _translationImportExport;
    private readonly PelleZa.Services.UI.IThemeService _themeService;
    private readonly PelleZa.Services.UI.IThemeImportExportService _themeImportExport;
    /// <summary>
    /// Preferences are stored as string key/value pairs. Booleans are written as "true" or "false"
    /// and read back with a case-insensitive comparison, so a stored "TRUE" also counts as on.
    /// </summary>
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Read once during InitializeAsync and written by SaveResolutionAsync each time
    /// SelectedResolution changes to a different value.
    /// </summary>
    private readonly GameResolutionService _gameResolution;
    /// <summary>
    /// Supplies the list placed in AvailableResolutions during loading. Nothing else in this class
    /// reads it.
    /// </summary>
    private readonly DisplayModeService _displayModes;
    public PreferencesViewModel(
        ILogger<PreferencesViewModel> logger,
        PelleZa.Services.Localization.ILocalizationService localizationService,
        PelleZa.Services.Localization.ILocaleService localeService,
        PelleZa.Services.Localization.ITranslationImportExportService translationImportExport,
        PelleZa.Services.UI.IThemeService themeService,
        PelleZa.Services.UI.IThemeImportExportService themeImportExport,
        SettingsService settingsService,
        GameResolutionService gameResolution,
        DisplayModeService displayModes)
    {
        // Each of the nine dependencies is required and a null one throws ArgumentNullException
        // here, before any command is built or any event is subscribed.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _localeService = localeService ?? throw new ArgumentNullException(nameof(localeService));
        _translationImportExport = translationImportExport ?? throw new ArgumentNullException(nameof(translationImportExport));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _themeImportExport = themeImportExport ?? throw new ArgumentNullException(nameof(themeImportExport));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _gameResolution = gameResolution ?? throw new ArgumentNullException(nameof(gameResolution));
        _displayModes = displayModes ?? throw new ArgumentNullException(nameof(displayModes));
        
        // Each execute delegate wraps one private async method. The methods catch and report their
        // own failures, except ApplyLanguageAsync, which delegates to ApplyLanguageAndLocaleAsync
        // and relies on its handler. A predicate of true keeps the command enabled at all times.
        ApplyLanguageCommand = new RelayCommand(async () => await ApplyLanguageAsync(), () => true);
        ApplyLanguageAndLocaleCommand = new RelayCommand(async () => await ApplyLanguageAndLocaleAsync(), () => true);
        EditLanguageCommand = new RelayCommand(async () => await EditLanguageAsync(), () => true);
        // Export and delete are enabled only while an installed language is selected. Both methods
        // still test SelectedInstalledLanguage for null before using it.
        ExportTranslationCommand = new RelayCommand(async () => await ExportTranslationAsync(), () => SelectedInstalledLanguage != null);
        ImportTranslationCommand = new RelayCommand(async () => await ImportTranslationAsync(), () => true);
        DeleteTranslationCommand = new RelayCommand(async () => await DeleteTranslationAsync(), () => SelectedInstalledLanguage != null);
        
        ApplyThemeCommand = new RelayCommand(async () => await ApplyThemeAsync(), () => true);
        // Export, edit and delete act on SelectedCustomTheme and are enabled only while one is
        // selected. Apply, import and create need no selection.
        ExportThemeCommand = new RelayCommand(async () => await ExportThemeAsync(), () => SelectedCustomTheme != null);
        ImportThemeCommand = new RelayCommand(async () => await ImportThemeAsync(), () => true);
        EditThemeCommand = new RelayCommand(async () => await EditThemeAsync(), () => SelectedCustomTheme != null);
        CreateThemeCommand = new RelayCommand(async () => await CreateThemeAsync(), () => true);
        DeleteThemeCommand = new RelayCommand(async () => await DeleteThemeAsync(), () => SelectedCustomTheme != null);
        
        // Subscribe to theme changes to keep the selection in sync
        _themeService.ThemeChanged += ThemeService_ThemeChanged;
        
        // Load preferences when view model is created (fire and forget with proper error handling)
        _ = Task.Run(async () => await InitializeAsync());
    }
    
    /// <summary>
    /// An event handler has to return void, hence async void. The work is queued to the WPF
    /// dispatcher so the bound properties are set on the UI thread. Awaiting the dispatcher
    /// operation yields the inner Task of the async lambda, and that Task is discarded. The lambda
    /// therefore handles its own exceptions through the try block below.
    /// </summary>
    private async void ThemeService_ThemeChanged(object? sender, PelleZa.Services.UI.ThemeChangedEventArgs e)
    {
        // Update UI to reflect the new theme (on UI thread)
        _ = await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // The event arguments are not read. The current state is fetched back from the
                // theme service, and the three basic properties are set from it. When the new
                // theme is not custom, the custom list and SelectedCustomTheme are left unchanged.
                var currentTheme = await _themeService.GetCurrentThemeAsync();
                SelectedTheme = currentTheme.ThemeName;
                SelectedAccent = currentTheme.AccentName;
                IsCustomTheme = currentTheme.IsCustomTheme;
                
                // Update selected custom theme if applicable
                if (currentTheme.IsCustomTheme && currentTheme.CustomTheme != null)
                {
                    // The custom-theme list is reloaded before selecting from it, so a theme added
                    // since the last load can be found. Selection is matched by Name so the
                    // selected item is an instance inside the new collection. If no name matches,
                    // SelectedCustomTheme becomes null.
                    var availableThemes = await _themeService.GetAvailableCustomThemesAsync();
                    AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableThemes);
                    SelectedCustomTheme = AvailableCustomThemes.FirstOrDefault(t => t.Name == currentTheme.CustomTheme.Name);
                }
            }
            catch (Exception ex)
            {
                // Log error but don't fail - this is just for UI updates
                _logger.LogError(ex, "Failed to update theme UI after theme change");
            }
        });
    }

    /// <summary>
    /// Loads every displayed value in a fixed order on a thread-pool thread. The order matters:
    /// each language and locale flag is set before its selection, so the selection setters see the
    /// loaded flag. A single try covers all steps, so the first exception stops the rest and is
    /// only logged. Collections not yet assigned keep their empty defaults, and the theme
    /// properties keep "Dark" and "Blue".
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // Load preferences from settings
            var useSystemLanguage = await _settingsService.GetSettingAsync("Localization.UseSystemLanguage", "false");
            // Assigning through the property, not the field, runs the setter's side effects
            // whenever the stored value differs from the false default. A stored "true" therefore
            // writes the setting back and applies the system language straight away. A stored
            // "false" changes nothing, so no task starts.
            AutoDetectLanguage = useSystemLanguage.Equals("true", StringComparison.OrdinalIgnoreCase);

            // Load available languages - filter out languages without translations
            var allAvailableLanguages = await _localizationService.GetSupportedCulturesAsync();
            // Only cultures that have translations in at least one source reach the language
            // lists. A culture whose check throws is dropped as well.
            var languagesWithTranslations = await FilterLanguagesWithTranslationsAsync(allAvailableLanguages);
            AvailableLanguages = new ObservableCollection<CultureInfo>(languagesWithTranslations);

            // Load selected language - only if it has translations
            var savedLanguage = _localizationService.CurrentCulture;
            // Matched by Name so the selected instance comes from the filtered list. Example: if
            // the service's current culture is fr-FR but fr-FR passed no check, currentCulture is
            // null and the first filtered language is chosen. An empty filtered list leaves
            // SelectedLanguage null.
            var currentCulture = languagesWithTranslations.FirstOrDefault(l => l.Name == savedLanguage.Name);
            // This assignment runs SelectedLanguage's setter. When AutoDetectLanguage was loaded
            // as false, that starts a task which checks for translations, applies the culture and
            // stores Localization.LanguageCode. When it was loaded as true, the setter only
            // records the selection.
            SelectedLanguage = currentCulture ?? (languagesWithTranslations.Count > 0 ? languagesWithTranslations.First() : null);

            // Load locales
            var availableLocales = await _localeService.GetAvailableLocalesAsync();
            AvailableLocales = new ObservableCollection<CultureInfo>(availableLocales);
            
            // At this point _autoDetectLocale still holds its default true, so SelectedLocale's
            // setter skips its apply-and-save branch. Setting the locale before reading the flag
            // keeps loading from writing Locale.LocaleCode back.
            SelectedLocale = _localeService.CurrentLocale;
            // Written to the field and announced by hand, so AutoDetectLocale's setter does not
            // start its save-and-apply task during loading.
            _autoDetectLocale = _localeService.AutoDetectLocale;
            OnPropertyChanged(nameof(AutoDetectLocale));

            // Load 24-hour clock setting
            var use24Hour = await _settingsService.GetSettingAsync("Locale.Use24HourClock", "false");
            // Same pattern as the locale flag: the field is set directly and the service's
            // Use24HourClock property is set synchronously. This keeps the service in step with
            // the stored value without the async setter writing the setting back.
            _use24HourClock = use24Hour.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (_localeService != null)
            {
                _localeService.Use24HourClock = _use24HourClock;
            }
            OnPropertyChanged(nameof(Use24HourClock));

            // Update format previews
            UpdateFormatPreviews();

            // Load installed languages - same as available languages (filtered)
            InstalledLanguages = new ObservableCollection<CultureInfo>(languagesWithTranslations);

            // Load themes
            var availableThemes = await _themeService.GetAvailableThemesAsync();
            AvailableThemes = new ObservableCollection<string>(availableThemes);

            var availableAccents = await _themeService.GetAvailableAccentsAsync();
            AvailableAccents = new ObservableCollection<string>(availableAccents);
            
            // Load available custom themes
            var availableCustomThemes = await _themeService.GetAvailableCustomThemesAsync();
            AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableCustomThemes);

            // Load current theme
            var currentTheme = await _themeService.GetCurrentThemeAsync();
            // These three properties have plain setters, so assigning them only notifies the view
            // and applies nothing. A theme is applied only by ApplyThemeAsync, EditThemeAsync or
            // the theme service itself.
            SelectedTheme = currentTheme.ThemeName;
            SelectedAccent = currentTheme.AccentName;
            IsCustomTheme = currentTheme.IsCustomTheme;
            // Matched by Name in AvailableCustomThemes, as the theme-changed handler does, so the
            // custom theme list shows the active theme as picked.
            SelectedCustomTheme = AvailableCustomThemes.FirstOrDefault(t => t.Name == currentTheme.CustomTheme?.Name);

            // Game resolution: the field is set directly so loading does not save it back.
            AvailableResolutions = _displayModes.GetOfferable();
            // Writing the field directly skips SelectedResolution's setter, so SaveResolutionAsync
            // does not run for the value just read. A null result leaves no resolution selected.
            _selectedResolution = await _gameResolution.GetChosenAsync();
            OnPropertyChanged(nameof(SelectedResolution));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize preferences view model");
        }
    }


    /// <summary>
    /// Use system language
    /// </summary>
    private bool _autoDetectLanguage;
    /// <summary>
    /// A change starts a background task that first stores Localization.UseSystemLanguage. When
    /// turned on, the task resolves the system language with GetSystemLanguage, applies it and then
    /// selects it on the UI thread. Because AutoDetectLanguage is already true by then,
    /// SelectedLanguage's setter only records that choice. When turned off, the task applies and
    /// stores the language already selected. Setting the same value again does nothing.
    /// </summary>
    public bool AutoDetectLanguage
    {
        get => _autoDetectLanguage;
        set
        {
            if (SetProperty(ref _autoDetectLanguage, value))
            {
                // Save the preference and apply system language immediately when toggled
                _ = Task.Run(async () =>
                {
                    await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", value ? "true" : "false", "Use system language setting");
                
                    // If enabled, immediately apply system language
                    if (value)
                    {
                        // Applied directly without HasLanguageTranslationsAsync, so the system
                        // language is used even when it passed no translation check.
                        var systemLanguage = GetSystemLanguage();
                        await _localizationService.SetCultureAsync(systemLanguage);
                    
                        // Update selected language on UI thread
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // If the system culture is not in AvailableLanguages, a new
                            // CultureInfo is selected that the list does not contain. Example: a
                            // system language of de-AT with only de-DE available makes
                            // SelectedLanguage a fresh de-AT instance.
                            var systemCulture = new CultureInfo(systemLanguage);
                            SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Name == systemLanguage) ?? systemCulture;
                        });
                    }
                    else
                    {
                        // If disabled, apply the currently selected language
                        if (SelectedLanguage != null)
                        {
                            // The culture is applied before the code is stored, so a failing
                            // SetCultureAsync leaves Localization.LanguageCode unchanged.
                            await _localizationService.SetCultureAsync(SelectedLanguage.Name);
                            await _settingsService.SetSettingAsync("Localization.LanguageCode", SelectedLanguage.Name, "Selected language code");
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Selected language
    /// </summary>
    private CultureInfo? _selectedLanguage;
    /// <summary>
    /// Acts only on a changed, non-null value while auto-detect is off. The background task
    /// confirms translations with HasLanguageTranslationsAsync. If there are none, it warns on the
    /// UI thread and reselects the service's current culture, or else the first available language.
    /// That reassignment re-enters this setter and starts a new check for the replacement. With an
    /// empty list, the rejected value stays selected.
    /// </summary>
    public CultureInfo? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (SetProperty(ref _selectedLanguage, value) && value != null)
            {
                // Apply language change immediately, but only if auto-detect is off
                // This ensures it applies immediately when user manually selects from combo box
                if (!AutoDetectLanguage)
                {
                    _ = Task.Run(async () =>
                    {
                        // Any exception inside HasLanguageTranslationsAsync yields false, so an
                        // error during the check is handled the same way as a missing translation.
                        var hasTranslations = await HasLanguageTranslationsAsync(value.Name);
                        if (!hasTranslations)
                        {
                            _logger.LogWarning("Selected language {Language} does not have translations", value.Name);
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // The localized template gets the culture's DisplayName as its
                                // first placeholder. The English literal is used only when the
                                // localization service reference is null.
                                DialogHelper.ShowMessage(
                                    _localizationService != null
                                        ? string.Format(_localizationService.GetString("Message_NoTranslationsAvailable"), value.DisplayName)
                                        : $"The selected language '{value.DisplayName}' does not have translations available. Please select a language with translations.",
                                    "Title_NoTranslationsAvailable",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning);
                                
                                // Falls back to the culture the service is actually using. That
                                // culture has not changed, because this path returns before
                                // SetCultureAsync.
                                var currentCulture = _localizationService.CurrentCulture;
                                if (AvailableLanguages.Any(l => l.Name == currentCulture.Name))
                                {
                                    SelectedLanguage = AvailableLanguages.First(l => l.Name == currentCulture.Name);
                                }
                                else if (AvailableLanguages.Count > 0)
                                {
                                    // Reached only when the service's culture is not in the list.
                                    // The first entry follows the filter's order, which is the
                                    // order of the supported cultures.
                                    SelectedLanguage = AvailableLanguages.First();
                                }
                            });
                            return;
                        }
                        
                        // Applied and stored only after the check passes. The same two calls are
                        // made when AutoDetectLanguage is switched off.
                        await _localizationService.SetCultureAsync(value.Name);
                        await _settingsService.SetSettingAsync("Localization.LanguageCode", value.Name, "Selected language code");
                    });
                }
            }
        }
    }

    /// <summary>
    /// Available languages
    /// </summary>
    private ObservableCollection<CultureInfo> _availableLanguages = new();
    /// <summary>
    /// Replaced wholesale, never edited in place, so SetProperty raises a change for the whole
    /// collection.
    /// </summary>
    public ObservableCollection<CultureInfo> AvailableLanguages
    {
        get => _availableLanguages;
        set => SetProperty(ref _availableLanguages, value);
    }

    /// <summary>
    /// Use system locale
    /// </summary>
    private bool _autoDetectLocale = true;
    /// <summary>
    /// Defaults to true until InitializeAsync loads the service's flag. A change starts a task that
    /// tells the locale service, stores Locale.UseSystemLocale, and then either selects the system
    /// culture or applies the selected locale. The previews are refreshed at the end in both
    /// branches.
    /// </summary>
    public bool AutoDetectLocale
    {
        get => _autoDetectLocale;
        set
        {
            if (SetProperty(ref _autoDetectLocale, value))
            {
                _ = Task.Run(async () =>
                {
                    await _localeService.SetAutoDetectLocaleAsync(value);
                    await _settingsService.SetSettingAsync("Locale.UseSystemLocale", value ? "true" : "false", "Auto-detect locale from system");
                    
                    if (value)
                    {
                        // If enabled, immediately apply system locale
                        var systemLocale = CultureInfo.InstalledUICulture;
                        System.Windows.Application.Current.Dispatcher.Invoke(() => 
                        {
                            SelectedLocale = AvailableLocales.FirstOrDefault(l => l.Name == systemLocale.Name) ?? systemLocale;
                        });
                    }
                    else
                    {
                        // If disabled, apply the currently selected locale
                        if (SelectedLocale != null)
                        {
                            // Uses the same false second argument as SelectedLocale's setter. A
                            // locale picked while auto-detect was on is applied and stored here,
                            // at the moment auto-detect is switched off.
                            await _localeService.SetLocaleAsync(SelectedLocale.Name, false);
                            await _settingsService.SetSettingAsync("Locale.LocaleCode", SelectedLocale.Name, "Selected locale code");
                        }
                    }
                    
                    UpdateFormatPreviews();
                });
            }
        }
    }

    /// <summary>
    /// Selected locale
    /// </summary>
    private CultureInfo? _selectedLocale;
    /// <summary>
    /// A new locale is applied only when it changed, is non-null and auto-detect is off. While
    /// auto-detect is on, picking a locale changes only this property. The service is not touched
    /// until AutoDetectLocale is turned off.
    /// </summary>
    public CultureInfo? SelectedLocale
    {
        get => _selectedLocale;
        set
        {
            if (SetProperty(ref _selectedLocale, value) && value != null && !AutoDetectLocale)
            {
                // Apply locale change immediately
                _ = Task.Run(async () =>
                {
                    await _localeService.SetLocaleAsync(value.Name, false);
                    await _settingsService.SetSettingAsync("Locale.LocaleCode", value.Name, "Selected locale code");
                    // Runs after the service call so the previews show the new locale.
                    UpdateFormatPreviews();
                });
            }
        }
    }

    /// <summary>
    /// Available locales
    /// </summary>
    private ObservableCollection<CultureInfo> _availableLocales = new();
    public ObservableCollection<CultureInfo> AvailableLocales
    {
        get => _availableLocales;
        set => SetProperty(ref _availableLocales, value);
    }

    /// <summary>
    /// Use 24-hour clock format
    /// </summary>
    private bool _use24HourClock;
    /// <summary>
    /// A change tells the locale service first, then stores Locale.Use24HourClock, then refreshes
    /// the previews. This order lets the time preview pick up the new flag.
    /// </summary>
    public bool Use24HourClock
    {
        get => _use24HourClock;
        set
        {
            if (SetProperty(ref _use24HourClock, value))
            {
                // Apply 24-hour clock setting immediately
                _ = Task.Run(async () =>
                {
                    if (_localeService != null)
                    {
                        await _localeService.SetUse24HourClockAsync(value);
                    }
                    await _settingsService.SetSettingAsync("Locale.Use24HourClock", value ? "true" : "false", "Use 24-hour clock format");
                    UpdateFormatPreviews();
                });
            }
        }
    }

    /// <summary>
    /// Date format preview
    /// </summary>
    private string _dateFormatPreview = string.Empty;
    /// <summary>
    /// Filled only by UpdateFormatPreviews and stays empty until its first successful run.
    /// </summary>
    public string DateFormatPreview
    {
        get => _dateFormatPreview;
        set => SetProperty(ref _dateFormatPreview, value);
    }

    /// <summary>
    /// Time format preview
    /// </summary>
    private string _timeFormatPreview = string.Empty;
    public string TimeFormatPreview
    {
        get => _timeFormatPreview;
        set => SetProperty(ref _timeFormatPreview, value);
    }

    /// <summary>
    /// Number format preview
    /// </summary>
    private string _numberFormatPreview = string.Empty;
    public string NumberFormatPreview
    {
        get => _numberFormatPreview;
        set => SetProperty(ref _numberFormatPreview, value);
    }

    /// <summary>
    /// Installed languages
    /// </summary>
    private ObservableCollection<CultureInfo> _installedLanguages = new();
    /// <summary>
    /// Holds the same filtered cultures as AvailableLanguages. The two are rebuilt together after a
    /// translation import, edit or delete.
    /// </summary>
    public ObservableCollection<CultureInfo> InstalledLanguages
    {
        get => _installedLanguages;
        set => SetProperty(ref _installedLanguages, value);
    }

    /// <summary>
    /// Selected installed language
    /// </summary>
    private CultureInfo? _selectedInstalledLanguage;
    /// <summary>
    /// The language that the export, edit and delete translation commands act on. Setting it
    /// triggers no work of its own.
    /// </summary>
    public CultureInfo? SelectedInstalledLanguage
    {
        get => _selectedInstalledLanguage;
        set => SetProperty(ref _selectedInstalledLanguage, value);
    }

    /// <summary>
    /// Selected theme
    /// </summary>
    private string _selectedTheme = "Dark";
    /// <summary>
    /// "Dark" and "Blue" hold only until InitializeAsync reads the current theme. Changing either
    /// property applies nothing until ApplyThemeAsync runs.
    /// </summary>
    public string SelectedTheme
    {
        get => _selectedTheme;
        set => SetProperty(ref _selectedTheme, value);
    }

    /// <summary>
    /// Selected accent
    /// </summary>
    private string _selectedAccent = "Blue";
    public string SelectedAccent
    {
        get => _selectedAccent;
        set => SetProperty(ref _selectedAccent, value);
    }
    
    /// <summary>
    /// Is custom theme selected
    /// </summary>
    private bool _isCustomTheme;
    /// <summary>
    /// Chooses the branch in ApplyThemeAsync. It is updated from the theme service on load and on
    /// every theme change.
    /// </summary>
    public bool IsCustomTheme
    {
        get => _isCustomTheme;
        set => SetProperty(ref _isCustomTheme, value);
    }

    /// <summary>
    /// Available themes
    /// </summary>
    private ObservableCollection<string> _availableThemes = new();
    public ObservableCollection<string> AvailableThemes
    {
        get => _availableThemes;
        set => SetProperty(ref _availableThemes, value);
    }

    /// <summary>
    /// Available accents
    /// </summary>
    private ObservableCollection<string> _availableAccents = new();
    public ObservableCollection<string> AvailableAccents
    {
        get => _availableAccents;
        set => SetProperty(ref _availableAccents, value);
    }
    
    /// <summary>
    /// Available custom themes
    /// </summary>
    private ObservableCollection<PelleZa.Data.Models.Theme> _availableCustomThemes = new();
    public ObservableCollection<PelleZa.Data.Models.Theme> AvailableCustomThemes
    {
        get => _availableCustomThemes;
        set => SetProperty(ref _availableCustomThemes, value);
    }
    
    /// <summary>
    /// Selected custom theme
    /// </summary>
    private PelleZa.Data.Models.Theme? _selectedCustomTheme;
    /// <summary>
    /// A plain setter. Choosing a custom theme does not apply it, but it enables export, edit and
    /// delete. It is cleared after a delete and rematched by Name after reloads in the
    /// theme-changed handler.
    /// </summary>
    public PelleZa.Data.Models.Theme? SelectedCustomTheme
    {
        get => _selectedCustomTheme;
        set => SetProperty(ref _selectedCustomTheme, value);
    }

    /// <summary>
    /// Resolutions the game-resolution picker offers: the display's modes that DayZ supports.
    /// </summary>
    private IReadOnlyList<DisplayMode> _availableResolutions = Array.Empty<DisplayMode>();
    /// <summary>
    /// Assigned once during loading from the display-mode service. The private setter keeps the
    /// view from replacing it.
    /// </summary>
    public IReadOnlyList<DisplayMode> AvailableResolutions
    {
        get => _availableResolutions;
        private set => SetProperty(ref _availableResolutions, value);
    }

    /// <summary>
    /// Resolution written to the profile at launch; null uses the display's current mode. A
    /// change is saved at once.
    /// </summary>
    private DisplayMode? _selectedResolution;
    /// <summary>
    /// SetProperty compares with the type's default equality, so assigning an equal mode starts no
    /// save. The field keeps the new value even if the save then fails.
    /// </summary>
    public DisplayMode? SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (SetProperty(ref _selectedResolution, value))
                _ = SaveResolutionAsync(value);
        }
    }

    /// <summary>
    /// Runs as a discarded task from the setter, so it catches and logs its own exceptions rather
    /// than letting them go unobserved.
    /// </summary>
    private async Task SaveResolutionAsync(DisplayMode? mode)
    {
        try
        {
            await _gameResolution.SetChosenAsync(mode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save the game resolution");
        }
    }

    /// <summary>
    /// Command to apply language changes
    /// </summary>
    public ICommand ApplyLanguageCommand { get; }

    /// <summary>
    /// Command to apply language and locale changes
    /// </summary>
    public ICommand ApplyLanguageAndLocaleCommand { get; }

    /// <summary>
    /// Command to export translation
    /// </summary>
    public ICommand ExportTranslationCommand { get; }

    /// <summary>
    /// Command to import translation
    /// </summary>
    public ICommand ImportTranslationCommand { get; }

    /// <summary>
    /// Command to edit language
    /// </summary>
    public ICommand EditLanguageCommand { get; }

    /// <summary>
    /// Command to delete translation
    /// </summary>
    public ICommand DeleteTranslationCommand { get; }

    /// <summary>
    /// Command to apply theme changes
    /// </summary>
    public ICommand ApplyThemeCommand { get; }
    
    /// <summary>
    /// Command to export custom theme
    /// </summary>
    public ICommand ExportThemeCommand { get; }
    
    /// <summary>
    /// Command to import custom theme
    /// </summary>
    public ICommand ImportThemeCommand { get; }
    
    /// <summary>
    /// Command to edit custom theme
    /// </summary>
    public ICommand EditThemeCommand { get; }
    
    /// <summary>
    /// Command to create new custom theme
    /// </summary>
    public ICommand CreateThemeCommand { get; }
    
    /// <summary>
    /// Command to delete custom theme
    /// </summary>
    public ICommand DeleteThemeCommand { get; }

    /// <summary>
    /// Apply language changes (for backward compatibility)
    /// </summary>
    private async Task ApplyLanguageAsync()
    {
        // For backward compatibility, apply both language and locale
        await ApplyLanguageAndLocaleAsync();
    }

    /// <summary>
    /// Apply language and locale changes
    /// </summary>
    private async Task ApplyLanguageAndLocaleAsync()
    {
        // Applies the language first, then the locale. Unlike the property setters, this also
        // writes both UseSystem flags explicitly. With auto-detect on, only the flag is stored,
        // not a language code. With auto-detect off and nothing selected, no setting is written,
        // yet the previews are still refreshed and the success message still shown.
        try
        {
            // Apply language first
            // If auto-detect is enabled, use system language directly
            if (AutoDetectLanguage)
            {
                // The system language is applied without a translation check, as in
                // AutoDetectLanguage's setter.
                var systemLanguage = GetSystemLanguage();
                await _localizationService.SetCultureAsync(systemLanguage);
                await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "true", "Use system language setting");
            }
            else if (SelectedLanguage != null)
            {
                // The culture is applied before its code and the cleared flag are stored. An
                // exception from SetCultureAsync skips both writes and goes to the error message.
                await _localizationService.SetCultureAsync(SelectedLanguage.Name);
                await _settingsService.SetSettingAsync("Localization.LanguageCode", SelectedLanguage.Name, "Selected language code");
                await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "false", "Use system language setting");
            }

            // Apply locale
            if (AutoDetectLocale)
            {
                // Re-enables detection in the service even if it is already on, so pressing apply
                // reasserts the stored choice.
                await _localeService.SetAutoDetectLocaleAsync(true);
                await _settingsService.SetSettingAsync("Locale.UseSystemLocale", "true", "Auto-detect locale from system");
            }
            else if (SelectedLocale != null)
            {
                // The selected locale is pushed with the false second argument, and then its code
                // and the cleared flag are stored, mirroring the language branch.
                await _localeService.SetLocaleAsync(SelectedLocale.Name, false);
                await _settingsService.SetSettingAsync("Locale.LocaleCode", SelectedLocale.Name, "Selected locale code");
                await _settingsService.SetSettingAsync("Locale.UseSystemLocale", "false", "Auto-detect locale from system");
            }

            // Update preview
            UpdateFormatPreviews();

            // Refresh command states
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            // Reached only when every step above completed. Any exception skips this message and
            // shows the error box below instead.
            DialogHelper.ShowMessage("Message_LanguageLocaleSettingsApplied", "Title_SettingsApplied",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply language and locale");
            // The localized template receives the exception's Message as its first placeholder.
            // The English text is used only when the localization service reference is null.
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToApplySettings"), ex.Message) : $"Failed to apply settings: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Get the system UI language code
    /// </summary>
    private string GetSystemLanguage()
    {
        // Returns the operating system's installed UI culture name, for example "en-US". An empty
        // name, as the invariant culture has, falls back to the current thread's UI culture. Any
        // exception also falls back to that culture after a warning.
        try
        {
            var systemLanguage = CultureInfo.InstalledUICulture.Name;
            if (string.IsNullOrEmpty(systemLanguage))
            {
                systemLanguage = CultureInfo.CurrentUICulture.Name;
            }
            _logger.LogInformation("Detected system language: {Language}", systemLanguage);
            return systemLanguage;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to detect system language, using CurrentUICulture");
            return CultureInfo.CurrentUICulture.Name;
        }
    }

    /// <summary>
    /// Export translation to Welvaren language file (.zmb) - file selected by user
    /// </summary>
    private async Task ExportTranslationAsync()
    {
        // Checks the selection and loads the stored translations, then finds a client version,
        // builds a UTC timestamp and the user name, and asks for a target file. Only a confirmed
        // dialog leads to the export call. Every failure, including one from the export service,
        // ends in the error box.
        try
        {
            if (SelectedInstalledLanguage == null)
            {
                DialogHelper.ShowMessage("Message_PleaseSelectLanguageToExport", "Title_NoLanguageSelected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Load existing translations
            var translations = await _translationImportExport.LoadExistingTranslationsAsync(SelectedInstalledLanguage.Name);
            
            // An empty translation set stops here, before the version lookup and before any dialog
            // opens.
            if (translations.Count == 0)
            {
                DialogHelper.ShowMessage("Message_NoTranslationsToExport", "Title_NoTranslations",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Get client version - try multiple possible locations and formats
            var possiblePaths = new[]
            {
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Build", "version.json"),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Build", "version.json"),
                System.IO.Path.Combine(Environment.CurrentDirectory, "Build", "version.json"),
                System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Build", "version.json")
            };
            
            // Four candidate paths are tried in order, and the first readable file holding Major,
            // Minor and Build keys wins. Example: {"Major":2,"Minor":4,"Build":17} gives "2.4.17".
            // Missing files, unreadable files, bad JSON or missing keys move on to the next path.
            // If none succeeds, "1.0.0" is kept.
            string clientVersion = "1.0.0"; // Default fallback
            foreach (var possiblePath in possiblePaths)
            {
                // GetFullPath resolves the ".." segments of the first candidate before the
                // existence check.
                var versionFile = System.IO.Path.GetFullPath(possiblePath);
                if (System.IO.File.Exists(versionFile))
                {
                    try
                    {
                        var versionJson = await System.IO.File.ReadAllTextAsync(versionFile);
                        var version = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(versionJson);
                        if (version != null && version.ContainsKey("Major") && version.ContainsKey("Minor") && version.ContainsKey("Build"))
                        {
                            // Each value is deserialized as a boxed JSON element and interpolated
                            // as its text, so numbers and strings both produce their literal
                            // content.
                            clientVersion = $"{version["Major"]}.{version["Minor"]}.{version["Build"]}";
                            break; // Found valid version, stop searching
                        }
                    }
                    catch
                    {
                        // Continue to next path if this one fails
                    }
                }
            }
            
            // Get current date/time in UK format in UTC
            var exportDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.GetCultureInfo("en-GB"));
            
            // Get current user
            var exportedBy = Environment.UserName ?? "Unknown";

            // Show save file dialog for .zmb file
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Welvaren Language files (*.zmb)|*.zmb|All files (*.*)|*.*",
                FileName = $"{SelectedInstalledLanguage.Name}.zmb",
                DefaultExt = ".zmb"
            };

            // ShowDialog returns a nullable bool, and only true continues. Cancelling returns
            // quietly with no message. The export receives the culture name, the user name, the
            // version found above and a UTC time in the "yyyy-MM-dd HH:mm:ss" pattern.
            if (saveDialog.ShowDialog() == true)
            {
                await _translationImportExport.ExportTranslationAsZmbAsync(
                    SelectedInstalledLanguage.Name,
                    exportedBy,
                    clientVersion,
                    exportDate,
                    translations,
                    saveDialog.FileName);
                    
                // The saved path fills the first placeholder and the translation count fills the
                // second.
                DialogHelper.ShowMessage(
                    _localizationService != null ? string.Format(_localizationService.GetString("Message_TranslationExportedSuccessfully"), saveDialog.FileName, translations.Count) : $"Translation exported successfully.\n\nFile: {saveDialog.FileName}\nTranslations: {translations.Count}",
                    "Title_ExportSuccessful",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export translation");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToExportTranslation"), ex.Message) : $"Failed to export translation: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Import translation from a .zmb or JSON file
    /// </summary>
    private async Task ImportTranslationAsync()
    {
        // The importer is picked by file extension. Any failure reported in the result, as opposed
        // to a thrown exception, is shown with the result's error message. On success, both
        // language lists are rebuilt through the translation filter, so a newly imported culture
        // appears in them.
        try
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Welvaren Language files (*.zmb)|*.zmb|JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = ".zmb"
            };

            if (openDialog.ShowDialog() == true)
            {
                // Check if it's a .zmb file or JSON file
                var isZmbFile = System.IO.Path.GetExtension(openDialog.FileName)
                    .Equals(".zmb", StringComparison.OrdinalIgnoreCase);
                
                ImportResult result;
                // The ".zmb" comparison ignores case, so "x.ZMB" counts. Any other extension,
                // including ".json" or a file picked under All files, goes to the JSON importer.
                // Both calls pass false as the second argument.
                if (isZmbFile)
                {
                    // Import from .zmb file
                    result = await _translationImportExport.ImportTranslationFromZmbAsync(openDialog.FileName, false);
                }
                else
                {
                    // Import from JSON file (legacy support)
                    result = await _translationImportExport.ImportTranslationAsync(openDialog.FileName, false);
                }
                
                if (result.Success)
                {
                    // Placeholders are filled in the order culture, new count, updated count,
                    // skipped count.
                    var successMessage = _localizationService != null
                        ? string.Format(_localizationService.GetString("Message_TranslationImportedSuccessfully"), 
                            result.Culture, 
                            result.ImportedCount, 
                            result.UpdatedCount, 
                            result.SkippedCount)
                        : $"Translation imported successfully.\n\nCulture: {result.Culture}\nNew: {result.ImportedCount}\nUpdated: {result.UpdatedCount}\nSkipped: {result.SkippedCount}";
                    DialogHelper.ShowMessage(successMessage, "Title_ImportSuccessful",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    
                    // Refresh installed languages list - only include languages with translations
                    var supportedCultures = await _localizationService.GetSupportedCulturesAsync();
                    // The supported cultures are filtered again so the lists reflect the state
                    // after the import.
                    var filteredLanguages = await FilterLanguagesWithTranslationsAsync(supportedCultures);
                    InstalledLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                    AvailableLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                }
                else
                {
                    var failureMessage = _localizationService != null
                        ? string.Format(_localizationService.GetString("Message_TranslationImportFailed"), result.ErrorMessage)
                        : $"Failed to import translation: {result.ErrorMessage}";
                    DialogHelper.ShowMessage(failureMessage, "Title_ImportFailed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import translation");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_TranslationImportFailed"), ex.Message) : $"Failed to import translation: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Edit language - opens the Language Editor dialog
    /// </summary>
    private async Task EditLanguageAsync()
    {
        // Opens the translation editor modally for the selected installed language, or with null
        // when none is selected. Only a true dialog result rebuilds the language lists and shows
        // the success message. Closing or cancelling does nothing further.
        try
        {
            var select = SelectedInstalledLanguage?.Name;

            var dialog = new Dialogs.TranslationEditorWindow(select)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // ShowDialog blocks until the editor closes, so the refresh below always sees the
            // editor's finished work.
            var result = dialog.ShowDialog();
            
            if (result == true)
            {
                // Refresh installed languages list - only include languages with translations
                var supportedCultures = await _localizationService.GetSupportedCulturesAsync();
                var filteredLanguages = await FilterLanguagesWithTranslationsAsync(supportedCultures);
                InstalledLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                AvailableLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                
                DialogHelper.ShowMessage("Message_LanguageTranslationCompletedSuccessfully", "Title_Success",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open language editor");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToOpenLanguageEditor"), ex.Message) : $"Failed to open language editor: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Apply theme changes
    /// </summary>
    private async Task ApplyThemeAsync()
    {
        // Applies a custom theme only when IsCustomTheme is set and a custom theme is selected. If
        // IsCustomTheme is set but nothing is selected, the named theme and accent are applied
        // instead, with a true third argument.
        try
        {
            if (IsCustomTheme && SelectedCustomTheme != null)
            {
                await _themeService.ApplyCustomThemeAsync(SelectedCustomTheme);
            }
            else
            {
                await _themeService.ApplyThemeAsync(SelectedTheme, SelectedAccent, true);
            }
            // Shown only when the apply call returned without throwing.
            DialogHelper.ShowMessage("Message_ThemeAppliedSuccessfully", "Title_ThemeChanged",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToApplyTheme"), ex.Message) : $"Failed to apply theme: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Export custom theme to file
    /// </summary>
    private async Task ExportThemeAsync()
    {
        // Exports the selected custom theme to a file the user picks. The file name defaults to
        // the theme's Name with a ".zmb" extension. The path returned by the export service, not
        // the dialog's path, fills the success message.
        try
        {
            if (SelectedCustomTheme == null)
            {
                DialogHelper.ShowMessage("Message_PleaseSelectThemeToExport", "Title_NoThemeSelected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Welvaren Theme files (*.zmb)|*.zmb|All files (*.*)|*.*",
                FileName = $"{SelectedCustomTheme.Name}.zmb",
                DefaultExt = ".zmb"
            };
            
            if (saveDialog.ShowDialog() == true)
            {
                var filePath = await _themeImportExport.ExportThemeAsync(SelectedCustomTheme, saveDialog.FileName, true);
                DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_ThemeExportedSuccessfully"), filePath) : $"Theme exported successfully.\n\nFile: {filePath}", "Title_ExportSuccessful",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToExportTheme"), ex.Message) : $"Failed to export theme: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Create new custom theme
    /// </summary>
    private async Task CreateThemeAsync()
    {
        // Opens the theme editor with null to create a new theme. A true result reloads the
        // custom-theme list. The new theme is not selected or applied.
        try
        {
            var dialog = new Dialogs.ThemeEditorDialog(null)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            var result = dialog.ShowDialog();
            
            if (result == true)
            {
                // Refresh available custom themes
                var availableCustomThemes = await _themeService.GetAvailableCustomThemesAsync();
                AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableCustomThemes);
                
                DialogHelper.ShowMessage("Message_ThemeCreatedSuccessfully", "Title_Success",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToCreateTheme"), ex.Message) : $"Failed to create theme: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Delete custom theme
    /// </summary>
    private async Task DeleteThemeAsync()
    {
        // Guards run in order: a selection must exist, it must not be the active theme, and the
        // user must confirm. Only then is the theme deleted by Name. A false result shows the
        // not-found message and leaves the list untouched. On success, the list is reloaded and
        // the selection cleared, which disables export, edit and delete.
        try
        {
            if (SelectedCustomTheme == null)
            {
                DialogHelper.ShowMessage("Please select a custom theme to delete.", "No Theme Selected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            // Check if this theme is currently active
            var currentTheme = await _themeService.GetCurrentThemeAsync();
            // The active theme is identified by Name, so a selected instance from an older list
            // still matches the active theme.
            if (currentTheme.IsCustomTheme && currentTheme.CustomTheme != null && 
                currentTheme.CustomTheme.Name == SelectedCustomTheme.Name)
            {
                DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_CannotDeleteActiveTheme"), SelectedCustomTheme.DisplayName) : $"Cannot delete the currently active theme '{SelectedCustomTheme.DisplayName}'. Please select a different theme first, then try deleting again.", 
                    "Title_CannotDeleteActiveTheme",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            var confirmResult = DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_ConfirmDeleteTheme"), SelectedCustomTheme.DisplayName) : $"Are you sure you want to delete the theme '{SelectedCustomTheme.DisplayName}'? This cannot be undone.", "Title_ConfirmDelete",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            
            if (confirmResult == System.Windows.MessageBoxResult.Yes)
            {
                // Deletion is keyed by Name only, so the instance held in SelectedCustomTheme does
                // not need to be the current one.
                var deleted = await _themeImportExport.DeleteThemeAsync(SelectedCustomTheme.Name);
                if (deleted)
                {
                    // Refresh available custom themes
                    var availableCustomThemes = await _themeService.GetAvailableCustomThemesAsync();
                    AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableCustomThemes);
                    
                    // Clear selection
                    SelectedCustomTheme = null;
                    
                    DialogHelper.ShowMessage("Message_ThemeDeletedSuccessfully", "Title_Success",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    DialogHelper.ShowMessage("Message_FailedToDeleteThemeNotFound", "Title_DeleteFailed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToDeleteTheme"), ex.Message) : $"Failed to delete theme: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Delete translation
    /// </summary>
    private async Task DeleteTranslationAsync()
    {
        // Refuses when nothing is selected or when the culture has built-in resource translations.
        // After confirmation, only the per-user JSON file named after the culture is removed, the
        // same path HasJsonTranslationAsync reads. A missing file shows a warning and changes
        // nothing.
        try
        {
            if (SelectedInstalledLanguage == null)
            {
                DialogHelper.ShowMessage("Message_PleaseSelectLanguageToDelete", "Title_NoLanguageSelected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            // Check if this is a built-in RESX translation
            var hasResxTranslation = await HasResxTranslationAsync(SelectedInstalledLanguage.Name);
            // HasResxTranslationAsync reads the neutral resources only for en-GB, so en-GB is
            // always refused here while the neutral resources hold the probe key.
            if (hasResxTranslation)
            {
                DialogHelper.ShowMessage("Message_CannotDeleteBuiltInLanguage", "Title_CannotDelete",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            var confirmResult = DialogHelper.ShowMessage($"Are you sure you want to delete the translation for '{SelectedInstalledLanguage.DisplayName}'? This cannot be undone.", "Confirm Delete",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            
            if (confirmResult == System.Windows.MessageBoxResult.Yes)
            {
                // Delete translation file
                var localAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                var translationsDir = System.IO.Path.Combine(localAppDataPath, "MineVo", "PelleZa", "translations");
                var translationFile = System.IO.Path.Combine(translationsDir, $"{SelectedInstalledLanguage.Name}.json");
                
                // Only the JSON file is deleted. Translations reported by the import/export
                // service are not touched, so the language stays in the rebuilt lists while that
                // source or the resources still report entries for it.
                if (System.IO.File.Exists(translationFile))
                {
                    System.IO.File.Delete(translationFile);
                    
                    // Refresh installed languages list - only include languages with translations
                    var supportedCultures = await _localizationService.GetSupportedCulturesAsync();
                    var filteredLanguages = await FilterLanguagesWithTranslationsAsync(supportedCultures);
                    InstalledLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                    AvailableLanguages = new ObservableCollection<CultureInfo>(filteredLanguages);
                    
                    // Clearing the selection disables export and delete until another language is
                    // chosen.
                    SelectedInstalledLanguage = null;
                    
                    DialogHelper.ShowMessage("Message_TranslationDeletedSuccessfully", "Title_Success",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    DialogHelper.ShowMessage("Message_TranslationFileNotFound", "Title_DeleteFailed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete translation");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToDeleteTranslation"), ex.Message) : $"Failed to delete translation: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Edit custom theme
    /// </summary>
    private async Task EditThemeAsync()
    {
        // Opens the editor on the selected custom theme. A true result reloads the list. If the
        // edited theme is the active one, the reloaded instance with the same Name is applied
        // again so the running look shows the edits. SelectedCustomTheme still refers to the old
        // instance, which is why both lookups go by Name.
        try
        {
            if (SelectedCustomTheme == null)
            {
                DialogHelper.ShowMessage("Please select a custom theme to edit.", "No Theme Selected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            
            var dialog = new Dialogs.ThemeEditorDialog(SelectedCustomTheme)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            var result = dialog.ShowDialog();
            
            if (result == true)
            {
                // Refresh available custom themes
                var availableCustomThemes = await _themeService.GetAvailableCustomThemesAsync();
                AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableCustomThemes);
                
                // If the edited theme is currently active, reload it from database to ensure UI reflects changes
                var currentTheme = await _themeService.GetCurrentThemeAsync();
                if (currentTheme.IsCustomTheme && currentTheme.CustomTheme != null && 
                    currentTheme.CustomTheme.Name == SelectedCustomTheme?.Name)
                {
                    // Find the updated theme in the reloaded list and apply it
                    var updatedTheme = AvailableCustomThemes.FirstOrDefault(t => t.Name == SelectedCustomTheme.Name);
                    if (updatedTheme != null)
                    {
                        // Applies the freshly loaded instance rather than SelectedCustomTheme,
                        // whose data predates the edit.
                        await _themeService.ApplyCustomThemeAsync(updatedTheme);
                    }
                }
                
                DialogHelper.ShowMessage("Message_ThemeUpdatedSuccessfully", "Title_Success",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to edit theme");
            // This error text is plain English with no localized template, unlike the other
            // handlers.
            DialogHelper.ShowMessage($"Failed to edit theme: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Import theme from file
    /// </summary>
    private async Task ImportThemeAsync()
    {
        // Loads the picked file into a theme object. A null result shows a load failure. If a
        // theme with the same Name exists, only an explicit Yes continues. The theme is then
        // stored through ExportThemeAsync with a null path and a true flag. The success message is
        // shown before the custom list is reloaded.
        try
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Welvaren Theme files (*.zmb)|*.zmb|All files (*.*)|*.*",
                DefaultExt = ".zmb"
            };
            
            if (openDialog.ShowDialog() == true)
            {
                var theme = await _themeImportExport.LoadThemeAsync(openDialog.FileName);
                
                if (theme != null)
                {
                    // Check if theme with same name exists
                    var exists = await _themeImportExport.ThemeExistsAsync(theme.Name);
                    if (exists)
                    {
                        var overwriteResult = DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_ThemeAlreadyExists"), theme.Name) : $"A theme named '{theme.Name}' already exists. Do you want to overwrite it?", "Title_ThemeAlreadyExists",
                            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                        
                        // Returning on No leaves the existing theme and the list as they were.
                        if (overwriteResult == System.Windows.MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                    
                    // Save the theme
                    await _themeImportExport.ExportThemeAsync(theme, null, true);
                    
                    DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_ThemeImportedSuccessfullyWithDetails"), theme.Name, theme.DisplayName) : $"Theme imported successfully.\n\nName: {theme.Name}\nDisplay Name: {theme.DisplayName}", "Title_ImportSuccessful",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    
                    // Refresh available custom themes
                    var availableCustomThemes = await _themeService.GetAvailableCustomThemesAsync();
                    AvailableCustomThemes = new ObservableCollection<PelleZa.Data.Models.Theme>(availableCustomThemes);
                }
                else
                {
                    DialogHelper.ShowMessage("Message_FailedToLoadThemeFile", "Title_ImportFailed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToImportTheme"), ex.Message) : $"Failed to import theme: {ex.Message}", "Common_Message_Error_Title", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Update format previews based on current locale
    /// </summary>
    private void UpdateFormatPreviews()
    {
        // Formats the current local time and the fixed sample 1234.56 through the locale service,
        // so the previews follow its current locale and 24-hour flag. It is called after each
        // service update in the locale setters. A formatting failure is only logged, and the
        // previews keep their previous text.
        try
        {
            var now = DateTime.Now;
            var sampleNumber = 1234.56;

            DateFormatPreview = _localeService.FormatDate(now);
            TimeFormatPreview = _localeService.FormatTime(now);
            NumberFormatPreview = _localeService.FormatNumber(sampleNumber);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update format previews");
        }
    }

    /// <summary>
    /// Property changed event
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raise property changed event
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // The null-conditional call makes raising safe when no view is attached. The event is
        // raised on whatever thread calls it, including the setters' background tasks.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Set property value and raise property changed event if value changed
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality. Example: setting AutoDetectLanguage to its current
        // value returns false here, so its setter starts no save task. Callers rely on the return
        // value to run side effects only on a real change.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    
    /// <summary>
    /// Filter languages to only include those with translations available
    /// </summary>
    private async Task<List<CultureInfo>> FilterLanguagesWithTranslationsAsync(IEnumerable<CultureInfo> languages)
    {
        // Keeps a culture when any of three sources reports translations: the import/export
        // service's stored entries, a culture-specific resource set, or a valid JSON file. The
        // checks run one language at a time and preserve the input order. An exception in any
        // check drops that language. The method returns a new list and logs included and excluded
        // counts.
        var languagesWithTranslations = new List<CultureInfo>();
        var excludedLanguages = new List<string>();
        
        foreach (var language in languages)
        {
            try
            {
                // Check if this language has any translations loaded
                var translations = await _translationImportExport.LoadExistingTranslationsAsync(language.Name);
                
                // Also check if RESX translations exist for this culture
                var hasResxTranslations = await HasResxTranslationAsync(language.Name);
                
                // Also check if JSON file exists (even if LoadExistingTranslationsAsync doesn't find it yet)
                var hasJsonTranslation = await HasJsonTranslationAsync(language.Name);
                
                // Check if this language has translations (from any source)
                var hasTranslations = translations.Count > 0 || hasResxTranslations || hasJsonTranslation;
                
                // All three checks run for each language even after one succeeds, so the log line
                // can name every source.
                if (hasTranslations)
                {
                    languagesWithTranslations.Add(language);
                    var sources = new List<string>();
                    // Example: 12 stored entries plus resources give the source text "DB(12),
                    // RESX".
                    if (translations.Count > 0) sources.Add($"DB({translations.Count})");
                    if (hasResxTranslations) sources.Add("RESX");
                    if (hasJsonTranslation) sources.Add("JSON");
                    _logger.LogInformation(
                        "✅ Language {Language} ({DisplayName}) has translations: {Sources}", 
                        language.Name, language.DisplayName, string.Join(", ", sources));
                }
                else
                {
                    excludedLanguages.Add($"{language.Name} ({language.DisplayName})");
                    _logger.LogWarning(
                        "❌ Excluding language {Language} ({DisplayName}) - no translations found in DB, RESX, or JSON", 
                        language.Name, language.DisplayName);
                }
            }
            catch (Exception ex)
            {
                // If we can't check, exclude it to be safe
                excludedLanguages.Add($"{language.Name} ({language.DisplayName})");
                _logger.LogError(ex, 
                    "❌ Failed to check translations for language {Language}, excluding it", language.Name);
            }
        }
        
        // The two counts together equal the number of cultures passed in, because each culture is
        // either added or excluded.
        _logger.LogInformation(
            "Language filtering complete: {Included} languages with translations, {Excluded} excluded", 
            languagesWithTranslations.Count, excludedLanguages.Count);
        
        if (excludedLanguages.Count > 0)
        {
            _logger.LogWarning(
                "Excluded languages (no translations): {Excluded}", 
                string.Join(", ", excludedLanguages));
        }
        
        return languagesWithTranslations;
    }
    
    /// <summary>
    /// Check if a RESX translation file exists for the specified culture
    /// </summary>
    private Task<bool> HasResxTranslationAsync(string cultureCode)
    {
        // The work is synchronous and wrapped in Task.FromResult. For en-GB, GetString may fall
        // back to the neutral resources. For other cultures, GetResourceSet with parent lookup off
        // reads only that culture's own set. Example: fr-CA with only fr resources returns false.
        // An invalid culture name throws in the CultureInfo constructor and yields false.
        try
        {
            var resourceManager = new System.Resources.ResourceManager(
                typeof(PelleZa.Resources.Localization.TranslationResource).FullName ?? 
                "PelleZa.Resources.Localization.TranslationResource",
                typeof(PelleZa.Resources.Localization.TranslationResource).Assembly);
            
            var culture = new System.Globalization.CultureInfo(cultureCode);
            
            // Try a common resource key in the culture's own resources only; the neutral resources
            // are the en-GB source text, so only en-GB may read them.
            var testValue = culture.Name == "en-GB"
                ? resourceManager.GetString("Common_Button_AddServer", culture)
                : resourceManager.GetResourceSet(culture, true, false)?.GetString("Common_Button_AddServer");
            // A resource set that exists but lacks the probe key also counts as no translation.
            var hasResx = testValue != null;
            
            if (hasResx)
            {
                _logger.LogDebug("✅ RESX file found for {Culture}: test key returned '{Value}'", cultureCode, testValue);
            }
            else
            {
                _logger.LogDebug("❌ RESX file NOT found for {Culture}: test key returned null", cultureCode);
            }
            
            return Task.FromResult(hasResx);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "❌ RESX check failed for {Culture}: {Message}", cultureCode, ex.Message);
            // Any exception here yields false, so a failing resource check never removes a
            // language by itself in the filter.
            return Task.FromResult(false);
        }
    }
    
    /// <summary>
    /// Check if a JSON translation file exists for the specified culture (even if empty)
    /// </summary>
    private async Task<bool> HasJsonTranslationAsync(string cultureCode)
    {
        // Returns true only for a per-user file that exists, is not blank, parses as a JSON
        // object, and has a "translations" or "metadata" property. Example: "{}" gives false,
        // {"metadata":{}} gives true, and "[]" gives false. Any I/O error gives false.
        try
        {
            // Check if JSON file exists, even if it has no translations (user might be creating one)
            var localAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            var jsonPath = Path.Combine(localAppDataPath, "MineVo", "PelleZa", "translations", $"{cultureCode}.json");
            
            if (!File.Exists(jsonPath))
            {
                return false;
            }
            
            // File exists, check if it's a valid translation file
            var jsonContent = await File.ReadAllTextAsync(jsonPath);
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                return false;
            }
            
            // Check if JSON has translations section or metadata (indicates it's a valid translation file)
            try
            {
                // The parsed element is inspected only for those two top-level property names.
                // Their contents are not checked.
                var jsonData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonContent);
                
                // If it has a translations section (even if empty), it's a valid translation file
                if (jsonData.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    (jsonData.TryGetProperty("translations", out _) || jsonData.TryGetProperty("metadata", out _)))
                {
                    return true;
                }
            }
            catch
            {
                // Invalid JSON, not a valid translation file
                return false;
            }
            
            return false;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Check if a language has translations available (from any source)
    /// </summary>
    private async Task<bool> HasLanguageTranslationsAsync(string cultureCode)
    {
        // Checks the same three sources as the filter, but returns at the first that succeeds, in
        // the order stored entries, resources, JSON file. Any exception yields false, which makes
        // SelectedLanguage's setter reject the language and revert the selection.
        try
        {
            // Check database translations
            var dbTranslations = await _translationImportExport.LoadExistingTranslationsAsync(cultureCode);
            if (dbTranslations.Count > 0)
            {
                return true;
            }
            
            // Check RESX translations
            if (await HasResxTranslationAsync(cultureCode))
            {
                return true;
            }
            
            // Check JSON file
            if (await HasJsonTranslationAsync(cultureCode))
            {
                return true;
            }
            
            return false;
        }
        catch
        {
            return false;
        }
    }
}
