/*
 * One key/value rule a saved server reported (ServerRules table).
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelleZa.Data.Entities;

public class ServerRule
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Rules are removed with their server by cascade delete; the (ServerId, Key) index is not
    /// unique, so the database lets one server hold the same key twice.
    /// </summary>
    public int ServerId { get; set; }

    [Required, MaxLength(128)]
    public string Key { get; set; } = string.Empty;

    [Required]
    public string Value { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    [ForeignKey(nameof(ServerId))]
    public virtual Server? Server { get; set; }
}
