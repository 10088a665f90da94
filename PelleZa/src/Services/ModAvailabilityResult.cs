/*
 * Gathers per-mod availability records into download, update and backup lists, and turns them into
 * counts and a one-line readable summary.
 */
using Microsoft.Extensions.Logging;
using SteamServerQuery;
using PelleZa.Services.Steam;

namespace PelleZa.Services;

public class ModAvailabilityResult
{
    public bool AreModsAvailable { get; set; }
    public List<ModAvailabilityInfo> ModsToDownload { get; set; } = new();
    public List<ModAvailabilityInfo> ModsToUpdate { get; set; } = new();
    public List<ModAvailabilityInfo> ModsFromBackups { get; set; } = new();
    /// <summary>
    /// Backup mods are left out of this count.
    /// </summary>
    public int TotalModsNeedingAction => ModsToDownload.Count + ModsToUpdate.Count;
    public string Summary
    {
        get
        {
            // When the flag is set, the lists are not consulted at all.
            if (AreModsAvailable)
                return "All mods are available for this server";
            var parts = new List<string>();
            if (ModsToDownload.Count > 0)
                parts.Add($"{ModsToDownload.Count} need downloading");
            if (ModsToUpdate.Count > 0)
                parts.Add($"{ModsToUpdate.Count} need updating");
            if (ModsFromBackups.Count > 0)
                parts.Add($"{ModsFromBackups.Count} available from backups");
            // For example, 2 downloads and 1 backup give "2 need downloading, 1 available from
            // backups". With the flag unset and all lists empty, an empty string is returned.
            return string.Join(", ", parts);
        }
    }
}
