/*
 * Copies the details of an imported server onto the server row already created locally and places
 * that server in the named group. ApplyAsync reloads the server by id, overwrites the name, links
 * and reboot schedule, then resolves or creates the group. It saves once at the end, plus an
 * earlier save only for a new group. Every failure is logged and dropped, so the caller never sees
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Applies the details of an imported server onto the locally created server:
/// name, website, Discord, reboot schedule and the group assignment.
/// </summary>
public sealed class ServerImportDetailsApplier
{
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger _logger;

    public ServerImportDetailsApplier(IDatabaseContextRunner databaseRunner, ILogger logger)
    {
        _databaseRunner = databaseRunner;
        _logger = logger;
    }

    /// <summary>
    /// Copies the imported details onto the locally created server, resolving the
    /// group by name and creating it when it does not exist yet. Failures are logged
    /// and swallowed: a server that was added must not be reported as failed just
    /// because a detail could not be applied.
    /// </summary>
    public async Task ApplyAsync(int serverId, Server imported, string? groupName)
    {
        // A null import, or an id with no matching row, leaves everything untouched without
        // logging.
        if (imported == null) return;

        try
        {
            await _databaseRunner.ExecuteAsync(async db =>
            {
                var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                if (server == null) return;

                // Name only when a real one was exported: a name that is just the IP
                // would override the display name the user set in the import dialog.
                if (!string.IsNullOrWhiteSpace(imported.Name)
                    && imported.Name != imported.IpAddress)
                {
                    server.Name = imported.Name;
                }

                // Blank links are skipped so existing values stay. The reboot fields below are
                // copied even when empty or zero.
                if (!string.IsNullOrWhiteSpace(imported.WebsiteUrl))
                    server.WebsiteUrl = imported.WebsiteUrl;
                if (!string.IsNullOrWhiteSpace(imported.DiscordInvite))
                    server.DiscordInvite = imported.DiscordInvite;

                server.LastRebootAt = imported.LastRebootAt;
                server.RebootIntervalMinutes = imported.RebootIntervalMinutes;
                server.RebootBaseTimeLocal = imported.RebootBaseTimeLocal;
                server.ShowRebootAsCountdown = imported.ShowRebootAsCountdown;

                if (!string.IsNullOrWhiteSpace(groupName))
                {
                    // Matching trims the name and ignores case over all groups loaded into memory:
                    // " PvP " finds an existing "pvp", and a new group would be stored as "PvP".
                    var wanted = groupName.Trim();
                    var groups = await db.ServerGroups.ToListAsync();
                    var group = groups.FirstOrDefault(g =>
                        string.Equals(g.GroupName, wanted, StringComparison.OrdinalIgnoreCase));

                    if (group == null)
                    {
                        group = new ServerGroup
                        {
                            GroupName = wanted,
                            CreatedAt = DateTime.UtcNow,
                            UpdatedAt = DateTime.UtcNow
                        };
                        db.ServerGroups.Add(group);
                        // Saving the new group first fills in its generated Id, which the server
                        // then takes. A blank groupName leaves the server's group unchanged.
                        await db.SaveChangesAsync();
                        _logger.LogInformation("Created server group '{Group}' for the imported server", wanted);
                    }

                    server.GroupId = group.Id;
                }

                server.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            });
        }
        catch (Exception ex)
        {
            // Whatever throws inside the lambda ends here as a warning, and the method still
            // returns normally.
            _logger.LogWarning(ex, "Could not apply all imported details to server {ServerId}", serverId);
        }
    }
}
