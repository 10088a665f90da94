using System.Collections.Generic;
using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.Localization;

/// <summary>
/// Service providing language metadata for the language picker.
/// Returns language names in English and native script.
/// </summary>
public interface ILanguageInfoService
{
    /// <summary>
    /// Get all available languages with their metadata.
    /// Only includes languages that have translations available.
    /// </summary>
    Task<List<LanguageInfo>> GetAllLanguagesAsync();

    /// <summary>
    /// Search languages by code or name.
    /// Searches in both English name and native name.
    /// </summary>
    Task<List<LanguageInfo>> SearchLanguagesAsync(string searchText);

    /// <summary>
    /// Get specific language info by code.
    /// Returns null if language is not available or has no translations.
    /// </summary>
    Task<LanguageInfo?> GetLanguageByCodeAsync(string code);

    /// <summary>
    /// Get language info for multiple language codes.
    /// Maintains input order. Skips unknown codes.
    /// </summary>
    Task<List<LanguageInfo>> GetLanguagesAsync(IEnumerable<string> codes);
}
