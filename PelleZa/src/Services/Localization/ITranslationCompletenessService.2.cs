/*
 * Analyzes a key-to-text dictionary for a culture code into a TranslationCompletenessReport, and
 * exposes the default translation keys as a set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization
{
    public interface ITranslationCompletenessService
    {
        Task<TranslationCompletenessReport> AnalyzeTranslationAsync(string cultureCode, Dictionary<string, string> providedTranslations);

        Task<HashSet<string>> GetDefaultTranslationKeysAsync();
    }
}
