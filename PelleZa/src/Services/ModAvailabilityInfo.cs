/*
 * Holds what is known about one workshop mod: the hash the server expects, the installed and
 * backup hashes, Steam and local update times, and the resulting status with its reason.
 */
using PelleZa.Services.Steam;

namespace PelleZa.Services;

public class ModAvailabilityInfo
{
    public ulong WorkshopId { get; set; }
    public string ModName { get; set; } = string.Empty;
    public string ServerModHash { get; set; } = string.Empty;
    public string? InstalledModHash { get; set; }
    public string? BackupHash { get; set; }
    public string? BackupPath { get; set; }
    public DateTime? SteamLastUpdated { get; set; }
    public DateTime? LocalLastUpdated { get; set; }
    public ModAvailabilityStatus Status { get; set; }
    public string Reason { get; set; } = string.Empty;
}
