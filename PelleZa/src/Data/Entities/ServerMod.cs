/*
 * One mod a saved server requires (ServerMods table), in the server's load order. Hash and
 * IsDependency are legacy columns that older databases still hold as NOT NULL.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelleZa.Data.Entities;

public class ServerMod
{
    [Key]
    public int Id { get; set; }

    public int ServerId { get; set; }
    public long WorkshopId { get; set; }

    [Required, MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    public uint ModHash { get; set; }

    [Required]
    public string Metadata { get; set; } = string.Empty;

    public int LoadOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    [Required]
    public string Hash { get; set; } = string.Empty;

    public bool IsDependency { get; set; }

    [ForeignKey(nameof(ServerId))]
    public virtual Server? Server { get; set; }
}
