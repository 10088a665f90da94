using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents DayZ-specific server information
/// </summary>
public class DayZServerInfo : ServerInfo
{
    /// <summary>
    /// Parameterless constructor
    /// </summary>
    public DayZServerInfo()
    {
    }

    /// <summary>
    /// Creates a new DayZServerInfo object from the specified base ServerInfo object
    /// </summary>
    public DayZServerInfo(ServerInfo info)
    {
        // Every ServerInfo property is copied one by one. A property added to ServerInfo must also
        // be added here, or it stays at its default in DayZ results. No DayZ-specific property is
        // set here.
        SteamId = info.SteamId;
        ServerName = info.ServerName;
        Map = info.Map;
        GameFolder = info.GameFolder;
        GameName = info.GameName;
        SteamAppId = info.SteamAppId;
        PlayersOnline = info.PlayersOnline;
        MaxPlayers = info.MaxPlayers;
        BotCount = info.BotCount;
        ServerType = info.ServerType;
        ServerOS = info.ServerOS;
        PasswordProtected = info.PasswordProtected;
        VacSecured = info.VacSecured;
        GameVersion = info.GameVersion;
        Port = info.Port;
        Ping = info.Ping;
        // QueryTime is taken from the base object, so it keeps the time of the original query
        // rather than the time this copy was made.
        QueryTime = info.QueryTime;
        Protocol = info.Protocol;
        Keywords = info.Keywords;
        GameId = info.GameId;
    }

    /// <summary>
    /// Shard name
    /// </summary>
    [JsonPropertyName("shard")]
    public string Shard { get; set; } = string.Empty;

    /// <summary>
    /// In-game time of the server
    /// </summary>
    [JsonPropertyName("inGameTime")]
    public string InGameTime { get; set; } = string.Empty;

    /// <summary>
    /// In-game time acceleration
    /// </summary>
    [JsonPropertyName("timeAcceleration")]
    public float TimeAcceleration { get; set; }

    /// <summary>
    /// Nighttime acceleration
    /// </summary>
    [JsonPropertyName("nightTimeAcceleration")]
    public float NightTimeAcceleration { get; set; }

    /// <summary>
    /// Game port number
    /// </summary>
    [JsonPropertyName("gamePort")]
    public ushort GamePort { get; set; }

    /// <summary>
    /// Number of players in the queue to join the server
    /// </summary>
    [JsonPropertyName("playersQueue")]
    public byte PlayersQueue { get; set; }

    /// <summary>
    /// Whether the server is secured by BattlEye anti-cheat
    /// </summary>
    [JsonPropertyName("battlEyeProtected")]
    public bool BattlEyeProtected { get; set; }

    /// <summary>
    /// Whether third person is required for the server
    /// </summary>
    [JsonPropertyName("thirdPerson")]
    public bool ThirdPerson { get; set; }

    /// <summary>
    /// Whether the server is external (not connected to the official hive)
    /// </summary>
    [JsonPropertyName("external")]
    public bool External { get; set; }

    /// <summary>
    /// Whether the server uses a private hive
    /// </summary>
    [JsonPropertyName("privateHive")]
    public bool PrivateHive { get; set; }

    /// <summary>
    /// Whether the server is running with modifications
    /// </summary>
    [JsonPropertyName("modded")]
    public bool Modded { get; set; }

    /// <summary>
    /// Whether the server has a whitelist enabled
    /// </summary>
    [JsonPropertyName("whitelist")]
    public bool Whitelist { get; set; }

    /// <summary>
    /// Whether the server has FLE patching enabled
    /// </summary>
    [JsonPropertyName("flePatching")]
    public bool FlePatching { get; set; }

    /// <summary>
    /// Whether the server requires DLC to join
    /// </summary>
    [JsonPropertyName("needDlc")]
    public bool NeedDlc { get; set; }
}
