using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents basic server information response from A2S_INFO query
/// </summary>
public class ServerInfo
{
    /// <summary>
    /// Server's SteamID (64-bit unsigned int)
    /// </summary>
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }

    /// <summary>
    /// The name of the server
    /// </summary>
    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// The current map name being played on the server
    /// </summary>
    [JsonPropertyName("map")]
    public string Map { get; set; } = string.Empty;

    /// <summary>
    /// The name of the folder containing the game files
    /// </summary>
    [JsonPropertyName("gameFolder")]
    public string GameFolder { get; set; } = string.Empty;

    /// <summary>
    /// The full name of the game being played
    /// </summary>
    [JsonPropertyName("gameName")]
    public string GameName { get; set; } = string.Empty;

    /// <summary>
    /// The Steam Application ID of the game being played
    /// </summary>
    [JsonPropertyName("steamAppId")]
    public ushort SteamAppId { get; set; }

    /// <summary>
    /// The number of players currently on the server
    /// </summary>
    [JsonPropertyName("playersOnline")]
    public byte PlayersOnline { get; set; }

    /// <summary>
    /// The maximum number of players that can join the server
    /// </summary>
    [JsonPropertyName("maxPlayers")]
    public byte MaxPlayers { get; set; }

    /// <summary>
    /// The number of bots currently on the server
    /// </summary>
    [JsonPropertyName("botCount")]
    public byte BotCount { get; set; }

    /// <summary>
    /// The type of server (dedicated, non-dedicated, or SourceTV)
    /// </summary>
    [JsonPropertyName("serverType")]
    public ServerType ServerType { get; set; }

    /// <summary>
    /// The operating system the server is running on (Linux, Windows, or macOS)
    /// </summary>
    [JsonPropertyName("serverOS")]
    public ServerOS ServerOS { get; set; }

    /// <summary>
    /// Whether the server requires a password to join
    /// </summary>
    [JsonPropertyName("passwordProtected")]
    public bool PasswordProtected { get; set; }

    /// <summary>
    /// Whether the server uses VAC (Valve Anti-Cheat) security
    /// </summary>
    [JsonPropertyName("vacSecured")]
    public bool VacSecured { get; set; }

    /// <summary>
    /// The version of the game the server is running
    /// </summary>
    [JsonPropertyName("gameVersion")]
    public string GameVersion { get; set; } = string.Empty;

    /// <summary>
    /// Server's game port number
    /// </summary>
    [JsonPropertyName("port")]
    public ushort Port { get; set; }

    /// <summary>
    /// Server ping in milliseconds (not returned by A2S, but useful for measurement)
    /// </summary>
    [JsonPropertyName("ping")]
    public int Ping { get; set; }

    /// <summary>
    /// When this information was queried (UTC)
    /// </summary>
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Protocol version of the server
    /// </summary>
    public byte Protocol { get; set; }

    /// <summary>
    /// Keywords of the server (comma separated)
    /// </summary>
    public string Keywords { get; set; } = string.Empty;

    /// <summary>
    /// Game ID of the server
    /// </summary>
    public ulong GameId { get; set; }
}
