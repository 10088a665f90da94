/*
 * Wraps the website's discovery API for groups, shared server lists, reports and renames. Three
 * private helpers, for PUT, DELETE and GET, add the player ID, client secret and, where available,
 * an install hash to each request. The public methods build the endpoints and payloads on top of
 * those helpers and PostAuthenticatedAsync. Languages, group listing and list resolving call
 * _httpClient directly and send no credentials. Every async public method catches all exceptions,
 * logs them and returns false, null or a default, so callers never see a throw. Group deletion
 * also edits the local database, and list creation records a quota in LastCreateListLimit.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Web;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;
using PelleZa.Data.Entities;

namespace PelleZa.Services;

/// <summary>
/// HTTP client for the Welvaren server discovery API.
/// </summary>
public partial class WebsiteServerDiscoveryService
{
    private async Task<HttpResponseMessage> PutAuthenticatedAsync(
        string endpoint,
        object? payload,
        ulong? steamId = null,
        bool allowPrompt = false,
        CancellationToken cancellationToken = default)
    {
        // When GetAuthenticatedCredentials returns no value, this throws before any network call.
        // The public callers catch it and report failure.
        var credentials = GetAuthenticatedCredentials(steamId);
        if (!credentials.HasValue)
        {
            throw new InvalidOperationException("Unable to get authenticated credentials. Ensure Steam is running and you are logged in.");
        }

        var payloadDict = new Dictionary<string, object> { };
        // Serializing and deserializing turns any payload, including an anonymous object, into a
        // map keyed by its serialized property names. The values come back as JsonElement and
        // serialize back unchanged. A payload that is not a JSON object makes Deserialize throw.
        if (payload != null && JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(payload)) is { } payloadMap)
        {
            foreach (var kvp in payloadMap)
            {
                payloadDict[kvp.Key] = kvp.Value;
            }
        }

        // The credential fields are written after the payload keys, so they overwrite any key of
        // the same name that the caller supplied.
        payloadDict["steam_id"] = credentials.Value.SteamId.ToString();
        payloadDict["client_secret"] = credentials.Value.ClientSecret;
        // The install hash is optional. A blank result leaves the field out of the body instead of
        // sending an empty value.
        var installHashHex = TryGetClientInstallIdHashHex();
        if (!string.IsNullOrWhiteSpace(installHashHex))
            payloadDict["client_install_id_hash"] = installHashHex;
        var url = _websiteBaseUrl + endpoint;
        // A factory is passed instead of a built message, so SendWithClientAuthAsync can create a
        // fresh HttpRequestMessage each time it sends. A single message instance cannot be sent
        // twice.
        return await SendWithClientAuthAsync(
            () => new HttpRequestMessage(HttpMethod.Put, url) { Content = JsonContent.Create(payloadDict) },
            credentials.Value.SteamId,
            allowPrompt: allowPrompt,
            cancellationToken: cancellationToken);
    }

    private async Task<HttpResponseMessage> DeleteAuthenticatedAsync(
        string endpoint,
        ulong? steamId = null,
        bool allowPrompt = false,
        CancellationToken cancellationToken = default)
    {
        var credentials = GetAuthenticatedCredentials(steamId);
        if (!credentials.HasValue)
        {
            throw new InvalidOperationException("Unable to get authenticated credentials. Ensure Steam is running and you are logged in.");
        }

        var url = _websiteBaseUrl + endpoint;
        // The DELETE body holds only credential fields. No caller payload is merged, so callers
        // pass all their data through the endpoint path.
        var payload = new
        {
            steam_id = credentials.Value.SteamId.ToString(),
            client_secret = credentials.Value.ClientSecret,
            client_install_id_hash = TryGetClientInstallIdHashHex()
        };
        return await SendWithClientAuthAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(payload) },
            credentials.Value.SteamId,
            allowPrompt: allowPrompt,
            cancellationToken: cancellationToken);
    }

    private async Task<HttpResponseMessage> GetAuthenticatedAsync(
        string endpoint,
        ulong? steamId = null,
        bool allowPrompt = false,
        CancellationToken cancellationToken = default)
    {
        var credentials = GetAuthenticatedCredentials(steamId);
        if (!credentials.HasValue)
            throw new InvalidOperationException("Unable to get authenticated credentials. Ensure Steam is running and you are logged in.");

        // UriBuilder keeps any query already in endpoint, and ParseQueryString decodes it. For
        // example, search passes "?q=...&steamId=..." and both parameters survive, re-encoded when
        // the query is written back at the line below.
        var uriBuilder = new UriBuilder(_websiteBaseUrl + endpoint);
        var query = HttpUtility.ParseQueryString(uriBuilder.Query ?? string.Empty);
        // A GET carries no body here, so the credentials go into the query. The indexer replaces
        // any parameter of the same name already in endpoint instead of adding a duplicate.
        query["steam_id"] = credentials.Value.SteamId.ToString();
        query["client_secret"] = credentials.Value.ClientSecret;
        var installHashHex = TryGetClientInstallIdHashHex();
        if (!string.IsNullOrWhiteSpace(installHashHex))
            query["client_install_id_hash"] = installHashHex;
        uriBuilder.Query = query.ToString() ?? string.Empty;
        var url = uriBuilder.Uri.ToString();

        return await SendWithClientAuthAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            credentials.Value.SteamId,
            allowPrompt: allowPrompt,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Fetch languages supported by the website/server.
    /// </summary>
    public async Task<List<string>> GetSupportedLanguagesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This is a plain unauthenticated request; no credentials are looked up.
            var response = await _httpClient.GetAsync(_websiteBaseUrl + "/api/v2/discovery/languages", cancellationToken);
            response.EnsureSuccessStatusCode();
            var payload = await response.Content.ReadFromJsonAsync<LanguagesResponse>(cancellationToken);
            // A null body or a missing languages field falls back to a one-item list. An empty
            // list from the server is returned as is.
            return payload?.Languages ?? new List<string> { "English" };
        }
        catch (Exception ex)
        {
            // HTTP errors, bad JSON and cancellation all land here alike. The result is never
            // null.
            _logger.LogWarning(ex, "Failed to fetch supported languages, using default");
            return new List<string> { "English" };
        }
    }

    public int? GetServerGroupId(int serverId)
    {
        // This reads only the in-memory _serverGroupIdCache and makes no request. It returns null
        // when serverId has no entry.
        return _serverGroupIdCache.TryGetValue(serverId, out var groupId) ? groupId : null;
    }

    /// <summary>
    /// Change the owner of a server group. Only allowed for admins and group owners.
    /// </summary>
    /// <param name="groupId">The group ID</param>
    /// <param name="newOwnerSteamId">The new owner's SteamID</param>
    /// <param name="adminSteamId">The admin's SteamID (for authentication)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<bool> ChangeGroupOwnerAsync(int groupId, ulong newOwnerSteamId, ulong? adminSteamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A group ID of zero or below is rejected locally, before credentials are fetched or
            // anything is sent.
            if (groupId <= 0)
            {
                _logger.LogWarning("Cannot change group owner: Invalid group ID {GroupId}", groupId);
                return false;
            }

            // The new owner ID is sent as decimal text. A ulong above 2^53 would lose digits if a
            // reader parsed it as a JSON number into a double.
            var response = await PutAuthenticatedAsync(
                $"{DiscoveryWriteBase}/groups/{groupId}/client",
                new { owner_steam_id = newOwnerSteamId.ToString() },
                steamId: adminSteamId,
                cancellationToken: cancellationToken);

            // Forbidden and NotFound get their own warning. Any other non-success status throws
            // from EnsureSuccessStatusCode, is logged as an error in the catch, and also yields
            // false.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogWarning("Admin permissions required to change group owner {GroupId}", groupId);
                return false;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Server group {GroupId} not found for ownership change", groupId);
                return false;
            }

            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex)
        {
            // This also absorbs the InvalidOperationException raised for missing credentials, and
            // any cancellation.
            _logger.LogError(ex, "Failed to change group owner");
            return false;
        }
    }

    public async Task<bool> DeleteServerGroupAsync(int groupId, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (groupId <= 0)
            {
                _logger.LogWarning("Cannot delete server group: Invalid group ID {GroupId}", groupId);
                return false;
            }

            // The group is removed by a DELETE to the same path that rename and owner change use
            // with PUT.
            var response = await DeleteAuthenticatedAsync($"{DiscoveryWriteBase}/groups/{groupId}/client", steamId: steamId, cancellationToken: cancellationToken);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogWarning("Permission denied to delete server group {GroupId}", groupId);
                return false;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Server group {GroupId} not found for deletion", groupId);
                return false;
            }
            response.EnsureSuccessStatusCode();
            // The remote delete has already succeeded at this point. This inner try keeps a failed
            // local cleanup from turning the result into false; such a failure is only logged.
            try
            {
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                var data = JsonSerializer.Deserialize<DeleteGroupResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A missing or empty ClearedServerIds skips the database entirely.
                if (data?.ClearedServerIds != null && data.ClearedServerIds.Count > 0)
                {
                    using var context = _contextFactory.CreateDbContext();
                    // EF Core translates Contains on the ID list into an SQL IN filter. IDs with
                    // no local row simply match nothing.
                    var entities = await context.DiscoveredServers
                        .Where(s => data.ClearedServerIds.Contains(s.Id))
                        .ToListAsync(cancellationToken);
                    foreach (var serverEntity in entities)
                    {
                        // Both group fields are cleared to an empty string, not to null.
                        serverEntity.ServerGroup = string.Empty;
                        serverEntity.ClientGroup = string.Empty;
                    }
                    // One SaveChanges writes every cleared row. The context is disposed when the
                    // using scope ends.
                    await context.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to apply cleared server groups after deletion");
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete server group");
            return false;
        }
    }

    public async Task<bool> RenameServerGroupAsync(int groupId, string groupName, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (groupId <= 0)
            {
                _logger.LogWarning("Cannot rename server group: Invalid group ID {GroupId}", groupId);
                return false;
            }

            // A null name becomes empty and is then trimmed, so "  Alpha " is sent as "Alpha". A
            // name that is blank or only whitespace is rejected before any request.
            var normalizedName = (groupName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                _logger.LogWarning("Cannot rename server group {GroupId}: Missing group name", groupId);
                return false;
            }

            // This uses the same endpoint and verb as ChangeGroupOwnerAsync; only the body key
            // differs.
            var response = await PutAuthenticatedAsync(
                $"{DiscoveryWriteBase}/groups/{groupId}/client",
                new { group_name = normalizedName },
                steamId: steamId,
                cancellationToken: cancellationToken);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogWarning("Permission denied to rename server group {GroupId}", groupId);
                return false;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Server group {GroupId} not found for rename", groupId);
                return false;
            }
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename server group");
            return false;
        }
    }

    /// <summary>
    /// Create a new server group via client API.
    /// Returns the created group info, or null if creation failed.
    /// </summary>
    /// <param name="groupName">The group name</param>
    /// <param name="steamId">The SteamID of the user creating the group</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<DiscoverServerGroupInfo?> CreateServerGroupAsync(string groupName, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike rename, groupName is neither trimmed nor checked here, so a blank name is
            // sent to the server as given.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/groups/client",
                new { group_name = groupName },
                steamId: steamId,
                cancellationToken: cancellationToken);

            // On failure, the response body is read and logged so the server's error text appears
            // next to the status.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Failed to create server group: HTTP {StatusCode}, {Error}",
                    response.StatusCode, errorBody);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Matching is case-insensitive, so any casing of the keys in the response binds.
            var result = JsonSerializer.Deserialize<CreateGroupResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });

            // Both Ok == true and a positive Id are required. A 2xx response with Ok false, or
            // without an ID, still returns null.
            if (result?.Ok == true && result.Id > 0)
            {
                // The result is built locally. GroupName falls back to the requested name and
                // CreatedBySteamId is empty. Both timestamps are Unix milliseconds read separately
                // from the local clock, not values taken from the server.
                return new DiscoverServerGroupInfo
                {
                    Id = (int)result.Id,
                    GroupName = result.GroupName ?? groupName,
                    CreatedBySteamId = string.Empty,
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create server group");
            return null;
        }
    }

    /// <summary>Report a server.</summary>
    public async Task<bool> ReportServerAsync(int serverId, string category, string? details, ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // The anonymous property names become the JSON keys "category" and "details". serverId
            // is not range-checked before it goes into the path.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/servers/{serverId}/client/report",
                new { category, details },
                steamId: steamId,
                cancellationToken: cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Failed to report server {ServerId}: HTTP {StatusCode}, {Error}",
                    serverId, response.StatusCode, errorBody);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to report server {ServerId}", serverId);
            return false;
        }
    }

    /// <summary>
    /// Get all Discover server groups (authenticated users only).
    /// </summary>
    public async Task<List<DiscoverServerGroupInfo>?> GetServerGroupsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This request goes through _httpClient directly instead of GetAuthenticatedAsync.
            var response = await _httpClient.GetAsync(_websiteBaseUrl + $"{DiscoveryWriteBase}/groups/client", cancellationToken);

            // Unauthorized gets its own warning but returns null, the same as any other failure
            // caught below.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("Unauthorized: Missing or invalid authentication for server groups");
                return null;
            }

            response.EnsureSuccessStatusCode();

            var payload = await response.Content.ReadFromJsonAsync<GetServerGroupsResponse>(cancellationToken: cancellationToken);
            // Null means the fetch failed. An empty list means it succeeded and the server
            // returned no groups.
            return payload?.Groups ?? new List<DiscoverServerGroupInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch Discover server groups");
            return null;
        }
    }

    /// <summary>Get all Discover server lists (HTTP) what your Steam ID is subscribed to.</summary>
    public async Task<List<DiscoverServerListInfo>?> GetClientServerListsAsync(ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The API version is v3 here, while the other list reads use v2.
            var response = await GetAuthenticatedAsync(
                "/api/v3/discovery/lists/client",
                steamId: steamId,
                cancellationToken: cancellationToken);

            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Populate makes the deserializer fill properties that already hold an instance, such
            // as a pre-initialized list, instead of replacing them.
            var payload = JsonSerializer.Deserialize<ListListsResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });
            // As with groups, null signals failure and an empty list signals success with nothing
            // in it.
            return payload?.Lists ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch Discover lists");
            return null;
        }
    }

    /// <summary>Resolve a list by identifier; returns list info or null when missing.</summary>
    public async Task<DiscoverServerListInfo?> ResolveServerListAsync(string identifier, CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank identifier returns null without a request, which is indistinguishable from
            // "not found".
            var normalized = (identifier ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return null;
            // EscapeDataString keeps the identifier as a single query value; for example, "my
            // list" becomes "my%20list".
            var url = _websiteBaseUrl + "/api/v2/discovery/lists/resolve?q=" + Uri.EscapeDataString(normalized);
            var response = await _httpClient.GetAsync(url, cancellationToken);
            // Any non-success status, including not found, returns null without logging.
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var data = JsonSerializer.Deserialize<ResolveListResponse?>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            })!;
            // A response without list_id counts as not found.
            if (data is null || string.IsNullOrWhiteSpace(data.list_id))
                return null;
            // IsOwner and IsSubscribed are fixed to false because this lookup sends no credentials
            // and reads no per-user state.
            return new DiscoverServerListInfo
            {
                ListId = data.list_id,
                ListName = data.list_name ?? string.Empty,
                AdminAlias = data.admin_alias,
                CreatedBySteamId = data.created_by_steam_id ?? string.Empty,
                IsOwner = false,
                IsSubscribed = false,
                CreatedAt = data.created_at,
                UpdatedAt = data.updated_at
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve list");
            return null;
        }
    }

    public async Task<List<DiscoverServerListInfo>?> SearchServerListsAsync(string query, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank query returns null, the same value that a failure returns.
            var trimmed = (query ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return null;

            // The endpoint already holds q and steamId. GetAuthenticatedAsync keeps both and
            // appends the credential parameters.
            var response = await GetAuthenticatedAsync(
                $"/api/v2/discovery/lists/search?q={Uri.EscapeDataString(trimmed)}&steamId={steamId}",
                steamId: steamId,
                cancellationToken: cancellationToken);

            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var payload = JsonSerializer.Deserialize<ListListsResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });
            return payload?.Lists ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to search Discover lists");
            return null;
        }
    }

    public async Task<bool> SubscribeToServerListAsync(string identifier, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The identifier is trimmed and null becomes empty. There is no blank check, so an
            // empty identifier is still sent.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/subscribe",
                new { identifier = (identifier ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            // The body is not read; any 2xx status counts as success.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to subscribe to list");
            return false;
        }
    }

    public async Task<bool> UnsubscribeFromServerListAsync(string identifier, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // This mirrors subscribe: the same trimming and no blank check. The result is only the
            // status.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/unsubscribe",
                new { identifier = (identifier ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unsubscribe from list");
            return false;
        }
    }

    public async Task<bool> UpdateServerListNameAsync(string identifier, string listName, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Both the identifier and the new name are trimmed. A null name is sent as an empty
            // string.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/update",
                new { identifier = (identifier ?? string.Empty).Trim(), list_name = (listName ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update list name");
            return false;
        }
    }

    public async Task<bool> DeleteServerListAsync(string identifier, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The list is deleted by POST to a delete path, not by DeleteAuthenticatedAsync, so
            // the identifier travels in the body.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/delete",
                new { identifier = (identifier ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete list");
            return false;
        }
    }

    public async Task<bool> SetServerListAliasAsync(string identifier, string adminAlias, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The alias is trimmed and sent as admin_alias. An empty alias is still posted.
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/alias",
                new { identifier = (identifier ?? string.Empty).Trim(), admin_alias = (adminAlias ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to set list alias");
            return false;
        }
    }

    public async Task<string?> CreateServerListAsync(string listName, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await PostAuthenticatedAsync(
                $"{DiscoveryWriteBase}/lists/client/create",
                new { list_name = (listName ?? string.Empty).Trim() },
                steamId: steamId,
                cancellationToken: cancellationToken);

            // On Conflict, the body is searched case-insensitively for list_limit_reached. Only on
            // a match is LastCreateListLimit filled from ReadLimitFromPayload, before returning
            // null.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                if (body.Contains("list_limit_reached", StringComparison.OrdinalIgnoreCase))
                {
                    LastCreateListLimit = ReadLimitFromPayload(body);
                    return null;
                }
            }

            // Every other outcome that reaches this line clears the limit, so an earlier quota
            // value does not linger. An exception thrown before this line leaves the old value in
            // place.
            LastCreateListLimit = null;
            // A Conflict without the limit marker also ends here, as a plain null.
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var payload = JsonSerializer.Deserialize<CreateListResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            })!;

            // list_id is returned only when ok is true. Otherwise the result is null, the same as
            // a failure.
            return payload?.ok == true ? payload.list_id : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create list");
            return null;
        }
    }

    public async Task<DiscoverServerListEntries?> GetServerListEntriesAsync(string identifier, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalized = (identifier ?? string.Empty).Trim();
            // A blank identifier returns null without a request.
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            // The trimmed identifier is escaped into a single path segment, so characters such as
            // / or space cannot split the route.
            var response = await GetAuthenticatedAsync(
                $"/api/v2/discovery/lists/client/{Uri.EscapeDataString(normalized)}/entries",
                steamId: steamId,
                cancellationToken: cancellationToken);

            // A non-success status returns null without logging. Only exceptions are logged.
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<DiscoverServerListEntries>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load list entries");
            return null;
        }
    }

    public async Task<bool> ToggleServerInListAsync(string identifier, int serverId, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalized = (identifier ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            // Only server_id is sent. The client tracks no list membership here, and the result is
            // just whether the status was 2xx.
            var response = await PostAuthenticatedAsync(
                $"/api/v3/discovery/lists/client/{Uri.EscapeDataString(normalized)}/toggle-server",
                new { server_id = serverId },
                steamId: steamId,
                cancellationToken: cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to toggle server in list");
            return false;
        }
    }

    public async Task<bool> UpdateServerNameAsync(int serverId, string friendlyName, ulong steamId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The call is positional: friendlyName comes second and steamId third from last, with
            // null for every other argument. Any change to the order of
            // UpdateServerFromClientAsync's parameters must be mirrored here.
            var result = await UpdateServerFromClientAsync(
                serverId,
                friendlyName,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                steamId,
                null,
                cancellationToken);

            return result.Success;
        }
        catch (Exception ex)
        {
            // An exception from UpdateServerFromClientAsync is logged with serverId and turned
            // into false.
            _logger.LogWarning(ex, "Failed to update Discover server name for {ServerId}", serverId);
            return false;
        }
    }

}
