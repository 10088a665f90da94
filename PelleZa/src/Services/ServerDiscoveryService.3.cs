using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.DataContracts;
using PelleZa.Shared.Application;
using PelleZa.Shared.Application.Security;

namespace PelleZa.Services;

/// <summary>
/// Service for discovering DayZ servers by address
/// </summary>
public class ServerDiscoveryService
{
    private readonly ILogger<ServerDiscoveryService> _logger;
    private readonly IDatabaseContextRunner _database;
    private readonly HttpClient _httpClient;
    private readonly SecureSecretProvider _secretProvider;

    // DayZ Steam App IDs
    private const ulong DayZRetailAppId = 221100;
    private const ulong DayZExperimentalAppId = 1024020;

    // Steam Web API base URL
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
        
        // Create HttpClient with default configuration
        _httpClient = httpClientFactory?.CreateClient("steam-api") ?? throw new ArgumentNullException(nameof(httpClientFactory));
        // The base address and timeout are set on the client returned by the named "steam-api"
        // factory entry; the relative URL in GetServersAtAddressAsync depends on this base.
        _httpClient.BaseAddress = new Uri(SteamApiBaseUrl);
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Discovers servers at the given DNS or IP address
    /// </summary>
    /// <param name="input">DNS name or IP address</param>
    /// <param name="gamePort">Optional game port to filter servers</param>
    /// <param name="queryPort">Optional query port to filter servers</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Discovery result with found servers</returns>
    public async Task<ServerDiscoveryResult> DiscoverServersAsync(
        string input, 
        int? gamePort = null, 
        int? queryPort = null, 
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Input cannot be null or empty", nameof(input));
        }

        _logger.LogInformation("Discovering servers for input: {Input}, GamePort: {GamePort}, QueryPort: {QueryPort}", 
            input, gamePort, queryPort);

