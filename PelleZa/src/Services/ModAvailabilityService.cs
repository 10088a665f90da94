/*
 * Decides, for one server, which of its required mods can be used as installed, which must be
 * downloaded or updated, and which can be served from a backup copy. CheckModAvailabilityAsync
 * loads the server's required mods and all matching installed mods in two queries, then runs
 * CheckIndividualModAvailabilityAsync on each and files the returned status into the lists of a
 * ModAvailabilityResult. The per-mod check first tries a cheap stored-hash and timestamp match. If
 * that fails, it rehashes the folder, compares its size with the Steam file size, asks the
 * workshop service for its update state and looks up a backup with the exact required hash; a
 * mismatch recorded as a known hash exception for the server counts as available.
 * ModAvailabilityResult derives its counts and summary text from those lists and the availability
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;

namespace PelleZa.Services;

/// <summary>
///     Service responsible for checking mod availability against server requirements
/// </summary>
public class ModAvailabilityService : IModAvailabilityService
{
    private readonly ModBackupManager _backupManager;
    /// <summary>
    /// A fresh context is created for each availability check and disposed when the check returns,
    /// so no tracked entities are kept between calls.
    /// </summary>
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly ServerModHashExceptionService? _hashExceptionService;
    private readonly ILogger<ModAvailabilityService> _logger;
    /// <summary>
    /// Consulted only when IsInitialized is true; otherwise every mod's Steam update state stays
    /// Unknown.
    /// </summary>
    private readonly IWorkshopService _workshopService;

    /// <summary>
    /// The logger, context factory, backup manager and workshop service are required and throw
    /// ArgumentNullException when null, while hashExceptionService may be omitted and is then
    /// stored as null.
    /// </summary>
    public ModAvailabilityService(
        ILogger<ModAvailabilityService> logger,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        ModBackupManager backupManager,
        IWorkshopService workshopService,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
        _hashExceptionService = hashExceptionService;
    }

    /// <summary>
    /// Both returns in this method are Success results; a mod whose status is NotAvailable aborts
    /// the whole check by throwing ModVersionMismatchException instead. Mods are checked one after
    /// another, and each check may enumerate and rehash that mod's whole folder.
    /// </summary>
    public async Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking mod availability for server: {ServerName}", server.Name);

        var result = new ModAvailabilityResult();

        using var context = _contextFactory.CreateDbContext();

        // Get mods required by this server
        var serverMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .ToListAsync(cancellationToken);

        // A server with no required mods is reported as available, with all three lists empty.
        if (!serverMods.Any())
        {
            _logger.LogInformation("No mods required for server: {ServerName}", server.Name);
            result.AreModsAvailable = true;
            return Result.Success<ModAvailabilityResult, ModError>(result);
        }

        // Single batch query to find installed mods by WorkshopId
        var workshopIds = serverMods.Select(sm => sm.WorkshopId).ToList();
        // Installed mods are keyed by WorkshopId, so two installed rows with the same WorkshopId
        // make ToDictionaryAsync throw. A required mod with no installed row gets null from
        // GetValueOrDefault and is treated as not installed.
        var installedByWorkshopId = await context.InstalledMods
            .AsNoTracking()
            .Where(im => workshopIds.Contains(im.WorkshopId))
            .ToDictionaryAsync(im => im.WorkshopId, cancellationToken);

        foreach (var serverMod in serverMods)
        {
            var modInfo = await CheckIndividualModAvailabilityAsync(serverMod,
                installedByWorkshopId.GetValueOrDefault(serverMod.WorkshopId), cancellationToken);

            switch (modInfo.Status)
            {
                case ModAvailabilityStatus.NeedsDownload:
                    result.ModsToDownload.Add(modInfo);
                    break;
                case ModAvailabilityStatus.NeedsUpdate:
                    result.ModsToUpdate.Add(modInfo);
                    break;
                case ModAvailabilityStatus.AvailableFromBackup:
                    result.ModsFromBackups.Add(modInfo);
                    break;
                case ModAvailabilityStatus.NotAvailable:
                    // Throwing here ends the loop, so mods after this one are not checked and no
                    // partial result is returned.
                    throw new Launcher.ModVersionMismatchException(
                        $"Mod '{modInfo.ModName}' (Workshop ID: {modInfo.WorkshopId}) is newer than server requirement and no compatible backup exists. " +
                        $"Server requires hash {serverMod.ModHash}, but installed version has hash {modInfo.InstalledModHash}. " +
                        $"Please contact the server administrator to update the mod on their server.");
                // Ready mods are collected in no list; they count toward availability only by
                // being absent from the download and update lists.
                case ModAvailabilityStatus.Available:
                    break;
            }
        }

        // Backup-served mods do not block availability: with 0 to download, 0 to update and 2 from
        // backups, AreModsAvailable is true.
        result.AreModsAvailable = result.ModsToDownload.Count == 0 && result.ModsToUpdate.Count == 0;

        _logger.LogInformation(
            "Mod availability check complete for {ServerName}: Available={Available}, ToDownload={Download}, ToUpdate={Update}, FromBackups={Backups}",
            server.Name, result.AreModsAvailable, result.ModsToDownload.Count, result.ModsToUpdate.Count,
            result.ModsFromBackups.Count);

        return Result.Success<ModAvailabilityResult, ModError>(result);
    }

    private VersionComparison CompareModVersions(InstalledMod installedMod, ServerMod serverMod)
    {
        if (installedMod.DirectoryLastWriteTime == null)
        {
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): No installed mod timestamp available for version comparison - Installed: {InstalledTime}",
                serverMod.Name, serverMod.WorkshopId, installedMod.DirectoryLastWriteTime?.ToString() ?? "null");
            return VersionComparison.Unknown;
        }

        var installedTimestamp = installedMod.DirectoryLastWriteTime.Value;
        var serverTimestamp = serverMod.UpdatedAt;

        _logger.LogDebug(
            "Mod {ModName} ({WorkshopId}): Comparing timestamps - Installed: {InstalledTime}, Server: {ServerTime}",
            serverMod.Name, serverMod.WorkshopId, installedTimestamp, serverTimestamp);

        if (installedTimestamp > serverTimestamp)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Installed mod is newer than server requirement",
                serverMod.Name, serverMod.WorkshopId);
            return VersionComparison.TooNew;
        }

        if (installedTimestamp < serverTimestamp)
        {
            _logger.LogWarning("Mod {ModName} ({WorkshopId}): Installed mod is older than server requirement",
                serverMod.Name, serverMod.WorkshopId);
            return VersionComparison.TooOld;
        }

        _logger.LogWarning(
            "Mod {ModName} ({WorkshopId}): Timestamps equal but hashes don't match - treating as compatible",
            serverMod.Name, serverMod.WorkshopId);
        return VersionComparison.Compatible;
    }

    /// <summary>
    /// Every return path assigns a status and a reason. InstalledModHash stays null only on the two
    /// NeedsDownload paths, and the folder hashing, Steam query and backup lookup run only when the
    /// mod has an existing install directory and misses the fast path.
    /// </summary>
    private async Task<ModAvailabilityInfo> CheckIndividualModAvailabilityAsync(ServerMod serverMod,
        InstalledMod? installedMod, CancellationToken cancellationToken)
    {
        // The status is preset here and overwritten on every path below before the info is
        // returned.
        var modInfo = new ModAvailabilityInfo
        {
            WorkshopId = (ulong)serverMod.WorkshopId,
            ModName = serverMod.Name,
            ServerModHash = serverMod.ModHash.ToString(),
            Status = ModAvailabilityStatus.NotAvailable
        };

        // installedMod is passed in from the batch query by WorkshopId
        if (installedMod == null)
        {
            modInfo.Reason = $"Mod '{serverMod.Name}' is not installed locally";
            modInfo.Status = ModAvailabilityStatus.NeedsDownload;
            return modInfo;
        }

        // Verify directory still exists
        if (string.IsNullOrEmpty(installedMod.InstallationPath) || !Directory.Exists(installedMod.InstallationPath))
        {
            modInfo.Reason = $"Mod '{serverMod.Name}' installation path is invalid or directory does not exist: {installedMod.InstallationPath}";
            modInfo.Status = ModAvailabilityStatus.NeedsDownload;
            return modInfo;
        }

        // FAST PATH: If DB hash matches server AND timestamp is fresh, skip expensive
        // per-file hashing and file-system enumeration.
        if (installedMod.ModHash != 0 && installedMod.ModHash == serverMod.ModHash)
        {
            // A stored hash of 0 never takes this path. The fast path also needs the stored folder
            // timestamp within 2 seconds of the live one: stored 12:00:00.5 and live 12:00:01.9
            // differ by 1.4 s and pass, while a later write to the folder fails the test and falls
            // through to the full rescan.
            if (installedMod.DirectoryLastWriteTime.HasValue)
            {
                try
                {
                    // Any exception while reading the live write time is swallowed by the empty
                    // catch, and the check continues with the full rescan below.
                    var liveWriteTime = Directory.GetLastWriteTime(installedMod.InstallationPath);
                    if (Math.Abs((liveWriteTime - installedMod.DirectoryLastWriteTime.Value).TotalSeconds) < 2.0)
                    {
                        modInfo.Reason = $"Mod '{serverMod.Name}' is installed and up-to-date";
                        modInfo.Status = ModAvailabilityStatus.Available;
                        modInfo.InstalledModHash = installedMod.ModHash.ToString();
                        return modInfo;
                    }
                }
                catch { }
            }
        }

        // Calculate actual mod size and file count for comparison.
        // Single-pass recursive enumeration.
        int actualFileCount = 0;
        // These stay 0 when enumeration or hashing fails. A size of 0 then feeds the size checks
        // below, and a hash of 0 means no hash was computed.
        long actualDirectorySize = 0;
        uint calculatedHash = 0;

        try
        {
            // Enumerate recursively while skipping symlinks/reparse points to avoid loops.
            foreach (var fi in new DirectoryInfo(installedMod.InstallationPath!).EnumerateFiles("*", FastModHashCalculator.RecurseSkipSymlinks))
            {
                // A file whose length cannot be read is still counted but adds nothing to the
                // size, which can push the total below the Steam size.
                actualFileCount++;
                try { actualDirectorySize += fi.Length; }
                catch { /* Skip inaccessible files */ }
            }

            // Also calculate the actual mod hash from current disk contents,
            // which may differ from the value stored in the database.
            try
            {
                // Hashing sits inside the outer try, so it is skipped entirely when enumeration
                // throws; in both failure cases calculatedHash stays 0.
                calculatedHash = ModHashCalculator.CalculateModHash(installedMod.InstallationPath);
            }
            catch (Exception hashEx)
            {
                _logger.LogWarning(hashEx, "Failed to calculate mod hash for '{ModName}' at {Path}", serverMod.Name, installedMod.InstallationPath);
                // If hash calculation fails, fall back to the database hash
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate files for mod '{ModName}' at {Path}", serverMod.Name, installedMod.InstallationPath);
            // If file enumeration fails, consider it potentially corrupted
        }

        // Use the freshly-calculated hash for comparison instead of the potentially
        // stale database hash, so manual edits in the mod folder are detected.
        uint hashToCheck = calculatedHash != 0 ? calculatedHash : installedMod.ModHash;
        
        // Reached when the disk hash could not be computed, so hashToCheck carries the stored
        // database hash. When both are 0, hashToCheck is 0 and can never match the server hash
        // below.
        if (calculatedHash == 0 && installedMod.ModHash != 0)
        {
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): Hash calculation failed, falling back to DB hash {DbHash}",
                serverMod.Name, serverMod.WorkshopId, installedMod.ModHash);
        }

        // Check if hash matches
        var hashMatches = hashToCheck != 0 && hashToCheck == serverMod.ModHash;

        // Check for corruption indicators by comparing with Steam file size
        bool fileSizeMismatch = false;
        // A Steam file size of 0 or less skips this test and leaves fileSizeMismatch false. For
        // example, a Steam size of 1,000,000 and an actual size of 940,000 give a difference of
        // 60,000, above the 50,000 limit, so the size is flagged.
        if (installedMod.SteamFileSize > 0)
        {
            var sizeDifference = Math.Abs(actualDirectorySize - installedMod.SteamFileSize);
            // The percentage is used only in the log message; the decision compares the absolute
            // difference against 5% of the Steam size.
            var percentDifference = (double)sizeDifference / installedMod.SteamFileSize * 100;
            
            // If difference is more than 5%, consider it a size mismatch
            if (sizeDifference > installedMod.SteamFileSize * 0.05)
            {
                fileSizeMismatch = true;
                _logger.LogWarning(
                    "Mod {ModName} ({WorkshopId}): File size mismatch - Actual: {ActualSize}, Steam: {SteamSize}, Difference: {Difference} ({Percent:F1}%)",
                    serverMod.Name, serverMod.WorkshopId, actualDirectorySize, installedMod.SteamFileSize, sizeDifference, percentDifference);
            }
        }

        // Check with Steam to determine if an update is needed.
        var steamUpdateState = WorkshopItemUpdateState.Unknown;
        // The Steam state is queried for every mod that reaches this point, even one whose hash
        // already matches. A failed query leaves it Unknown, so the decision below rests on
        // hashes, flags and backups.
        if (_workshopService.IsInitialized)
        {
            try
            {
                steamUpdateState = await _workshopService.GetWorkshopItemUpdateStateAsync((ulong)serverMod.WorkshopId);
                _logger.LogDebug("Mod {ModName} ({WorkshopId}): Steam update state = {UpdateState}",
                    serverMod.Name, serverMod.WorkshopId, steamUpdateState);
            }
            catch (Exception steamEx)
            {
                _logger.LogWarning(steamEx, "Mod {ModName} ({WorkshopId}): Steam update state query failed, using hash comparison only",
                    serverMod.Name, serverMod.WorkshopId);
            }
        }

        // If everything matches AND no hash mismatch, mod is available
        // This early return ensures Steam's view doesn't override our local hash comparison
        // when the local version is actually correct.
        if (hashMatches && !fileSizeMismatch)
        {
            // A hash match with sizes within 5% ends the check as Available, whatever the Steam
            // state or any backup.
            modInfo.Reason = $"Mod '{serverMod.Name}' is installed and up-to-date";
            modInfo.Status = ModAvailabilityStatus.Available;
            modInfo.InstalledModHash = hashToCheck.ToString();
            _logger.LogDebug(
                "Mod {ModName} ({WorkshopId}): Hash match - Installed: {InstalledHash}, Required: {RequiredHash}",
                serverMod.Name, serverMod.WorkshopId, hashToCheck, serverMod.ModHash);
            return modInfo;
        }

        // From here on, either the effective hash differs from the server's, or the hashes match
        // but the size differs by more than 5%.
        _logger.LogWarning(
            "Mod {ModName} ({WorkshopId}): Hash mismatch - Installed: {InstalledHash}, Required: {RequiredHash}, FileSizeMismatch: {FileSizeMismatch}",
            serverMod.Name, serverMod.WorkshopId, hashToCheck, serverMod.ModHash, fileSizeMismatch);

        // Check if mod appears corrupted (significantly smaller or fewer files than expected)
        bool isCorrupted = false;
        // Corruption is judged from size alone: under 1024 bytes with at most one file, or more
        // than 10% away from a positive Steam size. Steam 1,000,000 against an actual 850,000 is
        // 15% off and counts as corrupted, while 930,000 is 7% off, which sets fileSizeMismatch
        // above but not this flag. A failed enumeration leaves 0 files and 0 bytes, which meets
        // the first test.
        string corruptionReason = "";
        
        // Check for obvious corruption signs
        if (actualDirectorySize < 1024 && actualFileCount <= 1) // Very small with 0-1 files
        {
            isCorrupted = true;
            corruptionReason = $"Mod appears corrupted (only {actualFileCount} file(s), {actualDirectorySize} bytes)";
        }
        else if (installedMod.SteamFileSize > 0 && 
                 (double)Math.Abs(actualDirectorySize - installedMod.SteamFileSize) / installedMod.SteamFileSize > 0.10) // More than 10% different
        {
            isCorrupted = true;
            corruptionReason = $"File size mismatch: {actualDirectorySize} bytes vs Steam {installedMod.SteamFileSize} bytes ({(double)Math.Abs(actualDirectorySize - installedMod.SteamFileSize) / installedMod.SteamFileSize * 100:F1}% difference)";
        }
        
        // isCorrupted is read only in the backup branch below; without a backup, the outcome
        // depends on the update flags, the size mismatch and the Steam state.
        if (isCorrupted)
        {
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): Detected corruption - {Reason}",
                serverMod.Name, serverMod.WorkshopId, corruptionReason);
        }

        // Only check for backup with the exact required hash (newer mods should not fall back to older versions)
        var backup = await _backupManager.FindBackupByHashAsync(serverMod.WorkshopId, serverMod.ModHash);

        // The backup is requested by the server's exact hash. When the installed copy is
        // corrupted, the mod goes to the update list but still carries the backup path and hash;
        // otherwise it is served from the backup.
        if (backup != null)
        {
            if (isCorrupted)
            {
                // Prioritize repairing corrupted mods even if a compatible backup exists
                _logger.LogWarning(
                    "Mod {ModName} ({WorkshopId}): Corrupted mod detected but backup exists - marking as NeedsUpdate to repair",
                    serverMod.Name, serverMod.WorkshopId);
                
                modInfo.Reason = $"Mod '{serverMod.Name}' is corrupted ({corruptionReason}) and differs from server requirement (server hash {serverMod.ModHash}, installed hash {hashToCheck}). A compatible backup exists, but the mod should be repaired.";
                modInfo.Status = ModAvailabilityStatus.NeedsUpdate;
                modInfo.BackupPath = backup.BackupPath;
                modInfo.BackupHash = backup.ModHash.ToString();
            }
            else
            {
                _logger.LogInformation(
                    "Mod {ModName} ({WorkshopId}): Hash mismatch but backup with correct hash found - using backup",
                    serverMod.Name, serverMod.WorkshopId);
                
                modInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {hashToCheck}), but a compatible backup version is available.";
                modInfo.Status = ModAvailabilityStatus.AvailableFromBackup;
                modInfo.BackupPath = backup.BackupPath;
                modInfo.BackupHash = backup.ModHash.ToString();
            }
            // Records the effective hash that failed to match, on both backup outcomes.
            modInfo.InstalledModHash = hashToCheck.ToString();
            return modInfo;
        }

        // Check for known server exceptions (null hash vs valid hash for same timestamp)
        var isKnownException = false;
        // When hashToCheck is 0 there is no real local hash to compare, so the exception lookup
        // is skipped. A failing lookup is logged and treated as "not an exception".
        if (_hashExceptionService != null && hashToCheck > 0)
        {
            try
            {
                isKnownException = await _hashExceptionService.IsKnownExceptionAsync(
                    serverMod.ServerId,
                    serverMod.WorkshopId,
                    serverMod.ModHash,
                    hashToCheck);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check hash exception for Server {ServerId}, Mod {WorkshopId}", serverMod.ServerId, serverMod.WorkshopId);
            }
        }

        // A known exception overrides the update flags and a size mismatch. The mod is treated as
        // ready even though the hashes differ.
        if (isKnownException)
        {
            _logger.LogInformation("Mod {ModName} ({WorkshopId}): Hash mismatch but known exception - marking as Available (server bug)",
                serverMod.Name, serverMod.WorkshopId);

            modInfo.Reason = $"Mod '{serverMod.Name}' is installed and up-to-date. Server reports a different hash, but this is a known server-side bug.";
            modInfo.Status = ModAvailabilityStatus.Available;
            modInfo.InstalledModHash = hashToCheck.ToString();
            return modInfo;
        }

        // No backup available with correct hash.
        // Only a Steam NeedsUpdate state (or local update/size flags) forces NeedsUpdate.
        // UpToDate from Steam means the hash mismatch is a stale A2S cache issue - treat as Available.
        if (installedMod.HasUpdate || fileSizeMismatch || steamUpdateState == WorkshopItemUpdateState.NeedsUpdate)
        {
            // Any one of these forces an update: the stored update flag, the size mismatch or a
            // Steam NeedsUpdate state. Each one present adds its own clause to the reason.
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): Hash mismatch and update needed - marking as NeedsUpdate (HasUpdate: {HasUpdate}, FileSizeMismatch: {FileSizeMismatch}, SteamUpdateState: {SteamUpdateState})",
                serverMod.Name, serverMod.WorkshopId, installedMod.HasUpdate, fileSizeMismatch, steamUpdateState);

            modInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {hashToCheck})";
            if (fileSizeMismatch)
            {
                modInfo.Reason += $" and file size mismatch detected (actual: {actualDirectorySize}, Steam: {installedMod.SteamFileSize})";
            }
            if (installedMod.HasUpdate)
            {
                modInfo.Reason += " and Steam indicates an update is available";
            }
            if (steamUpdateState == WorkshopItemUpdateState.NeedsUpdate)
            {
                modInfo.Reason += " and Steam NeedsUpdate flag is set";
            }
            // With only fileSizeMismatch set, the reason reads "... differs from server
            // requirement (...) and file size mismatch detected (...). Update required."
            modInfo.Reason += ". Update required.";
            modInfo.Status = ModAvailabilityStatus.NeedsUpdate;
        }
        else if (steamUpdateState == WorkshopItemUpdateState.UpToDate)
        {
            // Steam is tracking this item and says no update is needed, so the hash mismatch
            // is likely a stale A2S server cache, not a real mismatch.
            // Treat as Available so the player isn't blocked from joining.
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): Hash mismatch with server, but Steam tracks the item and confirms no update needed. A2S server hash is likely stale. Marking as Available.",
                serverMod.Name, serverMod.WorkshopId);

            modInfo.Reason = $"Mod '{serverMod.Name}' matches Steam's current version, but server reports a different hash ({serverMod.ModHash}). Steam confirms no update is needed — server A2S hash is likely stale.";
            // This outcome leaves the mod out of every list, so it does not block joining even
            // though the hashes differ.
            modInfo.Status = ModAvailabilityStatus.Available;
        }
        else
        {
            // SteamUpdateState is Unknown (not tracked, query failed) and no Steam update flags.
            // We cannot confirm this version - require a download to be safe.
            _logger.LogWarning(
                "Mod {ModName} ({WorkshopId}): Hash mismatch, no backup, Steam state unknown - marking as NeedsUpdate",
                serverMod.Name, serverMod.WorkshopId);

            modInfo.Reason = $"Mod '{serverMod.Name}' differs from server requirement (server hash {serverMod.ModHash}, installed hash {hashToCheck}). Steam could not confirm it is current, no backup exists.";
            // Reached when no update or size flag is set and the Steam state is neither
            // NeedsUpdate nor UpToDate, for example Unknown after an uninitialized service or a
            // failed query.
            modInfo.Status = ModAvailabilityStatus.NeedsUpdate;
        }
        // Set for all three non-backup outcomes, including the Available one.
        modInfo.InstalledModHash = hashToCheck.ToString();

        // Add timestamp information even if hashes don't match
        if (installedMod.DirectoryLastWriteTime.HasValue)
        {
            // Only the non-backup mismatch outcomes get LocalLastUpdated and the timestamp suffix
            // on the reason.
            modInfo.LocalLastUpdated = installedMod.DirectoryLastWriteTime.Value;
            modInfo.Reason += $". Local version last updated: {installedMod.DirectoryLastWriteTime.Value:yyyy-MM-dd HH:mm:ss}";
        }

        return modInfo;
    }
}

