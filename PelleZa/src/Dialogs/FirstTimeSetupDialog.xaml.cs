/*
 * Runs a four-page first-run window: language, player name, environment checks and a closing page.
 * The constructor pulls each service from the app's service provider and starts loading the
 * language list on a background thread. That thread hands its result back through the dispatcher
 * into the bound properties. All paging goes through ShowStep, which clamps the index, swaps the
 * visible panel and dots, and starts the Steam, game and workshop checks the first time the check
 * page appears. Skip and Finish both end in ApplyAndCloseAsync, which saves language, locale,
 * player name and a completion flag, then closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Controls;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace PelleZa.Dialogs;

public partial class FirstTimeSetupDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Every use of the logger goes through ?., so the wizard still works when none is registered.
    /// </summary>
    private readonly ILogger<FirstTimeSetupDialog> _logger;
    /// <summary>
    /// GetService returns null when a type isn't registered, and every use of these services checks
    /// for null first, so each one is optional.
    /// </summary>
    private readonly ILocalizationService? _localizationService;
    private readonly ILocaleService? _localeService;
    private readonly ILanguageInfoService? _languageInfoService;
    private readonly SettingsService? _settingsService;
    private readonly ITranslationAvailabilityService? _translationAvailabilityService;
    private readonly ServerProfileOverrideService? _serverProfileOverrideService;
    private readonly SteamDetectionService? _steamDetectionService;
    private readonly SteamStatusService? _steamStatusService;

    /// <summary>
    /// Backing list for the language picker; it is replaced as a whole rather than edited, so the
    /// setter's change notification rebinds the ComboBox.
    /// </summary>
    private ObservableCollection<LanguageInfo> _availableLanguages = new();
    private LanguageInfo? _selectedLanguage;
    /// <summary>
    /// Code of the language chosen from the system culture; ApplyLanguageAndLocaleAsync compares
    /// the final selection with it to tell whether the user made an explicit choice.
    /// </summary>
    private string? _autoDetectedLanguageCode;

    /// <summary>
    /// Must match the four Step panels and four dots, which ShowStep and UpdateStepChrome address
    /// by name.
    /// </summary>
    private const int StepCount = 4;
    private int _step;
    /// <summary>
    /// Makes the environment checks start only on the first visit to page 2; going Back and Next
    /// again keeps the earlier results.
    /// </summary>
    private bool _detectionRun;

    public FirstTimeSetupDialog()
    {
        InitializeComponent();

        // When the application object isn't App or has no provider, every service stays null and
        // the wizard falls back to defaults.
        var app = Application.Current as App;
        _localizationService = app?.ServiceProvider?.GetService<ILocalizationService>();
        _localeService = app?.ServiceProvider?.GetService<ILocaleService>();
        _languageInfoService = app?.ServiceProvider?.GetService<ILanguageInfoService>();
        _settingsService = app?.ServiceProvider?.GetService<SettingsService>();
        _translationAvailabilityService = app?.ServiceProvider?.GetService<ITranslationAvailabilityService>();
        _serverProfileOverrideService = app?.ServiceProvider?.GetService<ServerProfileOverrideService>();
        _steamDetectionService = app?.ServiceProvider?.GetService<SteamDetectionService>();
        _steamStatusService = app?.ServiceProvider?.GetService<SteamStatusService>();
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<FirstTimeSetupDialog>)) as ILogger<FirstTimeSetupDialog>;

        // Binding to itself lets the XAML bind AvailableLanguages and SelectedLanguage directly.
        DataContext = this;
        // The XAML gives the dots no width or brush, so they must be painted for page 0 before the
        // window shows.
        UpdateStepChrome();

        // Preload the language list in the background so the picker is populated
        // the moment the user reaches it.
        _ = Task.Run(async () => await LoadLanguagesAsync());
    }

    public ObservableCollection<LanguageInfo> AvailableLanguages
    {
        get => _availableLanguages;
        set
        {
            if (_availableLanguages != value)
            {
                _availableLanguages = value;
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

    /// <summary>
    /// Runs on a thread pool thread, so all UI assignments are gathered into one Dispatcher.Invoke
    /// at the end. Any exception is logged and leaves the picker empty.
    /// </summary>
    private async Task LoadLanguagesAsync()
    {
        try
        {
            List<LanguageInfo> languages = new();

            // With both services, the list keeps only language records whose code is a supported
            // culture, matched case-insensitively, optionally narrowed to cultures with
            // translations. For example, de-DE and fr-FR supported with translations only for
            // de-DE leaves just the de-DE record.
            if (_localizationService != null && _languageInfoService != null)
            {
                var supportedCultures = await _localizationService.GetSupportedCulturesAsync();
                var cultures = supportedCultures;
                if (_translationAvailabilityService != null)
                {
                    cultures = await _translationAvailabilityService.FilterCulturesWithTranslationsAsync(supportedCultures);
                }
                var cultureNames = cultures.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var allLanguages = await _languageInfoService.GetAllLanguagesAsync();
                languages = allLanguages.Where(l => cultureNames.Contains(l.Code)).ToList();
            }
            else if (_languageInfoService != null)
            {
                // Fall back to English if services are unavailable
                var allLanguages = await _languageInfoService.GetAllLanguagesAsync();
                // Without the localization service only the en-GB record survives; without either
                // service the list stays empty and detected ends up null.
                languages = allLanguages.Where(l => l.Code == "en-GB").ToList();
            }

            // InstalledUICulture is the OS install language, not the current UI culture that
            // ApplyLanguageAndLocaleAsync reads later.
            var systemName = System.Globalization.CultureInfo.InstalledUICulture.Name;
            if (string.IsNullOrWhiteSpace(systemName))
            {
                systemName = "en-GB";
            }

            // Exact match first, then a regional variant of the system language,
            // then English, then whatever is left.
            var detected = languages.FirstOrDefault(l => string.Equals(l.Code, systemName, StringComparison.OrdinalIgnoreCase));
            if (detected == null)
            {
                // For example, a system culture of pt-BR missing from the list gives "pt", which
                // matches a "pt-PT" or bare "pt" entry; the first match in list order wins.
                var twoLetter = systemName.Split('-')[0];
                detected = languages.FirstOrDefault(l =>
                    l.Code.StartsWith(twoLetter + "-", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(l.Code, twoLetter, StringComparison.OrdinalIgnoreCase));
            }
            if (detected == null)
            {
                // Falls back to the first listed language, so detected is null only when the list
                // is empty.
                detected = languages.FirstOrDefault(l => string.Equals(l.Code, "en-GB", StringComparison.OrdinalIgnoreCase))
                          ?? languages.FirstOrDefault();
            }
            // Stored before the hand-off so the final selection can later be compared with it.
            _autoDetectedLanguageCode = detected?.Code;

            // Invoke blocks this background task until the UI thread has swapped the collection
            // and set the default.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The collection is replaced before SelectedLanguage so the ComboBox already holds
                // the item it must select.
                AvailableLanguages = new ObservableCollection<LanguageInfo>(languages);
                SelectedLanguage = detected;
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load languages for first-run wizard");
        }
    }

    private void ShowStep(int index)
    {
        // Clamping turns out-of-range requests into the nearest page, e.g. -1 becomes 0 and 4
        // becomes 3.
        _step = Math.Max(0, Math.Min(StepCount - 1, index));

        Step0.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        Step1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        UpdateStepChrome();

        if (_step == 1)
        {
            PlayerNameBox.Focus();
        }
        else if (_step == 2 && !_detectionRun)
        {
            // The flag is set before the task starts, so leaving and re-entering the page quickly
            // cannot start a second run.
            _detectionRun = true;
            // Task.Run keeps the process and file-system checks off the UI thread.
            _ = Task.Run(RunDetectionAsync);
        }
        else if (_step == 3)
        {
            // The name is read again on every visit, so editing it and returning updates the
            // header.
            var name = PlayerNameBox.Text?.Trim();
            AllSetHeader.Text = string.IsNullOrEmpty(name) ? "You're all set" : $"You're all set, {name}";
        }
    }

    private void UpdateStepChrome()
    {
        // The active dot becomes a 20-wide pill in the accent brush and the others 7-wide dots in
        // the border brush; FindResource throws if a key is missing from the resource tree.
        var dots = new[] { Dot0, Dot1, Dot2, Dot3 };
        for (var i = 0; i < dots.Length; i++)
        {
            var active = i == _step;
            dots[i].Width = active ? 20 : 7;
            dots[i].Background = active
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("BorderBrush");
        }

        // Hidden rather than Collapsed keeps Back's column width, so the dots don't shift on page
        // 0. Next collapses on the last page, where Finish takes over.
        BackButton.Visibility = _step > 0 ? Visibility.Visible : Visibility.Hidden;
        NextButton.Visibility = _step == StepCount - 1 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStep(_step + 1);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStep(_step - 1);
    }

    /// <summary>
    /// Skip takes the same path as Finish, so it still saves the preselected language, any typed
    /// name and the completion flag. ApplyAndCloseAsync catches its own exceptions, so this async
    /// void handler doesn't surface them.
    /// </summary>
    private async void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyAndCloseAsync();
    }

    private async void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyAndCloseAsync();
    }

    private async Task RunDetectionAsync()
    {
        // Every check stays quiet: a failure reads as "not set up yet", never an error.
        var (steamOk, steamDesc) = DetectSteam();
        // The three checks run one after another on the calling background thread; only their
        // results are passed to the UI.
        var (dayzOk, dayzDesc) = DetectDayZ();
        var (modsOk, modsDesc) = DetectMods();

        // InvokeAsync queues the UI update without blocking this thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            SetCheck(SteamCheckCircle, SteamCheckIcon, SteamCheckDesc, steamOk, steamDesc);
            SetCheck(DayZCheckCircle, DayZCheckIcon, DayZCheckDesc, dayzOk, dayzDesc);
            SetCheck(ModsCheckCircle, ModsCheckIcon, ModsCheckDesc, modsOk, modsDesc);
        });
    }

    private (bool Ok, string Description) DetectSteam()
    {
        try
        {
            // Comparing with true turns a missing service, which yields null, into "not running".
            var steamRunning = _steamDetectionService?.IsSteamRunning() == true;
            var username = _steamStatusService?.CurrentSteamUsername;

            if (steamRunning)
            {
                // The username is shown only when Steam is running; a name alone counts as not
                // running.
                return string.IsNullOrWhiteSpace(username)
                    ? (true, "Steam is running")
                    : (true, $"Signed in as {username}");
            }

            return (false, "Steam isn't running yet. You can sign in later.");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Steam detection failed in first-run wizard");
            return (false, "Couldn't check Steam. You can set this up later.");
        }
    }

    private (bool Ok, string Description) DetectDayZ()
    {
        try
        {
            var exePath = _steamDetectionService?.DetectDayZPath();
            if (!string.IsNullOrEmpty(exePath))
            {
                // Shows the folder holding the executable, or the full path when GetDirectoryName
                // returns null, as for a root path.
                var folder = Path.GetDirectoryName(exePath) ?? exePath;
                return (true, folder);
            }

            return (false, "DayZ wasn't found. Install it, then we'll pick it up automatically.");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "DayZ detection failed in first-run wizard");
            return (false, "Couldn't check for DayZ. You can set this up later.");
        }
    }

    private (bool Ok, string Description) DetectMods()
    {
        try
        {
            var modCount = CountWorkshopMods();
            if (modCount > 0)
            {
                // For example, 1 gives "1 mod found" and 3 gives "3 mods found".
                var noun = modCount == 1 ? "mod" : "mods";
                return (true, $"{modCount} {noun} found, kept in sync automatically");
            }

            return (false, "No workshop mods yet. We'll sync them when a server needs them.");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Mods detection failed in first-run wizard");
            return (false, "Couldn't check your mods folder. You can set this up later.");
        }
    }

    /// <summary>
    /// Counts the DayZ workshop content folders across every Steam library on the machine.
    /// </summary>
    private int CountWorkshopMods()
    {
        // Without a Steam path the count is 0, so DetectMods reports no mods rather than a
        // failure.
        var steamPath = _steamDetectionService?.DetectSteamPath();
        if (string.IsNullOrEmpty(steamPath))
        {
            return 0;
        }

        var count = 0;
        // The install folder is yielded first and may also appear in the library file, so the set
        // stops one folder from being counted twice, even when its case differs.
        var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var libraryRoot in EnumerateSteamLibraryRoots(steamPath))
        {
            var workshopPath = Path.Combine(libraryRoot, "steamapps", "workshop", "content", "221100");
            // Add runs only when the folder exists, so missing folders are never recorded.
            if (!Directory.Exists(workshopPath) || !checkedPaths.Add(workshopPath))
            {
                continue;
            }

            try
            {
                // Each top-level subfolder counts as one mod and plain files are ignored. A
                // failure in one library is logged, and the other libraries are still counted.
                count += Directory.GetDirectories(workshopPath).Length;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to enumerate workshop content at {Path}", workshopPath);
            }
        }

        return count;
    }

    /// <summary>
    /// Lazy iterator: it yields the Steam folder, then each path listed in libraryfolders.vdf. The
    /// file is read inside try/catch and yielded afterwards because C# forbids yield return in a
    /// try block that has a catch clause. A read failure yields only the Steam folder.
    /// </summary>
    private IEnumerable<string> EnumerateSteamLibraryRoots(string steamPath)
    {
        yield return steamPath;

        string? content = null;
        try
        {
            var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFile))
            {
                content = File.ReadAllText(libraryFile);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to read libraryfolders.vdf");
        }

        if (string.IsNullOrEmpty(content))
        {
            yield break;
        }

        // Captures the quoted value after each "path" key. A file value written D:\\Games becomes
        // D:\Games after the backslash replace.
        foreach (Match match in Regex.Matches(content, "\"path\"\\s*\"([^\"]+)\""))
        {
            // VDF escapes backslashes as doubled backslashes.
            var path = match.Groups[1].Value.Replace("\\\\", "\\");
            if (!string.IsNullOrWhiteSpace(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// A passing check gets a filled circle with no border and a check icon in the success brush;
    /// otherwise the outlined empty circle the XAML starts with is restored and the icon hidden.
    /// </summary>
    private void SetCheck(System.Windows.Controls.Border circle, Icon icon, System.Windows.Controls.TextBlock desc, bool ok, string text)
    {
        desc.Text = text;

        if (ok)
        {
            circle.Background = (Brush)FindResource("SurfaceSelectedBrush");
            circle.BorderThickness = new Thickness(0);
            icon.Data = (Geometry)FindResource("Icon.Check");
            icon.Foreground = (Brush)FindResource("SuccessBrush");
            icon.Visibility = Visibility.Visible;
        }
        else
        {
            circle.Background = (Brush)FindResource("SurfaceElevatedBrush");
            circle.BorderBrush = (Brush)FindResource("BorderBrush");
            circle.BorderThickness = new Thickness(1);
            icon.Visibility = Visibility.Collapsed;
        }
    }

    private async Task ApplyAndCloseAsync()
    {
        try
        {
            // Language errors propagate to the catch below, which keeps the dialog open and skips
            // the completion flag, so the user can try again. SavePlayerNameAsync logs its own
            // failures instead.
            await ApplyLanguageAndLocaleAsync();
            await SavePlayerNameAsync();

            if (_settingsService != null)
            {
                await _settingsService.SetSettingAsync("FirstTimeSetupCompleted", "true", "First-time setup has been completed");
            }

            // The caller of ShowDialog gets true whether the user skipped or finished.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error applying first-run wizard settings");
            // The format string falls back to English when no translation exists, and the message
            // includes the exception text.
            DialogHelper.ShowMessage(string.Format(Localize("Message_FirstTimeSetup_ApplyFailed_Format", "An error occurred while applying settings: {0}"), ex.Message), "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ApplyLanguageAndLocaleAsync()
    {
        // Keep picking up new languages after app updates when the choice was never explicit.
        var languageCode = SelectedLanguage?.Code;
        // The choice counts as "system" when nothing is selected or the selection equals the
        // detected code. For example, leaving en-GB as detected stores UseSystemLanguage true and
        // no code; picking de-DE stores false plus de-DE.
        var useSystemLanguage = string.IsNullOrEmpty(languageCode) ||
                                string.Equals(languageCode, _autoDetectedLanguageCode, StringComparison.OrdinalIgnoreCase);

        if (useSystemLanguage)
        {
            // CurrentUICulture is read here while detection used InstalledUICulture, so the
            // applied culture can differ from the one preselected.
            languageCode = System.Globalization.CultureInfo.CurrentUICulture.Name;
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                languageCode = "en-GB";
            }
        }

        // Without the localization service no language setting is applied or saved.
        if (_localizationService != null && !string.IsNullOrEmpty(languageCode))
        {
            await _localizationService.SetCultureAsync(languageCode);

            if (_settingsService != null)
            {
                if (useSystemLanguage)
                {
                    await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "true", "Use system language");
                }
                else
                {
                    await _settingsService.SetSettingAsync("Localization.UseSystemLanguage", "false", "Use system language");
                    await _settingsService.SetSettingAsync("Localization.LanguageCode", languageCode, "Selected language code");
                }
            }
        }

        if (_localeService != null)
        {
            // The locale is always set to follow the system, whatever language was chosen.
            await _localeService.SetAutoDetectLocaleAsync(true);

            if (_settingsService != null)
            {
                await _settingsService.SetSettingAsync("Locale.UseSystemLocale", "true", "Use system locale");
            }
        }
    }

    private async Task SavePlayerNameAsync()
    {
        // Trimming happens before the cap, so surrounding spaces don't use up the limit; a
        // 30-character name keeps its first 24.
        var text = PlayerNameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            // A blank name leaves any stored PlayerName untouched.
            return;
        }

        // Player names cap at 24 characters.
        if (text.Length > 24)
        {
            text = text[..24];
        }

        // Failures are only logged, so a name problem never stops the wizard from closing.
        try
        {
            if (_settingsService != null)
            {
                await _settingsService.SetSettingAsync("PlayerName", text, "Default player name for DayZ");
            }

            if (_serverProfileOverrideService != null)
            {
                // If the setting write above throws, this call is skipped.
                await _serverProfileOverrideService.CreatePlayerNameAsync(text);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to persist player name '{Name}' from first-run wizard", text);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the property name, so the setters call this without arguments.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns the translation only when it is non-blank and differs from the key; a lookup that
    /// echoes the key back counts as missing and gives the fallback.
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null)
        {
            return fallback;
        }

        var localized = _localizationService.GetString(key);
        if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, key, StringComparison.Ordinal))
        {
            return localized;
        }

        return fallback;
    }
}
