/*
 * Reads and writes custom themes as JSON .zmb files. Saved themes live in the themes folder under
 * the app data folder as <Name>.zmb, which is where ThemeService looks them up.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using PelleZa.Services.Export;

namespace PelleZa.Services.UI
{
    public class ThemeImportExportService : IThemeImportExportService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly ILogger<ThemeImportExportService> _logger;
        private readonly string _themesDirectory;

        public ThemeImportExportService(ILogger<ThemeImportExportService> logger, WelvarenPaths? paths = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _themesDirectory = (paths ?? new WelvarenPaths()).ThemesDirectory;
        }

        /// <summary>
        /// Returns null when the file cannot be read, is not a theme, or has no name.
        /// </summary>
        public async Task<Theme?> LoadThemeAsync(string filePath)
        {
            try
            {
                var theme = JsonSerializer.Deserialize<Theme>(await File.ReadAllTextAsync(filePath), JsonOptions);
                if (theme == null || string.IsNullOrWhiteSpace(theme.Name) ||
                    !string.Equals(theme.FileType, "Theme", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("File {Path} does not hold a theme", filePath);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(theme.DisplayName))
                {
                    theme.DisplayName = theme.Name;
                }
                return theme;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load theme from {Path}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Writes the theme to outputPath, or to the themes folder when none is given, and returns
        /// the path written.
        /// </summary>
        public async Task<string> ExportThemeAsync(Theme theme, string? outputPath = null, bool overwriteExisting = false)
        {
            ArgumentNullException.ThrowIfNull(theme);
            var path = outputPath ?? GetThemePath(theme.Name);
            if (File.Exists(path) && !overwriteExisting)
            {
                throw new IOException($"Theme file already exists: {path}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(theme, JsonOptions));
            _logger.LogInformation("Saved theme {Name} to {Path}", theme.Name, path);
            return path;
        }

        public Task<bool> ThemeExistsAsync(string themeName)
            => Task.FromResult(!string.IsNullOrWhiteSpace(themeName) && File.Exists(GetThemePath(themeName)));

        public Task<bool> DeleteThemeAsync(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName) || !File.Exists(GetThemePath(themeName)))
            {
                return Task.FromResult(false);
            }

            File.Delete(GetThemePath(themeName));
            _logger.LogInformation("Deleted theme {Name}", themeName);
            return Task.FromResult(true);
        }

        private string GetThemePath(string themeName) => Path.Combine(_themesDirectory, $"{themeName}.zmb");
    }
}
