/*
 * Theme files: load a Theme from a path, export one, and check for or delete themes by name.
 */
using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI
{
    public interface IThemeImportExportService
    {
        Task<Theme> LoadThemeAsync(string filePath);

        /// <summary>
        /// outputPath is optional, and overwriting stays off unless requested.
        /// </summary>
        Task<string> ExportThemeAsync(Theme theme, string? outputPath = null, bool overwriteIfExists = false);

        Task<bool> ThemeExistsAsync(string themeName);

        Task<bool> DeleteThemeAsync(string themeName);
    }
}
