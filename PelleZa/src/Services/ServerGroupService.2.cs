/*
 * Manages server groups through a database context runner: every method passes a callback to
 * ExecuteAsync and works on the ServerGroups set inside it. Group id 1 is the default group. Two
 * methods insert it with that explicit id when it is missing, and deletion refuses that id
 * outright. Create and rename reject blank names and names already held by another group. Deletion
 * counts the servers and profile overrides that still point at a group and refuses while any
 * remain, and a separate query returns the ids of those referencing rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

public class ServerGroupService
{
    /// <summary>
    /// Every public method reaches the database only through this runner. The service keeps no
    /// context of its own between calls.
    /// </summary>
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ServerGroupService> _logger;

    public ServerGroupService(IDatabaseContextRunner databaseRunner, ILogger<ServerGroupService> logger)
    {
        // Both dependencies are required, so a null fails when the service is constructed rather
        // than at the first query.
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ServerGroup> GetDefaultServerGroupAsync()
    {
        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            var defaultGroup = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == 1);
            // If id 1 is missing, it is inserted with that explicit key and the name "Default" and
            // saved at once. Callers therefore always get a persisted group, never null.
            if (defaultGroup == null)
            {
                _logger.LogWarning("Default server group (ID 1) not found. This should have been seeded by migration.");
                defaultGroup = new ServerGroup
                {
                    Id = 1,
                    GroupName = "Default",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
                context.ServerGroups.Add(defaultGroup);
                await context.SaveChangesAsync();
            }
            return defaultGroup;
        });
    }

    public async Task<List<ServerGroup>> GetAllServerGroupsAsync()
    {
        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            // Groups come back sorted by name. An empty table yields an empty list, not null.
            return await context.ServerGroups.OrderBy(g => g.GroupName).ToListAsync();
        });
    }

    public async Task<ServerGroup?> GetServerGroupByIdAsync(int id)
    {
        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            // Returns null when no row has this id. This is the same lookup as GetGroupByIdAsync.
            return await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == id);
        });
    }

    /// <summary>
    /// Gets a server group by name
    /// </summary>
    public async Task<ServerGroup?> GetGroupByNameAsync(string groupName)
    {
        // A blank or whitespace-only name returns null without touching the database. The create
        // and rename methods throw for the same input instead.
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return null;
        }

        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            // Returns null when no group has exactly this name.
            return await context.ServerGroups.FirstOrDefaultAsync(g => g.GroupName == groupName);
        });
    }

    /// <summary>
    /// Gets a server group by ID
    /// </summary>
    public async Task<ServerGroup?> GetGroupByIdAsync(int groupId)
    {
        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            return await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == groupId);
        });
    }

    /// <summary>
    /// Creates a new server group
    /// </summary>
    public async Task<ServerGroup> CreateServerGroupAsync(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
        {
            throw new ArgumentException("Group name cannot be null or empty", nameof(groupName));
        }

        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            // If the name is already in use, an InvalidOperationException is raised before
            // anything is added to the context.
            var existing = await context.ServerGroups.FirstOrDefaultAsync(g => g.GroupName == groupName);
            if (existing != null)
            {
                throw new InvalidOperationException($"Server group '{groupName}' already exists");
            }

            var now = DateTime.UtcNow;
            // Id is left unset so the database assigns it. After SaveChangesAsync, EF Core writes
            // the generated key back onto the entity, which is why the log line below can show
            // group.Id.
            var group = new ServerGroup
            {
                GroupName = groupName,
                CreatedAt = now,
                UpdatedAt = now
            };

            context.ServerGroups.Add(group);
            await context.SaveChangesAsync();

            _logger.LogInformation("Created server group '{GroupName}' with ID {Id}", groupName, group.Id);
            return group;
        });
    }

    /// <summary>
    /// Updates a server group's name
    /// </summary>
    public async Task<ServerGroup> UpdateServerGroupAsync(int id, string newGroupName)
    {
        if (string.IsNullOrWhiteSpace(newGroupName))
        {
            throw new ArgumentException("Group name cannot be null or empty", nameof(newGroupName));
        }

        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            var group = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == id);
            // An unknown id throws rather than returning null, so the name check below only runs
            // for a group that exists.
            if (group == null)
            {
                throw new InvalidOperationException($"Server group with ID {id} not found");
            }

            // Check if another group with this name already exists
            var existing = await context.ServerGroups.FirstOrDefaultAsync(g => g.GroupName == newGroupName && g.Id != id);
            // Excluding the group's own id lets a rename to its current name succeed. For example,
            // renaming group 3 from "Web" to "Web" finds no other row, so only UpdatedAt changes.
            if (existing != null)
            {
                throw new InvalidOperationException($"Server group '{newGroupName}' already exists");
            }

            group.GroupName = newGroupName;
            group.UpdatedAt = DateTime.UtcNow;
            // Marks the loaded entity as modified, so the single save writes both the new name and
            // the new timestamp.
            context.ServerGroups.Update(group);
            await context.SaveChangesAsync();

            _logger.LogInformation("Updated server group ID {Id} to '{GroupName}'", id, newGroupName);
            return group;
        });
    }

    /// <summary>
    /// Deletes a server group. Only empty groups (no servers or profile overrides) can be deleted.
    /// </summary>
    public async Task<bool> DeleteServerGroupAsync(int id)
    {
        // Prevent deletion of default group (ID 1)
        if (id == 1)
        {
            // This refusal happens before any database access, so id 1 never reaches the queries
            // below.
            throw new InvalidOperationException("Cannot delete the default server group");
        }

        return await _databaseRunner.ExecuteAsync(async (context) =>
        {
            var group = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == id);

            // A missing group returns false instead of throwing, which lets callers tell "nothing
            // to delete" apart from a refused deletion.
            if (group == null)
            {
                _logger.LogWarning("Attempted to delete server group with ID {Id}, but it was not found", id);
                return false;
            }

            // Check if group is in use (safety check - should have been migrated first)
            var serverCount = await context.Servers.CountAsync(s => s.GroupId == id);
            var profileOverrideCount = await context.ServerGroupProfileOverrides
                .CountAsync(o => o.ServerGroupId == id);

            // This first count only logs a warning. The decision to refuse is made by the recount
            // inside the try block.
            if (serverCount > 0 || profileOverrideCount > 0)
            {
                _logger.LogWarning(
                    "Attempting to delete server group '{GroupName}' (ID {Id}) that still has {ServerCount} server(s) and {ProfileOverrideCount} profile override(s). This should have been migrated first.",
                    group.GroupName, id, serverCount, profileOverrideCount);
            }

            try
            {
                // Re-check after potential migration
                var remainingServerCount = await context.Servers.CountAsync(s => s.GroupId == id);
                var remainingProfileOverrideCount = await context.ServerGroupProfileOverrides
                    .CountAsync(o => o.ServerGroupId == id);

                // With one server and two overrides left, the message reads "Cannot delete server
                // group 'X': 1 server and 2 profile overrides still reference this group.
                // Migration may have failed."
                if (remainingServerCount > 0 || remainingProfileOverrideCount > 0)
                {
                    var errorMessage = $"Cannot delete server group '{group.GroupName}': ";
                    var reasons = new List<string>();
                    if (remainingServerCount > 0)
                        reasons.Add($"{remainingServerCount} server{(remainingServerCount == 1 ? "" : "s")}");
                    if (remainingProfileOverrideCount > 0)
                        reasons.Add($"{remainingProfileOverrideCount} profile override{(remainingProfileOverrideCount == 1 ? "" : "s")}");
                    errorMessage += string.Join(" and ", reasons) + " still reference this group. Migration may have failed.";

                    _logger.LogError(errorMessage);
                    // This exception is thrown inside the try and is not a DbUpdateException. The
                    // general catch below therefore logs it a second time and rethrows it
                    // unchanged.
                    throw new InvalidOperationException(errorMessage);
                }

                // Remove from context - EF will handle the deletion
                _logger.LogInformation("Removing server group '{GroupName}' (ID {Id}) from context", group.GroupName, id);
                // Remove only marks the entity for deletion. The row is deleted when
                // SaveChangesAsync runs, and a database failure at that point surfaces as
                // DbUpdateException.
                context.ServerGroups.Remove(group);
                _logger.LogInformation("Calling SaveChangesAsync for server group '{GroupName}' (ID {Id})", group.GroupName, id);
                await context.SaveChangesAsync();
                _logger.LogInformation("Successfully deleted server group '{GroupName}' (ID {Id})", group.GroupName, id);
                return true;
            }
            catch (DbUpdateException ex)
            {
                // Uses the inner exception's message when there is one and falls back to the outer
                // message otherwise. The type name falls back to "None".
                var innerExceptionMessage = ex.InnerException?.Message ?? ex.Message;
                var innerExceptionType = ex.InnerException?.GetType().Name ?? "None";
                _logger.LogError(ex,
                    "Database error while deleting server group '{GroupName}' (ID {Id}). Inner exception type: {InnerType}, Message: {InnerException}",
                    group.GroupName, id, innerExceptionType, innerExceptionMessage);

                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception details: {Details}", ex.InnerException.ToString());
                }

                // Wraps the failure in an InvalidOperationException and keeps the original as its
                // inner exception. An exception thrown from a catch block is not caught by the
                // sibling catch below, so this failure is logged only here.
                throw new InvalidOperationException(
                    $"Failed to delete server group '{group.GroupName}': {innerExceptionMessage}", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while deleting server group '{GroupName}' (ID {Id}): {Message}",
                    group.GroupName, id, ex.Message);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        });
    }

    /// <summary>
    /// Ensures the default server group exists (ID 1)
    /// </summary>
    public async Task EnsureDefaultServerGroupAsync()
    {
        await _databaseRunner.ExecuteAsync(async (context) =>
        {
            // This is the same create-if-missing step as GetDefaultServerGroupAsync, but it logs
            // at information level and returns nothing. When the group already exists, nothing is
            // written.
            var defaultGroup = await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == 1);
            if (defaultGroup == null)
            {
                _logger.LogInformation("Creating default server group...");
                var now = DateTime.UtcNow;
                defaultGroup = new ServerGroup
                {
                    Id = 1,
                    GroupName = "Default",
                    CreatedAt = now,
                    UpdatedAt = now
                };

                context.ServerGroups.Add(defaultGroup);
                await context.SaveChangesAsync();

                _logger.LogInformation("Default server group created successfully.");
            }
        });
    }

    /// <summary>
    /// Gets information about servers and profile overrides using a group
    /// </summary>
    public async Task<(int serverCount, List<int> serverIds, int profileOverrideCount, List<int> profileOverrideIds)> GetServerGroupUsageAsync(int groupId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async (context) =>
            {
                // Only ids are projected, so no full server entities are loaded. An unused group
                // yields zero counts and two empty lists.
                var servers = await context.Servers
                    .Where(s => s.GroupId == groupId)
                    .Select(s => s.Id)
                    .ToListAsync();

                var profileOverrides = await context.ServerGroupProfileOverrides
                    .Where(o => o.ServerGroupId == groupId)
                    .Select(o => o.Id)
                    .ToListAsync();

                // Each count is the length of the list beside it. For example, servers 4 and 7
                // with no overrides give (2, [4, 7], 0, []).
                return (servers.Count, servers, profileOverrides.Count, profileOverrides);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting server group usage for ID {Id}", groupId);
            // On any failure the error is logged and rethrown, so a failed lookup is never
            // reported as a group nobody uses.
            throw;
        }
    }
}
