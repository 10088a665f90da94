/*
 * Converts server records to and from a versioned JSON envelope of type, version and data, and
 * builds file names for exports. CreateServerExportJson writes the envelope with the password
 * Base64-encoded and the version type as its name. ParseServerImportData accepts either that
 * envelope or its inner data object. It reads each field by camelCase name, then by PascalCase
 * name, decodes the password and fills in defaults. File loading, saving, formatting and envelope
 * parsing are handed on unchanged to ProfileImportExportService.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Handles JSON import/export operations for servers with versioned file format support.
/// </summary>
public class ServerImportExportService
{
    private readonly ProfileImportExportService _profileImportExportService;
    private readonly ILogger<ServerImportExportService> _logger;

    /// <summary>
    /// Written into the version field of every envelope CreateServerExportJson produces;
    /// ParseServerImportData neither reads nor checks it.
    /// </summary>
    public const string ExportFormatVersion = "3";

    public ServerImportExportService(
        ProfileImportExportService profileImportExportService,
        ILogger<ServerImportExportService> logger)
    {
        _profileImportExportService = profileImportExportService ?? throw new ArgumentNullException(nameof(profileImportExportService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Encodes a password for export JSON using Base64.
    /// </summary>
    public string EncodePassword(string password)
    {
        // Null or empty input returns an empty string instead of an encoded empty value.
        if (string.IsNullOrEmpty(password))
            return string.Empty;
        
        try
        {
            var bytes = Encoding.UTF8.GetBytes(password);
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to encode password");
            // If encoding throws, the password comes back as given and the failure is only logged.
            return password;
        }
    }

    /// <summary>
    /// Decodes a password from export JSON.
    /// </summary>
    public string DecodePassword(string encodedPassword)
    {
        if (string.IsNullOrEmpty(encodedPassword))
            return string.Empty;

        try
        {
            // Text that is not valid Base64 throws here, and the catch returns it unchanged, so a
            // file holding a plain-text password still imports that text.
            var bytes = Convert.FromBase64String(encodedPassword);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decode password, treating as plain text");
            return encodedPassword;
        }
    }

    /// <summary>
    /// Creates a safe filename from a server name by removing invalid characters.
    /// </summary>
    public string CreateSafeFileName(string serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
            return "server";
        
        // The invalid set comes from the running platform, so the same name can map differently
        // elsewhere. Each invalid character becomes an underscore; for example, "A/B" becomes
        // "A_B".
        var invalidChars = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(serverName.Length);
        
        foreach (var ch in serverName)
        {
            if (Array.Exists(invalidChars, invalidChar => invalidChar == ch))
                sb.Append('_');
            else
                sb.Append(ch);
        }
        
        // Trimming happens after replacement, so leading and trailing spaces go but underscores
        // made from invalid characters stay.
        var result = sb.ToString().Trim();
        
        if (string.IsNullOrWhiteSpace(result))
            return "server";
        
        // A 250-character name, for example, keeps only its first 200 characters.
        if (result.Length > 200)
            result = result.Substring(0, 200);
        
        return result;
    }

    /// <summary>
    /// Generates a default export filename for a server.
    /// </summary>
    public string GetDefaultExportFileName(string serverName, string ipAddress, int gamePort)
    {
        var safeName = CreateSafeFileName(serverName);
        // Uses local time, with hyphens instead of colons in the time part. The result has the
        // form name_ip_port_stamp.zmb.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var safeIp = string.Join("_", (ipAddress ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
        return $"{safeName}_{safeIp}_{gamePort}_{timestamp}.zmb";
    }

    /// <summary>
    /// Loads a server export file from disk.
    /// </summary>
    public async Task<string> LoadFromFileAsync(string filePath)
    {
        return await _profileImportExportService.LoadFromFileAsync(filePath);
    }

    /// <summary>
    /// Saves server export JSON to a file.
    /// </summary>
    public async Task SaveToFileAsync(string filePath, string json)
    {
        await _profileImportExportService.SaveToFileAsync(filePath, json);
    }

    /// <summary>
    /// Gets the last export directory path.
    /// </summary>
    public string GetLastExportDirectory()
    {
        return _profileImportExportService.GetLastExportDirectory();
    }

    /// <summary>
    /// Parses a server export file and extracts the envelope metadata and server data.
    /// </summary>
    public (string type, string version, JsonElement data) ParseExportFile(string json)
    {
        return _profileImportExportService.ParseExportFile(json);
    }

    /// <summary>
    /// Formats raw JSON text.
    /// </summary>
    public string FormatJson(string json)
    {
        return _profileImportExportService.FormatJson(json);
    }

    /// <summary>
    /// Creates an export envelope for a server with proper format and version information.
    /// </summary>
    public string CreateServerExportJson(ServerExportRecord record)
    {
        // An empty or null password is exported as null rather than as an encoded empty string.
        var encodedPassword = !string.IsNullOrEmpty(record.Password) 
            ? EncodePassword(record.Password)
            : null;

        // Property names are already camelCase, which matches the first names
        // ParseServerImportData tries. The version type is written by name so that Enum.TryParse
        // can read it back on import.
        var serverData = new
        {
            name = record.Name,
            ipAddress = record.IpAddress,
            gamePort = record.GamePort,
            queryPort = record.QueryPort,
            password = encodedPassword,
            dayZVersionType = record.DayZVersionType.ToString(),
            websiteUrl = record.WebsiteUrl,
            discordInvite = record.DiscordInvite,
            groupName = record.GroupName,
            lastRebootAt = record.LastRebootAt,
            rebootIntervalMinutes = record.RebootIntervalMinutes,
            rebootBaseTimeLocal = record.RebootBaseTimeLocal,
            showRebootAsCountdown = record.ShowRebootAsCountdown
        };

        // This type, version and data wrapper is the shape ParseServerImportData unwraps through
        // its data property.
        var envelope = new
        {
            type = "Server",
            version = ExportFormatVersion,
            data = serverData
        };

        // The options do not ignore nulls, so null members such as an absent password are still
        // written as null.
        return JsonSerializer.Serialize(envelope, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Parses the inner server data from an export envelope.
    /// </summary>
    public ServerExportRecord ParseServerImportData(JsonElement data)
    {
        // Callers may pass the whole envelope or just its data object. An object with an
        // object-valued data property is unwrapped; otherwise the element is used as it is.
        var serverData = data;
        if (data.ValueKind == JsonValueKind.Object && 
            data.TryGetProperty("data", out var dataProp) && 
            dataProp.ValueKind == JsonValueKind.Object)
        {
            serverData = dataProp;
        }

        // Arrays, strings and other non-objects yield a new ServerExportRecord with no properties
        // set here.
        if (serverData.ValueKind != JsonValueKind.Object)
        {
            return new ServerExportRecord();
        }

        string? password = GetString(serverData, "password", "Password");
        // A missing version type reads as Retail. Parsing ignores case, so "retail" also works;
        // text that matches no member gives the enum's default value.
        var dayZVersionTypeString = GetString(serverData, "dayZVersionType", "DayZVersionType") ?? "Retail";

        // Missing or non-numeric ports default to 2302 for the game port and 2303 for the query
        // port. Other absent fields stay null, except the IP address, which becomes empty, and the
        // countdown flag, which becomes false.
        return new ServerExportRecord
        {
            Name = GetString(serverData, "name", "Name"),
            IpAddress = GetString(serverData, "ipAddress", "IpAddress") ?? string.Empty,
            GamePort = GetInt(serverData, "gamePort", "GamePort") ?? 2302,
            QueryPort = GetInt(serverData, "queryPort", "QueryPort") ?? 2303,
            Password = !string.IsNullOrEmpty(password) ? DecodePassword(password) : null,
            DayZVersionType = Enum.TryParse<DayZVersionType>(dayZVersionTypeString, true, out var versionType) 
                ? versionType 
                : default,
            WebsiteUrl = GetString(serverData, "websiteUrl", "WebsiteUrl"),
            DiscordInvite = GetString(serverData, "discordInvite", "DiscordInvite"),
            GroupName = GetString(serverData, "groupName", "GroupName"),
            LastRebootAt = GetDateTime(serverData, "lastRebootAt", "LastRebootAt"),
            RebootIntervalMinutes = GetInt(serverData, "rebootIntervalMinutes", "RebootIntervalMinutes"),
            RebootBaseTimeLocal = GetString(serverData, "rebootBaseTimeLocal", "RebootBaseTimeLocal"),
            ShowRebootAsCountdown = GetBool(serverData, "showRebootAsCountdown", "ShowRebootAsCountdown") ?? false
        };
    }

    // Helper methods for JSON parsing
    private static string? GetString(JsonElement element, string camelCase, string pascalCase)
    {
        // The camelCase name wins when both spellings exist. A property of the wrong kind, such as
        // a number under name, counts as absent, and the PascalCase name is tried next. Lookups
        // are case-sensitive, so other spellings are not found.
        if (element.TryGetProperty(camelCase, out var camelValue) && camelValue.ValueKind == JsonValueKind.String)
            return camelValue.GetString();
        if (element.TryGetProperty(pascalCase, out var pascalValue) && pascalValue.ValueKind == JsonValueKind.String)
            return pascalValue.GetString();
        return null;
    }

    private static int? GetInt(JsonElement element, string camelCase, string pascalCase)
    {
        // Only JSON numbers are read, so a quoted "2302" counts as absent.
        if (element.TryGetProperty(camelCase, out var camelValue) && camelValue.ValueKind == JsonValueKind.Number)
            return camelValue.GetInt32();
        if (element.TryGetProperty(pascalCase, out var pascalValue) && pascalValue.ValueKind == JsonValueKind.Number)
            return pascalValue.GetInt32();
        return null;
    }

    private static bool? GetBool(JsonElement element, string camelCase, string pascalCase)
    {
        // Follows the same order as GetString: the first spelling that holds a JSON true or false
        // decides. Other kinds, such as the string "true", are skipped.
        foreach (var name in new[] { camelCase, pascalCase })
        {
            if (element.TryGetProperty(name, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False)
                    return prop.GetBoolean();
            }
        }
        return null;
    }

    private static DateTime? GetDateTime(JsonElement element, string camelCase, string pascalCase)
    {
        var str = GetString(element, camelCase, pascalCase);
        if (str == null) return null;
        // RoundtripKind keeps the kind written in the text, so a trailing Z yields a UTC value.
        // Text that does not parse gives null rather than an error.
        return DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
    }
}
