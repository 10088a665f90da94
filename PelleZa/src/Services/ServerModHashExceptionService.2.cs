using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services
{
    /// <summary>
    /// Service for managing server-reported mod hash exceptions.
    /// Provides functionality to save, load, and clear hash exceptions.
    /// </summary>
    public class ServerModHashExceptionService
    {
        /// <summary>
        /// Comments the hash exception service, which keeps per-server, per-mod records of a
        /// server-reported hash paired with the real local hash; rows are deactivated rather than
        /// deleted so a later match can be reactivated.
        /// </summary>
        private readonly ILogger<ServerModHashExceptionService> _logger;
        private readonly IDatabaseContextRunner _database;

        /// <summary>
        /// Initializes a new instance of the ServerModHashExceptionService class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="database">Database context runner</param>
        public ServerModHashExceptionService(
            ILogger<ServerModHashExceptionService> logger,
            IDatabaseContextRunner database)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>
        /// Checks if a specific hash exception exists and is active.
        /// </summary>
        /// <param name="serverId">The server ID</param>
        /// <param name="workshopId">The mod workshop ID</param>
        /// <param name="serverReportedHash">The hash reported by the server</param>
        /// <param name="actualModHash">The actual calculated hash</param>
        /// <returns>True if an active exception exists</returns>
        public async Task<bool> IsKnownExceptionAsync(int serverId, long workshopId, uint serverReportedHash, uint actualModHash)
        {
            // A match needs all four keys plus IsActive, so a deactivated row or any hash pair
            // that differs in either value counts as unknown.
            return await _database.ExecuteAsync(async db =>
            {
                var exception = await db.ServerModHashExceptions
                    .FirstOrDefaultAsync(e => e.ServerId == serverId 
                        && e.WorkshopId == workshopId 
                        && e.ServerReportedHash == serverReportedHash 
                        && e.ActualModHash == actualModHash
                        && e.IsActive);

                return exception != null;
            });
        }

        /// <summary>
        /// Saves a new hash exception to the database.
        /// </summary>
        /// <param name="serverId">The server ID</param>
        /// <param name="workshopId">The mod workshop ID</param>
        /// <param name="serverReportedHash">The hash reported by the server</param>
        /// <param name="actualModHash">The actual calculated hash</param>
        /// <returns>The created exception entity</returns>
        public async Task<ServerModHashException> RecordExceptionAsync(int serverId, long workshopId, uint serverReportedHash, uint actualModHash)
        {
            // The lookup ignores IsActive on purpose, so a matching inactive row is revived
            // instead of a second row being inserted for the same four keys.
            return await _database.ExecuteAsync(async db =>
            {
                // Check if exception already exists
                var existing = await db.ServerModHashExceptions
                    .FirstOrDefaultAsync(e => e.ServerId == serverId 
                        && e.WorkshopId == workshopId 
                        && e.ServerReportedHash == serverReportedHash 
                        && e.ActualModHash == actualModHash);

                // Both branches refresh LastVerified and keep FirstDetected as it was, so the
                // original detection time survives any number of reactivations.
                if (existing != null)
                {
                    // Update existing exception
                    if (!existing.IsActive)
                    {
                        existing.IsActive = true;
                        existing.LastVerified = DateTime.UtcNow;
                        // A reactivation is the only update that is logged; a routine
                        // re-verification of an active row saves quietly to keep the log from
                        // repeating on every check.
                        await db.SaveChangesAsync();
                        
                        _logger.LogInformation("Reactivated hash exception for Server {ServerId}, Mod {WorkshopId}: Server reports {ServerHash:X8}, actual is {ActualHash:X8}",
                            serverId, workshopId, serverReportedHash, actualModHash);
                    }
                    else
                    {
                        // Update last verified timestamp
                        existing.LastVerified = DateTime.UtcNow;
                        await db.SaveChangesAsync();
                    }
                    
                    // The tracked entity from this context is returned with the flags and
                    // timestamps that were just saved.
                    return existing;
                }
                else
                {
                    // Create new exception
                    var exception = new ServerModHashException
                    {
                        ServerId = serverId,
                        WorkshopId = workshopId,
                        ServerReportedHash = serverReportedHash,
                        ActualModHash = actualModHash,
                        FirstDetected = DateTime.UtcNow,
                        LastVerified = DateTime.UtcNow,
                        IsActive = true
                    };

                    // The new row starts active with FirstDetected and LastVerified both set to
                    // the current UTC time.
                    db.ServerModHashExceptions.Add(exception);
                    await db.SaveChangesAsync();
                    
                    _logger.LogInformation("Recorded new hash exception for Server {ServerId}, Mod {WorkshopId}: Server reports {ServerHash:X8}, actual is {ActualHash:X8}",
                        serverId, workshopId, serverReportedHash, actualModHash);
                    
                    return exception;
                }
            });
        }

        /// <summary>
        /// Clears all exceptions for a specific mod that relate to a specific mod hash.
        /// This is called when a mod is updated because any new mod hash should clear exceptions for that mod.
        /// </summary>
        /// <param name="workshopId">The mod workshop ID</param>
        /// <param name="oldHash">The old mod hash value that's being updated</param>
        /// <param name="newHash">The new mod hash value that's being installed</param>
        /// <returns>The number of exceptions that were cleared</returns>
        public async Task<int> ClearExceptionsForModUpdateAsync(long workshopId, uint oldHash, uint newHash)
        {
            // The match is on ActualModHash only, across every server, so one local update
            // deactivates the exceptions of every server for that mod.
            return await _database.ExecuteAsync(async db =>
            {
                // Find exceptions that involve either the old hash or the new hash
                var exceptions = await db.ServerModHashExceptions
                    .Where(e => e.WorkshopId == workshopId 
                        && (e.ActualModHash == oldHash || e.ActualModHash == newHash)
                        && e.IsActive)
                    .ToListAsync();
                
                // Matching on the new hash as well deactivates older exceptions that had already
                // recorded the incoming hash as the real one, so none stays active once that hash
                // is installed.
                foreach (var exception in exceptions)
                {
                    exception.IsActive = false;
                }
                
                // SaveChangesAsync and the log run only when something changed; zero matches
                // returns 0 with no database write.
                if (exceptions.Count > 0)
                {
                    await db.SaveChangesAsync();
                    _logger.LogInformation("Cleared {Count} hash exceptions for mod {WorkshopId} due to update (old hash: {OldHash:X8}, new hash: {NewHash:X8})", 
                        exceptions.Count, workshopId, oldHash, newHash);
                }
                
                return exceptions.Count;
            });
        }

        /// <summary>
        /// Clears exceptions for a specific server and mod when the server reports a new hash.
        /// This is called when a server operator updates their mods and reports a new hash.
        /// </summary>
        /// <param name="serverId">The server ID</param>
        /// <param name="workshopId">The mod workshop ID</param>
        /// <param name="newServerReportedHash">The new hash reported by the server</param>
        /// <returns>The number of exceptions that were cleared</returns>
        public async Task<int> ClearExceptionsForServerHashChangeAsync(int serverId, long workshopId, uint newServerReportedHash)
        {
            // Only rows whose ServerReportedHash differs from the new value are deactivated, so
            // exceptions that already match the server's current report stay active.
            return await _database.ExecuteAsync(async db =>
            {
                var exceptions = await db.ServerModHashExceptions
                    .Where(e => e.ServerId == serverId 
                        && e.WorkshopId == workshopId
                        && e.ServerReportedHash != newServerReportedHash
                        && e.IsActive)
                    .ToListAsync();
                
                foreach (var exception in exceptions)
                {
                    exception.IsActive = false;
                }
                
                if (exceptions.Count > 0)
                {
                    await db.SaveChangesAsync();
                    _logger.LogInformation("Cleared {Count} hash exceptions for Server {ServerId}, Mod {WorkshopId} due to server hash change (new server hash: {NewHash:X8})", 
                        exceptions.Count, serverId, workshopId, newServerReportedHash);
                }
                
                return exceptions.Count;
            });
        }

        /// <summary>
        /// Gets all active exceptions for a specific server.
        /// </summary>
        /// <param name="serverId">The server ID</param>
        /// <returns>List of active exceptions for the server</returns>
        public async Task<List<ServerModHashException>> GetActiveExceptionsForServerAsync(int serverId)
        {
            // Both active-exception queries return a list, which is empty rather than null when
            // nothing matches.
            return await _database.ExecuteAsync(async db =>
            {
                return await db.ServerModHashExceptions
                    .Where(e => e.ServerId == serverId && e.IsActive)
                    .ToListAsync();
            });
        }

        /// <summary>
        /// Gets all active exceptions for a specific mod.
        /// </summary>
        /// <param name="workshopId">The mod workshop ID</param>
        /// <returns>List of active exceptions for the mod</returns>
        public async Task<List<ServerModHashException>> GetActiveExceptionsForModAsync(long workshopId)
        {
            return await _database.ExecuteAsync(async db =>
            {
                return await db.ServerModHashExceptions
                    .Where(e => e.WorkshopId == workshopId && e.IsActive)
                    .ToListAsync();
            });
        }
    }
}
