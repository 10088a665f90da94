/*
 * A server found at an address (through the Steam server list) or typed in by hand, as the
 * add-server dialog offers it.
 */
using System.Collections.Generic;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.DataContracts;

public class DiscoveredServerInfo
{
    public string IpAddress { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int QueryPort { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DayZVersionType Version { get; set; }
    public int Players { get; set; }
    public int MaxPlayers { get; set; }
    public ulong SteamId { get; set; }
    public ulong AppId { get; set; }
    public string Map { get; set; } = string.Empty;
    public bool IsPasswordProtected { get; set; }
    public bool IsSecure { get; set; }
    public bool IsDedicated { get; set; }
    public List<ServerMod> Mods { get; set; } = new();
}