public interface IModAvailabilityService
{
    /// <summary>
    /// Failures come back as a ModError result rather than an exception.
    /// </summary>
    Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server, CancellationToken cancellationToken = default);
}

/// <summary>
/// AvailableFromBackup means the mod can be restored from a backup instead of downloaded.
/// </summary>
public enum ModAvailabilityStatus
{
    Available,
    NeedsDownload,
    NeedsUpdate,
    AvailableFromBackup,
    NotAvailable
}

/// <summary>
///     Result of mod availability check
/// </summary>
public class ModAvailabilityResult
{
    /// <summary>
    /// True when nothing needs downloading or updating. It is set by CheckModAvailabilityAsync and
    /// not recomputed from the lists here.
    /// </summary>
    public bool AreModsAvailable { get; set; }
    public List<ModAvailabilityInfo> ModsToDownload { get; set; } = new();
    public List<ModAvailabilityInfo> ModsToUpdate { get; set; } = new();
    public List<ModAvailabilityInfo> ModsFromBackups { get; set; } = new();

    /// <summary>
    /// Counts only downloads and updates; mods served from backups are not included.
    /// </summary>
    public int TotalModsNeedingAction => ModsToDownload.Count + ModsToUpdate.Count;

    public string Summary
    {
        get
        {
            // When the flag is true, this text hides any backup use. Otherwise the parts appear in
            // download, update, backup order: 2 downloads and 1 backup give "2 need downloading, 1
            // available from backups". If the flag is false but all lists are empty, the result is
            // an empty string.
            if (AreModsAvailable)
                return "All mods are available for this server";

            var parts = new List<string>();
            if (ModsToDownload.Count > 0)
                parts.Add($"{ModsToDownload.Count} need downloading");
            if (ModsToUpdate.Count > 0)
                parts.Add($"{ModsToUpdate.Count} need updating");
            if (ModsFromBackups.Count > 0)
                parts.Add($"{ModsFromBackups.Count} available from backups");

            return string.Join(", ", parts);
        }
    }
}

