/*
 * Runs sample queries against DayZ servers through SteamServerQueryClient. The queries are a basic
 * info lookup, a full-data query that prints rules, mods, DLCs and players, a comparison of
 * several servers that lists the mods they all share, and a retry loop. The server list is fixed
 * at construction and shared by every example. The single-server examples read only its first
 * entry, so the list needs at least one pair for them. Each query opens its own client in a using
 * declaration, and RunAllExamples awaits the four examples one after another.
 */
using SteamServerQuery.Exceptions;
using SteamServerQuery.Logging;

namespace SteamServerQuery.Examples;

/// <summary>
/// Example usage of SteamServerQuery library for querying DayZ game servers
/// </summary>
public class DayZServerQueryExample
{
    /// <summary>
    /// Created by the constructor and passed to every client, so the client's logging and this
    /// class's own messages go through one logger.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// The servers queried; the first one serves the single-server examples.
    /// </summary>
    private readonly (string Ip, int Port)[] _servers;
    
    /// <summary>
    /// Two of the three defaults share an address and differ only by port, so the comparison
    /// example queries them as separate servers.
    /// </summary>
    public DayZServerQueryExample()
        : this(("203.0.113.10", 27016), ("203.0.113.20", 27016), ("203.0.113.20", 27017))
    {
    }

    /// <summary>
    /// The array is stored as passed, not copied, so later changes the caller makes to that array
    /// are seen here; an empty array is accepted without a check.
    /// </summary>
    public DayZServerQueryExample(params (string Ip, int Port)[] servers)
    {
        _servers = servers;
        _logger = new ConsoleLogger("DayZServerQueryExample");
    }
    
    /// <summary>
    /// Basic example: Query a DayZ server for basic information
    /// </summary>
    public async Task BasicDayZQueryExample()
    {
        _logger.LogInfo("=== Basic DayZ Server Query Example ===");
        
        // Example DayZ server (27016 is the default DayZ query port)
        var (serverIp, queryPort) = _servers[0];
        
        // Any failure is logged and swallowed, so RunAllExamples carries on to the next example
        // instead of stopping.
        try
        {
            // The using declaration disposes the client when the try block ends, whether the query
            // succeeds or throws.
            using var client = new SteamServerQueryClient(serverIp, queryPort, logger: _logger);
            
            var info = await client.GetDayZServerInfoAsync();
            
            Console.WriteLine($"Server Name: {info.ServerName}");
            Console.WriteLine($"Map: {info.Map}");
            Console.WriteLine($"Players: {info.PlayersOnline}/{info.MaxPlayers}");
            Console.WriteLine($"Ping: {info.Ping}ms");
            Console.WriteLine($"Shard: {info.Shard}");
            Console.WriteLine($"Modded: {info.Modded}");
            Console.WriteLine($"BattlEye: {info.BattlEyeProtected}");
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to query DayZ server", ex);
        }
    }
    
