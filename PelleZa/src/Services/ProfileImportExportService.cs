/*
 * Reads and writes profile export files as raw JSON text, checks their shape, and extracts the
 * type, version and payload. Exports at version 2.0 or 2.1 are rewritten into the 1.0 wrapper.
 * Reads are capped at 5 MB, and parsing in ParseExportFile is capped at 64 levels of nesting. Each
 * successful save records the target folder as a global settings row through the database runner.
 * GetLastExportDirectory reads that folder back and falls back to the user's Downloads folder.
 * Failures to read or write that setting are logged and never stop the file operation.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Database;
using PelleZa.Data.Entities;

namespace PelleZa.Services;

/// <summary>
/// Service for import/export file operations
/// </summary>
public class ProfileImportExportService
{
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ProfileImportExportService> _logger;
    /// <summary>
    /// Settings key for the folder, stored with a null SteamAccountId so it is not tied to one
    /// account.
    /// </summary>
    private const string LastExportDirectoryKey = "Export.LastDirectory";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, compared with the file's size on disk.
    /// </summary>
    private const int MaxExportFileBytes = 5 * 1024 * 1024; // 5MB
    /// <summary>
    /// Deeper input makes JsonDocument throw JsonException, which ParseExportFile reports as
    /// InvalidOperationException.
    /// </summary>
    private const int MaxJsonDepth = 64;

    public ProfileImportExportService(
        IDatabaseContextRunner databaseRunner,
        ILogger<ProfileImportExportService> logger)
    {
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Load import data from a file
    /// </summary>
    public async Task<string> LoadFromFileAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        var fileInfo = new FileInfo(filePath);
        // The size is checked before reading, so an oversized file is never loaded.
        if (fileInfo.Length > MaxExportFileBytes)
            throw new InvalidOperationException("File too large");

        return await File.ReadAllTextAsync(filePath);
    }

    /// <summary>
    /// Save export data to a file
    /// </summary>
    public async Task SaveToFileAsync(string filePath, string json)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty", nameof(filePath));

        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON content cannot be empty", nameof(json));

        // Ensure directory exists
        var directory = Path.GetDirectoryName(filePath);
        // Creates missing parent folders. A bare file name has an empty directory part and is
        // written relative to the current working directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // Overwrites an existing file.
        await File.WriteAllTextAsync(filePath, json);

        // Update last export directory
        if (!string.IsNullOrEmpty(directory))
        {
            // The folder is remembered only after the write succeeded. A failure while storing it
            // is logged inside SetLastExportDirectoryAsync and does not fail the save.
            await SetLastExportDirectoryAsync(directory);
        }
    }

    /// <summary>
    /// Get the last export directory
    /// </summary>
    public string GetLastExportDirectory()
    {
        try
        {
            // The async query is run synchronously by waiting on its task.
            var dir = _databaseRunner.ExecuteAsync(async context =>
            {
                var setting = await context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == LastExportDirectoryKey && s.SteamAccountId == null);

                return setting?.Value;
            }).GetAwaiter().GetResult();

            // A stored folder that no longer exists is treated as missing.
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                return dir;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get last export directory");
        }

        // Used when there is no stored value, the folder is gone, or the lookup threw.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private async Task SetLastExportDirectoryAsync(string directory)
    {
        try
        {
            await _databaseRunner.ExecuteAsync(async context =>
            {
                // A tracked query, so changing Value below is written by SaveChangesAsync.
                var setting = await context.Settings
                    .FirstOrDefaultAsync(s => s.Key == LastExportDirectoryKey && s.SteamAccountId == null);

                if (setting != null)
                {
                    setting.Value = directory;
                    setting.UpdatedAt = DateTime.UtcNow;
                }
                else
                {
                    // Only the first save adds the row. Later saves find it with the query above
                    // and update it in place.
                    context.Settings.Add(new Settings
                    {
                        Key = LastExportDirectoryKey,
                        Value = directory,
                        Description = "Last directory used for profile exports",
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
    /// Parse an export file to extract type, version and data
    /// </summary>
    public (string type, string version, JsonElement data) ParseExportFile(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON content cannot be empty", nameof(json));

        try
        {
            var root = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = MaxJsonDepth
            }).RootElement;

            // Anything that is neither the wrapped nor the legacy shape is rejected before any
            // value is read.
            if (!ValidateExportStructure(root))
                throw new InvalidOperationException("Invalid export file structure");

            // A missing or null type becomes "Offline" and a missing or null version becomes
            // "1.0", which is how legacy files are described. A non-string value makes GetString
            // throw InvalidOperationException, which passes the JsonException handler unchanged.
            var type = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString() ?? "Offline"
                : "Offline";

            var version = root.TryGetProperty("version", out var versionElement)
                ? versionElement.GetString() ?? "1.0"
                : "1.0";

            // Wrapped files return their data object. Legacy files return the whole root as the
            // data.
            var dataProperty = root.TryGetProperty("data", out var dataElem) ? dataElem : root;

            return (type, version, dataProperty);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Invalid JSON format: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Validate the structure of an export file
    /// </summary>
    public bool ValidateExportStructure(JsonElement root)
    {
        // Arrays, strings and other non-object roots fail at once.
        if (root.ValueKind != JsonValueKind.Object)
            return false;

        // New format should have type, version, data
        if (root.TryGetProperty("type", out _) && root.TryGetProperty("version", out _) && root.TryGetProperty("data", out _))
            return true;

        // Legacy format - should be directly the import data
        if (root.TryGetProperty("name", out _) && root.TryGetProperty("mods", out _))
            return true;

        // Names match case-sensitively. A wrapper lacking any one of type, version or data falls
        // through to the legacy check.
        return false;
    }

    /// <summary>
    /// Format JSON for pretty printing (indented)
    /// </summary>
    public string FormatJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        try
        {
            // Parses the text only to write the same content back out with indentation.
            using var jsonDoc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(jsonDoc, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to format JSON");
            // Invalid JSON comes back unchanged, so callers always get a string.
            return json;
        }
    }

    /// <summary>
    /// Check if version is supported
    /// </summary>
    public bool IsVersionSupported(string version)
    {
        // Exact string match: "2", "2.0.0" or " 2.0" are rejected.
        return version == "2.1"
            || version == "2.0"
            || version == "1.0";
    }

    /// <summary>
    /// Normalize an export to the 1.0 structure
    /// </summary>
    public string MigrateToLatestVersion(string json, string currentVersion)
    {
        // 1.0 input is returned untouched, including legacy root-level data without a wrapper.
        if (currentVersion == "1.0")
        {
            // No migration needed for 1.0
            return json;
        }

        try
        {
            // Versions other than 2.0 and 2.1 skip the block below and reach the final return with
            // the input unchanged.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (currentVersion == "2.0" || currentVersion == "2.1")
            {
                // Extract only known properties
                if (root.TryGetProperty("data", out var data))
                {
                    // Rebuilds the wrapper from type, version and data only, so other top-level
                    // properties are dropped and version becomes "1.0". Example:
                    // {"type":"Offline","version":"2.1","data":{…},"extra":1} becomes
                    // {"type":"Offline","version":"1.0","data":{…}}.
                    var normalized = new JsonObject
                    {
                        ["type"] = root.TryGetProperty("type", out var type)
                            ? type.GetString() ?? "Offline"
                            : "Offline",
                        ["version"] = "1.0",
                        ["data"] = root.TryGetProperty("data", out var dataElem) ? JsonNode.Parse(dataElem.GetRawText()) : JsonNode.Parse(json)
                    };

                    return JsonSerializer.Serialize(normalized, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                }
                else
                {
                    // Data is at root level (old format)
                    return JsonSerializer.Serialize(new JsonObject
                    {
                        ["type"] = "Offline",
                        ["version"] = "1.0",
                        ["data"] = JsonNode.Parse(json)
                    }, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // On any parse failure the original text is returned, the same as when no migration
            // applies.
            _logger.LogWarning(ex, "Failed to migrate export to latest version");
        }

        return json;
    }
}
