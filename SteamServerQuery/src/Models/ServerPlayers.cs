using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents the current players on a server
/// </summary>
public class ServerPlayers
{
    /// <summary>
    /// The SteamID of the server this query is for
    /// </summary>
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }

    /// <summary>
    /// List of player information entries
    /// Note: Some games limit this to 24 players
    /// </summary>
    [JsonPropertyName("players")]
    public List<PlayerInfo> Players { get; set; } = [];

    /// <summary>
    /// When this information was queried (UTC)
    /// </summary>
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents information about a specific player
/// </summary>
public class PlayerInfo
{
    /// <summary>
    /// Player's index (matches index of entry returned by player query)
    /// </summary>
    [JsonPropertyName("index")]
    public byte Index { get; set; }

    /// <summary>
    /// Player's current username
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Player's current score
    /// </summary>
    [JsonPropertyName("score")]
    public int Score { get; set; }

    /// <summary>
    /// How long the user has been on the server
    /// </summary>
    [JsonPropertyName("duration")]
    public TimeSpan Duration { get; set; }
}
