/*
 * A Steam account's player name and profile folder override for one saved server
 * (ServerProfileOverrides table, one row per account and server).
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelleZa.Data.Entities;

public class ServerProfileOverride
{
    [Key]
    public int Id { get; set; }

    public int SteamAccountId { get; set; }
    /// <summary>
    /// Together with SteamAccountId this forms a unique pair, so saving a second override for the
    /// same account and server fails; change the existing row instead.
    /// </summary>
    public int ServerId { get; set; }
    /// <summary>
    /// Optional: deleting the group sets this to null and keeps the override.
    /// </summary>
    public int? ServerGroupId { get; set; }
    public int? PlayerNameId { get; set; }

    [MaxLength(128)]
    public string? UsernameOverride { get; set; }

    [MaxLength(512)]
    public string? ProfilePathOverride { get; set; }

    public ProfileTarget ProfileTarget { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    [ForeignKey(nameof(SteamAccountId))]
    public virtual SteamAccount? SteamAccount { get; set; }

    [ForeignKey(nameof(ServerId))]
    public virtual Server? Server { get; set; }

    /// <summary>
    /// While any override points at a PlayerName, that name can't be deleted.
    /// </summary>
    [ForeignKey(nameof(PlayerNameId))]
    public virtual PlayerName? PlayerName { get; set; }

    [ForeignKey(nameof(ServerGroupId))]
    public virtual ServerGroup? ServerGroup { get; set; }
}
