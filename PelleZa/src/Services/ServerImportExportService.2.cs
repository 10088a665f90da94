using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;
using System.IO;

namespace PelleZa.Services;

/// <summary>
/// Service for importing and exporting server configurations.
/// </summary>
public class ServerImportExportService
{
    private readonly ProfileImportExportService _profileImportExportService;
    private readonly ILogger<ServerImportExportService> _logger;

    public ServerImportExportService(
        ProfileImportExportService profileImportExportService,
        ILogger<ServerImportExportService> logger)
    {
        _profileImportExportService = profileImportExportService ?? throw new ArgumentNullException(nameof(profileImportExportService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Encodes a password using Base64 encoding (obfuscation only, not encryption).
    /// </summary>
    public string EncodePassword(string password)
    {
        // Null or empty input yields an empty string, never null.
        if (string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }
        try
        {
            // Base64 of UTF-8 bytes, for example "abc" becomes "YWJj". Anyone can reverse it.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to encode password");
            // On failure the plain password is returned, so the exported value may be unencoded.
            return password; // Return original if encoding fails
        }
    }

    /// <summary>
    /// Decodes a password from Base64 encoding.
    /// </summary>
    public string DecodePassword(string encodedPassword)
    {
        if (string.IsNullOrEmpty(encodedPassword))
        {
            return string.Empty;
        }
        try
        {
            // Input that is not valid Base64 throws here and falls through to the catch.
            // Plain-text passwords in hand-edited files still import as long as they are not valid
            // Base64 themselves.
            var bytes = Convert.FromBase64String(encodedPassword);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decode password, treating as plain text");
            // A plain-text password that happens to be valid Base64 would be decoded to different
            // text.
            return encodedPassword; // Return original if decoding fails (might be plain text)
        }
    }

    /// <summary>
    /// Creates a safe filename from server name by removing invalid characters.
    /// </summary>
    public string CreateSafeFileName(string serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
        {
            return "server";
        }
        
        // Invalid filename characters: < > : " / \ | ? *
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeName = new StringBuilder(serverName.Length);
        
        foreach (var c in serverName)
        {
            if (invalidChars.Contains(c))
            {
                safeName.Append('_');
            }
            else
            {
                safeName.Append(c);
            }
        }
        
        // Trim runs after replacement, so a name made only of spaces or invalid characters turned
        // to underscores is handled differently: underscores survive, spaces do not.
        var result = safeName.ToString().Trim();
        
        // Ensure it's not empty and doesn't exceed reasonable length
        if (string.IsNullOrWhiteSpace(result))
        {
            result = "server";
        }
        
        // Limit length to 200 characters (leaving room for directory path and extension in 260 char MAX_PATH)
        if (result.Length > 200)
        {
            // The name is cut at 200 UTF-16 code units. This can split a surrogate pair.
            result = result.Substring(0, 200);
        }
        
        return result;
    }

    /// <summary>
    /// Gets the default filename for export based on server name, IP, port, and timestamp.
    /// </summary>
    public string GetDefaultExportFileName(string serverName, string ipAddress, int gamePort)
    {
        var safeName = CreateSafeFileName(serverName);
        // Local time with dashes instead of colons keeps the name valid on Windows, for example
        // "2024-05-01_13-07-09".
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Colons in the IP (IPv6) are replaced with underscores so the file name stays valid on
        // Windows.
        var safeIp = ipAddress?.Replace(':', '_');
        return $"{safeName}_{safeIp}_{gamePort}_{timestamp}.zmb";
    }

    /// <summary>
    /// Loads JSON from a file.
    /// </summary>
    public async Task<string> LoadFromFileAsync(string filePath)
    {
        return await _profileImportExportService.LoadFromFileAsync(filePath);
    }

    /// <summary>
    /// Saves JSON to a file.
    /// </summary>
    public async Task SaveToFileAsync(string filePath, string json)
    {
        await _profileImportExportService.SaveToFileAsync(filePath, json);
    }

    /// <summary>
    /// Gets the last export directory.
    /// </summary>
    public string GetLastExportDirectory()
    {
        return _profileImportExportService.GetLastExportDirectory();
    }

    /// <summary>
    /// Parses a .zmb export file and returns the type, version, and data JsonElement.
    /// </summary>
    public (string type, string version, JsonElement data) ParseExportFile(string json)
    {
        return _profileImportExportService.ParseExportFile(json);
    }

    /// <summary>
    /// Formats JSON for display with indentation.
    /// </summary>
    public string FormatJson(string json)
    {
        return _profileImportExportService.FormatJson(json);
    }

    /// <summary>
    /// Creates a .zmb export file content for a server.
    /// </summary>
    public string CreateServerExportJson(
        string ipAddress,
        int gamePort,
        int queryPort,
        string? password,
        DayZVersionType dayZVersionType)
    {
        var data = new
        {
            ipAddress,
            gamePort,
            queryPort,
            password = !string.IsNullOrEmpty(password) ? EncodePassword(password) : null,
            dayZVersionType = dayZVersionType.ToString()
        };

        // The envelope type and version here must match what ParseExportFile and the registered
        // ImportType "Server" expect.
        var exportData = new
        {
            type = "Server",
            version = "1.0",
            data
        };

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        return JsonSerializer.Serialize(exportData, options);
    }

    /// <summary>
    /// Parses server import data from a JsonElement (after file is loaded and parsed).
    /// </summary>
    public (string ipAddress, int gamePort, int queryPort, string? password, DayZVersionType dayZVersionType) ParseServerImportData(JsonElement data)
    {
        // Helper to get property with fallback to PascalCase (for backward compatibility with older exports)
        static int? GetPropertyInt(JsonElement element, string camelCase, string pascalCase)
        {
            // The camelCase spelling wins when both are present. Non-number values fall through to
            // the next spelling and then to the default. GetInt32 throws on numbers outside the
            // int range or with fractions.
            if (element.TryGetProperty(camelCase, out var camelProp) && camelProp.ValueKind == JsonValueKind.Number)
            {
                return camelProp.GetInt32();
            }
            if (element.TryGetProperty(pascalCase, out var pascalProp) && pascalProp.ValueKind == JsonValueKind.Number)
            {
                return pascalProp.GetInt32();
            }
            return null;
        }

        // Handle nested structure - data might be nested under "data" key
        JsonElement actualData = data;
        // Either the whole envelope or just its data object may be passed in. A server object with
        // its own "data" property would be misread.
        if (data.TryGetProperty("data", out var nestedData))
        {
            actualData = nestedData;
        }

        // A missing IP becomes an empty string rather than failing, so the caller must check it.
        var ipAddress = GetPropertyString(actualData, "ipAddress", "IpAddress") ?? string.Empty;
        // Missing ports fall back to 2302 for the game port and 2303 for the query port.
        var gamePort = GetPropertyInt(actualData, "gamePort", "GamePort") ?? 2302;
        var queryPort = GetPropertyInt(actualData, "queryPort", "QueryPort") ?? 2303;
        
        var encodedPassword = GetPropertyString(actualData, "password", "Password");
        var password = !string.IsNullOrEmpty(encodedPassword) 
            ? DecodePassword(encodedPassword) 
            : null;
        
        var versionTypeStr = GetPropertyString(actualData, "dayZVersionType", "DayZVersionType") ?? "Retail";
        // Parsing ignores case, and unknown names fall back to Retail. Enum.TryParse also accepts
        // numeric strings, even undefined values.
        var dayZVersionType = Enum.TryParse<DayZVersionType>(versionTypeStr, true, out var parsedVersion)
            ? parsedVersion
            : DayZVersionType.Retail;

        return (ipAddress, gamePort, queryPort, password, dayZVersionType);
    }

    /// <summary>
    /// Helper function to get a string property from JsonElement.
    /// </summary>
    internal static string? GetPropertyString(JsonElement element, string camelCase, string pascalCase)
    {
        // Unlike GetPropertyInt, this does not check the value kind. GetString throws on numbers
        // or objects, and a JSON null returns null.
        if (element.TryGetProperty(camelCase, out var camelProp))
        {
            return camelProp.GetString();
        }
        if (element.TryGetProperty(pascalCase, out var pascalProp))
        {
            return pascalProp.GetString();
        }
        return null;
    }
}
