/*
 * Runs a first-run window where the user picks a UI language and a formatting locale, each as the
 * system setting, British English or a custom choice, and then applies and saves both. The
 * constructor looks up optional services from the app's service provider, wires the radio buttons
 * to show or hide the custom pickers, and starts a background load of the language and locale
 * lists. Those lists are handed to the UI thread through the Dispatcher and reach the bindings
 * through property change notifications. On Continue, the chosen codes are applied to the
 * localization and locale services and stored as settings, with the completion flag written last.
 * Any step whose service is null is skipped.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class FirstTimeSetupDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Each service field stays null if the current application is not an App, has no provider, or
    /// has no matching registration, so every use below checks for null first.
    /// </summary>
    private readonly ILogger<FirstTimeSetupDialog>? _logger;
    private readonly ILocalizationService? _localizationService;
    private readonly ILocaleService? _localeService;
    private readonly ILanguageInfoService? _languageInfoService;
    private readonly SettingsService? _settingsService;
    /// <summary>
    /// Starts as an empty collection so bindings have a list before the background load replaces
    /// it.
    /// </summary>
    private ObservableCollection<LanguageInfo> _availableLanguages = new();
    private ObservableCollection<LocaleInfo> _availableLocales = new();
    private LanguageInfo? _selectedLanguage;
    private LocaleInfo? _selectedLocale;

    public FirstTimeSetupDialog()
    {
        InitializeComponent();
        
        var app = Application.Current as App;
        // GetService returns null for an unregistered type, and the `as` cast turns a null or a
        // mismatched result into null instead of throwing.
        _localizationService = app?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
        _localeService = app?.ServiceProvider?.GetService(typeof(ILocaleService)) as ILocaleService;
        _languageInfoService = app?.ServiceProvider?.GetService(typeof(ILanguageInfoService)) as ILanguageInfoService;
        _settingsService = app?.ServiceProvider?.GetService(typeof(SettingsService)) as SettingsService;
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<FirstTimeSetupDialog>)) as ILogger<FirstTimeSetupDialog>;

        // The window is its own binding source, so the XAML binds directly to AvailableLanguages,
        // SelectedLocale and the other properties below.
        DataContext = this;
        
        // Event handlers for language radio buttons
        LanguageSystem.Checked += (s, e) => UpdateCustomLanguageVisibility();
        // Every handler rereads LanguageCustom.IsChecked rather than its sender, so checking any
        // of the three options sets the custom grid's visibility correctly.
        LanguageUK.Checked += (s, e) => UpdateCustomLanguageVisibility();
        LanguageCustom.Checked += (s, e) => UpdateCustomLanguageVisibility();

        // Event handlers for locale radio buttons
        LocaleSystem.Checked += (s, e) => UpdateCustomLocaleVisibility();
        LocaleUK.Checked += (s, e) => UpdateCustomLocaleVisibility();
        LocaleCustom.Checked += (s, e) => UpdateCustomLocaleVisibility();

        // Load languages and locales
        _ = Task.Run(async () => await LoadLanguagesAndLocalesAsync());
    }

    public ObservableCollection<LanguageInfo> AvailableLanguages
    {
        get => _availableLanguages;
        set
        {
            // This compares references, so only a new collection instance raises PropertyChanged.
            // That is why the loader replaces whole collections instead of adding items.
            if (_availableLanguages != value)
            {
                _availableLanguages = value;
                OnPropertyChanged();
            }
        }
    }

    public ObservableCollection<LocaleInfo> AvailableLocales
    {
        get => _availableLocales;
        set
        {
            if (_availableLocales != value)
            {
                _availableLocales = value;
                OnPropertyChanged();
            }
        }
    }

    public LanguageInfo? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (_selectedLanguage != value)
            {
                _selectedLanguage = value;
                OnPropertyChanged();
            }
        }
    }

    public LocaleInfo? SelectedLocale
    {
        get => _selectedLocale;
        set
        {
            if (_selectedLocale != value)
            {
                _selectedLocale = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Languages load first, then locales. Both lists are built off the UI thread and assigned
    /// through Dispatcher.Invoke, which waits until the UI thread has made the assignment.
    /// </summary>
    private async Task LoadLanguagesAndLocalesAsync()
    {
        try
        {
            // Load languages with translations
            if (_localizationService != null && _languageInfoService != null)
            {
                var cultures = await _localizationService.GetSupportedCulturesAsync();
                // Uses a hash set for lookups. A language is kept only when its Code exactly
                // equals a supported culture Name, so "en-GB" matches "en-GB" but not "en" or
                // "en-gb".
                var cultureNames = cultures.Select(c => c.Name).ToHashSet();

                var allLanguages = await _languageInfoService.GetAllLanguagesAsync();
                var languagesWithTranslations = allLanguages
                    .Where(l => cultureNames.Contains(l.Code))
                    .ToList();

                // The load runs on a pool thread, and the bound properties must be set on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailableLanguages = new ObservableCollection<LanguageInfo>(languagesWithTranslations);
                });
            }
            else if (_languageInfoService != null)
            {
                // Without the localization service, offer only British English
                var allLanguages = await _languageInfoService.GetAllLanguagesAsync();
                // If the language info service is also null, neither branch runs and
                // AvailableLanguages stays empty.
                var enGBOnly = allLanguages.Where(l => l.Code == "en-GB").ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailableLanguages = new ObservableCollection<LanguageInfo>(enGBOnly);
                });
            }

            // Load culture/locale info
            var locales = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .OrderBy(c => c.EnglishName)
                .Select(c => new LocaleInfo(
                    c.Name,
                    c.EnglishName,
                    c.NativeName,
                    c))
                .ToList();

            // The locale list holds every specific culture, meaning those with a region such as
            // "fr-CA", sorted by English name. It is built whether or not any service exists.
            Application.Current.Dispatcher.Invoke(() =>
            {
                AvailableLocales = new ObservableCollection<LocaleInfo>(locales);
            });
        }
        catch (Exception ex)
        {
            // One catch covers both loads, so a failure while loading languages also leaves the
            // locale list empty.
            _logger?.LogError(ex, "Failed to load languages and locales");
        }
    }

    private void UpdateCustomLanguageVisibility()
    {
        // IsChecked is a nullable bool, so both false and null collapse the grid.
        CustomLanguageGrid.Visibility = LanguageCustom.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateCustomLocaleVisibility()
    {
        CustomLocaleGrid.Visibility = LocaleCustom.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// This is an async void event handler, so the whole body is wrapped in try/catch to keep
    /// exceptions from reaching the dispatcher unhandled.
    /// </summary>
    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Determine language code
            bool useSystemLanguage = false;
            string? languageCode = null;

            if (LanguageSystem.IsChecked == true)
            {
                useSystemLanguage = true;
                // The system language comes from CurrentUICulture, while the system locale below
                // comes from CurrentCulture, and the two can differ.
                languageCode = CultureInfo.CurrentUICulture.Name;
            }
            else if (LanguageUK.IsChecked == true)
            {
                languageCode = "en-GB";
            }
            else if (LanguageCustom.IsChecked == true && SelectedLanguage != null)
            {
                languageCode = SelectedLanguage.Code;
            }
            else
            {
                // Fallback
                languageCode = "en-GB";
            }

            // Determine locale code
            bool useSystemLocale = false;
            string? localeCode = null;

            if (LocaleSystem.IsChecked == true)
            {
                useSystemLocale = true;
                localeCode = CultureInfo.CurrentCulture.Name;
            }
            else if (LocaleUK.IsChecked == true)
            {
                localeCode = "en-GB";
            }
            else if (LocaleCustom.IsChecked == true && SelectedLocale != null)
            {
                localeCode = SelectedLocale.Code;
            }
            else
            {
                // Fallback
                localeCode = "en-GB";
            }

            // Apply language settings
            if (_localizationService != null && !string.IsNullOrEmpty(languageCode))
            {
                // Both branches apply the same code. They differ only in what is saved: the system
                // branch stores the flag but no LanguageCode.
                if (useSystemLanguage)
                {
                    await _localizationService.SetCultureAsync(languageCode);
                    // Save preference
                    if (_settingsService != null)
                    {
                        await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "true", "Use system language");
                    }
                }
                else
                {
                    await _localizationService.SetCultureAsync(languageCode);
                    // Save preference
                    if (_settingsService != null)
                    {
                        await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "false", "Use system language");
                        await _settingsService.SetSettingAsync("Localization.LanguageCode", languageCode, "Selected language code");
                    }
                }
            }

            // Apply locale settings
            if (_localeService != null && !string.IsNullOrEmpty(localeCode))
            {
                // The system choice turns on auto-detection and does not pass localeCode. A fixed
                // choice sets the code with auto-detection off and saves it.
                if (useSystemLocale)
                {
                    await _localeService.SetAutoDetectLocaleAsync(true);
                    if (_settingsService != null)
                    {
                        await _settingsService.SetSettingAsync("Locale.UseSystemLocale", "true", "Use system locale");
                    }
                }
                else
                {
                    await _localeService.SetLocaleAsync(localeCode, false);
                    if (_settingsService != null)
                    {
                        await _settingsService.SetSettingAsync("Locale.UseSystemLocale", "false", "Use system locale");
                        await _settingsService.SetSettingAsync("Locale.LocaleCode", localeCode, "Selected locale code");
                    }
                }
            }

            // Save first-time setup completed flag
            if (_settingsService != null)
            {
                // Written only after language and locale succeed. If an earlier await throws, the
                // flag is never set and the dialog stays open showing the error.
                await _settingsService.SetSettingAsync("FirstTimeSetupCompleted", "true", "First-time setup has been completed");
            }

            // Close dialog
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error applying first-time setup settings");
            // The dialog is not closed here, so the user can change the choices and press Continue
            // again.
            Services.DialogHelper.ShowMessage(
                $"An error occurred while applying settings: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters call this with no
    /// arguments.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Helper class for locale display, encapsulating CultureInfo.
/// </summary>
public class LocaleInfo
{
    /// <summary>
    /// Holds a culture alongside its code and names. In this file these come from the same
    /// CultureInfo's Name, EnglishName and NativeName.
    /// </summary>
    public LocaleInfo(string code, string englishName, string nativeName, CultureInfo cultureInfo)
    {
        Code = code;
        EnglishName = englishName;
        NativeName = nativeName;
        CultureInfo = cultureInfo;
    }

    public string Code { get; }
    public string EnglishName { get; }
    public string NativeName { get; }
    public CultureInfo CultureInfo { get; }

    /// <summary>
    /// For the fr-CA culture this reads "français (Canada) - French (Canada)", showing the native
    /// name first and the English name second.
    /// </summary>
    public string DisplayText => $"{NativeName} - {EnglishName}";
}
