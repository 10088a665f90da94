/*
 * Exposes one server's A2S queries as typed results: each method creates the shared A2SProtocol on
 * first use, sends its query, hands the raw reply to the matching parser and logs the outcome.
 * Info and ping calls time the whole exchange and report it as Ping. Exceptions that are already
 * SteamServerQueryException pass through; any other error is logged and wrapped in one. The
 * combined methods query info first because its SteamId is passed to the rules and players
 * queries, and they run the three queries one after another on the same protocol object.
 */
using System.Diagnostics;
using SteamServerQuery.Models;
using SteamServerQuery.Parsers;
using SteamServerQuery.Protocol;
using SteamServerQuery.Logging;

namespace SteamServerQuery;

/// <summary>
/// Main client for querying Steam dedicated servers using A2S protocol
/// </summary>
public class SteamServerQueryClient : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly string? _databasePath;
    private readonly StorageConfiguration _config;
    private readonly ILogger _logger;
    private A2SProtocol? _protocol;
    private bool _disposed;

    /// <summary>
    /// Host is checked for null before the port range, so a null host with a bad port reports the
    /// host; ports 1 to 65535 are accepted, while 0 or 65536 throw ArgumentOutOfRangeException.
    /// </summary>
    public SteamServerQueryClient(string host, int port, string? databasePath = null, StorageConfiguration? config = null, ILogger? logger = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port;
        _databasePath = databasePath;
        _config = config ?? new StorageConfiguration();
        _logger = logger ?? new ConsoleLogger("SteamServerQueryClient");
        
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
    }

    /// <summary>
    /// Gets server information using A2S_INFO request
    /// </summary>
    public async Task<ServerInfo> GetServerInfoAsync(uint steamAppId = 0)
    {
        _logger.LogDebug($"Querying server info for {_host}:{_port} (AppID: {steamAppId})");
        try
        {
            // The stopwatch spans all of GetInfoAsync, including host resolution and, when the
            // server answers with a challenge, the second round trip, so Ping covers both.
            var stopwatch = Stopwatch.StartNew();
            
            // The protocol is created on first use and reused by every later call until Dispose
            // releases it.
            if (_protocol == null)
                _protocol = new A2SProtocol(_host, _port);

            var response = await _protocol.GetInfoAsync();
            stopwatch.Stop();
            
            var serverInfo = ServerInfoParser.ParseInfo(response, steamAppId);
            serverInfo.Ping = (int)stopwatch.ElapsedMilliseconds;
            
            _logger.LogInfo($"Successfully queried server {serverInfo.ServerName} (Ping: {serverInfo.Ping}ms)");
            return serverInfo;
        }
        catch (Exception ex) when (ex is not Exceptions.SteamServerQueryException)
        {
            // The filter above lets SteamServerQueryException and its subclasses through
            // untouched; anything else, such as a parser failure, is logged and wrapped with the
            // endpoint in the message.
            _logger.LogError($"Unexpected error querying server {_host}:{_port}", ex);
            throw new Exceptions.SteamServerQueryException($"Failed to query server {_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Gets server information with DayZ specific enhanced parsing
    /// </summary>
    public async Task<DayZServerInfo> GetDayZServerInfoAsync()
    {
        _logger.LogDebug($"Querying DayZ server info for {_host}:{_port}");

        try
        {
            var stopwatch = Stopwatch.StartNew();
            
            if (_protocol == null)
                _protocol = new A2SProtocol(_host, _port);

            var response = await _protocol.GetInfoAsync();
            stopwatch.Stop();
            
            // Same exchange and timing as GetServerInfoAsync, but the reply goes to the DayZ
            // parser, which takes no app id.
            var dayzInfo = ServerInfoParser.ParseDayZInfo(response);
            dayzInfo.Ping = (int)stopwatch.ElapsedMilliseconds;
            
            _logger.LogInfo($"Successfully queried DayZ server {dayzInfo.ServerName} (Shard: {dayzInfo.Shard})");
            return dayzInfo;
        }
        catch (Exception ex) when (ex is not Exceptions.SteamServerQueryException)
        {
            _logger.LogError($"Unexpected error querying DayZ server {_host}:{_port}", ex);
            throw new Exceptions.SteamServerQueryException($"Failed to query DayZ server {_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Gets server rules using A2S_RULES request
    /// </summary>
    public async Task<ServerRules> GetServerRulesAsync(ulong steamId, bool isDayZ = false)
    {
        _logger.LogDebug($"Querying server rules for {_host}:{_port} (SteamID: {steamId})");
        try
        {
            if (_protocol == null)
                _protocol = new A2SProtocol(_host, _port);

            var response = await _protocol.GetRulesAsync();
            // isDayZ only picks the parser; the same A2S_RULES reply bytes feed either one.
            var serverRules = isDayZ ? 
                RulesParser.ParseDayZRules(response, steamId) : 
                RulesParser.ParseRules(response, steamId);
                
            // The log line reads the Rules, Dlcs and Mods counts, so the parser's result must have
            // all three collections set, or the resulting error is wrapped like any other.
            _logger.LogInfo($"Successfully queried server rules ({serverRules.Rules.Count} rules, {serverRules.Dlcs.Count} DLCs, {serverRules.Mods.Count} mods)");
            return serverRules;
        }
        catch (Exception ex) when (ex is not Exceptions.SteamServerQueryException)
        {
            _logger.LogError($"Unexpected error querying server rules {_host}:{_port}", ex);
            throw new Exceptions.SteamServerQueryException($"Failed to query server rules {_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Gets server players using A2S_PLAYERS request
    /// </summary>
    public async Task<ServerPlayers> GetServerPlayersAsync(ulong steamId)
    {
        _logger.LogDebug($"Querying server players for {_host}:{_port} (SteamID: {steamId})");
        try
        {
            if (_protocol == null)
                _protocol = new A2SProtocol(_host, _port);

            var response = await _protocol.GetPlayersAsync();
            // ParsePlayers drops a truncated record, so the logged count is the number of complete
            // records, at most the count the server announced.
            var serverPlayers = PlayersParser.ParsePlayers(response, steamId);
            
            _logger.LogInfo($"Successfully queried server players ({serverPlayers.Players.Count} players)");
            return serverPlayers;
        }
        catch (Exception ex) when (ex is not Exceptions.SteamServerQueryException)
        {
            _logger.LogError($"Unexpected error querying server players {_host}:{_port}", ex);
            throw new Exceptions.SteamServerQueryException($"Failed to query server players {_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Pings the server using A2S_PING request
    /// </summary>
    public async Task<int> PingAsync()
    {
        _logger.LogDebug($"Pinging server {_host}:{_port}");
        try
        {
            // Ping includes host resolution and socket setup as well as the round trip; the reply
            // bytes are discarded once A2SProtocol has checked the header.
            var stopwatch = Stopwatch.StartNew();
            
            if (_protocol == null)
                _protocol = new A2SProtocol(_host, _port);

            await _protocol.PingAsync();
            stopwatch.Stop();
            
            var ping = (int)stopwatch.ElapsedMilliseconds;
            _logger.LogInfo($"Server ping: {ping}ms");
            return ping;
        }
        catch (Exception ex) when (ex is not Exceptions.SteamServerQueryException)
        {
            _logger.LogError($"Unexpected error pinging server {_host}:{_port}", ex);
            throw new Exceptions.SteamServerQueryException($"Failed to ping server {_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Gets comprehensive server data using all available queries
    /// </summary>
    public async Task<CompleteServerData> GetAllServerDataAsync(uint steamAppId = 0)
    {
        var serverInfo = await GetServerInfoAsync(steamAppId);
        // An app id of 221100 switches the rules to the DayZ parser while the info still comes
        // from the generic parser; if any query throws, the later ones are not run and the
        // exception propagates.
        var rules = await GetServerRulesAsync(serverInfo.SteamId, steamAppId == 221100);
        var players = await GetServerPlayersAsync(serverInfo.SteamId);

        return new CompleteServerData
        {
            ServerInfo = serverInfo,
            Rules = rules,
            Players = players
        };
    }

    /// <summary>
    /// Gets comprehensive DayZ server data using all available queries
    /// </summary>
    public async Task<CompleteDayZServerData> GetAllDayZServerDataAsync()
    {
        var dayzInfo = await GetDayZServerInfoAsync();
        // Rules are always parsed with the DayZ parser here; the SteamId from the first reply ties
        // the three results together.
        var rules = await GetServerRulesAsync(dayzInfo.SteamId, true);
        var players = await GetServerPlayersAsync(dayzInfo.SteamId);

        return new CompleteDayZServerData
        {
            DayZServerInfo = dayzInfo,
            Rules = rules,
            Players = players
        };
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // Only the protocol is released; later calls to Dispose do nothing.
            _protocol?.Dispose();
            _disposed = true;
        }
    }
}

/// <summary>
/// Complete server data containing all information from all queries
/// </summary>
public class CompleteServerData
{
    /// <summary>
    /// Each part defaults to a new empty instance, so it is not null unless a caller sets it to
    /// null.
    /// </summary>
    public ServerInfo ServerInfo { get; set; } = new();
    public ServerRules Rules { get; set; } = new();
    public ServerPlayers Players { get; set; } = new();
}

/// <summary>
/// Complete DayZ server data containing all DayZ information from all queries
/// </summary>
public class CompleteDayZServerData
{
    public DayZServerInfo DayZServerInfo { get; set; } = new();
    public ServerRules Rules { get; set; } = new();
    public ServerPlayers Players { get; set; } = new();
}
