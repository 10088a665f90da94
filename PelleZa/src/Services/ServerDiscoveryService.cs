/*
 * Finds DayZ servers at one address through Steam's public server list that are not yet saved, and
 * decides which of them to offer. DiscoverServersAsync turns a host name into an IP address and
 * queries the list once for the retail app ID and once for the experimental app ID. It keeps
 * entries whose game directory is dayz, converts each one, and drops any whose IP and both ports
 * are already in the database. HandleDiscoveryScenarios then narrows the rest by the ports given.
 * Except for blank input, every failure comes back as a result with Success false instead of an
 * exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PelleZa.Database;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Shared.Application.Security;
using PelleZa.Models;

namespace PelleZa.Services;

/// <summary>
/// Service for discovering DayZ servers from IP addresses/DNS names using Steam Web API.
/// </summary>
public class ServerDiscoveryService
{
    private readonly ILogger<ServerDiscoveryService> _logger;
    private readonly IDatabaseContextRunner _database;
    private readonly HttpClient _httpClient;
    private readonly SecureSecretProvider _secretProvider;
    
    // DayZ App IDs for Steam servers
    private const ulong DayZRetailAppId = 221100;
    /// <summary>
    /// Each app ID is queried separately and also sets the version type in
    /// ConvertToDiscoveredServerInfo, where any other ID falls back to Retail.
    /// </summary>
    private const ulong DayZExperimentalAppId = 1024020;
    private const string SteamApiBaseUrl = "https://api.steampowered.com";

    public ServerDiscoveryService(
        ILogger<ServerDiscoveryService> logger,
        IDatabaseContextRunner database,
        IHttpClientFactory httpClientFactory,
        SecureSecretProvider secretProvider)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _secretProvider = secretProvider ?? throw new ArgumentNullException(nameof(secretProvider));
        // The null-conditional call makes a null factory reach the ArgumentNullException instead
        // of failing with a NullReferenceException.
        _httpClient = httpClientFactory?.CreateClient("steam-api") ?? throw new ArgumentNullException(nameof(httpClientFactory));
        // Request paths built in QueryServerListAsync are relative and resolve against this base
        // address: Steam's, unless the "steam-api" client was given another (SteamWebApi:BaseUrl).
        _httpClient.BaseAddress ??= new Uri(SteamApiBaseUrl);
        _httpClient.Timeout = TimeSpan.FromSeconds(30); // Steam API can be slow
    }

    /// <summary>
    /// Discovers DayZ servers from an IP address or DNS using Steam Web API and converts them to DiscoveredServerInfo format.
    /// </summary>
    /// <param name="input">IP address, hostname, or DNS name (required)</param>
    /// <param name="gamePort">Optional game port to filter servers</param>
    /// <param name="queryPort">Optional query port to filter servers</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Discovery result containing found servers or error message</returns>
    public async Task<ServerDiscoveryResult> DiscoverServersAsync(
        string input, 
        int? gamePort = null, 
        int? queryPort = null,
        CancellationToken cancellationToken = default)
    {
        // Blank input throws before the try block, so it is the only case that reaches the caller
        // as an exception instead of as a failure result.
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Input cannot be null or empty", nameof(input));
        }

        _logger.LogInformation("Discovering servers for input: {Input}, GamePort: {GamePort}, QueryPort: {QueryPort}", 
            input, gamePort, queryPort);

        try
        {
            // Resolve DNS to IP if needed
            string ipAddress = await ResolveDnsToIpAsync(input, cancellationToken);
            _logger.LogDebug("Resolved {Input} to IP: {IpAddress}", input, ipAddress);

            // Use Steam Web API ONLY
            // Note: This API only returns Steam servers, not non-Steam servers
            var steamServers = await GetServersAtAddressAsync(ipAddress, cancellationToken);
            // GetServersAtAddressAsync already filters by app ID; this keeps only entries whose
            // game directory is "dayz", ignoring case.
            var dayzServers = steamServers.Where(IsDayZServer).ToList();
            _logger.LogInformation("Found {Count} DayZ servers at {IpAddress}", dayzServers.Count, ipAddress);

            // This check runs before saved servers are removed. If every server found is already
            // saved, the empty list goes on to HandleDiscoveryScenarios. With no ports that gives
            // "No DayZ servers found at this address", and with one port it gives a warning
            // counting 0 servers.
            if (dayzServers.Count == 0)
            {
                return new ServerDiscoveryResult
                {
                    Success = false,
                    ErrorMessage = $"No DayZ servers found at {ipAddress}",
                    Servers = new List<DiscoveredServerInfo>()
                };
            }

            // Convert Steam API servers to DiscoveredServerInfo
            var discoveredServers = new List<DiscoveredServerInfo>();
            foreach (var steamServer in dayzServers)
            {
                // The converted record takes its IP from the entry's own addr field, so the
                // saved-server check below compares that IP and not the resolved one.
                var discovered = ConvertToDiscoveredServerInfo(steamServer, ipAddress);

                // Check if server already exists in database
                if (await CheckIfServerExistsAsync(discovered.IpAddress, discovered.GamePort, discovered.QueryPort))
                {
                    // A server counts as saved only when IP, game port and query port all match
                    // one row. The checks run one after another, and a failed check returns false,
                    // so that server is still offered.
                    _logger.LogDebug("Skipping server {ServerName} - already exists in database", discovered.ServerName);
                    continue;
                }

                discoveredServers.Add(discovered);
            }

            // Handle discovery scenarios
            return HandleDiscoveryScenarios(discoveredServers, gamePort, queryPort);
        }
        catch (Exception ex)
        {
            // Every failure after validation ends here, including resolution errors, Steam errors
            // and a cancelled token, and becomes a failure result carrying the exception text.
            // Steam errors were already logged in GetServersAtAddressAsync, so they are logged
            // twice.
            _logger.LogError(ex, "Error discovering servers for {Input}", input);
            return new ServerDiscoveryResult
            {
                Success = false,
                ErrorMessage = $"Failed to discover servers: {ex.Message}",
                Servers = new List<DiscoveredServerInfo>()
            };
        }
    }

    /// <summary>
    /// An input that already parses as an IP address needs no lookup. Otherwise DNS resolves it and
    /// the first IPv4 address is taken, falling back to the first address of any family, so a name
    /// with both an IPv6 and an IPv4 address yields the IPv4 one.
    /// </summary>
    private async Task<string> ResolveDnsToIpAsync(string dnsOrIp, CancellationToken cancellationToken)
    {
        // Check if it's already an IP address
        if (IPAddress.TryParse(dnsOrIp, out var ipAddress))
        {
            // ToString gives the address in its normal text form, which is the form placed into
            // the Steam filter.
            return ipAddress.ToString();
        }

        // Resolve DNS to IP
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(dnsOrIp, cancellationToken);
            if (addresses.Length == 0)
            {
                // The catch just below wraps this exception again, so its message ends up nested
                // inside the "Failed to resolve hostname" message.
                throw new Exception($"No IP addresses found for hostname: {dnsOrIp}");
            }

            // Prefer IPv4 address
            var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (ipv4 ?? addresses[0]).ToString();
        }
        catch (Exception ex)
        {
            // Every resolution failure, cancellation included, leaves as a plain Exception with
            // the original as its inner exception.
            throw new Exception($"Failed to resolve hostname '{dnsOrIp}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets servers at a specific IP address using the Steam Web API.
    /// 
    /// Queries with an addr\{ipAddress}\appid\{appId} filter for each DayZ app ID
    /// and merges the results, skipping servers whose address was already returned.
    /// </summary>
    public async Task<List<SteamServerInfo>> GetServersAtAddressAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Querying Steam Web API for servers at {IpAddress}", ipAddress);
            var apiKey = _secretProvider.GetSteamWebApiKey();
            // A missing key stops before any request is sent; the general catch below logs the
            // InvalidOperationException and rethrows it.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogError("Steam Web API key is not configured");
                throw new InvalidOperationException("Steam Web API key is not configured");
            }

            var servers = new List<SteamServerInfo>();
            // Duplicates are found by the addr string, ignoring case. Because the retail ID is
            // queried first, a server listed under both IDs keeps its retail entry and therefore
            // the Retail version.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var appId in new[] { DayZRetailAppId, DayZExperimentalAppId })
            {
                var result = await QueryServerListAsync($"addr\\{ipAddress}\\appid\\{appId}", apiKey, cancellationToken).ConfigureAwait(false);

                foreach (var server in result)
                {
                    // Entries without an addr are always kept because there is nothing to compare.
                    // HashSet.Add returns false for an addr already seen, which drops the later
                    // copy.
                    if (string.IsNullOrEmpty(server.Addr) || seen.Add(server.Addr))
                    {
                        servers.Add(server);
                    }
                }

                // The count logged is the raw result for this app ID, taken before duplicates are
                // removed.
                _logger.LogInformation("Steam API returned {Count} server(s) at {IpAddress} for app {AppId}", result.Count, ipAddress, appId);
            }

            return servers;
        }
        catch (HttpRequestException ex)
        {
            // Each catch only logs with a message for its exception type and rethrows the same
            // exception, so the caller still sees the original type and stack.
            _logger.LogError(ex, "HTTP error querying Steam Web API for {IpAddress}", ipAddress);
            throw;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "JSON parsing error in Steam Web API response for {IpAddress}", ipAddress);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying Steam Web API for {IpAddress}", ipAddress);
            throw;
        }
    }

    /// <summary>
    /// Helper method to query Steam API with a specific filter.
    /// </summary>
    private async Task<List<SteamServerInfo>> QueryServerListAsync(string filter, string apiKey, CancellationToken cancellationToken)
    {
        // Build API URL with filter query parameter
        // Steam's GetServerList API: /IGameServersService/GetServerList/v1/?key={key}&filter=addr\{ip}\appid\{appId}
        var encodedFilter = Uri.EscapeDataString(filter);
        // The key and the filter are both percent-encoded, so the filter's backslashes travel as
        // %5C and reserved characters in the key cannot break the query string.
        var apiUrl = $"/IGameServersService/GetServerList/v1/?key={Uri.EscapeDataString(apiKey)}&filter={encodedFilter}";
                
        _logger.LogInformation("Calling Steam API with filter {Filter}", filter);
                
        using var response = await _httpClient.GetAsync(apiUrl, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, which GetServersAtAddressAsync
        // logs as an HTTP error.
        response.EnsureSuccessStatusCode();
                
        var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Steam API response: {Response}", jsonContent);
                
        // Parse JSON response
        // Property names match ignoring case. A missing response or servers object yields an empty
        // list instead of null, so callers can iterate without checks.
        var result = JsonSerializer.Deserialize<SteamServersResponse>(jsonContent, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // Extract servers from response
        return result?.Response?.Servers ?? new List<SteamServerInfo>();
    }

    /// <summary>
    /// Compares GameDir to "dayz" ignoring case, so "DayZ" and "DAYZ" both pass.
    /// </summary>
    private bool IsDayZServer(SteamServerInfo server)
    {
                return server.GameDir.Equals("dayz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the discovery record from one Steam entry. The version comes from the app ID, the IP
    /// from addr, and the query port from addr or the QueryPort field. A SteamId that does not
    /// parse becomes 0, and Description reuses the map name.
    /// </summary>
    private DiscoveredServerInfo ConvertToDiscoveredServerInfo(SteamServerInfo server, string ipAddress)
    {
        // Determine version based on app ID
        var version = server.AppId switch
        {
            DayZRetailAppId => DayZVersionType.Retail,      // 221100
            DayZExperimentalAppId => DayZVersionType.Experimental, // 1024020
            _ => DayZVersionType.Retail // Default to retail
        };

        // Parse server address (format: "IP:Port")
        var addressParts = server.Addr.Split(':');
        var serverIp = addressParts.Length > 0 ? addressParts[0] : ipAddress;
        
        // Prioritize query port from addr field over QueryPort field
        // The addr field contains the actual query port the server is listening on
        // The QueryPort field might not be set correctly, especially for non-Steam servers
        int queryPort = server.QueryPort ?? 27016;
        if (queryPort == 27016 && addressParts.Length > 1 && int.TryParse(addressParts[1], out var parsedPort))
        {
            // If QueryPort is null or default, use parsed port from addr field
            queryPort = parsedPort;
            _logger.LogDebug("Parsed query port {QueryPort} from Steam API addr field '{Addr}' for {Version} server", 
                queryPort, server.Addr, version);
        }
        else if (server.QueryPort.HasValue)
        {
            // Use QueryPort from Steam API if addr parsing didn't work
            queryPort = server.QueryPort.Value;
            _logger.LogDebug("Using query port {QueryPort} from Steam API QueryPort field for {Version} server", 
                queryPort, version);
        }
        else
        {
            _logger.LogWarning("Could not determine query port from Steam API for {Version} server (Addr: '{Addr}', QueryPort field: {QueryPort}), using default {DefaultPort}", 
                version, server.Addr, server.QueryPort?.ToString() ?? "null", queryPort);
        }
        
        // Convert Steam API server to DiscoveredServerInfo
        return new DiscoveredServerInfo
        {
            IpAddress = serverIp,
            GamePort = server.GamePort,
            QueryPort = queryPort,
            ServerName = server.Name,
            Description = server.Map, // Use map as description placeholder
            Version = version,
            Players = server.Players,
            MaxPlayers = server.MaxPlayers,
            SteamId = ulong.TryParse(server.SteamId, out var id) ? id : 0,
            AppId = server.AppId,
            Map = server.Map,
            IsPasswordProtected = false, // Steam API doesn't provide password info
            IsSecure = server.Secure,
            IsDedicated = server.Dedicated,
            Mods = new List<PelleZa.Models.ServerMod>() // Steam API doesn't provide mod info in this endpoint
        };
    }
    /// <summary>
    /// Checks if a server already exists in the database by IP address and ports.
    /// </summary>
    private async Task<bool> CheckIfServerExistsAsync(string ipAddress, int gamePort, int queryPort)
    {
        try
        {
            // Runs a single AnyAsync query through the database runner. Any error is logged and
            // reported as false, which leaves the server in the discovery list.
            return await _database.ExecuteAsync(async db =>
            {
                return await db.Servers
                    .AnyAsync(s => s.IpAddress == ipAddress && s.GamePort == gamePort && s.QueryPort == queryPort);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if server exists: {IpAddress}:{GamePort}:{QueryPort}", ipAddress, gamePort, queryPort);
            return false;
        }
    }

    /// <summary>
    /// Decides from the unsaved servers and the ports given what the caller should do.
    /// AutoAddServer is set when exactly one server fits, Servers alone is returned when the user
    /// must pick, and AllowManualAdd with ManualAddInfo is set when both ports were given but
    /// nothing matched.
    /// </summary>
    private ServerDiscoveryResult HandleDiscoveryScenarios(
        List<DiscoveredServerInfo> servers, 
        int? gamePort, 
        int? queryPort)
    {
        // No ports provided
        if (!gamePort.HasValue && !queryPort.HasValue)
        {
            // With no ports, the count alone decides: 0 servers fails, 1 server is marked for
            // automatic adding, and 2 or more are returned as choices.
            if (servers.Count == 0)
            {
                return new ServerDiscoveryResult
                {
                    Success = false,
                    ErrorMessage = "No DayZ servers found at this address",
                    Servers = servers
                };
            }
            else if (servers.Count == 1)
            {
                // Exactly one server found
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = servers,
                    AutoAddServer = servers[0]
                };
            }
            else
            {
                // Multiple servers found - show suggestions dialog
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = servers
                };
            }
        }

        // Only one of the ports provided
        if (!gamePort.HasValue || !queryPort.HasValue)
        {
            // With one port given, a server matches on that port alone, because the other
            // condition is false when its port has no value. For gamePort 2302 and servers with
            // game ports 2302 and 2402, only the first matches and is auto-added.
            var matching = servers.Where(s => 
                (gamePort.HasValue && s.GamePort == gamePort.Value) ||
                (queryPort.HasValue && s.QueryPort == queryPort.Value)).ToList();

            if (matching.Count == 1)
            {
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = matching,
                    AutoAddServer = matching[0]
                };
            }
            else if (matching.Count > 1)
            {
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = matching
                };
            }
            else
            {
                // No match still counts as success: all unsaved servers are returned with a
                // warning, so the user can pick one anyway.
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = servers,
                    WarningMessage = $"No server found matching provided port(s), but {servers.Count} DayZ server(s) found at this address"
                };
            }
        }

        // Both ports provided
        if (gamePort.HasValue && queryPort.HasValue)
        {
            // Both ports must match the same server, and the first such server is taken. Saved
            // servers were already removed, so a saved server with these ports lands in the
            // not-found branch.
            var matching = servers.FirstOrDefault(s => 
                s.GamePort == gamePort.Value && s.QueryPort == queryPort.Value);

            if (matching != null)
            {
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = [matching],
                    AutoAddServer = matching
                };
            }
            else
            {
                // ManualAddInfo takes the IP of the first unsaved server, or an empty string when
                // none is left, together with the two ports given.
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = new List<DiscoveredServerInfo>(),
                    WarningMessage = $"Server {gamePort.Value}:{queryPort.Value} not found in Steam API. Server may be offline. You can still add it manually.",
                    AllowManualAdd = true,
                    ManualAddInfo = new DiscoveredServerInfo
                    {
                        IpAddress = servers.FirstOrDefault()?.IpAddress ?? "",
                        GamePort = gamePort.Value,
                        QueryPort = queryPort.Value
                    }
                };
            }
        }

        return new ServerDiscoveryResult
        {
            Success = true,
            Servers = servers
        };
    }
}

/// <summary>
/// Result of a server discovery.
/// </summary>
public class ServerDiscoveryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? WarningMessage { get; set; }
    /// <summary>
    /// Set only when exactly one server fits, and that server is then also the single entry in
    /// Servers.
    /// </summary>
    public DiscoveredServerInfo? AutoAddServer { get; set; }
    /// <summary>
    /// True only when both ports were given and no server matched, which is also the only case that
    /// fills ManualAddInfo.
    /// </summary>
    public bool AllowManualAdd { get; set; }
    public DiscoveredServerInfo? ManualAddInfo { get; set; }
    /// <summary>
    /// Starts as an empty list, and every result built by ServerDiscoveryService assigns a list, so
    /// it is never null there.
    /// </summary>
    public List<DiscoveredServerInfo> Servers { get; set; } = new List<DiscoveredServerInfo>();
}
