/*
 * Works out whether the mods a server requires are usable locally, by checking the database, the
 * disk and stored backups. CheckModAvailabilityAsync loads the server's ServerMods rows and passes
 * each one, together with one shared database context, to CheckIndividualModAvailabilityAsync.
 * That method returns a status, and the caller sorts the mod into the download, update or backup
 * list by that status. For each mod, the check looks for an installed record and its directory,
 * then recomputes the hash and total size on disk. It compares these with the server's hash and
 * Steam's reported size, and on a mismatch tries a backup with the required hash, then the
 * known-exception service, then the Steam update flag. CompareModVersions classifies a mod by
 * comparing its local directory timestamp with the server's UpdatedAt.
 */
namespace PelleZa.Services;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data;
using PelleZa.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Services.Launcher;
using MediatR;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;

public class ModAvailabilityService : IModAvailabilityService
{
    private readonly ILogger<ModAvailabilityService> _logger;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly ModBackupManager _backupManager;
    private readonly IMediator _mediator;
    /// <summary>
    /// This service is optional. When it is null, the known-hash-exception step is skipped, and a
    /// hash mismatch with no backup falls straight through to the update-flag checks.
    /// </summary>
    private readonly ServerModHashExceptionService? _hashExceptionService;

    public ModAvailabilityService(
        ILogger<ModAvailabilityService> logger,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        ModBackupManager backupManager,
        IMediator mediator,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        // Every required dependency is null-checked here, so a missing registration fails at
        // construction rather than midway through a check.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
        _hashExceptionService = hashExceptionService;
    }

    public async Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking mod availability for server: {ServerName}", server.Name);

        var result = new ModAvailabilityResult();

        // One context is created per call and shared by every per-mod check in the loop below. It
        // is disposed when this method returns, so it must not be kept by the helper.
        using var context = _contextFactory.CreateDbContext();

        // Get all mods required by this server
        var requiredMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .ToListAsync(cancellationToken);

        // A server with no ServerMods rows counts as fully available and skips the per-mod disk
        // scanning entirely.
        if (!requiredMods.Any())
        {
            _logger.LogInformation("No mods required for server: {ServerName}", server.Name);
            result.AreModsAvailable = true;
            return Result.Success<ModAvailabilityResult, ModError>(result);
        }

        // Mods are checked one at a time, in the order the query returned them. Each check may
        // hash a whole directory and query the backup manager, so the cost grows with both mod
        // count and mod size.
        foreach (var serverMod in requiredMods)
        {
            var availabilityInfo = await CheckIndividualModAvailabilityAsync(serverMod, context, cancellationToken);

            switch (availabilityInfo.Status)
            {
                // Available mods are not added to any list, so the result only lists mods that
                // need some action.
                case ModAvailabilityStatus.Available:
                    // Mod is ready to use
                    break;

                case ModAvailabilityStatus.NeedsDownload:
                    result.ModsToDownload.Add(availabilityInfo);
                    break;

                case ModAvailabilityStatus.NeedsUpdate:
                    result.ModsToUpdate.Add(availabilityInfo);
                    break;

                // Backup mods are recorded for the caller but do not affect AreModsAvailable,
                // which considers only the download and update lists.
                case ModAvailabilityStatus.AvailableFromBackup:
                    result.ModsFromBackups.Add(availabilityInfo);
                    break;

                // A NotAvailable status stops the whole check with an exception rather than a
                // failed Result, so callers must handle this exception in addition to the Result.
                case ModAvailabilityStatus.NotAvailable:
                    // Installed mod is newer than server requirement and no compatible backups exist
                    // This is a critical error - installed version must match server requirement
                    throw new ModVersionMismatchException(
                        $"Mod '{availabilityInfo.ModName}' (Workshop ID: {availabilityInfo.WorkshopId}) is newer than server requirement and no compatible backup exists. " +
                        $"Server requires hash {serverMod.ModHash}, but installed version has hash {availabilityInfo.InstalledModHash}. " +
                        $"Please contact the server administrator to update the mod on their server.");
            }
        }

        // For example, two mods from backups and zero to download or update still give true. One
        // mod in ModsToUpdate gives false.
        result.AreModsAvailable = result.ModsToDownload.Count == 0 && result.ModsToUpdate.Count == 0;

