/*
 * Two-step export over a source of type T: PrepareExportAsync builds ExportData, which
 * GenerateJsonAsync then turns into JSON text.
 */
using System.Threading.Tasks;

namespace PelleZa.Services.Contracts
{
    public interface IProfileExporter<T>
    {
        string ExportType { get; }

        Task<ExportData> PrepareExportAsync(T source, ExportOptions? options = null);

        Task<string> GenerateJsonAsync(ExportData data);
    }
}
