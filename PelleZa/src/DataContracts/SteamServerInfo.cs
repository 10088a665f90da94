/*
 * One entry of the Steam Web API's IGameServersService/GetServerList reply ({"response":
 * {"servers":[...]}}), read with case-insensitive names; fields whose JSON name has an underscore
 * carry it. QueryPort stays null when the reply has none, and Addr ("ip:queryport") is used then.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelleZa.DataContracts;

public class SteamServersResponse
{
    public SteamServerList? Response { get; set; }
}

public class SteamServerList
{
    public List<SteamServerInfo>? Servers { get; set; }
}

public class SteamServerInfo
{
    public string Addr { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int? QueryPort { get; set; }
    public string SteamId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ulong AppId { get; set; }
    public string GameDir { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public int Players { get; set; }
    [JsonPropertyName("max_players")]
    public int MaxPlayers { get; set; }
    public bool Secure { get; set; }
    public bool Dedicated { get; set; }
}
