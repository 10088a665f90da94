/*
 * A named group of saved servers (ServerGroups table). Group 1 ("Default") and group 2 are seeded
 * at start-up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using PelleZa.Data.Enums;

namespace PelleZa.Data.Entities;

public class ServerGroup
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(128)]
    public string GroupName { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public FixModsBehavior? FixModsBehaviorOverride { get; set; }
    public bool AutoLaunchAfterFix { get; set; }

    public virtual ICollection<Server> Servers { get; set; } = [];
}