/// <summary>
///     Information about a specific mod's availability
/// </summary>
public class ModAvailabilityInfo
{
    /// <summary>
    /// Holds the server mod's WorkshopId cast to ulong.
    /// </summary>
    public ulong WorkshopId { get; set; }
    public string ModName { get; set; } = string.Empty;
    /// <summary>
    /// Hashes here are decimal strings of the numeric hash values.
    /// </summary>
    public string ServerModHash { get; set; } = string.Empty;
    /// <summary>
    /// Null for mods that need downloading. Otherwise it holds the effective hash that was
    /// compared, or the stored hash when the fast path matched.
    /// </summary>
    public string? InstalledModHash { get; set; }
    public string? BackupHash { get; set; }
    /// <summary>
    /// Together with BackupHash, set only when a backup with the required hash was found, for both
    /// the AvailableFromBackup outcome and the corrupted NeedsUpdate outcome.
    /// </summary>
    public string? BackupPath { get; set; }
    public DateTime? SteamLastUpdated { get; set; }
    /// <summary>
    /// The stored folder write time, set only on the non-backup mismatch outcomes.
    /// </summary>
    public DateTime? LocalLastUpdated { get; set; }
    public ModAvailabilityStatus Status { get; set; }
    /// <summary>
    /// Built up on each path as readable text; the non-backup mismatch paths append clauses and a
    /// timestamp to it.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
