/*
 * Builds descriptions of the offered UI languages from .NET culture data. GetAllLanguagesAsync
 * turns the fixed core code list into LanguageInfo entries once and caches them in _allLanguages.
 * The search and code lookups both read through that cache, while GetLanguagesAsync resolves
 * caller-supplied codes on every call without touching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;

namespace PelleZa.Services.Localization;

public class LanguageInfoService : ILanguageInfoService
{
    private readonly ILogger<LanguageInfoService> _logger;
    /// <summary>
    /// Null until the first GetAllLanguagesAsync call, then shared by every lookup and never
    /// rebuilt.
    /// </summary>
    private List<LanguageInfo>? _allLanguages;

    public LanguageInfoService(ILogger<LanguageInfoService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<LanguageInfo>> GetAllLanguagesAsync()
    {
        if (_allLanguages != null)
            return _allLanguages;

        var languages = new List<LanguageInfo>();
        try
        {
            foreach (var code in LanguageSupport.CoreLanguageCodes)
            {
                // A code that fails to resolve is logged and skipped, so one bad code leaves the
                // rest of the list intact.
                try
                {
                    var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
                    languages.Add(new LanguageInfo(
                        code: culture.Name,
                        englishName: culture.EnglishName,
                        nativeName: culture.NativeName,
                        cultureInfo: culture
                    ));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to create LanguageInfo for culture: {Culture}", code);
                }
            }

            // Entries are deduplicated by resolved culture name ignoring case, keeping the first,
            // then sorted by English name.
            languages = languages
                .GroupBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(l => l.EnglishName)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load language information");
        }

        // The list is cached even after the outer catch fires, so later calls return a partial or
        // empty result without retrying.
        _allLanguages = languages;
        return languages;
    }

    public async Task<List<LanguageInfo>> SearchLanguagesAsync(string searchText)
    {
        var allLanguages = await GetAllLanguagesAsync();

        if (string.IsNullOrWhiteSpace(searchText))
            return allLanguages;

        // A blank query returns the full list; otherwise the invariant-lowercased query is matched
        // with an ordinal, case-sensitive Contains against each SearchText.
        var searchLower = searchText.ToLowerInvariant();
        return allLanguages
            .Where(l => l.SearchText.Contains(searchLower))
            .ToList();
    }

    public async Task<LanguageInfo?> GetLanguageByCodeAsync(string code)
    {
        var allLanguages = await GetAllLanguagesAsync();
        // Comparison ignores case, so "EN-gb" finds en-GB; a null or unknown code matches nothing
        // and yields null.
        return allLanguages.FirstOrDefault(l =>
            l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets language information for multiple language codes.
    /// </summary>
    /// <param name="codes">The language codes to look up.</param>
    /// <returns>A list of language information for the specified codes.</returns>
    public async Task<List<LanguageInfo>> GetLanguagesAsync(IEnumerable<string> codes)
    {
        if (codes == null)
            return new List<LanguageInfo>();

        // Blank codes are dropped and the rest are trimmed and deduplicated ignoring case, so ["
        // fr-FR", "FR-fr", ""] triggers a single lookup.
        var uniqueCodes = codes
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var languages = new List<LanguageInfo>();

        foreach (var code in uniqueCodes)
        {
            try
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
                var langInfo = new LanguageInfo(
                    code: culture.Name,
                    englishName: culture.EnglishName,
                    nativeName: culture.NativeName,
                    cultureInfo: culture
                );
                languages.Add(langInfo);
            }
            catch (Exception ex)
            {
                // Unlike the core list, an unresolvable code still gets an entry that uses the raw
                // code as every name and has a null culture.
                _logger.LogWarning(ex, "Failed to create LanguageInfo for culture: {Culture}", code);
                // Add a basic entry even if culture info fails
                languages.Add(new LanguageInfo(code, code, code, null));
            }
        }

        return languages.OrderBy(l => l.EnglishName).ToList();
    }
}
