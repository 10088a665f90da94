/*
 * Supplies UI strings by key. en-GB, the source language, comes from the embedded resx
 * TranslationResource; any other culture is loaded on SetCultureAsync from the Translations table
 * and from translations/<culture>.json under the app data folder (the database wins where both
 * hold a key). A key missing from the current culture falls back to the en-GB text, and a key
 * missing there too is returned unchanged, which the screens' Localize helpers treat as "use the
 * fallback".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PelleZa.Database;
using PelleZa.Resources.Localization;
using PelleZa.Services.Export;

namespace PelleZa.Services.Localization;

public class LocalizationService : ILocalizationService
{
    /// <summary>
    /// Used as the default when SetCultureAsync gets a blank name, as the culture whose resources
    /// hold the fallback text, and as the first entry of the supported-culture list.
    /// </summary>
    private const string SourceCultureName = "en-GB";

    private readonly ILogger<LocalizationService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// May be null, in which case translations come only from JSON files and the supported list
    /// holds en-GB plus the file names.
    /// </summary>
    private readonly IDatabaseContextRunner? _databaseRunner;
    private readonly string _translationsDirectory;
    private readonly ResourceManager _resourceManager = new(typeof(TranslationResource));

    /// <summary>
    /// Empty until InitializeAsync succeeds, so before then GetString returns keys unchanged. The
    /// whole dictionary is replaced, never edited in place.
    /// </summary>
    private Dictionary<string, string> _sourceStrings = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole on each SetCultureAsync and left empty for en-GB, so lookups then go
    /// straight to the source strings.
    /// </summary>
    private Dictionary<string, string> _cultureStrings = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts as en-GB, so GetString with arguments formats with en-GB rules until another culture
    /// is set.
    /// </summary>
    public CultureInfo CurrentCulture { get; private set; } = new(SourceCultureName);

    public event EventHandler<CultureChangedEventArgs>? CultureChanged;

    public LocalizationService(
        ILogger<LocalizationService> logger,
        IConfiguration configuration,
        IDatabaseContextRunner? databaseRunner,
        WelvarenPaths? paths = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _databaseRunner = databaseRunner;
        _translationsDirectory = (paths ?? new WelvarenPaths()).TranslationsDirectory;
    }

    public Task InitializeAsync()
    {
        try
        {
            // With tryParents true, ResourceManager falls back to parent or neutral resources if
            // no en-GB set exists. The set is disposed once its entries are copied.
            using var set = _resourceManager.GetResourceSet(new CultureInfo(SourceCultureName), true, true);
            if (set != null)
            {
                // Only string entries are kept, and keys compare ordinally, so "Save" and "save"
                // are different keys.
                _sourceStrings = set.Cast<System.Collections.DictionaryEntry>()
                    .Where(e => e.Value is string)
                    .ToDictionary(e => e.Key.ToString()!, e => (string)e.Value!, StringComparer.Ordinal);
            }
            _logger.LogInformation("Loaded {Count} source strings ({Culture})", _sourceStrings.Count, SourceCultureName);
        }
        catch (Exception ex)
        {
            // The error is swallowed and the source strings keep their previous value, which is
            // empty on a first call.
            _logger.LogError(ex, "Failed to load the source strings from the embedded resources");
        }

        return Task.CompletedTask;
    }

    public async Task SetCultureAsync(string cultureName)
    {
        // A name .NET cannot resolve throws CultureNotFoundException here and propagates, before
        // any field changes.
        var culture = new CultureInfo(string.IsNullOrWhiteSpace(cultureName) ? SourceCultureName : cultureName);

        // Loading finishes before CurrentCulture changes. Read failures are only logged, so a
        // culture with no readable translations gets an empty dictionary and every string falls
        // back to en-GB.
        _cultureStrings = culture.Name.Equals(SourceCultureName, StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : await LoadCultureStringsAsync(culture.Name);
        CurrentCulture = culture;

        _logger.LogInformation("UI culture set to {Culture} ({Count} translated strings)", culture.Name, _cultureStrings.Count);
        // Raised after the strings and CurrentCulture are both in place, so handlers calling
        // GetString see the new text.
        CultureChanged?.Invoke(this, new CultureChangedEventArgs(culture));
    }

    public string GetString(string key)
    {
        // Null or empty keys come back as they are, so null stays null.
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        // A blank translation counts as missing, e.g. "" in a JSON file falls through to the en-GB
        // text.
        if (_cultureStrings.TryGetValue(key, out var translated) && !string.IsNullOrWhiteSpace(translated))
        {
            return translated;
        }

        return _sourceStrings.TryGetValue(key, out var source) ? source : key;
    }

    public string GetString(string key, params object[] args)
    {
        var format = GetString(key);
        // With no arguments the text is returned unformatted, braces included. Otherwise "{0}
        // items" with 3 gives "3 items", and a placeholder index beyond the arguments throws
        // FormatException.
        return args == null || args.Length == 0 ? format : string.Format(CurrentCulture, format, args);
    }

    public async Task<IEnumerable<CultureInfo>> GetSupportedCulturesAsync()
    {
        var names = new List<string> { SourceCultureName };

        if (_databaseRunner != null)
        {
            try
            {
                // EF Core maps a scalar SqlQueryRaw result from a column named Value, hence the
                // alias.
                names.AddRange(await _databaseRunner.ExecuteAsync(db =>
                    db.Database.SqlQueryRaw<string>("SELECT DISTINCT Culture AS Value FROM Translations").ToListAsync()));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not list the cultures stored in the database");
            }
        }

        if (Directory.Exists(_translationsDirectory))
        {
            // Each file name becomes a culture name, e.g. fr-FR.json gives "fr-FR"; names that are
            // not cultures are dropped below.
            names.AddRange(Directory.GetFiles(_translationsDirectory, "*.json").Select(Path.GetFileNameWithoutExtension)!);
        }

        var cultures = new List<CultureInfo>();
        // The first spelling of each name wins regardless of case, so en-GB stays first, then
        // database names, then file names.
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                cultures.Add(CultureInfo.GetCultureInfo(name));
            }
            catch (CultureNotFoundException)
            {
                _logger.LogWarning("Ignoring translations for unknown culture {Culture}", name);
            }
        }

        return cultures;
    }

    /// <summary>
    /// Reads the JSON file first and the database second, so database rows replace file entries.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadCultureStringsAsync(string cultureName)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);

        var jsonPath = Path.Combine(_translationsDirectory, $"{cultureName}.json");
        try
        {
            if (File.Exists(jsonPath))
            {
                using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(jsonPath));
                // Accepts either a "translations" object or a flat object of key-value pairs at
                // the root.
                var map = doc.RootElement.TryGetProperty("translations", out var t) && t.ValueKind == JsonValueKind.Object
                    ? t
                    : doc.RootElement;
                // Numbers, arrays and nested objects are skipped. A root that is not an object
                // makes EnumerateObject throw, which the catch below logs.
                foreach (var property in map.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String))
                {
                    strings[property.Name] = property.Value.GetString()!;
                }
            }
        }
        catch (Exception ex)
        {
            // Entries read before a failure are kept, and the database is still queried.
            _logger.LogWarning(ex, "Could not read translation file {Path}", jsonPath);
        }

        if (_databaseRunner != null)
        {
            try
            {
                // The interpolated culture name becomes a database parameter, and each row is
                // mapped to TranslationRow by the column names Key and Value.
                var rows = await _databaseRunner.ExecuteAsync(db =>
                    db.Database.SqlQuery<TranslationRow>($"SELECT Key, Value FROM Translations WHERE Culture = {cultureName}").ToListAsync());
                foreach (var row in rows)
                {
                    strings[row.Key] = row.Value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read translations for {Culture} from the database", cultureName);
            }
        }

        return strings;
    }

    /// <summary>
    /// Property names match the selected columns so SqlQuery can populate it; defaults keep both
    /// values non-null.
    /// </summary>
    private sealed class TranslationRow
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
