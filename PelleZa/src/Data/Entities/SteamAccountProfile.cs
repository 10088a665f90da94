/*
 * The default DayZ profile of one Steam account (SteamAccountProfiles table, one row per account).
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelleZa.Data.Entities;

public class SteamAccountProfile
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// A unique index on this column keeps one profile per account, and deleting the account also
    /// deletes its profile.
    /// </summary>
    public int SteamAccountId { get; set; }

    [Required, MaxLength(512)]
    public string DefaultProfilePath { get; set; } = string.Empty;

    [Required, MaxLength(128)]
    public string DefaultUsername { get; set; } = string.Empty;

    /// <summary>
    /// New objects start with this set to true, so a row saved without touching it stores true.
    /// </summary>
    public bool UseEnhancedProfiles { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    [ForeignKey(nameof(SteamAccountId))]
    public virtual SteamAccount? SteamAccount { get; set; }
}
