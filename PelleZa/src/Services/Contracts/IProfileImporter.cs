/*
 * Import of profiles of type T: ParseImportDataAsync reads a JsonElement plus a version string
 * into an ImportResult, which ImportAsync later consumes with ImportOptions;
 * CheckForDuplicatesAsync tests a single profile against an ImportContext.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace PelleZa.Services.Contracts
{
    public interface IProfileImporter<T>
    {
        string ImportType { get; }

        Task<ImportResult<T>> ParseImportDataAsync(JsonElement data, string version);

        Task<DuplicateCheckResult<T>> CheckForDuplicatesAsync(T profile, ImportContext context);

        Task<T> ImportAsync(ImportResult<T> importData, ImportOptions options);
    }
}
