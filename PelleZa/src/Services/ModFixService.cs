/*
 * Fixes the mods a validation result reports as missing or outdated by merging both lists and
 * sending their workshop ids and names to one batch download. While that runs, each batch progress
 * update is turned into a ModFixProgress and passed to the caller. The batch result's success flag
 * becomes the method's result, and any exception becomes a final error report and false. Private
 * helpers install one mod through the update service, poll a workshop folder until mod directories
 * appear, and search fixed Steam install locations for the workshop content folder.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using PelleZa.Data.DTOs;
using PelleZa.Data.Models;
using PelleZa.Services.Contracts;
using PelleZa.Services.Launcher;

namespace PelleZa.Services;

/// <summary>
/// Service that fixes missing or outdated mods by downloading them as a batch of workshop items.
/// </summary>
public class ModFixService
{
    private readonly ILogger<ModFixService> _logger;
    private readonly IModUpdateService _modUpdateService;
    private readonly ModBackupManager _backupManager;
    private readonly DayZVersionService _dayZVersionService;
    private readonly CustomSteamworksService _customSteamworksService;

    /// <summary>
    /// Initializes a new instance of the ModFixService.
    /// </summary>
    public ModFixService(
        ILogger<ModFixService> logger,
        IModUpdateService modUpdateService,
        ModBackupManager backupManager,
        DayZVersionService dayZVersionService,
        CustomSteamworksService customSteamworksService)
    {
        // Each dependency is checked here and a null throws ArgumentNullException, so the methods
        // below use the fields without null checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modUpdateService = modUpdateService ?? throw new ArgumentNullException(nameof(modUpdateService));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        _customSteamworksService = customSteamworksService ?? throw new ArgumentNullException(nameof(customSteamworksService));
    }

    /// <summary>
    /// Fixes all missing and outdated mods from the validation result.
    /// </summary>
    /// <param name="validationResult">The validation result containing mods to fix</param>
    /// <param name="progress">Progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if all mods were successfully fixed, false otherwise</returns>
    public async Task<bool> FixModsAsync(
        ModValidationResult validationResult,
        IProgress<ModFixProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The try covers the logging, the list building and the batch call, so any exception ends
        // in the catch below, including cancellation and a null validationResult, and the caller
        // gets false instead of an exception.
        try
        {
            _logger.LogInformation("FixModsAsync called with {MissingCount} missing mods and {UpdateCount} outdated mods",
                validationResult.MissingMods.Count, validationResult.UpdateRequiredMods.Count);

            // Check if there are any mods to fix
            var totalMods = validationResult.MissingMods.Count + validationResult.UpdateRequiredMods.Count;
            // With nothing to fix, the method returns true without calling the download service
            // and without reporting any progress.
            if (totalMods == 0)
            {
                _logger.LogInformation("No mods to fix");
                return true;
            }

            // Missing mods come first, then outdated ones. Duplicates are not removed, so a mod in
            // both lists appears twice in the batch.
            var allMods = validationResult.MissingMods.Concat(validationResult.UpdateRequiredMods).ToList();
            // workshopIds and modNames are built from the same ordered list, so index i in both
            // arrays refers to the same mod. The download call depends on this pairing.
            var workshopIds = allMods.Select(m => (ulong)m.WorkshopId).ToArray();
            var modNames = allMods.Select(m => m.ModName).ToArray();

            // Batch progress is translated into mod fix progress.
            var batchProgress = new Progress<BatchDownloadProgress>(b =>
            {
                // Counts, status and error text are copied straight from the batch update, and
                // null strings become empty strings. IsError is simply the inverse of the batch's
                // IsSuccess.
                var p = new ModFixProgress
                {
                    TotalMods = b.TotalItems,
                    CompletedMods = b.CompletedItems,
                    CurrentMod = b.CurrentItem ?? "",
                    CurrentPhase = b.CurrentItemProgress?.Phase ?? "",
                    StatusMessage = b.Status ?? "",
                    IsComplete = b.IsComplete,
                    IsError = !b.IsSuccess,
                    ErrorMessage = b.ErrorMessage ?? "",
                    BytesPerSecond = b.CurrentItemProgress?.BytesPerSecond ?? 0,
                    CurrentModWorkshopId = b.CurrentItemProgress?.WorkshopId > 0
                        ? (long)b.CurrentItemProgress.WorkshopId
                        : null,
                    CurrentModProgress = b.CurrentItemProgress != null
                        ? ToModUpdate(b.CurrentItemProgress)
                        : null
                };
                // UpdateProgress runs on every snapshot before it is reported.
                p.UpdateProgress();
                // Progress<T> posts this callback to the context captured when batchProgress was
                // created, so the caller's progress may arrive on that context rather than on the
                // download thread.
                progress?.Report(p);
            });

            // One batch call handles every mod. Its IsSuccess decides the return value even if
            // some items completed.
            var result = await _customSteamworksService.DownloadMultipleWorkshopItemsAsync(
                workshopIds, modNames, batchProgress, cancellationToken);

            _logger.LogInformation("Mod fix operation completed. Success: {Success}, Completed: {CompletedItems}/{TotalItems}",
                result.IsSuccess, result.CompletedItems, result.TotalItems);

            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during mod fix operation: {Message}", ex.Message);
            // The failure report sets IsComplete and IsError with the exception message. The
            // counts and current-mod fields stay at their defaults.
            progress?.Report(new ModFixProgress
            {
                IsComplete = true,
                IsError = true,
                ErrorMessage = ex.Message,
                StatusMessage = "Mod fix operation failed"
            });
            return false;
        }
    }

    /// <summary>Builds a coarse ModUpdateProgress snapshot from the latest phase-level update.</summary>
    private static ModUpdateProgress ToModUpdate(WorkshopDownloadProgress p)
    {
        // Percentage is rounded with Math.Round's default to-even rule, so 42.5 becomes 42 and
        // 43.5 becomes 44. Byte counts and the id are cast from unsigned to long.
        return new ModUpdateProgress
        {
            WorkshopId = (long)p.WorkshopId,
            Percentage = (int)Math.Round(p.ProgressPercentage),
            BytesDownloaded = (long)p.DownloadedBytes,
            TotalBytes = (long)p.TotalBytes,
            BytesPerSecond = p.BytesPerSecond,
            Status = p.Status,
            Phase = p.Phase,
            IsComplete = p.IsComplete,
            IsSuccess = p.IsSuccess,
            ErrorMessage = p.ErrorMessage
        };
    }

    /// <summary>
    /// Installs a mod through the mod update service
    /// </summary>
    private async Task<bool> SubscribeToModAsync(long workshopId, string modName, IProgress<ModUpdateProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Installing mod {ModName} (ID: {WorkshopId})", modName, workshopId);
            
            // An empty string is passed as the third argument. A false result and a thrown
            // exception both come back to the caller as false.
            bool success = await _modUpdateService.InstallModAsync(workshopId, modName, "", progress, cancellationToken);
            
            if (success)
            {
                _logger.LogInformation("Successfully installed mod {ModName} (ID: {WorkshopId})", modName, workshopId);
            }
            else
            {
                _logger.LogError("Failed to install mod {ModName} (ID: {WorkshopId})", modName, workshopId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error installing mod {ModName} (ID: {WorkshopId}): {Message}", modName, workshopId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Waits for mods to actually download to the Steam Workshop content directory
    /// </summary>
    private async Task<int> WaitForModsToDownloadAsync(List<ModValidationStatus> missingMods, string steamWorkshopPath, CancellationToken cancellationToken)
    {
        // Polling stops after five minutes or on cancellation. Each pass counts the mods whose
        // id-named directory exists, and does not look at the directory's contents.
        const int maxWaitTimeMinutes = 5;
        var maxWaitTime = TimeSpan.FromMinutes(maxWaitTimeMinutes);
        var startTime = DateTime.UtcNow;
        var checkInterval = TimeSpan.FromSeconds(2); // Check every 2 seconds

        _logger.LogInformation("Waiting for {Count} mods to download to Steam Workshop content directory", missingMods.Count);

        // An empty mod list matches on the first pass (0 == 0), so the method returns 0 right
        // away.
        while (DateTime.UtcNow - startTime < maxWaitTime && !cancellationToken.IsCancellationRequested)
        {
            int downloadedCount = 0;
            
            foreach (var mod in missingMods)
            {
                string modPath = Path.Combine(steamWorkshopPath, mod.WorkshopId.ToString());
                if (Directory.Exists(modPath))
                {
                    downloadedCount++;
                }
            }

            // If all mods are downloaded, we're done
            if (downloadedCount == missingMods.Count)
            {
                _logger.LogInformation("All {Count} mods downloaded to Steam Workshop content directory", downloadedCount);
                return downloadedCount;
            }

            // Wait before checking again
            await Task.Delay(checkInterval, cancellationToken);
        }

        // Final check
        int finalDownloadedCount = 0;
        // The final count repeats the loop's check once more, so directories that appeared during
        // the last delay are still counted in the returned number.
        foreach (var mod in missingMods)
        {
            string modPath = Path.Combine(steamWorkshopPath, mod.WorkshopId.ToString());
            if (Directory.Exists(modPath))
            {
                finalDownloadedCount++;
            }
        }

        _logger.LogWarning("Timeout waiting for mods to download. {DownloadedCount} of {TotalCount} mods downloaded", 
            finalDownloadedCount, missingMods.Count);
        return finalDownloadedCount;
    }

    /// <summary>
    /// Gets the Steam Workshop content directory path for DayZ
    /// </summary>
    private string? GetSteamWorkshopContentPath()
    {
        // Candidates are tried in array order and the first existing content folder wins, so a
        // Program Files (x86) install takes precedence over one on a fixed drive letter.
        try
        {
            // Common Steam installation paths
            var commonSteamPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
                @"C:\Steam",
                @"D:\Steam",
                @"E:\Steam"
            };

            foreach (var steamPath in commonSteamPaths)
            {
                // Construct Steam Workshop content path using Path.Combine
                string[] pathParts = [steamPath, "steamapps", "workshop", "content", "221100"];
                string workshopContentPath = Path.Combine(pathParts);
                
                if (Directory.Exists(workshopContentPath))
                {
                    _logger.LogInformation("Found Steam Workshop content directory: {Path}", workshopContentPath);
                    return workshopContentPath;
                }
            }

            _logger.LogWarning("Steam Workshop content directory not found in common locations");
            // Null means no candidate had the folder. The catch below also returns null, so
            // callers cannot tell "not found" apart from an error.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding Steam Workshop content directory: {Message}", ex.Message);
            return null;
        }
    }
}
