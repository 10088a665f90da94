/*
 * Resolves what the launcher does with a server's outdated or missing mods (ask, update on its own,
 * or skip) and whether the game starts by itself after a fix. The server's own override wins; then
 * the override of the group the server sits in for this Steam account (its per-account placement,
 * else its saved group); without either the user is asked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Database;

namespace PelleZa.Services;

public class ModFixBehaviorService
{
    private readonly IDatabaseContextRunner _database;
    private readonly ILogger<ModFixBehaviorService> _logger;

    public ModFixBehaviorService(IDatabaseContextRunner database, ILogger<ModFixBehaviorService> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<FixModsBehavior> GetResolvedBehaviorAsync(Server server, int? steamAccountId)
    {
        if (server.FixModsBehaviorOverride is { } own)
            return own;
        ServerGroup? group = await GetEffectiveGroupAsync(server, steamAccountId).ConfigureAwait(false);
        return group?.FixModsBehaviorOverride ?? FixModsBehavior.Manual;
    }

    /// <summary>The auto-launch flag of the level whose behavior is in force (the server's when neither overrides).</summary>
    public async Task<bool> GetResolvedAutoLaunchAsync(Server server, int? steamAccountId)
    {
        if (server.FixModsBehaviorOverride.HasValue)
            return server.AutoLaunchAfterFix;
        ServerGroup? group = await GetEffectiveGroupAsync(server, steamAccountId).ConfigureAwait(false);
        return group?.FixModsBehaviorOverride.HasValue == true ? group.AutoLaunchAfterFix : server.AutoLaunchAfterFix;
    }

    private async Task<ServerGroup?> GetEffectiveGroupAsync(Server server, int? steamAccountId)
    {
        try
        {
            return await _database.ExecuteAsync(async db =>
            {
                int? placedIn = steamAccountId is int accountId
                    ? await db.ServerProfileOverrides.AsNoTracking()
                        .Where(o => o.SteamAccountId == accountId && o.ServerId == server.Id)
                        .Select(o => o.ServerGroupId)
                        .FirstOrDefaultAsync().ConfigureAwait(false)
                    : null;
                int groupId = placedIn ?? server.GroupId;
                return await db.ServerGroups.AsNoTracking().FirstOrDefaultAsync(g => g.Id == groupId).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the group of server {ServerId} for its mod fix behavior", server.Id);
            return null;
        }
    }
}
