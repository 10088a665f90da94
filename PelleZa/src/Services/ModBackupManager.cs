/*
 * Keeps copies of mod folders on disk and tracks each copy as a ModBackup record in the database
 * reached through IDatabaseContextRunner, with the root folder, retention days, per-mod limit and
 * on/off switch taken from BackupSettings. CreateBackupAsync copies a source tree into a folder
 * for each mod and content hash and adds a record. The delete, cleanup, orphan, move and clean-all
 * methods change both the folder tree and the records: they usually delete or move folders inside
 * one database callback, drop or edit the tracked entities as they go, and save once at the end.
 * The retention overload of CleanupOldBackupsAsync runs the per-mod limit pass right after its age
 * pass. Nearly every public method catches exceptions, logs them and returns a neutral value
 * (false, 0, null, an empty list or a failure result) instead of throwing, so callers see failures
 * only through those values and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.DataContracts;

namespace PelleZa.Services;

/// <summary>
/// Manages mod backups including automatic cleanup and restoration
/// </summary>
public class ModBackupManager(
    ILogger<ModBackupManager> logger,
    IDatabaseContextRunner database,
    BackupSettings backupSettings
)
{
    /// <summary>
    /// The primary constructor parameters are checked for null once, here, so a missing dependency
    /// throws ArgumentNullException when the manager is built rather than at its first use.
    /// </summary>
    private readonly ILogger<ModBackupManager> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly IDatabaseContextRunner _database = database ?? throw new ArgumentNullException(nameof(database));
    private readonly BackupSettings _backupSettings = backupSettings ?? throw new ArgumentNullException(nameof(backupSettings));

    /// <summary>
    /// Creates a backup of a mod
    /// </summary>
    /// <param name="workshopId">Workshop ID of the mod</param>
    /// <param name="sourcePath">Source path of the mod files</param>
    /// <param name="modHash">Hash of the mod content</param>
    /// <param name="reason">Reason for the backup</param>
    /// <param name="copyInsteadOfMove">If true, the backup is recorded as a copy rather than a move</param>
    /// <returns>BackupResult with success status and backup path</returns>
    public async Task<BackupResult> CreateBackupAsync(long workshopId, string sourcePath, uint modHash, string reason = "Manual backup", bool copyInsteadOfMove = false)
    {
        // The catch blocks below turn file system errors into failure results by type.
        // DirectoryNotFoundException derives from IOException, so its block must stay above the
        // IOException block or it would never be reached.
        try
        {
            // With backups switched off, the result is "skipped", not a failure, and neither the
            // source folder nor the database is touched.
            if (!_backupSettings.EnableBackups)
            {
                _logger.LogInformation("Backups are disabled, skipping backup for mod {WorkshopId}", workshopId);
                return BackupResult.CreateSkipped("Backups are disabled");
            }

            // The missing source is reported as a failure before any backup folder is created.
            if (!Directory.Exists(sourcePath))
            {
                _logger.LogError("Source mod directory does not exist: {SourcePath}", sourcePath);
                return BackupResult.CreateFailure("Source directory does not exist: " + sourcePath);
            }

            // The folder is the backup root, then the workshop id, then the hash as eight
            // uppercase hex digits. For example, workshop 123 and hash 255 give root/123/000000FF,
            // so each distinct content of a mod gets its own folder and the same content always
            // maps to the same one.
            var backupDir = Path.Combine(_backupSettings.BackupDirectory, workshopId.ToString(), $"{modHash:X8}");

            // CreateDirectory also creates the missing root and workshop folders, and it does
            // nothing if the folder already exists.
            Directory.CreateDirectory(backupDir);

            // A folder with at least one file anywhere below it and a record for this mod and hash
            // counts as an existing backup, and success is returned without copying or adding a
            // database record. A folder without a record, for example one left by an earlier
            // failed copy, is filled again.
            var existingRecord = await FindBackupByHashAsync(workshopId, modHash);
            if (existingRecord != null && Directory.Exists(backupDir) && Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories).Length > 0)
            {
                _logger.LogInformation("Backup already exists for mod {WorkshopId} with hash {Hash}", workshopId, modHash);
                return BackupResult.CreateSuccess(backupDir);
            }

            // Files are copied with overwrite on, so refilling a folder replaces files of the same
            // name, while files already there that the source lacks are left in place.
            await CopyDirectoryAsync(sourcePath, backupDir);
            
            // The size is measured on the copy, not on the source. If measuring fails,
            // GetDirectorySize logs the error and returns only what it summed up to that point.
            var backupSize = GetDirectorySize(backupDir);

            // The method always copies and never removes the source; copyInsteadOfMove only sets
            // MoveOperation on the record, as its inverse.
            var backup = new ModBackup
            {
                WorkshopId = workshopId,
                ModHash = modHash,
                BackupPath = backupDir,
                OriginalPath = sourcePath,
                CreatedAt = DateTime.UtcNow,
                IsActive = false,
                BackupSize = backupSize,
                MoveOperation = !copyInsteadOfMove
            };

            // Because success is returned even when this save fails, a later call with the same
            // mod and hash finds no record and copies into the same folder again.
            try
            {
                await _database.ExecuteAsync(async db =>
                {
                    db.ModBackups.Add(backup);
                    await db.SaveChangesAsync();
                });
            }
            catch (Exception dbEx)
            {
                // Database save failed, but files are already backed up
                // Log the error but don't fail the backup operation
                // The backup files exist and can be manually restored if needed
                _logger.LogWarning(dbEx, "Failed to save backup record to database for mod {WorkshopId}, but backup files were created successfully", workshopId);
            }

            // This success path and the early one above both return the same folder path, so a
            // caller cannot tell whether a new copy was made.
            _logger.LogInformation("Successfully created backup for mod {WorkshopId} with hash {Hash} at {BackupPath}",
                workshopId, modHash, backupDir);
            return BackupResult.CreateSuccess(backupDir);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied creating backup for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return BackupResult.CreateFailure($"Access denied creating backup: {ex.Message}");
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Directory not found creating backup for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return BackupResult.CreateFailure($"Directory not found: {ex.Message}");
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "IO error creating backup for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return BackupResult.CreateFailure($"IO error creating backup: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error creating backup for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return BackupResult.CreateFailure($"Unexpected error creating backup: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets all backups for a specific mod
    /// </summary>
    /// <param name="workshopId">Workshop ID of the mod</param>
    /// <returns>List of backups</returns>
    public async Task<IEnumerable<ModBackup>> GetBackupsForModAsync(long workshopId)
    {
        try
        {
            // Records come back newest first. On any error an empty list is returned, so an empty
            // result does not prove that the mod has no backups.
            return await _database.ExecuteAsync(async db =>
                await db.ModBackups
                    .Where(b => b.WorkshopId == workshopId)
                    .OrderByDescending(b => b.CreatedAt)
                    .ToListAsync());
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed getting backups for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return [];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error getting backups for mod {WorkshopId}: {Message}", workshopId, ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Gets a specific backup by ID
    /// </summary>
    /// <param name="backupId">Backup ID</param>
    /// <returns>Backup or null if not found</returns>
    public async Task<ModBackup?> GetBackupByIdAsync(int backupId)
    {
        try
        {
            // Null stands both for "no record with this id" and for a failed query; the error log
            // is the only way to tell the two apart.
            return await _database.ExecuteAsync(async db =>
                await db.ModBackups
                    .FirstOrDefaultAsync(b => b.Id == backupId));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed getting backup {BackupId}: {Message}", backupId, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error getting backup {BackupId}: {Message}", backupId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Finds a backup by workshop ID and hash
    /// </summary>
    /// <param name="workshopId">Workshop ID of the mod</param>
    /// <param name="modHash">Hash of the mod content</param>
    /// <returns>Backup or null if not found</returns>
    public async Task<ModBackup?> FindBackupByHashAsync(long workshopId, uint modHash)
    {
        try
        {
            // The query gives no order, so if several records share the same mod and hash, which
            // one is returned is up to the database.
            return await _database.ExecuteAsync(async db =>
                await db.ModBackups
                    .FirstOrDefaultAsync(b => b.WorkshopId == workshopId && b.ModHash == modHash));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed finding backup for mod {WorkshopId} with hash {Hash}: {Message}", workshopId, modHash, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error finding backup for mod {WorkshopId} with hash {Hash}: {Message}", workshopId, modHash, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deletes a backup
    /// </summary>
    /// <param name="backupId">Backup ID</param>
    /// <returns>True if successful</returns>
    public async Task<bool> DeleteBackupAsync(int backupId)
    {
        try
        {
            // The record is loaded first because its BackupPath is needed to find the folder to
            // delete.
            var backup = await GetBackupByIdAsync(backupId);
            if (backup == null)
            {
                _logger.LogWarning("Backup {BackupId} not found", backupId);
                return false;
            }

            // The folder is removed before the record. If the folder delete throws, the record
            // stays and false is returned; if the record removal fails afterwards, the folder is
            // already gone, and CleanupOrphanedBackupsAsync will later drop the record because its
            // folder is missing.
            if (Directory.Exists(backup.BackupPath))
            {
                Directory.Delete(backup.BackupPath, true);
            }

            // The entity passed to Remove was loaded through the earlier ExecuteAsync call in
            // GetBackupByIdAsync, not through this one.
            await _database.ExecuteAsync(async db =>
            {
                db.ModBackups.Remove(backup);
                await db.SaveChangesAsync();
            });

            _logger.LogInformation("Successfully deleted backup {BackupId} at {BackupPath}", backupId, backup.BackupPath);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied deleting backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Directory not found deleting backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "IO error deleting backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed deleting backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error deleting backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Cleans up old backups based on retention settings
    /// </summary>
    /// <returns>Number of backups cleaned up</returns>
    public async Task<int> CleanupOldBackupsAsync()
    {
        // Uses the configured retention; the overload below also runs the per-mod limit pass.
        return await CleanupOldBackupsAsync(_backupSettings.BackupRetentionDays);
    }

    /// <summary>
    /// Cleans up old backups older than the specified days
    /// </summary>
    /// <param name="retentionDays">Number of days to retain backups</param>
    /// <returns>Number of backups cleaned up</returns>
    public async Task<int> CleanupOldBackupsAsync(int retentionDays)
    {
        try
        {
            // CreatedAt is written as UtcNow, so the cutoff is taken in UTC as well. With 30 days,
            // records created more than 30 days before now are selected; with 0, every record
            // created before now is selected; a negative value moves the cutoff into the future,
            // so every record is selected.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
            var cleanedCount = 0;

            await _database.ExecuteAsync(async db =>
            {
                // Get old backups to delete
                var oldBackups = await db.ModBackups
                    .Where(b => b.CreatedAt < cutoffDate)
                    .ToListAsync();

                // A backup whose folder cannot be deleted keeps its record and is not counted, and
                // the loop goes on with the next backup.
                foreach (var backup in oldBackups)
                {
                    try
                    {
                        if (Directory.Exists(backup.BackupPath))
                        {
                            Directory.Delete(backup.BackupPath, true);
                        }
                        db.ModBackups.Remove(backup);
                        cleanedCount++;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogWarning(ex, "Access denied deleting old backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        _logger.LogWarning(ex, "Directory not found deleting old backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (IOException ex)
                    {
                        _logger.LogWarning(ex, "IO error deleting old backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Unexpected error deleting old backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                }

                // All removals are saved at once. If an exception leaves ExecuteAsync here, the
                // folders deleted above are already gone while their records remain, the per-mod
                // limit pass is skipped, and 0 is returned.
                await db.SaveChangesAsync();
            });

            // Also cleanup excess backups beyond maximum per mod
            await CleanupExcessBackupsAsync();

            // The count covers only the age pass; backups removed by CleanupExcessBackupsAsync are
            // not included.
            _logger.LogInformation("Cleaned up {Count} old backups", cleanedCount);
            return cleanedCount;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed during cleanup: {Message}", ex.Message);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during cleanup: {Message}", ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Validates a backup integrity
    /// </summary>
    /// <param name="backupId">Backup ID</param>
    /// <returns>True if backup is valid</returns>
    public async Task<bool> ValidateBackupAsync(int backupId)
    {
        try
        {
            // Checks run in order and stop at the first failure: the record exists, its folder
            // exists, mod.info sits directly in that folder, and the folder holds at least one
            // file at any depth.
            var backup = await GetBackupByIdAsync(backupId);
            if (backup == null)
            {
                return false;
            }

            if (!Directory.Exists(backup.BackupPath))
            {
                _logger.LogWarning("Backup directory does not exist: {BackupPath}", backup.BackupPath);
                return false;
            }

            // Only the top level of the backup folder is searched for mod.info; a copy with that
            // file in a subfolder counts as invalid.
            if (!File.Exists(Path.Combine(backup.BackupPath, "mod.info")))
            {
                _logger.LogWarning("Backup missing mod.info file: {BackupPath}", backup.BackupPath);
                return false;
            }

            if (Directory.GetFiles(backup.BackupPath, "*", SearchOption.AllDirectories).Length == 0)
            {
                _logger.LogWarning("Backup directory is empty: {BackupPath}", backup.BackupPath);
                return false;
            }

            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied validating backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Directory not found validating backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "IO error validating backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating backup {BackupId}: {Message}", backupId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Copies depth first: the files of each folder go first, then each subfolder is handled by a
    /// recursive call. Nothing inside is truly asynchronous, so the whole copy runs on the calling
    /// thread. Errors are not caught here and reach the catch blocks of CreateBackupAsync, leaving
    /// a partly filled folder behind.
    /// </summary>
    private async Task CopyDirectoryAsync(string sourceDir, string destDir)
    {
        var dir = new DirectoryInfo(sourceDir);
        // The subfolder list is taken from the source before anything is written to the
        // destination.
        var dirs = dir.GetDirectories();

        Directory.CreateDirectory(destDir);

        foreach (var file in dir.GetFiles())
        {
            var targetFilePath = Path.Combine(destDir, file.Name);
            // Overwrite is on, so a file that already exists at the target is replaced rather than
            // causing an IOException.
            file.CopyTo(targetFilePath, true);
        }

        foreach (var subDir in dirs)
        {
            var newDestDir = Path.Combine(destDir, subDir.Name);
            await CopyDirectoryAsync(subDir.FullName, newDestDir);
        }
    }

    /// <summary>
    /// Groups all records by workshop id, sorts each group newest first in memory, keeps the first
    /// MaxBackupsPerMod entries and deletes the folders and records of the rest. For example, with
    /// a limit of 3 and 5 backups of one mod, the 2 oldest are removed; with a limit of 0, every
    /// backup of every mod is removed.
    /// </summary>
    private async Task CleanupExcessBackupsAsync()
    {
        try
        {
            await _database.ExecuteAsync(async db =>
            {
                var mods = await db.ModBackups
                    .GroupBy(b => b.WorkshopId)
                    .ToListAsync();

                foreach (var modGroup in mods)
                {
                    var backups = modGroup.OrderByDescending(b => b.CreatedAt).ToList();
                    // Mods with no more backups than the limit are left alone.
                    if (backups.Count > _backupSettings.MaxBackupsPerMod)
                    {
                        var excessBackups = backups.Skip(_backupSettings.MaxBackupsPerMod);
                        foreach (var backup in excessBackups)
                        {
                            // As in the age pass, a backup whose folder cannot be deleted keeps
                            // its record, and the loop continues.
                            try
                            {
                                if (Directory.Exists(backup.BackupPath))
                                {
                                    Directory.Delete(backup.BackupPath, true);
                                }
                                db.ModBackups.Remove(backup);
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                _logger.LogWarning(ex, "Access denied deleting excess backup {BackupId}: {Message}", backup.Id, ex.Message);
                            }
                            catch (DirectoryNotFoundException ex)
                            {
                                _logger.LogWarning(ex, "Directory not found deleting excess backup {BackupId}: {Message}", backup.Id, ex.Message);
                            }
                            catch (IOException ex)
                            {
                                _logger.LogWarning(ex, "IO error deleting excess backup {BackupId}: {Message}", backup.Id, ex.Message);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Unexpected error deleting excess backup {BackupId}: {Message}", backup.Id, ex.Message);
                            }
                        }
                    }
                }

                // One save covers the removals of every mod. Errors are only logged, because the
                // caller, CleanupOldBackupsAsync, has already finished its own work and reports
                // only its own count.
                await db.SaveChangesAsync();
            });
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed during excess backup cleanup: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during excess backup cleanup: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Gets the total size of all backups
    /// </summary>
    /// <returns>Total size in bytes</returns>
    public async Task<long> GetTotalBackupSizeAsync()
    {
        try
        {
            // The total is read from disk for each record's folder and not from the stored
            // BackupSize. Records whose folder is missing add 0, and folders without a record are
            // not counted.
            long totalSize = 0;
            
            await _database.ExecuteAsync(async db =>
            {
                // All records are loaded before any folder is measured, so the callback holds the
                // database context for the whole scan of the disk.
                var backups = await db.ModBackups.ToListAsync();
                foreach (var backup in backups)
                {
                    if (Directory.Exists(backup.BackupPath))
                    {
                        try
                        {
                            totalSize += GetDirectorySize(backup.BackupPath);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error calculating size for backup {BackupId} at {BackupPath}",
                                backup.Id, backup.BackupPath);
                        }
                    }
                }
            });
            return totalSize;
        }
        catch (Exception ex)
        {
            // Any failure, including a failed query, gives 0, which looks the same as having no
            // backups at all.
            _logger.LogError(ex, "Error calculating total backup size");
            return 0;
        }
    }

    /// <summary>
    /// Cleans up orphaned backup records where directories no longer exist
    /// </summary>
    /// <returns>Number of orphaned records and directories cleaned up</returns>
    public async Task<(int orphanedRecords, int orphanedFiles)> CleanupOrphanedBackupsAsync()
    {
        // Runs two passes. First, records whose folder is missing are removed and saved. Then
        // every folder below the backup root is compared with the recorded paths, and folders with
        // no record that hold no files and are at least five minutes old are deleted. Folders that
        // still hold files are never deleted by this method.
        try
        {
            int orphanedDbRecords = 0;
            int orphanedFiles = 0;

            await _database.ExecuteAsync(async db =>
            {
                // Clean up orphaned database records
                var allBackups = await db.ModBackups.ToListAsync();
                foreach (var backup in allBackups)
                {
                    try
                    {
                        // Try multiple ways to check if directory exists (handles edge cases)
                        bool directoryExists = Directory.Exists(backup.BackupPath);
                        
                        // If Directory.Exists fails, try alternative methods
                        if (!directoryExists)
                        {
                            // Try with different path normalization
                            try
                            {
                                // If GetFullPath throws, the catch below keeps the result false,
                                // so the record is then treated as orphaned and removed.
                                var normalizedPath = Path.GetFullPath(backup.BackupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                directoryExists = Directory.Exists(normalizedPath);
                                
                                // Also try without trailing separator
                                if (!directoryExists)
                                {
                                    directoryExists = Directory.Exists(backup.BackupPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                                }
                            }
                            catch
                            {
                                // Keep original result
                            }
                        }
                        
                        // Check if the backup directory still exists
                        if (!directoryExists)
                        {
                            // Only remove if the directory is really missing
                            _logger.LogWarning("Removing orphaned backup record (directory missing): BackupId={BackupId}, WorkshopId={WorkshopId}, Hash={Hash}, Path={BackupPath}",
                                backup.Id, backup.WorkshopId, backup.ModHash.ToString("X8"), backup.BackupPath);
                            // Removal is only tracked here; it is written to the database by the
                            // single save below.
                            db.ModBackups.Remove(backup);
                            orphanedDbRecords++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only an exception raised outside the inner normalisation try, such as
                        // from the first Directory.Exists or the logging call, lands here, and it
                        // leaves the record in place.
                        _logger.LogWarning(ex, "Error checking backup path for BackupId={BackupId}, Path={BackupPath} - NOT removing from database",
                            backup.Id, backup.BackupPath);
                        // Don't remove if we can't check - might be a temporary access issue
                    }
                }

                // Records are removed before the folder scan starts, so the folders of records
                // dropped here no longer count as recorded in the second pass.
                await db.SaveChangesAsync();
            });

            // Clean up orphaned directories that no longer have database records
            // IMPORTANT: Only delete directories if they're completely empty AND weren't created recently
            // This prevents deleting backups that are being created or just created
            if (Directory.Exists(_backupSettings.BackupDirectory))
            {
                try
                {
                    // Every folder at every depth is listed, including the per-mod parent folders.
                    // Folders inside or above a recorded backup are skipped; the rest are judged
                    // by the empty and age rules.
                    var backupDirs = Directory.GetDirectories(_backupSettings.BackupDirectory, "*", SearchOption.AllDirectories);
                    
                    // A fresh callback reloads the paths, so only the records that survived the
                    // first pass are used.
                    await _database.ExecuteAsync(async db =>
                    {
                        // Get all valid backup paths from database in memory for fast lookup
                        var validPathsList = await db.ModBackups.Select(b => b.BackupPath).ToListAsync();
                        // Recorded paths are normalised the same way as the scanned folders (full
                        // path, trailing separators trimmed) and compared without regard to case.
                        // A path that cannot be normalised is left out of the set and so protects
                        // no folder.
                        var validPaths = validPathsList
                            .Select(dbPath =>
                            {
                                try
                                {
                                    return Path.GetFullPath(dbPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                }
                                catch
                                {
                                    return null;
                                }
                            })
                            .Where(p => p != null)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        
                        foreach (var backupDir in backupDirs)
                        {
                            try
                            {
                                // The scanned folder is normalised the same way so that the
                                // comparisons below compare like with like.
                                var normalizedDir = Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                
                                // For a recorded path root/123/000000FF, the folder root/123 is
                                // above a backup and root/123/000000FF/data is inside one; both
                                // are kept. The separator added to each prefix stops root/12 from
                                // counting as above root/123/....
                                var isInsideOrAboveBackup = validPaths.Any(p =>
                                    p!.StartsWith(normalizedDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                                    normalizedDir.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                                
                                // Only folders that are neither a recorded backup nor inside or
                                // above one go on to the empty-and-age test.
                                if (!validPaths.Contains(normalizedDir) && !isInsideOrAboveBackup)
                                {
                                    // Check if directory is completely empty AND old enough (not a backup in progress)
                                    try
                                    {
                                        var dirInfo = new DirectoryInfo(backupDir);
                                        var hasFiles = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Any();
                                        // CreationTime is local time, so it is compared with
                                        // DateTime.Now rather than UtcNow. A folder created at
                                        // 10:00 is treated as recent until 10:05.
                                        var isRecent = dirInfo.CreationTime > DateTime.Now.AddMinutes(-5); // Created in last 5 minutes
                                        
                                        // Only delete if it's completely empty AND old enough (not in progress)
                                        if (!hasFiles && !isRecent)
                                        {
                                            _logger.LogInformation("Removing orphaned empty backup directory (no database record): {BackupPath}", backupDir);
                                            // A folder with no files at any depth may still hold
                                            // empty subfolders, so it is deleted recursively. If
                                            // one of those subfolders comes later in backupDirs,
                                            // its checks throw and it is logged and skipped below.
                                            // orphanedFiles counts deleted folders, not files.
                                            Directory.Delete(backupDir, recursive: true);
                                            orphanedFiles++;
                                        }
                                        else if (hasFiles && !isRecent)
                                        {
                                            // Directory has files but no database record - might be orphaned, but don't delete
                                            // This could be a backup that's missing its database record
                                            _logger.LogWarning("Found backup directory with files but no database record (not recent): {BackupPath} - NOT deleting, manual review needed",
                                                backupDir);
                                        }
                                        else
                                        {
                                            // Reached for every recent folder, with or without
                                            // files; it is left for a later run.
                                            _logger.LogDebug("Skipping recent directory that might be in progress: {BackupPath}, IsEmpty={IsEmpty}, IsRecent={IsRecent}",
                                                backupDir, !hasFiles, isRecent);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors for one folder are logged and the scan moves on
                                        // to the next folder.
                                        _logger.LogWarning(ex, "Error checking directory info for {BackupPath} - skipping", backupDir);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Error processing backup directory {BackupPath}: {Message}", backupDir, ex.Message);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error scanning for orphaned backup directories");
                }
            }

            _logger.LogInformation("Cleaned up {OrphanedDbRecords} orphaned database records and {OrphanedFiles} orphaned directories",
                orphanedDbRecords, orphanedFiles);

            return (orphanedDbRecords, orphanedFiles);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up orphaned backups");
            return (0, 0);
        }
    }

    /// <summary>
    /// Gets the total count of backups
    /// </summary>
    /// <returns>Total number of backups</returns>
    public async Task<int> GetBackupCountAsync()
    {
        try
        {
            // Counts records only; it says nothing about whether their folders exist.
            return await _database.ExecuteAsync(async db =>
                await db.ModBackups.CountAsync());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting backup count");
            return 0;
        }
    }

    /// <summary>
    /// Moves all backups from one directory to another
    /// </summary>
    /// <param name="oldDirectory">Old backup directory</param>
    /// <param name="newDirectory">New backup directory</param>
    /// <returns>Number of backups moved</returns>
    public async Task<int> MoveBackupsToNewDirectoryAsync(string oldDirectory, string newDirectory)
    {
        try
        {
            // Without the old folder, no record is changed, even if some records point into it.
            if (!Directory.Exists(oldDirectory))
            {
                _logger.LogWarning("Old backup directory does not exist: {OldDirectory}", oldDirectory);
                return 0;
            }

            // The new root is created up front so that the parent folders created below have a
            // place to go.
            Directory.CreateDirectory(newDirectory);
            var movedCount = 0;

            await _database.ExecuteAsync(async db =>
            {
                // Paths are filtered in memory with a case-insensitive prefix match. A sibling
                // such as "C:\Backups2" also matches an old folder of "C:\Backups", and
                // GetRelativePath then turns that path into one that starts with "..", so such
                // backups are skipped below.
                var backups = (await db.ModBackups.ToListAsync())
                    .Where(b => b.BackupPath.StartsWith(oldDirectory, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var backup in backups)
                {
                    try
                    {
                        if (!Directory.Exists(backup.BackupPath))
                        {
                            _logger.LogWarning("Backup directory does not exist, skipping: {BackupPath}", backup.BackupPath);
                            continue;
                        }

                        // For an old root C:\Backups and a backup at C:\Backups\123\000000FF, the
                        // relative path is 123\000000FF and the new path becomes
                        // newDirectory\123\000000FF. A backup on another drive gives a rooted
                        // result and is skipped like one outside the old root.
                        var relativePath = Path.GetRelativePath(oldDirectory, backup.BackupPath);
                        if (relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativePath))
                        {
                            continue;
                        }
                        var newBackupPath = Path.Combine(newDirectory, relativePath);
                        // The workshop-level parent has to exist, because Directory.Move does not
                        // create the missing parents of its target.
                        var newParentDir = Path.GetDirectoryName(newBackupPath);
                        
                        if (!string.IsNullOrEmpty(newParentDir))
                        {
                            Directory.CreateDirectory(newParentDir);
                        }

                        // When the new path resolves to the current one, for example when both
                        // roots are the same folder, the backup is left alone, and it is neither
                        // moved nor counted.
                        if (string.Equals(
                                Path.GetFullPath(newBackupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                Path.GetFullPath(backup.BackupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // A folder already at the target is deleted along with all its contents,
                        // so the moved backup replaces it rather than being merged into it.
                        if (Directory.Exists(newBackupPath))
                        {
                            Directory.Delete(newBackupPath, true);
                        }

                        // Directory.Move cannot move a folder to another volume; the IOException
                        // that results is logged below, and the record keeps its old path.
                        Directory.Move(backup.BackupPath, newBackupPath);
                        
                        // Update the backup path in database
                        var oldPath = backup.BackupPath;
                        // Only the tracked entity is changed here; all new paths are written by
                        // the single save below. If that save fails, the folders have already
                        // moved while the records still point to the old places.
                        backup.BackupPath = newBackupPath;
                        movedCount++;
                        
                        _logger.LogInformation("Moved backup {BackupId} from {OldPath} to {NewPath}", backup.Id, oldPath, newBackupPath);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogWarning(ex, "Access denied moving backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        _logger.LogWarning(ex, "Directory not found moving backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (IOException ex)
                    {
                        _logger.LogWarning(ex, "IO error moving backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Unexpected error moving backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                }

                // Records not selected or skipped above are left unchanged by this save.
                await db.SaveChangesAsync();
            });

            // Remove any old mod parent directories that are now empty
            try
            {
                // Only the direct children of the old root are checked, and each one is removed
                // only if it has no subfolders and no files at all. A workshop folder still
                // holding an empty hash folder stays, and so does the old root itself.
                if (Directory.Exists(oldDirectory))
                {
                    var modDirs = Directory.GetDirectories(oldDirectory);
                    foreach (var modDir in modDirs)
                    {
                        try
                        {
                            var subDirs = Directory.GetDirectories(modDir);
                            var files = Directory.GetFiles(modDir, "*", SearchOption.AllDirectories);
                            if (subDirs.Length == 0 && files.Length == 0)
                            {
                                // A non-recursive delete also fails rather than removing anything
                                // if a file appears after the check above.
                                Directory.Delete(modDir, false);
                                _logger.LogInformation("Removed empty mod parent directory: {ModDir}", modDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error checking/removing mod parent directory: {ModDir}", modDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error cleaning up empty mod parent directories after move");
            }

            _logger.LogInformation("Moved {Count} backups from {OldDirectory} to {NewDirectory}", 
                movedCount, oldDirectory, newDirectory);
            return movedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving backups to new directory");
            return 0;
        }
    }

    /// <summary>
    /// Cleans all backups (deletes all backup records and directories)
    /// </summary>
    /// <returns>Number of backups deleted</returns>
    public async Task<int> CleanAllBackupsAsync()
    {
        try
        {
            int deletedCount = 0;

            // Every record is loaded and handled one at a time, so a failure on one backup does
            // not stop the others.
            await _database.ExecuteAsync(async db =>
            {
                var backups = await db.ModBackups.ToListAsync();

                foreach (var backup in backups)
                {
                    try
                    {
                        // Delete directory
                        if (Directory.Exists(backup.BackupPath))
                        {
                            // If the folder cannot be deleted for any reason other than
                            // DirectoryNotFoundException, its record stays and is not counted.
                            Directory.Delete(backup.BackupPath, true);
                        }

                        // Remove from database
                        db.ModBackups.Remove(backup);
                        deletedCount++;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogWarning(ex, "Access denied deleting backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        _logger.LogWarning(ex, "Directory not found deleting backup {BackupId}: {Message}", backup.Id, ex.Message);
                        // Still remove from database even if directory doesn't exist
                        db.ModBackups.Remove(backup);
                        // A folder that disappears between the Exists check and the delete still
                        // has its record removed and counted, since there is nothing left on disk
                        // to keep.
                        deletedCount++;
                    }
                    catch (IOException ex)
                    {
                        _logger.LogWarning(ex, "IO error deleting backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Unexpected error deleting backup {BackupId}: {Message}", backup.Id, ex.Message);
                    }
                }

                // One save writes all the removals; if it fails, the folders deleted above are
                // gone while their records remain.
                await db.SaveChangesAsync();
            });

            // Remove any remaining mod parent directories that are empty
            try
            {
                // Uses the current backup root from the settings, not the folders stored in the
                // records, so backups that were recorded under another root leave their parent
                // folders behind.
                if (Directory.Exists(_backupSettings.BackupDirectory))
                {
                    var modDirs = Directory.GetDirectories(_backupSettings.BackupDirectory);
                    foreach (var modDir in modDirs)
                    {
                        try
                        {
                            var subDirs = Directory.GetDirectories(modDir);
                            var files = Directory.GetFiles(modDir, "*", SearchOption.AllDirectories);
                            // Parents that still hold empty subfolders are kept; only a parent
                            // with nothing in it at any depth is removed.
                            if (subDirs.Length == 0 && files.Length == 0)
                            {
                                // Directory is empty, remove it
                                Directory.Delete(modDir, false);
                                _logger.LogInformation("Removed empty mod parent directory: {ModDir}", modDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error checking/removing mod parent directory: {ModDir}", modDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error cleaning up empty mod parent directories after cleanup");
            }

            _logger.LogInformation("Cleaned all backups: {Count} deleted", deletedCount);
            return deletedCount;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Database operation failed during clean all: {Message}", ex.Message);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during clean all: {Message}", ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Adds up the length of every file at any depth below the folder. On an error the error is
    /// logged and the sum so far is returned: 0 if the listing itself failed, or a partial total if
    /// a file vanished or could not be read during the loop.
    /// </summary>
    private long GetDirectorySize(string directoryPath)
    {
        long size = 0;
        try
        {
            var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                size += fileInfo.Length;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied calculating directory size: {DirectoryPath}", directoryPath);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Directory not found calculating size: {DirectoryPath}", directoryPath);
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "IO error calculating directory size: {DirectoryPath}", directoryPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error calculating directory size: {DirectoryPath}", directoryPath);
        }
        return size;
    }
}
