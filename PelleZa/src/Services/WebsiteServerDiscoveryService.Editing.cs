/*
 * The website calls behind the Discover tab's editing and admin actions: adding and editing a
 * listing from the client, verifying, publishing and deleting it, its editors, the blacklist, the
 * admin's view of every list and group, and the signed-in user's roles. Writes go to
 * DiscoveryWriteBase, reads to DiscoveryReadBase and admin reads to AdminReadBase, through the same
 * authenticated helpers the groups, lists and reports of the .3 part use. Like those, every method
 * logs and swallows failures, returning false, null or a failed result.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using PelleZa.DataContracts;

namespace PelleZa.Services;

public partial class WebsiteServerDiscoveryService
{
    /// <summary>
    /// How old the last full sync may get before GetFullSyncReasonAsync asks for another one.
    /// </summary>
    private static readonly TimeSpan FullSyncInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// The website's snake_case JSON for the DataContracts rows (blacklist entries, editors).
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCaseJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Lists a new server on the website. Blank map and reboot fields are left out; the local
    /// reboot time ("HH:mm" today) is sent as UTC Unix milliseconds.
    /// </summary>
    public async Task<AddServerResult> AddServerFromClientAsync(
        string serverIp,
        int serverPort,
        string serverName,
        string? mapName,
        string? about,
        string? website,
        string? discord,
        string? serverType,
        bool hasAiEncounters,
        bool isRoleplay,
        long? wipeDate,
        string? selectedLanguage,
        int? serverGroupId,
        string? rebootTimeLocal,
        string? rebootIntervalMinutes,
        ulong? steamId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var payload = ServerFields(serverName, mapName, about, website, discord, serverType, hasAiEncounters, isRoleplay,
                wipeDate, selectedLanguage, serverGroupId, rebootTimeLocal, rebootIntervalMinutes);
            payload["server_ip"] = serverIp;
            payload["server_port"] = serverPort;

            var response = await PostAuthenticatedAsync($"{DiscoveryWriteBase}/servers/client", payload, steamId, cancellationToken: cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new AddServerResult { Success = false, ErrorMessage = ReadError(body, response) };

            var added = JsonSerializer.Deserialize<AddServerResponse>(body);
            return new AddServerResult
            {
                Success = added?.ok == true,
                ServerId = added?.id,
                RequiresApproval = added?.requires_approval == true,
                Verified = added?.verified == true,
                ErrorMessage = added?.ok == true ? null : ReadError(body, response)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add server {Ip}:{Port} to Discover", serverIp, serverPort);
            return new AddServerResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Edits a listing. Only the fields given (not null) are sent, so UpdateServerNameAsync can
    /// change the name alone. A client group, when given, is kept locally once the website accepts
    /// the edit, as is a new map name.
    /// </summary>
    public async Task<AddServerResult> UpdateServerFromClientAsync(
        int serverId,
        string? serverName,
        string? mapName,
        string? about,
        string? website,
        string? discord,
        string? serverType,
        bool? hasAiEncounters,
        bool? isRoleplay,
        long? wipeDate,
        string? selectedLanguage,
        int? serverGroupId,
        string? rebootTimeLocal,
        string? rebootIntervalMinutes,
        ulong? steamId = null,
        string? clientGroup = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var payload = ServerFields(serverName, mapName, about, website, discord, serverType, hasAiEncounters, isRoleplay,
                wipeDate, selectedLanguage, serverGroupId, rebootTimeLocal, rebootIntervalMinutes);
            var response = await PutAuthenticatedAsync($"{DiscoveryWriteBase}/servers/{serverId}/client", payload, steamId, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return new AddServerResult { Success = false, ErrorMessage = ReadError(body, response) };
            }

            if (mapName != null)
                await UpdateLocalDiscoveredServerMapAsync(serverId, mapName, cancellationToken);
            if (clientGroup != null)
                await UpdateLocalDiscoveredServerGroupAsync(serverId, clientGroup, cancellationToken);
            return new AddServerResult { Success = true, ServerId = serverId };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update Discover server {ServerId}", serverId);
            return new AddServerResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The listing fields shared by add and edit, with the website's names; null values are left
    /// out.
    /// </summary>
    private static Dictionary<string, object> ServerFields(
        string? serverName, string? mapName, string? about, string? website, string? discord, string? serverType,
        bool? hasAiEncounters, bool? isRoleplay, long? wipeDate, string? selectedLanguage, int? serverGroupId,
        string? rebootTimeLocal, string? rebootIntervalMinutes)
    {
        var fields = new Dictionary<string, object?>
        {
            ["friendly_name"] = serverName,
            ["map_name"] = mapName,
            ["about_text"] = about,
            ["website_url"] = website,
            ["discord_invite"] = discord,
            ["server_type"] = serverType,
            ["has_ai_encounters"] = hasAiEncounters,
            ["is_roleplay"] = isRoleplay,
            ["wipe_date"] = wipeDate,
            ["language"] = selectedLanguage,
            ["server_group_id"] = serverGroupId,
            ["reboot_time_utc"] = TimeSpan.TryParse(rebootTimeLocal?.Trim(), CultureInfo.InvariantCulture, out var local)
                ? new DateTimeOffset(DateTime.Now.Date.Add(local)).ToUnixTimeMilliseconds()
                : null,
            ["reboot_interval_minutes"] = int.TryParse(rebootIntervalMinutes, out var minutes) ? minutes : null
        };
        return fields.Where(f => f.Value != null).ToDictionary(f => f.Key, f => f.Value!);
    }

    /// <summary>
    /// The website's error text ({"error": "..."}) or, without one, the HTTP status.
    /// </summary>
    private static string ReadError(string body, HttpResponseMessage response)
    {
        try
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(body)?.error;
            if (!string.IsNullOrWhiteSpace(error))
                return error;
        }
        catch (JsonException)
        {
            // Not JSON: the status below says enough.
        }
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
    }

    public Task<bool> VerifyServerAsync(int serverId, ulong? steamId = null, CancellationToken cancellationToken = default)
        => PostServerActionAsync(serverId, "verify", steamId, cancellationToken);

    public Task<bool> UnverifyServerAsync(int serverId, ulong? steamId = null, CancellationToken cancellationToken = default)
        => PostServerActionAsync(serverId, "unverify", steamId, cancellationToken);

    /// <summary>
    /// Makes a draft listing live.
    /// </summary>
    public Task<bool> PublishServerAsync(int serverId, ulong? steamId = null, CancellationToken cancellationToken = default)
        => PostServerActionAsync(serverId, "publish", steamId, cancellationToken);

    private async Task<bool> PostServerActionAsync(int serverId, string action, ulong? steamId, CancellationToken cancellationToken)
    {
        try
        {
            var response = await PostAuthenticatedAsync($"{DiscoveryWriteBase}/servers/{serverId}/client/{action}", null, steamId, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to {Action} server {ServerId}: HTTP {StatusCode}", action, serverId, response.StatusCode);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to {Action} server {ServerId}", action, serverId);
            return false;
        }
    }

    public async Task<bool> DeleteServerAsync(int serverId, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await DeleteAuthenticatedAsync($"{DiscoveryWriteBase}/servers/{serverId}/client", steamId, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Failed to delete server {ServerId}: HTTP {StatusCode}", serverId, response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete server {ServerId}", serverId);
            return false;
        }
    }

    /// <summary>
    /// Blacklists a creator ("steam_user"), an address ("server_ip"), a list ("server_list") or a
    /// group ("server_group") by its value.
    /// </summary>
    public async Task<bool> BlacklistEntityAsync(string entityType, string entityValue, string reason, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/blacklist/client",
                new { entity_type = entityType, entity_value = (entityValue ?? string.Empty).Trim(), reason },
                steamId,
                cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Failed to blacklist {Type} {Value}: HTTP {StatusCode}", entityType, entityValue, response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to blacklist {Type} {Value}", entityType, entityValue);
            return false;
        }
    }

    /// <summary>
    /// The blacklist, or null when the website refuses (not an admin) or cannot be reached.
    /// </summary>
    public Task<List<BlacklistItem>?> GetBlacklistAsync(ulong? steamId = null, CancellationToken cancellationToken = default)
        => GetItemsAsync<BlacklistItem>($"{AdminReadBase}/blacklist", steamId, cancellationToken);

    public async Task<bool> RemoveBlacklistItemAsync(int id, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await DeleteAuthenticatedAsync($"{DiscoveryWriteBase}/blacklist/{id}/client", steamId, cancellationToken: cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove blacklist entry {Id}", id);
            return false;
        }
    }

    public Task<List<AdminListInfo>?> GetAllListsAdminAsync(ulong? steamId = null, CancellationToken cancellationToken = default)
        => GetItemsAsync<AdminListInfo>($"{AdminReadBase}/lists", steamId, cancellationToken);

    public Task<List<AdminGroupInfo>?> GetAllGroupsAdminAsync(ulong? steamId = null, CancellationToken cancellationToken = default)
        => GetItemsAsync<AdminGroupInfo>($"{AdminReadBase}/groups", steamId, cancellationToken);

    public async Task<IEnumerable<EditorItem>?> GetServerEditorsAsync(int serverId, ulong? steamId = null, CancellationToken cancellationToken = default)
        => await GetItemsAsync<EditorItem>($"{DiscoveryReadBase}/servers/{serverId}/client/editors", steamId, cancellationToken);

    /// <summary>
    /// Adds an editor by Steam ID; returns the new editor, or null when the website refuses (for
    /// example when the Steam ID already edits this server).
    /// </summary>
    public async Task<EditorItem?> AddServerEditorAsync(int serverId, string editorSteamId, string editorName, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/servers/{serverId}/client/editors",
                new { editor_steam_id = editorSteamId, editor_name = editorName },
                steamId,
                cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadFromJsonAsync<EditorItem>(SnakeCaseJson, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add an editor to server {ServerId}", serverId);
            return null;
        }
    }

    public async Task<bool> RemoveServerEditorAsync(int serverId, int editorId, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await DeleteAuthenticatedAsync($"{DiscoveryWriteBase}/servers/{serverId}/client/editors/{editorId}", steamId, cancellationToken: cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove editor {EditorId} from server {ServerId}", editorId, serverId);
            return false;
        }
    }

    /// <summary>
    /// The signed-in user's roles on the website, or null without a sign-in (unless allowPrompt
    /// lets it sign in) or when the website cannot be reached.
    /// </summary>
    public async Task<AdminPermissionsResponse?> CheckAdminPermissionsAsync(ulong steamId, bool allowPrompt = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await GetAuthenticatedAsync($"{DiscoveryReadBase}/client/permissions", steamId, allowPrompt, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadFromJsonAsync<AdminPermissionsResponse>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Admin permission check failed");
            return null;
        }
    }

    /// <summary>
    /// GETs {"items": [...]} from an authenticated endpoint; null on any failure.
    /// </summary>
    private async Task<List<T>?> GetItemsAsync<T>(string endpoint, ulong? steamId, CancellationToken cancellationToken)
    {
        try
        {
            var response = await GetAuthenticatedAsync(endpoint, steamId, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET {Endpoint} failed: HTTP {StatusCode}", endpoint, response.StatusCode);
                return null;
            }
            var payload = await response.Content.ReadFromJsonAsync<ItemsResponse<T>>(SnakeCaseJson, cancellationToken);
            return payload?.Items ?? new List<T>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GET {Endpoint} failed", endpoint);
            return null;
        }
    }

    // ───────────── Website responses ─────────────

    public class AdminPermissionsResponse
    {
        [JsonPropertyName("has_admin_permissions")] public bool HasAdminPermissions { get; set; }
        [JsonPropertyName("is_super_user")] public bool IsSuperUser { get; set; }
        [JsonPropertyName("is_admin")] public bool IsAdmin { get; set; }
    }

    public class AuthEligibilityResponse
    {
        [JsonPropertyName("eligible")] public bool? Eligible { get; set; }
    }

    public class ClientAuthInitResponse
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("auth_url")] public string? AuthUrl { get; set; }
    }

    public class ClientAuthStatusResponse
    {
        [JsonPropertyName("authenticated")] public bool Authenticated { get; set; }
        [JsonPropertyName("steam_id")] public string? SteamId { get; set; }
    }

    public class LanguagesResponse
    {
        [JsonPropertyName("languages")] public List<string>? Languages { get; set; }
    }

    public class DiscoverServerGroupInfo
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("group_name")] public string GroupName { get; set; } = string.Empty;
        [JsonPropertyName("created_by_steam_id")] public string CreatedBySteamId { get; set; } = string.Empty;
        [JsonPropertyName("created_at")] public long CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public long UpdatedAt { get; set; }
    }

    public class GetServerGroupsResponse
    {
        [JsonPropertyName("groups")] public List<DiscoverServerGroupInfo>? Groups { get; set; }
    }

    public class CreateGroupResponse
    {
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("group_name")] public string? GroupName { get; set; }
    }

    public class DeleteGroupResponse
    {
        [JsonPropertyName("cleared_server_ids")] public List<int>? ClearedServerIds { get; set; }
    }

    /// <summary>
    /// A shared server list. DisplayName is what the lists dialog shows: the admin alias when one
    /// is set, else the list's name.
    /// </summary>
    public class DiscoverServerListInfo
    {
        [JsonPropertyName("list_id")] public string ListId { get; set; } = string.Empty;
        [JsonPropertyName("list_name")] public string ListName { get; set; } = string.Empty;
        [JsonPropertyName("admin_alias")] public string? AdminAlias { get; set; }
        [JsonPropertyName("created_by_steam_id")] public string CreatedBySteamId { get; set; } = string.Empty;
        [JsonPropertyName("created_at")] public long CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public long UpdatedAt { get; set; }
        [JsonPropertyName("is_owner")] public bool IsOwner { get; set; }
        [JsonPropertyName("is_subscribed")] public bool IsSubscribed { get; set; }
        public string DisplayName => string.IsNullOrWhiteSpace(AdminAlias) ? ListName : AdminAlias!;
    }

    public class ListListsResponse
    {
        [JsonPropertyName("lists")] public List<DiscoverServerListInfo>? Lists { get; set; }
    }

    /// <summary>
    /// The search reply, read field by field (names as the website writes them).
    /// </summary>
    public class ClientListsResponse
    {
        public List<ResolveListResponse>? lists { get; set; }
    }

    public class ResolveListResponse
    {
        public string? list_id { get; set; }
        public string? list_name { get; set; }
        public string? admin_alias { get; set; }
        public string? created_by_steam_id { get; set; }
        public bool is_owner { get; set; }
        public bool is_subscribed { get; set; }
        public long created_at { get; set; }
        public long updated_at { get; set; }
    }

    public class CreateListResponse
    {
        public bool? ok { get; set; }
        public string? list_id { get; set; }
    }

    public class DiscoverServerListEntries
    {
        [JsonPropertyName("server_ids")] public List<int>? ServerIds { get; set; }
    }

    public class ItemsResponse<T>
    {
        public List<T>? Items { get; set; }
    }
}
