/*
 * Keeps a per-server, per-mod record of accepted hash mismatches, where each row pairs the hash a
 * server reports with the hash of the installed mod. Rows are never deleted here. Each method
 * flips IsActive instead, so RecordExceptionAsync can revive an old pair rather than duplicate it.
 * IsKnownExceptionAsync answers whether an exact pair is currently accepted, and
 * RecordExceptionAsync writes one. The two Clear methods retire rows when the installed mod or the
 * server's reported hash changes. Every call does its query and save inside one
 * IDatabaseContextRunner.ExecuteAsync callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for managing server-mod-specific hash exceptions.
/// </summary>
public class ServerModHashExceptionService
{
    private readonly ILogger<ServerModHashExceptionService> _logger;
    private readonly IDatabaseContextRunner _database;

    public ServerModHashExceptionService(
        ILogger<ServerModHashExceptionService> logger,
        IDatabaseContextRunner database)
    {
        // Both dependencies are required, so a null fails construction at once with
        // ArgumentNullException instead of failing at first use.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Check if there's an active hash exception for this server-mod combination with these specific hashes.
    /// </summary>
    public async Task<bool> IsKnownExceptionAsync(
        int serverId,
        long workshopId,
        uint serverReportedHash,
        uint actualModHash)
    {
        // Returns true only when a row matches all four values and is active. An inactive row for
        // the same pair counts as unknown, so a retired exception has to be recorded again before
        // it counts.
        return await _database.ExecuteAsync(async db =>
        {
            return await db.ServerModHashExceptions
                .FirstOrDefaultAsync(e =>
                    e.ServerId == serverId &&
                    e.WorkshopId == workshopId &&
                    e.ServerReportedHash == serverReportedHash &&
                    e.ActualModHash == actualModHash &&
                    e.IsActive) != null;
        });
    }

    /// <summary>
    /// Record a new hash exception or update LastVerified if it exists.
    /// </summary>
    public async Task<ServerModHashException> RecordExceptionAsync(
        int serverId,
        long workshopId,
        uint serverReportedHash,
        uint actualModHash)
    {
        return await _database.ExecuteAsync(async db =>
        {
            // Unlike IsKnownExceptionAsync, this lookup ignores IsActive, so an inactive row for
            // the exact pair is found and reused instead of a duplicate row being added.
            var existing = await db.ServerModHashExceptions
                .FirstOrDefaultAsync(e =>
                    e.ServerId == serverId &&
                    e.WorkshopId == workshopId &&
                    e.ServerReportedHash == serverReportedHash &&
                    e.ActualModHash == actualModHash);

            if (existing != null)
            {
                // Reactivation keeps the row's original FirstDetected and refreshes only
                // LastVerified, and it is the only path for an existing row that writes a log
                // entry.
                if (!existing.IsActive)
                {
                    existing.IsActive = true;
                    existing.LastVerified = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                    _logger.LogInformation(
                        "Reactivated hash exception for Server {ServerId}, Mod {WorkshopId}: Server reports {ServerHash:X8}, actual is {ActualHash:X8}",
                        serverId, workshopId, serverReportedHash, actualModHash);
                }
                else
                {
                    // An already active pair just gets LastVerified refreshed and saved, with no
                    // log entry.
                    existing.LastVerified = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
                return existing;
            }

            // Deactivate any old exceptions for this server-mod pair with different actual hash
            var oldExceptions = await db.ServerModHashExceptions
                .Where(e => e.ServerId == serverId &&
                           e.WorkshopId == workshopId &&
                           e.ServerReportedHash == serverReportedHash &&
                           e.ActualModHash != actualModHash &&
                           e.IsActive)
                .ToListAsync();

            // Example: server 7 and mod 42 have an active row that reports A with actual B.
            // Recording A with actual C finds no exact match, so the A/B row is switched off here
            // and an A/C row is added, which leaves one active exception for that reported hash.
            foreach (var old in oldExceptions)
            {
                old.IsActive = false;
            }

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

            // The deactivations above and this insert are written by the same SaveChangesAsync
            // call.
            db.ServerModHashExceptions.Add(exception);
            await db.SaveChangesAsync();

            // Hashes are logged with the X8 format, as eight uppercase hex digits.
            _logger.LogInformation(
                "Recorded new hash exception for Server {ServerId}, Mod {WorkshopId}: Server reports {ServerHash:X8}, actual is {ActualHash:X8}",
                serverId, workshopId, serverReportedHash, actualModHash);

            return exception;
        });
    }

    /// <summary>
    /// Clear all exceptions for a mod when the mod itself is updated (actual hash changes).
    /// This should be called when the installed mod's hash changes.
    /// </summary>
    public async Task<int> ClearExceptionsForModUpdateAsync(long workshopId, uint oldHash, uint newHash)
    {
        // Retires every active exception for the mod on all servers, because each accepted pairing
        // was made against the previous installed files. oldHash and newHash are used only in the
        // log message.
        return await _database.ExecuteAsync(async db =>
        {
            var exceptions = await db.ServerModHashExceptions
                .Where(e => e.WorkshopId == workshopId && e.IsActive)
                .ToListAsync();

            foreach (var exception in exceptions)
            {
                exception.IsActive = false;
            }

            // When nothing was active, saving and logging are skipped and the method returns 0.
            if (exceptions.Count > 0)
            {
                await db.SaveChangesAsync();
                _logger.LogInformation(
                    "Cleared {Count} hash exceptions for mod {WorkshopId} due to update (old hash: {OldHash:X8}, new hash: {NewHash:X8})",
                    exceptions.Count, workshopId, oldHash, newHash);
            }

            return exceptions.Count;
        });
    }

    /// <summary>
    /// Clear exceptions for a specific server-mod combination when the server's reported hash changes.
    /// This should be called when the server config is updated to trigger a re-handshake.
    /// </summary>
    public async Task<int> ClearExceptionsForServerHashChangeAsync(int serverId, long workshopId, uint newServerReportedHash)
    {
        // Rows whose reported hash already equals newServerReportedHash stay active, so a call
        // with an unchanged hash retires nothing. Only the given server and mod are affected.
        return await _database.ExecuteAsync(async db =>
        {
            var exceptions = await db.ServerModHashExceptions
                .Where(e => e.ServerId == serverId && 
                           e.WorkshopId == workshopId && 
                           e.ServerReportedHash != newServerReportedHash &&
                           e.IsActive)
                .ToListAsync();

            foreach (var exception in exceptions)
            {
                exception.IsActive = false;
            }

            if (exceptions.Count > 0)
            {
                await db.SaveChangesAsync();
                _logger.LogInformation(
                    "Cleared {Count} hash exceptions for Server {ServerId}, Mod {WorkshopId} due to server hash change (new server hash: {NewHash:X8})",
                    exceptions.Count, serverId, workshopId, newServerReportedHash);
            }

            return exceptions.Count;
        });
    }

    /// <summary>
    /// Get all active exceptions for a server.
    /// </summary>
    public async Task<List<ServerModHashException>> GetActiveExceptionsForServerAsync(int serverId)
    {
        // Returns an empty list, never null, when the server has no active rows.
        return await _database.ExecuteAsync(async db =>
        {
            return await db.ServerModHashExceptions
                .Where(e => e.ServerId == serverId && e.IsActive)
                .ToListAsync();
        });
    }

    /// <summary>
    /// Get all active exceptions for a mod.
    /// </summary>
    public async Task<List<ServerModHashException>> GetActiveExceptionsForModAsync(long workshopId)
    {
        // Matches the mod on every server, so one workshop ID can yield several rows, one per
        // server and hash pair.
        return await _database.ExecuteAsync(async db =>
        {
            return await db.ServerModHashExceptions
                .Where(e => e.WorkshopId == workshopId && e.IsActive)
                .ToListAsync();
        });
    }
}
