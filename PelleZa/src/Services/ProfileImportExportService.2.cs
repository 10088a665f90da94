using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for handling profile import/export operations with support for multiple export formats
/// </summary>
public class ProfileImportExportService
{
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ProfileImportExportService> _logger;

    private const string LastExportDirectoryKey = "Export.LastDirectory";

    public ProfileImportExportService(
        IDatabaseContextRunner databaseRunner,
        ILogger<ProfileImportExportService> logger)
    {
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Loads export JSON from a file path
    /// </summary>
    public async Task<string> LoadFromFileAsync(string filePath)
    {
        // Whitespace-only paths are rejected before any file system access.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        return await File.ReadAllTextAsync(filePath);
    }

    /// <summary>
    /// Saves export JSON to a file path and remembers the directory
    /// </summary>
    public async Task SaveToFileAsync(string filePath, string json)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty", nameof(filePath));

        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON content cannot be empty", nameof(json));

        // Ensure directory exists
        var directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName yields null or empty for a bare file name or a root path. In that case
        // nothing is created and no directory is remembered.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // Any existing file at this path is overwritten.
        await File.WriteAllTextAsync(filePath, json);

        // Remember the directory for future exports
        if (!string.IsNullOrEmpty(directory))
            await SetLastExportDirectoryAsync(directory);
    }

    /// <summary>
    /// Gets the last used export directory from settings, or returns Downloads folder if not found
    /// </summary>
    public string GetLastExportDirectory()
    {
        try
        {
            // This runs synchronously and blocks the caller until the settings query completes.
            var setting = _databaseRunner.ExecuteAsync(async context =>
                await context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == LastExportDirectoryKey && s.SteamAccountId == null))
                .GetAwaiter().GetResult();

            // A remembered folder that has since been deleted or renamed is ignored, and the
            // Downloads fallback is returned instead.
            if (!string.IsNullOrWhiteSpace(setting?.Value) && Directory.Exists(setting.Value))
                return setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get last export directory");
        }

        // Fallback to Downloads folder
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// Saves the last export directory to settings
    /// </summary>
    private async Task SetLastExportDirectoryAsync(string directory)
    {
        // The export file is already written at this point, so a failure to store the directory is
        // only logged and never fails the save.
        try
        {
            await _databaseRunner.ExecuteAsync(async context =>
            {
                // Only the global row is used, meaning the one keyed by this name with no Steam
                // account. It is updated in place so repeated saves do not add duplicates.
                var setting = await context.Settings
                    .FirstOrDefaultAsync(s => s.Key == LastExportDirectoryKey && s.SteamAccountId == null);

                if (setting != null)
                {
                    setting.Value = directory;
                    setting.UpdatedAt = DateTime.UtcNow;
                }
                else
                {
                    context.Settings.Add(new PelleZa.Data.Entities.Settings
                    {
                        Key = LastExportDirectoryKey,
                        Value = directory,
                        Description = "Last directory used for profile exports",
                        SteamAccountId = null,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    });
                }

                await context.SaveChangesAsync();
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save last export directory");
        }
    }

    /// <summary>
    /// Parses export JSON and returns normalized data structure
    /// Validates JSON structure and returns a standardized format
    /// </summary>
    public (string Type, string Version, JsonElement Data) ParseExportFile(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON content cannot be empty", nameof(json));

        try
        {
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Validate that this is a wrapped export (has type, version, data)
            if (!ValidateExportStructure(root))
                throw new InvalidOperationException("Invalid export file structure");

            // A type or version that is JSON null falls back to the default. A non-string value
            // makes GetString throw InvalidOperationException, which is not caught as
            // JsonException here.
            var type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() ?? "Offline" : "Offline";
            var version = root.TryGetProperty("version", out var versionProp) ? versionProp.GetString() ?? "1.0" : "1.0";
            // Unwrapped exports that have only name and mods have no data property, so the whole
            // root stands in as the payload.
            var data = root.TryGetProperty("data", out var dataProp) ? dataProp : root;

            return (type, version, data);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Invalid JSON format: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Validates that the JSON has the required export structure
    /// </summary>
    public bool ValidateExportStructure(JsonElement root)
    {
        // Arrays and primitive values at the root are never valid exports.
        if (root.ValueKind != JsonValueKind.Object)
            return false;

        // Check for wrapped export format (has type, version, data)
        if (root.TryGetProperty("type", out _) && root.TryGetProperty("version", out _) && root.TryGetProperty("data", out _))
            return true;

        // Check for unwrapped Offline format (has name, mods)
        if (root.TryGetProperty("name", out _) && root.TryGetProperty("mods", out _))
            return true;

        // An object must match the wrapped layout (type, version and data) or the unwrapped layout
        // (name and mods). Property values are not checked.
        return false;
    }

    /// <summary>
    /// Gets formatted JSON with proper indentation
    /// </summary>
    public string FormatJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to format JSON");
            // Text that is not valid JSON is returned as given rather than throwing.
            return json;
        }
    }

    /// <summary>
    /// Checks if a JSON version is supported
    /// </summary>
    public bool IsVersionSupported(string version)
    {
        // This is an exact string match, so variants such as "2" or "1.00" are unsupported.
        return version is "1.0" or "2.0" or "2.1";
    }

    /// <summary>
    /// Migrates 2.0 and 2.1 exports to the wrapped export format
    /// </summary>
    public string MigrateToLatestVersion(string json, string currentVersion)
    {
        // Version 1.0 is unwrapped, needs no migration
        if (currentVersion == "1.0")
            return json;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Version 2.0 is wrapped, just ensure it has all required fields
            if (currentVersion == "2.0" || currentVersion == "2.1")
            {
                // The migrated output is stamped with version "1.0", so passing it back through
                // this method returns it unchanged.
                if (root.TryGetProperty("data", out var data))
                {
                    // The data element belongs to the parsed document, so it is copied through its
                    // raw text into an independent node.
                    var migrated = new JsonObject
                    {
                        ["type"] = root.TryGetProperty("type", out var type) ? type.GetString() ?? "Offline" : "Offline",
                        ["version"] = "1.0",
                        ["data"] = root.TryGetProperty("data", out var dataElement)
                            ? JsonNode.Parse(dataElement.GetRawText())
                            : JsonNode.Parse(json)
                    };

                    return JsonSerializer.Serialize(migrated, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                }

                // No data element, wrap it as is
                var wrappedDoc = new JsonObject
                {
                    ["type"] = "Offline",
                    ["version"] = "1.0",
                    ["data"] = JsonNode.Parse(json)
                };

                return JsonSerializer.Serialize(wrappedDoc, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            }

            return json;
        }
        catch (Exception ex)
        {
            // On any failure the input comes back untouched, so callers cannot tell a failed
            // migration from one that was not needed.
            _logger.LogWarning(ex, "Failed to migrate export to latest version");
            return json; // Return original if migration fails
        }
    }
}
