/*
 * Keeps a local database table of discovered servers in step with the website's discovery API.
 * The signed-in all-servers list is mapped, purged against and upserted through
 * SaveAllServersToDatabaseAsync (SyncDiscoveredServersAsync, the export sync, is in the .6 part).
 * GetAllServersFromApiAsync and TryGetAllServersFromApiAsync fetch the signed-in list without
 * writing it and refresh the shared server-group id cache as they go. Each database method opens
 * its own short-lived context from the factory, and almost every public method logs and swallows
 * errors, returning false, zero or an empty list.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PelleZa.Data;
using PelleZa.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Syncs DiscoveredServer list from the website API with database caching.
/// </summary>
public partial class WebsiteServerDiscoveryService
{
    private readonly ILogger<WebsiteServerDiscoveryService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    /// <summary>
    /// Base URL with trailing slashes stripped in the constructor, so the stored value never ends
    /// in '/'.
    /// </summary>
    private readonly string _websiteBaseUrl;
    private readonly IServiceProvider? _serviceProvider;
    private const string DiscoveryReadBase = "/api/v2/discovery";
    private const string DiscoveryWriteBase = "/api/v3/discovery";
    private const string AdminReadBase = "/api/v2/admin";
    private const string ClientAuthInitPath = "/api/auth/steam/client-init";
    private const string ClientAuthStatusPath = "/api/v2/discovery/client/auth-status";
    private const string ClientAuthSettingPrefix = "DiscoverClientAuthToken";
    /// <summary>
    /// Version number RecordFullSyncAsync stamps in settings after a full sync; an older stored
    /// version makes GetFullSyncReasonAsync force a full sync in SyncDiscoveredServersAsync.
    /// </summary>
    internal const int DiscoveryDataVersion = 3;
    private const string DataVersionKey = "Discovery.DataVersion";
    /// <summary>
    /// Settings key whose value RecordFullSyncAsync sets to the current UTC time in round-trip
    /// "O" format after a full sync.
    /// </summary>
    private const string LastFullSyncKey = "Discovery.LastFullSyncUtc";
    /// <summary>
    /// Maps an API server id to its server-group id, refreshed on every fetch of the signed-in
    /// list; being concurrent, its indexer writes and TryRemove calls can run alongside other calls
    /// on the same service instance.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, int?> _serverGroupIdCache = new();

    public WebsiteServerDiscoveryService(
        ILogger<WebsiteServerDiscoveryService> logger,
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        IConfiguration configuration,
        IServiceProvider? serviceProvider = null)
    {
        // Logger, client factory and context factory are required and throw ArgumentNullException
        // when null; the service provider may be null.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Takes the named "discovery" client from the factory, so whatever is registered under
        // that name applies to every request this service sends.
        _httpClient = httpClientFactory?.CreateClient("discovery") ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _serviceProvider = serviceProvider;
        // Falls back to a built-in default address when the setting is absent.
        _websiteBaseUrl = configuration.GetValue<string>("ServerDiscovery:WebsiteUrl") ?? "https://welvaren.org";
        _websiteBaseUrl = _websiteBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Checks API /export/check for a new timestamp. Returns true if API has data newer than our last sync.
    /// </summary>
    public async Task<bool> IsNewExportAvailableAsync(ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        // Compares the export's timestamp with the newest local LastSyncedAt. Any failure, network
        // errors included, counts as no new export, so a broken check never forces a full sync by
        // itself.
        try
        {
            using var context = _contextFactory.CreateDbContext();
            // The nullable cast makes an empty table yield null rather than DateTime.MinValue,
            // which is what drives the first-sync branch below.
            var lastSync = await context.DiscoveredServers
                .OrderByDescending(s => s.LastSyncedAt)
                .Select(s => (DateTime?)s.LastSyncedAt)
                .FirstOrDefaultAsync(cancellationToken);

            var exportResponse = await GetDiscoveryExportAsync("/api/v2/discovery/export/check", steamId, cancellationToken);
            // A 404 from the check endpoint means no export is available, not an error.
            if (exportResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;
            // Any other non-success status throws here and the catch below turns it into false.
            exportResponse.EnsureSuccessStatusCode();
            var export = await exportResponse.Content.ReadFromJsonAsync<ExportMetadata>(cancellationToken);
            if (export == null)
                return false;

            // An empty local table always wants the export, whatever its timestamp.
            if (lastSync == null)
                return true; // First sync

            // The timestamp is Unix milliseconds, and .DateTime yields an Unspecified-kind value
            // holding the UTC clock time. DateTime comparison ignores Kind, so it lines up with
            // the UTC LastSyncedAt values the sync paths write. For example, an export one second
            // newer than the newest row returns true, and an identical time returns false.
            var apiTime = DateTimeOffset.FromUnixTimeMilliseconds(export.Timestamp).DateTime;
            return apiTime > lastSync.Value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for new export");
            return false;
        }
    }

    /// <summary>
    /// Gets all servers from API endpoint GET /api/v2/discovery/servers/client/all (requires auth).
    /// Returns the server list.
    /// </summary>
    public async Task<List<DiscoveredServer>> GetAllServersFromApiAsync(ulong? steamId = null, CancellationToken cancellationToken = default)
    {
        // Fetches the signed-in full list and maps it to unsaved entities without touching the
        // database. Every failure (no credentials, a non-success status, a missing list, an
        // exception) yields an empty list, so callers can't tell a failure from an empty server
        // list.
        try
        {
            // Credentials are resolved before any request; a null result ends the call without
            // network traffic.
            var credentials = GetAuthenticatedCredentials(steamId);
            if (credentials == null)
            {
                _logger.LogWarning("Cannot get all servers: credentials not available");
                return new List<DiscoveredServer>();
            }

            var response = await GetAuthenticatedAsync(
                "/api/v2/discovery/servers/client/all",
                credentials.Value.SteamId,
                allowPrompt: false,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only so the log can include it.
                var responseError = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Failed to get all servers: HTTP {StatusCode}, {Error}", response.StatusCode, responseError);
                return new List<DiscoveredServer>();
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Case-insensitive names let camelCase JSON bind to the DTO; Populate makes the
            // serializer fill collections and objects the DTO already initialises instead of
            // replacing them.
            var allServersResponse = JsonSerializer.Deserialize<AllServersResponse>(jsonContent, new JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });

            // A null body or a missing servers array is treated the same as an empty list.
            if (allServersResponse?.Servers == null)
            {
                return new List<DiscoveredServer>();
            }

            // Convert to DiscoveredServer entities
            var servers = new List<DiscoveredServer>();
            foreach (var serverDto in allServersResponse.Servers)
            {
                // Keeps the group-id cache in step with this reply: a server with a group id
                // overwrites its entry, and one without has any stale entry removed. Servers
                // absent from the reply keep whatever entry they had.
                if (serverDto.ServerGroupId.HasValue)
                    _serverGroupIdCache[serverDto.Id] = serverDto.ServerGroupId!.Value;
                else
                    _serverGroupIdCache.TryRemove(serverDto.Id, out _);
                // Absent text gets defaults: blank strings for links and about text, "PvE" for the
                // type and "English" for the language; MapName is trimmed. AddedDate and
                // UpdatedDate are converted unconditionally, so 0 becomes the Unix epoch. A value
                // outside DateTimeOffset's range throws, and the outer catch then empties the
                // whole result.
                var server = new DiscoveredServer
                {
                    Id = serverDto.Id,
                    ServerIp = serverDto.ServerIp,
                    ServerPort = serverDto.ServerPort,
                    FriendlyName = serverDto.FriendlyName,
                    MapName = (serverDto.MapName ?? string.Empty).Trim(),
                    AboutText = serverDto.AboutText ?? "",
                    WebsiteUrl = serverDto.WebsiteUrl ?? "",
                    DiscordInvite = serverDto.DiscordInvite ?? "",
                    ServerType = serverDto.ServerType ?? "PvE",
                    HasAiEncounters = serverDto.HasAiEncounters,
                    IsRoleplay = serverDto.IsRoleplay,
                    WipeDate = serverDto.WipeDate.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.WipeDate.Value).UtcDateTime : null,
                    RequiredDlcFlags = serverDto.DlcFlags,
                    QueryPort = serverDto.QueryPort,
                    CountryCode = serverDto.CountryCode,
                    ModsSearchText = BuildModsSearchText(serverDto.Mods),
                    ModCount = serverDto.Mods?.Count ?? 0,
                    PendingMods = ToModRows(serverDto.Mods),
                    Language = serverDto.Language ?? "English",
                    ServerGroup = serverDto.ServerGroup ?? "",
                    IsVerified = serverDto.IsVerified,
                    IsLive = serverDto.IsLive,
                    AddedDate = DateTimeOffset.FromUnixTimeMilliseconds(serverDto.AddedDate).UtcDateTime,
                    UpdatedDate = DateTimeOffset.FromUnixTimeMilliseconds(serverDto.UpdatedDate).UtcDateTime,
                    VerifiedAt = serverDto.VerifiedAt.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.VerifiedAt.Value).UtcDateTime : null,
                    LastSyncedAt = DateTime.UtcNow,
                    AddedBySteamId = serverDto.AddedBySteamId,
                    OwnerSteamId = serverDto.OwnerSteamId,
                    IsCurrentUserEditor = serverDto.IsEditor,
                    RebootTimeUtc = serverDto.RebootTimeUtc.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.RebootTimeUtc.Value).UtcDateTime : null,
                    RebootIntervalMinutes = serverDto.RebootIntervalMinutes
                };
                // PendingMods travels with the entity so SaveAllServersToDatabaseAsync can pass
                // the mod rows on after saving; ModsSearchText and ModCount come from the same DTO
                // mod list.
                servers.Add(server);
            }

            // IsAdmin from the reply is only logged; it does not change the mapping.
            _logger.LogInformation("Retrieved {Count} servers from API (admin: {IsAdmin})", 
                servers.Count, allServersResponse.IsAdmin);

            return servers;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get all servers from API");
            return new List<DiscoveredServer>();
        }
    }

    /// <summary>
    /// Same as GetAllServersFromApiAsync but with explicit SteamId (for startup auth when session may not be set yet).
    /// Returns (success, servers). Used to get authoritative verification status when launching.
    /// </summary>
    public async Task<(bool Success, List<DiscoveredServer> Servers)> TryGetAllServersFromApiAsync(
        ulong steamId,
        CancellationToken cancellationToken = default)
    {
        // Same request and mapping as GetAllServersFromApiAsync, but the flag separates an empty
        // reply (true with no servers) from a failure (false). Exceptions are swallowed without
        // logging.
        try
        {
            var credentials = GetAuthenticatedCredentials(steamId);
            if (credentials == null)
                return (false, new List<DiscoveredServer>());

            var response = await GetAuthenticatedAsync(
                "/api/v2/discovery/servers/client/all",
                credentials.Value.SteamId,
                allowPrompt: false,
                cancellationToken);
            // A non-success status is reported as failure without reading the body.
            if (!response.IsSuccessStatusCode)
                return (false, new List<DiscoveredServer>());

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var allServersResponse = JsonSerializer.Deserialize<AllServersResponse>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });

            // A null body or missing servers array counts as failure here, unlike in
            // GetAllServersFromApiAsync.
            if (allServersResponse?.Servers == null)
                return (false, new List<DiscoveredServer>());

            var servers = new List<DiscoveredServer>();
            foreach (var serverDto in allServersResponse.Servers)
            {
                // Refreshes the group-id cache exactly as GetAllServersFromApiAsync does.
                if (serverDto.ServerGroupId.HasValue)
                    _serverGroupIdCache[serverDto.Id] = serverDto.ServerGroupId!.Value;
                else
                    _serverGroupIdCache.TryRemove(serverDto.Id, out _);
                // The field mapping matches GetAllServersFromApiAsync field for field; a change to
                // one should be mirrored in the other.
                servers.Add(new DiscoveredServer
                {
                    Id = serverDto.Id,
                    ServerIp = serverDto.ServerIp,
                    ServerPort = serverDto.ServerPort,
                    FriendlyName = serverDto.FriendlyName,
                    MapName = (serverDto.MapName ?? string.Empty).Trim(),
                    AboutText = serverDto.AboutText ?? "",
                    WebsiteUrl = serverDto.WebsiteUrl ?? "",
                    DiscordInvite = serverDto.DiscordInvite ?? "",
                    ServerType = serverDto.ServerType ?? "PvE",
                    HasAiEncounters = serverDto.HasAiEncounters,
                    IsRoleplay = serverDto.IsRoleplay,
                    WipeDate = serverDto.WipeDate.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.WipeDate.Value).UtcDateTime : null,
                    RequiredDlcFlags = serverDto.DlcFlags,
                    QueryPort = serverDto.QueryPort,
                    CountryCode = serverDto.CountryCode,
                    ModsSearchText = BuildModsSearchText(serverDto.Mods),
                    ModCount = serverDto.Mods?.Count ?? 0,
                    PendingMods = ToModRows(serverDto.Mods),
                    Language = serverDto.Language ?? "English",
                    ServerGroup = serverDto.ServerGroup ?? "",
                    IsVerified = serverDto.IsVerified,
                    IsLive = serverDto.IsLive,
                    AddedDate = DateTimeOffset.FromUnixTimeMilliseconds(serverDto.AddedDate).UtcDateTime,
                    UpdatedDate = DateTimeOffset.FromUnixTimeMilliseconds(serverDto.UpdatedDate).UtcDateTime,
                    VerifiedAt = serverDto.VerifiedAt.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.VerifiedAt.Value).UtcDateTime : null,
                    LastSyncedAt = DateTime.UtcNow,
                    AddedBySteamId = serverDto.AddedBySteamId,
                    OwnerSteamId = serverDto.OwnerSteamId,
                    IsCurrentUserEditor = serverDto.IsEditor,
                    RebootTimeUtc = serverDto.RebootTimeUtc.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(serverDto.RebootTimeUtc.Value).UtcDateTime : null,
                    RebootIntervalMinutes = serverDto.RebootIntervalMinutes
                });
            }
            return (true, servers);
        }
        catch
        {
            // The bare catch also absorbs OperationCanceledException, so a cancelled call returns
            // false instead of throwing.
            return (false, new List<DiscoveredServer>());
        }
    }

    /// <summary>
    /// Saves discovered servers to database (API responses).
    /// </summary>
    public async Task<bool> SaveAllServersToDatabaseAsync(List<DiscoveredServer> servers, CancellationToken cancellationToken = default)
    {
        // Upserts every server into one context and commits with a single SaveChangesAsync. A
        // failure while preparing one server is logged and skipped, but a failure in that final
        // save drops all of this call's changes and returns false.
        try
        {
            using var context = _contextFactory.CreateDbContext();

            var added = 0;
            var updated = 0;
            // Mod rows are gathered per server id and written only after the server rows are
            // saved, so servers added in this call already exist when their mods are replaced.
            var modsByServerId = new Dictionary<int, List<DiscoveredServerMod>>();

            foreach (var server in servers)
            {
                try
                {
                    // A null PendingMods leaves the server out of the map given to
                    // ReplaceDiscoveredServerModsAsync, while an empty list is still included.
                    if (server.PendingMods != null)
                        modsByServerId[server.Id] = server.PendingMods!;
                    // Lookup receives the API id together with IP and port; its result decides
                    // between insert and in-place update.
                    var existing = await FindLocalDiscoveredServerAsync(context, server.Id, server.ServerIp, server.ServerPort, cancellationToken);

                    if (existing == null)
                    {
                        // New server
                        server.LastSyncedAt = DateTime.UtcNow;
                        // The incoming entity itself is tracked for insert, keeping the id it was
                        // mapped with.
                        context.DiscoveredServers.Add(server);
                        added++;
                    }
                    else
                    {
                        // Update existing (API is authoritative; preserve MapName when API sends empty).
                        // Do NOT overwrite ClientGroup – it is persisted by UpdateLocalDiscoveredServerGroupAsync.
                        existing.ServerIp = server.ServerIp;
                        // Fields assigned unconditionally take the API value even when it is
                        // empty. ClientGroup is not assigned, so an existing row keeps its
                        // stored value for it.
                        existing.ServerPort = server.ServerPort;
                        existing.FriendlyName = server.FriendlyName;
                        existing.AboutText = server.AboutText;
                        existing.WebsiteUrl = server.WebsiteUrl;
                        existing.DiscordInvite = server.DiscordInvite;
                        existing.ServerType = server.ServerType;
                        existing.HasAiEncounters = server.HasAiEncounters;
                        existing.IsRoleplay = server.IsRoleplay;
                        existing.WipeDate = server.WipeDate;
                        existing.RequiredDlcFlags = server.RequiredDlcFlags;
                        existing.Language = server.Language;
                        existing.ServerGroup = server.ServerGroup;
                        // A blank or whitespace map name from the API keeps the stored map; for
                        // example, an API value of "  " leaves "Island" in place. A non-blank
                        // value is stored trimmed.
                        if (!string.IsNullOrWhiteSpace(server.MapName))
                            existing.MapName = server.MapName.Trim();
                        existing.IsVerified = server.IsVerified;
                        existing.IsLive = server.IsLive;
                        existing.AddedDate = server.AddedDate;
                        existing.UpdatedDate = server.UpdatedDate;
                        // A null QueryPort keeps the stored one.
                        if (server.QueryPort.HasValue)
                            existing.QueryPort = server.QueryPort;
                        // Only overwrite CountryCode when API provides a non-empty value; otherwise keep existing (avoids "cleared" on next sync).
                        if (!string.IsNullOrWhiteSpace(server.CountryCode))
                            existing.CountryCode = server.CountryCode;
                        // Blank search text and a zero ModCount keep the stored mod summary; for
                        // example, a stored ModCount of 12 stays 12 when the API item carried no
                        // mods list.
                        if (!string.IsNullOrWhiteSpace(server.ModsSearchText))
                            existing.ModsSearchText = server.ModsSearchText;
                        if (server.ModCount > 0)
                            existing.ModCount = server.ModCount;
                        existing.VerifiedAt = server.VerifiedAt;
                        existing.AddedBySteamId = server.AddedBySteamId;
                        existing.OwnerSteamId = server.OwnerSteamId;
                        existing.IsCurrentUserEditor = server.IsCurrentUserEditor;
                        existing.RebootTimeUtc = server.RebootTimeUtc;
                        existing.RebootIntervalMinutes = server.RebootIntervalMinutes;
                        // This stamp is what IsNewExportAvailableAsync later compares against the
                        // export timestamp.
                        existing.LastSyncedAt = DateTime.UtcNow;
                        updated++;
                    }
                }
                catch (Exception ex)
                {
                    // An exception skips only this server; anything already added or modified for
                    // it stays tracked and is still saved below.
                    _logger.LogError(ex, "Failed to save server {Id} ({Name})", server.Id, server.FriendlyName);
                }
            }

            await context.SaveChangesAsync(cancellationToken);
            // Runs only after the save above has succeeded, and on the same context.
            await ReplaceDiscoveredServerModsAsync(context, modsByServerId, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Saved {Added} new servers and updated {Updated} existing servers to database", added, updated);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save all servers to database");
            return false;
        }
    }

    /// <summary>
    /// Removes DiscoveredServer rows that are not present in the authoritative list for this sync.
    /// Use when switching to "my servers only" so we don't keep serving anyone else's data.
    /// </summary>
    public async Task<int> PurgeDiscoveredServersNotInListAsync(List<DiscoveredServer> authoritativeServers, CancellationToken cancellationToken = default)
    {
        // Deletes local rows that match neither an id nor an IP-and-port pair in the given list; a
        // row matching either one is kept. An empty list therefore removes every row. The whole
        // table is loaded and filtered in memory.
        try
        {
            var ids = authoritativeServers.Select(s => s.Id).ToHashSet();
            // Tuples compare by value, and the IP is compared as an exact, case-sensitive string.
            // For example, a local row with a different id but the same IP and port as a listed
            // server survives.
            var ipPorts = authoritativeServers.Select(s => (s.ServerIp, s.ServerPort)).ToHashSet();

            using var context = _contextFactory.CreateDbContext();
            var all = await context.DiscoveredServers.ToListAsync(cancellationToken);
            var toRemove = all.Where(s => !ids.Contains(s.Id) && !ipPorts.Contains((s.ServerIp, s.ServerPort))).ToList();

            // Nothing to delete means no save call.
            if (toRemove.Count == 0)
                return 0;

            context.DiscoveredServers.RemoveRange(toRemove);
            await context.SaveChangesAsync(cancellationToken);
            return toRemove.Count;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as zero removed, so a caller can't tell a failure
            // from nothing to purge.
            _logger.LogWarning(ex, "Failed to purge discovered servers not present in authoritative list");
            return 0;
        }
    }

    /// <summary>
    /// Gets discovered servers from local database (for display while background sync runs).
    /// </summary>
    public async Task<List<DiscoveredServer>> GetDiscoveredServersFromDatabaseAsync(CancellationToken cancellationToken = default)
    {
        // Reads every stored row sorted by FriendlyName for display; errors produce an empty list
        // rather than an exception.
        try
        {
            using var context = _contextFactory.CreateDbContext();
            var servers = await context.DiscoveredServers
                .OrderBy(s => s.FriendlyName)
                .ToListAsync(cancellationToken);
            _logger.LogInformation("Retrieved {Count} discovered servers from local database", servers.Count);
            // Only the first row is logged, and only at debug level.
            if (servers.Count > 0)
                _logger.LogDebug("Sample server: {Server}", $"{servers[0].FriendlyName} ({servers[0].ServerIp}:{servers[0].ServerPort}) - Verified: {servers[0].IsVerified}");
            return servers;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve discovered servers from database");
            return new List<DiscoveredServer>();
        }
    }

    /// <summary>
    /// Updates the clientgroup for a server in the local DiscoveredServer table (e.g. after editor update).
    /// </summary>
    public async Task UpdateLocalDiscoveredServerGroupAsync(int discoveredServerId, string? clientGroup, CancellationToken cancellationToken = default)
    {
        // Sets the locally kept ClientGroup of one row. An unknown id is a silent no-op, and
        // errors are only logged. SaveAllServersToDatabaseAsync never assigns ClientGroup, so this
        // value survives later syncs.
        try
        {
            using var context = _contextFactory.CreateDbContext();
            var server = await context.DiscoveredServers.FirstOrDefaultAsync(s => s.Id == discoveredServerId, cancellationToken);
            if (server == null)
                return;
            // Null is stored as an empty string, never as null.
            server.ClientGroup = clientGroup ?? string.Empty;
            // This local-edit time lasts only until the next sync's update path overwrites
            // UpdatedDate with the API's value.
            server.UpdatedDate = DateTime.UtcNow;
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update local discovered server group for server {ServerId}", discoveredServerId);
        }
    }

    /// <summary>
    /// Updates the map name for a server in the local DiscoveredServer table (e.g. after editor update).
    /// </summary>
    public async Task UpdateLocalDiscoveredServerMapAsync(int discoveredServerId, string? mapName, CancellationToken cancellationToken = default)
    {
        // Follows the same pattern as the group update, but for MapName. Unlike the sync update
        // paths, a null or blank name here does clear the stored map.
        try
        {
            using var context = _contextFactory.CreateDbContext();
            var server = await context.DiscoveredServers.FirstOrDefaultAsync(s => s.Id == discoveredServerId, cancellationToken);
            if (server == null)
                return;
            // Stored as given, without the trimming the sync paths apply.
            server.MapName = mapName ?? string.Empty;
            server.UpdatedDate = DateTime.UtcNow;
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update local discovered server map for server {ServerId}", discoveredServerId);
        }
    }

    /// <summary>
    /// Builds one space-separated, lower-cased search string from each non-blank mod name plus each
    /// positive mod id. For example, mods "Better Base" with id 123 and "X" with id 0 give "better
    /// base 123 x".
    /// </summary>
    private static string BuildModsSearchText(List<ModExportItem>? mods)
    {
        // Null or empty lists give an empty string, which SaveAllServersToDatabaseAsync treats as
        // a signal to keep the stored search text.
        if (mods == null || mods.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        foreach (var m in mods)
        {
            // A blank name is skipped but a positive id is still added, so an unnamed mod stays
            // searchable by its number.
            if (!string.IsNullOrWhiteSpace(m.Name))
                sb.Append(m.Name.ToLowerInvariant()).Append(' ');
            if (m.Id > 0)
                sb.Append(m.Id).Append(' ');
        }
        // Trim removes the trailing space left by the last append.
        return sb.ToString().Trim();
    }
}
