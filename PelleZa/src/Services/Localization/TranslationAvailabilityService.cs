/*
 * Decides whether a culture has any usable translation by asking three sources in turn: the
 * import/export service's stored translations, the compiled resource set, and a per-culture JSON
 * file in a local translations folder. Each check turns a blank code or any exception into false
 * and logs a warning, so callers never see a throw from them. FilterCulturesWithTranslationsAsync
 * runs the combined check for each culture and returns the ones that pass, sorted by English name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelleZa.Resources.Localization;
using PelleZa.Shared;

namespace PelleZa.Services.Localization;

public class TranslationAvailabilityService : ITranslationAvailabilityService
{
    private readonly ILogger<TranslationAvailabilityService> _logger;
    private readonly ITranslationImportExportService _translationImportExport;
    private readonly ResourceManager _resourceManager;
    /// <summary>
    /// Folder where the JSON check looks for files named after the culture code, such as
    /// de-DE.json.
    /// </summary>
    private readonly string _translationsDirectory;

    public TranslationAvailabilityService(
        ILogger<TranslationAvailabilityService> logger,
        ITranslationImportExportService translationImportExport)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _translationImportExport = translationImportExport ?? throw new ArgumentNullException(nameof(translationImportExport));
        _resourceManager = new ResourceManager(typeof(TranslationResource));
        _translationsDirectory = Path.Combine(WellKnownPaths.LocalApplicationData, "MineVo", "PelleZa", "translations");

        // A failure here is only logged; the JSON check then finds no file and returns false.
        try
        {
            Directory.CreateDirectory(_translationsDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create translations directory: {Directory}", _translationsDirectory);
        }
    }

    public async Task<List<CultureInfo>> FilterCulturesWithTranslationsAsync(IEnumerable<CultureInfo> cultures)
    {
        var filtered = new List<CultureInfo>();

        foreach (var culture in cultures)
        {
            // A failure for one culture drops only that culture instead of ending the whole
            // filter.
            try
            {
                if (await HasLanguageTranslationsAsync(culture.Name))
                {
                    filtered.Add(culture);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to evaluate translations for {Culture}", culture.Name);
            }
        }

        return filtered.OrderBy(c => c.EnglishName).ToList();
    }

    /// <summary>
    /// Checks all supported sources (database, RESX, JSON files) for translations.
    /// Returns true if <b>any</b> source has translations for the culture.
    /// </summary>
    public async Task<bool> HasLanguageTranslationsAsync(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return false;
        }

        // The sources are tried in this order and the first true answer wins, so the file read and
        // parse run only when the earlier checks find nothing.
        if (await HasDatabaseTranslationsAsync(cultureCode))
        {
            return true;
        }

        if (await HasResxTranslationAsync(cultureCode))
        {
            return true;
        }

        if (await HasJsonTranslationAsync(cultureCode))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks if the database has any translations for the given culture code.
    /// </summary>
    public async Task<bool> HasDatabaseTranslationsAsync(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return false;
        }

        try
        {
            var translations = await _translationImportExport.LoadExistingTranslationsAsync(cultureCode);
            // One loaded entry is enough.
            return translations.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Database translation check failed for {Culture}", cultureCode);
            return false;
        }
    }

    /// <summary>
    /// Checks if a JSON translation file with entries exists for the given culture.
    /// </summary>
    public async Task<bool> HasJsonTranslationAsync(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return false;
        }

        try
        {
            var filePath = Path.Combine(_translationsDirectory, $"{cultureCode}.json");
            if (!File.Exists(filePath))
            {
                return false;
            }

            var content = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(content);
            // Two layouts are accepted: an object holding a "translations" object, or a flat
            // object of keys. {"translations":{}} returns false at once, without falling back to
            // the root check. A root that is not an object, such as an array, makes TryGetProperty
            // throw, and the catch returns false.
            if (doc.RootElement.TryGetProperty("translations", out var translationsElement) &&
                translationsElement.ValueKind == JsonValueKind.Object)
            {
                return translationsElement.EnumerateObject().Any();
            }

            // Reached when "translations" is absent or not an object; for {"translations":"x"} the
            // root has one property, so the result is true.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.EnumerateObject().Any();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "JSON translation check failed for {Culture}", cultureCode);
            return false;
        }
    }

    public Task<bool> HasResxTranslationAsync(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return Task.FromResult(false);
        }

        try
        {
            // An unknown culture name makes this constructor throw, which the catch turns into
            // false.
            var culture = new CultureInfo(cultureCode);
            // One fixed key is probed for the whole resource set; the culture counts as translated
            // when its own resources, or those of a parent other than the invariant culture, yield
            // non-blank text. The invariant resources are the en-GB source text, so en-GB counts.
            if (culture.Name == "en-GB")
            {
                return Task.FromResult(true);
            }

            for (var current = culture; !current.Equals(CultureInfo.InvariantCulture); current = current.Parent)
            {
                var value = _resourceManager.GetResourceSet(current, true, false)?.GetString("Common_Button_AddServer");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RESX translation check failed for {Culture}", cultureCode);
            return Task.FromResult(false);
        }
    }
}
