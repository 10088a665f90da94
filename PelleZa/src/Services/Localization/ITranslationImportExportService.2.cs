/*
 * Moves translations in and out of files: export by culture, import with an overwrite flag,
 * JSON-to-RESX conversion, ZMB packaging, and loading or saving in-progress work per language
 * code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization
{
    public interface ITranslationImportExportService
    {
        /// <summary>
        /// outputPath defaults to null, so callers may omit it; the outcome comes back as an
        /// ExportResult rather than a plain path.
        /// </summary>
        Task<ExportResult> ExportTranslationAsync(string culture, string? outputPath = null);

        Task<ImportResult> ImportTranslationAsync(string filePath, bool overwriteExisting = false);

        Task<string> ConvertJsonToResxAsync(string jsonFilePath, string outputResxPath);

        Task<Dictionary<string, string>> LoadExistingTranslationsAsync(string languageCode);

        Task SaveTranslationProgressAsync(string languageCode, string contributorName, Dictionary<string, string> translations);

        Task<string> ExportTranslationAsZmbAsync(string languageCode, string contributorName, string clientVersion, string translationVersion, Dictionary<string, string> translations, string outputPath);

        /// <summary>
        /// As with ImportTranslationAsync, overwriteExisting is false unless the caller passes
        /// true.
        /// </summary>
        Task<ImportResult> ImportTranslationFromZmbAsync(string filePath, bool overwriteExisting = false);
    }
}
