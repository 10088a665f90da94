using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for importing and exporting translation files
    /// Supports both JSON (.json) and RESX (.resx) formats
    /// </summary>
    public interface ITranslationImportExportService
    {
        /// <summary>
        /// Export translation file for specified culture
        /// </summary>
        /// <param name="culture">Culture code (e.g., "es-ES", "de-DE")</param>
        /// <param name="outputPath">Optional output file path</param>
        /// <returns>Result containing exported file path or error message</returns>
        Task<ExportResult> ExportTranslationAsync(string culture, string? outputPath = null);

        /// <summary>
        /// Import translation file
        /// </summary>
        /// <param name="filePath">Path to translation file (JSON or RESX)</param>
        /// <param name="overwriteExisting">Whether to overwrite existing translation file</param>
        /// <returns>Result containing detected culture or error message</returns>
        Task<ImportResult> ImportTranslationAsync(string filePath, bool overwriteExisting = false);

        /// <summary>
        /// Convert JSON translation file to RESX format
        /// </summary>
        /// <param name="jsonFilePath">Path to JSON file</param>
        /// <param name="outputResxPath">Output RESX file path</param>
        /// <returns>Path to generated RESX file</returns>
        Task<string> ConvertJsonToResxAsync(string jsonFilePath, string outputResxPath);

        /// <summary>
        /// Load existing translations from RESX file for a specific language
        /// </summary>
        /// <param name="languageCode">Language code (e.g., 'es-ES', 'de-DE')</param>
        /// <returns>Dictionary of existing translations</returns>
        Task<Dictionary<string, string>> LoadExistingTranslationsAsync(string languageCode);

        /// <summary>
        /// Save translation progress for continuation by other translators
        /// </summary>
        /// <param name="languageCode">Language code (e.g., 'es-ES', 'de-DE')</param>
        /// <param name="contributorName">Name of translator saving progress</param>
        /// <param name="translations">Completed translations dictionary</param>
        Task SaveTranslationProgressAsync(string languageCode, string? contributorName, Dictionary<string, string> translations);

        /// <summary>
        /// Export translation as ZMB package with metadata
        /// </summary>
        /// <param name="languageCode">Language code (e.g., 'es-ES', 'de-DE')</param>
        /// <param name="contributorName">Name of contributor exporting</param>
        /// <param name="clientVersion">PelleZa version</param>
        /// <param name="translationVersion">Translation version number</param>
        /// <param name="translations">Translations dictionary</param>
        /// <param name="outputPath">Output ZMB file path</param>
        /// <returns>Path to generated ZMB file</returns>
        Task<string> ExportTranslationAsZmbAsync(string languageCode, string? contributorName, string clientVersion,
            string translationVersion, Dictionary<string, string> translations, string outputPath);

        /// <summary>
        /// Import translation from ZMB package
        /// </summary>
        /// <param name="filePath">Path to ZMB file</param>
        /// <param name="overwriteExisting">Whether to overwrite existing translations</param>
        /// <returns>Import result with metadata</returns>
        Task<ImportResult> ImportTranslationFromZmbAsync(string filePath, bool overwriteExisting = false);
    }
}
