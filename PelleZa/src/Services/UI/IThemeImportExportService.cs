using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI
{
    /// <summary>
    /// Service for importing and exporting theme JSON files
    /// </summary>
    public interface IThemeImportExportService
    {
        /// <summary>
        /// Load a theme from a JSON file path
        /// </summary>
        Task<Theme?> LoadThemeAsync(string filePath);

        /// <summary>
        /// Export an existing theme to a JSON file
        /// </summary>
        Task<string> ExportThemeAsync(Theme theme, string? outputPath = null, bool overwriteExisting = false);

        /// <summary>
        /// Check if a theme exists by name
        /// </summary>
        Task<bool> ThemeExistsAsync(string themeName);

        /// <summary>
        /// Delete a theme by name
        /// </summary>
        Task<bool> DeleteThemeAsync(string themeName);
    }
}
