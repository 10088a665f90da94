/*
 * Generic profile transfer: exporters build ExportData from a source and serialize it to JSON.
 * Importers parse a JsonElement by version, check for duplicates, then import with options.
 */
using PelleZa.Data.DTOs;
using System.Text.Json;

namespace PelleZa.Services.Contracts
{
    public interface IProfileExporter<T>
    {
        string ExportType { get; }
        Task<ExportData> PrepareExportAsync(T source, ExportOptions? options = null);
        Task<string> GenerateJsonAsync(ExportData data);
    }


    public interface IProfileImporter<T>
    {
        string ImportType { get; }
        Task<ImportResult<T>> ParseImportDataAsync(JsonElement data, string version);
        Task<DuplicateCheckResult<T>> CheckForDuplicatesAsync(T profile, ImportContext context);
        Task<T> ImportAsync(ImportResult<T> importData, ImportOptions options);
    }
}