        _logger.LogInformation("Mod availability check complete for {ServerName}: Available={Available}, ToDownload={Download}, ToUpdate={Update}, FromBackups={Backups}",
            server.Name, result.AreModsAvailable, result.ModsToDownload.Count, result.ModsToUpdate.Count, result.ModsFromBackups.Count);

        return Result.Success<ModAvailabilityResult, ModError>(result);
    }

    private async Task<ModAvailabilityInfo> CheckIndividualModAvailabilityAsync(ServerMod serverMod, WelvarenDbContext context, CancellationToken cancellationToken)
    {
        // Status starts as NotAvailable, and every branch below replaces it before returning.
        // WorkshopId is cast to ulong, and the server hash is stored as its decimal string.
        var availabilityInfo = new ModAvailabilityInfo
        {
            WorkshopId = (ulong)serverMod.WorkshopId,
            ModName = serverMod.Name,
            ServerModHash = serverMod.ModHash.ToString(),
            Status = ModAvailabilityStatus.NotAvailable
        };

        // Check if mod exists in installed mods
        var installedMod = await context.InstalledMods
            .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId, cancellationToken);

        // No InstalledMods row with this WorkshopId means the mod is treated as missing and must
        // be downloaded; no disk or hash work is done.
        if (installedMod == null)
        {
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' is not installed locally";
            availabilityInfo.Status = ModAvailabilityStatus.NeedsDownload;

            // Look up installed mods whose Steam name (preset name) resembles the required mod
            try
            {
                // The name is trimmed and a leading '@' is removed before it is used as a
                // substring match against SteamName. Any error in this lookup is swallowed, so the
                // NeedsDownload result is returned either way.
                var needle = (serverMod.Name ?? string.Empty).Trim().TrimStart('@');
                if (!string.IsNullOrWhiteSpace(needle))
                {
                    await context.InstalledMods
                        .AsNoTracking()
                        .Where(im => (im.SteamName ?? string.Empty).Contains(needle))
                        .Select(im => new { im.WorkshopId, im.SteamName, im.InstallationPath })
                        .Take(5)
                        .ToListAsync(cancellationToken);
                }
            }
            catch
            {
            }

            return availabilityInfo;
        }

        // Check if mod is actually installed (has valid installation path and files)
        if (string.IsNullOrEmpty(installedMod.InstallationPath) ||
            !Directory.Exists(installedMod.InstallationPath))
        {
            // A database record whose directory is empty or gone is treated the same as a missing
            // mod. The reason text includes the stale path to help diagnosis.
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' installation path is invalid or directory does not exist: {installedMod.InstallationPath}";
            availabilityInfo.Status = ModAvailabilityStatus.NeedsDownload;
            return availabilityInfo;
        }

        // Compare installed mod hash with server requirement
        // Use locally calculated hash first, fall back to stored hash
        
        // Calculate local file stats (Size and Count)
        int actualFileCount = 0;
        // These stay at zero if the directory cannot be listed. The corruption test further down
        // then sees 0 files and 0 bytes and flags the mod as corrupted.
        long actualFileSize = 0;
        uint localCalculatedHash = 0;
        
        try 
        {
            // The listing is recursive, so files in subfolders count toward both the file count
            // and the total size.
            var files = Directory.GetFiles(installedMod.InstallationPath, "*", SearchOption.AllDirectories);
            actualFileCount = files.Length;
            
            // Calculate total size
            actualFileSize = files.Sum(f => 
            {
                // A file that vanishes or cannot be read during the scan adds 0 bytes instead of
                // failing the whole sum.
                try { return new FileInfo(f).Length; } 
                catch { return 0L; }
            });

            try 
            {
                // A hash failure is ignored separately, so a mod can still have valid size stats
                // while its hash falls back to the stored value.
                localCalculatedHash = ModHashCalculator.CalculateModHash(installedMod.InstallationPath);
            }
            catch
            {
                // Ignore hash calc error here
            }
        }
        catch 
        {
             // If we can't read the directory, the zero stats mark it as corrupted
        }

        // A computed hash of 0 is treated as unavailable and replaced by the stored
        // InstalledMod.ModHash. For example, if the calculation throws, a stored value of 12345 is
        // what gets compared with the server's hash.
        var installedHash = localCalculatedHash != 0 ? localCalculatedHash : installedMod.ModHash;
        availabilityInfo.InstalledModHash = installedHash.ToString();

        // Check if installed mod matches server requirement
        var matchesServer = installedHash == serverMod.ModHash;
        
        // If Steam size is available, flag a file size variance above 5%
        var fileSizeMismatch = false;
        // The size check runs only when Steam reported a positive size; with 0 or less,
        // fileSizeMismatch stays false.
        if (installedMod.SteamFileSize > 0)
        {
            var diff = Math.Abs(actualFileSize - installedMod.SteamFileSize);
            // A 5% tolerance applies here. For example, with a Steam size of 100000 and an actual
            // size of 94000, the difference of 6000 exceeds 5000, so the sizes count as
            // mismatched.
            var allowedDiff = installedMod.SteamFileSize * 0.05;

            if (diff > allowedDiff) 
            {
                fileSizeMismatch = true; 
                
                _logger.LogWarning("Mod {ModName} ({WorkshopId}): File size mismatch - Actual: {ActualSize}, Steam: {SteamSize}, Difference: {Difference} ({Percent:F1}%)",
                    serverMod.Name, serverMod.WorkshopId, 
                    actualFileSize, installedMod.SteamFileSize, diff, (double)diff / installedMod.SteamFileSize * 100);
            }
        }

        // Both conditions are needed. A matching hash still falls through to the mismatch handling
        // when the on-disk size differs from Steam's by more than 5%.
        if (matchesServer && !fileSizeMismatch)
        {
            // Installed mod matches server requirement - ready to use
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' is installed and up-to-date";
            availabilityInfo.Status = ModAvailabilityStatus.Available;
            availabilityInfo.InstalledModHash = installedHash.ToString();
            _logger.LogDebug("Mod {ModName} ({WorkshopId}): Hash match - Installed: {InstalledHash}, Required: {RequiredHash}",
                serverMod.Name, serverMod.WorkshopId, installedHash, serverMod.ModHash);
            return availabilityInfo;
        }

        // Everything from here runs for a hash mismatch, a size mismatch, or both, so log readers
        // should check the FileSizeMismatch value.
        _logger.LogWarning("Mod {ModName} ({WorkshopId}): Hash mismatch - Installed: {InstalledHash}, Required: {RequiredHash}, FileSizeMismatch: {FileSizeMismatch}",
            serverMod.Name, serverMod.WorkshopId, installedHash, serverMod.ModHash, fileSizeMismatch);

        // Installed mod is NOT a match - check for corruption (already calculated above)
        
        var isCorrupted = false;
        var corruptionReason = "";

        // Both limits must hold. For example, a single 900-byte file counts as corrupted, but two
        // small files or one 5000-byte file does not.
        if (actualFileSize < 1024 && actualFileCount <= 1)
        {
            isCorrupted = true;
            corruptionReason = $"Mod appears corrupted (only {actualFileCount} file(s), {actualFileSize} bytes)";
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Detected corruption - {Reason}",
                serverMod.Name, serverMod.WorkshopId, corruptionReason);

        }
        else if (installedMod.SteamFileSize > 0)
        {
            // Compare against Steam reported size
            var sizeDiff = Math.Abs(actualFileSize - installedMod.SteamFileSize);
            // This test uses a 10% threshold, looser than the 5% mismatch test above. Continuing
            // the example, a 6% difference is a size mismatch but not corruption.
            var sizeDiffPercent = ((double)sizeDiff / installedMod.SteamFileSize) * 100;
            if (sizeDiffPercent > 10) // Allow 10% variance for compression/metadata
            {
                isCorrupted = true;
                corruptionReason = $"File size mismatch: {actualFileSize} bytes vs Steam {installedMod.SteamFileSize} bytes ({sizeDiffPercent:F1}% difference)";
                _logger.LogWarning("Mod {ModName} ({WorkshopId}): Detected corruption - {Reason}",
                    serverMod.Name, serverMod.WorkshopId, corruptionReason);
            }
        }

        // Look for a backup matching the server's required hash
        var installedBackup = await _backupManager.FindBackupByHashAsync(serverMod.WorkshopId, serverMod.ModHash);

        // A backup whose hash matches the server takes priority over the exception service and the
        // update flag. The corruption flag only decides between NeedsUpdate and
        // AvailableFromBackup.
        if (installedBackup != null)
        {
            // Found backup with correct hash - use it, but also repair if corrupted
            if (isCorrupted)
            {
                _logger.LogWarning("Mod {ModName} ({WorkshopId}): Corrupted mod detected but backup exists - marking as NeedsUpdate to repair",
                    serverMod.Name, serverMod.WorkshopId);
                availabilityInfo.Reason = $"Mod '{serverMod.Name}' is corrupted ({corruptionReason}) and differs from server requirement (server hash {serverMod.ModHash}, installed hash {installedHash}). A compatible backup exists, but the mod should be repaired.";
                // Even with a matching backup, a corrupted install is reported as NeedsUpdate, so
                // AreModsAvailable becomes false and the caller repairs it instead of trusting the
                // current files.
                availabilityInfo.Status = ModAvailabilityStatus.NeedsUpdate;
                availabilityInfo.BackupPath = installedBackup.BackupPath;
                availabilityInfo.BackupHash = installedBackup.ModHash.ToString();
            }
            else
            {
                _logger.LogInformation("Mod {ModName} ({WorkshopId}): Hash mismatch but backup with correct hash found - using backup",
                    serverMod.Name, serverMod.WorkshopId);
                availabilityInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {installedHash}), but a compatible backup version is available.";
                availabilityInfo.Status = ModAvailabilityStatus.AvailableFromBackup;
                availabilityInfo.BackupPath = installedBackup.BackupPath;
                availabilityInfo.BackupHash = installedBackup.ModHash.ToString();
            }
            availabilityInfo.InstalledModHash = installedHash.ToString();
            return availabilityInfo;
        }

        // Check for known server exceptions (null hash vs valid hash for same timestamp)
        var isKnownException = false;
        // The exception check is skipped when the effective hash is 0, meaning neither the
        // computed nor the stored hash gave a value. An error from the service is logged and
        // treated as "not an exception".
        if (_hashExceptionService != null && installedHash > 0)
        {
            try 
            {
                isKnownException = await _hashExceptionService.IsKnownExceptionAsync(
                    serverMod.ServerId, 
                    serverMod.WorkshopId, 
                    serverMod.ModHash, 
                    installedHash);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check hash exception for Server {ServerId}, Mod {WorkshopId}", serverMod.ServerId, serverMod.WorkshopId);
            }
        }

        // A known exception overrides the mismatch and returns Available without looking at
        // HasUpdate or the size mismatch.
        if (isKnownException)
        {
             _logger.LogInformation("Mod {ModName} ({WorkshopId}): Hash mismatch but known exception - marking as Available (server bug)",
                serverMod.Name, serverMod.WorkshopId);
                
             availabilityInfo.Reason = $"Mod '{serverMod.Name}' is installed and up-to-date. Server reports a different hash, but this is a known server-side bug.";
             availabilityInfo.Status = ModAvailabilityStatus.Available;
             availabilityInfo.InstalledModHash = installedHash.ToString();
             return availabilityInfo;
        }

        // Hash mismatch - mark as NeedsUpdate if Steam reports an update or the file size differs
        if (installedMod.HasUpdate || fileSizeMismatch)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Hash mismatch and update needed - marking as NeedsUpdate (HasUpdate: {HasUpdate}, FileSizeMismatch: {FileSizeMismatch})",
                serverMod.Name, serverMod.WorkshopId, installedMod.HasUpdate, fileSizeMismatch);
            // The reason is built in pieces. With both flags set, it reads: differs from server
            // requirement, file size mismatch detected, Steam indicates an update is available,
            // update required.
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {installedHash})";
            if (fileSizeMismatch)
            {
                availabilityInfo.Reason += $" and file size mismatch detected (actual: {actualFileSize}, Steam: {installedMod.SteamFileSize})";
            }
            if (installedMod.HasUpdate)
            {
                availabilityInfo.Reason += " and Steam indicates an update is available";
            }
            availabilityInfo.Reason += ". Update required.";
            availabilityInfo.Status = ModAvailabilityStatus.NeedsUpdate;
        }
        else if (!fileSizeMismatch && !installedMod.HasUpdate)
        {
            // Hash mismatch but Steam says mod is up-to-date
            // This means: installed version (hash X) matches Steam's current version (on disk)
            //             but server requires different version (hash Y)
            // IMPORTANT: This is NOT an update issue - updating won't help if Steam says "no update needed"
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Hash mismatch with server, but mod matches Steam version (no update available). Server requires different version than Steam provides. This is NOT an update issue.",
                serverMod.Name, serverMod.WorkshopId);
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' matches Steam's current version (hash {installedHash}), but server requires a different version (hash {serverMod.ModHash}). The server may be using an outdated or incompatible mod version. Steam reports no update available, so updating will not resolve this issue.";
            // When Steam reports no update and the sizes agree, the mod is set to NeedsDownload
            // rather than NeedsUpdate, so it lands in ModsToDownload and still makes
            // AreModsAvailable false.
            availabilityInfo.Status = ModAvailabilityStatus.NeedsDownload; // Mark as problematic since server won't accept it
        }
        else
        {
            // Block launch - mod cannot be used
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Hash mismatch, no backup available, and Steam reports no update - blocking launch",
                serverMod.Name, serverMod.WorkshopId);
            availabilityInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {installedHash}), but Steam reports no update available and no compatible backup exists. Cannot launch - mod may be corrupted or incompatible.";
            availabilityInfo.Status = ModAvailabilityStatus.NeedsUpdate;
        }

        // Convert UInt32 hash values to strings
        availabilityInfo.InstalledModHash = installedHash.ToString();

        // Add timestamp information if available
        if (installedMod.DirectoryLastWriteTime.HasValue)
        {
            // The local timestamp is added only on the mismatch paths that reach here. The earlier
            // returns for Available and backup results leave LocalLastUpdated unset.
            availabilityInfo.LocalLastUpdated = installedMod.DirectoryLastWriteTime;
            availabilityInfo.Reason += $". Local version last updated: {installedMod.DirectoryLastWriteTime.Value:yyyy-MM-dd HH:mm:ss}";
        }

        return availabilityInfo;
    }

    /// <summary>
    /// The mod is classified by comparing the local directory's last write time with the server's
    /// UpdatedAt. A missing local timestamp gives Unknown, and an exact tie gives Compatible.
    /// </summary>
    private VersionComparison CompareModVersions(InstalledMod installedMod, ServerMod serverMod)
    {
        if (!installedMod.DirectoryLastWriteTime.HasValue)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): No installed mod timestamp available for version comparison - Installed: {InstalledTime}",
                serverMod.Name, serverMod.WorkshopId,
                installedMod.DirectoryLastWriteTime?.ToString() ?? "null");
            return VersionComparison.Unknown;
        }

        var installedTime = installedMod.DirectoryLastWriteTime.Value;
        var serverTime = serverMod.UpdatedAt;

        _logger.LogDebug("Mod {ModName} ({WorkshopId}): Comparing timestamps - Installed: {InstalledTime}, Server: {ServerTime}",
            serverMod.Name, serverMod.WorkshopId,
            installedTime, serverTime);

        // This is a strict comparison of the two timestamps. A local time one tick later than the
        // server's already counts as TooNew.
        if (installedTime > serverTime)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Installed mod is newer than server requirement",
                serverMod.Name, serverMod.WorkshopId);
            return VersionComparison.TooNew; // Installed is newer than required
        }
        else if (installedTime < serverTime)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Installed mod is older than server requirement",
                serverMod.Name, serverMod.WorkshopId);
            return VersionComparison.TooOld; // Installed is older than required
        }
        else
        {
            // Timestamps are equal but hashes still don't match
            // This can happen if:
            // 1. Mod files were modified but timestamp wasn't updated
            // 2. There's some corruption, but file size check said it's OK
            // In this case, we should treat it as compatible since timestamps match exactly
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Timestamps equal but hashes don't match - treating as compatible",
                serverMod.Name, serverMod.WorkshopId);
            // Equal timestamps are classified as Compatible without any hash or size check.
            return VersionComparison.Compatible;
        }
    }
}
