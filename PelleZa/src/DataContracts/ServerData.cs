/*
 * One A2S query result as DayZQueryService fills it: the A2S_INFO fields and the DayZ values read
 * from its keywords, the mods and rules from A2S_RULES, the players, and on a failed query the
 * error text and type (a result counts as online when Error is empty). ServerEndpoint is the
 * address a result belongs to; being a record it serves as a dictionary key.
 */
using System;
using System.Collections.Generic;
using PelleZa.Models;

namespace PelleZa.DataContracts;

public sealed record ServerEndpoint(string IpAddress, int QueryPort);

public class ServerData
{
    public ServerEndpoint Endpoint { get; set; } = new(string.Empty, 0);
    public DateTime Timestamp { get; set; }
    public DateTime LastUpdated { get; set; }
    public int QueryLatencyMs { get; set; }
    public string? Error { get; set; }
    public string? ErrorType { get; set; }

    public string ServerName { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public int Players { get; set; }
    public int MaxPlayers { get; set; }
    public int Queue { get; set; }
    /// <summary>
    /// The game port the server reports (its port field when it reports no game port).
    /// </summary>
    public int ServerPort { get; set; }
    public string Environment { get; set; } = string.Empty;
    public bool VAC { get; set; }
    public bool PasswordProtected { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public ulong GameId { get; set; }
    public ulong SteamId { get; set; }
    public int Ping { get; set; }
    public string Shard { get; set; } = string.Empty;
    public double TimeAcceleration { get; set; }
    public double NightTimeAcceleration { get; set; }
    public string InGameTime { get; set; } = string.Empty;
    public bool BattlEyeProtected { get; set; }
    public bool ThirdPerson { get; set; }
    public bool External { get; set; }
    public bool PrivateHive { get; set; }
    public bool Modded { get; set; }
    public bool Whitelist { get; set; }
    public bool FlePatching { get; set; }
    public bool NeedDlc { get; set; }
    public int RequiredDlcFlags { get; set; }
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// False when the rules query gave no mod list, so an empty Mods doesn't mean "no mods".
    /// </summary>
    public bool ModListAvailable { get; set; }
    public List<ServerMod> Mods { get; set; } = new();
    public Dictionary<string, string> Rules { get; set; } = new();
    public DayZPlayerData PlayerData { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
}

public class DayZPlayerData
{
    public List<DayZPlayer> Players { get; set; } = new();
}

public class DayZPlayer
{
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; }
    /// <summary>
    /// Seconds on the server.
    /// </summary>
    public float Duration { get; set; }
}
