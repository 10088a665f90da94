/*
 * Keeps the local table of followed servers in step with live queries and the public server
 * directory, reading and writing through per-call database callbacks from IDatabaseContextRunner.
 * Servers enter through AddServerAsync, which uses a prefetched or freshly fetched ServerData
 * snapshot, and leave through RemoveServerAsync. Both raise the change notifier only when a row
 * was really inserted or deleted. Live status comes either from a single forced mixer refresh,
 * which also rewrites mods and rules, or from batched endpoint queries that feed
 * UpdateServerA2SDataAsync with status fields only. Directory sync reports address changes instead
 * of applying them, leaving UpdateServerAddressAsync and the per-server suppression settings to
 * act on the caller's decision.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Database;

namespace PelleZa.Services
{
    /// <summary>
    /// No entity is kept between calls: each method loads what it needs by ID inside its own
    /// ExecuteAsync or transaction callback. Concurrent batch tasks therefore share only the
    /// injected services and a few local counters.
    /// </summary>
    public class ServerManagementService
    {
        private readonly ILogger<ServerManagementService> _logger;
        private readonly IDatabaseContextRunner _database;
        /// <summary>
        /// GetServerDataAsync is used when adding a server and ForceRefreshAsync for an explicit
        /// single refresh. Batch refreshes do not use this field; they query through
        /// _dayZQueryService instead.
        /// </summary>
        private readonly Mixers.IDataMixer _dataMixer;
        /// <summary>
        /// Wraps the full-table reads and the add transaction. The single-row updates call
        /// _database directly and are not routed through this limiter.
        /// </summary>
        private readonly IConcurrencyLimiter _concurrencyLimiter;
        /// <summary>
        /// Used only by AddServerAsync, so its duplicate check and insert run inside one
        /// transaction callback.
        /// </summary>
        private readonly ITransactionManager _transactionManager;
        private readonly DayZQueryService _dayZQueryService;
        /// <summary>
        /// Holds ServerRefresh.ConcurrentLimit and the per-server Discover.SuppressAddressChange
        /// flags, all stored and read as strings.
        /// </summary>
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Optional. When it is null, RefreshServerAsync skips clearing mod hash exceptions and
        /// otherwise behaves the same.
        /// </summary>
        private readonly ServerModHashExceptionService? _hashExceptionService;
        /// <summary>
        /// Notify is raised only after a successful add or remove, never after refreshes, edits or
        /// directory syncs.
        /// </summary>
        private readonly ServerChangeNotifier _serverChangeNotifier;

        public ServerManagementService(
            ILogger<ServerManagementService> logger,
            IDatabaseContextRunner database,
            Mixers.IDataMixer dataMixer,
            IConcurrencyLimiter concurrencyLimiter,
            ITransactionManager transactionManager,
            DayZQueryService dayZQueryService,
            SettingsService settingsService,
            ServerChangeNotifier serverChangeNotifier,
            ServerModHashExceptionService? hashExceptionService = null)
        {
            _logger = logger;
            _database = database;
            _dataMixer = dataMixer;
            _concurrencyLimiter = concurrencyLimiter;
            _transactionManager = transactionManager;
            _dayZQueryService = dayZQueryService;
            _settingsService = settingsService;
            _hashExceptionService = hashExceptionService;
            _serverChangeNotifier = serverChangeNotifier;
        }

        /// <summary>
        /// Retrieves all servers from the database using bounded concurrency.
        /// </summary>
        /// <returns>A list of all servers.</returns>
        public async Task<List<Server>> GetAllServersAsync()
        {
            // The full-table read runs inside the limiter. AsNoTracking with both Includes returns
            // read-only snapshots carrying mods and rules. The other methods here reload rows by
            // ID rather than accept these objects.
            return await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
            {
                return await _database.ExecuteAsync(async db =>
                    await db.Servers
                        .Include(s => s.ServerMods)
                        .Include(s => s.ServerRules)
                        .AsNoTracking()
                        .ToListAsync()
                        .ConfigureAwait(false));
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves a server by its ID.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <returns>The server if found, null otherwise.</returns>
        public async Task<Server?> GetServerByIdAsync(int serverId)
        {
            // Unlike GetAllServersAsync, this loads ServerMods but not ServerRules, returns a
            // tracked entity and bypasses the concurrency limiter. An unknown ID yields null.
            return await _database.ExecuteAsync(async db =>
                await db.Servers
                    .Include(s => s.ServerMods)
                    .FirstOrDefaultAsync(s => s.Id == serverId)
                    .ConfigureAwait(false));
        }

        /// <summary>
        /// Adds a new server to the database.
        /// </summary>
        /// <param name="ipAddress">The server IP address.</param>
        /// <param name="gamePort">The server game port.</param>
        /// <param name="queryPort">The server query port.</param>
        /// <param name="serverName">The server name.</param>
        /// <returns>The created server.</returns>
        public async Task<Server> AddServerAsync(string ipAddress, int gamePort, int queryPort, string serverName = "", bool allowNameOverride = true, DayZVersionType dayZVersionType = DayZVersionType.Retail, string? websiteUrl = null, string? discordInvite = null, string? aboutText = null, bool useDiscoverName = false, int? discoveredServerId = null, PelleZa.DataContracts.ServerData? prefetchedServerData = null)
        {
            // Get actual server data from DataMixer for server names (reuse prefetched if available)
            PelleZa.DataContracts.ServerData? serverData = prefetchedServerData;
            // A caller that already queried the server passes prefetchedServerData, which avoids a
            // second network query. The mixer is asked here only when that argument is null.
            if (serverData == null)
            {
                // A query failure is logged and swallowed, leaving serverData null. The add then
                // falls into the basic-server branch below instead of failing.
                try
                {
                    serverData = await _dataMixer.GetServerDataAsync(ipAddress, queryPort).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to get server data from mixer for {IpAddress}:{QueryPort}", ipAddress, queryPort);
                }
            }

            // The mixer query finishes before the limiter and transaction are entered, so network
            // time does not hold a database slot. Only the duplicate check and the insert run
            // inside.
            var server = await _concurrencyLimiter.ExecuteWithLimitAsync(async () => await _transactionManager.ExecuteInTransactionAsync(async db =>
            {
                // Duplicates are judged by IP address plus game port only; the query port plays no
                // part. A second entry for the same IP and game port is refused even if its query
                // port differs.
                var exists = await db.Servers.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.IpAddress == ipAddress && s.GamePort == gamePort)
                    .ConfigureAwait(false);

                if (exists != null)
                {
                    _logger.LogWarning("Attempted to add a server that already exists: {IpAddress}:{GamePort}", ipAddress, gamePort);
                    // Returning null skips both the insert and the notification, so callers
                    // receive null for a server that already exists.
                    return null;
                }

                var now = DateTime.UtcNow;
                Server newServer;

                // A snapshot is used only when it carries a non-empty name. A response that has an
                // error but still has a name takes this branch and is stored with IsOnline false.
                if (serverData != null && !string.IsNullOrEmpty(serverData.ServerName))
                {
                    // Use server name from mixer if override is allowed, otherwise the provided name, falling back to the address
                    string finalName = allowNameOverride ? serverData.ServerName :
                                       !string.IsNullOrWhiteSpace(serverName) ? serverName :
                                       $"{ipAddress}:{gamePort}";

                    // The name is chosen as follows. With allowNameOverride true, the queried name
                    // always wins. With false, a non-blank serverName is used, otherwise "IP:port"
                    // built from ipAddress and gamePort. A negative mixer ping is stored as -1,
                    // and Visibility is 1 exactly when the server is passworded. SteamId and
                    // GameId are cast from ulong to long without a check, so values above
                    // long.MaxValue become negative numbers.
                    newServer = new Server
                    {
                        Name = finalName,
                        IpAddress = ipAddress,
                        GamePort = gamePort,
                        QueryPort = queryPort,
                        DayZVersionType = dayZVersionType,
                        MapName = serverData.Map,
                        PlayerCount = serverData.Players,
                        MaxPlayers = serverData.MaxPlayers,
                        QueueCount = serverData.Queue,
                        PingMs = serverData.Ping >= 0 ? serverData.Ping : -1,
                        QueryLatencyMs = serverData.QueryLatencyMs,
                        ServerVersion = serverData.Version,
                        IsOnline = string.IsNullOrEmpty(serverData.Error),
                        CreatedAt = now,
                        UpdatedAt = now,
                        LastQueriedAt = now,
                        AllowNameOverride = allowNameOverride,
                        UseDiscoverName = useDiscoverName,
                        Description = serverData.Description ?? string.Empty,
                        Environment = serverData.Environment,
                        Keywords = serverData.Keywords,
                        VacSecured = serverData.VAC,
                        SteamId = (long)serverData.SteamId,
                        GameId = (long)serverData.GameId,
                        Shard = serverData.Shard,
                        ThirdPerson = serverData.ThirdPerson,
                        External = serverData.External,
                        PrivateHive = serverData.PrivateHive,
                        Modded = serverData.Modded,
                        Whitelist = serverData.Whitelist,
                        FlePatching = serverData.FlePatching,
                        NeedDlc = serverData.NeedDlc,
                        RequiredDlcFlags = serverData.RequiredDlcFlags,
                        ServerTime = serverData.InGameTime,
                        TimeAcceleration = (float)serverData.TimeAcceleration,
                        NightTimeAcceleration = (float)serverData.NightTimeAcceleration,
                        IsPassworded = serverData.PasswordProtected,
                        Visibility = (byte)(serverData.PasswordProtected ? 1 : 0),
                        HasBattleEye = serverData.BattlEyeProtected,
                        WebsiteUrl = websiteUrl ?? string.Empty,
                        DiscordInvite = discordInvite ?? string.Empty,
                        AboutText = aboutText ?? string.Empty,
                        DiscoveredServerId = discoveredServerId
                    };

                    // Add mods if available
                    if (serverData.Mods != null && serverData.Mods.Any())
                    {
                        // Mods are stored in reverse of the received order, and LoadOrder counts
                        // from zero over the mods actually kept. Example: received [A, B, C] gives
                        // C=0, B=1, A=2. If B had WorkshopId 0 it is skipped, giving C=0, A=1,
                        // because a skipped entry does not use up a number.
                        int loadOrder = 0;
                        var uniqueMods = serverData.Mods;
                        var reversedMods = uniqueMods.AsEnumerable().Reverse();
                        foreach (var mod in reversedMods)
                        {
                            if (mod.WorkshopId != 0ul) // Only add if we have valid data
                            {
                                newServer.ServerMods.Add(new ServerMod
                                {
                                    WorkshopId = (long)mod.WorkshopId,
                                    Name = mod.Name,
                                    ModHash = mod.ModHash,
                                    LoadOrder = loadOrder++,
                                    CreatedAt = now,
                                    UpdatedAt = now,
                                    Metadata = String.Empty
                                });
                            }
                        }
                        // LastModsUpdate is set whenever the snapshot listed at least one mod,
                        // even if every entry was then skipped for a zero WorkshopId.
                        newServer.LastModsUpdate = now;
                    }

                    // Add rules if available
                    if (serverData.Rules != null && serverData.Rules.Any())
                    {
                        // Rules become one row per received entry, in received order; keys are not
                        // checked for repeats here.
                        foreach (var rule in serverData.Rules)
                        {
                            newServer.ServerRules.Add(new ServerRule
                            {
                                Key = rule.Key,
                                Value = rule.Value,
                                CreatedAt = now,
                                UpdatedAt = now
                            });
                        }
                    }
                }
                else
                {
                    // No server data available, create basic server
                    newServer = new Server
                    {
                        Name = !string.IsNullOrWhiteSpace(serverName) ? serverName : ipAddress,
                        IpAddress = ipAddress,
                        GamePort = gamePort,
                        QueryPort = queryPort,
                        DayZVersionType = dayZVersionType,
                        IsOnline = false,
                        CreatedAt = now,
                        UpdatedAt = now,
                        LastQueriedAt = now,
                        AllowNameOverride = allowNameOverride,
                        UseDiscoverName = useDiscoverName,
                        Description = string.Empty,
                        WebsiteUrl = websiteUrl ?? string.Empty,
                        DiscordInvite = discordInvite ?? string.Empty,
                        AboutText = aboutText ?? string.Empty,
                        DiscoveredServerId = discoveredServerId
                    };
                }

                // Both branches end here, and SaveChanges inserts the server together with the
                // mods and rules attached to its collections. In the basic branch the name falls
                // back to the bare ipAddress without a port.
                await db.Servers.AddAsync(newServer).ConfigureAwait(false);
                await db.SaveChangesAsync().ConfigureAwait(false);

                return newServer;
            })).ConfigureAwait(false);

            // server is null only when the address was a duplicate, so the UI is notified only
            // when a row was inserted.
            if (server != null)
            {
                _serverChangeNotifier.Notify();
            }

            return server;
        }

        /// <summary>
        /// Removes a server from the database.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <returns>True if removed successfully, false otherwise.</returns>
        public async Task<bool> RemoveServerAsync(int serverId)
        {
            // An unknown ID returns false rather than throwing, and the notifier fires only on an
            // actual delete.
            var removed = await _database.ExecuteAsync(async db =>
            {
                var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                if (server == null)
                {
                    return false;
                }

                db.Servers.Remove(server);
                await db.SaveChangesAsync().ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);

            if (removed)
            {
                _serverChangeNotifier.Notify();
            }

            return removed;
        }

        /// <summary>
        /// Refreshes server information by forcing a fresh DataMixer query.
        /// </summary>
        /// <param name="serverId">The server ID to refresh.</param>
        /// <returns>The updated server.</returns>
        public async Task<Server?> RefreshServerAsync(int serverId)
        {
            // The whole refresh, including the network query, runs inside one database callback.
            // That callback holds the tracked server with its mods and rules loaded, which the mod
            // and rule replacement below relies on.
            return await _database.ExecuteAsync(async db =>
            {
                Server? server = await db.Servers
                    .Include(s => s.ServerMods)
                    .Include(s => s.ServerRules)
                    .FirstOrDefaultAsync(s => s.Id == serverId)
                    .ConfigureAwait(false);

                if (server == null)
                {
                    _logger.LogWarning("Server with ID {ServerId} not found for refresh.", serverId);
                    return null;
                }

                _logger.LogInformation("Refreshing server {ServerName} ({IpAddress}:{QueryPort}) with SteamServerQuery...", server.Name, server.IpAddress, server.QueryPort);

                // Ask the DataMixer for fresh data on this server
                PelleZa.DataContracts.ServerData? serverData = null;
                // If ForceRefreshAsync throws, the server is marked offline and saved at once, and
                // every other update is skipped. Its mods, rules, ping and timestamps stay as they
                // were.
                try
                {
                    _logger.LogInformation("Calling _dataMixer.ForceRefreshAsync for {IpAddress}:{QueryPort}...", server.IpAddress, server.QueryPort);
                    serverData = await _dataMixer.ForceRefreshAsync(server.IpAddress, server.QueryPort).ConfigureAwait(false);
                    _logger.LogInformation("ForceRefreshAsync completed for {IpAddress}:{QueryPort}. ServerName: {ServerName}",
                        server.IpAddress, server.QueryPort, serverData?.ServerName ?? "null");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error refreshing server ID {ServerId}", serverId);
                    server.IsOnline = false;
                    await db.SaveChangesAsync().ConfigureAwait(false);
                    return server;
                }

                // Update server information
                var previousUpdatedAt = server.UpdatedAt;
                server.UpdatedAt = DateTime.UtcNow;
                // Both timestamps are set before the snapshot is checked, so even a null or
                // nameless result is recorded as a query attempt.
                server.LastQueriedAt = DateTime.UtcNow;

                // An empty description in the response keeps the stored one rather than blanking
                // it.
                if (serverData != null && !string.IsNullOrEmpty(serverData.Description))
                {
                    server.Description = serverData.Description;
                }

                // As in AddServerAsync, a non-empty ServerName is the test for usable data.
                // Without it only IsOnline changes, in the else branch below.
                if (serverData != null && !string.IsNullOrEmpty(serverData.ServerName))
                {
                    // Only take the queried name if name override is allowed and the Discover name isn't used
                    if (server.AllowNameOverride && !server.UseDiscoverName && !string.IsNullOrEmpty(serverData.ServerName))
                    {
                        // A user-chosen name is kept when AllowNameOverride is off. A
                        // directory-supplied name is kept when UseDiscoverName is on, because
                        // SyncEnrichmentFromDiscoverAsync sets the name in that case.
                        server.Name = serverData.ServerName;
                    }

                    // Update server properties
                    server.MapName = serverData.Map;
                    server.PlayerCount = serverData.Players;
                    server.MaxPlayers = serverData.MaxPlayers;
                    server.QueueCount = serverData.Queue;
                    // Only update ping if we have a valid ping result
                    // Don't overwrite valid ping with invalid ping from players query
                    if (serverData.Ping >= 0)
                    {
                        // Only update if current ping is invalid (<= 0) or if this is a fresh query (UpdatedAt is old)
                        if (server.PingMs <= 0 || previousUpdatedAt < DateTime.UtcNow.AddMinutes(-1))
                        {
                            // The PingMs <= 0 test covers both the -1 failure marker and a
                            // never-measured zero. A negative ping from this response never
                            // reaches this line, so it cannot overwrite the stored value.
                            server.PingMs = serverData.Ping;
                        }
                    }
                    server.ServerVersion = serverData.Version;
                    // An empty Error is the only online test. LastReachableAt advances only on
                    // such responses, so it keeps the last clean contact even when IsOnline drops
                    // to false.
                    bool queryLooksReal = string.IsNullOrEmpty(serverData.Error);
                    server.IsOnline = queryLooksReal;
                    if (queryLooksReal)
                    {
                        server.LastReachableAt = DateTime.UtcNow;
                    }
                    server.Environment = serverData.Environment;
                    server.Keywords = serverData.Keywords;
                    server.VacSecured = serverData.VAC;
                    server.SteamId = (long)serverData.SteamId;
                    server.GameId = (long)serverData.GameId;
                    server.Shard = serverData.Shard;
                    server.ThirdPerson = serverData.ThirdPerson;
                    server.External = serverData.External;
                    server.PrivateHive = serverData.PrivateHive;
                    server.Modded = serverData.Modded;
                    server.Whitelist = serverData.Whitelist;
                    server.FlePatching = serverData.FlePatching;
                    // The DLC requirement is taken only when the mod list was available. Otherwise
                    // the values from an earlier refresh are kept.
                    if (serverData.ModListAvailable)
                    {
                        server.NeedDlc = serverData.NeedDlc;
                        server.RequiredDlcFlags = serverData.RequiredDlcFlags;
                    }
                    server.ServerTime = serverData.InGameTime;
                    server.TimeAcceleration = (float)serverData.TimeAcceleration;
                    server.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                    server.IsPassworded = serverData.PasswordProtected;
                    server.Visibility = (byte)(serverData.PasswordProtected ? 1 : 0);
                    server.HasBattleEye = serverData.BattlEyeProtected;

                    // Update mods and rules from DataMixer.
                    // If the mod query failed (ModListAvailable == false), preserve the existing
                    // mods/rules instead of clearing them — we don't want a transient mod-query
                    // failure to wipe a server's known mods.
                    if (!serverData.ModListAvailable)
                    {
                        _logger.LogInformation(
                            "Mod list unavailable for {IpAddress}:{QueryPort}; keeping the {Count} known mods and rules",
                            server.IpAddress, server.QueryPort, server.ServerMods.Count);
                    }

                    // Replacement is all-or-nothing and gated on ModListAvailable. The old rows
                    // are marked for deletion and the collection is emptied before new rows are
                    // added. A successful query that reports zero mods therefore leaves the server
                    // with none.
                    if (serverData.ModListAvailable && server.ServerMods.Any())
                    {
                        db.ServerMods.RemoveRange(server.ServerMods);
                        server.ServerMods.Clear();
                    }

                    if (serverData.ModListAvailable && serverData.Mods != null && serverData.Mods.Any())
                    {
                        // The same reversed LoadOrder rule as in AddServerAsync applies: the last
                        // received mod gets 0, and zero-ID entries are skipped without using up a
                        // number.
                        int loadOrder = 0;
                        var uniqueMods = serverData.Mods;
                        var reversedMods = uniqueMods.AsEnumerable().Reverse();
                        foreach (var mod in reversedMods)
                        {
                            if (mod.WorkshopId != 0ul) // Only add if we have valid data
                            {
                                var modHash = mod.ModHash;

                                // Let the exception service drop hash/file exceptions for this
                                // workshop ID that no longer match the server's current hash.
                                if (_hashExceptionService != null)
                                {
                                    // For each kept mod, the exception service receives the server
                                    // ID, workshop ID and current hash before the new row is
                                    // added. A failure there is only logged, so one bad call
                                    // cannot abort the refresh or the save.
                                    try
                                    {
                                        await _hashExceptionService
                                            .ClearExceptionsForServerHashChangeAsync(server.Id, (long)mod.WorkshopId, modHash);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Failed to clear hash exceptions for Server {ServerId}, Mod {WorkshopId} after hash change", server.Id, mod.WorkshopId);
                                    }
                                }

                                server.ServerMods.Add(new ServerMod
                                {
                                    WorkshopId = (long)mod.WorkshopId,
                                    Name = mod.Name,
                                    ModHash = modHash,
                                    LoadOrder = loadOrder++,
                                    CreatedAt = DateTime.UtcNow,
                                    UpdatedAt = DateTime.UtcNow,
                                    Metadata = string.Empty
                                });
                            }
                        }
                        // Set only when at least one mod was received. A successful query that
                        // lists no mods clears the list without moving LastModsUpdate.
                        server.LastModsUpdate = DateTime.UtcNow;
                    }

                    // Rules use the same ModListAvailable gate as mods. When the list is
                    // unavailable the stored rules stay, and when it is available they are fully
                    // replaced.
                    if (serverData.ModListAvailable && server.ServerRules.Any())
                    {
                        db.ServerRules.RemoveRange(server.ServerRules);
                        server.ServerRules.Clear();
                    }

                    if (serverData.ModListAvailable && serverData.Rules != null && serverData.Rules.Any())
                    {
                        foreach (var rule in serverData.Rules)
                        {
                            server.ServerRules.Add(new ServerRule
                            {
                                Key = rule.Key,
                                Value = rule.Value,
                                CreatedAt = DateTime.UtcNow,
                                UpdatedAt = DateTime.UtcNow
                            });
                        }
                    }
                }
                else
                {
                    // No usable data, mark the server offline
                    server.IsOnline = false;
                }

                // One SaveChanges applies the field changes, the mod and rule deletions and the
                // new rows together.
                try
                {
                    await db.SaveChangesAsync().ConfigureAwait(false);
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // On a concurrency conflict the whole method runs again: it reloads the row
                    // and calls ForceRefreshAsync again, and its result is returned. The recursive
                    // call opens its own ExecuteAsync while this callback is still open.
                    _logger.LogWarning(ex, "Concurrency conflict while refreshing server ID {ServerId}. Retrying...", serverId);

                    // Get fresh copy of the server to avoid concurrency conflicts
                    return await RefreshServerAsync(serverId).ConfigureAwait(false);
                }
                catch (DbUpdateException dbEx)
                {
                    // Other update failures are logged with their inner message and rethrown to
                    // the caller.
                    _logger.LogError(dbEx, "Database update failed while refreshing server ID {ServerId}. Inner exception: {InnerException}", serverId, dbEx.InnerException?.Message ?? "None");
                    throw;
                }

                return server;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes all servers using grouped batch queries: single TaskPool query per endpoint, then bounded-concurrency DB updates.
        /// </summary>
        public async Task RefreshAllServersAsync(Action<int, int>? progressCallback = null, Action<int, PelleZa.DataContracts.ServerData>? serverUpdatedCallback = null)
        {
            _logger.LogInformation("Starting async batch refresh of all servers.");
            int concurrentLimit;
            // The limit is read from settings on every call, or created with a default of 10. A
            // non-numeric value or anything below 1 falls back to 10. Example: "0" or "abc" gives
            // 10, while "4" gives 4.
            if (!int.TryParse(await _settingsService.GetOrCreateSettingAsync("ServerRefresh.ConcurrentLimit", "10", "Maximum number of servers to refresh concurrently"), out concurrentLimit) || concurrentLimit < 1)
            {
                concurrentLimit = 10;
                _logger.LogWarning("Invalid ConcurrentLimit setting, using default: 10");
            }
            _logger.LogInformation("Using concurrent refresh limit: {ConcurrentLimit}", concurrentLimit);

            // Get all servers with bounded concurrency
            var servers = await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
            {
                // Rows are loaded only to group them and collect their IDs. Each update later
                // reloads its server by ID in UpdateServerA2SDataAsync.
                return await _database.ExecuteAsync(async db =>
                    await db.Servers
                        .Select(s => s)
                        .ToListAsync());
            }).ConfigureAwait(false);
            _logger.LogInformation("Found {ServerCount} servers to refresh", servers.Count);
            // With no rows the method returns before any query, and progressCallback is never
            // called.
            if (servers.Count == 0)
            {
                _logger.LogInformation("No servers to refresh.");
                return;
            }

            // Group servers by unique endpoint (IP + QueryPort)
            var endpointGroups = servers
                .GroupBy(s => (s.IpAddress, s.QueryPort))
                .ToList();
            // Servers that share an IP and query port are queried once. Example: three rows, two
            // of which share IP and query port, give two groups, two network queries and three
            // database updates. The total passed to progressCallback stays 3.
            _logger.LogInformation("Grouped into {GroupCount} unique endpoints", endpointGroups.Count);

            // Create endpoint objects for grouped queries
            var endpoints = endpointGroups
                .Select(g => new ServerEndpoint(g.Key.IpAddress, g.Key.QueryPort))
                .ToList();

            // Process endpoints with bounded concurrency
            using var semaphore = new SemaphoreSlim(concurrentLimit, concurrentLimit);
            // The semaphore is acquired in the loop before each Task.Run and released in the
            // task's finally. At most concurrentLimit endpoints are in flight, and the loop itself
            // waits when the limit is reached.
            var tasks = new List<Task>();
            var processedCount = 0;
            // lockObj guards processedCount and serializes progressCallback calls, so reported
            // counts rise in order. The callbacks still run on thread-pool threads, not on the
            // caller's thread, and serverUpdatedCallback is invoked outside the lock.
            var lockObj = new object();

            foreach (var endpoint in endpoints)
            {
                await semaphore.WaitAsync().ConfigureAwait(false);
                // Each task queries a one-element array, so QueryServersAsync handles one endpoint
                // per call. The parallelism comes only from the semaphore.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogDebug("Refreshing endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                        // Use DayZQueryService with grouped queries for better performance
                        Dictionary<ServerEndpoint, PelleZa.DataContracts.ServerData> results = await _dayZQueryService.QueryServersAsync(new[] { endpoint }).ConfigureAwait(false);

                        // A missing dictionary entry means no data for this endpoint. Its servers
                        // are then counted as processed without touching the database.
                        if (results.TryGetValue(endpoint, out PelleZa.DataContracts.ServerData? serverData))
                        {
                            // Get all server IDs for this endpoint
                            var serverIds = endpointGroups
                                .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                                .SelectMany(g => g.Select(s => s.Id))
                                .ToList();

                            // Update each server in the group with new data
                            foreach (var serverId in serverIds)
                            {
                                try
                                {
                                    // Servers in one group are updated one after another with the
                                    // same snapshot, each in its own callback with its own
                                    // retries. serverUpdatedCallback fires only after the database
                                    // write has finished.
                                    await UpdateServerA2SDataAsync(serverId, serverData).ConfigureAwait(false);

                                    // Send update immediately to UI after this server is updated
                                    serverUpdatedCallback?.Invoke(serverId, serverData);
                                    lock (lockObj)
                                    {
                                        processedCount++;
                                        progressCallback?.Invoke(processedCount, servers.Count);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed update is logged and the next ID is tried. It is
                                    // not added to processedCount, so the final count can stay
                                    // below the total.
                                    _logger.LogError(ex, "Failed to update server ID {ServerId} with A2S data", serverId);
                                }
                            }
                        }
                        else
                        {
                            // Query returned no data for this endpoint - count its servers as processed
                            var serverIds = endpointGroups
                                .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                                .SelectMany(g => g.Select(s => s.Id))
                                .ToList();

                            lock (lockObj)
                            {
                                processedCount += serverIds.Count;
                                progressCallback?.Invoke(processedCount, servers.Count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached mainly when QueryServersAsync throws, because per-server update
                        // errors are caught inside. Every server of the endpoint is then counted,
                        // so progress can still reach the total.
                        _logger.LogError(ex, "Failed to refresh endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                        // Count all servers at this endpoint as processed
                        var serverIds = endpointGroups
                            .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .ToList();

                        lock (lockObj)
                        {
                            processedCount += serverIds.Count;
                            progressCallback?.Invoke(processedCount, servers.Count);
                        }
                    }
                    finally
                    {
                        // Releasing in finally keeps the slot count correct whether the task
                        // succeeded, found no data or threw.
                        semaphore.Release();
                    }
                });
                tasks.Add(task);
            }
            // WhenAll waits for the tasks still running after the loop has started them all. The
            // semaphore is disposed by its using declaration only after this point.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            _logger.LogInformation("Finished async batch refresh of all servers. Processed {ProcessedCount}/{TotalCount}", processedCount, servers.Count);
        }

        /// <summary>
        /// Refreshes a specific list of servers by ID using bounded concurrency with per-server DbContext instances.
        /// This ensures DB changes are committed for each server before proceeding to the next, eliminating race conditions.
        /// </summary>
        /// <param name="serverIds">List of server IDs to refresh.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        /// <param name="serverUpdatedCallback">Optional callback when a server is updated.</param>
        /// <returns>A task representing the async refresh operation.</returns>
        public async Task RefreshServersByIdsAsync(List<int> serverIds, Action<int, int>? progressCallback = null, Action<int, PelleZa.DataContracts.ServerData>? serverUpdatedCallback = null)
        {
            // A null or empty list returns at once, without reading settings or touching the
            // database.
            if (serverIds == null || serverIds.Count == 0)
            {
                _logger.LogInformation("No server IDs provided for refresh.");
                return;
            }

            _logger.LogInformation("Starting async batch refresh of {ServerCount} specified servers.", serverIds.Count);
            int concurrentLimit;
            // Same ConcurrentLimit rule as in RefreshAllServersAsync: a non-numeric value or
            // anything below 1 becomes 10.
            if (!int.TryParse(await _settingsService.GetOrCreateSettingAsync("ServerRefresh.ConcurrentLimit", "10", "Maximum number of servers to refresh concurrently"), out concurrentLimit) || concurrentLimit < 1)
            {
                concurrentLimit = 10;
                _logger.LogWarning("Invalid ConcurrentLimit setting, using default: 10");
            }
            _logger.LogInformation("Using concurrent refresh limit: {ConcurrentLimit}", concurrentLimit);

            // Get specific servers with bounded concurrency
            var servers = await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
            {
                // IDs with no matching row are dropped here, but they still count in
                // serverIds.Count, the total reported to progressCallback. Example: IDs [1, 2, 99]
                // with no row 99 finish at 2/3.
                return await _database.ExecuteAsync(async db =>
                    await db.Servers
                        .Where(s => serverIds.Contains(s.Id))
                        .Select(s => s)
                        .ToListAsync());
            }).ConfigureAwait(false);
            _logger.LogInformation("Found {ServerCount} servers to refresh (from {RequestedCount} requested)", servers.Count, serverIds.Count);
            if (servers.Count == 0)
            {
                _logger.LogInformation("No servers found to refresh.");
                return;
            }

            // Group servers by unique endpoint (IP + QueryPort)
            var endpointGroups = servers
                .GroupBy(s => (s.IpAddress, s.QueryPort))
                .ToList();
            _logger.LogInformation("Grouped into {GroupCount} unique endpoints", endpointGroups.Count);

            // Create endpoint objects for grouped queries
            var endpoints = endpointGroups
                .Select(g => new ServerEndpoint(g.Key.IpAddress, g.Key.QueryPort))
                .ToList();

            // Process endpoints with bounded concurrency
            using var semaphore = new SemaphoreSlim(concurrentLimit, concurrentLimit);
            var tasks = new List<Task>();
            var processedCount = 0;
            var lockObj = new object();

            foreach (var endpoint in endpoints)
            {
                await semaphore.WaitAsync().ConfigureAwait(false);
                // The per-endpoint task has the same shape as in RefreshAllServersAsync: a
                // one-endpoint query, per-server updates, counting under lockObj and a release in
                // finally.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogDebug("Refreshing endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                        // Use DayZQueryService with grouped queries for better performance
                        Dictionary<ServerEndpoint, PelleZa.DataContracts.ServerData> results = await _dayZQueryService.QueryServersAsync(new[] { endpoint }).ConfigureAwait(false);

                        if (results.TryGetValue(endpoint, out PelleZa.DataContracts.ServerData? serverData))
                        {
                            // Get all server IDs for this endpoint
                            var serverIdsForEndpoint = endpointGroups
                                .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                                .SelectMany(g => g.Select(s => s.Id))
                                .Where(id => serverIds.Contains(id)) // Only update servers that were requested
                                .ToList();

                            // Update each server in the group with new data
                            foreach (var serverId in serverIdsForEndpoint)
                            {
                                try
                                {
                                    // Each requested server of the endpoint is updated in turn
                                    // with the shared snapshot. A thrown update is logged below
                                    // and not counted.
                                    await UpdateServerA2SDataAsync(serverId, serverData).ConfigureAwait(false);

                                    // Send update immediately to UI after this server is updated
                                    serverUpdatedCallback?.Invoke(serverId, serverData);
                                    lock (lockObj)
                                    {
                                        processedCount++;
                                        progressCallback?.Invoke(processedCount, serverIds.Count);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Failed to update server ID {ServerId} with A2S data", serverId);
                                }
                            }
                        }
                        else
                        {
                            // Query returned no data for this endpoint - count its requested servers as processed
                            var serverIdsForEndpoint = endpointGroups
                                .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                                .SelectMany(g => g.Select(s => s.Id))
                                .Where(id => serverIds.Contains(id))
                                .ToList();

                            lock (lockObj)
                            {
                                processedCount += serverIdsForEndpoint.Count;
                                progressCallback?.Invoke(processedCount, serverIds.Count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a query failure the endpoint's requested servers are counted anyway,
                        // so the progress total can still be reached.
                        _logger.LogError(ex, "Failed to refresh endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                        // Count all requested servers at this endpoint as processed
                        var serverIdsForEndpoint = endpointGroups
                            .Where(g => g.Key.IpAddress == endpoint.IpAddress && g.Key.QueryPort == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .Where(id => serverIds.Contains(id))
                            .ToList();

                        lock (lockObj)
                        {
                            processedCount += serverIdsForEndpoint.Count;
                            progressCallback?.Invoke(processedCount, serverIds.Count);
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });
                tasks.Add(task);
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
            _logger.LogInformation("Finished async batch refresh of specified servers. Processed {ProcessedCount}/{TotalCount}", processedCount, serverIds.Count);
        }

        /// <summary>
        /// Updates server information.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="name">The server name.</param>
        /// <param name="ipAddress">The server IP address.</param>
        /// <param name="gamePort">The server game port.</param>
        /// <param name="queryPort">The server query port.</param>
        /// <returns>The updated server.</returns>
        public async Task<Server?> UpdateServerAsync(int serverId, string name, string ipAddress, int gamePort, int queryPort, bool allowNameOverride, string password, DayZVersionType dayZVersionType, bool useDiscoverName = false)
        {
            // Every editable field is overwritten from the arguments, without comparing to stored
            // values, and a null password is stored as empty. No live data is fetched and the
            // notifier is not raised. A changed address is first queried on the next refresh,
            // which reads IpAddress and QueryPort from this row.
            return await _database.ExecuteAsync(async db =>
            {
                var serverToUpdate = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                if (serverToUpdate == null)
                {
                    return null;
                }

                serverToUpdate.Name = name;
                serverToUpdate.IpAddress = ipAddress;
                serverToUpdate.GamePort = gamePort;
                serverToUpdate.QueryPort = queryPort;
                serverToUpdate.AllowNameOverride = allowNameOverride;
                serverToUpdate.UseDiscoverName = useDiscoverName;
                serverToUpdate.Password = password ?? string.Empty;
                serverToUpdate.DayZVersionType = dayZVersionType;
                serverToUpdate.UpdatedAt = DateTime.UtcNow;

                await db.SaveChangesAsync().ConfigureAwait(false);
                return serverToUpdate;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Updates a server's group assignment.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="groupId">The group ID.</param>
        /// <returns>A task representing the async operation.</returns>
        public async Task UpdateServerGroupAsync(int serverId, int groupId)
        {
            // An unknown ID is a silent no-op. groupId is written as given, with no check here
            // that the group exists.
            await _database.ExecuteAsync(async db =>
            {
                var serverToUpdate = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                if (serverToUpdate != null)
                {
                    serverToUpdate.GroupId = groupId;
                    serverToUpdate.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
            });
        }

        /// <summary>
        /// Updates a server's enrichment data (website, discord, about).
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="websiteUrl">Website URL from discover.json.</param>
        /// <param name="discordInvite">Discord invite from discover.json.</param>
        /// <param name="aboutText">About text from discover.json.</param>
        /// <returns>A task representing the async operation.</returns>
        public async Task UpdateServerEnrichmentAsync(int serverId, string? websiteUrl, string? discordInvite, string? aboutText)
        {
            // Null arguments are stored as empty strings, so passing null clears a field rather
            // than leaving it unchanged.
            await _database.ExecuteAsync(async db =>
            {
                var serverToUpdate = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                if (serverToUpdate != null)
                {
                    serverToUpdate.WebsiteUrl = websiteUrl ?? string.Empty;
                    serverToUpdate.DiscordInvite = discordInvite ?? string.Empty;
                    serverToUpdate.AboutText = aboutText ?? string.Empty;
                    serverToUpdate.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
            });
        }

        /// <summary>
        /// Syncs enrichment data (website, discord, about) from discover.json to all matching servers.
        /// Matches by DiscoveredServerId, with IP+Port as fallback.
        /// Returns a list of detected address changes that require user confirmation.
        /// </summary>
        public async Task<List<DiscoverAddressChange>> SyncEnrichmentFromDiscoverAsync(IEnumerable<DiscoveredServer> discoveredServers)
        {
            // Changes are collected during the database callback and returned after it ends. They
            // are only reported here, never applied.
            var changes = new List<DiscoverAddressChange>();
            await _database.ExecuteAsync(async db =>
            {
                // All servers are loaded tracked into one context and matched in memory. A single
                // SaveChanges at the end commits edits to several servers together.
                var allServers = await db.Servers.ToListAsync();
                foreach (var discoveredServer in discoveredServers)
                {
                    // Matching prefers the stored DiscoveredServerId. The IP and game-port
                    // fallback links a server only if it has no ID yet, so an existing link to
                    // another entry is never overwritten.
                    var server = allServers.FirstOrDefault(s =>
                        s.DiscoveredServerId.HasValue && s.DiscoveredServerId.Value == discoveredServer.Id);

                    if (server == null)
                    {
                        server = allServers.FirstOrDefault(s =>
                            s.IpAddress == discoveredServer.ServerIp && s.GamePort == discoveredServer.ServerPort);
                        if (server != null && !server.DiscoveredServerId.HasValue)
                        {
                            server.DiscoveredServerId = discoveredServer.Id;
                        }
                    }

                    // If still no match, skip - discover servers without a matching local server aren't added
                    if (server != null)
                    {
                        // Detect server address change (Discover has a different IP/port than this client's record)
                        // Only for servers already linked to a Discover entry — newly matched ones don't have a prior address
                        if (server.DiscoveredServerId.HasValue &&
                            (server.IpAddress != discoveredServer.ServerIp ||
                             server.GamePort != discoveredServer.ServerPort))
                        {
                            // A fallback match already has the same IP and game port, so only an
                            // ID match can report a change. Example: a linked server stored with
                            // port 2302, whose entry now lists 2402, yields one change with
                            // OldPort 2302 and NewPort 2402. The row itself keeps 2302.
                            changes.Add(new DiscoverAddressChange(
                                ServerId: server.Id,
                                ServerName: server.Name,
                                OldIp: server.IpAddress,
                                OldPort: server.GamePort,
                                NewIp: discoveredServer.ServerIp,
                                NewPort: discoveredServer.ServerPort,
                                DiscoveredServerId: discoveredServer.Id));
                        }

                        // The directory's friendly name replaces the local one only when
                        // UseDiscoverName is set and the name is not blank. This mirrors the
                        // refresh methods, which leave the name alone in that case.
                        if (server.UseDiscoverName && !string.IsNullOrWhiteSpace(discoveredServer.FriendlyName) &&
                            server.Name != discoveredServer.FriendlyName)
                        {
                            server.Name = discoveredServer.FriendlyName;
                        }

                        // The three fields are written together when any one of them differs, with
                        // null stored as empty. UpdatedAt moves only here, not for a name change
                        // or a new link.
                        if (server.WebsiteUrl != discoveredServer.WebsiteUrl ||
                            server.DiscordInvite != discoveredServer.DiscordInvite ||
                            server.AboutText != discoveredServer.AboutText)
                        {
                            server.WebsiteUrl = discoveredServer.WebsiteUrl ?? string.Empty;
                            server.DiscordInvite = discoveredServer.DiscordInvite ?? string.Empty;
                            server.AboutText = discoveredServer.AboutText ?? string.Empty;
                            server.UpdatedAt = DateTime.UtcNow;
                        }
                    }
                }

                // SaveChanges runs even when nothing matched, and any newly set DiscoveredServerId
                // links are saved along with the other edits.
                await db.SaveChangesAsync();
            });

            return changes;
        }

        /// <summary>
        /// Updates a server's reboot schedule.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="rebootBaseTimeLocal">Base reboot time in local HH:mm format (converted to UTC for storage).</param>
        /// <param name="rebootIntervalMinutes">Reboot interval in minutes.</param>
        /// <param name="showRebootAsCountdown">Whether to show as countdown in custom fields.</param>
        /// <returns>A task representing the async operation.</returns>
        public async Task UpdateServerRebootScheduleAsync(int serverId, string? rebootBaseTimeLocal, int? rebootIntervalMinutes, bool? showRebootAsCountdown = null)
        {
            // RebootBaseTimeLocal is stored in the UTC "HH:mm" form from the helper below. An
            // empty or unparsable input stores null and so clears the base time. A null interval
            // also clears the interval, while a null showRebootAsCountdown leaves that flag
            // unchanged.
            await _database.ExecuteAsync(async db =>
            {
                var serverToUpdate = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                if (serverToUpdate != null)
                {
                    serverToUpdate.RebootBaseTimeLocal = ConvertLocalTimeToUtcBase(rebootBaseTimeLocal);
                    serverToUpdate.RebootIntervalMinutes = rebootIntervalMinutes;
                    if (showRebootAsCountdown.HasValue)
                    {
                        serverToUpdate.ShowRebootAsCountdown = showRebootAsCountdown.Value;
                    }
                    serverToUpdate.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
            });
        }

        /// <summary>
        /// Converts a local clock time to UTC using the offset in force on the day of saving.
        /// Example: "06:30" in a zone two hours ahead of UTC becomes "04:30".
        /// </summary>
        internal static string? ConvertLocalTimeToUtcBase(string? rebootBaseTimeLocal)
        {
            if (string.IsNullOrWhiteSpace(rebootBaseTimeLocal)) return null;
            // Parsing trims the input and uses the invariant culture. A value TimeSpan cannot
            // parse yields null rather than an error.
            if (!TimeSpan.TryParse(rebootBaseTimeLocal.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var localTime)) return null;

            // DateTime.Now.Date has Kind Local, so ToUniversalTime applies the machine's zone.
            // Only the clock part is returned, so a time that crosses midnight wraps: "01:00" at
            // UTC+2 gives "23:00".
            var today = DateTime.Now.Date;
            var localDateTime = today.Add(localTime);
            var utcDateTime = localDateTime.ToUniversalTime();
            return utcDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ───────────── Discover Address Change Handling ─────────────

        public async Task<bool> IsAddressChangeSuppressedAsync(int serverId)
        {
            // Suppression is a per-server string setting keyed by server ID. Only a
            // case-insensitive "true" counts, and a missing setting reads as "false".
            var val = await _settingsService.GetSettingAsync($"Discover.SuppressAddressChange.{serverId}", "false");
            return string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
        }

        public async Task SuppressAddressChangeAsync(int serverId)
        {
            // Writes the flag with an empty description. Unsuppressing writes "false" rather than
            // deleting the setting, so the key stays stored.
            await _settingsService.SetSettingAsync($"Discover.SuppressAddressChange.{serverId}", "true", "");
        }

        public async Task UnsuppressAddressChangeAsync(int serverId)
        {
            await _settingsService.SetSettingAsync($"Discover.SuppressAddressChange.{serverId}", "false", "");
        }

        public async Task UpdateServerAddressAsync(int serverId, string newIp, int newPort)
        {
            await _database.ExecuteAsync(async db =>
            {
                // Applies an address the user accepted, and an unknown ID is a silent no-op.
                // DiscoveredServerId is untouched, so the next directory sync matches the same
                // entry and finds no difference.
                var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                if (server != null)
                {
                    var oldQueryPort = server.QueryPort;
                    var oldGamePort = server.GamePort;

                    server.IpAddress = newIp;
                    server.GamePort = newPort;

                    // If query was auto-derived (GamePort + 1), update it too
                    if (oldQueryPort == oldGamePort + 1)
                    {
                        // The query port follows the game port only when it was exactly one above
                        // it. Example: game 2302 with query 2303, moved to 2402, gives query 2403.
                        // With query 27016 the query port is left unchanged.
                        server.QueryPort = newPort + 1;
                    }

                    server.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
            });
        }

        /// <summary>
        /// Updates a server's ping information in the database.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="pingResult">The ping result.</param>
        /// <returns>A task representing the async operation.</returns>
        public async Task UpdateServerPingAsync(int serverId, PingResult pingResult)
        {
            // Only concurrency conflicts are retried, up to three attempts, and the third conflict
            // is rethrown. Any other exception is logged and rethrown at once.
            int retryCount = 0;
            const int maxRetries = 3;

            while (retryCount < maxRetries)
            {
                try
                {
                    await _database.ExecuteAsync(async db =>
                    {
                        var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                        if (server != null)
                        {
                            // A successful ping always replaces the stored value. A failure leaves
                            // a valid stored ping in place, so the last good value stays visible.
                            // A stored value that is already negative is reset to -1.
                            var previousPing = server.PingMs;

                            if (pingResult.IsSuccess)
                            {
                                // Update ping with successful result
                                server.PingMs = pingResult.LatencyMs;
                            }
                            else if (previousPing < 0)
                            {
                                // Already in failure state, keep it as failure;
                                // a last known valid ping is kept as it is
                                server.PingMs = -1;
                            }
                            // UpdatedAt moves on every call for an existing server, including
                            // failed pings that change nothing else.
                            server.UpdatedAt = DateTime.UtcNow;
                            await db.SaveChangesAsync().ConfigureAwait(false);
                        }
                    }).ConfigureAwait(false);
                    // Also reached when the server no longer exists, which counts as success.
                    break; // Success, exit retry loop
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    retryCount++;
                    _logger.LogWarning(ex, "Concurrency conflict updating ping for server ID {ServerId}, retry {RetryCount}/{MaxRetries}", serverId, retryCount, maxRetries);
                    if (retryCount >= maxRetries)
                    {
                        _logger.LogError(ex, "Failed to update ping for server ID {ServerId} after {MaxRetries} retries", serverId, maxRetries);
                        throw;
                    }
                    // The wait grows linearly: 100 ms after the first conflict, 200 ms after the
                    // second.
                    await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating ping for server ID {ServerId}", serverId);
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates a server's A2S information in the database.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="serverData">The server data from A2S query.</param>
        /// <returns>A task representing the async operation.</returns>
        public async Task UpdateServerA2SDataAsync(int serverId, PelleZa.DataContracts.ServerData serverData)
        {
            // Uses the same retry shape as the ping method: three attempts on concurrency
            // conflicts, and other exceptions rethrown at once to the batch callers, which log
            // them. Only status fields are written. Mods, rules, PingMs, VAC and the other flags
            // set by RefreshServerAsync keep their stored values.
            int retryCount = 0;
            const int maxRetries = 3;

            while (retryCount < maxRetries)
            {
                try
                {
                    await _database.ExecuteAsync(async db =>
                    {
                        var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                        if (server != null)
                        {
                            // Update server information
                            var now = DateTime.UtcNow;
                            // An empty Error marks a clean response. It gates the player counts,
                            // the DLC fields, IsOnline and LastReachableAt.
                            bool queryLooksReal = string.IsNullOrEmpty(serverData.Error);
                            if (!string.IsNullOrEmpty(serverData.Description))
                            {
                                server.Description = serverData.Description;
                            }
                            if (server.AllowNameOverride && !server.UseDiscoverName && !string.IsNullOrEmpty(serverData.ServerName))
                            {
                                server.Name = serverData.ServerName;
                            }
                            // The map is written even from an error response. The counts below are
                            // not, so they keep their last clean values.
                            server.MapName = serverData.Map;
                            if (queryLooksReal)
                            {
                                server.PlayerCount = serverData.Players;
                                server.MaxPlayers = serverData.MaxPlayers;
                                server.QueueCount = serverData.Queue;
                            }
                            if (queryLooksReal && serverData.ModListAvailable)
                            {
                                // A partial rules query would falsely report no DLC
                                // required, so only persist when the rules query succeeded.
                                server.NeedDlc = serverData.NeedDlc;
                                server.RequiredDlcFlags = serverData.RequiredDlcFlags;
                            }
                            server.ServerVersion = serverData.Version;
                            // QueryLatencyMs is written on every response, while PingMs is left to
                            // UpdateServerPingAsync and RefreshServerAsync.
                            server.QueryLatencyMs = serverData.QueryLatencyMs;
                            // Don't flip IsOnline true on a response that carries an error.
                            server.IsOnline = queryLooksReal;
                            if (queryLooksReal)
                            {
                                server.LastReachableAt = DateTime.UtcNow;
                            }
                            server.Environment = serverData.Environment;
                            server.Keywords = serverData.Keywords;
                            server.SteamId = (long)serverData.SteamId;
                            server.GameId = (long)serverData.GameId;
                            server.ServerTime = serverData.InGameTime;
                            server.TimeAcceleration = (float)serverData.TimeAcceleration;
                            server.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                            // Both timestamps move even for an error response. LastQueriedAt
                            // therefore records the attempt, and LastReachableAt the last clean
                            // reply.
                            server.UpdatedAt = now;
                            server.LastQueriedAt = now;

                            await db.SaveChangesAsync().ConfigureAwait(false);
                        }
                    }).ConfigureAwait(false);
                    break; // Success, exit retry loop
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    retryCount++;
                    _logger.LogWarning(ex, "Concurrency conflict updating A2S data for server ID {ServerId}, retry {RetryCount}/{MaxRetries}", serverId, retryCount, maxRetries);
                    if (retryCount >= maxRetries)
                    {
                        _logger.LogError(ex, "Failed to update A2S data for server ID {ServerId} after {MaxRetries} retries", serverId, maxRetries);
                        throw;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating A2S data for server ID {ServerId}", serverId);
                    throw;
                }
            }
        }
    }
}
