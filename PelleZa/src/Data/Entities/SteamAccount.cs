/*
 * A Steam account known on this machine (SteamAccounts table); one of them is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PelleZa.Data.Entities;

public class SteamAccount
{
    [Key]
    public int Id { get; set; }

    public ulong SteamId { get; set; }

    [Required, MaxLength(128)]
    public string DisplayName { get; set; } = string.Empty;

    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public virtual ICollection<SteamAccountProfile> SteamAccountProfiles { get; set; } = [];
}
