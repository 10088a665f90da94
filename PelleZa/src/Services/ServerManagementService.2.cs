/*
 * Keeps the Servers table and its mod and rule child rows in step with live query replies and with
 * user edits. Adding a server and refreshing a single server both ask _dataMixer for the reply,
 * turn it into Server, ServerMod and ServerRule rows, and save everything in one call. The two
 * batch refreshes read a concurrency limit from settings and group the servers by IP and query
 * port so each endpoint is queried once through _dayZQueryService. They run one semaphore-limited
 * task per endpoint and pass each reply to UpdateServerA2SDataAsync for every server behind it.
 * The ping and A2S writers retry up to three times on concurrency conflicts, while
 * RefreshServerAsync retries by calling itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.DataContracts;
using PelleZa.Database;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Mixers;

namespace PelleZa.Services;

/// <summary>
/// Service for managing DayZ servers in the database.
/// </summary>
public class ServerManagementService
{
    private readonly ILogger<ServerManagementService> _logger;
    /// <summary>
    /// _database supplies the db for every operation that is not run through _transactionManager.
    /// </summary>
    private readonly IDatabaseContextRunner _database;
    /// <summary>
    /// Serves AddServerAsync through GetServerDataAsync and RefreshServerAsync through
    /// ForceRefreshAsync; the batch refreshes query through _dayZQueryService instead.
    /// </summary>
    private readonly IDataMixer _dataMixer;
    /// <summary>
    /// Wraps GetAllServersAsync, AddServerAsync and the server-list loads of both batch refreshes;
    /// every other database call goes straight to _database.
    /// </summary>
    private readonly IConcurrencyLimiter _concurrencyLimiter;
    /// <summary>
    /// Used only by AddServerAsync, so that method's duplicate check and insert run on the db that
    /// the transaction manager hands to the lambda.
    /// </summary>
    private readonly ITransactionManager _transactionManager;
    /// <summary>
    /// Used only by the two batch refreshes, each time with a one-element endpoint list.
    /// </summary>
    private readonly DayZQueryService _dayZQueryService;
    /// <summary>
    /// Supplies the ServerRefresh.ConcurrentLimit value that each batch refresh reads before it
    /// starts.
    /// </summary>
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Optional dependency. When it is null, RefreshServerAsync skips clearing hash exceptions but
    /// still replaces the mod rows.
    /// </summary>
    private readonly ServerModHashExceptionService? _hashExceptionService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerManagementService"/> class.
    /// </summary>
    public ServerManagementService(
        ILogger<ServerManagementService> logger,
        IDatabaseContextRunner database,
        IDataMixer dataMixer,
        IConcurrencyLimiter concurrencyLimiter,
        ITransactionManager transactionManager,
        DayZQueryService dayZQueryService,
        SettingsService settingsService,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        // Dependencies are stored as given. hashExceptionService stays null when the caller leaves
        // it out, and RefreshServerAsync checks for that case.
        _logger = logger;
        _database = database;
        _dataMixer = dataMixer;
        _concurrencyLimiter = concurrencyLimiter;
        _transactionManager = transactionManager;
        _dayZQueryService = dayZQueryService;
        _settingsService = settingsService;
        _hashExceptionService = hashExceptionService;
    }

    /// <summary>
    /// Gets all servers from the database with related mods and rules.
    /// </summary>
    public async Task<List<Server>> GetAllServersAsync()
    {
        // The load runs under _concurrencyLimiter and then inside a db from _database. Mods and
        // rules are eagerly included so callers can read both collections from the returned
        // untracked entities.
        return await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
        {
            return await _database.ExecuteAsync(async (db) =>
            {
                return await db.Servers
                    .Include(s => s.ServerMods)
                    .Include(s => s.ServerRules)
                    .AsNoTracking() // Read-only query for better performance
                    .ToListAsync()
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a server by ID with related mods.
    /// </summary>
    public async Task<Server?> GetServerByIdAsync(int serverId)
    {
        // This is a tracked query that includes mods but not rules, and it does not go through
        // _concurrencyLimiter. It returns null when no row has the id.
        return await _database.ExecuteAsync(async (db) =>
        {
            return await db.Servers
                .Include(s => s.ServerMods)
                .FirstOrDefaultAsync(s => s.Id == serverId)
                .ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Adds a new server to the database or returns existing one.
    /// </summary>
    /// <param name="ipAddress">Server IP address.</param>
    /// <param name="gamePort">Game port (for identification).</param>
    /// <param name="queryPort">Query port (for A2S queries).</param>
    /// <param name="serverName">Server name (optional, will be updated from query data).</param>
    /// <param name="allowNameOverride">Whether to allow server name override from A2S query.</param>
    /// <param name="dayZVersionType">DayZ version type (Retail or Experimental).</param>
    /// <returns>Added server, or null if it already exists.</returns>
    public async Task<Server?> AddServerAsync(
        string ipAddress,
        int gamePort,
        int queryPort,
        string serverName = "",
        bool allowNameOverride = true,
        DayZVersionType dayZVersionType = DayZVersionType.Retail,
        string? websiteUrl = null,
        string? discordInvite = null,
        string? aboutText = null)
    {
        // The duplicate check, the mixer query and the insert all run inside one transaction
        // lambda, and that lambda runs under _concurrencyLimiter. The return value is null only
        // when the server already exists.
        return await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
        {
            // Create the server and its related entities (ServerMods, ServerRules) within a transaction
            return await _transactionManager.ExecuteInTransactionAsync(async (db) =>
            {
                // Сначала проверяем, может сервер уже существует
                var existingServer = await db.Servers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.IpAddress == ipAddress && s.GamePort == gamePort)
                    .ConfigureAwait(false);

                // Duplicates are keyed on IpAddress plus GamePort, not QueryPort. A second add for
                // the same IP and game port logs a warning, writes nothing and returns null, so
                // callers must treat null as "already present".
                if (existingServer != null)
                {
                    _logger.LogWarning("Attempted to add a server that already exists: {IpAddress}:{GamePort}", ipAddress, gamePort);
                    return null;
                }

                // Получаем данные сервера (если возможно)
                ServerData? serverData = null;
                // A mixer exception is logged and swallowed. serverData stays null, so an offline
                // placeholder row is still inserted and the add does not fail because of the
                // query.
                try
                {
                    serverData = await _dataMixer.GetServerDataAsync(ipAddress, queryPort).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to get server data from mixer for {IpAddress}:{QueryPort}", ipAddress, queryPort);
                }

                // One timestamp is shared by CreatedAt, UpdatedAt, LastQueriedAt and every child
                // row, so all rows written by this add carry the same instant.
                var now = DateTime.UtcNow;

                Server newServer;

                // Only a reply with a non-empty server name is treated as online. Anything else,
                // including a mixer exception, produces the offline placeholder below. The
                // websiteUrl, discordInvite and aboutText arguments are stored in both
                // branches.
                if (serverData != null && !string.IsNullOrEmpty(serverData.ServerName))
                {
                    // Server is online, use query data
                    var resolvedServerName = allowNameOverride
                        ? serverData.ServerName
                        : !string.IsNullOrWhiteSpace(serverName)
                            ? serverName
                            : $"{ipAddress}:{gamePort}";

                    // Name comes from resolvedServerName. With allowNameOverride the queried name
                    // wins; otherwise the caller's name is used if it is not blank, else
                    // "ip:gamePort", so a blank name with game port 2302 becomes "<ip>:2302".
                    // IsOnline can still be false here when the reply carries an Error string.
                    // Visibility is 1 for password-protected servers and 0 otherwise.
                    newServer = new Server
                    {
                        Name = resolvedServerName,
                        IpAddress = ipAddress,
                        GamePort = gamePort,
                        QueryPort = queryPort,
                        DayZVersionType = dayZVersionType,
                        MapName = serverData.Map,
                        PlayerCount = serverData.Players,
                        MaxPlayers = serverData.MaxPlayers,
                        PingMs = serverData.Ping,
                        QueryLatencyMs = serverData.QueryLatencyMs,
                        ServerVersion = serverData.Version,
                        IsOnline = string.IsNullOrEmpty(serverData.Error), // Online if no error
                        CreatedAt = now,
                        UpdatedAt = now,
                        LastQueriedAt = now,
                        AllowNameOverride = allowNameOverride,
                        // A2S Information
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
                        ServerTime = serverData.InGameTime,
                        TimeAcceleration = (float)serverData.TimeAcceleration,
                        NightTimeAcceleration = (float)serverData.NightTimeAcceleration,
                        IsPassworded = serverData.PasswordProtected,
                        Visibility = serverData.PasswordProtected ? (byte)1 : (byte)0,
                        HasBattleEye = serverData.BattlEyeProtected,
                        // Enrichment from DiscoverDayZ (WebsiteUrl, DiscordInvite, AboutText)
                        WebsiteUrl = websiteUrl ?? string.Empty,
                        DiscordInvite = discordInvite ?? string.Empty,
                        AboutText = aboutText ?? string.Empty,
                    };

                    // Mods are attached only when the reply lists at least one. A null or empty
                    // list leaves ServerMods empty and LastModsUpdate unset.
                    if (serverData.Mods != null && serverData.Mods.Any())
                    {
                        foreach (var mod in serverData.Mods)
                        {
                            // Entries with WorkshopId 0 get no ServerMod row.
                            if (mod.WorkshopId == 0)
                            {
                                continue;
                            }

                            var parsedHash = mod.ModHash;

                            // Children go into the navigation collection, so the single AddAsync
                            // and SaveChangesAsync below insert them together with the server and
                            // link them to it.
                            newServer.ServerMods.Add(new ServerMod
                            {
                                WorkshopId = (long)mod.WorkshopId,
                                Name = mod.Name,
                                ModHash = parsedHash,
                                CreatedAt = now,
                                UpdatedAt = now,
                                Metadata = string.Empty
                            });
                        }

                        // This is set whenever the reply listed any mods, even if every entry was
                        // skipped for a zero WorkshopId.
                        newServer.LastModsUpdate = now;
                    }

                    // Сохраняем rules из A2S данных
                    if (serverData.Rules != null && serverData.Rules.Any())
                    {
                        // Each rule key/value pair becomes one ServerRule row with the shared
                        // timestamp.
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
                    // Server is offline or query failed, create placeholder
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
                        // Enrichment from DiscoverDayZ (WebsiteUrl, DiscordInvite, AboutText)
                        WebsiteUrl = websiteUrl ?? string.Empty,
                        DiscordInvite = discordInvite ?? string.Empty,
                        AboutText = aboutText ?? string.Empty
                    };
                }

                // Add to database
                await db.Servers.AddAsync(newServer).ConfigureAwait(false);
                // One save writes the server, its mods and its rules. This happens for both the
                // online branch and the offline placeholder branch.
                await db.SaveChangesAsync().ConfigureAwait(false);

                // The returned entity is the instance that was just added, with its child
                // collections filled.
                return newServer;
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a server from the database.
    /// </summary>
    public async Task<bool> RemoveServerAsync(int serverId)
    {
        // Loads the row by id and deletes it. false means no row had that id; true means the
        // delete was saved.
        return await _database.ExecuteAsync(async (db) =>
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
    }

    /// <summary>
    /// Refreshes server data from query service and updates database.
    /// </summary>
    public async Task<Server?> RefreshServerAsync(int serverId)
    {
        // Loads the server with its mods and rules tracked and forces a fresh mixer query. It then
        // rewrites the queried fields, replaces the child rows and saves once. The result is the
        // same tracked entity, or null for an unknown id.
        return await _database.ExecuteAsync(async (db) =>
        {
            var server = await db.Servers
                .Include(s => s.ServerMods)
                .Include(s => s.ServerRules)
                .FirstOrDefaultAsync(s => s.Id == serverId)
                .ConfigureAwait(false);

            if (server == null)
            {
                // An unknown id is logged and returns null without calling the mixer.
                _logger.LogWarning("Server with ID {ServerId} not found for refresh.", serverId);
                return null;
            }

            _logger.LogInformation("Refreshing server {ServerName} ({IpAddress}:{QueryPort}) with SteamServerQuery...", 
                server.Name, server.IpAddress, server.QueryPort);

            // Query server data from SteamServerQuery
            ServerData? serverData = null;
            try
            {
                _logger.LogInformation("Calling _dataMixer.ForceRefreshAsync for {IpAddress}:{QueryPort}...", 
                    server.IpAddress, server.QueryPort);
                serverData = await _dataMixer.ForceRefreshAsync(server.IpAddress, server.QueryPort).ConfigureAwait(false);
                _logger.LogInformation("ForceRefreshAsync completed for {IpAddress}:{QueryPort}. ServerName: {ServerName}", 
                    server.IpAddress, server.QueryPort, serverData?.ServerName ?? "null");
            }
            catch (Exception ex)
            {
                // On a query exception only IsOnline is cleared and saved. UpdatedAt,
                // LastQueriedAt, mods and rules keep their old values because the timestamps are
                // set only further down.
                _logger.LogError(ex, "Error refreshing server ID {ServerId}", serverId);
                // Server is offline - just mark it as offline
                server.IsOnline = false;
                await db.SaveChangesAsync().ConfigureAwait(false);
                return server;
            }

            var now = DateTime.UtcNow;

            // previousUpdatedAt must be captured before UpdatedAt is overwritten, because the ping
            // rule below compares against the old value. Read after the overwrite, the row would
            // always look fresh.
            var previousUpdatedAt = server.UpdatedAt;
            server.UpdatedAt = now;
            server.LastQueriedAt = now;

            // A reply counts only when its ServerName is not empty. Otherwise the else branch just
            // marks the server offline, with UpdatedAt and LastQueriedAt already advanced and the
            // mods and rules untouched.
            if (serverData != null && !string.IsNullOrEmpty(serverData.ServerName))
            {
                // Update server with query data (includes all A2S information)
                if (server.AllowNameOverride && !string.IsNullOrEmpty(serverData.ServerName))
                {
                    server.Name = serverData.ServerName;
                }

                server.MapName = serverData.Map;
                server.PlayerCount = serverData.Players;
                server.MaxPlayers = serverData.MaxPlayers;
                
                // Safeguard: don't overwrite existing PingMs with 0 if new data has invalid ping
                if (serverData.Ping > 0)
                {
                    // Only update if new ping is valid (>0) and either:
                    // - existing ping is 0/-1 (was unavailable) OR
                    // - existing data is stale (>60s old)
                    if (server.PingMs <= 0 || previousUpdatedAt < DateTime.UtcNow.AddMinutes(-1))
                    {
                        // Example: stored 45, last update 30 seconds ago, new 60 keeps 45. The
                        // same values with the last update two minutes ago store 60. A stored -1
                        // from a failed ping is replaced by any positive value, and a new ping of
                        // 0 never overwrites anything.
                        server.PingMs = serverData.Ping;
                    }
                }
                
                server.ServerVersion = serverData.Version;
                // Online if no error
                var isNowOnline = string.IsNullOrEmpty(serverData.Error);
                // The server is offline whenever the reply carries an Error string, even though it
                // also had a name.
                server.IsOnline = isNowOnline;
                
                // A2S Information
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
                server.NeedDlc = serverData.NeedDlc;
                server.ServerTime = serverData.InGameTime;
                server.TimeAcceleration = (float)serverData.TimeAcceleration;
                server.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                server.IsPassworded = serverData.PasswordProtected;
                // Visibility mirrors PasswordProtected, as in AddServerAsync: 1 when passworded, 0
                // otherwise.
                server.Visibility = serverData.PasswordProtected ? (byte)1 : (byte)0;
                server.HasBattleEye = serverData.BattlEyeProtected;

                // Заменяем моды сервера актуальным списком
                {
                    // Old mod rows are removed from the context and the collection is cleared
                    // before new rows are added, so the result is a full replacement. Each refresh
                    // gives every mod a fresh CreatedAt and UpdatedAt.
                    if (server.ServerMods.Any())
                    {
                        // Удаляем старые моды
                        db.ServerMods.RemoveRange(server.ServerMods);
                        server.ServerMods.Clear();
                    }

                    // When the reply lists no mods the server ends up with none, and
                    // LastModsUpdate keeps its previous value.
                    if (serverData.Mods != null && serverData.Mods.Any())
                    {
                        foreach (var mod in serverData.Mods)
                        {
                            // Zero WorkshopId entries are skipped, as in AddServerAsync, and they
                            // trigger no hash-exception call.
                            if (mod.WorkshopId == 0)
                            {
                                continue;
                            }

                            var parsedHash = mod.ModHash;

                            // If mod hash changed, clear hash exceptions for this server-mod pair
                            // (hash exceptions should not persist across hash changes)
                            if (_hashExceptionService != null)
                            {
                                try
                                {
                                    // Called for every kept mod with the newly reported hash,
                                    // before that mod's row is added. A failure here is logged as
                                    // a warning and the loop goes on to store the mod anyway.
                                    await _hashExceptionService.ClearExceptionsForServerHashChangeAsync(
                                        server.Id,
                                        (long)mod.WorkshopId,
                                        parsedHash);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to clear hash exceptions for Server {ServerId}, Mod {WorkshopId} after hash change", 
                                        server.Id, mod.WorkshopId);
                                    // Continue - don't fail the operation if exception clearing fails
                                }
                            }

                            server.ServerMods.Add(new ServerMod
                            {
                                WorkshopId = (long)mod.WorkshopId,
                                Name = mod.Name,
                                ModHash = parsedHash,
                                CreatedAt = now,
                                UpdatedAt = now,
                                Metadata = string.Empty
                            });
                        }
                        
                        server.LastModsUpdate = now;
                    }
                }

                // Заменяем rules сервера актуальным списком
                {
                    // Rules are replaced the same way as mods. A null or empty Rules map leaves
                    // the server with no rule rows after the save.
                    if (server.ServerRules.Any())
                    {
                        // Удаляем старые rules
                        db.ServerRules.RemoveRange(server.ServerRules);
                        server.ServerRules.Clear();
                    }

                    if (serverData.Rules != null && serverData.Rules.Any())
                    {
                        // Dictionary<string, string> - каждый KeyValuePair это отдельный rule
                        foreach (var rule in serverData.Rules)
                        {
                            server.ServerRules.Add(new ServerRule
                            {
                                Key = rule.Key,
                                Value = rule.Value,
                                CreatedAt = now,
                                UpdatedAt = now
                            });
                        }
                    }
                }
            }
            else
            {
                // Server has no data - mark as offline
                server.IsOnline = false;
            }

            try
            {
                // One save covers the field updates and the deletes and inserts of mods and rules.
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                _logger.LogWarning(ex, "Concurrency conflict while refreshing server ID {ServerId}. Retrying...", serverId);
                // On a concurrency conflict the method calls itself. That call reloads the row
                // through a new ExecuteAsync call and queries the mixer again, so each retry
                // repeats the whole refresh.
                return await RefreshServerAsync(serverId).ConfigureAwait(false);
            }
            catch (DbUpdateException ex)
            {
                _logger.LogError(ex, "Database update failed while refreshing server ID {ServerId}. Inner exception: {InnerException}", 
                    serverId, ex.InnerException?.Message ?? "None");
                // Any other database error is logged with its inner message and rethrown to the
                // caller.
                throw;
            }

            return server;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes all servers with query data - async batch processing for MVVM progress bar support.
    /// </summary>
    /// <param name="progressCallback">Optional callback for progress updates (for MVVM progress bar).</param>
    public async Task RefreshAllServersAsync(
        Action<int, int>? progressCallback = null,
        Action<int, ServerData>? serverUpdatedCallback = null)
    {
        // Reads the concurrency limit and loads every server. It groups servers by IP and query
        // port so shared endpoints are queried once, then runs one task per endpoint. Each reply
        // is written to every server behind that endpoint through UpdateServerA2SDataAsync. The
        // method returns only after all endpoint tasks finish.
        _logger.LogInformation("Starting async batch refresh of all servers.");

        // Рассчитываем разумный лимит concurrent refresh на основе настроек
        var concurrentLimitSetting = await _settingsService.GetOrCreateSettingAsync(
            "ServerRefresh.ConcurrentLimit", "10", "Maximum number of servers to refresh concurrently");
        
        // Example: "25" gives 25, while "0", "-3" or "abc" fall back to 10.
        if (!int.TryParse(concurrentLimitSetting, out var concurrentLimit) || concurrentLimit < 1)
        {
            concurrentLimit = 10; // Default on parse error
            _logger.LogWarning("Invalid ConcurrentLimit setting, using default: 10");
        }
        
        _logger.LogInformation("Using concurrent refresh limit: {ConcurrentLimit}", concurrentLimit);

        // Получаем список серверов из базы данных
        var servers = await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
        {
            return await _database.ExecuteAsync(async (db) =>
            {
                // Full rows are loaded, but only Id, IpAddress and QueryPort are read later.
                return await db.Servers
                    .Select(s => s)
                    .ToListAsync()
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);

        _logger.LogInformation("Found {ServerCount} servers to refresh", servers.Count);

        // An empty table returns before any callback fires, so progressCallback is never called
        // with a zero total.
        if (servers.Count == 0)
        {
            _logger.LogInformation("No servers to refresh.");
            return;
        }

        // Группируем серверы по эндпоинтам
        var endpointGroups = servers
            .GroupBy(s => (ip: s.IpAddress, port: s.QueryPort))
            .ToList();

        // Example: three servers on one IP, two with query port 27016 and one with 27017, form two
        // groups and two queries. Both servers in the first group receive the same ServerData.
        _logger.LogInformation("Grouped into {GroupCount} unique endpoints", endpointGroups.Count);

        // Собираем уникальные эндпоинты
        var endpoints = endpointGroups
            .Select(g => new ServerEndpoint(g.Key.ip, g.Key.port))
            .ToList();

        // Используем SemaphoreSlim для контроля параллелизма
        using var semaphore = new SemaphoreSlim(concurrentLimit, concurrentLimit);
        
        // Обрабатываем каждый эндпоинт
        var tasks = new List<Task>();
        // processedCount is shared by all endpoint tasks and only changed inside lock(lockObj).
        // That lock also serialises progressCallback calls, so the reported counts arrive in
        // rising order.
        var processedCount = 0;
        var lockObj = new object();
        
        // A slot is taken in this loop before Task.Run, so the loop itself pauses once
        // concurrentLimit endpoint tasks are in flight. Each task releases its slot in finally,
        // whether it succeeds or throws.
        foreach (var endpoint in endpoints)
        {
            // Ждём освобождения слота
            await semaphore.WaitAsync().ConfigureAwait(false);
            
            // The foreach variable endpoint is scoped per iteration, so each lambda captures its
            // own endpoint.
            var task = Task.Run(async () =>
            {
                try
                {
                    _logger.LogDebug("Refreshing endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                    // Обновляем данные для сервера (одного конкретного эндпоинта)
                    var results = await (_dayZQueryService.QueryServersAsync([endpoint], CancellationToken.None)
                        .ConfigureAwait(false));

                    // A missing key in the result means no reply for this endpoint, which is
                    // handled by the else branch below.
                    if (results.TryGetValue(endpoint, out var serverData))
                    {
                        // Находим серверы с этим эндпоинтом и обновляем их
                        var serversWithEndpoint = endpointGroups
                            .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .ToList();

                        // Each server's write is tried separately. One that throws is logged and
                        // not counted, so the final processedCount can end below the total.
                        foreach (var serverId in serversWithEndpoint)
                        {
                            try
                            {
                                // Обновляем данные сервера
                                await UpdateServerA2SDataAsync(serverId, serverData).ConfigureAwait(false);
                                // serverUpdatedCallback runs on a worker thread outside the lock,
                                // so callers can receive calls from several endpoints at the same
                                // time.
                                serverUpdatedCallback?.Invoke(serverId, serverData);
                                
                                // Прогресс обновляется после каждого сервера
                                lock (lockObj)
                                {
                                    processedCount++;
                                    // The total passed is servers.Count, the number of servers
                                    // rather than endpoints.
                                    progressCallback?.Invoke(processedCount, servers.Count);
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
                        // Сервер недоступен - только учитываем в прогрессе, НЕ удаляем
                        // Пользователь сам решает удалять или нет
                        var serversWithEndpoint = endpointGroups
                            .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .ToList();
                        
                        lock (lockObj)
                        {
                            // An unanswered endpoint still advances progress by the number of
                            // servers behind it. Those rows are left unchanged rather than being
                            // marked offline.
                            processedCount += serversWithEndpoint.Count;
                            progressCallback?.Invoke(processedCount, servers.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A query exception also counts the whole group, so failed endpoints still
                    // move progress toward the total.
                    _logger.LogError(ex, "Failed to refresh endpoint {IpAddress}:{QueryPort}", 
                        endpoint.IpAddress, endpoint.QueryPort);
                    
                    // Увеличиваем счетчик прогресса даже при ошибке
                    var serversWithEndpoint = endpointGroups
                        .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                        .SelectMany(g => g.Select(s => s.Id))
                        .ToList();
                    
                    lock (lockObj)
                    {
                        processedCount += serversWithEndpoint.Count;
                        progressCallback?.Invoke(processedCount, servers.Count);
                    }
                }
                finally
                {
                    // Освобождаем слот
                    semaphore.Release();
                }
            });
            
            // The tasks are kept so that WhenAll below can wait for all of them before the using
            // declaration disposes the semaphore that they release.
            tasks.Add(task);
        }

        // Ждем завершения всех задач
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // processedCount is read here only after every task has completed.
        _logger.LogInformation("Finished async batch refresh of all servers. Processed {ProcessedCount}/{TotalCount}",
            processedCount, servers.Count);
    }

    /// <summary>
    /// Refreshes specific servers by their IDs with progress and callback support.
    /// Respects semaphore-based concurrency limits from settings.
    /// </summary>
    /// <param name="serverIds">List of server IDs to refresh.</param>
    /// <param name="progressCallback">Optional callback for progress updates: (processedCount, totalCount).</param>
    /// <param name="serverUpdatedCallback">Optional callback for individual server updates: (serverId, data).</param>
    public async Task RefreshServersByIdsAsync(
        List<int> serverIds,
        Action<int, int>? progressCallback = null,
        Action<int, ServerData>? serverUpdatedCallback = null)
    {
        // Null or empty input returns before the settings read or any database load.
        if (serverIds == null || serverIds.Count == 0)
        {
            _logger.LogInformation("No server IDs provided for refresh.");
            return;
        }

        _logger.LogInformation("Starting async batch refresh of {ServerCount} specified servers.", serverIds.Count);

        // Рассчитываем разумный лимит concurrent refresh на основе настроек
        var concurrentLimitSetting = await _settingsService.GetOrCreateSettingAsync(
            "ServerRefresh.ConcurrentLimit", "10", "Maximum number of servers to refresh concurrently");
        
        // Same fallback as RefreshAllServersAsync: a value that does not parse, or is below 1,
        // becomes 10.
        if (!int.TryParse(concurrentLimitSetting, out var concurrentLimit) || concurrentLimit < 1)
        {
            concurrentLimit = 10;
            _logger.LogWarning("Invalid ConcurrentLimit setting, using default: 10");
        }
        
        _logger.LogInformation("Using concurrent refresh limit: {ConcurrentLimit}", concurrentLimit);

        // Получаем только указанные серверы из базы
        var servers = await _concurrencyLimiter.ExecuteWithLimitAsync(async () =>
        {
            return await _database.ExecuteAsync(async (db) =>
            {
                // EF Core translates the Contains call into an IN filter over the requested ids.
                // Ids without a row are simply absent from the result.
                return await db.Servers
                    .Where(s => serverIds.Contains(s.Id))
                    .Select(s => s)
                    .ToListAsync()
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // Example: with 5 ids requested and 4 found, this logs 4 from 5. The progress totals below
        // use 5, so the last report is at most 4/5.
        _logger.LogInformation("Found {ServerCount} servers to refresh (from {RequestedCount} requested)", servers.Count, serverIds.Count);

        if (servers.Count == 0)
        {
            _logger.LogInformation("No servers found to refresh.");
            return;
        }

        // Группируем серверы по эндпоинтам
        var endpointGroups = servers
            .GroupBy(s => (ip: s.IpAddress, port: s.QueryPort))
            .ToList();

        _logger.LogInformation("Grouped into {GroupCount} unique endpoints", endpointGroups.Count);

        // Собираем уникальные эндпоинты
        var endpoints = endpointGroups
            .Select(g => new ServerEndpoint(g.Key.ip, g.Key.port))
            .ToList();

        // Используем SemaphoreSlim для контроля параллелизма
        using var semaphore = new SemaphoreSlim(concurrentLimit, concurrentLimit);
        
        // Обрабатываем каждый эндпоинт
        var tasks = new List<Task>();
        var processedCount = 0;
        var lockObj = new object();
        
        // Same semaphore pattern as RefreshAllServersAsync: wait for a slot before starting a
        // task, release it in finally.
        foreach (var endpoint in endpoints)
        {
            // Ждём освобождения слота
            await semaphore.WaitAsync().ConfigureAwait(false);
            
            var task = Task.Run(async () =>
            {
                try
                {
                    _logger.LogDebug("Refreshing endpoint {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);

                    // Обновляем данные для сервера (одного конкретного эндпоинта)
                    var results = await (_dayZQueryService.QueryServersAsync([endpoint], CancellationToken.None)
                        .ConfigureAwait(false));

                    // The ids behind this endpoint are filtered by serverIds, so only requested
                    // servers are written and counted.
                    if (results.TryGetValue(endpoint, out var serverData))
                    {
                        // Находим серверы с этим эндпоинтом и обновляем их
                        var serversWithEndpoint = endpointGroups
                            .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .Where(id => serverIds.Contains(id)) // Обрабатываем только запрошенные серверы
                            .ToList();

                        foreach (var serverId in serversWithEndpoint)
                        {
                            try
                            {
                                // Обновляем данные сервера
                                await UpdateServerA2SDataAsync(serverId, serverData).ConfigureAwait(false);
                                serverUpdatedCallback?.Invoke(serverId, serverData);
                                
                                // Прогресс обновляется после каждого сервера
                                lock (lockObj)
                                {
                                    processedCount++;
                                    // The progress total here is serverIds.Count. Ids with no
                                    // database row, and repeated ids, are included in that total.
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
                        // Сервер недоступен - только учитываем в прогрессе, НЕ удаляем
                        // Пользователь сам решает удалять или нет
                        var serversWithEndpoint = endpointGroups
                            .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                            .SelectMany(g => g.Select(s => s.Id))
                            .Where(id => serverIds.Contains(id))
                            .ToList();
                        
                        lock (lockObj)
                        {
                            processedCount += serversWithEndpoint.Count;
                            // An unanswered endpoint advances progress by its requested servers
                            // without touching their rows.
                            progressCallback?.Invoke(processedCount, serverIds.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to refresh endpoint {IpAddress}:{QueryPort}", 
                        endpoint.IpAddress, endpoint.QueryPort);
                    
                    // Увеличиваем счетчик прогресса даже при ошибке
                    var serversWithEndpoint = endpointGroups
                        .Where(g => g.Key.ip == endpoint.IpAddress && g.Key.port == endpoint.QueryPort)
                        .SelectMany(g => g.Select(s => s.Id))
                        .Where(id => serverIds.Contains(id))
                        .ToList();
                    
                    lock (lockObj)
                    {
                        // A query exception is counted the same way so that the progress still
                        // advances.
                        processedCount += serversWithEndpoint.Count;
                        progressCallback?.Invoke(processedCount, serverIds.Count);
                    }
                }
                finally
                {
                    // Освобождаем слот
                    semaphore.Release();
                }
            });
            
            // WhenAll below waits for every task before the semaphore is disposed.
            tasks.Add(task);
        }

        // Ждем завершения всех задач
        await Task.WhenAll(tasks).ConfigureAwait(false);

        _logger.LogInformation("Finished async batch refresh of specified servers. Processed {ProcessedCount}/{TotalCount}",
            processedCount, serverIds.Count);
    }

    /// <summary>
    /// Updates an existing server in the database.
    /// </summary>
    public async Task<Server?> UpdateServerAsync(
        int serverId,
        string name,
        string ipAddress,
        int gamePort,
        int queryPort,
        bool allowNameOverride,
        string password,
        DayZVersionType dayZVersionType)
    {
        // Overwrites only the user-editable fields. Queried data, mods and rules are untouched,
        // and a changed address is not re-queried here. A missing id returns null without saving.
        return await _database.ExecuteAsync(async (db) =>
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
            // A null password is stored as an empty string.
            serverToUpdate.Password = password ?? string.Empty;
            serverToUpdate.DayZVersionType = dayZVersionType;
            serverToUpdate.UpdatedAt = DateTime.UtcNow;

            await db.SaveChangesAsync().ConfigureAwait(false);
            return serverToUpdate;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates server group assignment.
    /// </summary>
    public async Task UpdateServerGroupAsync(int serverId, int groupId)
    {
        // A missing id is a silent no-op, and the caller gets no result to check.
        await _database.ExecuteAsync(async (db) =>
        {
            var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
            if (server != null)
            {
                server.GroupId = groupId;
                server.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates server enrichment fields from DiscoverDayZ (WebsiteUrl, DiscordInvite, AboutText).
    /// </summary>
    public async Task UpdateServerEnrichmentAsync(
        int serverId,
        string? websiteUrl,
        string? discordInvite,
        string? aboutText)
    {
        // Each null argument is stored as an empty string, so passing null clears that field
        // rather than keeping the old value.
        await _database.ExecuteAsync(async (db) =>
        {
            var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
            if (server != null)
            {
                server.WebsiteUrl = websiteUrl ?? string.Empty;
                server.DiscordInvite = discordInvite ?? string.Empty;
                server.AboutText = aboutText ?? string.Empty;
                server.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronizes enrichment fields (WebsiteUrl, DiscordInvite, AboutText) for all servers
    /// from the provided list of DiscoveredServer records (IP + Port match).
    /// </summary>
    public async Task SyncEnrichmentFromDiscoverAsync(IEnumerable<Data.Entities.DiscoveredServer> discoveredServers)
    {
        await _database.ExecuteAsync(async (db) =>
        {
            // Every server is loaded once and matched in memory. A discovered record's ServerPort
            // is compared with GamePort, not QueryPort.
            var servers = await db.Servers.ToListAsync().ConfigureAwait(false);
            
            foreach (var discoveredServer in discoveredServers)
            {
                // Takes the first server with that IP and game port. If several discovered records
                // match one server, the later ones overwrite the earlier ones.
                var server = servers.FirstOrDefault(s =>
                    s.IpAddress == discoveredServer.ServerIp &&
                    s.GamePort == discoveredServer.ServerPort);
                
                if (server != null)
                {
                    // Only update if any of the values changed
                    if (server.WebsiteUrl != discoveredServer.WebsiteUrl ||
                        server.DiscordInvite != discoveredServer.DiscordInvite ||
                        server.AboutText != discoveredServer.AboutText)
                    {
                        // Nulls from the discovered record are stored as empty strings. Records
                        // whose three values all match leave UpdatedAt alone.
                        server.WebsiteUrl = discoveredServer.WebsiteUrl ?? string.Empty;
                        server.DiscordInvite = discoveredServer.DiscordInvite ?? string.Empty;
                        server.AboutText = discoveredServer.AboutText ?? string.Empty;
                        server.UpdatedAt = DateTime.UtcNow;
                    }
                }
            }
            
            // One save covers all matched servers, and it runs even when no record changed
            // anything.
            await db.SaveChangesAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates server reboot schedule (base time local and interval in minutes).
    /// Defaults are expected to be applied by the caller (SettingsService).
    /// </summary>
    public async Task UpdateServerRebootScheduleAsync(
        int serverId,
        string? rebootBaseTimeLocal,
        int? rebootIntervalMinutes,
        bool? showRebootAsCountdown = null)
    {
        await _database.ExecuteAsync(async (db) =>
        {
            var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
            if (server != null)
            {
                // A blank or whitespace base time is stored as null; any other value is trimmed.
                // The interval is stored as given, including null.
                server.RebootBaseTimeLocal = string.IsNullOrWhiteSpace(rebootBaseTimeLocal) ? null : rebootBaseTimeLocal.Trim();
                server.RebootIntervalMinutes = rebootIntervalMinutes;
                // ShowRebootAsCountdown changes only when a value is passed. null keeps the stored
                // flag.
                if (showRebootAsCountdown.HasValue)
                {
                    server.ShowRebootAsCountdown = showRebootAsCountdown.Value;
                }
                server.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates server ping from PingService.
    /// </summary>
    public async Task UpdateServerPingAsync(int serverId, PingResult pingResult)
    {
        // Up to three attempts are made. After the first and second concurrency conflicts it waits
        // 100 ms and then 200 ms, and the third conflict is rethrown. Any other exception is
        // logged and rethrown at once.
        const int maxRetries = 3;
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                await _database.ExecuteAsync(async (db) =>
                {
                    // Each attempt runs in a new ExecuteAsync call and reloads the row, so a retry
                    // works on current data.
                    var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                    if (server != null)
                    {
                        // A failed ping is stored as -1. RefreshServerAsync treats stored values
                        // of 0 or less as unavailable and replaces them with the next positive
                        // ping.
                        server.PingMs = pingResult.IsSuccess ? pingResult.LatencyMs : -1;
                        server.UpdatedAt = DateTime.UtcNow;

                        await db.SaveChangesAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
                // The loop exits here after a successful save, and also when the id does not
                // exist.
                break;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // The concurrency catch must come before the general Exception catch; otherwise
                // conflicts would be rethrown without a retry.
                retryCount++;
                _logger.LogWarning(ex, "Concurrency conflict updating ping for server ID {ServerId}, retry {RetryCount}/{MaxRetries}", 
                    serverId, retryCount, maxRetries);
                
                if (retryCount >= maxRetries)
                {
                    _logger.LogError(ex, "Failed to update ping for server ID {ServerId} after {MaxRetries} retries", serverId, maxRetries);
                    throw;
                }
                
                // Задержка перед повторной попыткой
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
    /// Updates server A2S data in the database with retry logic for concurrency conflicts.
    /// </summary>
    public async Task UpdateServerA2SDataAsync(int serverId, ServerData serverData)
    {
        // Writes only part of the reply: the name (under AllowNameOverride), map, players,
        // version, latency, online flag, environment, keywords, ids, in-game time and
        // accelerations. Ping, mods, rules and flags such as VacSecured or Modded are not changed
        // here. Retries use the same three-attempt pattern as UpdateServerPingAsync.
        const int maxRetries = 3;
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                await _database.ExecuteAsync(async (db) =>
                {
                    var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId).ConfigureAwait(false);
                    if (server != null)
                    {
                        var now = DateTime.UtcNow;
                        // Online means the reply has no Error string. Unlike RefreshServerAsync,
                        // an empty ServerName does not force the server offline here.
                        var isOnline = string.IsNullOrEmpty(serverData.Error);
                        
                        // Обновляем только поля из A2S
                        if (server.AllowNameOverride && !string.IsNullOrEmpty(serverData.ServerName))
                        {
                            // An empty queried name keeps the stored name even when override is
                            // allowed.
                            server.Name = serverData.ServerName;
                        }
                        server.MapName = serverData.Map;
                        server.PlayerCount = serverData.Players;
                        server.MaxPlayers = serverData.MaxPlayers;
                        server.ServerVersion = serverData.Version;
                        server.QueryLatencyMs = serverData.QueryLatencyMs;
                        server.IsOnline = isOnline;
                        
                        // Обновляем дополнительные данные из A2S
                        server.Environment = serverData.Environment;
                        server.Keywords = serverData.Keywords;
                        server.SteamId = (long)serverData.SteamId;
                        server.GameId = (long)serverData.GameId;
                        server.ServerTime = serverData.InGameTime;
                        server.TimeAcceleration = (float)serverData.TimeAcceleration;
                        server.NightTimeAcceleration = (float)serverData.NightTimeAcceleration;
                        
                        // UpdatedAt and LastQueriedAt share one timestamp, so they always match
                        // after a batch write.
                        server.UpdatedAt = now;
                        server.LastQueriedAt = now;

                        await db.SaveChangesAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
                break;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Every conflict counts toward the three-attempt limit, and each retry reloads the
                // row before writing the same serverData again.
                retryCount++;
                _logger.LogWarning(ex, "Concurrency conflict updating A2S data for server ID {ServerId}, retry {RetryCount}/{MaxRetries}", 
                    serverId, retryCount, maxRetries);
                
                if (retryCount >= maxRetries)
                {
                    _logger.LogError(ex, "Failed to update A2S data for server ID {ServerId} after {MaxRetries} retries", serverId, maxRetries);
                    throw;
                }
                
                // Задержка перед повторной попыткой
                await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors other than concurrency conflicts skip the retry, and the batch refresh
                // callers catch and log them per server.
                _logger.LogError(ex, "Error updating A2S data for server ID {ServerId}", serverId);
                throw;
            }
        }
    }
}
