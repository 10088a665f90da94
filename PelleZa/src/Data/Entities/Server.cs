/*
 * A saved server (Servers table): its address, what the last query reported, and the user's
 * own settings for it. Column types follow the AddSeededData model and the columns SchemaUpgrader
 * adds later. QueueCount is only carried in memory from the last query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PelleZa.Data.Enums;
using PelleZa.Services;

namespace PelleZa.Data.Entities;

public class Server
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required, MaxLength(45)]
    public string IpAddress { get; set; } = string.Empty;

    public int GamePort { get; set; }
    public int QueryPort { get; set; }

    /// <summary>Servers added without a group land in the "Default" group (Id 1).</summary>
    public int GroupId { get; set; } = 1;

    public int? FavoriteOrder { get; set; }
    public bool IsFavorite { get; set; }
    public bool AllowNameOverride { get; set; }

    // Fields filled from the server query.
    public string Environment { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public string MapName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ServerTime { get; set; } = string.Empty;
    public string ServerVersion { get; set; } = string.Empty;
    public string Shard { get; set; } = string.Empty;
    public int MaxPlayers { get; set; }
    public int Ping { get; set; }
    public int PingMs { get; set; }
    public int PlayerCount { get; set; }
    public int Players { get; set; }
    public long GameId { get; set; }
    public long SteamId { get; set; }
    public bool External { get; set; }
    public bool FlePatching { get; set; }
    public bool HasBattleEye { get; set; }
    public bool IsOnline { get; set; }
    public bool IsPassworded { get; set; }
    public bool Modded { get; set; }
    public bool NeedDlc { get; set; }
    public bool PrivateHive { get; set; }
    public bool ThirdPerson { get; set; }
    public bool VacSecured { get; set; }
    public bool Whitelist { get; set; }
    public byte Visibility { get; set; }
    public float TimeAcceleration { get; set; }
    public float NightTimeAcceleration { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime LastModsUpdate { get; set; }
    public DateTime LastQueriedAt { get; set; }
    public DateTime? LastPlayed { get; set; }

    // Columns added by SchemaUpgrader.
    public DayZVersionType DayZVersionType { get; set; }
    public int QueryLatencyMs { get; set; }
    public DateTime? LastRebootAt { get; set; }
    public int? RebootIntervalMinutes { get; set; }

    /// <summary>Reboot base time of day as UTC "HH:mm".</summary>
    public string? RebootBaseTimeLocal { get; set; }

    public bool ShowRebootAsCountdown { get; set; }
    public string WebsiteUrl { get; set; } = string.Empty;
    public string DiscordInvite { get; set; } = string.Empty;
    public string AboutText { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ServerType { get; set; } = string.Empty;
    public bool UseDiscoverName { get; set; }
    public FixModsBehavior? FixModsBehaviorOverride { get; set; }
    public bool AutoLaunchAfterFix { get; set; }
    public int? DiscoveredServerId { get; set; }
    public bool TrackDiscoveryAddress { get; set; }
    public bool IsRoleplay { get; set; }
    public DateTime? WipeDate { get; set; }
    public DateTime? LastReachableAt { get; set; }
    public int RequiredDlcFlags { get; set; }

    /// <summary>Players waiting in the queue at the last query; not stored.</summary>
    [NotMapped]
    public int QueueCount { get; set; }

    [ForeignKey(nameof(GroupId))]
    public virtual ServerGroup? Group { get; set; }

    public virtual ICollection<ServerMod> ServerMods { get; set; } = [];

    public virtual ICollection<ServerRule> ServerRules { get; set; } = [];
}
