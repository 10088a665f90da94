/*
 * Result models for the rules and players queries, plus a settings class for what to store.
 * ParseDayZRules fills ServerRules with the dictionary, DLC list, mod list and truncation flags,
 * and PlayersParser fills ServerPlayers with PlayerInfo entries. Every collection starts empty
 * rather than null, so callers can enumerate it without checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents information regarding a server's rules, including their general structure, names and values; primarily includes DLCs advertised.
/// </summary>
public class ServerRules
{
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }
    /// <summary>
    /// The raw 16-bit mask; each set bit has a matching DlcInfo whose Bit gives its position.
    /// </summary>
    [JsonPropertyName("dlcFlags")]
    public ushort DlcFlags { get; set; }
    /// <summary>
    /// True when the rules data flagged truncation, a mod entry failed to read, or fewer mods were
    /// parsed than ModsAdvertised.
    /// </summary>
    [JsonPropertyName("modListTruncated")]
    public bool ModListTruncated { get; set; }
    /// <summary>
    /// The count as the server sent it; compare it with Mods.Count to see how many were actually
    /// parsed.
    /// </summary>
    [JsonPropertyName("modsAdvertised")]
    public int ModsAdvertised { get; set; }
    /// <summary>
    /// KVPs of rules provided by the server.
    /// </summary>
    [JsonPropertyName("rules")]
    public Dictionary<string, string> Rules { get; set; } = new Dictionary<string, string>();
    [JsonPropertyName("dlcs")]
    public List<DlcInfo> Dlcs { get; set; } = new List<DlcInfo>();
    /// <summary>
    /// None of the parsers add to this list.
    /// </summary>
    [JsonPropertyName("creatorDlcs")]
    public List<CreatorDlcInfo> CreatorDlcs { get; set; } = new List<CreatorDlcInfo>();
    [JsonPropertyName("mods")]
    public List<ServerMod> Mods { get; set; } = new List<ServerMod>();
    /// <summary>
    /// The UTC time the object was created.
    /// </summary>
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents information about a server's players.
/// </summary>
public class ServerPlayers
{
    [JsonPropertyName("steamId")]
    public ulong SteamId { get; set; }
    /// <summary>
    /// Information about the players currently on the server.
    /// </summary>
    [JsonPropertyName("players")]
    public List<PlayerInfo> Players { get; set; } = new List<PlayerInfo>();
    [JsonPropertyName("queryTime")]
    public DateTime QueryTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents information about a specific player.
/// </summary>
public class PlayerInfo
{
    [JsonPropertyName("index")]
    public byte Index { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("score")]
    public int Score { get; set; }
    /// <summary>
    /// Never negative: durations the parser cannot use become zero, and oversized ones become
    /// TimeSpan.MaxValue.
    /// </summary>
    [JsonPropertyName("duration")]
    public TimeSpan Duration { get; set; }
}


/// <summary>
/// Represents information about a DLC.
/// </summary>
public class DlcInfo
{
    /// <summary>
    /// The place where the DLC lies in the hash.
    /// </summary>
    [JsonPropertyName("bit")]
    public int Bit { get; set; }

    /// <summary>
    /// The hash of the DLC.
    /// </summary>
    [JsonPropertyName("hash")]
    public uint Hash { get; set; }
}

/// <summary>
/// Represents information about a community (creator) DLC.
/// </summary>
public class CreatorDlcInfo
{
    /// <summary>
    /// The name of the community DLC.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// The URL of the community DLC.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Represents configuration for storage, such as which properties to store or ignore.
/// </summary>
public class StorageConfiguration
{
    /// <summary>
    /// Every flag defaults to true, so everything is stored unless a caller turns an item off.
    /// </summary>
    public bool StoreBasicInfo { get; set; } = true;
    public bool StoreDayZInfo { get; set; } = true;
    public bool StoreRules { get; set; } = true;
    public bool StorePlayers { get; set; } = true;
    public bool StoreDlcs { get; set; } = true;
    public bool StoreMods { get; set; } = true;
    public bool StoreCreatorDlcs { get; set; } = true;
}
