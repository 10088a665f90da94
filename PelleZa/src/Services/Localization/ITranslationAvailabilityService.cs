using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;

namespace PelleZa.Services.Localization;

/// <summary>
/// Service for checking which cultures have available translations
/// Checks RESX files, JSON files and database translations
/// </summary>
public interface ITranslationAvailabilityService
{
    /// <summary>
    /// Filter cultures to only those with available translations
    /// </summary>
    Task<List<CultureInfo>> FilterCulturesWithTranslationsAsync(IEnumerable<CultureInfo> cultures);

    /// <summary>
    /// Check if a specific language has any translations available
    /// </summary>
    Task<bool> HasLanguageTranslationsAsync(string cultureCode);

    /// <summary>
    /// Check if RESX translation exists for a culture
    /// </summary>
    Task<bool> HasResxTranslationAsync(string cultureCode);

    /// <summary>
    /// Check if JSON translation exists for a culture
    /// </summary>
    Task<bool> HasJsonTranslationAsync(string cultureCode);

    /// <summary>
    /// Check if database translation exists for a culture
    /// </summary>
    Task<bool> HasDatabaseTranslationsAsync(string cultureCode);
}
