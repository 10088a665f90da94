using System.Collections.Generic;
using System.Threading.Tasks;
using PelleZa.Services.Localization;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for analyzing translation completeness and providing detailed completeness reports
    /// </summary>
    public interface ITranslationCompletenessService
    {
        /// <summary>
        /// Analyze translation completeness for a specific culture
        /// </summary>
        /// <param name="cultureCode">Culture code (e.g., 'es-ES', 'de-DE', 'welvaren-adaptive')</param>
        /// <param name="providedTranslations">Dictionary of provided translations for comparison</param>
        /// <returns>Detailed translation completeness report</returns>
        Task<TranslationCompletenessReport> AnalyzeTranslationAsync(string cultureCode, Dictionary<string, string> providedTranslations);

        /// <summary>
        /// Get reference translation keys from default culture (en-US)
        /// </summary>
        /// <returns>Set of translation keys from default culture</returns>
        Task<HashSet<string>> GetDefaultTranslationKeysAsync();
    }
}
