/*
 * Drives the translation editor dialog: it loads the British English resource strings as the
 * source text, builds a language picker with per-language progress, and shows one editable row per
 * source key for the chosen language. Start-up runs in order on the window's Loaded event: the
 * source strings are read first, then the picker is built, then an initial language is selected.
 * Selecting a language rebuilds every row from the source strings and that language's saved
 * translations. Typed edits update the progress figures. Save, Export, Share and Import all go
 * through the optional import/export service, and the contributor name is asked for only once per
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelleZa.Resources.Localization;
using PelleZa.Services;
using PelleZa.Services.Localization;
using Microsoft.Extensions.Logging;

namespace PelleZa.Dialogs;

public partial class TranslationEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Any of these three services can be null, because they are resolved optionally in the
    /// constructor. Every use checks for null first: the logger through ?., and the two services
    /// with explicit guards.
    /// </summary>
    private readonly ILocalizationService? _localizationService;
    private readonly ITranslationImportExportService? _translationImportExport;
    private readonly ILogger<TranslationEditorWindow>? _logger;

    /// <summary>Source-of-truth culture shipped by the resources.</summary>
    private const string SourceCode = "en-GB";
    /// <summary>Special "English (US) — 100% by definition" row.</summary>
    private const string AutoCode = "en-US";

    /// <summary>
    /// Key segments stripped before humanising.
    /// </summary>
    private static readonly HashSet<string> NoiseSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "Common", "Dialog", "Button", "Label", "Message", "Title", "Header", "Text",
        "Column", "Action", "Tab", "Menu", "Item", "Tooltip", "Placeholder", "Hint",
        "Status", "Field", "Option", "Prompt"
    };

    /// <summary>
    /// Maps each resource key to its non-empty source text, compared ordinally. It decides which
    /// rows exist and is the denominator for every percentage.
    /// </summary>
    private readonly Dictionary<string, string> _sourceStrings = new(StringComparer.Ordinal);
    private readonly ObservableCollection<TransRow> _rows = [];
    private readonly ObservableCollection<LanguagePickItem> _allLanguages = [];
    private readonly ObservableCollection<LanguagePickItem> _filteredLanguages = [];
    /// <summary>
    /// Holds only languages with at least one saved translation whose key is also a source key. A
    /// missing entry means 0% and an inactive picker item.
    /// </summary>
    private readonly Dictionary<string, int> _translatedCounts = new(StringComparer.OrdinalIgnoreCase);

    private ICollectionView? _rowsView;

    /// <summary>
    /// Stays empty until the first SelectLanguageAsync call. IsSourceOrAutoSelected and the save
    /// and export paths read it.
    /// </summary>
    private string _currentLanguageCode = string.Empty;
    private int _selectRequest;
    private string _currentLanguageName = "—";
    private string _currentLanguagePercent = "—";
    private string _progressText = "—";
    private double _progressBarWidth;
    private string _searchText = string.Empty;
    private string _languageSearchText = string.Empty;
    private bool _onlyMissing;
    /// <summary>
    /// Starts true so the loading text shows until InitializeAsync finishes, whether it succeeds or
    /// fails.
    /// </summary>
    private bool _isLoading = true;
    private string _contributorName = string.Empty;

    /// <summary>
    /// Matches the 220-pixel track that the fill border sits in, so a 100% fill exactly covers the
    /// track.
    /// </summary>
    private const double ProgressBarMax = 220.0;

    /// <summary>Culture to open on (the language picked in Preferences); null opens the app's current one.</summary>
    private readonly string? _requestedCode;

    public TranslationEditorWindow(string? culture = null)
    {
        InitializeComponent();
        _requestedCode = culture;

        // Services come from the app's provider only when the current application is App.
        // Otherwise they stay null and the dependent actions show "Translation service is
        // unavailable."
        if (Application.Current is App app)
        {
            _localizationService = app.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            _translationImportExport = app.ServiceProvider?.GetService(typeof(ITranslationImportExportService)) as ITranslationImportExportService;
            _logger = app.ServiceProvider?.GetService(typeof(ILogger<TranslationEditorWindow>)) as ILogger<TranslationEditorWindow>;
        }

        _rowsView = CollectionViewSource.GetDefaultView(_rows);
        // The filter is attached once. Later changes to SearchText or OnlyMissing only call
        // Refresh on this view.
        _rowsView.Filter = FilterRow;

        DataContext = this;

        // The lambda is async void, so an exception escaping it could not be awaited.
        // InitializeAsync catches everything itself for that reason.
        Loaded += async (_, _) => await InitializeAsync();
    }

    public ICollectionView? RowsView => _rowsView;
    public ObservableCollection<LanguagePickItem> FilteredLanguages => _filteredLanguages;

    public string CurrentLanguageName
    {
        get => _currentLanguageName;
        set => SetProperty(ref _currentLanguageName, value);
    }

    public string CurrentLanguagePercent
    {
        get => _currentLanguagePercent;
        set => SetProperty(ref _currentLanguagePercent, value);
    }

    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public double ProgressBarWidth
    {
        get => _progressBarWidth;
        set => SetProperty(ref _progressBarWidth, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns false for an unchanged value, so the filter only reruns on a
            // real change.
            if (SetProperty(ref _searchText, value))
            {
                _rowsView?.Refresh();
            }
        }
    }

    public string LanguageSearchText
    {
        get => _languageSearchText;
        set
        {
            if (SetProperty(ref _languageSearchText, value))
            {
                // Rebuilds the filtered picker list on every keystroke, because the search box
                // binds with UpdateSourceTrigger=PropertyChanged.
                FilterLanguages();
            }
        }
    }

    public bool OnlyMissing
    {
        get => _onlyMissing;
        set
        {
            if (SetProperty(ref _onlyMissing, value))
            {
                _rowsView?.Refresh();
            }
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Resource enumeration runs on the thread pool. The results are copied into
            // _sourceStrings after the await rather than inside the background method, so the
            // shared dictionary is not written from the background thread.
            var keys = await Task.Run(LoadSourceStrings);
            _sourceStrings.Clear();
            foreach (var kvp in keys)
            {
                _sourceStrings[kvp.Key] = kvp.Value;
            }

            // This must run after _sourceStrings is filled, because the counts keep only keys
            // present there and the percentages divide by its size.
            await BuildLanguageListAsync();

            // This needs _allLanguages to be populated already, because the choice is validated
            // against the picker list.
            var firstCode = ChooseInitialLanguage();
            await SelectLanguageAsync(firstCode);

            IsLoading = false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialise translation editor");
            // The loading overlay is cleared even on failure, so the window never stays stuck on
            // "Loading…".
            IsLoading = false;
        }
    }

    private Dictionary<string, string> LoadSourceStrings()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var resourceManager = new System.Resources.ResourceManager(typeof(TranslationResource));
            var culture = new CultureInfo(SourceCode);
            // Calling GetResourceSet with createIfNotExists and tryParents both true lets it load
            // the set and fall back to parent cultures if no en-GB set exists. A null result
            // leaves the map empty.
            using (var set = resourceManager.GetResourceSet(culture, true, true))
            {
                if (set != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in set)
                    {
                        var key = entry.Key?.ToString();
                        var value = entry.Value?.ToString();
                        // Keys with empty values are skipped, so they neither get a row nor count
                        // toward any total.
                        if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                        {
                            map[key] = value;
                        }
                    }
                }

                _logger?.LogInformation("Translation editor loaded {Count} real string keys from .resx", map.Count);
            }
        }
        catch (Exception ex)
        {
            // Any failure returns whatever was collected so far, possibly an empty map. An empty
            // map means no rows and every language shows 0%.
            _logger?.LogError(ex, "Failed to enumerate resource keys for translation editor");
        }

        return map;
    }

    /// <summary>Builds the language picker list with percentages and matching flags.</summary>
    private async Task BuildLanguageListAsync()
    {
        // Starts from the core language list, then adds the service's cultures. The comparison
        // ignores case, so "fr-fr" and "fr-FR" do not become two entries.
        var codes = new List<string>(LanguageSupport.CoreLanguageCodes);
        if (_localizationService != null)
        {
            try
            {
                var cultures = await _localizationService.GetSupportedCulturesAsync();
                foreach (var culture in cultures)
                {
                    if (!string.IsNullOrWhiteSpace(culture?.Name) &&
                        !codes.Contains(culture.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        codes.Add(culture.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not enumerate supported cultures for the language picker");
            }
        }

        var total = _sourceStrings.Count;
        _translatedCounts.Clear();

        // Pre-compute translated counts so percents/badges show before a user opens a particular file.
        if (_translationImportExport != null)
        {
            foreach (var code in codes)
            {
                // The source and en-US languages are skipped: their percentages are fixed labels,
                // so their saved files are never read.
                if (code.Equals(SourceCode, StringComparison.OrdinalIgnoreCase) ||
                    code.Equals(AutoCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var saved = await _translationImportExport.LoadExistingTranslationsAsync(code);
                    // Only non-blank values whose key still exists in the source count. For
                    // example, 40 saved entries with 3 obsolete keys and 2 blanks give 35.
                    var translated = saved.Count(kvp => _sourceStrings.ContainsKey(kvp.Key) &&
                                                        !string.IsNullOrWhiteSpace(kvp.Value));
                    if (translated > 0)
                    {
                        _translatedCounts[code] = translated;
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one language is logged and skipped. That language then shows
                    // 0% and is inactive, and the loop goes on with the others.
                    _logger?.LogWarning(ex, "Could not load saved translations for {Code}", code);
                }
            }
        }

        var items = new List<LanguagePickItem>();

        foreach (var code in codes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var (englishName, nativeName) = DescribeCulture(code);
            var isSource = code.Equals(SourceCode, StringComparison.OrdinalIgnoreCase);
            var isAuto = code.Equals(AutoCode, StringComparison.OrdinalIgnoreCase);
            var shipsPrebuilt = _translatedCounts.TryGetValue(code, out var count);

            // English GB shows "Source" and English US always shows 100%; other languages show their share
            // of saved translations. Anything with > 0 saved translations is active.
            string percent;
            // Math.Round uses round-half-to-even by default. So 37 of 120 is 30.83 and shows 31%,
            // while 1 of 8 is exactly 12.5 and shows 12%.
            if (isSource) percent = "Source";
            else if (isAuto) percent = "100%";
            else percent = total > 0
                ? $"{(int)Math.Round(count * 100.0 / total)}%"
                : "0%";

            items.Add(new LanguagePickItem
            {
                Code = code,
                EnglishName = englishName,
                NativeName = nativeName,
                IsActive = isSource || isAuto || shipsPrebuilt,
                IsSource = isSource,
                IsAuto = isAuto,
                PercentText = percent
            });
        }

        // Active languages come first, then all languages are ordered by English name.
        // ChooseInitialLanguage depends on this order when it takes the first active entry.
        items = items
            .OrderByDescending(i => i.IsActive)
            .ThenBy(i => i.EnglishName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The bound collections are replaced on the dispatcher thread that owns the window.
        // Clearing and refilling means a rebuild after an import fully replaces the old picker
        // items.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _allLanguages.Clear();
            foreach (var item in items)
            {
                _allLanguages.Add(item);
            }

            FilterLanguages();
        });
    }

    private static (string EnglishName, string NativeName) DescribeCulture(string code)
    {
        try
        {
            // GetCultureInfo throws for an unknown culture name. The catch then shows the raw code
            // as both the English and the native name.
            var culture = CultureInfo.GetCultureInfo(code);
            return (culture.EnglishName, culture.NativeName);
        }
        catch
        {
            return (code, code);
        }
    }

    private string ChooseInitialLanguage()
    {
        var current = _requestedCode ?? _localizationService?.CurrentCulture?.Name;
        // The app's current culture wins unless it is the source language or is not in the picker.
        // Editing the source would leave nothing to translate.
        if (!string.IsNullOrWhiteSpace(current) &&
            !current.Equals(SourceCode, StringComparison.OrdinalIgnoreCase) &&
            _allLanguages.Any(l => l.Code.Equals(current, StringComparison.OrdinalIgnoreCase)))
        {
            return current;
        }

        // Because of the sort, this is the alphabetically first active non-source language. en-US
        // is always active, so it qualifies here.
        var firstReal = _allLanguages.FirstOrDefault(l => l.IsActive && !l.IsSource);
        if (firstReal != null) return firstReal.Code;

        // This falls back to any non-source entry, and to en-US if the picker is empty.
        return _allLanguages.FirstOrDefault(l => !l.IsSource)?.Code ?? AutoCode;
    }

    /// <summary>
    /// Loads source strings plus any saved translations for the chosen culture, then rebuilds rows.
    /// </summary>
    private async Task SelectLanguageAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;

        // The code is recorded only once the rows are rebuilt, so save and export keep the
        // language whose rows are shown while the new saved file is still loading.
        var request = ++_selectRequest;
        var isAuto = code.Equals(AutoCode, StringComparison.OrdinalIgnoreCase);
        var isSource = code.Equals(SourceCode, StringComparison.OrdinalIgnoreCase);

        var (englishName, nativeName) = DescribeCulture(code);
        CurrentLanguageName = string.IsNullOrWhiteSpace(nativeName) ? englishName : nativeName;

        // Saved translations are read only for real target languages. The source and en-US rows
        // are filled from the source text instead.
        Dictionary<string, string> existing = new(StringComparer.Ordinal);
        if (!isAuto && !isSource && _translationImportExport != null)
        {
            try
            {
                var saved = await _translationImportExport.LoadExistingTranslationsAsync(code);
                foreach (var kvp in saved)
                {
                    existing[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                // If loading fails, the rows are still built with empty translations, so every row
                // then counts as missing.
                _logger?.LogWarning(ex, "Failed to load existing translations for {Code}", code);
            }
        }

        // A newer selection made while this one was loading takes precedence.
        if (request != _selectRequest) return;
        _currentLanguageCode = code;

        // Detach old listeners before clearing the rows.
        foreach (var row in _rows)
        {
            // Handlers are detached so discarded rows cannot raise progress updates or keep a
            // reference to this window. Any unsaved edits in those rows are lost here.
            row.PropertyChanged -= Row_PropertyChanged;
        }
        _rows.Clear();

        // Rows follow the source keys in case-insensitive key order. Saved entries for keys
        // missing from the source get no row.
        foreach (var kvp in _sourceStrings.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            string translation;
            if (isSource || isAuto)
            {
                // English UK source-of-truth: Translation column locked to English text.
                // English US (en-US): same text but flagged IsAuto so the cell renders read-only.
                translation = kvp.Value;
            }
            else
            {
                // When the key has no saved value, TryGetValue leaves translation null, and the
                // row initializer below turns that into an empty string.
                existing.TryGetValue(kvp.Key, out translation!);
            }

            // Translation is set in the initializer, before the handler is attached. This avoids
            // one progress recalculation per row; a single UpdateProgress call runs after the loop
            // instead.
            var row = new TransRow(kvp.Key, HumanizeKey(kvp.Key), kvp.Value)
            {
                IsAuto = isAuto || isSource,
                IsReadOnly = isAuto || isSource,
                Translation = translation ?? string.Empty
            };
            row.PropertyChanged += Row_PropertyChanged;
            _rows.Add(row);
        }

        _rowsView?.Refresh();
        UpdateProgress();
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to Translation and to StatusKey both matter, because progress counts rows by
        // their StatusKey.
        if (e.PropertyName == nameof(TransRow.Translation) ||
            e.PropertyName == nameof(TransRow.StatusKey))
        {
            UpdateProgress();
        }
    }

    /// <summary>
    /// Recomputes the percentage shown next to the current language.
    /// </summary>
    private void UpdateProgress()
    {
        var total = _rows.Count;
        // Every row whose StatusKey is anything other than "Missing" counts as done. The count
        // runs over all rows, not just the filtered view, so search never changes the figures.
        var translated = _rows.Count(r => r.StatusKey != "Missing");
        var missing = total - translated;

        ProgressText = $"{translated}/{total} · {missing} missing";

        var pct = total > 0 ? (double)translated / total : 0;
        // For example, 37 of 120 done gives a ratio of 0.3083, a width of 220 × 0.3083 = 67.8,
        // rounded to 68 pixels, and the label "37/120 · 83 missing".
        ProgressBarWidth = Math.Round(ProgressBarMax * pct);

        CurrentLanguagePercent = total > 0
            ? $"{(int)Math.Round(pct * 100)}%"
            : "—";
    }

    private void FilterLanguages()
    {
        // The query is trimmed and lowercased with invariant rules. The names and codes are
        // lowercased the same way, so the matching below ignores case.
        var query = (_languageSearchText ?? string.Empty).Trim().ToLowerInvariant();

        _filteredLanguages.Clear();

        IEnumerable<LanguagePickItem> source = _allLanguages;
        if (!string.IsNullOrEmpty(query))
        {
            source = _allLanguages.Where(l =>
                l.Code.ToLowerInvariant().Contains(query) ||
                l.EnglishName.ToLowerInvariant().Contains(query) ||
                l.NativeName.ToLowerInvariant().Contains(query));
        }

        foreach (var item in source)
        {
            _filteredLanguages.Add(item);
        }
    }

    private bool FilterRow(object obj)
    {
        if (obj is not TransRow row) return false;

        // The missing-only check runs first, so a search can only narrow the missing rows further,
        // never add rows back.
        if (OnlyMissing && row.StatusKey != "Missing")
        {
            return false;
        }

        var query = (_searchText ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(query)) return true;

        // The search matches the readable label, the raw key, the source text and the current
        // translation, all ignoring case.
        return row.Label.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               row.Key.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               (row.Source?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (row.Translation?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static string HumanizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return key;
        // Example: "Settings_Button_SaveAll" splits into Settings, Button and SaveAll. Button is
        // dropped as a noise segment, SaveAll becomes "Save All", and the result is "Settings save
        // all".
        var parts = key.Split(['_'], StringSplitOptions.RemoveEmptyEntries);
        var distinctive = parts.Where(s => !NoiseSegments.Contains(s)).ToList();
        // If every segment is noise, as in "Common_Button", all segments are kept, which gives
        // "Common button" rather than an empty label.
        if (distinctive.Count == 0) distinctive = parts.ToList();

        var expanded = new List<string>();
        foreach (var p in distinctive)
        {
            var spaced = System.Text.RegularExpressions.Regex.Replace(p, "([a-z0-9])([A-Z])", "$1 $2");
            expanded.AddRange(spaced.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        }
        if (expanded.Count == 0) return key;

        var result = new List<string>(expanded.Count) { expanded[0] };
        for (int i = 1; i < expanded.Count; i++)
        {
            // Only the first word keeps its capital. Single-character words are left unchanged.
            result.Add(expanded[i].Length > 1 ? char.ToLowerInvariant(expanded[i][0]) + expanded[i][1..] : expanded[i]);
        }
        return string.Join(" ", result);
    }

    private void LangButton_Click(object sender, RoutedEventArgs e)
    {
        LangPopup.IsOpen = !LangPopup.IsOpen;
        if (LangPopup.IsOpen)
        {
            // Clearing the search refills the picker with every language each time the popup
            // opens.
            LanguageSearchText = string.Empty;
            LangSearchBox.Focus();
        }
    }

    private async void LanguageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && listBox.SelectedItem is LanguagePickItem picked)
        {
            // Resetting the selection lets the same language be picked again later. The
            // SelectionChanged event this reset raises has no selected item, so the pattern check
            // ignores it.
            listBox.SelectedItem = null;
            LangPopup.IsOpen = false;
            await SelectLanguageAsync(picked.Code);
        }
    }

    private bool EnsureContributor()
    {
        // The name is asked for once and cached for the rest of the window's life. Cancelling or
        // leaving it blank aborts the calling save or export.
        if (!string.IsNullOrWhiteSpace(_contributorName)) return true;

        var dialog = new InputDialog(
            "Your name",
            "Credit this translation to (your name or handle):",
            Environment.UserName)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Answer))
        {
            _contributorName = dialog.Answer!.Trim();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the dictionary of non-empty translations to persist. Auto rows are excluded —
    /// they mirror the source text and shouldn't be overwritten on disk.
    /// </summary>
    private Dictionary<string, string> CollectTranslations()
    {
        // The keys come from rows built from the unique source keys, so ToDictionary cannot hit a
        // duplicate key.
        return _rows
            .Where(r => !r.IsAuto && !string.IsNullOrWhiteSpace(r.Translation))
            .ToDictionary(r => r.Key, r => r.Translation!, StringComparer.Ordinal);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_translationImportExport == null)
        {
            Warn("Translation service is unavailable.");
            return;
        }
        // The guards run in order: service present, real target language, at least one
        // translation, contributor name. So the name prompt appears only when there is something
        // to save.
        if (IsSourceOrAutoSelected())
        {
            Warn("English (US) ships prebuilt and English (UK) is the source — pick a target language to translate.");
            return;
        }

        var translations = CollectTranslations();
        if (translations.Count == 0)
        {
            Warn("Nothing to save yet — type at least one translation first.");
            return;
        }
        if (!EnsureContributor()) return;

        try
        {
            // The whole set of non-empty translations is sent each time, not just the edited rows.
            await _translationImportExport.SaveTranslationProgressAsync(_currentLanguageCode, _contributorName, translations);
            _translatedCounts[_currentLanguageCode] = translations.Count;
            DialogHelper.ShowMessage(
                $"Saved {translations.Count} strings for {CurrentLanguageName}. Changes apply live in the app.",
                "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save translation progress");
            Warn("Failed to save: " + ex.Message);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(share: false);
    }

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(share: true);
    }

    private async Task ExportAsync(bool share = false)
    {
        if (_translationImportExport == null)
        {
            Warn("Translation service is unavailable.");
            return;
        }
        if (IsSourceOrAutoSelected())
        {
            Warn("English (US) ships prebuilt and English (UK) is the source — pick a target language to export.");
            return;
        }

        var translations = CollectTranslations();
        if (translations.Count == 0)
        {
            Warn("Nothing to export yet — type at least one translation first.");
            return;
        }
        if (!EnsureContributor()) return;

        // The save dialog appears after the contributor prompt. Cancelling it returns without
        // saving or writing anything.
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Welvaren Language files (*.zmb)|*.zmb|All files (*.*)|*.*",
            FileName = _currentLanguageCode + ".zmb",
            DefaultExt = ".zmb"
        };
        if (save.ShowDialog() != true) return;

        try
        {
            var clientVersion = ReadClientVersion();
            // Formatting with a fixed culture keeps the timestamp's separators the same whatever
            // the user's regional settings.
            var translationVersion = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.GetCultureInfo(SourceCode));

            // Progress is saved locally before the file is written. If that save throws, no export
            // file is produced.
            await _translationImportExport.SaveTranslationProgressAsync(_currentLanguageCode, _contributorName, translations);
            await _translationImportExport.ExportTranslationAsZmbAsync(
                _currentLanguageCode,
                _contributorName,
                clientVersion,
                translationVersion,
                translations,
                save.FileName);

            _translatedCounts[_currentLanguageCode] = translations.Count;

            DialogHelper.ShowMessage(
                share
                    ? $"Saved {save.FileName}. Send this .zmb file to the Welvaren team to contribute {CurrentLanguageName}."
                    : $"Exported {translations.Count} strings to {save.FileName}.",
                share ? "Share your language" : "Exported",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to export translation");
            Warn("Failed to export: " + ex.Message);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_translationImportExport == null)
        {
            Warn("Translation service is unavailable.");
            return;
        }

        var open = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Welvaren Language files (*.zmb)|*.zmb|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (open.ShowDialog() != true) return;

        try
        {
            // Passing overwriteExisting: true asks the service to replace existing entries for that
            // culture with the file's values. A failed result shows its error and stops before
            // anything is rebuilt.
            var result = await _translationImportExport.ImportTranslationFromZmbAsync(open.FileName, overwriteExisting: true);
            if (!result.Success)
            {
                Warn("Import failed: " + result.ErrorMessage);
                return;
            }

            // The picker is rebuilt so the imported language's new percentage and active state
            // appear. Selecting it then reloads the rows from the saved data, discarding any
            // unsaved edits in the current language.
            await BuildLanguageListAsync();
            if (!string.IsNullOrWhiteSpace(result.Culture))
            {
                await SelectLanguageAsync(result.Culture);
            }

            DialogHelper.ShowMessage(
                $"Imported {result.ImportedCount + result.UpdatedCount} strings.",
                "Imported", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to import translation");
            Warn("Failed to import: " + ex.Message);
        }
    }

    private bool IsSourceOrAutoSelected() =>
        _currentLanguageCode.Equals(SourceCode, StringComparison.OrdinalIgnoreCase) ||
        _currentLanguageCode.Equals(AutoCode, StringComparison.OrdinalIgnoreCase);

    private static string ReadClientVersion()
    {
        // Looks first next to the executable, then three folders up in a Build folder. The first
        // file with Major, Minor and Build keys wins.
        string[] candidates =
        [
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Build", "version.json"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Build", "version.json")
        ];

        foreach (var candidate in candidates)
        {
            try
            {
                var path = Path.GetFullPath(candidate);
                if (!File.Exists(path)) continue;
                var json = File.ReadAllText(path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                if (dict != null && dict.ContainsKey("Major") && dict.ContainsKey("Minor") && dict.ContainsKey("Build"))
                {
                    // The values are JSON elements, so each is written out as its JSON text.
                    return $"{dict["Major"]}.{dict["Minor"]}.{dict["Build"]}";
                }
            }
            catch
            {
                // best effort
            }
        }

        // A fixed fallback is used when neither file exists or both fail to parse.
        return "1.0.0";
    }

    private static void Warn(string message) =>
        DialogHelper.ShowMessage(message, "Translation editor", MessageBoxButton.OK, MessageBoxImage.Warning);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Returning false on equal values lets callers skip refreshes, and it avoids raising
        // PropertyChanged when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
