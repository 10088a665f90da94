/*
 * Describes the JSON data exchanged with the server listing service, along with the models the app
 * passes around. Response properties map to service fields through JsonPropertyName attributes or,
 * without one, through names spelled exactly like the JSON fields. Two converters let the
 * add-server response accept true/false given as JSON booleans, numbers or strings. Listing items
 * arrive as ServerApiItem entries inside AllServersResponse, while AddServerResult,
 * DiscoveredServerListing and the export types are plain holders with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services
{
    /// <summary>
    /// Result of add server operation
    /// </summary>
    public class AddServerResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// ServerId is nullable so a result can carry no id, while the two flags here have no null
        /// state, unlike their counterparts in AddServerResponse.
        /// </summary>
        public long? ServerId { get; set; }
        public bool RequiresApproval { get; set; }
        public bool Verified { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Response model for add server API
    /// </summary>
    internal class AddServerResponse
    {
        /// <summary>
        /// Lowercase property names match the JSON field names, which the default serializer
        /// compares case-sensitively; a null ok reads as false through BoolConverter.
        /// </summary>
        [JsonConverter(typeof(Services.BoolConverter))]
        public bool ok { get; set; }
        /// <summary>
        /// Read as a long, so a JSON number with a fraction fails deserialization.
        /// </summary>
        public long? id { get; set; }
        /// <summary>
        /// NullableBoolConverter keeps null distinct from false, so a null requires_approval stays
        /// null.
        /// </summary>
        [JsonConverter(typeof(Services.NullableBoolConverter))]
        public bool? requires_approval { get; set; }
        [JsonConverter(typeof(Services.NullableBoolConverter))]
        public bool? verified { get; set; }
    }

    internal class AllServersResponse
    {
        /// <summary>
        /// Without a converter, is_admin must be a JSON boolean; a number or string such as 1 or
        /// "true" makes deserialization throw.
        /// </summary>
        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }
        
        [JsonPropertyName("servers")]
        public List<ServerApiItem> Servers { get; set; } = new();
    }

    // DTO for server API items (matching the API response structure)
    internal class ServerApiItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        
        /// <summary>
        /// Defaults in this class apply only when a field is absent; an explicit null still
        /// overwrites a non-nullable string property with null.
        /// </summary>
        [JsonPropertyName("server_ip")]
        public string ServerIp { get; set; } = string.Empty;
        
        [JsonPropertyName("server_port")]
        public int ServerPort { get; set; }
        
        [JsonPropertyName("friendly_name")]
        public string FriendlyName { get; set; } = string.Empty;
        
        [JsonPropertyName("about_text")]
        public string AboutText { get; set; } = string.Empty;

        [JsonPropertyName("map_name")]
        public string? MapName { get; set; }
        
        [JsonPropertyName("website_url")]
        public string WebsiteUrl { get; set; } = string.Empty;
        
        [JsonPropertyName("discord_invite")]
        public string DiscordInvite { get; set; } = string.Empty;
        
        [JsonPropertyName("server_type")]
        public string ServerType { get; set; } = "PvP";
        
        [JsonPropertyName("language")]
        public string Language { get; set; } = "English";
        
        /// <summary>
        /// The bool fields here use default handling, so they accept only JSON true or false,
        /// unlike the converter-backed fields above.
        /// </summary>
        [JsonPropertyName("has_ai_encounters")]
        public bool HasAiEncounters { get; set; }
        
        [JsonPropertyName("is_roleplay")]
        public bool IsRoleplay { get; set; }

        [JsonPropertyName("wipe_date")]
        public long? WipeDate { get; set; }

        /// <summary>
        /// This key is camelCase, unlike the snake_case keys around it, and the attribute has to
        /// keep that exact spelling to bind.
        /// </summary>
        [JsonPropertyName("dlcFlags")]
        public int DlcFlags { get; set; }

        [JsonPropertyName("query_port")]
        public int? QueryPort { get; set; }

        [JsonPropertyName("server_group")]
        public string ServerGroup { get; set; } = string.Empty;
        
        [JsonPropertyName("country_code")]
        public string? CountryCode { get; set; }
        
        [JsonPropertyName("server_group_id")]
        public int? ServerGroupId { get; set; }
        
        [JsonPropertyName("added_date")]
        public long AddedDate { get; set; }
        
        [JsonPropertyName("updated_date")]
        public long UpdatedDate { get; set; }
        
        [JsonPropertyName("is_live")]
        public bool IsLive { get; set; }
        
        [JsonPropertyName("is_verified")]
        public bool IsVerified { get; set; }
        
        [JsonPropertyName("verified_at")]
        public long? VerifiedAt { get; set; }
        
        [JsonPropertyName("added_by_steam_id")]
        public string? AddedBySteamId { get; set; }
        
        [JsonPropertyName("created_by_steam_id")]
        public string? CreatedBySteamId { get; set; }
        
        [JsonPropertyName("owner_steam_id")]
        public string? OwnerSteamId { get; set; }
        
        [JsonPropertyName("last_online_at")]
        public long? LastOnlineAt { get; set; }
        
        [JsonPropertyName("consecutive_offline_days")]
        public int ConsecutiveOfflineDays { get; set; }
        
        [JsonPropertyName("is_editor")]
        public bool IsEditor { get; set; }
        
        [JsonPropertyName("reboot_time_utc")]
        public long? RebootTimeUtc { get; set; }

        [JsonPropertyName("reboot_interval_minutes")]
        public int? RebootIntervalMinutes { get; set; }

        [JsonPropertyName("mods")]
        public List<ModExportItem>? Mods { get; set; }
    }

    public class ModExportItem
    {
        /// <summary>
        /// Mod ids are longs, while a server's Id is an int.
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
    
    // JSON converter to handle boolean, integer and string values for nullable bool fields
    internal class NullableBoolConverter : JsonConverter<bool?>
    {
        /// <summary>
        /// Accepts true, false, null (kept as null), numbers (any nonzero value is true) and
        /// strings; any other token, such as an object or array, throws JsonException.
        /// </summary>
        public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.True)
                return true;
            if (reader.TokenType == JsonTokenType.False)
                return false;
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            // GetInt32 needs a whole number in int range, so a value like 1.5 or 3000000000 throws
            // instead of reading as true.
            if (reader.TokenType == JsonTokenType.Number)
                return reader.GetInt32() != 0;
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString();
                // Only "true" in any letter case or exactly "1" gives true; strings such as "yes",
                // "0", "" or " true" with spaces give false.
                return str?.ToLowerInvariant() == "true" || str == "1";
            }
            throw new JsonException($"Cannot convert {reader.TokenType} to boolean");
        }

        public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
        {
            // Writes a plain boolean or a JSON null, never a number or string, so output may
            // differ in form from what was read.
            if (value.HasValue)
                writer.WriteBooleanValue(value.Value);
            else
                writer.WriteNullValue();
        }
    }
    
    // JSON converter for non-nullable bool
    internal class BoolConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.True)
                return true;
            if (reader.TokenType == JsonTokenType.False)
                return false;
            // Unlike the nullable converter, a JSON null reads as false here, because the
            // non-nullable property has no state for it.
            if (reader.TokenType == JsonTokenType.Null)
                return false;
            if (reader.TokenType == JsonTokenType.Number)
                return reader.GetInt32() != 0;
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString();
                // String and number rules match NullableBoolConverter, so "1" and "TRUE" both give
                // true.
                return str?.ToLowerInvariant() == "true" || str == "1";
            }
            throw new JsonException($"Cannot convert {reader.TokenType} to boolean");
        }

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            // Always writes a JSON boolean, whatever form the value had when read.
            writer.WriteBooleanValue(value);
        }
    }

    internal class ErrorResponse
    {
        /// <summary>
        /// The lowercase name binds to an error field under default case-sensitive matching.
        /// </summary>
        public string? error { get; set; }
    }

    /// <summary>
    /// Model for discovered server information
    /// </summary>
    public class DiscoveredServerListing
    {
        public string ServerIp { get; set; } = string.Empty;
        public int ServerPort { get; set; }
        public string FriendlyName { get; set; } = string.Empty;
        public string AboutText { get; set; } = string.Empty;

        public string WebsiteUrl { get; set; } = string.Empty;
        public string DiscordInvite { get; set; } = string.Empty;
        public string ServerType { get; set; } = "PvP";
        public string Language { get; set; } = "English";
        public bool HasAiEncounters { get; set; }
        public string ServerGroup { get; set; } = string.Empty;
        public bool IsVerified { get; set; }
        /// <summary>
        /// These are DateTime values, while the matching fields in ServerApiItem are long numbers;
        /// no conversion between them happens in these types.
        /// </summary>
        public DateTime AddedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public DateTime? VerifiedAt { get; set; }
    }

    internal class ServerDiscoveryExport
    {
        /// <summary>
        /// Version and GeneratedAt carry no JSON name attributes, so they bind through the
        /// serializer's naming options, which default to the names as written.
        /// </summary>
        public int Version { get; set; }
        public long GeneratedAt { get; set; }
        public List<ServerExportItem> Servers { get; set; } = new List<ServerExportItem>();
    }

    internal class ExportMetadata
    {
        public long Timestamp { get; set; }
        public string Hash { get; set; } = string.Empty;
    }
}
