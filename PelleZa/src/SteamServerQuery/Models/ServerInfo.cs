/*
 * Data models for A2S_INFO results, serialized by System.Text.Json under the camel-case names
 * given in the attributes. ServerInfo holds the fields ParseInfo reads. DayZServerInfo extends it
 * with values ParseDayZInfo derives from the keywords, and its copy constructor is how a plain
 * ServerInfo becomes one. Protocol, Keywords and GameId have no JsonPropertyName, so they
 * serialize under their C# names.
 */
using System;
using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents general information about a server, such as its name, how many players it currently has and its maximum, its port, etc.
/// </summary>
public class ServerInfo
{
    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }
    [JsonPropertyName("map")]
    public string Map { get; set; } = string.Empty;
    [JsonPropertyName("gameFolder")]
    public string GameFolder { get; set; } = string.Empty;
    [JsonPropertyName("gameName")]
    public string GameName { get; set; } = string.Empty;
    [JsonPropertyName("steamAppId")]
    public ushort SteamAppId { get; set; }
    [JsonPropertyName("playersOnline")]
    public byte PlayersOnline { get; set; }
    [JsonPropertyName("maxPlayers")]
    public byte MaxPlayers { get; set; }
    /// <summary>
    /// ParseInfo never sets this. It stays 0 unless ParseDayZInfo finds an lqs tag.
    /// </summary>
    [JsonPropertyName("playersQueue")]
    public byte PlayersQueue { get; set; }
    [JsonPropertyName("botCount")]
    public byte BotCount { get; set; }
    [JsonPropertyName("serverType")]
    public ServerType ServerType { get; set; }
    [JsonPropertyName("serverOS")]
    public ServerOS ServerOS { get; set; }
    [JsonPropertyName("passwordProtected")]
    public bool PasswordProtected { get; set; }
    [JsonPropertyName("vacSecured")]
    public bool VacSecured { get; set; }
    [JsonPropertyName("gameVersion")]
    public string GameVersion { get; set; } = string.Empty;
    [JsonPropertyName("port")]
    public ushort Port { get; set; }
    /// <summary>
    /// Nothing in the parsers reads this from the reply, so it stays 0 after parsing.
    /// </summary>
    [JsonPropertyName("ping")]
    public int Ping { get; set; }
    /// <summary>
    /// Set in UTC when the object is created, not when the reply arrived.
    /// </summary>
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;
    public byte Protocol { get; set; }
    public string Keywords { get; set; } = string.Empty;
    public ulong GameId { get; set; }
}

/// <summary>
/// Contains additional DayZ-specific information for a server.
/// </summary>
public class DayZServerInfo : ServerInfo
{
    public DayZServerInfo() { }

    /// <summary>
    /// Copies each base property one by one, so a property added to ServerInfo must also be copied
    /// here or it is lost when ParseDayZInfo converts the result. QueryTime is copied, so it keeps
    /// the base object's creation time.
    /// </summary>
    public DayZServerInfo(ServerInfo info)
    {
        SteamId = info.SteamId;
        ServerName = info.ServerName;
        Map = info.Map;
        GameFolder = info.GameFolder;
        GameName = info.GameName;
        SteamAppId = info.SteamAppId;
        PlayersOnline = info.PlayersOnline;
        MaxPlayers = info.MaxPlayers;
        PlayersQueue = info.PlayersQueue;
        BotCount = info.BotCount;
        ServerType = info.ServerType;
        ServerOS = info.ServerOS;
        PasswordProtected = info.PasswordProtected;
        VacSecured = info.VacSecured;
        GameVersion = info.GameVersion;
        Port = info.Port;
        Ping = info.Ping;
        QueryTime = info.QueryTime;
        Protocol = info.Protocol;
        Keywords = info.Keywords;
        GameId = info.GameId;
    }
    /// <summary>
    /// ParseDayZInfo fills the fields below from keywords, except GamePort, ThirdPerson, Whitelist,
    /// FlePatching and NeedDlc, which it never sets and which stay 0 or false.
    /// </summary>
    [JsonPropertyName("timeAcceleration")]
    public float TimeAcceleration { get; set; }
    [JsonPropertyName("nightTimeAcceleration")]
    public float NightTimeAcceleration { get; set; }
    [JsonPropertyName("shard")]
    public string Shard { get; set; } = string.Empty;
    [JsonPropertyName("gamePort")]
    public ushort GamePort { get; set; }
    [JsonPropertyName("inGameTime")]
    public string InGameTime { get; set; } = string.Empty;
    [JsonPropertyName("battlEyeProtected")]
    public bool BattlEyeProtected { get; set; }
    [JsonPropertyName("thirdPerson")]
    public bool ThirdPerson { get; set; }
    [JsonPropertyName("external")]
    public bool External { get; set; }
    [JsonPropertyName("privateHive")]
    public bool PrivateHive { get; set; }
    [JsonPropertyName("modded")]
    public bool Modded { get; set; }
    [JsonPropertyName("whitelist")]
    public bool Whitelist { get; set; }
    [JsonPropertyName("flePatching")]
    public bool FlePatching { get; set; }
    [JsonPropertyName("needDlc")]
    public bool NeedDlc { get; set; }
}