        try
        {
            // First, resolve DNS to IP if needed
            var ipAddress = await ResolveDnsToIpAsync(input, cancellationToken);
            _logger.LogDebug("Resolved {Input} to IP: {IpAddress}", input, ipAddress);

            // Query Steam Web API for servers at this IP
            var steamServers = await GetServersAtAddressAsync(ipAddress, cancellationToken);
            var dayzServers = steamServers.Where(IsDayZServer).ToList();

            _logger.LogInformation("Found {Count} DayZ servers at {IpAddress}", dayzServers.Count, ipAddress);

            // The empty-list error applies only when Steam lists no DayZ servers; when every one
            // is already saved, HandleDiscoveryScenarios handles the empty list.
            if (dayzServers.Count == 0)
            {
                return new ServerDiscoveryResult
                {
                    Success = false,
                    ErrorMessage = $"No DayZ servers found at {ipAddress}",
                    Servers = new List<DiscoveredServerInfo>()
                };
            }

            // Convert to discovered server info and check which ones already exist
            var discoveredServers = new List<DiscoveredServerInfo>();
            foreach (var server in dayzServers)
            {
                var discovered = ConvertToDiscoveredServerInfo(server, ipAddress);
                // Existence is checked with the IP taken from the server's Addr, not the resolved
                // input address, and needs all three of IP, game port and query port to match.
                var exists = await CheckIfServerExistsAsync(discovered.IpAddress, discovered.GamePort, discovered.QueryPort);
                
                if (!exists)
                {
                    discoveredServers.Add(discovered);
                }
                else
                {
                    _logger.LogDebug("Skipping server {ServerName} - already exists in database", discovered.ServerName);
                }
            }

            // Handle different scenarios based on discovery results
            return HandleDiscoveryScenarios(discoveredServers, gamePort, queryPort);
        }
        catch (Exception ex)
        {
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
    /// Resolves a DNS name to an IP address, or validates an existing IP address
    /// </summary>
    /// <param name="dnsOrIp">DNS name or IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>IP address</returns>
    private async Task<string> ResolveDnsToIpAsync(string dnsOrIp, CancellationToken cancellationToken)
    {
        // Check if it's already a valid IP address
        if (IPAddress.TryParse(dnsOrIp, out var ipAddress))
        {
            // Returning ToString gives the normalised text form, so the same address is written
            // consistently in the Steam filter and the database lookup.
            return ipAddress.ToString();
        }

        // It's a DNS name, try to resolve it
        try
        {
            // When the name yields no addresses, the inner exception is caught below and wrapped
            // again, giving a message that nests the "No IP addresses found" text.
            var addresses = await Dns.GetHostAddressesAsync(dnsOrIp, cancellationToken);
            if (addresses.Length == 0)
            {
                throw new Exception($"No IP addresses found for hostname: {dnsOrIp}");
            }

            // Use the first IPv4 address, or fall back to the first address
            var preferredIp = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
            return preferredIp.ToString();
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to resolve hostname '{dnsOrIp}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Queries Steam Web API for servers at a specific IP address
    /// </summary>
    /// <param name="ipAddress">IP address to query</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of servers at the address</returns>
    public async Task<List<SteamServerInfo>> GetServersAtAddressAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Querying Steam Web API for servers at {IpAddress}", ipAddress);

            // Get the Steam Web API key from secure settings
            var apiKey = _secretProvider.GetSteamWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogError("Steam Web API key is not configured");
                throw new InvalidOperationException("Steam Web API key is not configured");
            }

            // Build the Steam Web API URL using GetServerList with addr filter
            // Filter format: addr\IP
            var filter = $@"addr\{ipAddress}";
            var url = $"/IGameServersService/GetServerList/v1/?key={Uri.EscapeDataString(apiKey)}&filter={Uri.EscapeDataString(filter)}";

            // The key is masked here because the real URL carries it as a query parameter.
            _logger.LogInformation("Calling Steam API: {Url}", $"/IGameServersService/GetServerList/v1/?key=***&filter={Uri.EscapeDataString(filter)}");

            using var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogInformation("Steam API response length: {Length} chars", jsonResponse.Length);
            _logger.LogDebug("Steam API response: {Response}", jsonResponse);
            
            var steamResponse = JsonSerializer.Deserialize<SteamServersResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A missing response or servers property is treated as an empty list, not an error.
            if (steamResponse?.Response?.Servers == null)
            {
                _logger.LogWarning("Steam API returned null or empty server list");
                return new List<SteamServerInfo>();
            }

            _logger.LogInformation("Steam API returned {Count} servers", steamResponse.Response.Servers.Count);

            // Don't filter here - let the caller decide what to filter
            return steamResponse.Response.Servers;
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "HTTP error querying Steam Web API for {IpAddress}", ipAddress);
            throw;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "JSON parsing error in Steam Web API response for {IpAddress}", ipAddress);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying Steam Web API for {IpAddress}", ipAddress);
            throw;
        }
    }

    /// <summary>
    /// Checks if a Steam server is a DayZ server
    /// </summary>
    /// <param name="server">Server to check</param>
    /// <returns>True if it's a DayZ server</returns>
    private bool IsDayZServer(SteamServerInfo server)
    {
        // Check by game directory (Steam Web API uses GameDir, not AppId)
        return server.GameDir.Equals("dayz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts Steam server info to discovered server info
    /// </summary>
    /// <param name="server">Steam server info</param>
    /// <param name="ipAddress">IP address of the server</param>
    /// <returns>Discovered server info</returns>
    private DiscoveredServerInfo ConvertToDiscoveredServerInfo(SteamServerInfo server, string ipAddress)
    {
        // Determine DayZ version from App ID
        var version = server.AppId switch
        {
            DayZRetailAppId => DayZVersionType.Retail,
            DayZExperimentalAppId => DayZVersionType.Experimental,
            _ => DayZVersionType.Retail // Default fallback
        };

        // Split server.Addr (format: "IP:PORT") into address and port
        var addrParts = server.Addr.Split(':');
        var serverIp = addrParts.Length != 0 ? addrParts[0] : ipAddress;

        // Determine query port: the port in Addr if QueryPort is missing or the default,
        // otherwise the QueryPort field, falling back to the default query port
        int queryPort = server.QueryPort ?? 27016;
        
        if (queryPort == 27016 && addrParts.Length > 1 && int.TryParse(addrParts[1], out var parsedPort))
        {
            queryPort = parsedPort;
            _logger.LogDebug("Parsed query port {QueryPort} from Steam API addr field '{Addr}' for {Version} server", queryPort, server.Addr, version);
        }
        else if (server.QueryPort.HasValue)
        {
            queryPort = server.QueryPort.Value;
            _logger.LogDebug("Using query port {QueryPort} from Steam API QueryPort field for {Version} server", queryPort, version);
        }
        else
        {
            _logger.LogWarning("Could not determine query port from Steam API for {Version} server (Addr: '{Addr}', QueryPort field: {QueryPort}), using default {DefaultPort}", 
                version, server.Addr, server.QueryPort?.ToString() ?? "null", queryPort);
        }

        return new DiscoveredServerInfo
        {
            IpAddress = serverIp,
            GamePort = server.GamePort,
            QueryPort = queryPort,
            ServerName = server.Name,
            Description = server.Map, // Use map as description
            Version = version,
            Players = server.Players,
            MaxPlayers = server.MaxPlayers,
            SteamId = ulong.TryParse(server.SteamId, out var steamId) ? steamId : 0,
            AppId = server.AppId,
            Map = server.Map,
            IsPasswordProtected = false,
            IsSecure = server.Secure,
            IsDedicated = server.Dedicated,
            Mods = new List<Models.ServerMod>()
        };
    }



    /// <summary>
    /// Checks if a server already exists in the database
    /// </summary>
    /// <param name="ipAddress">IP address of the server</param>
    /// <param name="gamePort">Game port</param>
    /// <param name="queryPort">Query port</param>
    /// <returns>True if server exists</returns>
    private async Task<bool> CheckIfServerExistsAsync(string ipAddress, int gamePort, int queryPort)
    {
        try
        {
            return await _database.ExecuteAsync(async db =>
            {
                return await db.Servers
                    .AnyAsync(s => s.IpAddress == ipAddress && 
                                  s.GamePort == gamePort && 
                                  s.QueryPort == queryPort);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if server exists: {IpAddress}:{GamePort}:{QueryPort}", 
                ipAddress, gamePort, queryPort);
            // On a database error the server counts as new and stays in the list, so a failed
            // lookup can offer a server that is already saved.
            return false; // Assume it doesn't exist if we can't check
        }
    }

    /// <summary>
    /// Handles different discovery scenarios based on optional parameters and discovery results
    /// </summary>
    /// <param name="servers">List of discovered servers</param>
    /// <param name="gamePort">Optional game port</param>
    /// <param name="queryPort">Optional query port</param>
    /// <returns>Discovery result with appropriate handling</returns>
    private ServerDiscoveryResult HandleDiscoveryScenarios(
        List<DiscoveredServerInfo> servers, 
        int? gamePort, 
        int? queryPort)
    {
        // Scenario 1: No ports provided - auto-add if single server, show selection if multiple
        if (!gamePort.HasValue && !queryPort.HasValue)
        {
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
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = servers,
                    AutoAddServer = servers.First()
                };
            }
            else
            {
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = servers
                };
            }
        }

        // Scenario 2: One or both ports provided - try to find matching server
        if (gamePort.HasValue || queryPort.HasValue)
        {
            // Filter servers by provided ports
            var matchingServers = servers.Where(s => 
                (gamePort.HasValue && s.GamePort == gamePort.Value) ||
                (queryPort.HasValue && s.QueryPort == queryPort.Value)
            ).ToList();

            // A server matches when either given port matches, so game port 2302 plus query port
            // 27016 can select two different servers and fall into the selection branch.
            if (matchingServers.Count == 1)
            {
                // Single matching server - auto-add
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = matchingServers,
                    AutoAddServer = matchingServers.First()
                };
            }
            else if (matchingServers.Count > 1)
            {
                // Multiple matching servers (unlikely but possible) - show selection
                return new ServerDiscoveryResult
                {
                    Success = true,
                    Servers = matchingServers
                };
            }
            else
            {
                // No matching servers found - show all discovered servers
                return new ServerDiscoveryResult
                {
                    Success = true, // Still success, but with warning
                    Servers = servers, // Show all discovered servers
                    WarningMessage = $"No server found matching provided port(s), but {servers.Count} DayZ server(s) found at this address"
                };
            }
        }

        // Fallback - shouldn't reach here
        return new ServerDiscoveryResult
        {
            Success = true,
            Servers = servers
        };
    }
}

/// <summary>
/// Result of server discovery operation
/// </summary>
public class ServerDiscoveryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? WarningMessage { get; set; }
    public List<DiscoveredServerInfo> Servers { get; set; } = new();
    
    /// <summary>
    /// Set only when exactly one server is left after port matching; callers add it without asking.
    /// </summary>
    public DiscoveredServerInfo? AutoAddServer { get; set; } // Server to auto-add (single server scenario)
    /// <summary>
    /// HandleDiscoveryScenarios never sets this or ManualAddInfo, so they keep their default
    /// values.
    /// </summary>
    public bool AllowManualAdd { get; set; } // Allow manual add when server not found but Steam API responded
    public DiscoveredServerInfo? ManualAddInfo { get; set; } // Server info for manual add scenario
}
