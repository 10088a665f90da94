using Microsoft.Extensions.Logging;
using System.Globalization;
using PelleZa.Data.Models;

namespace PelleZa.Services.Localization;

/// <summary>
/// Service for managing language information and available languages.
/// </summary>
public class LanguageInfoService : ILanguageInfoService
{
    private readonly ILogger<LanguageInfoService> _logger;
    /// <summary>
    /// Filled on first call and then returned as the same list to every caller, so changes a caller
    /// makes to it show up everywhere.
    /// </summary>
    private List<LanguageInfo>? _allLanguages;

    /// <summary>
    /// Initializes a new instance of the LanguageInfoService class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public LanguageInfoService(ILogger<LanguageInfoService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets all available languages.
    /// </summary>
    /// <returns>A list of language information.</returns>
    public async Task<List<LanguageInfo>> GetAllLanguagesAsync()
    {
        // No lock guards the cache; two concurrent first calls can each build a list, and the last
        // to finish is kept.
        if (_allLanguages != null)
            return _allLanguages;

        var languages = new List<LanguageInfo>();

        try
        {
            // Get all installed culture infos
            var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .OrderBy(c => c.EnglishName)
                .ToList();

            foreach (var culture in cultures)
            {
                try
                {
                    var languageInfo = new LanguageInfo(
                        culture.Name,
                        culture.EnglishName,
                        culture.NativeName,
                        culture
                    );
                    
                    languages.Add(languageInfo);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to create LanguageInfo for culture: {Culture}", culture.Name);
                }
            }

            // Add neutral cultures (like en, fa, ar, etc.)
            var neutralCultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .Where(c => languages.All(l => l.Code != c.Name)) // Only add if not already added
                .OrderBy(c => c.EnglishName)
                .ToList();

            foreach (var culture in neutralCultures)
            {
                try
                {
                    var languageInfo = new LanguageInfo(
                        culture.Name,
                        culture.EnglishName,
                        culture.NativeName,
                        culture
                    );
                    
                    languages.Add(languageInfo);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to create LanguageInfo for neutral culture: {Culture}", culture.Name);
                }
            }

            // Sort by English name
            languages = languages.OrderBy(l => l.EnglishName).ToList();

            _logger.LogInformation("Loaded {Count} languages", languages.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load language information");
        }

        // A failure mid-load still caches whatever was gathered, possibly an empty list, and it is
        // never retried.
        _allLanguages = languages;
        return languages;
    }

    /// <summary>
    /// Searches for languages by name or code.
    /// </summary>
    /// <param name="searchText">The text to search for.</param>
    /// <returns>A list of matching languages.</returns>
    public async Task<List<LanguageInfo>> SearchLanguagesAsync(string searchText)
    {
        var allLanguages = await GetAllLanguagesAsync();
        
        if (string.IsNullOrWhiteSpace(searchText))
            return allLanguages;

        // Matching is substring and case-sensitive against SearchText, so it relies on SearchText
        // holding lower-case text.
        var searchLower = searchText.ToLowerInvariant();
        
        return allLanguages.Where(l => 
            l.SearchText.Contains(searchLower)
        ).ToList();
    }

    /// <summary>
    /// Gets a language by its culture code.
    /// </summary>
    /// <param name="code">The culture code (e.g., "en-US", "fa-IR").</param>
    /// <returns>The language info, or null if not found.</returns>
    public async Task<LanguageInfo?> GetLanguageByCodeAsync(string code)
    {
        // Null when the code is unknown; codes compare without regard to case.
        return (await GetAllLanguagesAsync()).FirstOrDefault(l => 
            l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }
}
