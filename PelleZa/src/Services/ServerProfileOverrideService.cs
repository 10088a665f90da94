/*
 * Reads and writes per-account profile overrides for single servers and for server groups, and
 * keeps the shared list of player names those overrides can use. Every public method passes a
 * lambda to the injected database runner, which supplies the context db. Most methods catch any
 * exception, log it and return an empty list, null, false or zero counts, so to a caller a failure
 * looks like an absent row. Player-name changes cascade. Renaming or deleting a name rewrites
 * server overrides found by PlayerNameId or by matching UsernameOverride text, and group overrides
 * found by text alone. Each of these writes goes out in a single SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services
{
    /// <summary>
    /// Service for managing server-specific profile overrides
    /// </summary>
    public class ServerProfileOverrideService
    {
        /// <summary>
        /// Receives the error, warning and information entries that the methods below write.
        /// </summary>
        private readonly ILogger<ServerProfileOverrideService> _logger;
        /// <summary>
        /// Runs each query or save. The class keeps no context of its own, so every method works
        /// only on the db its lambda receives.
        /// </summary>
        private readonly IDatabaseContextRunner _database;

        public ServerProfileOverrideService(ILogger<ServerProfileOverrideService> logger, IDatabaseContextRunner database)
        {
            // Both dependencies are checked here, so a missing registration fails when the service
            // is built rather than at the first query.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>
        /// Gets all server overrides for a specific server
        /// </summary>
        public async Task<List<ServerProfileOverride>> GetServerOverridesAsync(int serverId)
        {
            try
            {
                // The two Include calls load the related Steam account and player name with each
                // row, so callers can read them without another query. An override with no player
                // name leaves that navigation null.
                return await _database.ExecuteAsync(
                    async db => await db.ServerProfileOverrides
                        .Include(o => o.SteamAccount)
                        .Include(o => o.PlayerName)
                        .Where(o => o.ServerId == serverId)
                        .ToListAsync());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting server overrides for server {ServerId}", serverId);
                // A failed query returns an empty list, the same result as a server with no
                // overrides, so callers cannot tell the two apart.
                return [];
            }
        }

        /// <summary>
        /// Gets a specific override for a Steam account and server
        /// </summary>
        public async Task<ServerProfileOverride?> GetOverrideAsync(int steamAccountId, int serverId)
        {
            try
            {
                // Looks up the single row for this account and server. FirstOrDefaultAsync gives
                // null when none exists, and the catch below also returns null, so null means
                // either missing or failed.
                return await _database.ExecuteAsync(
                    async db => await db.ServerProfileOverrides
                        .Include(o => o.SteamAccount)
                        .Include(o => o.PlayerName)
                        .FirstOrDefaultAsync(o => o.SteamAccountId == steamAccountId && o.ServerId == serverId));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting override for Steam account {SteamAccountId} and server {ServerId}", steamAccountId, serverId);
                return null;
            }
        }

        /// <summary>
        /// Gets a specific group override for a Steam account and server group
        /// </summary>
        public async Task<ServerGroupProfileOverride?> GetGroupOverrideAsync(int steamAccountId, int groupId)
        {
            try
            {
                // Group counterpart of the lookup above; it loads the Steam account and the
                // ServerGroup instead of a player name.
                return await _database.ExecuteAsync(
                    async db => await db.ServerGroupProfileOverrides
                        .Include(o => o.SteamAccount)
                        .Include(o => o.ServerGroup)
                        .FirstOrDefaultAsync(o => o.SteamAccountId == steamAccountId && o.ServerGroupId == groupId));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting group override for Steam account {SteamAccountId} and group {GroupId}", steamAccountId, groupId);
                return null;
            }
        }

        /// <summary>
        /// Gets all group overrides for a specific Steam account and server group
        /// </summary>
        public async Task<List<ServerGroupProfileOverride>> GetGroupOverridesAsync(int steamAccountId, int groupId)
        {
            try
            {
                // Returns every row for the pair, most recently created first. No Include is used
                // here, so related entities are not loaded as they are in the single-row group
                // lookup.
                return await _database.ExecuteAsync(
                    async db => await db.ServerGroupProfileOverrides
                        .Where(o => o.SteamAccountId == steamAccountId && o.ServerGroupId == groupId)
                        .OrderByDescending(o => o.CreatedAt)
                        .ToListAsync());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting group overrides for Steam account {SteamAccountId} and group {GroupId}", steamAccountId, groupId);
                return [];
            }
        }

        /// <summary>
        /// Saves or updates a server group override
        /// </summary>
        public async Task<bool> SaveGroupOverrideAsync(int steamAccountId, int groupId, string? usernameOverride, string? profilePathOverride, int? playerNameId, ProfileTarget profileTarget = ProfileTarget.All)
        {
            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        // Upsert keyed on account and group. The existing row is looked up first,
                        // so a second save for the same pair updates that row instead of adding
                        // another.
                        var existingOverride = await db.ServerGroupProfileOverrides
                            .FirstOrDefaultAsync(o => o.SteamAccountId == steamAccountId && o.ServerGroupId == groupId);

                        if (existingOverride != null)
                        {
                            // Update existing override
                            existingOverride.UsernameOverride = usernameOverride;
                            // Every field is overwritten, so passing null clears an earlier
                            // username or path rather than keeping it.
                            existingOverride.ProfilePathOverride = profilePathOverride;
                            existingOverride.ProfileTarget = profileTarget;
                            // CreatedAt is left as it was on update; only UpdatedAt records the
                            // change.
                            existingOverride.UpdatedAt = DateTime.UtcNow;
                        }
                        else
                        {
                            // Create new override
                            var newOverride = new ServerGroupProfileOverride
                            {
                                SteamAccountId = steamAccountId,
                                ServerGroupId = groupId,
                                UsernameOverride = usernameOverride,
                                ProfilePathOverride = profilePathOverride,
                                ProfileTarget = profileTarget,
                                CreatedAt = DateTime.UtcNow,
                                UpdatedAt = DateTime.UtcNow
                            };
                            // Add only stages the row; nothing reaches the database until
                            // SaveChangesAsync below.
                            db.ServerGroupProfileOverrides.Add(newOverride);
                        }

                        // One save covers either branch. The method returns true only after the
                        // save completes, and any exception thrown here becomes false in the
                        // catch.
                        await db.SaveChangesAsync();
                        return true;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving group override for Steam account {SteamAccountId} and group {GroupId}", steamAccountId, groupId);
                return false;
            }
        }

        /// <summary>
        /// Saves or updates a server override
        /// </summary>
        public async Task<bool> SaveOverrideAsync(int steamAccountId, int serverId, string? usernameOverride, string? profilePathOverride, int? playerNameId, ProfileTarget profileTarget)
        {
            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        // Same upsert as the group version, keyed on account and server, except
                        // that the link to a player name is stored as well.
                        var existingOverride = await db.ServerProfileOverrides
                            .FirstOrDefaultAsync(o => o.SteamAccountId == steamAccountId && o.ServerId == serverId);

                        if (existingOverride != null)
                        {
                            // Update existing override
                            existingOverride.UsernameOverride = usernameOverride;
                            existingOverride.ProfilePathOverride = profilePathOverride;
                            // A null playerNameId removes any existing player name link, just as
                            // null strings clear the text fields.
                            existingOverride.PlayerNameId = playerNameId;
                            existingOverride.ProfileTarget = profileTarget;
                            existingOverride.UpdatedAt = DateTime.UtcNow;
                        }
                        else
                        {
                            // Create new override
                            var newOverride = new ServerProfileOverride
                            {
                                SteamAccountId = steamAccountId,
                                ServerId = serverId,
                                UsernameOverride = usernameOverride,
                                ProfilePathOverride = profilePathOverride,
                                PlayerNameId = playerNameId,
                                ProfileTarget = profileTarget,
                                CreatedAt = DateTime.UtcNow,
                                UpdatedAt = DateTime.UtcNow
                            };
                            // New rows get the same time for CreatedAt and UpdatedAt, read at two
                            // separate moments.
                            db.ServerProfileOverrides.Add(newOverride);
                        }

                        // The assignments on a loaded row reach the database only through the
                        // context tracking that row, so the lookup and this save must use the same
                        // db.
                        await db.SaveChangesAsync();
                        return true;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving override for Steam account {SteamAccountId} and server {ServerId}", steamAccountId, serverId);
                return false;
            }
        }

        /// <summary>
        /// Deletes a server override
        /// </summary>
        public async Task<bool> DeleteOverrideAsync(int steamAccountId, int serverId)
        {
            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                {
                    // Remove works on an entity instance, so the row is loaded before it can be
                    // deleted.
                    var existingOverride = await db.ServerProfileOverrides
                        .FirstOrDefaultAsync(o => o.SteamAccountId == steamAccountId && o.ServerId == serverId);

                        // False is returned when no row exists for the pair and also, through the
                        // catch, when the delete fails.
                        if (existingOverride != null)
                        {
                            // Remove only marks the row; the following SaveChangesAsync deletes
                            // it, and true is returned only after that succeeds.
                            db.ServerProfileOverrides.Remove(existingOverride);
                            await db.SaveChangesAsync();
                            return true;
                        }

                        return false;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting override for Steam account {SteamAccountId} and server {ServerId}", steamAccountId, serverId);
                return false;
            }
        }

        /// <summary>
        /// Gets all available player names
        /// </summary>
        public async Task<List<PlayerName>> GetPlayerNamesAsync()
        {
            try
            {
                // Rows come back in the database's ordering of Name; on failure the list is empty.
                return await _database.ExecuteAsync(
                    async db => await db.PlayerNames
                        .OrderBy(p => p.Name)
                        .ToListAsync());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting player names");
                return [];
            }
        }

        /// <summary>
        /// Creates a new player name in the database
        /// </summary>
        public async Task<PlayerName?> CreatePlayerNameAsync(string name)
        {
            // Null, empty or whitespace-only input returns null before any database work. The
            // catch returns the same value on failure.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        // Check if a player name with this name already exists
                        var existingPlayerName = await db.PlayerNames
                            .FirstOrDefaultAsync(p => p.Name == name.Trim());

                        // Creating a name that already exists is not an error: the existing row is
                        // returned instead, so " Bob " yields the stored "Bob" row. Whether a
                        // difference in case counts as a match depends on the database collation.
                        if (existingPlayerName != null)
                        {
                            return existingPlayerName;
                        }

                        // The trimmed text is stored, the same text the lookup above searched for,
                        // so later creates with padded input find this row.
                        var newPlayerName = new PlayerName
                        {
                            Name = name.Trim(),
                            CreatedAt = DateTime.UtcNow,
                            UpdatedAt = DateTime.UtcNow
                        };

                        // The new row is written by the save below and then returned, so callers
                        // receive the stored entity.
                        db.PlayerNames.Add(newPlayerName);
                        await db.SaveChangesAsync();

                        return newPlayerName;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating player name {Name}", name);
                return null;
            }
        }

        /// <summary>
        /// Updates a player name in the database
        /// </summary>
        public async Task<PlayerName?> UpdatePlayerNameAsync(int id, string newName)
        {
            // Invalid input throws ArgumentException here, outside the try, so it reaches the
            // caller without the error log below.
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentException("Player name cannot be null or empty", nameof(newName));
            }

            // Names longer than 24 characters are rejected before any database access.
            if (newName.Length > 24)
            {
                throw new ArgumentException("Player name must be 24 characters or less", nameof(newName));
            }

            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        var playerName = await db.PlayerNames
                            .FirstOrDefaultAsync(p => p.Id == id);

                        // An unknown ID returns null with a warning instead of throwing, unlike
                        // the duplicate-name case below.
                        if (playerName == null)
                        {
                            _logger.LogWarning("Player name with ID {Id} not found for update", id);
                            return null;
                        }

                        // The old text is captured before the assignment because the override
                        // updates below find rows by it.
                        var oldName = playerName.Name;
                        var trimmedNewName = newName.Trim();
                        
                        // Check if another player name with the new name already exists
                        var existingPlayerName = await db.PlayerNames
                            .FirstOrDefaultAsync(p => p.Name == trimmedNewName && p.Id != id);
                        
                        // The p.Id != id filter lets a row keep its own name, so renaming "Bob" to
                        // " Bob " is not a duplicate. The exception thrown here is logged and
                        // rethrown by the catch, and nothing is saved.
                        if (existingPlayerName != null)
                        {
                            throw new InvalidOperationException($"Player name '{trimmedNewName}' already exists");
                        }

                        playerName.Name = trimmedNewName;
                        playerName.UpdatedAt = DateTime.UtcNow;
                        
                        // Update all profile overrides that reference this player name
                        if (!string.IsNullOrEmpty(oldName) && oldName != trimmedNewName)
                        {
                            // Update server overrides that use the PlayerNameId or match the old username
                            var affectedOverrides = await db.ServerProfileOverrides
                                .Where(o => o.UsernameOverride == oldName && (o.PlayerNameId == null || o.PlayerNameId == id))
                                .ToListAsync();
                                
                            // Example: renaming ID 5 from "Bob" to "Rob" changes server overrides
                            // whose username is "Bob" and whose PlayerNameId is null or 5, and the
                            // unlinked ones are also linked to 5. A "Bob" override linked to ID 7
                            // keeps its text. An override linked to 5 under some other username is
                            // not touched.
                            foreach (var @override in affectedOverrides)
                            {
                                @override.UsernameOverride = trimmedNewName;
                                if (@override.PlayerNameId == null)
                                {
                                    @override.PlayerNameId = id;
                                }
                                @override.UpdatedAt = DateTime.UtcNow;
                            }
                            
                            // Update server group overrides
                            var affectedGroupOverrides = await db.ServerGroupProfileOverrides
                                .Where(o => o.UsernameOverride == oldName)
                                .ToListAsync();
                                
                            // Group overrides are matched on text only, so every group row whose
                            // username equals the old text is renamed.
                            foreach (var groupOverride in affectedGroupOverrides)
                            {
                                groupOverride.UsernameOverride = trimmedNewName;
                                groupOverride.UpdatedAt = DateTime.UtcNow;
                            }
                            
                            _logger.LogInformation("Updated {ServerCount} server overrides and {GroupCount} group overrides from '{OldName}' to '{NewName}'", 
                                affectedOverrides.Count, affectedGroupOverrides.Count, oldName, trimmedNewName);
                        }

                        // The name change and all override edits are written by this one
                        // SaveChangesAsync, which EF Core runs in a single transaction by default.
                        // Either all of them are stored or none are.
                        db.PlayerNames.Update(playerName);
                        await db.SaveChangesAsync();

                        _logger.LogInformation("Updated player name ID {Id} from '{OldName}' to '{NewName}'", 
                            id, oldName, trimmedNewName);

                        return playerName;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating player name {Id} to {Name}", id, newName);
                // Unlike the other methods, failures after validation are logged and then
                // rethrown, so callers see the duplicate-name InvalidOperationException and any
                // database error.
                throw;
            }
        }

        /// <summary>
        /// Gets the count of profile overrides that would be affected by deleting a player name
        /// </summary>
        public async Task<(int ServerOverrideCount, int GroupOverrideCount)> GetPlayerNameUsageAsync(int playerNameId)
        {
            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        // Get the player name text to also check username-only usage
                        var playerName = await db.PlayerNames.FirstOrDefaultAsync(p => p.Id == playerNameId);
                        // A missing ID leaves the text null, so only the by-ID count is taken and
                        // the group count stays zero.
                        var playerNameText = playerName?.Name;
                        
                        // Count server overrides linked to this player name by ID
                        var serverOverrideCount = await db.ServerProfileOverrides
                            .CountAsync(o => o.PlayerNameId == playerNameId);

                        // Count server overrides that match by username but are not linked to this player name
                        var usernameOnlyCount = 0;
                        if (!string.IsNullOrEmpty(playerNameText))
                        {
                            // The second condition leaves out rows already linked to this ID, so
                            // no row is counted twice. Example: ID 5 named "Bob", with two rows
                            // linked to 5, one unlinked "Bob" row and one "Bob" row linked to 7,
                            // gives a server count of 2 + 2 = 4.
                            usernameOnlyCount = await db.ServerProfileOverrides
                                .CountAsync(o => o.UsernameOverride == playerNameText && (o.PlayerNameId == null || o.PlayerNameId != playerNameId));
                        }
                        
                        // Count group overrides using this player name (by matching name since they don't have PlayerNameId)
                        var groupOverrideCount = string.IsNullOrEmpty(playerNameText) ? 0 : await db.ServerGroupProfileOverrides
                            .CountAsync(o => o.UsernameOverride == playerNameText);
                        
                        // The first tuple item adds the two server counts. These are the same
                        // server and group rows DeletePlayerNameAsync would change for this ID.
                        // Nothing is modified here.
                        return (serverOverrideCount + usernameOnlyCount, groupOverrideCount);
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting player name usage for ID {Id}", playerNameId);
                // (0, 0) on failure cannot be told apart from a name that is unused.
                return (0, 0);
            }
        }

        /// <summary>
        /// Deletes a player name from the database with optional migration
        /// </summary>
        public async Task<bool> DeletePlayerNameAsync(int id, int? migrateToPlayerNameId = null)
        {
            try
            {
                return await _database.ExecuteAsync(
                    async db =>
                    {
                        var playerName = await db.PlayerNames.FirstOrDefaultAsync(p => p.Id == id);
                        // Deleting an unknown ID returns false with a warning and changes nothing.
                        if (playerName == null)
                        {
                            _logger.LogWarning("Player name with ID {Id} not found for deletion", id);
                            return false;
                        }

                        // Get the text of the player name being deleted for username-only overrides
                        var playerNameText = playerName.Name;
                        // Stays null when no migration ID is given, the ID matches no row or it is
                        // this name's own ID. The loops below treat these cases as clearing.
                        string? newPlayerNameText = null;
                        // A migration target equal to the name being deleted is ignored, since
                        // that row is about to be removed.
                        if (migrateToPlayerNameId.HasValue && migrateToPlayerNameId.Value != id)
                        {
                            var newPlayerName = await db.PlayerNames.FirstOrDefaultAsync(p => p.Id == migrateToPlayerNameId.Value);
                            if (newPlayerName != null)
                            {
                                newPlayerNameText = newPlayerName.Name;
                            }
                        }

                        // Update any existing server overrides that reference this player name
                        var serverOverridesById = await db.ServerProfileOverrides.Where(o => o.PlayerNameId == id).ToListAsync();
                        // Overrides linked by ID keep their username text unchanged; only the link
                        // moves to the migration target, or is cleared when none is found.
                        foreach (var serverOverride in serverOverridesById)
                        {
                            serverOverride.PlayerNameId = newPlayerNameText != null ? migrateToPlayerNameId : null; // Migrate to new player name or clear if none found
                            serverOverride.UpdatedAt = DateTime.UtcNow;
                        }

                        // Also update server overrides that use this name as username without PlayerNameId
                        if (!string.IsNullOrEmpty(playerNameText))
                        {
                            // Rows matched by text can carry any PlayerNameId or none. For
                            // example, a "Bob" override linked to ID 7 is also rewritten here, its
                            // link moving to the target or being cleared.
                            var serverOverridesByName = await db.ServerProfileOverrides
                                .Where(o => o.UsernameOverride == playerNameText)
                                .ToListAsync();
                            
                            foreach (var serverOverride in serverOverridesByName)
                            {
                                // Rows already handled by the ID loop are skipped, so their
                                // username text stays unchanged; Contains compares against the
                                // list loaded above.
                                if (!serverOverridesById.Contains(serverOverride))
                                {
                                    // Example: deleting ID 5 "Bob" with migration to ID 7 "Ann"
                                    // turns an unlinked "Bob" override into username "Ann" linked
                                    // to 7. Without a valid target both fields become null,
                                    // removing the username override.
                                    if (migrateToPlayerNameId.HasValue && !string.IsNullOrEmpty(newPlayerNameText))
                                    {
                                        serverOverride.UsernameOverride = newPlayerNameText;
                                        serverOverride.PlayerNameId = migrateToPlayerNameId;
                                    }
                                    else
                                    {
                                        serverOverride.UsernameOverride = null;
                                        serverOverride.PlayerNameId = null;
                                    }
                                    serverOverride.UpdatedAt = DateTime.UtcNow;
                                }
                            }
                        }

                        // Update any existing group overrides that use this player name
                        if (!string.IsNullOrEmpty(playerNameText))
                        {
                            // Group rows follow the same rule by text only: they get the target's
                            // name, or null when there is no valid target.
                            var groupOverridesByName = await db.ServerGroupProfileOverrides
                                .Where(o => o.UsernameOverride == playerNameText)
                                .ToListAsync();
                                
                            foreach (var groupOverride in groupOverridesByName)
                            {
                                if (migrateToPlayerNameId.HasValue && !string.IsNullOrEmpty(newPlayerNameText))
                                {
                                    groupOverride.UsernameOverride = newPlayerNameText;
                                }
                                else
                                {
                                    groupOverride.UsernameOverride = null;
                                }
                                groupOverride.UpdatedAt = DateTime.UtcNow;
                            }
                        }

                        // Delete the player name
                        db.PlayerNames.Remove(playerName);
                        // All link changes, text rewrites and the removal are saved in this one
                        // call, which EF Core runs in a single transaction by default. A failure
                        // leaves the name and its overrides as they were and returns false.
                        await db.SaveChangesAsync();

                        // playerName.Name is still readable after the removal because the entity
                        // object stays in memory.
                        _logger.LogInformation("Deleted player name '{Name}' (ID {Id})", playerName.Name, id);
                        return true;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting player name {Id}", id);
                return false;
            }
        }
    }
}
