/*
 * One setting (Settings table): global when SteamAccountId is null, otherwise for that Steam
 * account. Keys are unique within each scope.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelleZa.Data.Entities;

public class Settings
{
    [Key]
    public int Id { get; set; }

    public int? SteamAccountId { get; set; }

    [Required, MaxLength(128)]
    public string Key { get; set; } = string.Empty;

    [Required, MaxLength(512)]
    public string Value { get; set; } = string.Empty;

    [Required, MaxLength(256)]
    public string Description { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
