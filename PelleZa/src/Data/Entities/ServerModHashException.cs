/*
 * A mod whose hash a server reports differently from the installed copy, accepted as matching
 * (ServerModHashExceptions table). Only one active row per server, mod and reported hash.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelleZa.Data.Entities;

public class ServerModHashException
{
    [Key]
    public int Id { get; set; }

    public int ServerId { get; set; }
    public long WorkshopId { get; set; }
    public uint ServerReportedHash { get; set; }
    public uint ActualModHash { get; set; }
    public DateTime FirstDetected { get; set; }
    public DateTime LastVerified { get; set; }
    public bool IsActive { get; set; } = true;
}
