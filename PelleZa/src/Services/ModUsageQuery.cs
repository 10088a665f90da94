/*
 * Looks up, by workshop ID, the names of servers and of local launch profiles whose mod lists
 * contain that mod. It runs one joined query per table and returns both name lists together in a
 * Usage record.
 */
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;

namespace PelleZa.Services;

/// <summary>
/// Answers "which profiles reference this mod?". Returns the referencing server and
/// offline profile NAMES, not just a boolean, so callers can name them.
/// </summary>
public static class ModUsageQuery
{
    public sealed record Usage(IReadOnlyList<string> Servers, IReadOnlyList<string> OfflineProfiles)
    {
        public bool IsInUse => Servers.Count > 0 || OfflineProfiles.Count > 0;
    }

    public static async Task<Usage> FindAsync(WelvarenDbContext db, long workshopId, CancellationToken cancellationToken = default)
    {
        // Distinct collapses a server that lists the mod twice into one name, and the names come
        // back sorted.
        var servers = await db.ServerMods
            .Where(sm => sm.WorkshopId == workshopId)
            .Join(db.Servers, sm => sm.ServerId, s => s.Id, (sm, s) => s.Name)
            .Distinct()
            .OrderBy(n => n)
            .ToListAsync(cancellationToken);

        // Same shape as the server query, joined through LocalLaunchProfileId to get profile
        // names.
        var offline = await db.LocalLaunchProfileMods
            .Where(pm => pm.WorkshopId == workshopId)
            .Join(db.LocalLaunchProfiles, pm => pm.LocalLaunchProfileId, p => p.Id, (pm, p) => p.Name)
            .Distinct()
            .OrderBy(n => n)
            .ToListAsync(cancellationToken);

        return new Usage(servers, offline);
    }
}
