/*
 * Keeps the table of server groups: it reads them by id, by name or as a name-sorted list, creates
 * and renames them with a duplicate-name check, and deletes them only when nothing references
 * them. Every method does its work inside a lambda passed to the injected database runner. No
 * state is shared between methods except the runner and the logger. Id 1 is the default group: two
 * methods insert it as "Default" when it is missing, and deletion refuses it outright.
 * GetServerGroupUsageAsync reports the server and override ids that would block a deletion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for managing server groups (CRUD operations)
/// </summary>
public class ServerGroupService
{
    /// <summary>
    /// All queries and saves go through this runner, and the service never holds a context of its
    /// own.
    /// </summary>
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ServerGroupService> _logger;

    public ServerGroupService(
        IDatabaseContextRunner databaseRunner,
        ILogger<ServerGroupService> logger)
    {
        // Both dependencies are checked here, so a null one fails at construction and not at the
        // first query.
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Get the default server group (ID = 1)
    /// </summary>
    public async Task<ServerGroup?> GetDefaultServerGroupAsync()
    {
        return await _databaseRunner.ExecuteAsync(async context =>
        {
            // The default is found by the fixed id 1, not by name, so renaming it keeps it the
            // default.
            var defaultGroup = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == 1);

            // When the row is absent, the method inserts it with the explicit id 1 and saves
            // instead of returning null. This is the same row that EnsureDefaultServerGroupAsync
            // creates.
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

    /// <summary>
    /// Get all server groups
    /// </summary>
    public async Task<List<ServerGroup>> GetAllServerGroupsAsync()
    {
        return await _databaseRunner.ExecuteAsync(async context =>
        {
            // The query does the sorting, so the order follows the database's comparison of
            // GroupName.
            return await context.ServerGroups
                .OrderBy(g => g.GroupName)
                .ToListAsync();
        });
    }

    /// <summary>
    /// Get server group by ID
    /// </summary>
    public async Task<ServerGroup?> GetServerGroupByIdAsync(int id)
    {
        return await _databaseRunner.ExecuteAsync(async context =>
        {
            return await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == id);
        });
    }

    /// <summary>
    /// Get server group by name
    /// </summary>
    public async Task<ServerGroup?> GetGroupByNameAsync(string groupName)
    {
        // Null, empty or whitespace-only names return null without touching the database. Other
        // names are matched exactly as given, with no trimming or case folding.
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return null;
        }

        return await _databaseRunner.ExecuteAsync(async context =>
        {
            return await context.ServerGroups
                .FirstOrDefaultAsync(g => g.GroupName == groupName);
        });
    }

    /// <summary>
    /// Get server group by ID (same as GetServerGroupByIdAsync for consistency)
    /// </summary>
    public async Task<ServerGroup?> GetGroupByIdAsync(int groupId)
    {
        // This runs the same query as GetServerGroupByIdAsync, and both return null when no row
        // has the id.
        return await _databaseRunner.ExecuteAsync(async context =>
        {
            return await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == groupId);
        });
    }

    /// <summary>
    /// Create a new server group
    /// </summary>
    public async Task<ServerGroup> CreateServerGroupAsync(string groupName)
    {
        // The name is validated before any database work, so a blank name throws ArgumentException
        // and no context is used.
        if (string.IsNullOrWhiteSpace(groupName))
        {
            throw new ArgumentException("Group name cannot be null or empty", nameof(groupName));
        }

        return await _databaseRunner.ExecuteAsync(async context =>
        {
            // Check if group with this name already exists
            var existingGroup = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.GroupName == groupName);

            // An existing row with the same name makes the method throw before anything is added.
            if (existingGroup != null)
            {
                throw new InvalidOperationException($"Server group '{groupName}' already exists");
            }

            // One timestamp is used for both fields, so a new group starts with CreatedAt equal to
            // UpdatedAt.
            var now = DateTime.UtcNow;
            var group = new ServerGroup
            {
                GroupName = groupName,
                CreatedAt = now,
                UpdatedAt = now
            };

            context.ServerGroups.Add(group);
            await context.SaveChangesAsync();

            // group.Id is read after SaveChangesAsync, which fills in the generated key; before
            // the save it is still 0.
            _logger.LogInformation("Created server group '{GroupName}' with ID {Id}", groupName, group.Id);
            return group;
        });
    }

    /// <summary>
    /// Update an existing server group
    /// </summary>
    public async Task<ServerGroup> UpdateServerGroupAsync(int id, string newGroupName)
    {
        if (string.IsNullOrWhiteSpace(newGroupName))
        {
            throw new ArgumentException("Group name cannot be null or empty", nameof(newGroupName));
        }

        return await _databaseRunner.ExecuteAsync(async context =>
        {
            var group = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == id);

            // Unlike the getters, a missing id throws here instead of returning null.
            if (group == null)
            {
                throw new InvalidOperationException($"Server group with ID {id} not found");
            }

            // Check if another group with this name already exists
            var existingGroup = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.GroupName == newGroupName && g.Id != id);

            // The name check skips the group's own id, so saving a group under its current name
            // succeeds, while taking another group's name throws.
            if (existingGroup != null)
            {
                throw new InvalidOperationException($"Server group '{newGroupName}' already exists");
            }

            // Only the name and UpdatedAt change; CreatedAt keeps its value.
            group.GroupName = newGroupName;
            group.UpdatedAt = DateTime.UtcNow;

            context.ServerGroups.Update(group);
            await context.SaveChangesAsync();

            _logger.LogInformation("Updated server group ID {Id} to '{GroupName}'", id, newGroupName);
            return group;
        });
    }

    /// <summary>
    /// Delete a server group (cannot delete if it's the default group)
    /// </summary>
    public async Task<bool> DeleteServerGroupAsync(int id)
    {
        // Id 1 is refused before any database work, whatever that group is currently named.
        if (id == 1)
        {
            throw new InvalidOperationException("Cannot delete the default server group");
        }

        return await _databaseRunner.ExecuteAsync(async context =>
        {
            var group = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == id);

            // A missing group is not an error: the method logs it and returns false, so true means
            // a row was removed.
            if (group == null)
            {
                _logger.LogWarning("Attempted to delete server group with ID {Id}, but it was not found", id);
                return false;
            }

            // Check if group has any servers or profile overrides
            var serverCount = await context.Servers.CountAsync(s => s.GroupId == id);
            var profileOverrideCount = await context.ServerGroupProfileOverrides.CountAsync(o => o.ServerGroupId == id);
            
            // This first count only logs a warning; the decision to block is made by the second
            // count inside the try.
            if (serverCount > 0 || profileOverrideCount > 0)
            {
                _logger.LogWarning(
                    "Attempting to delete server group '{GroupName}' (ID {Id}) that still has {ServerCount} server(s) and {ProfileOverrideCount} profile override(s). This should have been migrated first.",
                    group.GroupName, id, serverCount, profileOverrideCount);
            }

            // Check for any servers or overrides that might have been added between our checks and deletion
            try
            {
                var remainingServerCount = await context.Servers.CountAsync(s => s.GroupId == id);
                var remainingProfileOverrideCount = await context.ServerGroupProfileOverrides.CountAsync(o => o.ServerGroupId == id);
                
                // Any remaining reference makes the method throw. For example, 2 servers and 1
                // override give "Cannot delete server group 'X': 2 servers and 1 profile override
                // still reference this group. Migration may have failed."; with 1 server and no
                // overrides, the empty middle parts leave "1 server still reference".
                if (remainingServerCount > 0 || remainingProfileOverrideCount > 0)
                {
                    var error = $"Cannot delete server group '{group.GroupName}': " +
                              $"{(remainingServerCount > 0 ? $"{remainingServerCount} server{(remainingServerCount == 1 ? "" : "s")}" : "")}" +
                              $"{(remainingServerCount > 0 && remainingProfileOverrideCount > 0 ? " and " : "")}" +
                              $"{(remainingProfileOverrideCount > 0 ? $"{remainingProfileOverrideCount} profile override{(remainingProfileOverrideCount == 1 ? "" : "s")}" : "")} " +
                              $"still reference this group. Migration may have failed.";
                    _logger.LogError(error);
                    // This exception is caught by the general catch below, logged a second time
                    // and rethrown unchanged.
                    throw new InvalidOperationException(error);
                }

                _logger.LogInformation("Removing server group '{GroupName}' (ID {Id}) from context", group.GroupName, id);
                context.ServerGroups.Remove(group);
                
                _logger.LogInformation("Calling SaveChangesAsync for server group '{GroupName}' (ID {Id})", group.GroupName, id);
                // Remove only marks the row; the delete reaches the database here, and a failure
                // during the save surfaces as DbUpdateException.
                await context.SaveChangesAsync();
                
                _logger.LogInformation("Successfully deleted server group '{GroupName}' (ID {Id})", group.GroupName, id);
                return true;
            }
            catch (DbUpdateException ex)
            {
                // The inner exception's message is used when there is one. Without one, the outer
                // message is used and the type is logged as "None".
                var innerMessage = ex.InnerException?.Message ?? ex.Message;
                var errorType = ex.InnerException?.GetType().Name ?? "None";
                _logger.LogError(ex, "Database error while deleting server group '{GroupName}' (ID {Id}). Inner exception type: {InnerType}, Message: {InnerException}", 
                    group.GroupName, id, errorType, innerMessage);
                
                // Log the full exception chain
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception details: {Details}", ex.InnerException.ToString());
                }
                
                // Database failures leave the method as InvalidOperationException with the
                // original kept as the inner exception, the same type callers get from the
                // reference check.
                throw new InvalidOperationException($"Failed to delete server group '{group.GroupName}': {innerMessage}", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while deleting server group '{GroupName}' (ID {Id}): {Message}", 
                    group.GroupName, id, ex.Message);
                // A bare throw keeps the original stack trace.
                throw;
            }
        });
    }

    /// <summary>
    /// Ensure the default server group exists (with ID = 1)
    /// </summary>
    public async Task EnsureDefaultServerGroupAsync()
    {
        await _databaseRunner.ExecuteAsync(async context =>
        {
            // Only the fixed id 1 is checked; a group named "Default" under another id does not
            // count.
            var defaultGroup = await context.ServerGroups
                .FirstOrDefaultAsync(g => g.Id == 1);

            // Nothing is written when the row exists, so repeated calls add nothing.
            if (defaultGroup == null)
            {
                _logger.LogInformation("Creating default server group...");
                
                var now = DateTime.UtcNow;
                var group = new ServerGroup
                {
                    Id = 1,
                    GroupName = "Default",
                    CreatedAt = now,
                    UpdatedAt = now
                };

                context.ServerGroups.Add(group);
                await context.SaveChangesAsync();
                
                _logger.LogInformation("Default server group created successfully.");
            }
        });
    }

    /// <summary>
    /// Get information about what servers are using a group (for error messages)
    /// </summary>
    public async Task<(int ServerCount, List<int> ServerIds, int ProfileOverrideCount, List<int> ProfileOverrideIds)> GetServerGroupUsageAsync(int groupId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Two separate queries collect the ids of servers and of profile overrides that
                // point at the group. Each count is its list's length, so a count always matches
                // its list.
                var servers = await context.Servers
                    .Where(s => s.GroupId == groupId)
                    .Select(s => s.Id)
                    .ToListAsync();

                var profileOverrides = await context.ServerGroupProfileOverrides
                    .Where(o => o.ServerGroupId == groupId)
                    .Select(o => o.Id)
                    .ToListAsync();

                return (servers.Count, servers, profileOverrides.Count, profileOverrides);
            });
        }
        catch (Exception ex)
        {
            // Any failure is logged and rethrown, so a failed lookup is never reported as a group
            // nobody uses.
            _logger.LogError(ex, "Error getting server group usage for ID {Id}", groupId);
            throw;
        }
    }
}
