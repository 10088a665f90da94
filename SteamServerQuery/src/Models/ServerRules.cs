using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents basic server configuration rules
/// </summary>
public class ServerRules
{
    /// <summary>
    /// The SteamID of the server this query is for
    /// </summary>
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }

    /// <summary>
    /// Key-value pairs of server rules (cvars)
    /// </summary>
    [JsonPropertyName("rules")]
    public Dictionary<string, string> Rules { get; set; } = [];

    /// <summary>
    /// List of DLCs
    /// </summary>
    [JsonPropertyName("dlcs")]
    public List<DlcInfo> Dlcs { get; set; } = [];
    
    /// <summary>
    /// List of creator DLCs 
    /// </summary>
    [JsonPropertyName("creatorDlcs")]
    public List<CreatorDlcInfo> CreatorDlcs { get; set; } = [];
    
    /// <summary>
    /// List of mods (STEAMIDs and name)
    /// </summary>
    [JsonPropertyName("mods")]
    public List<ServerMod> Mods { get; set; } = [];

    /// <summary>
    /// When this information was queried (UTC)
    /// </summary>
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;
}