    /// <summary>
    /// Advanced example: Get all DayZ server data including rules, mods, and players
    /// </summary>
    public async Task AdvancedDayZQueryWithModsExample()
    {
        _logger.LogInfo("=== Advanced DayZ Server Query with Mods Example ===");
        
        // Example DayZ server with mods
        var (serverIp, queryPort) = _servers[0];
        
        try
        {
            using var client = new SteamServerQueryClient(serverIp, queryPort, logger: _logger);
            
            // One call returns the server info, rules and player list together, which the three
            // locals below unpack.
            var allData = await client.GetAllDayZServerDataAsync();
            
            var info = allData.DayZServerInfo;
            var rules = allData.Rules;
            var players = allData.Players;
            
            Console.WriteLine("\n=== Server Information ===");
            Console.WriteLine($"Name: {info.ServerName}");
            Console.WriteLine($"Map: {info.Map}");
            Console.WriteLine($"Players: {info.PlayersOnline}/{info.MaxPlayers}");
            Console.WriteLine($"Ping: {info.Ping}ms");
            Console.WriteLine($"Shard: {info.Shard}");
            Console.WriteLine($"Time Acceleration: {info.TimeAcceleration}x");
            Console.WriteLine($"Night Time Acceleration: {info.NightTimeAcceleration}x");
            Console.WriteLine($"In-Game Time: {info.InGameTime}");
            
            Console.WriteLine("\n=== Server Flags ===");
            Console.WriteLine($"Modded: {info.Modded}");
            Console.WriteLine($"BattlEye Protected: {info.BattlEyeProtected}");
            Console.WriteLine($"External: {info.External}");
            Console.WriteLine($"Private Hive: {info.PrivateHive}");
            Console.WriteLine($"Whitelist: {info.Whitelist}");
            
            Console.WriteLine($"\n=== Mods ({rules.Mods.Count}) ===");
            foreach (var mod in rules.Mods)
            {
                Console.WriteLine($"- {mod.Name}");
                Console.WriteLine($"  Workshop ID: {mod.WorkshopId}");
                Console.WriteLine($"  Hash: {mod.DisplayHash}");
                Console.WriteLine($"  URL: {mod.WorkshopUrl}");
            }
            
            Console.WriteLine($"\n=== DLCs ({rules.Dlcs.Count}) ===");
            foreach (var dlc in rules.Dlcs)
            {
                // The X8 format writes the hash as eight uppercase hex digits, zero padded, so a
                // hash of 255 prints as 0x000000FF.
                Console.WriteLine($"- Bit {dlc.Bit}: 0x{dlc.Hash:X8}");
            }
            
            Console.WriteLine($"\n=== Players Online ({players.Players.Count}) ===");
            foreach (var player in players.Players)
            {
                // The backslashes escape the colons in the custom format string so they print as
                // literal separators between the hours, minutes and seconds.
                Console.WriteLine($"- {player.Name} (Score: {player.Score}, Duration: {player.Duration:hh\\:mm\\:ss})");
            }
        }
        catch (ServerQueryTimeoutException ex)
        {
            // The specific exception types are caught before the general Exception. These three
            // handlers log only the message, while the last handler passes the exception object
            // itself to the logger.
            _logger.LogError($"Server query timed out: {ex.Message}");
        }
        catch (ServerConnectionException ex)
        {
            _logger.LogError($"Failed to connect to server: {ex.Message}");
        }
        catch (InvalidServerResponseException ex)
        {
            _logger.LogError($"Server returned invalid response: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError("Unexpected error occurred", ex);
        }
    }
    
    /// <summary>
    /// Example: Query multiple DayZ servers and compare their mods
    /// </summary>
    public async Task MultipleServersComparisonExample()
    {
        _logger.LogInfo("=== Multiple Servers Comparison Example ===");
        
        // Entries may share an address and differ only by port, so each (ip, port) pair is
        // queried as its own server.
        var servers = _servers;
        
        // Only servers that answered are added, each labelled as "ip:port" for the printout below.
        var serverData = new List<(string ServerInfo, CompleteDayZServerData Data)>();
        
        foreach (var (ip, port) in servers)
        {
            // The try sits inside the loop, so a failing server is logged and skipped while the
            // rest are still queried.
            try
            {
                using var client = new SteamServerQueryClient(ip, port, logger: _logger);
                var data = await client.GetAllDayZServerDataAsync();
                serverData.Add(($"{ip}:{port}", data));
                
                _logger.LogInfo($"Successfully queried {ip}:{port}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to query {ip}:{port}: {ex.Message}");
            }
        }
        
        // Compare servers
        Console.WriteLine("\n=== Server Comparison ===");
        foreach (var (serverInfo, data) in serverData)
        {
            Console.WriteLine($"\n{serverInfo}:");
            Console.WriteLine($"  Name: {data.DayZServerInfo.ServerName}");
            Console.WriteLine($"  Players: {data.DayZServerInfo.PlayersOnline}/{data.DayZServerInfo.MaxPlayers}");
            Console.WriteLine($"  Mods: {data.Rules.Mods.Count}");
            Console.WriteLine($"  Ping: {data.DayZServerInfo.Ping}ms");
        }
        
        // Find common mods
        if (serverData.Count >= 2)
        {
            // The first server's mods are the candidates. A mod counts as common only when every
            // other successful server lists the same WorkshopId. With mods {1,2} on A, {2,3} on B
            // and {2} on C, only mod 2 remains. Distinct then removes repeated names before
            // printing.
            var firstServerMods = serverData[0].Data.Rules.Mods.Select(m => m.WorkshopId).ToHashSet();
            var commonMods = serverData[0].Data.Rules.Mods
                .Where(m => serverData.Skip(1).All(s => s.Data.Rules.Mods.Any(o => o.WorkshopId == m.WorkshopId)))
                .Where(m => firstServerMods.Contains(m.WorkshopId))
                .Select(m => m.Name)
                .Distinct()
                .ToList();
            
            // This section is printed only when at least two servers answered; with fewer there is
            // nothing to compare.
            Console.WriteLine($"\n=== Common Mods ({commonMods.Count}) ===");
            foreach (var mod in commonMods)
            {
                Console.WriteLine($"- {mod}");
            }
        }
    }
    
    /// <summary>
    /// Example: Error handling for DayZ server queries
    /// </summary>
    public async Task ErrorHandlingExample()
    {
        _logger.LogInfo("=== Error Handling Example ===");
        
        var (serverIp, queryPort) = _servers[0];
        
        // Retry logic for DayZ servers
        int maxRetries = 3;
        // With three attempts and this delay between them, a server that never answers costs the
        // query time of three attempts plus four seconds of waiting.
        TimeSpan retryDelay = TimeSpan.FromSeconds(2);
        
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // A new client is built on every attempt, so a failed connection is never reused.
                using var client = new SteamServerQueryClient(serverIp, queryPort, logger: _logger);
                var info = await client.GetDayZServerInfoAsync();
                
                _logger.LogInfo($"Successfully queried server on attempt {attempt}");
                Console.WriteLine($"Server: {info.ServerName} (Ping: {info.Ping}ms)");
                // Returning here skips the remaining attempts and the final failure log below.
                return; // Success, exit retry loop
            }
            catch (ServerQueryTimeoutException ex)
            {
                _logger.LogWarning($"Attempt {attempt} timed out: {ex.Message}");
            }
            catch (ServerConnectionException ex)
            {
                _logger.LogWarning($"Attempt {attempt} connection failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Attempt {attempt} failed with unexpected error: {ex.Message}");
            }
            
            // No delay follows the last attempt, because nothing would be retried after it.
            if (attempt < maxRetries)
            {
                _logger.LogInfo($"Retrying in {retryDelay.TotalSeconds} seconds...");
                await Task.Delay(retryDelay);
            }
        }
        
        // Reached only when every attempt ended in one of the catch blocks.
        _logger.LogError($"Failed to query server after {maxRetries} attempts");
    }
    
    /// <summary>
    /// Run all examples
    /// </summary>
    public static async Task RunAllExamples(params (string Ip, int Port)[] servers)
    {
        // Called with no arguments, it falls back to the three default servers instead of an empty
        // list.
        var example = servers.Length > 0 ? new DayZServerQueryExample(servers) : new DayZServerQueryExample();
        
        await example.BasicDayZQueryExample();
        Console.WriteLine("\n" + new string('=', 50) + "\n");
        
        await example.AdvancedDayZQueryWithModsExample();
        Console.WriteLine("\n" + new string('=', 50) + "\n");
        
        await example.MultipleServersComparisonExample();
        Console.WriteLine("\n" + new string('=', 50) + "\n");
        
        await example.ErrorHandlingExample();
    }
}
